using System;
using System.Runtime.InteropServices;
using Gtk;

namespace Quasar.Redshift.MacInterop
{
	/// <summary>
	/// Moves a GTK menu bar into the global menu bar of Mac OS X, through the ige-mac-integration
	/// library. Only used when Redshift runs on a Mac.
	/// </summary>
	public static class IgeMacMenu
	{
		const string Library = "libigemacintegration.dylib";

		[DllImport(Library)]
		static extern void ige_mac_menu_set_global_key_handler_enabled(bool enabled);

		[DllImport(Library)]
		static extern void ige_mac_menu_set_menu_bar(IntPtr menuShell);

		[DllImport(Library)]
		static extern void ige_mac_menu_set_quit_menu_item(IntPtr menuItem);

		[DllImport(Library)]
		static extern IntPtr ige_mac_menu_add_app_menu_group();

		/// <summary>
		/// Lets the global menu bar handle the key shortcuts of its items.
		/// </summary>
		public static bool GlobalKeyHandlerEnabled
		{
			set { ige_mac_menu_set_global_key_handler_enabled(value); }
		}

		/// <summary>
		/// The menu bar shown as the global menu bar.
		/// </summary>
		public static MenuShell MenuBar
		{
			set { ige_mac_menu_set_menu_bar(value == null ? IntPtr.Zero : value.Handle); }
		}

		/// <summary>
		/// The item that the application menu's Quit entry activates.
		/// </summary>
		public static MenuItem QuitMenuItem
		{
			set { ige_mac_menu_set_quit_menu_item(value == null ? IntPtr.Zero : value.Handle); }
		}

		/// <summary>
		/// Adds a group of items to the application menu.
		/// </summary>
		public static IgeMacMenuGroup AddAppMenuGroup()
		{
			return new IgeMacMenuGroup(ige_mac_menu_add_app_menu_group());
		}
	}
}
