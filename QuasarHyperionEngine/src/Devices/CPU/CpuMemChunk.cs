/*
 * Allocates an unmanaged host block rounded to a 16-byte boundary; GetPointer returns addresses
 * into it and Dispose frees it once.
 */
using System;
using System.Runtime.InteropServices;

namespace Quasar.HyperionEngine.Devices.CPU
{
    sealed class CpuMemChunk : ISharedHostMemChunk
    {
        IntPtr baseAddress, alignedAddress;
        long size;

        public CpuMemChunk(long size)
        {
            this.size = size;
            baseAddress = Marshal.AllocHGlobal(new IntPtr(size + 16));
            // The 16 extra bytes leave room to round up. A base of 4100 plus 15 is 4115, which the
            // mask cuts to 4112; that skips 12 bytes while size bytes still fit.
            alignedAddress = new IntPtr((baseAddress.ToInt64() + 15) & ~15l); //CPU RAM alignment needs 128bit = 16byte
        }

        public IntPtr GetPointer()
        {
            return alignedAddress;
        }

        public IntPtr GetPointer(long offset)
        {
            return IntPtr.Add(alignedAddress, Utils.ConvertLongToInt(offset));
        }

        #region IDisposable

        public bool IsDisposed
        {
            get { return baseAddress == IntPtr.Zero; }
        }

        public long SizeBytes
        {
            get { return size; }
        }

        public void Dispose()
        {
            if (baseAddress != IntPtr.Zero)
            {
                // The unaligned base is the address AllocHGlobal returned, so it is the one freed.
                // Zeroing both fields makes later calls do nothing and makes IsDisposed true.
                Marshal.FreeHGlobal(baseAddress);

                baseAddress = IntPtr.Zero;
                alignedAddress = IntPtr.Zero;
            }
        }

        #endregion
    }
}
