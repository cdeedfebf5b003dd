/*
 * Pins objects into unmanaged memory for CPU computations and maps each resulting address back to
 * the object that owns it. PinDirect notifies the object through OnCpuPinnedStateChanged, which
 * may enqueue related objects; those are pinned as well, transferred when their flags require it,
 * and recorded in a process-wide address-to-object cache that GetOwner consults. Get reuses a
 * per-thread CpuPin for an object already pinned on that thread, raising its lock count instead of
 * pinning again. UnpinDirect reverses this, walking the related objects and removing their
 * addresses from the cache and from the calling thread's lookup. List releases a batch of pins in
 * three passes: notify, unpin, then dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Concurrent;

namespace Quasar.Computations.CPU
{
    public class CpuPin : IPin, IDisposable
    {
        protected IPinnableObject obj;
        /// <summary>
        /// Address returned by PinDirect during construction; Dispose removes this key from the
        /// shared cache.
        /// </summary>
        protected IntPtr unmanagedPtr;

        /// <summary>
        /// Per-thread map from object to its live pin, created lazily in Get; pins built with a
        /// constructor directly are not added, and because each thread sees its own map, the same
        /// object pinned on two threads gets two CpuPin instances.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<IPinnableObject, CpuPin> _pinnedObjLookup;

        /// <summary>
        /// Process-wide map from unmanaged address to owning object, shared by all threads;
        /// PinDirect fills it, and the unpin, Remove, Dispose and ClearCache paths empty it.
        /// </summary>
        private static readonly ConcurrentDictionary<IntPtr, IPinnableObject> _pinnedObjCache =
            new ConcurrentDictionary<IntPtr, IPinnableObject>();

        public CpuPin(IPinnableObject obj)
            : this(obj, ReadWriteModes.Read)
        {
        }

        /// <summary>
        /// Starts at 1 because construction counts as the first lock; each Get that finds an
        /// existing pin adds one through Lock, and Unlock returns true when the count is back to
        /// zero.
        /// </summary>
        protected int lock_count = 1;

        /// <summary>
        /// Pins at once, so creating a CpuPin already moves the object into unmanaged memory and
        /// records its address in the cache.
        /// </summary>
        public CpuPin(IPinnableObject obj, ReadWriteModes readWriteMode)
        {
            this.obj = obj;
            unmanagedPtr = PinDirect(obj, readWriteMode);
        }

        public CpuPin(IPinnableObject obj, bool readWriteMode)
            : this(obj, readWriteMode ? ReadWriteModes.ReadWrite : ReadWriteModes.Read)
        {
        }

        internal static bool AllUnpinned { get { return _pinnedObjCache.IsEmpty; } }
        internal static int PinnedCount { get { return _pinnedObjCache.Count; } }

        public IntPtr unmanagedptr
        {
            get { return unmanagedPtr; }
        }

        public IPinnableObject Obj
        {
            get { return obj; }
        }

        /// <summary>
        /// Fixed-capacity batch of pins; Add writes to the next array slot, so adding more pins
        /// than the capacity throws IndexOutOfRangeException.
        /// </summary>
        public class List : IDisposable
        {
            protected CpuPin[] items;
            protected int count;

            public List(int capacity)
            {
                items = new CpuPin[capacity];
            }

            public void Add(CpuPin pin)
            {
                items[count++] = pin;
            }

            /// <summary>
            /// Every object is first moved back to managed memory and told it is unpinned, then
            /// each is unpinned through UnpinDirect, then each pin drops its address from the
            /// cache; the queue filled by the first pass is not processed further.
            /// </summary>
            public void Dispose()
            {
                Queue<IPinnableObject> affected = new Queue<IPinnableObject>();

                for (int i = 0; i < count; ++i)
                {
                    items[i].obj.TransferToManagedMemory();
                    items[i].obj.OnCpuPinnedStateChanged(affected, false, ReadWriteModes.Read);
                }

                for (int i = 0; i < count; ++i)
                {
                    items[i].Unpin();
                }

                for (int i = 0; i < count; ++i)
                    items[i].Dispose();
            }
        }

        /// <summary>
        /// On a hit in the calling thread's map the existing pin is locked again (and marked dirty
        /// for write modes); otherwise a new pin is created and stored. Example: two Get calls for
        /// one object on one thread return the same instance with lock_count at 2.
        /// </summary>
        public static CpuPin Get(IPinnableObject obj, ReadWriteModes readWriteMode)
        {
            if (_pinnedObjLookup == null)
                _pinnedObjLookup = new Dictionary<IPinnableObject, CpuPin>();

            CpuPin pinnedObj;
            if (_pinnedObjLookup.TryGetValue(obj, out pinnedObj))
            {
                pinnedObj.Lock(readWriteMode);
                return pinnedObj;
            }

            pinnedObj = new CpuPin(obj, readWriteMode);
            _pinnedObjLookup[obj] = pinnedObj;
            return pinnedObj;
        }

        public static CpuPin Get(IPinnableObject obj, bool readWriteMode)
        {
            return Get(obj, readWriteMode ? ReadWriteModes.ReadWrite : ReadWriteModes.Read);
        }

        public static CpuPin Get(IPinnableObject obj)
        {
            return Get(obj, ReadWriteModes.Read);
        }

        public static IntPtr PinDirect(IPinnableObject obj, ReadWriteModes readWriteMode)
        {
            Queue<IPinnableObject> affected = new Queue<IPinnableObject>();
            // The callback lets the object report related objects that must be pinned alongside
            // it; an empty queue means only obj itself is handled.
            obj.OnCpuPinnedStateChanged(affected, true, readWriteMode);
            IntPtr ptr;

            if (affected.Count == 0)
            {
                // The transfer is skipped only when the object uses the host pointer directly
                // without copying: UseHostPtr set and CopyHostPtr clear.
                if (((obj.MemFlags & CpuMemFlags.UseHostPtr) == 0)
                    || ((obj.MemFlags & CpuMemFlags.CopyHostPtr) != 0))
                {
                    // The argument is true only when the mode is exactly Write, not ReadWrite.
                    obj.TransferToUnmanagedMemory(readWriteMode == ReadWriteModes.Write);
                }

                if ((readWriteMode & ReadWriteModes.Write) > 0)
                {
                    obj.SetDirtyInUnmanagedMemory();
                }

                ptr = obj.unmanagedptr;
                // Registering the address here is what lets GetOwner map it back to this object.
                _pinnedObjCache[ptr] = obj;
            }
            else
            {
                List<IPinnableObject> affected2 = new List<IPinnableObject>();

                // The queue can grow while it drains, because each related object's callback may
                // enqueue further ones, so the whole chain is pinned; once any related object
                // exists the mode is widened to ReadWrite.
                while (affected.Count > 0)
                {
                    var item2 = affected.Dequeue();
                    readWriteMode |= ReadWriteModes.ReadWrite;
                    item2.OnCpuPinnedStateChanged(affected, true, ReadWriteModes.ReadWrite);
                    affected2.Add(item2);
                }

                // The same transfer rule as the single-object branch, applied with the widened
                // mode.
                if (((obj.MemFlags & CpuMemFlags.UseHostPtr) == 0)
                    || ((obj.MemFlags & CpuMemFlags.CopyHostPtr) != 0))
                {
                    obj.TransferToUnmanagedMemory(readWriteMode == ReadWriteModes.Write);
                }

                if ((readWriteMode & ReadWriteModes.Write) > 0)
                {
                    obj.SetDirtyInUnmanagedMemory();
                }

                ptr = obj.unmanagedptr;
                _pinnedObjCache[ptr] = obj;

                foreach (var item2 in affected2)
                {
                    if (((item2.MemFlags & CpuMemFlags.UseHostPtr) == 0) ||
                        ((item2.MemFlags & CpuMemFlags.CopyHostPtr) != 0))
                        item2.TransferToUnmanagedMemory(readWriteMode == ReadWriteModes.Write);

                    // A related buffer is marked dirty (the mode was widened to ReadWrite above, as
                    // the kernel can write it through the pointer) and registered by address, so that
                    // unmarshalling the pointers read back finds it as their owner.
                    if ((readWriteMode & ReadWriteModes.Write) > 0)
                    {
                        var newPtr = item2.unmanagedptr;
                        item2.SetDirtyInUnmanagedMemory();
                        _pinnedObjCache[newPtr] = item2;
                    }
                }
            }

            return ptr;
        }

        public static IntPtr PinDirect(IPinnableObject obj, bool readWriteMode)
        {
            return PinDirect(obj, readWriteMode ? ReadWriteModes.ReadWrite : ReadWriteModes.Read);
        }

        /// <summary>
        /// Objects without the Pinned flag are skipped.
        /// </summary>
        public static void UnpinDirect(IPinnableObject obj)
        {
            if ((obj.MemFlags & CpuMemFlags.Pinned) == 0)
                return;

            Queue<IPinnableObject> affected = new Queue<IPinnableObject>();
            // The address and flags are read before the state-change callback, so removal uses the
            // address and pinned state held while the object was pinned (the callback clears it).
            var ptr = obj.unmanagedptr;
            var flags = obj.MemFlags;

            // Host read-only objects are copied back to managed memory before being told they are
            // unpinned.
            if ((obj.MemFlags & CpuMemFlags.HostReadOnly) > 0)
            {
                obj.TransferToManagedMemory();
            }

            obj.OnCpuPinnedStateChanged(affected, false, ReadWriteModes.None);

            IPinnableObject obj3;
            if (affected.Count == 0)
            {
                if ((flags & CpuMemFlags.Pinned) > 0)
                {
                    while (!_pinnedObjCache.TryRemove(ptr, out obj3)
                        && (obj3 == obj))
                    {
                    }

                    if (_pinnedObjLookup != null)
                        _pinnedObjLookup.Remove(obj);
                }
            }
            else
            {
                Queue<IPinnableObject> objectsToRemove = new Queue<IPinnableObject>();
                Queue<IntPtr> ptrsToRemove = new Queue<IntPtr>();

                // Related objects are handled first: each still-pinned one records its address, is
                // notified (which may enqueue more) and is queued for removal; obj and its
                // earlier-read address go last, so the two queues stay in step pair by pair.
                while (affected.Count > 0)
                {
                    var item = affected.Dequeue();

                    if ((item.MemFlags & CpuMemFlags.HostReadOnly) > 0)
                    {
                        item.TransferToManagedMemory();
                    }

                    if ((item.MemFlags & CpuMemFlags.Pinned) > 0)
                    {
                        ptrsToRemove.Enqueue(item.unmanagedptr);
                        item.OnCpuPinnedStateChanged(affected, false, ReadWriteModes.None);
                        objectsToRemove.Enqueue(item);
                    }
                }

                ptrsToRemove.Enqueue(ptr);
                objectsToRemove.Enqueue(obj);

                while (objectsToRemove.Count > 0)
                {
                    var item = objectsToRemove.Dequeue();
                    var item_ptr = ptrsToRemove.Dequeue();

                    // A key that exists but fails to be removed is queued again, so the loop
                    // retries it after the remaining pairs.
                    if (_pinnedObjCache.ContainsKey(item_ptr) &&
                        !_pinnedObjCache.TryRemove(item_ptr, out obj3))
                    {
                        ptrsToRemove.Enqueue(item_ptr);
                        objectsToRemove.Enqueue(item);
                    }

                    if (_pinnedObjLookup != null)
                        _pinnedObjLookup.Remove(item);
                }
            }
        }

        /// <summary>
        /// Cache entries flagged IsDynKernelMemory are not returned here; those addresses, and
        /// addresses missing from the cache, are resolved by the engine's dynamic kernel memory
        /// manager.
        /// </summary>
        public static IPinnableObject GetOwner(IntPtr ptr)
        {
            IPinnableObject obj;
            if (_pinnedObjCache.TryGetValue(ptr, out obj)
                && (obj.MemFlags & CpuMemFlags.IsDynKernelMemory) == 0)
                return obj;

            return CpuMgr.Engine.DynKernelMemoryMgr.GetOwner(ptr);
        }

        /// <summary>
        /// Disposes every cached object that implements IDisposable and is not dynamic kernel
        /// memory, then empties the whole cache.
        /// </summary>
        internal static void ClearCache()
        {
            foreach (var item in _pinnedObjCache)
            {
                var item2 = item.Value as IDisposable;
                if (item2 != null
                    && (item.Value.MemFlags & CpuMemFlags.IsDynKernelMemory) == 0)
                    item2.Dispose();
            }

            _pinnedObjCache.Clear();
        }

        private void Unpin()
        {
            UnpinDirect(obj);
        }

        /// <summary>
        /// Only removes this pin's address from the shared cache; it does not unpin the object or
        /// remove it from the per-thread lookup.
        /// </summary>
        public void Dispose()
        {
            IPinnableObject removed;
            _pinnedObjCache.TryRemove(this.unmanagedPtr, out removed);
        }

        internal static void Remove(IPinnableObject obj)
        {
            var ptr = obj.unmanagedptr;
            IPinnableObject obj2;
            while (!_pinnedObjCache.TryRemove(ptr, out obj2) && obj2 == obj)
            {
            }
        }

        /// <summary>
        /// Only a CPU pointer exists for this pin; any other pointer type throws
        /// InvalidOperationException.
        /// </summary>
        public IntPtr GetPointer(PointerTypes pointerType)
        {
            if (pointerType == PointerTypes.CPUPointer)
                return unmanagedPtr;

            throw new InvalidOperationException();
        }

        public IRefCountable Target
        {
            get
            {
                return this.obj;
            }
        }

        public void Lock(ReadWriteModes readWriteMode)
        {
            // Interlocked keeps the count consistent when several threads lock or unlock the same
            // pin.
            Interlocked.Increment(ref lock_count);
            if ((readWriteMode & ReadWriteModes.Write) > 0)
            {
                obj.SetDirtyInUnmanagedMemory();
            }
        }

        /// <summary>
        /// Unlock only reports whether the count reached zero; the object stays pinned until
        /// UnpinDirect runs.
        /// </summary>
        public bool Unlock(ReadWriteModes readWriteMode)
        {
            var new_count = Interlocked.Decrement(ref lock_count);

            return new_count == 0;
        }
    }
}
