/*
 * Creates the three watch-list actions and adds them to a menu. Unlike the other action groups,
 * the actions are built in the constructor, so they exist as soon as the object does.
 */
using System;
using Gtk;
using Quasar.Redshift.Core;
using Quasar.Redshift.GUI;

namespace Quasar.Redshift.GUI.Actions
{
	public class VariableWatchActions
	{
		public VariableWatchActions()
		{
			// The underscore in each label marks the mnemonic letter used for keyboard access in
			// the menu.
			this.AddWatch    = new Gtk.Action("Add watch", 	   Mono.Unix.Catalog.GetString("_Add watch"),    null, "Icon.Tab.Add.png");
			this.DeleteWatch = new Gtk.Action("Delete watch",  Mono.Unix.Catalog.GetString("_Delete watch"), null, "Icon.Tab.Remove.png");
			this.ClearAllWatches = new Gtk.Action("Clear all watches",  Mono.Unix.Catalog.GetString("_Clear all watches"), null, Stock.Clear);
		}

		public Gtk.Action AddWatch { get; private set; }
		public Gtk.Action DeleteWatch { get; private set; }
		public Gtk.Action ClearAllWatches { get; private set; }

		public void CreateMainMenu(Gtk.Menu menu)
		{
			menu.Append(AddWatch.CreateMenuItem());
			menu.Append(DeleteWatch.CreateMenuItem());
			menu.Append(ClearAllWatches.CreateMenuItem());
		}
	}
}
