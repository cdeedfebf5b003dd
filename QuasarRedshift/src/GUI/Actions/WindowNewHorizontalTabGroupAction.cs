using System;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.CodeEditors;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Window &gt; New horizontal tab group: opens a second tab group below the documents
	/// and moves the active document into it. Only one extra group can exist; it closes itself
	/// when its last document leaves.
	/// </summary>
	internal class WindowNewHorizontalTabGroupAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Window.NewHorizontalTabGroup.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Window.NewHorizontalTabGroup.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			OpenTabGroup("Canvas/Bottom");
		}

		/// <summary>
		/// Creates the auxiliary canvas at the given dock location and moves the active document
		/// there.
		/// </summary>
		internal static void OpenTabGroup(string location)
		{
			SourceCodeEditor editor;
			CanvasPad canvas;
			if (RedshiftCore.AuxCanvas != null || !WindowActions.FindActiveEditor(out editor, out canvas))
				return;

			var aux = new CanvasPad();
			aux.Initialize(RedshiftCore.MainWindow.Dock, location);
			aux.DockItem.Visible = true;
			aux.TabControl.ShowAll();

			var actions = RedshiftCore.Actions.Window;
			actions.NewHorizontalTabGroup.Sensitive = false;
			actions.NewVerticalTabGroup.Sensitive = false;
			actions.MoveToNextTabGroup.Sensitive = true;
			actions.MoveToPreviousTabGroup.Sensitive = true;

			CanvasPad.TransferDocument(editor, canvas, aux);
		}
	}
}
