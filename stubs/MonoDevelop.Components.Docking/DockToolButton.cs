// Stands in for MonoDevelop.Components.Docking.DockToolButton: a flat button for a dock item's toolbar.
using Gtk;

namespace MonoDevelop.Components.Docking
{
	/// <summary>A flat button with a stock icon for DockItemToolbar.</summary>
	public class DockToolButton : Button
	{
		public DockToolButton(string stockId)
		{
			Relief = ReliefStyle.None;
			FocusOnClick = false;
			if (!string.IsNullOrEmpty(stockId))
				Image = new Gtk.Image(stockId, IconSize.Menu);
			Label = string.Empty;
		}
	}
}
