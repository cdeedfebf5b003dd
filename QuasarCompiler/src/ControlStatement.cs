using System;
using System.Collections.Generic;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler
{
    /// <summary>
    /// An open control structure (if, loop, function, try, match ...) while the parser reads its
    /// body. The jumps that leave or restart the structure are collected here and patched when
    /// the closing `end` is read.
    /// </summary>
    internal sealed class ControlStatement
    {
        public readonly ControlTypes type;

        /// <summary>
        /// The instruction that opened the structure.
        /// </summary>
        public readonly InstructionNode instruction;

        /// <summary>
        /// The label written before the structure, or null; labelled break/continue find it.
        /// </summary>
        public readonly string label;

        public List<InstructionNodes.Switch.Case> cases;
        public List<InstructionNodes.JumpAlways> breakInstructions;
        public List<Tuple<InstructionNodes.JumpAlways, ControlStatement>> continueInstructions;

        /// <summary>
        /// For a multi-dimensional for loop: the entry of the next outer dimension.
        /// </summary>
        public ControlStatement nextDim;

        /// <summary>
        /// For a for loop: the counter variable and the value it is stepped by.
        /// </summary>
        public string auxVariableName;
        public PostFixExpressionBuilder auxStepValue;

        public ControlStatement(ControlTypes type, InstructionNode instruction, string label = null)
        {
            this.type = type;
            this.instruction = instruction;
            this.label = label;
        }
    }
}
