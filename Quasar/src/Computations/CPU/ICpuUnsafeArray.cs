using System;
using Quasar.Utils;

namespace Quasar.Computations.CPU
{
    /// <summary>
    /// A type of array which is stored in CPU's system memory. When NeedsUpdate is set, a transfer is intiated.
    /// </summary>
    public interface ICpuUnsafeArray : IDisposable
    {
        /// <summary>
        /// Pin and Unpin are paired; IsPinned reports the current state.
        /// </summary>
        void Pin();
        void Unpin();
        Array Read();
        void Read(Array data);
        MemorySpan<byte> CreateMemorySpan();
        void Write(Array data);

        /// <summary>
        /// Setting NeedsUpdate is what starts a transfer.
        /// </summary>
        IntPtr Pointer { get; }
        bool IsDirty { get; set; }
        bool NeedsUpdate { get; set; }
        bool IsPinned { get; }
    }
}
