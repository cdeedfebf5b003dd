using System;
using Mono.Unix;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles File &gt; Open: asks for a file and opens it; a file that opens is put at the top
	/// of the recent file list.
	/// </summary>
	internal class FileOpenAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.File.Open.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.File.Open.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			string fileName = null;
			if (!RedshiftCore.System.ShowOpenFileDialog(Catalog.GetString("Open file"),
			        RedshiftCore.System.GetFileOpenFilters().ToArray(), ".q", ref fileName))
				return;

			if (RedshiftCore.Workspace.OpenDocument(fileName))
				RedshiftCore.RecentFiles.Add(fileName);
		}
	}
}
