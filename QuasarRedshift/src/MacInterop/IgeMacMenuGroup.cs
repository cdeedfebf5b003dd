using System;
using System.Runtime.InteropServices;
using Gtk;

namespace Quasar.Redshift.MacInterop
{
	/// <summary>
	/// A group of items in the Mac application menu, created by IgeMacMenu.AddAppMenuGroup.
	/// </summary>
	public class IgeMacMenuGroup
	{
		[DllImport("libigemacintegration.dylib")]
		static extern void ige_mac_menu_add_app_menu_item(IntPtr group, IntPtr menuItem, string label);

		readonly IntPtr handle;

		internal IgeMacMenuGroup(IntPtr handle)
		{
			this.handle = handle;
		}

		/// <summary>
		/// Adds the menu item to the group under the given label.
		/// </summary>
		public void AddMenuItem(MenuItem item, string label)
		{
			ige_mac_menu_add_app_menu_item(handle, item.Handle, label);
		}
	}
}
