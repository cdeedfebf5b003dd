using System;

using Gtk;

using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.Dialogs;
using Quasar.Redshift.QuasarLink;

namespace Quasar.Redshift.GUI.Actions
{
    /// <summary>
    /// Opens the performance comparison dialog and keeps it open until its settings are committed
    /// or it is cancelled.
    /// </summary>
    class ProfileComparePerformanceAction : IActionHandler
    {
        /// <summary>
        /// Constructs a new ProfileComparePerformanceAction object.
        /// </summary>
        public ProfileComparePerformanceAction()
        {

        }

        /// <summary>
        /// Initializes the action handler.
        /// </summary>
        public void Initialize()
        {
            RedshiftCore.Actions.Profile.ComparePerformance.Activated += this.Activated;
        }

        /// <summary>
        /// Uninitializes the action handler.
        /// </summary>
        public void Uninitialize()
        {
            RedshiftCore.Actions.Profile.ComparePerformance.Activated -= this.Activated;
        }

        /// <summary>
        /// Called when the action is activated from the Gtk environment.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        void Activated(object sender, EventArgs e)
        {
            // Prepare the profiling dialog.
            var dlg = new ProfileComparisonDialog(ProfileComparisonDialog.ProfilingTypes.Performance);

            try
            {
                do
                {
                    // Keep the dialog open until the settings are committed or the dialog is cancelled.
                    if (dlg.Run() == (int)ResponseType.Ok)
                    {
                        // A failed Commit shows the same dialog again instead of closing it. Only
                        // a non-OK response leaves the loop without committing.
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
                // The dialog is destroyed on every exit, including when Run or Commit throws.
                dlg.Destroy();
            }
        }
    }
}
