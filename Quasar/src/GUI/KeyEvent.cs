using System.ComponentModel;
using Quasar.Interpreter;
using Quasar.Computations;

namespace Quasar.GUI
{
    /// <summary>
    /// Represents a key event, which holds information about a 
    /// keystroke.
    /// </summary>
    [ClassVisible("qkeyevent")]
    [Category("User interfaces")]
    [Description("Holds information about a particular key stroke")]
    public class KeyEvent : QObject
    {
        /// <summary>
        /// The key code as a string representation, as defined in Gdk.Key.
        /// </summary>
        [MemberVisible]
        [Description("A string representation of the key")]
        public string code;

        /// <summary>
        /// Specifies whether the SHIFT key is pressed.
        /// </summary>
        [MemberVisible]
        [Description("Indicates whether the shift button was pressed")]
        public bool shift_down;

        /// <summary>
        /// Specifies whether the CTRL key is pressed.
        /// </summary>
        [MemberVisible]
        [Description("Indicates whether the control button was pressed")]
        public bool ctrl_down;

        /// <summary>
        /// Specifies whether the ALT key is pressed.
        /// </summary>
        [MemberVisible]
        [Description("Indicates whether the alt button was pressed")]
        public bool alt_down;

        /// <summary>
        /// Initializes a new instance of the <see cref="Quasar.GUI.KeyEvent"/> class.
        /// </summary>
        /// <param name="key">The GDK key as provided by its event handler.</param>
        /// <param name="modifiers">Modifiers - for example, indicate if ALT, CTRL or SHIFT was pressed.</param>
        public KeyEvent(Gdk.Key key, Gdk.ModifierType modifiers)
        {
            // The key name is the Gdk.Key enum member name, so scripts compare against those
            // identifiers rather than characters.
            code = key.ToString();
            // Each flag tests one bit of the modifier mask; any other held modifiers are ignored.
            shift_down = (modifiers & Gdk.ModifierType.ShiftMask) > 0;
            ctrl_down = (modifiers & Gdk.ModifierType.ControlMask) > 0;
            // Alt is read from Mod1Mask, the modifier bit GDK uses for Alt.
            alt_down = (modifiers & Gdk.ModifierType.Mod1Mask) > 0;
        }
    }
}
