using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using Gtk;

namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// Draws a <see cref="GraphObject"/> top-down: each node in the row after its deepest parent,
	/// side nodes to the right of their parent, links as arrows. Nodes are selected by clicking
	/// (Ctrl adds to the selection); a double click raises <see cref="OnNodeDblClick"/>.
	/// </summary>
	public class GraphEditorWidget : DrawingArea
	{
		/// <summary>Tells whether a selection change came from the user or from code.</summary>
		public class SelectionChangedArgs : EventArgs
		{
			public readonly bool isUserAction;

			public SelectionChangedArgs(bool isUserAction)
			{
				this.isUserAction = isUserAction;
			}
		}

		const double NodeWidth = 180, NodeHeight = 28, RowGap = 22, ColumnGap = 20, Margin = 10;

		GraphObject graph;
		double zoom = 1.0;
		readonly HashSet<GraphObject.Node> selected = new HashSet<GraphObject.Node>();
		readonly Dictionary<GraphObject.Node, Cairo.Rectangle> layout = new Dictionary<GraphObject.Node, Cairo.Rectangle>();
		double graphWidth, graphHeight;

		public event EventHandler<SelectionChangedArgs> OnSelectionChanged;
		public event EventHandler OnNodeDblClick;

		public GraphEditorWidget(GraphObject graph)
		{
			this.graph = graph;
			AddEvents((int)(Gdk.EventMask.ButtonPressMask | Gdk.EventMask.PointerMotionMask));
			HasTooltip = true;
			QueryTooltip += GraphEditorWidget_QueryTooltip;
		}

		/// <summary>The graph shown; setting it clears the selection.</summary>
		public GraphObject Graph
		{
			get { return graph; }
			set
			{
				graph = value;
				selected.Clear();
				UpdateLayout();
			}
		}

		/// <summary>The scale of the drawing (1 = natural size).</summary>
		public double Zoom
		{
			get { return zoom; }
			set
			{
				zoom = value;
				UpdateLayout();
			}
		}

		public IEnumerable<GraphObject.Node> SelectedNodes
		{
			get { return graph == null ? Enumerable.Empty<GraphObject.Node>() : graph.nodes.Where(selected.Contains); }
		}

		/// <summary>Selects one node (as if by code).</summary>
		public void Select(GraphObject.Node node)
		{
			Select(n => n == node, false);
		}

		/// <summary>Selects the nodes matching <paramref name="predicate"/>.</summary>
		public void Select(Func<GraphObject.Node, bool> predicate, bool isUserAction)
		{
			selected.Clear();
			if (graph != null)
				foreach (var node in graph.nodes.Where(predicate))
					selected.Add(node);
			QueueDraw();
			if (OnSelectionChanged != null)
				OnSelectionChanged(this, new SelectionChangedArgs(isUserAction));
		}

		/// <summary>Chooses the zoom at which the whole graph fits the allocated area.</summary>
		public void FitToWindow()
		{
			Widget area = Parent is Viewport ? Parent.Parent : (Widget)this;
			zoom = 1.0;
			UpdateLayout();
			if (graphWidth > 0 && graphHeight > 0)
				zoom = Math.Max(0.05, Math.Min(area.Allocation.Width / graphWidth, area.Allocation.Height / graphHeight));
			UpdateLayout();
		}

		/// <summary>
		/// Places the nodes: the row of a node is one more than the deepest row of its main-chain
		/// parents; a side node shares its parent's row, to its right.
		/// </summary>
		void UpdateLayout()
		{
			layout.Clear();
			graphWidth = graphHeight = 0;
			if (graph == null)
			{
				QueueResize();
				return;
			}
			var row = new Dictionary<GraphObject.Node, int>();
			var column = new Dictionary<int, int>();
			foreach (var node in graph.nodes)
			{
				var mainParents = node.parentList.Where(row.ContainsKey).ToList();
				int r = node.sideDisplay && mainParents.Count > 0 ? row[mainParents[0]]
					: mainParents.Count == 0 ? 0 : mainParents.Max(p => row[p]) + 1;
				row[node] = r;
				int c;
				column.TryGetValue(r, out c);
				column[r] = c + 1;
				double x = Margin + c * (NodeWidth + ColumnGap), y = Margin + r * (NodeHeight + RowGap);
				layout[node] = new Cairo.Rectangle(x, y, NodeWidth, NodeHeight);
				graphWidth = Math.Max(graphWidth, x + NodeWidth + Margin);
				graphHeight = Math.Max(graphHeight, y + NodeHeight + Margin);
			}
			SetSizeRequest((int)(graphWidth * zoom), (int)(graphHeight * zoom));
			QueueDraw();
		}

		GraphObject.Node NodeAt(double x, double y)
		{
			x /= zoom;
			y /= zoom;
			return layout.FirstOrDefault(p => x >= p.Value.X && x <= p.Value.X + p.Value.Width && y >= p.Value.Y && y <= p.Value.Y + p.Value.Height).Key;
		}

		protected override bool OnButtonPressEvent(Gdk.EventButton evnt)
		{
			var node = NodeAt(evnt.X, evnt.Y);
			if (evnt.Type == Gdk.EventType.TwoButtonPress)
			{
				if (node != null && OnNodeDblClick != null)
					OnNodeDblClick(this, EventArgs.Empty);
				return true;
			}
			if (evnt.Button == 1)
			{
				if ((evnt.State & Gdk.ModifierType.ControlMask) == 0)
					selected.Clear();
				if (node != null && !selected.Remove(node))
					selected.Add(node);
				QueueDraw();
				if (OnSelectionChanged != null)
					OnSelectionChanged(this, new SelectionChangedArgs(true));
			}
			return true;
		}

		void GraphEditorWidget_QueryTooltip(object o, QueryTooltipArgs args)
		{
			var node = NodeAt(args.X, args.Y);
			if (node != null && !string.IsNullOrEmpty(node.tooltipMarkup))
			{
				args.Tooltip.Markup = node.tooltipMarkup;
				args.RetVal = true;
			}
		}

		protected override void OnSizeAllocated(Gdk.Rectangle allocation)
		{
			base.OnSizeAllocated(allocation);
			if (layout.Count == 0 && graph != null && graph.nodes.Count > 0)
				UpdateLayout();
		}

		protected override bool OnExposeEvent(Gdk.EventExpose evnt)
		{
			if (graph == null)
				return true;
			if (layout.Count != graph.nodes.Count)
				UpdateLayout();
			using (Context cr = Gdk.CairoHelper.Create(GdkWindow))
			{
				cr.Scale(zoom, zoom);
				cr.LineWidth = 1;
				foreach (var node in graph.nodes)
					foreach (var child in node.childList.Where(layout.ContainsKey))
						DrawLink(cr, layout[node], layout[child], child.sideDisplay);
				foreach (var node in graph.nodes)
					DrawNode(cr, node, layout[node]);
			}
			return true;
		}

		static void DrawLink(Context cr, Cairo.Rectangle from, Cairo.Rectangle to, bool side)
		{
			double x1, y1, x2, y2;
			if (side && Math.Abs(from.Y - to.Y) < 1)
			{
				x1 = from.X + from.Width; y1 = from.Y + from.Height / 2;
				x2 = to.X; y2 = to.Y + to.Height / 2;
			}
			else
			{
				x1 = from.X + from.Width / 2; y1 = from.Y + from.Height;
				x2 = to.X + to.Width / 2; y2 = to.Y;
			}
			cr.SetSourceRGB(0.4, 0.4, 0.4);
			cr.MoveTo(x1, y1);
			cr.LineTo(x2, y2);
			cr.Stroke();
			double angle = Math.Atan2(y2 - y1, x2 - x1);
			cr.MoveTo(x2, y2);
			cr.LineTo(x2 - 7 * Math.Cos(angle - 0.4), y2 - 7 * Math.Sin(angle - 0.4));
			cr.LineTo(x2 - 7 * Math.Cos(angle + 0.4), y2 - 7 * Math.Sin(angle + 0.4));
			cr.ClosePath();
			cr.Fill();
		}

		void DrawNode(Context cr, GraphObject.Node node, Cairo.Rectangle r)
		{
			const double radius = 6;
			cr.NewPath();
			cr.Arc(r.X + r.Width - radius, r.Y + radius, radius, -Math.PI / 2, 0);
			cr.Arc(r.X + r.Width - radius, r.Y + r.Height - radius, radius, 0, Math.PI / 2);
			cr.Arc(r.X + radius, r.Y + r.Height - radius, radius, Math.PI / 2, Math.PI);
			cr.Arc(r.X + radius, r.Y + radius, radius, Math.PI, 3 * Math.PI / 2);
			cr.ClosePath();
			if (selected.Contains(node))
				cr.SetSourceRGB(0.55, 0.7, 0.95);
			else if (node.highlighted)
				cr.SetSourceRGB(node.sideDisplay ? 0.9 : 0.85, 0.93, node.sideDisplay ? 0.8 : 1.0);
			else
				cr.SetSourceRGB(0.92, 0.92, 0.92);
			cr.FillPreserve();
			cr.SetSourceRGB(node.highlighted ? 0.2 : 0.6, node.highlighted ? 0.3 : 0.6, node.highlighted ? 0.5 : 0.6);
			cr.Stroke();
			using (Pango.Layout text = CreatePangoLayout(node.name ?? string.Empty))
			{
				text.Width = (int)((r.Width - 8) * Pango.Scale.PangoScale);
				text.Ellipsize = Pango.EllipsizeMode.End;
				text.Alignment = Pango.Alignment.Center;
				int w, h;
				text.GetPixelSize(out w, out h);
				cr.SetSourceRGB(node.highlighted ? 0 : 0.45, node.highlighted ? 0 : 0.45, node.highlighted ? 0 : 0.45);
				cr.MoveTo(r.X + 4, r.Y + (r.Height - h) / 2);
				Pango.CairoHelper.ShowLayout(cr, text);
			}
		}
	}
}
