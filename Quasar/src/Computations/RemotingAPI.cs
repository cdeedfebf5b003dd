/*
 * Exposes Quasar library functions that run interpreted user functions on compute devices. The
 * devices live either in a per-thread pool of local servers, each in its own AppDomain, or on
 * remote servers reached through RemoteServerProxy. local_threads, async_func and InitLocalServer
 * build and use the thread-static localDevice pool. remote_connect and localhost wrap a proxy in a
 * Quasar object through ConstructServerObject; remote_func, remote_async_func and
 * distributed_parallel_do unwrap it again from its remote_server field. Before a proxy is used,
 * InitRemoteServer authenticates, installs a callback into the current interpreter and sends the
 * loaded modules. distributed_parallel_do hands the items of a work range to worker threads under
 * a lock, and cleanup disposes the pool so a later call rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using Quasar.Compiler;
using Quasar.TypeSystem;
using Quasar.Computations.Math;
using System.Runtime.Remoting;
using Quasar.Remoting;
using System.Threading.Tasks;
using Quasar.Interpreter;
using static Quasar.Interpreter.DirectInterpreter;
using Quasar.Computations.Runtime;
using System.ComponentModel;

namespace Quasar.Computations
{
    /// <summary>
    /// Provides Quasar library functions for accessing compute devices which are either local or remote.
    /// </summary>
    public static class RemotingAPI
    {
        /// <summary>
        /// Pool of local servers for the calling thread. Because the field is thread-static, each
        /// thread sees its own value: null until InitLocalServer completes on that thread, and null
        /// again after cleanup.
        /// </summary>
        [ThreadStatic]
        private static LocalDevice localDevice = null; 

        /// <summary>
        /// Returns true if the server proxy refers to a server in the same process domain.
        /// </summary>
        public static bool IsInProcessServer(IServer server)
        {
            // The ObjRef for the proxy records which process the proxied object lives in, and
            // IsFromThisProcess compares that with the current process.
            ObjRef objRef = RemotingServices.GetObjRefForProxy(server as MarshalByRefObject);
            return objRef.IsFromThisProcess();
        }

        public static void run(IComputationEngine ce, IEvaluationStack es)
        {
        }

        public static void cleanup()
        {
            // Reads the thread-static field into a local once, so the loop and the null test work
            // on the same pool instance.
            LocalDevice localInstance = localDevice;
            if (localInstance != null)
            {
                // Disposing each thread releases its proxy, sets its start event and disposes its
                // device object, as LocalThread.Dispose shows.
                foreach (LocalThread localThread in localInstance.localThreads)
                {
                    localThread.Dispose();
                }
            }
            // Cleared even when no pool existed, so calling cleanup twice is harmless, and the
            // next local_threads or async_func call builds a fresh pool.
            localDevice = null;
        }

        /// <summary>
        /// Reads the prebuilt binary of a module so it can be sent to an out-of-process server;
        /// callingFunction only serves as the prefix of the error messages.
        /// </summary>
        private static byte[] LoadQuasarBinary(CompiledProgram program, string callingFunction)
        {
            var fileName = program.GetFileName(CompiledProgram.FileTypes.QuasarBinary);
            // A missing binary is reported as an error rather than triggering a build, so each
            // module must already have been compiled to the QuasarBinary file type.
            if (!File.Exists(fileName))
                throw new ApplicationException(string.Format("({0}) The quasar binary for module '{1}' has not been generated.", 
                    callingFunction, program.module_name));
            // Compares against the write time of the file at the module_name path, so a binary
            // written before that file was last saved is rejected as outdated.
            if (File.GetLastWriteTimeUtc(fileName) < File.GetLastWriteTimeUtc(program.module_name))
                throw new ApplicationException(string.Format("({0}) The quasar binary for module '{1}' was found but is outdated.",
                    callingFunction, program.module_name));
            return File.ReadAllBytes(fileName);
        }

        /// <summary>
        /// Starts numInstances local servers, each running the server assembly in its own AppDomain
        /// on its own thread and port. It waits until every server has signalled that it started,
        /// then connects and prepares proxies to them one by one. If the thread already has a pool,
        /// it returns at once, whatever numInstances is.
        /// </summary>
        private static void InitLocalServer(int numInstances = 1)
        {
            if (localDevice != null)
                return;

            var localThreads = new LocalThread[numInstances];

            // Masking with 65535 keeps the low 16 bits of a non-negative random int, so the base
            // port lies between 0 and 65535. Thread i uses basePort + i; for example, base 5000
            // with three threads gives ports 5000, 5001 and 5002.
            var basePort = new Random().Next() & 65535;

            for (int i = 0; i < numInstances; i++)
            {
                var thread = new LocalThread();
                // Each server gets a separate AppDomain to run in; the domain names count from 1,
                // while array indices count from 0.
                thread.appDomain = AppDomain.CreateDomain(string.Format("Quasar thread {0}", i + 1));
                thread.thread = new Thread(LocalServerThreadProc);
                thread.port = basePort + i;
                // A named, auto-reset event that starts unsignalled. Its name carries the same
                // port that is passed to the server on its command line, so both sides refer to
                // one system-wide event.
                thread.serverStartedEvent = new EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Quasar/IPC/Start/" + thread.port);
                localThreads[i] = thread;
                // The LocalThread itself is passed as the thread argument, and
                // LocalServerThreadProc casts it back.
                thread.thread.Start(thread);
            }

            // Built here but only stored in localDevice after every proxy has been connected, so
            // an exception while connecting leaves the field null.
            var localInstance = new LocalDevice {
                localThreads = localThreads,
            };
            // Wait for the servers to start, then create the proxies. Each start signal is taken as
            // it comes: a server waits on its own event a second after signalling it, so a signal
            // left for all the others (WaitAll) can be taken back and the wait never ends.
            var starting = localThreads.Select(thread => (WaitHandle)thread.serverStartedEvent).ToList();
            // Removes each handle as soon as it is signalled. WaitAny returns an index into the
            // array built from the current list on that pass, so the index matches the list entry
            // to remove.
            while (starting.Count > 0)
                starting.RemoveAt(WaitHandle.WaitAny(starting.ToArray()));

            var parallelOptions = new ParallelOptions();
            // A maximum degree of parallelism of 1 makes Parallel.For process the servers one at a
            // time, so authentication and program transfer never overlap.
            parallelOptions.MaxDegreeOfParallelism = 1;
            Parallel.For(0, localThreads.Length, parallelOptions, index => {
                var state = localThreads[index];
                state.serverProxy = new RemoteServerProxy("localhost:" + state.port);
                // Local servers go through the same authentication, callback setup and program
                // transfer as remote ones.
                InitRemoteServer(state.serverProxy);
                state.deviceInfo = ConstructServerObject(state.serverProxy);
                // Retain keeps a reference to the server object for the pool, and
                // LocalThread.Dispose disposes it when the pool is cleaned up.
                state.deviceInfo.Retain();
            });

            localDevice = localInstance;
        }

        /// <summary>
        /// Body of each server thread. It runs the server assembly's entry point inside the
        /// thread's AppDomain, with arguments selecting local mode and the port, and blocks until
        /// that entry point returns.
        /// </summary>
        private static void LocalServerThreadProc(object state)
        {
            var localThread = (LocalThread)state;
            // An AppDomainUnloadedException is swallowed, so the thread ends without an unhandled
            // exception when its domain is unloaded.
            try
            {
                localThread.appDomain.ExecuteAssembly(RemoteServerProxy.GetServerType().Assembly.Location,
                    new string[] { "--server:local", "--port:" + localThread.port });
            }
            catch (AppDomainUnloadedException)
            {
            }
        }

        /// <summary>
        /// One device on one server: the proxy plus the index of the device in that server's
        /// computationDevices list. distributed_parallel_do builds one of these for each available
        /// CUDA device.
        /// </summary>
        class RemoteDevice
        {
            public RemoteServerProxy remoteServer;
            public int deviceId;
        }

        /// <summary>
        /// State of one local server: its AppDomain, hosting thread, port, start event, connected
        /// proxy and the Quasar object describing it. Nothing in this class assigns deviceId, so it
        /// keeps its default of 0.
        /// </summary>
        class LocalThread : IDisposable
        {
            public RemoteServerProxy serverProxy;
            public AppDomain appDomain;
            public Thread thread;
            public int port;
            public int deviceId;
            public EventWaitHandle serverStartedEvent;
            public QValue deviceInfo;

            /// <summary>
            /// Releases the proxy, sets the start event, then disposes the device object. It
            /// requires that InitLocalServer finished for this thread, because serverProxy and
            /// deviceInfo are only set in its final step.
            /// </summary>
            public void Dispose()
            {
                serverProxy.Release();
                serverStartedEvent.Set();
                deviceInfo.Dispose();
            }
        }

        /// <summary>
        /// The per-thread pool held in localDevice; the length of its array does not change after
        /// it is created.
        /// </summary>
        class LocalDevice
        {
            public LocalThread[] localThreads;            
        }

        [Category("Remoting"),
        Description(@"Function: local_threads

Initializes a local thread pool for multi-threaded computations. The number of threads
needs to be specified in advance and can not change during the lifetime of the application.
Each thread is capable of running an instance of the Quasar interpreter. A thread is not
necessarily bound to a computation device (like CPU or GPU), the operations performed on this
thread determine which computation device is being used.

Usage:
: function [local_thread_pool : [object | vec[object]]] = local_threads(num_threads : int'const)

Parameters:
num_threads - the number of threads

Returns:
local_thread_pool - a single thread object or an array of threads

See also:
<async_func>, <distributed_parallel_do>
")]
        public static QValue local_threads(params QValue[] args)
        {
            // With no argument, one thread is requested. The count is only checked against an
            // existing pool when it is passed explicitly, so local_threads() returns whatever pool
            // already exists.
            var numInstances = (args.Length >= 1) ? args[0].ToInt() : 1;
            // Example: after local_threads(4), a call to local_threads(2) throws, while
            // local_threads(4) and local_threads() both return the same four threads.
            if (localDevice != null && localDevice.localThreads.Length != numInstances && args.Length >= 1)
                throw new ApplicationException("(local_threads) The number of threads cannot be changed.");

            InitLocalServer(numInstances);
            // Projects each pool thread to its server object, in pool order.
            var servers = localDevice.localThreads.Map(thread => thread.deviceInfo);
            // A single thread comes back as the object itself; several come back as a cell vector,
            // so four threads give a 4-element vector.
            return (servers.Length == 1) ? servers[0] : new Math.Matrix(servers, new int[] { servers.Length });
        }

        [Category("Remoting"),
        Description(@"Function: remote_connect

Sets up a remote thread pool, consisting of threads on remote server(s). The remote servers are
identified by their IP addresses/host names and port names. For example: ""127.0.0.1:2121"". Each
remote server will run a Quasar interpreter that is able to run the current Quasar program. As
part of the connection, the Quasar program is transferred to the remote server. This involve
recompiling any target and platform-specific parts on the remote system (which may take some
time, however the results are cached for later use). Within a remote thread, different devices
can be accessed independently (which leads to the creation of sub-threads on the remote server).

Usage:
: function [pool : object] = remote_connect(addresses : vec[string]'const)

Parameters:
addresses - list of IP address/host name and port pairs.

Returns:
pool - the single thread object or an array of threads

Remarks:
- In case of a connection to a single machine, the function returns a single thread object.
- In case of multiple connections, the function returns a vector of threads.
")]
        public static QValue remote_connect(params QValue[] addresses)
        {
            // Fails early when the interpreter has remoting support switched off.
            CheckRemotingSupportEnabled("remote_connect");

            // j counts filled slots. Each address either fills one slot or throws, so on return j
            // equals addresses.Length.
            int j = 0;
            var servers = new QValue[addresses.Length];

            foreach (var address in addresses)
            {
                // Each argument must be a string of the form host:port. A non-string stops the
                // whole call, while servers already connected for earlier addresses stay
                // connected.
                if (address.type != QValue.Types.QVT_STRING)
                    throw new System.InvalidOperationException("(remote_connect) address:port expected!");

                var cssAddress = (string)address.value;
                Console.WriteLine("Connect to {0}...", cssAddress);
                var remoteServer = new RemoteServerProxy(cssAddress);

                // The program is transferred before the server object is built, so the returned
                // object refers to a server that already holds the current modules.
                InitRemoteServer(remoteServer);
                servers[j++] = ConstructServerObject(remoteServer);
            }

            // One address yields the bare object; several yield a cell vector in argument order.
            return (servers.Length == 1) ? servers[0] : new Math.Matrix(servers, new int[] { servers.Length });
        }

        /// <summary>
        /// Prepares a freshly connected server in three steps. It authenticates as the current
        /// user, routes the server's callbacks to the interpreter on top of the caller's context
        /// stack, and sends every loaded source-code module except Quasar.Spectroscope.
        /// </summary>
        private static void InitRemoteServer(RemoteServerProxy remoteServer)
        {
            // Construct context callback
            var evalStack = CoreLibrary.ComputationEngine.EvaluationStack as EvaluationStack;
            // Requires the interpreter's own EvaluationStack type, because only that type carries
            // the context stack and loaded modules used below.
            if (evalStack == null)
                throw new System.InvalidOperationException("(remote_connect) Interpreter context required!");

            var contexts = evalStack.contexts;
            if (contexts == null)
                throw new System.InvalidOperationException("(remote_connect) Interpreter context required!");

            // Authenticate the user
            var conn = remoteServer.AuthenticateUser(Environment.UserName, System.Net.Dns.GetHostName(),
                Environment.UserDomainName, string.Empty, System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()).Last().ToString());

            // Callback handler
            remoteServer.Callback += new RemoteServerProxy.CallbackDelegate((functionName, inArgs) =>
            {
                // Peek runs when the server calls back, not at connect time, so each callback is
                // evaluated in whichever context is on top of the stack at that moment.
                var interpreter = contexts.Peek().Interpreter;
                return interpreter.EvaluateFunctionCall(functionName, inArgs);
            });

            // Loop through programs that are loaded
            CompiledProgram[] programs = contexts.loadedModules.Values
                .Where(m => m.moduleType == ModuleInfo.ModuleTypes.SourceCodeModule)
                .Select(m => m.program).Where(p => p != null && p.module_name != "Quasar.Spectroscope").ToArray();

            // A server in the same AppDomain receives the CompiledProgram objects directly.
            // Otherwise each module's binary is read from disk and sent as bytes, so every binary
            // must exist and be current, as LoadQuasarBinary checks.
            if (remoteServer.IsInAppDomainConnection)
            {
                remoteServer.TransmitProgramData(conn, programs);
            }
            else
            {
                // Tic starts a timer and Toc reports the time spent loading and sending the
                // binaries under the given label.
                CoreUtils.Tic();
                byte[][] programQbins = programs.Map(p => LoadQuasarBinary(p, "remote_connect"));                
                remoteServer.TransmitProgramData(conn, programQbins);
                CoreUtils.Toc("Passing module data");
            }
        }

        /// <summary>
        /// Wraps a proxy in a Quasar object with the fields remote_server, host_name, platform and
        /// devices, where devices lists only the CUDA devices that the server reports.
        /// </summary>
        private static QValue ConstructServerObject(RemoteServerProxy remoteServer)
        {
            MachineInfo info = remoteServer.GetMachineInfo();
            QObject wvalue = new QObject();
            // This wrapper is what remote_func and distributed_parallel_do later unwrap with
            // Get<IDisposable> and cast back to RemoteServerProxy.
            var server = new QObject.Wrapper<IDisposable>(remoteServer);
            wvalue["remote_server"] = server;
            wvalue["host_name"] = new QValue(info.hostName);
            wvalue["platform"] = new QValue(info.cpu.platform.ToString());
            // Because only CUDA devices are listed here, a position in this devices field can
            // differ from the computationDevices index that remote_func and
            // distributed_parallel_do use as the device id.
            var availDevices = info.computationDevices.Where(d => d.target == ModuleTargets.CUDA).ToArray();
            // A 1 by N cell matrix; for example, a server with two CUDA devices gives a 1x2 cell
            // of device objects.
            var devices = CoreLibrary.Factory.Zeros(AllocationFlags.None, typeof(QValue), new int[] { 1, availDevices.Length });
            for (int j = 0; j < availDevices.Length; j++)
            {
                var deviceInfo = new QObject();
                deviceInfo["name"] = new QValue(availDevices[j].name);
                deviceInfo["ordinal"] = new QValue(availDevices[j].ordinal);
                deviceInfo["target"] = new QValue(availDevices[j].target.ToString());
                // Total memory is stored as text produced by ToString, not as a number.
                deviceInfo["total_memory"] = new QValue(availDevices[j].totalMemory.ToString());

                devices.SetAt(j, new QValue(QValue.Types.QVT_UNTYPEDOBJECT, deviceInfo));
                // The creating reference is released once the object has been stored. The same
                // step follows for devices and for the wrapper after they are placed in wvalue.
                deviceInfo.Release();
            }
            wvalue["devices"] = new QValue(QValue.Types.QVT_CELLMATRIX, devices);
            CoreLibrary.Release(devices);
            server.Release();
            return new QValue(QValue.Types.QVT_UNTYPEDOBJECT, wvalue);
        }

        [Category("Remoting"),
        Description(@"Function: remote_func

Generates a proxy function for calling the specified function on a remote server

Usage:
: function [remote_fn : lambda_expr] = remote_func(thread : object'const, local_fn : lambda_expr, device_id : int'const)

Parameters:
thread - the thread to use for executing the remote function
local_fn - the function to use to create the proxy
device_id - the device ID of the device to use within the specified thread

Returns:
remote_fn - remote proxy function that can be used to call the function remotely

See also:
<remote_connect>
")]
        public static QValue remote_func(QValue server, QValue function, QValue deviceId)
        {
            // Accepts only objects shaped like the output of ConstructServerObject: an untyped
            // object whose remote_server field wraps a RemoteServerProxy. Short-circuit evaluation
            // makes the first test reject a non-object before any of the casts run.
            if (server.type != QValue.Types.QVT_UNTYPEDOBJECT ||
                ((QObject)server.value)["remote_server"].type != QValue.Types.QVT_UNTYPEDOBJECT ||
                !(((QObject)server.value)["remote_server"].value is QObject.Wrapper<IDisposable>) ||
                !((((QObject.Wrapper<IDisposable>)((QObject)server.value)["remote_server"].value).Get<IDisposable>()) is RemoteServerProxy))
                throw new System.InvalidOperationException("(remote_func) first argument should be obtained using the function remote_connect!");

            var cssServer = (((QObject.Wrapper<IDisposable>)((QObject)server.value)["remote_server"].value).Get<IDisposable>()) as RemoteServerProxy; 

            if (function.type != QValue.Types.QVT_LAMBDAEXPRESSION)
                throw new System.InvalidOperationException("(remote_func) second argument should be a user function!");
            // deviceId indexes the server's full computationDevices list, not the CUDA-only
            // devices field. For example, a server reporting three devices accepts 0, 1 or 2.
            if (deviceId.type != QValue.Types.QVT_SCALAR || deviceId.ToInt() < 0 ||
                deviceId.ToInt() >= cssServer.GetMachineInfo().computationDevices.Length)
                throw new System.InvalidOperationException("(remote_func) invalid device identifier specified!");

            QLambdaExpression le = (QLambdaExpression)function.value;
            FunctionDescriptor ufd = le.functionDescriptor;
            // The function descriptor must carry an interpreter; a null one means the program is
            // not running in interpreted mode, and the call is refused.
            if (ufd.interpreter == null)
                throw new System.InvalidOperationException("(remote_func) Program needs to be run in INTERPRETED mode!");
            // Every reference-counted parameter must be const before a proxy is created.
            CheckFunctionDescriptorForRemotingSupport(ufd);

            // Only creates the proxy delegate; the user function runs on the chosen device when
            // that delegate is later invoked.
            var returnFn = cssServer.CreateDelegateForFunction(ufd, deviceId.ToInt());
            return new QValue(new QLambdaExpression(returnFn));
        }

        [Category("Remoting"),
        Description(@"Function: remote_func

Generates a proxy function for calling the specified function on a remote server. Uses the default device
for the given thread.

Usage:
: function [remote_fn : lambda_expr] = remote_func(thread : object'const, local_fn : lambda_expr)

Parameters:
thread - the thread to use for executing the remote function
local_fn - the function to use to create the proxy

Returns:
remote_fn - remote proxy function that can be used to call the function remotely

See also:
<remote_connect>
")]
        public static QValue remote_func(QValue server, QValue function)
        {
            // Defaults to device 0, passed as a scalar QValue of 0.0, which ToInt reads as 0.
            return remote_func(server, function, new QValue(0.0));
        }

        [Category("Remoting"),
        Description(@"Function: remote_async_func

Generates a proxy function for asynchronously calling the specified function on
a remote server. Uses the default device for the given thread.

Usage:
: function [remote_fn : lambda_expr] = remote_async_func(pool : object'const, local_fn : lambda_expr)

Parameters:
thread - the thread to use for executing the remote function
local_fn - the function to use to create the proxy

Returns:
remote_async_fn - remote proxy function that can be used to call the function remotely

Remarks:
The asynchronous proxy function returns immediately, returning a `state` object.
* Call `state.is_complete` to determine if the operation is completed.
* Call `state.wait()` to wait for the operation to complete (if not already completed)
and to get the result.
")]
        public static QValue async_func(QValue function, QValue threadId)
        {
            // This overload takes an explicit thread index. It makes sure a pool exists and binds
            // the function to the server of that thread.
            CheckRemotingSupportEnabled("async_func");
            // InitLocalServer(1) leaves an existing pool of any size untouched, so after
            // local_threads(4) the indices 0 to 3 are valid here.
            InitLocalServer(1);

            if (function.type != QValue.Types.QVT_LAMBDAEXPRESSION)
                throw new System.InvalidOperationException("(async_func) second argument should be a user function!");
            if (threadId.type != QValue.Types.QVT_SCALAR || threadId.ToInt() < 0 ||
                threadId.ToInt() >= localDevice.localThreads.Length)
                throw new System.InvalidOperationException("(async_func) invalid thread index specified!");

            // ToInt32 reads the same scalar that the check above validated with ToInt.
            LocalThread localThread = localDevice.localThreads[threadId.ToInt32()];
            RemoteServerProxy cssServer = localThread.serverProxy;

            QLambdaExpression le = (QLambdaExpression)function.value;
            FunctionDescriptor ufd = le.functionDescriptor;
            if (ufd.interpreter == null)
                throw new System.InvalidOperationException("(async_func) Program needs to be run in INTERPRETED mode!");

            // Calls go to the thread's deviceId, which stays 0 because nothing in this class
            // assigns it.
            var returnFn = cssServer.CreateAsyncDelegateForFunction(ufd, localThread.deviceId);
            return new QValue(new QLambdaExpression(returnFn));
        }

        [Category("Remoting"),
        Description(@"Function: async_func

Generates a proxy function for asynchronously calling the specified function in the
local thread pool.

Usage:
: function [async_fn : function] = async_func(fn : function, thread_idx : int)

Parameters:

fn - the function to use to create the proxy
Returns:
async_fn - asynchronous proxy function.

Remarks:
The asynchronous proxy function returns immediately, returning a `state` object.
* Call `state.is_complete` to determine if the operation is completed.
* Call `state.wait()` to wait for the operation to complete (if not already completed)
and to get the result.

See also:
<local_threads>
")]
        public static QValue async_func(QValue function)
        {
            // This overload chooses the thread per call: the returned delegate balances each
            // invocation across the pool.
            CheckRemotingSupportEnabled("async_func");
            InitLocalServer(1);

            if (function.type != QValue.Types.QVT_LAMBDAEXPRESSION)
                throw new System.InvalidOperationException("(async_func) second argument should be a user function!");

            QLambdaExpression le = (QLambdaExpression)function.value;
            FunctionDescriptor ufd = le.functionDescriptor;
            if (ufd.interpreter == null)
                throw new System.InvalidOperationException("(async_func) Program needs to be run in INTERPRETED mode!");
            CheckFunctionDescriptorForRemotingSupport(ufd);

            // Runs each time the proxy is called, so the load is queried afresh on every call.
            // localDevice is thread-static, so the delegate sees the pool of whichever thread
            // invokes it.
            QLambdaDelegate del = (args) =>
            {
                // Compute load balancing
                var loadInfo = localDevice.localThreads.Map(t => t.serverProxy.Server.QueryDeviceLoad().First());
                // Picks the first thread with the lowest threadCount in its first load entry, and
                // ties keep the earlier index. For example, counts 2, 0, 0 choose thread 1.
                int bestidx = 0;
                for (int i = 0; i < loadInfo.Length; i++)
                    if (loadInfo[i].threadCount < loadInfo[bestidx].threadCount)
                        bestidx = i;
                Console.WriteLine("Scheduling operation on thread {0}", bestidx);
                var localThread = localDevice.localThreads[bestidx];
                var cssServer = localThread.serverProxy;
                // A new asynchronous delegate is made for the chosen server on every call and is
                // invoked at once with the caller's arguments.
                var remoteFn = cssServer.CreateAsyncDelegateForFunction(ufd, localThread.deviceId);

                remoteFn(args);
            };
            return new QValue(new QLambdaExpression(del));
        }

        [Category("Remoting"),
        Description(@"Function: remote_async_func

Generates a proxy function for asynchronously calling the specified function on
a remote server. Uses the default device for the given thread.

Usage:
: function [remote_fn : lambda_expr] = remote_async_func(pool : object'const, local_fn : lambda_expr)

Parameters:
thread - the thread to use for executing the remote function
local_fn - the function to use to create the proxy

device_id - the index of the remote device to use for calling the function

Returns:
remote_async_fn - remote proxy function that can be used to call the function remotely

Remarks:
The asynchronous proxy function returns immediately, returning a `state` object.
* Call `state.is_complete` to determine if the operation is completed.
* Call `state.wait()` to wait for the operation to complete (if not already completed)
and to get the result.
")]
        public static QValue remote_async_func(QValue server, QValue function, QValue deviceId)
        {
            // Performs the same checks as remote_func, with the same error texts; only the kind of
            // delegate created at the end differs.
            if (server.type != QValue.Types.QVT_UNTYPEDOBJECT ||
                ((QObject)server.value)["remote_server"].type != QValue.Types.QVT_UNTYPEDOBJECT ||
                !(((QObject)server.value)["remote_server"].value is QObject.Wrapper<IDisposable>) ||
                !((((QObject.Wrapper<IDisposable>)((QObject)server.value)["remote_server"].value).Get<IDisposable>()) is RemoteServerProxy))
                throw new System.InvalidOperationException("(remote_func) first argument should be obtained using the function remote_connect!");

            var cssServer = (((QObject.Wrapper<IDisposable>)((QObject)server.value)["remote_server"].value).Get<IDisposable>()) as RemoteServerProxy;

            if (function.type != QValue.Types.QVT_LAMBDAEXPRESSION)
                throw new System.InvalidOperationException("(remote_func) second argument should be a user function!");
            if (deviceId.type != QValue.Types.QVT_SCALAR || deviceId.ToInt() < 0 ||
                deviceId.ToInt() >= cssServer.GetMachineInfo().computationDevices.Length)
                throw new System.InvalidOperationException("(remote_func) invalid device identifier specified!");

            QLambdaExpression le = (QLambdaExpression)function.value;
            FunctionDescriptor ufd = le.functionDescriptor;
            if (ufd.interpreter == null)
                throw new System.InvalidOperationException("(remote_func) Program needs to be run in INTERPRETED mode!");
            CheckFunctionDescriptorForRemotingSupport(ufd);

            // Creates a delegate that starts the call on the chosen device; the call itself
            // happens only when the delegate is invoked.
            var returnFn = cssServer.CreateAsyncDelegateForFunction(ufd, deviceId.ToInt());
            return new QValue(new QLambdaExpression(returnFn));
        }

        [Category("Remoting"),
        Description(@"Function: remote_async_func

Generates a proxy function for asynchronously calling the specified function on
a remote server. Uses the default device for the given thread.

Usage:
: function [remote_fn : lambda_expr] = remote_async_func(pool : object'const, local_fn : lambda_expr)

Parameters:
thread - the thread to use for executing the remote function
local_fn - the function to use to create the proxy

Returns:
remote_async_fn - remote proxy function that can be used to call the function remotely

Remarks:
The asynchronous proxy function returns immediately, returning a `state` object.
* Call `state.is_complete` to determine if the operation is completed.
* Call `state.wait()` to wait for the operation to complete (if not already completed)
and to get the result.
")]
        public static QValue remote_async_func(QValue server, QValue function)
        {
            // Defaults to device 0 through a scalar QValue of 0.0.
            return remote_async_func(server, function, new QValue(0.0));
        }

        [Category("Remoting"),
        Description(@"Function: localhost

Sets up a connection with a locally running Quasar server, using the interprocess
communication transport mechanism.

Usage:
: function host_info = localhost()

Remarks:
In general, prefer to use `local_threads` over `localhost`. Use `localhost` only
in the situation that you want explicit control over the Quasar server process
(for example when the Quasar server is embedded in another application).

See also:
<local_threads>
")]
        public static QValue localhost()
        {
            // Connects to a server already listening locally, outside the AppDomain pool. Unlike
            // remote_connect, it skips InitRemoteServer, so no program is sent and no callback is
            // installed.
            RemoteServerProxy cssServer = new RemoteServerProxy("localhost");
            return ConstructServerObject(cssServer);
        }

        [Category("Remoting"),
        Description(@"Function: distributed_parallel_do

Executes a given function in parallel in all devices of the specified thread pool.
`distributed_parallel_do` is a generalization of `parallel_do` to a remote context,
implementing a Map Reduce pattern. The function `map_func` and `reduce_func` specify
the mapping and reduce operations (they are regular host functions). `distributed_parallel_do`
blocks the execution until all pool threads have completed their work. Dynamic load balancing
is used to distribute the work load over the available devices.

Usage:
: function [result : int] = distributed_parallel_do(pool, work_dims, ...args, map_func, reduce_func)

Parameters:
pool - the thread pool to be used for executing the function
work_dims - the work dimensions (an integer or vector of max length 3)
args - the parameters to pass to the remote function
map_func - function to execute remotely. Must have a `pos` parameter, indicating the position
within the work dimensions. Note that this function is a host function, not a kernel function
reduce_func - function of type `[(??,??)->??]` to reduce multiple results to a single result

Returns:
result - the final result returned by `reduce_func`.

Remarks:
* If you want to sum the results of the individual mapping functions, use the reduce function
`(x, y) -> (x + y)`.
")]
        public static QValue distributed_parallel_do(params QValue[] args)
        {
            // Collecting nodes together
            var nodeList = args[0];

            // One entry per available CUDA device across all the given servers; each entry becomes
            // one worker that pulls items.
            var devices = new List<RemoteDevice>();
            switch (nodeList.type)
            {
                // A cell vector of server objects, as returned by remote_connect or local_threads
                // for several servers.
                case QValue.Types.QVT_CELLMATRIX:

                    var srvList = (Math.Matrix)nodeList.value;
                    for (int i = 0; i < srvList.numel; i++)
                    {
                        var srv = (QObject)srvList.GetAt(i).value;
                        var cssServer = ((((QObject.Wrapper<IDisposable>)srv["remote_server"].value).Get<IDisposable>()) as RemoteServerProxy);
                        var devMat = srv["devices"].value as Math.Matrix;
                        // Machine info is requested again rather than read from the devices field,
                        // so availability is current and j indexes computationDevices directly.
                        MachineInfo mi = cssServer.GetMachineInfo();
                        for (int j = 0; j < mi.computationDevices.Length; j++)
                        {
                            // Skips non-CUDA devices and unavailable ones. For example, devices
                            // [CPU, CUDA, unavailable CUDA] give a single worker with deviceId 1.
                            if (mi.computationDevices[j].target != ModuleTargets.CUDA || !mi.computationDevices[j].available)
                                continue;
                            devices.Add(new RemoteDevice { remoteServer = cssServer, deviceId = j });
                        }
                    }

                    break;

                // A single server object, as returned for one address.
                case QValue.Types.QVT_UNTYPEDOBJECT:

                    var srvx = (QObject)nodeList.value;
                    var cssServerx = ((((QObject.Wrapper<IDisposable>)srvx["remote_server"].value).Get<IDisposable>()) as RemoteServerProxy);
                    var devMatx = srvx["devices"].value as Math.Matrix;
                    MachineInfo miy = cssServerx.GetMachineInfo();
                    for (int j = 0; j < miy.computationDevices.Length; j++)
                    {
                        if (miy.computationDevices[j].target != ModuleTargets.CUDA || !miy.computationDevices[j].available)
                            continue;
                        devices.Add(new RemoteDevice { remoteServer = cssServerx, deviceId = j });
                    }

                    break;

                default:
                    throw new System.InvalidOperationException(
                        "(distributed_parallel_do) First argument should be obtained using 'remote_connect'!");
            }

            // Collecting iteration range together
            int gx, gy, gz, num_dims;
            var vec = args[1];
            switch (vec.type)
            {
                case QValue.Types.QVT_MATRIX:

                    var mat = (Math.Matrix)vec.value;
                    mat.BeginRead();
                    // num_dims is the number of elements in the vector; for example, [8, 4] gives
                    // gx 8, gy 4, gz 1 and two dimensions.
                    num_dims = Math2.LongToInt(mat.numel);
                    // Only a one-dimensional matrix is accepted here; any other shape is rejected
                    // as not being a vector.
                    if (mat.numdims == 1)
                    {
                        gx = (int)mat[0];
                        gy = (mat.numel > 1) ? (int)mat[1] : 1;
                        gz = (mat.numel > 2) ? (int)mat[2] : 1;
                    }
                    else
                        throw new System.InvalidOperationException(
                            "(distributed_parallel_do) the second argument should be a vector!");
                    break;

                case QValue.Types.QVT_SCALAR:
                    // A scalar gives a one-dimensional range of that length.
                    gx = System.Convert.ToInt32(vec.value);
                    gy = gz = 1;
                    num_dims = 1;
                    break;

                default:
                    throw new System.InvalidOperationException(
                        "(distributed_parallel_do) the second argument should be a vector!");
            }

            // Collecting user function together
            var map_func = args[args.Length - 2];
            // map_func and reduce_func are always the last two arguments, and the static arguments
            // lie between work_dims and them.
            if (map_func.type != QValue.Types.QVT_LAMBDAEXPRESSION)
                throw new System.InvalidOperationException(
                    "(distributed_parallel_do) second last argument should be a user function!");
            QLambdaExpression le = (QLambdaExpression)map_func.value;
            FunctionDescriptor ufd = le.functionDescriptor;
			if (ufd.interpreter == null)
				throw new System.InvalidOperationException (
					"(distributed_parallel_do) Program needs to be run in INTERPRETED mode (-debug option)!");
			CheckFunctionDescriptorForRemotingSupport (ufd);

            // Collecting reduce function together
            var reduce_func = args[args.Length - 1];

            // Check to see if the number of input arguments match
            var num_static_params = args.Length - 4;
            // The arguments are the pool, work_dims, the static values and the two functions, so
            // args.Length - 4 of them are static, and map_func takes one more parameter for pos.
            // For example, seven arguments give three static values, so map_func must declare four
            // parameters.
            if (ufd.inArgs.Length != (num_static_params + 1))
                throw new System.InvalidOperationException(
                    string.Format("(distributed_parallel_do) the number of arguments ({0}) does not match the function definition {1}!",
                        num_static_params + 1, ufd.inArgs.Length));

            // The reduce argument may be a lambda, or an untyped object whose value is null; the
            // null case selects the mode in which every item's result is kept.
            if (reduce_func.type != QValue.Types.QVT_LAMBDAEXPRESSION)
            {
                if (reduce_func.type != QValue.Types.QVT_UNTYPEDOBJECT || reduce_func.value != null)
                    throw new System.InvalidOperationException(
                        "(distributed_parallel_do) last argument should be an accumulator function!");
            }

            // A null value casts to a null accumulatorFn, which the code below uses to switch
            // between the two modes.
            QLambdaExpression accumulatorFn = (QLambdaExpression)reduce_func.value;

            // Setup variables
            IMatrixFactory factory = CoreLibrary.Factory;
            IComputationEngine engine = CoreLibrary.ComputationEngine;
            // One work item per point of the range; for example, 4 x 3 x 1 gives 12 items.
            var total_workItems = gx * gy * gz;
            var total_finished = 0;
            // Both flag arrays are claimed and marked finished only inside lock(workItemFinished).
            var workItemFinished = new bool[total_workItems];
            var workItemInProgress = new bool[total_workItems];

            // Counts the items not yet claimed; a worker decrements it when it claims an item.
            int total_workItems_remaining = total_workItems;
            // Wakes the main loop when a reduce action is queued, or when a worker sees that every
            // item has finished.
            AutoResetEvent readyEvent = new AutoResetEvent(false);

            Math.Matrix result;
            // Without reduce, result is a gx by gy by gz cell holding each item's output. With
            // reduce, it is a 1 by K accumulator row, where K is the number of map_func outputs,
            // seeded with zeros.
            if (accumulatorFn == null)
            {
                result = factory.Zeros(AllocationFlags.None, typeof(QValue), new int[] { gx, gy, gz });
            }
            else
            {
                result = factory.Alloc(AllocationFlags.None, typeof(QValue), new int[] { 1, ufd.outArgs.Length });
                for (int i = 0; i < result.numel; i++)
                    result.SetAt(i, new QValue(0.0));
            }

            // Collect input argument values
            var start_index = 2;
            // Parameters named pos get an empty placeholder, because the position is passed
            // separately with each call; the other parameters take the static arguments in order,
            // starting at args[2].
            var inArgs = new QValue[ufd.inArgs.Length];
            for (int j = 0; j < ufd.inArgs.Length; j++)
            {
                if (ufd.inArgs[j].name == "pos")
                    inArgs[j] = QValue.Empty;
                else
                    inArgs[j] = args[start_index++];
            }

            // Because we are running this stuff bunched through channels, we need to serialize
            // the variables and delete persistent pointers so that stuff on the remote side
            // can be distributed.

            // Marshal objects (i.e. kernel arguments passed by the user to the kernel function)
            // and replaces them with note objects.

            QValue[] inArgStream = null;
            // Set to false, so the marshalled path below is taken only when some device is outside
            // the AppDomain.
            bool forceRemoteInterface = false;

            List<Action> actionQueue = new List<Action>();

            // If any device is out of the AppDomain, the arguments are marshalled once through the
            // first device's server, and every call uses that stream. Otherwise each argument is
            // serialized in place with a GraphSerializer.
            if (!devices.All(d => d.remoteServer.IsInAppDomainConnection) || forceRemoteInterface)
            {
                // Marshal objects (i.e. kernel arguments passed by the user to the kernel function)
                // and replaces them with note objects.
                // Caution: this is a blocking method that runs for a longer time!
                inArgStream =
                        devices[0].remoteServer.MarshalInputArguments(
                            inArgs);
            }
            else
            {
                var gs = new GraphSerializer(engine, GraphSerializer.Modes.Serialize);
                for (int j = 0; j < inArgs.Length; j++)
                {
                    inArgs[j] = gs.Process(inArgs[j]);
                }
            }

            for (int threadIdx = 0; threadIdx < devices.Count; threadIdx++)
            {
                // One thread-pool work item per device. The device index travels in the state
                // argument, so the lambda does not capture the changing loop variable.
                System.Threading.ThreadPool.QueueUserWorkItem((state) =>
                {
                    int device_no = (int)state;

                    // This check is made without a lock; the locked re-check below decides, so two
                    // workers racing here cannot both claim the last item.
                    while (total_workItems_remaining > 0)
                    {
                        int item_no;

                        lock (workItemFinished)
                        {
                            if (total_workItems_remaining <= 0)
                                break;
                            // Claims the lowest-numbered item that is neither finished nor in
                            // progress.
                            for (item_no = 0; item_no < total_workItems; item_no++)
                                if (!workItemFinished[item_no] && !workItemInProgress[item_no])
                                    break;
                            total_workItems_remaining--;
                            workItemInProgress[item_no] = true;
                            Console.WriteLine("Device {0} takes task {1}...", device_no, item_no);
                        }

                        Quasar.Remoting.IteratorValue idxTuple = new Remoting.IteratorValue();
                        // Turns the linear item number into the pos tuple. In two dimensions pos
                        // is (item / gy, item % gy), so with gy 4, item 9 gives (2, 1). In three
                        // dimensions, with gy 3 and gz 2, item 11 gives (1, 2, 1).
                        switch (num_dims)
                        {
							case 1:
								idxTuple = new IteratorValue (item_no);
								break;
							case 2:
								idxTuple = new IteratorValue (item_no / gy, item_no % gy);
								break;
							case 3:
								idxTuple = new IteratorValue (item_no / (gz * gy), item_no / gz % gy, item_no % gz);
								break;
							default:
                                throw new System.InvalidOperationException();
                        }

                        try
                        {
                            var cssServer = devices[device_no].remoteServer as RemoteServerProxy;
                            QValue[] outArgs;
                            // The call is made while holding the evaluation stack's lock, so
                            // workers claim items in parallel but their calls on this engine never
                            // overlap.
                            lock (engine.EvaluationStack)
                            {
                                // In-AppDomain servers receive the serialized inArgs directly;
                                // other servers receive the marshalled stream prepared earlier.
                                if (cssServer.IsInAppDomainConnection && !forceRemoteInterface)
                                    outArgs = cssServer.CrossThreadCallHelper(ufd, devices[device_no].deviceId, idxTuple, inArgs);
                                else
                                    outArgs = cssServer.RemoteCallHelper(
                                        ufd,
                                        devices[device_no].deviceId, idxTuple, inArgStream);
                            }
                            // Without reduce, a single output is stored in the item's cell, and
                            // several outputs are first packed into one vector.
                            if (accumulatorFn == null)
                            {
                                if (outArgs.Length == 1)
                                {
                                    result.SetAt(item_no, outArgs[0]);
                                    // The call's own reference is released once the output has
                                    // been stored.
                                    CoreLibrary.Release(outArgs[0]);
                                }
                                else if (outArgs.Length > 1)
                                {
                                    result.SetAt(item_no, CoreLibrary.Factory.New(AllocationFlags.None, outArgs, new int[] { outArgs.Length }));
                                    CoreLibrary.Release(result.GetAt(item_no));
                                }
                            }
                            else
                            {
                                // With reduce, the output is not combined here but queued for the
                                // main thread. That action deserializes the outputs, packs them
                                // into a 1 by K row, calls reduce_func with (result, row), and
                                // takes the new accumulator from the top of the evaluation stack.
                                lock (actionQueue)
                                {
                                    actionQueue.Add(() => 
                                    {
                                        lock (engine.EvaluationStack)
                                        {
                                            var gs1 = new GraphSerializer(CoreLibrary.ComputationEngine, GraphSerializer.Modes.Deserialize);
                                            for (int j = 0; j < outArgs.Length; j++)
                                            {
                                                Replace(ref outArgs[j], gs1.Process(outArgs[j]));
                                            }
                                            var param = factory.New(AllocationFlags.None, outArgs, new int[] { 1, outArgs.Length });
                                            accumulatorFn.Invoke(new QValue[] { result, param });
                                            result = (Math.Matrix)engine.EvaluationStack.PopValue().value;
                                            param.Release();
                                        }
                                    });
                                    // Wakes the main loop so the queued reduction runs without
                                    // waiting for the 10 ms timeout.
                                    readyEvent.Set();
                                }
                            }
                        }
                        catch (Exception x)
                        {
                            // A failing item is logged with its position and, without reduce,
                            // leaves an empty value in its cell. It still counts as finished
                            // below, so the loop can end.
                            Console.WriteLine(idxTuple.ToString() + ": " + x.Message);
                            if (accumulatorFn == null)
                                result.SetAt(item_no, QValue.Empty);
                        }

                        // Marks the item done; the main loop compares total_finished with
                        // total_workItems.
                        lock (workItemFinished)
                        {
                            total_finished++;
                            workItemFinished[item_no] = true;
                        }
                    }

                    // The worker that sees every item done wakes the main loop at once, instead of
                    // leaving it to the timeout.
                    if (total_finished == total_workItems) readyEvent.Set();

                }, threadIdx);
            }

            // The main thread keeps the message loop running, waits up to 10 ms for a signal, then
            // runs and clears all queued reduce actions. It stops only when every item has
            // finished and no action is left, so the last reductions are applied before returning.
            while (total_finished < total_workItems || actionQueue.Count > 0)
            {
                RuntimeSystem.HandleMessageLoop(false);
                readyEvent.WaitOne(10);
                readyEvent.Reset();

                lock (actionQueue)
                {
                    // Actions run while holding the queue lock, so a worker that finishes during
                    // the batch waits at lock(actionQueue) until the batch is applied.
                    foreach (var act in actionQueue)
                        act();
                    actionQueue.Clear();
                }
            }

            // Returns either the per-item cell or the final accumulator, depending on whether
            // reduce_func was given.
            return result;
        }

        /// <summary>
        /// Rejects a function if any reference-counted parameter lacks the const modifier;
        /// parameters of other types are skipped.
        /// </summary>
        static void CheckFunctionDescriptorForRemotingSupport(FunctionDescriptor fd)
        {
            // Check for const parameters
            foreach (ArgumentDecl didecl in fd.inArgs)
            {
                if (!IsRefCountable(didecl.type))
                    continue;
                if ((didecl.type.access_modifier & AccessModifiers.@const) == 0)
                    throw new System.ApplicationException(string.Format(
                                                              "Function `{0}`: argument `{1}` should have the 'const modifier for multithreaded/remote calls.", fd.name, didecl.name));
            }
        }

        /// <summary>
        /// True for the types treated as reference-counted here: void, real, complex and cell
        /// matrices, untyped objects, and typed objects used as pointers.
        /// </summary>
        static bool IsRefCountable(QTypeInfo type)
        {
            return type.typeSpec == QValue.Types.QVT_VOID ||
            type.typeSpec == QValue.Types.QVT_MATRIX ||
            type.typeSpec == QValue.Types.QVT_COMPLEXMATRIX ||
            type.typeSpec == QValue.Types.QVT_CELLMATRIX ||
            type.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT ||
            (type.typeSpec == QValue.Types.QVT_TYPEDOBJECT && type.IsPointer);
        }
                                                              
        /// <summary>
        /// Releases the old value before overwriting it, so the replaced reference is dropped
        /// rather than kept.
        /// </summary>
        private static void Replace(ref QValue qValue1, QValue qValue2)
        {
            CoreLibrary.Release(qValue1);
            qValue1 = qValue2;
        }

        /// <summary>
        /// The check is made only when the engine uses the interpreter's EvaluationStack; with any
        /// other stack type, it passes silently.
        /// </summary>
        private static void CheckRemotingSupportEnabled(string funcName)
        {
            var eval = CoreLibrary.ComputationEngine.EvaluationStack as EvaluationStack;
            if (eval != null)
            {
                if (!eval.EnableRemoting)
                    throw new ApplicationException(string.Format("({0}) requires {{!remoting_support enable=true}} to be set.", funcName));
            }
        }

        /// <summary>
        /// A literal IP address is returned as is, without a DNS lookup; otherwise the result is
        /// every address that DNS reports for the name.
        /// </summary>
        static System.Net.IPAddress[] GetIPAddressesForHostName(string hostName)
        {
            // Try to parse IP address
            System.Net.IPAddress ipAddress;
            if (System.Net.IPAddress.TryParse(hostName, out ipAddress))
                return new[] { ipAddress };

            var entry = System.Net.Dns.GetHostEntry(hostName);
            return entry.AddressList;
        }

        /// <summary>
        /// Auto-detects the local IP address that corresponds to a hostname
        /// </summary>
        /// <param name="hostName">returns the IP address of an available network adapter. In general, returns the local IP address
        /// of the highest performance network adapter (such as a 1Gigabit Ethernet adapter)</param>
        public static string DetermineLocalIPBasedonRemoteHost(string hostName, System.Net.IPAddress subnetMask)
        {
            // Split hostname into domain name and ip
            var remoteIPs = GetIPAddressesForHostName(hostName);
            // Compares every local address with every remote address under the given mask, and the
            // last matching local address found wins. Returns null when no pair shares a subnet.
            var localIPs = GetIPAddressesForHostName(System.Net.Dns.GetHostName());
            string localip = null;
            for (int i = 0; i < localIPs.Length; i++)
                for (int j = 0; j < remoteIPs.Length; j++)
                {
                    if (localIPs[i].IsInSameSubnet(remoteIPs[j], subnetMask))
						localip = localIPs [i].ToString ();
				}
			return localip;
        }
    }
}
