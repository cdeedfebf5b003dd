/*
 * Builds a computation engine's device list, either from an XML config or from given OpenCL or
 * CUDA ordinals, and holds per-device context state. The XML path reads the children of
 * /quasar/computation-engine and rejects unknown elements. It then adds the CPU devices, a single
 * OpenCL device covering every opencl-device entry, and one CUDA device per cuda-device entry, in
 * that order. Multi-GPU setup runs when there are two or more CUDA devices. DeviceContext stores
 * ordinals, stream limits and flags at construction, and Initialize must run before its streams,
 * command queue or layout tables are used. Execution streams are lent out with DequeueStream and
 * returned with EnqueueStream or EnqueueAnyStream.
 */
#define HYPERION_LOG

using System;
using System.Linq;
using Quasar.Utils;

namespace Quasar.HyperionEngine.Devices
{
    public static class DeviceConfigManager
    {
        /// <summary>
        /// Throws InvalidOperationException when the root element is missing. It throws
        /// ApplicationException for an unknown child element, a bad OpenCL type or ordinal, or an
        /// empty device list.
        /// </summary>
        public static Computations.IComputationEngine CreateComputationEngineFromXmlConfig(string configFilename, Computations.Runtime.RuntimeSettings runtimeSettings)
        {
            var doc = new System.Xml.XmlDocument();
            doc.Load(configFilename);
            var rootNode = doc.SelectSingleNode("/quasar/computation-engine") as System.Xml.XmlElement;
            if (rootNode == null)
                throw new InvalidOperationException(string.Format("XML Config file '{0}' does not contain a valid <computation-engine> tag!", configFilename));

            var cpuDevCfgs = rootNode.SelectNodes("cpu-device").OfType<System.Xml.XmlElement>();
            var openclDevCfgs = rootNode.SelectNodes("opencl-device").OfType<System.Xml.XmlElement>();
            var cudaDevCfgs = rootNode.SelectNodes("cuda-device").OfType<System.Xml.XmlElement>();
            // xilinx-device elements pass this check, but none of the loops below reads them.
            var invalidConfs = rootNode.SelectNodes("*[not(self::cpu-device) and not(self::opencl-device) and not(self::cuda-device) and not(self::xilinx-device)]").OfType<System.Xml.XmlElement>();
            if (invalidConfs.Any())
                throw new ApplicationException(string.Format("XML Config file '{0}': invalid element: <{1}>!", configFilename, invalidConfs.First().Name));

            var devices = new System.Collections.Generic.List<IComputationDevice>();                        

            foreach (var node in cpuDevCfgs)
            {
                int numThreads = 1;
                // The default is on only when the runtime setting is on and the file has at least
                // one cuda-device element; the attribute can override it either way.
                bool enableCUDAHostPinnableMem = runtimeSettings.EnableCUDAPinnedHostMemory && cudaDevCfgs.Any();
                int maxCqSize = 16;
                // A missing attribute comes back from GetAttribute as an empty string, which fails
                // to parse, so the default set above is kept. Unparsable text behaves the same
                // way.
                TryParse(node.GetAttribute("num-threads"), ref numThreads);
                TryParse(node.GetAttribute("max-cmdqueue-size"), ref maxCqSize);
                TryParse(node.GetAttribute("cuda-hostpinnable-memory"), ref enableCUDAHostPinnableMem);

                DeviceContext.Flags flags = enableCUDAHostPinnableMem ? DeviceContext.Flags.EnableCUDAHostPinnableMemory : DeviceContext.Flags.None;
                var contextInfo = new DeviceContext(0, numThreads, maxCqSize, flags);
                devices.Add(new CPU.CpuDevice(contextInfo, runtimeSettings));
            }         

            // All OpenCL entries are merged into one ClDevice. maxStreams and maxCmdQueueSize are
            // shared across the loop, so the last entry that sets them wins: for example,
            // max-concurrency 2 followed by an entry without it gives 2. The dev variable resets
            // to 0 for each entry.
            if (openclDevCfgs.Any())
            {
                var ordinals = new System.Collections.Generic.List<int>();
                int maxStreams = 1;
                int maxCmdQueueSize = 16;
                foreach (var node in openclDevCfgs)
                {
                    int dev = 0;

                    TryParse(node.GetAttribute("max-concurrency"), ref maxStreams);                    
                    TryParse(node.GetAttribute("ordinal"), ref dev);
                    TryParse(node.GetAttribute("max-cmdqueue-size"), ref maxCmdQueueSize);

                    System.Collections.Generic.IList<int> devOrdinals;
                    switch (node.GetAttribute("type"))
                    {
                        case "nvidia":
                            devOrdinals = OpenCL.ClMgr.GetNVidiaDeviceOrdinals();
                            break;
                        case "intelhd":
                            devOrdinals = OpenCL.ClMgr.GetIntelHDDeviceOrdinals();
                            break;
                        case "intelcpu":
                            devOrdinals = OpenCL.ClMgr.GetIntelCPUDeviceOrdinals();
                            break;                        
                        case "*":
                            devOrdinals = OpenCL.ClMgr.GetAllDeviceOrdinals();
                            break;
                        default:
                            throw new ApplicationException(string.Format("Please specify a device type (supported are ). Check '{0}'.", configFilename));
                    }

                    // The ordinal is an index into the list for the chosen type, not a raw device
                    // id. For example, type nvidia with ordinal 1 picks the second entry of the
                    // NVidia list.
                    if (dev < 0 || dev >= devOrdinals.Count)
                        throw new ApplicationException(string.Format("Invalid device ordinal '{0}' for OpenCL device (device does not exist)! Check '{1}'.", dev, configFilename));
                    ordinals.Add(devOrdinals[dev]);
                }

                var contextInfo = new DeviceContext(ordinals.ToArray(), maxStreams, maxCmdQueueSize);
                devices.Add(new OpenCL.ClDevice(contextInfo, runtimeSettings));
            }

            foreach (var node in cudaDevCfgs)
            {
                int maxStreams = 1;
                int maxCmdQueueSize = 16;
                int dev = 0;

                TryParse(node.GetAttribute("max-concurrency"), ref maxStreams);
                TryParse(node.GetAttribute("ordinal"), ref dev);
                TryParse(node.GetAttribute("max-cmdqueue-size"), ref maxCmdQueueSize);
            
                var contextInfo = new DeviceContext(dev, maxStreams, maxCmdQueueSize);
                // Only devices added before this one are listed. The first CUDA device therefore
                // shares memory with the CPU devices only, and a second one also shares with the
                // first CUDA device.
                if (runtimeSettings.CUDAUnifiedMemoryMode == Computations.Runtime.CUDAUnifiedMemoryModes.Off)
                    contextInfo.SharedMemoryDevices = devices.Where(d => d is CPU.CpuDevice || d is CUDA.CuDevice).ToArray();                
                devices.Add(new CUDA.CuDevice(contextInfo, runtimeSettings));
            }

            var cudaDevs = devices.OfType<CUDA.CuDevice>();
            if (cudaDevs.Count() > 1)            
                CUDA.CuDevice.InitializeMultiGPU(cudaDevs.ToArray(), devices.OfType<CPU.CpuDevice>().ToArray());

            // Checked after every element has been processed, so a config element with no device
            // children throws here.
            if (devices.Count == 0)
                throw new ApplicationException(string.Format("XML Config file '{0}': no valid computation devices!", configFilename));

            return new ComputationEngine(runtimeSettings, devices.ToArray());
        }

        public static Computations.IComputationEngine CreateOpenCLComputationEngine(int[] ordinals, Computations.Runtime.RuntimeSettings runtimeSettings)
        {
            var devices = new System.Collections.Generic.List<IComputationDevice>();

            // The CPU device gets half of the logical processors as threads (for example, 8 gives
            // 4), and the OpenCL device gets 4 streams and a queue size of 64.
            var cpuContextInfo = new DeviceContext(0, Environment.ProcessorCount / 2, 64);
            var openCLContextInfo = new DeviceContext(ordinals, 4, 64);
            devices.Add(new CPU.CpuDevice(cpuContextInfo, runtimeSettings));
            devices.Add(new OpenCL.ClDevice(openCLContextInfo, runtimeSettings));
            
            return new ComputationEngine(runtimeSettings, devices.ToArray());
        }

        public static Computations.IComputationEngine CreateCUDAComputationEngine(int[] ordinals, Computations.Runtime.RuntimeSettings runtimeSettings)
        {
            var devices = new System.Collections.Generic.List<IComputationDevice>();

            var cpuContextInfo = new DeviceContext(0, Environment.ProcessorCount / 2, 64);
            devices.Add(new CPU.CpuDevice(cpuContextInfo, runtimeSettings));

            // Adds one CuDevice per ordinal, each with 4 streams and a queue size of 64. An empty
            // array leaves only the CPU device.
            foreach (var ordinal in ordinals)
            {
                var context = new DeviceContext(ordinal, 4, 64);
                devices.Add(new CUDA.CuDevice(context, runtimeSettings));
            }

            if (ordinals.Length > 1)
            {
                CUDA.CuDevice.InitializeMultiGPU(devices.OfType<CUDA.CuDevice>().ToArray(), devices.OfType<CPU.CpuDevice>().ToArray());
            }

            return new ComputationEngine(runtimeSettings, devices.ToArray());
        }

        /// <summary>
        /// Leaves value unchanged when text does not parse, so the caller's default survives.
        /// </summary>
        private static void TryParse(string text, ref int value)
        {
            int tmpVal;
            if (int.TryParse(text, out tmpVal))
                value = tmpVal;
        }

        private static void TryParse(string text, ref bool value)
        {
            bool tmpVal;
            if (bool.TryParse(text, out tmpVal))
                value = tmpVal;
        }

        public static void PrintVersionInfo()
        {
            // Prints nothing when no OpenCL devices are present.
            if (OpenCL.ClMgr.NumDevices == 0)
                return;

            var stdOut = Computations.CoreLibrary.StdOut;
            Console.WriteLine("OpenCL devices:");

            foreach (var ordinal in OpenCL.ClMgr.GetAllDeviceOrdinals())
            {
                var device = OpenCL.ClMgr.GetDeviceByOrdinal(ordinal);
                global::OpenCL.Net.ErrorCode _err;
                // Each property query's error code is checked before its buffer is read, and the
                // using blocks dispose the info buffers.
                using (global::OpenCL.Net.InfoBuffer pi = global::OpenCL.Net.Cl.GetDeviceInfo(device, global::OpenCL.Net.DeviceInfo.Platform, out _err))
                {
                    OpenCL.ClMgr.VerifyErrorCode(_err);
                    var platform = pi.CastTo<global::OpenCL.Net.Platform>();
                    string platformName;
                    using (global::OpenCL.Net.InfoBuffer pn = global::OpenCL.Net.Cl.GetPlatformInfo(platform, global::OpenCL.Net.PlatformInfo.Name, out _err))
                    {
                        OpenCL.ClMgr.VerifyErrorCode(_err);
                        platformName = pn.ToString();
                    }

                    var name = OpenCL.ClMgr.GetDeviceProperty(device, global::OpenCL.Net.DeviceInfo.Name);
                    var profile = OpenCL.ClMgr.GetDeviceProperty(device, global::OpenCL.Net.DeviceInfo.Profile);
                    var exts = OpenCL.ClMgr.GetDeviceProperty(device, global::OpenCL.Net.DeviceInfo.Extensions);
                    var memBaseAlign = OpenCL.ClMgr.GetDeviceProperty<long>(device, global::OpenCL.Net.DeviceInfo.MemBaseAddrAlign);
                    var gmemsize = OpenCL.ClMgr.GetDeviceProperty<long>(device, global::OpenCL.Net.DeviceInfo.GlobalMemSize);
                    var maxClock = OpenCL.ClMgr.GetDeviceProperty<long>(device, global::OpenCL.Net.DeviceInfo.MaxClockFrequency);
                    var maxAlloc = OpenCL.ClMgr.GetDeviceProperty<long>(device, global::OpenCL.Net.DeviceInfo.MaxMemAllocSize);
                    var lmemsize = OpenCL.ClMgr.GetDeviceProperty<long>(device, global::OpenCL.Net.DeviceInfo.LocalMemSize);
                    var deviceVersion = OpenCL.ClMgr.GetDeviceProperty(device, global::OpenCL.Net.DeviceInfo.Version);
                    // Turns the address width in bits into bytes, for example 64 gives 8.
                    var wordsize = OpenCL.ClMgr.GetDeviceProperty<int>(device, global::OpenCL.Net.DeviceInfo.AddressBits) / 8;
                    var dimensions = OpenCL.ClMgr.GetDeviceProperty<int>(device, global::OpenCL.Net.DeviceInfo.MaxWorkItemDimensions);
                    var deviceCaps = OpenCL.ClMgr.GetDeviceProperty<global::OpenCL.Net.DeviceCapabilities>(device, global::OpenCL.Net.DeviceInfo.ExecutionCapabilities);
                    var deviceType = OpenCL.ClMgr.GetDeviceProperty<global::OpenCL.Net.DeviceType>(device, global::OpenCL.Net.DeviceInfo.Type);
                    var queueProps = OpenCL.ClMgr.GetDeviceProperty<global::OpenCL.Net.CommandQueueProperties>(device, global::OpenCL.Net.DeviceInfo.QueueProperties);
                    // Reads three entries, which are printed below as the maximum size in each
                    // dimension.
                    var maxwgs = OpenCL.ClMgr.GetDeviceProperty<IntPtr>(device, global::OpenCL.Net.DeviceInfo.MaxWorkItemSizes, 3);
                    var maxwg = OpenCL.ClMgr.GetDeviceProperty<int>(device, global::OpenCL.Net.DeviceInfo.MaxWorkGroupSize);
                    var ccs = OpenCL.ClMgr.GetDeviceProperty<int>(device, global::OpenCL.Net.DeviceInfo.MaxComputeUnits);

                    stdOut.WriteLine("OpenCL #{0}: {1} ({2})", ordinal, name, platformName);
                    stdOut.WriteLine("    type: {0}", deviceType);
                    stdOut.WriteLine("    platform profile: {0}", profile);
                    stdOut.WriteLine("    global mem size: {0} bytes", gmemsize);
                    stdOut.WriteLine("    local mem size: {0} bytes", lmemsize);
                    stdOut.WriteLine("    max clock frequency: {0} MHz", maxClock);
                    stdOut.WriteLine("    OpenCL version: {0}", deviceVersion);
                    stdOut.WriteLine("    max work item dims: {0}", dimensions);
                    stdOut.WriteLine("    max block size: {0}x{1}x{2}", maxwgs[0].ToInt64(), maxwgs[1].ToInt64(), maxwgs[2].ToInt64());
                    stdOut.WriteLine("    max grid size: {0}x{0}x{0}", maxwg);
                    stdOut.WriteLine("    max compute units: {0}", ccs);
                }
            }
        }
    }

    public sealed class DeviceContext : IDisposable
    {
        [Flags]
        public enum Flags
        {
            None = 0,
            EnableCUDAHostPinnableMemory = 1
        }

        /// <summary>
        /// Device ordinals this context covers: one for CPU and CUDA contexts, and possibly several
        /// for a merged OpenCL context.
        /// </summary>
        public readonly int[] ordinals;
        private readonly int maxConcurrentStreams;
        private readonly int maxCommandQueueSize;
        /// <summary>
        /// Idle execution streams. It is filled by Initialize, drained by DequeueStream and
        /// refilled by EnqueueStream.
        /// </summary>
        private readonly System.Collections.Generic.Queue<IExecutionStream> availableStreams = new System.Collections.Generic.Queue<IExecutionStream>();

        /// <summary>
        /// commandQueue, deviceId, streams and device are set only by Initialize.
        /// </summary>
        internal DataFlow.CommandQueue commandQueue;        
        internal int deviceId;
        private IExecutionStream[] streams;
        private IComputationDevice device;

        /// <summary>
        /// Layout tables are built by Initialize from device.CalculateLayout, so they follow that
        /// device's layout rules.
        /// </summary>
        private DataLayouts.FormattedLayout[] primitiveLayouts = null;
        private DataLayouts.FormattedLayout[] matrixLayouts = null;
        private DataLayouts.FormattedLayout[] complexMatrixLayouts = null;
        private IDynKernelMemoryMgr dynKernelMemoryMgr;
        public IObjectStore ObjectStore = null;
        public IObjectStore FunctionStore = null;

        public Flags flags = Flags.None;

        public DeviceContext(int ordinal, int maxConcurrentStreams, int maxCommandQueueSize = 16, Flags flags = Flags.None)
        {
            this.ordinals = new int[] { ordinal };
            this.maxConcurrentStreams = maxConcurrentStreams;
            this.maxCommandQueueSize = maxCommandQueueSize;

            this.flags = flags;            
        }

        /// <summary>
        /// Unlike the single-ordinal constructor, this one leaves flags as None.
        /// </summary>
        public DeviceContext(int[] ordinals, int maxConcurrentStreams, int maxCommandQueueSize = 16)
        {
            this.ordinals = ordinals;
            this.maxConcurrentStreams = maxConcurrentStreams;
            this.maxCommandQueueSize = maxCommandQueueSize;
        }

        public int MaxConcurrentStreams { get { return maxConcurrentStreams; } }
        public int MaxCommandQueueSize { get { return maxCommandQueueSize; } }

        /// <summary>
        /// Requires Initialize to have run and to have created at least one stream.
        /// </summary>
        public IExecutionStream FirstStream { get { return streams[0]; } }
        public IDynKernelMemoryMgr DynKernelMemoryMgr { get { return dynKernelMemoryMgr; } }
        public System.Collections.Generic.IEnumerable<IExecutionStream> Streams { get { return streams; } }


        public IComputationDevice[] SharedMemoryDevices { get; set; }

        /// <summary>
        /// Creates maxConcurrentStreams streams for each device unit. streamIndex is passed by ref
        /// so that numbering continues across devices: for example, 2 units with 4 streams starting
        /// at 5 use indices 5 to 12. When concurrency is off, no streams are created and the
        /// streams array is empty.
        /// </summary>
        internal void Initialize(IComputationDevice device, IDynKernelMemoryMgr dynKernelMemoryMgr, bool enableConcurrentStreams, int id, ref int streamIndex)
        {
            this.device = device;
            this.deviceId = id;
            this.dynKernelMemoryMgr = dynKernelMemoryMgr;

            if (enableConcurrentStreams)
            {
                foreach (var unit in device.Units)
                {
                    for (int i = 0; i < maxConcurrentStreams; i++)
                        availableStreams.Enqueue(device.CreateExecutionStream(unit, streamIndex++));
                }
            }
            // A fixed snapshot of all created streams. EnqueueAnyStream cycles through it even
            // while the queue is partly drained.
            streams = availableStreams.ToArray();

            commandQueue = new DataFlow.CommandQueue(device);
                        
            // The primitive table is indexed by MatrixElemTypeId; the entries for String and
            // TypedObject (whose layout comes from its fields) stay null.
            primitiveLayouts = new DataLayouts.FormattedLayout[(int)Computations.Math.MatrixElemTypeId.TypeInfo + 1];
            matrixLayouts = new DataLayouts.FormattedLayout[16];
            complexMatrixLayouts = new DataLayouts.FormattedLayout[16];

            for (int i = 0; i < (int)Computations.Math.MatrixElemTypeId.TypeInfo + 1; i++)
            {
                var typeId = (Computations.Math.MatrixElemTypeId)i;
                var layout = new DataLayouts.SimpleDataLayout(typeId, 0);
                if (typeId != Computations.Math.MatrixElemTypeId.String && typeId != Computations.Math.MatrixElemTypeId.TypedObject)
                    primitiveLayouts[i] = device.CalculateLayout(layout);
            }

            // Index i holds the layout for i + 1 dimensions, covering 1 to 16 dimensions for
            // Double and DoubleComplex.
            for (int i = 0; i < matrixLayouts.Length; i++)
            {
                matrixLayouts[i] = device.CalculateLayout(new DataLayouts.SimpleDataLayout(Computations.Math.MatrixElemTypeId.Double, i + 1));
                complexMatrixLayouts[i] = device.CalculateLayout(new DataLayouts.SimpleDataLayout(Computations.Math.MatrixElemTypeId.DoubleComplex, i + 1));
            }
        }

        internal IExecutionStream DequeueStream()
        {
            // Queue.Dequeue throws InvalidOperationException on an empty queue, so callers can
            // check NumAvailStreams first.
            var stream = availableStreams.Dequeue();
            return stream;
        }

        internal void EnqueueStream(IExecutionStream stream)
        {
            availableStreams.Enqueue(stream);
        }

        internal int NumAvailStreams()
        {
            return availableStreams.Count;
        }

        internal DataLayouts.FormattedLayout GetPrimitiveTypeLayout(Computations.Math.MatrixElemTypeId elemTypeId)
        {
            return primitiveLayouts[(int)elemTypeId];
        }

        /// <summary>
        /// For Double and DoubleComplex, elemMaxDims must be between 1 and 16; for example, 3 reads
        /// index 2. Other types ignore elemMaxDims.
        /// </summary>
        internal DataLayouts.FormattedLayout GetPrimitiveTypeLayout(Computations.Math.MatrixElemTypeId elemTypeId, int elemMaxDims)
        {
            switch (elemTypeId)
            {
                case Computations.Math.MatrixElemTypeId.Double: return matrixLayouts[elemMaxDims - 1];
                case Computations.Math.MatrixElemTypeId.DoubleComplex: return complexMatrixLayouts[elemMaxDims - 1];
            }

            return GetPrimitiveTypeLayout(elemTypeId);
        }

        public void Dispose()
        {
            // Releases only the streams that are currently queued; streams that are lent out are
            // not released here.
            foreach (var stream in availableStreams)
                stream.Release();

            availableStreams.Clear();
        }

        /// <summary>
        /// Cursor into streams for EnqueueAnyStream. It returns streams in a fixed cyclic order
        /// whatever was dequeued: with 3 streams the order is 0, 1, 2, 0.
        /// </summary>
        int roundRobin = 0;
        internal void EnqueueAnyStream()
        {
            EnqueueStream(streams[roundRobin++]);
            if (roundRobin >= streams.Length)
                roundRobin = 0;
        }
    }
}
