/*
 * Wraps a LinkButton showing the given text in a toolbar item; it is created with URI about:blank,
 * and the property can replace it.
 */
using Gtk;

namespace Quasar.Runtime.GUI.Widgets
{
	public class ToolbarLinkButton : ToolItem
	{
		public ToolbarLinkButton (string linkText)
		{
			LinkButton = new LinkButton("about:blank", linkText);
			LinkButton.Show ();
			base.Add (LinkButton);
			base.Show ();
		}
		
		public LinkButton LinkButton { get; set; }
	}
}
