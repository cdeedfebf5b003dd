namespace Quasar.Redshift.Core
{
	/// <summary>
	/// The operating system Redshift runs on (see <see cref="SystemManager.OperatingSystem"/>).
	/// </summary>
	public enum OS
	{
		Windows,
		Mac,
		/// <summary>Linux and other systems with an X11 desktop.</summary>
		X11,
		Other
	}
}
