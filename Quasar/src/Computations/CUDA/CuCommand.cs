/*
 * A CUDA command that can be executed through the command queue mechanism
 * of our CuEngine. Once instantiated with an engine, one can apply pins
 * (CuPin) to describe the data members to be used in a kernel call.
 *
 * Every command can have 1 stream attached to it, and an implicit release mechanism
 * that releases the stream once it is no longer needed (e.g. the next call in the queue
 * doesn't need a specific stream).
 */

using System;
using System.Collections.Generic;
using GASS;
using GASS.CUDA;
using GASS.CUDA.Types;
using System.Linq;

using Quasar.Computations.Math;
using GASS.Types;
using Quasar.TypeSystem;


namespace Quasar.Computations.CUDA
{
    /// <summary>
    /// Represents a command supposed to be dispatched to a CUDA device.
    /// </summary>
    /// <remarks>
    /// This class is generally intended for internal use. It is associated with sets of <see>CuPin</see>
    /// objects, describing parameters being passed to the command object after being uploaded to
    /// the CUDA device.
    /// </remarks>
    public partial class CuCommand : ICommand, IDisposable
    {
        /// <summary>
        /// The engine is shared by every command; its counters, queue and stream/event pools are
        /// mutated directly from here.
        /// </summary>
        protected readonly CuEngine engine;
        protected List<CuPin> items = new List<CuPin>();
        public CuEngine.FunctionInfo functionInfo;
        /// <summary>
        /// ref_count starts at 1 for the creator; each async launch adds one more, and the command
        /// is torn down only when it drops to zero.
        /// </summary>
        protected int count, ref_count = 1;
        protected bool asyncMode = true;
        protected CuStream stream;
        protected List<CUevent> waitEvents = new List<CUevent>();
        protected int cmd_id;
        protected bool blockShapeSet, isLaunched, isCompleted, isPrivateStream, pinningDone;

        protected int? sharedMemSize;
        protected int blkdim1, blkdim2, blkdim3;

        protected const int MAX_CONCURRENT_COMMANDS = 3;
        protected const int MAX_QUEUE_SIZE = 64;


        public CuCommand(CuEngine engine)
        {
            this.engine = engine;
            // cmd_id grows strictly with creation order, which is what the stream selection uses
            // to find the latest dependency.
            cmd_id = ++engine.counter;
            ++engine.issuedCmds;

            asyncMode = engine.settings.EnableConcurrentKernelExecution;
            // In synchronous mode there is nothing to pin asynchronously, so pinning counts as
            // done from the start.
            pinningDone = !asyncMode;

            if (engine.issuedCmds > engine.maxCmds)
                engine.maxCmds = engine.issuedCmds;

            // Every command enters the engine queue on construction, launched or not; Dispose is
            // what removes it again.
            engine.queue.AddLast(this);
        }


        public CuCommand(CuEngine engine, params CuPin[] pins): this(engine)
        {
            foreach (CuPin pin in pins)
                Add(pin);
        }


        /// <summary>
        /// Adds a pin to the set of parameters to be uploaded.
        /// </summary>
        /// <param name="pin"></param>
        public void Add(CuPin pin)
        {
            items.Add(pin);

            // The loop only ever visits the pin just appended, since it starts at the last index.
            for (int i = items.Count - 1; i < items.Count; ++i) 
            {
                pin = items[i];
                // Any pin creates a dependency: earlier launched commands on the same data must
                // finish before this command may access it.
                if (pin.cmds.Count > 0)
                {
                    CuCommand[] depCmds = pin.cmds.ToArray();

                    foreach (CuCommand depCmd in depCmds)
                        if (depCmd.IsLaunched && depCmd != this && !dependentCmds.Contains(depCmd))
                        {
                            dependentCmds.Add(depCmd);
                            // If a stream is already attached, the dependency is wired up
                            // immediately; otherwise the Stream getter resolves it later when it
                            // picks a stream.
                            if (stream != null) depCmd.WaitForCompletion(stream);
                        }
                }
                        

                // Applied after the dependency scan, so the scan does not find this command among
                // the pin's own commands list.
                pin.Apply(this);
            }
        }


        void ICommand.Add(IPin pin)
        {
            Add((CuPin)pin);
        }


        object ICommand.GetStream(PointerTypes pointerType)
        {
            if (pointerType == PointerTypes.CUDADevicePointer)
                return Stream;

            else
                return null;
        }

        private GASS.CUDA.CUDA cuda => engine.cuda;

        /// <summary>
        /// Associated engine instance.
        /// </summary>
        public CuEngine Engine => engine;
        


        /// <summary>
        /// Adds another self-reference to the command.
        /// </summary>
        /// <remarks>
        /// Needed when the command is transferred to a CUDA callback function, 
        /// which counts as a separate reference
        /// that will be released once the command has completed.
        /// </remarks>
        public void Addref()
        {
            ++ref_count;
        }

        
        /// <summary>
        /// Retrieves the shared memory size associated with the function. Can be
        /// set in order to alter setting defaults.
        /// </summary>
        public int? SharedMemorySize
        {
            get => sharedMemSize;
            // Forwarded to the engine so the kernel's function attributes match the value used
            // when sizing blocks.
            set { sharedMemSize = value; engine.SetFunctionSharedMemory(functionInfo, value); }
        }


        /// <summary>
        /// Whether the command has been dispatched to the CUDA device.
        /// </summary>
        public bool IsLaunched => isLaunched;

        /// <summary>
        /// Whether the device is configured for async mode of operation.
        /// </summary>
        public bool IsAsync => asyncMode;

        /// <summary>
        /// Whether the command object has already been disposed.
        /// </summary>
        public bool IsDisposed => ref_count <= 0;



        /// <summary>
        /// Needs to be called before setting parameters.
        /// </summary>
        /// <param name="count"></param>
        public void SetNumParameters(int count)
        {
            // Only stores the count; the parameters array is fixed at 256 slots, so index must
            // stay below that.
            this.num_parameters = count;
        }


        /// <summary>
        /// Sets function parameter at given index.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        public void SetParameter<T>(int index, ParamTypes type, T value)
        {
            // Each case picks the device alignment, converts the value to the exact host type the
            // kernel expects, and the mapped type used when packing.
            int align;
            object xvalue = value;
            MappedParamTypes mappedType;


            switch (type)
            {
                case ParamTypes.Float:
                    align = CuEngine.ALIGN_FLOAT;
                    xvalue = Convert.ToSingle(value);
                    mappedType = MappedParamTypes.Single;
                    break;
                
                case ParamTypes.Half:
                    align = CuEngine.ALIGN_HALF;
                    xvalue = new HalfFloat(Convert.ToDouble(value));
                    mappedType = MappedParamTypes.Half;
                    break;

                case ParamTypes.Double:
                    align = CuEngine.ALIGN_DOUBLE;
                    xvalue = Convert.ToDouble(value);
                    mappedType = MappedParamTypes.Double;
                    break;

                case ParamTypes.Int:
                    align = CuEngine.ALIGN_INT;
                    xvalue = Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Int;
                    break;

                case ParamTypes.IntPtr:
                    align = CuEngine.ALIGN_INTPTR;
                    mappedType = MappedParamTypes.IntPtr;
                    break;


                case ParamTypes.FloatComplex:
                    
                    align = CuEngine.ALIGN_FLTCOMPLEX;
                    // The value must already be a Complex; the cast throws for other boxed types
                    // instead of converting.
                    xvalue = (FltComplex)(Complex)xvalue;
                    mappedType = MappedParamTypes.SingleComplex;
                    break;

                case ParamTypes.DoubleComplex:
                    
                    align = CuEngine.ALIGN_DOUBLECOMPLEX;
                    xvalue = (Complex)xvalue;
                    mappedType = MappedParamTypes.DoubleComplex;
                    break;

                case ParamTypes.HalfComplex:

                    align = CuEngine.ALIGN_HALFCOMPLEX;
                    xvalue = (HalfFltComplex)(Complex)xvalue;
                    mappedType = MappedParamTypes.HalfComplex;
                    break;

                case ParamTypes.Float2:
                    // Vector types take the alignment of the whole vector, e.g. Float2 is 2x4 = 8
                    // bytes, Float4 16, while 3-element vectors keep the element's alignment.
                    align = 8;
                    xvalue = Convert.ToSingle(value);
                    mappedType = MappedParamTypes.Single;
                    break;

                case ParamTypes.Float3:
                    align = 4;
                    xvalue = Convert.ToSingle(value);
                    mappedType = MappedParamTypes.Single;
                    break;

                case ParamTypes.Float4:
                    align = 16;
                    xvalue = Convert.ToSingle(value);
                    mappedType = MappedParamTypes.Single;
                    break;
                
                case ParamTypes.Double2:
                    align = 16;
                    xvalue = Convert.ToDouble(value);
                    mappedType = MappedParamTypes.Double;
                    break;

                case ParamTypes.Double3:
                    align = 8;
                    xvalue = Convert.ToDouble(value);
                    mappedType = MappedParamTypes.Double;
                    break;

                case ParamTypes.Double4:
                    align = 16;
                    xvalue = Convert.ToDouble(value);
                    mappedType = MappedParamTypes.Double;
                    break;

                case ParamTypes.Int2:
                    align = 8;
                    xvalue = Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Int;
                    break;

                case ParamTypes.Int3:
                    align = 4;
                    xvalue = Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Int;
                    break;

                case ParamTypes.Int4:
                    align = 16;
                    xvalue = Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Int;
                    break;

                case ParamTypes.Char:
                    align = CuEngine.ALIGN_CHAR;
                    xvalue = (sbyte)Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Char;
                    break;

                case ParamTypes.Char2:
                    align = 2;
                    xvalue = (sbyte)Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Char;
                    break;

                case ParamTypes.Char3:
                    align = CuEngine.ALIGN_CHAR;
                    xvalue = (sbyte)Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Char;
                    break;

                case ParamTypes.Char4:
                    align = 4;
                    xvalue = (sbyte)Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Char;
                    break;

                case ParamTypes.Short:
                    align = CuEngine.ALIGN_SHORT;
                    xvalue = (short)Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Short;
                    break;

                case ParamTypes.Short2:
                    align = 4;
                    xvalue = (short)Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Short;
                    break;

                case ParamTypes.Short3:
                    align = CuEngine.ALIGN_SHORT;
                    xvalue = (short)Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Short;
                    break;

                case ParamTypes.Short4:
                    align = 8;
                    xvalue = (short)Convert.ToInt32(value);
                    mappedType = MappedParamTypes.Short;
                    break;

                case ParamTypes.Long:
                    align = CuEngine.ALIGN_LONG;        
                    xvalue = Convert.ToInt64(value);
                    mappedType = MappedParamTypes.Long;
                    break; 

                case ParamTypes.Long2:
                    align = 16;        
                    xvalue = Convert.ToInt64(value);
                    mappedType = MappedParamTypes.Long;
                    break;

                case ParamTypes.Long3:
                    align = CuEngine.ALIGN_LONG;
                    xvalue = Convert.ToInt64(value);
                    mappedType = MappedParamTypes.Long;
                    break;

                case ParamTypes.Long4:
                    align = 16;
                    xvalue = Convert.ToInt64(value);
                    mappedType = MappedParamTypes.Long;
                    break;

                case ParamTypes.Half2:
                    align = 4;
                    xvalue = new HalfFloat(Convert.ToDouble(value));
                    mappedType = MappedParamTypes.Half;
                    break;

                case ParamTypes.Half3:
                    align = CuEngine.ALIGN_HALF;         
                    xvalue = new HalfFloat(Convert.ToDouble(value));
                    mappedType = MappedParamTypes.Half;
                    break;

                case ParamTypes.Half4:
                    align = 8;          
                    xvalue = new HalfFloat(Convert.ToDouble(value));
                    mappedType = MappedParamTypes.Half;
                    break;

                case ParamTypes.Struct:
                    // Structs are aligned like pointers because no per-member layout is known
                    // here.
                    align = CuEngine.ALIGN_INTPTR;     // Specific major types not supported
                    mappedType = MappedParamTypes.Struct;
                    break;


                //
                //  scalar types
                //
                
                case ParamTypes.Scalar:
                    // Scalar variants resolve to the engine's precision; anything other than
                    // Single or Double falls back to half precision.
                    if (engine.scalarType == ScalarTypes.Single) goto case ParamTypes.Float;
                    else if (engine.scalarType == ScalarTypes.Double) goto case ParamTypes.Double;
                    else goto case ParamTypes.Half;


                case ParamTypes.Scalar2:
                    if (engine.scalarType == ScalarTypes.Single) goto case ParamTypes.Float2;
                    else if (engine.scalarType == ScalarTypes.Double) goto case ParamTypes.Double2;
                    else goto case ParamTypes.Half2;


                case ParamTypes.Scalar3:
                    if (engine.scalarType == ScalarTypes.Single) goto case ParamTypes.Float3;
                    else if (engine.scalarType == ScalarTypes.Double) goto case ParamTypes.Double3;
                    else goto case ParamTypes.Half3;


                case ParamTypes.Scalar4:
                    if (engine.scalarType == ScalarTypes.Single) goto case ParamTypes.Float4;
                    else if (engine.scalarType == ScalarTypes.Double) goto case ParamTypes.Double4;
                    else goto case ParamTypes.Half4;


                case ParamTypes.Complex:
                    if (engine.scalarType == ScalarTypes.Single) goto case ParamTypes.FloatComplex;
                    else if (engine.scalarType == ScalarTypes.Double) goto case ParamTypes.DoubleComplex;
                    else goto case ParamTypes.HalfComplex;

                default:
                    // Unknown parameter types fail here, so no slot is ever filled with a
                    // partially set value.
                    throw new NotSupportedException();
            }


            parameters[index] = new CuParamValue(xvalue, align, mappedType);
        }


        /// <summary>
        /// Sets the number of threads launched per block manually. In most cases unnecessary,
        /// since it is set automatically.
        /// </summary>
        /// <param name="blkdim1"></param>
        /// <param name="blkdim2"></param>
        /// <param name="blkdim3"></param>
        public void SetBlockShape(int blkdim1, int blkdim2, int blkdim3)
        {
            this.blkdim1 = blkdim1;
            this.blkdim2 = blkdim2;
            this.blkdim3 = blkdim3;
            blockShapeSet = true;
        }


        /// <summary>
        /// Launches the command without sizing constraints as long as a suitable block shape
        /// can be found easily.
        /// </summary>
        /// <remarks>
        /// Will auto-pad data areas in order to make them runnable efficiently if necessary.
        /// For this purpose, matrix and vector dimensions should be padded to next multiples
        /// of 64 for dimensions beyond 48, of 32 for dimensions >= 24, and to 16 for
        /// everything above 4, and to 4 for dimensions > 1.
        /// Use CuMgr.Pad() as a convenience tools to re-allocate such arrays!
        /// </remarks>
        /// <param name="dim1"></param>
        /// <param name="dim2"></param>
        /// <param name="dim3"></param>
        public void LaunchAllowOversizing(int dim1, int dim2, int dim3)
        {
            // First try the exact sizes; the result is also rejected when the block covers under
            // half of min(max threads, total work), e.g. a 32-thread block for 1024 elements gives
            // 3% and forces padding.
            if (
                !CuEngine.CalculateBlockShape(engine, functionInfo.maxThreadsPerBlock, sharedMemSize.HasValue, dim1, dim2, dim3, threeDims ? 3 : 2,
                    out blkdim1, out blkdim2, out blkdim3)
                ||
                (blkdim1 * blkdim2 * blkdim3 * 100) / System.Math.Min(engine.MaxThreadsPerBlock, dim1 * dim2 * dim3) < 50
               )
            {
                // A single column vector (only dim2 > 1) is rounded up to half the next power of
                // two of the thread limit, e.g. 1024 gives 1024, so 1000 becomes 1024.
                if (dim1 == 1 && dim3 == 1)
                {
                    int bs = (Math2.NextPow2(engine.MaxThreadsPerBlock) >> 1);

                    dim2 += (bs - 1);
                    dim2 &= ~(bs - 1);
                }
                else
                {

                    // Each dimension is rounded up to a step that grows with its size, e.g. 70 to
                    // 128, 40 to 64, 20 to 32, 5 to 8; sizes 3 and below stay as they are.
                    if (dim1 > 63) dim1 = (dim1 + 63) & ~63;
                    else if (dim1 > 31) dim1 = (dim1 + 31) & ~31;
                    else if (dim1 > 15) dim1 = (dim1 + 15) & ~15;
                    else if (dim1 > 3) dim1 = (dim1 + 3) & ~3;

                    if (dim2 > 63) dim2 = (dim2 + 63) & ~63;
                    else if (dim2 > 31) dim2 = (dim2 + 31) & ~31;
                    else if (dim2 > 15) dim2 = (dim2 + 15) & ~15;
                    else if (dim2 > 3) dim2 = (dim2 + 3) & ~3;

                    if (dim3 > 63) dim3 = (dim3 + 63) & ~63;
                    else if (dim3 > 31) dim3 = (dim3 + 31) & ~31;
                    else if (dim3 > 15) dim3 = (dim3 + 15) & ~15;
                    else if (dim3 > 3) dim3 = (dim3 + 3) & ~3;
                }

                // The padded sizes assume the caller's buffers were padded the same way; the
                // kernel then runs over the padded extent.
                if (
                    !CuEngine.CalculateBlockShape(engine, functionInfo.maxThreadsPerBlock, sharedMemSize.HasValue, dim1, dim2, dim3, dim3 == 1 ? 2 : 3,
                        out blkdim1, out blkdim2, out blkdim3)
                   )
                {
                    throw new NotSupportedException(string.Format("Operations on {0}x{1}x{2} matrices are currently not supported, for efficiency and maximal GPU resource usage. The dimensions probably consist of large prime factors." + 
                                                                  "Choose sizes that are multiples of 2, 3 or 4!", dim1, dim2, dim3));
                }
            }

            // Grid size is a plain division, exact because the block shape divides the (possibly
            // padded) dimensions.
            LaunchGrid(dim1 / blkdim1, dim2 / blkdim2, dim3 / blkdim3);
        }

        /// <summary>
        /// Set a block of device memory to a given value.
        /// </summary>
        public virtual void ZeroMemory(CUdeviceptr dst, SizeT bytes, CuStream stream)
        {
            isLaunched = true;

            if (stream == null)
            {
                // With no stream the fill is synchronous and the command is complete at once; the
                // flag tells the engine the default stream still has work to sync.
                cuda.ZeroDeviceMemory(dst, 0, bytes);
                engine.defaultStreamOperationsPending = true;

                isCompleted = true;
            }
            else
            {
                // Queue housekeeping runs before taking a stream so a finished stream can be
                // recycled first; Addref holds the command alive until completion releases that
                // reference.
                QueueMgt();
                Addref();

                cuda.ZeroDeviceMemoryAsync(dst, 0, bytes, stream);
            }
        }

        /// <summary>
        /// Copies a given amount of bytes from source to destination pointer.
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="bytes"></param>
        public virtual void CopyDeviceToDevice(CUdeviceptr src, CUdeviceptr dst, SizeT bytes)
        {
            isLaunched = true;

            if (!asyncMode)
            {
                cuda.CopyDeviceToDevice(src, dst, bytes);
                engine.defaultStreamOperationsPending = true;

                isCompleted = true;
            }
            else
            {
                QueueMgt();
                Addref();

                // Reading Stream here may allocate a stream from the pool and chain waits for
                // dependent commands.
                cuda.CopyDeviceToDeviceAsync(src, dst, bytes, this.Stream);
            }
        }


        /// <summary>
        /// Copies a given amount of bytes from device memory to host memory.
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="bytes"></param>
        public virtual void CopyDeviceToHost(CUdeviceptr src, IntPtr dst, SizeT bytes)
        {
            isLaunched = true;

            if (!asyncMode)
            {
                cuda.CopyDeviceToHost(src, dst, bytes);
                engine.defaultStreamOperationsPending = true;

                isCompleted = true;
            }
            else
            {
                QueueMgt();
                Addref();

                cuda.CopyDeviceToHostAsync(src, dst, bytes, this.Stream);
            }
        }


        /// <summary>
        /// Copies a given amount of bytes from host to device memory.
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="bytes"></param>
        public virtual void CopyHostToDevice(IntPtr src, CUdeviceptr dst, SizeT bytes, CuStream stream)
        {
            isLaunched = true;

            if (stream == null)
            {
                engine.defaultStreamOperationsPending = true;
                cuda.CopyHostToDevice(dst, src, bytes);

                isCompleted = true;
            }
            else
            {
                // A copy on a stream stays pending until that stream has finished.
                QueueMgt();
                Addref();
                if (this.stream == null) Stream = stream;

                cuda.CopyHostToDeviceAsync(dst, src, bytes, stream);
            }
        }


        /// <summary>
        /// Synchronizes the host thread with the command, or with the associated stream if one is attached.
        /// </summary>
        public virtual void SynchronizeEvent(CUevent @event = default(CUevent))
        {
            isLaunched = true;

            // A default event means no specific event: the whole context is synchronized.
            if (@event.Pointer == IntPtr.Zero)
                cuda.SynchronizeContext();
            else 
                cuda.SynchronizeEvent(@event);


            isCompleted = true;
        }


        /// <summary>
        /// Retrieves the stream associated with the command. One is requested from the CUDA mgr
        /// if no such stream is associated yet.
        /// </summary>
        /// <remarks>
        /// Also checks availability of streams associated with other commands, retrieves one of those
        /// streams if one of the associated commands has no pending launches, and otherwise requests
        /// a new stream from the CUDA manager. In case streams are grabbed from other commands (as opposed to 
        /// dedicating one of the Mgr's but internal streams), the command needs to ensure to release those streams,
        /// which becomes the responsibility of maintaining the current one.
        /// </remarks>
        public CuStream Stream
        {
            get
            {
                if (stream != null)
                    return stream;

                else if (!asyncMode)
                    return null;

                else
                {
                    // Pools are created lazily on the first async stream request and dropped again
                    // by WaitAll.
                    if (engine.availableStreams == null)
                    {
                        engine.availableStreams = new Queue<CuStream>();
                        for (int i = 0; i < MAX_CONCURRENT_COMMANDS; ++i)
                            availableStreams.Enqueue(new CuStream(1 + i));
                    }

                    if (engine.availableEvents == null)
                    {
                        engine.availableEvents = new Queue<CUevent>();
                        // The loop bound is inclusive, so the event pool holds
                        // MAX_CONCURRENT_COMMANDS * 4 + 1 events, 13 with the current constant.
                        for (int i = 0; i <= MAX_CONCURRENT_COMMANDS * 4; ++i)
                            availableEvents.Enqueue(cuda.CreateEvent(CUEventFlags.DisableTiming));
                    }

                    // Dependencies that have finished meanwhile no longer constrain stream choice.
                    dependentCmds = new List<CuCommand>(dependentCmds.Where(p => !p.isCompleted));


                    if (this.dependentCmds.Count == 0)                          // we came first: nothing to wait for
                    {
                        stream = availableStreams.Dequeue();
                        isPrivateStream = true;
                    }
                    else if (this.dependentCmds.Count == 1)               // only one stream to wait for
                        stream = dependentCmds.First().stream;
                    else if (this.dependentCmds.Count > 1)                      // multiple streams to wait for
                    {
                        CuCommand latestCmd = dependentCmds.First();
                        CuStream doubt = latestCmd.stream;
                        bool reuse = true;

                        foreach (CuCommand cmd in dependentCmds)                  // first determine if all commands use the same stream
                        {
                            if (cmd.stream != doubt) reuse = false;
                            // latestCmd is computed but the choice below depends only on whether
                            // all streams match.
                            if (cmd.cmd_id > latestCmd.cmd_id)
                                latestCmd = cmd;
                        }

                        if (reuse)
                            stream = doubt;
                        else
                        {
                            // Dependencies on different streams need a fresh private stream, which
                            // then waits on each dependency through recorded events.
                            stream = availableStreams.Dequeue();
                            isPrivateStream = true;

                            foreach (CuCommand cmd in dependentCmds)              // synchronize all command streams with our own
                                cmd.WaitForCompletion(stream);
                        }
                    }

                    return stream;
                }
            }

            set
            {
                // An externally assigned stream is never returned to the pool by this command.
                stream = value;
                isPrivateStream = false;
            }
        }

        private Queue<CuStream> availableStreams => engine.availableStreams;
        private Queue<CUevent> availableEvents => engine.availableEvents;

        private LinkedList<CuCommand> queue => engine.queue;

        /// <summary>
        /// Determines if there are any commands in the queue that are expired and
        /// can therefore be overwritten, and whether streams associated with those
        /// commands can therefore be reused by another stream.
        /// </summary>
        private void QueueMgt()
        {
            // If the pool is empty, the oldest queued command is forced to finish so its stream
            // can come back.
            if (availableStreams != null && availableStreams.Count == 0)
                queue.First.Value.WaitForCompletion(null);         // at least free up the earliest queueing stream

            // At least one entry is kept, which is normally the command calling this.
            while (queue.Count >= 2)
            {
                CuCommand cmd = queue.First.Value;

                // Stops at the first unlaunched command so later launched ones stay in creation
                // order.
                if (!cmd.isLaunched) break;           // return after removing the completed commands as good as possible

                if (cmd.stream == null || cmd.stream.IsFinished())
                    cmd.Completed();

                else if (queue.Count >= MAX_QUEUE_SIZE)
                    cmd.WaitForCompletion(null);

                else
                {
                    // A still running command's stream is put back into the pool so it can be
                    // shared, relying on in-stream ordering.
                    availableStreams.Enqueue(cmd.Stream); // re-use the same stream
                    break;
                }
            }
        }


        /// <summary>
        /// Blocks execution until all operations are finished.
        /// </summary>
        public static void WaitAll()
        {
            CuEngine engine = CuMgr.Engine;

            var queue = engine.queue;
            while (queue != null && queue.Count > 0)
            {
                int prevCount = queue.Count;

                queue.First.Value.WaitForCompletion(null);

                // If waiting did not remove the head (its reference is still held elsewhere), it
                // is dropped by hand so the loop always ends.
                if (prevCount == queue.Count)
                    queue.RemoveFirst();
            }

            // Clearing the pools makes the next async command rebuild them.
            engine.availableStreams = null;
            engine.availableEvents = null;
        }


        /// <summary>
        /// Checks for all commands in the queue if they all finished, and removes those
        /// commands from the queue that are complete.
        /// </summary>
        public static void PollCompletedEvents(CuEngine engine)
        {
            if (engine.queue == null) return;

            // Iterates over a copy because Completed can dispose commands and remove them from the
            // queue.
            foreach (CuCommand cmd in engine.queue.ToArray())     // iterate over a copy
            {
                if (cmd.isLaunched && !cmd.isCompleted && cmd.stream != null && cmd.stream.IsFinished())
                    cmd.Completed();
            }
        }
        public void PollCompletedEvents() => PollCompletedEvents(engine);

        protected virtual void SynchronizeStream(CuStream waitingStream)
        {
            // A sticky earlier error would make the synchronize call fail again, so it is skipped.
            if (cuda.LastError != CUResult.Success) return;     // if an error has occurred earlier, don't synchronize since this will fail again.

            if (waitingStream == null)
            {
                if (stream == null)
                    engine.SynchronizeDefaultStream();
                else
                    cuda.SynchronizeStream(stream);
            }
            else
            {
                // With no pooled event left, the host blocks on this command's stream instead of
                // chaining streams.
                if (availableEvents.Count == 0)
                    cuda.SynchronizeStream(stream);  // can't do much here. Run into a synchronization wall by falling back to full synchronization
                else
                {
                    CUevent @event = availableEvents.Dequeue();
                    // The event stays owned by this command until Completed returns it to the
                    // pool.
                    waitEvents.Add(@event);                                           // make it available again once this command is finished.

                    // Record then wait: the waiting stream continues only after the work queued on
                    // this stream so far.
                    cuda.RecordEvent(@event, stream);
                    cuda.StreamWaitEvent(waitingStream, @event);
                }
            }
        }


        /// <summary>
        /// Sets the command to "Completed", which in turn releases the stream,
        /// decrements the reference count and disposes the command if it is not
        /// referenced anymore.
        /// </summary>
        protected virtual void Completed()
        {
            // The completion steps run once; repeated calls still drop one reference each via
            // Dispose.
            if (!isCompleted)
            {
                isCompleted = true;
                // Only pool-owned streams go back; borrowed or assigned ones belong to another
                // command or caller.
                if (isPrivateStream && stream != null)
                    availableStreams.Enqueue(stream);

                ReturnWaitEvents();

                stream = null;
                dependentCmds.Clear();
            }


            if (!IsDisposed)
                Dispose();
        }


        /// <summary>
        /// Makes wait events available again for re-use.
        /// </summary>
        private void ReturnWaitEvents()
        {
            foreach (CUevent @event in waitEvents)
                availableEvents.Enqueue(@event);

            waitEvents.Clear();
        }
        
        public virtual void BeginLibCall(string moduleName, string functionName)
        {

        }

        public virtual void EndLibCall()
        {

        }


        /// <summary>
        /// Blocks execution until the command is complete.
        /// </summary>
        public virtual void WaitForCompletion(CuStream waitingStream)
        {
            if (!asyncMode)
                Completed();
            else
            {
                if (                                                    // don't wait in the following cases:
                    waitingStream == null ||                          // - 1st if the command hasn't been dispatched, but will be dispatched -> we can delegate the task of seq. operation
                    stream == null ||                              // - 2nd if hasn't been dispatched yet 
                    stream.IsFinished()                                                // - 3rd if the stream is finished already.
                   )
                {
                    if (waitingStream == null) SynchronizeStream(null);

                    Completed();
                } else
                {                                                    // add stream dependency, if any

                    if (!isCompleted && isLaunched && asyncMode)
                    {
                        // Waiting on one's own stream needs no event, since work in a stream is
                        // already ordered.
                        if (waitingStream != stream)
                            SynchronizeStream(waitingStream);
                    }
                }
            }
        }


        /// <summary>
        /// Decrements the reference count by one, and disposes the command if
        /// it is not referenced anymore.
        /// </summary>
        public virtual void Dispose()
        {
            // Cleanup only runs when the last reference is dropped; earlier calls just decrement.
            if (--ref_count == 0)
            {
                // Returns the stream only when Completed has not already done so, since Completed
                // clears stream to null.
                if (isPrivateStream && stream != null)
                    availableStreams.Enqueue(stream);

                foreach (CuPin item in items)               // only unpins objects, but does not delete them.
                    item.Dispose();

                foreach (CuPin item in items)
                    item.cmds.Remove(this);


                --engine.issuedCmds;
                // Marked launched and completed so any later poll or wait treats the disposed
                // command as finished.
                isLaunched = true;
                isCompleted = true;
                stream = null;

                // Leaving the queue is what lets WaitAll and QueueMgt move past this command.
                queue.Remove(this);
            }
        }

        //
        //  multi-dim support
        //


        protected readonly CuParamValue[] parameters = new CuParamValue[256];
        protected int num_parameters;

        /// <summary>
        /// Selects a 3-D block search on the first attempt in LaunchAllowOversizing; otherwise a
        /// 2-D one is tried.
        /// </summary>
        public bool threeDims;

        //
        // dependency resolution
        //

        protected List<CuCommand> dependentCmds = new List<CuCommand>();

    }
}
