using System;
using System.Linq;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles File &gt; Close: closes the active document, after asking when it has unsaved
	/// changes, and activates the last remaining document.
	/// </summary>
	internal class FileCloseAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.File.Close.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.File.Close.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var workspace = RedshiftCore.Workspace;
			var document = workspace.ActiveDocument;
			if (document == null || !workspace.Documents.Contains(document))
				return;

			workspace.CloseMultipleDocuments(new[] { document });
			if (!workspace.Documents.Contains(document))
				workspace.ActiveDocument = workspace.Documents.LastOrDefault();
		}
	}
}
