using System;
using System.Collections.Generic;
using System.Linq;
using Gtk;
using Quasar.Compiler.ModularTransforms;

namespace Quasar.Redshift.GUI.Widgets
{
	/// <summary>
	/// Read-only drawing of a schematic of the loop optimizer: every component is a box labelled
	/// with its name, placed in the column of its depth (the longest chain of wires that leads to
	/// it), and every wire a line from the output side of its source to the input side of its
	/// target. The drawing scrolls when it is larger than the widget.
	/// </summary>
	public class SchematicsViewerWidget : ScrolledWindow
	{
		const int BoxWidth = 140, BoxHeight = 36, ColumnGap = 60, RowGap = 20, Margin = 16;

		readonly DrawingArea area = new DrawingArea();
		readonly Dictionary<Component, Gdk.Rectangle> boxes = new Dictionary<Component, Gdk.Rectangle>();
		Schematics schematics;

		public SchematicsViewerWidget()
		{
			ShadowType = ShadowType.In;
			area.ExposeEvent += Area_ExposeEvent;
			AddWithViewport(area);
			ShowAll();
		}

		/// <summary>
		/// The schematic shown; null shows nothing.
		/// </summary>
		public Schematics Schematics
		{
			get { return schematics; }
			set
			{
				schematics = value;
				Layout();
				area.QueueDraw();
			}
		}

		void Layout()
		{
			boxes.Clear();
			if (schematics == null)
			{
				area.SetSizeRequest(0, 0);
				return;
			}
			var depth = new Dictionary<Component, int>();
			foreach (var c in schematics.components)
				Depth(c, depth, new HashSet<Component>());
			int width = 0, height = 0;
			foreach (var column in schematics.components.GroupBy(c => depth[c]).OrderBy(g => g.Key))
			{
				int row = 0;
				foreach (var c in column.OrderBy(c => c.sequenceIndex))
				{
					var r = new Gdk.Rectangle(Margin + column.Key * (BoxWidth + ColumnGap), Margin + row++ * (BoxHeight + RowGap), BoxWidth, BoxHeight);
					boxes[c] = r;
					width = Math.Max(width, r.Right + Margin);
					height = Math.Max(height, r.Bottom + Margin);
				}
			}
			area.SetSizeRequest(width, height);
		}

		static int Depth(Component c, Dictionary<Component, int> depth, HashSet<Component> visiting)
		{
			int d;
			if (depth.TryGetValue(c, out d))
				return d;
			// A cycle of wires is cut where it closes.
			if (!visiting.Add(c))
				return 0;
			d = 0;
			foreach (var w in c.inputWires)
				if (w.start?.component != null)
					d = Math.Max(d, Depth(w.start.component, depth, visiting) + 1);
			visiting.Remove(c);
			return depth[c] = d;
		}

		void Area_ExposeEvent(object o, ExposeEventArgs args)
		{
			if (schematics == null)
				return;
			using (var cr = Gdk.CairoHelper.Create(area.GdkWindow))
			{
				cr.LineWidth = 1;
				cr.SetSourceRGB(0.4, 0.4, 0.4);
				foreach (var w in schematics.wires)
				{
					Gdk.Rectangle a, b;
					if (w.start?.component == null || w.end?.component == null ||
						!boxes.TryGetValue(w.start.component, out a) || !boxes.TryGetValue(w.end.component, out b))
						continue;
					double x0 = a.Right, y0 = a.Y + a.Height / 2.0, x1 = b.X, y1 = b.Y + b.Height / 2.0;
					cr.MoveTo(x0, y0);
					cr.CurveTo((x0 + x1) / 2, y0, (x0 + x1) / 2, y1, x1, y1);
					cr.Stroke();
				}
				foreach (var pair in boxes)
				{
					var r = pair.Value;
					cr.Rectangle(r.X + 0.5, r.Y + 0.5, r.Width, r.Height);
					cr.SetSourceRGB(0.93, 0.95, 1.0);
					cr.FillPreserve();
					cr.SetSourceRGB(0.2, 0.3, 0.6);
					cr.Stroke();
					using (var layout = area.CreatePangoLayout(pair.Key.name))
					{
						layout.Width = (r.Width - 8) * (int)Pango.Scale.PangoScale;
						layout.Ellipsize = Pango.EllipsizeMode.End;
						int tw, th;
						layout.GetPixelSize(out tw, out th);
						cr.MoveTo(r.X + 4, r.Y + (r.Height - th) / 2.0);
						cr.SetSourceRGB(0, 0, 0);
						Pango.CairoHelper.ShowLayout(cr, layout);
					}
				}
			}
		}
	}
}
