using System;
using System.Collections.Generic;
using System.Linq;
using GASS.CUDA;
using GASS.CUDA.Types;
using Quasar.Computations;

namespace Quasar.HyperionEngine.Devices.CUDA
{
    /// <summary>
    /// One CUDA GPU (ordinal) of a CUDA device, with its own driver context. The device works
    /// through its primary (first) unit.
    /// </summary>
    internal sealed class CuComputationUnit : IComputationUnit, IDisposable
    {
        private readonly CuDevice device;
        private readonly string name;
        private bool isDisposed;

        public readonly int ordinal;
        public readonly CUdevice cudaDevice;
        public readonly CUcontext cudaContext;

        public readonly Version computeCapability;
        public readonly long globalMemoryBytes;
        public readonly int clockRateKHz;
        public readonly int numStreamingProcessors;
        public readonly int maxThreadsPerBlock;
        public readonly int[] maxBlockSize;
        public readonly int[] maxGridSize;
        public readonly int warpSize;
        public readonly int maxThreadsPerStreamingProcessor;
        public readonly int maxRegistersPerBlock;
        public readonly int maxSharedMemoryPerBlock;
        public readonly int maxConstantMemory;
        public readonly int maxTexture1DDim;
        public readonly int[] maxTexture2DDims;
        public readonly int[] maxTexture3DDims;
        public readonly int texturePitchAlignment;
        public readonly bool supportsUnifiedMemory;
        public readonly bool supportsStreamCallback;

        /// <summary>
        /// Creates the context of the GPU with the given ordinal and reads its limits. The
        /// context of the primary unit stays current afterwards.
        /// </summary>
        public CuComputationUnit(CuDevice device, string name, int ordinal, bool primary)
        {
            this.device = device;
            this.name = name;
            this.ordinal = ordinal;

            GASS.CUDA.CUDA cuda = device.cuda;
            Device cuDev = cuda.Devices[ordinal];
            cudaDevice = cuDev.Handle;
            cudaContext = cuda.CreateContext(ordinal);

            computeCapability = cuDev.ComputeCapability;
            globalMemoryBytes = (long)cuDev.TotalMemory;
            GASS.CUDA.Types.DeviceProperties props = cuDev.Properties;
            maxThreadsPerBlock = props.MaxThreadsPerBlock;
            maxBlockSize = props.MaxThreadsDim;
            maxGridSize = props.MaxGridSize;
            warpSize = props.SIMDWidth;
            maxRegistersPerBlock = props.RegistersPerBlock;
            maxSharedMemoryPerBlock = props.SharedMemoryPerBlock;
            maxConstantMemory = props.TotalConstantMemory;

            clockRateKHz = Attribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_CLOCK_RATE);
            numStreamingProcessors = Attribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MULTIPROCESSOR_COUNT);
            maxThreadsPerStreamingProcessor = Attribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAX_THREADS_PER_MULTIPROCESSOR);
            maxTexture1DDim = Attribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE1D_WIDTH);
            maxTexture2DDims = new[]
            {
                Attribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE2D_HEIGHT),
                Attribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE2D_WIDTH)
            };
            maxTexture3DDims = new[]
            {
                Attribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_HEIGHT),
                Attribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_WIDTH),
                Attribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_DEPTH)
            };
            texturePitchAlignment = Attribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_TEXTURE_PITCH_ALIGNMENT);

            // Managed (unified) memory needs compute capability 3.0 and a 64-bit process; stream
            // callbacks need a CUDA 5.0 driver.
            supportsUnifiedMemory = computeCapability.Major >= 3 && IntPtr.Size == 8;
            supportsStreamCallback = cuda.Version >= new Version(5, 0);

            if (primary)
                Select();
        }

        private int Attribute(CUDeviceAttribute attrib)
        {
            return device.cuda.GetDeviceAttribute(attrib, cudaDevice);
        }

        /// <summary>
        /// Makes the context of this unit the current one of the calling thread.
        /// </summary>
        public void Select()
        {
            device.cuda.SetCurrentContext(cudaContext);
        }

        /// <summary>
        /// Maximum number of resident blocks per streaming processor of the architecture.
        /// </summary>
        private int MaxBlocksPerStreamingProcessor
        {
            get { return computeCapability.Major >= 5 ? 32 : computeCapability.Major >= 3 ? 16 : 8; }
        }

        #region IComputationUnit Members

        public IComputationDevice Device
        {
            get { return device; }
        }

        public string Name
        {
            get { return name; }
        }

        public PlatformTargets TargetPlatform
        {
            get { return PlatformTargets.NVidia_CUDA; }
        }

        public bool QueryProperty(UnitProperties property, QueryPropertyArgs args)
        {
            switch (property)
            {
                case UnitProperties.Capabilities:
                    ((PropertyVal<UnitCapabilities>)args).val = new UnitCapabilities
                    {
                        deviceType = UnitTypes.GPU,
                        globalMemoryBytes = globalMemoryBytes,
                        maxClockFrequency = clockRateKHz / 1000,
                        driverName = "CUDA",
                        driverVersion = device.cuda.Version.ToString(),
                        vendorName = "NVIDIA",
                        ptrSizeBytes = device.ptrSize,
                        numParallelProcessors = numStreamingProcessors,
                        maxGridSize = maxGridSize,
                        maxBlockSize = maxBlockSize,
                        maxDimensions = 3,
                        supportsHardwareImages = true,
                        unifiedHostMemory = Attribute(CUDeviceAttribute.CU_DEVICE_ATTRIBUTE_INTEGRATED) != 0,
                        supportsDeviceFunctions = true,
                        supportsUnifiedMemory = supportsUnifiedMemory,
                        maxThreadsPerBlock = maxThreadsPerBlock,
                        warpSize = warpSize,
                        maxWarpsPerStreamingProcessor = maxThreadsPerStreamingProcessor / warpSize,
                        maxRegistersPerBlock = maxRegistersPerBlock,
                        maxSharedMemoryPerBlock = maxSharedMemoryPerBlock,
                        maxBlocksPerStreamingProcessor = MaxBlocksPerStreamingProcessor
                    };
                    return true;
                case UnitProperties.UnitType:
                    ((PropertyVal<UnitTypes>)args).val = UnitTypes.GPU;
                    return true;
                case UnitProperties.NumStreamingProcessors:
                    ((PropertyVal<int>)args).val = numStreamingProcessors;
                    return true;
            }
            return false;
        }

        public int MaxThreadsPerBlock
        {
            get { return maxThreadsPerBlock; }
        }

        /// <summary>
        /// Dimensions are ordered like the kernel dimensions (the fastest varying last), so the
        /// device's x limit comes last.
        /// </summary>
        public int[] CalculateMaxGridSize(int kernelDims)
        {
            return kernelDims < 3
                ? new[] { maxGridSize[1], maxGridSize[0], maxGridSize[2] }
                : new[] { maxGridSize[2], maxGridSize[1], maxGridSize[0] };
        }

        public int[] CalculateMaxBlockSize(int kernelDims)
        {
            return kernelDims < 3
                ? new[] { maxBlockSize[1], maxBlockSize[0], maxBlockSize[2] }
                : new[] { maxBlockSize[2], maxBlockSize[1], maxBlockSize[0] };
        }

        /// <summary>
        /// Occupancy (percentage of the warp slots of all streaming processors) of a launch of
        /// kernel, following the CUDA occupancy calculator: the blocks per processor are limited
        /// by warps, registers, shared memory and the architecture, and by the blocks of the
        /// launch.
        /// </summary>
        public void CalculateOccupancy(IComputeKernel kernel, int? sharedMemSize, int numThreads, int maxBlocksLaunchDims,
            out float occupancy, out int maxBlocksPerSM)
        {
            int numRegisters = Math.Max(1, kernel.GetNumRegisters(this));
            int numWarps = (numThreads + warpSize - 1) / warpSize;
            int maxWarpsPerSM = maxThreadsPerStreamingProcessor / warpSize;
            int requestedSharedMem = sharedMemSize ?? 0;

            int blocksByWarps = maxWarpsPerSM / Math.Max(1, numWarps);
            int registersPerBlock = ((numRegisters * warpSize + 255) / 256 * 256) * numWarps;
            int blocksByRegisters = maxRegistersPerBlock / Math.Max(1, registersPerBlock);
            int blocksByShared = requestedSharedMem == 0 ? int.MaxValue : maxSharedMemoryPerBlock / requestedSharedMem;
            int blocksPerSM = Math.Min(Math.Min(blocksByWarps, blocksByRegisters), Math.Min(blocksByShared, MaxBlocksPerStreamingProcessor));

            int activeBlocks = Math.Min(blocksPerSM * numStreamingProcessors, maxBlocksLaunchDims);
            maxBlocksPerSM = (activeBlocks + numStreamingProcessors - 1) / numStreamingProcessors;
            occupancy = (numWarps * activeBlocks * 100f) / (maxWarpsPerSM * (float)numStreamingProcessors);
        }

        public IEnumerable<IExecutionStream> Streams
        {
            get { return device.DeviceContext.Streams.Where(s => s.Unit == this); }
        }

        #endregion

        /// <summary>
        /// Destroys the context of this unit.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
                return;
            device.cuda.DestroyContext(cudaContext);
            isDisposed = true;
        }
    }
}
