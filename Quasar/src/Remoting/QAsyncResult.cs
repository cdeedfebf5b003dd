/*
 * Wraps a pending asynchronous call so that script code can poll it or wait for it. is_completed
 * reads the stored IAsyncResult, while wait ends the call through the stored delegate and converts
 * the returned QValue array with the translator given at construction.
 */
using System;
using System.IO.Pipes;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Services;
using System.Security.Principal;
using System.ComponentModel;
using System.Timers;
using Quasar.Computations;
using Quasar.Compiler;

namespace Quasar.Remoting
{
	[QObject.ClassVisible("qasyncresult")]
	[Category("Parallel Programming")]
	[Description("Represents the result of an asynchronous operation (see `async_func` and `remote_async_func`)")]
	public class QAsyncResult : QObject
	{
		public delegate QValue ResultTranslatorDelegate(QValue[] result);

		private IAsyncResult asyncResult;
		private RemoteCallAsyncDelegate asyncDelegate;
		private ResultTranslatorDelegate resultTranslator;

		public QAsyncResult(RemoteCallAsyncDelegate asyncDelegate, IAsyncResult asyncResult, ResultTranslatorDelegate resultTranslator) {
			this.asyncDelegate = asyncDelegate;
			this.asyncResult = asyncResult;
			this.resultTranslator = resultTranslator;
		}

		[MemberVisible]
		[Description("Indicates whether the asynchronous operation has been completed")]
		public bool is_completed {
			get { return asyncResult.IsCompleted; }
		}

		[MemberVisible]
		[Description("Waits until the asynchronous operation completes. Returns the return value of the asynchronously called function.")]
		public QValue wait() {
			// On the main thread the message loop keeps being pumped until completion instead of
			// blocking straight in EndInvoke, while other threads block in EndInvoke itself.
			if (RuntimeSystem.IsMainThread()) {
				while (!asyncResult.IsCompleted) {
					RuntimeSystem.HandleMessageLoop(true);
				}
			}
			QValue[] result = asyncDelegate.EndInvoke(asyncResult);
			return resultTranslator(result);
		}
	}
}
