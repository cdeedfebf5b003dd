/*
 * Hosts a Plot inside a GTK box and draws it through a Cairo or OpenGL child surface, with mouse
 * tools layered on top. The Renderer setter builds that child with Paint as its draw callback.
 * Mouse handlers on the child and key handlers on the top-level window are attached once the
 * widget is realized, and detached when the renderer changes or the widget is destroyed. A context
 * menu switches between the select, zoom-in and zoom-out tools, picks the renderer, and saves or
 * exports the plot. Selection runs through HitTest and fires the plot's select event, while
 * zoom-in drags a rectangle whose corners are mapped back to data coordinates to set the axis
 * ranges.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.GUI;
using Quasar.Runtime.GUI.Drawing;
using Cairo;
using Gdk;
using Gtk;
using Mono.Unix;

namespace Quasar.Runtime.GUI.Widgets
{
	/// <summary>
	/// A plotting widget that displays plots.
	/// </summary>
	public class PlotWidget : HBox
	{
		#region Properties

		/// <summary>
		/// Reference counted: the constructor calls Addref and OnDestroyed calls the matching
		/// Release.
		/// </summary>
		public Plot Plot;

		/// <summary>
		/// The drawing surface widget, rebuilt on every renderer change; it is null only until the
		/// constructor first sets Renderer.
		/// </summary>
		private Widget child;

		// The window whose key events are currently hooked; null when none are hooked.
		private Gtk.Window keyWindow;

		/// <summary>
		/// Gets or sets the renderer type.
		/// </summary>
		/// <value>The renderer.</value>
		public RendererTypes Renderer
		{
			get
			{
				return this.renderer;
			}
			set
			{
				// The child null check lets the constructor's first assignment build a surface
				// even when renderer already holds the requested value.
				if(this.renderer == value && this.child != null) return;
				
				if(this.child != null)
				{
					this.Remove(this.child);
					// Handlers are detached before the old child is destroyed, so neither it nor
					// the hooked window keeps calling into this widget.
					this.UnregisterHandlers();
					this.child.Destroy();
				}
				this.renderer = value;
				switch(value)
				{
				case Quasar.Runtime.GUI.Drawing.RendererTypes.Cairo:
					this.child = CairoDrawingSurface2D.CreateWidget(this.Paint);
					// The menu items are still null during construction, hence the checks. Setting
					// Active raises the item's Activated handler, which re-enters this setter.
					// Because renderer and child are already set, that call returns early at the
					// first line.
					if(this.mnuRendererCairo != null && !this.mnuRendererCairo.Active)
						this.mnuRendererCairo.Active = true;
					break;
				case Quasar.Runtime.GUI.Drawing.RendererTypes.OpenGL:
					this.child = OpenGLDrawingSurface2D.CreateWidget(this.Paint,false);
					if(this.mnuRendererOpenGL != null && !this.mnuRendererOpenGL.Active)
						this.mnuRendererOpenGL.Active = true;
					break;
				default:
					throw new NotSupportedException(string.Format("Unsupported renderer for plot: '{0}'!", value));
				}

				this.Add(this.child);
				// Before realization there is no top-level window to hook, so OnRealized registers
				// the handlers instead.
				if(this.IsRealized)
					this.RegisterHandlers();

				// The popup delegate is attached to each new child, because the previous child and
				// its hook are gone.
				ContextMenuHelper.Add(child, delegate
				{
					this.contextMenu.Popup();
					this.contextMenu.ShowAll();
				});

				this.child.Show();
			}
		}

		Menu contextMenu;
		public Menu ContextMenu
		{
			get { return contextMenu; }
		}

		private RendererTypes renderer;
		RadioAction SelectToolAction;
		RadioAction ZoomInToolAction;
		RadioAction ZoomOutToolAction;
		Gtk.Action SelectRendererAction;
		Gtk.Action SaveAsAction;
		Gtk.Action ExportAsCSVAction;
		RadioMenuItem mnuRendererCairo, mnuRendererOpenGL;
		/// <summary>
		/// Pixel coordinates of the drag start (XY1) and the current pointer (XY2); Paint draws
		/// them as a dashed box while zoomRectangleVisible is true.
		/// </summary>
		private bool zoomRectangleVisible;
		private Cairo.PointD zoomRectangleXY1, zoomRectangleXY2;
		/// <summary>
		/// The axis ranges are captured the first time zoom-in is chosen, and zoom-out restores
		/// them. The flag is never cleared, so repeated zooms keep the first captured ranges.
		/// </summary>
		private bool defaultRangeSet;
		double? defaultRangeXmin;
		double? defaultRangeXmax;
		double? defaultRangeYmin;
		double? defaultRangeYmax;

		#endregion

		public PlotWidget(RendererTypes rendererType = RendererTypes.Cairo) : this(new Plot(), rendererType)
		{
			// Only this constructor, which creates its own Plot, records the widget as the plot's
			// control.
			Plot.control = this;
		}

		public PlotWidget(Plot plot, RendererTypes rendererType = RendererTypes.Cairo)
		{
			Plot = plot;
			// Balanced by Release in OnDestroyed.
			Plot.Addref();
			Destroyed += OnDestroyed;
			Realized += OnRealized;
			// Builds the child surface now; the renderer radio items are created further down and
			// synced with renderer there.
			Renderer= rendererType;

			IconFactory factory = new IconFactory();
			factory.Add("Icon.Export.Table.png", new Gtk.IconSet(RuntimeSystem.Resources.GetIcon("Icon.Export.Table.png")));
			factory.Add("Icon.Zoom.In.png", new Gtk.IconSet(RuntimeSystem.Resources.GetIcon("Icon.Zoom.In.png")));
			factory.Add("Icon.Zoom.Out.png", new Gtk.IconSet(RuntimeSystem.Resources.GetIcon("Icon.Zoom.Out.png")));
			factory.AddDefault();

			// On each map, the theme's text, background and base colors are copied into the plot
			// so it matches the surrounding GTK style.
			Mapped += (a,b) => {
				plot.foregroundColor = CairoExtensions.GdkColorToCairoColor(Style.TextColors[0]);
				plot.backgroundColor = CairoExtensions.GdkColorToCairoColor(Style.Backgrounds[0]);
				plot.plotBackgroundColor = CairoExtensions.GdkColorToCairoColor(Style.BaseColors[0]);
			};

			SelectToolAction = new RadioAction("Select", Catalog.GetString("Select"), null, Stock.Index, 0);
			SelectToolAction.Active = true;
			ZoomInToolAction = new RadioAction("Zoom in", Catalog.GetString("Zoom in region"), null, "Icon.Zoom.In.png", 1);
			ZoomOutToolAction = new RadioAction("Zoom out", Catalog.GetString("Zoom out"), null, "Icon.Zoom.Out.png", 2);
			// Joining one group makes the three tools mutually exclusive; the values 0, 1 and 2
			// tell them apart.
			ZoomInToolAction.JoinGroupExt(SelectToolAction);
			ZoomOutToolAction.JoinGroupExt(SelectToolAction);
			SelectRendererAction = new Gtk.Action("Renderer", Catalog.GetString("Renderer"), null, null);
			SaveAsAction = new Gtk.Action("Save as", Catalog.GetString("Save as..."), null, Stock.SaveAs);
			ExportAsCSVAction = new Gtk.Action("Export as CSV", Catalog.GetString("Export as CSV..."), null, "Icon.Export.Table.png");
			SelectToolAction.Activated += SelectToolAction_Activated;
			ZoomInToolAction.Activated += ZoomInToolAction_Activated;
			ZoomOutToolAction.Activated += ZoomOutToolAction_Activated;
			contextMenu = new Menu();
			contextMenu.Append(SelectToolAction.CreateMenuItemWithIcon(PositionType.Left));
			contextMenu.Append(ZoomInToolAction.CreateMenuItemWithIcon(PositionType.Left));
			contextMenu.Append(ZoomOutToolAction.CreateMenuItemWithIcon(PositionType.Left));
			contextMenu.AppendSeparator();
			var mnuRenderer = (MenuItem)SelectRendererAction.CreateMenuItem();
			contextMenu.Append(mnuRenderer);
			contextMenu.Append(ExportAsCSVAction.CreateMenuItem());
			contextMenu.Append(SaveAsAction.CreateMenuItem());
			mnuRenderer.Submenu = new Menu();
			mnuRendererCairo = ((Menu)mnuRenderer.Submenu).AppendRadioMenuItem("Cairo 2D (software renderer)");
			mnuRendererOpenGL = ((Menu)mnuRenderer.Submenu).AppendRadioMenuItem("OpenGL (hardware accelerated)");
			((Menu)mnuRenderer.Submenu).ShowAll();
			mnuRendererCairo.Active = renderer == Quasar.Runtime.GUI.Drawing.RendererTypes.Cairo;
			mnuRendererOpenGL.Active = renderer == Quasar.Runtime.GUI.Drawing.RendererTypes.OpenGL;
			// Radio items raise Activated when turned off as well as on; the Active check reacts
			// only to the item being selected.
			mnuRendererCairo.Activated += (a,b) => {
				if(mnuRendererCairo.Active) Renderer = Quasar.Runtime.GUI.Drawing.RendererTypes.Cairo;
			};
			mnuRendererOpenGL.Activated += (a,b) => {
				if(mnuRendererOpenGL.Active) Renderer = Quasar.Runtime.GUI.Drawing.RendererTypes.OpenGL;
			};

			SaveAsAction.Activated += SaveAsAction_Activated;
			ExportAsCSVAction.Activated += ExportAsCSVAction_Activated;
		}

		void SelectToolAction_Activated(object sender, EventArgs e)
		{
			child.GdkWindow.Cursor = new Gdk.Cursor (CursorType.Arrow);
		}
		
		void ZoomOutToolAction_Activated(object sender, EventArgs e)
		{
			child.GdkWindow.Cursor = new Gdk.Cursor(CursorType.Arrow);
			
			// Restores the captured ranges; these are still null if zoom-in was never chosen.
			// Activating the select tool afterwards makes zoom-out a one-shot action.
			Plot.xaxis.range.min = defaultRangeXmin;
			Plot.xaxis.range.max = defaultRangeXmax;
			Plot.yaxis.range.min = defaultRangeYmin;
			Plot.yaxis.range.max = defaultRangeYmax;
			this.child.QueueDraw();
			SelectToolAction.Activate();
		}

		void ZoomInToolAction_Activated(object sender, EventArgs e)
		{
			child.GdkWindow.Cursor = new Gdk.Cursor(CursorType.Crosshair);
			// Only the first zoom-in records ranges, so zooming again inside a zoomed view does
			// not overwrite the original view.
			if(!defaultRangeSet)
			{
				this.defaultRangeXmin = Plot.xaxis.range.min;
				this.defaultRangeXmax = Plot.xaxis.range.max;
				this.defaultRangeYmin = Plot.yaxis.range.min;
				this.defaultRangeYmax = Plot.yaxis.range.max;
				defaultRangeSet = true;
			}		
		}

		/// <summary>
		/// Handles the realized event.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event arguments.</param>
		void OnRealized(object sender, EventArgs e)
		{
			RegisterHandlers();
		}

		/// <summary>
		/// Handles the destroyed event.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event parameters.</param>
		void OnDestroyed(object sender, EventArgs e)
		{
			UnregisterHandlers();
			// Releases the reference taken in the constructor before the child surface is
			// disposed.
			Plot.Release();
			child.Dispose();
		}

		/// <summary>
		/// Registers the handlers.
		/// </summary>
		private void RegisterHandlers()
		{
			child.ButtonPressEvent += Child_ButtonPressEvent;
			child.MotionNotifyEvent += Child_MotionNotifyEvent;
			child.ButtonReleaseEvent += Child_ButtonReleaseEvent;
			// Key events come from the top-level window, so they arrive whichever widget in it has
			// focus. keyWindow is stored so that unregistering detaches from that same window.
			keyWindow = GetParentWindow();
			keyWindow.KeyPressEvent += Child_KeyPressEvent;
			keyWindow.KeyReleaseEvent += Child_KeyReleaseEvent;
		}

		/// <summary>
		/// Unregisters the handlers.
		/// </summary>
		private void UnregisterHandlers()
		{
			child.ButtonPressEvent -= Child_ButtonPressEvent;
			child.MotionNotifyEvent -= Child_MotionNotifyEvent;
			child.ButtonReleaseEvent -= Child_ButtonReleaseEvent;
			// keyWindow is null when the handlers were never registered, for example when the
			// renderer changes before realization.
			if(keyWindow != null)
			{
				keyWindow.KeyPressEvent -= Child_KeyPressEvent;
				keyWindow.KeyReleaseEvent -= Child_KeyReleaseEvent;
				keyWindow = null;
			}
		}

		/// <summary>
		/// Adds a marker at the specified position or removes a marker
		/// if there already was one.
		/// </summary>
		/// <param name="eventX">Event X.</param>
		/// <param name="eventY">Event Y.</param>
		private void AddPointMarker(double eventX, double eventY, Gdk.ModifierType eventState)
		{
			double resultX, resultY;
			Plot.Serie resultSerie;
			
			if(HitTest(eventX, eventY, out resultX, out resultY, out resultSerie, 400.0))
			{  
				// Shift extends the selection; without it, earlier markers and series selection
				// are cleared first.
				if(((int)eventState & (int)Gdk.ModifierType.ShiftMask) == 0)
				{
					this.ClearSelection();
				}
				
				// Pie hits get no marker, because HitTest returns the raw pixel position for them
				// rather than data coordinates.
				if(resultSerie.Type != Plot.PlotTypes.PieChart)
				{
					this.Plot.pointMarkers.Add(new Plot.PointMarker
					    {
						    coords = new Cairo.PointD(resultX, resultY),
						    color = System.Drawing.Color.Black,
						    marker = Plot.MarkerTypes.Circle
					    });
				}
				resultSerie.Selected = true;
				
				// Passes data coordinates for point series and pixel coordinates for a pie hit,
				// along with the hit series.
				this.Plot.on_select_point.fire((QValue)resultX, (QValue)resultY, (QValue)(QObject)resultSerie);
						
				this.child.QueueDraw();
			}
			else 
			{
				// A miss with Shift held keeps the current selection; without Shift it clears it.
				if(((int)eventState & (int)Gdk.ModifierType.ShiftMask) == 0)
				{
					this.ClearSelection();
					this.child.QueueDraw();
				}
			}
		}
		
		private void ClearSelection()
		{
			this.Plot.pointMarkers.Clear();
			foreach(var serie in this.Plot.Series)
			{
				serie.Selected = false;
			}
		}

		/// <summary>
		/// Handles MotionNotifyEvent.
		/// </summary>
		/// <param name="o">The drawing area.</param>
		/// <param name="args">Arguments.</param>
		private void Child_MotionNotifyEvent(object o, MotionNotifyEventArgs args)
		{
			// Motion is handled only while the left button is held.
			if(((int)args.Event.State & (int)Gdk.ModifierType.Button1Mask) == 0) return;
			if(SelectToolAction.Active)
			{
				// Each drag step repeats the hit test. Without Shift the selection is replaced
				// each time, so the marker follows the pointer; with Shift the hits accumulate.
				this.AddPointMarker(args.Event.X, args.Event.Y, args.Event.State);
			}
			else if(ZoomInToolAction.Active)
			{
				if(!this.zoomRectangleVisible) return;
				this.zoomRectangleXY2 = new Cairo.PointD(args.Event.X, args.Event.Y);
				this.child.QueueDraw();
			} 
		}

		/// <summary>
		/// Handles ButtonPressEvent.
		/// </summary>
		/// <param name="o">The drawing area.</param>
		/// <param name="args">Arguments.</param>
		private void Child_ButtonPressEvent(object o, ButtonPressEventArgs args)
		{
			if(args.Event.Button == 1)
			{
				if(SelectToolAction.Active)
				{
					this.AddPointMarker(args.Event.X, args.Event.Y, args.Event.State);
				}
				else if(ZoomInToolAction.Active)
				{
					this.zoomRectangleVisible = true;
					// Both corners start at the press point, so the rectangle is empty until
					// motion moves XY2.
					this.zoomRectangleXY1 = this.zoomRectangleXY2 = new Cairo.PointD(args.Event.X, args.Event.Y);
					this.child.QueueDraw();
				}
			}
		}
		
		/// <summary>
		/// Handles ButtonReleaseEvent.
		/// </summary>
		/// <param name="o">the drawing area.</param>
		/// <param name="args">Arguments.</param>
		private void Child_ButtonReleaseEvent(object o, ButtonReleaseEventArgs args)
		{
			if(args.Event.Button == 1 && ZoomInToolAction.Active)
			{
				this.zoomRectangleVisible = false;
				this.child.QueueDraw();
				
				// Find coordinate functions
				Plot.Range xRange = Plot.ComputeXRange();
				Plot.Range yRange = Plot.ComputeYRange();
				Plot.Function xCoordFunc, yCoordFunc;
				this.Plot.GetInvCoordFunctions(xRange, yRange, out xCoordFunc, out yCoordFunc);
				
				// Min and Max make the drag direction irrelevant: dragging from pixel x 300 to 100
				// maps 100 to xMin and 300 to xMax through the inverse coordinate function.
				double xMin = xCoordFunc.Invoke(Math.Min(this.zoomRectangleXY1.X, this.zoomRectangleXY2.X));
				double xMax = xCoordFunc.Invoke(Math.Max(this.zoomRectangleXY1.X, this.zoomRectangleXY2.X));
				double yMin = yCoordFunc.Invoke(Math.Min(this.zoomRectangleXY1.Y, this.zoomRectangleXY2.Y));
				double yMax = yCoordFunc.Invoke(Math.Max(this.zoomRectangleXY1.Y, this.zoomRectangleXY2.Y));
				
				// Set ranges
				this.Plot.xaxis.range.min = xMin; this.Plot.xaxis.range.max = xMax;
				this.Plot.yaxis.range.min = yMax; this.Plot.yaxis.range.max = yMin;
				
				this.child.QueueDraw();
			}
		}
		
		/// <summary>
		/// Function to handle KeyReleaseEvent.
		/// Fires the on_key_release Event with the pressed keys in a KeyEvent instance.
		/// </summary>
		/// <param name="o">Triggered Widget.</param>
		/// <param name="args">Release Event Arguments.</param>
		private void Child_KeyReleaseEvent(object o, KeyReleaseEventArgs args)
		{
			if(this.Plot.on_key_release == null) return;
			this.Plot.on_key_release.fire((QValue)(QObject)new KeyEvent(args.Event.Key, args.Event.State));
		}

		/// <summary>
		/// Function to handle KeyPressEvent.
		/// Fires the on_key_press Event with the pressed keys in a KeyEvent instance.
		/// </summary>
		/// <param name="o">Triggered Widget.</param>
		/// <param name="args">Press Event Arguments.</param>
		private void Child_KeyPressEvent(object o, KeyPressEventArgs args)
		{
			if(this.Plot.on_key_press == null) return;
			this.Plot.on_key_press.fire((QValue)(QObject)new KeyEvent(args.Event.Key, args.Event.State));
		}
		
		/// <summary>
		/// Lazily yields running totals: 1, 2, 1 gives 1, 3, 4.
		/// </summary>
		private static IEnumerable<double> CumulativeSum(IEnumerable<double> sequence)
		{
			double sum = 0;
			foreach(var item in sequence)
			{
				sum += item;
				yield return sum;
			}
		}
		
		/// <summary>
		/// Find the data point (in normalized coordinates from 0 to 1) that
		/// is nearest to the given hit coordinates.
		/// </summary>
		/// <remarks>
		/// This method only works correctly for non-logarithmic axes.
		/// </remarks>
		private bool HitTest(double hitX, double hitY, out double resultX, out double resultY, out Plot.Serie resultSerie, double thresholdPixels)
		{
			// Find coordinate functions
			Plot.Range xRange = Plot.ComputeXRange();
			Plot.Range yRange = Plot.ComputeYRange();
			Plot.Function xCoordFunc, yCoordFunc;
			this.Plot.GetCoordFunctions(xRange, yRange, out xCoordFunc, out yCoordFunc);

			// The threshold is compared with squared distances, so the 400 passed by
			// AddPointMarker accepts points closer than 20 pixels. The comparison is strict, and
			// the nearest point found so far wins.
			double distMinSqr = thresholdPixels;
			resultX = resultY = 0.0;
			resultSerie = null;

			double[] pieChartSerieCumulativeSumArray = null;
			// Totals are taken over yvals[0] of every series, in Series order, so a pie series'
			// index in Series is also its slice index in this array.
			if(this.Plot.Series.Any(serie => serie.Type == Plot.PlotTypes.PieChart))
			{
			    pieChartSerieCumulativeSumArray = 
					CumulativeSum(this.Plot.Series.Select(_serie => _serie.yvals[0])).ToArray();
			}

			foreach (var serie in this.Plot.Series) 
			{
				switch (serie.Type)
				{
				case Plot.PlotTypes.Curve:
				case Plot.PlotTypes.Scatter:
				case Plot.PlotTypes.Bar:
					for(int i = 0; i < serie.xvals.Length; i++)
					{
						// Data points are mapped to canvas pixels with the forward coordinate
						// functions and compared with the hit position in pixels.
						double canvasX = xCoordFunc.Invoke(serie.xvals[i]);
						double canvasY = yCoordFunc.Invoke(serie.yvals[i]);

						double distSqr = (canvasX - hitX) * (canvasX - hitX) +
									     (canvasY - hitY) * (canvasY - hitY);
						
						if(distSqr < distMinSqr)
						{
							distMinSqr = distSqr;
							resultX = serie.xvals[i];
							resultY = serie.yvals[i];
							resultSerie = serie;
						}
					}
					break;
				case Plot.PlotTypes.PieChart:
					
					int serieCurrentIndex = this.Plot.Series.IndexOf(serie);
					Cairo.Rectangle plotArea = this.Plot.PlotArea;
						
					// The pie occupies a square of side min(width, height), centered in PlotArea,
					// and the hit is scaled so that the circle edge lies at radius 1. For a
					// 400×200 area at (0,0), the square starts at x = 100, and a hit at (200,100)
					// maps to the center (0,0).
					double diameter = Math.Min(plotArea.Width, plotArea.Height);
					plotArea = new Cairo.Rectangle( plotArea.X + 0.5 * (plotArea.Width - diameter), 
					                           plotArea.Y + 0.5 * (plotArea.Height - diameter), 
					                           diameter, diameter);						
					double relativeX = (hitX - plotArea.X - 0.5 * plotArea.Width) / (0.5 * plotArea.Width);
					double relativeY = (hitY - plotArea.Y - 0.5 * plotArea.Height) / (0.5 * plotArea.Height);

					bool hitResult = relativeX * relativeX + relativeY * relativeY <= 1.0;

					if (hitResult) 
					{
						// piechart area hit test:
						double angle = Math2.Periodize(
							Math.Atan2 (relativeY, relativeX) / (2.0 * Math.PI), 1.0);
						// Slice bounds are fractions of the grand total: with totals 1, 3, 4, the
						// series at index 1 spans 0.25 to 0.75 of a turn.
						double loAngle = serieCurrentIndex == 0 
							? 0 
							: pieChartSerieCumulativeSumArray[serieCurrentIndex - 1] 
							                    / pieChartSerieCumulativeSumArray[pieChartSerieCumulativeSumArray.Length-1];
						double hiAngle = pieChartSerieCumulativeSumArray[serieCurrentIndex] 
							/ pieChartSerieCumulativeSumArray[pieChartSerieCumulativeSumArray.Length-1];

						if (loAngle <= angle && angle <= hiAngle) 
						{
							// Distance zero beats any threshold, and no later point series can
							// replace it, because a squared distance is never below zero.
							distMinSqr = 0;
							resultX = hitX;
							resultY = hitY;
							resultSerie = serie;
						}
					}
					break;
				}
			}
			// True only when some point or slice came within the threshold.
			return distMinSqr < thresholdPixels;
		}

		/// <summary>
		/// Gets the parent window that contains this Plot Widget.
		/// </summary>
		/// <returns>The first window or dialog that contains this widget; <code>null</code> if
		/// there is no parent window.</returns>
		private Gtk.Window GetParentWindow()
		{
			// Walks up to the root widget; the result is null when the root is not a Window.
			var widget = (Widget)this;
			while(widget.Parent != null)
				widget = widget.Parent;
			return widget as Gtk.Window;
		}

		private void Paint(DrawingSurface2D surface, Cairo.Rectangle rect)
		{
			this.Plot.Paint(surface, rect);

			// The zoom box is drawn after the plot so that it appears on top.
			if(this.zoomRectangleVisible)
			{
				surface.PenColor = new Cairo.Color(0.5, 0.5, 0.5);
				surface.PenDashStyle = DashStyles.Dash;
				surface.PenWidth = 1.0;
				surface.DrawRectangle(CairoExtensions.FromLTRB(zoomRectangleXY1.X, zoomRectangleXY1.Y, zoomRectangleXY2.X, zoomRectangleXY2.Y));
			}
		}

		/// <summary>
		/// Update this instance.
		/// </summary>
		public void Update()
		{
			// Schedules a redraw, and does nothing while no surface exists.
			if(this.child == null)
				return;

			this.child.QueueDraw();
		}

		void SaveAsAction_Activated(object sender, EventArgs e)
		{
			FileFilter pngFilter = new FileFilter();
			pngFilter.AddPattern("*.png");
			pngFilter.Name = Catalog.GetString("Portable network graphics (*.png)");

			FileFilter epsFilter = new FileFilter();
			epsFilter.AddPattern("*.eps");
			epsFilter.Name = Catalog.GetString("Encapsulated postscript (*.eps)");

			FileFilter pdfFilter = new FileFilter();
			pdfFilter.AddPattern("*.pdf");
			pdfFilter.Name = Catalog.GetString("Portable document format (*.pdf)");

			FileFilter psFilter = new FileFilter();
			psFilter.AddPattern("*.ps");
			psFilter.Name = Catalog.GetString("Postscript (*.ps)");

			FileFilter svgFilter = new FileFilter();
			svgFilter.AddPattern("*.svg");
			svgFilter.Name = Catalog.GetString("Scalable vector graphics (*.svg)");
			
			FileFilter qfigFilter = new FileFilter();
			qfigFilter.AddPattern("*.qfig");
			qfigFilter.Name = Catalog.GetString("Quasar figure file (*.qfig)");			
			
			FileFilter[] filters = new FileFilter[] { pngFilter, epsFilter, pdfFilter, psFilter, svgFilter, qfigFilter};

			string filepath = null;
			// filepath goes in as null and is filled in by the dialog; .png is the default
			// extension. Save errors are reported with the file name and message instead of
			// propagating.
			if(RuntimeSystem.ShowSaveFileDialog(Catalog.GetString("Save Image"), filters, ".png", ref filepath, this.GetParentWindow()))
			{
				try
				{
					this.Plot.save(filepath);
				}
				catch(Exception ex)
				{
					RuntimeSystem.ShowErrorMsg(string.Format(Catalog.GetString("An error occurred wile saving \"{0}\"!"), System.IO.Path.GetFileName(filepath)), ex.Message);
				}
			}
		}

		void ExportAsCSVAction_Activated(object sender, EventArgs e)
		{
			string filename = null;
			FileFilter csvFilter = new FileFilter();
			csvFilter.Name = "Comma separated value files (*.csv)";
			csvFilter.AddPattern("*.csv");
			// Same flow as saving, with a single CSV filter and Plot.save_csv doing the export.
			if(RuntimeSystem.ShowSaveFileDialog(Catalog.GetString("Export as CSV"), new FileFilter[] { csvFilter }, ".csv", ref filename, this.GetParentWindow()))
			{
				try
				{
					this.Plot.save_csv(filename);
				}
				catch(Exception ex)
				{
					RuntimeSystem.ShowErrorMsg(string.Format(Catalog.GetString("An error occurred wile exporting \"{0}\"!"), System.IO.Path.GetFileName(filename)), ex.Message);
				}
			}
		}
	}
}
