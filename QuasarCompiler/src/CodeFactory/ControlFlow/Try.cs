/*
 * Builds a try-catch structure out of a try node and its chain of catch nodes. Child 0 is the try
 * body, and each later child holds one catch body. The enumerator turns each catch child back into
 * a CatchBlock by reading the catch node just before the child's first instruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.CodeFactory.ControlFlow
{
    /// <summary>
    /// Represents a try-catch block.
    /// </summary>
    public class Try : ControlStructure, IEnumerable<Try.CatchBlock>
    {
        /// <summary>
        /// Creates a new try struct from the specified instruction range.
        /// Assumes a try-catch-exit code layout.
        /// Takes possibly shared bodies into account.
        /// </summary>
        public Try(InstructionNode first, InstructionNode last)
            : base(first, last)
        {
            // seek child containers
            var catchInstruction = ((InstructionNodes.Try)first).Catch;

            // The try body runs from the node after the try instruction up to the node before the
            // first catch.
            children.Add(new ControlStructureContainer { parent = this, first = first.Next, last = catchInstruction.Previous });
            while (catchInstruction != null)
            {
                // Each catch body ends just before its exit jump.
                var jump = ((InstructionNodes.Catch)catchInstruction).ExitJump;
                children.Add(new ControlStructureContainer { parent = this, first = catchInstruction.Next, last = jump.Previous });
                // Catches chain through their exit jumps: if the exit jump is itself a Catch node,
                // the loop walks on to that catch, and any other node ends the loop. For try, A,
                // catch1, B, catch2, C, exit, the children are [A], [B] and [C].
                catchInstruction = jump as InstructionNodes.Catch;
            }
        }

        public override ControlStructureTypes Type { get { return ControlStructureTypes.Try; } }

        public ControlStructureContainer Body { get { return (ControlStructureContainer)children[0]; } }

        public override ControlStructure ShallowCopy()
        {
            return null;
        }

        protected override bool RedirectJumps(Dictionary<InstructionNode, InstructionNode> mapping)
        {
            return base.RedirectJumps(mapping);
        }

        /// <summary>
        /// A catch block of this try-statement.
        /// </summary>
        public class CatchBlock
        {
            public readonly ExpressionTreeNode Expression;
            public readonly InstructionNode CatchInstruction;
            public readonly ControlStructureContainer Container;
            public readonly ControlStructures Type;

            public CatchBlock(ExpressionTreeNode expression, InstructionNode catchInstruction, ControlStructureContainer container, ControlStructures type)
            {
                Expression = expression;
                CatchInstruction = catchInstruction;
                Container = container;
                Type = type;
            }
        }

        /// <summary>
        /// Iterates through all catch-blocks of this try-statement.
        /// </summary>
        public IEnumerator<CatchBlock> GetEnumerator()
        {
            // Skipping child 0 leaves out the try body, so only catch containers are yielded, in
            // chain order.
            foreach (ControlStructureContainer catchBlock in children.Skip(1))
            {
                // The constructor set each catch container's first to catchInstruction.Next, so
                // the node before it is the catch node itself.
                var catchNode = (InstructionNodes.Catch)catchBlock.first.Previous;
                yield return new CatchBlock(catchNode.Expr, catchNode, catchBlock, ControlStructures.Catch);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
