/*
 * Rewrites an array indexer whose single index is a constant range covering the whole variable,
 * such as x[0..3] on a variable of length 4, into a plain reference to that variable. When the
 * slice is the target of an assignment from a scalar, the scalar is first repeated into a vector
 * of the variable's length, so the assignment stays whole-to-whole. Transform reports whether any
 * node was rewritten, and CanBeApplied answers Satisfiable unconditionally.
 */
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;
using System;
using System.Linq;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Eliminate redundant slicing", "ERS")]
    public class EliminateRedundantSlicing : ICodeBlockTransform
    {
        public CodeBlockTransformFlags Flags
        {
            get
            {
                return CodeBlockTransformFlags.None;
            }
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Satisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool changed = false;

            foreach (var ins in cb.Range.Expressions)
            {
                var expression = ins.Expr;
                foreach (var e in expression)
                {
                    if (e.symbol.type == Expressions.SymbolTypes.ArrayIndexer)
                    {
                        // The declared local type provides the length that the range bounds are
                        // checked against below.
                        var variableType = contextProvider.GetLocalVariableType(e.GetVariableName());
                        var variableName = e.GetVariableName();
                        int begin, end;

                        // The range must start at 0 and end at length-1, with both bounds constant
                        // ints: for a length-4 variable, x[0..3] matches while x[1..3] and x[0..2]
                        // are left alone.
                        if (
                            variableType.typeLength.HasValue &&
                            e.children[0].symbol.IsOperator(OperatorTypes.OP_DOTDOT) &&
                            e.children[0].children[0].IsConstantInt(out begin) &&
                            e.children[0].children[1].IsConstantInt(out end) &&
                            begin == 0 && end == variableType.typeLength.Value - 1)
                        {
                            // Only a slice that is the left operand of an assignment with a scalar
                            // right side takes this step, e.g. x[0..3] = 5 gets its right side
                            // rebuilt as a 4-element vector of 5 before x[0..3] becomes x.
                            if (e.parent != null && e == e.parent.children[0] && e.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && e.parent.children[1].TypeInfo.IsScalar())
                            {
                                //Replace scalar type with vector type equal to our variable's type (n x scalar)
                                var constantNode = e.parent.children[1];
                                constantNode.CopyFrom(
                                    ExpressionTreeNodeUtils.MakeVectorExpr(variableType, Enumerable.Repeat(constantNode,variableType.typeLength.Value).ToArray())
                                    );
                            }
                            //Slice expression replaced with variable reference (slices of whole variable eliminated)
                            e.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(variableName, variableType));
                            changed = true;
                        }
                    }
                }
            }
            return changed;
        }

    }
}
