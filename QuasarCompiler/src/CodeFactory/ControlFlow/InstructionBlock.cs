/*
 * Represents a straight run of instructions, from a first to a last node, as a control structure
 * that reports its kind and can copy itself.
 */
using System;
using Quasar.Compiler;

namespace Quasar.Compiler.CodeFactory.ControlFlow
{
    /// <summary>
    /// A control structure representing a block of instructions
    /// </summary>
    public class InstructionBlock : ControlStructure
    {
        public InstructionBlock(InstructionNode first, InstructionNode last) : base(first, last)
        {
        }

        public override ControlStructureTypes Type
        {
            get { return ControlStructureTypes.InstructionBlock; }
        }

        public override Quasar.Compiler.CodeFactory.ControlFlow.ControlStructure ShallowCopy()
        {
            // The new block is given the same first and last nodes that this one holds.
            return new InstructionBlock(first, last);
        }
    }
}
