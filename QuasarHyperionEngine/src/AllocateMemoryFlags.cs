using System;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Flags for <see cref="IComputationDevice.AllocateMemoryResource"/>.
    /// </summary>
    [Flags]
    public enum AllocateMemoryFlags
    {
        None = 0,
        /// <summary>The chunk backs the memory that kernels allocate dynamically.</summary>
        DynamicKernelMemory = 0x1,
    }
}
