// Stands in for MonoDevelop.Components.Docking.DockItemToolbar: the toolbar strip on a side of a dock item.
using Gtk;

namespace MonoDevelop.Components.Docking
{
	/// <summary>A row (or column) of tool widgets on one side of a dock item; hidden while empty.</summary>
	public class DockItemToolbar
	{
		readonly Box box;

		internal DockItemToolbar(PositionType position)
		{
			Position = position;
			box = position == PositionType.Left || position == PositionType.Right ? (Box)new VBox(false, 0) : new HBox(false, 0);
			box.NoShowAll = true;
		}

		internal PositionType Position { get; private set; }

		/// <summary>The widget holding the tools.</summary>
		internal Widget Container { get { return box; } }

		public void Add(Widget widget)
		{
			if (widget is SeparatorToolItem)
			{
				widget = Position == PositionType.Left || Position == PositionType.Right ? (Widget)new HSeparator() : new VSeparator();
			}
			box.PackStart(widget, false, false, 0);
			widget.Show();
			box.Show();
		}

		/// <summary>Removes every tool.</summary>
		public void Clear()
		{
			foreach (Widget w in box.Children)
				box.Remove(w);
			box.Hide();
		}

		public void ShowAll()
		{
			if (box.Children.Length > 0)
			{
				box.NoShowAll = false;
				box.ShowAll();
				box.NoShowAll = true;
			}
		}
	}
}
