using System;
using Gtk;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Edit &gt; Preferences: shows the preferences dialog. Apply stores the settings and
	/// keeps the dialog open, OK stores them and closes it, and Cancel (or closing the window)
	/// restores the settings the dialog started with.
	/// </summary>
	internal class EditPreferencesAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.EditPreferences.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.EditPreferences.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var dialog = new PreferencesDialog();
			try
			{
				dialog.TransientFor = RedshiftCore.MainWindow.Window;
				while (true)
				{
					var response = (ResponseType)dialog.Run();
					if (response == ResponseType.Apply)
					{
						dialog.Apply();
						continue;
					}

					if (response == ResponseType.Ok)
						dialog.Commit();
					else
						dialog.Cancel();
					break;
				}
			}
			finally
			{
				dialog.Destroy();
			}
		}
	}
}
