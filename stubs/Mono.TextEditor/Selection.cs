// Stands in for Mono.TextEditor.Selection: a selected range given by its anchor and lead locations.
namespace Mono.TextEditor
{
	/// <summary>A selection from Anchor (where it started) to Lead (where the caret is).</summary>
	public class Selection
	{
		public Selection(DocumentLocation anchor, DocumentLocation lead)
		{
			Anchor = anchor;
			Lead = lead;
		}

		public DocumentLocation Anchor { get; private set; }
		public DocumentLocation Lead { get; private set; }
		public DocumentLocation Start { get { return Anchor < Lead ? Anchor : Lead; } }
		public DocumentLocation End { get { return Anchor < Lead ? Lead : Anchor; } }
	}
}
