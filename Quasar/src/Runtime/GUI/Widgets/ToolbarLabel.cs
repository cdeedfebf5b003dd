/*
 * Wraps a Label showing the given text in a toolbar item; the Label property exposes it for later
 * changes.
 */
using Gtk;

namespace Quasar.Runtime.GUI.Widgets
{
	public class ToolbarLabel : Gtk.ToolItem
	{
		public ToolbarLabel (string text)
		{
			label = Label.New (text);
			label.Show ();
			base.Add (label);
			base.Show ();
		}

		private Label label;

		public Label Label
		{
			get { return this.label; }
		}
	}
}
