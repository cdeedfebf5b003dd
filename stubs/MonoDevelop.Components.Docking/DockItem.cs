// Stands in for MonoDevelop.Components.Docking.DockItem: a pad of the docking frame (title bar, toolbars, content).
using System;
using System.Collections.Generic;
using Gtk;

namespace MonoDevelop.Components.Docking
{
	/// <summary>
	/// A pad. Its Widget holds a title bar (unless Behavior has NoGrip), the toolbars and the Content; the frame
	/// places it by DefaultLocation ("OtherId/Left|Right|Top|Bottom|Center") and shows it while Visible.
	/// </summary>
	public class DockItem
	{
		readonly DockFrame frame;
		readonly VBox widget = new VBox(false, 0);
		readonly HBox titleBar = new HBox(false, 2);
		readonly Gtk.Image titleIcon = new Gtk.Image();
		readonly Label titleLabel = new Label();
		readonly Frame contentFrame = new Frame();
		readonly HBox middle = new HBox(false, 0);
		readonly Dictionary<PositionType, DockItemToolbar> toolbars = new Dictionary<PositionType, DockItemToolbar>();
		Widget content;
		string label = string.Empty, defaultLocation;
		Gdk.Pixbuf icon;
		DockItemBehavior behavior;
		DockItemStatus status;
		bool visible, drawFrame;

		internal DockItem(DockFrame frame, string id)
		{
			this.frame = frame;
			Id = id;
			titleLabel.Xalign = 0;
			titleLabel.Ellipsize = Pango.EllipsizeMode.End;
			Button close = new Button(new Gtk.Image(Stock.Close, IconSize.Menu)) { Relief = ReliefStyle.None, FocusOnClick = false, TooltipText = "Close" };
			close.Clicked += delegate { Close(); };
			titleBar.PackStart(titleIcon, false, false, 2);
			titleBar.PackStart(titleLabel, true, true, 2);
			titleBar.PackEnd(close, false, false, 0);
			contentFrame.ShadowType = ShadowType.None;
			middle.PackStart(contentFrame, true, true, 0);
			widget.PackStart(titleBar, false, false, 0);
			widget.PackEnd(middle, true, true, 0);
			widget.ShowAll();
			titleBar.NoShowAll = true;
			ApplyCompactLevel();
		}

		public string Id { get; private set; }

		/// <summary>The widget the frame places: title bar, toolbars and content.</summary>
		public Widget Widget { get { return widget; } }

		public string Label
		{
			get { return label; }
			set
			{
				label = value ?? string.Empty;
				titleLabel.Markup = "<b>" + GLib.Markup.EscapeText(label) + "</b>";
				frame.ItemChanged(this, false);
			}
		}

		public Gdk.Pixbuf Icon
		{
			get { return icon; }
			set
			{
				icon = value;
				titleIcon.Pixbuf = value;
				frame.ItemChanged(this, false);
			}
		}

		public Widget Content
		{
			get { return content; }
			set
			{
				if (content != null)
					contentFrame.Remove(content);
				content = value;
				if (value != null)
				{
					contentFrame.Add(value);
					value.Show();
				}
			}
		}

		/// <summary>"OtherId/Side": where the item goes relative to another item (Side: Left, Right, Top, Bottom, Center).</summary>
		public string DefaultLocation
		{
			get { return defaultLocation; }
			set
			{
				defaultLocation = value;
				frame.ItemChanged(this, true);
			}
		}

		public DockItemBehavior Behavior
		{
			get { return behavior; }
			set
			{
				behavior = value;
				titleBar.Visible = (value & DockItemBehavior.NoGrip) == 0;
				frame.ItemChanged(this, true);
			}
		}

		public DockItemStatus Status
		{
			get { return status; }
			set
			{
				if (status == value)
					return;
				status = value;
				frame.ItemChanged(this, true);
			}
		}

		/// <summary>Whether the item is shown; changing it raises VisibleChanged.</summary>
		public bool Visible
		{
			get { return visible; }
			set
			{
				if (visible == value)
					return;
				visible = value;
				frame.ItemChanged(this, true);
				OnVisibleChanged();
			}
		}

		public event EventHandler VisibleChanged;

		/// <summary>Whether the item takes the room left over by the others.</summary>
		public bool Expand { get; set; }

		/// <summary>Whether the content gets a sunken frame.</summary>
		public bool DrawFrame
		{
			get { return drawFrame; }
			set
			{
				drawFrame = value;
				contentFrame.ShadowType = value ? ShadowType.In : ShadowType.None;
			}
		}

		/// <summary>Whether the keyboard focus is inside the item.</summary>
		public bool HasFocus
		{
			get
			{
				Gtk.Window top = widget.Toplevel as Gtk.Window;
				Widget focus = top != null ? top.Focus : null;
				return focus != null && (focus == widget || focus.IsAncestor(widget));
			}
		}

		/// <summary>The toolbar on the given side of the content, made on first use.</summary>
		public DockItemToolbar GetToolbar(PositionType position)
		{
			DockItemToolbar toolbar;
			if (toolbars.TryGetValue(position, out toolbar))
				return toolbar;
			toolbar = new DockItemToolbar(position);
			toolbars[position] = toolbar;
			switch (position)
			{
				case PositionType.Top:
					widget.PackStart(toolbar.Container, false, false, 0);
					widget.ReorderChild(toolbar.Container, 1);
					break;
				case PositionType.Bottom:
					widget.PackEnd(toolbar.Container, false, false, 0);
					break;
				case PositionType.Left:
					middle.PackStart(toolbar.Container, false, false, 0);
					middle.ReorderChild(toolbar.Container, 0);
					break;
				default:
					middle.PackEnd(toolbar.Container, false, false, 0);
					break;
			}
			return toolbar;
		}

		/// <summary>Shows the item, brings its tab to the front and, if asked, gives it the focus.</summary>
		public void Present(bool giveFocus)
		{
			Visible = true;
			frame.Present(this);
			if (giveFocus)
				SetFocus();
		}

		/// <summary>Gives the keyboard focus to the content (or the first widget in it that takes focus).</summary>
		public void SetFocus()
		{
			if (content == null)
				return;
			if (content.CanFocus)
				content.GrabFocus();
			else
				content.ChildFocus(DirectionType.TabForward);
		}

		/// <summary>Hides the item.</summary>
		public void Close()
		{
			Visible = false;
		}

		internal void SetVisibleSilently(bool value, DockItemStatus newStatus)
		{
			bool changed = visible != value;
			visible = value;
			status = newStatus;
			if (changed)
				OnVisibleChanged();
		}

		void OnVisibleChanged()
		{
			if (VisibleChanged != null)
				VisibleChanged(this, EventArgs.Empty);
		}

		internal void ApplyCompactLevel()
		{
			titleBar.BorderWidth = (uint)Math.Max(0, 4 - frame.CompactGuiLevel);
		}
	}
}
