/*
 * Runs Quasar compilations in the background on one lowest-priority worker thread, and supplies
 * memory columns for the debugger's value view. Compile prepares its own settings object, then
 * queues a job on PriorityScheduler.Lowest. The job first posts a start notification to the GTK
 * main loop and waits for it to run, then compiles, then posts a finish notification that also
 * disposes the compiler. The manager's constructor hooks the debugger's begin and end compilation
 * events to keep a counter and, for Spectroscope sessions, a lock on the manager.
 * CUDADebugProvider builds each cell's text from a value's IPinnableObject memory flags, or from
 * an estimated CPU size when the value has no such flags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Gtk;
using Quasar.Computations.CUDA;
using Quasar.Computations;
using Quasar.HyperionEngine;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

using Quasar.Computations.Math;

using Quasar.Compiler;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;
using System.Runtime.InteropServices;
using System.Runtime;

namespace Quasar.Redshift.QuasarLink
{
    public class BackgroundCompilationServiceManager
    {
        /// <summary>
        /// Static, so it is shared by every manager: incremented on each begin event and reset by
        /// any end event, so two begins followed by one end give 2 and then 0.
        /// </summary>
        protected static int counter = 0;
        /// <summary>
        /// Set at the start of each background job and cleared by the finish callback or by an end
        /// event whose mode is BackgroundCompilation.
        /// </summary>
        protected bool isCompiling = false;

        public BackgroundCompilationServiceManager()
        {
            RedshiftCore.Debugger.OnBeginCompilation += (debugger, programName, stage, mode) =>
            {
                // Monitor ownership belongs to a thread, so the matching Exit in the end handler
                // must run on the thread that raised this begin event for the same session type.
                if (RedshiftCore.Debugger.GetCurrentSession() is Spectroscope.Debugger)
                    Monitor.Enter(this);
                Interlocked.Increment(ref counter);
            };
            RedshiftCore.Debugger.OnEndCompilation += (debugger, programName, stage, mode) =>
            {
                if (mode == Spectroscope.CompilationMode.BackgroundCompilation)
                    this.isCompiling = false;
                counter = 0;
                if (RedshiftCore.Debugger.GetCurrentSession() is Spectroscope.Debugger)
                    Monitor.Exit(this);
            };
        }

        /// <summary>
        /// A TaskScheduler that runs queued tasks on its own threads at a fixed priority; with a
        /// concurrency level of 1, tasks run one at a time in the order they were queued.
        /// </summary>
        public class PriorityScheduler : TaskScheduler
        {
            private BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
            /// <summary>
            /// Stays null until the first QueueTask, so a scheduler that never gets a task creates
            /// no threads.
            /// </summary>
            private Thread[] _threads;
            private ThreadPriority _priority;

            /// <summary>
            /// Created when the class is first used, but each starts threads only on its first
            /// task; here only Lowest receives work.
            /// </summary>
            public static PriorityScheduler AboveNormal = new PriorityScheduler(ThreadPriority.AboveNormal);
            public static PriorityScheduler BelowNormal = new PriorityScheduler(ThreadPriority.BelowNormal);
            public static PriorityScheduler Lowest = new PriorityScheduler(ThreadPriority.Lowest);
            /// <summary>Initializes a new instance of the PriorityScheduler class with the specified priority.</summary>
            /// <param name="priority">The priority to assign to all threads.</param>
            public PriorityScheduler(ThreadPriority priority)
            {
                _priority = priority;
            }

            private readonly int _maximumConcurrencyLevel = 1;
            /// <summary>Gets the maximum concurrency level this TaskScheduler supports.</summary>
            public override int MaximumConcurrencyLevel { get { return _maximumConcurrencyLevel; } }

            /// <summary>Gets an enumerable of the tasks currently scheduled on this scheduler.</summary>
            /// <returns>An enumerable of the tasks currently scheduled.</returns>
            protected override IEnumerable<Task> GetScheduledTasks()
            {
                return _tasks;
            }

            /// <summary>Queues a task to the scheduler.</summary>
            /// <param name="task">The task to be queued.</param>
            protected override void QueueTask(Task task)
            {
                _tasks.Add(task);
                if (_threads == null)
                {
                    _threads = new Thread[_maximumConcurrencyLevel];
                    for (int i = 0; i < _threads.Length; i++)
                    {
                        _threads[i] = new Thread(
                            () =>
                            {
                                // GetConsumingEnumerable blocks while the queue is empty and ends
                                // only after CompleteAdding, so each worker waits for work for as
                                // long as it lives; IsBackground keeps it from holding the process
                                // open.
                                foreach (Task t in _tasks.GetConsumingEnumerable())
                                    TryExecuteTask(t);
                            }
                            );
                        _threads[i].Name = string.Format("PriorityScheduler: {0}", i);
                        _threads[i].Priority = _priority;
                        _threads[i].IsBackground = true;
                        // A fixed culture keeps number and date formatting on the worker the same
                        // on every machine, e.g. 1.5 is written as "1.5" and not "1,5".
                        _threads[i].CurrentCulture = new System.Globalization.CultureInfo("en-US");
                        _threads[i].Start();
                    }
                }
            }

            /// <summary>Determines whether a Task may be inlined.</summary>
            /// <param name="task">The task to be executed.</param>
            /// <param name="taskWasPreviouslyQueued">Whether the task was previously queued.</param>
            /// <returns>true if the task was successfully inlined; otherwise, false.</returns>
            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                // Refusing inlining keeps every task on the scheduler's own thread and priority,
                // even when a caller waits on it from another thread.
                return false;
            }

            /// <summary>
            /// Aborts the worker threads of this instance; because Lowest is static, this affects
            /// every caller that schedules on it.
            /// </summary>
            public void Stop()
            {
                if (_threads != null)
                {
                    for (int i = 0; i < _threads.Length; i++)
                        _threads[i].Abort();
                }
            }
        }

        /// <summary>
        /// Returns once the job is queued; the compiled program and messages are passed later to
        /// OnCompilationFinishedProxy on the GTK thread. qModule is the file name handed to
        /// CompileFile.
        /// </summary>
        public void Compile(string qModule, Quasar.Compiler.CompilerSettings settings, Quasar.Compiler.CompiledProgram.Pool pool)
        {
            Quasar.Compiler.CompilerSettings nsettings = settings;
            // A transparent proxy means settings sits behind .NET remoting, so a local object is
            // rebuilt from its byte serialization; otherwise Clone supplies the object that
            // receives the three flag writes below.
            if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(nsettings))
                // We are in a different world, transfer across using builtin serialization
                nsettings = Quasar.Compiler.CompilerSettings.Deserialize(((Quasar.Remoting.ITransferable)settings).SerializeToByteArray());
            else
                nsettings = nsettings.Clone();

            nsettings.DisableLambdaToRegularConversion = false;
            nsettings.SuppressExternalCompilation = true;
            nsettings.SuppressTransformLogging = false;

            Action<object> bc = (a) =>
            {
                this.isCompiling = true;
                Quasar.Compiler.Compiler compiler = new Quasar.Compiler.Compiler(nsettings, pool, new System.IO.StringWriter());
                compiler.customFileLoader = RedshiftCore.Debugger.CustomFileLoader;
                Quasar.Compiler.CompiledProgram program = null;

                // Gtk.Application.Invoke only queues the delegate on the main loop, so this event
                // makes the worker block until the start notification has actually run.
                AutoResetEvent evt = new AutoResetEvent(false);
                // Must wait to ensure we are not cutting in on a compilation that is FINISHING while others are compiling
                Gtk.Application.Invoke(delegate
                {
                    RedshiftCore.Debugger.OnCompilationStartProxy(RedshiftCore.Debugger.GetCurrentSession(), qModule,
                        new Spectroscope.DebuggerEventArgs(RedshiftCore.Debugger.GetCurrentSession()),
                    Spectroscope.CompilationMode.BackgroundCompilation);
                    evt.Set();
                });
                evt.WaitOne();

                try
                {
                    // The null argument and AutoDetect leave the second parameter unset and let
                    // the compiler choose the module type.
                    compiler.CompileFile(qModule /*filename*/, null, Quasar.Compiler.ModuleTypes.AutoDetect);
                }
                catch (Quasar.Compiler.CompilationAbortedException)
                {

                }
                catch (Quasar.Compiler.CompilerMultipleErrorException)
                {
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Running in finally means the program is read after an abort, after multiple
                    // errors and after any other exception; after a failure it may be partial or
                    // null.
                    program = compiler.Program;
                }

                // Posted without waiting, so the worker goes on at once; the compiler is disposed
                // on the GTK thread only after the finish handler has read its messages.
                Gtk.Application.Invoke(delegate
                {
                    RedshiftCore.Debugger.OnCompilationFinishedProxy(RedshiftCore.Debugger.GetCurrentSession(), qModule,
                        program, compiler.messages != null ? compiler.messages : new List<Quasar.Compiler.CompilerMessage>(), Quasar.Spectroscope.CompilationMode.BackgroundCompilation);
                    this.isCompiling = false;

                    compiler.Dispose();
                });

                // With per-thread runtime contexts, the engine and interpreter contexts set up on
                // this worker would be left behind for the next job, so they are cleared here.
                if (RuntimeSystem.UseRuntimeContextPerThread)
                {
                    // Reset properties, which are now invalid
                    Quasar.Computations.CoreLibrary.ComputationEngine = null; // Setting the property will automatically set the engine for static calls
                    Quasar.Interpreter.DirectInterpreter.Contexts = null;
                }
            };

            // An explicit scheduler and CancellationToken.None mean the job runs on the Lowest
            // worker and cannot be cancelled through the token.
            Task.Factory.StartNew(bc, null, System.Threading.CancellationToken.None, TaskCreationOptions.None, PriorityScheduler.Lowest);
        }

        internal void Stop()
        {
            PriorityScheduler.Lowest.Stop();
        }

        /// <summary>
        /// True from the start of a job until its finish callback or a background end event clears
        /// the field.
        /// </summary>
        public bool IsCompiling { get { return isCompiling; } }
    }


    /// <summary>
    /// Supplies debugger value columns for CUDA-side objects: memory used on GPU and CPU, which
    /// side is dirty and the GPU address.
    /// </summary>
    public class CUDADebugProvider : IDeviceDebugProvider
    {
        /// <summary>
        /// GetMarkupText switches on these ids (0 to 3), so changing an id here also requires
        /// changing the matching case there.
        /// </summary>
        ValueDebugColumn[] columns = new ValueDebugColumn[]
        {
            new ValueDebugColumn() { id = 0, isVisible = true, name = "GPU memory", rendererType = ValueDebugColumn.RendererTypes.Text, description = "The total amount of GPU memory used by this object" },
            new ValueDebugColumn() { id = 1, isVisible = true, name = "CPU memory", rendererType = ValueDebugColumn.RendererTypes.Text, description = "The total amount of CPU memory used by this object" },
            new ValueDebugColumn() { id = 2, isVisible = true, name = "Dirty", rendererType = ValueDebugColumn.RendererTypes.Text, description = "Indicates whether this object is dirty in CPU/GPU memory"},
            new ValueDebugColumn() { id = 3, isVisible = true, name = "GPU address", rendererType = ValueDebugColumn.RendererTypes.Text, description = "The address at which this object is stored in GPU memory"}
        };

        public CUDADebugProvider()
        {
        }

        public ValueDebugColumn[] GetValueDebugColumns()
        {
            return columns;
        }

        /// <summary>
        /// Returns true when it fills the cell, with empty text for a blank cell. A value that is
        /// not pinnable only gets the CPU column, e.g. the string "ab" shows 4 bytes; every other
        /// column returns false.
        /// </summary>
        public bool GetMarkupText(ValueDebugColumn column, QValue value, out string markupText)
        {
            var marshalled = value.value as Quasar.Computations.CUDA.IPinnableObject;

            markupText = string.Empty;
            if (marshalled == null)
            {
                if (column.id == 1) // CPU memory
                {
                    var sizeBytes = GetCPUSizeBytes(value);
                    markupText = sizeBytes == 0 ? string.Empty : FormatBytes(sizeBytes);
                    return true;
                }
                return false;
            }

            // A bit mask; each "> 0" test checks one CuMemFlags bit.
            var flags = marshalled.MemFlags;

            switch (column.id)
            {
                case 0: // GPU memory
                    if ((flags & CuMemFlags.InDeviceMemory) > 0)
                    {
                        var sizeBytes = GetGPUSizeBytes(value);
                        markupText = FormatBytes(sizeBytes);
                    }
                    break;
                case 1: // CPU memory
                    if ((flags & CuMemFlags.InSystemMemory) > 0)
                    {
                        var sizeBytes = GetCPUSizeBytes(value);
                        markupText = FormatBytes(sizeBytes);
                    }
                    break;
                case 2: // Dirty
                    // Device dirtiness is tested first, so when both dirty bits are set the cell
                    // shows "GPU mem".
                    if ((flags & CuMemFlags.DirtyInDevMem) > 0)
                        markupText = "GPU mem";
                    else if ((flags & CuMemFlags.DirtyInSysMem) > 0)
                        markupText = "CPU mem";
                    else
                        markupText = "Not dirty";
                    break;
                case 3: // GPU address
                    // The address is queried only while the object is in device memory; otherwise
                    // the cell stays empty.
                    if ((flags & CuMemFlags.InDeviceMemory) > 0)
                        markupText = FormatAddress(CuEngine.GetAddress(marshalled));
                    break;
            }

            // Also true for a column id outside 0 to 3, which then shows empty text.
            return true;
        }

        private string FormatBytes(long bytes)
        {
            return Quasar.Runtime.GUI.Misc.FormatBytes(bytes);
        }

        private string FormatAddress(UInt64 address)
        {
            return Quasar.Runtime.GUI.Misc.FormatAddress(address);
        }
        /// <summary>
        /// Expects value.value to be the CUDA type that matches value.type; e.g. a CuMatrix with
        /// ElemSize 4 and 1000 elements gives 4000. Any other type gives 0.
        /// </summary>
        private long GetGPUSizeBytes(QValue value)
        {
            long sizeBytes = 0;
            switch (value.type)
            {
                case QValue.Types.QVT_MATRIX:
                    var mth = (value.value as CuMatrix);
                    sizeBytes = mth.ElemSize * mth.numel;
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    var cmth = (value.value as CuComplexMatrix);
                    sizeBytes = Marshal.SizeOf(cmth.elemType) * cmth.numel;
                    break;
                case QValue.Types.QVT_TYPEDOBJECT:
					var nmth = (value.value as CuTypedObject);
					sizeBytes = nmth.TypeInfo.GetTypedObjectInfo().marshalledSize;
                    break;
                default:
                    break;
            }
            return sizeBytes;
        }

        /// <summary>
        /// Estimates host memory from the element count and element size; null payloads and
        /// unhandled types give 0.
        /// </summary>
        internal static long GetCPUSizeBytes(QValue value)
        {
            long sizeBytes = 0;
            switch (value.type)
            {
                case QValue.Types.QVT_SCALAR:
                    // Marshal.SizeOf on the boxed scalar gives its unmanaged size, e.g. 8 for a
                    // double.
                    sizeBytes = System.Runtime.InteropServices.Marshal.SizeOf(value.value);
                    break;
                case QValue.Types.QVT_STRING:
                    if (string.IsNullOrEmpty(value.value as string))
                        sizeBytes = 0;
                    else
                        sizeBytes = Encoding.Unicode.GetByteCount(value.value as string);
                    break;
                case QValue.Types.QVT_MATRIX:
                    var mth = (value.value as Quasar.Computations.Math.Matrix);
                    if (mth == null)
                        sizeBytes = 0;
                    else
                    {
                        int elemSize = mth.ElemSize;

                        // Reference-like elements count as one pointer each, e.g. 100 strings on a
                        // 64-bit process give 800 bytes; TypedObjectPtr counts as two pointers, 16
                        // bytes each on 64-bit.
                        switch (mth.elemTypeId)
                        {
                            case MatrixElemTypeId.String:
                            case MatrixElemTypeId.QValue:
                            case MatrixElemTypeId.TypedObject:
                            case MatrixElemTypeId.FunctionPointer:
                            case MatrixElemTypeId.UntypedObject:
                                // pointer sizes
                                elemSize = IntPtr.Size;
                                break;
                            case MatrixElemTypeId.TypedObjectPtr:
                                elemSize = IntPtr.Size * 2;
                                break;
                            default:
                                break;
                        }
                        // When ElemSize is 0 and no case above applies, the marshalled size of the
                        // element type is used instead.
                        if (elemSize == 0)
                            elemSize = Marshal.SizeOf(mth.elemType);
                        sizeBytes = elemSize * mth.numel;
                        break;
                    }
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    var cmth = (value.value as Quasar.Computations.Math.ComplexMatrix);
                    if (cmth == null)
                        sizeBytes = 0;
                    else
                        sizeBytes = Marshal.SizeOf(cmth.elemType) * cmth.numel;
                    break;
                case QValue.Types.QVT_TYPEDOBJECT:
                    var nmth = (value.value as Quasar.Computations.QTypedObject);
                    if (nmth == null)
                        sizeBytes = 0;
                    else
                        sizeBytes = nmth.TypeInfo.GetTypedObjectInfo().marshalledSize;
                    break;
                default:
                    break;
            }
            return sizeBytes;
        }

        /// <summary>
        /// Returns null for every column; this provider adds no custom renderer.
        /// </summary>
        public Gtk.CellRenderer ProvideCustomCellRenderer(ValueDebugColumn column)
        {
            return null;
        }
    }
}
