/*
 * Connects a debugger front end to a debugging server, over TCP by host name and port or over IPC
 * by a local port number. Each constructor gets proxies for the server's debugging singleton and
 * general server, then authenticates the local user. Both constructors share one static channel: a
 * new channel is registered only when none exists or the existing one is of the other kind, and
 * Dispose unregisters it for every instance. Proxy setup runs through ExecuteWithoutGUIBlocking,
 * so a constructor called on the UI thread keeps the event loop turning. Afterwards the instance
 * forwards debugger creation, runtime settings and restart requests to the debugging server.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Threading;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Ipc;
using Gtk;

using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Remoting;
using Quasar.Compiler;

namespace Quasar.Spectroscope
{
    /// <summary>
    /// Represents the client debugging connecting with a <see cref="RemoteDebuggingServer"/> over an IPC or TCP connection.
    /// </summary>
    public sealed class RemoteDebuggingClient : IDisposable
    {
        /// <summary>
        /// Proxy for the server singleton published at Quasar.DebuggingServer; it is set in the
        /// constructor and cleared by Dispose.
        /// </summary>
        RemoteDebuggingServer debuggingServer;

        public IServer server { get; private set; }
        public RemoteServerProxy serverProxy { get; private set; }

        /// <summary>
        /// Static, so all instances in the process share one registered channel; switching between
        /// TCP and IPC replaces it.
        /// </summary>
        static IChannel channel;

        public RemoteDebuggingClient(string hostName, int port)
        {
           if (channel == null || !(channel is TcpChannel))
           {
              // The channel of the other kind is unregistered first, so only one client channel
              // stays registered.
              if (channel != null)
                 ChannelServices.UnregisterChannel(channel);

              IPAddress defaultSubnetMask = System.Net.IPAddress.Parse("255.255.255.0");
              // If the helper returns a local address for reaching the host, the channel binds to
              // it; otherwise no bindTo entry is set.
              string localIpForRemoteSubnet = RemotingAPI.DetermineLocalIPBasedonRemoteHost(hostName, defaultSubnetMask);
              IDictionary props = new Hashtable();
              // Port 0 lets the system pick a free port for this channel's own listening side.
              props["port"] = 0;
              props["useIpAddress"] = true;
              if (localIpForRemoteSubnet != null)
                 props["bindTo"] = localIpForRemoteSubnet;
              props["connectionTimeout"] = 2000;

              BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
              BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
              // Full type filtering on the incoming side lets this channel deserialize any type
              // the server sends back.
              serverProvider.TypeFilterLevel = TypeFilterLevel.Full;

              channel = new TcpChannel(props, clientProvider, serverProvider);

              ChannelServices.RegisterChannel(channel, false);
           }

           using (ManualResetEvent evt = new ManualResetEvent(false))
           {
              ExecuteWithoutGUIBlocking(() =>
              {
                 // Activator.GetObject only builds a proxy; the first real call to the server is
                 // the authentication below.
                 this.debuggingServer = (RemoteDebuggingServer)Activator.GetObject(typeof(IDebugger), String.Format("tcp://{0}:{1}/Quasar.DebuggingServer", hostName, port));
                  
                 this.server = (IServer)Activator.GetObject(typeof(IServer), String.Format("tcp://{0}:{1}/Quasar.Server", hostName, port));

                 this.serverProxy = new RemoteServerProxy(server);

                 Authenticate();

                 evt.Set();
              });

              // ExecuteWithoutGUIBlocking returns only after the action has finished, so the event
              // is already set here; if the action throws, the exception leaves the constructor
              // before this wait.
              evt.WaitOne();
           }
        }

        public RemoteDebuggingClient(int portNumber)
        {
           if (channel == null || !(channel is IpcChannel))
           {
              if (channel != null)
                 ChannelServices.UnregisterChannel(channel);

              IDictionary props = new Hashtable();
              // A fresh GUID as the port name keeps this client's IPC channel distinct from any
              // other registered pipe.
              props["portName"] = Guid.NewGuid().ToString();
              props["connectionTimeout"] = 2000;

              BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
              BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
              serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
              channel = new IpcChannel(props, clientProvider, serverProvider);

              ChannelServices.RegisterChannel(channel, false);
           }

           using (ManualResetEvent evt = new ManualResetEvent(false))
           {
              ExecuteWithoutGUIBlocking(() =>
              {
                 // The host "QuasarDbgIPC" plus the port number addresses the pipe
                 // "QuasarDbgIPC:<port>" that RemoteDebuggingServer.Run registers in local-only
                 // mode.
                 this.debuggingServer = (RemoteDebuggingServer)Activator.GetObject(typeof(IDebugger), String.Format("ipc://{0}:{1}/Quasar.DebuggingServer", "QuasarDbgIPC", portNumber));

                 this.server = (IServer)Activator.GetObject(typeof(IServer), String.Format("ipc://{0}:{1}/Quasar.Server", "QuasarDbgIPC", portNumber));

                 this.serverProxy = new RemoteServerProxy(server);

                 Authenticate();

                 evt.Set();
              });

              evt.WaitOne();
           }
        }

        /// <summary>
        /// Authenticates the current user with the server.
        /// </summary>
        void Authenticate()
        {
           // The source IP is the last address DNS returns for the local host name; Last throws if
           // the lookup returns none.
           server.AuthenticateUser(
               userName: Environment.UserName,
               machineName: Dns.GetHostName(),
               domainName: Environment.UserDomainName,
               token: String.Empty,
               sourceIP: Dns.GetHostAddresses(Dns.GetHostName()).Last().ToString());
        }

        /// <summary>
        /// Executes the specified action in such a way that the callers GUI event loop does not block.
        /// If the caller is not the main UI thread, it just executes the specified action normally.
        /// </summary>
        /// <param name="action">Action.</param>
        void ExecuteWithoutGUIBlocking(System.Action action)
        {
           // Off the main thread there is no event loop to keep alive, so the action runs inline
           // and its exceptions propagate directly.
           if (!RuntimeSystem.IsMainThread())
           {
              action();
              return;
           }

           Exception ex = null;
           using (var evt = new AutoResetEvent(false))
           {
              ThreadPool.QueueUserWorkItem((state) =>
              {
                 try
                 {
                    action();
                 }
                 catch (Exception _ex)
                 {
                    ex = _ex;
                 }
                 finally
                 {
                    evt.Set();
                 }
              });

              // Polls every millisecond and pumps pending UI messages between polls until the
              // worker signals that it is done.
              while (!evt.WaitOne(1))
                 RuntimeSystem.HandleMessageLoop(true);

              // An exception caught on the worker thread is rethrown here, on the calling thread.
              if (ex != null)
                 throw ex;
           }
        }

        #region IRemoteDebuggerManager Members

        public IDebugger CreateDebugger(System.Threading.ParameterizedThreadStart debugProc,
                                        Quasar.Computations.Runtime.RuntimeSettings runtimeSettings,
                                        ComputationDeviceInfo computationDeviceInfo)
        {
           // The client's own Console.Out is handed to the server as the debugger's standard
           // output.
           return debuggingServer.CreateDebugger(debugProc, runtimeSettings, computationDeviceInfo, Console.Out);
        }

        public Quasar.Computations.Runtime.RuntimeSettings CreateRuntimeSettings()
        {
            return debuggingServer.CreateRuntimeSettings();
        }

        public bool SignalRestart()
        {
           return debuggingServer.SignalRestart();
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (debuggingServer != null)
            {
                debuggingServer.Disconnect();
                debuggingServer = null;
            }
            if (channel != null)
            {
                // Unregistering the static channel affects every instance; a later constructor
                // call registers a new channel.
                ChannelServices.UnregisterChannel(channel);
                channel = null;
            }
            server = null;
        }

        #endregion
    }
}
