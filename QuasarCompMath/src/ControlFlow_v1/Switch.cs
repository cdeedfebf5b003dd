using System;
using System.Collections.Generic;
using System.Linq;

using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.TypeSystem;

namespace Quasar.CompMath.ControlFlow_v1
{
    /// <summary>
    /// Represents a switch structure.
    /// </summary>
    class Switch : ControlStructure
    {
        #region Fields

        /// <summary>
        /// Condition expression.
        /// </summary>
        public ExpressionTreeNode condition;

        /// <summary>
        /// Case expressions.
        /// </summary>
        public List<Symbol> caseValues = new List<Symbol>();

        /// <summary>
        /// Line number of the condition expression.
        /// </summary>
        public LineNumberRange conditionLineNumber;

        #endregion // Fields

        #region Construction

        /// <summary>
        /// Initializes a new instance of this class.
        /// <param name="condition">Condition expression.</param>
        /// <param name="conditionLineNumber">Line number of the condition expression.</param>
        /// </summary>
        public Switch(ExpressionTreeNode condition, LineNumberRange conditionLineNumber)
        {
            this.condition = condition;
            this.conditionLineNumber = conditionLineNumber;
        }

        #endregion // Construction

        #region ControlStructure Members

        /// <summary>
        /// See base class.
        /// </summary>
        public override ControlStructureTypes Type
        {
            get { return ControlStructureTypes.Switch; }
        }

        /// <summary>
        /// See base class.
        /// </summary>
        public override void InsertBefore(CodeBlock codeBlock, InstructionNode node)
        {
            // Case values are copied first and the default marker is appended last, so a case
            // value's index lines up with the child at that position and the final entry stands
            // for the default branch.
            SwitchGroup group = new SwitchGroup(condition);
            group.values.AddRange(caseValues);
            group.values.Add(SwitchGroup.Default);

            foreach (var child in children)
            {
                // Each child gets its own fresh block, so child code is generated in isolation
                // before it is handed to the switch group.
                CodeBlock childBlock = new CodeBlock(true);
                child.InsertBefore(childBlock, childBlock.End);
                // Drops the block's last node from its range, so the block's end marker is not
                // counted as part of the case body.
                childBlock.PushRange(childBlock.Range.WithoutLast);
                group.blocks.Add(childBlock);
            }

            // MakeSwitch builds the whole branch structure from the group, so the values and
            // blocks must be complete before this call.
            CodeBlock switchCode = CodeBlock.MakeSwitch(group);

            codeBlock.InsertBlock(node, switchCode);
        }

        /// <summary>
        /// See base class.
        /// </summary>
        public override object Clone()
        {
            // The condition is deep-copied and the children are cloned one by one, so editing the
            // clone cannot change this instance's tree; the case values list is copied as well.
            return new Switch(this.condition.DeepCopy(), conditionLineNumber)
            {
                caseValues = new List<Symbol>(this.caseValues),
                children = this.children.Select(c => (ControlStructure)c.Clone()).ToList()
            };
        }

        #endregion // ControlStructure Members
    }
}
