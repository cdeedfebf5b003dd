/*
 * Builds a labelled horizontal scale over a Gtk adjustment and raises onchange for user-made value
 * changes, plus onstartsliding and onendsliding on left-button press and release. The range is
 * kept both in the adjustment and in _minValue/_maxValue; the value setter clamps to the cached
 * bounds, and the digit count is computed from them. The value setter sets _isUpdating around its
 * own write so that scale_ValueChanged does not fire onchange for it.
 */
using D = Gtk;
using System;
using Quasar.Computations;
using Quasar.UI.Events;
using Quasar.UI.Win.Controls;
using Quasar.Utils;
using System.ComponentModel;

namespace Quasar.UI.Win.Controls
{
    [ClassVisible("qslider")]
    [Category("User interfaces")]
    [Description("Control to visually adjust the value of a parameter.")]
    public class Slider : Control
    {
        D.Box box;
        D.Label label;
        D.Scale scale;
        D.Adjustment adjustment;
        
        double _minValue;
        double _maxValue;
        double _defValue;
        string _htmlText;
        
        public Slider () : this ("Slider", 0d, -1d, 1d)
        {}
        
        bool _isUpdating = false;
        
        [MemberVisible]
        [Description("This event is raised when the value of the slider has been changed.")]
        public Event onchange = new Event ();

        [MemberVisible]
        [Description("This event is raised when the user starts sliding using the mouse.")]
        public Event onstartsliding = new Event ();

        [MemberVisible]
        [Description("This event is raised when the user ends sliding using the mouse.")]
        public Event onendsliding = new Event ();

        public Slider (string text, double defValue, double minValue, double maxValue)
        {
            this._defValue = defValue;
            this._minValue = minValue;
            this._maxValue = maxValue;

            // The step increment is 0.01, and the page increment and page size are one thousandth
            // of the range, e.g. -1..1 gives 0.002.
            adjustment = new D.Adjustment (
            	defValue, 
            	minValue, 
            	maxValue, 
            	0.01, 
            	(maxValue - minValue) / 1000, 
            	(maxValue - minValue) / 1000);
            
            box = new D.HBox (false, 4);
            label = new D.Label (text);
            scale = new D.HScale (adjustment);
            // Wider ranges show fewer decimals: a range of 2 gives Log10 0.30, truncated to 0, so
            // 3 digits; a range of 100 gives 3 - 2 = 1 digit.
            scale.Digits = 3 - (int)Math.Log10 (maxValue - minValue);
            scale.ValuePos = D.PositionType.Right;
            scale.ValueChanged += new EventHandler (scale_ValueChanged);
            scale.ButtonPressEvent += scale_ButtonPressEvent;
            scale.ButtonReleaseEvent += scale_ButtonReleaseEvent;
            
            // Button press and release are added to the scale's event mask so that the two
            // handlers below receive those events.
            Gdk.EventMask evtMask = scale.Events;
            scale.Events = evtMask | Gdk.EventMask.ButtonReleaseMask | Gdk.EventMask.ButtonPressMask;
            
            box.PackStart (label, false, true, 0);
            box.PackEnd (scale, true, true, 0);

            // In silent mode the widgets are created but not shown.
            if (!RuntimeSystem.SilentMode)
                box.ShowAll();

            OnWidgetCreated (box);
        }

        /// <summary>
        /// ConnectBefore makes this run before the scale's own handler. Only button 1 fires the
        /// event, and a null event is skipped.
        /// </summary>
        [GLib.ConnectBefore]
        void scale_ButtonReleaseEvent (object o, D.ButtonReleaseEventArgs args)
        {
            if (args.Event.Button == 1 && onendsliding != null)
                onendsliding.fire ();
        }

        [GLib.ConnectBefore]
        void scale_ButtonPressEvent (object o, D.ButtonPressEventArgs args)
        {
            if (args.Event.Button == 1 && onstartsliding != null)
                onstartsliding.fire ();
        }

        public override D.Widget Widget {
            get {
                return box;
            }
        }


        [MemberVisible]
        [Description("Gets or sets the text label for this slider")]
        public string text {
            get { return label.Text; }
            set {
            	label.Text = value;
            	// Keeps htmltext consistent by storing the plain text escaped as markup, e.g.
            	// "a<b" becomes "a&lt;b".
            	_htmlText = GLib.Markup.EscapeText (label.Text);
            }
        }

        [MemberVisible]
        [Description("Gets or sets the text label (in HTML markup) for this slider")]
        public string htmltext {
            get { return _htmlText; }
            set {
                // The label parses the value as Pango markup, and the value is stored unchanged
                // for the getter.
                label.Markup = value;
                _htmlText = value;
            }
        }

        [MemberVisible]
        [Description("Gets or sets the current value of this slider")]
        public double value {
            get { return adjustment.Value; }
            set {
                // The value is clamped to the cached range, e.g. 5 on -1..1 becomes 1.
                if (value < _minValue) value = _minValue;
                if (value > _maxValue) value = _maxValue;
                _isUpdating = true;
                // Before the scale is realized, and once its form is destroyed (a destroyed scale
                // has no adjustment), the value is stored in the adjustment itself.
                if (scale.IsRealized)
                	scale.Value = value; 
                else
                	adjustment.Value = value;
                _isUpdating = false;
            }
        }

        [MemberVisible]
        [Description("Gets or sets the minimum value for this slider")]
        public double minvalue {
            get { return _minValue; }
            // Both the cached bound and the adjustment change; the cached bound drives the
            // clamping in value and the digits restored by integralvalues.
            set { _minValue = adjustment.Lower = value; }
        }

        [MemberVisible]
        [Description("Gets or sets the maximum value for this slider")]
        public double maxvalue {
            get { return _maxValue; }
            set { _maxValue = adjustment.Upper = value; }
        }

        [MemberVisible]
        [Description("Gets or sets the step size for this slider")]
        public double stepvalue {
            // The step is the adjustment's page size, not its step increment.
            get { return adjustment.PageSize; }
            set { adjustment.PageSize = value; }
        }

        [MemberVisible]
        [Description("Restricts the value of the slider to integral values. Useful for picking integer numbers.")]
        public bool integralvalues {
        	get {
        		// This is also true when the range alone yields 0 digits, e.g. a range of 1000
        		// gives 3 - 3 = 0.
        		return scale.Digits == 0;
        	}
        	set {
        		if (value)
        			scale.Digits = 0;
        		else
        			scale.Digits = 3 - (int)Math.Log10 (_maxValue - _minValue);
        	}
        }

        void scale_ValueChanged (object sender, EventArgs e)
        {
            if (!_isUpdating && onchange != null)
                onchange.fire ();
        }
        
        public override void Dispose ()
        {
            base.Dispose ();
            
            Utils.Utils.Release (ref onchange);
            Utils.Utils.Release (ref onstartsliding);
            Utils.Utils.Release (ref onendsliding);
        }
    }
}
