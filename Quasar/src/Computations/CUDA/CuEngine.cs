/*
 * Creates, configures and releases one CUDA device as a Quasar computation engine. The constructor
 * chooses the device by ordinal, rejects compute capability below 1.3, and makes a context, using
 * OpenGL interop when possible. It then, in a fixed order, reads device limits, builds the memory
 * managers, loads the compressed core module and writes its random table. Last, it fills the
 * operator tables and registers built-in script functions. The static CuMgr.Engine points at this
 * instance from early construction and is cleared on a failed start or in Dispose. Dispose waits
 * for queued work, unloads modules, resets the device and destroys the context.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.CUDA.FFT;
using Quasar.Compiler;
using Quasar.Interpreter;
using Quasar.Computations.CUDA;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using Quasar.Profiler;

using CUdevice = System.Int32;
using CUmodule = GASS.CUDA.Types.CUmodule;
using CUfunction = GASS.CUDA.Types.CUfunction;
using CUcontext = GASS.CUDA.Types.CUcontext;
using CUdeviceptr = GASS.CUDA.Types.CUdeviceptr;
using CUstream = GASS.CUDA.Types.CUstream;
using CUevent = GASS.CUDA.Types.CUevent;
using CUdevice_attribute = GASS.CUDA.CUDeviceAttribute;
					
namespace Quasar.Computations.CUDA
{
    public sealed partial class CuEngine : IComputationEngine, IBasicLoadBalancer
    {
        /// <summary>
        /// One flag per OperatorTypes value, sized by OP_COUNT; the constructor sets it to true for
        /// the 18 operators it lists.
        /// </summary>
        private readonly bool[] is_std_binary_operator = new bool[(int)OperatorTypes.OP_COUNT];
        /// <summary>
        /// A 28 by 28 table, filled in the constructor, that maps a pair of small integer codes to
        /// a result code; pairs that are never set read 0.
        /// </summary>
        private int[,] binary_op_lut;
		private IEvaluationStack stack;
        private CuFFT fft;
		private RuntimeReductionEngine rre = new RuntimeReductionEngine();
        private IMatrixFactory matrixFactory;
		/// <summary>
		/// Handed to the CPU engine at the end of the constructor, so both engines use this one
		/// cache instance.
		/// </summary>
		private TypeCache typeCache = new TypeCache();
		private TypeEnvironment typeEnvironment;
		private RuntimeSettings runtimeSettings;
		private CuRuntimeAPI runtimeAPI;
        private Quasar.Computations.CPU.CpuEngine cpuEngine;
        
        /// <summary>
        /// Maps a name to a module handle; the core library is stored under CORELIB_NAME. Dispose
        /// empties it together with the reverse map below.
        /// </summary>
        private readonly Dictionary<string, CUmodule> moduleLookup = new Dictionary<string, CUmodule>();
        /// <summary>
        /// Maps a module handle to its record; Dispose walks the values to unload each module
        /// before clearing the map.
        /// </summary>
        private readonly Dictionary<CUmodule, ModuleInfo> modules = new Dictionary<CUmodule, ModuleInfo>();
        /// <summary>
        /// Function records keyed by handle, and below by module-and-function entry; Dispose clears
        /// both.
        /// </summary>
        private readonly Dictionary<CUfunction, FunctionInfo> functionLookup = new Dictionary<CUfunction, FunctionInfo>();
        private readonly Dictionary<ModuleFunctionEntry, FunctionInfo> moduleFunctionLookup = new Dictionary<ModuleFunctionEntry, FunctionInfo>();

        /// <summary>
        /// Created in the constructor as either an OpenGL-interop or a plain context; destroyed in
        /// Dispose, which then zeroes its pointer.
        /// </summary>
        private CUcontext ctx;
        internal CUmodule coreLib;
        internal bool useHw16bitFloatTextures;
        /// <summary>
        /// Set to true in the constructor when the OpenGL-interop context is made; it stays false
        /// when the plain-context fallback is taken.
        /// </summary>
        internal bool supportsOpenGLInterop;
        internal bool hasIntegratedMemory;
        /// <summary>
        /// Defaults to Double but is overwritten from the type environment in the constructor;
        /// InitMatrixLibrary accepts only Single and Double.
        /// </summary>
        internal ScalarTypes scalarType = ScalarTypes.Double;
        internal RuntimeSettings settings;
        private SyncGridBlockDimensioning syncGridBlockDimensioning = new SyncGridBlockDimensioning();

        public GASS.CUDA.CUDA cuda;
        internal CuMemoryMgr memoryMgr;
        internal CuMemoryMgr pinnedMemoryMgr;
        internal CuMemoryMgr unifiedMemoryMgr;
        internal CuDynKernelMemoryMgr dynamicMemoryMgr;
        internal CuTextureMemoryMgr textureMemoryMgr;
        internal ProfilerBase deviceProfiler;

        private long totalAllocTime = 0;
        private long maxMemUse = 0;
        private double maxMemFragmentation = 0.0;
        private long curMemUse = 0;
        private long curMemAllocated = 0;


        /// <summary>
        /// Created with timing disabled in the constructor and destroyed in Dispose.
        /// </summary>
        private CUevent defaultStreamEvent;
        
        private const string IndexOutOfRangeMessage = "Index was outside the bounds of the array";

        /// <summary>
        /// A host buffer sized to one ErrorArgs struct, taken from the pinned memory manager in
        /// InitHostMemoryMgr; Dispose zeroes it.
        /// </summary>
        private IntPtr errorArgsPinnedHostMemPointer;
        internal bool defaultStreamOperationsPending = false;
        private int oidCount = 0;

        internal int issuedCmds, maxCmds, counter;
        internal Queue<CuStream> availableStreams;
        internal Queue<CUevent> availableEvents;
        internal LinkedList<CuCommand> queue = new LinkedList<CuCommand>();

        internal int[] maxGridSize;
        internal int[] maxBlockDim;
        /// <summary>
        /// Two permuted copies of the device's grid and block limits, built at the end of
        /// InitDeviceSettings.
        /// </summary>
        private int[][] effectiveMaxGridSize, effectiveMaxBlockDim;
        internal int maxTexture1DDim;
        internal int[] maxTexture2DDims;
        internal int[] maxTexture3DDims;

        private int maxConstantMemory;
        internal int texturePitchAlignment;
        
        private int maxThreadsPerBlock;
        private int warpSize;
        private int maxWarpsPerStreamingProcessor;
        private int maxBlocksPerStreamingProcessor;
        private int maxRegistersPerBlock;
        private int maxSharedMemoryPerBlock;
        private int maxSharedMemoryPerStreamingProcessor;

        private int numStreamingProcessors;
        private long totalMemory;
        private bool supportsStreamCallback;
        private bool supportsCooperativeKernelLaunch;
        private bool supportsCooperativeKernelMultiDeviceLaunch;
        
        private int cudaArch;
        private int clockRate;

        public int MaxThreadsPerBlock { get { return maxThreadsPerBlock; } }
        public int WarpSize { get { return warpSize; } }
        public int MaxConstantMemory { get { return maxConstantMemory; } }
        public int MaxWarpsPerStreamingProcessor { get { return maxWarpsPerStreamingProcessor; } }
        public int MaxBlocksPerStreamingProcessor { get { return maxBlocksPerStreamingProcessor; } }
        public int MaxRegistersPerBlock { get { return maxRegistersPerBlock; } }
        /// <summary>
        /// At architecture value 700 and above this returns the per-multiprocessor shared-memory
        /// limit instead of the per-block one; below 700 it returns the per-block value read from
        /// the device properties.
        /// </summary>
        public int MaxSharedMemoryPerBlock { get { return cudaArch >= 700 ? maxSharedMemoryPerStreamingProcessor : maxSharedMemoryPerBlock; } }
        public int MaxSharedMemoryPerStreamingProcessor { get { return maxSharedMemoryPerStreamingProcessor; } }
        public int NumStreamingProcessors { get { return numStreamingProcessors; } }
        public long TotalMemory { get { return totalMemory; } }
        public bool SupportsStreamCallback { get { return supportsStreamCallback; } }

        /// <summary>
        /// Reads the current device's limits into fields. The constructor calls it after the device
        /// is chosen and the context exists, and before the memory managers and core library are
        /// set up. Most values are stored as reported, apart from the conversions noted below.
        /// </summary>
        private void InitDeviceSettings()
        {
            DeviceProperties prop = cuda.CurrentDevice.Properties;

            totalMemory = (long)cuda.CurrentDevice.TotalMemory;
            maxGridSize = prop.MaxGridSize;
            maxBlockDim = prop.MaxThreadsDim;
			maxRegistersPerBlock = prop.RegistersPerBlock;
			maxSharedMemoryPerBlock = prop.SharedMemoryPerBlock;
			maxSharedMemoryPerStreamingProcessor = cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_MAX_SHARED_MEMORY_PER_MULTIPROCESSOR);
            clockRate = cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_CLOCK_RATE);

            warpSize = prop.SIMDWidth;
            maxConstantMemory = prop.TotalConstantMemory;
			numStreamingProcessors = cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_MULTIPROCESSOR_COUNT);
            // Threads per multiprocessor divided by the warp size, for example 2048 / 32 = 64
            // warps; it reads warpSize, so it must come after the line that sets it.
            maxWarpsPerStreamingProcessor = cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_MAX_THREADS_PER_MULTIPROCESSOR)/ warpSize;
            maxBlocksPerStreamingProcessor = CuMgr.GetMaxBlocksPerStreamingProcessor(cuda.CurrentDevice.ComputeCapability);
			// Stores half of the reported limit: a device reporting 1024 gives 512. The public
			// MaxThreadsPerBlock and gpu_feature both return this halved value.
			maxThreadsPerBlock = prop.MaxThreadsPerBlock / 2;

            maxTexture1DDim = cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE1D_WIDTH);
            // Ordered height, then width, then 1 in place of a depth.
            maxTexture2DDims = new int[] {
                cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE2D_HEIGHT), 
                cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE2D_WIDTH),
                1
            };
            // Ordered depth, height, width, which is the reverse of the width-first attribute
            // naming.
            maxTexture3DDims = new int[] {
                cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_DEPTH), 
                cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_HEIGHT),
                cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_MAXIMUM_TEXTURE3D_WIDTH)
            };
            texturePitchAlignment = cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_TEXTURE_PITCH_ALIGNMENT);

			// Depends only on the CUDA major version number, not on the device; the constructor
			// sets it again the same way after device setup.
			supportsStreamCallback = cuda.Version.Major >= 5; 
			// Both cooperative-launch flags need CUDA major version 9 or higher and a non-zero
			// device attribute; on older versions the && skips the attribute query.
			supportsCooperativeKernelLaunch = cuda.Version.Major >= 9 && cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_COOPERATIVE_LAUNCH) != 0;
			supportsCooperativeKernelMultiDeviceLaunch = cuda.Version.Major >= 9 && cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_COOPERATIVE_MULTI_DEVICE_LAUNCH) != 0;
			hasIntegratedMemory = cuda.GetDeviceAttribute(CUdevice_attribute.CU_DEVICE_ATTRIBUTE_INTEGRATED) != 0;
			       		
			// Row 0 swaps the first two limits and row 1 reverses all three: limits {a, b, c} give
			// the rows {b, a, c} and {c, b, a}. The grid sizes below use the same layout.
			effectiveMaxBlockDim = new int[][] {
				new int[] { maxBlockDim[1], maxBlockDim[0], maxBlockDim[2] },
				new int[] { maxBlockDim[2], maxBlockDim[1], maxBlockDim[0] }
			};
			effectiveMaxGridSize = new int[][] {
				new int[] { maxGridSize[1], maxGridSize[0], maxGridSize[2] },
				new int[] { maxGridSize[2], maxGridSize[1], maxGridSize[0] }
			};
        }

        #region MatrixLibrary

        public const int PACKING_SIZE = 4;
		public const int MAX_SHAREDMEM_SIZE = 32768;
        
		/// <summary>
		/// ThreadStatic gives each thread its own copy, which starts at the default value.
		/// </summary>
		[ThreadStatic] static CUcontext currentContext;
        public const string CORELIB_NAME = "$CORELIB";

        /// <summary>
        /// Chooses one of four compressed core modules by scalar type and the CUDA32 flag, loads it
        /// as coreLib and registers it under CORELIB_NAME in both maps. Loading must come before
        /// UpdateRandomSeed and InitializeModule, because both use coreLib. dynamicMemoryMgr must
        /// already exist, which the constructor ensures by calling InitDynamicMemoryMgr first.
        /// </summary>
        private void InitMatrixLibrary()
        {
            string libName;
            switch (scalarType)
            {
                case ScalarTypes.Single:
                    libName = CUDA32 ? "CuMatrix32.ptz" : "CuMatrix64.ptz"; break;
                case ScalarTypes.Double:
                    libName = CUDA32 ? "CuMatrix32D.ptz" : "CuMatrix64D.ptz"; break;
                // Any scalar type other than Single or Double stops engine creation with
                // NotSupportedException.
                default:
                    throw new System.NotSupportedException(
                        string.Format("Scalar data type '{0}' is not supported by the CUDA computation engine", scalarType));
            }

            byte[] matrixCode = LoadResource(string.Format("Quasar.src.Computations.CUDA.Binary_data.{0}", libName));
            try
            {
                coreLib = cuda.LoadModule(matrixCode);
            }
            catch (GASS.CUDA.CUDAException e)
            {
                // Wraps the driver error so the caller sees an ApplicationException that carries
                // the driver's message.
                throw new System.ApplicationException(string.Format("Error while loading matrix library: " + e.Message));
            }

            moduleLookup[CORELIB_NAME] = coreLib;
            modules[coreLib] = new ModuleInfo(CORELIB_NAME, CORELIB_NAME, coreLib);

            UpdateRandomSeed();
            dynamicMemoryMgr.InitializeModule(coreLib, CORELIB_NAME);

            // Prints free memory only when it is below 1 << 30 bytes. Dividing by 1.048576e6
            // converts to units of 2^20 bytes, so 524288000 free bytes prints 500.0.
            if (cuda.FreeMemory < 1 << 30)
                CoreLibrary.StdOut.WriteLine("CUDA: {0} MB available", (cuda.FreeMemory / 1.048576e6).ToString("0.0"));
        }

        /// <summary>
        /// Reloads the random-state table from resources, overwrites its seed words and copies the
        /// whole buffer to the core module global ds_MT. It then seeds the host-side helper with
        /// the same nullable seed. A given seed gives repeatable values, while null uses an
        /// unseeded System.Random. coreLib must already be loaded.
        /// </summary>
        private void UpdateRandomSeed(int? seed = null)
        {            
            byte[] randData = LoadResource("Quasar.src.Computations.CUDA.Binary_data.MersenneTwister.daz");

            System.Random random = seed.HasValue ? new Random(seed.Value) : new Random();
            // Fills 4096 records of 16 bytes each, writing one 32-bit value into bytes 12 to 15 of
            // each record in little-endian order: 0x12345678 becomes 0x78, 0x56, 0x34, 0x12. The
            // buffer must hold at least 4096 * 16 = 65536 bytes.
            for (int i = 0; i < 4096; i++)
            {
                // Next() never returns a negative number, so the top bit of each written value is
                // 0.
                uint rnd = (uint)random.Next();
                randData[16 * i + 12] = (byte)((rnd & 0x000000ff));
                randData[16 * i + 13] = (byte)((rnd & 0x0000ff00) >> 8);
                randData[16 * i + 14] = (byte)((rnd & 0x00ff0000) >> 16);
                randData[16 * i + 15] = (byte)((rnd & 0xff000000) >> 24);
            }

            // The whole reloaded buffer is copied, so the other bytes of each record reach the
            // device exactly as read from the resource.
            CUdeviceptr rnd_addr = cuda.GetModuleGlobal(coreLib, "ds_MT");
            cuda.CopyHostToDevice<byte>(rnd_addr, randData);


            Math.Math2.RandomSeed(seed);
        }

        #endregion



        /// <summary>
        /// Script entry point. With one argument it reseeds from that argument's integer value;
        /// with none it reseeds without a fixed seed. Two or more arguments are reported through
        /// CoreLibrary.error. It returns the empty value.
        /// </summary>
        public QValue randseed(QValue[] args)
        {
            if (args.Length >= 2)
                CoreLibrary.error(new QValue[] { (QValue)"(randseed) expects at most 1 argument!" });


            if (args.Length >= 1)
                UpdateRandomSeed(args[0].ToInt());
            else
                UpdateRandomSeed();

            return QValue.Empty;
        }

        /// <summary>
        /// Returns the constant 1 whatever the system holds, after reporting an error if any
        /// argument is given.
        /// </summary>
        public QValue gpu_count(QValue[] args)
        {
            if (args.Length > 0)
                CoreLibrary.error(new QValue[] { (QValue)"(gpu_count) expects 0 arguments!" });

            return 1;
        }

        /// <summary>
        /// Maps an attribute name to a value stored by InitDeviceSettings or the constructor. An
        /// unknown name is reported through CoreLibrary.error and gives null.
        /// </summary>
        public QValue gpu_feature(QValue[] args)
        {
            if (args.Length != 1)
                CoreLibrary.error(new QValue[] { (QValue)"(gpu_feature) expects 1 argument!" });

            switch (args[0].ToString())
            {
                case "num_sm":                  return NumStreamingProcessors;
                case "cuda_arch":               return cudaArch;
                // Encodes the version as major * 10 + minor, so version 10.2 becomes 102.
                case "cuda_ver":                return CuMgr.CUDAVersion.Major*10 + CuMgr.CUDAVersion.Minor;
                case "max_reg_per_block":       return maxRegistersPerBlock;
                case "max_shared_mem_per_block":return maxSharedMemoryPerBlock;
                case "max_shared_mem_per_sm":   return maxSharedMemoryPerStreamingProcessor;
                case "max_constant_memory":     return maxConstantMemory;
                case "warp_size":               return warpSize;		        
                case "max_threads_per_block":   return maxThreadsPerBlock;
		        case "max_warps_per_sm":        return maxWarpsPerStreamingProcessor;
                case "max_blocks_per_sm":       return maxBlocksPerStreamingProcessor;
                case "clock_rate":              return clockRate;
                // True from architecture value 700 upward, which cudaArch gives for compute
                // capability 7.0.
                case "tensor_core_support":     return cudaArch >= 700;
                case "has_integrated_memory":   return hasIntegratedMemory;
                default:                        CoreLibrary.error(new QValue[] { (QValue)"The attribute is not supported!" }); return null;
            }
        }

        /// <summary>
        /// Reads an embedded resource from the assembly that holds CuMgr and returns its
        /// decompressed bytes from the memory stream's internal buffer. Each call decodes again
        /// into a new stream, so a caller may change the array, as UpdateRandomSeed does.
        /// </summary>
        private static byte[] LoadResource(string resourceName)
        {
            Stream manifestResourceStream = typeof(CuMgr).Assembly.GetManifestResourceStream(resourceName);
            MemoryStream stream2 = DecompressData(manifestResourceStream, false);
            return stream2.GetBuffer();
        }

        /// <summary>
        /// Expects an LZMA header of 5 property bytes, then an 8-byte uncompressed size in host
        /// byte order, then the compressed data. The output stream is created with capacity size,
        /// or size + 1 when addZeroTerminator is set; the flag only adds room and writes no byte
        /// here. The stream's total length is passed as the input size.
        /// </summary>
        private static MemoryStream DecompressData(Stream stream, bool addZeroTerminator = false)
        {
            Quasar.Utils.Compress.LZMA.Decoder decoder = new Quasar.Utils.Compress.LZMA.Decoder();
            byte[] properties = new byte[5];
            stream.Read(properties, 0, 5);
            byte[] sizeBuf = new byte[8];
            stream.Read(sizeBuf, 0, 8);
            long size = BitConverter.ToInt64(sizeBuf, 0);

            MemoryStream memoryStream = new MemoryStream((int)size + (addZeroTerminator ? 1 : 0));
            decoder.SetDecoderProperties(properties);
            decoder.Code(stream, memoryStream, stream.Length, size, null);
                       
            return memoryStream;
        }


        /// <summary>
        /// Builds the engine for the device at the given ordinal. It sets the GPU pointer size,
        /// target flag and matrix types on the object returned by TypeEnvironment.Copy().
        /// CuMgr.Engine is set before device setup and cleared if any exception escapes that setup.
        /// When no device is found, the device block is skipped, but FFT setup, the lookup tables
        /// and function registration still run.
        /// </summary>
        public CuEngine(int ordinal, RuntimeSettings runtimeSettings)
        {
			typeEnvironment = runtimeSettings.TypeEnvironment.Copy();
            
            // The CPU engine is created before the device and later receives this engine's matrix
            // factory and type cache.
            cpuEngine = new Computations.CPU.CpuEngine(runtimeSettings, saveInstance : true);
            
            // The pointer size is taken from the CUdeviceptr struct as marshalled on this host.
            typeEnvironment.devicePtrSize = Marshal.SizeOf(typeof(GASS.CUDA.Types.CUdeviceptr));
            typeEnvironment.targetGPU = true;            
            typeEnvironment.matrixType = typeof(CuMatrix);
			typeEnvironment.complexMatrixType = typeof(CuComplexMatrix);
            
			this.runtimeSettings = runtimeSettings;
            runtimeAPI = new CuRuntimeAPI(this);
            
            settings = runtimeSettings;
            CuMgr.Engine = this;

            try
            {
                scalarType = runtimeSettings.TypeEnvironment.ScalarType;
				useHw16bitFloatTextures = runtimeSettings.UseHW16bitFloatTextures;
                settings = runtimeSettings;

                cuda = GASS.CUDA.CUDA.Create(true, InitializationFlags.None);
                
                if (cuda.GetDeviceCount() > 0)
                {
                    // Ordinals outside 0 to Devices.Length - 1 are rejected with a message giving
                    // the device count.
                    if (ordinal < 0 || ordinal >= cuda.Devices.Length)
                        throw new InvalidOperationException(string.Format("CUDA engine: invalid ordinal '{0}' (only {1} device(s) present in the system)!", ordinal, cuda.Devices.Length));                   
                             
				    cuda.CurrentDevice = cuda.Devices[ordinal];
                    var compCap = cuda.CurrentDevice.ComputeCapability;
                    // Packs the capability into one number, so 1.3 gives 130 and 7.5 gives 750;
                    // the checks below and gpu_feature use this form.
                    cudaArch = compCap.Major * 100 + compCap.Minor * 10;
                    
                    // Below 130 the engine refuses to start; from 130 up to 199 it only prints a
                    // warning.
                    if (cudaArch < 130)
                    {
                        CuMgr.Engine = null;
                        throw new System.ApplicationException("CUDA engine: CUDA compute capability of at least 1.3 is required!");
                    }
                    if ((130 <= cudaArch) && (cudaArch < 200))
                    {
                        CoreLibrary.StdOut.WriteLine("Warning - Quasar detected a CUDA device with compute capability {0}, but it is recommended to use a device with at least compute capability 2.0!", compCap.ToString());
                    }

                    // Tries an OpenGL-interop context only when OpenGL is enabled and the session
                    // is not a terminal-server session. This happens inside a temporary GL context
                    // that is disposed once the CUDA context is made. A NullReferenceException or
                    // CUDAException on that path falls back to a plain context.
                    if (runtimeSettings.EnableOpenGL && !RuntimeSystem.IsTerminalServerSession())
                    {
                        try
                        {
                            using (RuntimeSystem.CreateDisposableOpenglContext())
                            {
                                GASS.CUDA.OpenGL.CUOpenGLDriver.cuGLInit();
                                cuda.CreateGLContext(out ctx, ordinal);
                                supportsOpenGLInterop = true;
                            }
                        }
                        catch (NullReferenceException)
                        {
                            ctx = cuda.CreateContext(ordinal);
                        }
                        catch (CUDAException)
                        {
                            ctx = cuda.CreateContext(ordinal);
                        }
                    }
                    else
                    {
                        ctx = cuda.CreateContext(ordinal);
                    }


                    // When contexts are not kept per thread and construction runs off the main
                    // thread on a system with GTK, MakeCurrent is queued on the GTK main loop.
                    if (!RuntimeSystem.UseRuntimeContextPerThread && !RuntimeSystem.IsMainThread() && RuntimeSystem.SupportsGTK())
                    {
						// Note: OpenGL support on Mono doesn't seem to be properly thread safe (try larger simulation)						
						Gtk.Application.Invoke(delegate {						
                        	MakeCurrent();
						});
                    }


                    defaultStreamEvent = cuda.CreateEvent(CUEventFlags.CU_EVENT_DISABLE_TIMING);

                    // Order matters here. Device limits come first, then the host memory managers,
                    // whose memoryMgr the dynamic manager wraps, then the texture manager. The
                    // core library comes last, because it uses dynamicMemoryMgr.
                    InitDeviceSettings();
                    InitHostMemoryMgr(runtimeSettings);
                    InitDynamicMemoryMgr();
                    InitTextureMemoryMgr();
                    InitMatrixLibrary();
                }                
            }
            catch (Exception)
            {
                // Clears the global engine pointer so a failed start leaves no half-built engine
                // registered, then rethrows the original exception.
                CuMgr.Engine = null;
                throw;
            }
            

            // Created after the device block, so it is also reached when no CUDA device was found.
            fft = new CuFFT(runtimeSettings);

			supportsStreamCallback = CuMgr.cuda.Version.Major >= 5;

			#region Binary/Unary operators lookup table

            // Entries are indexed by OperatorTypes value, so every operator listed must have a value
            // below 55.
            is_std_binary_operator[(int)OperatorTypes.OP_ADD] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_SUB] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_MULTIPLY_ASSIGN] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_DIVIDE_ASSIGN] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_MULTIPLY] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_DIVIDE] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_POW_ASSIGN] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_POW] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_ADD_ASSIGN] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_SUB_ASSIGN] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_EQUAL] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_NOTEQUAL] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LESS] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LESSOREQ] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_GREATER] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_GREATEROREQ] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LOG_AND] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LOG_OR] = true;

			// Filled for codes 1 to 11 only. Mirrored pairs such as [3, 1] and [1, 3] get
			// different result codes, while some groups share one: [1, 6] and [2, 6] both give 19.
			// Any pair that is not set reads 0.
			binary_op_lut = new int[28, 28];
			binary_op_lut[1, 1] = 1;
			binary_op_lut[3, 1] = 2;
			binary_op_lut[1, 3] = 3;
			binary_op_lut[3, 3] = 4;
			binary_op_lut[2, 2] = 5;
			binary_op_lut[4, 2] = 6;
			binary_op_lut[2, 4] = 7;
			binary_op_lut[4, 4] = 8;
			binary_op_lut[2, 1] = 9;
			binary_op_lut[1, 2] = 10;
			binary_op_lut[4, 1] = 11;
			binary_op_lut[1, 4] = 12;
			binary_op_lut[3, 2] = 13;
			binary_op_lut[2, 3] = 14;
			binary_op_lut[4, 3] = 15;
			binary_op_lut[3, 4] = 16;
			binary_op_lut[6, 6] = 17;
			binary_op_lut[5, 5] = 18;
			binary_op_lut[1, 6] = 19;
			binary_op_lut[2, 6] = 19;
			binary_op_lut[6, 1] = 20;
			binary_op_lut[6, 2] = 20;
			binary_op_lut[9, 9] = 21;
			binary_op_lut[9, 7] = 21;
			binary_op_lut[7, 7] = 21;
			binary_op_lut[7, 9] = 21;
			binary_op_lut[10, 10] = 21;
			binary_op_lut[11, 11] = 22;
			binary_op_lut[1, 7] = 23;
			binary_op_lut[2, 7] = 23;
			binary_op_lut[1, 10] = 23;
			binary_op_lut[2, 10] = 23;
			binary_op_lut[7, 1] = 24;
			binary_op_lut[7, 2] = 24;
			binary_op_lut[10, 1] = 24;
			binary_op_lut[10, 2] = 24;

			#endregion        

            // parallel_do and serial_do are flagged as parallelizable with side effects; the
            // functions registered after them use default flags.
            RegisterBuiltinFunction("parallel_do",
                (function_varargs)this.ParallelDo, 
                BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects);

            RegisterBuiltinFunction("serial_do",
                (function_varargs)this.SerialDo,
                BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects);

            RegisterBuiltinFunction("fft1",
                (function_1arg)this.fft1,
                BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("fft2",
                (function_1arg)this.fft2,
                BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("fft3",
                (function_1arg)this.fft3,
                BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("fftn",
                (function_varargs)this.fftn,
                BuiltInFunctionFlags.Default);



            RegisterBuiltinFunction("ifft1",
                (function_1arg)this.ifft1,
                BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("ifft2",
                (function_1arg)this.ifft2,
                BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("ifft3",
                (function_1arg)this.ifft3,
                BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("ifftn",
                (function_varargs)this.ifftn,
                BuiltInFunctionFlags.Default);



            RegisterBuiltinFunction("irealfft1",
                (function_1arg)this.irealfft1,
                BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("irealfft2",
                (function_1arg)this.irealfft2,
                BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("irealfft3",
                (function_1arg)this.irealfft3,
                BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("irealfftn",
                (function_varargs)this.irealfftn,
                BuiltInFunctionFlags.Default);



            RegisterBuiltinFunction("max_block_size",
                                    (function_varargs)this.max_block_size,
                                    BuiltInFunctionFlags.Default);



            RegisterBuiltinFunction("opt_block_size",
                                    (function_varargs)this.opt_block_size,
                                    BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("opt_block_cnt",
                                    (function_varargs)this.opt_block_cnt,
                                    BuiltInFunctionFlags.Default);


            RegisterBuiltinFunction("randseed",
                                    (function_varargs)this.randseed,
                                    BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("gpu_count",
                                    (function_varargs)this.gpu_count,
                                    BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("gpu_feature",
                                    (function_varargs)this.gpu_feature,
                                    BuiltInFunctionFlags.Default);

            // The matrix factory is created after the engine's built-ins are registered and before
            // CoreLibrary registers its functions against this engine and type environment.
            matrixFactory = new CuMatrixFactory(this);

            CoreLibrary.RegisterFunctions(this, typeEnvironment);

            // The CPU engine receives the same factory and type cache objects as this engine.
            cpuEngine.MatrixFactory = matrixFactory;
            cpuEngine.typeCache = typeCache;

            // The evaluation stack is created last and bound to this engine.
            stack = new Quasar.Interpreter.EvaluationStack(this);
        }

        /// <summary>
        /// Builds the main device memory manager, which uses unified memory when the mode is Global
        /// and the default allocator otherwise. It also builds a host-side manager that uses CUDA
        /// pinned memory when settings enable it and system memory otherwise. The error-argument
        /// buffer is allocated from that host-side manager.
        /// </summary>
        private void InitHostMemoryMgr(RuntimeSettings runtimeSettings)
        {
            memoryMgr = new CuMemoryMgr(cuda, runtimeSettings.CUDAUnifiedMemoryMode == CUDAUnifiedMemoryModes.Global ? CuMemoryMgr.AllocatorTypes.UnifiedMemory : CuMemoryMgr.AllocatorTypes.Default, runtimeSettings.GPUMemoryModel, runtimeSettings.GPUReservedMemory);

            // Turns on mapped pinned host memory when the main manager reports the pinned
            // allocator type.
            if (memoryMgr.AllocatorType == CuMemoryMgr.AllocatorTypes.CUDAPinnedMemory)
                memoryMgr.UseMappedPinnedHostMem = true;

			pinnedMemoryMgr = new CuMemoryMgr(cuda, runtimeSettings.EnableCUDAPinnedHostMemory ? CuMemoryMgr.AllocatorTypes.CUDAPinnedMemory : CuMemoryMgr.AllocatorTypes.SystemMemory, runtimeSettings.GPUMemoryModel, runtimeSettings.GPUReservedMemory);
            errorArgsPinnedHostMemPointer = (IntPtr)pinnedMemoryMgr.Allocate(Marshal.SizeOf(typeof(ErrorArgs)));
        }

        /// <summary>
        /// Returns at once if a dynamic manager already exists, so repeated calls keep the first
        /// one. memoryMgr must be set before the first call.
        /// </summary>
        internal void InitDynamicMemoryMgr()
        {
            if (dynamicMemoryMgr != null)
                return;

            dynamicMemoryMgr = new CuDynKernelMemoryMgr(memoryMgr, this);
        }        



        /// <summary>
        /// Creates the texture manager on this engine's CUDA object; the constructor calls it once.
        /// </summary>
        private void InitTextureMemoryMgr()
        {
            textureMemoryMgr = new CuTextureMemoryMgr(cuda);
        }

        public System.Type FltType { get { return typeEnvironment.NativeScalarType; } }
        public System.Type ComplexFltType { get { return typeEnvironment.NativeComplexType; } }

        public TypeEnvironment TypeEnvironment
        {
            get { return typeEnvironment; }
        }

        /// <summary>
        /// Releases host-side helpers first. If a CUDA object exists, it then synchronizes, unloads
        /// each module, resets the device and primary context, destroys the event and disposes the
        /// memory managers. On a CUDAException the device is reset again. The finally block zeroes
        /// handles, clears the four lookup maps, destroys the context and disposes the CUDA object.
        /// When cuda is null the method returns early, and the later field clearing is skipped.
        /// </summary>
        public void Dispose()
        {
            // Waits for all queued commands before any resource is released.
            CuCommand.WaitAll();

            CoreUtils.DisposeObj(ref rre);

            QObject.Reset();
            CoreUtils.DisposeObj(ref fft);
            CoreUtils.DisposeObj(ref cpuEngine);
            
            if (cuda == null)
                return;

            try
            {
				cuda.SynchronizeContext();

                foreach (var module in modules.Values)
                    cuda.UnloadModule(module.moduleHandle);

                GASS.CUDA.CUDARuntime.cudaDeviceReset();
				GASS.CUDA.CUDADriver.cuDevicePrimaryCtxReset(cuda.CurrentDevice.Handle);

                cuda.DestroyEvent(defaultStreamEvent);		

                CoreUtils.DisposeObj(ref textureMemoryMgr);
                CoreUtils.DisposeObj(ref dynamicMemoryMgr);
                CoreUtils.DisposeObj(ref memoryMgr);
                CoreUtils.DisposeObj(ref pinnedMemoryMgr);
                CoreUtils.DisposeObj(ref unifiedMemoryMgr);
            }
            catch (CUDAException)
            {
                GASS.CUDA.CUDARuntime.cudaDeviceReset();
				GASS.CUDA.CUDADriver.cuDevicePrimaryCtxReset(cuda.CurrentDevice.Handle);
            }
            finally
            {
				coreLib.Pointer = IntPtr.Zero;
				errorArgsPinnedHostMemPointer = IntPtr.Zero;

				modules.Clear();
				moduleLookup.Clear();
                functionLookup.Clear();
				moduleFunctionLookup.Clear();

                // A native SEH fault from destroying the context is printed and swallowed, so the
                // rest of the cleanup still runs.
                try {
				    cuda.DestroyContext(ctx);
                }
                catch (System.Runtime.InteropServices.SEHException e) {
                    CoreLibrary.StdOut.WriteLine(e.Message);
                }

				ctx.Pointer = IntPtr.Zero;
                deviceProfiler = null;
								
                CoreUtils.DisposeObj(ref cuda);
                memoryMgr = null;
                pinnedMemoryMgr = null;                 

                // Clears the global pointer only when it still refers to this instance, so a
                // different registered engine is left in place.
                if (CuMgr.Engine == this)
                    CuMgr.Engine = null;
            }

			matrixFactory = null;
			stack = null;
			runtimeAPI = null;
            runtimeSettings = null;
            typeCache = null;
			rre = null;            
			typeEnvironment = null;            
        }

        /// <summary>
        /// Reads the name of device index 0 and strips trailing NUL characters.
        /// </summary>
        public string Name
        {
            get  
            {
                string nameStr = cuda.GetDeviceName(0);
                return nameStr.TrimEnd('\0');
            }
        }



        public void DebugHelp(string fileName, LineNumberRange lineNumber, object message)
        {
        }
    }
}
