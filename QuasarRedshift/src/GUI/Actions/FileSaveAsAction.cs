using System;
using System.IO;
using Gtk;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles File &gt; Save As: asks for a file name, renames the active document to it and
	/// saves it there. When saving fails, the document keeps its previous name.
	/// </summary>
	internal class FileSaveAsAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.File.SaveAs.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.File.SaveAs.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			Document document = RedshiftCore.Workspace.ActiveDocument;
			if (document == null)
				return;

			string extension = string.IsNullOrEmpty(document.Fileextension) ? ".q" : document.Fileextension;
			FileFilter filter = RedshiftCore.System.GetFileFilterForExtension(extension);
			string fileName = document.Filename;
			if (!RedshiftCore.System.ShowSaveFileDialog(Catalog.GetString("Save file as"),
			        filter != null ? new[] { filter } : new FileFilter[0], extension, ref fileName))
				return;

			string oldName = document.Filename;
			bool wasUntitled = document.IsUntitled;
			try
			{
				document.Filename = Path.GetFullPath(fileName);
				document.IsUntitled = false;
				if (!document.Save())
					throw new IOException(Catalog.GetString("The document could not be written."));
				RedshiftCore.RecentFiles.Add(document.Filename);
			}
			catch (Exception ex)
			{
				document.Filename = oldName;
				document.IsUntitled = wasUntitled;
				RedshiftCore.System.ShowErrorMsg(
					string.Format(Catalog.GetString("An error occurred while saving \"{0}\"!"), Path.GetFileName(fileName)), ex.Message);
			}
		}
	}
}
