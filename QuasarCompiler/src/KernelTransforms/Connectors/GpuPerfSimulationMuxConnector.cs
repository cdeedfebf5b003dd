/*
 * Chooses one of several candidate kernel variants by estimating each one's GPU warp execution
 * time and keeping the fastest. Candidates are simulated in parallel. Each writes its prediction
 * and per-warp weights into its own function descriptor metadata, which the minimum search then
 * reads back. Only the array form of Transform works; the single-input form throws.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quasar.Compiler.Analytics;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.KernelTransforms.Connectors
{
    [KernelTransformAttribute("GPU Performance Simulation Multiplexer")]
    [System.ComponentModel.Description("Selects a single kernel transform data according to a GPU performance simulation.")]
    internal sealed class GPUPerfSimulationMuxConnector : KernelTransformBase, IMuxConnector
    {
        private GPUModelParams gpuParams = new GPUModelParams();

        public GPUPerfSimulationMuxConnector() { }

        public override bool Transform(KernelTransformData ktd)
        { throw new NotSupportedException(); }

        public bool Transform(KernelTransformData[] inKtd, out KernelTransformData outKtd)
        {
            // Iterations share gpuParams only for reading, and each writes metadata only on its
            // own candidate.
            Parallel.ForEach(inKtd, (ktd, parallelLoopState, index) =>
            {
                var generator = new GPUSimulationModel.KernelPerfGenerator(ktd.compiler);
                Analytics.Instruction[] kernelInstructions = generator.Generate(ktd.function, ktd.codeBlock);

                // The element count is the constant product of the first data dimension, or 65536
                // when there is no data dimension or it is not constant.
                var data_elems = ktd.dataDimensions.Length > 0 ? CalculateConstantProd(ktd.dataDimensions[0]) : 65536;
                var data_elems_int = data_elems ?? 65536;
                var block_elems = ktd.blockDimensions.Length > 0 ? CalculateConstantProd(ktd.blockDimensions[0]) : 65536;
                var block_elems_int = block_elems ?? 65536;

                int[] sWarpWeights;
                PerformanceStatistics ps = new PerformanceStatistics();
                ps.totalTimeMicrosec = GPUSimulationModel.EstimateSingleWarpWeights(kernelInstructions, gpuParams,
                    ExecutionTimePredictionMethods.WarpFreeIgnoringDependencies, out sWarpWeights);

                // Divides the single-warp estimate by the number of warps the data needs.
                ktd.function.descriptor.SetMetaData("warp_time_prediction", ps.totalTimeMicrosec / (data_elems_int / gpuParams.WarpSize));
                ktd.function.descriptor.SetMetaData("compiler_analysis_weights", sWarpWeights);
            });

            outKtd = Utils.GetMinimum(inKtd,
                (Func<KernelTransformData, double>)
                (ktd => ktd.function.descriptor.GetMetaData<double>("warp_time_prediction")));
            // Reports only when a variant other than the first candidate wins.
            if (!Object.ReferenceEquals(outKtd, inKtd[0]))
                outKtd.compiler.stdOut.WriteLine("---GPUPerfSimulationMux: selected tuned kernel function!");
            return true;
        }

        static int? CalculateConstantProd(ExpressionTreeNode node)
        {
            if (node == null) return null;
            else
            {
                int value;
                // A constant vector yields the product of its elements, so {16, 16} gives 256;
                // anything else gives null.
                if (node.IsConstantInt(out value)) return value;
                else if (node.IsConstantVector())
                    return Quasar.Computations.CoreUtils.Prod(node.children.Select(t => t.GetConstantIntValue()));
                else
                    return null;
            }
        }
    }
}
