/*
 * Host buffer of a fixed byte size, obtained from a CuMemoryMgr and optionally pinned, that
 * managed arrays are copied into and out of. Read and Write pin the managed array with a GCHandle
 * and copy exactly size bytes. Pin and Unpin update the flag and forward to the memory manager,
 * and Dispose returns the block once.
 */
using GASS.CUDA.Types;
using System;
using System.Runtime.InteropServices;
using Quasar.Computations.CPU;
using GASS.CUDA;
using Quasar.Computations.Math;
using Quasar.Utils;

namespace Quasar.Computations.CUDA
{
    internal class CuPinnedUnsafeArray : ICpuUnsafeArray, IDisposable
    {
        protected CuMemoryMgr.UnifiedPtr ptr;
        protected long size, numel;
        protected bool isPinned;
        protected Type elemType;
        protected CuMemoryMgr memoryMgr;

        public CuPinnedUnsafeArray(CuMemoryMgr memoryMgr, Type elemType, long numel, long size, bool pinned, IPinnableObject owner)
        {
            this.size = size;
            this.numel = numel;
            this.elemType = elemType;
            this.isPinned = pinned;
            // The pinned flag chooses the allocation mode, and owner is passed to the memory
            // manager along with the request.
            this.ptr = memoryMgr.Allocate(size, (pinned ? CuMemoryMgr.AllocationFlags.Pinned : CuMemoryMgr.AllocationFlags.None), owner); 
            this.memoryMgr = memoryMgr;
        }


        public IntPtr Pointer
        {
            get { return new IntPtr((long)ptr.value); }
        }

        public MemorySpan<Byte> CreateMemorySpan()
        {
            return new MemorySpan<byte>((IntPtr)ptr, size);
        }

        public bool IsDirty { get; set; }

        public bool NeedsUpdate { get; set; }

        public bool IsPinned { get { return isPinned; } }



        public void Dispose()
        {
            // Resetting ptr to its default makes a second Dispose skip the Free call.
            if (ptr.IsNull == false)
            {
                memoryMgr.Free(ptr, size);
                ptr = default(CuMemoryMgr.UnifiedPtr);
            }
        }

        public void Pin()
        {
            isPinned = true;
            memoryMgr.PinMemoryBlock(ptr);
        }

        public Array Read()
        {
            var data = GenericTypes.NewArray(elemType, numel);
            Read(data);
            return data;
        }

        public void Read(Array dst)
        {            
            // The array is pinned so the garbage collector cannot move it during the raw copy; dst
            // must span at least size bytes.
            GCHandle hnd = GCHandle.Alloc(dst, GCHandleType.Pinned);
            Unsafe.UnsafeCopyMemory(hnd.AddrOfPinnedObject(), (IntPtr)ptr, size);
            hnd.Free();
        }

        public void Unpin()
        {
            isPinned = false;
            memoryMgr.UnpinMemoryBlock(ptr);
        }

        public void Write(Array data)
        {            
            GCHandle hnd = GCHandle.Alloc(data, GCHandleType.Pinned);
            Unsafe.UnsafeCopyMemory((IntPtr)ptr, hnd.AddrOfPinnedObject(), size);
            hnd.Free();
        }




    }
}
