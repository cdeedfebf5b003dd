// Stands in for Mono.TextEditor.DocumentLocationEventArgs: the payload of Caret.PositionChanged.
using System;

namespace Mono.TextEditor
{
	/// <summary>Carries the caret location before the change.</summary>
	public class DocumentLocationEventArgs : EventArgs
	{
		public DocumentLocationEventArgs(DocumentLocation location)
		{
			Location = location;
		}

		public DocumentLocation Location { get; private set; }
	}
}
