using System;
using System.Threading;

namespace Quasar.HyperionEngine.DataFlow
{
	// This class represents the asynchronous result for client asynchronous operations
	// invoked through messages (similar to the classes representing asynchronous results
	// in the .Net framework that are returned as a result of BeginXXXX asynchronous
	// method calls)
	internal sealed class AsyncResult : IAsyncResult
	{
		#region Private data

		private readonly AsyncCallback asyncCallback;
		private readonly object asyncState;
		private object returnValue;
		// completion state constants
		private const int c_StatePending = 0, c_StateCompletedSynchronously = 1, c_StateCompletedAsynchronously = 2;
		/// <summary>
		/// Holds 0 while pending, 1 when completed synchronously, 2 when completed asynchronously;
		/// read with VolatileRead.
		/// </summary>
		private int completedState = c_StatePending;
		private ManualResetEvent asyncWaitHandle;
		private Exception exception;
		private object owner;
		#endregion

		#region Ctor
		public AsyncResult(AsyncCallback _asyncCallback, object state, object _owner)
		{
			asyncCallback = _asyncCallback;
			asyncState = state;
			owner = _owner;
		}
		#endregion

		#region Protected member functions

		internal bool Complete(Exception exception, object returnValue)
		{
			return Complete(exception, returnValue, false);
		}

		protected bool Complete(Exception exception, object returnValue, bool completedSynchronously)
		{
			bool retValue = false;
			// save the return value and the exception before the state reads completed, so that End
			// finds them once IsCompleted is true
			this.returnValue = returnValue;
			this.exception = exception;
			// The exchange makes completion happen once: only the caller that sees Pending signals
			// waiters and runs the callback.
			var oldCompletedStateVal = Interlocked.Exchange(ref completedState,
				completedSynchronously ? c_StateCompletedSynchronously : c_StateCompletedAsynchronously);
			if (oldCompletedStateVal == c_StatePending)
			{
				// complete call
				if (asyncWaitHandle != null)
				{
					// Signal the waiting threads
					asyncWaitHandle.Set();
				}
				if (asyncCallback != null)
				{
					// The callback runs on the completing thread after the handle is set, so it
					// may call End without blocking.
					asyncCallback(this);
				}
				retValue = true;
			}
			return retValue;
		}
		#endregion

		internal void CheckUsage(object owner)
		{
			if (!ReferenceEquals(this.owner, owner))
				throw new InvalidOperationException("End was called on a different object than Begin.");
		}

		public static object End(IAsyncResult result, object owner)
		{
			var asyncResult = result as AsyncResult;
			if (asyncResult == null)
			{
				throw new InvalidOperationException("Invalid asynchronous result passed to this function!");
			}

			asyncResult.CheckUsage(owner);

			// If already completed, End reads the result without creating a wait handle.
			if (!asyncResult.IsCompleted)
			{
				asyncResult.AsyncWaitHandle.WaitOne(); // wait till finished
				asyncResult.AsyncWaitHandle.Close();
				// Clearing the field lets a later AsyncWaitHandle read build a fresh handle,
				// created signalled because the operation is done.
				asyncResult.asyncWaitHandle = null;
			}
			if (asyncResult.exception != null)
			{
				throw asyncResult.exception;
			}
			return asyncResult.returnValue;
		}

		#region IAsyncResult Members
		public object AsyncState
		{
			get { return asyncState; }
		}

		public bool CompletedSynchronously
		{
			get { return Thread.VolatileRead(ref completedState) == c_StateCompletedSynchronously; }
		}

		public WaitHandle AsyncWaitHandle
		{
			get
			{
				// The handle is created lazily; CompareExchange keeps one instance when several
				// threads race here.
				if (asyncWaitHandle == null)
				{
					// Create this on demand if not already created
					var done = IsCompleted;
					var mre = new ManualResetEvent(done);
					// In case the operation completed before we set the manual resetevent in
					// the complete method.
					if (Interlocked.CompareExchange(ref asyncWaitHandle, mre, null) != null)
					{
						mre.Close();
					}
					else
					{
						// If the operation wasn't done when we created
						// the manual reset event but now is we must set
						// the manual reset event.
						if (!done && IsCompleted)
						{
							asyncWaitHandle.Set();
						}
					}
				}
				return asyncWaitHandle;
			}
		}

		public bool IsCompleted
		{
			get { return Thread.VolatileRead(ref completedState) != c_StatePending; }
		}
		#endregion
	}
}
