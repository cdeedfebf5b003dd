using Quasar.TypeSystem;

namespace Quasar.Redshift.QuasarLink
{
	/// <summary>
	/// A floating point precision programs can run in, with its short name (toolbar) and long
	/// name (menus, preferences).
	/// </summary>
	public class PrecisionInfo
	{
		public readonly ScalarTypes scalarType;
		public readonly string shortName;
		public readonly string longName;

		public PrecisionInfo(ScalarTypes scalarType, string shortName, string longName)
		{
			this.scalarType = scalarType;
			this.shortName = shortName;
			this.longName = longName;
		}
	}
}
