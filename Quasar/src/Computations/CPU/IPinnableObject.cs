/*
 * Contract for a reference-counted object whose data can live in managed and unmanaged memory,
 * with MemFlags recording where copies live and which are dirty.
 */
using System;
using System.Collections.Generic;

namespace Quasar.Computations.CPU
{
    public interface IPinnableObject : IRefCountable
    {
        IntPtr unmanagedptr { get; }
        CpuMemFlags MemFlags { get; }

        void SetDirtyInUnmanagedMemory();
        void TransferToManagedMemory();
        void TransferToUnmanagedMemory(bool nocopy);
        void OnCpuPinnedStateChanged(Queue<IPinnableObject> pinQ, bool pinned, ReadWriteModes readWriteMode);
        void IFoundYouInUnmanagedMemoryAt(IntPtr address);
        void InternalAddRef();
        void InternalReleaseRef();
    }
}
