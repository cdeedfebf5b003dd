using System;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.MemoryResourceMgr;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Allocates and releases the memory of one pool, shared by one or more devices. Every
    /// <see cref="UnifiedPtr"/> carries the allocator that made it.
    /// </summary>
    public interface IAllocator
    {
        /// <summary>
        /// Devices that can address the memory of this allocator; the first is the primary one.
        /// </summary>
        IComputationDevice[] Devices { get; }
        IComputationDevice PrimaryDevice { get; }

        MemoryPool Pool { get; }

        /// <summary>
        /// Index of the allocator in the engine's list of memory managers. Setting it creates
        /// the <see cref="DeviceMemoryPool"/> that names this allocator.
        /// </summary>
        int Id { get; set; }
        DeviceMemoryPool DeviceMemoryPool { get; }

        CanAllocateResults CanAllocate(long bytes, AllocationFlags flags);

        /// <summary>
        /// Allocates room for the elements of a matrix of the given dimensions, each of elemSize
        /// bytes and numChannels channels, on behalf of owner (null for internal buffers).
        /// </summary>
        UnifiedPtr Allocate(MatrixElemTypeId elemType, Type elemRawType, int elemSize, int numChannels, int[] dims,
            AllocationFlags flags, IPinnableObject owner);

        void Free(UnifiedPtr ptr);
    }
}
