using Gtk;

namespace Quasar.Redshift
{
	/// <summary>
	/// Asks for one line of text: a label, an entry and OK / Cancel (Enter answers OK).
	/// </summary>
	public class InputBoxDialog : Dialog
	{
		readonly Label label;
		readonly Entry entry;

		public InputBoxDialog()
		{
			Modal = true;
			WindowPosition = WindowPosition.CenterOnParent;
			BorderWidth = 6;
			label = new Label { Xalign = 0 };
			entry = new Entry { ActivatesDefault = true, WidthChars = 40 };
			VBox.Spacing = 6;
			VBox.PackStart(label, false, false, 0);
			VBox.PackStart(entry, false, false, 0);
			AddButton(Stock.Cancel, ResponseType.Cancel);
			AddButton(Stock.Ok, ResponseType.Ok);
			DefaultResponse = ResponseType.Ok;
			VBox.ShowAll();
		}

		/// <summary>The window the dialog belongs to (it stays on top of it).</summary>
		public new Window Parent
		{
			get { return TransientFor; }
			set { TransientFor = value; }
		}

		/// <summary>The question shown above the entry.</summary>
		public string Label
		{
			get { return label.Text; }
			set { label.Text = value; }
		}

		/// <summary>The text entered.</summary>
		public string Value
		{
			get { return entry.Text; }
			set { entry.Text = value ?? string.Empty; }
		}

		/// <summary>Gives the entry the focus with its text selected (e.g. after a rejected value).</summary>
		public void FocusValue()
		{
			entry.GrabFocus();
			entry.SelectRegion(0, -1);
		}
	}
}
