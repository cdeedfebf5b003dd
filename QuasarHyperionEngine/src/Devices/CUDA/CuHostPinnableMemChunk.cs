/*
 * Allocates page-locked host memory through the primary device of the active CUDA pool and, when
 * requested, maps it into the device address space so kernels can reach the same bytes. Host
 * pointers come from the explicit ISharedHostMemChunk methods and the device pointer from the
 * public GetPointer. Dispose frees the allocation once and zeroes the pointer that IsDisposed
 * checks.
 */
using System;
using Quasar.HyperionEngine.MemoryResourceMgr;
using GASS.CUDA.Types;
using GASS.Types;

namespace Quasar.HyperionEngine.Devices.CUDA
{
    public class CuHostPinnableMemChunk : ISharedHostMemChunk
    {
        /// <summary>
        /// CUDA host-allocation flag that asks for the pinned block to be mapped into device
        /// memory; it is passed only when deviceMapped is true, otherwise the flag word is 0.
        /// </summary>
        private const uint MemHostAllocDeviceMap = 2;

        private IntPtr hostPtr;
        private CUdeviceptr devicePtr;
        private long size;
        private CuDevice device;
        private bool isDeviceMapped;

        public CuHostPinnableMemChunk(long size, bool deviceMapped)
        {
            this.size = size;
            DeviceMemoryPool devicePool = ComputationEngine.Current.CudaDevPool;
            if (devicePool == null)
                throw new NotSupportedException("No CUDA device is currently active");
            device = (CuDevice)devicePool.PrimaryDevice;
            hostPtr = device.cuda.HostAllocate((SizeT)Utils.ConvertLongToUint(size), deviceMapped ? MemHostAllocDeviceMap : 0u);
            if (deviceMapped) {
                // A mapped device address exists only for an allocation made with the map flag, so
                // without deviceMapped devicePtr keeps its default value.
                devicePtr = device.cuda.GetHostDevicePointer(hostPtr, 0);
                isDeviceMapped = true;
            }
        }

        IntPtr ISharedHostMemChunk.GetPointer()
        {
            return hostPtr;
        }

        IntPtr ISharedHostMemChunk.GetPointer(long offset)
        {
            return IntPtr.Add(hostPtr, Utils.ConvertLongToInt(offset));
        }

        /// <summary>
        /// The offset is applied to the device-side address, which is only meaningful for chunks
        /// created with deviceMapped.
        /// </summary>
        public CUdeviceptr GetPointer(long offset)
        {
            return devicePtr + offset;
        }

        public bool IsDisposed
        {
            get { return hostPtr == IntPtr.Zero; }
        }

        public long SizeBytes
        {
            get { return size; }
        }

        public void Dispose()
        {
            // Zeroing hostPtr makes a second Dispose do nothing and makes IsDisposed report true.
            if (hostPtr != IntPtr.Zero)
            {
                device.cuda.FreeHost(hostPtr);
                hostPtr = IntPtr.Zero;
                devicePtr = default(CUdeviceptr);
                device = null;
            }
        }
    }
}
