using System;
using System.Diagnostics.Contracts;
using System.Linq;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.CodeFactory.ControlFlow
{
    /// <summary>
    /// A <see cref="ControlStructure"/> for representing while and do-while loops.
    /// </summary>
    public class WhileLoop : ControlStructure
    {
        /// <summary>
        /// The flags of this while loop.
        /// </summary>
        public WhileLoopFlags flags;

        #region <-- Constructors -->

        /// <summary>
        /// Creates an empty loop.
        /// </summary>
        protected WhileLoop() { }

        /// <summary>
        /// Creates a new loop from the specified instruction range.
        /// Assumes a condition-body-back jump code layout.
        /// Takes possibly shared bodies into account.
        /// </summary>
        public WhileLoop(InstructionNode first, InstructionNode last)
            : base(first, last)
        {
            // Sets the bounds again after the base constructor has already assigned them.
            this.first = first;
            this.last = last;

            // seek child containers
            ControlStructureContainer body;
            // The body lies strictly between the condition jump and the back jump.
            children.Add(body = new ControlStructureContainer { parent = this, first = first.Next, last = last.Previous });
        }

        /// <summary>
        /// Creates a new loop corresponding to the specified conditional node.
        /// </summary>
        /// <remarks>
        /// The returned loop will have two newly generated nodes:
        /// a loop condition and a loop back jump.
        /// </remarks>
        public WhileLoop(Expressions.ExpressionTreeNode condition, LineNumberRange lineNumber = default(LineNumberRange))
        {
            // add terminator node
            var nodeList = new InstructionList();
            var end = nodeList.AddTerminator(lineNumber);

            // The condition jump leaves the loop by jumping to the terminator whenever the
            // condition is false.
            this.first = nodeList.InsertBefore(end, new InstructionNodes.JumpIfFalse(lineNumber, end, condition) { ControlStructure = this });
            // The back jump returns to the condition, so last is always the back jump and appended
            // body code goes before it.
            this.last = nodeList.InsertBefore(end, new InstructionNodes.JumpAlways(lineNumber, this.first) { ControlStructure = this });

            children.Add(new ControlStructureContainer {parent = this});
        }

        #endregion

        #region <-----IControlStructure Implementation----->

        /// <summary>
        /// Return type from interface property
        /// </summary>
        public override ControlStructureTypes Type
        {
            get { return ControlStructureTypes.WhileLoop; }
        }

        #endregion

        /// <summary>
        /// The while loop condition.
        /// </summary>
        public Expressions.ExpressionTreeNode Condition { get { return first.Expr; } }

        /// <summary>
        /// The condition node of this loop.
        /// </summary>
        public InstructionNode ConditionInstruction { get { return first; } }

        /// <summary>
        /// The body of this loop.
        /// </summary>
        public ControlStructureContainer Body { get { return (ControlStructureContainer)children[0]; } }

        /// <summary>
        /// Appends the instruction to the body of this loop.
        /// Inserts before the loop end node.
        /// </summary>
        public new InstructionNode Append(InstructionNode node)
        {
            // Inserting before last keeps the back jump as the final node of the loop.
            return InsertBefore(last, node, Body);
        }

        /// <summary>
        /// Appends the instruction to the body of this loop.
        /// Inserts before the loop end node.
        /// </summary>
        public new void Append(InstructionRange range)
        {
            InsertBefore(last, range, Body);
        }

        /// <summary>
        /// Returns a plain WhileLoop that keeps only the bounds, with no children and no parent.
        /// </summary>
        public override ControlStructure ShallowCopy()
        {
            // slicing off loop flags
            var result = new WhileLoop();
            // Flags are not copied, so they have to be set again on the copy if needed.
            result.first = first;
            result.last = last;
            return result;
        }
    }
}
