/*
 * Wraps each command operation (kernel launch, library call, memory copy, stream synchronization)
 * with profiler calls. Each override first stores the command type, byte count, device ids and
 * dependencies in fields. It then calls BeforeLaunch to get a profiler event id, runs the base
 * operation, and calls AfterLaunch. AfterLaunch either calls OnCompleted at once or queues it on
 * the stream. OnCompleted reads those fields, picks the IHyperionProfiler overloads when the
 * profiler implements that interface, and writes a log line. Only the first OnCompleted call
 * reports anything.
 */
using System;
using System.Linq;
using System.Diagnostics;
using OpenTK.Graphics.OpenGL;

namespace Quasar.HyperionEngine.DataFlow
{
    using Quasar.Computations;
    using Quasar.HyperionEngine.Utility;
    using Quasar.Profiler;
    using Quasar.TypeSystem;

    /// <summary>
    /// A command that issues to the command queue assiciated with the specified execution stream
    /// </summary>
    public sealed class ProfiledCommand
        : Command
    {
        /// <summary>
        /// Receives every start, timing and end call; it is set once in the constructor.
        /// </summary>
        private readonly ProfilerBase profiler;
        /// <summary>
        /// Each operation sets this before BeforeLaunch. In async mode OnCompleted ORs in the Async
        /// bit, then switches on the type with that bit masked off.
        /// </summary>
        private GPUCommandTypes commandType;
        /// <summary>
        /// Starts at 100. BeginLibCall never recalculates it, so library calls report this value
        /// unless an earlier LaunchKernel overwrote it.
        /// </summary>
        private float occupancy = 100;
        /// <summary>
        /// Only the copy methods set this. Kernel launches and synchronizations log whatever value
        /// it already holds, 0 on a fresh command.
        /// </summary>
        private long nBytes;
        /// <summary>
        /// Filled by GpuProfilingStart in BeforeLaunch, and used as the key in every later profiler
        /// call for this command.
        /// </summary>
        private int id;
        /// <summary>
        /// The source and destination ids from GetDeviceId. They are passed only to the
        /// IHyperionProfiler memory overload.
        /// </summary>
        private int deviceIdFrom;
        private int deviceIdTo;
        /// <summary>
        /// Set only by SynchronizeStream; its stream id is reported as the waiting side of the
        /// synchronization.
        /// </summary>
        private IExecutionStream waitingStream;
        private int maxBlocksPerSM;
        /// <summary>
        /// Set at the very end of OnCompleted, so a call that throws before then leaves it false.
        /// </summary>
        private bool onCompletedCalled = false;
        /// <summary>
        /// Pairs of oid and read/write mode, handed to the end-of-operation profiler calls.
        /// </summary>
        private DependencyInfo[] dependencies;
        /// <summary>
        /// Stays 0 unless the stream ran the operation queued by BeforeLaunch; OnCompleted treats 0
        /// as "no start captured".
        /// </summary>
        long startTicks;

        /// <summary>
        /// Completed events are polled before this command adds new profiling work to the queue.
        /// </summary>
        public ProfiledCommand(ProfilerBase profiler, ComputationEngine engine, IComputationDevice device, params Pin[] pins) : base(engine, device, pins)
        {
            this.commandQueue.PollCompletedEvents();
            this.profiler = profiler;
        }

        /// <summary>
        /// Dependencies and launch parameters are captured before BeforeLaunch because OnCompleted
        /// reports them, possibly later from the stream.
        /// </summary>
        public override void LaunchKernel(IKernelLaunchParams @params, Action<IKernelLaunchParams, Exception> callback = null)
        {
            this.commandType = GPUCommandTypes.KernelLaunch;
            // One entry per pin in items, holding that pin's oid and read/write mode.
            this.dependencies = this.items.Map(pin => new DependencyInfo(pin.Oid, pin.ReadWriteMode));
            // Stored so that OnCompleted can later read the kernel name, module, dimensions and
            // shared memory size.
            kernelLaunchParams = @params;

            this.BeforeLaunch();
            // Dimensions go out as six values, grid first and then block. For example, grid 4x2x1
            // with block 256x1x1 gives {4,2,1,256,1,1}. A null shared memory size is sent as 0,
            // and the 3D flag is true only when ndims is 3.
            this.profiler.GpuProfilingBeginKernelLaunch(
                this.id,
                this.kernelLaunchParams.kernel.Name,
                this.kernelLaunchParams.kernel.DeclaringModule,
                 new[] { 
                    this.kernelLaunchParams.griddim1, 
                    this.kernelLaunchParams.griddim2, 
                    this.kernelLaunchParams.griddim3, 
                    this.kernelLaunchParams.blkdim1, 
                    this.kernelLaunchParams.blkdim2, 
                    this.kernelLaunchParams.blkdim3 
                }, 
                this.kernelLaunchParams.sharedMemSize ?? 0,
                this.kernelLaunchParams.ndims == 3);

            // The callback is passed through unchanged, so it fires under the base class's rules,
            // separately from the profiler's completion reporting.
            base.LaunchKernel(@params, callback);
            // Occupancy is only known after the launch; OnCompleted reads it, so AfterLaunch must
            // follow this call.
            this.kernelLaunchParams.CalculateOccupancy(out this.occupancy, out this.maxBlocksPerSM);
            this.AfterLaunch();
        }

        public override void BeginLibCall(string moduleName, string functionName)
        {
            // Library calls reuse the KernelLaunch type, so OnCompleted reports them through the
            // kernel path using the placeholder kernel.
            this.commandType = GPUCommandTypes.KernelLaunch;
            // The placeholder starts with all dimensions 0, ndims 0 and sharedMemSize null. It is
            // therefore reported with null block dims, zero shared memory and a false 3D flag.
            kernelLaunchParams = new KernelLaunchParams(moduleName, functionName);
            // No GpuProfilingBeginKernelLaunch call is made for library calls. Nothing is reported
            // until EndLibCall runs AfterLaunch.
            this.BeforeLaunch();
        }

        public override void EndLibCall()
        {
            // Must follow BeginLibCall on the same command; otherwise no completion is reported
            // for the library call.
            this.AfterLaunch();
        }

        /// <summary>
        /// In async mode the start time is taken when the stream reaches this point, not at issue;
        /// startTicks stays 0 otherwise.
        /// </summary>
        private void BeforeLaunch()
        {
            // The device is set both here and inside the queued operation, so each timing read
            // happens with this command's device current.
            var timer = profiler.EventTimer as HyEventTimer;
            if (timer != null) timer.SetCurrentDevice(this.device);
            // Assigns the event id before any operation is issued, so AfterLaunch and OnCompleted
            // always have an id to report.
            this.profiler.GpuProfilingStart(out this.id);
            if (this.asyncMode && this.stream != null)
                this.stream.EnqueueOperation(() =>
                {
                    if (timer != null) timer.SetCurrentDevice(this.device);
                    // This stream-side tick count becomes the start time that OnCompleted passes
                    // to GpuProfilingSetEventTimes.
                    this.startTicks = this.profiler.Ticks();
                });
        }

        static int GetDeviceId(IComputationDevice device)
        {
            // Device ids here are shifted down by one and clamped at 0, e.g. context id 2 gives 1,
            // and 0 gives 0.
            return System.Math.Max(0, device.DeviceContext.deviceId - 1);
        }

        public override void CopyHostToDevice(UnifiedPtr fromPtr, UnifiedPtr toPtr, long bytes, IExecutionStream stream, IPinnable owner)
        {
            this.commandType = GPUCommandTypes.MemoryTransferHostToDevice;
            this.nBytes = bytes;
            // Device ids come from each pointer's allocator and its primary device.
            this.deviceIdFrom = GetDeviceId(fromPtr.allocator.PrimaryDevice);
            this.deviceIdTo = GetDeviceId(toPtr.allocator.PrimaryDevice);

            // Every single-buffer copy records the owner's oid as ReadWrite, whatever the
            // direction of the copy.
            this.dependencies = new[] { new DependencyInfo(owner.GetOid(), ReadWriteModes.ReadWrite) };

            // The order is BeforeLaunch, then the base copy, then AfterLaunch. The id must exist
            // before AfterLaunch can report it, and in async mode the start capture is queued
            // ahead of the completion report.
            BeforeLaunch();
            base.CopyHostToDevice(fromPtr, toPtr, bytes, stream, owner);
            AfterLaunch();
        }

        public override void CopyDeviceToHost(UnifiedPtr fromPtr, UnifiedPtr toPtr, long bytes, IExecutionStream stream, IPinnable owner)
        {
            this.commandType = GPUCommandTypes.MemoryTransferDeviceToHost;
            this.nBytes = bytes;
            this.deviceIdFrom = GetDeviceId(fromPtr.allocator.PrimaryDevice);
            this.deviceIdTo = GetDeviceId(toPtr.allocator.PrimaryDevice);
            this.dependencies = new[] { new DependencyInfo(owner.GetOid(), ReadWriteModes.ReadWrite) };

            BeforeLaunch();
            base.CopyDeviceToHost(fromPtr, toPtr, bytes, stream, owner);
            AfterLaunch();
        }

        /// <summary>
        /// dstDevice is used only by the base call; both reported ids come from the pointers'
        /// allocators.
        /// </summary>
        public override void CopyDeviceToDevice(UnifiedPtr src, IComputationDevice dstDevice, UnifiedPtr dst, long bytes, IExecutionStream stream, IPinnable owner)
        {
            this.commandType = GPUCommandTypes.MemoryTransferDeviceToDevice;
            this.nBytes = bytes;
            this.deviceIdFrom = GetDeviceId(src.allocator.PrimaryDevice);
            this.deviceIdTo = GetDeviceId(dst.allocator.PrimaryDevice);
            this.dependencies = new[] { new DependencyInfo(owner.GetOid(), ReadWriteModes.ReadWrite) };

            BeforeLaunch();
            base.CopyDeviceToDevice(src, dstDevice, dst, bytes, stream, owner);
            AfterLaunch();
        }

        /// <summary>
        /// srcDevice is used only by the base call; the reported source id still comes from src's
        /// allocator.
        /// </summary>
        public override void CopyDeviceToDevice(IComputationDevice srcDevice, UnifiedPtr src, UnifiedPtr dst, long bytes, IExecutionStream stream, IPinnable owner)
        {
            this.commandType = GPUCommandTypes.MemoryTransferDeviceToDevice;
            this.nBytes = bytes;
            this.deviceIdFrom = GetDeviceId(src.allocator.PrimaryDevice);
            this.deviceIdTo = GetDeviceId(dst.allocator.PrimaryDevice);
            this.dependencies = new[] { new DependencyInfo(owner.GetOid(), ReadWriteModes.ReadWrite) };


            BeforeLaunch();
            base.CopyDeviceToDevice(srcDevice, src, dst, bytes, stream, owner);
            AfterLaunch();
        }

        /// <summary>
        /// Bytes are summed across all parts, and the device ids come from the first source only;
        /// no dependencies are set for multi copies.
        /// </summary>
        public override void MultiCopyDeviceToHost(UnifiedPtr[] srcPtrs, UnifiedPtr dstPtr, long[] bytes, int alignment, IExecutionStream stream)
        {
            this.commandType = GPUCommandTypes.MemoryTransferDeviceToHost;
            // For example, parts of {100, 200, 50} bytes give nBytes 350.
            this.nBytes = bytes.Sum();
            this.deviceIdFrom = GetDeviceId(srcPtrs[0].allocator.PrimaryDevice);
            this.deviceIdTo = GetDeviceId(dstPtr.allocator.PrimaryDevice);


            BeforeLaunch();
            base.MultiCopyDeviceToHost(srcPtrs, dstPtr, bytes, alignment, stream);
            AfterLaunch();
        }

        public override void MultiCopyHostToDevice(UnifiedPtr srcPtr, UnifiedPtr[] dstPtrs, long[] bytes, int alignment, IExecutionStream stream)
        {
            this.commandType = GPUCommandTypes.MemoryTransferHostToDevice;
            this.nBytes = bytes.Sum();
            this.deviceIdFrom = GetDeviceId(srcPtr.allocator.PrimaryDevice);
            // The destination id is taken from dstPtrs[0] alone, even when the parts go to several
            // pointers.
            this.deviceIdTo = GetDeviceId(dstPtrs[0].allocator.PrimaryDevice);

            BeforeLaunch();
            base.MultiCopyHostToDevice(srcPtr, dstPtrs, bytes, alignment, stream);
            AfterLaunch();
        }

        protected override void SynchronizeStream(IExecutionStream waitingStream)
        {
            // Sets no bytes or dependencies, so the synchronization report carries only stream
            // ids.
            this.commandType = GPUCommandTypes.DeviceSynchronization;
            this.waitingStream = waitingStream;
            this.BeforeLaunch();
            base.SynchronizeStream(waitingStream);
            this.AfterLaunch();
        }

        /// <summary>
        /// Synchronous commands report at once; async ones report when the stream runs the queued
        /// operation, and nothing is reported with no stream.
        /// </summary>
        private void AfterLaunch()
        {
            if (!this.asyncMode)
                OnCompleted(null);
            else if (this.stream != null)
                this.stream.EnqueueOperation(() => OnCompleted(this.stream));
        }

        DeviceStreamId GetStreamId(IExecutionStream stream)
        {
            // Sync ids are offset by the device context id minus one, async without a stream uses
            // Async, and user streams add their stream id.
            var streamId = !this.asyncMode ? DeviceStreamId.DeviceSyncStream + this.device.DeviceContext.deviceId - 1 : (stream == null ? DeviceStreamId.DefaultStream : DeviceStreamId.UserStream1 + stream.Id);
            // For example, a synchronous command on device context 2 gets DeviceSyncStream + 1,
            // and an async command on a stream with Id 3 gets UserStream1 + 3.
            return (DeviceStreamId)streamId;
        }

        protected override void OnCompleted(IExecutionStream stream)
        {
            // OnCompleted may be reached more than once; only the first call reports to the
            // profiler.
            if (this.onCompletedCalled)
                return;

            // stream is null when called from the synchronous path and is the command's stream
            // when run from the queue.
            var streamId = GetStreamId(stream);

            if (asyncMode)
            {
                // AsyncEvent is a flag bit on the command type and is masked off before the switch
                // and in the log.
                commandType |= GPUCommandTypes.Async;
                // Event times are overwritten only when BeforeLaunch's queued start capture
                // actually ran.
                if (startTicks > 0)
                {
                    // Read now as the end time, because this code runs on the stream after the
                    // operation.
                    var realTicks = this.profiler.Ticks();
                    this.profiler.GpuProfilingSetEventTimes(this.id, startTicks, realTicks);
                }
            }

            switch (this.commandType & ~GPUCommandTypes.Async)
            {
                case GPUCommandTypes.KernelLaunch:
                    // All-zero grid dimensions, as in library calls, are reported as null block
                    // dims.
                    var blockDims = (this.kernelLaunchParams.griddim1 | this.kernelLaunchParams.griddim2 | this.kernelLaunchParams.griddim3) != 0 ?
                        new[] { 
                            this.kernelLaunchParams.griddim1, 
                            this.kernelLaunchParams.griddim2, 
                            this.kernelLaunchParams.griddim3,
                            this.kernelLaunchParams.blkdim1, 
                            this.kernelLaunchParams.blkdim2, 
                            this.kernelLaunchParams.blkdim3 
                            } : null;
                    // Hyperion profilers take the device pair or skip the 3D flag; other profilers
                    // get the base overloads.
                    var hyperionProfiler = this.profiler as Quasar.Profiler.IHyperionProfiler;
                    if (hyperionProfiler != null)
                    {
                        // This overload omits the 3D flag that the base profiler overload takes.
                        hyperionProfiler.GpuProfilingEndKernelLaunch(
                            this.id, 
                            this.commandType, 
                            streamId, 
                            this.kernelLaunchParams.sharedMemSize ?? 0, 
                            blockDims, 
                            this.occupancy, 
                            this.kernelLaunchParams.kernel.DeclaringModule,
                            this.kernelLaunchParams.kernel.Name, 
                            this.dependencies);
                    }
                    else
                    {
                        this.profiler.GpuProfilingEndKernelLaunch(
                            this.id,
                            this.commandType,
                            streamId,
                            this.kernelLaunchParams.sharedMemSize ?? 0,
                            blockDims,
                            this.kernelLaunchParams.ndims == 3,
                            this.occupancy,
                            this.kernelLaunchParams.kernel.DeclaringModule,
                            this.kernelLaunchParams.kernel.Name, 
                            this.dependencies);
                    }
                    break;
                case GPUCommandTypes.MemoryTransferDeviceToHost:
                case GPUCommandTypes.MemoryTransferDeviceToDevice:
                case GPUCommandTypes.MemoryTransferHostToDevice:
                    // The same variable is reused; the cast is repeated because this case does not
                    // run the kernel branch.
                    hyperionProfiler = this.profiler as Quasar.Profiler.IHyperionProfiler;
                    if (hyperionProfiler != null)
                        hyperionProfiler.GpuProfilingEndMemoryOperation(this.id, this.commandType, streamId, this.deviceIdFrom, this.deviceIdTo, this.nBytes, 0, null, this.dependencies);
                    else
                        this.profiler.GpuProfilingEndMemoryOperation(this.id, this.commandType, streamId, this.nBytes, 0, null, this.dependencies);
                    break;
                case GPUCommandTypes.DeviceSynchronization:
                    // The waiting stream's id uses the same rules as this command's own stream.
                    // The waiting side is passed first, then this command's stream.
                    this.profiler.GpuProfilingEndSynchronization(this.id, this.commandType, GetStreamId(this.waitingStream), streamId, null);
                    break;
                default:
                    // An unexpected type breaks into an attached debugger; afterwards the log line
                    // still runs and the flag is still set.
                    Debugger.Break();
                    break;
            }

            long t1, t2;
            // Times are read back by id, so they reflect any values set by
            // GpuProfilingSetEventTimes above.
            this.profiler.GpuProfilingGetEventTimes(this.id, out t1, out t2);
            // Times are divided by 10 for the log.
            ComputationEngine.Log(LogMsg.Profiler, "Command {0} start: {1} duration: {2} type: {3} bytes: {4}", this.ToString(), t1/10.0, (t2 - t1)/10.0, this.commandType & ~GPUCommandTypes.Async, this.nBytes);
            this.onCompletedCalled = true;
        }

        /// <summary>
        /// Placeholder kernel naming a library function so library calls can pass through the
        /// kernel reporting path.
        /// </summary>
        private sealed class Kernel : IComputeKernel
        {
            public string DeclaringModule { get; set; }
            public string Name { get; set; }

            /// <summary>
            /// Both methods return fixed values rather than querying any device.
            /// </summary>
            public int GetMaxThreadsPerBlock(IComputationUnit unit)
            {
                return 1;
            }

            public int GetNumRegisters(IComputationUnit unit)
            {
                return 0;
            }

            public bool IsPrimeFunction
            {
                get { return false; }
            }
        }

        /// <summary>
        /// Launch parameters for library calls; all setters are no-ops and occupancy is fixed at
        /// 100 with one block per SM.
        /// </summary>
        private sealed class KernelLaunchParams : IKernelLaunchParams
        {
            public KernelLaunchParams(string moduleName, string kernelName)
            {
                // The constructor only sets kernel; targetUnit is never assigned and stays null.
                this.kernel = new Kernel() { DeclaringModule = moduleName, Name = kernelName };
            }

            public IComputeKernel kernel { get; private set; }

            public IComputationUnit targetUnit { get; private set; }

            public QValue[] retVals
            {
                get { return null; }
            }

            /// <summary>
            /// The dimensions default to 0. SetGridDims and SetBlockDims ignore their arguments, so
            /// the values change only if these properties are set directly.
            /// </summary>
            public int griddim1 { get; set; }
            public int griddim2 { get; set; }
            public int griddim3 { get; set; }

            public int blkdim1 { get; set; }
            public int blkdim2 { get; set; }
            public int blkdim3 { get; set; }

            /// <summary>
            /// The default 0 makes the 3D flag false in both profiler calls.
            /// </summary>
            public int ndims { get; set; }

            /// <summary>
            /// Left null, which the reporting code turns into 0.
            /// </summary>
            public int? sharedMemSize { get; set; }

            public void SetGridDims(int griddim1, int griddim2, int griddim3) { }
            public void SetBlockDims(int blkdim1, int blkdim2, int blkdim3) { }
            public void SetArg(int argIndex, double value) { }
            public void SetArg(int argIndex, int value) { }
            public void SetArg(int argIndex, Computations.Math.Complex value) { }
            public void SetArg(int argIndex, int[] dims, Computations.Math.Matrix value) { }
            public void SetArg(int argIndex, int[] dims, Computations.Math.ComplexMatrix value) { }
            public void SetArg(int argIndex, float[] value) { }
            public void SetArg(int argIndex, double[] value) { }
            public void SetArg(int argIndex, Computations.Math.HalfFloat[] value) { }
            public void SetArg(int argIndex, int[] value) { }
            public void SetArg(int argIndex, Quasar.HyperionEngine.DataStructures.HyStruct structPtr) { }
            public void SetArg(int argIndex, QLambdaExpression lambdaExpr) { }
            public void SetArg(int argIndex, Computations.Math.FltComplex[] value) { }
            public void SetArg(int argIndex, Computations.Math.Complex[] value) { }
            public void SetArg(int argIndex, UnifiedPtr value) { }
            public void SetArg(int argIndex, QValue param) { }
            public void SetArg(int argIndex, object obj, Type type) { }
            public void SetArgCount(int count) { }
            /// <summary>
            /// Fixed results: occupancy 100 and one block per SM.
            /// </summary>
            public void CalculateOccupancy(out float occupancy, out int maxBlocksPerSM) { occupancy = 100; maxBlocksPerSM = 1; }

            /// <summary>
            /// The texture and constant memory setters also keep nothing.
            /// </summary>
            public void SetArgTextureParams(string argName, AccessModifiers accessModifiers, IPinnableObject pinnable, Quasar.HyperionEngine.MemoryResourceMgr.DeviceMemoryPool dmp, int numDims) { }
            public void SetArgConstMem(string argName, IPinnableObject pinnable, Quasar.HyperionEngine.MemoryResourceMgr.DeviceMemoryPool dmp) { }



            /// <summary>
            /// The remaining array overloads ignore their input like the other SetArg methods.
            /// </summary>
            public void SetArg(int argIndex, sbyte[] value)
            {
            }

            public void SetArg(int argIndex, byte[] value)
            {
            }

            public void SetArg(int argIndex, short[] value)
            {
            }

            public void SetArg(int argIndex, ushort[] value)
            {
            }

            public void SetArg(int argIndex, uint[] value)
            {
            }

            public void SetArg(int argIndex, long[] value)
            {
            }

            public void SetArg(int argIndex, ulong[] value)
            {
            }

            public void SetArg(int argIndex, Computations.Math.HalfFltComplex[] value)
            {
            }
        }

    }

}
