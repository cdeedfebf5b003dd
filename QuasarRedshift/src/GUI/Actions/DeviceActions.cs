/*
 * Creates the Device menu actions and manages a locally started debugging server process.
 * `CreateMainMenu` must run before the other methods, since `InitializeConnections` and
 * `AutoStartLocalDebuggingServer` set properties on the actions it creates. The
 * `localDebuggerProcess` field is shared by all of them: `AutoStartLocalDebuggingServer` fills it,
 * `IsLocalDebuggerRunning` tests it, `RestartLocalDebuggingServer` kills and clears it, and the
 * exit handler triggers a restart while a session exists. A debugger catastrophy marks local and
 * remote sessions as needing a restart.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

using Quasar.Spectroscope;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;
using static Quasar.ConfigurationSystem;
using Quasar.Runtime.WinInterop;

using Gtk;

using Mono.Unix;

using Action = Gtk.Action;

namespace Quasar.Redshift.GUI.Actions
{
    public class DeviceActions
    {
        #region Constructors and Destructors

        public DeviceActions()
        {
        }

        #endregion Constructors and Destructors

        #region Public Properties

        public Action ShowDeviceInfo { get; private set; }

        public Action ConfigureDevices { get; private set; }

        public Action ShowRemoteDeviceInfo { get; private set; }

        public RadioAction NoConnection { get; private set; }

        public RadioAction ConnectToLocalServer { get; private set; }

        public RadioAction ConnectToRemoteServer { get; private set; }

        public Action RestartLocalServer { get; private set; }

        public Action RestartRemoteServer { get; private set; }

        #endregion Public Properties

        #region Fields

        /// <summary>
        /// `IsLocalDebuggerRunning` treats any non-null value as running. Only
        /// `RestartLocalDebuggingServer` sets the field back to null.
        /// </summary>
        private Process localDebuggerProcess;

        /// <summary>
        /// Source of the random port chosen each time the local server is started.
        /// </summary>
        private Random randomGenerator = new Random();

        #endregion Fields

        #region Public Methods

        public void CreateMainMenu(Menu menu)
        {
            ShowDeviceInfo = new Action("Show devices", Catalog.GetString("Show devices..."));
            ConfigureDevices = new Action("Configure devices", Catalog.GetString("Configure devices..."));
            ShowRemoteDeviceInfo = new Action("Show remote devices", Catalog.GetString("Show remote devices..."));

            // The three connection choices carry the values 0, 1 and 2. The two connect items join
            // `NoConnection`'s group, so activating one deactivates the others.
            NoConnection = new RadioAction("NoConnection", Catalog.GetString("No remote connection"), null, null, 0);
            ConnectToLocalServer = new RadioAction("ConnectLocal", Catalog.GetString("Connect to local server"), null, null, 1)
            {
                Group = NoConnection.Group
            };
            ConnectToRemoteServer = new RadioAction("ConnectRemote", Catalog.GetString("Connect to remote server..."), null, null, 2)
            {
                Group = NoConnection.Group
            };

            RestartLocalServer = new Action("RestartLocalServer", Catalog.GetString("Restart local server"));
            RestartRemoteServer = new Action("RestartRemoteServer", Catalog.GetString("Restart remote server"));

            NoConnection.Active = true;

            menu.Append(ConfigureDevices.CreateMenuItem());
            menu.Append(ShowRemoteDeviceInfo.CreateMenuItem());
            menu.AppendSeparator();
            menu.Append(NoConnection.CreateRadioMenuItemWithIcon());
            menu.Append(ConnectToLocalServer.CreateRadioMenuItemWithIcon());
            menu.Append(ConnectToRemoteServer.CreateRadioMenuItemWithIcon());
            menu.AppendSeparator();
            menu.Append(RestartLocalServer.CreateMenuItem());
            menu.Append(RestartRemoteServer.CreateMenuItem());

            // The restart items and remote device info start disabled.
            // `AutoStartLocalDebuggingServer` enables `RestartLocalServer`.
            RestartLocalServer.Sensitive = false;
            RestartRemoteServer.Sensitive = false;
            ShowRemoteDeviceInfo.Sensitive = false;
        }

        public void RegisterHandlers()
        {
            RedshiftCore.Debugger.OnDebuggerCatastrophy += Debugger_OnDebuggerCatastrophy;
        }

        public void InitializeConnections()
        {
            DebuggerManager.SessionTypes sessionType;
            // The stored session type is parsed case-insensitively. If parsing fails, the
            // selection made in `CreateMainMenu` stays. `Legacy`, `Threaded` and `Remote` all
            // select `NoConnection`; only `Local` selects the local-server item.
            if (Enum.TryParse((string)RedshiftCore.Settings["DEBUGGER_SESSIONTYPE"], true, out sessionType))
            {
                switch (sessionType)
                {
                    case DebuggerManager.SessionTypes.Legacy:
                    case DebuggerManager.SessionTypes.Threaded:
                        NoConnection.Active = true;
                        break;
                    case DebuggerManager.SessionTypes.Local:
                        ConnectToLocalServer.Active = true;
                        break;
                    case DebuggerManager.SessionTypes.Remote:
                        NoConnection.Active = true;
                        break;
                }
            }
        }

        private void Debugger_OnDebuggerCatastrophy(IDebugger debugger, DebuggerEventArgs args)
        {
            // Only local and remote session types are flagged for restart; other session types are
            // ignored.
            if (RedshiftCore.Debugger.SessionType == DebuggerManager.SessionTypes.Local || RedshiftCore.Debugger.SessionType == DebuggerManager.SessionTypes.Remote)
            {
                RedshiftCore.Debugger.RequiresSessionRestart = true;
            }
        }

        public bool IsLocalDebuggerRunning()
        {
            if (localDebuggerProcess != null)
            {
                return true;
            }

            return false;
        }

        public void AutoStartLocalDebuggingServer(bool restart = false)
        {
            // The server executable is the assembly that defines `IDebugger`, started directly
            // rather than through the shell.
            var debuggerLocation = typeof(IDebugger).Assembly.Location;

            // Without `restart`, a recorded process makes this call a no-op.
            if (!restart && IsLocalDebuggerRunning())
                return;

			// Enabled before the start attempt, so it stays enabled even when starting fails.
			RestartLocalServer.Sensitive = true;

            // `Next(1024, 48000)` yields ports 1024 to 47999. The port is stored on the debugger
            // before starting, so client and server use the same value.
            var newPort = randomGenerator.Next(1024, 48000);

            // Outside Mono, ":local" is added to the server switch. Port 5000 gives
            // "--server:local --port:5000" there, and "--server --port:5000" under Mono.
            var willCreateConsoleWindow = RuntimeSystem.IsMono() == false;

            RedshiftCore.Debugger.LocalDebuggingPort = newPort;
            
            try
            {
                var procStartInfo = new ProcessStartInfo
                {
                    FileName = debuggerLocation,
                    Arguments = String.Format("--server{0} --port:{1}", willCreateConsoleWindow ? ":local" : String.Empty, newPort),
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
					RedirectStandardOutput = true,
                    UseShellExecute = false
                };

                // `runAcknowledged` is set from the output callback, which the process raises on
                // another thread. The wait loop below reads it.
                var runAcknowledged = false;
                StringBuilder sb = new StringBuilder();

                localDebuggerProcess = Process.Start(procStartInfo);
                // `Exited` is raised only when `EnableRaisingEvents` is true.
                localDebuggerProcess.EnableRaisingEvents = true;
                localDebuggerProcess.Exited += new EventHandler(LocalDebuggerProcess_Exited);
				localDebuggerProcess.OutputDataReceived += (sender, e) =>
				{
					if (e.Data != null && e.Data.StartsWith("Up and running"))
					{						
						runAcknowledged = true;
					}					
					sb.Append(e.Data);
				};
				// Asynchronous line reading is what raises `OutputDataReceived`. It depends on
				// `RedirectStandardOutput` together with `UseShellExecute = false`.
				localDebuggerProcess.BeginOutputReadLine();
                if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
                {
                    KillChildProcesses.Add(localDebuggerProcess);
                }

                // The loop pumps the message loop and sleeps 10 ms until a line starting with "Up
                // and running" arrives or the process exits. There is no time limit, so a server
                // that neither prints that line nor exits keeps the caller here.
                while (!runAcknowledged && !localDebuggerProcess.HasExited)
                {
                    RuntimeSystem.HandleMessageLoop(false);
                    System.Threading.Thread.Sleep(10);
                }
                // Reading stops once start-up is settled, so later server output no longer reaches
                // the handler.
                localDebuggerProcess.CancelOutputRead();

                // Outside Mono, a process that ended before acknowledging start-up is reported
                // through the error dialog below.
                if (!RuntimeSystem.IsMono())
                {
                    if (localDebuggerProcess.HasExited)
                    {
                        throw new ApplicationException("The local debugger process has exited unexpectedly.");
                    }
                }                
            }
            catch (Exception e)
            {
                RedshiftCore.System.ShowErrorMsg(restart ? Catalog.GetString("Restart local debugger") : Catalog.GetString("Start local debugger"), e.Message);
            }
        }

        private void LocalDebuggerProcess_Exited(object sender, EventArgs e)
        {
            // `Exited` is not raised on the GUI thread, so the work is posted through
            // `Application.Invoke`. A restart happens only while a session exists, and passing
            // true skips the confirmation prompt.
            Gtk.Application.Invoke((s, a) =>
            {
                if (RedshiftCore.Debugger.GetCurrentSession() != null)
                {
                    Console.WriteLine("%The process has suddenly stopped. Restarting debugger...");
                    RestartLocalDebuggingServer(true);
                }
            });
        }

        public void RestartLocalDebuggingServer(bool recoverFromFatalCondition = false)
        {
            // Without `recoverFromFatalCondition` the user must confirm ending the session; with
            // it, the prompt is skipped.
            if (!recoverFromFatalCondition && !ActionManager.QueryFinishDebuggingSession(Catalog.GetString("This action will terminate the debugging session!"), RedshiftCore.MainWindow))
            {
                return;
            }

            try
            {
                // The session is ended first, then half a second passes before the server process
                // is stopped.
                RedshiftCore.Debugger.EndSession(DebuggerManager.EndDebuggingSessionReason.FatalCondition);

                System.Threading.Thread.Sleep(500);

                if (IsLocalDebuggerRunning())
                {
                    if (localDebuggerProcess == null)
                    {
                        localDebuggerProcess = Process.GetProcessesByName("Quasar.Spectroscope").First();
                    }

                    // The process is killed only if it is still alive. Clearing the field lets
                    // `AutoStartLocalDebuggingServer(true)` start a fresh server on a new random
                    // port.
                    if (!localDebuggerProcess.HasExited)
                    {
                        localDebuggerProcess.Kill();
                    }                                     

                    localDebuggerProcess = null;
                }

                AutoStartLocalDebuggingServer(true);
            }
            catch (Exception ex)
            {
                RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Restart local debugger"), ex.Message);
            }
        }

        public void RestartRemoteDebuggingServer(bool recoverFromFatalCondition = false)
        {
            if (!recoverFromFatalCondition && !ActionManager.QueryFinishDebuggingSession(Catalog.GetString("This action will terminate the debugging session!"), RedshiftCore.MainWindow))
            {
                return;
            }

            try
            {
                // The restart signal is sent before the session ends, and the session ends
                // whatever the result. A false result only adds an info message asking for a
                // manual restart.
                bool success = RedshiftCore.Debugger.SignalRestart();
                RedshiftCore.Debugger.EndSession(DebuggerManager.EndDebuggingSessionReason.FatalCondition);

                if (!success)
                {
                    RedshiftCore.System.ShowInfoMsg(Catalog.GetString("Restart remote debugger"), Catalog.GetString("Could not restart the remote debugger server. You may have to restart the server manually."));
                }
            }
            catch (Exception ex)
            {
                RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Restart remote debugger"), ex.Message);
            }
        }

        #endregion Public Methods
    }
}
