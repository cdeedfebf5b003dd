/*
 * Opens a modal device information dialog, centred on the main window, each time the
 * ShowRemoteDeviceInfo action fires; Initialize and Uninitialize attach and detach the handler.
 */
using System;

using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
    internal class DeviceShowRemoteDeviceInfo : IActionHandler
    {
        #region IActionDelegate Members

        public void Initialize()
        {
            RedshiftCore.Actions.Device.ShowRemoteDeviceInfo.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Device.ShowRemoteDeviceInfo.Activated -= Activated;
        }

        #endregion IActionDelegate Members

        private void Activated(object sender, EventArgs e)
        {
            DeviceInfoDialog deviceInfoDialog = new DeviceInfoDialog(true, null);
            deviceInfoDialog.Parent = RedshiftCore.MainWindow;
            deviceInfoDialog.WindowPosition = Gtk.WindowPosition.CenterAlways;
            deviceInfoDialog.Show();

            try
            {
                // Run blocks until the dialog returns a response; the result is not used, and the
                // finally block destroys the dialog even if Run throws.
                deviceInfoDialog.Run();
            }
            finally
            {
                deviceInfoDialog.Destroy();
            }
        }
    }
}
