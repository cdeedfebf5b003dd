/*
 * Provides the script-facing plotting and image-display functions, which all act on one set of
 * static fields describing the current figure. The plot, scatter, barplot and piechart functions
 * turn their variable argument lists into series through plot_ProcessArgs and plot_AddSerie, open
 * a window unless hidden mode is set, and record the result in activePlot. Then title, xlabel,
 * ylabel, xlim, ylim and legend edit whatever activePlot holds. The imshow overloads work out an
 * intensity range and then either reuse the current display, paced by the sync_framerate value, or
 * open a new GTK window. Calling hold("on") makes the next call add to the existing figure, while
 * hold("off") drops every active reference.
 */
namespace Quasar.Computations.Runtime
{
    using Quasar.Computations.Math;
    using Quasar.GUI;
    using Quasar.Runtime.GUI;
    using QuickFont;
    using System;
    using System.ComponentModel;
    using System.Linq;

    public static class UILibrary
    {
        /// <summary>
        /// Starts from OpenGL unless an engine exists and its settings turn OpenGL off. GDI+ is
        /// then forced on a Windows terminal-server session or when shader support is missing, so
        /// an OpenGL choice in the settings can still be overridden here.
        /// </summary>
        public static UILibrary.ImShowRenderer ImshowRenderer
        {
            get
            {
                ImShowRenderer gdiplus = (CoreLibrary.ComputationEngine == null || CoreLibrary.ComputationEngine.RuntimeSettings.EnableOpenGL) ? UILibrary.ImShowRenderer.OpenGL : UILibrary.ImShowRenderer.Gdiplus;
                if ((((RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows) && RuntimeSystem.IsTerminalServerSession()) || !RuntimeSystem.SupportsOpenGLShaders()))
                {
                    Console.WriteLine("Warning: OpenGL version ({0}) too low - OpenGL support disabled.", RuntimeSystem.GetOpenGlInfo().version);
                    gdiplus = UILibrary.ImShowRenderer.Gdiplus;
                }
                return gdiplus;
            }
        }

        /// <summary>
        /// Resets the shared figure state at runtime start by running the same path as hold("off"),
        /// so no plot or image left from an earlier run is reused.
        /// </summary>
        public static void run(IComputationEngine ce, IEvaluationStack es)
        {
            hold(new QValue("off"));
        }

        public static void cleanup()
        {
        }

        /// <summary>
        /// Runs a window-opening action. On Unix and macOS a TypeInitializationException is
        /// reported as a missing display and swallowed, so the caller still gets its plot object.
        /// On other platforms the bare throw rethrows it with its stack trace intact.
        /// </summary>
        private static void TryOpenGUI(System.Action action)
        {
            try
            {
                action();
            }
            catch (TypeInitializationException)
            {
                if ((RuntimeSystem.Platform == RuntimeSystem.Platforms.Unix) || (RuntimeSystem.Platform == RuntimeSystem.Platforms.MacOS))
                {
                    Console.WriteLine("(imshow) Could not create display window (check if X forwarding is enabled)!");
                }
                else
                {
                    throw;
                }
            }
        }

        [ReturnValue(QValue.Types.QVT_UNTYPEDOBJECT), Description("Function: disp\n\nShows a visualizer window for matrices\n\n:function [] = disp(x)\n\nParameters:\nx - the matrix for displaying\n\n")]
        public static QValue disp(QValue value)
        {
            // Prints the value through the core print routine, so the caller gets a text dump
            // instead of a window.
            Console.WriteLine("[warning: the disp function is currently only supported from within the debugger.]");
            CoreLibrary.print(new QValue[] { value });
            return QValue.Empty;

        }

        [Description("Function: sync_framerate\n\nSets the synchronization framerate for the <imshow> function,\nin number of frames displayed per second. This function is useful when you want\nto display images at a given frame rate.\n\n:function [] = sync_framerate(fps : scalar)\n\nParameters:\nfps - the number of frames per second"), Category("Visualization")]
        public static QValue sync_framerate(QValue value)
        {
            double fps = value.ToDouble();
            // Zero is accepted and turns off frame pacing in imshow, because imshow waits only
            // when the rate is greater than zero.
            if (fps < 0.0)
            {
                throw new ApplicationException("(sync_framerate) number of frames/second should be positive!");
            }
            synchronizationFrameRate = fps;
            // The returned string depends only on whether the rate is above 50; the stored rate is
            // the same either way.
            return (synchronizationFrameRate > 50.0) ? new QValue("Woohoo mega frame rate!") : new QValue("That's simply too cool!");
        }

        [Description("Function: hold\n\nRetain current graph when adding new graphs (<plot>, <scatter> or <imshow> function).\nNote that a graph should already have been created when the function is called.\n\n :function success = hold(val : string)\n :hold(\"on\")\n :hold(\"off\")\n\nParameters:\nval - either \"on\" or \"off\"\nsuccess - returns TRUE if a graph is existing\n\nRemarks:\n* The hold(\"on\") command provides a very simple means for generating and playing\n  videos in Quasar. The following example using the function <sync_framerate> \n  illustrates how this can be done.\n\n:sync_framerate(25) % set frame rate to 25 frames/second\n:repeat\n:   frame = ... % generate a frame\n:   imshow(frame,[0,255])\n:until !hold(\"on\")\n"), Category("Visualization")]
        public static QValue hold(QValue value)
        {
            if (value.type != QValue.Types.QVT_STRING)
            {
                throw new InvalidOperationException("(hold) argument should be a string!");
            }
            string str = (string)value.value;
            // "on" keeps the current figure for the next call and falls through to the status
            // return below. "off" and "invisible" clear every active reference and return Empty.
            // Any other string changes nothing and also reaches the status return.
            if (str == "on")
            {
                holdOn = true;
                holdInvisible = false;
            }
            else if (str == "off")
            {
                holdOn = false;
                holdInvisible = false;
                activePlot = null;
                activeImViewForm = null;
                activeImDisplay = null;
                return QValue.Empty;
            }
            else if (str == "invisible")
            {
                // Hidden mode makes the plot functions build and register plots without calling
                // Show on them.
                holdOn = false;
                holdInvisible = true;
                activePlot = null;
                activeImViewForm = null;
                activeImDisplay = null;
                return QValue.Empty;
            }
            // Reports whether a plot or an image display is still current. This is how a loop such
            // as repeat ... until !hold("on") ends once the window has closed and its handler has
            // nulled activePlot.
            return new QValue( activePlot != null || activeImDisplay != null );
        }

        /// <summary>
        /// Turns one argument group into series on the plot. Both inputs are read into row layout,
        /// so each row of yvals becomes one series that shares the x row. If y is omitted, the
        /// given data is used as y and x becomes 0..n-1. For example, plot(0..99) gives y = 0..99
        /// and x = Seq(0, 99, 1).
        /// </summary>
        internal static void plot_AddSerie(Plot plot, QValue arg1, QValue arg2, QValue style, QValue color, Plot.PlotTypes type)
        {
            Matrix matrix = arg1.value as Matrix;
            if (matrix == null)
            {
                throw new ApplicationException("(plot) xvals should be a realvalued vector/matrix!");
            }
            // The data is re-wrapped from its raw buffer and dimensions, so the transpose below
            // works on a separate Matrix object instead of the argument.
            matrix.BeginRead();
            matrix = new Matrix(matrix.raw, matrix.dims);
            // A column vector (n x 1) is transposed to 1 x n. Because dim1 counts the series, this
            // makes a single vector one series rather than n series of one point each.
            if (matrix.dim2 == 1)
            {
                matrix = matrix.Transpose();
            }
            Matrix yvals = arg2.value as Matrix;
            if (arg2.Equals(QValue.Empty))
            {
                yvals = matrix;
                matrix = Matrix.Seq(matrix.elemType, 0.0, (double)(yvals.dim2 - 1), 1.0);
                if (arg1.Equals(QValue.Empty))
                {
                    throw new InvalidOperationException("(plot) missing data!");
                }
            }
            else
            {
                if (yvals == null)
                {
                    throw new ApplicationException("(plot) yvals should be a realvalued vector/matrix!");
                }
                yvals.BeginRead();
                yvals = new Matrix(yvals.raw, yvals.dims);
                if (yvals.dim2 == 1)
                {
                    yvals = yvals.Transpose();
                }
            }
            // dim1 is the series count after the transposes. A matrix that holds one series per
            // column can exceed the 128-series limit, and the message points the user to
            // transposing it.
            if (yvals.dim1 > 0x80)
            {
                throw new ApplicationException("(plot) The number of series `size(yvals,0)` exceeds the maximum number of series allowed (128). Check if the matrix needs to be transposed.");
            }
            // With no style and no colour, each series takes the next palette colour based on how
            // many series the plot already has. With hold on and three existing series, the next
            // one is Black; from the sixth series on, it is Gray.
            if (style.Equals(QValue.Empty) && color.Equals(QValue.Empty))
            {
                for (int i = 0; i < yvals.dim1; i++)
                {
                    int index = plot.Series.Count;
                    System.Drawing.Color color2 = (index < plotColors.Length) ? plotColors[index] : System.Drawing.Color.Gray;
                    Plot.Serie item = new Plot.Serie(matrix, new Matrix(yvals.elemType, new int[] { 1, yvals.dim2, 1 }, delegate (int[] ind) {
                        return new QValue(yvals[i, ind[0]]);
                    })) { color = color2, Type = type, Marker = (type == Plot.PlotTypes.Scatter) ? Plot.MarkerTypes.Dot : Plot.MarkerTypes.None };
                    plot.Add(item);
                }
            }
            else
            {
                // When a style or colour is given, the Serie constructor is left to interpret it,
                // and every row of this group gets the same style and colour.
                for (int i = 0; i < yvals.dim1; i++)
                {
                    plot.Add(new Plot.Serie(matrix, new Matrix(yvals.elemType, new int[] { 1, yvals.dim2, 1 }, delegate (int[] ind) {
                        return new QValue(yvals[i, ind[0]]);
                    }), style, color) { Type = type });
                }
            }
            // Large x data (more than 0x4000 elements) switches this plot to the OpenGL renderer
            // whatever renderer was used before.
            if (matrix.numel > 0x4000L)
            {
                plot.set_renderer("opengl");
            }
        }

        /// <summary>
        /// Splits a flat argument list into groups of x, y, style string and colour, and calls
        /// plot_AddSerie once for each group. A slot is filled only while it is empty. When an
        /// argument fits no empty slot, the group so far is flushed and i-- processes that argument
        /// again as the x of a new group.
        /// </summary>
        public static void plot_ProcessArgs(Plot plot, Plot.PlotTypes plotType, QValue[] args)
        {
            QValue val = QValue.Empty;
            QValue val2 = QValue.Empty;
            QValue val3 = QValue.Empty;
            QValue val4 = QValue.Empty;
            switch (plotType)
            {
                case Plot.PlotTypes.Curve:
                case Plot.PlotTypes.Scatter:
                case Plot.PlotTypes.Bar:
                    for (int i = 0; i < args.Length; i++)
                    {
                        // The first argument of each group is always taken as x, whatever its
                        // type. For example, in plot(x1, y1, "r", x2, y2, "g"), x2 does not fit
                        // the y or style slot. Provided Plot.IsColor does not accept it as a
                        // colour, the first group is flushed and x2 starts the second group.
                        if (val.Equals(QValue.Empty))
                        {
                            val = args[i];
                            continue;
                        }
                        if ((args[i].type != QValue.Types.QVT_STRING) && val2.Equals(QValue.Empty))
                        {
                            val2 = args[i];
                            continue;
                        }
                        // Strings are tested for the style slot before the colour test. So a first
                        // string always becomes the style, and only a second string, such as "red"
                        // in plot(x, y, "--", "red"), can fill the colour slot.
                        if ((args[i].type == QValue.Types.QVT_STRING) && val3.Equals(QValue.Empty))
                        {
                            val3 = args[i];
                            continue;
                        }
                        if (Quasar.Runtime.GUI.Plot.IsColor(args[i]) && val4.Equals(QValue.Empty))
                        {
                            val4 = args[i];
                            continue;
                        }
                        plot_AddSerie(plot, val, val2, val3, val4, plotType);
                        val = val2 = val3 = val4 = QValue.Empty;
                        i--;
                    }
                    // Flushes the last group, which the loop never reaches because only a
                    // non-fitting argument triggers a flush.
                    if (!val.Equals(QValue.Empty))
                    {
                        plot_AddSerie(plot, val, val2, val3, val4, plotType);
                    }
                    break;

                case Plot.PlotTypes.PieChart:
                    if (args.Length != 1)
                    {
                        throw new ArgumentException("piechart: 1 argument expected!");
                    }
                    if (args[0].type != QValue.Types.QVT_MATRIX)
                    {
                        throw new ArgumentException("piechart: argument 1 should be a vector!");
                    }
                    // A pie chart takes exactly one vector. Each element j becomes its own
                    // one-point series with x = j and y = value, and it gets default palette
                    // colouring because the style and colour slots are still Empty here.
                    Matrix values = (Matrix)args[0];
                    if (values.numdims != 1)
                    {
                        throw new ArgumentException("piechart: argument 1 should be a vector!");
                    }
                    for (int j = 0; j < values.numel; j++)
                    {
                        plot_AddSerie(plot, CoreLibrary.vec(new double[] { j }), CoreLibrary.vec(new double[] { values[j] }), val3, val4, Plot.PlotTypes.PieChart);
                    }
                    break;
            }
        }

        [Description("Function: plot\n\nDisplays a curve plot of data of X and Y coordinates. The number of arguments\nof this function is variable because several options can be provided. An argument\ncan be either a vector of X-coordinates, a vector of Y-coordinates, a\ncolor string, a line style/marker string.\n\nUsage:\n\n:function [p : qplot] = plot(...varargs)\n\nParameters:\nX - a vector with X coordinates\nY - a vector with Y coordinates\ncolor - either a vector [0,0,0]-[1,1,1] containing RGB values, a string\nwith a color name (\"see http://www.99colors.net/dot-net-colors \") or\na 1 letter color: \"r\" (red), \"g\" (green), \"b\" (blue),\"k\" (black),\n\"m\" (magenta), \"c\" (cyan), \"y\" (yellow).\nline style - a string value \"-\",\":\",\"--\",\"--.\",\"-.\",\"-..\"\nmarkers - string values \".\" (dot), \"+\" (plus), \"x\" (cross), \"o\" (circle),\n\"*\" (star), \"s\" (square), \"d\" (diamond) or \"t\" (triangle)\n\nReturns:\np - an object of type `qplot` that can be used for setting\nplot properties.\n\nRemarks:\n* colors, line styles and markers can be combined. For example \"dm--\" denotes\na dashed line with diamond markers in magenta\n* the function <hold> (`hold(\"on\")`) can be used for plotting multiple\nseries on top of each other, however it is recommended to pass all series\nin a single command to the plot function. This can easily be achieved using\ncell vectors and the spread operator (see Example 3 below).\n\nExamples:\n\nExample 1: a very simple plot with Y-values\n\n:plot(0..99)\n\nExample 2: XY data with color\n\n:x = linspace(0,2*pi,40)\n:y = sin(x)\n:y2 = sin(x+pi/8)\n:p = plot(x, y, \"b\")\n:hold(\"on\")\n:plot(x, y2, \"g\")\n:ylim([-1, 1])\n\nExample 3:\n\n:n = 2\n:x = cell(n)\n:y = cell(n)\n:% markers and colors are passed separately\n:markers = {\"*\",\"t\"}\n:colors = {\"red\", \"green\"}\n:%colors = {[1,0,0],[0,1,0]}\n:% OR: markers determine the colors\n:%markers = {\"*r\",\"tg\"}\n:x[0] = 0..31\n:x[1] = 0..31\n:y[0] = cos(2*pi*x[0]/32)\n:y[1] = sin(2*pi*x[1]/32)\n:scatter_data = cell(n,4)\n:for i=0..n-1\n:    scatter_data[i,0..3] = {x[i], y[i], markers[i], colors[i]}\n:endfor\n:plot(...(scatter_data[:]))\n:\n:See also: <qplot>, <scatter>\n"), Category("Visualization"), QObject.MemberVisible]
        public static Plot plot(params QValue[] args)
        {
            // With hold on and a current plot, the new series are added to that plot; otherwise a
            // fresh Plot is built.
            Plot plot = ((holdOn && (activePlot != null)) ? activePlot : new Plot());
            plot_ProcessArgs(plot, Plot.PlotTypes.Curve, args);
            if (!holdInvisible)
            {
                // The destroy handler clears activePlot only while this plot is still the current
                // one, so closing an older window does not drop a newer figure.
                TryOpenGUI(delegate {
                    Gtk.Container container = plot.Show(false);
                    container.DestroyEvent += delegate (object a, Gtk.DestroyEventArgs b) {
                        if (activePlot == plot)
                        {
                            activePlot = null;
                        }
                    };
                });
            }
            // Takes a reference for the caller, then makes this plot current. The image references
            // are cleared so that title and related calls target this plot and not an earlier
            // image.
            plot.Addref();
            activePlot = plot;
            activeImViewForm = null;
            activeImDisplay = null;
            return plot;
        }

        [Description("Function: scatter\n\nDisplays a scatter plot\n\nUsage:\n: function [p : qplot] = scatter(...varargs)\n\nParameters:\nvarargs - a variable list of arguments (see <plot>)\n\nReturns:\np - an object of type `qplot` that can be used for setting\nplot properties.\n\nExample:\n\n:x = linspace(0,2*pi,40)\n:y = sin(x)\n:y2 = sin(x+pi/8)\n:p = plot(x, y, \"b\")\n:hold(\"on\")\n:plot(x, y2, \"g\")\n:ylim([-1, 1])\n\nSee also: <plot>, <qplot>,\n")]
        [ReturnValue(QValue.Types.QVT_UNTYPEDOBJECT), Category("Visualization"), QObject.MemberVisible]
        public static Plot scatter(params QValue[] args)
        {
            // Same flow as plot, but the series are of Scatter type, which gives them dot markers
            // when no style is given.
            Plot plot = ((holdOn && (activePlot != null)) ? activePlot : new Plot());
            plot_ProcessArgs(plot, Plot.PlotTypes.Scatter, args);
            if (!holdInvisible)
            {
                TryOpenGUI(delegate {
                    Gtk.Container container = plot.Show(false);
                    container.DestroyEvent += delegate (object a, Gtk.DestroyEventArgs b) {
                        if (activePlot == plot)
                        {
                            activePlot = null;
                        }
                    };
                });
            }
            plot.Addref();
            activePlot = plot;
            activeImViewForm = null;
            activeImDisplay = null;
            return plot;
        }

        [Description("Function: barplot\n\nData visualization function\n\n:function [p : qplot] = barplot(varargs)\n\nSee also: <qplot>"), ReturnValue(QValue.Types.QVT_UNTYPEDOBJECT),          Category("Visualization"), QObject.MemberVisible]
        public static Plot barplot(params QValue[] args)
        {
            // Same flow as plot, with Bar-type series.
            Plot plot = ((holdOn && (activePlot != null)) ? activePlot : new Plot());
            plot_ProcessArgs(plot, Plot.PlotTypes.Bar, args);
            if (!holdInvisible)
            {
                TryOpenGUI(delegate {
                    Gtk.Container container = plot.Show(false);
                    container.DestroyEvent += delegate (object a, Gtk.DestroyEventArgs b) {
                        if (activePlot == plot)
                        {
                            activePlot = null;
                        }
                    };
                });
            }
            plot.Addref();
            activePlot = plot;
            activeImViewForm = null;
            activeImDisplay = null;
            return plot;
        }

        [Category("Visualization"), QObject.MemberVisible]
        public static Plot piechart( params QValue[] args )
        {
            // Same flow as plot. The per-element series come from the PieChart branch of
            // plot_ProcessArgs, which throws unless exactly one vector is passed.
            var plot = ((holdOn && (activePlot != null)) ? activePlot : new Plot());
            plot_ProcessArgs(plot, Plot.PlotTypes.PieChart, args);
            if (!holdInvisible)
            {
                TryOpenGUI(delegate {
                    var wnd = plot.Show(false);
                    wnd.DestroyEvent += delegate(object a, Gtk.DestroyEventArgs b)
                    {
                        if (activePlot == plot)
                            activePlot = null;
                    };
                });
            }

            plot.Addref();

            activePlot = plot;
            activeImViewForm = null;
            activeImDisplay = null;
            return plot;
        }

        [Category("Visualization"), QObject.MemberVisible, Description("Function: legend\n\nDisplays a legend on an existing plot. The function updates the names of each invididual serie.\n\n:function [] = legend(... args)\n\nParameters:\nargs - the names of each serie. One may specify extra options as string value. For example: `\"location\"`, `\"topleft\"|\"topright\"|\"bottomleft\"|\"bottomright\"|\"topleftoutside\"|\"toprightoutside\"|\"bottomleftoutside\"|\"bottomrightoutside\"` modifies the position of the legend.\n\nExample:\n:x = linspace(0,2*pi,40)\n:plot(x,sin(x),\"b\")\n:hold(\"on\")\n:plot(x,cos(x),\"g\")\n:ylim([-1,1])\n:xlabel(\"theta\")\n:legend(\"sin(theta)\",\"cos(theta)\",\"location\",\"northeast\")\n\nSee also:\n<plot>, <scatter>, <hold>, <xlabel>, <ylabel>\n")]
        public static QValue legend(params QValue[] args)
        {
            if (activePlot == null)
            {
                throw new ApplicationException("(legend) No plot currently opened.");
            }
            // Every argument, option keywords included, is converted to a string and passed on
            // together. Telling series names apart from options such as "location" is left to
            // SetLegend.
            activePlot.SetLegend(from arg in args select arg.ToString());
            return QValue.Empty;
        }

        [Description("Function: title\n\nModifies the title of the previous plot\n\n:function [] = title(new_title)\n\n\n"), Category("Visualization")]
        public static QValue title(QValue value)
        {
            if (value.type != QValue.Types.QVT_STRING)
            {
                throw new ApplicationException("(title) Argument should be a string!");
            }
            // The target is chosen in order of priority: the current plot first, then the current
            // WinForms image form, then the current GTK image window. Only the first one present
            // is changed.
            if (activePlot != null)
            {
                activePlot.title = (string)value.value;
                if (activePlot.control != null)
                {
                    // Besides the title drawn inside the plot, the text of the window that holds
                    // the control is updated when that parent is a Gtk.Window. QueueDraw then
                    // schedules a repaint so the change shows.
                    if (activePlot.control.Parent is Gtk.Window)
                    {
                        ((Gtk.Window)activePlot.control.Parent).Title = (string)value.value;
                    }
                    activePlot.control.QueueDraw();
                }
            }
            else if (activeImViewForm != null)
            {
                activeImViewForm.Text = (string)value.value;
            }
            else if (activeImGtkViewForm != null)
            {
                activeImGtkViewForm.Title = (string)value.value;
            }
            return QValue.Empty;
        }

        [Description("Function: xlabel\n\nModifies the label of the x-axis of the previous plot\n\n:function [] = xlabel(text : string)\n\n\n"), Category("Visualization")]
        public static QValue xlabel(QValue value)
        {
            if (value.type != QValue.Types.QVT_STRING)
            {
                throw new ApplicationException("(xlabel) Argument should be a string!");
            }
            // Without a current plot the label is dropped without an error; the string check above
            // still runs.
            if (activePlot != null)
            {
                activePlot.xaxis.label = (string)value.value;
                if (activePlot.control != null)
                {
                    activePlot.control.QueueDraw();
                }
            }
            return QValue.Empty;
        }

        [Category("Visualization"), Description("Function: ylabel\n\nModifies the label of the y-axis of the previous plot\n\n:function [] = ylabel(text : string)\n\n\n")]
        public static QValue ylabel(QValue value)
        {
            if (value.type != QValue.Types.QVT_STRING)
            {
                throw new ApplicationException("(ylabel) Argument should be a string!");
            }
            if (activePlot != null)
            {
                activePlot.yaxis.label = (string)value.value;
                if (activePlot.control != null)
                {
                    activePlot.control.QueueDraw();
                }
            }
            return QValue.Empty;
        }

        [Category("Visualization"), Description("Function: xlim\n\nModifies the range of the x-axis of the previous plot\n\n:function [] = xlim(range)\n\n\n")]
        public static QValue xlim(QValue value)
        {
            // The argument must be a two-element matrix even when no plot is open. Element 0
            // becomes the minimum and element 1 the maximum, and no ordering check is made.
            if ((value.type != QValue.Types.QVT_MATRIX) || (((Matrix)value).numel != 2L))
            {
                throw new ApplicationException("(xlim) Argument should be a vector of length 2!");
            }
            Matrix matrix = (Matrix)value;
            if (activePlot != null)
            {
                // BeginRead is called before the elements are indexed, as in the other places that
                // read matrix data here.
                matrix.BeginRead();
                activePlot.xaxis.range.min = new double?(matrix[0]);
                activePlot.xaxis.range.max = new double?(matrix[1]);
                if (activePlot.control != null)
                {
                    activePlot.control.QueueDraw();
                }
            }
            return QValue.Empty;
        }

        [Description("Function: ylim\n\nModifies the range of the y-axis of the previous plot\n\n:function [] = ylim(range)\n\n\n"), Category("Visualization")]
        public static QValue ylim(QValue value)
        {
            if ((value.type != QValue.Types.QVT_MATRIX) || (((Matrix)value).numel != 2L))
            {
                throw new ApplicationException("(ylim) Argument should be a vector of length 2!");
            }
            Matrix matrix = (Matrix)value;
            if (activePlot != null)
            {
                matrix.BeginRead();
                activePlot.yaxis.range.min = new double?(matrix[0]);
                activePlot.yaxis.range.max = new double?(matrix[1]);
                if (activePlot.control != null)
                {
                    activePlot.control.QueueDraw();
                }
            }
            return QValue.Empty;
        }
        
        /// <summary>
        /// Shows an image with a given intensity range and returns its controller with a reference
        /// taken for the caller. It reuses the current display when hold is on and the image is
        /// compatible; otherwise it opens a new GTK window.
        /// </summary>
        public static ImshowController imshow( Matrix image, double min, double max )
        {
            if (image == null)
            {
                throw new InvalidOperationException("(imshow) internal error - received a null reference!");
            }

            // For three or more dimensions, singleton dimensions are removed. For example, [256,
            // 256, 1] becomes [256, 256]. The Addref in the else branch balances the Release at
            // the end of the method, which runs for both branches.
            if (image.numdims >= 3 && image.dims.Count(c => c == 1) > 0)
            {
                image = image.Reshape(image.dims.Where(c => c != 1).ToArray());
            }
            else
            {
                image.Addref();
            }

            Quasar.Runtime.GUI.ImageViewer.ImageViewerWidget display;
            Quasar.GUI.ImshowController ctlr;
            if (holdOn && (activeImDisplay != null) && (activeImDisplay.IsCompatible(image)))
            {
                var tr = activeImDisplay.TicksLastUpdate;
                if (synchronizationFrameRate > 0)
                {
                    // DateTime ticks are 100 ns, so 1e7 / fps is the frame interval in ticks. At
                    // 25 fps that is 400000 ticks (40 ms) after the display's last update. The
                    // loop keeps pumping GUI messages until that time is reached, so the window
                    // stays responsive while the next frame waits.
                    var ctr = tr + (long)(1e+7 / synchronizationFrameRate);
                    DateTime t;
                    do
                    {
                        RuntimeSystem.HandleMessageLoop(false);
                        t = DateTime.UtcNow;
                    } while (t.Ticks < ctr);
                }
                else
                {
                    RuntimeSystem.HandleMessageLoop(false);
                }
                // The message loop runs event handlers, so the current display is checked again
                // instead of assuming it is still there. If it is gone, the method returns a null
                // controller.
                if (activeImDisplay != null)
                {
                    activeImDisplay.Image = image;
                    activeImDisplay.Invalidate();
                    var disp = activeImDisplay;
                    // When max is not greater than min, the display keeps its current intensity
                    // range rather than getting an empty or inverted one.
                    if (max > min)
                    {
                        disp.SetManualIntensityRange(min, max);
                    }
                    ctlr = disp.Controller;
                }
                else
                {
                    ctlr = null;
                }
            }
            else if (RuntimeSystem.SupportsGTK())
            {
                // Equal min and max (for example, a float image whose values are all the same)
                // choose the constructor that takes two boolean flags instead of an explicit
                // range.
                if (max != min)
                {
                    display = new Quasar.Runtime.GUI.ImageViewer.ImageViewerWidget(image, min, max);
                }
                else
                {
                    display = new Quasar.Runtime.GUI.ImageViewer.ImageViewerWidget(image, true, true);
                }

                // The figure counter is incremented before use, so the first window is titled
                // "Image viewer1".
                var wnd = new Gtk.Window("Image viewer" + (++figureIndex).ToString());
                int monitorId = Gdk.Screen.Default.GetMonitorAtWindow(Gdk.Screen.Default.RootWindow);
                var geom = Gdk.Screen.Default.GetMonitorGeometry(monitorId);
                wnd.TypeHint = Gdk.WindowTypeHint.Normal;
                wnd.BorderWidth = 0;
                wnd.CanFocus = true;
                // The size is the image plus margins, at least 300 x 240, and then capped to the
                // monitor. Because Min is applied last, the monitor size wins. A 512 x 512 image
                // asks for 592 x 572, and a 100 x 100 image asks for 300 x 240.
                wnd.WidthRequest = System.Math.Min(System.Math.Max(image.dim2 + 80, 300), geom.Width);
                wnd.HeightRequest = System.Math.Min(System.Math.Max(image.dim1 + 60, 240), geom.Height);
                // The viewer's own close button destroys the window. The Destroyed handler then
                // clears activeImGtkViewForm only if it still refers to this window.
                display.OnClose += delegate(object sender, EventArgs args) {
                    wnd.Destroy();
                };
                display.HasCloseButton = true;
                wnd.Add(display);
                wnd.Destroyed += delegate(object sender, EventArgs args) {
                    if (activeImGtkViewForm == wnd)
                    {
                        activeImGtkViewForm = null;
                    }
                };

                wnd.Show();
                RuntimeSystem.RegisterWindow(wnd);
                activeImDisplay = display;
                activeImGtkViewForm = wnd;
                ctlr = ((IImageDisplay)display).Controller;
            }
            else
            {
                throw new ApplicationException("(imshow) GTK seems to be unsupported. Unable to open a window.");
            }
            // Releases the method's own reference to the image. The controller gets a reference
            // for the caller, which is skipped when the hold path returned null.
            image.Release();
            if (ctlr != null)
            {
                ctlr.Addref();
            }
            return ctlr;
        }
        
        [Description("Function: imshow\n\nImage visualization function.\n\nParameters:\nimg - an image with range [0,255]\n\n:function [y : qimshow] = imshow(img)\n\n\n"), Category("Visualization"), QObject.MemberVisible]
        public static ImshowController imshow(QValue image)
        {
            if (image.type != QValue.Types.QVT_MATRIX)
            {
                throw new InvalidOperationException("imshow: argument should be a realvalued matrix!");
            }
            Matrix im = (Matrix)image;
            double minval, maxval;
            // The range comes from the element type or the data, so an 8-bit image is shown
            // against 0..255 even if its pixels use only part of that span.
            GetMatrixValueRange(im, out minval, out maxval);
            return imshow(im, minval, maxval);
        }

        /// <summary>
        /// Integer element types map to the full range of that type whatever the data holds. Any
        /// other type, such as floating point, scans the data for its actual minimum and maximum.
        /// </summary>
        public static void GetMatrixValueRange(Matrix m, out double min, out double max)
        {
            switch (m.elemTypeId)
            {
                case MatrixElemTypeId.UInt8:
                    min = 0.0;
                    max = 255.0;
                    break;
                case MatrixElemTypeId.Int8:
                    min = -128.0;
                    max = 127.0;
                    break;
                case MatrixElemTypeId.UInt16:
                    min = 0.0;
                    max = 65535.0;
                    break;
                case MatrixElemTypeId.Int16:
                    min = -32768.0;
                    max = 32767.0;
                    break;
                case MatrixElemTypeId.UInt32:
                    min = 0.0;
                    max = 4294967295.0;
                    break;
                case MatrixElemTypeId.Int32:
                    min = -2147483648.0;
                    max = 2147483647.0;
                    break;
                case MatrixElemTypeId.UInt64:
                    min = 0.0;
                    max = 1.8446744073709552E+19;
                    break;
                case MatrixElemTypeId.Int64:
                    min = -9.2233720368547758E+18;
                    max = 9.2233720368547758E+18;
                    break;
                default:
                    max = m.Maximum();
                    min = m.Minimum();
                    break;
            }
        }
       
        [Description("Function: imshow\n\nImage visualization function.\n\nParameters:\nimg - an image to display\nrange - the range of the data. The data will be automatically scaled to the range [0,255].\n\n:function [y : qimshow] = imshow(img, range)\n\n\n"), Category("Visualization"), QObject.MemberVisible]
        public static ImshowController imshow(QValue image, QValue range)
        {
            if ((image.type != QValue.Types.QVT_MATRIX) || (range.type != QValue.Types.QVT_MATRIX))
            {
                throw new InvalidOperationException("imshow: arguments should be a realvalued matrix!");
            }
            Matrix im = (Matrix)image;
            Matrix matrix2 = (Matrix)range;
            double minval, maxval;
            // A two-element range is read as [min, max]. Any other size, for example an empty
            // matrix, falls back to the range that GetMatrixValueRange works out from the image.
            if (matrix2.numel == 2L)
            {
                matrix2.BeginRead();
                maxval = matrix2[1];
                minval = matrix2[0];
            }
            else
            {
                GetMatrixValueRange(im, out minval, out maxval);
            }
            return imshow(im, minval, maxval);
        }

        /// <summary>
        /// Current plot target for the labelling functions. It is set by each plot call, cleared by
        /// hold("off"/"invisible") and by the plot window's destroy handler, and it takes priority
        /// over the image fields in title.
        /// </summary>
        public static Plot activePlot = null;
        public static System.Windows.Forms.Form activeImViewForm = null;
        /// <summary>
        /// Window of the image shown most recently. It is cleared when that window is destroyed,
        /// and title uses it when no plot or WinForms form is current.
        /// </summary>
        public static Gtk.Window activeImGtkViewForm = null;
        /// <summary>
        /// Display reused by imshow while hold is on; hold also checks it when reporting whether a
        /// figure exists.
        /// </summary>
        public static IImageDisplay activeImDisplay = null;
        /// <summary>
        /// When true, the next plot or imshow call reuses the current figure instead of creating a
        /// new one.
        /// </summary>
        public static bool holdOn = false;
        /// <summary>
        /// When true, plot functions skip opening windows. The imshow path does not read this flag.
        /// </summary>
        public static bool holdInvisible = false;
        /// <summary>
        /// Frames per second used to pace repeated imshow calls under hold; zero means no waiting.
        /// </summary>
        public static double synchronizationFrameRate = 0.0;
        /// <summary>
        /// Default series colours, picked in order by series index. Any index past the end of this
        /// array gets Gray.
        /// </summary>
        private static readonly System.Drawing.Color[] plotColors = new System.Drawing.Color[]
        {
            System.Drawing.Color.Red,
            System.Drawing.Color.Green,
            System.Drawing.Color.Blue,
            System.Drawing.Color.Black,
            System.Drawing.Color.Orange
        };
        /// <summary>
        /// Running counter used only to number new image-viewer window titles.
        /// </summary>
        private static int figureIndex = 0;

        public enum ImShowRenderer
        {
            Gdiplus,
            OpenGL
        }
    }
}

namespace Quasar.GUI
{
    using System;

    /// <summary>
    /// Event data carrying a position array. The constructor stores the reference it is given, so
    /// later changes to that array are seen through pos.
    /// </summary>
    public class SelectPointEventArgs : EventArgs
    {
        public double[] pos;

        public SelectPointEventArgs(double[] pos)
        {
            this.pos = pos;
        }
    }
}
