/*
 * Scans a code block's expressions for divide and reciprocal operations, groups them by divisor
 * and, when a callback was supplied, reports performance hints without changing the block.
 * CanBeApplied always reports Satisfiable, and Transform always returns false.
 */
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using System;
using System.Linq;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransformAttribute("Mathematical analysis and optimization", "MATHAO")]
    public class MathAnalysisAndOptimization : ICodeBlockTransform
    {
        public MathAnalysisAndOptimization(ShowInformationDelegate showInformation)
        {
            this.showInformation = showInformation;
        }

        ShowInformationDelegate showInformation;

        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.None; }
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
           return Validity.Satisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            // Pairs every expression node with its owning instruction, keeps only divide or
            // reciprocal nodes, and groups them by their second child (the divisor) using the
            // typeless comparer.
            var both = cb.Range.Expressions.SelectMany(e => e.Expr.Select(w => new { ins = e, node = w }))
                                             .Where(e => e.node.symbol.IsOperator(OperatorTypes.OP_DIVIDE) ||
                                                         e.node.symbol.IsOperator(OperatorTypes.OP_RECIPROCAL))
                                             .GroupBy(e => e.node.children[1], new TypelessExpressionTreeNodeEqualityComparer()).ToArray();

            // A constant scalar divisor is reported even if it occurs once, unless the divisor's
            // grandparent is a one-argument `int` call; a missing grandparent still qualifies
            // because of `!= true`.
            var constScalarDivisors = both.Where(d => d.Key.IsConstantScalar() && d.Key.parent.parent?.IsFunction("int", 1) != true);
            // Any other divisor is reported only when its group holds at least two divisions.
            var constTensorDivisors = both.Where(d => !d.Key.IsConstantScalar() && d.Count() > 1);

            // Both queries are lazy, so without a callback the filters never run.
            if (showInformation != null) {
                foreach (var divisor in constScalarDivisors) {
                    // The hint points at the line of the group's first occurrence.
                    var ins = divisor.First().ins;
                    showInformation(ins.LineNumber, false, CompilerMessage.Types.PerformanceHint, 12, "Division by constant `{0}` can be accelerated by multiplying with the reciprocal `1/{0}`", divisor.Key.ToString());
                }
                foreach (var divisor in constTensorDivisors)
                {
                    var ins = divisor.First().ins;
                    showInformation(ins.LineNumber, false, CompilerMessage.Types.PerformanceHint, 12, "Division by expression `{0}` appears {1} times. Consider precomputing the reciprocal `1/{0}` and replacing the division by a multiplication", divisor.Key.ToString(), divisor.Count());    
                }
            }

            return false;
        }
    }

}
