using System.Collections.Generic;
using Quasar.Computations;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// One unit of a computation device that executes kernels (a CPU, a GPU, an OpenCL device).
    /// </summary>
    public interface IComputationUnit
    {
        IComputationDevice Device { get; }
        string Name { get; }

        /// <summary>
        /// Platform for which kernels are compiled to run on this unit.
        /// </summary>
        PlatformTargets TargetPlatform { get; }

        /// <summary>
        /// Fills args (a PropertyVal of the property's type) and returns true when the unit knows
        /// the property.
        /// </summary>
        bool QueryProperty(UnitProperties property, QueryPropertyArgs args);

        int MaxThreadsPerBlock { get; }
        int[] CalculateMaxGridSize(int kernelDims);
        int[] CalculateMaxBlockSize(int kernelDims);

        /// <summary>
        /// Estimates the occupancy (in percent) of a launch of kernel with numThreads threads per
        /// block and maxBlocksLaunchDims blocks, and the number of blocks per streaming processor.
        /// </summary>
        void CalculateOccupancy(IComputeKernel kernel, int? sharedMemSize, int numThreads, int maxBlocksLaunchDims,
            out float occupancy, out int maxBlocksPerSM);

        /// <summary>
        /// Execution streams that run on this unit.
        /// </summary>
        IEnumerable<IExecutionStream> Streams { get; }
    }
}
