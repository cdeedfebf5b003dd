using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;
using Action = Gtk.Action;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// The actions on the workspace variables (shown on the variables pad's toolbar) and the
	/// actions of the workspace browser. They have no menu of their own, so they are created
	/// here, together with the group.
	/// </summary>
	public class WorkspaceActions
	{
		public WorkspaceActions()
		{
			ClearVariables = new Action("ClearVariables", Catalog.GetString("Clear all variables"), null, Stock.Clear);
			ImportVariables = new Action("ImportVariables", Catalog.GetString("Import variables..."), null, Stock.Open);
			ExportVariables = new Action("ExportVariables", Catalog.GetString("Export variables..."), null, Stock.SaveAs);
			ImportRawData = new Action("ImportRawData", Catalog.GetString("Import raw data..."), null, Stock.Convert);
			ImportNumPyData = new Action("ImportNumPyData", Catalog.GetString("Import NumPy data..."), null, null);
			DirectoryBrowser = new DirectoryBrowserActions();
		}

		public Action ClearVariables { get; private set; }

		public Action ImportVariables { get; private set; }

		public Action ExportVariables { get; private set; }

		public Action ImportRawData { get; private set; }

		public Action ImportNumPyData { get; private set; }

		public DirectoryBrowserActions DirectoryBrowser { get; private set; }

		/// <summary>
		/// Clearing and exporting need variables, which only a debugging session holds.
		/// </summary>
		public void RegisterHandlers()
		{
			RedshiftCore.Debugger.OnBeginSession += debugger => UpdateSensitivity(true);
			RedshiftCore.Debugger.OnEndSession += debugger => UpdateSensitivity(false);
			UpdateSensitivity(RedshiftCore.Debugger.GetCurrentSession() != null);
		}

		void UpdateSensitivity(bool hasSession)
		{
			ClearVariables.Sensitive = hasSession;
			ExportVariables.Sensitive = hasSession;
		}
	}
}
