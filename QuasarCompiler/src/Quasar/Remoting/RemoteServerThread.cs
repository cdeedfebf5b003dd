/*
 * Runs a client's program on a dedicated worker thread bound to one device. Every operation
 * (setup, RemoteCall, LocalCall and shutdown) is wrapped in an ActionData and queued under a lock,
 * and the caller blocks until the worker has run it, so the interpreter, engine and context stack
 * are only touched from that thread. Initialize must come first: it starts the worker and queues
 * the setup that creates the engine, redirects GUI functions to the client and sets
 * InitializedEvent. While a redirected function waits on the client, inClientCallback lets client
 * reads run directly instead of queuing behind the blocked worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Runtime.Remoting;
using System.Threading;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Interpreter;
using Quasar.Computations.Runtime;
using System.Globalization;

namespace Quasar.Remoting
{
    class RemoteServerThread:IDisposable,IRemoteSessionContext
    {
        public Server server;
        public Server.AuthenticationInfo authenticationInfo;
        public CompiledProgram[] programs;
        public DirectInterpreter interpreter;
        public IComputationEngine computationEngine;
        public DirectInterpreter.ContextStack contextStack;
        public Thread thread;
        /// <summary>
        /// Auto-reset: one Set wakes the worker once, and the worker then drains the whole queue,
        /// so several enqueues may share one wake-up.
        /// </summary>
        AutoResetEvent actionEvent=new AutoResetEvent(false);
        /// <summary>
        /// The worker signals this as its loop ends; Dispose waits on it for a bounded time.
        /// </summary>
        AutoResetEvent terminationEvent = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once setup has run, every waiter passes straight through, including
        /// each later Server.RemoteCall.
        /// </summary>
        ManualResetEvent initializedEvent = new ManualResetEvent(false);
        
        public int deviceId;

        /// <summary>
        /// Only TerminationAction sets this, on the worker; the loop checks it after each wake-up.
        /// </summary>
        bool killSignal;
        /// <summary>
        /// Callers and the worker share this queue; Enqueue and Dequeue both run while holding
        /// lock(this).
        /// </summary>
        Queue<ActionData> actionQueue = new Queue<ActionData>();

        public RemoteServerThread()
        {
        }

        RemoteProgramData programData;

        /// <summary>
        /// Requires programs to be set already; programs[0] is the module handed to the
        /// interpreter.
        /// </summary>
        public void Initialize(int deviceId,ModuleTargets target,int ordinal,RuntimeSettings runtimeSettings,RemoteProgramData programData)
        {
            {
                Console.WriteLine("[server] Initializing remote program {0}.q, target={1}, ordinal={2}, modules={3}...",programs[0].module_name,target.ToString(),ordinal,programs.Length);

                this.deviceId = deviceId;
                this.programData = programData;

                // The worker sleeps on actionEvent, then runs every queued action in order. An
                // action that throws does not end the loop, because ActionData.Run catches it.
                thread = new Thread(delegate()
                {
                    while(!killSignal)
                    {
                        actionEvent.WaitOne();
                        // Rechecked after waking, so the final Set from TerminationAction leads
                        // straight to exit.
                        if (killSignal) break;

                        while (actionQueue.Count > 0)
                        {
                            ActionData data;
                            lock (this)
                            {
                                data = actionQueue.Dequeue();
                            }

                            data.Run();
                        }
                    }

                    // Dispose clears this field after its bounded wait, so the worker may find it
                    // null.
                    if (terminationEvent != null)
                        terminationEvent.Set();
                });
                thread.Start();

                // Setup runs on the worker like any other action. Perform blocks here until it
                // finishes and rethrows any exception, in which case initializedEvent stays unset.
                Perform(delegate()
                {
                    // Gives the worker the en-US culture, so number formatting and parsing there
                    // do not depend on the server's locale.
                    System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                    var deviceDescriptor = new ComputationDeviceInfo() { ordinal = ordinal };
                    // A CUDA module target selects the GPU preference and any other target selects
                    // the CPU; the descriptor carries the device ordinal.
                    this.computationEngine = RuntimeSystem.CreateComputationEngine(
                        target == ModuleTargets.CUDA ? RuntimeSystem.ComputationPreference.GPU :
                        RuntimeSystem.ComputationPreference.CPU, ref deviceDescriptor,
                        runtimeSettings);
                    
                    /*** disable plot windows on the server's native GUI */
                    RuntimeSystem.SilentMode = true;

                    CoreLibrary.run(computationEngine, computationEngine.EvaluationStack);

                    this.interpreter = new Quasar.Interpreter.DirectInterpreter(programs[0], computationEngine, true, true);
                    // Captured here so that each later action can restore it into the static
                    // DirectInterpreter.Contexts before running.
                    this.contextStack = DirectInterpreter.Contexts;

                    // redirect GUI functions
                    Utils_II.Add(
                        new List<Tuple<string, ReturnValueHandlerDelegate>>()
                        {
                            Tuple.Create<string, ReturnValueHandlerDelegate>
                            ("print",                   delegate() { return QValue.Empty; }),
                            Tuple.Create<string, ReturnValueHandlerDelegate>
                            ("printf",                   delegate() { return QValue.Empty; }),
                            Tuple.Create<string, ReturnValueHandlerDelegate>
                            ("imshow",    delegate() { return new global::Quasar.GUI.DummyImageDisplay().Controller; }),
                            Tuple.Create<string, ReturnValueHandlerDelegate>
                            ("plot",    delegate() { return new global::Quasar.Runtime.GUI.Plot(); }),
                            Tuple.Create<string, ReturnValueHandlerDelegate>
                            ("disp",    delegate() { return QValue.Empty; }),
                            Tuple.Create<string, ReturnValueHandlerDelegate>
                            ("imread",    null),
                            Tuple.Create<string, ReturnValueHandlerDelegate>
                            ("imwrite",    delegate() { return QValue.Empty; }),
                        },
                        delegate(Tuple<string, ReturnValueHandlerDelegate> redirection)
                        {
                            // Each name is registered as a runtime function that forwards the call
                            // to the client. When the handler is not null, it supplies the value
                            // returned on the server. For example, imread has no handler, so the
                            // client's result is used, while print returns QValue.Empty whatever
                            // the client answers.
                            this.computationEngine.RuntimeReductionEngine.AddFunction(redirection.Item1, ClientRedirect(redirection.Item1, redirection.Item2), true, false);
                        }
                    );

                    RuntimeSystem.SilentMode = true;
                    // Runs the program's top level once, so its functions exist before any call is
                    // accepted.
                    interpreter.Run();

                    // Reached only when every step above succeeded.
                    initializedEvent.Set();

                    return 0;
                });
            }
        }

        /// <summary>
        /// Runs the delegate on the worker and waits for it, carrying either its result or its
        /// exception back to the calling thread. It must not be called from the worker itself,
        /// since the worker would then wait on an action that only it can run.
        /// </summary>
        object Perform(ActionDelegate actionDelegate)
        {
            Exception exception;
            object retval;
            using (var actionData = new RemoteServerThread.ActionData(actionDelegate))
            {
                lock (this)
                {
                    actionQueue.Enqueue(actionData);
                }
                actionEvent.Set();

                // Blocks until ActionData.Run sets readyEvent. Run does this in a finally, so a
                // failing action also releases the caller.
                actionData.readyEvent.WaitOne();

                exception = actionData.currentException;
                retval = actionData.currentResult;
            }

            // The results were read before the using block disposed readyEvent; any exception is
            // now rethrown on the caller's thread.
            if (exception != null)
                throw exception;

            return retval;
        }

        /// <summary>
        /// Replaces each argument whose parameter is named pos with the iterator position. A scalar
        /// gets x, and a vector of length n gets the first n of x, y, z as a 1×n matrix; for
        /// example, length 2 gives [x, y] with shape {1, 2}. Any other type or length throws
        /// InvalidOperationException, and an unknown function leaves the arguments unchanged.
        /// </summary>
        private void AssignIteratorValue(string functionName, QValue[] inArgs, IteratorValue itValue)
        {
            QLambdaExpression lambda;

            if (interpreter.FunctionExists(functionName, out lambda))
            {
                // find '.x' '.y', '.z' or .pos specifications in the iterator...
                for (int i = 0; i < inArgs.Length; i++)
                {
                    // The function's parameters are indexed by argument position, so inArgs must
                    // not be longer than the parameter list; Server checks that the counts match
                    // before calling.
                    var arg = lambda.functionDescriptor.inArgs[i];
                    if (arg.name == "pos")
                    {
                        switch (arg.type.typeSpec)
                        {
                            case QValue.Types.QVT_SCALAR:
                                // IteratorValue is always in a float format
                                inArgs[i] = new QValue((double)itValue.x);
                                break;
                            case QValue.Types.QVT_MATRIX:
                                float[] values;
                                switch (arg.type.typeLength.Value)
                                {
                                    case 1: values = new float[] { itValue.x }; break;
                                    case 2: values = new float[] { itValue.x, itValue.y }; break;
                                    case 3: values = new float[] { itValue.x, itValue.y, itValue.z }; break;
                                    default:
                                        throw new InvalidOperationException();
                                }
                                // The previous value is released before its slot is overwritten by
                                // the new matrix.
                                CoreLibrary.Release(inArgs[i]);
                                inArgs[i] = (QValue)this.computationEngine.MatrixFactory.New(AllocationFlags.None, values, new int[]{1,values.Length} );
                                break;
                            default:
                                throw new InvalidOperationException();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs a call whose arguments and results cross the remoting boundary. Inputs are
        /// unwrapped and outputs are wrapped as remote objects tied to this session, all on the
        /// worker.
        /// </summary>
        public QValue[] RemoteCall(string functionName, IteratorValue itValue, int argsOut, QValue[] args)
        {
            return 
                (QValue[])Perform(delegate()
            {
                // DirectInterpreter.Contexts is static, so each action reinstalls this session's
                // stack before interpreting.
                DirectInterpreter.Contexts = this.contextStack;

                if (Quasar.Computations.CUDA.CuMgr.Engine != null)
                {
                    // Pushes the CUDA context on the worker before evaluation; the finally pops it
                    // again.
                    Quasar.Computations.CUDA.CuMgr.Engine.PushCurrentContext();
                }

                QValue[] inArgs = null;
                QValue[] outArgs = null;
                try
                {
                    inArgs = UnmarshalArgs(args);
                    AssignIteratorValue(functionName, inArgs, itValue);
                    // Counts this call in the device's load figures until EndTask runs in the
                    // finally.
                    server.BeginTask(authenticationInfo, deviceId);
                    outArgs = interpreter.EvaluateFunctionCall(functionName, inArgs);
                    return MarshalArgs(outArgs);
                }
                finally
                {
                    // Local results are released once the call ends; the caller receives the
                    // values that MarshalArgs returned.
                    if (outArgs != null)
                    {
                        foreach (var outArg in outArgs)
                            CoreLibrary.Release(outArg);
                    }
                    server.EndTask(authenticationInfo, deviceId);

                    if (Quasar.Computations.CUDA.CuMgr.Engine != null)
                        Quasar.Computations.CUDA.CuMgr.Engine.PopCurrentContext();
                }
            });
        }

        private QValue[] MarshalArgs(QValue[] args)
        {
            var remoteArgs = new QValue[args.Length];
            for(int i=0;i<args.Length;i++)
            {
                // Each value is wrapped with this session as its context.
                remoteArgs[i] = QRemoteObj.WrapAsRemoteObj(args[i], this);
            }

            return remoteArgs;
        }

        private QValue[] UnmarshalArgs(QValue[] args)
        {
            var unmarshalled = new QValue[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                unmarshalled[i] = QRemoteObj.UnwrapRemoteObj(args[i]);
            }

            return unmarshalled;
        }

        /// <summary>
        /// Runs an action in this session. Queuing while inClientCallback is set would wait on the
        /// worker, which is itself blocked until the client answers.
        /// </summary>
        object IRemoteSessionContext.PerformAction(ActionDelegate action)
        {
            // the worker thread waits in ClientCallback: a value the client reads back then is read here
            if (inClientCallback)
                return action();
            // Otherwise the action is queued and run on the worker, like every other interpreter
            // access.
            return Perform(action);
        }

        /// <summary>
        /// Works like RemoteCall, but arguments and results pass through GraphSerializer instead of
        /// remote wrappers. Inputs are deserialized into this engine after the iterator position is
        /// applied, and outputs are serialized before returning. No CUDA context is pushed here.
        /// </summary>
        public QValue[] LocalCall(string functionName, IteratorValue itValue, int argsOut, QValue[] inArgs)
        {
            return
                (QValue[])Perform(delegate()
                {
                    var localEngine = new GraphSerializer(this.computationEngine, GraphSerializer.Modes.Deserialize);

                    DirectInterpreter.Contexts = this.contextStack;

                    QValue[] outArgs = null;
                    try
                    {
                        AssignIteratorValue(functionName, inArgs, itValue);

                        inArgs = localEngine.Process(inArgs);

                        server.BeginTask(authenticationInfo, deviceId);
                        outArgs = interpreter.EvaluateFunctionCall(functionName, inArgs);

                        // A new serializer in Serialize mode converts the results for the caller.
                        localEngine = new GraphSerializer(this.computationEngine, GraphSerializer.Modes.Serialize);
                        outArgs = localEngine.Process(outArgs);

                        return outArgs;
                    }
                    finally
                    {
                        if (outArgs != null)
                        {
                            foreach (var outArg in outArgs)
                                CoreLibrary.Release(outArg);
                        }
                        server.EndTask(authenticationInfo, deviceId);
                    }
                });
        }

        delegate QValue ReturnValueHandlerDelegate();

        /// <summary>
        /// Volatile because the worker sets it and whichever thread calls PerformAction reads it.
        /// </summary>
        volatile bool inClientCallback;

        /// <summary>
        /// Sends a redirected call to the client through the server's callback and returns the
        /// values to push onto the evaluation stack.
        /// </summary>
        QValue[] ClientCallback(string functionName, QValue[] inArgs, ReturnValueHandlerDelegate returnValueHandler)
        {
            QValue[] outArgs;
            inClientCallback = true;
            // The flag is cleared in finally, so a failing callback does not leave direct
            // execution enabled.
            try { server.RaiseRemoteCallback(deviceId, functionName, MarshalArgs(inArgs), out outArgs); }
            finally { inClientCallback = false; }

            // if the client has defined a custom return value handler,
            // we will use it and discard the outArgs from the callback...
            if (returnValueHandler != null)
                return new QValue[]{returnValueHandler()};

            var unmarshalledArgs = UnmarshalArgs(outArgs);
            return unmarshalledArgs;
        }

        /// <summary>
        /// Builds the function registered in place of a GUI built-in. Instead of returning its
        /// values, the function pushes the client's or the handler's values onto the engine's
        /// evaluation stack.
        /// </summary>
        QLambdaDelegate ClientRedirect(string functionName, ReturnValueHandlerDelegate returnValueHandler)
        {
            return delegate(QValue[] inArgs)
            {// push output arguments back onto the evaluation stack...
                var outArgs = ClientCallback(functionName, inArgs, returnValueHandler);

                computationEngine.EvaluationStack.Push(outArgs);

                return;
            };
        }
        

        public WaitHandle InitializedEvent
        {
            get { return initializedEvent; }
        }
        

        /// <summary>
        /// Server.CreateRemoteCallable forwards here, so for this context that call always throws.
        /// </summary>
        Delegate IRemoteSessionContext.CreateRemoteCallable(Delegate @delegate,IServer server)
        {
            throw new NotSupportedException();
        }



        #region IDisposable Members

        /// <summary>
        /// Runs on the worker as its last action. It resets and disposes the interpreter and runs
        /// the runtime's termination checks, then sets killSignal so the loop exits once this
        /// action returns.
        /// </summary>
        object TerminationAction()
        {
            interpreter.Reset(DirectInterpreter.ResetModes.Default | DirectInterpreter.ResetModes.Default);
            CoreUtils.DisposeObj(ref this.interpreter);
            RuntimeSystem.TerminationChecks();
            killSignal = true;
            this.actionEvent.Set();
            return null;
        }

        /// <summary>
        /// A second call does nothing, since the first call nulls the thread and every event.
        /// </summary>
        public void Dispose()
        {
            // stop worker thread
            if (thread!=null)
            {
                Console.WriteLine("Remote program terminated.");
                // Blocks until the worker has run TerminationAction; without a started thread
                // there is no worker to stop.
                Perform(TerminationAction);
            }

            thread = null;
            interpreter = null;

            if(this.actionEvent!=null)
            {
                this.actionEvent.Dispose();
                actionEvent = null;
            }

            if (this.terminationEvent != null)
            {
                // Waits at most 500 ms for the worker to leave its loop before the event is
                // disposed.
                terminationEvent.WaitOne(500);

                this.terminationEvent.Dispose();
                terminationEvent = null;
            }

            if (initializedEvent != null)
            {
                this.initializedEvent.Dispose();
                initializedEvent = null;
            }
        }
        
        /// <summary>
        /// One queued unit of work: the delegate, the slots where the worker leaves its result or
        /// exception, and the event that wakes the waiting caller.
        /// </summary>
        public class ActionData:IDisposable
        {
            public readonly ActionDelegate action;
            public Exception currentException;
            public object currentResult;
            public AutoResetEvent readyEvent;

            public ActionData(ActionDelegate action)
            {
                this.action = action;
                this.readyEvent = new AutoResetEvent(false);
            }

            public void Run()
            {
                try
                {
                    this.currentResult = action();
                }
                catch (Exception exc)
                {
                    currentException = exc;
                }
                finally
                {
                    // Set in finally so that Perform wakes even when the action throws.
                    readyEvent.Set();
                }
            }

            #region IDisposable Members

            public void Dispose()
            {
                readyEvent.Dispose();
            }

            #endregion
        }

        #endregion
    }
}
