/*
 * Creates one dynamic kernel heap for each device that supports one and gives access to those
 * heaps by device. For each supporting device, Allocate takes a device memory resource of dataSize
 * bytes with the DynamicKernelMemory flag and hands the whole resource out as one byte array
 * through a RegionAllocator. It then stores that array in a DynKernelMemAllocator and zeroes it.
 * Devices without support keep a null slot: IsAllocated, Dispose and RuntimeChecks skip it, and
 * GetAllocator returns it as null.
 */
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.HyperionEngine.Devices;

namespace Quasar.HyperionEngine.MemoryMgr
{
    internal sealed class DynKernelMemoryMgr : IDynKernelMemoryMgr
    {
        private readonly DynKernelMemAllocator[] dynKernelMemAllocators;
        private readonly int TOTAL_MB;
        private readonly int MAX_BLOCK_SIZE;
        private long dataSize;
        private readonly IComputationDevice[] devices;


        public DynKernelMemoryMgr(IComputationDevice[] devices, int size, int maxBlockSize)
        {
            MAX_BLOCK_SIZE = maxBlockSize;
            TOTAL_MB = size;
            dynKernelMemAllocators = new DynKernelMemAllocator[devices.Length];
            this.devices = devices;
        }

        public bool IsAllocated
        {
            // True once Allocate has found at least one supporting device.
            get { return dynKernelMemAllocators.Any(allocator => allocator != null); }
        }

        public void Allocate(long dataSize)
        {
            this.dataSize = dataSize;

            for (int i = 0; i < devices.Length; i++)
            {
                var device = devices[i];
                if (!device.QueryProperty(DeviceProperties.SupportsKernelDynMemory, null))
                    continue;

                // Find free chunk of memory
                var chunk = device.AllocateMemoryResource(MemoryPool.Device, dataSize, AllocateMemoryFlags.DynamicKernelMemory);
                // Requests all dataSize bytes as Int8 elements, so the single allocation starts at
                // offset 0 and covers the whole resource.
                var regionAlloc = new RegionAllocator(device, MemoryPool.Device, chunk);

                var alloc = new DynKernelMemAllocator(device)
                {
                    chunk = chunk,
                    data = regionAlloc.Allocate(MatrixElemTypeId.Int8, null, 1, 1, new[] { Utils.ConvertLongToInt(dataSize) },
                      AllocationFlags.None, null)
                };
                // upper marks one past the last byte; for dataSize 1048576, upper = data +
                // 1048576.
                alloc.upper = alloc.data + dataSize; 
                dynKernelMemAllocators[i] = alloc;
                device.ZeroMemory(alloc.data, dataSize, null);          
            }
        }

        public void Dispose()
        {
            foreach (var allocator in dynKernelMemAllocators)
            {
                if (allocator != null)
                    allocator.Dispose();
            }
        }


        public DynKernelMemAllocator GetAllocator(IComputationDevice device)
        {
            // Indexes by the device's deviceId, so it relies on that id matching the device's
            // position in the array given to the constructor. The result is null for devices that
            // Allocate skipped.
            return dynKernelMemAllocators[device.DeviceContext.deviceId];
        }

        public void RuntimeChecks()
        {
            foreach (var allocator in dynKernelMemAllocators)
            {
                if (allocator != null)
                    allocator.RuntimeChecks();
            }
        }

        public int MaxBlockSize
        {
            get { return MAX_BLOCK_SIZE; }
        }

        public long DataSize
        {
            get { return dataSize; }
        }
    }
}
