/*
 * Runs a fixed chain of loop rewrites on the function body inside one transform pipeline and
 * returns whether that pipeline succeeded. The chain converts matrix slicing to loops, propagates
 * array sizes, evaluates tape-driven operations, then applies fission, perfection, affine
 * transformation, in-register reduction and fusion in that order. If the "imperfectloop" option is
 * disabled, the chain runs only when tuning suggestions are on and the tuning parameter is read as
 * true. Otherwise it may just suggest the parameter and return false. With pass-and-subpass log
 * verbosity, the current log pass is closed before the pipeline and a new one opened after it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Quasar.Computations;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory.Transforms;


namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// Performs slicing analysis to all matrices and rewrites the code using
    /// loops. 
    /// </summary>
    [FunctionTransform("Imperfect loop optimization transform")]
    [Description("Performs a number of optimizations to imperfect loops before the applying the automatic loop parallelization")]
    public class ImperfectLoopOptimizationTransform : FunctionTransformBase
    {
        #region Construction
        /// <summary>
        /// Initializes the transformation
        /// </summary>
        public ImperfectLoopOptimizationTransform()
        {
        }
        #endregion


        #region PostProcess
        /// <summary>
        /// Performs the actual transformation.
        /// </summary>
        public override bool PostProcess(FunctionTransformData ftd)
        {
            // check if we need to go through this
            if (!ftd.IsEnabled("imperfectloop", true))
            {
                // Boolean tuning parameter named "imperfectloop" with default false; it is only
                // read or defined when tuning suggestions are enabled.
                ParameterTuning.TuningParam tdot =
                    new ParameterTuning.TuningParam(
                        "imperfectloop",
                        null,
                        ParameterTuning.BooleanRange,
                        ExpressionTreeNodeUtils.MakeVariableRef("false"),
                        ParameterTuning.Types.Boolean,
                        ftd.lineNumber,
                        "Parallelization preprocessing step for imperfect loops");

                ExpressionTreeNode valNode = null;
                if (ftd.compiler.Settings.EnableTuningSuggestions)
                {
                    // If the parameter is present in the code and reads true, this block is
                    // skipped and the pipeline below still runs although the option is disabled.
                    if(!ParameterTuning.ReadParameter(ftd.codeBlock, tdot, out valNode)
                        || !ParameterTuning.GetBoolean(valNode))
                    {
                        // Through the short-circuit ||, the affine transformation is tested only
                        // when loop perfection does not report success.
                        if(ftd.codeBlock.TestTransform(new LoopPerfection(), ftd) ||
                            ftd.codeBlock.TestTransform(new AffineLoopTransformation(), ftd))
                        {
                            // The suggested parameter is defined at the first node of the function
                            // body.
                            ParameterTuning.DefineParameter(ftd.codeBlock, ftd.Body.First, tdot);
                        }
                        return false;
                    }
                }

                // With suggestions off, a disabled option always skips the transform.
                if (!ftd.compiler.Settings.EnableTuningSuggestions)
                    return false;
            }


            bool multitranAsSubpass = ftd.compiler.Settings.TransformLogVerbosityLevel == TransformLogVerbosityLevel.PassAndSubpass;

            if (multitranAsSubpass) EndLog(ftd);

            var d = ftd.FunctionDescriptor;
            ITransformPipelineData ppd;
            // The pipeline receives ftd.log only in subpass mode; otherwise it gets null.
            ftd.codeBlock.BeginTransformPipeline(out ppd, ftd, multitranAsSubpass ? ftd.log : null);

            // Rewrite matrix slicing as loops
            ftd.codeBlock.ApplyTransform(
                new ConvertMatrixSlicingToLoops {
                    removeKernels = true,
                    removeReductions = true
                }, ppd);

            // Propagate array sizing
            ftd.codeBlock.ApplyTransform(new PropagateArraySize(true), ppd);

            // Evaluate tape-driven operations 
            ftd.codeBlock.ApplyTransform(
                new TapeDriveTransform(
                    d.inArgs.Map(ArgumentDecl.Name), d.outArgs.Map(ArgumentDecl.Name)), ppd);

            // Perform loop fission
            ftd.codeBlock.ApplyTransform(new LoopFission(deepCut: false), ppd);

            // Perform loop perfection
            ftd.codeBlock.ApplyTransform(new LoopPerfection(), ppd);

            // Perform an affine loop transformation
            ftd.codeBlock.ApplyTransform(new AffineLoopTransformation(), ppd);
            
            // Reduce in register
            ftd.codeBlock.ApplyTransform(new ReduceInRegisters(false), ppd);

            // Perform loop fusion
            ftd.codeBlock.ApplyTransform(new LoopFusion(ftd.log, false), ppd);

            ftd.codeBlock.EndTransformPipeline(ppd);

            // Reopens a log pass to match the EndLog call made before the pipeline.
            if (multitranAsSubpass) BeginLog(ftd, "ConvertMatrixSlicingToLoops");

            return ppd.Success;
        }

        /// <summary>
        /// Opens a named log pass with an empty description for the default platform target.
        /// </summary>
        private static void BeginLog(FunctionTransformData ftd, string transformName)
        {
            ftd.log.BeginPass(transformName, string.Empty,
                Computations.PlatformTargets.Default);
        }

        private static void EndLog(FunctionTransformData ftd, bool result = false)
        {
            // Narrows the code block to the function content while the pass result is logged;
            // PopRange must follow to restore the previous range.
            ftd.codeBlock.PushRange(ftd.Content);
            ftd.log.EndPass(result, ftd.codeBlock);
            ftd.codeBlock.PopRange();
        }

        #endregion
    }
}
