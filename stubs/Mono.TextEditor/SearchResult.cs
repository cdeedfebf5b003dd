// Stands in for Mono.TextEditor.SearchResult: a match found by TextEditor.FindNext / FindPrevious.
namespace Mono.TextEditor
{
	/// <summary>Where the search pattern was found, and whether the search went round the document end.</summary>
	public class SearchResult
	{
		public SearchResult(int offset, int length, bool searchWrapped)
		{
			Offset = offset;
			Length = length;
			SearchWrapped = searchWrapped;
		}

		public int Offset { get; private set; }
		public int Length { get; private set; }
		public bool SearchWrapped { get; private set; }
	}
}
