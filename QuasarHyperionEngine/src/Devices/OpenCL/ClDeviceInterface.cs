using OpenCL.Net;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.MemoryResourceMgr;
using Quasar.Runtime;
using Quasar.TypeSystem;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Quasar.HyperionEngine.Devices.OpenCL
{
    internal sealed class ClExecutionStream : IExecutionStream
    {
        readonly ClComputationUnit unit;

        readonly Queue<CallbackItem> queue;

        sealed class CallbackItem : IDisposable
        {
            public Event evt;
            public Action endAction;
            public bool finished;

            public CallbackItem(Event evt)
            {
                this.evt = evt;
                ClMgr.VerifyErrorCode(Cl.RetainEvent(evt));
            }

            public void Dispose()
            {
                ClMgr.VerifyErrorCode(Cl.ReleaseEvent(evt));
            }
        }
        
        public ClExecutionStream(ClComputationUnit unit, int id)
        {
            this.id = id;
            this.ref_count = 1;
            this.unit = unit;
            this.queue = new Queue<CallbackItem>();
        }

        public void SetLastEvent(Event newLastEvent)
        {
            lock(queue)
                queue.Enqueue(new CallbackItem(newLastEvent));
            SetEventCallback(newLastEvent, ExecutionStatus.Complete, IntPtr.Zero);
        }
        
        int id;        
        public int Id { get { return id; } }
        public IComputationUnit Unit { get { return unit; } }        

        public ExecutionStreamState GetState()
        {
            return new ExecutionStreamState() { Load = queue.Count };
        }

        void EventCallback(IntPtr handle)
        {
            lock (queue)
            {
                foreach(var c in queue.ToArray())
                    if(Cl.GetEventHandle(c.evt)==handle)
                    {
                        if(c.endAction!=null) c.endAction();
                        c.finished = true;
                    }
                while (queue.Count > 0 && queue.Peek().finished)
                    queue.Dequeue().Dispose();
            }
        }

        public Event[] GetWaitEvents()
        {            
            lock(queue)
            {
                var evts = queue.Where(c => !c.finished).Select(c => c.evt).ToArray();
                return evts.Length == 0 ? null : evts;
            }                
        }

        public IEnumerable<Event> GetWaitEventEnumerator()
        {
            lock (queue)
                foreach (var c in queue)
                    if (!c.finished) yield return c.evt;                
        }

        public bool Finished()
        {
            lock (queue)
                return queue.Count == 0;        
        }

        public void SynchronizeHost()
        {                   
            var evts = GetWaitEvents();
            if (evts != null)
                ClMgr.VerifyErrorCode(Cl.WaitForEvents((uint)evts.Length, evts));
        }

        public void SynchronizeToStream(IExecutionStream _otherStream)
        {
            var otherStream = _otherStream as ClExecutionStream;
            if (otherStream == this)
                return;
            if (otherStream != null)
            {
                var waitEvents = otherStream.GetWaitEvents();
                if (waitEvents != null)
                    ClMgr.VerifyErrorCode(Cl.EnqueueWaitForEvents(unit.CommandQueue, (uint)waitEvents.Length, waitEvents));
            }
            else
            {
                ErrorCode err;
                var evt = Cl.CreateUserEvent(unit.device.context, out err);
                ClMgr.VerifyErrorCode(err);
                ClMgr.VerifyErrorCode(Cl.EnqueueWaitForEvents(unit.CommandQueue, 1, new Event[] {evt}));
                _otherStream.EnqueueOperation(() => Cl.SetUserEventStatus(evt, ExecutionStatus.Complete));
                SetLastEvent(evt);
            }
        }

        public global::OpenCL.Net.Device Device => unit.openclDevice;

        public CommandQueue CommandQueue => unit.CommandQueue;
        
        void SetEventCallback(Event evt, ExecutionStatus status, IntPtr userData)
        {
            GCHandle handle = new GCHandle();
            Cl.EventNotifyDelegate del = (@event, _status, _userData) =>
            {
                EventCallback(@event);
                handle.Free();
            };

            
            handle = GCHandle.Alloc(del);
            ClMgr.VerifyErrorCode(Cl.SetEventCallback(evt, status, del, userData));
        }
        

        public void OnCommandCompleted(Quasar.HyperionEngine.DataFlow.Command command)
        {
        }

        public void EnqueueOperation(Action operation)
        {                        
            ErrorCode err;
            var evt = Cl.CreateUserEvent(unit.device.context, out err);
            ClMgr.VerifyErrorCode(err);            

            lock (queue)
            {
                var lastCallback = queue.LastOrDefault(c => !c.finished);
                if (lastCallback != null)
                {
                    var oldAction = lastCallback.endAction;
                    lastCallback.endAction = () =>
                        {
                            if (oldAction != null) oldAction();
                            operation();
                            Cl.SetUserEventStatus(evt, ExecutionStatus.Complete);
                            Cl.ReleaseEvent(evt);
                        };
                }
                else
                {
                    operation();
                    Cl.SetUserEventStatus(evt, ExecutionStatus.Complete);
                    Cl.ReleaseEvent(evt);
                }
            }
        }

        public void Dispose()
        {
            var evts = GetWaitEvents();
            if (evts != null) Cl.WaitForEvents((uint)evts.Length, evts);
        }
        
        int ref_count;
        public void Addref() { ref_count++; }
        public void Release() { if (--ref_count == 0) Dispose(); }

        public override string ToString()
        {
            return string.Format("OpenCL _otherStream {0}", id);
        }
    }

    internal sealed class ClKernelLaunchParams : IKernelLaunchParams
    {
        readonly ClComputeKernel _kernel;
        readonly ClDevice _device;
        readonly ClComputationUnit _unit;

        readonly FunctionDescriptor functionDescriptor;

        const int HALF_SIZE = 2;
        const int FLOAT_SIZE = 4;
        const int DOUBLE_SIZE = 8;
        const int INT_SIZE = 4;

        public ClKernelLaunchParams(ClDevice device, ClComputationUnit unit, ClComputeKernel kernel, FunctionDescriptor functionDescriptor)
        {
            _device = device;
            _kernel = kernel;
            _unit = unit;
            this.scalarType = device.RuntimeSettings.TypeEnvironment.ScalarType;
            this.functionDescriptor = functionDescriptor;
        }
        
        public QValue[] retVals { internal set; get; }
        
        public IComputeKernel kernel { get { return _kernel; } }
        public IComputationUnit targetUnit { get { return _unit; } }
        
        uint count;

        HyStruct closureArgs;

        public int griddim1 { get; set; }
        public int griddim2 { get; set; }
        public int griddim3 { get; set; }

        public int blkdim1 { get; set;}
        public int blkdim2 { get; set; }
        public int blkdim3 { get; set; }

        public int ndims { get { return functionDescriptor.ndims; } }

        public int? sharedMemSize { get; set; }

        public void SetGridDims(int griddim1, int griddim2, int griddim3)
        {
            this.griddim1 = griddim1;
            this.griddim2 = griddim2;
            this.griddim3 = griddim3;            
        }

        public void SetBlockDims(int blkdim1, int blkdim2, int blkdim3)
        {
            this.blkdim1 = blkdim1;            
            this.blkdim2 = blkdim2;
            this.blkdim3 = blkdim3;
        }


        int lastIndex = -1;
        [Conditional("DEBUG")]
        void CheckIndex(int argIndex)
        {
            lastIndex = argIndex;
        }

        [Conditional("DEBUG")]
        void CheckArgCount()
        {
            ErrorCode err;
            int num = (int)Cl.GetKernelInfo(_kernel.Kernel, KernelInfo.NumArgs, out err).CastTo<int>();
            ClMgr.VerifyErrorCode(err);
#if DEBUG
            if (count != num) throw new InternalErrorException();
#endif
        }

        TypeSystem.ScalarTypes scalarType;

        public void SetArg(int argIndex, double value)
        {
            CheckIndex(argIndex);
            switch (scalarType)
            {
                case ScalarTypes.Single:
                    ClMgr.VerifyErrorCode(Cl.SetKernelArg<float>(_kernel.Kernel, count++, (float)value));
                    break;
                case ScalarTypes.Double:
                    ClMgr.VerifyErrorCode(Cl.SetKernelArg<double>(_kernel.Kernel, count++, value));
                    break;
                case ScalarTypes.Half:
                    ClMgr.VerifyErrorCode(Cl.SetKernelArg<HalfFloat>(_kernel.Kernel, count++, (HalfFloat)value));
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        public void SetArg(int argIndex, int value)
        {
            CheckIndex(argIndex);
            ClMgr.VerifyErrorCode(Cl.SetKernelArg<int>(_kernel.Kernel, count++, value));            
        }
        
        public void SetArg(int argIndex, Complex value)
        {
            CheckIndex(argIndex);
            switch (scalarType)
            {
                case ScalarTypes.Single:
                    ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, (IntPtr)(2 * FLOAT_SIZE), (FltComplex)value));
                    break;
                case ScalarTypes.Double:
                    ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, (IntPtr)(2 * DOUBLE_SIZE), value));
                    break;
                case ScalarTypes.Half:
                    ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, (IntPtr)(2 * HALF_SIZE), value));
                    break;
                default:
                    throw new NotSupportedException();                
            }
        }

        IMem GetRaw(IPinnableObject pinnable)
        {
            var unimemchunk = (ClMemChunk)pinnable.GetUnifiedPointer(_device.DevicePool).chunk;
            return unimemchunk.Mem;
        }

        public void SetArg(int argIndex, int[] dims, Matrix _value)
        {
            CheckIndex(argIndex);
            var value = (HyMatrix)_value;
            ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, GetRaw(value)));            
            foreach (var d in dims)
                ClMgr.VerifyErrorCode(Cl.SetKernelArg<int>(_kernel.Kernel, count++, d));            
        }
                
        public void SetArg(int argIndex, int[] dims, ComplexMatrix _value)
        {
            CheckIndex(argIndex);
            var value = (HyComplexMatrix)_value;
            ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, GetRaw(value)));            
            foreach (var d in dims)
                ClMgr.VerifyErrorCode(Cl.SetKernelArg<int>(_kernel.Kernel, count++, d));            
        }        

        public void SetArg(int argIndex, HyStruct structPtr)
        {
            CheckIndex(argIndex);
            if (structPtr == null)
            {
                ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, _device.dummyPtr));
            }
            else
            {
                ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, GetRaw(structPtr)));
            }
            if (argIndex == 0) closureArgs = structPtr;
        }

        public void SetArg(int argIndex, float[] value)
        {
            foreach (var v in value)
            {
                CheckIndex(argIndex);
                ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, (IntPtr)sizeof(float), v));
            }
        }

        public void SetArg(int argIndex, double[] value)
        {
            foreach (var v in value)
            {
                CheckIndex(argIndex);
                ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, (IntPtr)sizeof(double), v));
            }
        }

        public void SetArg(int argIndex, HalfFloat[] value)
        {
            throw new NotSupportedException();
        }

        public void SetArg(int argIndex, int[] value)
        {
            foreach (var v in value)
            {
                CheckIndex(argIndex);
                ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, (IntPtr)sizeof(int), v));
            }
        }
        
        public void SetArg(int argIndex, FltComplex[] value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                CheckIndex(argIndex);
                ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, (IntPtr)sizeof(float), value[i].re));
                ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, (IntPtr)sizeof(float), value[i].im));
            }
        }

        public void SetArg(int argIndex, Complex[] value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                CheckIndex(argIndex);
                ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, (IntPtr)sizeof(double), value[i].re));
                ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, (IntPtr)sizeof(double), value[i].im));
            }
        }
       
        public void SetArg(int argIndex, UnifiedPtr value)
        {	
            IMem raw = value.IsNull ? _device.dummyPtr : ((ClMemChunk)value.chunk).Mem;
            ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, raw));            
        }

        public void SetArg(int argIndex, QValue param)
        {
            throw new NotSupportedException();
        }

        public void SetArg(int argIndex, object obj, Type type)
        {
            SetArg(argIndex, Convert.ToInt32(obj));            
        }

        public void SetArg(int argIndex, QLambdaExpression lambdaExpr)
        {
            throw new NotSupportedException("Sadly, OpenCL 1.1 does not support passing function pointers!");
        }

        public void SetArgCount(int unused_count)
        {            
#if DEBUG
            if(unused_count != count) throw new InternalErrorException(
                "Actual number of kernel arguments does not correspond to expected number!");
#endif
            if(functionDescriptor.flags.HasFlag(FunctionFlags.UseSharedMemory))
                ClMgr.VerifyErrorCode(Cl.SetKernelArg(_kernel.Kernel, count++, (IntPtr)(sharedMemSize ?? 32 * 1024), null));
#if DEBUG
            CheckArgCount();
#endif
            lastIndex = -1;
        }

        public void CalculateOccupancy(out float occupancy, out int maxBlocksPerSM)
        {
            ((ClComputationUnit)targetUnit).CalculateOccupancy(_kernel, sharedMemSize, blkdim1 * blkdim2 * blkdim3,
                griddim1 * griddim2 * griddim3, out occupancy, out maxBlocksPerSM);
        }

        public void SetArgTextureParams(string argName, AccessModifiers accessModifiers, IPinnableObject pinnable,
            DeviceMemoryPool dmp, int numDims)
        {
            throw new NotSupportedException();
        }

        public void SetArgConstMem(string argName, IPinnableObject pinnable, DeviceMemoryPool dmp)
        {
        }

        public void SetArg(int argIndex, sbyte[] value)
        {
            throw new NotSupportedException();
        }

        public void SetArg(int argIndex, byte[] value)
        {
            throw new NotSupportedException();
        }

        public void SetArg(int argIndex, short[] value)
        {
            throw new NotSupportedException();
        }

        public void SetArg(int argIndex, ushort[] value)
        {
            throw new NotSupportedException();
        }

        public void SetArg(int argIndex, uint[] value)
        {
            throw new NotSupportedException();
        }

        public void SetArg(int argIndex, long[] value)
        {
            throw new NotSupportedException();
        }

        public void SetArg(int argIndex, ulong[] value)
        {
            throw new NotSupportedException();
        }

        public void SetArg(int argIndex, HalfFltComplex[] value)
        {
            throw new NotSupportedException();
        }
    }

    internal sealed class ClMemSubBuffer : ClMemChunk
    {
        public ClMemSubBuffer(ClDevice device, UnifiedPtr ptr, long size)
            : base(device, null, size)
        {
            ClMemChunk parentMem = (ClMemChunk)ptr.chunk;
            ErrorCode err;
            mem = Cl.CreateSubBuffer(parentMem.Mem, MemFlags.ReadWrite, BufferCreateTypes.Region,
    new BufferRegion((IntPtr)ptr.offset, (IntPtr)size), out err);
            ClMgr.VerifyErrorCode(err);
        }
	}
}
