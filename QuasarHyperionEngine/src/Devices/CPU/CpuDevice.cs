/*
 * Implements a computation device that runs kernels and memory operations on the host CPU, where
 * device memory is ordinary host memory reached through ISharedHostMemChunk pointers.
 * CopyFromHost, CopyToHost, CopyToDevice, the multi-copies, ZeroMemory and LaunchKernel wrap their
 * work in an action. That action runs at once when the stream is null and is queued on the stream
 * otherwise. When concurrent kernel execution is on, SynchronizeHost waits on the events of the
 * streams created here. Kernel results and pointers read back from native memory become engine
 * values by looking up the raw address in the context's ObjectStore; unknown addresses get new
 * objects, which requires them to lie inside the dynamic kernel memory allocator. The slot-0
 * memory manager, the object and function stores and the stream list are built in the constructor
 * and torn down in Dispose.
 */
#define HYPERION_LOG

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ThreadState = System.Threading.ThreadState;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

using OpenTK.Graphics.OpenGL;

using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.CPU;
using Quasar.Computations.Runtime;
using Quasar.Computations.Runtime.Dynamic;
using static Quasar.Computations.CoreLibrary;
using Quasar.Computations.Math;

using Quasar.HyperionEngine;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.HyperionEngine.Interfaces;
using Quasar.HyperionEngine.MemoryMgr;
using Quasar.HyperionEngine.Devices.CUDA;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.DataLayouts;

using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.HyperionEngine.Devices.CPU
{
    /// <summary>
    /// Represents a CPU device object.
    /// </summary>
    public class CpuDevice : IComputationDevice
    {
        /// <summary>
        /// Settings captured at construction; they decide the scalar types, the threads per block
        /// and whether SynchronizeHost waits at all.
        /// </summary>
        private readonly RuntimeSettings runtimeSettings;
        /// <summary>
        /// Context shared with the engine; the constructor installs its object and function stores,
        /// and Dispose disposes it and sets the field to null, so members that read it must not be
        /// called after Dispose.
        /// </summary>
        private DeviceContext deviceContext;

        /// <summary>
        /// A memory manager mapping device memory onto CPU memory.
        /// </summary>
        private IMemoryMgr[] memoryMgrs;

        /// <summary>
        /// Execution queues managed by this device.
        /// </summary>
        private readonly List<CpuExecutionStream> streams;

        /// <summary>
        /// The single computation unit of this device, yielded by Units; CreateExecutionStream and
        /// CreateKernelLaunchParams cast the unit they receive to this CPU type.
        /// </summary>
        private readonly CpuComputationUnit unit;
        /// <summary>
        /// Fixed in the constructor from the OpenMP and concurrent-execution settings; every branch
        /// there yields at least 1.
        /// </summary>
        private readonly int maxThreadsPerBlock;
        private bool isDisposed;

        /// <summary>
        /// Cached by the DevicePool property on first access; null until then.
        /// </summary>
        private DeviceMemoryPool devicePool;

        /// <summary>
        /// Scalar precision from the type environment; UnmarshalReturnValue switches on it to pick
        /// the .NET type it unboxes.
        /// </summary>
        private readonly ScalarTypes scalarType;
        private readonly Type nativeScalarType;
        private readonly Type nativeComplexType;

        /// <summary>
        /// Host chunk handed out as SharedMemoryData; created once in the constructor and kept
        /// until Dispose.
        /// </summary>
        private CpuMemChunk sharedMemory;

        /// <summary>
        /// Created lazily by the NativeInterface property and closed in Dispose only if it was ever
        /// created.
        /// </summary>
        private NativeInterface nativeInterface;

        /// <summary>
        /// Apartment state of the thread that built the device, not of the thread that later calls
        /// SynchronizeHost.
        /// </summary>
        private readonly bool isSTAThread;

        /// <summary>
        /// Size in bytes of the shared memory chunk created in the constructor.
        /// </summary>
        private const int MAX_SHARED_MEMORY = 65536;

        /// <summary>
        /// Constructs a new CPU device.
        /// </summary>
        public CpuDevice(DeviceContext deviceContext, RuntimeSettings runtimeSettings)
        {
            this.deviceContext = deviceContext;
            this.runtimeSettings = runtimeSettings;
            streams = new List<CpuExecutionStream>();
            // These type fields drive all return-value unmarshalling and the element types of
            // matrices allocated in UnmarshalPointer.
            scalarType = runtimeSettings.TypeEnvironment.ScalarType;
            nativeScalarType = runtimeSettings.TypeEnvironment.NativeScalarType;
            nativeComplexType = runtimeSettings.TypeEnvironment.NativeComplexType;

            // SynchronizeHost uses this flag because WaitHandle.WaitAll is not supported on an STA
            // thread when given more than one handle.
            isSTAThread = Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;

            // Slot 0 holds a SmallHeapMgr layered over an AutoMemoryMgr for the device pool. The
            // Id of this slot is what new objects are bound to during unmarshalling, and
            // ShareMemoryMgr can replace the manager in it.
            var memoryMgr0 = new AutoMemoryMgr(this, MemoryPool.Device, runtimeSettings.GPUMemoryModel, 0);
            memoryMgrs = new IMemoryMgr[] { new SmallHeapMgr(this, MemoryPool.Device, 256, memoryMgr0) };

            // Fresh stores replace whatever the context held. ObjectStore maps native addresses
            // back to pinned objects and FunctionStore maps kernel entry pointers back to lambdas;
            // both are consulted when values come back from native code.
            deviceContext.ObjectStore = new ObjectStore<IntPtr, IPinnableObject>();
            deviceContext.FunctionStore = new ObjectStore<IntPtr, QLambdaExpression>();

            unit = new CpuComputationUnit(this, CpuMgr.GetProcessorName());

            // The warning only reports an oversubscribed stream count; it does not cap
            // MaxConcurrentStreams.
            int maxConcurrency = Environment.ProcessorCount;
            if (deviceContext.MaxConcurrentStreams > maxConcurrency)
            {
                int n = deviceContext.MaxConcurrentStreams;
                StdOut.WriteLine("Warning - CPU device: the specified concurrency level {0} is higher than the total number of processor cores {1}!", n, maxConcurrency);
            }

            // Without concurrent kernels, OpenMP gets all cores and otherwise 1 thread; with
            // concurrent kernels, OpenMP splits the cores over the streams. For example 8 cores
            // and 3 streams give 8 / 3 = 2 threads, and 8 cores with 16 streams give 0, which
            // Math.Max raises to 1.
            if (!runtimeSettings.EnableConcurrentKernelExecution)
            {
                if (runtimeSettings.EnableOpenMP)
                {
                    maxThreadsPerBlock = maxConcurrency;
                }
                else
                {
                    maxThreadsPerBlock = 1;
                }
            }
            else
            {
                if (runtimeSettings.EnableOpenMP)
                {
                    maxThreadsPerBlock = Math.Max(1, maxConcurrency / deviceContext.MaxConcurrentStreams);
                }
                else
                {
                    maxThreadsPerBlock = 1;
                }
            }

            // Allocated once and reused by every consumer of SharedMemoryData.
            sharedMemory = new CpuMemChunk(MAX_SHARED_MEMORY);
        }

        /// <seealso cref="IComputationDevice.MaxThreadsPerBlock"/>
        public int MaxThreadsPerBlock { get { return maxThreadsPerBlock; } }

        /// <seealso cref="IComputationDevice.SharedMemoryData"/>
        public ISharedHostMemChunk SharedMemoryData { get { return sharedMemory; } }

        /// <seealso cref="IComputationDevice.NativeInterface"/>
        public NativeInterface NativeInterface
        {
            // Created on first read and cached in the field, which Dispose checks before closing
            // it.
            get { return nativeInterface ?? (nativeInterface = new NativeInterface()); }
        }

        /// <summary>
        /// Device name.
        /// </summary>
        public string Name
        {
            get
            {
                // Chosen from pointer size only: a 4-byte IntPtr means a 32-bit process and is
                // reported as x86, anything else as x64.
                return IntPtr.Size == 4 ? "x86 CPU" : "x64 CPU";
            }
        }

        /// <summary>
        /// <see cref="IComputationDevice.DeviceContext"/>.
        /// </summary>
        public DeviceContext DeviceContext { get { return deviceContext; } }

        /// <summary>
        /// <see cref="IComputationDevice.RuntimeSettings"/>
        /// </summary>
        public RuntimeSettings RuntimeSettings { get { return runtimeSettings; } }

        /// <summary>
        /// Gets all devices of this type
        /// </summary>
        public IEnumerable<IComputationUnit> Units
        {
            get
            {
                // Yields the single unit, so enumeration gives exactly one element.
                yield return unit;
            }
        }

        /// <seealso cref="IComputationDevice.TransferBufferToOpenGL"/>
        public void TransferBufferToOpenGL(uint bufferId, MatrixElemTypeId elemTypeId, UnifiedPtr srcDevicePtr, long srcBytes, IExecutionStream stream)
        {
            // The action runs synchronously on the calling thread and maps whatever buffer is
            // bound to PixelUnpackBuffer in the current GL context, so that binding and a current
            // context are needed before the call.
            var hostToOpenGL_async = new Action(() =>
            {
                var srcHostPtr = ((ISharedHostMemChunk)srcDevicePtr.chunk).GetPointer(srcDevicePtr.offset);
                var dstHostPtr = GL.MapBuffer(BufferTarget.PixelUnpackBuffer, BufferAccess.WriteOnly);
                // The double case passes an element count, srcBytes / sizeof(double), to
                // CpuDspFunc.UnsafeConvertDoubleToFloat; for example 800 source bytes give 100
                // elements. Every other element type is copied byte for byte with the full
                // srcBytes.
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Double:
                        {
                            CpuDspFunc.UnsafeConvertDoubleToFloat(dstHostPtr, srcHostPtr, Utils.ConvertLongToInt(srcBytes / sizeof(double)));
                            break;
                        }
                    default:
                        {
                            Unsafe.UnsafeCopyMemory(dstHostPtr, srcHostPtr, srcBytes);
                            break;
                        }
                }
                // Unmapping returns the written range to GL before the action ends.
                GL.UnmapBuffer(BufferTarget.PixelUnpackBuffer);
            } 
            );
            hostToOpenGL_async();
        }

        /// <seealso cref="IComputationDevice.RegisterOpenGLBuffer(uint)"/>
        public unsafe void RegisterOpenGLBuffer(uint bufferId)
        {
        }

        /// <seealso cref="IComputationDevice.UnregisterOpenGLBuffer(uint)"/>
        public unsafe void UnregisterOpenGLBuffer(uint bufferId)
        {
        }

        /// <seealso cref="IPinnableObject.DevicePool"/>
        public DeviceMemoryPool DevicePool
        {
            get
            {
                // Resolved through ComputationEngine.Current, so the first access must happen
                // while an engine is current.
                if (devicePool == null)
                {
                    devicePool = ComputationEngine.Current.GetDeviceMemoryPool(this, MemoryPool.Device);
                }
                return devicePool; 
            }
        }

        /// <seealso cref="IComputationDevice.LoadModuleFromData"/>
        public IModule LoadModuleFromData(string moduleName, byte[] data, LoadModuleOptions options, DateTime timeStamp)
        {
            // Loading a module from an in-memory image is not supported here; QueryProperty
            // reports SupportsLoadModuleFromData as false to match.
            throw new NotSupportedException();
        }

        /// <seealso cref="IComputationDevice.LoadModuleFromFile"/>
        public IModule LoadModuleFromFile(string moduleName, string fileName, string callingModulePath, LoadModuleOptions options)
        {
            // ResolveNativeModule may rewrite fileName by reference to the resolved path; a null
            // name or a failed resolution raises FileNotFoundException before any library is
            // loaded.
            if (fileName == null || !RuntimeSystem.ResolveNativeModule(ref fileName, callingModulePath))
                throw new FileNotFoundException("Could not find module " + fileName, fileName);

            // The library handle goes into the new CpuModule, whose Unload is reached through
            // UnloadModule.
            IntPtr hModule = CpuMgr.Generic_LoadLibrary(fileName);
            var module = new CpuModule(this, moduleName, hModule);
            return module;
        }

        /// <seealso cref="IComputationDevice.UnloadModule"/>
        public void UnloadModule(IModule module)
        {
            // Only CpuModule instances are accepted; anything else fails the cast with
            // InvalidCastException.
            CpuModule m2 = (CpuModule)module;
            m2.Unload();
        }

        /// <seealso cref="IComputationDevice.AllocateMemoryResource(MemoryPool, long, AllocateMemoryFlags)"/>
        public IMemChunk AllocateMemoryResource(MemoryPool memoryPool, long bytes, AllocateMemoryFlags flags)
        {
            // Only the device pool can be allocated here; any other pool throws.
            if (memoryPool != MemoryPool.Device) 
                throw new NotSupportedException();

            // When the context enables CUDA host pinnable memory, ordinary allocations come from
            // pinnable host memory; requests flagged as dynamic kernel memory never take this
            // branch.
            if (!flags.HasFlag(AllocateMemoryFlags.DynamicKernelMemory) && 
                deviceContext.flags.HasFlag(DeviceContext.Flags.EnableCUDAHostPinnableMemory))
            {
                return new CuHostPinnableMemChunk(bytes, false);
            }

            // Once ShareMemoryMgr has installed a manager whose primary device is another device,
            // allocations are forwarded to that device. memoryMgrs is null after Dispose, and then
            // a plain chunk is returned.
            if (memoryMgrs != null && memoryMgrs[0].PrimaryDevice != this)
            {
                return memoryMgrs[0].PrimaryDevice.AllocateMemoryResource(memoryPool, bytes, flags);
            }
            else
            {
                return new CpuMemChunk(bytes);
            }
        }

        /// <seealso cref="IComputationDevice.EstimateAvailableMemory(MemoryPool)"/>
        public long EstimateAvailableMemory(MemoryPool memoryPool)
        {
            // Only the device pool reports memory, as the free system memory; any other pool
            // reports 0 bytes.
            if (memoryPool == MemoryPool.Device)
            {
                return CpuMgr.GetAvailableSystemMemory();
            }
            else
            {
                return 0;
            }
        }

        /// <seealso cref="IComputationDevice.GetMemoryManagers"/>
        public IMemoryMgr[] GetMemoryManagers()
        {
            // Returns the live array, so a later ShareMemoryMgr shows through the returned
            // reference.
            return memoryMgrs;
        }

        /// <seealso cref="IComputationDevice.CalculateLayout(DataLayout)"/>
        public FormattedLayout CalculateLayout(DataLayout layout)
        {
            // Layout is delegated to the managed device, so CPU kernels see the same element
            // layout as managed code.
            return ComputationEngine.Current.ManagedDevice.CalculateLayout(layout, false);
        }
        
        /// <seealso cref="IComputationDevice.CopyFromHost(UnifiedPtr, UnifiedPtr, long, IExecutionStream)"/>
        public void CopyFromHost(UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
        {
            // Zero-length copies return before any work is created or enqueued.
            if (bytes == 0) return;

            var hostToHost_async = new Action(() =>
            {
                // The source must be a ManagedMemBlock and the destination a shared host chunk;
                // each cast throws InvalidCastException otherwise.
                var src = (ManagedMemBlock)srcPtr.chunk;
                var dstHostPtr = ((ISharedHostMemChunk)dstPtr.chunk).GetPointer(dstPtr.offset);

                // Marshal.Copy takes element indices, so the byte offset and byte count are
                // divided by the element size; for example offset 12 and 40 bytes of a float[]
                // copy 10 floats starting at index 3.
                var srcFlt32Vec = src.obj as float[];
                if (srcFlt32Vec != null)
                {
                    Marshal.Copy(srcFlt32Vec, Utils.ConvertLongToInt(srcPtr.offset) / 4, dstHostPtr, (int)bytes/4);
                    return;
                }

                var srcFlt64Vec = src.obj as double[];
                if (srcFlt64Vec != null)
                {
                    Marshal.Copy(srcFlt64Vec, Utils.ConvertLongToInt(srcPtr.offset) / 8, dstHostPtr, (int)bytes / 8);
                    return;
                }

                // Any other backing object is locked to obtain a pointer and copied byte for byte;
                // the finally block unlocks it even if the copy throws.
                try
                {
                    src.Lock();
                    var srcHostPtr = src.GetPointer();
                    Unsafe.UnsafeCopyMemory(dstHostPtr, srcHostPtr, bytes);
                }
                finally
                {
                    src.Unlock();
                }
            });

            // With no stream the copy runs now; with a stream it runs later, so both pointers must
            // stay valid until the stream has executed it.
            if (stream == null)
            {
                hostToHost_async();
            }
            else
            {
                stream.EnqueueOperation(hostToHost_async);
            }
        }

        /// <seealso cref="IComputationDevice.CopyToHost(UnifiedPtr, UnifiedPtr, long, IExecutionStream)"/>
        public void CopyToHost(UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
        {
            if (bytes == 0) return;

            var hostToHost_async = new Action(() =>
            {
                var dst = (ManagedMemBlock)dstPtr.chunk;
                // The destination is locked only if the caller has not already locked it, and
                // unlocked only in that case, so a lock held by the caller survives the copy.
                bool locked = dst.IsLocked();
                if (!locked) dst.Lock();
                try
                {
                    var dstHostPtr = dst.GetPointer();
                    Unsafe.UnsafeCopyMemory(dstHostPtr, ((ISharedHostMemChunk)srcPtr.chunk).GetPointer(srcPtr.offset), bytes);
                }
                finally
                {
                    if (!locked) dst.Unlock();
                }
            } );

            if (stream == null)
            {
                hostToHost_async();
            }
            else
            {
                stream.EnqueueOperation(hostToHost_async);
            }
        }
        
        /// <seealso cref="IComputationDevice.CopyToDevice(UnifiedPtr, IComputationDevice, UnifiedPtr, long, IExecutionStream)"/>
        public void CopyToDevice(UnifiedPtr srcPtr, IComputationDevice dstDevice, UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
        {
            // Only copies within this same device are accepted; the check runs before any work is
            // queued, so the error surfaces on the calling thread.
            if (dstDevice != this)
            {
                throw new InvalidOperationException(String.Format("Memory copy between {0} and {1} is currently not supported!", Name, dstDevice.Name));
            }

            var hostToHost_async = new Action(() =>
            {
                // Both sides are host memory, so the copy is a raw memory copy between the two
                // resolved pointers.
                Unsafe.UnsafeCopyMemory(((ISharedHostMemChunk)dstPtr.chunk).GetPointer(dstPtr.offset), ((ISharedHostMemChunk)srcPtr.chunk).GetPointer(srcPtr.offset), bytes);
            } );

            if (stream == null)
            {
                hostToHost_async();
            }
            else
            {
                stream.EnqueueOperation(hostToHost_async);
            }

        }

        /// <seealso cref="IComputationDevice.CopyFromDevice(IComputationDevice, UnifiedPtr, UnifiedPtr, long, IExecutionStream)"/>
        public void CopyFromDevice(IComputationDevice srcDevice, UnifiedPtr srcPtr, UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
        {
            // Copies from other devices are not supported; SupportsCopyToDevice likewise answers
            // true only for this device in the To direction.
            throw new NotSupportedException();
        }

        /// <seealso cref="IComputationDevice.SupportsCopyToDevice(IComputationDevice, CopyDirections)"/>
        public bool SupportsCopyToDevice(IComputationDevice dstDevice, CopyDirections direction)
        {
            return dstDevice == this && direction == CopyDirections.To;
        }

        /// <seealso cref="IComputationDevice.MultiCopyFromHost"/>
        public unsafe void MultiCopyFromHost(UnifiedPtr srcPtr, UnifiedPtr[] dstPtrs, long[] bytes, int alignment, IExecutionStream stream)
        {
            var hostToHost_async = new Action(() =>
            {
                // The source object is cast to byte[] and copied from directly, so the
                // ManagedMemBlock must wrap a byte array.
                var src = (ManagedMemBlock)srcPtr.chunk;
                var srcHostOffset = srcPtr.offset;
                var srcHostPtr = (byte[])src.obj;
                
                // Blocks sit one after another in the source: after each block the offset advances
                // by its length and passes through Utils.AlignOffset with the given alignment
                // before the next block is read. Each destination is a separate chunk starting at
                // its own offset.
                for (int i=0; i<bytes.Length; i++)
                {
                    var dstHostPtr = ((ISharedHostMemChunk)dstPtrs[i].chunk).GetPointer(dstPtrs[i].offset);
                    Marshal.Copy(srcHostPtr, Utils.ConvertLongToInt(srcHostOffset), dstHostPtr, Utils.ConvertLongToInt(bytes[i]) );

                    srcHostOffset += bytes[i];
                    srcHostOffset = Utils.AlignOffset(srcHostOffset, alignment);
                }

            } );

            if (stream == null)
            {
                hostToHost_async();
            }
            else
            {
                stream.EnqueueOperation(hostToHost_async);
            }
        }

        /// <seealso cref="IComputationDevice.MultiCopyToHost"/>
        public void MultiCopyToHost(UnifiedPtr[] srcPtrs, UnifiedPtr dstPtr, long[] bytes, int alignment, IExecutionStream stream)
        {
            var hostToHost_async = new Action(() =>
            {
                // Gathers separate source chunks into one byte[] destination, advancing and
                // realigning the destination offset after each block with the same scheme as
                // MultiCopyFromHost.
                var dst = (ManagedMemBlock)dstPtr.chunk;
                var dstHostOffset = dstPtr.offset;
                var dstHostPtr = (byte[])dst.obj;

                for (int i = 0; i < bytes.Length; i++)
                {
                    var srcHostPtr = ((ISharedHostMemChunk)srcPtrs[i].chunk).GetPointer(srcPtrs[i].offset);
                    Marshal.Copy(srcHostPtr, dstHostPtr, Utils.ConvertLongToInt(dstHostOffset), bytes[i].LongToInt() );

                    dstHostOffset += bytes[i];
                    dstHostOffset = Utils.AlignOffset(dstHostOffset, alignment);
                }

            });

            if (stream == null)
            {
                hostToHost_async();
            }
            else
            {
                stream.EnqueueOperation(hostToHost_async);
            }
        }
        /// <seealso cref="IComputationDevice.SupportsCopyToDevice(IComputationDevice, MemoryPool, UnifiedPtr, CopyDirections)"/>
        public bool SupportsCopyToDevice(IComputationDevice dstDevice, MemoryPool dstPool, UnifiedPtr srcPtr, CopyDirections direction)
        {
            return SupportsCopyToDevice(dstDevice, direction); 
        }
        
        /// <seealso cref="IComputationDevice.ZeroMemory(UnifiedPtr, long, IExecutionStream)"/>
        public void ZeroMemory(UnifiedPtr dstPtr, long bytes, IExecutionStream stream)
        {
            // The byte count is converted to int for the fill, and the destination must be a
            // shared host chunk.
            var memzero_async = new Action(() =>
            {
                var dstHostPtr = ((ISharedHostMemChunk)dstPtr.chunk).GetPointer(dstPtr.offset);
                Unsafe.UnsafeZeroMemory(dstHostPtr, Utils.ConvertLongToInt(bytes));
            } );

            if (stream == null)
            {
                memzero_async();
            }
            else
            {
                stream.EnqueueOperation(memzero_async);
            }
        }

        /// <seealso cref="IComputationDevice.CreateExecutionStream"/>
        public IExecutionStream CreateExecutionStream(IComputationUnit unit, int id)
        {
            // Every created stream is kept in the device list with an extra reference; Dispose
            // releases that reference, and SynchronizeHost waits on the streams in this list.
            var cpuComputationUnit = (CpuComputationUnit)unit;
            var stream = new CpuExecutionStream(cpuComputationUnit, id);
            streams.Add(stream);
            stream.Addref();
            return stream;
        }

        /// <seealso cref="IComputationDevice.SynchronizeHost"/>
        public void SynchronizeHost()
        {
            // When kernels are not executed concurrently, synchronization returns at once without
            // touching the streams.
            if (!runtimeSettings.EnableConcurrentKernelExecution)
            {
                return;
            }

            ComputationEngine.Log(LogMsg.ExecutionFlow, "Host synchronization");
            var waitEvents = new List<WaitHandle>();
            // Streams that return no wait event are skipped; only the events obtained are waited
            // on and closed.
            foreach (var stream in streams)
            {
                var ev = stream.GetWaitEvent();
                if (ev != null)
                {
                    waitEvents.Add(ev);
                }
            }
            if (waitEvents.Count > 0)
            {
                // On an STA thread each event is waited on in turn instead of through WaitAll;
                // either way the method returns only after every collected event is signalled.
                if (!isSTAThread)
                {
                    WaitHandle.WaitAll(waitEvents.ToArray());
                }
                else
                {
                    foreach (var ev in waitEvents)
                    {
                        ev.WaitOne();
                    }
                }
                // Events are closed after the wait, so this method disposes each event that
                // GetWaitEvent handed out.
                foreach (var ev in waitEvents) ev.Close();
            }
        }

        /// <seealso cref="IComputationDevice.CreateKernelLaunchParams"/>
        public IKernelLaunchParams CreateKernelLaunchParams(IComputeKernel kernel, FunctionDescriptor fd, IComputationUnit unit)
        {
            // Unit and kernel must be this device's CPU types, as both are cast.
            return new CpuKernelLaunchParams(this, (CpuComputationUnit)unit, (CpuComputeKernel)kernel, fd);
        }

        /// <seealso cref="IComputationDevice.LaunchKernel"/>
        public void LaunchKernel(IKernelLaunchParams _params, IExecutionStream _stream, Action<IKernelLaunchParams, Exception> callbackFunction)
        {
            // A null stream runs the kernel synchronously on the calling thread; otherwise the
            // same steps are wrapped in an action and queued on the stream, and the callback then
            // runs when the stream executes that action.
            var @params = (CpuKernelLaunchParams)_params;
            var stream = (CpuExecutionStream)_stream;
            if (stream == null)
            {
                ComputationEngine.Log(LogMsg.KernelLaunches, "CPU device: launch kernel {0} (module {1}) async=False", _params.kernel.Name, _params.kernel.DeclaringModule);

                Exception callbackException = null;
                object m;
                bool hasErrors = false;
                try
                {
                    // Kernels are invoked through reflection as static methods. Native faults
                    // arrive as SEHException, and managed exceptions thrown inside the kernel
                    // arrive wrapped in TargetInvocationException, whose inner exception is passed
                    // on. Other exception types are not caught here.
                    m = @params.nativeMethod.Invoke(null, @params.args);
                }
                catch (SEHException ex)
                {
                    m = null;
                    hasErrors = true;
                    callbackException = ex;
                }
                catch (TargetInvocationException ex)
                {
                    m = null;
                    hasErrors = true;
                    callbackException = ex.InnerException;
                }
                // CheckErrors runs after a fault or whenever the descriptor carries the CheckError
                // flag, and is told whether a fault happened.
                if (hasErrors || ((@params.functionDescriptor.flags & FunctionFlags.CheckError) > 0))
                {
                    @params.CheckErrors(hasErrors);
                }
                // Return values are unmarshalled before the callback, so the callback can read
                // retVals; the exception caught above, or null, is its second argument.
                @params.retVals = GetKernelReturnValues(@params, m);

                var callbackHandler = callbackFunction;
                if (callbackHandler != null)
                {
                    callbackHandler(@params, callbackException);
                }
            }
            else
            {
                // Same sequence as the synchronous path, executed later by the stream; the shared
                // params object gets its retVals when the stream runs the action.
                var launchWork = new Action(() =>
                {
                    ComputationEngine.Log(LogMsg.KernelLaunches, "CPU device: launch kernel {0} (module {1}) async=True stream={2}", _params.kernel.Name, _params.kernel.DeclaringModule, _stream.Id);

                    Exception callbackException = null;
                    object m;
                    bool hasErrors = false;
                    try
                    {
                        m = @params.nativeMethod.Invoke( null, @params.args);
                    }
                    catch (SEHException ex)
                    {
                        m = null;
                        hasErrors = true;
                        callbackException = ex;
                    }
                    catch (TargetInvocationException ex)
                    {
                        m = null;
                        hasErrors = true;
                        callbackException = ex.InnerException;
                    }
                    if (hasErrors || ((@params.functionDescriptor.flags & FunctionFlags.CheckError) > 0))
                    {
                        @params.CheckErrors(hasErrors);
                    }
                    @params.retVals = GetKernelReturnValues(@params, m);

                    var callbackHandler = callbackFunction;
                    if (callbackHandler != null)
                    {
                        callbackHandler(@params, callbackException);
                    }
                });
                stream.EnqueueOperation(launchWork);
            }
        }

        private QValue[] GetKernelReturnValues(CpuKernelLaunchParams @params, object ret)
        {
            // Builds the engine's result list: empty for macros, kernels and functions without
            // outputs, one value for a single scalar output, and one value per returned array
            // element otherwise.
            var fd = @params.functionDescriptor;
            QValue[] retVals;

            // Macros and kernels never return values, whatever their out-arguments declare (the
            // outputs of a kernel are read from its closure).
            if (@params.functionDescriptor.functionType == FunctionTypes.Macro || fd.functionType == FunctionTypes.KernelFunction)
            {
                retVals = new QValue[0];
            }
            else if (fd.outArgs.Length == 0)
            {
                retVals = new QValue[0];
            }
            else if (fd.outArgs.Length == 1 && fd.outArgs[0].type.typeSpec == QValue.Types.QVT_SCALAR)
            {
                retVals = new QValue[1];
                retVals[0] = UnmarshalReturnValue(ret, fd.outArgs[0]);
            }
            else
            {
                // Otherwise the invocation returned an object array whose entries are paired with
                // outArgs by index. Two or more results are folded into one QMultiVarRef, so for
                // two outputs the caller gets an array of length 1 holding both.
                var retValues = (object[])ret;
                retVals = new QValue[retValues.Length];
                for (int i = 0; i < retValues.Length; ++i)
                {
                    retVals[i] = UnmarshalReturnValue(retValues[i], fd.outArgs[i]);
                }
                if (retVals.Length > 1)
                    retVals = new QValue[] { new QMultiVarRef(retVals) };
            }
            return retVals;
        }
        private QValue UnmarshalReturnValue(object ret, ArgumentDecl decl)
        {
            // Picks the conversion from the declared type id: scalars are unboxed, fixed-size
            // vectors are copied into new matrices, and vec, mat, cube, ncube and pointer typed
            // objects are resolved by their native address.
            switch (decl.typeId)
            { 
                case KTypeId.iscalar:
                    if ((decl.type.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_DefaultPrecision)
                    {
                        // Unboxing with (int) needs the object to be exactly a boxed int, which is
                        // what the default integer precision returns. Explicit precisions (e.g.
                        // unsigned outputs) go through Convert.ToInt32 instead, which throws
                        // OverflowException for values above int.MaxValue.
                        return new QValue((int)ret); //allow automatic casting here!
                    }
                    else 
                    {
                        return new QValue(Convert.ToInt32(ret));
                    }

                // The box must hold exactly the .NET type that matches the configured precision;
                // unboxing as another type throws InvalidCastException.
                case KTypeId.scalar:
                    if (scalarType == ScalarTypes.Single)
                        return new QValue((float)ret);
                    else if (scalarType == ScalarTypes.Half)
                        return new QValue((HalfFloat)ret);
                    else
                        return new QValue((double)ret);

                // Complex outputs follow the same precision rule, unboxing FltComplex,
                // HalfFltComplex or Complex.
                case KTypeId.cscalar:
                    if (scalarType == ScalarTypes.Single)
                        return new QValue((FltComplex)ret);
                    else if (scalarType == ScalarTypes.Half)
                        return new QValue((HalfFltComplex)ret);
                    else
                        return new QValue((Complex)ret);

                // Fixed-size vectors arrive by value, so they are pinned and copied into a new
                // matrix; without a fixed size the shape is one row of typeLength elements, for
                // example a length of 4 gives a 1 by 4 matrix.
                case KTypeId.vecX:
                    {
                        var result = new HyMatrix(ComputationEngine.Current,
                        nativeScalarType, null, ElemMaxDims.None, decl.type.fixedMatrixSize ?? new[] { 1, decl.type.typeLength.Value });
                        result.BeginWrite();
                        // Pinning keeps the boxed vector in place while its address is read; the
                        // handle is freed after the copy.
                        var hSrc = GCHandle.Alloc(ret, GCHandleType.Pinned);
                        if (scalarType == ScalarTypes.Single)
                        {
                            // For SinglePrecision scalar type the actual native type is the same as standard .NET float type
                            // so we can use the Marshalling API.
                            Marshal.Copy(hSrc.AddrOfPinnedObject(), (float[])result.raw, 0, result.numel.LongToInt());
                        }
                        else if (scalarType == ScalarTypes.Double)
                        {
                            // For DoublePrecision scalar type the actual native type is the same as standard .NET double type
                            // so we can use the Marshalling API.
                            Marshal.Copy(hSrc.AddrOfPinnedObject(), (double[])result.raw, 0, result.numel.LongToInt());
                        }
                        else
                        {
                            // For other scalar types we need to copy memory manually because the unmanaged native type
                            // may have a different memory layout than the one that is used for the contents of HyMatrix.raw object.
                            var hDst = GCHandle.Alloc(result.raw, GCHandleType.Pinned);
                            // The byte count is element size times element count; for example 4
                            // elements of an 8-byte type copy 32 bytes.
                            Unsafe.UnsafeCopyMemory(hDst.AddrOfPinnedObject(), hSrc.AddrOfPinnedObject(), Marshal.SizeOf(result.elemType) * result.numel);
                            hDst.Free();
                        }
                        hSrc.Free();
                        return new QValue(QValue.Types.QVT_MATRIX, result);
                    }
                case KTypeId.cvecX:
                    {
                        // Complex vectors use the same shape rule as vecX but always copy raw
                        // bytes between two pinned handles.
                        var result = new HyComplexMatrix(ComputationEngine.Current, null, decl.type.fixedMatrixSize ?? new[] { 1, decl.type.typeLength.Value });
                        result.BeginWrite();
                        var hSrc = GCHandle.Alloc(ret, GCHandleType.Pinned);
                        var hDst = GCHandle.Alloc(result.raw, GCHandleType.Pinned);
                        // For complex matrices we always need to copy memory manually because the unmanaged native type
                        // may have a different memory layout than the one that is used for the contents of HyMatrix.raw object.
                        Unsafe.UnsafeCopyMemory(hDst.AddrOfPinnedObject(), hSrc.AddrOfPinnedObject(), Marshal.SizeOf(result.elemType) * result.numel);
                        hDst.Free();
                        hSrc.Free();
                        return new QValue(QValue.Types.QVT_COMPLEXMATRIX, result);
                    }
                case KTypeId.ivecX:
                    {
                        // Integer vectors are copied into a new int array that becomes the matrix
                        // data, shaped 1 by len unless a fixed size is declared.
                        var len = decl.type.typeLength.Value;
                        var rawDims = new int[len];
                        var hSrc = GCHandle.Alloc(ret, GCHandleType.Pinned);
                        Marshal.Copy(hSrc.AddrOfPinnedObject(), rawDims, 0, rawDims.Length);
                        hSrc.Free();
                        var result = new HyMatrix(ComputationEngine.Current, typeof(int), rawDims, ElemMaxDims.None, decl.type.fixedMatrixSize ?? new[] { 1, len });
                        return new QValue(QValue.Types.QVT_MATRIX, result);
                    }
                case KTypeId.vec:
                    {
                        // The vector carries a raw pointer and a length. A pointer known to the
                        // ObjectStore reuses that matrix and adds a reference for the returned
                        // QValue. Otherwise a matrix of length dim1 is allocated and initialised
                        // from the pointer through memory manager 0, which requires the pointer to
                        // lie in dynamic kernel memory.
                        var ret2 = (FastMethodInvoker.MarshallableVector)ret;
                        var chunk = (ObjectStore<IntPtr, IPinnableObject>)deviceContext.ObjectStore;
                        var result = chunk.Lookup(ret2.ptr) as HyMatrix;

                        if (result == null)
                        {
                            var type = decl.type.GetElementType().GetRawType(runtimeSettings.TypeEnvironment, false);
                            var computationalEngine = ComputationEngine.Current;

                            result = (HyMatrix)computationalEngine.MatrixFactory.Alloc(
                                        AllocationFlags.None,
                                        type,
                                        new ElemMaxDims(decl.type.GetMaxElemDims()),
                                        new int[] { ret2.dim1 }
                                        );

                            var ptr = RawToUnifiedPointer(ret2.ptr);
                            result.InitializeDeviceResourcesForDeviceFromPtr(computationalEngine, this, memoryMgrs[0].Id, ptr);
                        }
                        else
                        {
                            result.Addref();
                        }

                        return new QValue(QValue.Types.QVT_MATRIX, result);
                    }
                case KTypeId.mat:
                    {
                        // Same lookup-or-bind scheme as vec, with dim1 by dim2 as the shape.
                        var ret2 = (FastMethodInvoker.MarshallableMatrix)ret;
                        var chunk = (ObjectStore<IntPtr, IPinnableObject>)deviceContext.ObjectStore;
                        var result = chunk.Lookup(ret2.ptr) as HyMatrix;

                        if (result == null)
                        {
                            var type = decl.type.GetElementType().GetRawType(runtimeSettings.TypeEnvironment, false);
                            var computationalEngine = ComputationEngine.Current;

                            result = (HyMatrix)computationalEngine.MatrixFactory.Alloc(
                                        AllocationFlags.None,
                                        type,
                                        new ElemMaxDims(decl.type.GetMaxElemDims()),
                                        new int[] { ret2.dim1, ret2.dim2 }
                                        );

                            var ptr = RawToUnifiedPointer(ret2.ptr);
                            result.InitializeDeviceResourcesForDeviceFromPtr(computationalEngine, this, memoryMgrs[0].Id, ptr);
                        }
                        else
                        {
                            result.Addref();
                        }

                        return new QValue(QValue.Types.QVT_MATRIX, result);
                    }
                case KTypeId.cube:
                    {
                        // Same scheme again, with three dimensions.
                        var ret2 = (FastMethodInvoker.MarshallableCube)ret;
                        var chunk = (ObjectStore<IntPtr, IPinnableObject>)deviceContext.ObjectStore;
                        var result = chunk.Lookup(ret2.ptr) as HyMatrix;

                        if (result == null)
                        {
                            var type = decl.type.GetElementType().GetRawType(runtimeSettings.TypeEnvironment, false);
                            var computationalEngine = ComputationEngine.Current;

                            result = (HyMatrix)computationalEngine.MatrixFactory.Alloc(
                                        AllocationFlags.None,
                                        type,
                                        new ElemMaxDims(decl.type.GetMaxElemDims()),
                                        new int[] { ret2.dim1, ret2.dim2, ret2.dim3 }
                                        );

                            var ptr = RawToUnifiedPointer(ret2.ptr);
                            result.InitializeDeviceResourcesForDeviceFromPtr(computationalEngine, this, memoryMgrs[0].Id, ptr);
                        }
                        else
                        {
                            result.Addref();
                        }
                        return new QValue(QValue.Types.QVT_MATRIX, result);
                    }
                case KTypeId.ncube:
                    {
                        // Dimensions and pointer of an n-dimensional cube are read through
                        // FastMethodInvoker helpers for max_dims dimensions, then resolved like
                        // the fixed-rank cases.
                        var dims = FastMethodInvoker.CubeTypeGetDimensions(ret, decl.type.max_dims);
                        var ptr = FastMethodInvoker.CubeTypeGetPointer(ret);

                        var chunk = (ObjectStore<IntPtr, IPinnableObject>)deviceContext.ObjectStore;
                        var result = chunk.Lookup(ptr) as HyMatrix;

                        if (result == null)
                        {
                            var type = decl.type.GetElementType().GetRawType(runtimeSettings.TypeEnvironment, false);
                            var computationalEngine = ComputationEngine.Current;

                            result = (HyMatrix)computationalEngine.MatrixFactory.Alloc(
                                        AllocationFlags.None,
                                        type,
                                        new ElemMaxDims(decl.type.GetMaxElemDims()),
                                        dims);

                            var unifiedPtr = RawToUnifiedPointer(ptr);
                            result.InitializeDeviceResourcesForDeviceFromPtr(computationalEngine, this, memoryMgrs[0].Id, unifiedPtr);
                        }

                        else
                        {
                            result.Addref();
                        }
                        return new QValue(QValue.Types.QVT_MATRIX, result);
                    }
                case KTypeId.typed_object:
                    // A pointer output resolves to a known HyStruct, which gains a reference, or
                    // to a new instance initialised from the pointer; a zero pointer gives a
                    // typed-object QValue holding null. A struct returned by value is rebuilt from
                    // the raw value instead.
                    if (decl.type.IsPointer)
                    {
                        var chunk = (ObjectStore<IntPtr, IPinnableObject>)deviceContext.ObjectStore;
                        HyStruct result = chunk.Lookup((IntPtr)ret) as HyStruct;
                        var rawPtr = (IntPtr)ret;
                        if (result != null)
                        {
                            result.Addref();
                        }
                        else if (rawPtr != IntPtr.Zero)
                        {
                            var computationalEngine = ComputationEngine.Current;
                            result = decl.type.GetTypedObjectInfo().CreateInstance<HyStruct>(computationalEngine, true);
                            var ptr = RawToUnifiedPointer(rawPtr);
                            result.InitializeDeviceResourcesForDeviceFromPtr(computationalEngine, this, memoryMgrs[0].Id, ptr);
                        }
                        return new QValue(QValue.Types.QVT_TYPEDOBJECT, result);
                    }
                    else
                    {
                        return (QValue)decl.type.GetTypedObjectInfo().CreateInstanceFromRaw(ret, true);
                    }
                case KTypeId.@object:
                    // This goes through the NativeInterface property, which creates the native
                    // interface on first access.
                    return NativeInterface.UnmarshalObjValue(ret);

                // Type ids without a case here are not supported as kernel outputs.
                default:
                    throw new NotImplementedException();
            }
        }

        private static byte[] GetBytes(UnifiedPtr unifiedPtr)
        {
            // Resolves the unified pointer to its host address before encoding it.
            return GetBytes(UnifiedPointerToRaw(unifiedPtr));
        }
        private static byte[] GetBytes(IntPtr ptr)
        {
            // Encodes the address in 4 or 8 bytes to match the process pointer size, in the byte
            // order BitConverter uses on this machine.
            if (IntPtr.Size == 4)
            {
                return BitConverter.GetBytes(ptr.ToInt32());
            }
            else
            {
                return BitConverter.GetBytes(ptr.ToInt64());
            }
        }

        /// <seealso cref="IComputationDevice.MarshalPointer(QValue)"/>
        public byte[] MarshalPointer(QValue value)
        {
            // Builds the byte image of a pointer argument for a kernel. Matrices, scalars and
            // structs give the host address of their memory in the device pool, and null objects
            // give a zero pointer. Lambdas give the entry pointer of their compiled kernel.
            byte[] pointer;
            // Reading DevicePool here also resolves and caches it on first use.
            DeviceMemoryPool memPool = DevicePool;
            switch (value.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_SCALAR:
                    {
                        var val = (IPinnableObject)value.value;
                        if (val == null)
                        {
                            pointer = GetBytes(IntPtr.Zero);
                        }
                        else
                        {
                            pointer = GetBytes(val.GetUnifiedPointer(memPool));
                        }
                    }
                    break;
                case QValue.Types.QVT_TYPEDOBJECT:
                    {
                        var val = (HyStruct)value.value;
                        if (val == null)
                        {
                            pointer = GetBytes(IntPtr.Zero);
                        }
                        else
                        {
                            pointer = GetBytes(val.GetUnifiedPointer(memPool));
                        }
                    }
                    break;
                // The kernel pointer is also registered in FunctionStore, so the same pointer read
                // back by UnmarshalPointer maps to this lambda.
                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    {
                        var val = (QLambdaExpression)value.value;
                        var ptr = GetFunctionPointerForLambda(val);
                        pointer = GetBytes(ptr);
                    }
                    break;
                default:
                    throw new NotImplementedException();
            }
            return pointer;
        }

        /// <seealso cref="IComputationDevice.MarshalPointer(UnifiedPtr)"/>
        public byte[] MarshalPointer(UnifiedPtr ptr)
        {
            // A null unified pointer is encoded as the zero address rather than resolved through
            // its chunk.
            if (ptr.IsNull)
            {
                return GetBytes(IntPtr.Zero);
            }
            else
            {
                return GetBytes(ptr);
            }
        }
        
        /// <seealso cref="IComputationDevice.GetFunctionPointerForLambda(QLambdaExpression)"/>
        public IntPtr GetFunctionPointerForLambda(QLambdaExpression lambda)
        {
            // Finds the compiled kernel by module and symbol name through the current engine, then
            // records the pointer-to-lambda pair in FunctionStore on each call.
            var targetFunInfo = lambda.functionDescriptor;
            var kernel = (CpuComputeKernel)ComputationEngine.Current.FindKernel(this, targetFunInfo.declaring_module, targetFunInfo.symbol_name);
            var ptr = kernel.Pointer;

            deviceContext.FunctionStore.Add(ptr, lambda);

            return ptr;
        }

        /// <seealso cref="IComputationDevice.UnmarshalPointer"/>
        public QValue UnmarshalPointer(MemorySpan<byte> src, long offset, QTypeInfo type, HashSet<IPinnableObject> createList)
        {
            // Reads a pointer-sized value at offset in src and rebuilds the engine value it refers
            // to; newly created objects go into createList, so the caller can tell them from
            // existing ones.
            var rawPtr = src.ReadIntPtr(offset);
            // For numeric types a zero pointer yields an empty value instead of null. Matrices and
            // scalars get a new matrix whose dimension array is one 0, from new int[1], and
            // complex matrices likewise. Other types give a QValue holding null.
            if (rawPtr == IntPtr.Zero)// NULL-pointer
            {
                switch (type.typeSpec)
                { 
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_SCALAR:
                        {
                            var computationalEngine = ComputationEngine.Current;
                            var mat = computationalEngine.MatrixFactory.Alloc(
                                    AllocationFlags.None,
                                    type.GetRawType(computationalEngine.TypeEnvironment, false),
                                    new ElemMaxDims(type.max_dims),
                                    new int[1]
                                );
                            return mat;
                        }
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        {
                            var computationalEngine = ComputationEngine.Current;
                            var mat =
                                computationalEngine.MatrixFactory.CAlloc(
                                    AllocationFlags.None,
                                    nativeComplexType,
                                    new int[1]
                                );
                            return mat;
                        }
                    default:
                        return new QValue(type.typeSpec, null);
                }
            }
            else if (type.typeSpec == QValue.Types.QVT_LAMBDAEXPRESSION)
            {
                // Lambda pointers come back through FunctionStore, filled by
                // GetFunctionPointerForLambda.
                var value = (QLambdaExpression)deviceContext.FunctionStore.Lookup(rawPtr);
                return value;
            }
            else
            {
                // A known address returns the existing object without adding a reference and
                // without entering createList; only objects created below are listed.
                var chunk = (ObjectStore<IntPtr, IPinnableObject>)deviceContext.ObjectStore;
                var value = chunk.Lookup(rawPtr);
                if (value == null)
                {
                    // New objects are initialised from memory inside dynamic kernel memory through
                    // memory manager 0; an address outside that range throws in
                    // RawToUnifiedPointer.
                    var unifiedPtr = RawToUnifiedPointer(rawPtr);

                    var engine = ComputationEngine.Current;
                    var memPoolId = memoryMgrs[0].Id;

                    switch (type.typeSpec)
                    {
                        case QValue.Types.QVT_TYPEDOBJECT:
                            {
                                value = type.GetTypedObjectInfo().CreateInstance<HyStruct>(engine, true);
                                ((IPinnable)value).InitializeDeviceResourcesForDeviceFromPtr(engine, this, memPoolId, unifiedPtr);
                                break;
                            }
                        case QValue.Types.QVT_MATRIX:
                            {
                                // Plain matrices use the native scalar type and the dimensions
                                // stored right after the pointer; scalar-typed pointers use the
                                // declared raw type and max_dims as well.
                                value = (HyMatrix)engine.MatrixFactory.Alloc(
                                    AllocationFlags.None,
                                    nativeScalarType,
                                    UnmarshalMatrixDims(src, offset, type.max_dims)
                                );
                                ((IPinnable)value).InitializeDeviceResourcesForDeviceFromPtr(engine, this, memPoolId, unifiedPtr);
                                break;
                            }
                        case QValue.Types.QVT_SCALAR:
                            {
                                value = (HyMatrix)engine.MatrixFactory.Alloc(
                                    AllocationFlags.None,
                                    type.GetRawType(engine.TypeEnvironment, false),
                                    new ElemMaxDims(type.max_dims),
                                    UnmarshalMatrixDims(src, offset, type.max_dims)
                                );
                                ((IPinnable)value).InitializeDeviceResourcesForDeviceFromPtr(engine, this, memPoolId, unifiedPtr);
                                break;
                            }
                        case QValue.Types.QVT_COMPLEXMATRIX:
                            {
                                value = (HyComplexMatrix)engine.MatrixFactory.CAlloc(
                                    AllocationFlags.None,
                                    nativeComplexType,
                                    UnmarshalMatrixDims(src, offset, type.max_dims)
                                );
                                ((IPinnable)value).InitializeDeviceResourcesForDeviceFromPtr(engine, this, memPoolId, unifiedPtr);
                                break;
                            }
                        default:
                            throw new NotImplementedException(String.Format("Unmarshalling an object of type '{0}' from dynamic kernel memory is not implemented yet", type.ToString()));
                    }

                    createList.Add(value);
                }
                return new QValue(type.typeSpec, value);
            }
        }

        private static int[] UnmarshalMatrixDims(MemorySpan<byte> src, long offset, int max_dims)
        {
            // Dimension words follow the pointer in the source record; for a 64-bit process with
            // offset 16 and max_dims 3, the dimensions are read as int32 values at 24, 28 and 32.
            offset += IntPtr.Size;
            int[] dims = new int[max_dims];
            for (int i = 0; i < max_dims; ++i)
            {
                dims[i] = src.ReadInt32(offset + i * sizeof(int));
            }
            return dims;
        }

        internal static IntPtr UnifiedPointerToRaw(UnifiedPtr unifiedPtr)
        {
            // Resolves the host address of offset within the chunk; the chunk must implement
            // ISharedHostMemChunk or the cast throws.
            return ((ISharedHostMemChunk)unifiedPtr.chunk).GetPointer(unifiedPtr.offset);
        }

        object IComputationDevice.UnifiedPointerToRaw(UnifiedPtr ptr)
        {
            // Interface form of the same conversion, returning the address boxed as an object.
            return UnifiedPointerToRaw(ptr);
        }

        private UnifiedPtr RawToUnifiedPointer(IntPtr rawPtr)
        {
            // Only addresses inside this device's dynamic kernel memory allocator map back, from
            // the address of alloc.data up to but excluding that of alloc.upper. With data at 4096
            // and upper at 8192, address 4160 gives offset 64 in the allocator's chunk. Address
            // 8192, any address outside the range, or a missing allocator throws
            // ArgumentException.
            var alloc = this.deviceContext.DynKernelMemoryMgr.GetAllocator(this);
            if (alloc != null)
            {
                var startRaw = UnifiedPointerToRaw(alloc.data);
                var endRaw = UnifiedPointerToRaw(alloc.upper);
                if (rawPtr.ToInt64() >= startRaw.ToInt64() && rawPtr.ToInt64() < endRaw.ToInt64())
                {
                    long offset = rawPtr.ToInt64() - startRaw.ToInt64();
                    return new UnifiedPtr(alloc, alloc.chunk, offset);
                }
            }
            throw new ArgumentException("CPU device: [internal error] invalid pointer passed to RawToUnifiedPointer!");
        }

        internal void ShareMemoryMgr(IMemoryMgr memoryMgr)
        {
            // The previous slot-0 manager is disposed before the shared one takes its place, so
            // the old manager must not be used afterwards; Dispose of this device later disposes
            // the shared manager as well.
            memoryMgrs[0].Dispose();
            memoryMgrs[0] = memoryMgr;
        }

        private string GetModuleExtension()
        {
            // The suffix combines pointer width, the scalar suffix of the type environment and the
            // platform library extension. A 64-bit Unix process gives ".64", then the scalar
            // suffix, then ".so". Any platform other than macOS and Unix gets ".dll".
            var platform = RuntimeSystem.Platform;

            string extension = IntPtr.Size == 4 ? ".32" : ".64";
            extension += runtimeSettings.TypeEnvironment.ScalarSuffix;
            switch (platform)
            {
                case RuntimeSystem.Platforms.MacOS:
                    extension += ".dylib";
                    break;
                case RuntimeSystem.Platforms.Unix:
                    extension += ".so";
                    break;
                default:
                    extension += ".dll";
                    break;
            }
            return extension;
        }

        /// <seealso cref="IComputationDevice.QueryProperty"/>
        public bool QueryProperty(DeviceProperties caps, QueryPropertyArgs arg)
        {
            // Reports capabilities as a boolean; for two properties it also writes a value into
            // arg, which must then be the matching PropertyVal type or the cast throws. Unknown
            // properties return false.
            bool method_exists = false;
            switch (caps)
            {
                case DeviceProperties.SupportsLoadModule:
                    method_exists = true;
                    break;
                case DeviceProperties.SupportsLoadModuleFromData:
                    method_exists = false;
                    break;
                case DeviceProperties.SupportsPointerMarshalling:
                    method_exists = true;
                    break;
                case DeviceProperties.SupportsKernelDynMemory:
                    method_exists = true;
                    break;
                case DeviceProperties.SupportsZeroMemory:
                    method_exists = true;
                    break;
                case DeviceProperties.ModuleExtension:
                    ((PropertyVal<string>)arg).val = GetModuleExtension();
                    method_exists = true;
                    break;
                case DeviceProperties.SupportsOpenGLInterop:
                    method_exists = true;
                    break;
                // A new CpuFFTProvider is created on every query of this property, using the
                // current engine and the device pool.
                case DeviceProperties.SupportsFFTAccelerator:
                    ((PropertyVal<IFFTProvider>)arg).val = new CpuFFTProvider(ComputationEngine.Current, DevicePool);
                    method_exists = true;
                    break;
                 default:
                    break;
            }
            return method_exists;
        }

        /// <summary>
        /// See <see cref="IComputationDevice.Dispose"/>.
        /// </summary>
        public void Dispose()
        {
            // Teardown runs once; later calls do nothing. The native interface is closed first,
            // then the stream references from CreateExecutionStream are released, then the
            // context, memory managers and shared memory are disposed and their fields cleared, so
            // members that use them cannot run afterwards.
            if (!isDisposed)
            {
                if (nativeInterface != null)
                {
                    nativeInterface.Close();
                    nativeInterface = null;
                }
                foreach (var stream in streams)
                {
                    stream.Release();
                }
                streams.Clear();
                deviceContext.Dispose();
                deviceContext = null;
                foreach (var mm in memoryMgrs)
                {
                    mm.Dispose();
                }
                memoryMgrs = null;
                isDisposed = true;
                sharedMemory.Dispose();
                sharedMemory = null;
            }
        }
    }
}
