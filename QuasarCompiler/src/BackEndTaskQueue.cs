using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

namespace Quasar.Compiler
{
    /// <summary>
    /// A back-end task queue.
    /// </summary>
    public class BackEndTaskQueue
    {
        /// <summary>
        /// These counters are written from worker threads through Interlocked and polled by
        /// RunTasks, so they are volatile.
        /// </summary>
        volatile int numTasksCompleted, numMsgAwaiting;
        /// <summary>
        /// Set once in RunTasks before any task starts; it is the total shown in each progress
        /// message.
        /// </summary>
        int numTasksStarted;
        bool enableParallelCompilation;
        readonly System.Collections.Generic.Queue<Action<TextWriter>> tasks = new System.Collections.Generic.Queue<Action<TextWriter>>();

        /// <summary>
        /// Initializes a new <see cref="Quasar.Compiler.BackEndTaskQueue"/> instance.
        /// </summary>
        /// <param name="enableParallelCompilation"></param>
        public BackEndTaskQueue(bool enableParallelCompilation)
        {
            this.enableParallelCompilation = enableParallelCompilation;
        }

        /// <summary>
        /// Represents a callback invoked when the execution progress changes.
        /// </summary>
        public delegate void ProgressDelegate(int numTasksCompleted, int numTotalTasks);

        /// <summary>
        /// Event storage; add and remove update it with compare-exchange, so handlers can be
        /// attached from any thread without a lock.
        /// </summary>
        ProgressDelegate onProgress;
        /// <summary>
        /// An event invoked when the execution progress changes.
        /// </summary>
        public event ProgressDelegate OnProgress
        {
            add
            {
                ProgressDelegate initialValue, current;
                initialValue = this.onProgress;
                do
                {
                    current = initialValue;
                    // The exchange only succeeds when onProgress still holds the value read; if another
                    // thread changed it, the loop retries with the new value.
                    initialValue = System.Threading.Interlocked.CompareExchange(ref this.onProgress, (ProgressDelegate)Delegate.Combine(current, value), current);
                }
                while (initialValue != current);
            }
            remove
            {
                ProgressDelegate initialValue, current;
                initialValue = this.onProgress;
                do
                {
                    current = initialValue;
                    initialValue = System.Threading.Interlocked.CompareExchange(ref this.onProgress, (ProgressDelegate)Delegate.Remove(current, value), current);
                }
                while (initialValue != current);
            }
        }


        /// <summary>
        /// Posts a new task that can be run in parallel.
        /// </summary>
        public void EnqueueTask(Action<TextWriter> task)
        {
            tasks.Enqueue(task);
        }

        /// <summary>
        /// Posts serial tasks, i.e. tasks that are run in order.
        /// </summary>
        public void EnqueueSerialTasks(params Action<TextWriter>[] serialTasks)
        {
            // enqueue a task starting all of the serial tasks
            Action<TextWriter> task = (outputWriter) =>
            {
                // The tasks run in array order on one thread and share one writer; an exception
                // stops the rest of the batch.
                foreach (var t in serialTasks)
                {
                    t(outputWriter);
                }
            };
            EnqueueTask(task);
        }

        /// <summary>
        /// Gets the number of tasks that have not run yet, i.e. the queue size.
        /// </summary>
        public int Count
        {
            get
            {
                return tasks.Count;
            }
        }

        /// <summary>
        /// The returned action takes the queue as its state, so it fits
        /// Task.Factory.StartNew(Action&lt;object&gt;, object).
        /// </summary>
        static Action<object> RunTaskCaptureConsoleOutput(Action<TextWriter> task)
        {
            return (state) =>
            {
                BackEndTaskQueue self = (BackEndTaskQueue)state;
                var sb = new System.Text.StringBuilder();
                var outputWriter = new StringWriter(sb);
                try
                {
                    task(outputWriter);
                    string response;
                    lock (outputWriter)
                    {
                        response = sb.ToString();
                    }
                    // process only the first line
                    int newline;
                    // Only the first line goes into the progress message, for example "3/10 done"
                    // from "done\nmore".
                    if ((newline = response.IndexOf('\n')) >= 0)
                    {
                        response = response.Substring(0, newline);
                    }

                    // The count is taken here, on the worker, so each task prints its own
                    // position.
                    int finishedTasks = Interlocked.Increment(ref self.numTasksCompleted);

                    // show also a progress message
                    self.LockConsole((obj, args) =>
                    {
                        Console.Write("{0}/{1} ", finishedTasks, self.numTasksStarted);
                        Console.WriteLine(response.TrimTrailingEOL());
                        // Pairs with the increment in LockConsole; RunTasks keeps pumping messages
                        // while this count is above zero.
                        Interlocked.Decrement(ref self.numMsgAwaiting);
                    });
                }
                catch (Exception e)
                {
                    self.LockConsole((obj, args) =>
                    {
                        // A failed task also counts as completed, otherwise the wait loop in
                        // RunTasks would never end.
                        int finishedTasks = Interlocked.Increment(ref self.numTasksCompleted);
                        Console.Write("{0}/{1} ", finishedTasks, self.numTasksStarted);
                        lock (outputWriter)
                        {
                            Console.WriteLine(sb.ToString());
                        }
                        Interlocked.Decrement(ref self.numMsgAwaiting);
                    });
                    // The exception is rethrown so the task is faulted and RunTasks can report it
                    // after all tasks finish.
                    throw e;
                }
                finally
                {
                }
            };
        }

        void LockConsole(EventHandler handler)
        {
            // Counted before the handler runs or is posted, so a message waiting in the GTK queue
            // is already counted.
            Interlocked.Increment(ref numMsgAwaiting);
            // On the main thread, or in a terminal server session, the handler runs at once; other
            // threads post it to the GTK main loop.
            if (RuntimeSystem.IsMainThread() ||
                RuntimeSystem.IsTerminalServerSession())
            {
                handler(this, EventArgs.Empty);
            }
            else
            {
                Gtk.Application.Invoke(this, EventArgs.Empty, handler);
            }
        }

        /// <summary>
        /// Run all queued tasks. Tasks may run in parallel, depending on the
        /// <c>parallelCompilation</c> flag passed to the constructor.
        /// </summary>
        public void RunTasks()
        {
            var taskList = new List<Task>();
            // Taken before the queue is drained, since dequeuing lowers Count.
            numTasksStarted = tasks.Count;
            int lastMsgCompleted = 0;
            numTasksCompleted = 0;
            if (enableParallelCompilation)
            {
                // run parallel until all tasks are completed
                while (tasks.Count > 0)
                {
                    var task = tasks.Dequeue();
                    taskList.Add(Task.Factory.StartNew(RunTaskCaptureConsoleOutput(task), this));
                }

                bool mainThread = RuntimeSystem.IsMainThread();
                // Ends only when every task, failed or not, has raised numTasksCompleted.
                while (numTasksCompleted < numTasksStarted)
                {
                    // On the main thread the GTK loop must be pumped, or the console writes posted
                    // by the workers would never run.
                    if (mainThread)
                    {
                        // run the message loop in the main thread
                        RuntimeSystem.HandleMessageLoop(true);
                    }
                    else
                    {
                        Thread.Sleep(50);
                    }
                    // Progress is reported only when the count has moved, and several completions
                    // may show up in a single report.
                    if (numTasksCompleted > lastMsgCompleted)
                    {
                        lastMsgCompleted = numTasksCompleted;
                        // show a progress message
                        if (onProgress != null)
                        {
                            onProgress(lastMsgCompleted, numTasksStarted);
                        }
                    }
                }

                // check if any exception happened; a failed task counts itself completed before it
                // rethrows, so every task is waited for (without throwing) first
                Task.WhenAll(taskList).ContinueWith(all => { }).Wait();
                foreach (var t in taskList)
                {
                    if (t.IsFaulted)
                    {
                        // Only the first faulted task is thrown, with its inner exception when
                        // there is one.
                        throw t.Exception.InnerException ?? t.Exception;
                    }
                }

                // pull remaining messages from the message queue
                long terminationTime = DateTime.UtcNow.Ticks + 1000000 / 10;
                // The deadline is 100000 ticks, that is 10 ms, after which output still waiting in
                // the queue is given up.
                while (numMsgAwaiting > 0 &&
                       DateTime.UtcNow.Ticks < terminationTime)
                {
                    RuntimeSystem.HandleMessageLoop(true);
                }
            }
            else
            {
                // run all tasks in order on the same thread
                while (tasks.Count > 0)
                {
                    var task = tasks.Dequeue();
                    // Runs on the caller's thread with the queue as state; an exception stops the
                    // loop and leaves later tasks queued.
                    RunTaskCaptureConsoleOutput(task)(this);

                    // show a progress message
                    if (onProgress != null)
                    {
                        // In serial mode the count advances by exactly one per task.
                        onProgress(++lastMsgCompleted, numTasksStarted);
                    }
                }
            }
        }
    }
}
