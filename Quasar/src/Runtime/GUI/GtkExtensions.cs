using System;
using System.Collections.Generic;
using Gtk;

using Action = Gtk.Action;

namespace Quasar.Runtime.GUI
{
    /// <summary>
    /// Helpers for building toolbars and menus from GTK actions, and for walking widget trees.
    /// </summary>
    public static class GtkExtensions
    {
        /// <summary>
        /// Puts action in the radio group of groupMember, so that at most one of them is active.
        /// </summary>
        public static void JoinGroupExt(this RadioAction action, RadioAction groupMember)
        {
            action.Group = groupMember.Group;
        }

        /// <summary>
        /// True when this radio action is the active one of its group.
        /// </summary>
        public static bool IsSelected(this RadioAction action)
        {
            return action.Value == action.CurrentValue;
        }

        /// <summary>
        /// Makes this radio action the active one of its group.
        /// </summary>
        public static void Select(this RadioAction action)
        {
            action.CurrentValue = action.Value;
        }

        /// <summary>
        /// A tool item for the action, with the label (without mnemonic underscores) as tooltip.
        /// </summary>
        public static ToolItem CreateToolBarItem(this Action action)
        {
            ToolItem item = (ToolItem)action.CreateToolItem();
            if (action.Label != null)
                item.TooltipText = action.Label.Replace("_", String.Empty);
            return item;
        }

        /// <summary>
        /// Adds item at the end of the toolbar (and shows it unless visible is false).
        /// </summary>
        public static void AppendItem(this Toolbar toolbar, ToolItem item, bool visible = true)
        {
            if (visible)
                item.Show();
            toolbar.Insert(item, toolbar.NItems);
        }

        /// <summary>
        /// Inserts item (shown) at position pos of the toolbar.
        /// </summary>
        public static void InsertItem(this Toolbar toolbar, ToolItem item, int pos)
        {
            item.Show();
            toolbar.Insert(item, pos);
        }

        /// <summary>
        /// A menu item for the action that shows its label and its (stock) icon, the icon on the
        /// given side of the label.
        /// </summary>
        public static MenuItem CreateMenuItemWithIcon(this Action action, PositionType iconPosition)
        {
            MenuItem item = (MenuItem)action.CreateMenuItem();
            HBox hbox = new HBox();
            var label = new Label(action.Label);
            label.Xalign = 0;

            if (iconPosition == PositionType.Right)
                hbox.PackStart(label, true, true, 0);
            if (action.StockId != null)
                hbox.PackStart(new Image(action.StockId, IconSize.SmallToolbar), false, false, 2);
            if (iconPosition != PositionType.Right)
                hbox.PackStart(label, true, true, 4);

            foreach (Widget child in item.Children)
                item.Remove(child);
            item.Add(hbox);
            hbox.ShowAll();
            return item;
        }

        /// <summary>
        /// Appends a separator line to the menu.
        /// </summary>
        public static void AppendSeparator(this Menu menu)
        {
            var separator = new SeparatorMenuItem();
            separator.Show();
            menu.Append(separator);
        }

        /// <summary>
        /// Appends a radio item; it joins the group of the menu's last item when that is a radio
        /// item, so consecutive calls build one group.
        /// </summary>
        public static RadioMenuItem AppendRadioMenuItem(this Menu menu, string text)
        {
            Widget[] children = menu.Children;
            RadioMenuItem last = children.Length > 0 ? children[children.Length - 1] as RadioMenuItem : null;
            RadioMenuItem item = last == null ? new RadioMenuItem(text) : new RadioMenuItem(last, text);
            menu.Append(item);
            item.Show();
            return item;
        }

        /// <summary>
        /// All widgets of type T inside parent (parent itself included), depth first.
        /// </summary>
        public static IEnumerable<T> ChildrenOfType<T>(this Widget parent) where T : Widget
        {
            if (parent is T)
                yield return (T)parent;
            var container = parent as Container;
            if (container == null)
                yield break;
            foreach (Widget child in container.Children)
                foreach (T widget in ChildrenOfType<T>(child))
                    yield return widget;
        }
    }
}
