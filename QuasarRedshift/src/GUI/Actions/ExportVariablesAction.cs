using System;
using System.Linq;
using Gtk;
using Mono.Unix;
using Quasar.Computations;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Saves workspace variables to a file: the variables selected in the variables pad, or all
	/// variables of the active context when none is selected. The variables are packed into one
	/// object marked "$packed", which importing the file unpacks into variables again. A CSV file
	/// holds a single variable.
	/// </summary>
	internal class ExportVariablesAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Workspace.ExportVariables.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Workspace.ExportVariables.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			string title = Catalog.GetString("Export variables");
			if (RedshiftCore.Debugger.GetCurrentSession() == null)
				return;

			IContext context = RedshiftCore.Debugger.ActiveContext;
			string[] names = RedshiftCore.Variables != null && RedshiftCore.Variables.SelectedVariables.Length > 0
				? RedshiftCore.Variables.SelectedVariables
				: context.Keys;
			if (names.Length == 0)
			{
				RedshiftCore.System.ShowErrorMsg(title, Catalog.GetString("There are no variables to export."));
				return;
			}

			var qdFilter = new FileFilter { Name = Catalog.GetString("Quasar data files (*.qd)") };
			qdFilter.AddPattern("*.qd");
			var csvFilter = new FileFilter { Name = Catalog.GetString("CSV files (*.csv)") };
			csvFilter.AddPattern("*.csv");
			var npyFilter = new FileFilter { Name = Catalog.GetString("NumPy files (*.npy)") };
			npyFilter.AddPattern("*.npy");

			string fileName = names.Length == 1 ? names[0] + ".qd" : null;
			if (!RedshiftCore.System.ShowSaveFileDialog(title, new[] { qdFilter, csvFilter, npyFilter }, ".qd", ref fileName))
				return;

			var data = new QObject();
			data["$packed"] = new QValue(true);
			foreach (string name in names.Where(n => !n.StartsWith("$")))
			{
				QValue value;
				if (context.TryGetValue(name, out value))
					data[name] = value;
			}

			try
			{
				RedshiftCore.Debugger.ExportVariables(fileName, data);
			}
			catch (Exception ex)
			{
				RedshiftCore.System.ShowErrorMsg(title, ex.Message);
			}
		}
	}
}
