/*
 * Hosts a GTK Table whose cells each hold one output widget (image viewer, plot, text view,
 * vector-layer drawing area or OpenGL display), and exposes script-callable functions that fill
 * the currently selected cell. subplot sizes the children and childrenAspect grids and sets
 * gridPosX and gridPosY. Each drawing call then reuses the widget already in that cell if it has
 * the right type, or clears the cell and attaches a new one through SetCurrentCell. Aspect ratios
 * are kept as nullable values and applied as parent-window geometry hints, either at once if the
 * table is realized or later from the Mapped handler. sync_framerate paces repeated imshow updates
 * and is passed on to OpenGL displays.
 */
using System;
using System.ComponentModel;
using System.Linq;
using OpenTK;
using Gtk;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Runtime.GUI;
using Quasar.Runtime.GUI.Drawing;
using Quasar.UI.OpenGL;
using Quasar.GUI;

using Quasar.Computations.Runtime;


namespace Quasar.UI.Win.Controls
{
    /// <summary>
    /// A display control that can be used for showing plots, images or printing text.
    /// </summary>    
    [QObject.ClassVisibleAttribute("qdisplay")]
    [Category("User interfaces")]
    [Description("A display control that can be used for showing plots, images or printing text.")]
    public class Display : Control
    {
        /// <summary>
        /// The GTK table holding one child per cell; it is also the widget this control exposes.
        /// </summary>
        protected Table table = null;
        /// <summary>
        /// Column (X) and row (Y) of the cell the next drawing call targets, set by subplot as
        /// position % cols and position / cols.
        /// </summary>
        protected int gridPosX = 0, gridPosY = 0;

        /// <summary>
        /// Indexed [column, row] to match gridPosX and gridPosY; a null entry is an empty cell. It
        /// starts as 1x1, so drawing works without calling subplot.
        /// </summary>
        protected Widget[,] children = new Widget[1, 1];
        /// <summary>
        /// Per-cell aspect ratio kept parallel to children and reallocated with it; null means no
        /// aspect hint for that cell.
        /// </summary>
        protected double?[,] childrenAspect = new double?[1, 1];

        /// <summary>
        /// Aspect ratio of the whole table; null means unconstrained, and set_aspect maps 0 to
        /// null.
        /// </summary>
        protected double? aspect = null;

        /// <summary>
        /// Frames per second used to pace imshow updates; 0, the initial value, disables pacing.
        /// </summary>
        protected double synchronizationFrameRate;

        /// <summary>
        /// Returned by both AutoExpand and AutoFill.
        /// </summary>
        protected bool autoFill;

        /// <summary>
        /// Initializes a new display
        /// </summary>
        public Display() : this(true, true) { }

        /// <summary>
        /// Initializes a new display
        /// </summary>
        /// <param name="autoFill"></param>
        /// <param name="homogeneous"></param>
        public Display(bool autoFill, bool homogeneous)
        {
            // Starts with a single cell; homogeneous makes all cells the same size.
            this.table = new Table(1, 1, homogeneous);
            // Geometry hints need a parent window, so aspects set before realization are applied
            // here once the table is mapped.
            this.table.Mapped += new EventHandler(table_Mapped);
            this.table.Show();

            OnWidgetCreated(this.table);
            
            this.autoFill = autoFill;
        }

        /// <summary>
        /// Reapplies the table aspect and every occupied cell's aspect when the table is mapped,
        /// because set_aspect and set_subplot_aspect skip the hint while the table is not realized.
        /// </summary>
        void table_Mapped(object sender, EventArgs e)
        {            
            if (aspect.HasValue)
            {
                this.UpdateAspect();
            }

            for (int i = 0; i < children.GetLength(0); i++)
            {
                for (int j = 0; j < children.GetLength(1); j++)
                {
                    // Empty cells are skipped because UpdateSubplotAspect passes the child widget
                    // itself to SetGeometryHints.
                    if (children[i, j] != null && childrenAspect[i, j].HasValue)
                    {
                        UpdateSubplotAspect(i, j);
                    }
                }
            }
        }

        public override Widget Widget
        {
            get
            {
                return table;
            }
        }

        /// <summary>
        /// Shows the table and each non-null child; image viewers get Show rather than ShowAll, so
        /// only the viewer widget itself is shown by this call.
        /// </summary>
        public override void Show()
        {
            this.table.Show();
            foreach (Widget widget in children)
            {
                if (widget == null)
                    continue;

                Quasar.Runtime.GUI.ImageViewer.ImageViewerWidget imWidget = widget as Quasar.Runtime.GUI.ImageViewer.ImageViewerWidget;
                if (imWidget == null)
                    widget.ShowAll();
                else
                    imWidget.Show();
            }
        }

        /// <summary>
        /// Sets the aspect ratio for this display
        /// </summary>
        /// <param name="aspect"></param>
        [Description("Function: qdisplay.set_aspect\n\nSets the aspect ratio for this display\n\n:function [] = qdisplay.set_aspect(aspect)")]
        [QObject.MemberVisibleAttribute(callOnMainThread = true)]
        public void set_aspect(double aspect)
        {           
            // Zero clears the constraint: set_aspect(1.5) stores 1.5, while set_aspect(0) stores
            // null and get_aspect then returns 0.
            if (aspect == 0.0D)
                this.aspect = null;
            else
                this.aspect = aspect;

            // Before realization only the value is stored, and table_Mapped applies it later.
            if (table.IsRealized)
                this.UpdateAspect();
        }

        [QObject.MemberVisibleAttribute]
        public double get_aspect()
        {
            // Null maps back to 0, mirroring set_aspect.
            return this.aspect ?? 0.0D;
        }

        [Description("Function: qdisplay.set_subplot_aspect\n\nSets the aspect ratio of an individual subplot\n\n:function [] = qdisplay.set_subplot_aspect(aspect)")]
        [QObject.MemberVisibleAttribute(callOnMainThread = true)]
        public void set_subplot_aspect(double aspect)
        {
            // Applies to the cell chosen by the last subplot call; 0 removes that cell's hint.
            if (aspect == 0.0D)
                childrenAspect[gridPosX, gridPosY] = null;
            else
                childrenAspect[gridPosX, gridPosY] = aspect;

            // If the table is not realized or the cell is empty, only the stored value changes;
            // table_Mapped applies it when the table is mapped and the cell is occupied.
            if (table.IsRealized && children[gridPosX, gridPosY] != null)
                UpdateSubplotAspect(gridPosX, gridPosY);
        }

        /// <summary>
        /// Sets equal minimum and maximum aspect on the parent window for the table, which locks
        /// width/height to the stored ratio; with no aspect the hint flags are 0, so no aspect hint
        /// is in effect.
        /// </summary>
        private void UpdateAspect()
        {
            Gdk.Geometry geo = new Gdk.Geometry();
            geo.MinAspect = aspect ?? 0.0D;
            geo.MaxAspect = geo.MinAspect;
            this.GetParentWindow().SetGeometryHints(table, geo, aspect.HasValue ? Gdk.WindowHints.Aspect : (Gdk.WindowHints)0);
        }

        /// <summary>
        /// Same as UpdateAspect but for the child at [col, row]; both callers check that this child
        /// is non-null first.
        /// </summary>
        private void UpdateSubplotAspect(int col, int row)
        {
            Gdk.Geometry geo = new Gdk.Geometry();
            geo.MinAspect = childrenAspect[col,row] ?? 0.0D;
            geo.MaxAspect = geo.MinAspect;
            this.GetParentWindow().SetGeometryHints(children[col, row], geo, childrenAspect[col, row].HasValue ? Gdk.WindowHints.Aspect : (Gdk.WindowHints)0);
        }

        [QObject.MemberVisibleAttribute(callOnMainThread = true)]
        [Description("Function: qdisplay.set_subplot_size\n\nSets the size of the currently selected subplot\n\n:function [] = qdisplay.set_subplot_size(size : vec(2))\n\nParameters:\nsize - a vector of length 2 [width, height]")]
        public void set_subplot_size(Quasar.Computations.Math.Matrix size)
        {
            // Any matrix with exactly two elements is accepted and read as [width, height].
            if (size.numel != 2)
                throw new ArgumentException("set_subplot_size: size should be a vector of length 2");

            Gtk.Widget child = children[gridPosX, gridPosY];

            // An empty cell ignores the request.
            if (child != null)
            {
                int width = (int)size[0];
                int height = (int)size[1];
                // Values are truncated to int before becoming the GTK size request, e.g. [320.7,
                // 240.2] gives 320x240.
                child.SetSizeRequest((int)size[0], (int)size[1]);
            }
        }

        /// <summary>
        /// Shows an image in the current cell with intensities scaled from [minVal, maxVal],
        /// reusing an existing image viewer so repeated calls update it in place. Returns the
        /// viewer's controller with its reference count raised, or null if it has none.
        /// </summary>
        private ImshowController imshow(Matrix image, double minVal, double maxVal)
        {            
            Matrix copy = image.Copy();           
            
            Quasar.Runtime.GUI.ImageViewer.ImageViewerWidget imageViewerWidget = children[gridPosX, gridPosY] as Quasar.Runtime.GUI.ImageViewer.ImageViewerWidget;
            // An empty cell or a cell holding a different widget type gets a fresh viewer.
            if (imageViewerWidget == null)
            {
                //Clear the cell
                ClearCell(gridPosX, gridPosY);
                
                // Get dimensions of screen
                int monitorId = Gdk.Screen.Default.GetMonitorAtWindow(this.table.RootWindow);
                // The geometry of the monitor showing the table's root window caps the requested
                // size.
                Gdk.Rectangle szeca = Gdk.Screen.Default.GetMonitorGeometry(monitorId);

                imageViewerWidget = new Quasar.Runtime.GUI.ImageViewer.ImageViewerWidget(copy, minVal, maxVal);
                // Requests half the image size plus a margin, at least 200x160, divided by the
                // grid's column and row counts (integer division) and capped at the monitor size.
                // E.g. a 512-row by 640-column image in a 2-column, 1-row grid: width max(320+80,
                // 200)/2 = 200, height max(256+60, 160)/1 = 316.
                imageViewerWidget.SetSizeRequest(System.Math.Min(System.Math.Max(image.dim2 / 2 + 80, 200) / children.GetLength(0), szeca.Width),
                    System.Math.Min(System.Math.Max(image.dim1 / 2 + 60, 160) / children.GetLength(1), szeca.Height));

                SetCurrentCell(imageViewerWidget);
            }
            else
            {
                // With a frame rate set, waits until 1e7/fps ticks (100 ns units) after the
                // viewer's last update and keeps pumping the message loop meanwhile; e.g. 25 fps
                // gives 400000 ticks, i.e. 40 ms.
                if (synchronizationFrameRate > 0.0D)
                {
                    long waitFor = imageViewerWidget.TicksLastUpdate + (long)(1e+7 / synchronizationFrameRate);
                    while (DateTime.UtcNow.Ticks < waitFor)
                    {                        
                        RuntimeSystem.HandleMessageLoop(false);                        
                    }
                }
                else
                {                    
                    // Without pacing, the message loop is still handled once before the image is
                    // replaced.
                    RuntimeSystem.HandleMessageLoop(false);
                }

                imageViewerWidget.Image = copy;
                imageViewerWidget.SetManualIntensityRange(minVal, maxVal);
            }

            // Makes this viewer the active image display and clears the active plot, which plot
            // and scatter set.
            UILibrary.activeImDisplay = imageViewerWidget;
            UILibrary.activePlot = null;
            
            CoreLibrary.Release(copy);

            if (UILibrary.activeImDisplay.Controller != null)
            {
                // The added reference belongs to the controller handed back to the caller.
                UILibrary.activeImDisplay.Controller.Addref();
                return UILibrary.activeImDisplay.Controller;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Records the widget in the grid and attaches it to the table span of the current cell;
        /// callers clear the cell first, so any old widget has already been removed from the table.
        /// </summary>
        private void SetCurrentCell(Widget widget)
        {
            children[gridPosX, gridPosY] = widget;
            table.Attach(widget, (uint)gridPosX, (uint)(gridPosX + 1), (uint)gridPosY, (uint)(gridPosY + 1));
        }

        /// <summary>
        /// Removes the widget from the table, destroys it and nulls its slot; an empty cell is left
        /// as is. The parameters shadow the gridPos fields.
        /// </summary>
        private void ClearCell(int gridPosX, int gridPosY)
        {
            if (children[gridPosX, gridPosY] != null)
            {
                table.Remove(children[gridPosX, gridPosY]);
                children[gridPosX, gridPosY].Destroy();
                this.children[gridPosX, gridPosY] = null;
            }
        }

        private void ClearCurrentCell()
        {
            ClearCell(gridPosX, gridPosY);
        }

        /// <summary>
        /// A two-element range matrix is read as [min, max]; any other size, including empty, falls
        /// back to the value range computed from the image itself.
        /// </summary>
        public ImshowController imshow(Matrix m, Matrix r)
        {
            double minVal, maxVal;

            if (r.numel == 2)
            {
                r.BeginRead();
                maxVal = r[1];
                minVal = r[0];
            }
            else
            {               
                UILibrary.GetMatrixValueRange(m, out minVal, out maxVal);
            }

            return imshow(m, minVal, maxVal);
        }

        /// <summary>
        /// Shows an image/matrix in a figure window.
        /// </summary>
        /// <param name="img">an image to display</param>
        /// <param name="range">the range of the data. The data will be automatically scaled to the range [0,255].</param>
        /// <returns></returns>
        [FunctionAttribute(maxArguments = 2)]
        [Description(@"Function: imshow

Image visualization function.

Parameters:
img - an image to display
range - the range of the data. The data will be automatically scaled to the range [0,255].

:function [h : qimshow] = qdisplay.imshow(img)

:function [h : qimshow] = qdisplay.imshow(img, range)

See also:
<qimshow>
")]
        [QObject.MemberVisibleAttribute(callOnMainThread = true)]
        public ImshowController imshow(params QValue[] args)
        {
            // Every argument must be a matrix; this is checked before the argument count.
            if (args.Any((arg) => arg.type != QValue.Types.QVT_MATRIX))
                throw new InvalidOperationException("(imshow) All arguments should be matrices!");

            // With one argument the range comes from the image, with two the second matrix is the
            // range, and any other count throws.
            switch (args.Length)
            {
                case 1:                    
                    {
                        Matrix img = (Matrix)args[0].value;
                        double minVal, maxVal;
                        UILibrary.GetMatrixValueRange(img, out minVal, out maxVal);
                        return imshow(img, minVal, maxVal);
                    }
                case 2:
                    return imshow((Matrix)args[0].value, (Matrix)args[1].value);
                default:
                    throw new InvalidOperationException("Invalid number of arguments for function imshow!");
            }
        }

        [Description("Function: qdisplay.plot\n\nPlots data\n\n:function [y : qplot] = qdisplay.plot(x_data, ...)\n:function [y : qplot] = qdisplay.plot(x_data, y_data, ...)\nSee also:   <scatter>, <plot>")]
        [QObject.MemberVisibleAttribute(callOnMainThread = true)]
        public Plot plot(params QValue[] args)
        {
            // Reuses a plot widget already in the cell; anything else is cleared and replaced by a
            // 320x240 Cairo plot.
            Quasar.Runtime.GUI.Widgets.PlotWidget plotWidget = children[gridPosX, gridPosY] as Quasar.Runtime.GUI.Widgets.PlotWidget;
            if (plotWidget == null)
            {
                ClearCurrentCell();
                plotWidget = new Quasar.Runtime.GUI.Widgets.PlotWidget(RendererTypes.Cairo);
                plotWidget.WidthRequest = 320;
                plotWidget.HeightRequest = 240;
                plotWidget.Show();
                SetCurrentCell(plotWidget);
            }

            // Earlier series are dropped, so each call redraws from scratch instead of overlaying.
            plotWidget.Plot.Series.Clear();
            UILibrary.plot_ProcessArgs(plotWidget.Plot, Plot.PlotTypes.Curve, args);
            UILibrary.activePlot = plotWidget.Plot;
            // QueueDraw schedules the repaint; the Addref covers the plot reference returned to
            // the caller.
            plotWidget.QueueDraw();
            plotWidget.Plot.Addref();
            return plotWidget.Plot;
        }

        [Description("Function: qdisplay.scatter\n\nDraws a scatter plot\n\n:function [y : qplot] = qdisplay.scatter(x_data, ...)\n:function [y : qplot] = qdisplay.scatter(x_data, y_data, ...)\nSee also:   <scatter>, <plot>")]
        [QObject.MemberVisibleAttribute(callOnMainThread = true)]
        public Plot scatter(params QValue[] args)
        {
            // Same flow as plot, but a new widget gets only a 200-pixel height request and the
            // series are drawn as a scatter plot.
            Quasar.Runtime.GUI.Widgets.PlotWidget plotWidget = children[gridPosX, gridPosY] as Quasar.Runtime.GUI.Widgets.PlotWidget;
            if (plotWidget == null)
            {
                ClearCurrentCell();
                plotWidget = new Quasar.Runtime.GUI.Widgets.PlotWidget(RendererTypes.Cairo);
                plotWidget.HeightRequest = 200;
                plotWidget.Show();
                SetCurrentCell(plotWidget);
            }
            
            plotWidget.Plot.Series.Clear();
            UILibrary.plot_ProcessArgs(plotWidget.Plot, Plot.PlotTypes.Scatter, args);
            UILibrary.activePlot = plotWidget.Plot;
            plotWidget.QueueDraw();
            plotWidget.Plot.Addref();
            return plotWidget.Plot;
        }       

        /// <summary>
        /// Prints text to this display
        /// </summary>        
        /// <param name="args"></param>
        [Description("Function: qdisplay.print\n\nPrints text to this display\n\n:function [] = qdisplay.print(...)")]
        [QObject.MemberVisible(callOnMainThread = true)]       
        public void print(params QValue[] args)
        {
            // A text view already in the cell is reused, so output accumulates; otherwise a
            // read-only text view replaces the cell's contents.
            Gtk.TextView textView = children[gridPosX, gridPosY] as Gtk.TextView;
            if (textView == null)
            {
                ClearCurrentCell();
                textView = new Gtk.TextView();
                textView.Editable = false;
                textView.BorderWidth = 1;
                textView.Show();
                SetCurrentCell(textView);
            }

            // Arguments are joined with no separator and a newline is added, then the text is
            // inserted at the end of the buffer; e.g. print("x=", "y") appends "x=y" and a line
            // break.
            var builder = new System.Text.StringBuilder();
            foreach (var arg in args)
            {
                builder.Append(arg.ToString());
            }
            builder.AppendLine();
            var iter = textView.Buffer.EndIter;
            textView.Buffer.Insert(ref iter, builder.ToString());
        }

        [Description("Function: qdisplay.printf\n\nPrints formatted text to this display\n\n:function [] = qdisplay.printf(format, ...)")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public void printf(params QValue[] args)
        {
            // The sprintf result is passed to print, which appends it followed by a newline.
            print(CoreLibrary.sprintf(args));
        }

        [Description("Function: qdisplay.create_vectorlayer\n\nCreates a 2D vector layer and attaches it to this display\n\n:function [layer:qvectorlayer] = create_vectorlayer()")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public VectorLayer create_vectorlayer()
        {
            // If the cell already holds a drawing area, the layer stored under its Data["layer"]
            // entry is returned instead of a new one.
            Gtk.DrawingArea drawingArea = children[gridPosX, gridPosY] as Gtk.DrawingArea;
            if (drawingArea == null)
            {
                ClearCurrentCell();                
                VectorLayer layer = new VectorLayer();
                drawingArea = (Gtk.DrawingArea)layer.CreateWidget(UILibrary.ImShowRenderer.Gdiplus);
                drawingArea.Data["layer"] = layer;
                drawingArea.Show();
                // This reference is held by the widget and released in the Destroyed handler, e.g.
                // when ClearCell destroys the drawing area.
                layer.Addref();

                drawingArea.Destroyed += new EventHandler((object sender, EventArgs e) => {
                    layer.Release();
                });

                // Each layer update schedules a redraw of its drawing area.
                layer.OnUpdate += new EventHandler((object sender, EventArgs e) => {                    
                    drawingArea.QueueDraw();
                });
                
                SetCurrentCell(drawingArea);
                return layer;
            }
            else
            {
                return (VectorLayer)drawingArea.Data["layer"];
            }
        }

        [Description("Function: qdisplay.create_opengl_renderer\n\nCreates an OpenGL renderer display (for rendering 3D accelerated graphics)\n\n:function [disp : qgldisplay] = qdisplay.create_opengl_renderer()")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public GLDisplay create_opengl_renderer()
        {
            // Always replaces the cell's contents, even an existing OpenGL display.
            ClearCurrentCell();
            GLDisplay glDisplay = new GLDisplay();
            // Only a positive sync rate is passed on; otherwise framerate is left as GLDisplay
            // sets it.
            if (this.synchronizationFrameRate > 0.0D)
            {
                glDisplay.framerate = this.synchronizationFrameRate;
            }
            glDisplay.Widget.Show();
            // Stored so that sync_framerate can find the GLDisplay behind the widget.
            glDisplay.Widget.Data["gldisp"] = glDisplay;
            SetCurrentCell(glDisplay.Widget);
            return glDisplay;
        }

        [Description("Function: qdisplay.remove_all\n\nRemove all objects (plots/images/...) in this display\n\nfunction [] = qdisplay.remove_all()")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public void remove_all()
        {
            // Clears only the currently selected cell, not the whole grid.
            ClearCurrentCell();
        }

        #region Text Panel Functions
        [Description("Function: qdisplay.clear\n\nClears the text output (use in combination with <qdisplay.print>)\n\nfunction [] = qdisplay.cls()")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public void cls()
        {
            // If the cell holds no text view, an empty one is created, so cls also switches the
            // cell to text output.
            Gtk.TextView textView = children[gridPosX, gridPosY] as Gtk.TextView;
            if (textView == null)
            {
                ClearCurrentCell();
                textView = new Gtk.TextView();
                textView.Editable = false;
                textView.BorderWidth = 1;
                textView.Show();
                SetCurrentCell(textView);
            }

            textView.Buffer.Clear();
        }
        #endregion

        /// <summary>
        /// Allows to split the display into a grid of different rectangular regions, of which each can contain one figure.
        /// </summary>
        /// <param name="rows">The number of rows for the grid</param>
        /// <param name="cols">The number of columns for the grid</param>
        /// <param name="position">The linear position within the grid (from 0..rows*cols-1)</param>
        /// <remarks>
        /// Don't forget to use zero-based indexing for the position!
        /// </remarks>
        [Description(@"Function: qdisplay.subplot

Allows to split the display into a grid of different rectangular regions, of which each can contain one figure.

:function [] = qdisplay.subplot(rows, cols, position)

Parameters:
rows - the number of rows for the grid
cols - the number of columns for the grid
position - the linear position within the grid (from 0..rows*cols-1)

Remarks:
Don't forget to use zero-based indexing for the position!")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public void subplot(int rows, int cols, int position)
        {
            if (rows < 1 || cols < 1)
                throw new ArgumentException("(subplot) Invalid number of rows or columns!");

            if (position < 0 || position >= (rows * cols))
                throw new ArgumentException(String.Format("(subplot) Position should be between 0 and {0}!", rows * cols));

            // The grid size can change only while every cell is empty; calling again with the same
            // rows and cols just moves the selection.
            if (children.GetLength(0) != cols || children.GetLength(1) != rows)
            {
                if (Quasar.UI.Utils.Utils.Flatten(children).Any((widget) => widget != null))
                    throw new InvalidOperationException("(subplot) Changing the dimensions is not allowed when data is already being displayed!");

                // Arrays are [cols, rows] so that gridPosX indexes columns and gridPosY indexes
                // rows.
                this.children = new Gtk.Widget[cols, rows];
                this.childrenAspect = new double?[cols, rows];
                this.table.NRows = (uint)rows;
                this.table.NColumns = (uint)cols;
            }

            // Positions run row by row: rows=2, cols=3, position=4 gives column 1, row 1.
            this.gridPosX = position % cols;
            this.gridPosY = position / cols;        
        }

        /// <summary>
        /// Sets a title on the display
        /// </summary>
        /// <param name="value"></param>
        [Description("Function: qdisplay.title\n\nModifies the title of the previous plot\n\n:function [] = qdisplay.title(value)")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public void title(string value)
        {
            // Only plot and image-viewer cells take a title; other widgets ignore the call.
            var plot = children[gridPosX, gridPosY] as Quasar.Runtime.GUI.Widgets.PlotWidget;
            if (plot != null)
            {
                plot.Plot.title = value;
                plot.QueueDraw();
            }
            else
            {
                var im = children[gridPosX, gridPosY] as Quasar.Runtime.GUI.ImageViewer.ImageViewerWidget;
                if (im != null)
                    im.Title = value;
            }
        }

        [Description(@"Function: qdisplay.sync_framerate

Sets the synchronization framerate for the <imshow> function,
in number of frames displayed per second. This function is useful when you want
to display images at a given frame rate.

:function [] = qdisplay.sync_framerate(fps)

Parameters:
fps - the number of frames per second")]
        [QObject.MemberVisible(callOnMainThread = true)]
        public void sync_framerate(double fps)
        {
            // Zero is accepted and turns pacing off.
            if (fps < 0.0D)
                throw new ApplicationException("(sync_framerate) number of frames/second should be positive!");

            this.synchronizationFrameRate = fps;

            // Existing OpenGL displays are found through their "gldisp" entry and updated; unlike
            // create_opengl_renderer, a rate of 0 is passed on here as well.
            foreach (Widget child in children)
            {
                if (child != null && child.Data != null && child.Data.ContainsKey("gldisp"))
                {
                    GLDisplay disp = (GLDisplay)child.Data["gldisp"];
                    disp.framerate = fps;
                }
            }
        }

        /// <summary>
        /// Both properties return the autoFill constructor argument, which the parameterless
        /// constructor sets to true.
        /// </summary>
        public override bool AutoExpand
        {
            get { return this.autoFill; }
        }

        public override bool AutoFill
        {
            get { return this.autoFill; }
        }
    }
}
