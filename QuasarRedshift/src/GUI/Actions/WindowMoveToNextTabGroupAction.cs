using System;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI.CodeEditors;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Window &gt; Move to next/previous tab group: with two tab groups, the next and the
	/// previous group are the same, so both commands move the active document to the other one.
	/// </summary>
	internal class WindowMoveToNextTabGroupAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Window.MoveToNextTabGroup.Activated += Activated;
			RedshiftCore.Actions.Window.MoveToPreviousTabGroup.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Window.MoveToNextTabGroup.Activated -= Activated;
			RedshiftCore.Actions.Window.MoveToPreviousTabGroup.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			SourceCodeEditor editor;
			CanvasPad canvas;
			if (RedshiftCore.AuxCanvas == null || !WindowActions.FindActiveEditor(out editor, out canvas))
				return;

			CanvasPad target = canvas == RedshiftCore.Canvas ? RedshiftCore.AuxCanvas : RedshiftCore.Canvas;
			CanvasPad.TransferDocument(editor, canvas, target);
		}
	}
}
