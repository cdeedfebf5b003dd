/*
 * Runs queued work for a CPU device on its own worker thread, one thread per stream, fed by a
 * blocking first-in-first-out queue of tasks. Callers enqueue actions, event pulses or a terminate
 * marker, and the worker runs them in order while counting how many are still outstanding. Host
 * synchronization enqueues an event and waits for the worker to reach it. Stream-to-stream
 * synchronization makes this stream's thread block until the other stream signals.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

using Quasar.HyperionEngine.DataFlow;
using Quasar.Computations;

namespace Quasar.HyperionEngine.Devices.CPU
{
	internal sealed class CpuExecutionStream : IExecutionStream
	{
		private readonly int id;
		private int ref_count;

		private readonly CpuComputationUnit unit;
		private readonly BlockingCollection<Task> queue;
		/// <summary>
		/// Tasks queued but not yet finished: raised before each Add and lowered by the worker
		/// after each task, so zero means the last queued task has completed.
		/// </summary>
		private int itemCount;

		
		public CpuExecutionStream(CpuComputationUnit unit, int id)
		{
			this.id = id;
			this.ref_count = 1;
			this.unit = unit;

			queue = new BlockingCollection<Task>(new ConcurrentQueue<Task>());

			var th = new Thread(ThreadProc);
			// The creating thread's engine is passed as the start argument so the worker can
			// install it as its own Current before running any task.
			th.Start(ComputationEngine.Current);
		}

		public int Id
		{
			get { return id; }
		}
		
		public IComputationUnit Unit
		{
			get { return unit; }
		}
	
		public ExecutionStreamState GetState()
		{
			return new ExecutionStreamState() { Load = queue.Count };
		}

		private void ThreadProc(Object engine)
		{
			ComputationEngine.Current = (ComputationEngine)engine;

			// Blocks until a task arrives, and tasks run strictly one after another.
			foreach (var task in queue.GetConsumingEnumerable())
			{
				switch (task.taskType)
				{
					case TaskTypes.Action:
						ComputationEngine.Log(LogMsg.ExecutionFlow, "CPU device: Action on thread {0} - {1}", id, task.action.Method.ToString());
						task.action();
						ComputationEngine.Log(LogMsg.ExecutionFlow, "CPU device: Action finished on thread {0}", id, task.action.Method.ToString());
						break;

					case TaskTypes.Terminate:
						ComputationEngine.Log(LogMsg.ExecutionFlow, "CPU Thread {0} terminated", id);
						// Returning ends the thread, so tasks queued after Terminate never run.
						return;

					case TaskTypes.PulseEvent:
						task.evt.Set();
						break;
				}
						
				Interlocked.Decrement(ref itemCount);
			}
		}

		public bool Finished()
		{
			return itemCount == 0;
		}

		internal WaitHandle GetWaitEvent()
		{			
			// Null tells the caller there is nothing to wait for.
			if (Finished())
				return null;

			AutoResetEvent evt = new AutoResetEvent(false);

			// Counted like any task, so Finished stays false until the pulse itself has been
			// processed.
			Interlocked.Increment(ref itemCount);
			queue.Add(new Task(TaskTypes.PulseEvent, evt));
			
			return evt;
		}

		public void SynchronizeHost()
		{
			var evt = this.GetWaitEvent();
			if (evt != null)
			{
				ComputationEngine.Log(LogMsg.ExecutionFlow, "CPU device: host synchronization starts for stream {0}", id);
				
				evt.WaitOne();
				evt.Close();
				
				ComputationEngine.Log(LogMsg.ExecutionFlow, "CPU device: host synchronization ends for stream {0}", id);
			}
		}

		public void SynchronizeToStream(IExecutionStream otherStream)
		{
			if ((otherStream == this) || otherStream.Finished())
				return;

			ComputationEngine.Log(LogMsg.ExecutionFlow, "CPU device: Stream {0} waits for {1}", id, otherStream);

			AutoResetEvent evt = new AutoResetEvent(false);
			// Example: with 3 tasks pending on the other stream, evt is set after those 3, and
			// everything later on this stream waits behind WaitOne.
			otherStream.EnqueueOperation(() => evt.Set());
			this.EnqueueOperation(() =>
			                      {
				evt.WaitOne();
				evt.Dispose();
			});
		}
		
		public void EnqueueOperation(Action operation)
		{
			Interlocked.Increment(ref itemCount);
			queue.Add(new Task(TaskTypes.Action, operation));
		}

		public void OnCommandCompleted(Command command)
		{
		}

		public void Dispose()
		{
			queue.Add(new Task(TaskTypes.Terminate, (Action)null));
		}
		
		
		#region Ref-counting
		public void Addref()
		{
			ref_count++;
		}

		public void Release()
		{
			// The constructor starts the count at 1, so a single Release without Addref disposes
			// the stream.
			if (--ref_count == 0)
				Dispose();
		}
		#endregion
		
		


		private enum TaskTypes
		{ 
			Action, 
			PulseEvent, 
			Terminate = 0xffff
		}
			
		private struct Task
		{
			public readonly TaskTypes taskType;
			public readonly Action action;
			public readonly AutoResetEvent evt;

			public Task(TaskTypes taskType, Action action)
			{
				this.taskType = taskType;
				this.action = action;
				this.evt = null;
			}
			
			public Task(TaskTypes taskType, AutoResetEvent evt)
			{
				this.taskType = taskType;
				this.evt = evt;
				this.action = null;
			}
		}

		#region ToString
		public override string ToString()
		{
			return String.Format("CPU stream {0}", id);
		}
		#endregion
	}
}
