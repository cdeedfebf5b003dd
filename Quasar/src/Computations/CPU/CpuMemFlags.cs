using System;

namespace Quasar.Computations.CPU
{
    /// <summary>
    /// Dirty is set if either copy is dirty. The flags from 0x20 on (besides Disposed) describe how
    /// CpuPin treats the unmanaged copy of an object.
    /// </summary>
    [Flags]
    public enum CpuMemFlags : ushort
    {
        None = 0,
        InManagedMemory = 0x01,
        InUnmanagedMemory = 0x02,
        DirtyInManagedMem = 0x04,
        DirtyInUnmanagedMem = 0x08,

        Dirty = DirtyInManagedMem | DirtyInUnmanagedMem,
        Pinned = 0x10,

        /// <summary>
        /// The unmanaged copy is the managed data itself (a host pointer), so pinning copies
        /// nothing unless CopyHostPtr is set as well.
        /// </summary>
        UseHostPtr = 0x20,
        CopyHostPtr = 0x40,

        Disposed = 0x80,

        /// <summary>
        /// Unpinning copies the unmanaged data back into managed memory.
        /// </summary>
        HostReadOnly = 0x100,
        /// <summary>
        /// The memory belongs to the dynamic kernel memory, whose manager resolves its owner.
        /// </summary>
        IsDynKernelMemory = 0x200,
        /// <summary>
        /// The unmanaged memory is shared with native code, so a fault address can be traced back
        /// to the object.
        /// </summary>
        ShareMemory = 0x400
    }
}
