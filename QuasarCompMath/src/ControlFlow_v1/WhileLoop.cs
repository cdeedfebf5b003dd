using System;
using System.Linq;

using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.TypeSystem;

namespace Quasar.CompMath.ControlFlow_v1
{
    /// <summary>
    /// Represents a while or repeat structure.
    /// </summary>
    public class WhileLoop : ControlStructure
    {
        #region Fields

        /// <summary>
        /// If true this is a repeat loop.
        /// </summary>
        public bool isRepeatLoop;

        /// <summary>
        /// Line number of the condition expression.
        /// </summary>
        public LineNumberRange conditionLineNumber;

        /// <summary>
        /// Condition expression.
        /// </summary>
        public ExpressionTreeNode condition;

        #endregion // Fields

        #region ControlStructure Members

        public override ControlStructureTypes Type
        {
            get { return this.isRepeatLoop ? ControlStructureTypes.RepeatLoop : ControlStructureTypes.WhileLoop; }
        }
        
        /// <summary>
        /// See base class.
        /// </summary>
        public override void InsertBefore(CodeBlock codeBlock, InstructionNode node)
        {
            InstructionList instructions = (InstructionList)codeBlock;

            // If not REPEAT
            if (!this.isRepeatLoop)
            {
                // First insert the forward conditional jump that leaves the loop
                InstructionNode jumpForward = new JumpIfFalse(conditionLineNumber, node, condition);
                instructions.InsertBefore(node, jumpForward);

                // Then insert the backward unconditional jump that points to the conditional jump
                InstructionNode jumpBackward = instructions.InsertBefore(node, new JumpAlways(conditionLineNumber, jumpForward));

                // Insert code for this current control structure between the two jump instructions
                base.InsertBefore(codeBlock, jumpBackward);
            }
            else // The loop is a "repeat": the body is inserted first, followed by a conditional jump
                //  back to the first body instruction
            {
                // Remembers the node before the insertion point, so the first body instruction can
                // be found after the body is inserted.
                InstructionNode i0 = node.Previous;
                base.InsertBefore(codeBlock, node);
                // If nothing preceded node, the body begins the block; otherwise it begins right
                // after the remembered node.
                i0 = i0 == null ? codeBlock.First : i0.Next;

                // The repeat test runs after the body, so the body always executes at least once;
                // a false condition jumps back to its first instruction.
                instructions.InsertBefore(node, new JumpIfFalse(conditionLineNumber, i0, condition));
            }
        }

        /// <summary>
        /// See base class.
        /// </summary>
        public override object Clone()
        {
            // Unlike Switch.Clone, the clone keeps the same parent reference.
            return new WhileLoop()
            {
                parent = this.parent,
                isRepeatLoop = this.isRepeatLoop,
                conditionLineNumber = this.conditionLineNumber,
                condition = this.condition.DeepCopy(),
                children = this.children.Select(c => (ControlStructure)c.Clone()).ToList()
            };
        }

        #endregion // ControlStructure Members
    }
}
