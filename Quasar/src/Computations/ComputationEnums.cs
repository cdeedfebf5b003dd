using System;
using Quasar.TypeSystem;

namespace Quasar.Computations 
{
    /// <summary>
    /// Flags used for marking built-in functions.
    /// </summary>
    [Flags]
	public enum BuiltInFunctionFlags : int
    {
        Default = 0,

        /// <summary>
        /// Equal to 13: bit 1, plus Parallelizable (4) and EnableAutokernelGenerator (8).
        /// </summary>
        GenericPointWise1arg = 1 | 4 | 8,

        /// <summary>
        /// Equal to 14: bit 2, plus Parallelizable and EnableAutokernelGenerator.
        /// </summary>
        GenericPointWise2arg = 2 | 4 | 8,

        /// <summary>
        /// Equal to 15: bits 1 and 2, plus Parallelizable and EnableAutokernelGenerator. The
        /// function returns its first argument unchanged (type, constant value and qualifiers).
        /// </summary>
        PassThrough = 1 | 2 | 4 | 8,

        /// <summary>
        /// Shares bit 4 with both GenericPointWise values, so testing for it also matches them.
        /// </summary>
        Parallelizable = 4,

        EnableAutokernelGenerator = 8,

        HintNonParallelizable = 16,

        UseDynamicKernelMemory = 32,

        IsAllocationFunction = 64,

        HasSideEffects = 128,

        IsSharedMemoryAllocationFunction = 256,

        /// <summary>
        /// Linspace can be vectorized by the call argument generator.
        /// </summary>
        IsLinspaceFunction = 512,
        
        /// <summary>
        /// The function should not be casted against non-scalar types.
        /// </summary>
        IsSizePrimitive = 1024,

        /// <summary>
        /// The built-in function supports the optimized kernel scheduling.
        /// </summary>
        SupportsReorderedScheduling = 2048,

        /// <summary>
        /// Bit 4096, the last power of two before IsInlineMetaFunction.
        /// </summary>
        DefineAsReduction = 4096,

        /// <summary>
        /// Bit 8192, distinct from all other flags.
        /// </summary>
        IsInlineMetaFunction = 8192,

        /// <summary>
        /// The importer also generates the GPU overload of the method (enables the automatic
        /// kernel generator for it).
        /// </summary>
        AlwaysGenerateOverloadedMethodForGpu = 16384,

        /// <summary>
        /// The arguments may be freed by the caller as soon as the function returns: the function
        /// keeps no reference to them (used by the cuDNN module functions).
        /// </summary>
        FreeArguments = 32768,

        /// <summary>
        /// The arguments are passed as given, without dereferencing variable references first.
        /// </summary>
        NoAutoArgDereferencing = 65536,

        /// <summary>
        /// The function takes functions (kernels, lambdas) as arguments and calls them.
        /// </summary>
        HigherOrder = 131072,

        /// <summary>
        /// The result is a vecX-sized vector when the last argument is one, whatever the other
        /// arguments are.
        /// </summary>
        VectorizableResult = 262144

    }

    /// <summary>
    /// Engine flags
    /// </summary>
    public enum EngineProperties : int
    {
        /// <summary>
        /// Keys for querying engine properties; they are plain values, not flags.
        /// </summary>
        SupportedPlatformTargets=0,
        CUDAContext=1,
        CUDANumContexts=2,
        CUDAContextHandle=3,
        GPUPreference=4,
        HasLoadBalancer=5,
        GlobalSchedulingQueue=6,
        /// <summary>
        /// Number of RGB frame buffers a video stream rotates through (an int).
        /// </summary>
        NumRgbBuffers=7
    }

    /// <summary>
    /// Flags describing the results of a built-in function.
    /// </summary>
    [Flags]
    public enum BuiltInFunctionResultFlags : int
    {
        /// <summary>
        /// The result is real-valued.
        /// </summary>
        None = 0,

        /// <summary>
        /// The result is complex-valued.
        /// </summary>
        ComplexResult = 1,
        
        /// <summary>
        /// The results' imaginary parts are all zero, thus the result is completely integer (even if the number type is float)
        /// </summary>
        IntegerResult = 2,

        /// <summary>
        /// The result is float-valued.
        /// </summary>
        FloatResult = 4,
        
        /// <summary>
        /// The results is integer, but the inputs were not integer-valued.
        /// </summary>
        NonIntegerResultForIntegerInputs = 8,
        /// <summary>
        /// The declared result type is kept: type inference does not refine it (e.g. to an
        /// integer result for boolean inputs).
        /// </summary>
        OverridesInferenceResult = 16,
        /// <summary>
        /// The result type has no type parameters (no element type template).
        /// </summary>
        NoTemplate = 32

    }  

    /// <summary>
    /// Flags controlling memory allocation.
    /// </summary>
    [Flags]
    public enum AllocationFlags : int
    {
        /// <summary>
        /// Bit flags for allocation. ForceGPUTarget and ForceCPUTarget are separate bits, so both
        /// can be set at once.
        /// </summary>
        None = 0,
        ApplyUserAttributes = 1,
        ForceGPUTarget = 2,
        ForceCPUTarget = 4,
        PinnedHostMem = 8,
        TextureMem = 16,
        UnifiedMem = 32,
        /// <summary>
        /// The host array is allocated together with the matrix instead of on first use.
        /// </summary>
        LazyCopy = 64,
        /// <summary>
        /// A scratch buffer that a library call (e.g. cuDNN) uses during the call only.
        /// </summary>
        Workspace = 128,
        /// <summary>
        /// The memory block stays where it is allocated: a memory manager never evicts it.
        /// </summary>
        Pinned = 256,
        /// <summary>
        /// A temporary result: the object is released once the operation that made it is done.
        /// </summary>
        AutoDispose = 512,
        /// <summary>
        /// The object gets its own memory block instead of a slot in a shared pool.
        /// </summary>
        Dedicated = 1024,
        /// <summary>
        /// The host copy holds the current data (it was written on the host).
        /// </summary>
        DirtyHost = 2048
    }

    /// <summary>
    /// Called once per function during enumeration.
    /// </summary>
    public delegate bool EnumFunctionsDelegate(string functionName, QTypeInfo[] inArgs, QTypeInfo[] outArgs, FunctionFlags flags, QValue funcVal, int token, object userData);
} // namespace
