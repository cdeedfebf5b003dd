/*
 * Keeps the selected index for a set of Menu items whose widgets are radio menu items, and fires
 * onselect when an item reports a selection through RaiseItemSelect.
 */
using Quasar.Computations;
using Quasar.UI.Events;
using Quasar.UI.Win.Controls;
using System.ComponentModel;

namespace Quasar.UI.Win.Controls
{
    [ClassVisible("qradiomenugroup")]
    [Category("User interfaces")]
    [Description("Represents a group of radio menu items")]
    public class RadioMenuGroup : QObject
    {
        protected Menu[] items;
        protected int _active_index = 0;
        
        
        [MemberVisible]
        [Description("Event is triggered when the user selects a specific menu item")]
        public Event onselect = new Event ();
        
        public RadioMenuGroup (Menu[] items) {
            this.items = items;
        }
        
        [MemberVisible(callOnMainThread = true)]
        [Description("Gets/sets the active radio menu item by index.")]
        public int active_index {
        	get {
        		return _active_index;
        	}
        	set {
        		_active_index = value;
                // Only the item at the new index is set active, so an index outside 0..Length-1 is
                // still stored but leaves every item inactive. Each item's Widget must be a
                // Gtk.RadioMenuItem or the cast throws.
                for (int c = 0; c < items.Length; c++)
                	// This should fire the 'Toggled' event, so no need to send notification
                    ((Gtk.CheckMenuItem)(Gtk.RadioMenuItem)items[c].Widget).Active = (c == value);
		    }
        }
        
        /// <summary>
        /// Records the index without touching the widgets and fires onselect with it as a QValue,
        /// e.g. selecting the third item fires 2.
        /// </summary>
        internal void RaiseItemSelect (int index)
        {
        	_active_index = index;
        	onselect.fire ((QValue)index);
        }
        
        public override void Dispose ()
        {
            base.Dispose ();
            
            Utils.Utils.Release (ref onselect);
        }
    }
}
