/*
 * Pins an object for CUDA commands and keeps it in device or texture memory while they use it. A
 * per-thread cache maps each object to one pin, so repeated Get calls reuse that pin and raise its
 * reference count. Apply records a command and lets the object enqueue dependent objects, which
 * are pinned too. It copies data across when the wanted memory lacks a current copy, pins the
 * device block, and marks the data dirty on writes. Dispose lowers the count; at zero it reverses
 * the pinning, removes cache entries and releases the objects.
 */
using System;
using System.Collections.Generic;
using GASS.CUDA;
using GASS.CUDA.Types;
using Quasar.Runtime;
using System.Linq;

namespace Quasar.Computations.CUDA
{
    public class CuPin : IPin, IDisposable
    {
        protected IPinnableObject obj;
        private CUdeviceptr ptr;
        internal ReadWriteModes readWriteMode;
        CuLockModes lockMode;

        /// <summary>
        /// Both counts start at 1, which stands for the Get call that created the pin.
        /// </summary>
        private int ref_count = 1;
        private int lock_count = 1;

        internal List<CuCommand> cmds = new List<CuCommand>();

        /// <summary>
        /// Each thread has its own cache, created on first use in Get, so pins made on one thread
        /// are not seen by another.
        /// </summary>
        [ThreadStatic]
        protected static Dictionary<IPinnableObject, CuPin> _pinnedObjCache;
        
        private CuPin(IPinnableObject obj, ReadWriteModes readWriteMode, CuLockModes lockMode)
        {
            this.obj = obj;
            // This Addref is balanced by obj.Release in Dispose once ref_count reaches zero.
            this.obj.Addref();
            this.readWriteMode = readWriteMode;
            this.lockMode = lockMode;
        }

        public static CuPin Get(IPinnableObject obj, ReadWriteModes readWriteMode, CuLockModes lockMode) 
        {
            CuPin eng;
            var _cache = _pinnedObjCache ?? (_pinnedObjCache = new Dictionary<IPinnableObject, CuPin>());
            // On a cache hit, the access mode is widened by OR, the lock mode is replaced by the
            // newest one, and both counts go up.
            if (_cache.TryGetValue(obj, out eng))
            {
                eng.ref_count++;
                eng.readWriteMode |= readWriteMode;
                eng.lockMode = lockMode;
                eng.Lock(readWriteMode);
                return eng;
            }
            
            eng = new CuPin(obj, readWriteMode, lockMode);
            _cache[obj] = eng;
            return eng;
        }

        public static CuPin Get(IPinnableObject obj, bool readWriteMode)
        {
            // true maps to ReadWrite and false to Read; both use device memory.
            return CuPin.Get(obj, readWriteMode ? ReadWriteModes.ReadWrite : ReadWriteModes.Read, CuLockModes.DeviceMemory);
        }

        public static CuPin Get(IPinnableObject obj)
        {
            return CuPin.Get(obj, false);
        }

        public static ReadWriteModes GetRWMode(Quasar.TypeSystem.AccessModifiers mod)
        {
            // const takes priority, so const|out gives Read; with neither flag set the result is
            // ReadWrite.
            if ((mod & Quasar.TypeSystem.AccessModifiers.@const) > 0)
            {
                return ReadWriteModes.Read;
            }
            if ((mod & Quasar.TypeSystem.AccessModifiers.@out) > 0)
            {
                return ReadWriteModes.Write;
            }
            return ReadWriteModes.ReadWrite;
        }

        public static bool IsNoCopy(ReadWriteModes readWriteMode)
        {
            // With Write-only or None access, the old contents need not be copied, and this result
            // is passed as the transfer's no-copy flag.
            return readWriteMode == ReadWriteModes.Write || readWriteMode == ReadWriteModes.None;
        }

        private CuMemoryMgr GetMemoryMgr(CuEngine engine, IPinnableObject obj)
        {
            return engine.GetMemoryMgr(obj.MemFlags);
        }

        internal void Apply(CuCommand cmd)
        {
            var added = cmds.Contains(cmd);
            // A command already recorded is applied again only when the mode includes Write; in
            // that case it is added to cmds a second time.
            if (added)
            {
                if (!readWriteMode.HasFlagSet(ReadWriteModes.Write)) return;
            }
            cmds.Add(cmd);

            var xstack = new Queue<IPinnableObject>();
            // The object may enqueue dependent objects into xstack; an empty queue means it is
            // handled alone.
            obj.OnPinnedStateChanged(cmd, xstack, true, readWriteMode);
            var memmgr = GetMemoryMgr(cmd.Engine, obj);
            if (xstack.Count == 0)
            {
                // Data is copied to the device when it is not there yet, or when it is dirty in
                // system or texture memory and the mode is not zero.
                if (lockMode.HasFlagSet(CuLockModes.DeviceMemory) && (((obj.MemFlags & CuMemFlags.InDeviceMemory) == 0) ||
                    (((obj.MemFlags & (CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInTextureMem)) != 0) && readWriteMode != 0))) // transfer data to device
                {
                    obj.TransferToDeviceMemory(cmd.Stream, IsNoCopy(readWriteMode));
                }
                if (lockMode.HasFlagSet(CuLockModes.TextureMemory) && (((obj.MemFlags & CuMemFlags.InTextureMemory) == 0) ||
                    (((obj.MemFlags & (CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem)) != 0) && readWriteMode != 0)))
                {
                    obj.TransferToArrayMemory(cmd.Stream, IsNoCopy(readWriteMode));
                }
                // ptr is read after the transfer, so it holds the current device allocation.
                ptr = obj.deviceptr;
                memmgr.PinMemoryBlock(ptr);

                // set dirty
                if (readWriteMode.HasFlagSet(ReadWriteModes.Write)) // if its not restricted to read only, we assume the command writes to the data
                {
                    if (lockMode.HasFlagSet(CuLockModes.DeviceMemory))
                    {
                        obj.SetDirtyInDeviceMemory();
                    }
                    else if (lockMode.HasFlagSet(CuLockModes.TextureMemory))
                    {
                        obj.SetDirtyInTextureMemory();
                    }
                }
            }
            else
            {
                // Each dependent is pinned ReadWrite with the same lock mode through Get, so it
                // shares the cache and its count. It is linked to the command both ways and may
                // enqueue more dependents, so they are visited in queue order.
                var stack = new List<IPinnableObject>();
                while (xstack.Count > 0)
                {
                    var el = xstack.Dequeue();
                    var pin = Get(el, ReadWriteModes.ReadWrite, lockMode);
                    pin.cmds.Add(cmd);
                    cmd.Add(pin);
                    el.OnPinnedStateChanged(cmd, xstack, true, ReadWriteModes.ReadWrite);
                    stack.Add(el);
                }

                // transfer data to device
                if (lockMode.HasFlagSet(CuLockModes.DeviceMemory) && (((obj.MemFlags & CuMemFlags.InDeviceMemory) == 0) || (obj.MemFlags & (CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInTextureMem)) != 0))
                {
                    obj.TransferToDeviceMemory(cmd.Stream, IsNoCopy(readWriteMode));
                }
                if (lockMode.HasFlagSet(CuLockModes.TextureMemory) && (((obj.MemFlags & CuMemFlags.InTextureMemory) == 0) || (obj.MemFlags & (CuMemFlags.DirtyInSysMem | CuMemFlags.DirtyInDevMem)) != 0))
                {
                    obj.TransferToArrayMemory(cmd.Stream, IsNoCopy(readWriteMode));
                }
                ptr = obj.deviceptr;
                // The block is pinned only when the memory manager reports an IPinnableObject as
                // its owner.
                if (memmgr.GetOwner(ptr) is IPinnableObject)
                    memmgr.PinMemoryBlock(ptr);

                // set dirty
                if (readWriteMode.HasFlagSet(ReadWriteModes.Write)) // if its not restricted to read only, we assume the command writes to the data
                {
                    if (lockMode.HasFlagSet(CuLockModes.DeviceMemory))
                    {
                        obj.SetDirtyInDeviceMemory();
                    }
                    else if (lockMode.HasFlagSet(CuLockModes.TextureMemory))
                    {
                        obj.SetDirtyInTextureMemory();
                    }
                }

                // Dependents are finished in reverse order of discovery. Each one gets a full copy
                // if needed, is pinned, and is marked dirty in device memory, whatever the
                // caller's mode was.
                while (stack.Count > 0)
                {
                    var el = stack.Last(); stack.RemoveAt(stack.Count - 1);
                    if ((el.MemFlags & CuMemFlags.InDeviceMemory) == 0 || (el.MemFlags & (CuMemFlags.DirtyInSysMem)) != 0)
                    {
                        el.TransferToDeviceMemory(cmd.Stream, false);
                    }
                    var el_ptr = el.deviceptr;
                    memmgr = GetMemoryMgr(cmd.Engine, el);
                    if (memmgr.GetOwner(el_ptr) is IPinnableObject)
                        memmgr.PinMemoryBlock(el_ptr);
                    el.SetDirtyInDeviceMemory();
                }
            }
        }

        public static IPinnableObject GetOwner(CUdeviceptr ptr)
        {
            // Looks up the owner in the global CuMgr.MemoryMgr, not in the manager chosen from an
            // object's flags.
            return CuMgr.MemoryMgr.GetOwner(ptr);
        }

        public CUdeviceptr deviceptr
        {
            get
            {
                return ptr;
            }
        }

        public IntPtr GetPointer(PointerTypes pointerType)
        {
            // Only a CUDA device pointer can be returned; any other kind throws
            // InvalidOperationException. Before Apply, the value is the default pointer.
            if (pointerType == PointerTypes.CUDADevicePointer)
            {
                return new IntPtr((long)this.ptr);
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        public IRefCountable Target
        {
            get { return obj; }
        }

        public void Lock(ReadWriteModes readWriteMode)
        {
            // The mode argument is ignored; only the count changes.
            System.Threading.Interlocked.Increment(ref lock_count);
        }

        public bool Unlock(ReadWriteModes readWriteMode)
        {
            // Returns true when this call brings the lock count to zero.
            return System.Threading.Interlocked.Decrement(ref lock_count) == 0;
        }
        

        public void Dispose()
        {
            // The count is lowered without Interlocked, unlike lock_count.
            if (--ref_count == 0)
            {
                var xstack = new Queue<IPinnableObject>();
                // A null command with false tells the object it is being unpinned, and it may
                // enqueue dependents.
                obj.OnPinnedStateChanged(null, xstack, false, ReadWriteModes.Read);
                if (xstack.Count == 0)
                {
                    var dev_ptr = obj.deviceptr;
                    // A zero device pointer means no block exists, so nothing is unpinned.
                    if ((long)dev_ptr != 0)
                        GetMemoryMgr(CuMgr.Engine, obj).UnpinMemoryBlock(dev_ptr);
                    _pinnedObjCache.Remove(obj);
                    obj.Release();
                }
                else
                {
                    Dictionary<IPinnableObject, CuPin> _cache = null;
                    var stack = new List<IPinnableObject>();
                    stack.Add(obj);
                    while (xstack.Count > 0)
                    {
                        var el = xstack.Dequeue();
                        CuPin pin;
                        // Dependents with no pin in the cache are skipped. Those whose count drops
                        // to zero enqueue their own dependents and are collected for cleanup.
                        if (!_pinnedObjCache.TryGetValue(el, out pin)) continue;
                        if (--pin.ref_count == 0)
                        {
                            el.OnPinnedStateChanged(null, xstack, false, ReadWriteModes.Read);
                            stack.Add(el);
                            pin.ptr = default(CUdeviceptr);
                        }
                    }
                    // obj is first in the list. Only elements flagged PinnedInDevMem are unpinned,
                    // removed from the cache and released.
                    foreach (var el in stack)
                    {
                        if ((el.MemFlags & CuMemFlags.PinnedInDevMem) > 0) // Unpin the block if it was previously pinned
                        {
                            var el_ptr = el.deviceptr;
                            var memmgr = GetMemoryMgr(CuMgr.Engine, obj);
                            if ((long)el_ptr != 0 && memmgr.GetOwner(el_ptr) is IPinnableObject)
                            {
                                memmgr.UnpinMemoryBlock(el_ptr);
                            }
                            _cache = _cache ?? _pinnedObjCache;
                            _cache.Remove(el);
                            el.Release();
                        }
                    }
                }
                // Clearing ptr makes deviceptr return the default pointer after release.
                ptr = default(CUdeviceptr);
            }
        }
    }

    static class EnumExt
    {
        /// <summary>
        /// True when any bit of flag is set in m, so testing against a|b succeeds if either bit is
        /// set.
        /// </summary>
        public static bool HasFlagSet(this ReadWriteModes m, ReadWriteModes flag)
        {
            return (m & flag) > 0;
        }

        public static bool HasFlagSet(this CuLockModes m, CuLockModes flag)
        {
            return (m & flag) > 0;
        }
    }
}
