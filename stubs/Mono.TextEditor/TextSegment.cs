// Stands in for Mono.TextEditor.TextSegment: an (offset, length) range of a document.
namespace Mono.TextEditor
{
	/// <summary>A range of characters given by its offset and length.</summary>
	public struct TextSegment
	{
		public TextSegment(int offset, int length)
		{
			Offset = offset;
			Length = length;
		}

		public int Offset { get; private set; }
		public int Length { get; private set; }
		public int EndOffset { get { return Offset + Length; } }
		internal bool Contains(int offset) { return Offset <= offset && offset < EndOffset; }
	}
}
