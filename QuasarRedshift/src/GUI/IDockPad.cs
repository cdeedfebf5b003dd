namespace Quasar.Redshift.GUI
{
	/// <summary>
	/// Marks a tool window that MainWindow docks into the DockFrame. Each pad creates its own
	/// DockItem in its Initialize method and registers itself with RedshiftCore.
	/// </summary>
	public interface IDockPad
	{
	}
}
