/*
 * Allocates ordinary managed objects and arrays for the managed device and keeps running
 * statistics. Allocate creates the object through GenericTypes and returns it in a ManagedMemBlock
 * along with its byte size. Wrap does the same for an existing object but records no size. Pinning
 * is handed to ManagedMemBlock's counted GCHandle, and the statistics live in one struct that
 * Allocate and Free update.
 */
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.HyperionEngine.Devices.Managed;

namespace Quasar.HyperionEngine.MemoryMgr
{
    internal sealed class ManagedMemoryMgr : IMemoryMgr
    {
        private ManagedDevice device;
        private MemoryStats stats;
        private int id;


        public ManagedMemoryMgr(ManagedDevice device)
        {
            this.device = device;
            // Id is still 0 here; setting Id later replaces this pool with one for the new id.
            DeviceMemoryPool = new DeviceMemoryPool(device, MemoryPool.Managed, Id);
        }

        public IComputationDevice[] Devices
        {
            get { return new[] { device }; }
        }

        public IComputationDevice PrimaryDevice
        {
            get { return device; }
        }

        public string Name
        {
            get { return "Managed memory manager"; }
        }

        public MemoryStats GetMemoryStats()
        {
            // MemoryStats is a struct, so callers get a copy of the current figures.
            return stats;
        }

        public MemoryPool Pool
        {
            get { return MemoryPool.Managed; }
        }

        public CanAllocateResults CanAllocate(long bytes, AllocationFlags flags)
        {
            // Always answers Likely, whatever the size.
            return CanAllocateResults.Likely;
        }

        public UnifiedPtr Allocate(MatrixElemTypeId elemType, System.Type elemRawType, int elemSize, int numChannels, int[] dims,  AllocationFlags flags, IPinnableObject owner)
        {
            var sw = new StopWatch();
            sw.Start();

            object obj;
            long size;
            // With no dims, one object of the element type is created and counted as elemSize
            // bytes. Otherwise an array sized by the product of dims is created; for example, dims
            // {4, 3} with elemSize 8 give 12 elements and 96 bytes.
            if (dims == null)
            {
                size = elemSize;
                obj = GenericTypes.New(elemRawType);
            }
            else
            {
                long len = Utils.Product(dims);
                obj = GenericTypes.NewArray(elemRawType, Utils.ConvertLongToInt(len));
                size = len*elemSize;
            }

            sw.Stop();
            // Only object creation is timed; the statistics update happens after the stopwatch
            // stops.
            stats.MemAllocTime += sw.Ticks;
            stats.MemUsageCurrent += size;
            stats.MemUsageAllocated += size;
            stats.MemUsageMax = System.Math.Max(stats.MemUsageMax, stats.MemUsageCurrent);

            return new UnifiedPtr(this, new ManagedMemBlock(obj, owner, size));
        }

        /// <summary>
        /// Subtracts the block's bytes from both current and allocated usage, while MemUsageMax
        /// keeps its peak. Disposing the block does not unpin it.
        /// </summary>
        public void Free(UnifiedPtr ptr)
        {
            var mem = ptr.chunk as ManagedMemBlock;
            mem.Dispose();
            stats.MemUsageCurrent -= mem.bytes;
            stats.MemUsageAllocated -= mem.bytes;
        }

        /// <summary>
        /// A QTypedObject is replaced by its raw object, so the block holds the raw data rather
        /// than the wrapper.
        /// </summary>
        public UnifiedPtr Wrap(object obj, IPinnableObject owner)
        {
            var sobj = obj as QTypedObject;
            if (sobj != null)
            {
                obj = sobj.TypeInfo.GetTypedObjectInfo().getRaw(sobj);
            }
            return new UnifiedPtr(this, new ManagedMemBlock(obj, owner));
        }

        public void PinMemoryBlock(UnifiedPtr ptr)
        {
            var block = ptr.chunk as ManagedMemBlock;
            block.Lock();
        }

        /// <summary>
        /// Releases one Lock only when the block is pinned and returns false otherwise, so extra
        /// calls do not drive the count below zero.
        /// </summary>
        public bool UnpinMemoryBlock(UnifiedPtr ptr)
        {
            var block = ptr.chunk as ManagedMemBlock;
            if (block.IsLocked())
            {
                block.Unlock();
                return true;
            }
            return false;
        }


        public void Touch(UnifiedPtr ptr)
        {
            
        }



        /// <summary>
        /// A negative size, as wrapped blocks have, makes this return false.
        /// </summary>
        public bool TryGetSize(UnifiedPtr ptr, out long size)
        {
            size = ((ManagedMemBlock) ptr.chunk).bytes;
            return size >= 0;
        }

        public IPinnableObject GetOwner(UnifiedPtr ptr)
        {
            var block = ptr.chunk as ManagedMemBlock;
            return block.owner;
        }

        public bool IsPinned(UnifiedPtr ptr)
        {
            var block = ptr.chunk as ManagedMemBlock;
            return block.IsLocked();
        }


        public int Id
        {
            get { return id; }
            set {
                id = value;
                DeviceMemoryPool = new DeviceMemoryPool(device, MemoryPool.Managed, id);
            }
        }

        public DeviceMemoryPool DeviceMemoryPool { get; private set; }

        public void Dispose()
        {
        }
    }
}
