/*
 * Ties the RestartRemoteServer menu action to a restart of the remote debugging server; Initialize
 * subscribes the handler and Uninitialize removes the same handler.
 */
using System;

using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
    internal class DeviceRestartRemoteServer : IActionHandler
    {
        #region IActionDelegate Members

        public void Initialize()
        {
            RedshiftCore.Actions.Device.RestartRemoteServer.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Device.RestartRemoteServer.Activated -= Activated;
        }

        #endregion IActionDelegate Members

        private void Activated(object sender, EventArgs e)
        {
            // The false argument is passed through unchanged.
            RedshiftCore.Actions.Device.RestartRemoteDebuggingServer(false);
        }
    }
}
