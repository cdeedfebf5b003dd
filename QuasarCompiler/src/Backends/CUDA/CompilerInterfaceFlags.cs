using System;

namespace Quasar.Compiler.Backends.CUDA
{
    /// <summary>
    /// Options for the external compiler, collected by the kernel generators and stored in the
    /// program attribute COMPILER_INTERFACE_FLAGS. Each flag is a distinct power of two.
    /// </summary>
    [Flags]
    public enum CompilerInterfaceFlags
    {
        None = 0,
        UseDynamicMem = 1,
        UseHostAPI = 2,
        UseCpp14 = 4,
        UseCpp17 = 8,
        UseCUDADynamicParallelism = 16,
        UseCUDACooperativeThreading = 32,
        UseCUDATensorCore = 64,
        UseCUDAGridSynchronization = 128
    }
}
