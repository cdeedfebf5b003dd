using System;
using Mono.TextEditor;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Edit &gt; Evaluate selection: runs the selected text of the focused editor, or the
	/// line of the caret when nothing is selected, in the command window.
	/// </summary>
	internal class EditEvaluateSelectionAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.EvaluateSelection.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.EvaluateSelection.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var editor = RedshiftCore.MainWindow.Window.Focus as TextEditor;
			// The command window's own editor already evaluates what is typed into it.
			if (editor == null || CommandWindowPad.Get(editor) != null)
				return;

			string text = editor.IsSomethingSelected ? editor.SelectedText : editor.GetLineText(editor.Caret.Line);
			if (string.IsNullOrWhiteSpace(text))
				return;

			RedshiftCore.CommandWindow.Present(false);
			RedshiftCore.CommandWindow.EvaluateText(text.Trim());
		}
	}
}
