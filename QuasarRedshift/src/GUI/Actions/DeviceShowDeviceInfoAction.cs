/*
 * Opens the device information dialog when the `ShowDeviceInfo` action fires. The handler is
 * attached in `Initialize` and removed in `Uninitialize`. The dialog is parented to the main
 * window, kept centred and run modally.
 */
using System;
using Gtk;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
    class DeviceShowDeviceInfoAction : IActionHandler
    {
        #region Constructors and Destructors

        public DeviceShowDeviceInfoAction()
        {
        }

        #endregion Constructors and Destructors

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Device.ShowDeviceInfo.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Device.ShowDeviceInfo.Activated -= Activated;
        }

        private void Activated(object sender, EventArgs e)
        {
            var deviceInfoDialog = new DeviceInfoDialog(false);
            deviceInfoDialog.Parent = RedshiftCore.MainWindow;
            deviceInfoDialog.WindowPosition = WindowPosition.CenterAlways;
            deviceInfoDialog.Show();
            try
            {
                // `Run` blocks until the dialog returns a response. The `finally` block destroys
                // the dialog even if `Run` throws.
                deviceInfoDialog.Run();
            }
            finally
            {
                deviceInfoDialog.Destroy();
            }
        }

        #endregion Methods
    }
}
