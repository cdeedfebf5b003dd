// Stands in for MonoDevelop.Components.Docking.DockToolToggleButton: a flat toggle button for a dock item's toolbar.
using Gtk;

namespace MonoDevelop.Components.Docking
{
	/// <summary>A flat toggle button with a stock icon for DockItemToolbar.</summary>
	public class DockToolToggleButton : ToggleButton
	{
		public DockToolToggleButton(string stockId) : this(stockId, null, false, null)
		{
		}

		/// <summary>A toggle button with icon, tooltip text (label), initial state and optional visible text.</summary>
		public DockToolToggleButton(string stockId, string label, bool active, string text)
		{
			Relief = ReliefStyle.None;
			FocusOnClick = false;
			if (!string.IsNullOrEmpty(stockId))
				Image = new Gtk.Image(stockId, IconSize.Menu);
			Label = text ?? string.Empty;
			if (!string.IsNullOrEmpty(label))
				TooltipText = label;
			Active = active;
		}
	}
}
