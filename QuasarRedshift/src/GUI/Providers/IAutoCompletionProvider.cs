namespace Quasar.Redshift.GUI.Providers
{
	/// <summary>
	/// An editor (source editor, immediate window) whose text gets code completion; the edit
	/// actions reach its provider through this.
	/// </summary>
	public interface IAutoCompletionProvider
	{
		AutoCompletionProvider AutoCompletionProvider { get; }
	}
}
