using System.Text;

namespace Quasar.HyperionEngine.MemoryResourceMgr
{
    /// <summary>
    /// Residency record of one pinnable object: for every memory manager of the engine (slot i
    /// belongs to engine.MemoryMgrs[i]) it keeps the object's memory there and whether that copy
    /// is allocated, up to date, dirty (holds changes the other copies lack) and pinned.
    /// </summary>
    public sealed class MemoryResource
    {
        /// <summary>
        /// State of the object in the memory of one memory manager.
        /// </summary>
        public struct DeviceSpecificData
        {
            public UnifiedPtr ptr;
            /// <summary>Size in bytes of one element in this memory.</summary>
            public int entitySize;
            public bool isAllocated;
            public bool isUp2date;
            public bool isDirty;
            /// <summary>Number of pins currently held on this copy.</summary>
            public int pinCount;
        }

        public readonly ComputationEngine engine;
        public readonly DeviceSpecificData[] data;

        public MemoryResource(ComputationEngine engine)
        {
            this.engine = engine;
            this.data = new DeviceSpecificData[engine.MemoryMgrs.Length];
        }

        /// <summary>
        /// Number of slots (the number of memory managers of the engine).
        /// </summary>
        public int NumDevices
        {
            get { return data.Length; }
        }

        public bool IsAllocated(int index)
        {
            return data[index].isAllocated;
        }

        public bool IsDirty(int index)
        {
            return data[index].isDirty;
        }

        public bool IsAnyDirty()
        {
            for (int i = 0; i < data.Length; i++)
                if (data[i].isDirty)
                    return true;
            return false;
        }

        public UnifiedPtr GetRawPointer(int index)
        {
            return data[index].ptr;
        }

        public int GetEntitySize(int index)
        {
            return data[index].entitySize;
        }

        public bool IsPinned(int index)
        {
            return data[index].pinCount > 0;
        }

        public bool IsPinned()
        {
            for (int i = 0; i < data.Length; i++)
                if (data[i].pinCount > 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Finds the slot that holds the newest data: a dirty slot if there is one, otherwise the
        /// first allocated up-to-date slot. owner is null when no slot holds data yet.
        /// </summary>
        public void GetDataOwner(ComputationEngine engine, out DeviceMemoryPool owner)
        {
            int index = -1;
            for (int i = 0; i < data.Length && index < 0; i++)
                if (data[i].isAllocated && data[i].isDirty)
                    index = i;
            for (int i = 0; i < data.Length && index < 0; i++)
                if (data[i].isAllocated && data[i].isUp2date)
                    index = i;
            owner = index < 0 ? null : engine.MemoryMgrs[index].DeviceMemoryPool;
        }

        /// <summary>
        /// A transfer to target is needed when one of its slots is not allocated or not up to
        /// date, or when a slot outside the target holds changes.
        /// </summary>
        public bool IsTransferNeeded(DeviceMemoryPool target)
        {
            foreach (int i in target)
                if (!data[i].isAllocated || !data[i].isUp2date)
                    return true;
            for (int i = 0; i < data.Length; i++)
                if (data[i].isDirty && !target.Contains(i))
                    return true;
            return false;
        }

        /// <summary>
        /// Records a transfer from source to target. When the source held changes, every slot
        /// but the source (the target too, so that the caller copies into it) becomes outdated
        /// and the source is clean again. With
        /// markUp2date the allocated target slots are marked up to date as well (otherwise the
        /// caller does so per slot after copying).
        /// </summary>
        public void UpdateFlagsAfterTransfer(DeviceMemoryPool source, DeviceMemoryPool target, bool markUp2date)
        {
            int src = (int)source;
            if (src >= 0 && data[src].isDirty)
            {
                for (int i = 0; i < data.Length; i++)
                    if (i != src)
                        data[i].isUp2date = false;
                data[src].isDirty = false;
            }
            if (markUp2date)
                foreach (int i in target)
                    if (data[i].isAllocated)
                        data[i].isUp2date = true;
        }

        /// <summary>
        /// Sets the dirty flag of the allocated slots of target; a dirty slot is up to date by
        /// definition.
        /// </summary>
        public void MarkDirty(DeviceMemoryPool target, bool dirty)
        {
            foreach (int i in target)
            {
                if (!data[i].isAllocated)
                    continue;
                data[i].isDirty = dirty;
                if (dirty)
                    data[i].isUp2date = true;
            }
        }

        /// <summary>
        /// Takes or releases a pin on slot index. The memory manager keeps the memory of a pinned
        /// copy in place (the first pin pins the block, the last release unpins it).
        /// </summary>
        public void SetPinnedState(int index, bool pinned)
        {
            IMemoryMgr memMgr = engine.MemoryMgrs[index];
            if (pinned)
            {
                if (data[index].pinCount++ == 0 && data[index].isAllocated)
                    memMgr.PinMemoryBlock(data[index].ptr);
                if (data[index].isAllocated)
                    memMgr.Touch(data[index].ptr);
            }
            else if (data[index].pinCount > 0)
            {
                if (--data[index].pinCount == 0 && data[index].isAllocated)
                    memMgr.UnpinMemoryBlock(data[index].ptr);
            }
        }

        /// <summary>
        /// Allocates the memory of owner in every slot of target that has none yet.
        /// </summary>
        public void Acquire(DeviceMemoryPool target, IPinnable owner)
        {
            foreach (int i in target)
                if (!data[i].isAllocated)
                    owner.AcquireDeviceResourcesForDevice(engine, engine.MemoryMgrs[i].PrimaryDevice, i);
        }

        /// <summary>
        /// Releases the memory of owner in every allocated slot of target and forgets the
        /// device pointer registration of owner.
        /// </summary>
        public void Dispose(IPinnable owner, DeviceMemoryPool target)
        {
            foreach (int i in target)
            {
                if (!data[i].isAllocated)
                    continue;
                IMemoryMgr memMgr = engine.MemoryMgrs[i];
                IComputationDevice device = memMgr.PrimaryDevice;
                IObjectStore store = device.DeviceContext.ObjectStore;
                if (store != null && memMgr.Pool == MemoryPool.Device)
                {
                    object raw = device.UnifiedPointerToRaw(data[i].ptr);
                    if (store.Lookup(raw) == owner)
                        store.Remove(raw);
                }
                if (data[i].pinCount > 0)
                    memMgr.UnpinMemoryBlock(data[i].ptr);
                memMgr.Free(data[i].ptr);
                data[i] = new DeviceSpecificData();
            }
        }

        /// <summary>
        /// One group per slot: A(llocated), U(p to date), D(irty), P(inned), '-' where unset.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].isAllocated ? 'A' : '-');
                sb.Append(data[i].isUp2date ? 'U' : '-');
                sb.Append(data[i].isDirty ? 'D' : '-');
                sb.Append(data[i].pinCount > 0 ? 'P' : '-');
            }
            return sb.ToString();
        }
    }
}
