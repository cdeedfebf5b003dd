using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar 
{
    /// <summary>
    /// Target Platforms
    /// </summary>
    public enum ModuleTargets : int
    {
        /// <summary>
        /// CPU module
        /// </summary>
		CPU,

        /// <summary>
        /// CUDA runtime module
        /// </summary>
        CUDA,

        /// <summary>
        /// Hyperion runtime module
        /// </summary>
	    Hyperion,

        /// <summary>
        /// Reserved for OpenCL module
        /// </summary>
		OpenCL,

        /// <summary>
        /// Shared-memory multiprocessor (SMP) device; Redshift leaves it out of its device menu
        /// </summary>
		SMP,

        /// <summary>
        /// Generic module that is not bound to a device; not offered as a device in device configurations
        /// </summary>
		Generic,

        /// <summary>
        /// Debugging pseudo-device (interpreted execution); not offered as a computation device
        /// </summary>
        Debug
	}

    /// <summary>
    /// These are plain values, not flags, so only one mode can be chosen at a time.
    /// </summary>
    public enum ProfilingModes : int
    {
        None = 0,

        CloudTuning = 1,

        ExecutionTime = 2,

        MemLeaks = 3,

        Accuracy = 4,

        Kernel = 5,

        KernelsInModule = 6,

        SpeedOfLight = 7,

        /// <summary>
        /// Execution time profiling with the CUDA profiling tools (CUPTI events) when they are enabled.
        /// </summary>
        CUDA_KernelMetricProfiling = 8
    }

#pragma warning disable 1591

    /// <summary>
    /// Keys for QueryProperty; they start at 0x1000.
    /// </summary>
    public enum HostProperties : int
    {
        OpenCLCurrentContext = 0x1000,
        OpenCLCommandQueue = 0x1001
    }

    /// <summary>
    /// Marks which fields of LoadFunctionParams hold set values.
    /// </summary>
    [System.Flags]
    public enum LoadFunctionParamsSet : int
    {  
        LFP_COMPLEXITY_SET = 1,
        LFP_SHAREDMEMSIZE_SET = 2
    }

    /// <summary>
    /// complexity and sharedMemSize are valid only when their bit is set in flags.
    /// </summary>
    public struct LoadFunctionParams
    {
        public LoadFunctionParamsSet flags;
        public int complexity;
        public int sharedMemSize;
    }

#pragma warning restore 1591
} // namespace
