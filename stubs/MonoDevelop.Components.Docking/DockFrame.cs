// Stands in for MonoDevelop.Components.Docking.DockFrame: the docking area of the IDE window. Items are placed
// by their DefaultLocation into Gtk paneds and notebooks; layouts (named sets of item states and splitter
// positions) are switched with CurrentLayout and read from XML with LoadLayouts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Gtk;

namespace MonoDevelop.Components.Docking
{
	/// <summary>
	/// The docking frame. The first item without a DefaultLocation is the root; an item located "Other/Left"
	/// (Right, Top, Bottom) splits the place of "Other", "Other/Center" joins it as a tab. Visible, Dockable items are
	/// shown in place; AutoHide ones as buttons of the dock bars, which show them in a popup.
	/// </summary>
	public class DockFrame : VBox
	{
		readonly List<DockItem> items = new List<DockItem>();
		readonly Dictionary<DockItem, bool> defaultVisible = new Dictionary<DockItem, bool>();
		readonly Dictionary<string, DockLayout> layouts = new Dictionary<string, DockLayout>();
		readonly Dictionary<PositionType, DockBar> bars = new Dictionary<PositionType, DockBar>();
		readonly Dictionary<DockItem, Notebook> notebooks = new Dictionary<DockItem, Notebook>();
		readonly List<Paned> paneds = new List<Paned>();
		readonly Alignment main = new Alignment(0, 0, 1, 1);
		string currentLayout;
		int compactGuiLevel = 3;
		bool building;
		Gtk.Window autoHidePopup;
		DockItem popupItem;

		public DockFrame() : base(false, 0)
		{
			foreach (PositionType p in new[] { PositionType.Top, PositionType.Bottom, PositionType.Left, PositionType.Right })
			{
				bars[p] = new DockBar(p);
				bars[p].NoShowAll = true;
			}
			HBox middle = new HBox(false, 0);
			middle.PackStart(bars[PositionType.Left], false, false, 0);
			middle.PackStart(main, true, true, 0);
			middle.PackStart(bars[PositionType.Right], false, false, 0);
			PackStart(bars[PositionType.Top], false, false, 0);
			PackStart(middle, true, true, 0);
			PackStart(bars[PositionType.Bottom], false, false, 0);
			middle.Show();
			main.Show();
		}

		/// <summary>1 (roomy) to 5 (compact): how much space the title bars take.</summary>
		public int CompactGuiLevel
		{
			get { return compactGuiLevel; }
			set
			{
				compactGuiLevel = Math.Max(1, Math.Min(5, value));
				foreach (DockItem item in items)
					item.ApplyCompactLevel();
			}
		}

		#region items
		/// <summary>Adds a new, hidden item with the given id.</summary>
		public DockItem AddItem(string id)
		{
			if (items.Any(i => i.Id == id))
				throw new InvalidOperationException("Duplicate dock item id: " + id);
			DockItem item = new DockItem(this, id);
			items.Add(item);
			DockLayout layout = CurrentLayoutObject;
			DockLayout.ItemState state;
			if (layout != null && layout.Items.TryGetValue(id, out state))
				item.SetVisibleSilently(state.Visible, state.Status);
			Relayout();
			return item;
		}

		public void RemoveItem(DockItem item)
		{
			if (!items.Remove(item))
				return;
			defaultVisible.Remove(item);
			Relayout();
		}

		public DockItem[] GetItems()
		{
			return items.ToArray();
		}

		public DockBar GetDockBar(PositionType position)
		{
			return bars[position];
		}

		/// <summary>Called by an item whose state (placement) or only its label or icon changed.</summary>
		internal void ItemChanged(DockItem item, bool placement)
		{
			if (currentLayout == null)
				defaultVisible[item] = item.Visible;
			Notebook notebook;
			if (!placement && item.Status == DockItemStatus.Dockable)
			{
				if (notebooks.TryGetValue(item, out notebook))
					notebook.SetTabLabel(item.Widget, MakeTab(item));
				return;
			}
			Relayout();
		}

		static Widget MakeTab(DockItem item)
		{
			HBox tab = new HBox(false, 2);
			if (item.Icon != null)
				tab.PackStart(new Gtk.Image(item.Icon), false, false, 0);
			tab.PackStart(new Label(item.Label), false, false, 0);
			tab.ShowAll();
			return tab;
		}

		/// <summary>Shows the item's tab or popup.</summary>
		internal void Present(DockItem item)
		{
			if (item.Status == DockItemStatus.AutoHide)
			{
				ShowPopup(item);
				return;
			}
			Notebook notebook;
			if (notebooks.TryGetValue(item, out notebook))
				notebook.CurrentPage = notebook.PageNum(item.Widget);
		}
		#endregion

		#region layouts
		public IEnumerable<string> Layouts { get { return layouts.Keys.ToList(); } }

		public bool HasLayout(string name)
		{
			return layouts.ContainsKey(name);
		}

		/// <summary>Adds a layout: a copy of the current arrangement, or the items' first visibility, all docked.</summary>
		public void CreateLayout(string name, bool copyCurrent)
		{
			DockLayout layout = new DockLayout(name);
			foreach (DockItem item in items)
			{
				bool visible = copyCurrent || !defaultVisible.ContainsKey(item) ? item.Visible : defaultVisible[item];
				layout.Items[item.Id] = new DockLayout.ItemState { Visible = visible, Status = copyCurrent ? item.Status : DockItemStatus.Dockable };
			}
			if (copyCurrent && CurrentLayoutObject != null)
			{
				foreach (KeyValuePair<string, int> p in CurrentLayoutObject.SplitPositions)
					layout.SplitPositions[p.Key] = p.Value;
			}
			layouts[name] = layout;
		}

		public void DeleteLayout(string name)
		{
			layouts.Remove(name);
		}

		/// <summary>The name of the layout shown; setting it stores the current one and shows the other (made as a copy when new).</summary>
		public string CurrentLayout
		{
			get { return currentLayout; }
			set
			{
				if (value == currentLayout)
					return;
				StoreCurrentLayout();
				if (!layouts.ContainsKey(value))
					CreateLayout(value, true);
				currentLayout = value;
				ApplyLayout(layouts[value]);
			}
		}

		DockLayout CurrentLayoutObject
		{
			get
			{
				DockLayout layout;
				return currentLayout != null && layouts.TryGetValue(currentLayout, out layout) ? layout : null;
			}
		}

		/// <summary>A snapshot of the current arrangement (renaming or writing it leaves the frame's layouts alone).</summary>
		public DockLayout GetCurrentLayout()
		{
			StoreCurrentLayout();
			DockLayout layout = CurrentLayoutObject;
			if (layout != null)
				return layout.Clone(layout.Name);
			DockLayout fresh = new DockLayout("Default");
			foreach (DockItem item in items)
				fresh.Items[item.Id] = new DockLayout.ItemState { Visible = item.Visible, Status = item.Status };
			return fresh;
		}

		/// <summary>Reads every &lt;layout&gt; of an XML file, replacing layouts of the same name; shows the current one again.</summary>
		public void LoadLayouts(string file)
		{
			XDocument doc = XDocument.Load(file);
			foreach (XElement element in doc.Descendants("layout"))
			{
				DockLayout layout = DockLayout.Read(element);
				if (layout.Name.Length > 0)
					layouts[layout.Name] = layout;
			}
			if (CurrentLayoutObject != null)
				ApplyLayout(CurrentLayoutObject);
		}

		void StoreCurrentLayout()
		{
			DockLayout layout = CurrentLayoutObject;
			if (layout == null)
				return;
			foreach (DockItem item in items)
				layout.Items[item.Id] = new DockLayout.ItemState { Visible = item.Visible, Status = item.Status };
			foreach (Paned p in paneds.Where(p => p.PositionSet))
				layout.SplitPositions[(string)p.Data["path"]] = p.Position;
		}

		void ApplyLayout(DockLayout layout)
		{
			// the splitters shown belong to the layout left (already stored)
			paneds.Clear();
			building = true;
			try
			{
				foreach (DockItem item in items)
				{
					DockLayout.ItemState state;
					if (layout.Items.TryGetValue(item.Id, out state))
						item.SetVisibleSilently(state.Visible, state.Status);
				}
			}
			finally
			{
				building = false;
			}
			Relayout();
		}
		#endregion

		#region arrangement
		/// <summary>Builds the placement tree from the items' DefaultLocation, in the order the items were added.</summary>
		DockNode BuildTree()
		{
			DockNode root = null;
			Dictionary<DockItem, DockNode> groupOf = new Dictionary<DockItem, DockNode>();
			foreach (DockItem item in items)
			{
				if (root == null)
				{
					root = DockNode.Group(item);
					groupOf[item] = root;
					continue;
				}
				DockNode target = null;
				string side = "right";
				foreach (string location in (item.DefaultLocation ?? string.Empty).Split(';'))
				{
					string[] parts = location.Split('/');
					DockItem other = items.FirstOrDefault(i => i.Id == parts[0].Trim());
					if (other != null && groupOf.ContainsKey(other))
					{
						target = groupOf[other];
						side = parts.Length > 1 ? parts[1].Trim().ToLowerInvariant() : "center";
						break;
					}
				}
				if (target == null)
					target = root;
				if ((item.Behavior & DockItemBehavior.NeverHorizontal) != 0 && (side == "left" || side == "right"))
					side = "bottom";
				if (side == "center")
				{
					target.Items.Add(item);
					groupOf[item] = target;
					continue;
				}
				DockNode group = DockNode.Group(item);
				groupOf[item] = group;
				DockNode parent = target.Parent;
				bool wasFirst = parent != null && parent.First == target;
				bool horizontal = side == "left" || side == "right", before = side == "left" || side == "top";
				DockNode split = before ? DockNode.Split(horizontal, group, target) : DockNode.Split(horizontal, target, group);
				split.Parent = parent;
				if (parent == null)
					root = split;
				else if (wasFirst)
					parent.First = split;
				else
					parent.Second = split;
			}
			return root;
		}

		bool Shown(DockItem item)
		{
			return item.Visible && item.Status == DockItemStatus.Dockable;
		}

		bool HasExpand(DockNode node)
		{
			return node.IsSplit ? HasExpand(node.First) || HasExpand(node.Second) : node.Items.Any(i => i.Expand && Shown(i));
		}

		Widget BuildWidget(DockNode node, string path)
		{
			if (node.IsSplit)
			{
				Widget a = BuildWidget(node.First, path + "1"), b = BuildWidget(node.Second, path + "2");
				if (a == null || b == null)
					return a ?? b;
				bool ea = HasExpand(node.First), eb = HasExpand(node.Second);
				Paned paned = node.Horizontal ? (Paned)new HPaned() : new VPaned();
				paned.Pack1(a, ea || !eb, false);
				paned.Pack2(b, eb || !ea, false);
				paned.Data["path"] = path;
				int position;
				DockLayout layout = CurrentLayoutObject;
				if (layout != null && layout.SplitPositions.TryGetValue(path, out position))
				{
					paned.Position = position;
				}
				else
				{
					// first shown: a side gets a quarter of the room, the part that expands the rest
					SizeAllocatedHandler first = null;
					first = (o, args) =>
					{
						paned.SizeAllocated -= first;
						int size = node.Horizontal ? args.Allocation.Width : args.Allocation.Height;
						paned.Position = ea && !eb ? size * 3 / 4 : eb && !ea ? size / 4 : size / 2;
					};
					paned.SizeAllocated += first;
				}
				paned.Show();
				paneds.Add(paned);
				return paned;
			}
			List<DockItem> shown = node.Items.Where(Shown).ToList();
			if (shown.Count == 0)
				return null;
			if (shown.Count == 1)
				return shown[0].Widget;
			Notebook notebook = new Notebook { TabPos = PositionType.Bottom, Scrollable = true };
			foreach (DockItem item in shown)
			{
				notebook.AppendPage(item.Widget, MakeTab(item));
				notebooks[item] = notebook;
			}
			notebook.Show();
			return notebook;
		}

		static void Unparent(Widget widget)
		{
			Container parent = widget.Parent as Container;
			if (parent != null)
				parent.Remove(widget);
		}

		/// <summary>Rebuilds the arrangement from the items' states.</summary>
		void Relayout()
		{
			if (building)
				return;
			building = true;
			try
			{
				StoreCurrentLayout();
				HidePopup();
				foreach (DockItem item in items)
					Unparent(item.Widget);
				Widget old = main.Child;
				if (old != null)
				{
					main.Remove(old);
					if (!items.Any(i => i.Widget == old))
						old.Destroy();
				}
				notebooks.Clear();
				paneds.Clear();
				DockNode root = BuildTree();
				Widget top = root == null ? null : BuildWidget(root, "r");
				if (top != null)
				{
					main.Add(top);
					top.Show();
				}
				foreach (DockBar bar in bars.Values)
					bar.Clear();
				foreach (DockItem item in items)
				{
					if (item.Visible && item.Status == DockItemStatus.AutoHide)
					{
						DockItem target = item;
						DockBar bar = bars[BarSide(item, 0)];
						bar.AddItem(item, () => { if (popupItem == target) HidePopup(); else ShowPopup(target); });
						bar.Show();
					}
				}
			}
			finally
			{
				building = false;
			}
		}

		/// <summary>The frame side an item lies on, from the side words of its location chain.</summary>
		PositionType BarSide(DockItem item, int depth)
		{
			string location = (item.DefaultLocation ?? string.Empty).Split(';')[0];
			string[] parts = location.Split('/');
			string side = parts.Length > 1 ? parts[1].Trim().ToLowerInvariant() : string.Empty;
			switch (side)
			{
				case "right": return PositionType.Right;
				case "bottom": return PositionType.Bottom;
				case "top": return PositionType.Top;
				case "center":
					DockItem other = items.FirstOrDefault(i => i.Id == parts[0].Trim());
					if (other != null && depth < items.Count)
						return BarSide(other, depth + 1);
					break;
			}
			return PositionType.Left;
		}

		void ShowPopup(DockItem item)
		{
			HidePopup();
			Gtk.Window top = Toplevel as Gtk.Window;
			PositionType side = BarSide(item, 0);
			DockBar bar = bars[side];
			Gtk.Window popup = new Gtk.Window(WindowType.Toplevel) { Decorated = false, SkipTaskbarHint = true, TransientFor = top };
			Unparent(item.Widget);
			popup.Add(item.Widget);
			int x = 0, y = 0;
			if (main.GdkWindow != null)
				main.GdkWindow.GetOrigin(out x, out y);
			Gdk.Rectangle area = main.Allocation;
			bool vertical = side == PositionType.Left || side == PositionType.Right;
			int w = vertical ? Math.Max(200, area.Width / 3) : area.Width, h = vertical ? area.Height : Math.Max(150, area.Height / 3);
			x += area.X + (side == PositionType.Right ? area.Width - w : 0);
			y += area.Y + (side == PositionType.Bottom ? area.Height - h : 0);
			popup.Move(x, y);
			popup.Resize(w, h);
			popup.ShowAll();
			autoHidePopup = popup;
			popupItem = item;
			item.SetFocus();
		}

		void HidePopup()
		{
			if (autoHidePopup == null)
				return;
			if (popupItem != null)
				Unparent(popupItem.Widget);
			autoHidePopup.Destroy();
			autoHidePopup = null;
			popupItem = null;
		}
		#endregion
	}
}
