/*
 * Hands out consecutive slices of one memory chunk, bump-pointer style. Each Allocate returns a
 * pointer at the current fill offset and advances that offset by the requested size. Space is
 * reclaimed only as a whole, when the last outstanding pointer is freed and the fill offset
 * returns to zero.
 */
using System;
using System.Collections.Generic;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.MemoryResourceMgr;

namespace Quasar.HyperionEngine.MemoryMgr
{
    internal sealed class RegionAllocator : IAllocator
    {
        protected IMemChunk chunk;
        protected long bytesFree;
        protected int id;
        
        /// <summary>
        /// Outstanding pointers. Free resets the region only when this set becomes empty, so the
        /// reset depends on UnifiedPtr equality matching the pointers this allocator returned.
        /// </summary>
        protected HashSet<UnifiedPtr> allocatedPointers = new HashSet<UnifiedPtr>();

        public RegionAllocator(IComputationDevice device, MemoryPool pool, IMemChunk chunk)
        {
            this.chunk = chunk;
            bytesFree = chunk.SizeBytes;
            Devices = new []{device};
            Pool = pool;
        }

        public IComputationDevice[] Devices { get; private set; }

        public IComputationDevice PrimaryDevice
        {
            get { return Devices[0]; }
        }

        public MemoryPool Pool { get; private set; }

        public CanAllocateResults CanAllocate(long bytes, AllocationFlags flags)
        {
            // Guaranteed when the request fits in the space left, including an exact fit.
            return bytesFree >= bytes ? CanAllocateResults.Guaranteed : CanAllocateResults.Fail;
        }

        public UnifiedPtr Allocate(MatrixElemTypeId elemType, Type elemRawType, int elemSize, int numChannels, int[] dims,
            AllocationFlags flags, IPinnableObject owner)
        {
            // No alignment or padding is added: in a 1024-byte chunk, a 100-byte request gets
            // offset 0, a following 50-byte request gets offset 100, and 874 bytes remain.
            long size = Utils.Product(dims) * elemSize;
            if (CanAllocate(size, flags) == CanAllocateResults.Fail)
            {
                throw new InvalidOperationException("Region allocator: out of memory!");
            }
            var ret = new UnifiedPtr(this, chunk, chunk.SizeBytes - bytesFree);
            allocatedPointers.Add(ret);
            bytesFree -= size;
            return ret;
        }

        /// <summary>
        /// Freeing a single pointer returns no space until every pointer has been freed; freeing an
        /// unknown pointer leaves the set unchanged.
        /// </summary>
        public void Free(UnifiedPtr ptr)
        {
            bool result = this.allocatedPointers.Remove(ptr);
            if (allocatedPointers.Count == 0)
                bytesFree = chunk.SizeBytes;
        }

        public int Id
        {
            get { return id; }
            set
            {
                id = value;
                DeviceMemoryPool = new DeviceMemoryPool(Devices, Pool, id);
            }
        }

        public DeviceMemoryPool DeviceMemoryPool { get; private set; }

        /// <summary>
        /// Disposes the chunk once and clears the field, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (chunk != null)
            {
                chunk.Dispose();
                chunk = null;
            }
        }
    }
}
