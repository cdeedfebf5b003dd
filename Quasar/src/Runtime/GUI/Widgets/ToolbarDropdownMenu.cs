using Gtk;

namespace Quasar.Runtime.GUI.Widgets
{
	/// <summary>
	/// A toolbar item that shows a dropdown menu that the user can select an item from.
	/// </summary>
	public class ToolbarDropdownMenu : MenuToolButton
	{
		public ToolbarDropdownMenu (string name) 
			: base (new Gtk.Label(name), name)
		{
			Menu = new Menu();
		}

		public ToolbarDropdownMenu (string stockIcon, IconSize iconSize, string name)
			: base (new Image (stockIcon, iconSize), name)
		{
			Menu = new Menu();
		}

		/// <summary>
		/// Hides the base property to expose it as a Menu. The getter cast fails if a non-Menu
		/// widget was set on the base.
		/// </summary>
		public new Menu Menu 
		{ 
			get { return (Menu)base.Menu; }
			set { base.Menu = value; }
		}
	}
}
