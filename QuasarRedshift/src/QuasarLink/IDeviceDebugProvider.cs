using Quasar.Computations;

namespace Quasar.Redshift.QuasarLink
{
	/// <summary>
	/// Debug information of a computation device about values (where they are stored, how much
	/// memory they take), shown as extra columns.
	/// </summary>
	public interface IDeviceDebugProvider
	{
		/// <summary>The columns the provider fills.</summary>
		ValueDebugColumn[] GetValueDebugColumns();

		/// <summary>The cell of <paramref name="column"/> for <paramref name="value"/> as Pango markup; false when there is none.</summary>
		bool GetMarkupText(ValueDebugColumn column, QValue value, out string markupText);
	}
}
