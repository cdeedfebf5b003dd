/*
 * Wraps a Gtk progress bar around a Gtk adjustment that holds the range and the current value. The
 * minvalue, maxvalue and value members read and write that adjustment directly, so the widget and
 * these members always agree.
 */
using D = Gtk;
using Quasar.Computations;
using Quasar.UI.Events;
using Quasar.UI.Win.Controls;
using Quasar.Utils;
using System.ComponentModel;
using Quasar.UI.Utils;

namespace Quasar.UI.Win.Controls
{
	[ClassVisible("qprogressbar")]
	[Category("User interfaces")]
	[Description("Represents a progress bar, to display the progress of a calculation")]
	public class ProgressBar : Control
	{
		readonly D.Adjustment adjustment;
		readonly D.ProgressBar progressBar;
		
		public ProgressBar (double minValue, double maxValue) {
			// The adjustment starts at 0 with a step of 0.01, and its page increment and page size
			// are one thousandth of the range, e.g. 0 to 100 gives 0.1.
			adjustment = new Gtk.Adjustment (0, minValue, maxValue, 0.01, (maxValue - minValue) / 1000, (maxValue - minValue) / 1000);
			progressBar = new Gtk.ProgressBar (adjustment);
			
			OnWidgetCreated (progressBar);
		}
		
		[MemberVisible(callOnMainThread=true)]
		[Description("Gets or sets the minimal value for this progress bar")]
		public double minvalue {
			get { return adjustment.Lower; }
			set { adjustment.Lower = value; }
		}

		[MemberVisible(callOnMainThread=true)]
		[Description("Gets or sets the maximal value for this progress bar")]
		public double maxvalue {
			get { return adjustment.Upper; }
			set { adjustment.Upper = value; }
		}

		[MemberVisible(callOnMainThread=true)]
		[Description("Gets or sets the value for this progress bar")]
		public double value {
			get { return adjustment.Value; }
			set { 
				adjustment.Value = value; 
				
				// After each change the runtime's message loop gets a turn (with false, where
				// Form.wait passes true), so the new value can be drawn while a calculation keeps
				// updating it.
				RuntimeSystem.HandleMessageLoop (false);
			}
		}
		
		public override D.Widget Widget {
			get {
				return progressBar;
			}
		}
		
		public override ControlContainer.LayoutModes PreferredLayoutMode {
			get {
				return ControlContainer.LayoutModes.Vertical;
			}
		}
		
		public override void Dispose ()
		{
			base.Dispose ();
		}
	}
}
