using System;

namespace Quasar.Computations.CPU
{
    /// <summary>
    /// The enum is stored in a byte, so every flag must fit in 0x80. Dirty is set if either copy is
    /// dirty.
    /// </summary>
    [Flags]
    public enum CpuMemFlags : byte
    {
        None = 0,
        InManagedMemory = 0x01,
        InUnmanagedMemory = 0x02,
        DirtyInManagedMem = 0x04,
        DirtyInUnmanagedMem = 0x08,

        Dirty = DirtyInManagedMem | DirtyInUnmanagedMem,
        Pinned = 0x10,

        Disposed = 0x80
    }
}
