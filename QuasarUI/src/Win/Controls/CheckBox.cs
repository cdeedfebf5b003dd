/*
 * Wraps a Gtk CheckButton for scripts, with the checked state held in a ToggleAction that the
 * button follows as a proxy. Clicks and writes to value both flip the action, and its Toggled
 * handler raises onchange.
 */
using System;

using System.ComponentModel;
using Quasar.Computations;
using static Quasar.Computations.QObject;
using Quasar.UI.Events;
using Gtk;

namespace Quasar.UI.Win.Controls
{
    /// <summary>
    /// Script-visible check box; its state lives in a ToggleAction connected to the CheckButton.
    /// </summary>
    [ClassVisible("qcheckbox")]
    [Category("User interfaces")]
    [Description("Represents an option that the user can select (or unselect). Useful for parameters with binary values.")]
    public class CheckBox : Control
    {
        CheckButton checkButton;
        ToggleAction toggleAction;

        /// <summary>
        /// The default control starts checked.
        /// </summary>
        public CheckBox() : this("Check box", true) { }

        [MemberVisible]
        [Description("Event is triggered when the value of the check box is changed")]
        public Event onchange = new Event();

        public CheckBox(string text, bool value)
        {
            checkButton = new CheckButton(text);
            checkButton.Show();
            OnWidgetCreated(checkButton);
            toggleAction = new ToggleAction(text, text, null, null);
            // Set before the handler is attached, so the initial value raises no onchange.
            toggleAction.Active = value;
            toggleAction.Toggled += new EventHandler(toggleAction_Toggled);
            // Connecting the proxy after setting Active lets the button take its checked state
            // from the action.
            toggleAction.ConnectProxy(checkButton);
        }

        void toggleAction_Toggled(object sender, EventArgs e)
        {
            onchange.fire();
        }

        /// <summary>
        /// Reads and writes go through the action rather than the widget, so a script write that
        /// changes the state raises onchange just as a click does.
        /// </summary>
        [MemberVisible(callOnMainThread = true)]
        [Description("Gets or sets the value of this check box")]
        public bool value { get { return toggleAction.Active; } set { toggleAction.Active = value; } }

        /// <summary>
        /// Only the button label changes; the action keeps the name and label it was given at
        /// construction.
        /// </summary>
        [MemberVisible(callOnMainThread = true)]
        [Description("Gets or sets the text label for this slider")]
        public string text { get { return checkButton.Label; } set { checkButton.Label = value; } }

        public override Widget Widget
        {
            get { return checkButton; }
        }

        /// <summary>
        /// Horizontal, so consecutive check boxes and buttons share one row in the parent
        /// container.
        /// </summary>
        public override ControlContainer.LayoutModes PreferredLayoutMode
        {
            get
            {
                return ControlContainer.LayoutModes.Horizontal;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            Utils.Utils.Release(ref onchange);
        }
    }
}
