using System;
using Quasar.Redshift.GUI.CodeEditors;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Window &gt; Next document: selects the next tab of the active tab group, wrapping from the last tab to the first.
	/// </summary>
	internal class WindowNextDocumentTabAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Window.NextDocumentTab.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Window.NextDocumentTab.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;
			CanvasPad canvas;
			if (!WindowActions.FindActiveEditor(out editor, out canvas))
				canvas = RedshiftCore.Canvas;
			Gtk.Notebook tabs = canvas.TabControl;
			if (tabs.NPages > 0)
				tabs.CurrentPage = (tabs.CurrentPage + 1) % tabs.NPages;
		}
	}
}
