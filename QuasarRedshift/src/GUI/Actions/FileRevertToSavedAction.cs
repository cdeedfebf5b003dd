using System;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles File &gt; Revert to saved: reloads the active document from its file, after asking
	/// when it has unsaved changes. Untitled documents have no file and are left alone.
	/// </summary>
	internal class FileRevertToSavedAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.File.RevertToSaved.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.File.RevertToSaved.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			Document document = RedshiftCore.Workspace.ActiveDocument;
			if (document == null || document.IsUntitled)
				return;

			if (document.IsDirty && !RedshiftCore.System.ConfirmWithDialog(string.Format(
				    Catalog.GetString("Discard the changes to \"{0}\" and reload it from disk?"), document.ShortFilename)))
				return;

			document.RevertToSaved();
		}
	}
}
