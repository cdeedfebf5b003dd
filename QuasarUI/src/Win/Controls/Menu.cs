/*
 * Wraps a GTK menu bar or menu item and builds menu trees on demand. A plain item becomes a
 * submenu the first time a child is added: InternalAdd creates a Gtk.Menu, attaches it as the
 * item's submenu and switches the type to Menu. Activating an item fires onclick, except for radio
 * items, whose activation add_radiomenus reports to a RadioMenuGroup by index. Radio items are
 * grouped by passing the first item's widget to the later ones, and added children are kept in
 * _children.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Gtk;
using Quasar.Computations;
using Quasar.UI.Events;
using Quasar.UI.Utils;

namespace Quasar.UI.Win.Controls
{
    [QObject.ClassVisibleAttribute("qmenu")]
    [System.ComponentModel.Category("User interfaces")]
    [System.ComponentModel.Description("The menu class allows you to hierachically arrange items.")]
    public class Menu : Control
    {
        protected string _label;
        protected Gtk.Menu _menu;
        protected Gtk.MenuItem _menuItem;
        protected Gtk.MenuBar _menuBar;
        /// <summary>
        /// Decides which GTK widget exists and which one Widget returns; InternalAdd can change it
        /// from MenuItem to Menu.
        /// </summary>
        protected MenuTypes _menuType;
        /// <summary>
        /// Created on the first add.
        /// </summary>
        protected List<Menu> _children;

        /// <summary>
        /// A label equal to this yields a separator item; add_separator relies on it.
        /// </summary>
        private const string SEPARATOR_TEXT = "---";

        /// <summary>
        /// Initializes a new menu
        /// </summary>
        /// <param name="label">Text label</param>
        /// <param name="menuType">Menu type</param>
        /// <param name="group">For radio menu's, the group (members sharing the same group will behave as radio buttons)</param>
        public Menu(string label, MenuTypes menuType, RadioMenuItem group = null)
        {
            this._label = label;
            this._menuType = menuType;

            // Only the widget for the chosen type is created, and the other widget fields stay
            // null.
            switch (_menuType)
            {
                case MenuTypes.MenuBar:
                    _menuBar = new MenuBar();
                    _menuBar.Show();
                    OnWidgetCreated(_menuBar);
                    break;
                case MenuTypes.Menu:
                case MenuTypes.MenuItem:                    
                    if (label == SEPARATOR_TEXT)
                        _menuItem = new Gtk.SeparatorMenuItem();
                    else
                        _menuItem = new Gtk.MenuItem(label);
                    _menuItem.Show();
                    _menuItem.Activated += new EventHandler(_menuItem_Activated);
                    OnWidgetCreated(_menuItem); 
                    break;
                case MenuTypes.CheckMenuItem:
                    _menuItem = new Gtk.CheckMenuItem(label);
                    _menuItem.Show();
                    _menuItem.Activated += new EventHandler(_menuItem_Activated);
                    OnWidgetCreated(_menuItem); 
                    break;
                // Radio items get no Activated handler here, so onclick does not fire for them;
                // add_radiomenus wires their activation instead.
                case MenuTypes.RadioMenuItem:
                    if (group == null)
                        _menuItem = new Gtk.RadioMenuItem(label);
                    else
                        _menuItem = new Gtk.RadioMenuItem(group, label);
                    _menuItem.Show();                    
                    OnWidgetCreated(_menuItem); 
                    break;
            }
        }

        /// <summary>
        /// Event is triggered when the user clicks on the menu item
        /// </summary>
        [QObject.MemberVisible]
        [Description("Event is triggered when the user clicks on the menu item")]
        public Event onclick = new Event();

        private void _menuItem_Activated(object sender, EventArgs e)
        {            
            onclick.fire();
        }

        /// <summary>
        /// Adds a new submenu with a specified label.
        /// </summary>
        /// <param name="label"></param>
        /// <returns></returns>
        [Description("Function: add_menu\n\nAdds a new submenu with a specified label.\n\n:function [] = qmenu.add_menu(label : string)\n")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public Menu add_menu(string label)
        {
            Menu menu = new Menu(label, MenuTypes.MenuItem);
            return this.InternalAdd(menu);            
        }

        /// <summary>
        /// Adds a new toggle submenu with a specified label.
        /// </summary>
        /// <param name="label"></param>
        /// <returns></returns>
        [Description("Function: add_checkmenu\n\nAdds a new toggle submenu with a specified label.\n\n:function [] = qmenu.add_checkmenu(label : string)\n")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public Menu add_checkmenu(string label)
        {
            Menu menu = new Menu(label, MenuTypes.CheckMenuItem);
            return this.InternalAdd(menu);            
        }

        [Description("Function: add_radiomenus\n\nAdds multiple radio menu items at once, returning a menu item group\nthat can be used for determining the currently selected item\n\n:function [] = qmenu.add_radiomenus(...)")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public RadioMenuGroup add_radiomenus(QValue[] args)
        {
            // The array is given to the group before its elements are created.
            Menu[] menus = new Menu[args.Length];
            RadioMenuGroup radioMenuGroup = new RadioMenuGroup(menus);

            for (int i = 0; i < menus.Length; i++)
            {
                // The first item starts a new radio group, and each later item joins the group of
                // the first item's widget.
                menus[i] = new Menu(args[i].ToString(), MenuTypes.RadioMenuItem, i == 0 ? null : (Gtk.RadioMenuItem)menus[0].Widget);
                var item = (Gtk.RadioMenuItem)(menus[i].Widget);

                // Copied per iteration so that each handler reports its own index rather than the
                // final loop value.
                int index = i;
                item.Activated += new EventHandler((object sender, EventArgs e) =>
                {
                    // The selection is reported only when the item is active after activation.
                    if (item.Active)
                    {
                        radioMenuGroup.RaiseItemSelect(index);
                    }
                });

                // The returned child is not needed here; InternalAdd still attaches it and records
                // it in _children.
                this.InternalAdd(menus[i]);
            }

            return radioMenuGroup;
        }

        /// <summary>
        /// Indicates whether the toggle menu item is checked.
        /// </summary>
        [QObject.MemberVisible(callOnMainThread = true)]
        [Description("Indicates whether the toggle menu item is checked.")]
        public bool @checked
        {
            get
            {
                // Non-check items report false instead of throwing.
                if (this._menuType != MenuTypes.CheckMenuItem)
                    return false;

                return ((Gtk.CheckMenuItem)_menuItem).Active;
            }
            set
            {
                if (this._menuType != MenuTypes.CheckMenuItem)
                    throw new InvalidOperationException("This operation is only valid for toggle menu items!");

                ((Gtk.CheckMenuItem)_menuItem).Active = value;
            }
        }

        /// <summary>
        /// Attaches a child's widget and records the child. A menu bar adds it directly, a plain
        /// item is first turned into a submenu holder, and a Menu adds it to its existing Gtk.Menu.
        /// Returns the child.
        /// </summary>
        private Menu InternalAdd(Menu child)
        {
            if (this._children == null)
                this._children = new List<Menu>();

            switch (this._menuType)
            {
                case MenuTypes.MenuBar:
                    this._menuBar.Add(child.Widget);
                    this._children.Add(child);
                    return child;

                case MenuTypes.MenuItem:
                    // Convert to menu
                    this._menuType = MenuTypes.Menu;
                    // From here on the item is of type Menu, so later adds go straight to the
                    // default branch.
                    this._menu = new Gtk.Menu();                    
                    this._menuItem.Submenu = this._menu;
                    goto default;
            
                default:                
                    this._menu.Add(child.Widget);
                    this._children.Add(child);
                    return child;                    
            }   
        }

        /// <summary>
        /// Adds a new separator menu item.
        /// </summary>
        /// <returns></returns>
        [Description("Function: add_separator\n\nAdds a new separator menu item.\n\n:function [] = qmenu.add_separator()\n")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public Menu add_separator()
        {
            return add_menu(SEPARATOR_TEXT);
        }  

        /// <summary>
        /// Menu bars expose the bar; every item kind, including items turned into submenus, exposes
        /// the menu item, since the Gtk.Menu is attached to it as its submenu.
        /// </summary>
        public override Widget Widget
        {
            get 
            {
                switch(_menuType)
                {
                    case MenuTypes.MenuBar:
                        return this._menuBar;
                
                    case MenuTypes.Menu:
                    case MenuTypes.MenuItem:
                    case MenuTypes.CheckMenuItem:
                    case MenuTypes.RadioMenuItem:                        
                        return this._menuItem;                        
                    
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        public enum MenuTypes
        {
            MenuBar,
            Menu,
            MenuItem,
            CheckMenuItem,
            RadioMenuItem            
        }

        /// <summary>
        /// Releases all resources used by this control.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            // Releases the onclick event after the base cleanup.
            Quasar.UI.Utils.Utils.Release(ref onclick);
        }
    }
}
