/*
 * Serves Quasar programs to clients over .NET Remoting. Run registers an IPC or TCP channel and
 * exposes one Singleton Server. A client authenticates and uploads modules with
 * TransmitProgramData, which may recompile them here. It then issues RemoteCall or LocalCall for a
 * device; each lazily starts that device's worker thread and checks the function signature first.
 * Workers report each call through BeginTask and EndTask, whose per-device thread and user counts
 * QueryDeviceLoad returns, and they redirect GUI calls back to the client through the single
 * RemoteCallback handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Interpreter;
using System.Globalization;

namespace Quasar.Remoting
{
    public class Server:MarshalByRefObject,IServer
    {        
        protected MachineInfo machineInfo;

        /// <summary>
        /// Base name of the local IPC port; Run appends "_" and the port number when one is given.
        /// </summary>
        internal const string CHANNEL_NAME = "QuasarIPC";

        /// <summary>
        /// Equals is not overridden, so the bookkeeping dictionaries compare instances by
        /// reference: each AuthenticateUser call yields a distinct user, even for the same name.
        /// </summary>
        public class AuthenticationInfo : MarshalByRefObject, IAuthenticationInfo
        {
            public string userName;
            public string domainName;
            public string machineName;
            public string sourceIP;
        }

        /// <summary>
        /// Per-device counters, changed only while holding a lock on the instance itself.
        /// </summary>
        public class DeviceBookkeeping
        {
            public int totalThreads;
            /// <summary>
            /// Running calls per authentication; an entry is removed when its count returns to
            /// zero.
            /// </summary>
            public Dictionary<AuthenticationInfo,int> currentUsers = new Dictionary<AuthenticationInfo,int>();
        }

        /// <summary>
        /// Allow for reentrant accesson per-device basis
        /// </summary>
        protected DeviceBookkeeping[] deviceBookkeeping;
        /// <summary>
        /// Index-aligned with machineInfo.computationDevices; QueryDeviceLoad returns this array
        /// itself.
        /// </summary>
        protected DeviceLoadInfo[] deviceLoad;

        /// <summary>
        /// Static, so one process hosts one server channel; nothing resets it once it is set.
        /// </summary>
        static bool isRunning=false;
        static readonly object compileLock = new object();

        public Server()
        {
            // The device arrays are sized from the host's devices, and every device starts up,
            // running and available.
            machineInfo = LocalHostInfo();

            deviceLoad = new DeviceLoadInfo[machineInfo.computationDevices.Length];            
            deviceBookkeeping = new DeviceBookkeeping[machineInfo.computationDevices.Length];
            for (int i = 0; i < deviceBookkeeping.Length; i++)
            {
                deviceBookkeeping[i] = new DeviceBookkeeping();

                deviceLoad[i].deviceId = i;
                deviceLoad[i].upAndRunning = true;
                deviceLoad[i].available = true;
            }
        }

        public static MachineInfo LocalHostInfo()
        {
            return QuasarHost.GetMachineInfo();
        }

        #region IServer Members

        /// <summary>
        /// Builds a fresh AuthenticationInfo from the given names and address. As a
        /// MarshalByRefObject it stays on the server while the client holds a reference, which
        /// later calls hand back.
        /// </summary>
        public IAuthenticationInfo AuthenticateUser(string userName, string machineName, string domainName,string token,string sourceIP)
        {
            var authenticationInfo = new AuthenticationInfo();
            authenticationInfo.userName = userName;
            authenticationInfo.machineName = machineName;
            authenticationInfo.domainName = domainName;
            authenticationInfo.sourceIP = sourceIP;

            return authenticationInfo;
        }

        public MachineInfo GetMachineInfo()
        {
            return machineInfo;
        }

        /// <summary>
        /// Loads each serialized module into one shared pool, then recompiles the modules before
        /// wrapping them in a RemoteProgramData with one empty thread slot per device. Throws if
        /// iauthInfo is not a Server.AuthenticationInfo.
        /// </summary>
        public IProgramData TransmitProgramData(IAuthenticationInfo iauthInfo, byte[][] qbinModules)
        {            
            AuthenticationInfo authInfo = iauthInfo as AuthenticationInfo;

            if(authInfo==null) 
                throw new InvalidOperationException("Authentication information not valid!");

            var pool = new CompiledProgram.Pool();

            var modules = new CompiledProgram[qbinModules.Length];
            for (int i = 0; i < modules.Length; i++)
            {
                modules[i] = CompiledProgram.Load(qbinModules[i],pool);
                modules[i].module_path = ".";
                modules[i].source_filename = string.Empty;
            }

            Console.WriteLine("[server] received program with {0} modules: {1}", modules.Length, string.Join(",", modules.Select(CompiledProgram.ModuleName)));
            
            // Settings shared by every recompile: phase II is skipped, the CPU is preferred, and
            // no output file, warnings or QBin are produced.
            var compilerSettings = new CompilerSettings()
                                       {
                                           typeEnvironment = new TypeSystem.TypeEnvironment(),
                                                SkipPhaseII=true,
                                                ForceRebuild=false,
                                                computationPreference = RuntimeSystem.ComputationPreference.CPU,
                                                OutputOptimizedFile = false,
                                                ShowMissedOptOpportunities=false,
                                                ShowWarnings=false,
                                                EnableQBinGeneration=false
                                       };

            // arbitrary-recompile the modules to make sure that 
            // call graph is properly instrumented...
            // (one program at a time: the compiler's caches are shared, and clients call at once)
            lock (compileLock)
            for (int i = modules.Length-1; i >= 0; i--)
            {
                // Modules are processed from last to first. Each compiled result replaces its
                // entry in the modules array and in the pool under the same module name, so later
                // compiles in this loop resolve that name to the new program.
                var binMod = modules[i];

                var compiler = new Compiler.Compiler(compilerSettings,pool, Console.Out);
                compiler.Program.module_path = string.Empty;
                compiler.Program.module_name = binMod.module_name;
                compiler.Program.source_filename = string.Empty;

                // Rebuilds the program from the loaded module's instruction array.
                compiler.CompileProgram(InstructionList.FromInstructionArray(binMod.instructions, binMod.module_name, compiler, 0, -1));

                pool[binMod.module_name] = compiler.Program;
                modules[i] = compiler.Program;
            }

            var retVal = new RemoteProgramData();
            retVal.server = this;
            retVal.authenticationInfo = authInfo;
            retVal.programs = modules;
            // One slot per host device; StartThread creates the threads lazily.
            retVal.threads = new RemoteServerThread[machineInfo.computationDevices.Length];
            return retVal;
        }

        /// <summary>
        /// Uses the already compiled programs as they are, without loading or recompiling them.
        /// </summary>
        public IProgramData TransmitProgramData(IAuthenticationInfo iauthInfo,CompiledProgram[] programs)
        {
            AuthenticationInfo authInfo = iauthInfo as AuthenticationInfo;

            if (authInfo == null)
                throw new InvalidOperationException("Authentication information not valid!");

            var retVal = new RemoteProgramData();
            retVal.server = this;
            retVal.authenticationInfo = authInfo;
            retVal.programs = programs;
            retVal.threads = new RemoteServerThread[machineInfo.computationDevices.Length];
            return retVal;
        }

        
        /// <summary>
        /// Validates the request, starts the device's worker if needed, and forwards the call to
        /// that worker's RemoteCall. Throws InvalidOperationException when the device is disabled,
        /// the function is missing, or the argument counts differ from the function's declared
        /// inputs and outputs.
        /// </summary>
        public QValue[] RemoteCall(IProgramData program,int deviceId,string functionName,int argsOut,IteratorValue itValue,QValue[] argsIn)
        {
            var remoteProgram = (RemoteProgramData)program;

            if (!machineInfo.computationDevices[deviceId].available)
                throw new InvalidOperationException("The selected device is currently not available!");
            else
                remoteProgram.StartThread(deviceId, machineInfo.computationDevices[deviceId].target, machineInfo.computationDevices[deviceId].ordinal);

            QLambdaExpression lambda;
            var thread = remoteProgram.threads[deviceId];
            // Covers a thread started by an earlier call as well, waiting until its setup has
            // finished.
            thread.InitializedEvent.WaitOne();
            // FunctionExists runs on this calling thread, so the static context stack is first
            // pointed at the session's stack.
            DirectInterpreter.Contexts = thread.contextStack;
            if (!thread.interpreter.FunctionExists(functionName,out lambda))
                throw new InvalidOperationException(string.Format("(remote_call) Remote function '{0}' not found!",functionName));

            // These checks let AssignIteratorValue index the function's parameters by argument
            // position. For example, a function with 2 inputs and 1 output accepts only argsIn of
            // length 2 with argsOut equal to 1.
            if (lambda.TypeInfo.inArgTypes.Length != argsIn.Length ||
                lambda.TypeInfo.outArgTypes.Length != argsOut)
                throw new InvalidOperationException(string.Format("(remote_call) Argument mismatch for function '{0}'!",functionName));

            var retVal = thread.RemoteCall(functionName, itValue, argsOut, argsIn);
            
            return retVal;
            
        }

        /// <summary>
        /// Makes the same checks as RemoteCall, then forwards to the thread's LocalCall; unlike
        /// RemoteCall, it does not wait on InitializedEvent.
        /// </summary>
        public QValue[] LocalCall(IProgramData program, int deviceId, string functionName, int argsOut, IteratorValue itValue, QValue[] argsIn)
        {
            var remoteProgram = (RemoteProgramData)program;

            if (!machineInfo.computationDevices[deviceId].available)
                throw new InvalidOperationException("The selected device is currently not available!");
            else
                remoteProgram.StartThread(deviceId, machineInfo.computationDevices[deviceId].target, machineInfo.computationDevices[deviceId].ordinal);

            QLambdaExpression lambda;
            var thread = remoteProgram.threads[deviceId];
            DirectInterpreter.Contexts = thread.contextStack;
            if (!thread.interpreter.FunctionExists(functionName, out lambda))
                throw new InvalidOperationException(string.Format("(remote_call) Remote function '{0}' not found!", functionName));

            if (lambda.TypeInfo.inArgTypes.Length != argsIn.Length ||
                lambda.TypeInfo.outArgTypes.Length != argsOut)
                throw new InvalidOperationException(string.Format("(remote_call) Argument mismatch for function '{0}'!", functionName));

            var retVal = thread.LocalCall(functionName,itValue, argsOut, argsIn);

            return retVal;
        }

        /// <summary>
        /// Stops every worker that this program started.
        /// </summary>
        public void Dispose(IProgramData program)
        {            
            var remoteProgram = (RemoteProgramData)program;

            remoteProgram.Dispose();
        }

        public DeviceLoadInfo[] QueryDeviceLoad()
        {
            return deviceLoad;
        }
        #endregion

        /// <summary>
        /// Valid ids run from 0 to the device count minus one.
        /// </summary>
        void CheckDeviceId(int deviceId)
        {
            if (deviceId < 0 || deviceId >= deviceBookkeeping.Length)
                throw new ArgumentException("Invalid device identifier!");
        }        

        /// <summary>
        /// Increments the device's total and this user's count, then refreshes the published load.
        /// Example: when user A starts two calls, totalThreads becomes 2, currentUsers becomes {A:
        /// 2} and userCount is 1.
        /// </summary>
        internal void BeginTask(AuthenticationInfo authInfo,int deviceId)
        {
            CheckDeviceId(deviceId);

            var bookeeping = deviceBookkeeping[deviceId];
            lock (bookeeping)
            { 
                bookeeping.totalThreads++;

                int perUserThreads;
                // TryGetValue leaves perUserThreads at 0 for a new user, so that user's first call
                // stores 1.
                bookeeping.currentUsers.TryGetValue(authInfo, out perUserThreads);                
                bookeeping.currentUsers[authInfo] = perUserThreads + 1;

                deviceLoad[deviceId].threadCount = bookeeping.totalThreads;
                deviceLoad[deviceId].userCount = bookeeping.currentUsers.Count;
            }
            return;
        }

        /// <summary>
        /// Must follow a BeginTask with the same authInfo; otherwise the dictionary indexer throws
        /// KeyNotFoundException. Continuing the example, two EndTask calls take A down to 0, remove
        /// it and set userCount back to 0.
        /// </summary>
        internal void EndTask(AuthenticationInfo authInfo, int deviceId)
        {
            CheckDeviceId(deviceId);
            var bookeeping = deviceBookkeeping[deviceId];
            lock (bookeeping)
            {
                bookeeping.totalThreads--;
                if (--bookeeping.currentUsers[authInfo] == 0)
                    bookeeping.currentUsers.Remove(authInfo);

                deviceLoad[deviceId].threadCount = bookeeping.totalThreads;
                deviceLoad[deviceId].userCount = bookeeping.currentUsers.Count;
            }
        }

        /// <summary>
        /// Updates both copies of the flag under the bookkeeping lock: RemoteCall and LocalCall
        /// read the one in machineInfo, and QueryDeviceLoad returns the other.
        /// </summary>
        public void EnableDevice(int deviceId,bool status)
        {
            CheckDeviceId(deviceId);

            var bookeeping = deviceBookkeeping[deviceId];
            lock (bookeeping)
            {
                this.deviceLoad[deviceId].available = status;
                this.machineInfo.computationDevices[deviceId].available = status;
            }
        }

        #region IServer Members

        /// <summary>
        /// Delegates to the session context; a RemoteServerThread context throws
        /// NotSupportedException.
        /// </summary>
        public Delegate CreateRemoteCallable(Delegate function,IRemoteSessionContext remoteSessionContext)
        {
            return remoteSessionContext.CreateRemoteCallable(function,this);
        }

        private RemoteCallbackDelegate _remoteCallback;

        /// <summary>
        /// Holds a single handler: adding one replaces any existing handler, and removing clears it
        /// only when the same delegate is given.
        /// </summary>
        public event RemoteCallbackDelegate RemoteCallback
        {
            add
            {
                this._remoteCallback = value;
            }
            remove
            {
                if (_remoteCallback == value)
                    _remoteCallback = null;
            }
        }

        /// <summary>
        /// argsOut stays null when no handler is registered.
        /// </summary>
        internal void RaiseRemoteCallback(int deviceId, string functionName, QValue[] argsIn, out QValue[] argsOut)
        {
            argsOut = null; 
            if (this._remoteCallback != null)
            {
                argsOut = this._remoteCallback(deviceId, functionName, argsIn);
            }
        }

        #endregion
        
        /// <summary>
        /// Starts the Quasar remoting server for incoming connection
        /// </summary>
        public static void Run(ServerIncomingConnectionFilter connectionFilter, int? port)
        {
            // A second call in the same process throws.
            if (isRunning)
                throw new InvalidOperationException("Quasar - Server already running!");

            if (connectionFilter.filterMode == ServerIncomingConnectionFilterModes.DenyAll)
                throw new InvalidOperationException("Quasar - Connection filter denies all incoming connections!");

            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");

            var serverSinkProvider = new BinaryServerFormatterSinkProvider();
            // The Full level lets clients pass object references and delegates across the channel,
            // such as the callback handler and authentication info.
            serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;

            var dict = new System.Collections.Hashtable();
            dict["typeFilterLevel"] = serverSinkProvider.TypeFilterLevel;

            IChannel channel;
            if (connectionFilter.filterMode==ServerIncomingConnectionFilterModes.AcceptLocalOnly)
            {
                Console.WriteLine("Starting local server (no remote connections allowed)...");

                // For example, port 9000 gives the IPC port name QuasarIPC_9000, and no port gives
                // QuasarIPC.
                dict["portName"]=port==null ? CHANNEL_NAME : CHANNEL_NAME + "_" + port.Value;
                var clientSinkProvider = new BinaryClientFormatterSinkProvider(new System.Collections.Hashtable(), null);

                channel = new IpcChannel(dict, clientSinkProvider, serverSinkProvider);
                ChannelServices.RegisterChannel(channel, false);
            }
            else /* accept remote connections */
            {
                // Without an explicit port, the SERVER_PORT compiler setting is used.
                var serverPort = port == null ? ConfigurationSystem.Compiler["SERVER_PORT"].ToInt() : port.Value;

                Console.WriteLine("Starting server on port {0}...", serverPort);

                dict["port"] = serverPort;
                // A unique channel name, so registering this channel cannot collide with another
                // by name.
                dict["name"] = Guid.NewGuid().ToString();
                
                channel = new TcpServerChannel(dict, serverSinkProvider);
                ChannelServices.RegisterChannel(channel, false);
            }

            if (!RuntimeSystem.IsMono())
            {
                // Remote clients receive full exception details instead of generic errors; this
                // step is skipped on Mono.
                RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
            }

            // Lease settings: remote objects first live for one day, each call extends the lease
            // to at least one hour, and the lease manager checks every minute.
            var _leaseTime = new TimeSpan(1, 0, 0, 0);
            var _renewOnCallTime = new TimeSpan(0, 1, 0, 0);
            var _leaseManagerPollTime = new TimeSpan(0, 0, 1, 0);

            LifetimeServices.LeaseTime = _leaseTime;

            LifetimeServices.RenewOnCallTime = _renewOnCallTime;
            LifetimeServices.LeaseManagerPollTime = _leaseManagerPollTime;

            // Singleton mode: every client connecting to the "Quasar.Server" URI shares one Server
            // instance, created on the first request.
            var wkEntry = new WellKnownServiceTypeEntry(typeof(Server), "Quasar.Server", WellKnownObjectMode.Singleton);

            RemotingConfiguration.RegisterWellKnownServiceType(wkEntry);


            // Set only after the channel and service are registered, so a failure above leaves the
            // server startable again.
            isRunning = true;
        }
    }
}
