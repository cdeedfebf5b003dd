using Gtk;

namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// A toolbar item holding a progress bar that counts from 0 to MaxValue, with a text on it.
	/// ActionManager uses it to show the progress of a compilation. It is shown and hidden only
	/// through Visible: ShowAll on the toolbar leaves it as it is.
	/// </summary>
	public class ProgressToolItem : ToolItem
	{
		readonly ProgressBar bar = new ProgressBar();
		int value;
		int maxValue = 100;

		/// <param name="expand">Whether the item takes the free width of the toolbar.</param>
		public ProgressToolItem(bool expand)
		{
			Expand = expand;
			NoShowAll = true;
			bar.WidthRequest = 240;
			var align = new Alignment(0, 0.5f, 1, 0) { LeftPadding = 4, RightPadding = 4 };
			align.Add(bar);
			Add(align);
			align.ShowAll();
		}

		/// <summary>
		/// The number of steps that make the bar full. Values below 1 count as 1.
		/// </summary>
		public int MaxValue
		{
			get { return maxValue; }
			set { maxValue = value < 1 ? 1 : value; Update(); }
		}

		/// <summary>
		/// The number of steps done, kept between 0 and MaxValue when shown.
		/// </summary>
		public int Value
		{
			get { return value; }
			set { this.value = value; Update(); }
		}

		/// <summary>
		/// The part of the bar that is filled, from 0 to 1.
		/// </summary>
		public double Fraction
		{
			get { return bar.Fraction; }
		}

		public string Text
		{
			get { return bar.Text; }
			set { bar.Text = value; }
		}

		void Update()
		{
			double f = (double)value / maxValue;
			bar.Fraction = f < 0 ? 0 : (f > 1 ? 1 : f);
		}
	}
}
