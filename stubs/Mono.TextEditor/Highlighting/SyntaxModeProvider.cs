// Stands in for Mono.TextEditor.Highlighting.SyntaxModeProvider: makes the syntax mode for a document.
using System;

namespace Mono.TextEditor.Highlighting
{
	/// <summary>Creates the syntax mode of a document through the callback it was made with.</summary>
	public class SyntaxModeProvider
	{
		readonly Func<TextDocument, SyntaxMode> callback;

		public SyntaxModeProvider(Func<TextDocument, SyntaxMode> callback)
		{
			this.callback = callback;
		}

		public SyntaxMode Create(TextDocument document)
		{
			return callback(document);
		}
	}
}
