using System;
using Mono.TextEditor;
using Quasar.Redshift.Core;

namespace Quasar.Redshift.GUI.Actions
{
	/// <summary>
	/// Handles Edit &gt; Add watch: adds the selected text of the focused editor, or the name
	/// under the caret when nothing is selected, to the variable watch pad. A debugging session
	/// is started when none is running, so the expression can be evaluated.
	/// </summary>
	internal class EditAddWatchHandlerAction : IActionHandler
	{
		public void Initialize()
		{
			RedshiftCore.Actions.Edit.AddWatch.Activated += Activated;
		}

		public void Uninitialize()
		{
			RedshiftCore.Actions.Edit.AddWatch.Activated -= Activated;
		}

		void Activated(object sender, EventArgs e)
		{
			var editor = RedshiftCore.MainWindow.Window.Focus as TextEditor;
			if (editor == null)
				return;

			string expression = editor.IsSomethingSelected ? editor.SelectedText.Trim() : GetNameAtCaret(editor);
			if (string.IsNullOrEmpty(expression))
				return;

			RedshiftCore.VariableWatch.AddWatch(expression, true);
			RedshiftCore.VariableWatch.Present(false);
		}

		/// <summary>
		/// Returns the identifier (letters, digits, '_' and '.') that the caret touches, or an
		/// empty string.
		/// </summary>
		static string GetNameAtCaret(TextEditor editor)
		{
			string line = editor.GetLineText(editor.Caret.Line);
			int start = Math.Min(Math.Max(editor.Caret.Column - 1, 0), line.Length), end = start;
			while (start > 0 && IsNameChar(line[start - 1]))
				start--;
			while (end < line.Length && IsNameChar(line[end]))
				end++;
			return line.Substring(start, end - start);
		}

		static bool IsNameChar(char c)
		{
			return char.IsLetterOrDigit(c) || c == '_' || c == '.';
		}
	}
}
