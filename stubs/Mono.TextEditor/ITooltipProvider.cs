// Stands in for Mono.TextEditor.ITooltipProvider: the source of the editor's mouse-over tooltips.
namespace Mono.TextEditor
{
	/// <summary>Gives the editor a tooltip for an offset and the window that shows it.</summary>
	public interface ITooltipProvider
	{
		/// <summary>The item at the offset, or null for no tooltip.</summary>
		TooltipItem GetItem(TextEditor editor, int offset);

		Gtk.Window CreateTooltipWindow(TextEditor editor, int offset, Gdk.ModifierType modifierState, TooltipItem item);

		/// <summary>The width the window wants and its horizontal alignment to the mouse (0 left .. 1 right).</summary>
		void GetRequiredPosition(TextEditor editor, Gtk.Window tipWindow, out int requiredWidth, out double xalign);

		/// <summary>Whether the window stays open while the mouse is over it.</summary>
		bool IsInteractive(TextEditor editor, Gtk.Window tipWindow);
	}
}
