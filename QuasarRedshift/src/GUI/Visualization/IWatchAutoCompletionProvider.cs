using System;

namespace Quasar.Redshift.GUI.Visualization
{
	/// <summary>
	/// A visualizer that proposes a watch expression (e.g. for the selected cell or field),
	/// which the variable watch pad shows after the expression typed.
	/// </summary>
	public interface IWatchAutoCompletionProvider
	{
		/// <summary>The expression proposed.</summary>
		string AutoCompletionText { get; }

		/// <summary>Raised when <see cref="AutoCompletionText"/> changes.</summary>
		event EventHandler AutoCompletionTextChanged;
	}
}
