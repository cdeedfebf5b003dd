/*
 * Models a repeat-until loop: a no-op marks the top, the body follows, and a final JumpIfFalse on
 * the condition jumps back to the top, so the body runs at least once and repeats while the
 * condition is false. The body is children[0], and Append inserts before the condition instruction
 * (last), so the test stays at the end.
 */
using System;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.CodeFactory.ControlFlow
{
    public class RepeatLoop : ControlStructure
    {
        public RepeatLoopFlags flags;

        protected RepeatLoop()
            : base()
        {
        }

        public RepeatLoop(InstructionNode first, InstructionNode last)
            : base(first, last)
        {
            // For existing instructions, the body spans from first through the node before the
            // condition test.
            children.Add(new ControlStructureContainer() { parent = this, first = first, last = last.Previous });
        }

        public RepeatLoop(ExpressionTreeNode condition, LineNumberRange lineNumber = default(LineNumberRange))
        {
            InstructionList iset = new InstructionList();
            var ipost = iset.AddTerminator(lineNumber);

            this.first = iset.InsertBefore(ipost, InstructionNodes.CreateNop(lineNumber));
            this.first.ControlStructure = this;
            // The false branch targets the no-op at first, which forms the loop back edge.
            this.last = iset.InsertBefore(ipost, new InstructionNodes.JumpIfFalse(lineNumber, this.first, condition) { ControlStructure = this }); ;

            children.Add(new ControlStructureContainer() { parent = this });
        }



        #region ControlStructure members

        public override ControlStructureTypes Type
        {
            get { return ControlStructureTypes.RepeatLoop; }
        }

        #endregion

        #region API For QCode Optimzation
        public ExpressionTreeNode Condition
        {
            get
            {
                // The condition is always the expression of the final instruction.
                return last.Expr;
            }
        }

        public InstructionNode ConditionInstruction
        {
            get
            {
                return last;
            }
        }
        
        public ControlStructureContainer Body
        {
            get { return (ControlStructureContainer)children[0]; }
        }

        public InstructionNode Append(InstructionNode node)
        {
            return InsertBefore(last, node, Body);
        }

        public void Append(InstructionRange range)
        {
            InsertBefore(last, range, Body);
        }

        public override ControlStructure ShallowCopy()
        {
            // Copies only the instruction bounds and creates no child container.
            var clone = new RepeatLoop();
            clone.first = this.first;
            clone.last = this.last;
            return clone;
        }
        #endregion
    }
}
