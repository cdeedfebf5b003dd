// Stands in for MonoDevelop.Components.Docking.DockItemStatus: where a visible dock item is shown.
namespace MonoDevelop.Components.Docking
{
	public enum DockItemStatus
	{
		/// <summary>Docked in the frame at its location.</summary>
		Dockable,
		/// <summary>Folded into a button of the dock bar; the button shows it in a popup.</summary>
		AutoHide
	}
}
