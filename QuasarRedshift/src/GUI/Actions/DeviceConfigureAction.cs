/*
 * Opens the device configuration dialog when the `ConfigureDevices` action fires. The handler is
 * attached in `Initialize` and removed in `Uninitialize`. The dialog is parented to the main
 * window, kept centred and run modally.
 */
using System;
using Gtk;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
    class DeviceConfigureAction : IActionHandler
    {
        #region Constructors and Destructors

        public DeviceConfigureAction()
        {
        }

        #endregion Constructors and Destructors

        #region Methods

        public void Initialize()
        {
            RedshiftCore.Actions.Device.ConfigureDevices.Activated += Activated;
        }

        public void Uninitialize()
        {
            RedshiftCore.Actions.Device.ConfigureDevices.Activated -= Activated;
        }

        private void Activated(object sender, EventArgs e)
        {
            var configureDevicesDialog = new ConfigureDevicesDialog();
            configureDevicesDialog.Parent = RedshiftCore.MainWindow;
            configureDevicesDialog.WindowPosition = WindowPosition.CenterAlways;
            configureDevicesDialog.Show();
            try
            {
                // `Run` blocks until the dialog returns a response. The `finally` block destroys
                // the dialog even if `Run` throws.
                configureDevicesDialog.Run();
            }
            finally
            {
                configureDevicesDialog.Destroy();
            }
        }

        #endregion Methods
    }
}
