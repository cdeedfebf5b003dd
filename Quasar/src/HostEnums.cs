/*
 * Holds enums for class marshalling, dynamic dispatch, memory resources and module registration,
 * with missing-XML-comment warnings turned off.
 */
namespace Quasar
{
#pragma warning disable 1591

    /// <summary>
    /// The values are distinct powers of two (1, 2, 4, 32), so they can be combined.
    /// </summary>
    public enum ClassInfoFlags : int
    {
        None = 0,
        RequiresMarshalling = 1,
        NoMarshalling = 2,
        UntypedObject = 4,
        Immutable = 32
    }

    public enum DynamicDispatchers : int
    {
        MethodCall = 0,
        FieldGet = 1,
        FieldSet = 2
    }

    public enum MemResources : int
    {
        MEMRESOURCE_MANAGED = 0,
        MEMRESOURCE_CPU = 1,
        MEMRESOURCE_SINGLE_CUDA = 2,
        MEMRESOURCE_SINGLE_OPENCL = 3,
        /// <summary>
        /// Numbered resources start at 0x10000 and add the index, so ID2 is 0x10002.
        /// </summary>
        MEMRESOURCE_ID0 = 0x10000,
        MEMRESOURCE_ID1 = 0x10001,
        MEMRESOURCE_ID2 = 0x10002,
        MEMRESOURCE_ID3 = 0x10003
    }

    /// <summary>
    /// Each bit is separate, so compression and the CPU and CUDA loads can be combined, for example
    /// 2 | 4 is 6.
    /// </summary>
    [System.Flags]
    public enum RegisterModuleFlags : int
    {
        RMF_NONE = 0,
        RMF_LZMA_COMPRESSION = 1,
        RMF_LOAD_CPUMODULE = 2,
        RMF_LOAD_CUDAMODULE = 4,
        /// <summary>
        /// The module must be loaded from its precompiled binary; a missing binary is an error.
        /// </summary>
        RequireBinaryPrecompiled = 8
    }

    public enum RegisterModuleOptions : int
    {
        RM_CALLING_MODULE = 0,
        RM_CPU_MODULE = 1,
        RM_PTX_MODULE = 2,
        RM_OPENCL_MODULE = 3
    }

#pragma warning restore 1591
} // namespace
