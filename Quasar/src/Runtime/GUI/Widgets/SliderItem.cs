using System;
using Gtk;

namespace Quasar.Runtime.GUI.Widgets
{
	/// <summary>
	/// Event parameters for the <see cref="SliderItem.PositionChanged"/> event.
	/// </summary>
	public class PositionChangedEventArgs : EventArgs
	{
		public PositionChangedEventArgs(double new_position)
		{
			NewPosition = new_position;
		}

		/// <summary>
		/// Gets the new position.
		/// </summary>
		public double NewPosition {get; private set;}
	}
	
	public class SliderItem : Gtk.HBox
	{
		/// <summary>
		/// The horizontal scale widget that if used to display the slider.
		/// </summary>
		private readonly HScale hscale;
		
		/// <summary>
		/// Creates a new slider item.
		/// </summary>
		/// <param name="text">Widget label text</param>
		/// <param name="min">Minimum value of the slider</param>
		/// <param name="max">Maximum value of the slider</param>
		/// <param name="step">Step; possible different values between minimum and maximum</param>
		/// <param name="value">Current value of the slider</param>
		public SliderItem(string text, double min, double max, double step, double value)			
		{
			// Unusable bounds become 0. With an empty or reversed range, max is set to min + 1.
			// For example, min 3 with max NaN gives max 0, then 3 to 4.
			if(double.IsNaN(min) || double.IsInfinity(min))
				min = 0.0;

			if(double.IsNaN(max) || double.IsInfinity(max))
				max = 0.0;

			if(max == min || min > max)
				max = min + 1.0;

			// A zero step is replaced by 1; other step values are kept.
			if(step == 0.0)
				step = 1.0;

			hscale = new HScale(min, max, step);
			hscale.WidthRequest = 150;
			// The value is not checked; the scale clamps it to the range.
			hscale.Value = value;
			hscale.DrawValue = true;
			hscale.ValuePos = PositionType.Right;
			hscale.ValueChanged += hscale_ValueChanged;
			
			PackStart(new Label(text), false, false, 10);
			PackEnd(hscale, true, true, 0);
			ShowAll();
			
			// Lets the item take keyboard focus.
			this.CanFocus = true;
		}
		
		/// <summary>
		/// Occurs when the position of the slider has changed.
		/// </summary>
		public event EventHandler<PositionChangedEventArgs> PositionChanged;
		
		/// <summary>
		/// Gets or sets the current position.
		/// </summary>
		public double Position 
		{ 
			get
			{
				return hscale.Value;
			}
			set
			{
				// An unchanged value returns before the scale is touched, so no event is raised.
				if(hscale.Value == value)
					return;
				hscale.Value = value;
				if(PositionChanged != null)
					PositionChanged(this, new PositionChangedEventArgs(hscale.Value));
			}
		}
		
		/// <summary>
		/// Handles a <c>ValueChanged</c> event of an underlying horizontal scale widget.
		/// </summary>
		private void hscale_ValueChanged(object sender, EventArgs e)
		{
			if(PositionChanged != null)
				PositionChanged(this, new PositionChangedEventArgs(hscale.Value));
		}
	}
}
