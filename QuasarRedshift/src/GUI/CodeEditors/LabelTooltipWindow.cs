using Gtk;

namespace Quasar.Redshift.GUI.CodeEditors
{
	/// <summary>
	/// A tooltip that shows one piece of Pango markup.
	/// </summary>
	public class LabelTooltipWindow : SourceTooltipWindow
	{
		readonly Label label;

		public LabelTooltipWindow(string markup)
		{
			label = new Label { Xalign = 0, UseMarkup = true, Wrap = true };
			Text = markup;
			Add(label);
		}

		/// <summary>
		/// The markup shown; setting it replaces the content and resizes the window.
		/// </summary>
		public string Text
		{
			get { return label.LabelProp; }
			set
			{
				label.Markup = value ?? string.Empty;
				QueueResize();
			}
		}
	}
}
