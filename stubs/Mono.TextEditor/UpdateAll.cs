// Stands in for Mono.TextEditor.UpdateAll: the request to refresh the whole document view.
namespace Mono.TextEditor
{
	/// <summary>Re-applies the folding and redraws every view of the document.</summary>
	public class UpdateAll : DocumentUpdateRequest
	{
		internal override void Update(TextDocument document)
		{
			document.ApplyFolding();
		}
	}
}
