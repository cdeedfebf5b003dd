// Stands in for ICSharpCode.NRefactory.Editor.AnchorMovementType (NRefactory), the one NRefactory name the IDE uses.
namespace ICSharpCode.NRefactory.Editor
{
	/// <summary>Where the caret goes when text is inserted at its offset.</summary>
	public enum AnchorMovementType
	{
		/// <summary>The caret follows the buffer's own rule: it moves behind the inserted text.</summary>
		Default,
		/// <summary>The caret stays in front of the inserted text.</summary>
		BeforeInsertion,
		/// <summary>The caret moves behind the inserted text.</summary>
		AfterInsertion
	}
}
