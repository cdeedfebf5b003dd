// Stands in for Mono.TextEditor.DocumentUpdateRequest: an update queued with TextDocument.RequestUpdate.
namespace Mono.TextEditor
{
	/// <summary>An update that TextDocument.CommitDocumentUpdate carries out.</summary>
	public abstract class DocumentUpdateRequest
	{
		internal abstract void Update(TextDocument document);
	}
}
