/*
 * Owns one device allocation given as a base pointer and byte size, hands out base-plus-offset
 * addresses, and frees the allocation once on Dispose, treating a zero pointer as disposed.
 */
using System.Linq;
using Quasar.HyperionEngine.MemoryResourceMgr;
using GASS.CUDA.Types;

namespace Quasar.HyperionEngine.Devices.CUDA
{
    internal class CuMemChunk : IMemChunk
    {
        protected readonly CuDevice device;
        protected CUdeviceptr ptr;
        protected readonly long size;

        public CuMemChunk(CuDevice device, CUdeviceptr ptr, long size)
        {
            this.device = device;
            this.ptr = ptr;
            this.size = size;
        }

        public CUdeviceptr GetPointer(long offset)
        {
            return ptr + offset;
        }

        public bool IsDisposed
        {
            get { return (ulong)ptr == (ulong)new CUdeviceptr(); }
        }

        public long SizeBytes
        {
            get { return size; }
        }

        /// <summary>
        /// The device's first unit is selected before freeing, even when the chunk is already
        /// disposed; resetting ptr makes repeated calls skip the free.
        /// </summary>
        public void Dispose()
        {
            ((CuComputationUnit)device.Units.First()).Select();
            if ((ulong)ptr != (ulong)new CUdeviceptr()) {
                device.cuda.Free(ptr);
                ptr = new CUdeviceptr();
            }
        }
    }
}
