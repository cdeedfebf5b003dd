/*
 * Converts branches in a kernel body to branch-free expressions and then simplifies the result.
 * Transform narrows the code block to the kernel body with PushRange and undoes it in finally, so
 * every early return leaves the range balanced. When the directive has not enabled the transform,
 * a branchdiv tuning switch decides whether it is suggested, skipped or run.
 * AutoVectorizationTransform requires this transform, so it runs before vectorization.
 */
using System;
using System.Linq;
using System.ComponentModel;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.FunctionTransforms;
using static Quasar.Compiler.InstructionNodes;

namespace Quasar.Compiler.KernelTransforms
{
    [KernelTransformAttribute("Branch divergence reducer transform")]
    [Description(@"Optimizes branches and reduces branch divergence by converting expressions to branch-free equivalents.")]
    public class BranchDivergenceReducerTransform : KernelTransformBase
    {
        public BranchDivergenceReducerTransform()
            : base()
        { }

        /// <summary>
        /// Runs directly when enabled through the kernel_transform directive; otherwise it may only
        /// suggest a switch and returns false.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            CodeBlock cb = ktd.codeBlock; 
            InstructionRange codeRange = ktd.kernelBody;
            // The same instance is used for the test run and for the real run.
            BranchDivergenceReducer transform = new BranchDivergenceReducer();
            bool readyForTransform;
            bool transformDone = false;
            // The transform name read here is the one the log message tells the user to enable.
            ReadTransformParameters(ktd, "branchdivergencereducer", out readyForTransform);

            try
            {
                cb.PushRange(codeRange);
                if (!readyForTransform)
                {
                    // Its attribute key is "$param_branchdiv", since the id is null.
                    var branchdivParam = new ParameterTuning.TuningParam("branchdiv", null,
                        valueRange: ParameterTuning.BooleanRange,
                        defaultValue: ExpressionTreeNodeUtils.MakeVariableRef("false"),
                        paramType: ParameterTuning.Types.Boolean,
                        lineNumber: ktd.lineNumber,
                        description: "Reduces branch divergence by converting if-blocks to branchless expressions");
                    ExpressionTreeNode value=null;
                    if (ktd.compiler.Settings.EnableTuningSuggestions &&
                        (!ParameterTuning.ReadParameter(cb, branchdivParam, out value) || !ParameterTuning.GetBoolean(value)))
                    {
                        // The transform is test-run only to decide whether suggesting the switch
                        // is worthwhile; the log message is written whether or not it applies.
                        if (cb.TestTransform(transform, ktd))
                        { ParameterTuning.DefineParameter(cb, ktd.kernelBody.First, branchdivParam); }
                        ktd.log.Log("Branch divergence reducer transform is currently disabled. You may enable it using {!kernel_transform enable=\"branchdivergencereducer\"}");
                        return false;
                    }
                    // Reached when suggestions are on and the switch reads true, or when
                    // suggestions are off; in the latter case the switch was never read, so a true
                    // switch only runs the transform while suggestions are enabled.
                    if (!ktd.compiler.Settings.EnableTuningSuggestions)
                        return false;
                }

                // Simplification runs only after a successful reduction to clean up the
                // branch-free expressions it produced.
                transformDone |= cb.ApplyTransform(transform, ktd);
                // The simplification result is ORed in, but transformDone is already true at this
                // point.
                if (transformDone)
                    transformDone |= cb.ApplyTransform(new SimpleAlgebraicSimplification(true), ktd);
            }
            finally
            { cb.PopRange(); }
            return transformDone;
        }
    }
}
