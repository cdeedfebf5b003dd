using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Helpers shared by the debug session managers.
	/// </summary>
	public static class DebugSessionManagerUtils
	{
		/// <summary>
		/// Saves the program before it runs: always when it has no file yet, and when it has
		/// unsaved changes if the preferences ask for saving before compilation. Returns false
		/// when a needed save did not happen (cancelled or failed), so the program is not run.
		/// </summary>
		public static bool AutoSave(Document doc)
		{
			if (doc.IsUntitled || (doc.IsDirty && RedshiftCore.Workspace.AutoSaveBeforeCompilation))
				return doc.Save();
			return true;
		}
	}
}
