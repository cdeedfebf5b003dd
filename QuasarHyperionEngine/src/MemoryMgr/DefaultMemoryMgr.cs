/*
 * Hands each allocation straight to the primary device as its own memory resource and releases it
 * by disposing that resource, with no caching, splitting or eviction. A Bookkeeping object travels
 * in each UnifiedPtr's manager data, holding the owner and a pinned flag that the pin, unpin,
 * owner and pinned queries read and write. Stats record allocation and free times in stopwatch
 * ticks, plus current, allocated and peak usage. Setting Id builds the DeviceMemoryPool over the
 * devices, pool and id.
 */
using System;
using System.Linq;
using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.Types;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.Computations.Runtime;

namespace Quasar.HyperionEngine.MemoryMgr
{
    /// <summary>
    /// Memory manager that passes every allocation and release directly to the device API.
    /// </summary>    
    internal sealed class DefaultMemoryMgr : IMemoryMgr
    {
        /// <summary>
        /// Always holds exactly the one device passed to the constructor, so PrimaryDevice is that
        /// device.
        /// </summary>
        protected IComputationDevice[] devices;
        protected MemoryPool pool;
        protected MemoryStats stats;


        public DefaultMemoryMgr(IComputationDevice device, MemoryPool pool)
        {
            this.devices = new[] { device };
            this.pool = pool;
        }

        public IComputationDevice[] Devices { get { return this.devices; } }
        public IComputationDevice PrimaryDevice { get { return this.devices[0]; } }

        public string Name
        {
            get { return "Device API memory manager"; }
        }

        /// <summary>
        /// Bookkeeping class
        /// </summary>
        public class Bookkeeping
        {
            public bool isPinned;
            public IPinnableObject owner;

        }

        public MemoryStats GetMemoryStats()
        {
            return this.stats;
        }

        public MemoryPool Pool { get { return this.pool; } }

        public CanAllocateResults CanAllocate(long bytes, AllocationFlags flags)
        {
            long camFree = this.PrimaryDevice.EstimateAvailableMemory(this.pool);
            // The comparison is strict, so a request equal to the free estimate fails: with 100
            // bytes free, asking for 100 gives CannotGatherEnoughMem. Success is only Likely,
            // never Guaranteed, because it rests on an estimate.
            return camFree > bytes ? CanAllocateResults.Likely : CanAllocateResults.CannotGatherEnoughMem;
        }

        public UnifiedPtr Allocate(MatrixElemTypeId elemType, Type elemRawType, int elemSize, int numChannels, int[] dims, AllocationFlags flags, IPinnableObject owner)
        {
            // The size is the raw product with no alignment: dims {3, 5} with elemSize 4 requests
            // exactly 60 bytes.
            long size = dims.Product() * elemSize;

            StopWatch stclk = new StopWatch();
            stclk.Start();
            Bookkeeping bookkeeping = new Bookkeeping();
            bookkeeping.owner = owner;
            // Only the Pinned flag sets the bookkeeping pin; a null owner leaves the block
            // unpinned.
            if (flags.HasFlag(AllocationFlags.Pinned))
            {
                bookkeeping.isPinned = true;
            }
            UnifiedPtr result = new UnifiedPtr(this, 
                this.PrimaryDevice.AllocateMemoryResource(this.pool, size, AllocateMemoryFlags.None), 
                0, bookkeeping);
            stclk.Stop();

            this.stats.MemAllocTime += stclk.Ticks;
            this.stats.MemUsageCurrent += size;
            this.stats.MemUsageAllocated += size;
            this.stats.MemUsageMax = Math.Max(this.stats.MemUsageMax, this.stats.MemUsageCurrent); 
            return result;
        }

        public void Free(UnifiedPtr ptr)
        {
            if (!(ptr.memoryMgrData is Bookkeeping))
            {
                throw new InvalidOperationException("Memory block was not allocated using the default memory manager!");
            }

            StopWatch stclk = new StopWatch();
            stclk.Start();
            // Allocated and current usage both drop by the chunk's size, undoing the two additions
            // made in Allocate.
            ptr.chunk.Dispose();
            stclk.Stop();

            this.stats.MemFreeTime += stclk.Ticks;
            this.stats.MemUsageAllocated -= ptr.chunk.SizeBytes;
            this.stats.MemUsageCurrent -= ptr.chunk.SizeBytes;
        }

        public void PinMemoryBlock(UnifiedPtr ptr)
        {
            // Pinning only flips the flag, since this manager keeps no recency list to update.
            Bookkeeping bookkeeping = ptr.memoryMgrData as Bookkeeping;
            bookkeeping.isPinned = true;
        }

        public bool UnpinMemoryBlock(UnifiedPtr ptr)
        {
            Bookkeeping bookkeeping = ptr.memoryMgrData as Bookkeeping;
            if (bookkeeping.isPinned)
            {
                bookkeeping.isPinned = false;
                return true;
            }
            return false;
        }

        public void Touch(UnifiedPtr ptr)
        { 
            //a no-op for this manager
        }

        public bool TryGetSize(UnifiedPtr ptr, out long size)
        {
            // The size comes from the chunk itself, so this always reports success.
            size = ptr.chunk.SizeBytes;
            return true;
        }

        public IPinnableObject GetOwner(UnifiedPtr ptr)
        {
            DefaultMemoryMgr.Bookkeeping bookkeeping = ptr.memoryMgrData as DefaultMemoryMgr.Bookkeeping;
            return bookkeeping.owner;
        }

        public bool IsPinned(UnifiedPtr ptr)
        {
            DefaultMemoryMgr.Bookkeeping bookkeeping = ptr.memoryMgrData as DefaultMemoryMgr.Bookkeeping;
            return bookkeeping.isPinned;
        }
   
        private int id;
        public int Id 
        { 
            get { return this.id; }
            set
            {
                // DeviceMemoryPool stays null until Id is first set, and every later set replaces
                // it.
                this.id = value;
                this.DeviceMemoryPool = new DeviceMemoryPool(this.devices, this.pool, this.id);
            }
        }

        public DeviceMemoryPool DeviceMemoryPool { get; private set; }

        /// <summary>
        /// Nothing is held here; each chunk is released only through Free.
        /// </summary>
        public void Dispose() { }
    }
}
