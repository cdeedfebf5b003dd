using GASS.CUDA.Types;
using System;

namespace Quasar.HyperionEngine.Devices.CUDA
{
    /// <summary>
    /// This represent shared CPU memory, page-locked and mapped into GPU address space
    /// </summary>
    internal sealed class CuSharedHostMemChunk : CuMemChunk, ISharedHostMemChunk
    {
        /// <summary>
        /// The CUDA pointer here is also the host address of the mapped memory.
        /// </summary>
        public CuSharedHostMemChunk(CuDevice device, CUdeviceptr ptr, long size) : 
            base(device, ptr, size)
        {
        }

        public IntPtr GetPointer()
        {
            return new IntPtr((long)(ulong)ptr);
        }

        IntPtr ISharedHostMemChunk.GetPointer(long offset)
        {
            // The offset has to fit in an int; ConvertLongToInt handles larger values.
            return IntPtr.Add(new IntPtr((long)(ulong)ptr), Utils.ConvertLongToInt(offset));
        }
    }
}
