/*
 * Ties the RestartLocalServer menu action to a restart of the local debugging server; Initialize
 * subscribes the handler and Uninitialize removes the same handler.
 */
using System;

using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
    internal class DeviceRestartLocalServer : IActionHandler
    {
        #region IActionDelegate Members

        public void Initialize()
        {
            RedshiftCore.Actions.Device.RestartLocalServer.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Device.RestartLocalServer.Activated -= Activated;
        }

        #endregion IActionDelegate Members

        private void Activated(object sender, EventArgs e)
        {
            // The false argument is passed through unchanged.
            RedshiftCore.Actions.Device.RestartLocalDebuggingServer(false);
        }
    }
}
