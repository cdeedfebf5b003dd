/*
 * Presents up to three per-pool AutoMemoryMgr instances of one device as a single IMemoryMgr. The
 * constructor creates a sub-manager only for each pool named in pools. Allocate and CanAllocate
 * pick a sub-manager by the exact flags value. Every per-pointer call is forwarded to the
 * sub-manager stored in the pointer's allocator field, so each pointer goes back to the manager
 * that made it. Statistics are combined with MemoryStats addition, and Dispose releases each
 * sub-manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.HyperionEngine.MemoryResourceMgr;

namespace Quasar.HyperionEngine.MemoryMgr
{
    internal sealed class HybridMemoryMgr : IMemoryMgr
    {
        /// <summary>
        /// Each of these three fields stays null when its pool is not requested; the switch
        /// statements then throw for the matching flags.
        /// </summary>
        private IMemoryMgr deviceMemoryMgr;
        private IMemoryMgr mappedHostMemoryMgr;
        private IMemoryMgr sharedHostMemoryMgr;
        private readonly IComputationDevice device;
        private int id;

        public HybridMemoryMgr(IComputationDevice device, MemoryPool[] pools, GPUMemoryModel memoryModel, int reservedGPUMemInMB)
        {
            this.device = device;
            if (pools.Contains(MemoryPool.Device))
            {
                deviceMemoryMgr = new AutoMemoryMgr(device, MemoryPool.Device, memoryModel, reservedGPUMemInMB);
            }

            if (pools.Contains(MemoryPool.MappedHost))
            {
                mappedHostMemoryMgr = new AutoMemoryMgr(device, MemoryPool.MappedHost, memoryModel, reservedGPUMemInMB);
            }

            if (pools.Contains(MemoryPool.SharedHost))
            {
                sharedHostMemoryMgr = new AutoMemoryMgr(device, MemoryPool.SharedHost, memoryModel, reservedGPUMemInMB);
            }
        }

        /// <summary>
        /// Relies on the pointer's allocator being an IMemoryMgr; the cast throws
        /// InvalidCastException for any other allocator object.
        /// </summary>
        private IMemoryMgr GetMemoryMgrForPointer(UnifiedPtr ptr)
        {
            return (IMemoryMgr) ptr.allocator;
        }

        public void PinMemoryBlock(UnifiedPtr ptr)
        {
            GetMemoryMgrForPointer(ptr).PinMemoryBlock(ptr);
        }

        public bool UnpinMemoryBlock(UnifiedPtr ptr)
        {
            return GetMemoryMgrForPointer(ptr).UnpinMemoryBlock(ptr);
        }


        public void Touch(UnifiedPtr ptr)
        {
            GetMemoryMgrForPointer(ptr).Touch(ptr);
        }

        public bool TryGetSize(UnifiedPtr ptr, out long size)
        {
            return GetMemoryMgrForPointer(ptr).TryGetSize(ptr, out size);
        }

        public IPinnableObject GetOwner(UnifiedPtr ptr)
        {
            return GetMemoryMgrForPointer(ptr).GetOwner(ptr);
        }

        public bool IsPinned(UnifiedPtr ptr)
        {
            return GetMemoryMgrForPointer(ptr).IsPinned(ptr);
        }

        /// <summary>
        /// Lists the sub-managers that exist, in a fixed order; for example, device and shared-host
        /// pools give "Hybrid memory manager (device, shared-host)".
        /// </summary>
        public string Name
        {
            get
            {
                var list = new List<string>();
                if (deviceMemoryMgr != null)
                    list.Add("device");
                if (mappedHostMemoryMgr != null)
                    list.Add("mapped-host");
                if (sharedHostMemoryMgr != null)
                    list.Add("shared-host");
                return String.Format("Hybrid memory manager ({0})", String.Join(", ", list));
            }
        }

        /// <summary>
        /// Sums the counters of the sub-managers, while MemFragmentation becomes the largest of
        /// their values, as MemoryStats addition defines. Starting from a default struct means that
        /// a manager with no pools reports all zeros.
        /// </summary>
        public MemoryStats GetMemoryStats()
        {
            var stats = new MemoryStats();
            if (deviceMemoryMgr != null)
                stats += deviceMemoryMgr.GetMemoryStats();
            if (mappedHostMemoryMgr != null)
                stats += mappedHostMemoryMgr.GetMemoryStats();
            if (sharedHostMemoryMgr != null)
                stats += sharedHostMemoryMgr.GetMemoryStats();
            return stats;
        }

        public IComputationDevice[] Devices
        {
            // A new one-element array is built on every call.
            get { return new[] { device }; }
        }

        public IComputationDevice PrimaryDevice
        {
            get { return device; }
        }

        public MemoryPool Pool
        {
            // Reports Device whichever pools are present.
            get { return MemoryPool.Device; }
        }


        /// <summary>
        /// Flags are matched by whole value, not by bit: None goes to device memory, PinnedHostMem
        /// to mapped host memory and UnifiedMem to shared host memory. Any other value, any
        /// combination of flags, or a missing sub-manager ends in InvalidOperationException.
        /// </summary>
        public CanAllocateResults CanAllocate(long bytes, AllocationFlags flags)
        {
            switch (flags)
            {
                case AllocationFlags.None:
                    if (deviceMemoryMgr != null) return deviceMemoryMgr.CanAllocate(bytes, flags);
                    break;
                case AllocationFlags.PinnedHostMem:
                    if (mappedHostMemoryMgr != null) return mappedHostMemoryMgr.CanAllocate(bytes, flags);
                    break;
                case AllocationFlags.UnifiedMem:
                    if (sharedHostMemoryMgr != null) return sharedHostMemoryMgr.CanAllocate(bytes, flags);
                    break;
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Routes requests the same way CanAllocate does and throws InvalidOperationException in
        /// the same cases.
        /// </summary>
        public UnifiedPtr Allocate(MatrixElemTypeId elemType, Type elemRawType, int elemSize, int numChannels, int[] dims,
            AllocationFlags flags, IPinnableObject owner)
        {
            switch (flags)
            {
                case AllocationFlags.None:
                    if (deviceMemoryMgr != null) return deviceMemoryMgr.Allocate(elemType, elemRawType, elemSize, numChannels, dims, flags, owner);
                    break;
                case AllocationFlags.PinnedHostMem:
                    if (mappedHostMemoryMgr != null) return mappedHostMemoryMgr.Allocate(elemType, elemRawType, elemSize, numChannels, dims, flags, owner);
                    break;
                case AllocationFlags.UnifiedMem:
                    if (sharedHostMemoryMgr != null) return sharedHostMemoryMgr.Allocate(elemType, elemRawType, elemSize, numChannels, dims, flags, owner);
                    break;
            }
            throw new InvalidOperationException();
        }

        public void Free(UnifiedPtr ptr)
        {
            GetMemoryMgrForPointer(ptr).Free(ptr);
        }

        /// <summary>
        /// Setting Id also replaces DeviceMemoryPool with a pool tagged by the new id; until Id is
        /// first set, DeviceMemoryPool is null.
        /// </summary>
        public int Id
        {
            get { return id; }
            set
            {
                id = value;
                DeviceMemoryPool = new DeviceMemoryPool(device, MemoryPool.Device, value);
            }
        }

        public DeviceMemoryPool DeviceMemoryPool { get; private set; }


        public void Dispose()
        {
            Utils.DisposeSafe(ref deviceMemoryMgr);
            Utils.DisposeSafe(ref mappedHostMemoryMgr);
            Utils.DisposeSafe(ref sharedHostMemoryMgr);
        }
    }
}
