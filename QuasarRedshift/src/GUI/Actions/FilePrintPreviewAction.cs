using System;
using Gtk;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles File &gt; Print preview: shows the pages that File &gt; Print would print.
	/// </summary>
	internal class FilePrintPreviewAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.File.PrintPreview.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.File.PrintPreview.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			if (RedshiftCore.Workspace.ActiveDocument != null)
				FilePrintAction.PrintDocument(RedshiftCore.Workspace.ActiveDocument, PrintOperationAction.Preview);
		}
	}
}
