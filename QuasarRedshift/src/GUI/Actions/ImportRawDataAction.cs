using System;
using Gtk;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Shows the raw data import dialog and imports the file it describes. OK keeps the dialog
	/// open while its input is invalid or the import fails.
	/// </summary>
	internal class ImportRawDataAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Workspace.ImportRawData.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Workspace.ImportRawData.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			// The imported data goes into the variables of a session, so one is started first.
			try
			{
				if (RedshiftCore.Debugger.GetCurrentSession() == null)
					RedshiftCore.Debugger.BeginSession();
			}
			catch (Exception ex)
			{
				RedshiftCore.System.ShowErrorMsg(Mono.Unix.Catalog.GetString("Import raw data"), ex.Message);
				return;
			}

			var dialog = new ImportRawDataDialog();
			try
			{
				dialog.TransientFor = RedshiftCore.MainWindow.Window;
				while ((ResponseType)dialog.Run() == ResponseType.Ok)
				{
					if (!dialog.ValidateInput())
						continue;
					try
					{
						dialog.DoImport();
						break;
					}
					catch (Exception ex)
					{
						RedshiftCore.System.ShowErrorMsg(dialog.Title, ex.Message, dialog);
					}
				}
			}
			finally
			{
				dialog.Destroy();
			}
		}
	}
}
