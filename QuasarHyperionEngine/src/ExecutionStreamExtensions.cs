using System;
using System.Runtime;
using Quasar.HyperionEngine.DataStructures;
using Quasar.HyperionEngine.DataFlow;

namespace Quasar.HyperionEngine
    {
    /// <summary>
    /// Extension methods for the <see cref="IExecutionStream"/>.
    /// </summary>
    public static class ExecutionStreamExtensions
        {
        /// <summary>
        /// <para>Starts asynchronous operation of the specified <paramref name="operation"/> call.</para>
        /// <para>User data <paramref name="userData"/> is passed to the <paramref name="operation"/> as a parameter and is directly queueued to 
        /// the stream. Parameter <paramref name="callback"/> will be called once the operation completes.</para>
        /// <para>Returns an <see cref="IAsyncResult"/>, which contains result of the query.</para>
        /// </summary>
        /// <typeparam name="InType">User data type which is supplied to the operation.</typeparam>
        /// <typeparam name="OutType">Resulting type of the operation.</typeparam>
        /// <param name="stream">Execution stream which will queue the operation.</param>
        /// <param name="operation">Operation which will be scheduled and executed.</param>
        /// <param name="callback">AsyncCallback, which will be invoked once the operation completes.</param>
        /// <param name="userData">User data which is supplied to the operation.</param>
        public static IAsyncResult BeginOperation<InType, OutType>(this IExecutionStream stream, Func<InType, OutType> operation, AsyncCallback callback, InType userData)
            {
            // The context carries the callback, the user data and the stream, and EndOperation
            // checks that stream again.
            AsyncResult context = new AsyncResult(callback, userData, stream);

            Action wrapper = () =>
                {
                // Exceptions from the operation are caught here and stored in the result instead
                // of escaping on the stream's worker.
                try
                    {
                    OutType retVal = operation(userData);

                    // A successful run completes with a null error and the operation's return
                    // value.
                    context.Complete(null, retVal);
                    }
                catch (Exception ex)
                    {
                    context.Complete(ex, null);
                    }
                };
            // The stream only queues the wrapper here, so the operation may run after this method
            // returns.
            stream.EnqueueOperation(wrapper);

            return context;
            }

        /// <summary>
        /// Blocks or rethrows as AsyncResult.End decides, then casts the stored value, so OutType
        /// must match the type used in BeginOperation.
        /// </summary>
        public static OutType EndOperation<OutType>(this IExecutionStream stream, IAsyncResult asyncResult)
            {
            return (OutType)AsyncResult.End(asyncResult, stream);
            }
        }
    }
