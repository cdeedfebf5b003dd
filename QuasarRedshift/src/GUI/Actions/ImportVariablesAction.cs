using System;
using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Loads a data file (.qd, .dat, .csv, .npy or an image) into workspace variables named
	/// after the file.
	/// </summary>
	internal class ImportVariablesAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Workspace.ImportVariables.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Workspace.ImportVariables.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var filter = new FileFilter { Name = Catalog.GetString("Quasar data files") };
			filter.AddPattern("*.qd");
			filter.AddPattern("*.dat");
			filter.AddPattern("*.csv");
			filter.AddPattern("*.npy");
			var filters = new System.Collections.Generic.List<FileFilter> { filter };
			filters.AddRange(RedshiftCore.System.GetImageCodecFilters());

			Import(Catalog.GetString("Import variables"), filters.ToArray(), ".qd");
		}

		/// <summary>
		/// Asks for a file with the given filters and imports it; errors are shown to the user.
		/// </summary>
		internal static void Import(string title, FileFilter[] filters, string defaultExtension)
		{
			string fileName = null;
			if (!RedshiftCore.System.ShowOpenFileDialog(title, filters, defaultExtension, ref fileName))
				return;

			try
			{
				RedshiftCore.Debugger.ImportVariables(fileName);
			}
			catch (Exception ex)
			{
				RedshiftCore.System.ShowErrorMsg(title, ex.Message);
			}
		}
	}
}
