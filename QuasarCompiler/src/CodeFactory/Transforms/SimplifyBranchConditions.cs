/*
 * Rewrites every branch condition in the code block by algebraic simplification, then simplifies
 * it against a truth-value system supplied at construction. It reports whether any condition was
 * replaced.
 */
using System;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
namespace Quasar.Compiler.CodeFactory.Transforms {
	[CodeBlockTransform("Simplify branch conditions", "SIMPBRANCH")]
	public class SimplifyBranchConditions : ICodeBlockTransform {
		TruthValueSystem priorKnowledge;

		public SimplifyBranchConditions(TruthValueSystem priorKnowledge) {
			this.priorKnowledge = priorKnowledge;
		}

		public CodeBlockTransformFlags Flags {
			get {
				return CodeBlockTransformFlags.None;
			}
		}

		public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider) {
			return Validity.Satisfiable;
		}

		public bool Transform(CodeBlock cb, IContextProvider contextProvider) {
			bool changed = false;
			foreach (var cond in cb.Range.BranchExpressions) {
				ExpressionTreeNode expr = cond.Expr;
				SimpleAlgebraicSimplification.Process(expr, true);
				expr = priorKnowledge.SimplifyExpression(expr, priorKnowledge.LeafOptimizer);
				// The result is compared against cond.Expr, the same node handed to Process. Only
				// a prior-knowledge result unequal to it counts as a change and is stored.
				bool conditionChanged = !cond.Expr.Equals(expr);
				if (conditionChanged) {
					cond.Expr = expr;
					changed = true;
				}
			}
			return changed;
		}
	}
}
