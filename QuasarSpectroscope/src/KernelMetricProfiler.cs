using System;
using Quasar.Computations;
using Quasar.Profiler;

namespace Quasar.Spectroscope
{
    /// <summary>
    /// Creates the kernel metric profiler that the installed CUDA profiling library supports.
    /// </summary>
    public static class KernelMetricProfiler
    {
        /// <summary>
        /// CUPTI API version of CUDA 10.0, the first with the PerfWorks metric interface.
        /// </summary>
        private const uint PerfWorksCUPTIVersion = 12;

        /// <summary>
        /// A PerfWorks profiler from CUDA 10.0 on, the CUPTI event/metric profiler before. The
        /// profiler attaches itself to the engine. kernelName selects the kernel for
        /// ProfileKernelByName, moduleName the module for ProfileKernelsInModule.
        /// </summary>
        public static ProfilerBase Create(IComputationEngine engine, KernelMetricProfilingModes profilingMode,
            string kernelName = null, string moduleName = null)
        {
            if (ProfilerUtils.GetCUPTIVersion() >= PerfWorksCUPTIVersion)
                return new PerfWorksKernelMetricProfiler(engine, profilingMode, kernelName, moduleName);
            return new CUPTIKernelMetricProfiler(engine, profilingMode, kernelName, moduleName);
        }
    }
}
