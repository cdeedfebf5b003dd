using Cairo;
using OpenTK;
using QuickFont;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.Runtime.GUI.Drawing;
using Quasar.Runtime.GUI.Widgets;
using Quasar.Utils.Compress.LZMA;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Color = System.Drawing.Color;
using Matrix = Quasar.Computations.Math.Matrix;
using StringFormat = Quasar.Runtime.GUI.Drawing.StringFormat;
using StringAlignment = Quasar.Runtime.GUI.Drawing.StringAlignment;
using StringTrimming = Quasar.Runtime.GUI.Drawing.StringTrimming;
using Encoder = Quasar.Utils.Compress.LZMA.Encoder;
using Decoder = Quasar.Utils.Compress.LZMA.Decoder;

namespace Quasar.Runtime.GUI
{
    /// <summary>
    /// Defines a plot control.
    /// </summary>
    [QObject.ClassVisible("qplot")]
    [System.ComponentModel.Category("User interfaces")]
    [System.ComponentModel.Description("A plot control (as constructed by the function <plot>). Allows\nto manipulate many of the properties of the plot properties programmatically.")]
    public class Plot : QObject
    {
        /// <summary>
        /// The size (in pixels) of the margin around the plot.
        /// </summary>
        const double MARGIN = 5;

        /// <summary>
        /// Size (in pixels) of ticks that are shown around the plot.
        /// </summary>
        const double TICK_SIZE = 4;

        /// <summary>
        /// The width (in pixels) of the area in the legend that shows the markers.
        /// </summary>
        const double LEGEND_MARKERWIDTH = 24;

        /// <summary>
        /// Maximum number of individual points drawn for scatter plots.
        /// </summary>
        const int MAXPOINTS = 10000;

        /// <summary>
        /// Points to the plot widget on which we are currently drawing.
        /// </summary>
        [NonSerialized]
        public PlotWidget control;

        /// <summary>
        /// All data series that make up this plot.
        /// </summary>
        public List<Serie> Series = new List<Serie>();

        /// <summary>
        /// Indicates whether we are drawing a rectangle around the plot.
        /// </summary>
        bool _draw_box;
        
        /// <summary>
        /// Indicates whether we should draw a legend.
        /// </summary>
        bool _draw_legend;

        /// <summary>
        /// The title of this plot.
        /// </summary>
        string _title = "Chart";

        /// <summary>
        /// The window title of this plot.
        /// </summary>
        string _windowTitle = "Chart";

        /// <summary>
        /// A description of the x-axis (scale, limits, labels)
        /// </summary>
        public Axis xaxis = new Axis{ dim = 1 };

        /// <summary>
        /// A description of the y-axis (scale, limits, labels)
        /// </summary>
        public Axis yaxis = new Axis{ dim = 0 };

        /// <summary>
        /// The font that is used for drawing the axes.
        /// </summary>
        public FontDescription axesFont = new FontDescription("Arial", 8.5);

        /// <summary>
        /// The font that is used for drawing the title.
        /// </summary>
        public FontDescription titleFont = new FontDescription("Arial", 10);

        /// <summary>
        /// The font that is used for drawing the legend.
        /// </summary>
        public FontDescription legendFont = new FontDescription("Arial", 8.5);

        /// <summary>
        /// The color of the background.
        /// </summary>
        public Cairo.Color backgroundColor = CairoExtensions.SDColorToCairo(Color.White);

        /// <summary>
        /// The color of the foreground (texts, lines, tick marks,...)
        /// </summary>
        public Cairo.Color foregroundColor = CairoExtensions.SDColorToCairo(Color.Black);

        /// <summary>
        /// The color of the background behind the plot
        /// </summary>
        public Cairo.Color plotBackgroundColor = CairoExtensions.SDColorToCairo(Color.White);

        /// <summary>
        /// Determines whether horizontal grid lines are drawn.
        /// </summary>
        bool _xgrid_visible = true;

        /// <summary>
        /// Determines whether vertical grid lines are drawn.
        /// </summary>
        bool _ygrid_visible = true;

        /// <summary>
        /// The pen that is used when drawing the grid lines.
        /// </summary>
        [NonSerialized]
        public Pen grid_pen = new Pen(Color.Gray, 1f) { DashStyle = DashStyle.Dash };

        /// <summary>
        /// The left margin in pixels.
        /// </summary>
        double _left_margin = 50;

        /// <summary>
        /// The right margin in pixels.
        /// </summary>
        double _right_margin = 50;

        /// <summary>
        /// The top margin in pixels.
        /// </summary>
        double _top_margin = 40;

        /// <summary>
        /// The bottom margin in pixels.
        /// </summary>
        double _bottom_margin = 40;

        /// <summary>
        /// Determines the location of the legend in the plot.
        /// </summary>
        LegendLocations _legend_location = LegendLocations.TopRight;

        /// <summary>
        /// The angle of the tick labels for the x-axis.
        /// </summary>
        float _xticklabelangle = 0;

        /// <summary>
        /// Holds the positions of the ticks on the x-axis.
        /// </summary>
        Matrix _xtick = null;

        /// <summary>
        /// Holds the positions of the ticks on the y-axis.
        /// </summary>
        Matrix _ytick = null;

        /// <summary>
        /// Holds the labels of the ticks on the x-axis.
        /// </summary>
        Matrix _xticklabel = null;

        /// <summary>
        /// Holds the labels of the ticks on the y-axis.
        /// </summary>
        Matrix _yticklabel = null;

        /// <summary>
        /// The default renderer that is used to paint this plot.
        /// </summary>
        RendererTypes _default_renderer = RendererTypes.Cairo;

        /// <summary>
        /// The list of markers in the plot.
        /// </summary>
        public readonly List<PointMarker> pointMarkers = new List<PointMarker>();
        
        /// <summary>
        /// The rectangle defining the area that is used by the plot, excluding the title and axes but not the legend.
        /// i.e. for an ordinary 2D plot, this is the area spanned by the minimum and maximum values on the x
        /// and y axis.
        /// </summary>
        Cairo.Rectangle plotArea;

        /// <summary>
        /// The rectangle defining the entire area that is used for displaying the plot.
        /// </summary>
        Cairo.Rectangle displayArea;

        /// <summary>
        /// The list of vector layers, associated with the plot.
        /// </summary>
        [NonSerialized]
        readonly List<VectorLayer> vectorLayers = new List<VectorLayer>();

        /// <summary>
        /// Event raised when the user clicks on a mouse button.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Event raised when the user clicks on a mouse button.")]
        public Event on_mouse_down = new Event();

        /// <summary>
        /// Event raised when the user is moving the mouse.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Event raised when the user is moving the mouse.")]
        public Event on_mouse_move = new Event();

        /// <summary>
        /// Event raised when the user releases a mouse button.
        /// </summary>
        [MemberVisible]      
        [System.ComponentModel.Description("Event raised when the user releases a mouse button.")]
        public Event on_mouse_up = new Event();

        /// <summary>
        /// Event raised when the user selects a point with the point selection tool.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Event raised when the user selects a point with the point selection tool.")]
        public Event on_select_point = new Event();

        /// <summary>
        /// Event raised when the user starts pressing a key using the keyboard.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Event raised when the user starts pressing a key using the keyboard.")]
        public Event on_key_press = new Event();

        /// <summary>
        /// Event raised when the user releases a keyboard key.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Event raised when the user releases a keyboard key.")]
        public Event on_key_release = new Event();

        private static readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>
        {
            {"r", Color.Red}, 
            {"g", Color.Green}, 
            {"b", Color.Blue}, 
            {"k", Color.Black}, 
            {"m", Color.Magenta}, 
            {"c", Color.Cyan}, 
            {"y", Color.Yellow}
        };

        /// <summary>
        /// Represents a serie of values that should be plotted in 2D as x and y pairs.
        /// </summary>
        public class Serie : QObject
        {
            /// <summary>
            /// The list of x-coordinates that should be plotted.
            /// </summary>
            public double[] xvals;

            /// <summary>
            /// The list of y-coordinates that should be plotted.
            /// </summary>
            public double[] yvals;

            /// <summary>
            /// The name of this serie.
            /// </summary>
            string _name;

            /// <summary>
            /// Thickness of plot line or marker edges
            /// </summary>
            float _lineWidth = 2;

            /// <summary>
            /// The size of the markers.
            /// </summary>
            float _markerSize = 4;

            /// <summary>
            /// The dash style for the curve.
            /// </summary>
            public DashStyles LineStyle;

            /// <summary>
            /// The marker style that is used when drawing the curve.
            /// </summary>
            public MarkerTypes Marker;

            #region Constructors
            private Serie()
            {   

            }
            #endregion

            /// <summary>
            /// Initializes a new instance of the <see cref="Serie"/> class.
            /// </summary>
            /// <param name="xvals">The list of x coordinates to be plotted.</param>
            /// <param name="yvals">The list of y coordinates to be plotted.</param>
            public Serie(QValue xvals, QValue yvals)
            {
                if (xvals.type != QValue.Types.QVT_MATRIX)
                    throw new ApplicationException("(plot) xvals for serie should be a vector!");
                if (yvals.type != QValue.Types.QVT_MATRIX)
                    throw new ApplicationException("(plot) yvals for serie should be a vector!");
                var xmtx = (Matrix)xvals.value;
                var ymtx = (Matrix)yvals.value;
                // Both inputs must have the same element count; their shapes are not compared, and
                // the values are copied out in linear element order.
                if (xmtx.numel != ymtx.numel)
                    throw new ApplicationException("(plot) xvals and yvals should have the same length!");
                this.xvals = new double[xmtx.numel];
                this.yvals = new double[ymtx.numel];
                for (int i = 0; i < this.xvals.Length; i++)
                {
                    this.xvals[i] = xmtx[i];
                    this.yvals[i] = ymtx[i];
                }
                this.color = Color.Blue;
            }


            /// <summary>
            /// Initializes a new instance of the <see cref="Serie"/> class.
            /// </summary>
            /// <param name="xvals">The list of x coordinates to be plotted.</param>
            /// <param name="yvals">The list of y coordinates to be plotted.</param>
            /// <param name="style">The line or marker style that need to be used.</param>
            public Serie(QValue xvals, QValue yvals, QValue style)
                : this(xvals, yvals, style, QValue.Empty)
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Serie"/> class.
            /// </summary>
            /// <param name="xvals">The list of x coordinates to be plotted.</param>
            /// <param name="yvals">The list of y coordinates to be plotted.</param>
            /// <param name="style">The line or marker style that need to be used.</param>
            /// <param name="color">The color that should be used when plotting the curve.</param>
            public Serie(QValue xvals, QValue yvals, QValue style, QValue color)
                : this(xvals, yvals)
            {
                // With no separate colour argument, the colour is parsed from the style string, so
                // "r--" gives red.
                this.color = color.Equals(QValue.Empty) ? ParseColor(style) : ParseColor(color);
                if (!style.Equals((QValue.Empty)))
                    ParseLineStyle(style, out LineStyle, out Marker);
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Serie"/> class.
            /// </summary>
            /// <param name="xvals">The list of x coordinates to be plotted.</param>
            /// <param name="yvals">The list of y coordinates to be plotted.</param>
            /// <param name="name">The name of this serie.</param>
            /// <param name="style">The line or marker style that need to be used.</param>
            /// <param name="color">The color that should be used when plotting the curve.</param>
            public Serie(QValue xvals, QValue yvals, QValue name, QValue style, QValue color)
                : this(xvals, yvals, style, color)
            {
                if (name.type != QValue.Types.QVT_STRING)
                    throw new ApplicationException("(plot) serie name should be a string!");
                this.name = (string)name.value;
            }

            /// <summary>
            /// Triggered when this serie has been updated.
            /// </summary>
            public event EventHandler OnUpdate;

            /// <summary>
            /// Gets/sets the name of this serie
            /// </summary>
            [MemberVisible]
            [System.ComponentModel.Description("Gets/sets the name of this serie")]
            public string name
            {
                get
                {
                    return _name;
                }
                set
                {
                    _name = value;
                    if (OnUpdate != null)
                        OnUpdate(this, EventArgs.Empty);
                }

            }

            /// <summary>
            /// Gets/sets the line width for this serie
            /// </summary>
            [MemberVisible]
            [System.ComponentModel.Description("Gets/sets the line width for this serie")]
            public float line_width
            {
                get
                {
                    return _lineWidth;
                } 
                set
                {
                    _lineWidth = value;
                    if (OnUpdate != null)
                        OnUpdate(this, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Gets/sets the marker size of this serie
            /// </summary>
            [MemberVisible]
            [System.ComponentModel.Description("Gets/sets the marker size of this serie")]
            public float marker_size
            {
                get
                {
                    return _markerSize;
                }
                set
                {
                    _markerSize = value;
                    if (OnUpdate != null)
                        OnUpdate(this, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Gets/sets the line style for this serie
            /// </summary>
            [MemberVisible]
            [System.ComponentModel.Description("Gets/sets the line style for this serie")]
            public string line_style
            {
                get
                {
                    return LineStyle.ToString().ToLower();  
                }
                set
                {
                    LineStyle = (DashStyles)Enum.Parse(typeof(DashStyles), value, true);
                    if (OnUpdate != null)
                        OnUpdate(this, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Gets/sets the marker for this serie
            /// </summary>
            [MemberVisible]
            [System.ComponentModel.Description("Gets/sets the marker for this serie")]
            public string marker
            {
                get
                {
                    return Marker.ToString().ToLower();
                }
                set
                {
                    Marker = (MarkerTypes)Enum.Parse(typeof(MarkerTypes), value, true);
                    if (OnUpdate != null)
                        OnUpdate(this, EventArgs.Empty);
                }
            }


            /// <summary>
            /// The color of this serie.
            /// </summary>
            public Color color;

            /// <summary>
            /// Gets the x-coordinates of the serie.
            /// </summary>
            [MemberVisible]
            [System.ComponentModel.Description("Gets the X values for this serie")]
            public Matrix x
            {
                get
                {
                    // The values are pushed onto the evaluation stack and assembled into a new
                    // matrix on each call.
                    var engine = CoreLibrary.ComputationEngine;
                    foreach (var value in xvals)
                        engine.EvaluationStack.Push(value);
                    engine.ConstructMatrix(xvals.Length);
                    return (Matrix)engine.EvaluationStack.Pop();
                }

            }

            /// <summary>
            /// Gets the y-coordinates of the serie.
            /// </summary>
            [MemberVisible]
            [System.ComponentModel.Description("Gets the Y values for this serie")]
            public Matrix y
            {
                get
                {
                    var engine = CoreLibrary.ComputationEngine;
                    foreach (var value in yvals)
                        engine.EvaluationStack.Push(value);
                    engine.ConstructMatrix(yvals.Length);
                    return (Matrix)engine.EvaluationStack.Pop();
                }
            }

            /// <summary>
            /// Type of the plot
            /// </summary>
            public PlotTypes Type;

            /// <summary>
            /// Indicates whether this serie is selected (highlighted in the legend)
            /// </summary>
            public bool Selected;

            /// <summary>
            /// Indicates whether we should use the default marker for scatter plots or not.
            /// </summary>
            public bool UseDefaultMarker
            {
                get
                {
                    // Both Dot and None count as the default marker.
                    return Marker == MarkerTypes.Dot || Marker == MarkerTypes.None;
                }
            }
        }

        /// <summary>
        /// Defines the range of value that need to be represented on an axis.
        /// </summary>
        public class Range
        {
            /// <summary>
            /// Default constructor.
            /// </summary>
            public Range()
            {
            }

            /// <summary>
            /// The minumum value, or null if it needs to be auto-determined.
            /// </summary>
            public double? min;

            /// <summary>
            /// The maximum value, or null if it needs to be auto-determined.
            /// </summary>
            public double? max;

            /// <summary>
            /// The step size of both axes, or null if it needs to be auto-determined.
            /// </summary>
            public double? step;

            /// <summary>
            /// The precision (number of digits after decimal dot) that should be used when displaying
            /// numbers on the axis.
            /// </summary>
            public int precision;

            /// <summary>
            /// When not null the ticks are set manually using these values.
            /// Otherwise the ticks are detected automatically using min,max and step.
            /// </summary>
            public double[] manualTicks;

            /// <summary>
            /// When not null the tick labels are set manually.
            /// </summary>
            public string[] manualLabels;

            /// <summary>
            /// When true, a logarithmic scale will be used.
            /// </summary>
            public bool logarithmic = false;

            /// <summary>
            /// Gets a sequence of positions where ticks should be drawn.
            /// </summary>
            public double[] Ticks
            {
                get
                {
                    // Automatic ticks require min, max and step to be set, as they are on a Range
                    // returned by ComputeRange; on a user range with nulls, .Value throws.
                    return manualTicks ?? (logarithmic ? CoreUtils.LogSequence(min.Value, max.Value, step.Value) : CoreUtils.Sequence(min.Value, max.Value, step.Value));
                }
            }

            /// <summary>
            /// Gets a sequence of labels for the axis ticks.
            /// </summary>
            public string[] Labels
            {
                get
                {
                    return manualLabels ??
                            Ticks.Select(
                                tick =>
                                tick.ToString(precision > 0 && Math.Abs(min.Value) < 10 && Math.Abs(max.Value) < 10 ? "0." + new string('0', precision) : "G4")).
                                ToArray();
                }
            }

            /// <summary>
            /// Indicates whether a log range is wrongly specified (i.e. neither limit may be zero or negative)
            /// </summary>
            public bool IsInvalidLogRange
            {
                get
                {
                    // A log range is invalid unless both limits are present and strictly positive.
                    return logarithmic && !(min.HasValue && max.HasValue && min.Value > 0 && max.Value > 0);
                }
            }

        }

        /// <summary>
        /// Describes an axis on the plot.
        /// </summary>
        public class Axis
        {
            /// <summary>
            /// The label of the axis.
            /// </summary>
            public string label = String.Empty;

            /// <summary>
            /// The dimension where this axis lives on (0 = y axis, 1 = x axis)
            /// </summary>
            public int dim;

            /// <summary>
            /// The range of values that need to be represented on this axis.
            /// </summary>
            public Range range = new Range();

            /// <summary>
            /// Determines whether a value is a finite number.
            /// </summary>
            private static bool numberFilter(double x)
            {
                return !Double.IsNaN(x) && !Double.IsInfinity(x);
            }

            /// <summary>
            /// Computes the most suitable step size for a range of values.
            /// </summary>
            /// <param name="min">The minimum value that should be plotted.</param>
            /// <param name="max">The maximum value that should be plotted.</param>
            /// <param name="base10">When true, divisions will always be performed in multiples of 10.</param>
            static double ComputeStep(double min, double max, bool base10 = false)
            {
                // An infinite span, such as one limit at ±Infinity, falls back to a step of 1 so
                // the loops below terminate.
                if (Double.IsInfinity(max - min))
                    return 1;
                var step = Quasar.Computations.Math.Math2.NextPow10(max - min);
                // A zero span would never shrink below 4 * step, so it is answered with a fixed
                // step.
                if (step == 0)
                    return 1e-1f;
                // Starts from a power of ten at least as large as the span and shrinks it tenfold
                // until the span holds more than four steps; doubling then keeps at most ten
                // steps. For example, a span of 7: NextPow10 is assumed to give 10, then 1 (7 >
                // 4), so the result is 1 with 7 steps. A span of 37: start at 100, then 10,
                // leaving 3.7 steps; now 4 * 10 >= 37, so the step becomes 1, and doubling gives
                // 2, 4, then 37 / 4 = 9.25, so the step is 4.
                while (4 * step >= max - min)
                    step *= 1e-1;
                while (!base10 && (max - min) / step > 10)
                    step *= 2;
                return step;
            }

            static double ComputeLogStep(double min, double max)
            {
                if (min <= 0 || max <= 0)
                    return ComputeStep(min, max, true);
                // The step is computed in decades and then turned back into a multiplicative
                // factor; Math.Max clamps it to at least one decade (a factor of at least 10).
                return Math.Pow(10, Math.Max(1, ComputeStep(Math.Log10(min), Math.Log10(max), true)));
            }

            static int countDigits(double digits)
            {
                string str = digits.ToString("F");
                int dotIndex = str.IndexOf('.');
                // Counts the characters after the first '.' in the "F"-formatted value.
                return dotIndex > 0 ? str.Substring(dotIndex + 1).Length : 0;
            }

            /// <summary>
            /// Computes a big enough range of valid values for representing the specified set of series on this axis.
            /// </summary>
            /// <param name="series">The series of values that should be plotted on the axis.</param>
            public Range ComputeRange(List<Serie> series)
            {
                // First: determine the minimum and maximum values
                var min = range.min ?? (series.Count > 0 ? series.Min(s => (dim == 1 ? s.xvals : s.yvals).Where(numberFilter).MinOrDefault()) : 0);
                var max = range.max ?? (series.Count > 0 ? series.Max(s => (dim == 1 ? s.xvals : s.yvals).Where(numberFilter).MaxOrDefault()) : 0);

                // A log axis cannot show zero or negative limits, so the axis permanently falls
                // back to linear. This changes range.logarithmic on the stored range, not only on
                // the result.
                if (min <= 0 || max <= 0)
                {
                    if (range.logarithmic)
                    {
                        Console.WriteLine("(plot) warning: the axis is set to logarithmic scale but some of the data points are negative!");
                        range.logarithmic = false;
                    }
                }
                    
                double? _step;
                bool bar = false;

                // Second: determine the step size
                double[] _manualTicks = range.manualTicks;
                if (dim == 1)
                {
                    bar = series.Any(s => s.Type == PlotTypes.Bar);
                    // Bar charts force one tick per integer from min to max and pad the range by
                    // half a unit on each side, so the outermost bars are not clipped. The
                    // snapping step below is skipped for bars.
                    if (bar)
                    {
                        _step = 1;
                        // This replaces any manual x ticks while a bar serie is present.
                        _manualTicks = CoreUtils.Sequence(min, max, 1.0);
                        min -= 0.5;
                        max += 0.5;
                    }
                    else
                    {
                        _step = range.step ?? (range.logarithmic ? ComputeLogStep(min, max) : ComputeStep(min, max));
                    }
                }
                else
                {
                    _step = range.step ?? (range.logarithmic ? ComputeLogStep(min, max) : ComputeStep(min, max));
                }

                if (!bar)
                {
                    // NaN appears when a serie has no finite value on this axis; the range then
                    // defaults to start at 0 with a step of 1.
                    if (double.IsNaN(min))
                    {
                        min = 0;
                        _step = 1;
                    }
                    if (double.IsNaN(max))
                    {
                        max = 0;
                        _step = 1;
                    }

                    // A zero-width range would make the coordinate mapping divide by zero.
                    if (min == max)
                        max = min + 1;


                    // Third: adjust minimum and maximum values to span a multiple of the step size.
                    if (!range.logarithmic)
                    {
                        // A user-set limit is kept unless the range crosses zero; auto-determined
                        // limits are rounded outward to whole steps. For example, -3.2 to 7.1 with
                        // a step of 2 becomes -4 to 8.
                        if ((range.max == null) || ((min < 0) && (max > 0)))
                            max = Math.Ceiling(max / _step.Value) * _step.Value;

                        if ((range.min == null) || ((min < 0) && (max > 0)))
                            min = Math.Floor(min / _step.Value) * _step.Value;
                    }
                }

                return new Range
                {
                    min = min,
                    max = max,
                    step = _step.Value,
                    precision = Math2.Max(0, -(int)Math.Round(Math.Log10(_step.Value)), countDigits(min), countDigits(max)),
                    manualTicks = _manualTicks,
                    manualLabels = range.manualLabels,
                    logarithmic = range.logarithmic
                };
            }
        }

        /// <summary>
        /// The legend location types.
        /// </summary>
        public enum LegendLocations
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight,
            TopLeftOutside,
            TopRightOutside,
            BottomLeftOutside,
            BottomRightOutside
        }

        /// <summary>
        /// Indicates whether a rectangle is drawn around the plot.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Indicates whether we are drawing a rectangle around the plot.")]
        public bool draw_box
        {
            get
            {
                return _draw_box;
            }
            set
            {
                _draw_box = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Indicates whether a legend is drawn for this plot.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Indicates whether a legend is drawn for this plot")]
        public bool draw_legend
        {
            get
            {
                return _draw_legend;
            }
            set
            {
                _draw_legend = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Indicates where the legend is located
        /// </summary>
        public string legend_location
        {
            get
            {
                return _legend_location.ToString().ToLower();
            }
            set
            {
                _legend_location = (LegendLocations)Enum.Parse(typeof(LegendLocations), value, true);
                InternalUpdate();
            }
        }

        /// <summary>
        /// Points to the title of this plot.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the title of this plot control (similar to the function `title`).")]
        public string title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/set the window title for this plot.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the window title for this plot.")]
        public string windowTitle
        {
            get
            {
                return _windowTitle;
            }
            set
            {
                _windowTitle = value;
                if((control != null) && control.Parent is Gtk.Window)
                    ((Gtk.Window)control.Parent).Title = value;
            }
        }

        /// <summary>
        /// Gets/sets whether to display the vertical grid lines.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the visibility of the vertical grid lines")]
        public bool xgrid_visible
        {
            get
            {
                return _xgrid_visible;
            }
            set
            {
                _xgrid_visible = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/sets whether to display the horizontal grid lines.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the visibility of the horizontal grid lines")]
        public bool ygrid_visible
        {
            get
            {
                return _ygrid_visible;
            }
            set
            {
                _ygrid_visible = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/sets the size of the left margin.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the size of the left margin (in pixels)")]
        public double left_margin
        {
            get
            {
                return _left_margin;
            }
            set
            {
                _left_margin = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/sets the size of the top margin (only affects the area within the axes, not the size of any titles/legend)
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the size of the top margin (in pixels)")]
        public double top_margin
        {
            get
            {
                return _top_margin;
            }
            set
            {
                _top_margin = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/sets the size of the bottom margin (only affects the area within the axes, not the size of any titles/legend)
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the size of the bottom margin (in pixels)")]
        public double bottom_margin
        {
            get
            {
                return _bottom_margin;
            }
            set
            {
                _bottom_margin = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/sets the size of the right margin (in pixels)
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the size of the right margin (in pixels)")]
        public double right_margin
        {
            get
            {
                return _right_margin;
            }
            set
            {
                _right_margin = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/sets the font used for drawing the axes.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the font used for drawing the axes")]
        public string axes_fontname
        {
            get
            {
                return axesFont.name;
            }

            set
            {
                axesFont.name = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/sets the size of the font used for drawing the axes.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the size of the font used for drawing the axes")]
        public double axes_fontsize
        {
            get
            {
                return axesFont.size;
            }

            set
            {
                axesFont.size = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/sets the font used for drawing the title.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the font used for drawing the title")]
        public string title_fontname
        {
            get
            {
                return titleFont.name;
            }

            set
            {
                titleFont.name = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/sets the size of the font used for drawing the title.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the size of the font used for drawing the title")]
        public double title_fontsize
        {
            get
            {
                return titleFont.size;
            }

            set
            {
                titleFont.size = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/sets the font used for drawing the legend.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the font used for drawing the legend")]
        public string legend_fontname
        {
            get
            {
                return legendFont.name;
            }

            set
            {
                legendFont.name = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Gets/sets the size of the font used for drawing the legend.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the size of the font used for drawing the legend")]
        public double legend_fontsize
        {
            get
            {
                return legendFont.size;
            }

            set
            {
                legendFont.size = value;
                InternalUpdate();
            }
        }

        /// <summary>
        /// Adds a serie to this plot.
        /// </summary>
        public void Add(Serie serie)
        {
            Series.Add(serie);
            // Unnamed series are numbered from 1 by their position in the list.
            if (String.IsNullOrEmpty(serie.name))
                serie.name = String.Format("Serie {0}", 1 + Series.IndexOf(serie));
            InternalUpdate();
        }

        /// <summary>
        /// Determines whether the specified value represents a valid color.
        /// </summary>
        /// <param name="value">The value.</param>
        public static bool IsColor(QValue value)
        {
            return (value.type == QValue.Types.QVT_STRING || (value.type == QValue.Types.QVT_MATRIX &&
                                                              (((Matrix)value.value).numel == 3 ||
                                                               ((Matrix)value.value).numel == 4)));
        }

        /// <summary>
        /// Parses a color from a given value.
        /// </summary>
        /// <param name="value">The value.</param>
        public static Color ParseColor(QValue value)
        {
            switch (value.type)
            {
                case QValue.Types.QVT_STRING:
                    return ParseColorString((string)value.value);
                case QValue.Types.QVT_MATRIX:
                    var vector = (Matrix)value.value;
                    vector.BeginRead();
                    if (vector.numel == 3)
                        return Color.FromArgb(ParseIntensity(vector[0]), ParseIntensity(vector[1]),
                                              ParseIntensity(vector[2]));
                    if (vector.numel == 4)
                        return Color.FromArgb(ParseIntensity(vector[3]), ParseIntensity(vector[0]),
                                              ParseIntensity(vector[1]), ParseIntensity(vector[2]));
                    throw new ApplicationException("Color value should be either [R,G,B] or [R,G,B,A]!");
                default:
                    throw new ApplicationException("Wrong data type for color!");
            }
        }

        /// <summary>
        /// Parses a color from a given string with Matlab-syntax (based on the character names of colors).
        /// </summary>
        public static Color ParseColorString(string colorStr)
        {
            var regex = new Regex(@"[a-zA-Z]+");
            var match = regex.Match(colorStr);
            // Single-letter colour codes take precedence; other words are looked up as named .NET
            // colours, then scanned for a colour letter, and otherwise become black.
            if (match.Success && _colors.ContainsKey(match.Value))
            {
                return _colors[match.Value];
            }
            var col = Color.FromName(match.Value);
            // Color.FromName returns a transparent colour for unknown names, so an alpha below 255
            // means the lookup failed.
            if (col.A == 255)
                return col;
            foreach (char c in match.Value)
                if (_colors.ContainsKey(c.ToString()))
                    return _colors[c.ToString()];
            return Color.Black;
        }

        public static void ParseLineStyle(QValue value, out DashStyles lineStyle, out MarkerTypes marker)
        {
            lineStyle = DashStyles.Solid;
            marker = MarkerTypes.None;
            // A matrix style value means a colour was given in place of a style, so the defaults
            // of a solid line with no marker are kept.
            if (value.type == QValue.Types.QVT_MATRIX) // no marker.
                return;
            // The longer dash patterns are listed before their prefixes, so "--" wins over "-".
            // Later matches override earlier ones of the same kind.
            var regex = new Regex(@"(\-\-\.|\-\-|\-\.\.|\-\.|:|\-|\.|\+|\*|[xosdt])");
            var matches = regex.Matches((string)value.value);
            foreach(Match match in matches)
            {
                switch (match.Value)
                {
                    case "-":
                        lineStyle = DashStyles.Solid;break;
                    case ":":
                        lineStyle = DashStyles.Dot;break;
                    case "--":
                        lineStyle = DashStyles.Dash;break;
                    case "--.":
                        lineStyle = DashStyles.DashDashDot; break;
                    case "-.":
                        lineStyle = DashStyles.DashDot; break;
                    case "-..":
                        lineStyle = DashStyles.DashDotDot; break;
                    case ".":
                        marker = MarkerTypes.Dot; break;
                    case "+":
                        marker = MarkerTypes.Plus; break;
                    case "x":
                        marker = MarkerTypes.Cross; break;
                    case "o":
                        marker = MarkerTypes.Circle; break;
                    case "*":
                        marker = MarkerTypes.Star; break;
                    case "s":
                        marker = MarkerTypes.Square; break;
                    case "d":
                        marker = MarkerTypes.Diamond; break;
                    case "t":
                        marker = MarkerTypes.Triangle; break;
                }
            }
        }

        private static int ParseIntensity(double value)
        {
            if (value < 0) value = 0;
            if (value > 1) value = 1;
            // Intensities are clamped to [0, 1] and truncated; for example, 0.5 gives 127.
            return (int) (value*255);
        }

        /// <summary>
        /// Determines the appropriate x-range that will be used for this plot.
        /// </summary>
        public Range ComputeXRange()
        {
            return xaxis.ComputeRange(Series);
        }

        /// <summary>
        /// Determines the appropriate y-range that will be used for this plot.
        /// </summary>
        public Range ComputeYRange()
        {
            return yaxis.ComputeRange(Series);
        }

        private void DrawStar(DrawingSurface2D surface, double X, double Y, double innerRadius, double outerRadius,
                              int numWedges)
        {
            var points = new PointD[2 * numWedges];
            for (int i = 0; i < points.Length; i++)
            {
                // Points alternate between the outer and inner radius at equal angles, starting
                // straight up (-π/2).
                var alpha = (1.0 * i) / numWedges * Math.PI - Math.PI / 2;
                var radius = i % 2 == 1 ? innerRadius : outerRadius;
                points[i] = new PointD(X + Math.Cos(alpha) * radius, Y + Math.Sin(alpha) * radius);
            }
            surface.FillPoly(points);
        }
       
        /// <summary>
        /// Draws a marker with a given size, at a given location.
        /// </summary>
        private void DrawMarker(DrawingSurface2D surface, double X, double Y, double size, MarkerTypes marker)
        {
            switch (marker)
            {
                case MarkerTypes.Dot:
                    // The dot has a radius of 0.2 × size, unlike the other markers, which span
                    // ±size.
                    surface.FillEllipse(new Cairo.Rectangle(X - size * 0.2, Y - size * 0.2, 2 * size * 0.2, 2 * size * 0.2));
                    break;
                case MarkerTypes.Plus:
                    surface.DrawLine(X - size, Y, X + size, Y);
                    surface.DrawLine(X, Y - size, X, Y + size);
                    break;
                case MarkerTypes.Cross:
                    surface.DrawLine(X - size, Y - size, X + size, Y + size);
                    surface.DrawLine(X - size, Y + size, X + size, Y - size);
                    break;
                case MarkerTypes.Circle:
                    surface.DrawEllipse(new Cairo.Rectangle(X - size, Y - size, 2*size, 2*size));
                    break;
                case MarkerTypes.Star:
                    DrawStar(surface, X, Y, size*0.45, size*1.5, 5);
                    break;
                case MarkerTypes.Triangle:
                    surface.FillPoly(new PointD[] { new PointD(X, Y - size), new PointD(X - size, Y + size), new PointD(X + size, Y + size) });
                    break;
                case MarkerTypes.Square:
                    surface.DrawRectangle(new Cairo.Rectangle(X - size, Y - size, 2*size, 2*size));
                    break;
                case MarkerTypes.Diamond:
                    surface.DrawPoly(new PointD[]{
                                         new PointD(X, Y - size),
                                         new PointD(X + size, Y),
                                         new PointD(X, Y + size),
                                         new PointD(X - size, Y)
                                     },true);
                    break;
            }
        }

        /// <summary>
        /// Renders the plot onto a given surface.
        /// </summary>
        public void Paint(DrawingSurface2D surface, Cairo.Rectangle rect)
        {
            // Shrink the rectangle that we need to draw into a little.
            var area = rect;
            area = area.Inflate(-MARGIN, -MARGIN);

            // Compute the target rectangle
            area = new Cairo.Rectangle(
                area.X + _left_margin,
                area.Y + _top_margin,
                area.Width - _left_margin - _right_margin, area.Height - _top_margin - _bottom_margin);

            Cairo.Rectangle labelsize = new Cairo.Rectangle();
            // Rotated x labels need vertical room equal to the widest label width times
            // |sin(angle)|, so the plot area is shrunk by that height. Only positive angles
            // reserve this space.
            if (_xticklabelangle > 0)
            {
                labelsize =
                    ComputeXRange().Labels.Select(label => surface.MeasureString(label)).Aggregate(
                        CairoExtensions.Union);
                area = new Cairo.Rectangle(area.X, area.Y, area.Width,
                                             area.Height -
                                             labelsize.Width * Math.Abs(Math.Sin(Math2.DegreesToRadians(_xticklabelangle))));
            }
            
            Cairo.Rectangle legendarea = new Cairo.Rectangle();
            // Draw legend
            if (_draw_legend)
            {
                surface.SetFont(legendFont);
                foreach (var serie in Series)
                {
                    var panelSize = surface.MeasureString(serie.name);
                    legendarea = new Cairo.Rectangle(0, 0,
                                                     Math.Max(legendarea.Width, panelSize.Width + LEGEND_MARKERWIDTH),
                                                     legendarea.Height + panelSize.Height);
                }
                // The legend box is sized from every serie name plus the marker column, then
                // padded by 10 px on each side before it is positioned.
                legendarea = legendarea.Inflate(10, 10);
                switch (_legend_location)
                {
                    case LegendLocations.TopRightOutside:
                    case LegendLocations.TopRight:
                        legendarea = new Cairo.Rectangle(area.Right() - legendarea.Width, area.Y - 5, legendarea.Width,
                                                         legendarea.Height);
                        break;
                    case LegendLocations.TopLeftOutside:
                    case LegendLocations.TopLeft:
                        legendarea = new Cairo.Rectangle(area.X, area.Y - 5, legendarea.Width,
                                                         legendarea.Height);
                        break;
                    case LegendLocations.BottomLeftOutside:
                    case LegendLocations.BottomLeft:
                        legendarea = new Cairo.Rectangle(area.X, area.Bottom() - legendarea.Height - 5,
                                                         legendarea.Width, legendarea.Height);
                        break;
                    case LegendLocations.BottomRightOutside:
                    case LegendLocations.BottomRight:
                        legendarea = new Cairo.Rectangle(area.Right() - legendarea.Width,
                                                         area.Bottom() - legendarea.Height - 5, legendarea.Width,
                                                         legendarea.Height);
                        break;
                }
                // The outside locations take space away from the plot area; the inside ones
                // overlay it.
                switch (_legend_location)
                {
                    case LegendLocations.TopRightOutside:
                        area = new Cairo.Rectangle(area.X, area.Y, area.Width - legendarea.Width, area.Height);
                        break;
                    case LegendLocations.TopLeftOutside:
                        area = new Cairo.Rectangle(area.X, area.Y + legendarea.Height, area.Width,
                                                   area.Height - legendarea.Height);
                        break;
                    case LegendLocations.BottomRightOutside:
                        area = new Cairo.Rectangle(area.X,
                                                   area.Y + legendarea.Height,
                                                   area.Width - legendarea.Width,
                                                   area.Height - legendarea.Height);
                        break;
                    case LegendLocations.BottomLeftOutside:
                        area = new Cairo.Rectangle(area.X, area.Y, area.Width, area.Height - legendarea.Height);
                        break;
                }
            }
            // Keeps the plot area at least 1 px in each direction, so a tiny window cannot give a
            // zero or negative size to the coordinate mapping.
            area = new Cairo.Rectangle(area.X, area.Y, Math.Max(area.Width, 1), Math.Max(area.Height, 1));

            // Without a title, the 16 px reserved for it is given back to the plot area.
            if (_title.Length == 0)
                area = new Cairo.Rectangle(area.X, area.Y - 16, area.Width, area.Height + 16);

            // plotArea must be set before painting; the coordinate functions, gettransform and the
            // mouse handlers read it. Later reads see the area from the last paint.
            plotArea = area;
            displayArea = rect;

            // Render into the surface
            surface.PenColor = backgroundColor;
            surface.BrushColor = backgroundColor;
            // Filled 1 px past the rectangle on every side so no edge pixels are left unpainted.
            surface.FillRectangle(new Cairo.Rectangle(rect.X - 1, rect.Y - 1, rect.Width + 2, rect.Height + 2));
            surface.PushClippingRectangle();

            // A single pie serie switches the whole plot to pie rendering, and the other series
            // are drawn only as pie slices.
            bool hasPieChart = (from serie in Series where serie.Type == PlotTypes.PieChart select serie).Any();
            if (hasPieChart)
            {
                PaintPieChart(surface, rect, area);
            } else
            {
                PaintCurveScatterPlot(surface, rect, area);
            }

            if (_draw_legend)
            {
                legendarea = legendarea.Inflate(-5, -5).Offset(0, 4);

                surface.SetFont(legendFont);
                surface.PenColor = foregroundColor;
                surface.BrushColor = backgroundColor;
                surface.FillRectangle(legendarea);
                surface.DrawRectangle(legendarea);

                surface.PushClippingRectangle();
                surface.IntersectClippingRectangle(legendarea);
                var sf = new StringFormat
                {
                    horAlignment = StringAlignment.Left,
                    verAlignment = StringAlignment.Center,
                    trimming = StringTrimming.EllipsisCharacter,
                };

                foreach (var serie in Series)
                {
                    // Each serie gets an equal horizontal band of the legend, taken in list order.
                    var panel_y = legendarea.Y + Series.IndexOf(serie)*legendarea.Height/Series.Count;
                    var panel_x = legendarea.X + LEGEND_MARKERWIDTH;
                    var panel_height = legendarea.Height/Series.Count;

                    if (serie.Selected)
                    {
                        // A selected serie is highlighted with a band 10% darker than the
                        // background.
                        surface.BrushColor = new Cairo.Color(backgroundColor.R*0.9, backgroundColor.G*0.9, backgroundColor.B*0.9);
                        surface.FillRectangle(new Cairo.Rectangle(legendarea.X, panel_y, legendarea.Width, panel_height));

                    }

                    surface.BrushColor = foregroundColor;
                    surface.PenColor = foregroundColor;
                    surface.DrawFormatString(serie.name, new Cairo.Rectangle(panel_x, panel_y, legendarea.Width - LEGEND_MARKERWIDTH, panel_height), sf);
                    
                    surface.PenColor = serie.color.SDColorToCairo();
                    surface.BrushColor = serie.color.SDColorToCairo();
                    // Marker outlines use a 1 px pen; only the default marker keeps the serie's
                    // line width.
                    surface.PenWidth = serie.UseDefaultMarker ? serie.line_width : 1;
                    
                    var size = Math.Max(1, serie.marker_size);
                    switch (serie.Type)
                    {
                        case PlotTypes.Curve:
                        case PlotTypes.Bar:
                            surface.PenDashStyle = serie.LineStyle;
                            surface.DrawLine(legendarea.X + 5, panel_y + 0.5*panel_height, panel_x - 5,
                                             panel_y + 0.5*panel_height);
                            surface.PenDashStyle = DashStyles.Solid;
                            DrawMarker(surface, legendarea.X + 12, panel_y + 0.5*panel_height, size, serie.Marker);
                            break;
                        case PlotTypes.Scatter:
                            DrawMarker(surface, legendarea.X + 12, panel_y + 0.5*panel_height, size, serie.Marker);
                            break;
                        case PlotTypes.PieChart:
                            surface.FillRectangle(new Cairo.Rectangle(legendarea.X + 5, panel_y + 1, 12, panel_height - 3));
                            break;
                           
                    }
                }
                surface.PopClippingRectangle();
            }

            surface.PenColor = foregroundColor;

            if (!hasPieChart)
            {
                if (_draw_box)
                {
                    surface.DrawRectangle(area);
                }
                else
                {
                    surface.DrawPoly(new[] {
                                         new PointD(area.X, area.Y), 
                                         new PointD(area.X, area.Bottom()), 
                                         new PointD(area.Right(), area.Bottom())
                                     }, false);
                }
            }

            // Render the vector layers.
            if (vectorLayers.Count > 0)
            {
                // The same plot-to-screen transform applies to every layer. It is reset each
                // iteration because a layer's Paint may change it.
                var transform = gettransform();
                surface.PushTransform();
                foreach (var layer in vectorLayers)
                {
                    // Setup the proper transform
                    surface.SetTransform(transform[0, 0], transform[0, 1], transform[1, 0], transform[1, 1],
                                                  transform[0, 2], transform[1, 2]);
                    layer.Paint(surface, rect);
                }
                surface.PopTransform();
                // gettransform allocates a matrix, which is released here once the layers are
                // drawn.
                transform.Release();
            }

            // Draw markers
            if (pointMarkers.Count > 0)
            {
                Function coord_x, coord_y;
                var xrange = ComputeXRange();
                var yrange = ComputeYRange();
                GetCoordFunctions(xrange, yrange, out coord_x, out coord_y);
                foreach (var marker in pointMarkers)
                {
                    surface.PenColor = marker.color.SDColorToCairo();
                    surface.BrushColor = backgroundColor;
                    surface.PenWidth = marker.lineWidth;

                    var pt_x = coord_x(marker.coords.X);
                    var pt_y = coord_y(marker.coords.Y);
                    DrawMarker(surface, pt_x, pt_y, marker.markerSize, marker.marker);
                    surface.PenWidth = 1;
                    string text = String.Format("X={0}; Y={1}", marker.coords.X, marker.coords.Y);
                    var textSize = surface.MeasureString(text);
                    textSize = textSize.Offset(pt_x + 8, pt_y + 8 - textSize.Height/2);
                    var bgrect = textSize.Inflate(2, 2);
                    surface.FillRectangle(bgrect);
                    surface.BrushColor = foregroundColor;
                    surface.DrawString(text, textSize);
                    surface.PenColor = marker.color.SDColorToCairo();
                    surface.DrawRectangle(bgrect);
                }
            }

            // The cached tick and label matrices are dropped after each paint, so the next getter
            // call rebuilds them from the current ranges.
            if (_xtick != null)
            {
                _xtick.Release();
                _xtick = null;
            }
            if (_ytick != null)
            {
                _ytick.Release();
                _ytick = null;
            }

            if (_xticklabel != null)
            {
                _xticklabel.Release();
                _xticklabel = null;
            }
            if (_yticklabel != null)
            {
                _yticklabel.Release();
                _yticklabel = null;
            }
        }

        private void PaintCurveScatterPlot(DrawingSurface2D surface, Cairo.Rectangle rect, Cairo.Rectangle area)
        {
            Function coord_x;
            Function coord_y;
            
            // Compute the coordinate system
            var xrange = ComputeXRange();
            var yrange = ComputeYRange();
            GetCoordFunctions(xrange, yrange, out coord_x, out coord_y);

            // Draw title and x/y desciptions
            var sf = new StringFormat() { horAlignment = StringAlignment.Center, verAlignment = StringAlignment.Center};
            surface.BrushColor = foregroundColor;
            surface.PenColor = surface.BrushColor;

            surface.SetFont(titleFont);
            var size = surface.MeasureString("M");
            // The title sits 1.5 line heights above the plot area, where the top margin leaves
            // room for it.
            surface.DrawFormatString(_title, new Cairo.Rectangle(plotArea.X, plotArea.Y - 1.5 * size.Height, plotArea.Width, size.Height), sf);
            sf.horAlignment = sf.verAlignment = StringAlignment.Center;

            surface.SetFont(axesFont);
            size = surface.MeasureString("M");

            // Draw the label of the x and y axes.
            var ypos = new PointD(rect.X + 0.5*(plotArea.X - rect.X - 2*size.Height), plotArea.Y + 0.5*plotArea.Height);
            if (xaxis.label.Length > 0)
                surface.DrawFormatString(xaxis.label, CairoExtensions.FromLTRB(plotArea.X, plotArea.Bottom() + 2 * size.Height, plotArea.Right(), plotArea.Bottom() + 3 * size.Height), sf);
            if (yaxis.label.Length > 0)
            {
                surface.PushTransform();
                surface.TranslateTransform(ypos.X, ypos.Y);
                // The y label is rotated about its own centre point, so it reads bottom to top
                // beside the axis.
                surface.RotateTransform(-90);
                surface.TranslateTransform(-ypos.X, -ypos.Y);
                surface.DrawFormatString(yaxis.label, new Cairo.Rectangle(ypos.X - plotArea.Height * 0.5, ypos.Y - 10, plotArea.Height, 0), sf);
                surface.PopTransform();
            }
            
            sf.horAlignment = StringAlignment.Center;
            sf.verAlignment = StringAlignment.Left;
                
            // Draw the background of the plot
            surface.BrushColor = plotBackgroundColor;
            surface.FillRectangle(plotArea);

            // Draw the ticks on the x-axis
            foreach (var val in xrange.Ticks.Zip(xrange.Labels, (val, label) => new { val, label }))
            {
                surface.PenColor = foregroundColor;
                surface.BrushColor = foregroundColor;

                surface.DrawLine(coord_x(val.val), area.Bottom(), coord_x(val.val), area.Bottom() + 4);
                if (_xticklabelangle == 0)
                    surface.DrawFormatString(val.label, new Cairo.Rectangle(coord_x(val.val) - 30, area.Bottom() + 4, 60, 0), sf);
                else
                {
                    var labelFormat = new StringFormat{ horAlignment = StringAlignment.Left, verAlignment = StringAlignment.Center };
                    var textSize = surface.MeasureString(val.label);
                    surface.PushTransform();
                    surface.TranslateTransform(coord_x(val.val),area.Bottom() + 4);
                    surface.RotateTransform(-_xticklabelangle);
                    surface.DrawFormatString(val.label, new Cairo.Rectangle(-textSize.Width, 0, textSize.Width + 10, textSize.Height + 10), labelFormat);
                    surface.PopTransform();
                }
                if (_xgrid_visible)
                {
                    surface.PenColor = grid_pen.Color.SDColorToCairo();
                    surface.PenDashStyle = DashStyles.Dash;
                    surface.DrawLine(coord_x(val.val), area.Y, coord_x(val.val), area.Bottom());
                    surface.PenDashStyle = DashStyles.Solid;
                }
            }

            // Draw the ticks on the y-axis
            sf.horAlignment = StringAlignment.Right;
            sf.verAlignment = StringAlignment.Left;
            foreach (var val in yrange.Ticks.Zip(yrange.Labels, (val, label) => new { val, label }))
            {
                surface.PenColor = foregroundColor;
                surface.BrushColor = foregroundColor;

                surface.DrawLine(area.X - 4, coord_y(val.val), area.X, coord_y(val.val));
                surface.DrawFormatString(val.label, new Cairo.Rectangle(0, coord_y(val.val) - size.Height, area.X - 4 - 2, size.Height), sf);
                if (_ygrid_visible)
                {
                    surface.PenColor = grid_pen.Color.SDColorToCairo();
                    surface.PenDashStyle = DashStyles.Dash;
                    surface.DrawLine(area.X, coord_y(val.val), area.Right(), coord_y(val.val));
                    surface.PenDashStyle = DashStyles.Solid;
                }
            }

            // Draw the plot, clipped accordingly
            surface.IntersectClippingRectangle(plotArea);
            foreach (var serie in Series)
            {
                surface.PenColor = serie.color.SDColorToCairo();
                surface.BrushColor = serie.color.SDColorToCairo();

                switch (serie.Type)
                {
                    case PlotTypes.Curve:
                        // The curve is drawn in one pass, then markers with a 1 px pen, so markers
                        // are not drawn with the thicker line width.
                        PointD[] points = new PointD[serie.xvals.Length];
                        var markerSize = Math.Max(1, serie.marker_size);
                        for (int i = 0; i < serie.xvals.Length; i++)
                        {
                            points[i] = new PointD(coord_x(serie.xvals[i]), coord_y(serie.yvals[i]));
                        }
                        surface.PenDashStyle = serie.LineStyle;
                        surface.PenWidth = serie.line_width;
                        surface.DrawPoly(points, false);
                        surface.PenDashStyle = DashStyles.Solid;
                        surface.PenWidth = 1;
                        for (int i = 0; i < serie.xvals.Length; i++)
                        {
                            var x = coord_x(serie.xvals[i]);
                            var y = coord_y(serie.yvals[i]);
                            DrawMarker(surface, x, y, markerSize, serie.Marker);
                        }
                        break;
                    case PlotTypes.Scatter:
                        var sz = Math.Max(1, serie.marker_size);
                        surface.PenWidth = serie.UseDefaultMarker ? serie.line_width : 1;
                          
                        // Size-1 default markers are drawn as single points in one batch call; the
                        // MAXPOINTS stride does not apply on this path.
                        if (sz == 1 && serie.UseDefaultMarker)
                        {
                            var points1 = new PointD[serie.xvals.Length];
                            for (int i = 0; i < serie.xvals.Length; i++)
                            {
                                var x = coord_x(serie.xvals[i]);
                                var y = coord_y(serie.yvals[i]);
                                points1[i] = new PointD(x,y);
                            }
                            surface.DrawPoints(points1.ToArray());
                        }
                        else
                        {
                            // Stride is the ceiling of Length / MAXPOINTS, which caps drawn
                            // markers at about MAXPOINTS. For example, 25000 points gives (25000 +
                            // 9999) / 10000 = 3, so every third point is drawn (8334 markers).
                            var stride = serie.xvals.Length < MAXPOINTS
                                             ? 1 // Draw every single value when we have less than MAXPOINTS
                                             : (serie.xvals.Length + MAXPOINTS - 1)/MAXPOINTS; // Otherwise use a stride
                            for (int i = 0; i < serie.xvals.Length; i += stride)
                            {
                                var x = coord_x(serie.xvals[i]);
                                var y = coord_y(serie.yvals[i]);
                                DrawMarker(surface, x, y, sz, serie.Marker);
                            }
                        }
                        break;
                    case PlotTypes.Bar:
                        int index = Series.IndexOf(serie);

                        for (int i = 0; i < serie.xvals.Length; i++)
                        {
                            var x1 = coord_x(serie.xvals[i] - 0.4);
                            var x2 = coord_x(serie.xvals[i] + 0.4);
                            var y = coord_y(serie.yvals[i]);

                            // Each of n series takes one n-th of the 0.8-unit-wide slot around its
                            // x value, ordered by its index in Series. The factor (index + 1 -
                            // 0.1) leaves a gap of a tenth of a slot between neighbouring bars.
                            // For example, with 2 series, serie 1 covers 0.5 to 0.95 of the slot.
                            var x1b = x1 + index * (x2 - x1) / Series.Count;
                            var x2b = x1 + (index + 1 - 0.1) * (x2 - x1) / Series.Count;

                            // Bars grow upward from the bottom of the plot area, not from y = 0,
                            // so negative values draw with a negative height.
                            surface.FillRectangle(new Cairo.Rectangle(x1b, y, x2b - x1b, area.Bottom() - y));
                        }
                        break;
                }
            }
            surface.PopClippingRectangle();    
        }

        /// <summary>
        /// Renders the plot onto a given surface, as a pie chart.
        /// </summary>
        private void PaintPieChart(DrawingSurface2D surface, Cairo.Rectangle rect, Cairo.Rectangle area)
        {
            var minSize = Math.Min(area.Width, area.Height);
            // Shrinks the area to a centred square so the pie stays circular.
            area = new Cairo.Rectangle(area.X + 0.5f * (area.Width - minSize), area.Y + 0.5f * (area.Height - minSize), minSize, minSize);

            surface.BrushColor = backgroundColor;
            surface.FillEllipse(area);
            surface.PenColor = new Cairo.Color(0,0,0);

            // The pie is sized from the first y value of each serie only; further values are
            // ignored. A total of zero makes every slice angle NaN or infinite.
            var totalSum = Series.Sum(serie => serie.yvals[0]);
            double start = 0;
            var rainbowPoints = new[]
                                    {
                                        new Vector4d(1,0,0,0),
                                        new Vector4d(1,1,0,0),
                                        new Vector4d(0,1,0,0),
                                        new Vector4d(0,1,1,0),
                                        new Vector4d(0,0,1,0),
                                        new Vector4d(1,0,1,0),
                                        new Vector4d(1,0,0,0)

                                    };
            for (int i = 0; i < Series.Count; i++)
            {
                // Hue position on a six-segment colour wheel: with 4 series, t = 0, 1.5, 3, 4.5,
                // so the slices get red, orange, cyan and a blue-magenta blend. Because i <
                // Series.Count, t stays below 6 and ti + 1 never passes index 6.
                var t = (i*6.0)/Series.Count;
                var ti = (int)Math.Floor(t);
                var tf = Math2.Frac(t);
                var color = (1 - tf)*rainbowPoints[ti] + tf*rainbowPoints[ti + 1];
                var range = (360.0*Series[i].yvals[0])/totalSum;

                // The pie chart overwrites each serie's colour so the legend swatches match the
                // slices; any colour set by the user is lost once a pie is painted.
                Series[i].color = Color.FromArgb((int)(255 * color.X), (int)(255 * color.Y), (int)(255 * color.Z));
                surface.BrushColor = new Cairo.Color(color.X, color.Y, color.Z);
                surface.FillPie(area, start, range);
                surface.DrawPie(area, start, range);
                start += range;
            }
        }

        public delegate double Function(double x);

        /// <summary>
        /// Gets/sets the positions of the ticks on the x-axis
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the positions of the ticks on the x-axis")]
        public Matrix xtick
        {
            get
            {
                // Auto ticks are built lazily and cached until the next paint clears them.
                if (_xtick == null)
                {
                    var range = ComputeXRange();
                    Type outtype = CoreLibrary.ComputationEngine.FltType;
                    _xtick = CoreLibrary.ComputationEngine.MatrixFactory.New(AllocationFlags.ForceCPUTarget,
                                                                 GenericTypes.Cast(range.Ticks, outtype), 1,
                                                                 range.Ticks.Length);
                }
                return _xtick;
            }
            set
            {
                if (_xtick != null)
                    _xtick.Release();
                _xtick = value;
                // The stored matrix is kept with an extra reference, which is released on the next
                // set, at the end of a paint, or in Dispose.
                value.Addref();
                value.BeginRead();
                // Setting ticks fixes them on the axis range; they replace the automatic sequence
                // from then on.
                xaxis.range.manualTicks = (double[])GenericTypes.Cast(value.raw, typeof(double));
            }
        }

        /// <summary>
        /// Gets/sets the positions of the ticks on the y-axis
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the positions of the ticks on the y-axis")]
        public Matrix ytick
        {
            get
            {
                if (_ytick == null)
                {
                    var range = ComputeYRange();
                    Type outtype = CoreLibrary.ComputationEngine.FltType;
                    _ytick = CoreLibrary.ComputationEngine.MatrixFactory.New(AllocationFlags.ForceCPUTarget,
                                                                 GenericTypes.Cast(range.Ticks, outtype), 1,
                                                                 range.Ticks.Length);
                }
                return _ytick;
            }
            set
            {
                if (_ytick != null)
                    _ytick.Release();
                _ytick = value;
                value.Addref();
                value.BeginRead();
                yaxis.range.manualTicks = (double[])GenericTypes.Cast(value.raw, typeof(double));
            }
        }

        /// <summary>
        /// Gets/sets the angle (in degrees) of the tick labels on the x-axis.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the angle (in degrees) of the tick labels on the x-axis")]
        public float xticklabelangle
        {
            get
            {
                return _xticklabelangle;
            }
            set
            {
                _xticklabelangle = value;
                InternalUpdate();
            }
        }

        private static string[] GetStringArray(Matrix mtx)
        {
            mtx.BeginRead();
            // String matrices hand over their raw storage; others convert each element with
            // ToString.
            if (mtx.elemTypeId == MatrixElemTypeId.String)
                return mtx.raw_ptr<string>();
            var vals = new string[mtx.numel];
            for (int i = 0; i < vals.Length; i++)
            {
                vals[i] = mtx.GetAt(i).ToString();
            }
            return vals;
        }

        /// <summary>
        /// Gets/sets the labels of the ticks on the x-axis
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the labels of the ticks on the x-axis")]
        public Matrix xticklabel
        {
            get
            {
                if (_xticklabel == null)
                {
                    var range = ComputeXRange();
                    
                    _xticklabel = CoreLibrary.ComputationEngine.MatrixFactory.New(AllocationFlags.ForceCPUTarget,
                                                                      range.Labels, 1, range.Labels.Length);
                }
                return _xticklabel;
            }
            set
            {
                if (_xticklabel != null)
                    _xticklabel.Release();
                _xticklabel = value;

                value.Addref(); // We need to store the value so be careful to prevent the garbage collector from collecting it.
                xaxis.range.manualLabels = GetStringArray(value);

                update();
            }
        }
 
        /// <summary>
        /// Gets/sets the labels of the ticks on the y-axis
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets the labels of the ticks on the y-axis")]
        public Matrix yticklabel
        {
            get
            {
                if (_yticklabel == null)
                {
                    var range = ComputeYRange();

                    _yticklabel = CoreLibrary.ComputationEngine.MatrixFactory.New(AllocationFlags.ForceCPUTarget,
                                                                      range.Labels, 1, range.Labels.Length);
                }
                return _yticklabel;
            }
            set
            {
                if (_yticklabel != null)
                    _yticklabel.Release();
                _yticklabel = value;
                value.Addref(); // We need to store the value so be careful to prevent the garbage collector from collecting it.
                value.BeginRead();
                yaxis.range.manualLabels = GetStringArray(value);
                update();
            }
        }

        /// <summary>
        /// Gets/sets whether the data on the x-axis is displayed logarithmically
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets whether the data on the x-axis is displayed logarithmically")]
        public bool xlog
        {
            get
            {
                return xaxis.range.logarithmic;
            }
            set
            {
                xaxis.range.logarithmic = value;
            }
        }

        /// <summary>
        /// Gets/sets whether the data on the y-axis is displayed logarithmically
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Gets/sets whether the data on the x-axis is displayed logarithmically")]
        public bool ylog
        {
            get
            {
                return yaxis.range.logarithmic;
            }
            set
            {
                yaxis.range.logarithmic = value;
            }
        }

        /// <summary>
        /// Creates the widget which represents this plot.
        /// </summary>
        public Gtk.Widget CreateWidget()
        {
            if (control == null)
            {
                control = new PlotWidget(this, _default_renderer);
                control.WidthRequest = 540;
                control.HeightRequest = 360;
                // Clears the reference when the widget is destroyed, so the next call to
                // CreateWidget builds a new widget.
                control.Destroyed += (a, b) => control = null;
            }

            return control;
        }

        /// <summary>
        /// Shows the plot in a window.
        /// </summary>
        public Gtk.Container Show(bool useAdvancedFrameHandler = false)
        {
            // A new window is made only when there is no widget or it has no parent container;
            // otherwise the existing parent is returned.
            if(control == null || !(control.Parent is Gtk.Container))
            {
                if (!useAdvancedFrameHandler)
                {
                    CreateWidget();
                    var window = new Gtk.Window(Gtk.WindowType.Toplevel)
                                     {
                                         Decorated = true,
                                         TypeHint = Gdk.WindowTypeHint.Normal,
                                         BorderWidth = 2,
                                         CanFocus = true,
                                         Title = _windowTitle
                                     };
                    window.Add(control);
                    // In silent mode the window is built but neither shown nor registered.
                    if (!RuntimeSystem.SilentMode)
                    {
                        window.ShowAll();
                        RuntimeSystem.RegisterWindow(window);
                    }
                    return window;
                }
                else
                {
                    // Calls the script-level plot function with the range 0..0 to create a framed
                    // plot, then points its widget at this plot.
                    var engine = CoreLibrary.ComputationEngine;
                    engine.EvaluationStack.Push(0.0);
                    engine.EvaluationStack.Push(0.0);
                    engine.Process(OperatorTypes.OP_DOTDOT);
                    engine.FunctionCall("plot", 1);
                    Plot framePlot = (Plot)engine.EvaluationStack.Pop();
                    framePlot.control.Plot = this;
                    framePlot.control.Update();
                    return framePlot.control;
                }
            }
            
            return control.Parent as Gtk.Container;
        }

        /// <summary>
        /// Saves the plot as an encapsulated postscript (.EPS) file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="width_cm">The target width (in cm)</param>
        /// <param name="height_cm">The target height (in cm)</param>
        [MemberVisible]
        [System.ComponentModel.Description("Function: save_eps\n\nSaves the plot as an encapsulated postscript (.EPS) file.\n\n:function [] = qplot.save_eps(filename, width_cm, height_cm)\n\nParameters:\nfilename - the output file name\nwidth_cm - the target width (in cm)\nheight_cm - the target height (in cm)")]
        public void save_eps(string fileName, double width_cm, double height_cm)
        {
            var DPI = 144; // Force using Mac DPI.
            // At 144 DPI, one centimetre is about 56.7 dots; the default 10 × 8 cm gives about 567
            // × 454 dots.
            var dotsperCm = DPI / 2.54;
            var width_dots = width_cm * dotsperCm;
            var height_dots = height_cm * dotsperCm;
            using (var surf = new PSSurface(fileName, width_dots, height_dots))
            {
                surf.SetFallbackResolution(DPI, DPI);
                surf.DscComment("%%Title: Quasar plot to EPS conversion tool");
                surf.DscComment("%%Copyright: Copyright (C) 2013-" + System.DateTime.Now.Year + " Renreno");
                surf.BeginPageSetup();
                surf.DscComment("%%IncludeFeature: *PageSize A4");
                Render(surf, width_dots, height_dots);
            }
        }

        private void Render(Cairo.Surface surf, double width_dots, double height_dots)
        {
            // We don't want any background or ticks, just the plot, so we force-override a couple of settings.
            var oldBackgroundColor = backgroundColor;
            // The export background is swapped for the plot background while rendering and
            // restored afterwards. An exception in Paint would leave it swapped.
            backgroundColor = plotBackgroundColor;
            using (var cr = new Context(surf))
            {
                using (var graphics = new CairoDrawingSurface2D(cr, (int)width_dots, (int)height_dots, true))
                {
                    cr.Antialias = Antialias.Subpixel;
                    Paint(graphics,
                          new Cairo.Rectangle(0, 0, width_dots, height_dots));
                }
            }

            // The surface must be flushed and finished before its using block disposes it, or the
            // file may be incomplete.
            surf.Flush();
            surf.Finish();
            backgroundColor = oldBackgroundColor;
        }

        /// <summary>
        /// Saves the plot as an encapsulated postscript (.EPS) file
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        [MemberVisible]
        [System.ComponentModel.Description("Function: save_eps\n\nSaves the plot as an encapsulated postscript (.EPS) file (with size 8cm x 10cm).\n\n:function [] = qplot.save_eps(filename)\n\nParameters:\nfilename - the output file name\n")]
        public void save_eps(string fileName)
        {
            save_eps(fileName, 10, 8);
        }

        /// <summary>
        /// Saves the plot to a given PDF file, with desired width and height
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="width_cm">The target width (in cm)</param>
        /// <param name="height_cm">The target height (in cm)</param>
        [MemberVisible]
        [System.ComponentModel.Description("Function: save_pdf\n\nSaves the plot as a PDF file.\n\n:function [] = qplot.save_pdf(filename, width_cm, height_cm)\n\nParameters:\nfilename - the output file name\nwidth_cm - the target width (in cm)\nheight_cm - the target height (in cm)")]
        public void save_pdf(string fileName, double width_cm, double height_cm)
        {
            var DPI = 144; // Force using Mac DPI.
            var dotsperCm = DPI / 2.54;
            var width_dots = width_cm * dotsperCm;
            var height_dots = height_cm * dotsperCm;
            using (var surf = new PdfSurface(fileName, width_dots, height_dots))
            {
                surf.SetFallbackResolution(DPI, DPI);
                Render(surf, width_dots, height_dots);
            }
        }

        /// <summary>
        /// Saves the plot to a given PDF file, with default width and height
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        [MemberVisible]
        [System.ComponentModel.Description("Function: save_pdf\n\nSaves the plot as a PDF file (with size 8cm x 10cm).\n\n:function [] = qplot.save_pdf(filename)\n\nParameters:\nfilename - the output file name\n")]
        public void save_pdf(string fileName)
        {
            save_pdf(fileName, 10, 8);
        }

        /// <summary>
        /// Saves the plot as a postscript file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="width_cm">The target width (in cm)</param>
        /// <param name="height_cm">The target height (in cm)</param>
        [MemberVisible]
        [System.ComponentModel.Description("Function: save_ps\n\nSaves the plot as a postscript file.\n\n:function [] = qplot.save_ps(filename, width_cm, height_cm)\n\nParameters:\nfilename - the output file name\nwidth_cm - the target width (in cm)\nheight_cm - the target height (in cm)")]
        public void save_ps(string fileName, double width_cm, double height_cm)
        {
            var DPI = 144; // Force using Mac DPI.
            var dotsperCm = DPI / 2.54;
            var width_dots = width_cm * dotsperCm;
            var height_dots = height_cm * dotsperCm;
            using (var surf = new PSSurface(fileName, width_dots, height_dots))
            {
                surf.SetFallbackResolution(DPI, DPI);
                Render(surf, width_dots, height_dots);
            }
        }

        [MemberVisible]
        [System.ComponentModel.Description("Function: save_fig\n\nSaves the plot as a Quasar figure file (with file extension .qfig).\n\n:function [] = qplot.save_fig(filename)\n\nParameters:\nfilename - the output file name\n")]
        public void save_fig(string fileName)
        {
            var tmpStream = new MemoryStream();
            var serializer = new AltSerialize.AltSerializer(tmpStream);
            serializer.Serialize(this);
            tmpStream.Position = 0;

            var encoder = new Encoder();
            encoder.SetDefaultCoderProperties();  
            using (var outStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                // File layout: the ASCII header, a 4-byte version, 5 bytes of coder properties, an
                // 8-byte uncompressed length, then the compressed serialized plot. load_fig reads
                // the fields back in exactly this order.
                byte[] hdru8 = Encoding.ASCII.GetBytes(FIG_HEADER_STRING);
                outStream.Write(hdru8, 0, hdru8.Length);
                // BitConverter uses machine byte order; load_fig reads the fields with
                // BitConverter as well.
                outStream.Write(BitConverter.GetBytes(fileVersion), 0, 4);
                encoder.WriteCoderProperties(outStream);
                outStream.Write(BitConverter.GetBytes(tmpStream.Length), 0, 8);
                encoder.Code(tmpStream, outStream, -1, -1, null);
                outStream.Close();
            }
        }

        private const string FIG_HEADER_STRING = "QF10 - Quasar Figure Data / Renreno-fendelio-Ixrevex Uni. ";
        const int fileVersion = 1;

        public static Plot load_fig(string fileName)
        {
            CoreLibrary.LocateFileService(ref fileName, "load_fig");
            Decoder decoder = new Decoder();

            var uncompressed = new MemoryStream();

            int readFileVersion = 0;

            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                byte[] hdru8 = new byte[FIG_HEADER_STRING.Length];
                fs.Read(hdru8, 0, hdru8.Length);
                var hdr = Encoding.ASCII.GetString(hdru8);
                if (hdr != FIG_HEADER_STRING)
                {
                    throw new ApplicationException("load_fig: Invalid/unrecognized file format. Only Quasar figure files are accepted!");
                }
                byte[] riz = new byte[4];
                fs.Read(riz, 0, 4);
                readFileVersion = BitConverter.ToInt32(riz, 0);
                // Five property bytes, matching what the encoder writes before the length.
                byte[] properties = new byte[5];
                fs.Read(properties, 0, 5);
                byte[] fileLengthBin = new byte[8];
                fs.Read(fileLengthBin, 0, 8);
                long outSize = BitConverter.ToInt64(fileLengthBin, 0);
                
                decoder.SetDecoderProperties(properties);
                // The uncompressed length stored in the file tells the decoder when to stop.
                decoder.Code(fs, uncompressed, fs.Length, outSize, null);
            }

            uncompressed.Seek(0, SeekOrigin.Begin);
            // The file version is passed on so the deserializer can handle older layouts.
            var deserializer = new AltSerialize.AltSerializer(uncompressed) { FileVersion = readFileVersion };
            return (Plot)deserializer.Deserialize(typeof(Plot));    
        }

        /// <summary>
        /// Saves the plot as a postscript (with size 8cm x 10cm).
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        [MemberVisible]
        [System.ComponentModel.Description("Function: save_ps\n\nSaves the plot as a postscript (with size 8cm x 10cm).\n\n:function [] = qplot.save_ps(filename)\n\nParameters:\nfilename - the output file name\n")]
        public void save_ps(string fileName)
        {
            save_ps(fileName, 10, 8);
        }

        /// <summary>
        /// Saves the plot to a given scalable vector graphics file, with desired width and height.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="width_cm">The target width (in cm)</param>
        /// <param name="height_cm">The target height (in cm)</param>
        [MemberVisible]
        [System.ComponentModel.Description("Function: save_svg\n\nSaves the plot as a scalable vector graphics (SVG) file.\n\n:function [] = qplot.save_svg(filename, width_cm, height_cm)\n\nParameters:\nfilename - the output file name\nwidth_cm - the target width (in cm)\nheight_cm - the target height (in cm)")]
        public void save_svg(string fileName, double width_cm, double height_cm)
        {
            var DPI = 144; // Force using Mac DPI.
            var dotsperCm = DPI / 2.54;
            var width_dots = width_cm * dotsperCm;
            var height_dots = height_cm * dotsperCm;
            using (var surf = new SvgSurface(fileName, width_dots, height_dots))
            {
                surf.SetFallbackResolution(DPI, DPI);
                Render(surf, width_dots, height_dots);
            }
        }

        /// <summary>
        /// Saves the plot as an image file (by automatically recognizing the file extension). Most common image file formats are supported.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Function: save\n\nSaves the plot as an image file (by automatically recognizing the file extension).\nMost common image file formats are supported.\nThe default dimensions are 8cm x 10cm, at 144 DPI.\n\n:function [] = qplot.save(filename)\n\nParameters:\nfilename - the output file name\n")]
        public void save(string filename)
        {
            const double width = 10;
            const double height = 8;
            const int DPI = 144; // Force using Mac DPI.
            var dotsperCm = DPI / 2.54;
            var width_dots = width * dotsperCm;
            var height_dots = height * dotsperCm;

            switch (System.IO.Path.GetExtension(filename).ToLower())
            {
                case ".eps":
                    save_eps(filename, width, height);break;
                case ".pdf":
                    save_pdf(filename, width, height);break;
                case ".svg":
                    save_svg(filename, width, height);break;
                case ".ps":
                    save_ps(filename, width, height); break;
                case ".qfig":
                case ".fig":
                    save_fig(filename);break;
                default:
                    // Other extensions are rendered into a 32-bit ARGB bitmap, and System.Drawing
                    // picks the encoder from the file name.
                    using (var image = new Bitmap((int)width_dots, (int)height_dots, PixelFormat.Format32bppArgb))
                    {
                        var locked = image.LockBits(new System.Drawing.Rectangle(0, 0, (int)width_dots, (int)height_dots),
                                                    ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                        // On Mono the locked bits are zeroed first, so the image starts fully
                        // transparent.
                        if (RuntimeSystem.IsMono())
                            Unsafe.UnsafeZeroMemory(locked.Scan0, (int)width_dots*(int)height_dots*4);
                        using (var surface = new ImageSurface(locked.Scan0, Format.ARGB32, (int)width_dots, (int)height_dots,
                                                              4*(int) width_dots))
                        {
                            surface.SetFallbackResolution(DPI, DPI);
                            Render(surface, width_dots, height_dots);
                        }
                        image.UnlockBits(locked);
                        image.Save(filename);
                    }
                    break;
            }
        }

        /// <summary>
        /// Saves the plot data as a comma-separated value file.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Function: save_csv\n\nSaves the plot data as a comma-separated value file.\n:function [] = qplot.save_svg(filename)\n\nParameters:\nfilename - the output file name\n")]
        public void save_csv(string filename)
        {
            // Columns come in X/Y pairs per serie; shorter series leave empty cells below their
            // last value. With no series, Max throws.
            int maxlen = Series.Max(serie => serie.xvals.Length);
            var csvfile = new string[maxlen + 1, Series.Count * 2];
            for (int i = 0; i < Series.Count * 2; i++)
            {
                // Column i belongs to serie i / 2: even columns hold X and odd columns hold Y.
                var serie = Series[i >> 1];
                var vals = i % 2 == 0 ? serie.xvals : serie.yvals;
                csvfile[0, i] = serie.name + (i % 2 == 0 ? " X" : " Y");
                for (int j = 0; j < vals.Length; j++)
                    csvfile[1 + j, i] = vals[j].ToString();
            }
            using (var sw = new System.IO.StreamWriter(filename))
            {
                for (int i = 0; i < csvfile.GetLength(0); i++)
                {
                    for (int j = 0; j < csvfile.GetLength(1); j++)
                    {
                        if (j > 0) sw.Write(",");
                        sw.Write(csvfile[i, j]);
                    }
                    sw.WriteLine();
                }
            }
        }

        /// <summary>
        /// Displays the plot using a given rendering backend.
        /// </summary>
        /// <param name="renderer">The type of back-end that should be used: "opengl" or "cairo".</param>
        [MemberVisible]
        [System.ComponentModel.Description("Function: set_renderer\n\nSets the default renderer for this plot. Options are \"opengl\" and \"cairo\".\n\n:function [] = qplot.set_renderer(renderer : string)\n\nParameters:\nrenderer - The new renderer to use\n\n")]
        public void set_renderer(string renderer)
        {
            switch (renderer)
            {
                case "opengl":
                    _default_renderer = RendererTypes.OpenGL;break;
                case "cairo":
                    _default_renderer = RendererTypes.Cairo; break;
                default:
                    throw new ArgumentException("Unsupported renderer!");
            }
            if (control != null)
                control.Renderer = _default_renderer;
        }

        /// <summary>
        /// Closes and destroys the plot.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Causes the plot to close")]
        public void close()
        {
            if (control != null)
            {
                // The parent container is destroyed, not only the widget; this assumes the control
                // has a parent.
                control.Parent.Destroy();
            }
        }

        /// <summary>
        /// Gets/sets the cell array of series values that have been plotted on this figure.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Returns the series in this plot")]
        public Matrix series
        {
            get
            {
                var engine = CoreLibrary.ComputationEngine;
                foreach (var serie in Series)
                {
                    engine.EvaluationStack.Push(serie);
                }
                
                engine.ConstructMatrix(Series.Count);
                
                return (Matrix)engine.EvaluationStack.Pop();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Removes all layers associated with the plot.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Function: qplot.clearlayers\n\nRemoves all layers from this plot.\n\n:function [] = qplot.clearlayer()")]
        public void clearlayers()
        {
            // Each layer's reference, taken in addlayer, is released before the list is cleared.
            foreach (var layer in vectorLayers)
                layer.Release();
            vectorLayers.Clear();
            update();
        }

        /// <summary>
        /// Adds a new layer to the plot.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Function: qplot.addlayer\n\nAdds a new vector layer to this plot.\n\n:function [] = qplot.addlayer(layer : qvectorlayer)")]
        public void addlayer(VectorLayer layer)
        {
            layer.Addref();
            vectorLayers.Add(layer);
            update();
        }

        /// <summary>
        /// Updates the PlotWidget associated with this plot.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Function: qplot.update\n\nUpdates the plot (by re-rendering the content).\n\n:function [] = qplot.update()")]
        public void update()
        {
            if (control == null)
                return;
            control.QueueDraw();
        }

        /// <summary>
        /// Gets the 3x3 transform matrix.
        /// </summary>
        [MemberVisible]
        [System.ComponentModel.Description("Function: qplot.gettransform\n\nGets the transform that converts plot coordinates to screen coordinates.\nNote: the function does not take logarithmic transforms of the coordinate axes into account.\n\n:function [] = qplot.gettransform()")]
        public Matrix gettransform()
        {
            var xrange = ComputeXRange();
            var yrange = ComputeYRange();
            // Maps data units to pixels with y flipped, because screen y grows downward.
            var scale_transform = Matrix4d.Scale(plotArea.Width / (xrange.max.Value - xrange.min.Value), -plotArea.Height / (yrange.max.Value - yrange.min.Value), 1);
            // The extra -0.5 shifts the origin by half a data unit before scaling.
            var centre_transform = Matrix4d.CreateTranslation(-xrange.min.Value - 0.5, -yrange.min.Value - 0.5, 0);
            var position_transform = Matrix4d.CreateTranslation(plotArea.X, plotArea.Bottom(), 0);

            // The matrices are combined as translate, then scale, then position, and transposed
            // into column-vector form so the translation lands in column 3, which is read out as
            // the third column of the 2D matrix.
            var total = Matrix4d.Mult(Matrix4d.Mult(centre_transform, scale_transform), position_transform);
            total.Transpose();
            
            var engine = CoreLibrary.ComputationEngine;
            Matrix outm = engine.MatrixFactory.Alloc(AllocationFlags.ForceCPUTarget, engine.FltType, 3, 3);
            outm.BeginWrite();
            outm[0, 0] = total.M11;
            outm[0, 1] = total.M12;
            outm[0, 2] = total.M14;
            outm[1, 0] = total.M21;
            outm[1, 1] = total.M22;
            outm[1, 2] = total.M24;
            outm[2, 2] = 1.0;
            return outm;
        }

        public void GetCoordFunctions(Range xr, Range yr, out Function coord_x, out Function coord_y)
        {
            // Pixel positions are floored to whole pixels. On a log axis, non-positive values give
            // NaN or -Infinity from Log10.
            coord_x = xr.logarithmic
                          ? x => Math.Floor(plotArea.X + (float)((Math.Log10(x) - Math.Log10(xr.min.Value)) / (Math.Log10(xr.max.Value) - Math.Log10(xr.min.Value))) * plotArea.Width)
                          : (Function)(x => Math.Floor(plotArea.X + (float)((x - xr.min.Value) / (xr.max.Value - xr.min.Value)) * plotArea.Width));
            coord_y = yr.logarithmic
                          ? y => Math.Floor(plotArea.Y + plotArea.Height - (float)((Math.Log10(y) - Math.Log10(yr.min.Value)) / (Math.Log10(yr.max.Value) - Math.Log10(yr.min.Value))) * plotArea.Height)
                          : (Function)(y => Math.Floor(plotArea.Y + plotArea.Height - (float)((y - yr.min.Value) / (yr.max.Value - yr.min.Value)) * plotArea.Height));
        }

        /// <summary>
        /// These invert the mappings above without the flooring, so a round trip can be off by up
        /// to one pixel.
        /// </summary>
        public void GetInvCoordFunctions(Range xr, Range yr, out Function coord_x, out Function coord_y)
        {
            coord_x = xr.logarithmic
                          ? (Function)(x => (Math.Pow(10, (x - plotArea.X) / plotArea.Width * (Math.Log10(xr.max.Value) - Math.Log10(xr.min.Value)) + Math.Log10(xr.min.Value))))
                          : (x => (x - plotArea.X) / plotArea.Width * (xr.max.Value - xr.min.Value) + xr.min.Value);
            coord_y = yr.logarithmic
                          ? (Function)(y => (Math.Pow(10, (plotArea.Bottom() - y) / (plotArea.Height) * (Math.Log10(yr.max.Value) - Math.Log10(yr.min.Value)) + Math.Log10(yr.min.Value))))
                          : (y => (plotArea.Bottom() - y) / (plotArea.Height) * (yr.max.Value - yr.min.Value) + yr.min.Value);
        }

        /// <summary>
        /// Updates the whole plot and all of its constituent layers.
        /// </summary>
        void InternalUpdate()
        {
            if (control == null)
                return;
            control.QueueDraw();
        }

        /// <summary>
        /// X sets the left and right margins, and Y sets the top and bottom; each setter queues a
        /// redraw.
        /// </summary>
        public void SetMargins(PointD pointD)
        {
            var tmp = pointD.X;
            right_margin = tmp;
            left_margin = tmp;
            tmp = pointD.Y;
            bottom_margin = tmp;
            top_margin = tmp;
        }

        /// <summary>
        /// Sets the names of the series in the legend, followed by optional legend parameters.
        /// </summary>
        public void SetLegend(IEnumerable<string> serieNames)
        {
            int i = 0;
            draw_legend = true;
            // The first names rename series in order; anything after them is read as option/value
            // pairs.
            foreach (
                var name in 
                serieNames.Take(Series.Count))
                Series[i++].name = name;

            
            var rest = serieNames.Skip(Series.Count).GetEnumerator();
            while (rest.MoveNext())
            {
                switch (rest.Current.ToLower())
                {
                    case "location":
                        // A "location" given without a following value is ignored.
                        if (rest.MoveNext()) _legend_location = (LegendLocations)Enum.Parse(typeof(LegendLocations), rest.Current, true);break;
                    default:
                        CoreLibrary.error((QValue)"(legend) Unsupported parameter: ", (QValue)rest.Current);
                        break;
                }
            }
            InternalUpdate();
        }

        /// <summary>
        /// Returns the rectangle that contains the actual plot (i.e. the part where data points are plotted)
        /// </summary>
        public Cairo.Rectangle PlotArea
        {
            get
            {
                return plotArea;
            }
        }

        public enum PlotTypes
        {
            Curve,
            Scatter,
            Bar,
            PieChart
        }

        /// <summary>
        /// The types of markers that make up a scatter plot.
        /// </summary>
        public enum MarkerTypes
        {
            None,
            Dot,
            Plus,
            Cross,
            Circle,
            Star,
            Square,
            Diamond,
            Triangle
        }

        /// <summary>
        /// Represents a marker on a plot that may be dragged around.
        /// </summary>
        public class PointMarker
        {
            /// <summary>
            /// The location of the marker.
            /// </summary>
            public PointD coords;

            /// <summary>
            /// The marker type.
            /// </summary>
            public MarkerTypes marker;

            /// <summary>
            /// The color of this marker.
            /// </summary>
            public Color color;

            /// <summary>
            /// The width of the lines that are used in drawing this marker.
            /// </summary>
            public float lineWidth = 2;

            /// <summary>
            /// The size (or diameter) of the marker in pixels.
            /// </summary>
            public float markerSize = 4;
        }

        public override void Dispose()
        {
            base.Dispose();
            if (_xtick != null)
            {
                _xtick.Release();
                _xtick = null;
            }
            if (_ytick != null)
            {
                _ytick.Release();
                _ytick = null;
            }

            if (_xticklabel != null)
            {
                _xticklabel.Release();
                _xticklabel = null;
            }
            if (_yticklabel != null)
            {
                _yticklabel.Release();
                _yticklabel = null;
            }
        }
    }
}
