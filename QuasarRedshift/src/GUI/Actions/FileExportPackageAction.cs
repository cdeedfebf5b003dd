using System;
using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles File &gt; Export package: packs the program of the current debugging session with
	/// its modules into a ZIP file. The program has to be compiled first.
	/// </summary>
	internal class FileExportPackageAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.File.ExportPackage.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.File.ExportPackage.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var title = Catalog.GetString("Export package");
			var programStructure = RedshiftCore.Debugger.ProgramStructure;
			if (programStructure == null)
			{
				RedshiftCore.System.ShowErrorMsg(title, Catalog.GetString("Please compile the program first!"));
				return;
			}

			ExportPackageDialog dialog;
			try
			{
				dialog = new ExportPackageDialog(programStructure);
			}
			catch (Exception ex)
			{
				RedshiftCore.System.ShowErrorMsg(title, ex.Message);
				return;
			}

			try
			{
				dialog.TransientFor = RedshiftCore.MainWindow.Window;
				// The Info button answers 0 and keeps the dialog open; OK closes it only once the
				// package has been written.
				while (true)
				{
					var response = (ResponseType)dialog.Run();
					if (response == ResponseType.Ok)
					{
						if (dialog.Commit())
							break;
					}
					else if (response != 0)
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
