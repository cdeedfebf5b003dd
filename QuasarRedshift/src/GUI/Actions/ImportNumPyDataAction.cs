using System;
using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Loads a NumPy array file (.npy) into a workspace variable, through the Python bridge of
	/// the debugging session.
	/// </summary>
	internal class ImportNumPyDataAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Workspace.ImportNumPyData.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Workspace.ImportNumPyData.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var filter = new FileFilter { Name = Catalog.GetString("NumPy files") };
			filter.AddPattern("*.npy");
			ImportVariablesAction.Import(Catalog.GetString("Import NumPy data"), new[] { filter }, ".npy");
		}
	}
}
