// Stands in for Mono.TextEditor.FoldSegment: a range of a document that can be folded away.
namespace Mono.TextEditor
{
	/// <summary>
	/// A foldable range. When folded, the lines after its first line up to its end are hidden and the
	/// description is shown behind the first line.
	/// </summary>
	public class FoldSegment
	{
		readonly TextDocument document;

		public FoldSegment(TextDocument document, string description, int offset, int length, FoldingType foldingType)
		{
			this.document = document;
			Description = description;
			Offset = offset;
			Length = length;
			FoldingType = foldingType;
		}

		internal string Description { get; private set; }
		internal int Offset { get; private set; }
		internal int Length { get; private set; }
		internal int EndOffset { get { return Offset + Length; } }
		internal FoldingType FoldingType { get; private set; }

		/// <summary>Whether the segment is folded; the document shows the change on its next update.</summary>
		public bool IsFolded { get; set; }

		public DocumentLine StartLine { get { return document.GetLineByOffset(Offset); } }
		public DocumentLine EndLine { get { return document.GetLineByOffset(EndOffset); } }
	}
}
