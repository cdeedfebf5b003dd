/*
 * Simplifies kernel branches whose conditions test the compile target. Transform narrows the code
 * block to the kernel body and lets a truth value system backed by the nested checker simplify
 * branch conditions. It prunes dead branches only when that step reported a change. The checker
 * decides assertions of the form $target(name) against the platform flags in the transform data
 * and leaves every other assertion undecided.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Logic;

using Quasar.Computations;

namespace Quasar.Compiler.KernelTransforms
{
	[KernelTransform("Target-specific optimization pass")]
	[Description("Performs some user-defined target-specific optimizations")]
    public class TargetSpecificOptimizationsTransform : KernelTransformBase
    {
		public TargetSpecificOptimizationsTransform() : base() { }

        public override bool Transform(KernelTransformData ktd) {
            bool result = false;
            CodeBlock codeBlock = ktd.codeBlock;
            TruthValueSystem tvs = new TruthValueSystem(new ValidityChecker(ktd), null, null);

            // PopRange sits in finally, so the range pushed here is undone even when
            // simplification throws.
            try {
                codeBlock.PushRange(ktd.kernelBody);

                result |= codeBlock.SimplifyBranchConditions(tvs);

                // Branch elimination is attempted only when some condition was simplified, and its
                // own result is OR-ed in.
                if (result)
                    result |= codeBlock.EliminateDeadBranches(null);
            } finally {
                codeBlock.PopRange();
            }

            return result;
        }

        #region ValidityChecker

        private sealed class ValidityChecker : IValidityChecker
        {
            private KernelTransformData ktd;

            public ValidityChecker(KernelTransformData ktd) {
                this.ktd = ktd;
            }

            Validity IValidityChecker.CheckValidity(BasicBlock bb, Expressions.ExpressionTreeNode assertion) {
                // Only a one-argument $target call whose argument is a variable symbol is decided;
                // the argument's name is parsed case-insensitively as a PlatformTargets value, and
                // an unknown name stays Satisfiable.
                if (assertion.symbol.type == SymbolTypes.Variable && (string)assertion.symbol.value == "$target" && assertion.symbol.num_args == 1 &&
                    assertion.children[0].symbol.type == SymbolTypes.Variable) {
                    string value = (string)assertion.children[0].symbol.value;

                    PlatformTargets t;
                    if (!Enum.TryParse<PlatformTargets>(value, true, out t))
                        return Validity.Satisfiable;

                    // Any overlapping flag bit makes the assertion Valid: with target bits 0110, t
                    // = 0100 gives 0100 > 0, while t = 0001 gives 0 and therefore Unsatisfiable.
                    if ((ktd.TargetPlatform & t) > 0)
                        return Validity.Valid;
                    else
                        return Validity.Unsatisfiable;
                }

                return Validity.Satisfiable;
            }

            Logic.BooleanExpr IValidityChecker.GetImplicitAssertions(BasicBlock bb, IEnumerable<ExpressionTreeNode> variables) {
                return BooleanExpr.True;
            }

            void IValidityChecker.OnEvidenceProvided(BasicBlock bb, ExpressionTreeNode assertion, bool isTrue, bool lying, bool isUserDefined) { }
        }

        #endregion
    }
}
