using System;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles File &gt; Save. An untitled document is saved through Save As, which asks for a
	/// file name; otherwise the editor of the document writes it to its file.
	/// </summary>
	internal class FileSaveAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.File.Save.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.File.Save.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			Document document = RedshiftCore.Workspace.ActiveDocument;
			if (document == null)
				return;

			if (document.IsUntitled)
			{
				RedshiftCore.Actions.File.SaveAs.Activate();
				return;
			}

			try
			{
				if (document.Save())
					RedshiftCore.RecentFiles.Add(document.Filename);
			}
			catch (Exception ex)
			{
				RedshiftCore.System.ShowErrorMsg(
					string.Format(Catalog.GetString("An error occurred while saving \"{0}\"!"), document.ShortFilename), ex.Message);
			}
		}
	}
}
