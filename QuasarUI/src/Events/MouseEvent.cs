/*
 * Holds one mouse event for scripts: a position as a 1x3 matrix, a button number, and shift,
 * control and alt flags read from a GDK modifier mask. Position and button are read-only
 * properties whose setters throw, while the three flags are plain public fields. Dispose releases
 * the position matrix, which balances the reference the constructor takes on it.
 */
using Quasar.Computations;
using Quasar.Computations.Math;
using static Quasar.Computations.QObject;
using System;
using System.ComponentModel;
using Quasar.UI.Utils;

using vec2 = OpenTK.Vector2;
using vec3 = OpenTK.Vector3;
using vec4 = OpenTK.Vector4;

namespace Quasar.UI.Events
{
    // Matlab reference:
    // http://www.mathworks.nl/help/matlab/ref/mouseevent-properties.html

    [ClassVisible("qmouseevent")]
    [Category("User interfaces")]
    [Description("Holds information about a particular mouse event")]
    public class MouseEvent : Event
    {
        protected Matrix _position;
        protected int _button;

        [MemberVisible]
        [Description("Indicates whether the shift button was pressed")]
        public bool shift_down;

        [MemberVisible]
        [Description("Indicates whether the control button was pressed")]
        public bool ctrl_down;

        [MemberVisible]
        [Description("Indicates whether the alt button was pressed")]
        public bool alt_down;

        public MouseEvent(vec3 position, int button, Gdk.ModifierType modifiers)
        {
            // Interface.run must already have been called, since CreateVector goes through
            // CreateMatrix. addRef raises the reference count, which CreateMatrix leaves at zero,
            // so this event owns one reference until Dispose.
            _position = Interface.CreateVector(position, addRef: true);
            _button = button;
            // Each flag is true when its bit is set in the mask, and Mod1Mask is the bit taken as
            // alt; for example, a mask with only ControlMask set gives ctrl_down true and the
            // other two false.
            shift_down = ((int)modifiers & (int)Gdk.ModifierType.ShiftMask) > 0;
            ctrl_down = ((int)modifiers & (int)Gdk.ModifierType.ControlMask) > 0;
            alt_down = ((int)modifiers & (int)Gdk.ModifierType.Mod1Mask) > 0;
        }

        [MemberVisible("vec3")]
        [Description("The current mouse position (represented as the 3D vector [x, y, 0])")]
        public Matrix position
        {
            get
            {
                return _position;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        [MemberVisible]
        [Description("The mouse button that was pressed (0=no mouse button, 1=left mouse button, 2=right mouse button)")]
        public int button
        {
            get
            {
                return _button;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override void Dispose()
        {
            UI.Utils.Utils.Release(ref _position);
        }
    }
}
