using System;
using System.IO;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Fills File &gt; Recent files from the recent file manager and opens the file picked there.
	/// A file that no longer exists is dropped from the list.
	/// </summary>
	internal class FileOpenRecentAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.RecentFiles.AttachToMenu(RedshiftCore.Actions.File.RecentMenuItem);
			RedshiftCore.RecentFiles.OnSelect += OnSelect;
		}

		public void Uninitialize()
		{
			RedshiftCore.RecentFiles.OnSelect -= OnSelect;
		}

		void OnSelect(RecentFileManager manager, string fileName)
		{
			if (!File.Exists(fileName))
			{
				RedshiftCore.System.ShowErrorMsg(Catalog.GetString("File not found"),
					string.Format(Catalog.GetString("The file '{0}' does not exist anymore and is removed from the list."), fileName));
				manager.Remove(fileName);
				return;
			}

			if (RedshiftCore.Workspace.OpenDocument(fileName))
				manager.Add(fileName);
		}
	}
}
