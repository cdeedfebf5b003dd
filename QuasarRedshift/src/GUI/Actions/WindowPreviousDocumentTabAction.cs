using System;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Window &gt; Previous document: selects the previous tab of the active tab group, wrapping from the first tab to the last.
	/// </summary>
	internal class WindowPreviousDocumentTabAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Window.PreviousDocumentTab.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Window.PreviousDocumentTab.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;
			CanvasPad canvas;
			if (!WindowActions.FindActiveEditor(out editor, out canvas))
				canvas = RedshiftCore.Canvas;
			Gtk.Notebook tabs = canvas.TabControl;
			if (tabs.NPages > 0)
				tabs.CurrentPage = (tabs.CurrentPage + tabs.NPages - 1) % tabs.NPages;
		}
	}
}
