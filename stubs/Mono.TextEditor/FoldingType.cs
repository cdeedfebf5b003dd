// Stands in for Mono.TextEditor.FoldingType: what kind of code a fold segment covers.
namespace Mono.TextEditor
{
	public enum FoldingType
	{
		Region,
		TypeDefinition
	}
}
