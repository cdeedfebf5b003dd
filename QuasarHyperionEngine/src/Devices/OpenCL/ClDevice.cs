/*
 * Runs programs on one or more OpenCL devices behind the engine's device interface. The
 * constructor builds one computation unit per device ordinal, a shared OpenCL context, the command
 * queues and two small helper buffers. LoadModuleFromData turns source or binaries into a program,
 * keeps a per-device binary cache and returns the program's kernels. Copies, kernel launches and
 * OpenGL transfers all follow one pattern: with no execution stream they block and release their
 * event, and with a stream they wait on the stream's events and hand their own event to it.
 * CalculateLayout and GetSizeOfPrimitiveType compute the byte layout of structures for this
 * device's pointer size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Runtime;
using Quasar.HyperionEngine.MemoryMgr;
using Quasar.HyperionEngine.DataLayouts;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.HyperionEngine.Gateways;
using Quasar.HyperionEngine.Interfaces;
using Quasar.TypeSystem;
using Quasar.Computations.Math;
using OpenCL.Net;

using Quasar.Computations.Runtime;
using Event = OpenCL.Net.Event;

namespace Quasar.HyperionEngine.Devices.OpenCL
{
    public sealed class ClDevice : IComputationDevice, IDisposable
    {
        /// <summary>
        /// OpenCL device handles, one per ordinal in the device context; the index matches the
        /// index in units.
        /// </summary>
        Device[] devices;
        /// <summary>
        /// One computation unit per device. units[0] supplies the pointer size, the OpenCL version
        /// shown in Name and the command queue used when no stream is given.
        /// </summary>
        ClComputationUnit[] units;        
        /// <summary>
        /// The single OpenCL context shared by all devices. Buffers, programs and GL interop
        /// objects are created in it, and Dispose releases it last.
        /// </summary>
        public readonly Context context;
        readonly RuntimeSettings runtimeSettings;        
        readonly IMemoryMgr[] memoryMgrs;
        DeviceContext deviceContext;
        /// <summary>
        /// Device pointer size in bytes, taken from the first unit. Struct layouts and marshalled
        /// pointers are sized with it, and the rounding in GetSizeOfPrimitiveType needs it to be a
        /// power of two.
        /// </summary>
        internal readonly int ptrSize;
        /// <summary>
        /// A 4-byte read-only buffer, created with the context and released in Dispose.
        /// </summary>
        internal readonly IMem dummyPtr;
        /// <summary>
        /// A 32 KiB read-write buffer, created with the context and released in Dispose.
        /// </summary>
        internal readonly IMem sharedMemPtr;
        /// <summary>
        /// Smallest maximum allocation size over all units, so any buffer AllocateMemoryResource
        /// accepts fits on every device.
        /// </summary>
        readonly long maxMemAllocSize;
        /// <summary>
        /// Guards Dispose so that a second call does nothing.
        /// </summary>
        bool isDisposed;        
        /// <summary>
        /// Every stream created through CreateExecutionStream, kept so that SynchronizeHost can
        /// wait on all of their pending events.
        /// </summary>
        readonly List<ClExecutionStream> streams;
        /// <summary>
        /// Cached by the DevicePool getter on first access.
        /// </summary>
        DeviceMemoryPool devicePool;

        /// <summary>
        /// Chooses between a plain context and one created with OpenGL sharing properties, and is
        /// the answer QueryProperty gives for SupportsOpenGLInterop.
        /// </summary>
        bool enableOpenGLInterop;

        #region Construction
        /// <summary>
        /// Steps run in a fixed order: map ordinals to devices, reject half precision, create the
        /// units, create the context, then the memory manager and a command queue per unit (these
        /// need the context), then the helper buffers. A failing OpenCL call throws through
        /// VerifyErrorCode and stops construction at that step.
        /// </summary>
        public ClDevice(DeviceContext deviceContext, RuntimeSettings runtimeSettings)
        {            
            devices = deviceContext.ordinals.Map(ClMgr.GetDeviceByOrdinal);
            this.deviceContext = deviceContext;
            this.runtimeSettings = runtimeSettings;
            streams = new List<ClExecutionStream>();

            // The check runs before any OpenCL object exists, so nothing needs releasing when it
            // throws.
            if (runtimeSettings.TypeEnvironment.ScalarType == ScalarTypes.Half)
                throw new NotSupportedException("The OpenCL compiler/runtime back-ends currently do not support half precision floating point formats!");
                                    
            // add the computation units for individual OpenCL devices
            // these devices might be running different kernels than the primary compute device!
            units = new ClComputationUnit[devices.Length];
            for (int i = 0; i < devices.Length; i++)            
                units[i] = new ClComputationUnit(this, devices[i], i);                                                                                                             
            // Taking the minimum keeps a single limit valid for every device. For example, limits
            // of 512 MiB and 1 GiB give 512 MiB.
            maxMemAllocSize = (from unit in units select unit.maxMemAllocSize).Min();                
            ptrSize = units[0].ptrSize;

            // create an OpenCL context
            ErrorCode errCode;
            // A null property list asks OpenCL for a default context with no GL sharing.
            ContextProperty[] properties = null;
            if (!enableOpenGLInterop)
            {
                context = Cl.CreateContext(properties, (uint)devices.Length, devices, null, IntPtr.Zero, out errCode);
                ClMgr.VerifyErrorCode(errCode);
            }
            else
            {
                switch (RuntimeSystem.Platform)
                {
                    // On Windows, GL sharing needs the WGL device context and GL context that are
                    // current on the calling thread, so the constructor must run on the thread
                    // that owns the GL context.
                    case RuntimeSystem.Platforms.Windows:
                        {
                            // get Windows-specific OpenGL info
                            RuntimeSystem.GetOpenGlInfo();

                            IntPtr hdc = wglGetCurrentDC();
                            IntPtr hglrc = wglGetCurrentContext();
                            // OpenCL property lists end with a zero entry, which is the last
                            // element here.
                            properties = new ContextProperty[]
                        {
                            new ContextProperty(ContextProperties.GL_CONTEXT_KHR, hglrc),
                            new ContextProperty(ContextProperties.WGL_HDC_KHR, hdc),
                            new ContextProperty(0, IntPtr.Zero)
                        };
                            context = Cl.CreateContext(properties, (uint)devices.Length, devices, null, IntPtr.Zero, out errCode);
                            ClMgr.VerifyErrorCode(errCode);
                        }
                        break;
                    // Other platforms get a plain context even when interop is enabled, because
                    // properties is still null.
                    default:
                        context = Cl.CreateContext(properties, (uint)devices.Length, devices, null, IntPtr.Zero, out errCode);
                        ClMgr.VerifyErrorCode(errCode);
                        break;
                }
            }

            // create memory managers
            memoryMgrs = new IMemoryMgr[]
            {                
                new Quasar.HyperionEngine.MemoryMgr.DefaultMemoryMgr(this, MemoryPool.Device),
            };
                               
            // command queues
            foreach (ClComputationUnit unit in units)            
                unit.CreateCommandQueue(context, runtimeSettings);

            // dummy kernel argument
            dummyPtr = Cl.CreateBuffer(context, MemFlags.ReadOnly, 4, out errCode);
            ClMgr.VerifyErrorCode(errCode);
            sharedMemPtr = Cl.CreateBuffer(context, MemFlags.ReadWrite, 32 * 1024, out errCode);
            ClMgr.VerifyErrorCode(errCode);                        
        }

        /// <summary>
        /// Fetched from the computation engine on first access and cached for later calls.
        /// </summary>
        public DeviceMemoryPool DevicePool 
        { 
            get 
            {
                if (devicePool == null)
                    devicePool = ComputationEngine.Current.GetDeviceMemoryPool(this, MemoryPool.Device);
                return devicePool;
            } 
        }

        static void ContextNotify(string errInfo, byte[] data, IntPtr cb, IntPtr userData)
        {
            throw new ApplicationException("OpenCL error: " + errInfo);
        }

        #endregion

        #region IComputationDevice Members

        /// <summary>
        /// Exposes the units in device order, so unit i belongs to devices[i].
        /// </summary>
        public IEnumerable<IComputationUnit> Units { get { return units; } }
        #endregion
        #region OpenGL Interop
        /// <summary>
        /// Maps an OpenGL buffer id to the OpenCL memory object created from it.
        /// RegisterOpenGLBuffer fills it and UnregisterOpenGLBuffer empties it.
        /// </summary>
        readonly Dictionary<uint, IMem> openGLBuffers = new Dictionary<uint, IMem>();

        [System.Runtime.InteropServices.DllImport("opengl32.dll", EntryPoint = "wglGetCurrentDC", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr wglGetCurrentDC();

        [System.Runtime.InteropServices.DllImport("opengl32.dll", EntryPoint = "wglGetCurrentContext", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        private static extern IntPtr wglGetCurrentContext();

        /// <summary>
        /// Wraps an existing GL buffer as a read-write OpenCL buffer in this context. Registering
        /// an id again replaces its dictionary entry.
        /// </summary>
        public void RegisterOpenGLBuffer(uint bufferId)
        {
            ErrorCode errCode;
            IMem clBuffer = Cl.CreateFromGLBuffer(context, MemFlags.ReadWrite, bufferId, out errCode);
            ClMgr.VerifyErrorCode(errCode);
            openGLBuffers[bufferId] = clBuffer;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an id that was never registered, before anything is
        /// disposed.
        /// </summary>
        public void UnregisterOpenGLBuffer(uint bufferId)
        {
            IMem mem = openGLBuffers[bufferId];
            mem.Dispose();
            openGLBuffers.Remove(bufferId);
        }

        /// <summary>
        /// With no stream, work goes to the first unit's queue, so synchronous operations always
        /// target device 0.
        /// </summary>
        CommandQueue GetCommandQueue(ClExecutionStream stream)
        {
            return stream == null ? units[0].CommandQueue : stream.CommandQueue;
        }

        /// <summary>
        /// Copies srcBytes from srcPtr to offset 0 of a registered GL buffer. The buffer is
        /// acquired for OpenCL, copied into and released back to OpenGL. Without a stream each of
        /// the three steps blocks before the next one is enqueued; with a stream each event is
        /// handed on to the stream.
        /// </summary>
        public void TransferBufferToOpenGL(uint bufferId, MatrixElemTypeId elemTypeId,
            UnifiedPtr srcPtr, long srcBytes, IExecutionStream _stream)
        {
            ClExecutionStream stream = (ClExecutionStream)_stream;
            Event[] waitFor = stream == null ? null : stream.GetWaitEvents();
            Event finished;
            CommandQueue queue = GetCommandQueue(stream);
            IMem clBuffer = openGLBuffers[bufferId];
            // OpenCL may not touch a GL buffer until it is acquired. The acquire waits on the
            // stream's current events.
            ClMgr.VerifyErrorCode(Cl.EnqueueAcquireGLObjects(queue, new IMem[] { clBuffer }, (uint)(waitFor == null ? 0 : waitFor.Length), waitFor, out finished));
            EventSynchronizeToStream(finished, stream);

            // Device-to-device copy from the chunk's offset to the start of the GL buffer. The
            // source must be a ClMemChunk owned by this context.
            ClMgr.VerifyErrorCode(Cl.EnqueueCopyBuffer(queue, ((ClMemChunk)srcPtr.chunk).Mem, clBuffer,
                new IntPtr(srcPtr.offset), new IntPtr(0), new IntPtr(srcBytes), (uint)(waitFor == null ? 0 : waitFor.Length), waitFor, out finished));
            EventSynchronizeToStream(finished, stream);

            // The release gives the buffer back to OpenGL. The copy must finish before GL uses the
            // buffer again.
            ClMgr.VerifyErrorCode(Cl.EnqueueReleaseGLObjects(queue, new IMem[] { clBuffer }, (uint)(waitFor == null ? 0 : waitFor.Length), waitFor, out finished));
            EventSynchronizeToStream(finished, stream);
        }
        #endregion
        #region IComputationDevice Members

        /// <summary>
        /// Returns a module built from either cached per-device binaries, the given binary data, or
        /// the given source (CompileFromSource). After a cache miss the freshly built binaries are
        /// written to the cache, and the module holds every kernel in the program.
        /// </summary>
        public IModule LoadModuleFromData(string moduleName, byte[] data, LoadModuleOptions loadModuleOptions, DateTime timeStamp)
        {
            ErrorCode errCode;
            Program clProgram;
            string[] fileNames = new string[devices.Length];
            byte[][] binaries = new byte[devices.Length][];
            // Cache file names combine the intermediate directory, the module name without
            // extension and the unit's extension, for example "filter" with extension
            // ".64<suffix>.clptx".
            if ((loadModuleOptions & LoadModuleOptions.LookForIntermediate) > 0)
            {
                // intermediate file names are built from the module name and the device-specific extension
                for (int i = 0; i < devices.Length; i++)
                    fileNames[i] = System.IO.Path.Combine(RuntimeSystem.GetIntermediateDir(), 
                        System.IO.Path.GetFileNameWithoutExtension(moduleName) + GetModuleExtension(units[i]));

                // verify that the corresponding intermediate files exist and have a time-stamp newer than the input file                
                if (fileNames.All(b => System.IO.File.Exists(b) && System.IO.File.GetLastWriteTime(b) > timeStamp))
                {
                    // Cache hit: every file exists and is newer than timeStamp. Clearing the flag
                    // stops the later write-back, so cached binaries are not written again.
                    binaries = fileNames.Map(System.IO.File.ReadAllBytes);
                    // If the flag was never set, fileNames stays all null, but the write-back step
                    // is skipped too, so those names are never used.
                    loadModuleOptions &= ~LoadModuleOptions.LookForIntermediate;
                }
                else
                    binaries = devices.Map(d => data);
            }
            else
                binaries = devices.Map(d => data);

            
            {
                // Without CompileFromSource, the data (or the cached files) is treated as one
                // binary per device.
                if ((loadModuleOptions & LoadModuleOptions.CompileFromSource) == 0)                
                {
                    // Receives the per-device load status. Only the overall error code is checked.
                    InfoBufferArray<ErrorCode> binaryStatus = new InfoBufferArray<ErrorCode>(devices.Length);
                    using (InfoBufferArray binaryBuffers = new InfoBufferArray(binaries.Map(m => new InfoBuffer(m))))
                        clProgram = Cl.CreateProgramWithBinary(context, (uint)devices.Length, devices, binaries.Map(m => new IntPtr(m.Length)), 
                            binaryBuffers, binaryStatus, out errCode);
                    ClMgr.VerifyErrorCode(errCode);
                }
                else
                {
                    // Source mode hands the whole data to OpenCL as one ASCII string. The binaries
                    // prepared above are not used on this path.
                    clProgram = Cl.CreateProgramWithSource(context, 1, new[] { Encoding.ASCII.GetString(data) }, new[] { new IntPtr(data.Length) }, out errCode);
                    ClMgr.VerifyErrorCode(errCode);
                }
               

                // build the program with default arguments
                StringBuilder compilerArgs = new StringBuilder();

                // add include directories, search for the CPU/GPU runtime header files
                string[] includeDirs;

                // Include directories come from the compiler setting CPP_INCLUDE_DIRS, separated
                // by semicolons. Relative entries are resolved against the assembly directory.
                if (ConfigurationSystem.Compiler != null)
                {
                    includeDirs = ConfigurationSystem.Compiler["CPP_INCLUDE_DIRS"].ToString().Split(new char[] { ';' });
                    includeDirs = includeDirs.Map(d => System.IO.Path.IsPathRooted(d) ? d : System.IO.Path.Combine(RuntimeSystem.GetAssemblyDir(), d));
                }
                else
                    // by default, runtime header files are installed next to the runtime assembly
                    includeDirs = new string[] { System.IO.Path.Combine(RuntimeSystem.GetAssemblyDir(), "include") };

                // Each directory becomes a -I option, quoted when it contains a space. For example
                // "inc;/opt/my hdrs" gives -I<assemblyDir>/inc -I"/opt/my hdrs".
                foreach (string includeDir in includeDirs)
                {
                    compilerArgs.Append(" -I");
                    if (includeDir.Contains(" "))
                        compilerArgs.AppendFormat("\"{0}\"", includeDir);
                    else
                        compilerArgs.Append(includeDir);
                }

                // Kernels are compiled with DBL_SCALAR defined when the scalar type is double.
                if (runtimeSettings.TypeEnvironment.ScalarType == ScalarTypes.Double)
                    compilerArgs.Append(" -DDBL_SCALAR");

                // Builds for all devices with the same options. This also runs for binaries,
                // because OpenCL requires a build step before kernels can be created.
                errCode = Cl.BuildProgram(clProgram, (uint)devices.Length, devices, compilerArgs.ToString(), null, IntPtr.Zero);
                if (errCode != ErrorCode.Success)
                {
                    // Only the build log of the first device goes into the exception message.
                    InfoBuffer buffer = Cl.GetProgramBuildInfo(clProgram, devices[0], ProgramBuildInfo.BuildLog, out errCode);
                    throw new InvalidOperationException(string.Format("Error while compiling '{0}.q': {1}", moduleName, buffer.ToString()));
                }
                // Build status is checked separately, again for the first device only.
                BuildStatus status = Cl.GetProgramBuildInfo(clProgram, devices[0], ProgramBuildInfo.BuildStatus, out errCode).CastTo<BuildStatus>();
                if (status != BuildStatus.Success)                                    
                    throw new InvalidOperationException(status.ToString());
                

                // The flag is still set only on a cache miss, so the built binaries are saved for
                // next time.
                if ((loadModuleOptions & LoadModuleOptions.LookForIntermediate) > 0)
                {
                    // One binary size per device, in device order, matching fileNames.
                    IntPtr[] sizes = Cl.GetProgramInfo(clProgram, ProgramInfo.BinarySizes, out errCode).CastToArray<IntPtr>(devices.Length);
                    ClMgr.VerifyErrorCode(errCode);

                    // Allocates one buffer per device at the reported size. OpenCL fills these
                    // buffers through the pointer array passed next.
                    InfoBuffer[] dataBlocks = sizes.Map(m => new InfoBuffer(m));

                    using (InfoBufferArray dataBlockBuffer = new InfoBufferArray(dataBlocks))
                    {
                        IntPtr retSize;
                        errCode = Cl.GetProgramInfo(clProgram, ProgramInfo.Binaries, dataBlockBuffer.Size, dataBlockBuffer, out retSize);
                        ClMgr.VerifyErrorCode(errCode);
                        for (int i = 0; i < devices.Length; i++)
                        {
                            // Only the reported size of each buffer is copied out and written to
                            // that device's cache file.
                            byte[] temp = dataBlocks[i].CastToArray<byte>(sizes[i].ToInt32());
                            System.IO.File.WriteAllBytes(fileNames[i], temp);
                        }
                    }
                }
            }

            // Kernels are counted first so the array can be sized. CreateKernelsInProgram then
            // reports how many it actually filled.
            uint numKernels;
            ClMgr.VerifyErrorCode(Cl.CountKernelsInProgram(clProgram, out numKernels));
            Kernel[] clKernels = new Kernel[numKernels];
            ClMgr.VerifyErrorCode(Cl.CreateKernelsInProgram(clProgram, (uint)clKernels.Length, clKernels, out numKernels));
            
            // Only the kernels that were actually created are passed on.
            return new ClModule(moduleName, clProgram, clKernels.Take((int)numKernels));
        }

        /// <summary>
        /// Loading from a file is not offered; modules come only from data.
        /// </summary>
        IModule IComputationDevice.LoadModuleFromFile(string moduleName, string fileName, string callingModulePath, LoadModuleOptions options)
        {
            throw new NotSupportedException();
        }
        
        public void UnloadModule(IModule module)
        {
            ((ClModule)module).Unload();
        }
        
        /// <summary>
        /// Only the Device pool is accepted. Requests above maxMemAllocSize are rejected before
        /// OpenCL is called.
        /// </summary>
        public IMemChunk AllocateMemoryResource(MemoryPool memoryPool, long bytes, AllocateMemoryFlags flags1)
        {
            if (memoryPool != MemoryPool.Device)
                throw new NotSupportedException("Memorypool not supported by OpenCL device");

            MemFlags memFlags = MemFlags.ReadWrite | (memoryPool == MemoryPool.MappedHost ? MemFlags.AllocHostPtr : 0);
            if (bytes > maxMemAllocSize)
                throw new NotSupportedException(string.Format("OpenCL memory allocation size ({0} bytes) exceeds the maximally allowed size ({1} bytes)!", bytes, maxMemAllocSize));
            ErrorCode errCode;
            // At least 4 bytes are allocated, because OpenCL rejects zero-sized buffers. The chunk
            // still records the requested size: asking for 0 bytes creates a 4-byte buffer whose
            // chunk reports 0.
            IMem ptr = Cl.CreateBuffer(context, memFlags, new IntPtr(Math.Max(4, bytes)), IntPtr.Zero, out errCode);
            ClMgr.VerifyErrorCode(errCode);
            return new ClMemChunk(this, ptr, bytes);
        }

        /// <summary>
        /// A fixed estimate of 1 GiB for the Device pool and 0 for any other pool. The device is
        /// not queried.
        /// </summary>
        public long EstimateAvailableMemory(MemoryPool pool)
        {
            return pool == MemoryPool.Device ? 1024L * 1024L * 1024L : 0;
        }

        /// <summary>
        /// Returns a field's size in bytes on this device. Matrix headers and pointers scale with
        /// ptrSize, vector types scale with maxDims, and nested objects use their full computed
        /// layout. Type ids that are not listed throw NotImplementedException.
        /// </summary>
        unsafe int GetSizeOfPrimitiveType(FieldLayout field)
        {
            int prmSize;
            switch (field.dataType)
            {                                
                case MatrixElemTypeId.Matrix:                                        
                case MatrixElemTypeId.ComplexMatrix:
                    // A matrix field is a pointer followed by one 4-byte value per dimension, with
                    // 3 dimensions assumed when maxDims is 0.
                    prmSize = ptrSize + (field.maxDims == 0 ? 3 : field.maxDims) * 4;
                    // Rounds up to a multiple of ptrSize. For example, ptrSize 8 and maxDims 0
                    // give 8 + 12 = 20, which rounds to 24. ptrSize 4 and maxDims 2 give 12, which
                    // stays 12.
                    prmSize = ((prmSize + ptrSize - 1) & ~(ptrSize - 1));
                    break;
                case MatrixElemTypeId.TypedObjectPtr:
                    prmSize = ptrSize;                    
                    break;
                case MatrixElemTypeId.TypedObject:
                    // Recursion into nested layouts; a layout that contains itself would not
                    // terminate.
                    prmSize = CalculateLayout(field.layout).size;                                
                    break;
                case MatrixElemTypeId.FunctionPointer:
                    prmSize = 2 * ptrSize;    //< outer start and inner start are both pointers 
                    break;
                case MatrixElemTypeId.Int8:
                case MatrixElemTypeId.UInt8:
                    prmSize = 1;
                    break;
                case MatrixElemTypeId.Int16:
                case MatrixElemTypeId.UInt16:
                    prmSize = 2;
                    break;
                case MatrixElemTypeId.Int32:
                case MatrixElemTypeId.UInt32:
                    prmSize = 4;
                    break;
                case MatrixElemTypeId.Int64:
                case MatrixElemTypeId.UInt64:
                    prmSize = 8;
                    break;                
                case MatrixElemTypeId.Half:
                    // Half precision sizes come from the HalfFloat struct, even though the
                    // constructor rejects half as the scalar type.
                    prmSize = sizeof(HalfFloat);
                    break;
                case MatrixElemTypeId.Single:
                    prmSize = 4;
                    break;
                case MatrixElemTypeId.Double:
                    prmSize = 8;
                    break;
                case MatrixElemTypeId.UntypedObject:
                case MatrixElemTypeId.RemoteObj:
                case MatrixElemTypeId.QValue:
                    // These use the host's IntPtr size, not the device's ptrSize.
                    prmSize = IntPtr.Size;
                    break;
                case MatrixElemTypeId.TypeInfo:
                    // TypeInfo and String fields take no space in the device layout.
                    prmSize = 0;
                    break;
                case MatrixElemTypeId.String:
                    prmSize = 0;
                    break;
                case MatrixElemTypeId.HVecX:
                    // Vector sizes are element size times maxDims. For example, FVecX with maxDims
                    // 4 takes 16 bytes.
                    prmSize = sizeof(HalfFloat) * field.maxDims;
                    break;
                case MatrixElemTypeId.FVecX:
                    prmSize = 4 * field.maxDims;
                    break;
                case MatrixElemTypeId.DVecX:
                    prmSize = 8 * field.maxDims;
                    break;
                case MatrixElemTypeId.IVecX:
                    prmSize = 4 * field.maxDims;
                    break;
                case MatrixElemTypeId.CHVecX:
                    prmSize = 2 * sizeof(HalfFloat) * field.maxDims;
                    break;
                case MatrixElemTypeId.CFVecX:
                    prmSize = 8 * field.maxDims;
                    break;
                case MatrixElemTypeId.CDVecX:
                    prmSize = 16 * field.maxDims;
                    break;
                case MatrixElemTypeId.SingleComplex:
                    prmSize = 8;
                    break;
                case MatrixElemTypeId.DoubleComplex:
                    prmSize = 16;
                    break;
                case MatrixElemTypeId.HalfComplex:
                    prmSize = 2 * sizeof(HalfFloat); 
                    break;
                default:
                    throw new NotImplementedException();                    
            }
            return prmSize;
        }

        /// <summary>
        /// Lays the fields out one after another. Each field's offset is aligned to that field's
        /// alignment, and the struct's own alignment is the largest field alignment. Field offsets
        /// and sizes are stored in declaration order.
        /// </summary>
        public FormattedLayout CalculateLayout(DataLayout layout)
        {            
            int offset = 0;
            int offsetIndex = 0;
            // One OffsetSize entry per field, filled through offsetIndex in the order the layout
            // enumerates its fields.
            FormattedLayout formattedLayout = new FormattedLayout { offsetSize = new OffsetSize[layout.Count()] };
            int maxAlignment = 0;
            foreach (FieldLayout field in layout)
            {
                // Nested TypedObject fields are laid out here for their size and again below for
                // their alignment.
                int prmSize = GetSizeOfPrimitiveType(field);

                int alignment;
                switch (field.dataType)
                {                    
                    case MatrixElemTypeId.TypedObjectPtr:
                    case MatrixElemTypeId.Matrix:
                    case MatrixElemTypeId.ComplexMatrix:
                        alignment = ptrSize;
                            break;                                        
                    case MatrixElemTypeId.FVecX:
                        alignment = 4;                        
                        break;
                    case MatrixElemTypeId.DVecX:
                        alignment = 8;                        
                        break;
                    case MatrixElemTypeId.IVecX:
                        alignment = 4;                        
                        break;
                    case MatrixElemTypeId.CFVecX:
                        alignment = 8;                        
                        break;
                    case MatrixElemTypeId.CDVecX:
                        alignment = 16;                        
                        break;
                    case MatrixElemTypeId.TypedObject:
                        // A nested struct is aligned like its most strictly aligned field.
                        FormattedLayout nestedLayout = CalculateLayout(field.layout);
                        alignment = nestedLayout.alignmentSize;                
                        break;
                    case MatrixElemTypeId.SingleComplex:
                        alignment = 8;                        
                        break;
                    case MatrixElemTypeId.DoubleComplex:
                        alignment = 16;
                        break;
                    // Scalars align to their own size: Int16 to 2 and Double to 8. Zero-size
                    // fields such as String get alignment 0.
                    default:
                        alignment = prmSize;
                        break;
                }

                // For example, an Int8 at offset 0 followed by an Int32 puts the Int32 at offset
                // 4, since 1 is not a multiple of 4. A Double after that starts at 8, and the
                // running offset ends at 16.
                offset = Utils.AlignOffset(offset, alignment);
                formattedLayout.offsetSize[offsetIndex++] = new OffsetSize(offset, prmSize);
                maxAlignment = Math.Max(maxAlignment, alignment);
                offset += prmSize;
            }
            // The final size is padded with the engine-wide packing size rather than the struct's
            // own maxAlignment.
            int packingSize = (int)ComputationEngine.Current.TypeEnvironment.PackingSize;
            // Structs at least as large as the packing size are padded to it. Smaller structs are
            // padded to 4, except a SimpleDataLayout, which keeps its exact byte count.
            if (offset >= packingSize)
                formattedLayout.size = Utils.AlignOffset(offset, packingSize);
            else
            {
                if (!(layout is SimpleDataLayout))                
                    formattedLayout.size = Utils.AlignOffset(offset, 4);
                else
                    formattedLayout.size = offset;
            }
            // Used by enclosing layouts as this struct's alignment when it is nested.
            formattedLayout.alignmentSize = maxAlignment;
            return formattedLayout;
        }
        
        /// <summary>
        /// Returns the shared array built in the constructor; callers receive the same instance
        /// each time.
        /// </summary>
        public IMemoryMgr[] GetMemoryManagers()
        {
            return memoryMgrs;
        }
               
        /// <summary>
        /// The pool and the source pointer do not change the answer.
        /// </summary>
        public bool SupportsCopyToDevice(IComputationDevice dstDevice, MemoryPool dstPool, UnifiedPtr srcPtr, CopyDirections direction)
        {
            return SupportsCopyToDevice(dstDevice, direction);
        }

        /// <summary>
        /// Always throws, so callers must clear device memory another way.
        /// </summary>
        public void ZeroMemory(UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
        {
            throw new NotSupportedException("OpenCL does not support a ZeroMemory function");
        }

        #endregion

        /// <summary>
        /// Streams are recorded so that SynchronizeHost can find their pending events later.
        /// </summary>
        public IExecutionStream CreateExecutionStream(IComputationUnit unit, int id)
        {
            ClExecutionStream executionStream = new ClExecutionStream((ClComputationUnit)unit, id);
            streams.Add(executionStream);
            return executionStream;
        }

        public DeviceContext DeviceContext { get { return deviceContext; } }

        /// <summary>
        /// Without a stream, waits for the event and releases it, which makes the operation
        /// synchronous. With a stream, ownership of the event passes to the stream.
        /// </summary>
        void EventSynchronizeToStream(Event e, ClExecutionStream stream)
        {
            if (stream == null)
            {
                ClMgr.VerifyErrorCode(Cl.WaitForEvents(1u, new Event[] { e }));
                ClMgr.VerifyErrorCode(Cl.ReleaseEvent(e));
            }
            else
            {
                stream.SetLastEvent(e);
            }
        }

        /// <summary>
        /// Host-to-device write from a ManagedMemBlock. The block stays pinned until the write is
        /// done: without a stream the write blocks and the block is unlocked at once, and with a
        /// stream the unlock is queued on the stream.
        /// </summary>
        public void CopyFromHost(UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream _stream)
        {
            ClExecutionStream stream = (ClExecutionStream)_stream;
            Event[] waitFor = stream == null ? null : stream.GetWaitEvents();
            Event event_;
            ManagedMemBlock srcBlock = (ManagedMemBlock)srcPtr.chunk; // Pin host mem
            try
            {
                // Lock is called inside try, so the finally block unlocks even when the write
                // fails.
                srcBlock.Lock();
                // The offset must fit in an int, since ConvertLongToInt is used to add it to the
                // pinned base pointer.
                IntPtr srcRawPtr = IntPtr.Add(srcBlock.GetPointer(), Utils.ConvertLongToInt(srcPtr.offset));
                CommandQueue queue = GetCommandQueue(stream);
                IMem mem = ((ClMemChunk)dstPtr.chunk).Mem;
                // The write blocks exactly when there is no stream, so the host memory can be
                // unlocked right after the call returns.
                ClMgr.VerifyErrorCode(Cl.EnqueueWriteBuffer(queue, mem, stream == null ? Bool.True : Bool.False, new IntPtr(dstPtr.offset), new IntPtr(bytes),
                    srcRawPtr, (uint)(waitFor == null ? 0 : waitFor.Length), waitFor, out event_));
                EventSynchronizeToStream(event_, stream);
            }
            finally
            {
                // For async copies the unlock runs as a stream operation, so the source is not
                // released while the transfer may still read it.
                if (stream == null)
                    srcBlock.Unlock();
                else
                    stream.EnqueueOperation(() => { srcBlock.Unlock(); });
            }
        }

        /// <summary>
        /// Device-to-host read into a ManagedMemBlock. A block that the caller had already locked
        /// stays locked, and only a lock taken here is undone.
        /// </summary>
        public void CopyToHost(UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream _stream)
        {
            ClExecutionStream stream = (ClExecutionStream)_stream;            
            Event[] waitFor = stream == null ? null : stream.GetWaitEvents();
            Event event_;
            ManagedMemBlock dstBlock = (ManagedMemBlock)dstPtr.chunk;  // Pin host mem
            // The lock state is recorded up front so the caller's pin is never released here.
            bool isLocked = dstBlock.IsLocked();
            if (!isLocked)
                dstBlock.Lock();
            try
            {
                IntPtr dstRawPtr = dstBlock.GetPointer(dstPtr.offset);                
                CommandQueue queue = GetCommandQueue(stream);
                IMem mem = ((ClMemChunk)srcPtr.chunk).Mem;
                ClMgr.VerifyErrorCode(Cl.EnqueueReadBuffer(queue, mem, stream == null ? Bool.True : Bool.False, new IntPtr(srcPtr.offset), new IntPtr(bytes),
                    dstRawPtr, (uint)(waitFor == null ? 0 : waitFor.Length), waitFor, out event_));
            }
            finally 
            {
                // The synchronous read has completed when the call returns, so the block can be
                // unlocked right away.
                if (!isLocked && stream == null)
                    dstBlock.Unlock();
            }
            // With no stream this runs after the unlock, and the read has already completed because
            // it was enqueued as blocking.
            EventSynchronizeToStream(event_, stream);
            if (!isLocked && stream != null)
                stream.EnqueueOperation(() => { dstBlock.Unlock(); });
        }

        /// <summary>
        /// A copy inside this context becomes a buffer-to-buffer copy. A copy to a CPU device reads
        /// straight into that device's shared host memory. Any other destination throws.
        /// </summary>
        public void CopyToDevice(UnifiedPtr srcPtr, IComputationDevice dstDevice, UnifiedPtr dstPtr, long bytes, IExecutionStream _stream)
        {
            // Reference equality: only this same device object counts as a device-local copy.
            if (dstDevice == this)
            {
                ClExecutionStream stream = (ClExecutionStream)_stream;                
                Event[] waitFor = stream == null ? null : stream.GetWaitEvents();
                Event event_;
                ClMgr.VerifyErrorCode(Cl.EnqueueCopyBuffer(GetCommandQueue(stream),
                    ((ClMemChunk)srcPtr.chunk).Mem, ((ClMemChunk)dstPtr.chunk).Mem, new IntPtr(srcPtr.offset), new IntPtr(dstPtr.offset), new IntPtr(bytes),
                    (uint)(waitFor == null ? 0 : waitFor.Length), waitFor, out event_));
                EventSynchronizeToStream(event_, stream);
            }
            else if (dstDevice is Quasar.HyperionEngine.Devices.CPU.CpuDevice)
            {
                ClExecutionStream stream = (ClExecutionStream)_stream;
                Event[] waitFor = stream == null ? null : stream.GetWaitEvents();
                Event event_;                
                // The destination chunk must implement ISharedHostMemChunk so a raw host pointer
                // can be taken at dstPtr.offset.
                ClMgr.VerifyErrorCode(Cl.EnqueueReadBuffer(GetCommandQueue(stream), 
                    ((ClMemChunk)srcPtr.chunk).Mem, stream == null ? Bool.True : Bool.False, new IntPtr(srcPtr.offset), 
                    new IntPtr(bytes), ((ISharedHostMemChunk)dstPtr.chunk).GetPointer(dstPtr.offset),
                    (uint)(waitFor == null ? 0 : waitFor.Length), waitFor, out event_));
                EventSynchronizeToStream(event_, stream);
            }
            else
                throw new InvalidOperationException(string.Format("Memory copy between {0} and {1} is currently not supported!", Name, dstDevice.Name));
        }

        /// <summary>
        /// Only CPU sources are handled. The copy writes from the shared host pointer into this
        /// device's buffer, blocking when there is no stream.
        /// </summary>
        public void CopyFromDevice(IComputationDevice srcDevice, UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream _stream)
        {
            if (srcDevice is Quasar.HyperionEngine.Devices.CPU.CpuDevice)
            {
                ClExecutionStream stream = (ClExecutionStream)_stream;
                Event[] waitFor = stream == null ? null : stream.GetWaitEvents();
                Event event_;
                ClMgr.VerifyErrorCode(Cl.EnqueueWriteBuffer(GetCommandQueue(stream),
                    ((ClMemChunk)dstPtr.chunk).Mem, stream == null ? Bool.True : Bool.False, new IntPtr(dstPtr.offset), new IntPtr(bytes),
                    ((ISharedHostMemChunk)srcPtr.chunk).GetPointer(srcPtr.offset), (uint)(waitFor == null ? 0 : waitFor.Length), waitFor, out event_));
                EventSynchronizeToStream(event_, stream);
            }
            else
                throw new InvalidOperationException(string.Format("Memory copy between {0} and {1} is currently not supported!", srcDevice.Name, Name));
        }

        /// <summary>
        /// Scatters consecutive blocks of one pinned host buffer into several device buffers. Block
        /// i has bytes[i] bytes and starts where block i-1 ended, aligned to the given alignment.
        /// dstPtrs must have at least as many entries as bytes.
        /// </summary>
        public void MultiCopyFromHost(UnifiedPtr srcPtr, UnifiedPtr[] dstPtrs, long[] bytes, int alignment, IExecutionStream _stream)
        {
            ClExecutionStream stream = (ClExecutionStream)_stream;
            Event[] waitFor = stream == null ? null : stream.GetWaitEvents();
            Event event_;
            ManagedMemBlock srcBlock = (ManagedMemBlock)srcPtr.chunk; // Pin host mem
            // Source position runs from srcPtr.offset. For example, starting at 0 with bytes {16,
            // 32} and alignment 16, the blocks are read from 0 and 16, and the position ends at
            // 48.
            long offset = srcPtr.offset;
            try
            {
                srcBlock.Lock();
                // The base pointer is fetched once and the running offset is added to it for each
                // block.
                IntPtr srcRawPtr = srcBlock.GetPointer();
                for (int i = 0; i < bytes.Length; i++)
                {
                    IMem mem = ((ClMemChunk)dstPtrs[i].chunk).Mem;
                    // Every write waits on the same stream events taken before the loop.
                    ClMgr.VerifyErrorCode(Cl.EnqueueWriteBuffer(GetCommandQueue(stream), mem, stream == null ? Bool.True : Bool.False, new IntPtr(dstPtrs[i].offset),
                        new IntPtr(bytes[i]), new IntPtr(srcRawPtr.ToInt64() + offset), (uint)(waitFor == null ? 0 : waitFor.Length), waitFor, out event_));
                    EventSynchronizeToStream(event_, stream);
                    offset += bytes[i];
                    offset = Utils.AlignOffset(offset, alignment);
                }
            }
            finally
            {                
                if (stream == null)
                    srcBlock.Unlock();
                else
                    stream.EnqueueOperation(() => { srcBlock.Unlock(); });
            }        
        }

        /// <summary>
        /// Gathers several device buffers into consecutive, aligned regions of one host block. The
        /// block is pinned as in CopyToHost, and a lock the caller already held is kept.
        /// </summary>
        public void MultiCopyToHost(UnifiedPtr[] srcPtrs, UnifiedPtr dstPtr, long[] bytes, int alignment, IExecutionStream _stream)
        {
            ClExecutionStream stream = (ClExecutionStream)_stream;
            Event[] waitFor = stream == null ? null : stream.GetWaitEvents();
            Event event_;
            long offset = dstPtr.offset;
            ManagedMemBlock dstBlock = (ManagedMemBlock)dstPtr.chunk;  // Pin host mem
            bool isLocked = dstBlock.IsLocked();
            if (!isLocked)
                dstBlock.Lock();
            try
            {                
                for (int i = 0; i < bytes.Length; i++)
                {
                    // The destination address is the block base plus a running offset that starts
                    // at dstPtr.offset.
                    IntPtr dstRawPtr = new IntPtr(dstBlock.GetPointer().ToInt64() + offset);
                    IMem mem = ((ClMemChunk)srcPtrs[i].chunk).Mem;
                    ClMgr.VerifyErrorCode(Cl.EnqueueReadBuffer(GetCommandQueue(stream), mem, stream == null ? Bool.True : Bool.False, new IntPtr(srcPtrs[i].offset),
                        new IntPtr(bytes[i]), dstRawPtr, (uint)(waitFor == null ? 0 : waitFor.Length), waitFor, out event_));
                    EventSynchronizeToStream(event_, stream);
                    offset += bytes[i];
                    offset = Utils.AlignOffset(offset, alignment);
                }
            }
            finally
            {
                // With no stream, every blocking read is finished, so the unlock happens now.
                // Otherwise it is queued behind the reads on the stream.
                if (!isLocked && stream == null)
                    dstBlock.Unlock();
                else if (!isLocked)
                    stream.EnqueueOperation(() => { dstBlock.Unlock(); });
            }
        }        
                
        #region IComputationDevice Members

        /// <summary>
        /// Same test that CopyToDevice uses: this device itself or any CPU device. direction is not
        /// taken into account.
        /// </summary>
        public bool SupportsCopyToDevice(IComputationDevice dstDevice, CopyDirections direction)
        {
            return dstDevice == this || dstDevice is Quasar.HyperionEngine.Devices.CPU.CpuDevice;
        }

        /// <summary>
        /// Waits for the pending events of every stream this device has created. If none are
        /// pending, nothing is waited on.
        /// </summary>
        public void SynchronizeHost()
        {
            Event[] waitFor = streams.SelectMany(stream => stream.GetWaitEventEnumerator()).ToArray();                                    
            if (waitFor.Length > 0)
                Cl.WaitForEvents((uint)waitFor.Length, waitFor);            
        }
                
        /// <summary>
        /// The unit and kernel must be the OpenCL types, otherwise the casts throw.
        /// </summary>
        public IKernelLaunchParams CreateKernelLaunchParams(IComputeKernel kernel, FunctionDescriptor fd, IComputationUnit targetUnit)
        {            
            return new ClKernelLaunchParams(this, (ClComputationUnit)targetUnit, (ClComputeKernel)kernel, fd);
        }

        /// <summary>
        /// Converts grid and block counts into OpenCL global and local sizes and enqueues the
        /// kernel on the target unit's own queue. Without a stream the launch blocks and the
        /// callback runs at once; with a stream the callback is queued after the launch. The
        /// callback always gets a null exception here.
        /// </summary>
        public void LaunchKernel(IKernelLaunchParams _params, IExecutionStream _stream, Action<IKernelLaunchParams, Exception> callbackFunction)
        {
            ClExecutionStream stream = (ClExecutionStream)_stream;
            Event[] waitFor = stream == null ? null : stream.GetWaitEvents();
            Event event_;
            ClKernelLaunchParams clParams = (ClKernelLaunchParams)_params;
            ComputationEngine.Log(LogMsg.KernelLaunches, "OpenCL device - launch kernel {0} (module {1}) async={2} {3}",
                _params.kernel.Name, _params.kernel.DeclaringModule, _stream != null, _stream != null ? "stream " + _stream.Id : string.Empty);            
            IntPtr[] gridDim, blkDim;
            // OpenCL global sizes count work-items, so each is grid count times block size.
            // Dimension order is reversed: index 2 maps to OpenCL dimension 0.
            switch (_params.ndims)
            {
                case 1:                    
                    gridDim = new IntPtr[] { new IntPtr(clParams.griddim2 * clParams.blkdim2) };
                    blkDim = new IntPtr[] { new IntPtr(clParams.blkdim2) };
                    break;
                case 2:
                    // For example, griddim2 8 with blkdim2 32 and griddim1 4 with blkdim1 16 give
                    // global {256, 64} and local {32, 16}.
                    gridDim = new IntPtr[] { new IntPtr(clParams.griddim2 * clParams.blkdim2), new IntPtr(clParams.griddim1 * clParams.blkdim1) };
                    blkDim = new IntPtr[] { new IntPtr(clParams.blkdim2), new IntPtr(clParams.blkdim1) };
                    break;
                case 3:
                    gridDim = new IntPtr[] { new IntPtr(clParams.griddim3 * clParams.blkdim3), new IntPtr(clParams.griddim2 * clParams.blkdim2), new IntPtr(clParams.griddim1 * clParams.blkdim1) };
                    blkDim = new IntPtr[] { new IntPtr(clParams.blkdim3), new IntPtr(clParams.blkdim2), new IntPtr(clParams.blkdim1) };
                    break;
                default:
                    throw new NotSupportedException();
            }            
            // The target unit's queue is used even without a stream, unlike the copy methods,
            // which fall back to unit 0.
            ClMgr.VerifyErrorCode(Cl.EnqueueNDRangeKernel(((ClComputationUnit)clParams.targetUnit).CommandQueue, ((ClComputeKernel)clParams.kernel).Kernel, (uint)_params.ndims,
                null, gridDim, blkDim, (uint)(waitFor == null ? 0 : waitFor.Length), waitFor, out event_));
            EventSynchronizeToStream(event_, stream);
            if (callbackFunction != null)
            {
                if (stream == null)
                    callbackFunction(_params, null);
                else                
                    stream.EnqueueOperation(() => { callbackFunction(_params, null); });                
            }
        }

        public RuntimeSettings RuntimeSettings { get { return runtimeSettings; } }

        /// <summary>
        /// The first unit's OpenCL version followed by a comma-separated list of all unit names.
        /// </summary>
        public string Name
        {
            get 
            {                                                    
                return string.Format("{0} - {1}", units[0].openCLVersion, string.Join(", ", units.Map(unit => unit.Name)));                               
            }
        }

        /// <summary>
        /// Returns the OpenCL handle of the chunk's memory object; the chunk must be a ClMemChunk.
        /// </summary>
        public static IntPtr UnifiedPointerToRaw(UnifiedPtr ptr) { return Cl.GetHandle(((ClMemChunk)ptr.chunk).Mem); }

        #region Marshalling
        public byte[] MarshalPointer(QValue obj)
        {
            // Returns a zero-filled array whose length is the device pointer size.
            return new byte[ptrSize];
        }

        /// <summary>
        /// Produces a zero-filled array of the device pointer size, the same as the QValue
        /// overload.
        /// </summary>
        public byte[] MarshalPointer(UnifiedPtr ptr)
        {
            return new byte[ptrSize];
        }

        /// <summary>
        /// Always throws, so layouts containing pointers cannot be read back from this device.
        /// </summary>
        public QValue UnmarshalPointer(Quasar.Utils.MemorySpan<byte> src, long offset, QTypeInfo type, HashSet<IPinnableObject> createList)
        {
            throw new NotSupportedException("OpenCL 1.1 does not support structs with pointers. Unable to continue.");
        }
        #endregion



        #endregion

        #region IComputationDevice Members


        /// <summary>
        /// Unlike the static overload, this returns the memory object itself rather than its raw
        /// handle.
        /// </summary>
        object IComputationDevice.UnifiedPointerToRaw(UnifiedPtr ptr)
        {
            return ((ClMemChunk)ptr.chunk).Mem;
        }

        #endregion

        #region resource loading

        /// <summary>
        /// Picks the binary file extension for a platform. Generic OpenCL is further split by
        /// sub-target, and an unknown sub-target falls back to ".cl". An unknown platform throws.
        /// </summary>
        static string GetTargetBinaryExtension(PlatformTargets platformTargets, PlatformSubTargets subTarget)
        {
            string gpuExt;
            switch (platformTargets)
            {
                case PlatformTargets.AMD_OpenCL:
                    gpuExt = ".amdbin";
                    break;
                case PlatformTargets.NVidia_OpenCL:
                    gpuExt = ".clptx";
                    break;
                case PlatformTargets.OpenCL:
                    switch (subTarget)
                    {
                        case PlatformSubTargets.IntelCPU:
                            gpuExt = ".intelcpu.bin";
                            break;
                        case PlatformSubTargets.IntelGraphics:
                            gpuExt = ".intelhd.bin";
                            break;
                        case PlatformSubTargets.IntelXeonPhi:
                            gpuExt = ".intelxph.bin";
                            break;
                        default:
                            gpuExt = ".cl";
                            break;
                    }
                    break;
                default:
                    throw new NotSupportedException();
            }
            return gpuExt;
        }

        /// <summary>
        /// Combines the pointer width in bits, the scalar suffix and the platform extension. For
        /// example, an 8-byte target on the NVidia platform gives ".64&lt;suffix&gt;.clptx".
        /// </summary>
        string GetModuleExtension(ClComputationUnit unit)
        {
            return string.Format(".{0}{1}{2}", runtimeSettings.TypeEnvironment.targetPtrSize * 8,
                runtimeSettings.TypeEnvironment.ScalarSuffix, GetTargetBinaryExtension(unit.TargetPlatform, unit.subTarget));
        }

        #endregion


        #region IComputationDevice Members

        /// <summary>
        /// Answers capability queries. Some cases also write a value into arg, which must then be
        /// the matching PropertyVal type. Properties without a case return false.
        /// </summary>
        public bool QueryProperty(DeviceProperties caps, QueryPropertyArgs arg)
        {
            bool result = false;
            switch (caps)
            {
                // Loading a module is reported only for a single-device setup, since one file
                // cannot cover several devices.
                case DeviceProperties.SupportsLoadModule:
                    result = devices.Length == 1;
                    break;
                case DeviceProperties.SupportsLoadModuleFromData:
                    result = true;
                    break;
                case DeviceProperties.SupportsModuleCompilationFromSource:
                    result = true;
                    break;
                // With several devices there is no single extension, so the value is set to empty
                // and false is returned.
                case DeviceProperties.ModuleExtension:
                    if (devices.Length > 1)
                        ((PropertyVal<string>)arg).val = string.Empty;
                    else
                    {
                        ClComputationUnit unit = units[0];
                        ((PropertyVal<string>)arg).val = GetModuleExtension(unit);
                        result = true;
                        break;
                    }
                    break;
                case DeviceProperties.SourceModuleExtension:
                    ((PropertyVal<string>)arg).val = ".cl";
                    result = true;
                    break;
                case DeviceProperties.SupportsOpenGLInterop:
                    result = enableOpenGLInterop;
                    break;
                // Each query creates a new FFT provider instance.
                case DeviceProperties.SupportsFFTAccelerator:
                    ((PropertyVal<IFFTProvider>)arg).val = new DefaultFFTProvider(ComputationEngine.Current, PlatformTargets.GPU);
                    result = true;
                    break;
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Units and their queues are released first, then the memory managers and helper buffers,
        /// and the context after all objects created in it. The device context is disposed last.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {                
                foreach (ClComputationUnit unit in units)
                    unit.Dispose();
                foreach (IMemoryMgr memMgr in memoryMgrs)
                    memMgr.Dispose();
                ClMgr.VerifyErrorCode(Cl.ReleaseMemObject(sharedMemPtr));
                ClMgr.VerifyErrorCode(Cl.ReleaseMemObject(dummyPtr));
                // The context goes after the buffers and queues that belong to it.
                ClMgr.VerifyErrorCode(Cl.ReleaseContext(context));
                deviceContext.Dispose();
                deviceContext = null;
                isDisposed = true;
            }
        }
    }
}
