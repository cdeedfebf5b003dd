/*
 * Removes redundant statements from a code block in one forward pass over its local statements.
 * Expression statements whose root adds a constant zero are erased, whether the zero is direct or
 * wrapped in a type check around a matrix-typed zero. For assignments to plain variables, the
 * latest one per variable is remembered. A later top-level assignment to the same variable erases
 * the earlier top-level one, unless the variable was read in between.
 */
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Logic;
using Quasar.Compiler.Expressions;
using System;

namespace Quasar.CompMath.CodeBlockTransforms
{
    [CodeBlockTransform("EliminateAddZero", "ELIM+0")]
    class EliminateAddZero : ICodeBlockTransform
    {
        /// <summary>
        /// Declares that the pass needs control-flow data, which Transform reads through each
        /// instruction's ControlStructure.
        /// </summary>
        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.RequiresControlFlow; }
        }

        /// <summary>
        /// No precondition is checked, so the transform is offered for every block.
        /// </summary>
        public Validity CanBeApplied(CodeBlock cb, Quasar.Compiler.IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        public bool Transform(CodeBlock cb, Quasar.Compiler.IContextProvider contextProvider)
        {
            bool bChanged = false;
            string name;
            // Maps a variable name to its most recent assignment that no later statement has read
            // yet; these entries are the candidates for erasure.
            System.Collections.Generic.Dictionary<string, Quasar.Compiler.InstructionNode> last_assignments
                = new System.Collections.Generic.Dictionary<string, Quasar.Compiler.InstructionNode>();

            foreach (Quasar.Compiler.InstructionNode instr in cb.Range.LocalStatements)
            {
                Quasar.Compiler.Expressions.ExpressionTreeNode assign = instr.Expr;

                if (instr.Type != Quasar.Compiler.InstructionTypes.II_EXPRESSION || assign == null)
                    continue;

                if (assign.symbol.IsOperator(Quasar.Compiler.OperatorTypes.OP_ADD))
                {
                    if (assign.children[1].IsConstantScalarWithValue(0.0))
                    {
                        instr.Erase();
                        bChanged = true;
                    }
                    else if (assign.children[1].symbol.type == SymbolTypes.TypeCheck &&
                        assign.children[1].children[0].IsConstantScalarWithValue(0.0) &&
                        Quasar.Compiler.Utils_II.IsMatrixType(assign.children[1].children[0].TypeInfo))
                    {
                        instr.Erase();
                        bChanged = true;
                    }
                }
                else if(assign.symbol.IsOperator(Quasar.Compiler.OperatorTypes.OP_ASSIGN) &&
                    assign.children[0].IsVariableRef(out name))
                {
                    Quasar.Compiler.InstructionNode prev;
                    if(last_assignments.TryGetValue(name, out prev))
                    {
                       // Only top-level statements are compared, so an assignment inside a branch
                       // or loop never erases another assignment and is never erased by one.
                       if (prev.ControlStructure.parent == null &&
                           instr.ControlStructure.parent == null)
                           prev.Erase();
                   }

                   last_assignments[name] = instr;
                }

                // Variables that are read keep their last assignment
                foreach (var access in Quasar.Compiler.CodeFactory.CodeBlock.EnumVariableAccesses(assign))
                {
                    if (access.parent == null ||
                        !access.parent.symbol.IsAssignmentOperator() ||
                        !object.ReferenceEquals(access.parent.children[0], access) ||
                        access.IsArrayIndexer())
                    {
                        if (access.IsVariableRef(out name) || access.IsArrayIndexer(out name))
                            last_assignments.Remove(name);
                    }
                }

            }

            // Erased statements are cleaned up only when bChanged was set, which happens only in
            // the add-zero branch.
            if (bChanged) cb.EliminateNops();

            return bChanged;
        }


    }
}
