// Stands in for MonoDevelop.Components.Docking.DockBar: the strip on a side of the frame holding auto-hidden items.
using System.Collections.Generic;
using Gtk;

namespace MonoDevelop.Components.Docking
{
	/// <summary>A strip of buttons, one per auto-hidden item; a click shows or hides the item in a popup.</summary>
	public class DockBar : EventBox
	{
		readonly Box box;
		readonly List<Widget> buttons = new List<Widget>();

		internal DockBar(PositionType position)
		{
			Position = position;
			bool vertical = position == PositionType.Left || position == PositionType.Right;
			box = vertical ? (Box)new VBox(false, 2) : new HBox(false, 2);
			Add(box);
			box.Show();
		}

		internal PositionType Position { get; private set; }

		internal void Clear()
		{
			foreach (Widget w in buttons)
			{
				box.Remove(w);
				w.Destroy();
			}
			buttons.Clear();
		}

		internal void AddItem(DockItem item, System.Action onClick)
		{
			Label label = new Label(item.Label);
			if (Position == PositionType.Left)
				label.Angle = 90;
			else if (Position == PositionType.Right)
				label.Angle = 270;
			Button button = new Button(label) { Relief = ReliefStyle.None, FocusOnClick = false, TooltipText = item.Label };
			button.Clicked += delegate { onClick(); };
			box.PackStart(button, false, false, 0);
			button.ShowAll();
			buttons.Add(button);
		}
	}
}
