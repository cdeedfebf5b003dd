/*
 * Runs a fixed sequence of code transforms over a kernel: first on its whole body, then on each
 * parallel_do range. Each run opens a transform pipeline on a pushed range and closes it again, so
 * the code block's range stack ends as it started.
 */
namespace Quasar.Compiler.KernelTransforms
{
    using System.ComponentModel;

    using Expressions;
    using CodeFactory;
    using static Quasar.Compiler.InstructionNodes;
    using Quasar.Compiler.CodeFactory.Transforms;

    [KernelTransform("Optimization pass"), Description(
        @"Performs several simple optimizations to the code, such as constant value propagation,
           pre-calculation of constants and index packing.")]
    public class OptimizationPassTransform : KernelTransformBase
    {
        readonly ExpressionOptimizer opt;

        public OptimizationPassTransform()
        {
            opt = new ExpressionOptimizer();
            // Registers the only rewrite rule, which turns 0+x into x; the OptimizeExpressions
            // step uses it.
            opt.Add("0+x", "x", ExpressionTreeNode.Flags.None, opt.ReplaceBy("x"));
        }

        public override bool Transform(KernelTransformData ktd)
        {
            var mainBlock = ktd.codeBlock;
            InstructionRange kernelBody = ktd.kernelBody;
            bool success = false;

            // success is true if the body or any parallel_do range reports success. The log line
            // is written either way.
            success |= OptimizeBlock(mainBlock, ktd, kernelBody, ktd.compiler.ShowInformation, false);
            ktd.parallelDos.ForEach(parallelDo => {
                success |= OptimizeBlock(mainBlock, ktd, parallelDo, ktd.compiler.ShowInformation, true);
            });

            ktd.log.Log("Successfully applied an optimization pass.");

            return success;
        }

        private bool OptimizeBlock(CodeBlock block, IContextProvider provider, InstructionRange range, ShowInformationDelegate showInformation, bool isParallelDo)
        {
            // The range is pushed before the pipeline begins. The finally block ends the pipeline
            // and pops the range even when a transform throws.
            block.PushRange(range);

            ITransformPipelineData itp;
            block.BeginTransformPipeline(out itp, provider);

            try {
                block.ApplyTransform(new OptimizeExpressions(opt), itp);
                block.ApplyTransform(new SimpleConstantValuePropagation(), itp);
                block.ApplyTransform(new OptimizeConstantVectorIndices(), itp);
                block.ApplyTransform(new SimpleAlgebraicSimplification(true), itp);
                // MathAnalysisAndOptimization, the only step given the information callback, runs
                // on the kernel body but not on parallel_do ranges.
                if (!isParallelDo)
                    block.ApplyTransform(new MathAnalysisAndOptimization(showInformation), itp);
                block.ApplyTransform(new ExpandFixedLengthVectorArithmetic(), itp);
                block.ApplyTransform(new EliminateTrueAssertions(), itp);
                block.ApplyTransform(new PackIndices(), itp);
                block.ApplyTransform(new AutoVectorization(AutoVectorization.Modes.None, AutoVectorization.Modes.DeclaredOnly, null), itp);
            } finally {
                block.EndTransformPipeline(itp);
                block.PopRange();
            }

            // Returns the pipeline's own success flag, read after the pipeline has been ended.
            return itp.Success;
        }

    }
}
