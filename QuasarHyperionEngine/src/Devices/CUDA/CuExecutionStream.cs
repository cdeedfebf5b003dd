/*
 * Wraps one CUDA stream with a pool of timing-disabled events that let this stream wait on another
 * stream's work without blocking the host. SynchronizeToStream takes a pooled event, records it on
 * the other stream and makes this stream wait on it. The event stays in waitEvents until
 * OnCommandCompleted returns it to the pool it came from. When no event is free, or the other
 * stream is not a CUDA stream, it falls back to a blocking host wait. A reference count that
 * starts at one disposes the stream when it reaches zero.
 */
using GASS.CUDA;
using GASS.CUDA.Types;
using Quasar.Computations;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Quasar.HyperionEngine.Devices.CUDA
{
    internal sealed class CuExecutionStream : IExecutionStream, IDisposable, IRefCountable
    {
        private sealed class WaitEvent : IDisposable
        {
            public CUevent evt;
            /// <summary>
            /// This is the stream whose pool the event returns to and whose CUDA handle destroys
            /// it. For a wait across devices, it is the other stream, not the one that waits.
            /// </summary>
            public CuExecutionStream owner;

            public WaitEvent(CUevent evt, CuExecutionStream owner)
            {
                this.evt = evt;
                this.owner = owner;
            }



            public void Return()
            {
                owner.availableEvents.Enqueue(this);
            }

            public static implicit operator CUevent(WaitEvent e)
            {
                return e.evt;
            }

            public void Dispose()
            {
                owner.cuda.DestroyEvent(evt);
            }
        }

        private readonly int id;
        private int ref_count;
        private readonly CuComputationUnit unit;
        private readonly CUstream stream;
        private readonly GASS.CUDA.CUDA cuda;
        private int load;

        private readonly Queue<WaitEvent> availableEvents = new Queue<WaitEvent>();

        private readonly Queue<WaitEvent> waitEvents = new Queue<WaitEvent>();


        public CuExecutionStream(CuComputationUnit unit, int id)
        {
            cuda = ((CuDevice)unit.Device).cuda;
            stream = cuda.CreateStream(StreamFlags.Default);
            this.unit = unit;
            this.id = id;
            ref_count = 1;
            // The pool holds one more than 64 events per concurrent stream the device allows, so 4
            // concurrent streams give 257 events.
            int pool_size = 64 * unit.Device.DeviceContext.MaxConcurrentStreams + 1;
            for(int i = 0; i < pool_size; i++)
            {
                availableEvents.Enqueue(new WaitEvent(cuda.CreateEvent(CUEventFlags.DisableTiming), this));
            }
        }

        public static implicit operator GASS.CUDA.Types.CUstream(CuExecutionStream str)
        {
            // A null wrapper converts to the default handle value instead of throwing.
            return str != null ? str.stream : default(GASS.CUDA.Types.CUstream);
        }

        public int Id
        {
            get
            {
                return id;
            }
        }

        public IComputationUnit Unit
        {
            get
            {
                return unit;
            }
        }
        

        public ExecutionStreamState GetState()
        {
            return new ExecutionStreamState() { Load = load };
        }

        public bool Finished()
        {
            // Any result other than SUCCESS, including pending work, counts as not finished.
            return cuda.StreamQuery(stream) == GASS.CUDA.CUResult.SUCCESS;
        }

        public void SynchronizeHost()
        {
             unit.Select();
             cuda.SynchronizeStream(stream);
        }

        public void SynchronizeToStream(IExecutionStream _otherStream)
        {
            if (_otherStream == this)
            {
                return;
            }
            CuExecutionStream otherStream = _otherStream as CuExecutionStream;
            WaitEvent evt;
            if (otherStream != null && otherStream.unit.Device == unit.Device)
            {
                // On the same device, the event comes from this stream's own pool. An empty pool
                // means waiting on the host for the other stream.
                if (!Utils.TryDequeue(availableEvents, out evt))
                {
                    _otherStream.SynchronizeHost();
                    return;
                }
                unit.Select();
                cuda.RecordEvent(evt, otherStream.stream);
                cuda.StreamWaitEvent(stream, evt);
                waitEvents.Enqueue(evt);
            }
            else if (otherStream != null)
            {
                // On a different device, the event comes from the other stream's pool and is
                // recorded with that unit selected. This unit is then selected for the wait, and
                // the event later returns to the other stream's pool.
                if (!Utils.TryDequeue(otherStream.availableEvents, out evt))
                {
                    _otherStream.SynchronizeHost();
                    return;
                }
                otherStream.unit.Select();
                cuda.RecordEvent(evt, otherStream.stream);
                unit.Select();
                cuda.StreamWaitEvent(stream, evt);
                waitEvents.Enqueue(evt);
            }
            else
            {
                _otherStream.SynchronizeHost();
            }
        }

        /// <summary>
        /// Recycles every event this stream has waited on since the last completed command. Until
        /// then, each wait between streams takes one event out of a pool.
        /// </summary>
        public void OnCommandCompleted(Quasar.HyperionEngine.DataFlow.Command command)
        {
            ReturnWaitEvents();
        }

        /// <summary>
        /// Enqueues host action to this stream.
        /// It is supposed that the queue calls the operation in its own thread.
        /// </summary>
        /// <param name="operation">Operation to be enqueued.</param>
        public void EnqueueOperation(Action operation)
        {
            // When the stream has no pending work, the action runs at once on the calling thread
            // and the load counter is not touched.
            if (Finished())
            {
                operation();
                return;
            }
            Interlocked.Increment(ref load);
            GCHandle handle = new GCHandle();
            CUstreamCallback callback = delegate(CUstream a, GASS.CUDA.CUResult b, IntPtr c)
            {
                operation();
                Interlocked.Decrement(ref load);
                // The closure captures the handle variable, so this frees the handle allocated
                // below, which keeps the delegate alive while native code holds it.
                handle.Free();
            };            

            if (unit.supportsStreamCallback)
            {
                handle = GCHandle.Alloc(callback, GCHandleType.Normal);
                cuda.AddStreamCallback(stream, callback, IntPtr.Zero, 0);
                RuntimeSystem.HandleMessageLoop(false);
            }
            else
            {
                throw new NotSupportedException("CUDA stream callbacks are not supported!");

            }
        }

        private void ReturnWaitEvents()
        {
            WaitEvent evt;
            while (Utils.TryDequeue(waitEvents, out evt))
            {
                evt.Return();
            }
        }



        public void Dispose()
        {
            WaitEvent evt;
            // Destroys the pooled events before the stream itself.
            while (Utils.TryDequeue(availableEvents, out evt))
            {
                evt.Dispose();
            }
            cuda.DestroyStream(stream);
        }

        public void Addref()
        {
            ref_count++;
        }

        public void Release()
        {
            ref_count--;
            // The count starts at one from the constructor, so a single Release without any Addref
            // disposes the stream.
            if (ref_count == 0)
            {
                this.Dispose();
            }
        }


        public override string ToString()
        {
            return string.Format("CUDA stream {0}", id);
        }

    }
}
