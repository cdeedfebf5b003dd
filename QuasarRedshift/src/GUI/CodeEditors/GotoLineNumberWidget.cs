using System;
using Gtk;
using Mono.TextEditor;
using Mono.Unix;
using Quasar.Redshift.GUI.Widgets;

namespace Quasar.Redshift.GUI.CodeEditors
{
	/// <summary>
	/// The go-to-line bar under an editor: Enter moves the caret to the line typed and closes
	/// the bar, Escape closes it (by destroying it).
	/// </summary>
	public class GotoLineNumberWidget : HBox
	{
		readonly TextEditor textEditor;
		readonly Entry entry;

		public GotoLineNumberWidget(TextEditor textEditor, RoundedFrame frame) : base(false, 4)
		{
			this.textEditor = textEditor;
			entry = new Entry { WidthChars = 8 };
			entry.Activated += Entry_Activated;
			entry.KeyPressEvent += Entry_KeyPressEvent;
			PackStart(new Label(string.Format(Catalog.GetString("Go to line (1 - {0}):"), textEditor.LineCount)), false, false, 0);
			PackStart(entry, false, false, 0);
			var close = new Button(new Image(Stock.Close, IconSize.Menu)) { Relief = ReliefStyle.None, FocusOnClick = false };
			close.Clicked += (sender, e) => Destroy();
			PackEnd(close, false, false, 0);
		}

		/// <summary>Gives the line field the focus.</summary>
		public void Focus()
		{
			entry.GrabFocus();
		}

		void Entry_Activated(object sender, EventArgs e)
		{
			int line;
			if (!int.TryParse(entry.Text.Trim(), out line))
			{
				entry.ModifyBase(StateType.Normal, new Gdk.Color(255, 200, 200));
				return;
			}
			line = Math.Max(1, Math.Min(line, textEditor.LineCount));
			textEditor.SetCaretTo(line, 1);
			textEditor.GrabFocus();
			textEditor.StartCaretPulseAnimation();
			Destroy();
		}

		[GLib.ConnectBefore]
		void Entry_KeyPressEvent(object o, KeyPressEventArgs args)
		{
			if (args.Event.Key == Gdk.Key.Escape)
			{
				args.RetVal = true;
				Destroy();
			}
		}
	}
}
