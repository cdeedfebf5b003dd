/*
 * Handles one of three radio menu actions that choose the debugger connection: local server,
 * remote server, or Legacy, which maps to the NoConnection action. When its action becomes active,
 * Activated saves the chosen session type in the settings. For Remote it then runs a host dialog
 * until OK, and for the other types it stops if the type is already in use. Next it asks the user
 * to confirm ending the current session, starts a local server if needed, switches the debugger's
 * session type and updates the sensitivity of related menu items. Last, it begins a new session
 * under a wait cursor.
 */
using System;
using System.Net.Sockets;
using System.Reflection;

using Gtk;

using Mono.Unix;

using static Quasar.ConfigurationSystem;
using Quasar.Redshift.Core;
using Quasar.Redshift.QuasarLink;

namespace Quasar.Redshift.GUI.Actions
{
    internal class DeviceConnectToServerAction : IActionHandler
    {
        /// <summary>
        /// Fixed at construction; it picks both the radio action this handler listens to and the
        /// value written to the settings.
        /// </summary>
        private readonly DebuggerManager.SessionTypes sessionType;

        public DeviceConnectToServerAction(DebuggerManager.SessionTypes sessionType)
        {
            this.sessionType = sessionType;
        }

        #region IActionDelegate Members

        public RadioAction RadioAction
        {
            get
            {
                // Each of the three session types maps to its own radio action; the getter looks
                // the action up again on every access.
                RadioAction action = null;

                switch (sessionType)
                {
                    case DebuggerManager.SessionTypes.Local:
                        action = RedshiftCore.Actions.Device.ConnectToLocalServer;
                        break;

                    case DebuggerManager.SessionTypes.Remote:
                        action = RedshiftCore.Actions.Device.ConnectToRemoteServer;
                        break;

                    case DebuggerManager.SessionTypes.Legacy:
                        action = RedshiftCore.Actions.Device.NoConnection;
                        break;
                }

                return action;
            }
        }

        public void Initialize()
        {
            // Because RadioAction resolves the action on each call, Initialize and Uninitialize
            // attach to and detach from the same action as long as the session type and the Device
            // actions stay the same.
            RadioAction.Activated += Activated;
        }

        public void Uninitialize()
        {
            RadioAction.Activated -= Activated;
        }

        #endregion IActionDelegate Members

        private void Activated(object sender, EventArgs e)
        {
            // Activated can fire while the action is being switched off; only the action that ends
            // up active goes on.
            if (!RadioAction.Active)
            {
                return;
            }

            // The setting is written and saved only when it differs; for example, a stored "Local"
            // with sessionType Local skips the save.
            if ((string) RedshiftCore.Settings["DEBUGGER_SESSIONTYPE"] != this.sessionType.ToString())
            {
                RedshiftCore.Settings["DEBUGGER_SESSIONTYPE"] = (ConfigurationSystem.SettingsValue) this.sessionType.ToString();
                RedshiftCore.Settings.Save();
            }

            // If remote session is to be used, the dialog to setup the remote host is displayed.
            if (this.sessionType == DebuggerManager.SessionTypes.Remote)
            {
                ConnectToServerDialog dialogConnectToServer = new ConnectToServerDialog();
                dialogConnectToServer.Parent = RedshiftCore.MainWindow;
                dialogConnectToServer.WindowPosition = WindowPosition.CenterAlways;
                dialogConnectToServer.Show();

                try
                {
                    bool properSettings = false;

                    // Help opens the manual and loops back to the dialog; OK stores host and port
                    // and leaves the loop; any other response returns without changing the
                    // session, and the finally block still destroys the dialog.
                    while (!properSettings)
                    {
                        switch ((ResponseType) dialogConnectToServer.Run())
                        {
                            case ResponseType.Ok:
                                RedshiftCore.Debugger.RemoteHostName = dialogConnectToServer.SelectedHostNode.hostName;
                                // The port text is parsed as a decimal int; for example, "8080"
                                // becomes 8080.
                                RedshiftCore.Debugger.RemoteHostPort = int.Parse(dialogConnectToServer.SelectedHostNode.port);
                                properSettings = true;
                                break;

                            case ResponseType.Help:
                                RedshiftCore.Actions.Help.RemotingManual.Activate();
                                break;

                            default:
                                return;
                        }
                    }
                }
                catch (SocketException socketException)
                {
                    // Socket errors raised while the dialog runs are shown over the dialog, and
                    // the method returns before the session is touched.
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Connect to remote server"),
                        socketException.Message, dialogConnectToServer);
                    return;
                }
                catch (TargetInvocationException targetInvocationException)
                {
                    // Reflection wraps the thrown exception, so the inner exception's message is
                    // shown instead of the wrapper's.
                    RedshiftCore.System.ShowErrorMsg(Catalog.GetString("Connect to remote server"),
                        targetInvocationException.InnerException.Message, dialogConnectToServer);
                    return;
                }
                finally
                {
                    // Runs on every exit from the try, including the cancel return and both error
                    // returns.
                    dialogConnectToServer.Destroy();
                }
            }
            else if (RedshiftCore.Debugger.SessionType == this.sessionType)
            {
                // This applies only to Local and Legacy; the Remote path always continues, so OK
                // in the dialog reconnects even when a remote session is already in use.
                return; // ignore request for the same type
            }

            string queryMessage = Catalog.GetString("This action will terminate the debugging session!");

            // Ask for confirmation to finish the current session
            if (!ActionManager.QueryFinishDebuggingSession(queryMessage, RedshiftCore.MainWindow))
            { // No: quit operation
                // Declining returns after the setting has already been saved and, for Remote,
                // after host and port have been set on the debugger.
                return;
            }

            // Start the debugging server, if it should run locally.
            if (this.sessionType == DebuggerManager.SessionTypes.Local)
            {
                // This runs before the session type is switched and the new session begins.
                RedshiftCore.Actions.Device.AutoStartLocalDebuggingServer(false);
            }

            // Switch the debugging session to the new type
            RedshiftCore.Debugger.SessionType = this.sessionType;

            // Make sure the sensitivity of the server restart menu items are correct.
            RedshiftCore.Actions.Device.RestartLocalServer.Sensitive = this.sessionType == DebuggerManager.SessionTypes.Local;
            // Local enables only the local restart item; Remote enables the remote restart and
            // device info items; Legacy disables all three.
            RedshiftCore.Actions.Device.RestartRemoteServer.Sensitive = this.sessionType == DebuggerManager.SessionTypes.Remote;
            RedshiftCore.Actions.Device.ShowRemoteDeviceInfo.Sensitive = this.sessionType == DebuggerManager.SessionTypes.Remote;

            try
            {
                // The finally block restores the default cursor even if BeginSession or the device
                // list update throws.
                RedshiftCore.System.WaitCursor();

                // Restart debugging session
                RedshiftCore.Debugger.BeginSession();
                // The list is refreshed after the new session has begun.
                RedshiftCore.Actions.UpdateDeviceList();
            }
            finally
            {
                RedshiftCore.System.DefaultCursor();
            }
        }
    }
}
