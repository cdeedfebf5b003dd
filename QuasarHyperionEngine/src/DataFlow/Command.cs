/*
 * Models one unit of device work, either a copy or a kernel launch, together with the pins it
 * touches, the launched commands it must wait for and the execution stream it runs on. In async
 * mode each operation registers the command with the device's CommandQueue and adopts or picks a
 * stream. It may reuse a dependency's stream or dequeue a private one from the device context, and
 * it adds a reference that Completed later releases through Dispose. In synchronous mode the work
 * runs with a null stream and the command is marked completed at once. When the last reference
 * goes, pins are released with their recorded modes, an owned stream returns to the pool and the
 * command leaves the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GASS.CUDA;
using GASS.CUDA.Types;
using Quasar.Computations;
using Quasar.HyperionEngine.Devices.CUDA;
using Quasar.HyperionEngine.Devices.OpenCL;
using QValue = Quasar.Computations.QValue;

namespace Quasar.HyperionEngine.DataFlow
{
    /// <summary>
    /// The debugger shows the queue-assigned id, the current stream and whether that stream is
    /// owned by this command.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("CMD {cmdId} {stream} {isPrivateStream}")]
    public class Command : ICommand, IDisposable
    {
        // caller specified data
        protected IKernelLaunchParams kernelLaunchParams;
        protected IComputationDevice device;
        
        /// <summary>
        /// Pins this command touches; readWriteMode holds the mode of the pin at the same index and
        /// Dispose walks both lists together, so they are always appended in pairs.
        /// </summary>
        protected List<Pin> items = new List<Pin>();
        protected List<ReadWriteModes> readWriteMode = new List<ReadWriteModes>();

        /// <summary>
        /// Null until an operation assigns a stream, and reset to null by Completed and Dispose; in
        /// synchronous mode it stays null.
        /// </summary>
        internal IExecutionStream stream;

        /// <summary>
        /// Assigned by CommandQueue.Add on launch; ids start at 1 per queue, so 0 means not yet
        /// registered.
        /// </summary>
        protected int cmdId;
        protected bool blockShapeSet;

        protected bool isLaunched;
        protected bool isCompleted;
        /// <summary>
        /// True when this command dequeued the stream itself and so must enqueue it back on
        /// completion or disposal; streams borrowed from a dependency or passed in by a caller are
        /// never returned by this command.
        /// </summary>
        protected bool isPrivateStream;

        protected bool pinningDone;

        protected CommandQueue commandQueue;

        /// <summary>
        /// Starts at 1 for the creator; every async operation adds one that Completed releases
        /// through Dispose, and teardown happens only when the count reaches zero.
        /// </summary>
        protected int refCount = 1;
        protected ComputationEngine engine;

        /// <summary>
        /// When false, every operation runs with a null stream and marks the command completed
        /// before returning.
        /// </summary>
        protected bool asyncMode = true;

        protected int isAddingPin = 0;
        
        /// <summary>
        /// Launched commands that hold a written pin used here; GetExecutionStream prunes finished
        /// ones and uses the rest to choose or synchronize its stream.
        /// </summary>
        protected HashSet<Command> dependentCmds = new HashSet<Command>();

        public Command(ComputationEngine engine, IComputationDevice device) 
        {
            this.engine = engine;
            this.device = device;
            commandQueue = device.DeviceContext.commandQueue;
            // Async execution needs both the engine setting and a device context that reports at
            // least one concurrent stream.
            asyncMode = engine.RuntimeSettings.EnableConcurrentKernelExecution && device.DeviceContext.MaxConcurrentStreams > 0;
            pinningDone = !asyncMode;
        }

        public Command(ComputationEngine engine, IComputationDevice device, params Pin[] pins) : this(engine, device) 
        {
            foreach (var pin in pins)
            {
                this.Add(pin, MemoryPool.Device);
            }
        }

        public IComputationDevice Device
        {
            get { return device; }
        }

        public void Add(Pin pin, MemoryPool pool)
        {
            this.items.Add(pin);
            // Example: a pin with MarkDirty true and NoCopy false gets Write|Read, while one with
            // MarkDirty false and NoCopy true gets no flags.
            this.readWriteMode.Add((pin.MarkDirty ? ReadWriteModes.Write : 0) | (!pin.NoCopy ? ReadWriteModes.Read : 0));

            // The loop starts at the last index, so only the pin just appended is visited.
            for (var i = this.items.Count -1; i < this.items.Count; i++)
            {
                pin = this.items[i];
                // Dependencies are taken only from pins whose own mode includes Write; each
                // launched command other than this one is added once, and if this command already
                // has a stream, that stream is made to wait for it at once.
                if (pin.Cmds.Count > 0 && (pin.ReadWriteMode & ReadWriteModes.Write)>0)
                {
                    var cmds = pin.Cmds.ToArray();
                    foreach (var cmd in cmds)
                    {
                        if (cmd.isLaunched && cmd != this && !dependentCmds.Contains(cmd))
                        {
                            dependentCmds.Add(cmd);
                            if (this.stream != null)
                            {
                                cmd.WaitForCommandCompletion(this.stream);
                            }
                        }
                    }
                }
                // The pin is applied to this command only after the scan over the commands it
                // already holds.
                pin.Apply(this.engine, this, pool);
            }
        }

        void ICommand.Add(IPin pin)
        {
            // The cast throws InvalidCastException for any IPin that is not a Pin.Wrapper.
            var p = (Pin.Wrapper)pin;
            this.Add(p.pin, p.devMemPool.Pool);
        }

        /// <summary>
        /// Returns the CUstream for CUDA, the stream's wait events for OpenCL, or null for other
        /// pointer types or stream kinds; the call may assign a stream through GetExecutionStream.
        /// </summary>
        object ICommand.GetStream(PointerTypes pointerType)
        {
            if (pointerType == PointerTypes.CUDADevicePointer)
            {
                var cuStream = this.GetExecutionStream() as Quasar.HyperionEngine.Devices.CUDA.CuExecutionStream;
                if (cuStream != null)
                    return (CUstream)cuStream;
            }
            else if (pointerType == PointerTypes.OpenCLPointer)
            {
                var clStream = this.GetExecutionStream() as Quasar.HyperionEngine.Devices.OpenCL.ClExecutionStream;
                if (clStream != null)
                    return clStream.GetWaitEvents();
            }
            return null;
        }


        /// <summary>
        /// Each extra reference needs a matching Dispose call before the pins are released.
        /// </summary>
        public void Addref()
        {
            this.refCount++;
        }

        public bool IsLaunched
        {
            get { return this.isLaunched; }
        }

        public bool IsCompleted
        {
            get { return this.isCompleted; }
        }

        public bool IsAsync
        {
            get
            {
                return this.asyncMode;
            }
        }

        /// <summary>
        /// Uses &lt;= 0 because Dispose keeps decrementing past zero on extra calls.
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                return this.refCount <= 0;
            }
        }

        /// <summary>
        /// The command is queued before any copy is issued; in async mode a null stream makes the
        /// command pick its own, while a given stream is adopted without ownership.
        /// </summary>
        public virtual void CopyDeviceToHost(UnifiedPtr fromPtr, UnifiedPtr toPtr, long bytes, IExecutionStream stream, IPinnable owner)
        {
            this.InternalLaunch();
            if (!asyncMode)
            {
                this.device.CopyToHost(fromPtr, toPtr, bytes, null);
                this.isCompleted = true;
                return;
            }
            else
            {
                if (stream == null)
                {
                    this.stream = stream = this.GetExecutionStream();
                }
                else
                {
                    this.SetNonPrivateStream(stream);
                }
                // This reference is released by Completed, so the command stays alive until the
                // copy is known to be finished.
                refCount++;

                // When the stream runs on another device's unit, a temporary command supplies a
                // stream of this device. That stream first waits for the caller's stream, the copy
                // runs on it, the caller's stream then waits for it, and this command switches to
                // it so later waits target the stream that carries the copy.
                if (stream.Unit.Device == this.device)
                {
                    this.device.CopyToHost(fromPtr, toPtr, bytes, this.stream);
                }
                else
                {
                    using (var cmd = new Command(engine, this.device))
                    {
                        var copyStream = cmd.GetExecutionStream();
                        copyStream.SynchronizeToStream(stream);
                        this.device.CopyToHost(fromPtr, toPtr, bytes, copyStream);
                        stream.SynchronizeToStream(copyStream);
                        SetNonPrivateStream(copyStream);
                    }
                }
            }
        }

        /// <summary>
        /// Switching to a different stream clears isPrivateStream, so a stream this command did not
        /// dequeue is never enqueued back; passing the current stream keeps ownership unchanged.
        /// </summary>
        private void SetNonPrivateStream(IExecutionStream stream)
        {
            if (this.stream != stream)
            {
                this.stream = stream;
                this.isPrivateStream = false;
            }
        }

        /// <summary>
        /// Appending to the queue may first block on the oldest command when the queue is full.
        /// </summary>
        private void InternalLaunch()
        {
            cmdId = this.commandQueue.Add(this);
            this.isLaunched = true;
        }

        /// <summary>
        /// Unlike CopyDeviceToHost there is no fallback for a null stream, so in async mode the
        /// caller must pass one.
        /// </summary>
        public virtual void CopyHostToDevice(UnifiedPtr fromPtr, UnifiedPtr toPtr, long bytes, IExecutionStream stream, IPinnable owner)
        {
            this.InternalLaunch();

            if (!asyncMode)
            {
                this.device.CopyFromHost(fromPtr, toPtr, bytes, null);
                this.isCompleted = true;
            }
            else
            {
                this.SetNonPrivateStream(stream);
                refCount++;

                if (stream.Unit.Device == this.device)
                {
                    this.device.CopyFromHost(fromPtr, toPtr, bytes, stream);
                }
                else
                {
                    using (var cmd = new Command(engine, this.device))
                    {
                        var copyStream = cmd.GetExecutionStream();
                        copyStream.SynchronizeToStream(stream);
                        this.device.CopyFromHost(fromPtr, toPtr, bytes, copyStream);
                        stream.SynchronizeToStream(copyStream);
                        SetNonPrivateStream(copyStream);
                    }
                }
            }
        }

        /// <summary>
        /// Copies from this device to dstDevice, choosing or bridging the stream as
        /// CopyDeviceToHost does.
        /// </summary>
        public virtual void CopyDeviceToDevice(UnifiedPtr src, IComputationDevice dstDevice, UnifiedPtr dst, long bytes, IExecutionStream stream, IPinnable owner)
        {
            this.InternalLaunch();

            if (!asyncMode)
            {
                this.device.CopyToDevice(src, dstDevice, dst, bytes, null);
                this.isCompleted = true;
            }
            else
            {
                if (stream == null)
                {
                    this.stream = stream = this.GetExecutionStream();
                }
                else
                {
                    this.SetNonPrivateStream(stream);
                }
                refCount++;

                if (stream.Unit.Device == this.device)
                {
                    this.device.CopyToDevice(src, dstDevice, dst, bytes, stream);
                }
                else
                {
                    using (var cmd = new Command(engine, this.device))
                    {
                        var copyStream = cmd.GetExecutionStream();
                        copyStream.SynchronizeToStream(stream);
                        this.device.CopyToDevice(src, dstDevice, dst, bytes, copyStream);
                        stream.SynchronizeToStream(copyStream);
                        SetNonPrivateStream(copyStream);
                    }
                }
            }
        }

        /// <summary>
        /// Copies from srcDevice into this device directly on the given stream, which must be
        /// non-null in async mode; no cross-device bridging happens here.
        /// </summary>
        public virtual void CopyDeviceToDevice(IComputationDevice srcDevice, UnifiedPtr src, UnifiedPtr dst, long bytes, IExecutionStream stream, IPinnable owner)
        {
            this.InternalLaunch();

            if (!asyncMode)
            {
                this.device.CopyFromDevice(srcDevice, src, dst, bytes, null);
                this.isCompleted = true;
            }
            else
            {

                this.SetNonPrivateStream(stream);
                refCount++;
                this.device.CopyFromDevice(srcDevice, src, dst, bytes, stream);
            }
        }

        /// <summary>
        /// In async mode the given stream must be non-null; it is adopted without ownership and
        /// used as is.
        /// </summary>
        public virtual void MultiCopyHostToDevice(UnifiedPtr srcPtr, UnifiedPtr[] dstPtrs, long[] bytes, Int32 alignment, IExecutionStream stream)
        {
            this.InternalLaunch();
            if (!asyncMode)
            {
                this.device.MultiCopyFromHost(srcPtr, dstPtrs, bytes, alignment, null);
                this.isCompleted = true;
            }
            else
            {
                this.SetNonPrivateStream(stream);
                refCount++;
                this.device.MultiCopyFromHost(srcPtr, dstPtrs, bytes, alignment, stream);
            }
        }

        /// <summary>
        /// Stream choice and cross-device bridging follow CopyDeviceToHost.
        /// </summary>
        public virtual void MultiCopyDeviceToHost(UnifiedPtr[] srcPtrs, UnifiedPtr dstPtr, long[] bytes, Int32 alignment, IExecutionStream stream)
        {
            this.InternalLaunch();
            if (!asyncMode)
            {
                this.device.MultiCopyToHost(srcPtrs, dstPtr, bytes, alignment, null);
                this.isCompleted = true;
            }
            else
            {
                if (stream == null)
                {
                    this.stream = stream = this.GetExecutionStream();
                }
                else
                {
                    this.SetNonPrivateStream(stream);
                }
                
                refCount++;

                if (stream.Unit.Device == this.device)
                {     
                    this.device.MultiCopyToHost(srcPtrs, dstPtr, bytes, alignment, stream);
                }
                else
                {
                    using (var cmd = new Command(engine, this.device))
                    {
                        var copyStream = cmd.GetExecutionStream();
                        copyStream.SynchronizeToStream(stream);
                        this.device.MultiCopyToHost(srcPtrs, dstPtr, bytes, alignment, copyStream);
                        stream.SynchronizeToStream(copyStream);
                        SetNonPrivateStream(copyStream);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the copy methods, the command is queued only after the kernel is issued. So
        /// GetExecutionStream runs while IsLaunched is still false, and in synchronous mode the
        /// command is already completed when queued.
        /// </summary>
        public virtual void LaunchKernel(IKernelLaunchParams @params, Action<IKernelLaunchParams, Exception> callback = null)
        {
            
            this.kernelLaunchParams = @params;
            if (!asyncMode)
            {
                this.device.LaunchKernel(@params, null, callback);
                this.isCompleted = true;
            }
            else
            {
                refCount++;
                // The kernel always runs on a stream chosen by GetExecutionStream; callers cannot
                // supply one.
                var kernelStream = this.GetExecutionStream();
                if (kernelStream.Unit.Device == this.device)
                {
                    this.device.LaunchKernel(@params, kernelStream, callback);
                }
                else
                {
                    using (var cmd = new Command(engine, this.device))
                    {
                        var copyStream = cmd.GetExecutionStream();
                        copyStream.SynchronizeToStream(kernelStream);
                        this.device.LaunchKernel(@params, copyStream, callback);
                        kernelStream.SynchronizeToStream(copyStream);
                        SetNonPrivateStream(copyStream);
                    }
                }
            }
            this.InternalLaunch();
        }

        /// <summary>
        /// The kernel callback completes the AsyncResult with the exception, if any, and the launch
        /// params' retVals, which EndLaunchKernel hands back as a QValue array.
        /// </summary>
        public System.IAsyncResult BeginLaunchKernel(IKernelLaunchParams @params, AsyncCallback callback, object userData)
        {
            var asyncRes = new AsyncResult(callback, userData, this);
            this.LaunchKernel(@params, (_params, exception) => asyncRes.Complete(exception, _params.retVals));
            return asyncRes;
        }

        public Quasar.Computations.QValue[] EndLaunchKernel(System.IAsyncResult result)
        {
            return (Quasar.Computations.QValue[])AsyncResult.End(result, this);
        }

        /// <summary>
        /// Once chosen, the same stream is returned on every later call until Completed or Dispose
        /// clears it.
        /// </summary>
        public IExecutionStream GetExecutionStream()
        {
            // first, check if Command has been issued to a stream
            if (this.stream != null) 
            {
                return this.stream;
            }

            // second, check AsyncMode
            if (!asyncMode)
            {
                return null;
            }

            // Third - check dependent commands
            
            dependentCmds = new HashSet<Command>(dependentCmds.Where(p => !p.isCompleted));

            // Completed commands were pruned just before, so the count covers only pending
            // dependencies.
            switch (dependentCmds.Count)
            {
                // Queue management runs first so a stream can be freed, then the dequeued stream
                // is owned by this command.
                case 0:
                    //no dependencies, execute on any stream
                    commandQueue.PerformQueueMgt();
                    this.stream = device.DeviceContext.DequeueStream();
                    this.isPrivateStream = true;
                    break;

                // Running on the dependency's stream orders this command after it with no explicit
                // wait; the stream is borrowed and is not returned on completion.
                case 1:
                    //one dependecy, use that cmds stream!
                    this.stream = dependentCmds.First().stream;
                    break;
                
                default:
                    // Example: A and B both on s1 give s1 with no waits; A on s1 and B on s2 give
                    // a new owned stream s3, which WaitForCommandCompletion makes wait for both s1
                    // and s2.
                    if (dependentCmds.Count > 1)
                    {
                        //more than 1 dependeny,
                        var fCmd = dependentCmds.First();
                        var fStream = fCmd.stream;
                        var canOnStream = true;

                        foreach (var cmd in dependentCmds)
                        {
                            if (cmd.stream != fStream)
                            {
                                canOnStream = false;
                            }
                        }

                        if (canOnStream)
                        {
                            stream = fStream;
                        }
                        else
                        {
                            //setup a new stream and synchn with assigned streams                        
                            commandQueue.PerformQueueMgt();
                            stream = device.DeviceContext.DequeueStream();
                            isPrivateStream = true;

                            foreach (var cmd in dependentCmds)
                            {
                                cmd.WaitForCommandCompletion(stream);
                            }
                        }
                    }    
                    break;
            }

            // A dependency's stream may belong to another device; then a fresh owned stream of
            // this device is taken and made to wait for it.
            if (dependentCmds.Count > 0 && !device.Units.Contains(stream.Unit))
            {
                var prev = stream;
                commandQueue.PerformQueueMgt();
                this.stream = device.DeviceContext.DequeueStream();
                this.isPrivateStream = true;
                stream.SynchronizeToStream(prev);
            }

            return this.stream;
        }

        /// <summary>
        /// Makes waiting stream context wait for this command
        /// </summary>
        protected virtual void SynchronizeStream(IExecutionStream waitingStream)
        {
            // A null waiting stream means the host waits, on the whole device when no stream was
            // assigned, otherwise on this command's stream.
            if (waitingStream == null)
            {
                //We stream has not yet been assigned, then Commmand has not commited any operation with it
                //therefore in-warp, simply synch on device level with host
                if (this.stream == null)
                {
                    this.device.SynchronizeHost();
                }
                else
                {
                    this.stream.SynchronizeHost();
                }
            }
            else
            {
                // waiting stream sync to current stream
                waitingStream.SynchronizeToStream(this.stream);
            }
        }        

        /// <summary>
        /// A synchronous command, a host wait (null stream) or an already finished stream completes
        /// the command at once. Otherwise a launched, pending command makes a different waiting
        /// stream wait on its own, and an unlaunched one causes no wait. Since Completed ends in
        /// Dispose, each completing call also drops one reference.
        /// </summary>
        public virtual void WaitForCommandCompletion(IExecutionStream waitingStream)
        {
            if (!asyncMode)
            {
                this.Completed();
                return;
            }
            if (waitingStream == null || (this.stream != null && !this.isCompleted && this.stream.Finished()))
            {
                if (waitingStream == null)
                {
                    this.SynchronizeStream(null);
                }
                this.Completed();
                return;
            }            
            if (!isCompleted && isLaunched && asyncMode)
            {
                // A stream need not wait on itself.
                if (waitingStream == this.stream)
                {
                    //dont synch someone to his own stream!
                }
                else
                {
                    //determine who waits unitl:
                    this.SynchronizeStream(waitingStream);
                }
            }        
        }

        /// <summary>
        /// Empty hooks for derived commands; the base class does nothing around library calls.
        /// </summary>
        public virtual void BeginLibCall(string moduleName, string functionName)
        {
        }

        public virtual void EndLibCall()
        {
        }

        /// <summary>
        /// The completion steps run once, but the trailing Dispose runs on every call while
        /// references remain. Example: a command at 1 that launches one async copy goes to 2, drops
        /// to 1 here and is torn down when its owner disposes it. Clearing the stream first keeps
        /// Dispose from enqueuing an owned stream again.
        /// </summary>
        internal void Completed()
        {
            if (!this.isCompleted)
            {
                this.isCompleted = true;

                if (this.stream != null)
                {
                    OnCompleted(stream);
                    if (this.isPrivateStream)
                    {
                        device.DeviceContext.EnqueueStream(this.stream);
                    }
                    this.stream.OnCommandCompleted(this);
                    this.stream = null;
                }

                this.dependentCmds.Clear();
            }
            if (!this.IsDisposed)
            {
                this.Dispose();
            }
        }

        protected virtual void OnCompleted(IExecutionStream stream)
        {            
        }


        /// <summary>
        /// Exposes the live set, which GetExecutionStream replaces and Completed clears.
        /// </summary>
        public IEnumerable<Command> DependentCmds
        {
            get
            {
                return this.dependentCmds;
            }
        }

        public bool HasDependentCmds
        {
            get
            {
                return this.dependentCmds.Count > 0;
            }
        }


        /// <summary>
        /// Formats as "[deviceId,cmdId]", the form CommandQueue logs for dependencies.
        /// </summary>
        public override string ToString()
        {
            return String.Format("[{0},{1}]", device.DeviceContext.deviceId, this.cmdId);
        }

        /// <summary>
        /// Only the call that brings the count to exactly zero tears down. It runs OnCompleted for
        /// unfinished stream work, returns an owned stream, releases every pin with its recorded
        /// mode and leaves the queue.
        /// </summary>
        public virtual void Dispose()
        {
            if (--this.refCount == 0)
            {
                if (!this.isCompleted && this.stream != null)
                {
                    this.OnCompleted(this.stream);
                }
               
                if (this.isPrivateStream && this.stream != null)
                {
                    device.DeviceContext.EnqueueStream(this.stream);
                }

                for(var i=0;i < items.Count; i++)
                {
                    items[i].Dispose(this, readWriteMode[i]);
                }                

                commandQueue.Remove(this);

                // Marking the command launched and completed makes later waits and polls treat it
                // as finished.
                this.isLaunched = true;
                this.isCompleted = true;
                this.stream = null;
            }
        }
    }
}
