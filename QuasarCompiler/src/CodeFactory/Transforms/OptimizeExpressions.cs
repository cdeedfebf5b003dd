/*
 * Runs an externally supplied ExpressionOptimizer over every instruction of a code block as a code
 * block transform. The constructor stores the optimizer together with an optional reduction
 * callback, info callback and truth value system. Transform passes these to Apply for each
 * instruction, and Apply brings the tree into the form used for pattern matching, optimizes it and
 * then restores the natural order.
 */
using System;

using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransformAttribute("Optimize expressions", "OPT")]
    public class OptimizeExpressions : ICodeBlockTransform
    {
        #region Constructors

        /// <summary>
        /// Only opt is used unconditionally; the other arguments may be null and are handed on
        /// unchanged to the optimizer.
        /// </summary>
        public OptimizeExpressions(ExpressionOptimizer opt, 
                                   ReductionInfoCallback infoCallback = null, 
                                   ExpressionOptimizer.ReductionCallback reductionCallback = null,
                                   TruthValueSystem tvs = null)
        {
            this.opt = opt;
            this.infoCallback = infoCallback;
            this.reductionCallback = reductionCallback;
            this.tvs = tvs;
        }

        #endregion

        #region Public Properties

        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.None; }
        }

        #endregion

        #region Public Methods

        public Logic.Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Logic.Validity.Satisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool anyChanges = false;
            foreach (InstructionNode node in cb.Range.Expressions)
            {
                ExpressionTreeNode expr = node.Expr;
                    
                // Apply rewrites the tree in place, so assigning expr back stores the same
                // reference.
                if (Apply(expr, opt, infoCallback, reductionCallback, tvs, contextProvider))
                {
                    node.Expr = expr;
                    anyChanges = true;
                }
            }

            return anyChanges;
        }

        #endregion

        #region Private Properties
        ExpressionOptimizer opt;
        ReductionInfoCallback infoCallback;
        ExpressionOptimizer.ReductionCallback reductionCallback;
        TruthValueSystem tvs;
        #endregion

        #region Static members

        /// <summary>
        /// Returns whether the optimizer reported a change. The conversion back out of RNF runs on
        /// both paths, so the tree always leaves in natural order, whatever the outcome.
        /// </summary>
        public static bool Apply(ExpressionTreeNode expr,
                          ExpressionOptimizer opt,
                          ReductionInfoCallback infoCallback = null, 
                          ExpressionOptimizer.ReductionCallback reductionCallback = null,
                          Logic.TruthValueSystem tvs = null,
                          IContextProvider contextProvider = null)
        {
            expr.ConvertToRNF((ILocalVariableTypeProvider)null, false);         // form for easier pattern matching
            expr.ClearProcessedFlag();       // as childrens can be shared we need to identify which are already processed
            if (opt.Process(expr, true, false, false, infoCallback, reductionCallback, tvs, contextProvider))
            {
                // convert the expression back into the natural order
                // no local variable information needed as operators and functions do not have
                // side effects
                expr.UnconvertToRNF();
                return true;
            }
            else
            {
                expr.UnconvertToRNF();
                return false;
            }
        }

        #endregion
    }
}
