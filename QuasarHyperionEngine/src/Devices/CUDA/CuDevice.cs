using GASS.CUDA;
using GASS.CUDA.OpenGL;
using GASS.CUDA.Types;
using GASS.Types;
using Quasar.HyperionEngine.DataLayouts;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.Devices.CPU;
using Quasar.HyperionEngine.Interfaces;
using Quasar.HyperionEngine.LoadBalancer;
using Quasar.HyperionEngine.MemoryMgr;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.Runtime;
using Quasar.TypeSystem;
using Quasar.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AccessModifiers = Quasar.TypeSystem.AccessModifiers;
using cudaArray = GASS.CUDA.cudaArray;
using QValue = Quasar.Computations.QValue;


namespace Quasar.HyperionEngine.Devices.CUDA
{
    /// <summary>
    /// CUDA compute device abstraction.
    /// Note: all objects (e.g. memory chunks allocated by this device, compiled modules and functions, etc...) belonging to a particular device object have to be released (disposed) before disposing that device object. 
    /// </summary>
    public partial class CuDevice : IComputationDevice, IDisposable
    {
        private readonly RuntimeSettings runtimeSettings;
        private DeviceContext deviceContext;
        private readonly CuComputationUnit[] units;
        private readonly IMemoryMgr[] memoryMgrs;
        private DeviceMemoryPool devicePool; // this object doesn't contain any resources itself and we keep it for the convenience of the CUDA engine users

        internal readonly int ptrSize;              // pointer size on device

        private readonly GASS.CUDA.CUDA cudaInst = GASS.CUDA.CUDA.Create(true, InitializationFlags.None); // CUDA library instance

        private readonly List<CuExecutionStream> streams = new List<CuExecutionStream>();      // list of all created execution streams
        private readonly HashSet<CuDevice> peers = new HashSet<CuDevice>();         // peers associated with this device

        private bool isDisposed = false;

        private readonly Type nativeScalarType;
        private readonly Type nativeComplexType;

        /// <summary>
        /// Create a new instance of a CUDA device.
        /// </summary>
        /// <param name="deviceContext">settings of the device</param>
        /// <param name="runtimeSettings">runtime system and engine settings</param>
        public CuDevice(DeviceContext deviceContext, RuntimeSettings runtimeSettings)
        {
            this.deviceContext = deviceContext;
            this.runtimeSettings = runtimeSettings;

            // transform the settings
            nativeScalarType = runtimeSettings.TypeEnvironment.NativeScalarType;
            nativeComplexType = runtimeSettings.TypeEnvironment.NativeComplexType;

            // The driver must be initialised before Devices is read for the ordinal checks below.
            cudaInst.Init(InitializationFlags.None);

            units = new CuComputationUnit[deviceContext.ordinals.Length];
            for (int i = 0; i < deviceContext.ordinals.Length; ++i)
            {
                int ordinal = deviceContext.ordinals[i];
                if (ordinal < 0 || ordinal >= cudaInst.Devices.Length)
                    throw new InvalidOperationException(String.Format("CUDA engine: invalid ordinal '{0}' (only {1} device(s) present in the system)!", ordinal, cudaInst.Devices.Length));

                // make sure the CUDA capability is at least 1.3
                Version cudaVersion = cudaInst.Devices[ordinal].ComputeCapability;
                // Encodes the capability as major*100 + minor*10, so 1.3 gives 130 and 2.0 gives
                // 200.
                if (cudaVersion.Major * 100 + cudaVersion.Minor * 10 < 130)
                    throw new ApplicationException("CUDA engine: CUDA compute capability of at least 1.3 is required!");

                // Only the first unit gets true. Select, the memory managers and the peer setup
                // all act through units[0].
                units[i] = new CuComputationUnit(this, cudaInst.Devices[ordinal].Name, ordinal, i == 0);
            }

            // This is the size of the managed CUdeviceptr struct. It must match the device pointer
            // width, because GetBytes and UnmarshalPointer accept only 4 or 8.
            ptrSize = Marshal.SizeOf(typeof(CUdeviceptr));

            // share memory between NUMA-capable nodes if we are allowed to
            IComputationDevice[] sharedDevices;
            // Unified memory support is checked on the first unit only. Otherwise this device
            // shares memory with itself alone.
            if (units[0].supportsUnifiedMemory && deviceContext.SharedMemoryDevices != null)
                sharedDevices = deviceContext.SharedMemoryDevices.Prepend(this).ToArray();
            else
                sharedDevices = new CuDevice[] { this };

            // we have to use the partitioned memory mgr, because mapped memory appears to be not faster (and even slower) on newer generation GPUs...
            memoryMgrs = new IMemoryMgr[] 
            { 
                new AutoMemoryMgr(sharedDevices, MemoryPool.Device, runtimeSettings.GPUMemoryModel, runtimeSettings.GPUReservedMemory), 
                new CuTextureMemoryMgr(this, runtimeSettings.GPUReservedMemory) 
            };

            // update all memory managers of other NUMA-capable nodes
            foreach (var peer in sharedDevices.OfType<CpuDevice>())
                peer.ShareMemoryMgr(memoryMgrs[0]);

            // initialize the object stores
            DeviceContext.ObjectStore = new ObjectStore<CUdeviceptr, IPinnableObject>();
            DeviceContext.FunctionStore = new ObjectStore<CUdeviceptr, QLambdaExpression>();
        }


        #region Properties

        #region CUDA property

        /// <summary>
        /// The underlying CUDA.NET library instance
        /// </summary>
        public GASS.CUDA.CUDA cuda { get { return cudaInst; } }

        #endregion

        #region RuntimeSettings property

        /// <summary>
        /// Get the runtime settings
        /// </summary>
        public RuntimeSettings RuntimeSettings { get { return runtimeSettings; } }

        #endregion

        #region DevicePool property

        /// <summary>
        /// Return the most important default pool of the device
        /// </summary>
        public DeviceMemoryPool DevicePool { get { return devicePool ?? (devicePool = ComputationEngine.Current.GetDeviceMemoryPool(this, MemoryPool.Device)); } }

        #endregion

        #endregion

        /// <summary>
        /// Returns the full name of the device.
        /// </summary>
        /// <value>The full name</value>
        public string Name
        {
            get { return String.Format("CUDA - {0}", String.Join(", ", CoreUtils.Map<CuComputationUnit, string>(units, unit => unit.Name))); }
        }

        /// <summary>
        /// Returns the settings object (in case of devices registered via XML this returns the specified settings)
        /// </summary>
        /// <value>The device context.</value>
        public DeviceContext DeviceContext { get { return deviceContext; } }

        #region LoadModule methods

        /// <summary>
        /// Load a module, either from the specified file or directly from the buffer in the given format, as specified by the module options.
        /// </summary>
        /// <param name="moduleName">The name of the module (assigned to the returned module object).</param>
        /// <param name="data">The module data to load (from memory or file, depending on the load options).</param>
        /// <param name="options">The load options.</param>
        /// <param name="timeStamp">Time stamp as of the last source file modification.</param>
        /// <returns>An instance of the loaded module.</returns>
        public IModule LoadModuleFromData(string moduleName, byte[] data, LoadModuleOptions options, DateTime timeStamp)
        {
            if ((options & LoadModuleOptions.CompileFromSource) > 0)
                throw new NotSupportedException("CUDA currently does not support modules in source code format! Try OpenCL.");

            // The context of the first unit must be current before linking and loading, so the
            // module belongs to this device.
            Select();
            CUmodule module = new CUmodule();

            using (CuLinker linker = new CuLinker(cudaInst))
            {
                // add compile flags and data
                linker.AddOption(CUjitOption.OptimizationLevel, runtimeSettings.CUDAJitOptimizationLevel);
                linker.AddData(data, moduleName, CUjitInputType.PTX);

                // Kernels that use dynamic parallelism need the device runtime library linked in.
                // Finding its path is done once and is cached.
                if ((options & LoadModuleOptions.LoadDeviceRuntime) > 0)
                {
                    string cudaDevRtLibFileName = DeviceRuntimeLibFileName.Value;
                    linker.AddFile(cudaDevRtLibFileName, CUjitInputType.Library);
                }

                IntPtr linkOutput;
                IntPtr outputSize;
                // The link output is read by cuModuleLoadData inside the using block. The linker
                // is disposed only after the load.
                linker.Link(out linkOutput, out outputSize);

                cuda.LastError = CUDADriver.cuModuleLoadData(ref module, linkOutput);
            }

            return new CuModule(this, module, moduleName);
        }

        /// <summary>
        /// Load a module, either from the specified file or directly from the buffer in the given format, as specified by the module options.
        /// </summary>
        /// <param name="moduleName">The name of the module (assigned to the returned module object).</param>
        /// <param name="fileName">The module file specification to load (from memory or file, depending on the load options).</param>
        /// <param name="options">The load options.</param>
        /// <param name="callingModulePath">Can be used for relative path case-based searches.</param>
        /// <returns>An instance of the loaded module.</returns>
        public IModule LoadModuleFromFile(string moduleName, string fileName, string callingModulePath, LoadModuleOptions options)
        {
            if ((options & LoadModuleOptions.CompileFromSource) > 0)
                throw new NotSupportedException("CUDA currently does not support modules in source code format! Try OpenCL.");

            Select();
            CUmodule module = new CUmodule();

            using (CuLinker linker = new CuLinker(cudaInst))
            {
                // add compile flags and data
                linker.AddOption(CUjitOption.OptimizationLevel, runtimeSettings.CUDAJitOptimizationLevel);
                linker.AddFile(fileName, CUjitInputType.PTX);

                if ((options & LoadModuleOptions.LoadDeviceRuntime) > 0)
                {
                    string cudaDevRtLibFileName = DeviceRuntimeLibFileName.Value;
                    linker.AddFile(cudaDevRtLibFileName, CUjitInputType.Library);
                }

                IntPtr linkOutput;
                IntPtr outputSize;
                linker.Link(out linkOutput, out outputSize);

                cuda.LastError = CUDADriver.cuModuleLoadData(ref module, linkOutput);
            }

            return new CuModule(this, module, moduleName); 
        }

        /// <summary>
        /// Unload the specified module from device memory.
        /// </summary>
        /// <param name="module">The module to be unloaded.</param>
        public void UnloadModule(IModule module)
        {
            Select();
            ((CuModule)module).Unload();
        }

        #endregion

        #region AllocateMemoryResource method

        /// <summary>
        /// Allocate device memory resources
        /// </summary>
        /// <param name="memoryPool">The memory pool to allocate from.</param>
        /// <param name="bytes">The number of bytes to be allocated.</param>
        /// <param name="flags">The allocation flags.</param>
        /// <returns>The unified pointer to the allocated memory.</returns>
        public IMemChunk AllocateMemoryResource(MemoryPool memoryPool, long bytes, AllocateMemoryFlags flags)
        {
            Select();

            IMemChunk chunk;
            CUdeviceptr ptr = default(CUdeviceptr);

            switch (memoryPool)
            {
                case MemoryPool.Device:
                    // allocate mapped memory if we are allowed to
                    if (runtimeSettings.CUDAUnifiedMemoryMode == CUDAUnifiedMemoryModes.Global &&
                        units[0].supportsUnifiedMemory)
                    {
                        CUDARuntime.cudaMallocManaged(ref ptr, new SizeT(bytes), cudaMallocManagedFlags.Global);
                        chunk = new CuSharedHostMemChunk(this, ptr, bytes);
                    }
                    else
                    {
                        ptr = cuda.Allocate(bytes);
                        chunk = new CuMemChunk(this, ptr, bytes);
                    }
                    break;

                case MemoryPool.MappedHost: // not supported
                    throw new NotImplementedException();

                case MemoryPool.SharedHost: // supports unified managed memory
                    CUDARuntime.cudaMallocManaged(ref ptr, new SizeT(bytes), cudaMallocManagedFlags.Global);
                    chunk = new CuSharedHostMemChunk(this, ptr, bytes);
                    break;

                default:
                    throw new NotSupportedException("Memorypool not supported by OpenCL device");
            }

            return chunk;
        }

        /// <summary>
        /// Estimate the current size in bytes of the specified memory pool.
        /// </summary>
        /// <param name="memoryPool">The memory pool.</param>
        /// <returns>The estimated size of the specified pool in bytes.</returns>
        public long EstimateAvailableMemory(MemoryPool memoryPool)
        {
            if (memoryPool == MemoryPool.Device || memoryPool == MemoryPool.TextureMem)
                return (long)cuda.FreeMemory; // calling cuda.FreeMemory includes a context switch!
            // Every other pool reports 0 available.
            return 0;
        }

        /// <summary>
        /// Retrieve all memory managers associated with the compute device.
        /// </summary>
        /// <returns>
        /// Returns the memory managers.
        /// </returns>
        public IMemoryMgr[] GetMemoryManagers()
        {
            return memoryMgrs;
        }

        #endregion

        #region Helper functions

        /// <summary>
        /// Returns the primitive size of the data type in the specified code field.
        /// </summary>
        /// <param name="codeField">The code field.</param>
        /// <returns></returns>
        private unsafe int GetSizeOfPrimitiveType(FieldLayout codeField)
        {
            switch (codeField.dataType)
            {
                case MatrixElemTypeId.Matrix:   // in CUDA matrices are represented as (host-side) pointer-pointer structure
                case MatrixElemTypeId.ComplexMatrix:
                    // Adds a device pointer plus one int per dimension (3 when maxDims is 0), then
                    // rounds up to a multiple of ptrSize. With ptrSize 8 and maxDims 2 that is 8 +
                    // 8 = 16; with maxDims 0 it is 8 + 12 = 20, rounded to 24. The rounding
                    // assumes ptrSize is a power of two. Because + binds tighter than &, the whole
                    // sum is masked.
                    return ptrSize + (codeField.maxDims == 0 ? 3 : codeField.maxDims) * sizeof(int) 
                        + ptrSize - 1 & ~(ptrSize - 1);                         // align the result
                case MatrixElemTypeId.TypedObjectPtr: // dynamic arrays are represented as (dev) pointers
                    return ptrSize;
                case MatrixElemTypeId.TypedObject:
                    // Nested objects are laid out recursively, and their size already includes
                    // their own trailing padding.
                    return CalculateLayout(codeField.layout).size;
                case MatrixElemTypeId.FunctionPointer:
                    return 2 * ptrSize;
                case MatrixElemTypeId.Int8:
                case MatrixElemTypeId.UInt8:
                    return 1;
                case MatrixElemTypeId.Int16:
                case MatrixElemTypeId.UInt16:
                    return 2;
                case MatrixElemTypeId.Int32:
                case MatrixElemTypeId.UInt32:
                    return 4;
                case MatrixElemTypeId.Int64:
                case MatrixElemTypeId.UInt64:
                    return 8;
                case MatrixElemTypeId.Half:
                    return sizeof(HalfFloat);
                case MatrixElemTypeId.Single: // single float
                    return sizeof(float);
                case MatrixElemTypeId.Double: // double float
                    return sizeof(double);
                case MatrixElemTypeId.UntypedObject:
                case MatrixElemTypeId.RemoteObj:
                case MatrixElemTypeId.TypeInfo:
                    // These fields use the host's pointer width, not ptrSize, so a host/device
                    // width mismatch changes the layout.
                    return System.IntPtr.Size; // pointer size on the host (!) not the device!
                case MatrixElemTypeId.QValue:
                case MatrixElemTypeId.String:
                    return 0; // has no size
                case MatrixElemTypeId.HVecX:  // same as floats
                    return sizeof(HalfFloat) * codeField.maxDims;
                case MatrixElemTypeId.IVecX:
                    return 4 * codeField.maxDims;
                case MatrixElemTypeId.DVecX: // double float
                    return sizeof(double) * codeField.maxDims;
                case MatrixElemTypeId.FVecX: // single float
                    return sizeof(float) * codeField.maxDims;
                case MatrixElemTypeId.CFVecX: // double float
                    return sizeof(double) * codeField.maxDims;
                case MatrixElemTypeId.CDVecX: // single float
                    return sizeof(float) * 4 * codeField.maxDims;
                case MatrixElemTypeId.CHVecX:  // same as floats
                    return 2 * sizeof(HalfFloat) * codeField.maxDims;
                case MatrixElemTypeId.SingleComplex: // single float
                    return sizeof(float) * 2;
                case MatrixElemTypeId.DoubleComplex: // double float
                    return sizeof(double) * 2;
                case MatrixElemTypeId.HalfComplex: // half float
                    return sizeof(HalfFltComplex);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Measures the size and alignment of data when serialized in device memory.
        /// </summary>
        /// <returns>The layout properties</returns>
        /// <exception cref="System.NotImplementedException"></exception>
        public FormattedLayout CalculateLayout(DataLayout layout)
        {
            int offset = 0;
            int i = 0;
            FormattedLayout result = new FormattedLayout();
            result.offsetSize = new OffsetSize[layout.Count()];

            // alignment of the composite structure is the alignment of the most-demanding field
            int globalAlignmentSize = 0;

            foreach (var codeField in layout)
            {
                int elementSize = GetSizeOfPrimitiveType(codeField);
                int alignmentSize;
                switch (codeField.dataType)
                {
                    // CUDA: here we have only pointers (actual alignment is by size of target machine's pointer {32/64})
                    case MatrixElemTypeId.Matrix:
                    case MatrixElemTypeId.ComplexMatrix:
                    case MatrixElemTypeId.TypedObjectPtr:
                        alignmentSize = ptrSize;
                        break;

                    //
                    // vector types aligned to (and can contain up to) 16 primitive elements
                    //
                    case MatrixElemTypeId.IVecX:
                        if (codeField.maxDims == 2) alignmentSize = 8; else if (codeField.maxDims == 4) alignmentSize = 16; else if (codeField.maxDims == 8) alignmentSize = 32;
                        else alignmentSize = 4;
                        break;
                    case MatrixElemTypeId.DVecX:
                        if (codeField.maxDims == 2 || codeField.maxDims == 4) alignmentSize = 16;
                        else alignmentSize = 8;
                        break;
                    //
                    // one 128-bit packet
                    //
                    case MatrixElemTypeId.FVecX:
                        if (codeField.maxDims == 2) alignmentSize = 8; else if (codeField.maxDims == 4) alignmentSize = 16; else if (codeField.maxDims == 8) alignmentSize = 32;
                        else alignmentSize = sizeof(float);
                        break;
                    //
                    // four 128-bit packets
                    //
                    case MatrixElemTypeId.CFVecX:
                        alignmentSize = 8;
                        break;
                    case MatrixElemTypeId.CDVecX:
                        alignmentSize = 16;
                        break;
                    case MatrixElemTypeId.TypedObject:
                        // complete type carries/keeps its own alignment
                        alignmentSize = CalculateLayout(codeField.layout).alignmentSize;
                        break;
                    case MatrixElemTypeId.SingleComplex:
                        alignmentSize = 4;
                        break;
                    case MatrixElemTypeId.DoubleComplex:
                        alignmentSize = 8;
                        break;
                    default:
                        // CUDA - this is "naturally" aligned per definition of each packed primitive type
                        alignmentSize = elementSize;
                        break;
                }

                // Each field is aligned both before and after it, so its slot is a multiple of its
                // own alignment. Example: an Int8 then an Int32 gives offsets 0 and 4; a lone
                // Float64 takes 8 bytes.
                offset = Utils.AlignOffset(offset, alignmentSize); // align
                result.offsetSize[i++] = new OffsetSize(offset, elementSize); // calculate and store field offset
                globalAlignmentSize = System.Math.Max(globalAlignmentSize, alignmentSize); // compute global alignment
                offset += elementSize;
                offset = Utils.AlignOffset(offset, alignmentSize); // align
            }

            // align the total size
            result.size = Utils.AlignOffset(offset, globalAlignmentSize);
            result.alignmentSize = globalAlignmentSize;

            return result;
        }

        #endregion

        #region Memcopy methods

        /// <summary>
        /// Copy data from accessible host memory to inaccessible device memory.
        /// </summary>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="dstPtr">The destination pointer.</param>
        /// <param name="bytes">The amount of bytes to be copied.</param>
        /// <param name="stream">The device stream.</param>
        public void CopyFromHost(UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream _stream)
        {
            // convert the stream
            CuExecutionStream stream = (CuExecutionStream)_stream;

            Select();
            // pin host memory to prevent moving
            ManagedMemBlock hostChunk = (ManagedMemBlock)srcPtr.chunk;
            // The host block is pinned around the copy so its address does not move while the
            // driver reads it. For async copies, Unlock runs before the transfer may have
            // finished.
            try
            {
                hostChunk.Lock();

                // create a host pointer and add source offset
                IntPtr hostPtr = IntPtr.Add(hostChunk.GetPointer(), Utils.ConvertLongToInt(srcPtr.offset));

                CuTextureMemoryMgr.TextureChunk texChunk; // distinguish between copying into a texture and ordinary copy
                if ((texChunk = dstPtr.chunk as CuTextureMemoryMgr.TextureChunk) != null)
                    CopyTextureFromHost(hostPtr, dstPtr, texChunk, bytes, stream);
                else if (stream == null)
                    cuda.CopyHostToDevice(GetRawPtr(dstPtr), hostPtr, bytes);
                else
                    cuda.CopyHostToDeviceAsync(GetRawPtr(dstPtr), hostPtr, bytes, stream);
            }
            finally
            {
                hostChunk.Unlock();
            }
        }


        /// <summary>
        /// Copy data from inaccessible device memory to accessible host memory.
        /// </summary>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="dstPtr">The destination pointer.</param>
        /// <param name="bytes">The amount of bytes to be copied.</param>
        /// <param name="stream">The device stream.</param>
        public void CopyToHost(UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream _stream)
        {
            // convert the stream
            CuExecutionStream stream = (CuExecutionStream)_stream;

            Select();
            // handle optional host-pinning of the destination (as we have to use unified address space)
            ManagedMemBlock hostChunk = (ManagedMemBlock)dstPtr.chunk;
            // A destination that is already pinned by the caller is left pinned. Only a lock taken
            // here is released.
            bool wasLocked = hostChunk.IsLocked();
            if (!wasLocked) hostChunk.Lock();

            // create a host pointer and add destination offset
            try
            {
                IntPtr hostPtr = IntPtr.Add(hostChunk.GetPointer(), Utils.ConvertLongToInt(dstPtr.offset));

                CuTextureMemoryMgr.TextureChunk texChunk;
                if ((texChunk = srcPtr.chunk as CuTextureMemoryMgr.TextureChunk) != null)
                    CopyTextureToHost(srcPtr, texChunk, hostPtr, bytes, stream);
                else if (stream == null)
                    cuda.CopyDeviceToHost(GetRawPtr(srcPtr), hostPtr, bytes);
                else
                    cuda.CopyDeviceToHostAsync(GetRawPtr(srcPtr), hostPtr, bytes, stream);
            }
            finally
            {
                if (!wasLocked) hostChunk.Unlock();
            }
        }

        /// <summary>
        /// Copy data from inaccessible device memory to (possibly) inaccessible device memory.
        /// </summary>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="dstDevice">The destination device.</param>
        /// <param name="dstPtr">The destination pointer.</param>
        /// <param name="bytes">The amount of bytes to be copied.</param>
        /// <param name="stream">The device stream.</param>
        public void CopyToDevice(UnifiedPtr srcPtr, IComputationDevice dstDevice, UnifiedPtr dstPtr, long bytes, IExecutionStream _stream)
        {
            // convert the stream
            CuExecutionStream stream = (CuExecutionStream)_stream;

            Select();

            var srcTexChunk = srcPtr.chunk as CuTextureMemoryMgr.TextureChunk;
            var dstTexChunk = dstPtr.chunk as CuTextureMemoryMgr.TextureChunk;

            // Texture chunks are checked before the device comparison, so a texture on either side
            // never reaches the plain linear copy branches.
            if (srcTexChunk == null && dstTexChunk != null)                 // from linear memory to texture
                CopyTextureFromDevice(srcPtr, dstPtr, dstTexChunk, bytes, stream);
            else if (srcTexChunk != null && dstTexChunk == null)            // from texture to linear memory
                CopyTextureToDevice(srcPtr, GetRawPtr(dstPtr), bytes, stream);
            else if (srcTexChunk != null && dstTexChunk != null)            // texture to texture
                CopyTextureToTexture(srcPtr, srcTexChunk, dstPtr, dstTexChunk, bytes, stream);
            else if (dstDevice == this)                                     // on device-copy
                if (stream == null)
                    cuda.CopyDeviceToDevice(GetRawPtr(srcPtr), ((CuMemChunk)dstPtr.chunk).GetPointer(dstPtr.offset), bytes);
                else
                    cuda.CopyDeviceToDeviceAsync(GetRawPtr(srcPtr), GetRawPtr(dstPtr), bytes, stream);
            else if (dstDevice is CpuDevice)                                 // from device to host
                if (stream == null)
                    cuda.CopyDeviceToHost(
                        GetRawPtr(srcPtr),
                        ((ISharedHostMemChunk)dstPtr.chunk).GetPointer(dstPtr.offset), bytes);
                else
                    cuda.CopyDeviceToHostAsync(
                        GetRawPtr(srcPtr),
                        ((ISharedHostMemChunk)dstPtr.chunk).GetPointer(dstPtr.offset), bytes, stream);
            /* CUDA multi-device copy */
            else if (dstDevice is CuDevice)
            {
                CuDevice cuDstDevice = (CuDevice)dstDevice;
                if (stream == null)
                    cuda.CopyPeerToPeer(
                        GetRawPtr(srcPtr), units[0].cudaContext,
                        GetRawPtr(dstPtr), cuDstDevice.units[0].cudaContext, bytes);
                else
                    cuda.CopyPeerToPeerAsync(
                        GetRawPtr(srcPtr), units[0].cudaContext,
                        GetRawPtr(dstPtr), cuDstDevice.units[0].cudaContext, bytes, stream);
            }
        }

        /// <summary>
        /// Determine if the texture chunk can be copied using memcpyArrayToArray
        /// </summary>
        /// <param name="tex">The texture chunk.</param>
        /// <returns></returns>
        private bool CanArrayCopyTexture(CuTextureMemoryMgr.TextureChunk tex)
        {
            // Only these textures can use direct array copies. The others go through a conversion
            // kernel or a peer copy. The pitch test looks at the second dimension, which is the
            // row width of 2D and 3D textures.
            return tex.NumChannels == 1 &&                                        // multiple channels are handled only via intermediate copies
                   tex.ArrayFormat != CUArrayFormat.Half &&                       // same as above for half-float arrays
                   ((HyMatrix)tex.Owner).elemTypeId != MatrixElemTypeId.Double && // 64-bit arrays are not copied directly
                   (tex.Dims.Length <= 1 || tex.Dims[1] % units[0].texturePitchAlignment == 0);   // must be aligned
        }

        /// <summary>
        /// Copy texture from host.
        /// </summary>
        /// <param name="srcIntPtr">The source pointer.</param>
        /// <param name="dstPtr">The destination pointer.</param>
        /// <param name="dstTexChunk">The destination texture.</param>
        /// <param name="bytes">The bytes to copy.</param>
        /// <param name="stream">The stream.</param>
        private void CopyTextureFromHost(IntPtr srcIntPtr, UnifiedPtr dstPtr, CuTextureMemoryMgr.TextureChunk dstTexChunk, long bytes, CuExecutionStream stream)
        {
            int[] dims = dstTexChunk.Dims;
            int elemSize = dstTexChunk.ElemSize;

            switch (dstTexChunk.NumDims)
            {
                case 1:
                    if (stream == null)
                        cuda.CopyHostToArray(dstTexChunk.Array, dstPtr.offset, srcIntPtr, bytes);
                    else
                        cuda.CopyHostToArrayAsync(dstTexChunk.Array, dstPtr.offset, srcIntPtr, bytes, stream);
                    break;

                case 2:
                    CUDAMemCpy2D copyStructure2 = new CUDAMemCpy2D
                    {
                        dstArray = dstTexChunk.Array,
                        dstMemoryType = CUMemoryType.Array,
                        dstXInBytes = new SizeT(0),
                        dstY = new SizeT(0),
                        srcHost = srcIntPtr,
                        srcMemoryType = CUMemoryType.Host,
                        srcPitch = new SizeT(dims[1] * elemSize),
                        srcXInBytes = new SizeT(0),
                        srcY = new SizeT(0),
                        Height = new SizeT(dims[0]),
                        WidthInBytes = new SizeT(dims[1] * elemSize)
                    };
                    if (stream == null) cuda.Copy2D(copyStructure2); else cuda.Copy2DAsync(copyStructure2, stream);
                    break;

                case 3:
                    CUDAMemCpy3D copyStructure3 = new CUDAMemCpy3D
                    {
                        dstArray = dstTexChunk.Array,
                        dstHeight = new SizeT(dims[1]),
                        dstMemoryType = CUMemoryType.Array,
                        dstXInBytes = new SizeT(0),
                        dstY = new SizeT(0),
                        dstZ = new SizeT(0),
                        srcHost = srcIntPtr,
                        srcHeight = new SizeT(dims[1]),
                        srcMemoryType = CUMemoryType.Host,
                        srcPitch = new SizeT(dims[2] * elemSize),
                        srcXInBytes = new SizeT(0),
                        srcY = new SizeT(0),
                        srcZ = new SizeT(0),
                        Depth = new SizeT(dims[0]),
                        Height = new SizeT(dims[1]),
                        WidthInBytes = new SizeT(dims[2] * elemSize)
                    };
                    if (stream == null) cuda.Copy3D(copyStructure3); else cuda.Copy3DAsync(copyStructure3, stream);
                    break;
            }
        }


        /// <summary>
        /// Copy texture to host.
        /// </summary>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="srcTexChunk">The source texture.</param>
        /// <param name="dstIntPtr">The destination pointer.</param>
        /// <param name="bytes">The bytes to copy.</param>
        /// <param name="stream">The stream.</param>
        private void CopyTextureToHost(UnifiedPtr srcPtr, CuTextureMemoryMgr.TextureChunk srcTexChunk, IntPtr dstIntPtr, long bytes, CuExecutionStream stream)
        {
            int[] dims = srcTexChunk.Dims;
            int elemSize = srcTexChunk.ElemSize;

            switch (srcTexChunk.NumDims)
            {
                case 1:
                    if (stream == null)
                        cuda.CopyArrayToHost(dstIntPtr, srcTexChunk.Array, srcPtr.offset, bytes);
                    else
                        cuda.CopyArrayToHostAsync(srcTexChunk.Array, dstIntPtr, srcPtr.offset, bytes, stream);
                    break;

                case 2:
                    CUDAMemCpy2D copyStructure2 = new CUDAMemCpy2D
                    {
                        dstHost = dstIntPtr,
                        dstMemoryType = CUMemoryType.Host,
                        dstXInBytes = new SizeT(0),
                        dstPitch = new SizeT(dims[1] * elemSize),
                        dstY = new SizeT(0),
                        srcArray = srcTexChunk.Array,
                        srcMemoryType = CUMemoryType.Array,
                        srcY = new SizeT(0),
                        Height = new SizeT(dims[0]),
                        WidthInBytes = new SizeT(dims[1] * elemSize)
                    };
                    if (stream == null) cuda.Copy2D(copyStructure2); else cuda.Copy2DAsync(copyStructure2, stream);
                    break;

                case 3:
                    CUDAMemCpy3D copyStructure3 = new CUDAMemCpy3D
                    {
                        dstHost = dstIntPtr,
                        dstHeight = new SizeT(dims[1]),
                        dstMemoryType = CUMemoryType.Host,
                        dstXInBytes = new SizeT(0),
                        dstPitch = new SizeT(dims[2] * elemSize),
                        dstY = new SizeT(0),
                        dstZ = new SizeT(0),
                        srcArray = srcTexChunk.Array,
                        srcHeight = new SizeT(dims[1]),
                        srcMemoryType = CUMemoryType.Array,
                        srcXInBytes = new SizeT(0),
                        srcY = new SizeT(0),
                        srcZ = new SizeT(0),
                        Depth = new SizeT(dims[0]),
                        Height = new SizeT(dims[1]),
                        WidthInBytes = new SizeT(dims[2] * elemSize)
                    };
                    if (stream == null) cuda.Copy3D(copyStructure3); else cuda.Copy3DAsync(copyStructure3, stream);
                    break;
            }
        }

        /// <summary>
        /// Copy texture to texture on the same device.
        /// </summary>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="srcTexChunk">The source texture.</param>
        /// <param name="dstPtr">The destination pointer.</param>
        /// <param name="dstTexChunk">The destination texture.</param>
        /// <param name="bytes">The bytes to copy.</param>
        /// <param name="stream">The stream.</param>
        private void CopyTextureToTexture(UnifiedPtr srcPtr, CuTextureMemoryMgr.TextureChunk srcTexChunk, UnifiedPtr dstPtr, CuTextureMemoryMgr.TextureChunk dstTexChunk, long bytes, CuExecutionStream stream)
        {
            var dims = srcTexChunk.Dims;
            int elemSize = srcTexChunk.ElemSize;

            // certain contexts when the copy can be done via copyarraytoarray: 1) single-channel, 2) non-half float
            if (CanArrayCopyTexture(srcTexChunk) &&
                CanArrayCopyTexture(dstTexChunk))
            {
                switch (srcTexChunk.NumDims)
                {
                    case 1:
                        // CUDA (!): at least on early generation GPUs we need to synchronize before copying array-to-array
                        if (stream != null) stream.SynchronizeHost();
                        cuda.CopyArrayToArray(srcTexChunk.Array, srcPtr.offset, dstTexChunk.Array, dstPtr.offset, bytes);
                        break;

                    case 2:
                        CUDAMemCpy2D copyStructure2 = new CUDAMemCpy2D
                        {
                            dstArray = dstTexChunk.Array,
                            dstMemoryType = CUMemoryType.Array,
                            dstXInBytes = new SizeT(0),
                            dstY = new SizeT(0),
                            srcArray = srcTexChunk.Array,
                            srcMemoryType = CUMemoryType.Array,
                            srcY = new SizeT(0),
                            Height = new SizeT(dims[0]),
                            WidthInBytes = new SizeT(dims[1] * elemSize)
                        };
                        if (stream == null) cuda.Copy2D(copyStructure2); else cuda.Copy2DAsync(copyStructure2, stream);
                        break;

                    case 3:
                        CUDAMemCpy3D copyStructure3 = new CUDAMemCpy3D
                        {
                            dstArray = dstTexChunk.Array,
                            dstHeight = new SizeT(dims[1]),
                            dstMemoryType = CUMemoryType.Array,
                            dstXInBytes = new SizeT(0),
                            dstY = new SizeT(0),
                            dstZ = new SizeT(0),
                            srcArray = srcTexChunk.Array,
                            srcHeight = new SizeT(dims[1]),
                            srcMemoryType = CUMemoryType.Array,
                            srcXInBytes = new SizeT(0),
                            srcY = new SizeT(0),
                            srcZ = new SizeT(0),
                            Depth = new SizeT(dims[0]),
                            Height = new SizeT(dims[1]),
                            WidthInBytes = new SizeT(dims[2] * elemSize)
                        };
                        if (stream == null) cuda.Copy3D(copyStructure3); else cuda.Copy3DAsync(copyStructure3, stream);
                        break;
                }
            }
            // again, certain CUDA contexts (odd number of channels) must be handled via intermediate kernels
            else if (srcTexChunk.DeviceId != dstTexChunk.DeviceId)
            {   // peer to peer - we have to do it like this unfortunately, as CUDA multi-device memcopies in general do not work on textures
                CopyTexturePeer(srcPtr, dstPtr, stream);
            }
            else
            {   // same device - copying with this texture configuration is not available
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Copy texture from device.
        /// </summary>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="dstPtr">The destination pointer.</param>
        /// <param name="dstTexChunk">The destination texture.</param>
        /// <param name="bytes">The bytes to copy.</param>
        /// <param name="stream">The stream.</param>
        private void CopyTextureFromDevice(UnifiedPtr srcPtr, UnifiedPtr dstPtr, CuTextureMemoryMgr.TextureChunk dstTexChunk, long bytes, CuExecutionStream stream)
        {
            int[] dims = dstTexChunk.Dims;
            int elemSize = dstTexChunk.ElemSize;

            // certain contexts when the copy can be done via copyarraytoarray: 1) single-channel, 2) non-half float
            if (CanArrayCopyTexture(dstTexChunk))
            {
                switch (dstTexChunk.NumDims)
                {
                    case 1:
                        // CUDA (!): at least on early generation GPUs we need to synchronize before copying device-to-array
                        if (stream != null) stream.SynchronizeHost();
                        cuda.CopyDeviceToArray(GetRawPtr(srcPtr), dstTexChunk.Array, dstPtr.offset, bytes);
                        break;

                    case 2:
                        CUDAMemCpy2D copyStructure2 = new CUDAMemCpy2D
                        {
                            dstArray = dstTexChunk.Array,
                            dstMemoryType = CUMemoryType.Array,
                            dstXInBytes = new SizeT(0),
                            dstY = new SizeT(0),
                            srcDevice = GetRawPtr(srcPtr),
                            srcMemoryType = CUMemoryType.Device,
                            srcPitch = new SizeT(dims[1] * elemSize),
                            srcXInBytes = new SizeT(0),
                            srcY = new SizeT(0),
                            Height = new SizeT(dims[0]),
                            WidthInBytes = new SizeT(dims[1] * elemSize)
                        };
                        if (stream == null) cuda.Copy2D(copyStructure2); else cuda.Copy2DAsync(copyStructure2, stream);
                        break;

                    case 3:
                        CUDAMemCpy3D copyStructure3 = new CUDAMemCpy3D
                        {
                            dstArray = dstTexChunk.Array,
                            dstHeight = new SizeT(dims[1]),
                            dstMemoryType = CUMemoryType.Array,
                            dstXInBytes = new SizeT(0),
                            dstY = new SizeT(0),
                            dstZ = new SizeT(0),
                            srcDevice = GetRawPtr(srcPtr),
                            srcHeight = new SizeT(dims[1]),
                            srcMemoryType = CUMemoryType.Device,
                            srcPitch = new SizeT(dims[2] * elemSize),
                            srcXInBytes = new SizeT(0),
                            srcY = new SizeT(0),
                            srcZ = new SizeT(0),
                            Depth = new SizeT(dims[0]),
                            Height = new SizeT(dims[1]),
                            WidthInBytes = new SizeT(dims[2] * elemSize)
                        };
                        if (stream == null) cuda.Copy3D(copyStructure3); else cuda.Copy3DAsync(copyStructure3, stream);
                        break;
                }
            }
            else
            {
                // again, certain CUDA contexts (odd number of channels) must be handled via intermediate kernels
                ComputationEngine engine = ComputationEngine.Current;
                string kernelName;
                int[] inDims = dims;
                HyMatrix owner = (HyMatrix)dstTexChunk.Owner;
                AccessModifiers accessor = AccessModifiers.@const;

                switch (dstTexChunk.NumDims)
                {
                    case 1:
                        kernelName = "___copy_vectotex";
                        break;

                    case 2:
                        kernelName = "___copy_mattotex";
                        break;

                    case 3:
                        switch (dstTexChunk.NumChannels)
                        {
                            case 1:
                                kernelName = "___copy_cubetotex";
                                break;

                            case 2:
                                kernelName = "___copy_mat2totex";

                                // Multi-channel 3D textures come from a matrix of vectors. The
                                // launch covers only the first two dimensions, and the channels
                                // are handled per thread.
                                inDims = new int[] { dims[0], dims[1], 1 };
                                accessor |= AccessModifiers.hwtex_2c;
                                break;

                            case 4:
                                kernelName = owner.dim3 == 3 ? "___copy_mat3totex" : "___copy_mat4totex";

                                inDims = new int[] { dims[0], dims[1], 1 };
                                accessor |= AccessModifiers.hwtex_4c;
                                break;

                            default:
                                throw new NotSupportedException("CopyTextureFromDevice: operation is not supported!");
                        }
                        break;

                    default:
                        throw new NotSupportedException("CopyTextureFromDevice: operation is not supported!");
                }

                // round up sizes to 16 (convert kernels have code which calculates target pos from global IDs using division)
                inDims[0] = Utils.AlignOffset(inDims[0], 16);
                inDims[1] = Utils.AlignOffset(inDims[1], 16);

                // prepare launch operation
                CuKernelLaunchParams launchParams = new CuKernelLaunchParams(this, units[0], (CuComputeKernel)engine.GetCoreModule(this).FindKernel(kernelName, true),
                    new FunctionDescriptor()
                    {
                        name = kernelName,
                        inArgs = new ArgumentDecl[] 
                        { 
                            new ArgumentDecl("x", new QTypeInfo(QValue.Types.QVT_MATRIX, dstTexChunk.NumDims)),
                            new ArgumentDecl("y", new QTypeInfo(QValue.Types.QVT_MATRIX, dstTexChunk.NumDims))
                        },
                        outArgs = new ArgumentDecl[0]
                    });

                // calculate optimal block shape
                int bx, by, bz;
                BlockDimensioning.CalculateBlockShape(launchParams.targetUnit, launchParams.kernel.GetMaxThreadsPerBlock(launchParams.targetUnit), false, 1, inDims[0], inDims[1], inDims[2], out bx, out by, out bz);

                // setup the kernel launch params
                launchParams.SetArg(0, (HyStruct)null);
                // The same owner matrix is passed as both x and y. The texture binding below
                // redirects one of them to the texture memory.
                launchParams.SetArg(1, owner.dims, (Matrix)owner);
                launchParams.SetArg(2, owner.dims, (Matrix)owner);

                launchParams.SetArgTextureParams("y", accessor, dstTexChunk.Owner, memoryMgrs[1].DeviceMemoryPool, dstTexChunk.NumDims);

                // launch the kernel with layout as determined = calculated gridDims
                launchParams.SetBlockDims(bx, by, bz);
                // Integer division assumes the block shape divides the sizes exactly. Otherwise
                // trailing elements would get no thread.
                launchParams.SetGridDims(inDims[0] / bx, inDims[1] / by, inDims[2] / bz);
                LaunchKernel(launchParams, stream, null);
            }
        }

        /// <summary>
        /// Copy texture between different devices.
        /// </summary>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="dstPtr">The destination pointer.</param>
        /// <param name="stream">The stream.</param>
        private void CopyTexturePeer(UnifiedPtr srcPtr, UnifiedPtr dstPtr, CuExecutionStream stream)
        {
            CuTextureMemoryMgr.TextureChunk srcChunk = srcPtr.chunk as CuTextureMemoryMgr.TextureChunk;
            CuTextureMemoryMgr.TextureChunk dstChunk = dstPtr.chunk as CuTextureMemoryMgr.TextureChunk;

            int[] srcDims = srcChunk.Dims;
            int[] dstDims = dstChunk.Dims;

            cudaMemcpy3DPeerParms param = new cudaMemcpy3DPeerParms
            {
                dstPos = new cudaPos(),
                dstArray = new cudaArray { Pointer = dstChunk.Array.Pointer },
                dstPtr = new cudaPitchedPtr(),
                dstDevice = dstChunk.DeviceId,

                srcPos = new cudaPos(),
                srcArray = new cudaArray { Pointer = srcChunk.Array.Pointer },
                srcPtr = new cudaPitchedPtr(),
                srcDevice = srcChunk.DeviceId,

                extent = new cudaExtent { width = new SizeT((uint)srcDims[2]), height = new SizeT((uint)srcDims[1]), depth = new SizeT((uint)srcDims[0]) }
            };

            if (stream == null)
                CUDARuntime.cudaMemcpy3DPeer(ref param);
            else
                CUDARuntime.cudaMemcpy3DPeerAsync(ref param, new cudaStream { Value = ((CUstream)stream).Pointer });
        }

        /// <summary>
        /// Copy a texture to a linear chunk of memory.
        /// </summary>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="dstPtr">The destination pointer.</param>
        /// <param name="bytes">The bytes to copy.</param>
        /// <param name="stream">The stream.</param>
        private void CopyTextureToDevice(UnifiedPtr srcPtr, CUdeviceptr dstPtr, long bytes, CuExecutionStream stream)
        {
            CuTextureMemoryMgr.TextureChunk srcChunk = srcPtr.chunk as CuTextureMemoryMgr.TextureChunk;

            int[] dims = srcChunk.Dims;
            int elemSize = srcChunk.ElemSize;

            // certain contexts when the copy can be done via copyarraytoarray: 1) single-channel, 2) non-half float
            if (CanArrayCopyTexture(srcChunk))
            {
                switch (srcChunk.NumDims)
                {
                    case 1:
                        // CUDA (!): at least on early generation GPUs we need to synchronize before copying array-to-device
                        if (stream != null) stream.SynchronizeHost();
                        cuda.CopyArrayToDevice(srcChunk.Array, dstPtr, srcPtr.offset, bytes);
                        break;

                    case 2:
                        CUDAMemCpy2D copyStructure2 = new CUDAMemCpy2D
                        {
                            dstDevice = dstPtr,
                            dstMemoryType = CUMemoryType.Device,
                            dstXInBytes = new SizeT(0),
                            dstPitch = new SizeT(dims[1] * elemSize),
                            dstY = new SizeT(0),
                            srcArray = srcChunk.Array,
                            srcMemoryType = CUMemoryType.Array,
                            srcY = new SizeT(0),
                            Height = new SizeT(dims[0]),
                            WidthInBytes = new SizeT(dims[1] * elemSize)
                        };
                        if (stream == null) cuda.Copy2D(copyStructure2); else cuda.Copy2DAsync(copyStructure2, stream);
                        break;

                    case 3:
                        CUDAMemCpy3D copyStructure3 = new CUDAMemCpy3D
                        {
                            dstDevice = dstPtr,
                            dstHeight = new SizeT(dims[1]),
                            dstMemoryType = CUMemoryType.Device,
                            dstXInBytes = new SizeT(0),
                            dstPitch = new SizeT(dims[2] * elemSize),
                            dstY = new SizeT(0),
                            dstZ = new SizeT(0),
                            srcArray = srcChunk.Array,
                            srcHeight = new SizeT(dims[1]),
                            srcMemoryType = CUMemoryType.Array,
                            srcXInBytes = new SizeT(0),
                            srcY = new SizeT(0),
                            srcZ = new SizeT(0),
                            Depth = new SizeT(dims[0]),
                            Height = new SizeT(dims[1]),
                            WidthInBytes = new SizeT(dims[2] * elemSize)
                        };
                        if (stream == null) cuda.Copy3D(copyStructure3); else cuda.Copy3DAsync(copyStructure3, stream);
                        break;
                }
            }
            else
            {
                // again, certain CUDA contexts (odd number of channels) must be handled via intermediate kernels

                ComputationEngine engine = ComputationEngine.Current;
                string kernelName;
                int[] outDims = dims;
                HyMatrix owner = (HyMatrix)srcChunk.Owner;
                AccessModifiers accessor = AccessModifiers.@out;

                switch (srcChunk.NumDims)
                {
                    case 1:
                        kernelName = "___copy_textovec";
                        break;

                    case 2:
                        kernelName = "___copy_textomat";
                        break;

                    case 3:
                        switch (srcChunk.NumChannels)
                        {
                            case 1:
                                kernelName = "___copy_textocube";
                                break;

                            case 2:
                                kernelName = "___copy_textomat2";

                                outDims = new int[] { dims[0], dims[1], 1 };
                                accessor |= AccessModifiers.hwtex_2c;
                                break;

                            case 4:
                                kernelName = owner.dim3 == 3 ? "___copy_textomat3" : "___copy_textomat4";

                                outDims = new int[] { dims[0], dims[1], 1 };
                                accessor |= AccessModifiers.hwtex_4c;
                                break;

                            default:
                                throw new NotSupportedException("CopyTextureToDevice: operation is not supported!");
                        }
                        break;

                    default:
                        throw new NotSupportedException("CopyTextureToDevice: operation is not supported!");
                }

                // prepare launch operation
                CuKernelLaunchParams launchParams = new CuKernelLaunchParams(this, units[0], (CuComputeKernel)engine.GetCoreModule(this).FindKernel(kernelName, true),
                    new FunctionDescriptor()
                    {
                        name = kernelName,
                        flags = FunctionFlags.None,
                        inArgs = new ArgumentDecl[] 
                        { 
                            new ArgumentDecl("x", new QTypeInfo(QValue.Types.QVT_MATRIX, srcChunk.NumDims)),
                            new ArgumentDecl("y", new QTypeInfo(QValue.Types.QVT_MATRIX, srcChunk.NumDims))
                        },
                        outArgs = new ArgumentDecl[0]
                    });

                // calculate optimal block shape
                int bx, by, bz;
                BlockDimensioning.CalculateBlockShape(launchParams.targetUnit, launchParams.kernel.GetMaxThreadsPerBlock(launchParams.targetUnit), false, 1, outDims[0], outDims[1], outDims[2], out bx, out by, out bz);

                // setup the kernel launch params
                launchParams.SetArg(0, (HyStruct)null);
                launchParams.SetArg(1, owner.dims, (Matrix)owner);
                launchParams.SetArg(2, owner.dims, (Matrix)owner);

                launchParams.SetArgTextureParams("x", accessor, srcChunk.Owner, memoryMgrs[1].DeviceMemoryPool, srcChunk.NumDims);

                // launch the kernel with layout as determined = calculated gridDims
                launchParams.SetBlockDims(bx, by, bz);
                // Sizes here are not rounded up to 16, so any dimension that is not divisible by
                // its block size loses its tail.
                launchParams.SetGridDims(outDims[0] / bx, outDims[1] / by, outDims[2] / bz);
                LaunchKernel(launchParams, stream, null);
            }
        }

        /// <summary>
        /// Copy from (possibly) inaccessible device memory to inaccessible device memory.
        /// </summary>
        /// <param name="srcDevice">The source device.</param>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="dstPtr">The destination pointer.</param>
        /// <param name="bytes">The amount of bytes to be copied.</param>
        /// <param name="stream">The device stream.</param>
        public void CopyFromDevice(IComputationDevice srcDevice, UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
        {
            Select();
            // detect host-tagged memory (zero-copy/mapped) and use simple cudaMemcpy
            if (srcDevice is CpuDevice)
                if (stream == null)
                    cuda.CopyHostToDevice(GetRawPtr(dstPtr), ((ISharedHostMemChunk)srcPtr.chunk).GetPointer(srcPtr.offset), bytes);
                else
                    cuda.CopyHostToDeviceAsync(GetRawPtr(dstPtr), ((ISharedHostMemChunk)srcPtr.chunk).GetPointer(srcPtr.offset), bytes, (CuExecutionStream)stream);
            /* CUDA multi-device copy */
            else if (srcDevice is CuDevice)
            {
                CuDevice cuSrcDevice = (CuDevice)srcDevice;

                // check if memory contains a texture
                if (srcPtr.chunk is CuTextureMemoryMgr.TextureChunk && dstPtr.chunk is CuTextureMemoryMgr.TextureChunk)
                    CopyTexturePeer(srcPtr, dstPtr, (CuExecutionStream)stream);
                else if (stream == null)
                    cuda.CopyPeerToPeer(
                        GetRawPtr(srcPtr), cuSrcDevice.units[0].cudaContext,
                        GetRawPtr(dstPtr), units[0].cudaContext, bytes);
                else
                    cuda.CopyPeerToPeerAsync(
                        GetRawPtr(srcPtr), cuSrcDevice.units[0].cudaContext,
                        GetRawPtr(dstPtr), units[0].cudaContext, bytes, (CuExecutionStream)stream);
            }
            else
                throw new InvalidOperationException(String.Format("Memory copy between {0} and {1} is currently not supported!", srcDevice.Name, Name));
        }


        /// <summary>
        /// Copy multiple chunks of memory from host to device. This operation attempts to merge the copy when possible to reduce API overhead.
        /// </summary>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="dstPtrs">The destination pointers.</param>
        /// <param name="bytes">The bytes.</param>
        /// <param name="alignment">The alignment.</param>
        /// <param name="_stream">The execution stream.</param>
        public void MultiCopyFromHost(UnifiedPtr srcPtr, UnifiedPtr[] dstPtrs, long[] bytes, int alignment, IExecutionStream _stream)
        {
            CuExecutionStream stream = (CuExecutionStream)_stream;

            ManagedMemBlock hostChunk = (ManagedMemBlock)srcPtr.chunk;
            long srcOffset = srcPtr.offset;

            Select();

            try
            {
                hostChunk.Lock();
                IntPtr hostPtr = hostChunk.GetPointer();

                // With zero or one destination the loop is indexed by bytes.Length, so bytes must
                // not have more entries than dstPtrs.
                if (dstPtrs.Length <= 1)
                {
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        CUdeviceptr ptr = ((CuMemChunk)dstPtrs[i].chunk).GetPointer(dstPtrs[i].offset);
                        if (stream == null)
                            cuda.CopyHostToDevice(ptr, new IntPtr(hostPtr.ToInt64() + srcOffset), bytes[i]);
                        else
                            cuda.CopyHostToDeviceAsync(ptr, new IntPtr(hostPtr.ToInt64() + srcOffset), bytes[i], stream);

                        srcOffset += bytes[i];
                        srcOffset = Utils.AlignOffset(srcOffset, alignment);
                    }
                }
                else
                {
                    CUdeviceptr beginPtr = ((CuMemChunk)dstPtrs[0].chunk).GetPointer(dstPtrs[0].offset);
                    CUdeviceptr thisPtr = default(CUdeviceptr);

                    long thisOffset = srcOffset;
                    long thisBytes = bytes[0];
                    int numCopies = 0;

                    // srcOffset advances past the first chunk and its alignment padding.
                    // thisOffset still marks where the pending merged block starts in host memory.
                    srcOffset += thisBytes;
                    srcOffset = Utils.AlignOffset(srcOffset, alignment);

                    // Runs one step past the last entry (i == bytes.Length) so the final pending
                    // block is flushed. The inner checks on i < bytes.Length keep that extra step
                    // from reading past the arrays.
                    for (int i = 1; i <= bytes.Length; i++)
                    {
                        if (i < bytes.Length)
                        {
                            thisPtr = ((CuMemChunk)dstPtrs[i].chunk).GetPointer(dstPtrs[i].offset);
                            // Merges only when the next destination starts exactly where the
                            // running block ends on the device. thisBytes includes the alignment
                            // padding already added to srcOffset, so host and device gaps must
                            // match for the merge to hold.
                            if ((ulong)thisPtr == (ulong)(beginPtr + thisBytes))
                            {
                                srcOffset += bytes[i];
                                srcOffset = Utils.AlignOffset(srcOffset, alignment);
                                // The merged length is measured from the start of the block to the
                                // aligned end, so it covers the padding between chunks. Example:
                                // sizes 10 and 6 with alignment 8 give offsets 0 and 16, and
                                // thisBytes becomes 24.
                                thisBytes = srcOffset - thisOffset;
                                continue;
                            }
                        }

                        if (stream == null)
                            cuda.CopyHostToDevice(beginPtr, new IntPtr(hostPtr.ToInt64() + thisOffset), thisBytes);
                        else
                            cuda.CopyHostToDeviceAsync(beginPtr, new IntPtr(hostPtr.ToInt64() + thisOffset), thisBytes, stream);

                        numCopies++;

                        if (i < bytes.Length)
                        {
                            thisOffset = srcOffset;
                            beginPtr = thisPtr;
                            thisBytes = bytes[i];
                            srcOffset += bytes[i];
                            srcOffset = Utils.AlignOffset(srcOffset, alignment);
                        }
                    }

                    // Logs only when at least one merge happened, that is when fewer copies were
                    // issued than chunks were given.
                    if (numCopies < bytes.Length)
                        ComputationEngine.Log(LogMsg.MemTransfer, "CuDevice.MultiCopyFromHost: merged memory copies {0}->{1}", bytes.Length, numCopies);
                }
            }
            finally
            {
                hostChunk.Unlock();
            }
        }

        /// <summary>
        /// Copy multiple chunks of memory from device to host. This operation attempts to merge the copy when possible to reduce API overhead.
        /// </summary>
        /// <param name="srcPtrs">The source pointers.</param>
        /// <param name="dstPtr">The destination pointer.</param>
        /// <param name="bytes">The bytes.</param>
        /// <param name="alignment">The alignment.</param>
        /// <param name="_stream">The execution stream.</param>
        public void MultiCopyToHost(UnifiedPtr[] srcPtrs, UnifiedPtr dstPtr, long[] bytes, int alignment, IExecutionStream _stream)
        {
            CuExecutionStream stream = (CuExecutionStream)_stream;

            Select();

            ManagedMemBlock hostChunk = (ManagedMemBlock)dstPtr.chunk;
            bool wasLocked = hostChunk.IsLocked();
            long dstOffset = dstPtr.offset;

            if (!wasLocked)
                hostChunk.Lock();

            try
            {
                // pin host memory to prevent moving
                IntPtr hostPtr = hostChunk.GetPointer();
                for (int i = 0; i < bytes.Length; i++)
                {
                    CUdeviceptr ptr = ((CuMemChunk)srcPtrs[i].chunk).GetPointer(srcPtrs[i].offset);
                    if (stream == null)
                        cuda.CopyDeviceToHost(ptr, new IntPtr(hostPtr.ToInt64() + dstOffset), bytes[i]);
                    else
                        cuda.CopyDeviceToHostAsync(ptr, new IntPtr(hostPtr.ToInt64() + dstOffset), bytes[i], stream);

                    dstOffset += bytes[i];
                    dstOffset = Utils.AlignOffset(dstOffset, alignment);
                }
            }
            finally
            {
                if (!wasLocked) hostChunk.Unlock();
            }
        }

        /// <summary>
        /// Determine if the transfer of data to the specified device is supported by this one.
        /// </summary>
        /// <param name="dstDevice">The destination device.</param>
        /// <param name="direction">Transfer direction.</param>
        /// <returns>
        /// <c>true</c> if this device supports data transfer to the destination one; otherwise, <c>false</c>.
        /// </returns>
        public bool SupportsCopyToDevice(IComputationDevice dstDevice, CopyDirections direction)
        {
            // All transfers to the host, to this device or to any other CUDA device are reported
            // as supported.
            if (dstDevice == this || dstDevice is CpuDevice) // direct transfer to host or same device
                return true;

            if (dstDevice is CuDevice)
                return true;

            return false;
        }

        /// <summary>
        /// Determine if the transfer of data to the specified device and pool is supported by this one.
        /// </summary>
        /// <param name="dstDevice">The destination device.</param>
        /// <param name="dstPool">The destination memory pool.</param>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="direction">Transfer direction.</param>
        /// <returns>
        /// <c>true</c> if this device supports data transfer to the destination one;otherwise, <c>false</c>.
        /// </returns>
        public bool SupportsCopyToDevice(IComputationDevice dstDevice, MemoryPool dstPool, UnifiedPtr srcPtr, CopyDirections direction)
        {
            MemoryPool srcPool = srcPtr.allocator.Pool;
            if (dstDevice == this) // direct transfer to host or same device
                return true;

            // From a texture only array-copyable layouts can go to non-texture pools.
            // Texture-to-texture is always reported as supported.
            if (srcPool == MemoryPool.TextureMem)
            {
                CuTextureMemoryMgr.TextureChunk texChunk = (CuTextureMemoryMgr.TextureChunk)srcPtr.chunk;

                // transfer texture to texture
                if (dstPool == MemoryPool.TextureMem)
                    return true;

                // transfer texture to other memory
                if (CanArrayCopyTexture(texChunk))
                    return SupportsCopyToDevice(dstDevice, direction);

                // one of the special texture to texture contexts are not supported
                return false;
            }
            else
                return SupportsCopyToDevice(dstDevice, direction);
        }

        /// <summary>
        /// Fill memory with 0.
        /// </summary>
        /// <param name="dstPtr">The destination pointer.</param>
        /// <param name="bytes">The amount of bytes to be filled with 0.</param>
        /// <param name="stream">The execution stream.</param>
        public void ZeroMemory(UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
        {
            CuMemChunk chunk = (CuMemChunk)dstPtr.chunk;
            CUdeviceptr targetDevPtr = chunk.GetPointer(dstPtr.offset);

            Select();
            if (stream == null)
                cuda.ZeroDeviceMemory(targetDevPtr, 0, bytes);
            else
                cuda.ZeroDeviceMemoryAsync(targetDevPtr, 0, bytes, (CuExecutionStream)stream);
        }

        #endregion



        /// <summary>
        /// Method for creation of execution streams.
        /// </summary>
        /// <returns>Execution stream</returns>
        public IExecutionStream CreateExecutionStream(IComputationUnit unit, int id)
        {
            Select();

            CuExecutionStream stream = new CuExecutionStream((CuComputationUnit)unit, id);
            // Streams are kept for the lifetime of the device. Dispose does not release them here.
            streams.Add(stream);

            return stream;
        }

        /// <summary>
        /// Synchronize with the host (suspend host thread until all device activity is completed).
        /// </summary>
        public void SynchronizeHost()
        {
            Select();
            cuda.SynchronizeContext(); // which is also a synchronization event
        }


        public IKernelLaunchParams CreateKernelLaunchParams(IComputeKernel kernel, FunctionDescriptor fd, IComputationUnit targetUnit)
        {
            return new CuKernelLaunchParams(this, (CuComputationUnit)targetUnit, (CuComputeKernel)kernel, fd);
        }

        #region CUDA-specific helper functions and properties

        private CUdeviceptr GetRawPtr(IPinnableObject obj)
        {
            // A null object or null pointer is marshalled as the zero device pointer.
            if (obj == null) return default(CUdeviceptr);

            UnifiedPtr ptr = obj.GetUnifiedPointer(DevicePool);
            return GetRawPtr(ptr);
        }

        private CUdeviceptr GetRawPtr(UnifiedPtr ptr)
        {
            if (ptr.IsNull) return default(CUdeviceptr);
            return ((CuMemChunk)ptr.chunk).GetPointer(ptr.offset);
        }

        private byte[] GetBytes(CUdeviceptr devicePtr)
        {
            // The pointer is written in the device's width using BitConverter, so its byte order
            // is the host's.
            if (ptrSize == 4) return BitConverter.GetBytes(((UIntPtr)devicePtr).ToUInt32());
            if (ptrSize == 8) return BitConverter.GetBytes(((UIntPtr)devicePtr).ToUInt64());
            throw new InvalidOperationException(); // this pointer size is not supported!
        }

        /// <summary>
        /// Marshals the specified QValue object into the array of bytes (or various other implementation specific object).
        /// </summary>
        /// <param name="obj">A value to be marshaled.</param>
        /// <returns>
        /// The marshaled data object.
        /// </returns>
        public byte[] MarshalPointer(QValue obj)
        {
            IPinnableObject valueObj = obj.value as IPinnableObject;

            switch (obj.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_TYPEDOBJECT:
                    {
                        CUdeviceptr ptr = GetRawPtr(valueObj);
                        return GetBytes(ptr);
                    }

                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    {
                        QLambdaExpression lambda = (QLambdaExpression)obj.value;
                        CUdeviceptr ptr = GetDevicePtr(lambda);
                        return GetBytes(ptr);
                    }

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Marshals the specified unified pointer to the form expected by the device kernels.
        /// </summary>
        public byte[] MarshalPointer(UnifiedPtr ptr)
        {
            if (ptr.IsNull)
                return GetBytes(default(CUdeviceptr));
            CUdeviceptr ptrDev = GetRawPtr(ptr);
            return GetBytes(ptrDev);
        }

        /// <summary>
        /// Unmarshals the specified device-sided object into a QValue.
        /// </summary>
        /// <param name="src">The raw sources.</param>
        /// <param name="offset">The offset into the source.</param>
        /// <param name="type">The type information.</param>
        /// <param name="createList">The temporary list used to dispose of unmarshalled objects.</param>
        /// <returns>The unmarshalled QValue.</returns>
        /// <exception cref="System.NotImplementedException"></exception>
        public QValue UnmarshalPointer(MemorySpan<byte> src, long offset, QTypeInfo type, HashSet<IPinnableObject> createList)
        {
            CUdeviceptr ptrDev;

            // import the pointer in the correct size from src
            if (ptrSize == 4) ptrDev = (CUdeviceptr)(ulong)src.ReadUInt32(offset);
            else ptrDev = (CUdeviceptr)src.ReadUInt64(offset);

            // check for the null pointer
            if ((ulong)ptrDev == (ulong)new CUdeviceptr())
            {
                switch (type.typeSpec)
                {
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_SCALAR:
                        return ComputationEngine.Current.MatrixFactory.Alloc(AllocationFlags.None, type.GetRawType(ComputationEngine.Current.TypeEnvironment, false), new ElemMaxDims(type.max_dims), new int[1]);
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        return ComputationEngine.Current.MatrixFactory.CAlloc(AllocationFlags.None, nativeComplexType, new int[1]);
                    default:
                        return new QValue(type.typeSpec, (object)null);
                }
            }

            // check for a delegate
            if (type.typeSpec == QValue.Types.QVT_LAMBDAEXPRESSION)
            {
                QLambdaExpression lambda = (QLambdaExpression)DeviceContext.FunctionStore.Lookup(ptrDev);
                return lambda;
            }

            // use an object store to map pointers between device and host
            var objStore = (ObjectStore<CUdeviceptr, IPinnableObject>)DeviceContext.ObjectStore;
            IPinnableObject valueObj = objStore.Lookup(ptrDev);

            // if the pointer was never encountered on the host side, create a variable for it
            if (valueObj == null)
            {
                UnifiedPtr uptrDev = RawToUnifiedPointer(ptrDev);
                ComputationEngine engine = ComputationEngine.Current;
                int id = memoryMgrs[0].Id;

                switch (type.typeSpec)
                {
                    case QValue.Types.QVT_TYPEDOBJECT:
                        // create an instance dynamically and initialize it for this device from the pointer
                        valueObj = type.GetTypedObjectInfo().CreateInstance<HyStruct>(engine, true, null);
                        ((IPinnable)valueObj).InitializeDeviceResourcesForDeviceFromPtr(engine, this, id, uptrDev);
                        break;

                    case QValue.Types.QVT_MATRIX:
                        valueObj = (HyMatrix)engine.MatrixFactory.Alloc(
                            AllocationFlags.None,
                            nativeScalarType,
                            UnmarshalMatrixDims(src, offset, type.max_dims));
                        ((IPinnable)valueObj).InitializeDeviceResourcesForDeviceFromPtr(engine, this, id, uptrDev);
                        break;

                    case QValue.Types.QVT_SCALAR:
                        valueObj = (HyMatrix)engine.MatrixFactory.Alloc(
                            AllocationFlags.None,
                            type.GetRawType(engine.TypeEnvironment, false),
                            new ElemMaxDims(type.max_dims),
                            UnmarshalMatrixDims(src, offset, type.max_dims));
                        ((IPinnable)valueObj).InitializeDeviceResourcesForDeviceFromPtr(engine, this, id, uptrDev);
                        break;

                    case QValue.Types.QVT_COMPLEXMATRIX:
                        valueObj = (HyComplexMatrix)engine.MatrixFactory.CAlloc(
                            AllocationFlags.None,
                            nativeComplexType,
                            UnmarshalMatrixDims(src, offset, type.max_dims));
                        ((IPinnable)valueObj).InitializeDeviceResourcesForDeviceFromPtr(engine, this, id, uptrDev);
                        break;

                    default:
                        throw new NotImplementedException(
                            String.Format("Unmarshalling an object of type '{0}' from dynamic kernel memory is not implemented yet", type.ToString()));
                }
                // Objects created here are added for the caller to dispose, because they wrap
                // device memory the kernel allocated.
                createList.Add(valueObj);   // put new instance to the list for disposal...
            }

            return new QValue(type.typeSpec, valueObj);
        }

        private int[] UnmarshalMatrixDims(MemorySpan<byte> src, long offset, int max_dims)
        {
            // The dimensions follow the data pointer as consecutive 32-bit ints. This matches the
            // Matrix layout in GetSizeOfPrimitiveType.
            offset += ptrSize;
            int[] dims = new int[max_dims];
            for (int i = 0; i < max_dims; ++i)
                dims[i] = src.ReadInt32(offset + i * 4);
            return dims;
        }

        public static CUdeviceptr UnifiedPointerToRaw(UnifiedPtr ptr)
        {
            return ((CuMemChunk)ptr.chunk).GetPointer(ptr.offset);
        }

        object IComputationDevice.UnifiedPointerToRaw(UnifiedPtr ptr)
        {
            return ((CuMemChunk)ptr.chunk).GetPointer(ptr.offset);
        }

        private UnifiedPtr RawToUnifiedPointer(CUdeviceptr rawPtr)
        {
            DynKernelMemAllocator allocator = deviceContext.DynKernelMemoryMgr.GetAllocator(this);
            if (allocator != null)
            {
                CUdeviceptr start = UnifiedPointerToRaw(allocator.data);    // get raw pointer to start of the dyn-kernel memory
                CUdeviceptr end = UnifiedPointerToRaw(allocator.upper);
                // Accepts the range [start, end). The offset is measured from the start of the
                // dynamic kernel memory chunk.
                if ((ulong)rawPtr >= (ulong)start && (ulong)rawPtr < (ulong)end)
                {
                    long offset = (long)((ulong)rawPtr - (ulong)start);
                    return new UnifiedPtr(allocator, allocator.chunk, offset, null);
                }
            }
            throw new ArgumentException("CPU device: [internal error] invalid pointer passed to RawToUnifiedPointer!");
        }

        #endregion

        public bool QueryProperty(DeviceProperties caps, QueryPropertyArgs arg)
        {
            bool hasProp = false;

            switch (caps)
            {
                case DeviceProperties.SupportsLoadModule:
                    hasProp = true;
                    break;
                case DeviceProperties.SupportsLoadModuleFromData:
                    hasProp = true;
                    break;
                case DeviceProperties.ModuleExtension:
                    ((PropertyVal<string>)arg).val = string.Format(".{0}{1}.ptx", runtimeSettings.TypeEnvironment.targetPtrSize * 8, runtimeSettings.TypeEnvironment.ScalarSuffix);
                    hasProp = true;
                    break;
                case DeviceProperties.SupportsKernelDynMemory:
                    hasProp = true;
                    break;
                case DeviceProperties.SupportsOpenGLInterop:
                    // OpenGL interop is reported only when device ordinal 0 is part of this
                    // device.
                    hasProp = deviceContext.ordinals.Contains(0); // CUDA support for OpenGL is provided by the first device in the system
                    break;
                case DeviceProperties.Supports16bitFloatTextures:
                    hasProp = true;
                    break;
                case DeviceProperties.SupportsFFTAccelerator:
                    // CUDA supports FFT accelerator via the cuFFT library
                    ((PropertyVal<IFFTProvider>)arg).val = new CuFFTProvider(ComputationEngine.Current, DevicePool);
                    hasProp = true;
                    break;
            }

            return hasProp;
        }

        public IEnumerable<IComputationUnit> Units
        {
            get { return units; }
        }

        #region OpenGL interop

        /// <summary>
        /// Transfers the memory in the CUDA architecture to the specified OpenGL buffer.
        /// </summary>
        /// <param name="bufferId">The OpenGL buffer id.</param>
        /// <param name="elemTypeId">The element type identifier.</param>
        /// <param name="srcPtr">The source pointer.</param>
        /// <param name="srcBytes">The src bytes to transfer. The destination buffer must match this size in bytes.</param>
        /// <param name="_stream">The execution stream.</param>
        public void TransferBufferToOpenGL(uint bufferId, MatrixElemTypeId elemTypeId, UnifiedPtr srcPtr, long srcBytes, IExecutionStream _stream)
        {
            CuExecutionStream stream = (CuExecutionStream)_stream;

            // map the OpenGL buffer object to the CUDA address space
            var dstPtr = new CUdeviceptr();
            SizeT dstBytes = new SizeT(0);

            Select();

            // The buffer must already be registered through RegisterOpenGLBuffer. It stays mapped
            // until the unmap at the end, so an exception in between leaves it mapped.
            cudaInst.LastError = stream == null ?
                CUOpenGLDriver.cuGLMapBufferObject(ref dstPtr, ref dstBytes, bufferId) :
                CUOpenGLDriver.cuGLMapBufferObjectAsync(ref dstPtr, ref dstBytes, bufferId, stream);

            // NOTE: OpenGL (most OpenGL implementations actually) doesn't support double-precision floating point formats...
            //       => we have to dispatch it to a kernel which converts these into floats
            if (elemTypeId != MatrixElemTypeId.Double)
            {
                if (srcPtr.chunk is CuTextureMemoryMgr.TextureChunk)
                {
                    // from texture to memory
                    CopyTextureToDevice(srcPtr, dstPtr, srcBytes, stream);
                }
                else if (elemTypeId == MatrixElemTypeId.Single && runtimeSettings.UseHW16bitFloatTextures && QueryProperty(DeviceProperties.Supports16bitFloatTextures, null))
                {
                    // a fast version of using FP16 textures, since OpenGL doesn't support pixel format packing larger than 4 bytes,
                    // we cannot simply copy the HW texture to the output buffer (which would actually be faster in this case)

                    // 16-bits floats: dispatch data to kernel
                    ComputationEngine engine = ComputationEngine.Current;
                    CuKernelLaunchParams launchParams = new CuKernelLaunchParams(this, units[0],
                        (CuComputeKernel)engine.GetCoreModule(this).FindKernel("___cvt_float2half", true), new FunctionDescriptor()
                        {
                            name = "__cvt_float2half",
                            inArgs = new ArgumentDecl[] 
                        { 
                            new ArgumentDecl("dst", QTypeInfo.VectorOf(QTypeInfo.Uint16)),
                            new ArgumentDecl("src", QTypeInfo.VectorOf(QTypeInfo.Uint32)),
                            new ArgumentDecl("cnt", QTypeInfo.Int)
                        },
                            outArgs = new ArgumentDecl[0]
                        });

                    // calculate optimal block shape
                    int count = Utils.ConvertLongToInt(srcBytes / 4);
                    int bx, by, bz;
                    BlockDimensioning.CalculateBlockShape(launchParams.targetUnit, launchParams.kernel.GetMaxThreadsPerBlock(launchParams.targetUnit), false, 1, 1, count, 1, out bx, out by, out bz);

                    launchParams.SetArg(0, (HyStruct)null);
                    // The mapped OpenGL pointer is wrapped in a zero-length chunk only so that it
                    // can be passed as a kernel argument.
                    launchParams.SetArg(1, new UnifiedPtr(null, new CuMemChunk(this, dstPtr, 0), 0));
                    launchParams.SetArg(2, count);
                    launchParams.SetArg(3, srcPtr);
                    launchParams.SetArg(4, count);

                    launchParams.SetBlockDims(bx, by, bz);
                    // Threads are laid out along y only, and the grid of count / by drops any
                    // remainder when count is not a multiple of by.
                    launchParams.SetGridDims(1, count / by, 1);
                    LaunchKernel(launchParams, stream, null);
                }
                else
                {
                    // same memory type (copy)
                    if (stream == null)
                        cudaInst.CopyDeviceToDevice(GetRawPtr(srcPtr), dstPtr, srcBytes);
                    else
                        cudaInst.CopyDeviceToDeviceAsync(GetRawPtr(srcPtr), dstPtr, srcBytes, stream);
                }
            }
            else
            {
                // conversion of DP floats to SP floats

                ComputationEngine engine = ComputationEngine.Current;
                CuKernelLaunchParams launchParams = new CuKernelLaunchParams(this, units[0],
                    (CuComputeKernel)engine.GetCoreModule(this).FindKernel("___cvt_double2float", true), new FunctionDescriptor()
                    {
                        name = "__cvt_double2float",
                        inArgs = new ArgumentDecl[] 
                        { 
                            new ArgumentDecl("dst", QTypeInfo.VectorOf(new QTypeInfo(QValue.Types.QVT_SCALAR, 0, QTypeInfo.Flags.Float_Single, null))),
                            new ArgumentDecl("src", QTypeInfo.VectorOf(new QTypeInfo(QValue.Types.QVT_SCALAR, 0, QTypeInfo.Flags.Float_Double, null))),
                            new ArgumentDecl("cnt", QTypeInfo.Int)
                        },
                        outArgs = new ArgumentDecl[0]
                    });

                // calculate optimal block shape
                int count = Utils.ConvertLongToInt(srcBytes / 8);
                int bx, by, bz;
                BlockDimensioning.CalculateBlockShape(launchParams.targetUnit, launchParams.kernel.GetMaxThreadsPerBlock(launchParams.targetUnit), false, 1, 1, count, 1, out bx, out by, out bz);

                launchParams.SetArg(0, (HyStruct)null);
                launchParams.SetArg(1, new UnifiedPtr(null, new CuMemChunk(this, dstPtr, 0), 0));
                launchParams.SetArg(2, count);
                launchParams.SetArg(3, srcPtr);
                launchParams.SetArg(4, count);

                launchParams.SetBlockDims(bx, by, bz);
                launchParams.SetGridDims(1, count / by, 1);
                LaunchKernel(launchParams, stream, null);
            }

            // unmap the memory - from now on OpenGL will be able to access the content of the buffer again
            cudaInst.LastError = stream == null ?
                CUOpenGLDriver.cuGLUnmapBufferObject(bufferId) :
                CUOpenGLDriver.cuGLUnmapBufferObjectAsync(bufferId, stream);
        }

        public void RegisterOpenGLBuffer(uint bufferId)
        {
            Select();

            cudaInst.LastError = CUOpenGLDriver.cuGLRegisterBufferObject(bufferId);
        }

        public void UnregisterOpenGLBuffer(uint bufferId)
        {
            Select();

            cudaInst.LastError = CUOpenGLDriver.cuGLUnregisterBufferObject(bufferId);
        }
        #endregion

        internal void Select()
        {
            // Every operation on this device runs in the first unit's context.
            units[0].Select();
        }


        #region IDisposable Members

        public void Dispose()
        {
            if (!isDisposed)
            {
                try
                {
                    Select();
                    cuda.SynchronizeContext();
                    // Resetting the device destroys every allocation and module of this context.
                    // For that reason the objects that belong to this device must be disposed
                    // earlier.
                    CUDARuntime.cudaDeviceReset();
                }
                catch (CUDAException)
                {
                    // If synchronisation reports an error, the device is still reset so that
                    // teardown can go ahead.
                    CUDARuntime.cudaDeviceReset();
                }
                finally
                {
                    // Selects the context again before the managers and units are freed, because
                    // the reset above may have left no current context.
                    Select();
                    foreach (var mgr in memoryMgrs) mgr.Dispose();
                    deviceContext.Dispose();
                    // deviceContext is cleared after disposal. isDisposed then stops any second
                    // run, which would otherwise touch null fields.
                    deviceContext = null;
                    foreach (var unit in units) unit.Dispose();
                }

                isDisposed = true;
            }
        }
        #endregion

        #region Extensions methods
        /// <summary>
        /// Initialize multi-GPU settings.
        /// </summary>
        /// <param name="devices">The devices.</param>
        /// <param name="cpuDevices">The CPU-type devices.</param>
        public static void InitializeMultiGPU(CuDevice[] devices, CpuDevice[] cpuDevices)
        {
            if (cpuDevices.Any(d => !d.DeviceContext.flags.HasFlag(DeviceContext.Flags.EnableCUDAHostPinnableMemory)))
            {
                TextWriter err = CoreLibrary.StdOut;
                err.WriteLine("Warning: this multi-GPU configuration does not use CUDA host pinnable memory.");
                err.WriteLine("This feature is required in order to process efficiently in parallel on ");
                err.WriteLine("multiple GPUs. Without this flag the performance may not be optimal.");
                err.WriteLine("Therefore: check the .device.xml file; add attribute ");
                err.WriteLine("cuda-hostpinnable-memory=\"true\" to the <cpu-device> element");
            }

            GASS.CUDA.CUDA instance = devices[0].cudaInst;
            for (int i = 0; i < devices.Length; i++)
            {
                // Peer access is enabled from the current context toward each peer's context, so
                // every device has to be selected in turn.
                devices[i].units[0].Select();
                for (int j = 0; j < devices.Length; ++j)
                {
                    if (i != j)
                    {
                        if (instance.DeviceCanAccessPeer(devices[i].units[0].cudaDevice, devices[j].units[0].cudaDevice))
                        {
                            // yes it can!
                            devices[i].peers.Add(devices[j]);
                            // A peer is recorded only when the driver reports it can be reached.
                            // The access is one-directional, from device i to device j.
                            instance.EnablePeerAccess(devices[j].units[0].cudaContext);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lazy caches the first result or exception, so a failed search is not retried in the same
        /// process.
        /// </summary>
        private static Lazy<string> DeviceRuntimeLibFileName = new Lazy<string>(() =>
        {
            string libName;
            string[] compilationDirs;

            switch (RuntimeSystem.Platform)
            {
                case RuntimeSystem.Platforms.Windows:
                    libName = "cudadevrt.lib";
                    string cudaPath = Environment.GetEnvironmentVariable("CUDA_PATH");
                    string x86_x64dir = IntPtr.Size == 4 ? "Win32" : "x64";
                    // On Windows only the CUDA_PATH toolkit directory for the process bitness is
                    // searched. A missing CUDA_PATH makes Path.Combine throw.
                    compilationDirs = new[] { Path.Combine(cudaPath, "lib", x86_x64dir, libName) };
                    break;
                case RuntimeSystem.Platforms.Unix:
                    libName = "libcudadevrt.a";
                    string[] ldPath = (Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? String.Empty).Split(':');
                    compilationDirs = Linker.SearchDirectories.Concat(ldPath)
                        .Select(i => Path.Combine(i, libName)).ToArray();
                    break;
                case RuntimeSystem.Platforms.MacOS:
                default:
                    throw new NotImplementedException("DeviceRuntimeLibFileName not implemented for Mac OS X");
            }

            foreach (string path in compilationDirs)
                if (File.Exists(path))
                    return path;

            // On Linux, when the library is not found in the usual directories, the system locate
            // database is asked as a last resort.
            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix)
            {
                string[] foundList = Linker.CallProcess("locate", "libcudadevrt.a").ToArray();
                foreach (string path in foundList)
                    if (File.Exists(path))
                        return path;
            }

            throw new InvalidOperationException(
                String.Format("CUDA dynamic parallelism handler - could not find the CUDA device runtime file '{0}'!", libName));
        });

        private sealed class LinkOptions : IDisposable
        {
            private List<CUjitOption> options = new List<CUjitOption>();
            private List<IntPtr> values = new List<IntPtr>();
            private List<System.Runtime.InteropServices.GCHandle> handles = new List<System.Runtime.InteropServices.GCHandle>();

            public LinkOptions() { }

            /// <summary>
            /// Content of the CUjitOption buffer
            /// </summary>
            public CUjitOption[] Options { get { return options.ToArray(); } }

            /// <summary>
            /// Content of the void** buffer containing scalar types by value or pinned pointer references to arrays to pass via that way.
            /// </summary>
            public System.IntPtr[] Values { get { return values.ToArray(); } }

            /// <summary>
            /// Number of options in the option and value buffers
            /// </summary>
            public int NumOptions { get { return options.Count; } }

            /// <summary>
            /// Add the specified option with array-type value. Will be pinned automatically.
            /// </summary>
            /// <param name="option">The jit option.</param>
            /// <param name="value">The value.</param>
            public void Add<T>(CUjitOption option, T[] value)
                where T : struct
            {
                // Pinned array values must stay pinned until the link call has read them. Dispose
                // frees every handle.
                var valAlloc = System.Runtime.InteropServices.GCHandle.Alloc(value, System.Runtime.InteropServices.GCHandleType.Pinned);
                options.Add(option);
                values.Add(valAlloc.AddrOfPinnedObject());
                handles.Add(valAlloc);
            }

            /// <summary>
            /// Add the specified option with single integer value
            /// </summary>
            /// <param name="option">The jit option.</param>
            /// <param name="value">The value.</param>
            public void Add(CUjitOption option, int val)
            {
                options.Add(option);
                // Integer values are passed by value inside the pointer slot, not as a pointer to
                // them.
                values.Add((IntPtr)val);
            }

            /// <summary>
            /// Release pinned object resources. Destruction is not neccessary if the buffers themselves are also released.
            /// </summary>
            public void Dispose()
            {
                foreach (var handle in handles)
                    handle.Free();
            }
        }
        #endregion


    }
}
