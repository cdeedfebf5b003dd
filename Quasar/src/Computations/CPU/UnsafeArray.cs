/*
 * Four implementations of ICpuUnsafeArray, each exposing a raw pointer together with copy-in,
 * copy-out and span access over one block of memory. They differ in who owns that memory: a
 * managed array kept pinned by a GC handle, an address in the dynamic kernel memory pool that is
 * handed back to the pool manager on Dispose, an aligned block from the unmanaged heap, and a
 * caller-supplied host pointer that is never freed here. Read(Array) and Write pin the managed
 * array only for the duration of a single copy.
 */
using System;
using System.Runtime.InteropServices;
using Quasar.Computations.Math;
using Quasar.Utils;

namespace Quasar.Computations.CPU
{
    /// <summary>
    /// Managed wrapper around an array instance. Supports read/write access from native code through a pointer.
    /// </summary>
    public class ManagedUnsafeArray : ICpuUnsafeArray, IDisposable
    {
        /// <summary>
        /// Pinned when the object is built and held until Dispose, so the array never moves and
        /// Pointer stays valid.
        /// </summary>
        protected GCHandle handle;

        /// <summary>
        /// Reported by IsPinned and toggled by Pin and Unpin; the handle stays pinned either way.
        /// </summary>
        protected bool isPinned;

        public ManagedUnsafeArray(Array data, bool pinned)
        {
            this.isPinned = pinned;

            this.handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        }

        public void Pin()
        {
            this.isPinned = true;
        }

        public void Unpin()
        {
            this.isPinned = false;
        }

        public bool IsPinned
        {
            get { return this.isPinned; }
        }

        public void Read(Array dst)
        {
            // Copies the element size times dst.Length bytes, so the destination's length sets the
            // amount; an int[10] receives 40 bytes.
            var newHandle = GCHandle.Alloc(dst, GCHandleType.Pinned);

            Unsafe.UnsafeCopyMemory(newHandle.AddrOfPinnedObject(),
                this.handle.AddrOfPinnedObject(),
                Marshal.SizeOf(dst.GetType().GetElementType()) * dst.Length);
            

            newHandle.Free();
        }

        public Utils.MemorySpan<byte> CreateMemorySpan()
        {
            var arr = Read();
            // The span length in bytes is the element count times the element size, for example 64
            // for byte[64] and 80 for double[10].
            return new Utils.MemorySpan<byte>(this.handle.AddrOfPinnedObject(), arr.LongLength * Marshal.SizeOf(arr.GetType().GetElementType()));
        }

        public Array Read()
        {
            return (Array)this.handle.Target;
        }

        public void Write(Array data)
        {
            var arr = (Array)this.handle.Target;

            // Writing the wrapped array itself does nothing because the data is already in place;
            // otherwise the wrapped array's length and element size set the byte count.
            if (arr != data)
            {
                var newHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
                
                Unsafe.UnsafeCopyMemory(this.handle.AddrOfPinnedObject(),
                    newHandle.AddrOfPinnedObject(),
                    Marshal.SizeOf(arr.GetType().GetElementType()) * arr.Length);
                
                newHandle.Free();
            }
        }

        public IntPtr Pointer
        {
            get { return this.handle.AddrOfPinnedObject(); }
        }

        /// <summary>
        /// Always false, and the setter ignores its value.
        /// </summary>
        public bool IsDirty
        {
            get { return false; }
            set { }
        }

        public bool NeedsUpdate
        {
            get { return false; }
            set { }
        }

        public void Dispose()
        {
            // Checking IsAllocated makes a second Dispose harmless.
            if (this.handle.IsAllocated)
                this.handle.Free();
        }
    }

    /// <summary>
    /// Typed wrapper around a pointer inside mempool memory.
    /// </summary>
    public class DynKernelMemoryUnsafeArray : ICpuUnsafeArray, IDisposable
    {
        /// <summary>
        /// Address inside the dynamic kernel memory pool; Dispose gives it back to the pool
        /// manager.
        /// </summary>
        protected IntPtr ptr;

        /// <summary>
        /// Length is counted in elements of elemType, so byte counts are length times
        /// Marshal.SizeOf(elemType); a length of 12 with an int element type is 48 bytes.
        /// </summary>
        protected long length;

        protected Type elemType;
        
        public DynKernelMemoryUnsafeArray(Type elemType, IntPtr ptr, long length)
        {
            this.elemType = elemType;
            this.ptr = ptr;
            this.length = length;

            this.IsDirty = true;
        }

        #region Pinning

        /// <summary>
        /// The memory is not on the managed heap, so the garbage collector never moves it; Pin has
        /// nothing to do, and IsPinned is always true.
        /// </summary>
        public void Pin()
        {
        }

        public void Unpin()
        {

        }

        #endregion

        public void Read(Array dst)
        {
            var newHandle = GCHandle.Alloc(dst, GCHandleType.Pinned);

            Unsafe.UnsafeCopyMemory(newHandle.AddrOfPinnedObject(),
                this.ptr,
                this.length * Marshal.SizeOf(this.elemType));

            newHandle.Free();
        }

        public Utils.MemorySpan<byte> CreateMemorySpan()
        {
            return new Utils.MemorySpan<byte>(this.ptr, this.length * Marshal.SizeOf(this.elemType));
        }

        public Array Read()
        {
            var dst = GenericTypes.NewArray(this.elemType, this.length);
            Read(dst);
            return dst;
        }

        public void Write(Array data)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);

            Unsafe.UnsafeCopyMemory(this.ptr,
                handle.AddrOfPinnedObject(),
                this.length * Marshal.SizeOf(this.elemType));

            handle.Free();
        }

        public IntPtr Pointer
        {
            get { return this.ptr; }
        }

        public bool IsDirty { get; set; }

        public bool NeedsUpdate { get; set; }

        #region Properties

        public bool IsPinned
        {
            get { return true; }
        }

        #endregion

        #region Disposal

        public void Dispose()
        {
            CpuMgr.Engine.DynKernelMemoryMgr.Free(this.ptr);
        }

        #endregion

    }


    /// <summary>
    /// Wrapper around an unmanaged, aligned array. Supports read/write access from native code through a pointer.
    /// </summary>
    public class UnmanagedUnsafeArray : ICpuUnsafeArray, IDisposable
    {
        /// <summary>
        /// Aligned start of the block; the byte just before it records how far it lies past the
        /// address that AllocHGlobal returned.
        /// </summary>
        protected IntPtr ptr;

        /// <summary>
        /// size is in bytes and sets how much Read, Write and CreateMemorySpan cover; numel is the
        /// element count used only to size the array that Read() returns.
        /// </summary>
        protected long size;

        protected long numel;

        protected bool isPinned;

        protected Type elemType;

        const int CACHE_ALIGN = 16;

        public UnmanagedUnsafeArray(Type elemType, long numel, long size, bool pinned)
        {
            this.size = size;
            this.numel = numel;
            this.elemType = elemType;

            this.isPinned = pinned;

            this.ptr = AlignedAlloc(size);
        }

        /// <summary>
        /// Allocates aligned memory.
        /// </summary>
        /// <param name="size">Size in bytes.</param>
        static IntPtr AlignedAlloc(long size)
        {            
            // Allocates CACHE_ALIGN extra bytes so that the start can be moved forward by up to 16
            // bytes and still leave size bytes.
            IntPtr ptr = Marshal.AllocHGlobal(new IntPtr(size + CACHE_ALIGN));

            // The shift is always between 1 and 16: a raw address ending in 0x8 moves by 8, and
            // one already ending in 0x0 moves by a full 16, so there is always a byte before the
            // result in which to store the shift.
            int shift = CACHE_ALIGN - (int)(ptr.ToInt64() & (CACHE_ALIGN-1));

            ptr = new IntPtr(ptr.ToInt64() + shift);
            Marshal.WriteByte(new IntPtr(ptr.ToInt64() - 1), (byte)shift);
            
            return ptr;
        }

        /// <summary>
        /// Frees aligned memory.
        /// </summary>
        /// <param name="ptr"></param>
        static void AlignedFree(IntPtr ptr)
        {
            // Reads back the shift that AlignedAlloc stored to recover the address FreeHGlobal
            // expects.
            int shift = (int)Marshal.ReadByte(new IntPtr(ptr.ToInt64() - 1));

            ptr = new IntPtr(ptr.ToInt64() - shift);

            Marshal.FreeHGlobal(ptr);
        }

        #region Pinning

        public void Pin()
        {
            this.isPinned = true;
        }

        public void Unpin()
        {
            this.isPinned = false;
        }

        #endregion

        public bool IsPinned
        {
            get { return this.isPinned; }
        }

        public MemorySpan<byte> CreateMemorySpan()
        {
            return new MemorySpan<byte>(this.ptr, this.size);
        }

        /// <summary>
        /// Copies size bytes whatever dst's length is, so dst must hold at least size bytes.
        /// </summary>
        public void Read(Array dst)
        {
            var handle = GCHandle.Alloc(dst, GCHandleType.Pinned);

            Unsafe.UnsafeCopyMemory(handle.AddrOfPinnedObject(),
                this.ptr,
                this.size);

            handle.Free();
        }

        public Array Read()
        {
            var dst = GenericTypes.NewArray(this.elemType, this.numel);
            Read(dst);
            return dst;
        }

        public void Write(Array data)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);

            Unsafe.UnsafeCopyMemory(this.ptr,
                handle.AddrOfPinnedObject(),
                this.size);

            handle.Free();
        }

        public IntPtr Pointer
        {
            get { return this.ptr; }
        }

        public bool IsDirty { get; set; }

        public bool NeedsUpdate { get; set; }

        #region Disposal

        public void Dispose()
        {
            // ptr is zeroed after freeing, so a second Dispose does nothing.
            if (this.ptr != IntPtr.Zero)
            {
                AlignedFree(this.ptr);
                this.ptr = IntPtr.Zero;
            }
        }

        #endregion

    }

    /// <summary>
    /// Wraps host memory supplied by the caller; it never allocates it, and Dispose does nothing,
    /// so releasing the memory is left to whoever supplied the pointer.
    /// </summary>
    public class PinnedHostMemUnsafeArray : ICpuUnsafeArray, IDisposable
    {
        protected IntPtr ptr;

        protected long size;

        protected long numel;

        protected bool isPinned;

        protected Type elemType;

        public PinnedHostMemUnsafeArray(IntPtr ptr, long numel, long size, bool pinned)
        {
            this.ptr = ptr;
            this.numel = numel;
            this.size = size;

            this.isPinned = pinned;
        }

        public IntPtr Pointer
        {
            get { return ptr; }
        }

        public bool IsDirty
        {
            get;
            set;
        }

        public bool NeedsUpdate
        {
            get;
            set;
        }

        public bool IsPinned
        {
            get { return this.isPinned; }
        }

        public MemorySpan<byte> CreateMemorySpan()
        {
            return new MemorySpan<byte>(this.ptr, this.size);
        }

        public void Dispose()
        {
            // no-op
        }

        public void Pin()
        {
            this.isPinned = true;
        }

        public Array Read()
        {
            var dst = GenericTypes.NewArray(this.elemType, this.numel);
            Read(dst);
            return dst;
        }

        /// <summary>
        /// Copies the full size bytes, so dst must span at least size bytes.
        /// </summary>
        public void Read(Array dst)
        {
            var handle = GCHandle.Alloc(dst, GCHandleType.Pinned);

            Unsafe.UnsafeCopyMemory(handle.AddrOfPinnedObject(),
                this.ptr,
                this.size);

            handle.Free();
        }

        public void Unpin()
        {
            this.isPinned = false;
        }

        public void Write(Array data)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);

            Unsafe.UnsafeCopyMemory(this.ptr,
                handle.AddrOfPinnedObject(),
                this.size);

            handle.Free();
        }
    }
}
