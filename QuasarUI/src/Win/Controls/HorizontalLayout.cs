/*
 * Builds a horizontal container: a new HBox is packed to expand and fill inside the VBox given to
 * the base ControlContainer, and the layout mode is set to Horizontal both here and in every
 * BeginLayout call.
 */
using Gtk;
using Quasar.Computations;

namespace Quasar.UI.Win.Controls
{
    /// <summary>
    /// A horizontal layout can be used for arranging controls horizontally.
    /// </summary>    
    [QObject.ClassVisibleAttribute("qhorizontallayout")]
    [System.ComponentModel.Category("User interfaces")]
    [System.ComponentModel.Description("A horizontal layout can be used for arranging controls horizontally.")]
    public class HorizontalLayout : ControlContainer
    {
        public HorizontalLayout() : base(new VBox(), true)
        {
            this.layoutMode = LayoutModes.Horizontal;
            
            hbox = new HBox();

            // In silent mode the box is left hidden.
            if (!RuntimeSystem.SilentMode)
            {
                hbox.ShowAll();
            }

            vbox.PackStart(hbox, true, true, 0);
            OnWidgetCreated(bin);
        }

        /// <summary>
        /// Ignores the requested mode, so layout is always horizontal.
        /// </summary>
        protected override void BeginLayout(LayoutModes mode)
        {
            base.BeginLayout(LayoutModes.Horizontal);                        
        }

        /// <summary>
        /// Neither property asks the parent to expand or fill this control.
        /// </summary>
        public override bool AutoExpand
        {
            get { return false; }
        }

        public override bool AutoFill
        {
            get { return false; }
        }

        public override Widget Widget
        {
            get { return bin; }
        }
    }
}
