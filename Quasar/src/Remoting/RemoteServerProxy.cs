/*
 * Client-side proxy to a Quasar server reached through .NET Remoting, over IPC for localhost
 * addresses and TCP otherwise. The constructor registers a process-wide channel once, obtains the
 * server object, subscribes a callback sink and caches the remote machine info. Script functions
 * are exposed as QLambdaDelegates that wrap their arguments, call the server synchronously or
 * asynchronously, unwrap the outputs and leave one value on the evaluation stack. Callbacks
 * started by the server come back through NotifySink and run on the GTK thread while the server
 * waits. Reference counting and Dispose release the program data transmitted to the server.
 */
namespace Quasar.Remoting
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Serialization.Formatters;
    using System.Threading;
    using System.Windows.Forms;

    using Quasar.Utils;
    using Quasar.Computations;
    using Quasar.Computations.CUDA;


    /// <summary>
    /// The server's RemoteCallback event is bound to FireRemoteCallback. Because the sink is a
    /// MarshalByRefObject, the server calls it by reference and the work is delegated to
    /// OnRemoteCallback in this process.
    /// </summary>
    public abstract class NotifyCallbackSink : MarshalByRefObject
    {
        protected NotifyCallbackSink()
        {
        }

        public QValue[] FireRemoteCallback(int deviceId, String functionName, QValue[] argsIn)
        {
            return OnRemoteCallback(deviceId, functionName, argsIn);
        }

        protected abstract QValue[] OnRemoteCallback(int deviceId, String functionName, QValue[] argsIn);
    }

    public struct ServerIncomingConnectionFilter
    {
        public ServerIncomingConnectionFilterModes filterMode;

        public static ServerIncomingConnectionFilter Parse(String filterString)
        {
            ServerIncomingConnectionFilterModes filterMode;
            // Parsing ignores case, e.g. "denyall" gives DenyAll. Any unrecognised string also
            // falls back to DenyAll.
            if (!Enum.TryParse<ServerIncomingConnectionFilterModes>(filterString, true, out filterMode))
                filterMode = ServerIncomingConnectionFilterModes.DenyAll;
            return new ServerIncomingConnectionFilter { filterMode = filterMode };
        }

        public override string ToString()
        {
            return filterMode.ToString();
        }

    }

    public class RemoteServerProxy : MarshalByRefObject, IServer, IRefCountable, IDisposable, IRemoteSessionContext
    {
        protected IServer server;
        protected IProgramData programData = null;
        private readonly bool isInAppDomainConnection;

        protected MachineInfo remoteMachineInfo;

        /// <summary>
        /// These fields are static, so one IPC channel and one TCP channel are registered per
        /// process and shared by all proxies. channel holds whichever was registered last.
        /// </summary>
        private static IChannel channel;
        private static IChannel ipcChannel;
        private static IChannel tcpChannel;

        private NotifyCallbackSink notifyCallbackSink;

        /// <summary>
        /// Starts at 1 so the creator holds the first reference. Release disposes when the count
        /// falls to zero.
        /// </summary>
        private int refCount = 1;

        /// <summary>
        /// Shape of the client-side Callback event: a function name and input values go in, output
        /// values come back.
        /// </summary>
        public delegate QValue[] CallbackDelegate(String functionName, params QValue[] inArgs);

        public RemoteServerProxy(String hostNameAndPort)
        {
            // Only the exact form "localhost" or "localhost:<port>" selects IPC. Any other host,
            // including a numeric loopback address, goes over TCP.
            if (hostNameAndPort == "localhost" || hostNameAndPort.StartsWith("localhost:"))
            {
                if (ipcChannel == null)
                {

                    // Fresh GUIDs give the client channel a unique name and port name, so
                    // registering it does not clash with other channels. connectionTimeout is in
                    // milliseconds.
                    System.Collections.IDictionary properties = new System.Collections.Hashtable();
                    properties["name"] = Guid.NewGuid().ToString();
                    properties["portName"] = Guid.NewGuid().ToString();
                    properties["connectionTimeout"] = 2000;

                    BinaryClientFormatterSinkProvider clientFormatterSink = new BinaryClientFormatterSinkProvider();
                    BinaryServerFormatterSinkProvider serverFormatterSink = new BinaryServerFormatterSinkProvider();
                    serverFormatterSink.TypeFilterLevel = TypeFilterLevel.Full;

                    channel = ipcChannel = new IpcChannel(properties, clientFormatterSink, serverFormatterSink);
                    ChannelServices.RegisterChannel(channel, false);
                }

                // IPC detected, let's try to connect to a named server instance of Quasar
                // e.g. if hostNameAndPort == "localhost:8086", then channel name should be QuasarIPC_8086;
                // here we can have many server instances running (e.g. for on-demand host startup)
                int? ipcSuffix = null;
                if (hostNameAndPort.StartsWith("localhost:"))
                    ipcSuffix = int.Parse(hostNameAndPort.Substring(10));
                this.server = (IServer) Activator.GetObject(typeof(IServer), "ipc://" + String.Format("{0}/{1}", ipcSuffix != null ? ("QuasarIPC_" + ipcSuffix.Value) : "QuasarIPC", "Quasar.Server"));
            }
            else
            {
                if (tcpChannel == null)
                {

                    IPAddress subnetMask = IPAddress.Parse("255.255.255.0");
                    String localIp = RemotingAPI.DetermineLocalIPBasedonRemoteHost(hostNameAndPort.Split(new char[] { ':'})[0], subnetMask);
                
                    System.Collections.IDictionary properties = new System.Collections.Hashtable();
                    // Port 0 lets the system pick a free port for the channel's listening side,
                    // which the server needs to reach the callback sink.
                    properties["port"] = 0;
                    properties["connectionTimeout"] = 2000;
                    if (localIp != null)
                        properties["bindTo"] = localIp;

                    BinaryClientFormatterSinkProvider clientFormatterSink = new BinaryClientFormatterSinkProvider();
                    BinaryServerFormatterSinkProvider serverFormatterSink = new BinaryServerFormatterSinkProvider();
                    serverFormatterSink.TypeFilterLevel = TypeFilterLevel.Full;

                    channel = tcpChannel = new TcpChannel(properties, clientFormatterSink, serverFormatterSink);
                    ChannelServices.RegisterChannel(channel, false);
                }
                this.server = (IServer)Activator.GetObject(typeof(IServer), "tcp://" + hostNameAndPort + "/Quasar.Server");
            }

            this.notifyCallbackSink = new NotifySink(this);
            this.AltSerializer = new AltSerialize.AltSerializer();

            // Subscribing sends the sink by reference, so the server's callbacks come back into
            // this process through NotifySink.
            this.server.RemoteCallback += notifyCallbackSink.FireRemoteCallback;
            // This is the first actual call to the server, so a connection failure surfaces here
            // as an exception from the constructor.
            this.remoteMachineInfo = this.server.GetMachineInfo();
        }

        /// <summary>
        /// Searches the assemblies already loaded in this AppDomain for the server type by its full
        /// name, stopping at the first match. Throws when no assembly contains it.
        /// </summary>
        internal static Type GetServerType()
        {
            Type t = null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = assembly.GetType("Quasar.Remoting.Server");
                if (t != null)
                    break;
            }
            if (t == null)
                throw new InvalidOperationException("Remoting server not available in this mode!");
            return t;
        }

        public RemoteServerProxy(IServer server)
        {
            // Wraps an IServer obtained elsewhere. Unlike the address constructor it registers no
            // channel, but it subscribes the callback and fetches machine info in the same way.
            this.server = server;
            this.notifyCallbackSink = new NotifySink(this);
            this.AltSerializer = new AltSerialize.AltSerializer();

            this.server.RemoteCallback += notifyCallbackSink.FireRemoteCallback;
            this.remoteMachineInfo = this.server.GetMachineInfo();
        }

        /// <summary>
        /// Runs on the thread that delivers the server's callback. It throws when nothing has
        /// subscribed to Callback. Otherwise it queues the work onto the GTK main loop and blocks
        /// until that work has finished.
        /// </summary>
        private QValue[] Server_RemoteCallback(int deviceId, string functionName, QValue[] argsIn)
        {
            if (this.Callback == null)
                throw new InvalidOperationException("No callback listener connected on the client side");
            QValue[] argsOut = null;
            Exception e = null;
            using (AutoResetEvent evt = new AutoResetEvent(false))
            {
                // The queued delegate runs on the GTK application thread. It unwraps the incoming
                // arguments, calls Callback, wraps the results for the return trip and captures
                // any exception for the waiting thread.
                Gtk.Application.Invoke(delegate {
                    QValue[] valuesIn = null;
                    // if we transfer over IPC, we will have to unwrap our QRemoteObj and provide actual variable references for the calls on the client side
                    QValue[] unwrappedArgsIn = UnmarshalOutputArguments(argsIn);
                    try
                    {
                        valuesIn = Callback(functionName, unwrappedArgsIn);
                        // now, marshal return values
                        argsOut = MarshalInputArguments(valuesIn);
                    }
                    catch (Exception ex)
                    {
                        e = ex;
                    }
                    finally
                    {
                        // unreference all arguments passed in (which causes cleanup of QRemoteObj references)
                        if (valuesIn != null)
                            foreach (var val in valuesIn)
                                CoreLibrary.Release(val);
                        // Set in finally so the waiting thread is released even when the callback
                        // throws.
                        evt.Set();
                    }
                });
                // we need to block until we get a value, otherwise the caller (computation engine of the server) will assume that there was no return value
                evt.WaitOne();
            }
            // The exception captured on the GTK thread is rethrown here, so the remote caller
            // receives it as the call's failure.
            if (e != null)
                throw e;
            return argsOut;
        }

        public event RemoteServerProxy.CallbackDelegate Callback;
        public AltSerialize.AltSerializer AltSerializer { get; private set; }

        public override string ToString()
        {
            return remoteMachineInfo.hostName;
        }

        /// <summary>
        /// Refreshes the cached info that ToString reports.
        /// </summary>
        public MachineInfo GetMachineInfo()
        {
            remoteMachineInfo = server.GetMachineInfo();
            return remoteMachineInfo;
        }

        public IAuthenticationInfo AuthenticateUser(string userName, string machineName, string domainName, string token, string sourceIP)
        {
            return server.AuthenticateUser(userName, machineName, domainName, token, sourceIP);
        }

        public DeviceLoadInfo[] QueryDeviceLoad()
        {
            return server.QueryDeviceLoad();
        }

        public IProgramData TransmitProgramData(IAuthenticationInfo authInfo, byte[][] qbinModules)
        {
            // The returned program data is kept. RemoteCall, the call helpers and Dispose all pass
            // it to the server, so program data must be transmitted before any function is called.
            programData = server.TransmitProgramData(authInfo, qbinModules);
            return programData;
        }

        public IProgramData TransmitProgramData(IAuthenticationInfo authInfo, Quasar.Compiler.CompiledProgram[] programs)
        {
            // Same as the module overload: the stored program data is replaced by the server's
            // result.
            programData = server.TransmitProgramData(authInfo, programs);
            return programData;
        }

        public void Addref()
        {
            refCount++;
        }

        public void Release()
        {
            // Each Release undoes one Addref or the initial count. Reaching zero or below disposes
            // the server-side program data. A further Release calls Dispose again, which does
            // nothing once programData is null.
            --refCount;
            if (refCount <= 0)
            {
                Dispose();
            }
        }

        public QLambdaDelegate CreateDelegateForFunction(FunctionDescriptor ufd, int deviceId)
        {
            // The delegate makes a blocking call and returns nothing. RemoteCall leaves the result
            // on the function's evaluation stack.
            return new QLambdaDelegate((args) =>
            {
                this.RemoteCall(ufd, deviceId, default(IteratorValue), args);
                return;
            });
        }

        public QLambdaDelegate CreateAsyncDelegateForFunction(FunctionDescriptor ufd, int deviceId)
        {
            // Instead of waiting, the delegate pushes a QAsyncResult holding the call delegate and
            // its token. AsyncCallResultTranslator later turns the output array into one value.
            return new QLambdaDelegate((args) =>
            {
                // async call consumes the data and produces a token to wait for the result
                IEvaluationStack evalStack = ufd.interpreter.Engine.EvaluationStack;
                RemoteCallAsyncDelegate asyncDelegate;
                IAsyncResult token;

                if (isInAppDomainConnection)
                {
                    token = this.AsyncCrossThreadCallHelper(ufd, deviceId, default(IteratorValue), out asyncDelegate, args);
                }
                else
                {
                    // Only the cross-process path wraps arguments as remote objects. The
                    // in-app-domain path passes them unchanged.
                    token = this.AsyncRemoteCallHelper(ufd, deviceId, default(IteratorValue), out asyncDelegate, MarshalInputArguments(args));
                }

                evalStack.PushValue(new QAsyncResult(asyncDelegate, token, new QAsyncResult.ResultTranslatorDelegate(AsyncCallResultTranslator)));
                return;
            });
        }

        private QValue AsyncCallResultTranslator(QValue[] vals)
        {
            // this delegate converts evaluated results into return values
            // first, try to unwrap output arguments, if they come from remoting-wrappers
            QValue[] unwrappedOutputValues = UnmarshalOutputArguments(vals);

            QValue resVal;
            // For example, zero outputs give Empty, one output is returned directly, and two or
            // more are grouped in a QMultiVarRef.
            switch (unwrappedOutputValues.Length)
            {
                case 0:
                    resVal = QValue.Empty;
                    break;
                case 1:
                    resVal = unwrappedOutputValues[0];
                    break;
                default:
                    resVal = new QMultiVarRef(unwrappedOutputValues);
                    break;
            }
            return resVal;
        }

        internal QValue[] MarshalInputArguments(params QValue[] args)
        {
            // Each argument is wrapped as a QRemoteObj tied to this proxy, in the same order. An
            // empty input gives an empty array.
            QValue[] marshaledInputArguments = new QValue[args.Length];
            for (int i = 0; i < args.Length; ++i)
                marshaledInputArguments[i] = QRemoteObj.WrapAsRemoteObj(args[i], this);
            return marshaledInputArguments;
        }

        internal QValue[] UnmarshalOutputArguments(QValue[] args)
        {
            // A null array is treated as no outputs.
            if (args == null) return new QValue[] {};
            QValue[] tmp = new QValue[args.Length];
            for (int i = 0; i < args.Length; ++i)
                tmp[i] = QRemoteObj.UnwrapRemoteObj(args[i]);
            return tmp;
        }

        internal QValue[] RemoteCallHelper(FunctionDescriptor ufd, int deviceId, IteratorValue itValue, QValue[] argsIn)
        {
            QValue[] argsOut = null;

            // The server call starts on a thread-pool thread. This thread keeps running
            // RuntimeSystem.HandleMessageLoop until the call completes, instead of blocking.
            RemoteCallAsyncDelegate del = new RemoteCallAsyncDelegate(this.server.RemoteCall);
            IAsyncResult token = del.BeginInvoke(this.programData, deviceId, ufd.name, ufd.outArgs.Length, itValue, argsIn, null, null);
                
            while (!token.IsCompleted)
            {
                RuntimeSystem.HandleMessageLoop(false);
            }

            // The call has already completed here, so EndInvoke returns at once and rethrows any
            // exception from the server call.
            argsOut = del.EndInvoke(token);

            // Here a null result is an error. UnmarshalOutputArguments alone would have mapped
            // null to no outputs.
            if (argsOut == null)
            {
                throw new ApplicationException("(remote_caller): server returned NULL!");
            }
            return this.UnmarshalOutputArguments(argsOut);
        }


        internal QValue[] CrossThreadCallHelper(FunctionDescriptor ufd, int deviceId, IteratorValue itValue, params QValue[] args)
        {
            // ufd.outArgs.Length tells the server how many outputs to produce. The arguments go in
            // unwrapped and the outputs come back as they are.
            QValue[] argsOut = server.LocalCall(this.programData, deviceId, ufd.name, ufd.outArgs.Length, itValue, args);
            if (argsOut == null)
            {
                throw new ApplicationException("(remote_caller): server returned NULL!");
            }
            return argsOut;
        }


        internal IAsyncResult AsyncRemoteCallHelper(FunctionDescriptor ufd, int deviceId, IteratorValue itValue, out RemoteCallAsyncDelegate asyncDelegate, QValue[] argsIn)
        {
            // Returns immediately. The delegate is handed out so that the holder of the token can
            // complete the call with EndInvoke.
            asyncDelegate = new RemoteCallAsyncDelegate(this.server.RemoteCall);
            var token = asyncDelegate.BeginInvoke(this.programData, deviceId, ufd.name, ufd.outArgs.Length, itValue, argsIn, null, null);
            return token;
        }

        internal IAsyncResult AsyncCrossThreadCallHelper(FunctionDescriptor ufd, int deviceId, IteratorValue itValue, out RemoteCallAsyncDelegate asyncDelegate, params QValue[] argsIn)
        {
            // Same as AsyncRemoteCallHelper but bound to LocalCall, so the arguments are not
            // wrapped.
            asyncDelegate = new RemoteCallAsyncDelegate(this.server.LocalCall);
            var token = asyncDelegate.BeginInvoke(this.programData, deviceId, ufd.name, ufd.outArgs.Length, itValue, argsIn, null, null);
            return token;
        }


        public void RemoteCall(FunctionDescriptor ufd, int deviceId, IteratorValue itValue, params QValue[] args)
        {
            // Chooses the path, then leaves exactly one value on the function's evaluation stack:
            // Empty for no outputs, the value itself for one, a QMultiVarRef for several.
            IEvaluationStack evalStack = ufd.interpreter.Engine.EvaluationStack;

            QValue[] argsOut = null;

            if (isInAppDomainConnection)
            {
                argsOut = this.CrossThreadCallHelper(ufd, deviceId, itValue, args);
            }
            else
            {
                argsOut = this.RemoteCallHelper(ufd, deviceId, itValue, this.MarshalInputArguments(args));
            }

            switch (argsOut.Length)
            {
                case 0:
                    evalStack.Push(QValue.Empty);
                    break;
                case 1:
                    evalStack.Push(argsOut[0]);
                    break;
                default:
                    evalStack.Push(new QMultiVarRef(argsOut));
                    break;
            }
        }

        public QValue[] RemoteCall(IProgramData program, int deviceId, string functionName, int argsOut, IteratorValue itValue, QValue[] argsIn)
        {
            // Forwards the proxy's stored programData rather than the program parameter. LocalCall
            // below forwards the parameter.
            return server.RemoteCall(this.programData, deviceId, functionName, argsOut, itValue, argsIn);
        }

        public QValue[] LocalCall(IProgramData program, int deviceId, string functionName, int argsOut, IteratorValue itValue, QValue[] argsIn)
        {
            return server.LocalCall(program, deviceId, functionName, argsOut, itValue, argsIn);
        }

        public Delegate CreateRemoteCallable(Delegate @delegate, IRemoteSessionContext remoteSessionContext)
        {
            return this.server.CreateRemoteCallable(@delegate, remoteSessionContext);
        }

        public bool IsInAppDomainConnection { get { return this.isInAppDomainConnection; } }

        public void EnableDevice(int deviceId, bool status)
        {
            server.EnableDevice(deviceId, status);
        }

        /// <summary>
        /// The explicit implementation refuses direct subscription. Clients subscribe to Callback,
        /// which this proxy bridges through NotifySink.
        /// </summary>
        event RemoteCallbackDelegate IServer.RemoteCallback
        {
            add
            {
                throw new NotSupportedException("Use the Callback event instead");
            }
            remove
            {
                throw new NotSupportedException("Use the Callback event instead");
            }
        }

        public IServer Server { get { return server; } }

        public void Dispose(IProgramData program)
        {
            server.Dispose(program);
        }

        /// <summary>
        /// Releases the server-side program data once and clears the field, so repeated calls do
        /// nothing. The channel and the callback subscription stay in place.
        /// </summary>
        public void Dispose() {
            if (programData != null)
            {
                server.Dispose(programData);
                programData = null;
            }
        }

        /// <summary>
        /// Holds the proxy so that remote callbacks reach Server_RemoteCallback on this instance.
        /// </summary>
        private class NotifySink : NotifyCallbackSink
        {
            [NonSerialized]
            private RemoteServerProxy proxy;

            public NotifySink(RemoteServerProxy proxy)
            {
                this.proxy = proxy;
            }

            protected override QValue[] OnRemoteCallback(int deviceId, String functionName, QValue[] argsIn)
            {
                return this.proxy.Server_RemoteCallback(deviceId, functionName, argsIn);
            }
        }

        /// <summary>
        /// When CuMgr.Engine exists, its current context is pushed before the action. The pop runs
        /// in finally, so it happens even if the action throws.
        /// </summary>
        object IRemoteSessionContext.PerformAction(ActionDelegate action)
        {
            // ensure that we're in the right thread / context when issuing actions in remote sessions
            try
            {
                CuMgr.Engine?.PushCurrentContext();
                return action();
            }
            finally
            {
                CuMgr.Engine?.PopCurrentContext();
            }
        }

        /// <summary>
        /// Not supported on this side. The public CreateRemoteCallable forwards to the server
        /// instead.
        /// </summary>
        Delegate IRemoteSessionContext.CreateRemoteCallable(Delegate @delegate, IServer server)
        {
            throw new NotSupportedException();
        }

    }
}
