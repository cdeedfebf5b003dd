using System;

using Gtk;

using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Dialogs;
using Quasar.Redshift.QuasarLink;

namespace Quasar.Redshift.GUI.Actions
{
    /// <summary>
    /// Opens the accuracy comparison dialog and keeps it open until its settings are committed or
    /// it is cancelled.
    /// </summary>
    class ProfileCompareAccuracyAction : IActionHandler
    {
        /// <summary>
        /// Constructs a new ProfileCompareAccuracyAction object.
        /// </summary>
        public ProfileCompareAccuracyAction()
        {

        }

        /// <summary>
        /// Initializes the action handler.
        /// </summary>
        public void Initialize()
        {
            RedshiftCore.Actions.Profile.CompareAccuracy.Activated += this.Activated;
        }

        /// <summary>
        /// Uninitializes the action handler.
        /// </summary>
        public void Uninitialize()
        {
            RedshiftCore.Actions.Profile.CompareAccuracy.Activated -= this.Activated;
        }

        /// <summary>
        /// Called when the action is activated from the Gtk environment.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        void Activated(object sender, EventArgs e)
        {
            // Prepare the profiling dialog.
            var dlg = new ProfileComparisonDialog(ProfileComparisonDialog.ProfilingTypes.Accuracy);

            try
            {
                do
                {
                    // Keep the dialog open until the settings are committed or the dialog is cancelled.
                    if (dlg.Run() == (int)ResponseType.Ok)
                    {
                        // If Commit returns false, the dialog runs again, so the user can correct
                        // the settings without losing them.
                        if (dlg.Commit())
                            break;
                    }
                    else
                    {
                        break;
                    }
                }
                while (true);
            }

            finally
            {
                // The dialog is destroyed on every path, including when Run or Commit throws.
                dlg.Destroy();
            }
        }
    }
}
