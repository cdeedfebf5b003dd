using System;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using Quasar;

namespace Quasar.Computations.Runtime {
    /// <summary>
    /// Runtime system configuration settings.
    /// </summary>
    public class RuntimeSettings : MarshalByRefObject {
        // data

        public TypeEnvironment TypeEnvironment;

        /// <summary>
        /// Maximum number of concurrent CUDA kernels. This enables lazy GPU execution if set to more than 1. (default 4)
        /// </summary>
        public int MaxConcurrentKernels = 4;

        /// <summary>
        /// Enable concurrent kernel execution.
        /// </summary>
        public bool EnableConcurrentKernelExecution;

        /// <summary>
        /// Enable pinned CUDA host memory for faster transfers to host. (default yes)
        /// </summary>
        public bool EnableCUDAPinnedHostMemory = true;

        /// <summary>
        /// How CUDA unified memory is used; the default is the first member of
        /// CUDAUnifiedMemoryModes.
        /// </summary>
        public CUDAUnifiedMemoryModes CUDAUnifiedMemoryMode;

        /// <summary>
        /// JIT optimization level. A value of 4 equals to the /Ox flag of the C++ compiler. Specify 0-4.
        /// </summary>
        public int CUDAJitOptimizationLevel = 4;

        /// <summary>
        /// Whether to do hardware profiling (computation time, memory transfer time, CPU idle).
        /// </summary>
        public bool EnableProfiling;

        /// <summary>
        /// Whether to do hardware profiling and record the nvidia-smi device metrics every 100ms.
        /// </summary>
        public bool DeviceMetricProfiling;

        /// <summary>
        /// Device metrics to be sampled. Comma separated, look at Nvidia-smi -q for a detailed device inventory
        /// </summary>
        public string DeviceMetrics;

        /// <summary>
        /// How image codecs are provided to the .NET layer.
        /// </summary>
        public DefaultImageCodecProvider DefaultImageCodecProvider;

        /// <summary>
        /// Maximum number of concurrent CPU threads. (default 8)
        /// </summary>
        public int MaxCPUThreads = 8;

        /// <summary>
        /// Use hardware 16-bit float textures. Off by default.
        /// </summary>
        public bool UseHW16bitFloatTextures;

        /// <summary>
        /// GPU memory model to be used.
        /// </summary>
        public GPUMemoryModel GPUMemoryModel = GPUMemoryModel.MediumFootprint;

        /// <summary>
        /// GPU scheduling mode (ineffective for Windows)
        /// </summary>
        public GPUSchedulingMode GPUSchedulingMode = GPUSchedulingMode.MaximizeStability;

        /// <summary>
        /// Amount of memory to be reserved per GPU, for systems running a display.
        /// </summary>
        public int GPUReservedMemory = 160;

        /// <summary>
        /// Dynamic memory setting for kernels, default 32. The unit is not stated here.
        /// </summary>
        public int KernelDynamicMemory = 32;
        /// <summary>
        /// Companion limit to KernelDynamicMemory, also 32 by default.
        /// </summary>
        public int KernelDynamicMemoryMaxBlocksize = 32;

        /// <summary>
        /// Thermal throttling is on by default and uses ThermalThrottlingTempThreshold as its
        /// trigger.
        /// </summary>
        public bool EnableThermalThrottling = true;
        /// <summary>
        /// Temperature threshold for throttling, default 75. The unit is not stated here.
        /// </summary>
        public int ThermalThrottlingTempThreshold = 75;

        /// <summary>
        /// Enable OpenMP for accelerated CPU instructions.
        /// </summary>
        public bool EnableOpenMP = true;

        /// <summary>
        /// Enable OpenGL.
        /// </summary>
        public bool EnableOpenGL = true;

        /// <summary>
        /// Defines how the GL display texture should be antialiased.
        /// </summary>
        public GLAntialiasingModes GLAntialiasingMode;

        /// <summary>
        /// Enable array and pointer bound checking in NVRTC compute kernels.
        /// </summary>
        public bool EnableBoundsChecks;

        /// <summary>
        /// Logging file.
        /// </summary>
        public string LogFile;

        /// <summary>
        /// Upper bound on the number of cached FFT plans, default 1024.
        /// </summary>
        public int FFTPlanMaxCacheSize = 1024;

        /// <summary>
        /// Enables clustering, so that you can emulate multi GPU (targeting multiple devices is half the battle!)
        /// </summary>
        public bool EnableRemoting;
    }
}
