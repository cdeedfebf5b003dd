/*
 * Container that always stacks its children vertically inside an event box, with a 10-pixel border
 * around the inner box.
 */
using D = Gtk;
using Quasar.Computations;
using Quasar.UI.Win.Controls;
using System.ComponentModel;

namespace Quasar.UI.Win.Controls
{
    [ClassVisible("qverticallayout")]
    [Category("User interfaces")]
    [Description("A horizontal layout can be used for arranging controls horizontally.")]
    public class VerticalLayout : ControlContainer
    {
        public VerticalLayout () : base(new Gtk.EventBox (), true)
        {
        	layoutMode = LayoutModes.Vertical;

            vbox.BorderWidth = 10;
            // vbox and bin come from ControlContainer; the box goes inside the event box, which is
            // also what Widget returns.
            bin.Add (vbox);
        }

        protected override void BeginLayout (LayoutModes mode)
        {
            // The requested mode is ignored so that the layout stays vertical.
            base.BeginLayout (LayoutModes.Vertical);
        }
        
        public override bool AutoExpand { get { return true; } }
        public override bool AutoFill { get { return true; } }
        
        public override D.Widget Widget {
            get { return bin; }
        }
    }
}
