/*
 * Hosts the debugging service. Run picks an IPC or TCP channel from the connection filter, sets
 * remoting lease times and publishes this class and the general server as singletons. If asked, it
 * then blocks in an event loop until a restart request ends it. Remote clients call
 * CreateDebugger, CreateRuntimeSettings and SignalRestart on the singleton. Static fields carry
 * state between the static Run and those instance calls: isRunning blocks a second Run until
 * Disconnect clears it, and terminationEvent and deinitializationComplete let SignalRestart stop
 * the loop and wait for teardown before relaunching the process.
 */
using System;
using System.Linq;
using System.Threading;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters;
using System.Collections;
using System.IO;
using Gtk;

using Quasar.Remoting;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using System.Diagnostics;

namespace Quasar.Spectroscope
{
    public class RemoteDebuggingServer : MarshalByRefObject
    {
       public RemoteDebuggingServer()
        { }

       /// <summary>
       /// Runs a <see cref="RemoteDebuggingServer"/> instance and exposes it to remote clients through an IPC or TCP channel.
       /// </summary>
       /// <param name="connectionFilter">Specifies the connection settings to apply on the .NET Remoting channel: which connection requests to respond to.</param>
       /// <param name="spinLoop">Indicates whether the <see cref="RemoteDebuggingServer"/> instance should start an UI event loop; set to <c>false</c> if your application already runs one (e.g. in stand-alone host GUI applications).</param>
       public static void Run(ServerIncomingConnectionFilter connectionFilter, int portNumber, string bindToIp = null, bool spinLoop = false)
        {
           // A second Run throws until Disconnect clears isRunning.
           if (isRunning)
              throw new InvalidOperationException("Quasar - Debugging Server already running!");

           if (connectionFilter.filterMode == ServerIncomingConnectionFilterModes.DenyAll)
              throw new InvalidOperationException("Quasar - Connection filter denies all incoming connections!");

           // Threads whose culture is not set explicitly default to en-US formatting from here on.
           System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("en-US");

           BinaryServerFormatterSinkProvider sinkProvider = new BinaryServerFormatterSinkProvider();
           sinkProvider.TypeFilterLevel = TypeFilterLevel.Full;

           IChannel channel;
           IDictionary channelProps = new Hashtable();
           channelProps["typeFilterLevel"] = sinkProvider.TypeFilterLevel;

           // Local-only mode listens on an IPC pipe named "QuasarDbgIPC:" plus the port number,
           // which is the endpoint the client's IPC constructor addresses; every other filter mode
           // listens on TCP.
           if (connectionFilter.filterMode == ServerIncomingConnectionFilterModes.AcceptLocalOnly)
           {              
              channelProps["name"] = "ipc";
              channelProps["portName"] = "QuasarDbgIPC:" + portNumber;

              BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider(new System.Collections.Hashtable(), null);
              channel = new IpcChannel(channelProps, clientProvider, sinkProvider);

              ChannelServices.RegisterChannel(channel, false);
           }
           else
           {
              // A GUID name keeps this channel distinct from any other channel already registered.
              channelProps["name"] = Guid.NewGuid().ToString();
              channelProps["port"] = portNumber;

              string strHostName = Dns.GetHostName();
              IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);
              IPAddress[] addr = ipEntry.AddressList;
              // An explicit bindToIp takes priority; without one, a machine with several IPv4
              // addresses only gets a warning and the channel keeps its default binding.
              if (bindToIp != null)
              {
                 channelProps["bindTo"] = bindToIp;
                 Console.WriteLine("Binding to IP address {0}.", bindToIp);
              }
              else if (addr.Count(ip => ip.AddressFamily == AddressFamily.InterNetwork) > 1)
              {
                 Console.WriteLine("Warning: Machine {0} has the following IP addresses: ", strHostName);
                 for (int i = 0; i < addr.Length; i++)
                 {
                    if (addr[i].AddressFamily != AddressFamily.InterNetwork) continue;
                    // Printed indices are positions in the full address list, so with an IPv6
                    // entry first, two IPv4 addresses show as 1 and 2.
                    Console.WriteLine("{0}: {1} ", i, addr[i].ToString());
                 }
                 Console.WriteLine("You may want to specify the parameter --bindto: to indicate to which IP address to listen.");
              }

              BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider(new System.Collections.Hashtable(), null);
              channel = new TcpChannel(channelProps, clientProvider, sinkProvider);

              ChannelServices.RegisterChannel(channel, false);
           }

           // Outside Mono, remote callers receive full exception details instead of a generic
           // error.
           if (!RuntimeSystem.IsMono())
              RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;

           // Remote objects live a day after activation, each call extends a lease to at least an
           // hour, and leases are checked every minute.
           LifetimeServices.LeaseTime = TimeSpan.FromDays(1);
           LifetimeServices.RenewOnCallTime = TimeSpan.FromHours(1);
           LifetimeServices.LeaseManagerPollTime = TimeSpan.FromMinutes(1);

           WellKnownServiceTypeEntry wellKnownEntry;

           wellKnownEntry = new WellKnownServiceTypeEntry(typeof(RemoteDebuggingServer),
                                                          "Quasar.DebuggingServer",
                                                          WellKnownObjectMode.Singleton);

           RemotingConfiguration.RegisterWellKnownServiceType(wellKnownEntry);

           wellKnownEntry = new WellKnownServiceTypeEntry(
              typeof(Quasar.Remoting.Server),
              "Quasar.Server",
              WellKnownObjectMode.Singleton);

           // Created before the Server singleton is published and before isRunning is set, so
           // SignalRestart finds it once Run has reached this point.
           deinitializationComplete = new ManualResetEvent(false);
           RemotingConfiguration.RegisterWellKnownServiceType(wellKnownEntry);

           isRunning = true;

           Console.WriteLine("Up and running");

           // Without spinLoop, Run returns here and the host runs its own loop;
           // deinitializationComplete is then never set, so SignalRestart waits five seconds and
           // returns false.
           if (spinLoop)
           {
              if (RuntimeSystem.SupportsGTK() && AppDomain.CurrentDomain.IsDefaultAppDomain())
              {
                 Application.Run();
              }
              else
              {
                 // Without GTK, or outside the default application domain, this thread blocks
                 // until SignalRestart sets the event.
                 using (terminationEvent = new ManualResetEvent(false))
                    terminationEvent.WaitOne();
              }

              ChannelServices.UnregisterChannel(channel);
              deinitializationComplete.Set();

              // The five-second pause equals SignalRestart's wait and leaves it time to start the
              // new process and reply before this process exits.
              Thread.Sleep(5000);
              Environment.Exit(0);
           }
        }

       #region IDebuggingServer Members

       public IDebugger CreateDebugger(ParameterizedThreadStart debugProc,
                                       Quasar.Computations.Runtime.RuntimeSettings runtimeSettings,
                                       ComputationDeviceInfo computationDeviceInfo,
                                       TextWriter stdOut)
        {
            runtimeSettings.EnableRemoting = true;
            // The Debugger is not built here; ThreadedDebugger gets a factory that builds it from
            // the client's procedure, settings, device info and writer.
            return new ThreadedDebugger(ThreadedDebugger.OperationalModes.Remote,
               () => { return new Debugger(debugProc, runtimeSettings, ref computationDeviceInfo, stdOut); });
        }

        public Quasar.Computations.Runtime.RuntimeSettings CreateRuntimeSettings()
        {
            return new Computations.Runtime.RuntimeSettings();
        }

        public bool SignalRestart()
        {
           // When Run did not take the wait-on-event path, a quit is posted to the GTK loop;
           // otherwise the blocked Run thread is released.
           if (terminationEvent == null)
              Application.Invoke((a, c) => Application.Quit());
           else
              terminationEvent.Set();            

            if (!deinitializationComplete.WaitOne(5000))
               return false;

            try
            {
               Console.WriteLine("Debugger restart was requested.");

               Process process = Process.GetCurrentProcess();
               string filePath = process.MainModule.FileName;
               // Arguments after the executable path are rejoined, and any argument containing a
               // space is quoted: the arguments --port, 9000 and my file become --port 9000 "my
               // file".
               string args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(arg => arg.Contains(" ") ? "\"" + arg + "\"" : arg).ToArray());

               System.Diagnostics.ProcessStartInfo info = new ProcessStartInfo(filePath, args);

               Process.Start(info);
            }
            catch (Exception ex)
            {
               RuntimeSystem.LogException(ex);
               return false;
            }

            return true;
        }

        #endregion

        public void Disconnect()
        {
            // This only clears the flag so that Run may be called again; it does not unregister
            // channels or service registrations.
            isRunning = false;
        }

        private static volatile bool isRunning = false;        
        private static ManualResetEvent terminationEvent;
        private static ManualResetEvent deinitializationComplete;

        /// <summary>
        /// Holds the same name that the IPC client and local-only Run write out as a literal.
        /// </summary>
        internal const string CHANNEL_NAME = "QuasarDbgIPC";
    }    
}
