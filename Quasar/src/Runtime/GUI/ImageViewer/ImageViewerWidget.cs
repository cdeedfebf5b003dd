using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Gtk;
using Mono.Unix;
using Quasar.Runtime.GUI.Drawing;
using Quasar.Runtime.GUI.Widgets;
using Quasar.Computations;
using Quasar.Computations.CUDA;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.Compiler;
using Quasar.GUI;
using Quasar.Interpreter;


namespace Quasar.Runtime.GUI.ImageViewer
{
    /// <summary>
    /// Passes itself as the host to the drawing area it creates, and exposes zoom, scroll,
    /// intensity and 3D view state as members that area can read. It also implements IImageDisplay,
    /// so the same viewer can be driven from outside through that interface.
    /// </summary>
    public class ImageViewerWidget : VBox, IImageDisplay, IImageViewerHost
    {
        #region Attributes
        /// <summary>
        /// The matrix shown. The widget holds one reference taken with CoreLibrary.Addref;
        /// OnDestroyed releases it, and so does the Image setter when a new matrix replaces it.
        /// </summary>
        Matrix image;

        /// <summary>
        /// Either a GLDrawingArea or a CairoDrawingArea, chosen in CreateDrawingArea. It is
        /// replaced on every full-screen toggle and set to null in OnDestroyed, and the Image
        /// setter uses that null as its sign that the widget is destroyed.
        /// </summary>
        IImageViewerDrawingArea drawingArea;

        VBox vbox;
        Table table;
        Label titleLabel;
        HScrollbar horScrollbar;
        VScrollbar verScrollbar;
        HBox horScrollbarBox;

        /// <summary>
        /// Kept as fields so SetAutoScrollSize can reuse their step, page increment and page size
        /// each time it resets the scroll bounds.
        /// </summary>
        Adjustment horScrollbarAdjustment;
        Adjustment verScrollbarAdjustment;

        /// <summary>
        /// Last pointer position in widget pixels. The motion handlers compute deltas against it
        /// and then overwrite it, so panning, rotating and drag zooming each work on small steps
        /// rather than on the distance from the first press.
        /// </summary>
        double mouseHitposX;
        double mouseHitposY;

        /// <summary>
        /// Last file name passed to either SaveToFile overload.
        /// </summary>
        string fileName;

        /// <summary>
        /// Target zoom factor, where 1 means one screen pixel per image pixel. Only the Zoom
        /// property and its callers write it.
        /// </summary>
        double zoom = 1.0f;
        /// <summary>
        /// Zoom used for layout and coordinate mapping. Without animated browsing the Zoom setter
        /// copies zoom into it at once; with it, timer_Tick moves it towards zoom in steps.
        /// </summary>
        double internal_zoom = 1.0f;
        /// <summary>
        /// True after OnZoomFitActivated, so OnSizeAllocated re-fits the image after each resize.
        /// Any later assignment to Zoom clears it.
        /// </summary>
        bool fitToWindow;

        /// <summary>
        /// While true, scroll moves made by zoom code raise no OnScrollChanged; the Zoom setter and
        /// timer_Tick set it around their own scroll updates.
        /// </summary>
        bool suspendOnScrollChange;
        /// <summary>
        /// True while the Zoom setter writes the combo text, so ZoomComboBox_Changed ignores the
        /// Changed event it causes.
        /// </summary>
        bool suspendUpdate;

        /// <summary>
        /// Zoom combo entries. ZoomComboBox_Changed parses the number before the percent sign; the
        /// last entry has no number and triggers fit to window instead.
        /// </summary>
        readonly string[] ZoomCollection = new string[] { "3600%", "2400%", "1600%", "1200%", "800%", "700%", "600%", 
                                                          "500%", "400%", "300%", "200%", "175%", "150%", "125%", "100%", 
                                                          "66%", "50%", "33%", "25%", "16%", "12%", "8%", "5%", Catalog.GetString("Fit") };
        /// <summary>
        /// Editable combo built from ZoomCollection in the constructor and shown only when toolbar
        /// menus are enabled.
        /// </summary>
        readonly ToolbarComboBox ZoomComboBox;

        /// <summary>
        /// Value range for the auto window. Null means not yet computed; CalculateColorFilter fills
        /// a missing value from the image, and the Image setter resets both to null when a
        /// different matrix arrives.
        /// </summary>
        double? minIntensity;
        double? maxIntensity;

        /// <summary>
        /// Manual window bounds and gamma, edited by the sliders of the manual range popup. Both
        /// bounds at 0 make the intensity menu show a plain Manual label, and CalculateColorFilter
        /// replaces a bound pair with min not below max by the image range.
        /// </summary>
        double manualMinIntensity = 0;
        double manualMaxIntensity = 0;
        double manualGamma = 1.0;

        bool showToolbarMenus = true;

        bool toolbarVisible = true;
        bool scrollbarsVisible = true;

        /// <summary>
        /// Fixed in the constructor from the image shape. It decides 3D rendering, whether the
        /// slice toolbar exists, and how CursorToXY, SetAutoScrollSize and Update treat
        /// coordinates.
        /// </summary>
        bool enable3dMode = false;

        Toolbar toolbar;
        Toolbar toolbar3d;
        ToolbarLabel sliceIndexLabel;
        ToolbarSlider sliceSelector;
        /// <summary>
        /// Dimension index (0, 1 or 2) along which slices are taken. UpdateSliceSelectorRange sets
        /// it and UpdateSliceIndexLabel uses it to remove the centring offset from the displayed
        /// index.
        /// </summary>
        int slicingDimension;

        /// <summary>
        /// Playback rate in slices per second, set by the frame-rate menu. timer_Tick advances the
        /// slider by fps * 0.01 per tick.
        /// </summary>
        double fps = 25;
        /// <summary>
        /// UTC ticks of construction or of the last Image assignment, exposed through
        /// TicksLastUpdate.
        /// </summary>
        long ticksLastUpdate = 0;
        /// <summary>
        /// Set in OnDestroyed; timer_Tick then returns false, which removes the GLib timeout.
        /// </summary>
        bool isDestroyed = false;

        ImshowController controller;
        readonly List<VectorLayer> vectorLayers = new List<VectorLayer>();

        /// <summary>
        /// Target 3D view parameters. With animated browsing the drawing area keeps its own theta
        /// and phi, which timer_Tick moves a tenth of the way towards these each tick.
        /// </summary>
        double param3DScale;
        double param3DTheta;
        double param3DPhi;

        /// <summary>
        /// Toolbar item for Close, created only when toolbar menus are shown; HasCloseButton reads
        /// and writes its visibility.
        /// </summary>
        ToolItem closeBtn;

        /// <summary>
        /// Recording state: the interpreter running the video functions, the stream returned by
        /// vidsave, a byte frame buffer the size of the drawing area, the start time and a frame
        /// counter used for timestamps. recordingFrameBuffer is non-null only between
        /// StartRecording and StopRecording.
        /// </summary>
        DirectInterpreter interpreter;
        QValue recordingStream;
        Matrix recordingFrameBuffer;
        long recordingTicksStart;
        int frameId;
        VideoQualityLevels videoQuality = VideoQualityLevels.High;

        /// <summary>
        /// Marker dragged by the select-point tool. A left click creates it, motion moves it, and a
        /// right click sets it to null.
        /// </summary>
        MarkerPoint selectedPoint;
        /// <summary>
        /// The single popup window (colour filter or manual intensity range). CreatePopupWindow
        /// replaces it and the window's Destroyed handler sets it back to null.
        /// </summary>
        protected Window Popup;
        /// <summary>
        /// Toolbar index right after the built-in tools, where AddUserTool inserts further tools;
        /// it grows by one per inserted tool.
        /// </summary>
        int _insertPosition;
        protected string titleMarkup = string.Empty;

        /// <summary>
        /// Contains all cross-hair points.
        /// </summary>
        readonly List<MarkerPoint> points = new List<MarkerPoint>();

        #region User tools
        /// <summary>
        /// The three tools become one radio group in the constructor, with ToolMove as the group
        /// anchor; the last argument is each action's value within the group.
        /// </summary>
        public readonly RadioAction ToolMove = new RadioAction("ToolMove", Catalog.GetString("Move"), null, "Tool.Hand.png", 0);
        public readonly RadioAction ToolSelectPoint = new RadioAction("ToolSelectPoint", Catalog.GetString("Select point"), null, "Tool.ColorPicker.png", 1);
        public readonly RadioAction ToolRotate3D = new RadioAction("ToolRotate3D", Catalog.GetString("Rotate 3D"), null, "Tool.Rotate3D.png", 2);
        #endregion

        #region Zoom and Save commands
        /// <summary>
        /// Zoom commands. The constructor connects ZoomIn, ZoomOut, Zoom100 and ZoomFit to their
        /// handlers, and the keyboard, scroll wheel and zoom combo activate them too.
        /// </summary>
        public readonly Gtk.Action ZoomIn = new Gtk.Action("Zoom in", Catalog.GetString("Zoom in"), null, "Icon.Zoom.In.png");
        public readonly Gtk.Action ZoomOut = new Gtk.Action("Zoom out", Catalog.GetString("Zoom out"), null, "Icon.Zoom.Out.png");
        public readonly Gtk.Action Zoom100 = new Gtk.Action("Zoom 1:1", Catalog.GetString("Zoom 1:1"), null, "Icon.Zoom.100.png");
        public readonly Gtk.Action Zoom200 = new Gtk.Action("Zoom 2:1", Catalog.GetString("Zoom 2:1"));
        public readonly Gtk.Action Zoom400 = new Gtk.Action("Zoom 4:1", Catalog.GetString("Zoom 4:1"));
        public readonly Gtk.Action ZoomFit = new Gtk.Action("Fit to window", Catalog.GetString("Fit to window"), null, "Icon.Zoom.Fit.png");
        /// <summary>
        /// Save and recording commands shown in the save menu. StartRecording and StopRecording
        /// switch their sensitivity so saving and a second recording are blocked while a video is
        /// being written.
        /// </summary>
        public readonly Gtk.Action Save = new Gtk.Action("Save image", Catalog.GetString("Save image..."), Catalog.GetString("Saves the image in its original resolution"), null);
        public readonly Gtk.Action SaveScreenshotAction = new Gtk.Action("Save as screenshot", Catalog.GetString("Save as screenshot..."), Catalog.GetString("Saves the image as a screenshot"), null);
        public readonly Gtk.Action SaveQd = new Gtk.Action("Save as data file", Catalog.GetString("Save as data file..."), Catalog.GetString("Saves the data corresponding to the image in .qd format"), null);
        public readonly Gtk.Action RecordVideo = new Gtk.Action("Record video", Catalog.GetString("Record video..."), Catalog.GetString("Starts recording an MPEG4 video"), null);
        public readonly Gtk.Action RecordStop = new Gtk.Action("Stop recording", Catalog.GetString("Stop recording"), null, null);
        public readonly Gtk.Action VideoQuality = new Gtk.Action("Video quality", Catalog.GetString("Video quality"), null, null);
        #endregion

        #region Intensity range actions
        /// <summary>
        /// Radio group choosing how CalculateColorFilter maps values to 0..1: fixed 0..255, the
        /// image minimum to maximum, or the manual bounds.
        /// </summary>
        public readonly RadioAction DefaultIntensityWindow = new RadioAction("Default", Catalog.GetString("Default (0-255)"), null, null, 0);
        public readonly RadioAction AutoIntensityWindow = new RadioAction("Auto", Catalog.GetString("Auto (min-max)"), null, null, 1);
        public readonly RadioAction ManualIntensityWindow = new RadioAction("Manual", Catalog.GetString("Manual"), null, null, 2);
        #endregion

        #region Color filter
        /// <summary>
        /// ColorFilter opens a popup holding the channel toggles and Invert. The constructor wires
        /// each toggle to UpdateHandler, so switching one refreshes the shader parameters and
        /// redraws.
        /// </summary>
        public readonly Gtk.Action ColorFilter = new Gtk.Action("Color filter", Catalog.GetString("Color filter"), null, "Icon.Picture.RGB.png");
        public readonly ToggleAction RedChannelFilter = new ToggleAction("Red", Catalog.GetString("Red"), null, "Icon.Picture.R.png");
        public readonly ToggleAction GreenChannelFilter = new ToggleAction("Green", Catalog.GetString("Green"), null, "Icon.Picture.G.png");
        public readonly ToggleAction BlueChannelFilter = new ToggleAction("Blue", Catalog.GetString("Blue"), null, "Icon.Picture.B.png");
        public readonly ToggleAction Invert = new ToggleAction("Invert", Catalog.GetString("Invert"), null, "Icon.Picture.Invert.png");
        #endregion

        #region Colormaps
        /// <summary>
        /// Radio group whose shared current value selects the case in CalculateColorMap, from 0 for
        /// Default to 7 for HSV.
        /// </summary>
        public readonly RadioAction ColormapDefault = new RadioAction("Default", Catalog.GetString("Default"), null, null, 0);
        public readonly RadioAction ColormapGrayscale = new RadioAction("Grayscale", Catalog.GetString("Grayscale"), null, "Icon.Colormap.Gray.png", 1);
        public readonly RadioAction ColormapJet = new RadioAction("Jet", Catalog.GetString("Jet"), null, "Icon.Colormap.Jet.png", 2);
        public readonly RadioAction ColormapRGB = new RadioAction("RGB", Catalog.GetString("RGB"), null, "Icon.Colormap.RGB.png", 3);
        public readonly RadioAction ColormapHot = new RadioAction("Hot", Catalog.GetString("Hot"), null, "Icon.Colormap.Hot.png", 4);
        public readonly RadioAction ColormapWinter = new RadioAction("Winter", Catalog.GetString("Winter"), null, "Icon.Colormap.Cool.png", 5);
        public readonly RadioAction ColormapCMY = new RadioAction("CMY", Catalog.GetString("CMY"), null, "Icon.Colormap.CMY.png", 6);
        public readonly RadioAction ColormapHSV = new RadioAction("HSV", Catalog.GetString("HSV"), null, "Icon.Colormap.HSV.png", 7);
        #endregion

        #region Interpolation modes
        /// <summary>
        /// Radio group whose current value, 0 to 4, the InterpolationMode property casts directly
        /// to InterpolationModes.
        /// </summary>
        public readonly RadioAction NearestNeighborInterpolation = new RadioAction("Nearest neighbor", Catalog.GetString("Nearest neighbor"), null, null, 0);
        public readonly RadioAction BilinearInterpolation = new RadioAction("Bilinear", Catalog.GetString("Bilinear"), null, null, 1);
        public readonly RadioAction BicubicTriangleInterpolation = new RadioAction("Bicubic (triangle)", Catalog.GetString("Bicubic (triangle)"), null, null, 2);
        public readonly RadioAction BicubicCatMullromInterpolation = new RadioAction("Bicubic (Cat-Mullrom)", Catalog.GetString("Bicubic (Cat-Mullrom)"), null, null, 3);
        public readonly RadioAction BicubicBSplineInterpolation = new RadioAction("Bicubic (BSpline)", Catalog.GetString("Bicubic (BSpline)"), null, null, 4);
        #endregion

        #region
        /// <summary>
        /// Toggles full screen through Fullscreen_Activated. Alt+Return in the widget or in the
        /// full-screen window flips it, and Escape in the full-screen window turns it off.
        /// </summary>
        public readonly ToggleAction Fullscreen = new ToggleAction("Fullscreen", Catalog.GetString("Fullscreen"), "Enter/leave fullscreen mode", "Icon.Fullscreen.png");
        #endregion

        #region 3D options
        /// <summary>
        /// Plane presets set the target angles and the slicing dimension: XY slices along dimension
        /// 2, XZ along 1 and YZ along 0.
        /// </summary>
        public readonly RadioAction PlaneXY = new RadioAction("XY Plane", Catalog.GetString("XY Plane"), null, "Icon.Plane.XY.png", 0);
        public readonly RadioAction PlaneXZ = new RadioAction("XZ Plane", Catalog.GetString("XZ Plane"), null, "Icon.Plane.XZ.png", 1);
        public readonly RadioAction PlaneYZ = new RadioAction("YZ Plane", Catalog.GetString("YZ Plane"), null, "Icon.Plane.YZ.png", 2);
        #endregion

        #region 3D visualization options
        /// <summary>
        /// Rewind and Forward form one radio group for playback direction, Play turns timer
        /// playback on, and Cycle and FBCycle choose what happens when playback reaches an end of
        /// the slider range.
        /// </summary>
        public readonly RadioAction Rewind = new RadioAction("Backward mode", Catalog.GetString("Backward mode"), null, "Icon.Playback.Rewind.png", 0);
        public readonly RadioAction Forward = new RadioAction("Forward mode", Catalog.GetString("Forward mode"), null, "Icon.Playback.Forward.png", 1);
        public readonly ToggleAction Play = new ToggleAction("Play", Catalog.GetString("Play"), null, "Icon.Playback.Start.png");
        public readonly ToggleAction Cycle = new ToggleAction("Cycle", Catalog.GetString("Cycle"), null, "Icon.Repeat.png");
        public readonly ToggleAction FBCycle = new ToggleAction("Cycle forward/backward", Catalog.GetString("Cycle forward/backward"), null, "Icon.ForwardBackward.png");
        #endregion

        #region Misc
        /// <summary>
        /// Created as a ToggleAction although typed as Action; its only handler raises OnClose.
        /// </summary>
        public readonly Gtk.Action Close = new ToggleAction("Close", Catalog.GetString("Close"), null, Gtk.Stock.Quit);
        #endregion
        #endregion

        /// <summary>
        /// Builds the widget in a fixed order: drawing area first, because the 3D toolbar and the
        /// interpolation menu query it, then layout, icons, radio groups, toolbar and menus, and
        /// last the command handlers and the animation timer. autoIntensity selects the auto window
        /// and computes its range from the image right away.
        /// </summary>
        public ImageViewerWidget (Matrix image, bool showToolbarMenus = true, bool autoIntensity = true)
        {
            table = new Table(2, 2, false);
            toolbar = new Toolbar();
            this.showToolbarMenus = showToolbarMenus;

            // Set while the drawing area does not yet exist; unlike the theta and phi setters, the
            // scale setter only writes the field.
            Param3DScale = 1f;     

            // The controller receives this widget; OnDestroyed disconnects and disposes it.
            controller = new ImshowController(this);
            Destroyed += OnDestroyed;

            toolbar.ToolbarStyle = Gtk.ToolbarStyle.Icons;
            
            // Placeholder bounds; SetAutoScrollSize later sets the upper bound from the scaled
            // image size minus the visible size.
            horScrollbarAdjustment = new Adjustment(0, 0, 100, 1, 10, 10);
            verScrollbarAdjustment = new Adjustment(0, 0, 100, 1, 10, 10);
            horScrollbar = new HScrollbar(horScrollbarAdjustment);
            verScrollbar = new VScrollbar(verScrollbarAdjustment);
            horScrollbar.ValueChanged += horScrollbar_ValueChanged;
            verScrollbar.ValueChanged += verScrollbar_ValueChanged;

            toolbar.CanFocus = false;
            horScrollbar.CanFocus = false;
            verScrollbar.CanFocus = false;

            this.image = image;
            // This reference is paired with the Release in OnDestroyed or in the Image setter.
            CoreLibrary.Addref(image);

            // Create drawing widget (plus several events)
            CreateDrawingArea(image);
            // Key events on the widget give the zoom and full-screen shortcuts and are passed on
            // through OnKeyPress and OnKeyRelease.
            Events |= Gdk.EventMask.KeyPressMask | Gdk.EventMask.KeyReleaseMask;

            KeyPressEvent += OnKeyPressEvent;
            KeyReleaseEvent += OnKeyReleaseEvent;

            // More than 4 entries along dim3 counts as a volume rather than colour channels.
            enable3dMode = image.dim3 > 4;
            // Create 3D toolbar, if 3D matrix detected
            if (enable3dMode)
            {
                // Tells the drawing area to render a volume; slicing, plane presets and playback
                // below only exist in this mode.
                drawingArea.RenderingMode = RenderingModes.Mode3D;
                // Starts in the middle of the first dimension.
                SliceIndex = image.dim1 / 2;

                toolbar3d = new Toolbar()
                {
                    ToolbarStyle = Gtk.ToolbarStyle.Icons
                };
                
                // Range is reset by UpdateSliceSelectorRange once the plane is chosen.
                sliceSelector = new ToolbarSlider(0, image.dim1 - 1 , 0.25, drawingArea.SliceIndex);
                // A user move of the slider goes through SliceIndex, which also updates the
                // drawing area and the label, and then reports a view change.
                sliceSelector.Slider.ChangeValue += (a, b) =>
                    {
                        SliceIndex = (int)sliceSelector.Slider.Value;
                        if (On3DViewChanged != null)
                            On3DViewChanged(this, EventArgs.Empty);
                    };
                // The slider's own value text is hidden; sliceIndexLabel shows the index with the
                // centring offset removed.
                sliceSelector.Slider.DrawValue = false;

                // Fixed width so the toolbar does not shift as the slice number gains or loses
                // digits.
                sliceIndexLabel = new ToolbarLabel(string.Empty);
                sliceIndexLabel.WidthRequest = 30;

                toolbar3d.AppendItem(new ToolbarLabel(Catalog.GetString("Slice: ")));
                toolbar3d.AppendItem(sliceIndexLabel);
                toolbar3d.AppendItem(sliceSelector);
                toolbar3d.AppendItem(PlaneXY.CreateToolBarItem());
                toolbar3d.AppendItem(PlaneXZ.CreateToolBarItem());
                toolbar3d.AppendItem(PlaneYZ.CreateToolBarItem());
                toolbar3d.AppendItem(new SeparatorToolItem());               

                toolbar3d.AppendItem(Rewind.CreateToolBarItem());                
                toolbar3d.AppendItem(Play.CreateToolBarItem());
                toolbar3d.AppendItem(Forward.CreateToolBarItem());
                toolbar3d.AppendItem(new SeparatorToolItem());

                toolbar3d.AppendItem(Cycle.CreateToolBarItem());
                toolbar3d.AppendItem(FBCycle.CreateToolBarItem());

                var frameRateButton = new MenuToolButton("Icon.FPS.png");
                frameRateButton.TooltipText = Catalog.GetString("Set playback frames per second (FPS)");
                toolbar3d.AppendItem(frameRateButton);

                // The three plane actions form one radio group; each sets the view angles and
                // slices along the dimension normal to its plane.
                PlaneXZ.JoinGroupExt(PlaneXY);
                PlaneYZ.JoinGroupExt(PlaneXY);
                // Each preset writes the target angles through the Param3D properties, so the
                // change is immediate without animated browsing and eased by timer_Tick with it.
                PlaneXY.Activated += (a, b) =>
                    {
                        Param3DPhi = 0;
                        Param3DTheta =  0;
                        UpdateSliceSelectorRange(2); 
                    };
                PlaneXZ.Activated += (a, b) => 
                    {
                        Param3DPhi = 0;
                        Param3DTheta = 90;
                        UpdateSliceSelectorRange(1); 
                     };
                PlaneYZ.Activated += (a, b) => 
                    {
                        Param3DPhi = 90;
                        Param3DTheta = 0;
                        UpdateSliceSelectorRange(0); 
                    };

                // A 4-D matrix starts in the YZ plane.
                if (image.numdims == 4)
                {
                    // Writes the drawing area's angles as well as the targets, so timer_Tick finds
                    // no difference and plays no turn at start.
                    drawingArea.Param3DPhi = Param3DPhi = 90;
                    drawingArea.Param3DTheta = Param3DTheta = 0;
                    PlaneYZ.Active = true;
                }
                else
                    PlaneXY.Active = true;

                // Forward is the default playback direction.
                Forward.Active = true;
                Forward.JoinGroupExt(Rewind);
                // Activating a direction also steps the slider one slice that way immediately and
                // passes the new slice to the drawing area.
                Forward.Activated += (a, b) =>
                    {
                        if(Forward.Active)
                        {
                            sliceSelector.Slider.Value = sliceSelector.Slider.Value+ 1;
                            drawingArea.SliceIndex = (int)sliceSelector.Slider.Value;
                            UpdateSliceIndexLabel();
                        }
                    };
                Rewind.Activated += (a, b) =>
                    {
                        if (Rewind.Active)
                        {
                            sliceSelector.Slider.Value = sliceSelector.Slider.Value - 1;
                            drawingArea.SliceIndex = (int)sliceSelector.Slider.Value;
                            UpdateSliceIndexLabel();
                        }
                    };
              
                // Cycle and FBCycle exclude each other; turning one on turns the other off.
                Cycle.Active = true;
                Cycle.Activated += (a, b) =>
                {
                    if (Cycle.Active)
                        FBCycle.Active = false;
                };
                FBCycle.Activated += (a, b) =>
                {
                    if (FBCycle.Active)
                        Cycle.Active = false;
                };

                // The starting slice dimension matches the starting plane: 0 for the YZ plane
                // chosen for 4-D input, otherwise 2 for XY.
                UpdateSliceSelectorRange(image.numdims == 4 ? 0 : 2);
              
                // Each radio item sets fps; after the menu is built, its fourth item (25
                // frames/sec) is activated so the menu agrees with the default fps.
                var frameRateMenu = new Gtk.Menu();
                frameRateButton.Menu = frameRateMenu;
                frameRateMenu.AppendRadioMenuItem("1 frame/sec").Activated += (a, b) => fps = 1;
                frameRateMenu.AppendRadioMenuItem("2 frames/sec").Activated += (a, b) => fps = 2;
                frameRateMenu.AppendRadioMenuItem("5 frames/sec").Activated += (a, b) => fps = 5;
                frameRateMenu.AppendRadioMenuItem("25 frames/sec").Activated += (a, b) => fps = 25;
                frameRateMenu.AppendRadioMenuItem("50 frames/sec").Activated += (a, b) => fps = 50;
                frameRateMenu.AppendRadioMenuItem("100 frames/sec").Activated += (a, b) => fps = 100;
                (frameRateMenu.Children[3] as Gtk.MenuItem).Activate();
            }
            // Starts the update clock reported by TicksLastUpdate.
            ticksLastUpdate = DateTime.UtcNow.Ticks;
            
            // Create title bar
            vbox = new VBox();
            // The title label shares a row with the horizontal scrollbar, so ShowScrollbars hides
            // and shows the title together with the scrollbars.
            horScrollbarBox = new HBox();
            titleLabel = new Label();
            horScrollbarBox.PackStart(titleLabel, false, false, 0);
            horScrollbarBox.PackEnd(horScrollbar, true, true, 0);

            // Two-by-two table: drawing area top left, vertical scrollbar top right, title and
            // horizontal scrollbar bottom left; the scrollbars only take their thickness across
            // the bars.
            table.Attach(horScrollbarBox, 0, 1, 1, 2,
                         AttachOptions.Expand | AttachOptions.Fill, AttachOptions.Shrink, 0, 0);
            table.Attach(verScrollbar, 1, 2, 0, 1,
                         AttachOptions.Shrink, AttachOptions.Expand | AttachOptions.Fill, 0, 0);
            table.Attach(drawingArea.Widget, 0, 1, 0, 1);
            // Toolbars sit at the top of the box, the 3D toolbar under the main one, and the table
            // fills the rest.
            vbox.PackStart(toolbar, false, false, 0);
            if (enable3dMode)
                vbox.PackStart(toolbar3d, false, false, 0);
            vbox.PackEnd(table, true, true, 0);
            Add(vbox);

            // Calls the overridden Show, which shows toolbars and scrollbars only when their
            // visibility flags are on.
            Show();

            // Create icon set
            IconFactory f = new IconFactory();

            // Registers each icon under its file name as a stock id, so actions and
            // MenuToolButtons can refer to it by that name; AddDefault makes the set visible to
            // every widget.
            f.Add("Icon.Picture.Save.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Picture.Save.png")));            
            f.Add("Icon.Colorwheel.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Colorwheel.png")));
            f.Add("Icon.Picture.RGB.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Picture.RGB.png")));
            f.Add("Icon.Picture.R.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Picture.R.png")));
            f.Add("Icon.Picture.G.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Picture.G.png")));
            f.Add("Icon.Picture.B.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Picture.B.png")));
            f.Add("Icon.Picture.Invert.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Picture.Invert.png")));
            f.Add("Icon.Picture.Filter.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Picture.Filter.png")));
            f.Add("Icon.Picture.IntensityRange.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Picture.IntensityRange.png")));
            f.Add("Icon.Fullscreen.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Fullscreen.png")));
            // TOOLS
            f.Add("Tool.Hand.png", new IconSet(RuntimeSystem.Resources.GetIcon("Tool.Hand.png")));
            f.Add("Tool.ColorPicker.png", new IconSet(RuntimeSystem.Resources.GetIcon("Tool.ColorPicker.png")));
            f.Add("Tool.Rotate3D.png", new IconSet(RuntimeSystem.Resources.GetIcon("Tool.Rotate3D.png")));
            f.Add("Icon.Plane.XY.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Plane.XY.png")));
            f.Add("Icon.Plane.XZ.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Plane.XZ.png")));
            f.Add("Icon.Plane.YZ.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Plane.YZ.png")));
            f.Add("Icon.Repeat.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Repeat.png")));
            f.Add("Icon.ForwardBackward.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.ForwardBackward.png")));
            f.Add("Icon.FPS.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.FPS.png")));
            f.Add("Icon.Playback.Start.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Playback.Start.png")));
            f.Add("Icon.Playback.Rewind.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Playback.Rewind.png")));
            f.Add("Icon.Playback.Forward.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Playback.Forward.png")));
            f.Add("Icon.Zoom.In.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Zoom.In.png")));
            f.Add("Icon.Zoom.Out.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Zoom.Out.png")));
            f.Add("Icon.Zoom.100.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Zoom.100.png")));
            f.Add("Icon.Zoom.Fit.png", new IconSet(RuntimeSystem.Resources.GetIcon("Icon.Zoom.Fit.png")));
            f.AddDefault();

            #region Zoom options
            // Editable combo listing ZoomCollection. It refuses focus so keys reach the image, and
            // ComboBox_KeyPressEvent swallows Up and Down inside it.
            ZoomComboBox = new ToolbarComboBox(75, 14, true, false, ZoomCollection);
            ZoomComboBox.ComboBox.Changed += ZoomComboBox_Changed;
            ZoomComboBox.ComboBox.CanFocus = false;
            ZoomComboBox.ComboBox.Events |= Gdk.EventMask.KeyPressMask;
            ZoomComboBox.ComboBox.KeyPressEvent += ComboBox_KeyPressEvent;
            #endregion

            #region Intensity values and color filter
            // Default, Auto and Manual become one radio group anchored on DefaultIntensityWindow.
            AutoIntensityWindow.JoinGroupExt(DefaultIntensityWindow);
            ManualIntensityWindow.JoinGroupExt(DefaultIntensityWindow);

            // The auto range is computed once from the image when it is requested.
            if (!minIntensity.HasValue && !maxIntensity.HasValue && autoIntensity)
            {
                // Also seeds the manual bounds with the image range, so the manual window starts
                // on the same values as auto.
                UILibrary.GetMatrixValueRange(this.image, out manualMinIntensity, out manualMaxIntensity);                
                minIntensity = manualMinIntensity;
                maxIntensity = manualMaxIntensity;
            }

            // Without autoIntensity no window is activated here; the second constructor selects
            // one afterwards.
            if (autoIntensity)
                AutoIntensityWindow.Active = true;

            // Nearest neighbour is the default; the other modes join its group.
            NearestNeighborInterpolation.Active = true;
            BilinearInterpolation.JoinGroupExt(NearestNeighborInterpolation);
            BicubicTriangleInterpolation.JoinGroupExt(NearestNeighborInterpolation);
            BicubicCatMullromInterpolation.JoinGroupExt(NearestNeighborInterpolation);
            BicubicBSplineInterpolation.JoinGroupExt(NearestNeighborInterpolation);

            // All channels start on, so the colour filter passes red, green and blue unchanged.
            RedChannelFilter.Active = true;
            GreenChannelFilter.Active = true;
            BlueChannelFilter.Active = true;
            #endregion

            #region Colormap
            // Default colormap, which makes CalculateColorMap return an empty array.
            ColormapDefault.Active = true;
            ColormapGrayscale.JoinGroupExt(ColormapDefault);
            ColormapJet.JoinGroupExt(ColormapDefault);
            ColormapRGB.JoinGroupExt(ColormapDefault);
            ColormapHot.JoinGroupExt(ColormapDefault);
            ColormapWinter.JoinGroupExt(ColormapDefault);
            ColormapCMY.JoinGroupExt(ColormapDefault);
            ColormapHSV.JoinGroupExt(ColormapDefault);
            #endregion

            #region Build basic toolbar
            // Insert toolbar items
            toolbar.AppendItem(ZoomIn.CreateToolBarItem());
            toolbar.AppendItem(ZoomOut.CreateToolBarItem());
            toolbar.AppendItem(Zoom100.CreateToolBarItem());
            toolbar.AppendItem(ZoomFit.CreateToolBarItem());
  
            // Default mode: "Move"
            ToolMove.Active = true;
            // User tools added later with AddUserTool join this same group.
            ToolSelectPoint.JoinGroupExt(ToolMove);
            ToolRotate3D.JoinGroupExt(ToolMove);
            // The rotate tool stays disabled until Enable3DControl turns it on.
            ToolRotate3D.Sensitive = false;
            #endregion

            // Remaining toolbar items (depending on toolbar menu flag)
            if (showToolbarMenus)
            {
                // Insert zoom factor menu
                toolbar.AppendItem(ZoomComboBox);

                // Separator
                toolbar.AppendItem(new SeparatorToolItem());

                // Insert user tools
                toolbar.AppendItem(ToolMove.CreateToolBarItem());
                toolbar.AppendItem(ToolSelectPoint.CreateToolBarItem());
                toolbar.AppendItem(ToolRotate3D.CreateToolBarItem());

                // Save the position after the user tools for later insertion of further tools
                _insertPosition = toolbar.NItems;
                // _insertPosition was read before this separator, so user tools go in front of it.
                toolbar.AppendItem(new SeparatorToolItem());

                // Insert save menu
                MenuToolButton tbSave = new MenuToolButton("Icon.Picture.Save.png");
                // The save button also carries a drop-down menu built further below.
                toolbar.AppendItem(tbSave);

                // Separator
                toolbar.AppendItem(new SeparatorToolItem());

                // Insert brightness menu
                MenuToolButton tbIntensityWindow = new MenuToolButton("Icon.Picture.IntensityRange.png");
                toolbar.AppendItem(tbIntensityWindow);

                // Insert palette menu
                MenuToolButton tbColormap = new MenuToolButton("Icon.Colorwheel.png");
                toolbar.AppendItem(tbColormap);

                // Insert color filter menu
                MenuToolButton tbColorFilter = new MenuToolButton("Icon.Picture.Filter.png");
                toolbar.AppendItem(tbColorFilter);

                // Separator
                toolbar.AppendItem(new SeparatorToolItem());

                // Insert Fullscreen on/off
                toolbar.AppendItem(Fullscreen.CreateToolBarItem());

                // Runs before the close button is appended, so this call does not show that item;
                // HasCloseButton controls it.
                toolbar.ShowAll();

                // Insert close button
                toolbar.AppendItem(closeBtn = Close.CreateToolBarItem());

                Menu saveMenu = new Menu();
                tbSave.Menu = saveMenu;
                // Clicking the button itself saves the image; the arrow opens the menu with the
                // other save and recording entries.
                tbSave.Clicked += (a,b) => Save.Activate();
                saveMenu.Append(Save.CreateMenuItem());
                saveMenu.Append(SaveScreenshotAction.CreateMenuItem());
                saveMenu.Append(SaveQd.CreateMenuItem());
                
                saveMenu.AppendSeparator();
                saveMenu.Append(RecordVideo.CreateMenuItem());
                saveMenu.Append(RecordStop.CreateMenuItem());

                var videoMenu = (Gtk.MenuItem)VideoQuality.CreateMenuItem();
                saveMenu.Append(videoMenu);
                // Each quality item sets videoQuality; after the menu is built its second item,
                // High, is activated to match the default field value.
                var qualityMenu = new Gtk.Menu();
                videoMenu.Submenu = qualityMenu;
                qualityMenu.AppendRadioMenuItem("Monster quality").Activated += (a, b) => videoQuality = VideoQualityLevels.Highest;
                qualityMenu.AppendRadioMenuItem("High").Activated += (a, b) => videoQuality = VideoQualityLevels.High;
                qualityMenu.AppendRadioMenuItem("OK").Activated += (a, b) => videoQuality = VideoQualityLevels.Medium;
                qualityMenu.AppendRadioMenuItem("Terrible").Activated += (a, b) => videoQuality = VideoQualityLevels.Low;
                (qualityMenu.Children[1] as Gtk.MenuItem).Activate();
                qualityMenu.ShowAll();

                // Stop recording is only enabled while StartRecording has a stream open.
                RecordStop.Sensitive = false;
                
                Menu intensityMenu = new Menu();
                tbIntensityWindow.Menu = intensityMenu;
                intensityMenu.Append(DefaultIntensityWindow.CreateMenuItem());
                intensityMenu.Append(AutoIntensityWindow.CreateMenuItem());

                // The manual item is kept in a variable so its activation can also open the manual
                // range popup.
                MenuItem mi = (MenuItem)ManualIntensityWindow.CreateMenuItem();
                intensityMenu.Append(mi);
                // Every item of the intensity menu refreshes the shader parameters and redraws
                // when activated.
                AddHandlers(intensityMenu);

                // Labels are rebuilt each time the menu opens, so they show current values.
                tbIntensityWindow.ShowMenu += tbIntensityWindow_ShowMenu;
                mi.Activated += OnManualIntensityRange_Activated;

                Menu colormapMenu = new Menu();
                tbColormap.Menu = colormapMenu;

                colormapMenu.Append(ColormapDefault.CreateMenuItemWithIcon(PositionType.Right));
                colormapMenu.Append(ColormapGrayscale.CreateMenuItemWithIcon(PositionType.Right));
                colormapMenu.Append(ColormapJet.CreateMenuItemWithIcon(PositionType.Right));
                colormapMenu.Append(ColormapRGB.CreateMenuItemWithIcon(PositionType.Right));
                colormapMenu.Append(ColormapHot.CreateMenuItemWithIcon(PositionType.Right));
                colormapMenu.Append(ColormapWinter.CreateMenuItemWithIcon(PositionType.Right));
                colormapMenu.Append(ColormapCMY.CreateMenuItemWithIcon(PositionType.Right));
                colormapMenu.Append(ColormapHSV.CreateMenuItemWithIcon(PositionType.Right));

                AddHandlers(colormapMenu);

                Menu colorFilterMenu = new Menu();
                tbColorFilter.Menu = colorFilterMenu;
                colorFilterMenu.Append(ColorFilter.CreateMenuItem());

                colorFilterMenu.Append(new SeparatorMenuItem());
                // Only interpolation modes the chosen drawing area supports get a menu item.
                if (drawingArea.SupportsInterpolationMode(InterpolationModes.Nearest))
                    colorFilterMenu.Append(NearestNeighborInterpolation.CreateMenuItem());
                if (drawingArea.SupportsInterpolationMode(InterpolationModes.Bilinear))
                    colorFilterMenu.Append(BilinearInterpolation.CreateMenuItem());

                if (drawingArea.SupportsInterpolationMode(InterpolationModes.Bicubic))
                    colorFilterMenu.Append(BicubicTriangleInterpolation.CreateMenuItem());

                if (drawingArea.SupportsInterpolationMode(InterpolationModes.BicubicCatMullrom))
                    colorFilterMenu.Append(BicubicCatMullromInterpolation.CreateMenuItem());

                if (drawingArea.SupportsInterpolationMode(InterpolationModes.BicubicSpline))
                    colorFilterMenu.Append(BicubicBSplineInterpolation.CreateMenuItem());
        
                colorFilterMenu.ShowAll();
                AddHandlers(colorFilterMenu);
            }
            
            #region Wire up all commands for this widget
            // Zoom
            ZoomIn.Activated += OnZoomInActivated;
            // The zoom actions are wired whether or not the toolbar menus exist, so keys and
            // scrolling work in both cases.
            ZoomOut.Activated += OnZoomOutActivated;
            Zoom100.Activated += OnZoom100Activated;
            ZoomFit.Activated += OnZoomFitActivated;

            // Save and Close
            Save.Activated += Save_Activated;
            SaveScreenshotAction.Activated += SaveScreenshot_Activated;
            SaveQd.Activated += SaveQd_Activated;            
            RecordVideo.Activated += RecordVideo_Activated;
            RecordStop.Activated += RecordStop_Activated;
            Fullscreen.Activated += Fullscreen_Activated;
            Close.Activated += Close_Activated;

            // Color filter
            ColorFilter.Activated += ColorFilterActivated;
            // A channel or Invert toggle changes CalculateColorFilter's result, so the shader
            // parameters must be rebuilt.
            RedChannelFilter.Activated += UpdateHandler;
            GreenChannelFilter.Activated += UpdateHandler;
            BlueChannelFilter.Activated += UpdateHandler;
            Invert.Activated += UpdateHandler;
            #endregion

            // The 10 ms timer drives zoom/rotation animation and slice playback; it runs only with
            // animated browsing.
            if (drawingArea.EnableAnimatedBrowsing)
                GLib.Timeout.Add(10, timer_Tick);
        }

        /// <summary>
        /// Chains to the main constructor with toolbar menus on and auto intensity off, then
        /// chooses the window from the given range.
        /// </summary>
        public ImageViewerWidget(Matrix image, double minValue, double maxValue)
            : this(image,true, false)
        {
            // 0..255 is treated as the default window; any other range becomes a manual window.
            if (minValue == 0 && maxValue == 255)
                DefaultIntensityWindow.Select();
            else
            {
                // Sets the manual bounds before selecting the manual window, so its first use sees
                // them.
                SetManualIntensityRange(minValue, maxValue);
                ManualIntensityWindow.Select();
            }
        }

        #region Events
        /// <summary>
        /// Raised when the visible part of the image moves through scrolling or zooming, except
        /// while suspendOnScrollChange is set.
        /// </summary>
        public event EventHandler OnScrollChanged;        

        /// <summary>
        /// Invoked if the view of a 3D matrix has been rotated
        /// </summary>
        public event EventHandler On3DViewChanged;

        /// <summary>
        /// Invoked if a visible cross-hair amrker has been moved
        /// </summary>
        public event EventHandler<SelectPointEventArgs> OnSelectPoint;

        /// <summary>
        /// Key events are forwarded to these after the widget's own shortcut handling, including
        /// keys it has already consumed.
        /// </summary>
        public event EventHandler<KeyPressEventArgs> OnKeyPress;
        public event EventHandler<KeyReleaseEventArgs> OnKeyRelease;
        public event EventHandler OnClose;
        #endregion

        #region Draw/display image area
        /// <summary>
        /// Chooses OpenGL only when the USE_OPENGL setting, the session type, the configured
        /// renderer and free GPU memory all allow it, and Cairo otherwise. It then wires pointer,
        /// scroll, size and frame events to this widget and gives the area focus.
        /// Fullscreen_Activated calls it again to replace the area.
        /// </summary>
        private void CreateDrawingArea(Matrix image)
        {
            IImageViewerDrawingArea drawingArea;
            // The cast assumes the USE_OPENGL setting holds a bool.
            if ((bool)ConfigurationSystem.Runtime["USE_OPENGL"])
            {
                // OpenGL drawing is used only outside a terminal-server session on Windows, and
                // only when the image fits into free GPU memory.
                if (RuntimeSystem.Platform != RuntimeSystem.Platforms.Windows || !RuntimeSystem.IsTerminalServerSession())
                {
                    if (UILibrary.ImshowRenderer == UILibrary.ImShowRenderer.OpenGL &&
                        CanTransferToGPUMem(image))
                        drawingArea = new GLDrawingArea(image, this);
                    else drawingArea = new CairoDrawingArea(image, this);
                }
                else drawingArea = new CairoDrawingArea(image, this);
            }
            else drawingArea = new CairoDrawingArea(image, this);

            this.drawingArea = drawingArea;
            // Pointer and scroll events come from the drawing area, not from the whole widget, so
            // the toolbars do not trigger panning or zooming.
            drawingArea.MotionNotifyEvent += OnMotionNotifyEvent;
            drawingArea.ButtonPressEvent += OnButtonPressEvent;
            drawingArea.ButtonReleaseEvent += OnButtonReleaseEvent;
            drawingArea.ScrollEvent += OnScrollEvent;
            drawingArea.SizeAllocated += OnSizeAllocated;
            drawingArea.OnFrameRendered += drawingArea_OnFrameRendered;
            drawingArea.Widget.CanFocus = true;
            drawingArea.GrabFocus();
        }
        #endregion

        #region Miscellaneous methods


        /// <summary>
        /// Hides new with its own Show so the toolbars and scrollbars follow toolbarVisible and
        /// scrollbarsVisible instead of being shown unconditionally.
        /// </summary>
        public new void Show()
        {
            base.Show();
            vbox.Show();
            table.Show();
            drawingArea.Widget.ShowAll();

            if (toolbarVisible)
            {
                toolbar.Show();
                if (enable3dMode)
                    toolbar3d.Show();
            }

            if (scrollbarsVisible)
            {
                horScrollbarBox.ShowAll();
                verScrollbar.Show();
            }
        }

        /// <summary>
        /// Passes the original sender through to OnClose subscribers.
        /// </summary>
        void Close_Activated(object sender, EventArgs e)
        {
            if (OnClose != null)
                OnClose(sender, e);
        }

        /// <summary>
        /// Gets or sets the visibility of the embedded close button.
        /// </summary>
        public bool HasCloseButton
        {
            // Reads the Close toolbar item created only when toolbar menus are shown.
            get { return closeBtn.Visible; }
            set { closeBtn.Visible = value; }
        }

        /// <summary>
        /// Rebuilds both labels each time the menu opens, e.g. an auto range 0..1 gives Auto ([0,
        /// 1]) and manual bounds 10 and 200 with gamma 1 give Manual ([10, 200, gamma=1]).
        /// </summary>
        void tbIntensityWindow_ShowMenu(object o, EventArgs args)
        {
            if (!minIntensity.HasValue || !maxIntensity.HasValue)
                AutoIntensityWindow.Label = Catalog.GetString("Auto (min-max)");
            else
                AutoIntensityWindow.Label = String.Format(Catalog.GetString("Auto ([{0}, {1}])"),
                    minIntensity.Value.ToString("G"), maxIntensity.Value.ToString("G"));

            if (manualMinIntensity == 0 && manualMaxIntensity == 0)
                ManualIntensityWindow.Label = Catalog.GetString("Manual");
            else ManualIntensityWindow.Label = String.Format(Catalog.GetString("Manual ([{0}, {1}, gamma={2}])"), manualMinIntensity.ToString("G"), manualMaxIntensity.ToString("G"), manualGamma.ToString("G"));
        }

        /// <summary>
        /// Opens the colour filter popup unless it is already the active popup; the toolbar items
        /// inside are created from the same toggle actions used by the main widget.
        /// </summary>
        void ColorFilterActivated(object sender, EventArgs e)
        {
            if (drawingArea.Widget.GdkWindow == null)
                return; // Ignore menu command activation if current window is not realized (e.g. closed)

            if (!IsPopupWindowActive("Color filter"))
            {
                Window wnd = CreatePopupWindow("Color filter");

                VBox vbox = new VBox();
                Toolbar toolbar = new Toolbar();
                vbox.PackStart(toolbar, true, true, 0);
                toolbar.Add(RedChannelFilter.CreateToolBarItem());
                toolbar.Add(GreenChannelFilter.CreateToolBarItem());
                toolbar.Add(BlueChannelFilter.CreateToolBarItem());
                toolbar.Add(Invert.CreateToolItem());

                toolbar.WidthRequest = 240;
                wnd.AllowShrink = false;
                wnd.AllowGrow = false;
                wnd.Add(vbox);
                wnd.ShowAll();
            }
        }

        /// <summary>
        /// ConnectBefore runs this ahead of the combo's own key handling, so setting RetVal keeps
        /// Up and Down from changing the selected zoom.
        /// </summary>
        [GLib.ConnectBefore]
        void ComboBox_KeyPressEvent(object o, KeyPressEventArgs args)
        {
            // Ignore up ("Gdk.Key.Up") and down ("Gdk.Key.Down") keypress events in the zoom combobox.
            if (args.Event.Key == Gdk.Key.Up || args.Event.Key == Gdk.Key.Down)
                args.RetVal = true;
        }

        /// <summary>
        /// For an 800x600 drawing area and an image of 1000 columns and 500 rows, the candidates
        /// are 0.8 and 1.2, so zoom becomes 0.8.
        /// </summary>
        void OnZoomFitActivated(object sender, EventArgs e)
        {
            // Largest zoom that shows the whole image: the smaller of width/columns and
            // height/rows.
            Zoom = Math.Min(
                drawingArea.Allocation.Width / (double)image.dim2,
                drawingArea.Allocation.Height / (double)image.dim1);
            // Set after the Zoom assignment because the setter clears the flag.
            fitToWindow = true;
        }

        void OnZoom100Activated(object sender, EventArgs e)
        {
            // Zoom 1 maps one image pixel to one screen pixel.
            Zoom = 1;
        }

        void OnZoomOutActivated(object sender, EventArgs e)
        {
            // Zoom steps by a factor 1.5, kept between 0.05 and 100.
            Zoom = Math.Max(.05f, zoom / 1.5);
        }

        /// <summary>
        /// Inverse step of OnZoomOutActivated: 1.0 becomes 1.5, then 2.25.
        /// </summary>
        void OnZoomInActivated(object sender, EventArgs e)
        {
            Zoom = Math.Min(100, zoom * 1.5);
        }

        /// <summary>
        /// Opens a popup with min and max sliders spanning the image range widened to include the
        /// auto range, a gamma slider from 0.1 to 10, and a collapsed plot of the transfer curve.
        /// Slider moves write straight into manualMinIntensity, manualMaxIntensity and manualGamma
        /// and redraw the image. Nothing happens unless the manual window is active.
        /// </summary>
        void OnManualIntensityRange_Activated(object sender, EventArgs e)
        {
            if ((drawingArea.Widget.GdkWindow == null) || IsPopupWindowActive("Manual intensity range"))
                return; // Ignore menu command activation if current window is not realized (e.g. closed)

            if (ManualIntensityWindow.Active)
            {
                // The image extremes form the slider span, so the manual bounds can reach every
                // value in the image.
                double minRange = image.Minimum();
                double maxRange = image.Maximum();
                if (minIntensity.HasValue) minRange = Math.Min(minRange, minIntensity.Value);
                if (maxIntensity.HasValue) maxRange = Math.Max(maxRange, maxIntensity.Value);

                // A zero-width range would make the sliders unusable, so it is widened to one
                // unit.
                if (Math.Abs(minRange - maxRange) < 2.220446049250313e-16)
                    maxRange = minRange + 1;

                Window wnd = CreatePopupWindow("Manual intensity range");

                VBox vbox = new VBox();

                // The slider step is 0.1% of the range, e.g. 0.255 for 0..255.
                double step = maxIntensity.HasValue && minIntensity.HasValue ? (maxRange - minRange) * 0.001 : 1;

                // Each slider starts at the auto bound when known, otherwise at the end of the
                // span.
                SliderItem slMinIntensity = new SliderItem("Min:", minRange, maxRange, step, minIntensity.HasValue ? minIntensity.Value : minRange);
                SliderItem slMaxIntensity = new SliderItem("Max:", minRange, maxRange, step, maxIntensity.HasValue ? maxIntensity.Value : maxRange);
                // Gamma starts at 1 on the slider whatever manualGamma currently holds.
                SliderItem slGamma = new SliderItem("Gamma:", 0.1, 10, 0.05, 1);
                Expander exFig = new Expander("View");
                PlotWidget wgtPlot = new PlotWidget(RendererTypes.Cairo);
                exFig.Expanded = false;
                exFig.Add(wgtPlot);

                vbox.PackStart(slMinIntensity, false, false, 0);
                vbox.PackStart(slMaxIntensity, false, false, 0);
                vbox.PackStart(slGamma, false, false, 0);
                vbox.PackStart(exFig, false, true, 0);            
                wnd.Add(vbox);
                wnd.ShowAll();

                // Plots the manual transfer curve on 256 samples of the auto range: normalise by
                // the manual window, clamp to 0..1, then raise to gamma. With window 0..100 and
                // gamma 2, x = 50 gives 0.25. The 0.0001 floor keeps the divisor positive when the
                // bounds meet.
                System.Action updatePlot = () =>
                    {
                        if (!minIntensity.HasValue || !maxIntensity.HasValue)
                            return;

                        Matrix interpSamples = new Matrix(
                            Matrix.Linspace(typeof(double), minIntensity.Value, maxIntensity.Value, 256),
                            new int[] { 256 });
                        Matrix interpFunction = interpSamples.map(
                            new Quasar.Computations.Math.GenericTypes.UnaryFunction<double>(
                                x => Math.Pow(Math.Min(1,Math.Max(0, ((x - manualMinIntensity) / Math.Max(0.0001, manualMaxIntensity - manualMinIntensity)))), manualGamma)
                            )
                        );

                        wgtPlot.Plot.Series.Clear();
                        wgtPlot.Plot.Series.Add(new Plot.Serie(interpSamples, interpFunction, new QValue("DarkBlue")));                        
                        // Rebuilds the shader parameters so the image uses the new manual values.
                        drawingArea.UpdateShaderParams();
                        wgtPlot.QueueDraw();
                    };

                slMinIntensity.PositionChanged += (a, b) =>
                {
                    // Keeps min at or below max, and max at or above min below.
                    slMinIntensity.Position = Math.Min(slMinIntensity.Position, slMaxIntensity.Position);
                    manualMinIntensity = slMinIntensity.Position;

                    updatePlot();
                    drawingArea.QueueDraw();
                };
                // The max slider cannot go below the min slider, the mirror of the min slider
                // handler.
                slMaxIntensity.PositionChanged += (a, b) =>
                {
                    slMaxIntensity.Position = Math.Max(slMinIntensity.Position, slMaxIntensity.Position);
                    manualMaxIntensity = slMaxIntensity.Position;

                    updatePlot();
                    drawingArea.QueueDraw();
                };

                // Gamma changes redraw both the curve and the image.
                slGamma.PositionChanged += (a, b) =>
                {
                    manualGamma = slGamma.Position;                    
                    updatePlot();
                    drawingArea.QueueDraw();
                };

                // Compact plot layout: no title or grid, 10-pixel margins and x-axis ticks every
                // 64.
                wgtPlot.Plot.title = string.Empty;
                wgtPlot.Plot.left_margin = 10;
                wgtPlot.Plot.top_margin = 10;
                wgtPlot.Plot.right_margin = 10;
                wgtPlot.Plot.bottom_margin = 10;
                wgtPlot.Plot.xgrid_visible = false;
                wgtPlot.Plot.ygrid_visible = false;
                wgtPlot.Plot.xaxis.range.step = 64;
                wgtPlot.HeightRequest = 120;
                updatePlot();
            }
        }

        /// <summary>
        /// Sets the slicing dimension and the slider range for it, then refreshes the label; the
        /// plane presets call it with 2, 1 or 0.
        /// </summary>
        void UpdateSliceSelectorRange(int sliceDim)
        {
            // The largest dimension defines the cube inside which each axis is centred.
            int maxDim = Math2.Max(image.dims);

            slicingDimension = sliceDim;
            // Slider range is centred inside the largest dimension: with dims 100 and 40, the
            // 40-deep axis spans indices 30..69, matching a cube of side maxDim.
            sliceSelector.Slider.SetRange((maxDim - image.dims[sliceDim]) / 2, (maxDim + image.dims[sliceDim] - 1) / 2);
            UpdateSliceIndexLabel();
        }

        /// <summary>
        /// The label shows the slider position minus the centring offset; with dims 100 and 40 and
        /// the slider at 30 it shows 0. Nothing is written before the 3D toolbar exists.
        /// </summary>
        void UpdateSliceIndexLabel()
        {
            int maxDim = Math2.Max(image.dims);
            // Subtracts the centring offset from UpdateSliceSelectorRange so the label shows the
            // index within the sliced dimension itself, starting at 0.
            int indexOffset = (maxDim - image.dims[slicingDimension]) / 2;
            if (sliceIndexLabel != null)
            {
                sliceIndexLabel.Label.Text = ((int)sliceSelector.Slider.Value - indexOffset).ToString();
            }
        }

        /// <summary>
        /// Only CuMatrix instances are measured; every other matrix passes. A matrix with ElemSize
        /// 4 and 1,000,000 elements needs 4,000,000 bytes and passes when more is free.
        /// </summary>
        static bool CanTransferToGPUMem(Matrix image)
        {
            if (image is CuMatrix)
            {
                CuEngine computationEngine = CuMgr.Engine;
                long byteSize = image.ElemSize * image.numel;
                // With no CUDA engine the transfer is allowed; otherwise the matrix must fit in
                // free device memory.
                return computationEngine == null || byteSize < CuMgr.Engine.FreeMemory;
            }

            return true;
        }

        /// <summary>
        /// Sets only the manual bounds; gamma and the selected window stay as they are.
        /// </summary>
        public void SetManualIntensityRange(double minValue, double maxValue)
        {
            manualMinIntensity = minValue;
            manualMaxIntensity = maxValue;
        }

        void OnDestroyed(object sender, EventArgs e)
        {
            // Releases the image reference taken in the constructor and drops every other owned
            // resource.
            controller.disconnect();

            // Guarded because the image may already be null here.
            if (image != null)
            {
                CoreLibrary.Release(image);
                image = null;
            }
            // Clears the global active display when it points at this widget.
            if (UILibrary.activeImDisplay == this)
                UILibrary.activeImDisplay = null;

            StopRecording();

            if (Popup != null)
            {
                Popup.Destroy();
                Popup = null;
            }

            if (fullScreenWindow != null)
            {
                fullScreenWindow.Destroy();
                fullScreenWindow = null;
            }

            // Releases the reference AddVectorLayer took on each layer.
            ClearVectorLayers();
            image = null;
            drawingArea = null;
            controller.Dispose();
            controller = null;
            isDestroyed = true;
        }

        /// <summary>
        /// Both scrollbar handlers redraw and report the move unless a zoom update is in progress.
        /// </summary>
        void verScrollbar_ValueChanged(object sender, EventArgs e)
        {
            drawingArea.QueueDraw();
            if (OnScrollChanged != null && !suspendOnScrollChange)
                OnScrollChanged(this, EventArgs.Empty);
        }

        void horScrollbar_ValueChanged(object sender, EventArgs e)
        {
            drawingArea.QueueDraw();
            if (OnScrollChanged != null && !suspendOnScrollChange)
                OnScrollChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Casts each child to MenuItem, so it must only be called on menus whose children are all
        /// menu items; separator items qualify because SeparatorMenuItem derives from MenuItem.
        /// </summary>
        void AddHandlers(Menu menu)
        {
            foreach (Widget widget in menu.Children)
            {
                MenuItem mi = (MenuItem)widget;
                mi.Activated += UpdateHandler;
            }
        }

        /// <summary>
        /// Shared refresh for menu items and channel toggles: shader parameters first, then a
        /// redraw.
        /// </summary>
        void UpdateHandler(object sender, EventArgs e)
        {
            drawingArea.UpdateShaderParams();
            drawingArea.QueueDraw();
        }

        /// <summary>
        /// An entry of 150% parses as 150 and gives Zoom 1.5; a typed 2% is raised to 5 and gives
        /// 0.05. Text that is not a number only acts when it is the Fit entry.
        /// </summary>
        void ZoomComboBox_Changed(object sender, EventArgs e)
        {
            if (!suspendUpdate)
            {
                double zf;

                // Remove trailing % sign
                if (double.TryParse(ZoomComboBox.ComboBox.ActiveText.TrimEnd('%'), out zf))
                {
                    // Translate to factor
                    if (zf < 5)
                        zf = 5;
                    if (zf > 3600)
                        zf = 3600;
                    Zoom = 0.01 * zf;
                    fitToWindow = false;
                }
                else if (ZoomComboBox.ComboBox.ActiveText == Catalog.GetString("Fit"))
                    ZoomFit.Activate();
            }
        }

        /// <summary>
        /// Runs before default handlers. Plus and minus on either keyboard zoom, Mod1 (usually Alt)
        /// with Return toggles full screen, and arrow keys are consumed. The event then goes to
        /// OnKeyPress subscribers and focus returns to the drawing area.
        /// </summary>
        [GLib.ConnectBefore]
        void OnKeyPressEvent(object o, KeyPressEventArgs args)
        {
            if (args.Event.Key == Gdk.Key.KP_Add || args.Event.Key == Gdk.Key.plus)
            {
                ZoomIn.Activate();
                args.RetVal = true;
            }
            else if(args.Event.Key == Gdk.Key.KP_Subtract || args.Event.Key == Gdk.Key.minus)
            {
                ZoomOut.Activate();
                args.RetVal = true;
            }

            if (args.Event.Key == Gdk.Key.Return &&
                (args.Event.State & Gdk.ModifierType.Mod1Mask) > 0)
            {
                Fullscreen.Active = !Fullscreen.Active;                
            }

            // Arrow keys are consumed here so GTK does not move focus away from the image.
            if (args.Event.Key == Gdk.Key.Left || args.Event.Key == Gdk.Key.Up || args.Event.Key == Gdk.Key.Right || args.Event.Key == Gdk.Key.Down)
                args.RetVal = true;

            // Subscribers see the event even when a shortcut above already handled it.
            if (OnKeyPress != null)
                OnKeyPress.Invoke(this, args);
            drawingArea.Widget.CanFocus = true;
            drawingArea.Widget.GrabFocus();
        }

        [GLib.ConnectBefore]
        void OnKeyReleaseEvent(object o, KeyReleaseEventArgs args)
        {
            if (OnKeyRelease != null)
                OnKeyRelease.Invoke(this, args);
        }

        /// <summary>
        /// With the rotate tool, scrolling changes the 3D scale; otherwise it zooms by the 1.5
        /// step. Other scroll directions are left to GTK.
        /// </summary>
        [GLib.ConnectBefore]
        void OnScrollEvent(object o, ScrollEventArgs args)
        {
            if (ToolRotate3D.IsSelected())
            {
                if (args.Event.Direction == Gdk.ScrollDirection.Up)
                {
                    // Scrolling up shrinks the 3D scale by 1.25, scrolling down grows it.
                    Param3DScale /= 1.25;
                    args.RetVal = true;
                    if (On3DViewChanged != null)
                        On3DViewChanged(o, EventArgs.Empty);
                }
                else if (args.Event.Direction == Gdk.ScrollDirection.Down)
                {
                    Param3DScale *= 1.25;
                    args.RetVal = true;
                    if (On3DViewChanged != null)
                        On3DViewChanged(o, EventArgs.Empty);
                }
            }
            else
            {
                if (args.Event.Direction == Gdk.ScrollDirection.Up)
                {
                    ZoomIn.Activate();
                    args.RetVal = true;
                }
                else if (args.Event.Direction == Gdk.ScrollDirection.Down)
                {
                    ZoomOut.Activate();
                    args.RetVal = true;
                }
            }
        }

        /// <summary>
        /// Maps widget pixel coordinates to image coordinates. In 3D mode the drawing area
        /// unprojects the point at the current slice depth. In 2D mode, a 200-column image at zoom
        /// 2 in a 600-wide view is 400 wide and offset by 100, so X = 300 gives column (300 - 100)
        /// / 400 * 200 = 100.
        /// </summary>
        public OpenTK.Vector3d CursorToXY(double X, double Y)
        {
            OpenTK.Vector3d pos;
            if (enable3dMode)
            {
                double sliceIndex = drawingArea.SliceIndex;
                float maxDim = Math2.Max(image.dim1, image.dim2, image.dim3);
                // At phi 90 the slice axis runs the other way, so the depth is mirrored within
                // maxDim.
                if (Param3DPhi == 90)
                    sliceIndex = maxDim - sliceIndex;

                // The drawing area does the inverse projection, so the result depends on its
                // current angles and scale.
                pos = drawingArea.UnprojectPoint(new OpenTK.Vector3d(X, Y, sliceIndex));
            }
            else
            {
                // The 2D mapping uses internal_zoom, the zoom currently drawn, so during an
                // animated zoom it matches what is on screen.
                Gdk.Rectangle alloc = drawingArea.Allocation;
                double maxDim = Math2.Max(image.dim1, image.dim2, image.dim3);
                double zoomX = (enable3dMode ? maxDim : image.dim2) * internal_zoom;
                double zoomY = (enable3dMode ? maxDim : image.dim1) * internal_zoom;

                // An image smaller than the view is centred; a larger one is shifted by the scroll
                // position.
                double offX = alloc.Width < zoomX ? -horScrollbar.Value : (alloc.Width - zoomX) / 2;
                double offY = alloc.Height < zoomY ? -verScrollbar.Value : (alloc.Height - zoomY) / 2;

                pos = new OpenTK.Vector3d(
                            (X - offX) / zoomX * (enable3dMode ? maxDim : image.dim2),
                            (Y - offY) / zoomY * (enable3dMode ? maxDim : image.dim1), 0);

                // Clamps into valid pixel indices so Update can read the value.
                if (pos.X < 0)
                    pos.X = 0;
                if (pos.Y < 0)
                    pos.Y = 0;
                if (pos.Z < 0)
                    pos.Z = 0;
                if (pos.X >= image.dim2)
                    pos.X = image.dim2 - 1;
                if (pos.Y >= image.dim1)
                    pos.Y = image.dim1 - 1;
                if (pos.Z >= image.dim3)
                    pos.Z = image.dim3 - 1;
            }
            return pos;
        }

        /// <summary>
        /// Left button records the drag start and, with the select tool, places a marker; middle
        /// button records the start of a zoom drag; right button clears markers with the select
        /// tool. Every press is consumed.
        /// </summary>
        [GLib.ConnectBefore]
        void OnButtonPressEvent(object o, ButtonPressEventArgs args)
        {
            if (args.Event.Button == 1)
            {
                mouseHitposX = args.Event.X;
                mouseHitposY = args.Event.Y;
                if (ToolSelectPoint.IsSelected())
                {
                    OpenTK.Vector3d pos = CursorToXY(args.Event.X, args.Event.Y);

                    // Without Shift the earlier markers are cleared; Shift adds a marker.
                    if ((args.Event.State & Gdk.ModifierType.ShiftMask) == 0)
                        points.Clear();
                    // The position is kept as a double vector; Update truncates it to integer
                    // indices when reading.
                    selectedPoint = new MarkerPoint()
                    {
                        position = pos
                    };
                    // The value text is filled before the marker is stored or drawn.
                    Update(selectedPoint);
                    points.Add(selectedPoint);
                    
                    drawingArea.QueueDraw();

                    // OnSelectPoint is raised only when a computation engine exists, with
                    // coordinates ordered row first, then column.
                    if (CoreLibrary.ComputationEngine != null)
                    {
                        try
                        {
                            // Handler exceptions are logged so a failing subscriber cannot break
                            // mouse handling.
                            if (OnSelectPoint != null)
                                OnSelectPoint(this, new SelectPointEventArgs(new double[]{pos.Y, pos.X}));
                        }
                        catch (Exception e)
                        {
                            RuntimeSystem.LogException(e);
                        }
                    }
                }
            }
            else if (args.Event.Button == 2)
            {
                mouseHitposX = args.Event.X;
                mouseHitposY = args.Event.Y;
            }
            else if (args.Event.Button == 3)
            {
                if (ToolSelectPoint.IsSelected())
                {
                    selectedPoint = null;
                    points.Clear();
                    drawingArea.QueueDraw();
                }
            }
            args.RetVal = true;
        }

        /// <summary>
        /// Left drag pans, moves the marker or rotates, depending on the tool; middle drag zooms
        /// continuously; pointer motion with no button or modifier in full screen shows or hides
        /// the toolbar.
        /// </summary>
        [GLib.ConnectBefore]
        void OnMotionNotifyEvent(object o, MotionNotifyEventArgs args)
        {
            if ((args.Event.State & Gdk.ModifierType.Button1Mask) > 0)
            {
                if (ToolMove.IsSelected())
                {
                    // Dragging right by 10 pixels lowers the horizontal scroll value by 10, so the
                    // image follows the pointer.
                    SetScrollPos(
                        horScrollbar.Value - args.Event.X + mouseHitposX,
                        verScrollbar.Value - args.Event.Y + mouseHitposY);
                    mouseHitposX = args.Event.X;
                    mouseHitposY = args.Event.Y;
                    args.RetVal = true;
                }
                else if (ToolSelectPoint.IsSelected())
                {
                    // Select point onto which cross hair is moved                    
                    if (selectedPoint != null)
                    {
                        OpenTK.Vector3d pos = CursorToXY(args.Event.X, args.Event.Y);

                        selectedPoint.position = pos;
                        Update(selectedPoint);
                        drawingArea.QueueDraw();

                        if (CoreLibrary.ComputationEngine != null)
                        {
                            if (OnSelectPoint != null)
                                OnSelectPoint(this, new SelectPointEventArgs(new double[] { pos.Y, pos.X }));
                        }
                    }
                }
                else if(ToolRotate3D.IsSelected())
                {
                    // Each pixel of drag changes theta or phi by pi/400, about 0.00785; moving
                    // right or down lowers them.
                    Param3DTheta -= (args.Event.X - mouseHitposX) * Math.PI / 400f;                    
                    Param3DPhi -= (args.Event.Y- mouseHitposY) * Math.PI / 400f;

                    mouseHitposX = args.Event.X;
                    mouseHitposY = args.Event.Y;

                    if (On3DViewChanged != null)
                        On3DViewChanged(o, EventArgs.Empty);
                }
                args.RetVal = true;
            }
            else if ((args.Event.State & Gdk.ModifierType.Button2Mask) > 0)
            {
                // A 10-pixel move straight away from the view centre multiplies the zoom by
                // exp(0.2), so 100% becomes about 122%; the same move towards the centre gives
                // about 82%.
                double mouselen = Math.Sqrt(Math.Pow(args.Event.Y - mouseHitposY, 2) + Math.Pow(args.Event.X - mouseHitposX, 2));
                double alpha = Math.Atan2(args.Event.Y - mouseHitposY, args.Event.X - mouseHitposX);
                double beta = Math.Atan2(args.Event.Y - 0.5 * drawingArea.Allocation.Height, args.Event.X - 0.5 * drawingArea.Allocation.Width);

                // Each motion event scales zoom by exp(0.02 * distance), growing when moving away
                // from the view centre and shrinking when moving toward it, clamped to 5%..3600%.
                double newzoom = Zoom * 100.0 * Math.Exp(0.02 * mouselen * Math.Sign(Math.Cos(alpha - beta)));
                if (newzoom < 5f)
                    newzoom = 5f;
                if (newzoom > 3600f)
                    newzoom = 3600f;
                this.Zoom = 0.01 * newzoom;

                mouseHitposX = args.Event.X;
                mouseHitposY = args.Event.Y;
                args.RetVal = true;
            }
            else if (args.Event.State == Gdk.ModifierType.None && Fullscreen.Active)
            {
                // In full screen the toolbar shows when the pointer is in its band and hides
                // beyond four toolbar heights.
                if (args.Event.Y < toolbar.Allocation.Height)
                    toolbar.Visible = true;
                else if (args.Event.Y > 4 * toolbar.Allocation.Height)
                    toolbar.Visible = false;
            }
        }

        /// <summary>
        /// Writes the value under the marker into its ValueString, with up to four decimals; in 2D
        /// every channel is listed, e.g. Value = 12, 34.5, 0.125 for three channels.
        /// </summary>
        private void Update(MarkerPoint point)
        {
            StringBuilder builder = new StringBuilder();
            try
            {
                image.BeginRead();
                if (!enable3dMode)
                {
                    builder.Append("Value = ");
                    for (int i = 0; i < image.dim3; i++)
                    {
                        if (i > 0) builder.Append(", ");
                        // In 2D mode the value is read per channel at row Y, column X.
                        builder.AppendFormat("{0:#0.####}", image[(int)point.position.Y, (int)point.position.X, i]);
                    }
                }
                else
                {
                    // In 3D the unprojected position indexes the volume directly as X, Y, Z.
                    var pos = point.position;
                    builder.Append("Value = ");
                    builder.AppendFormat("{0:#0.####}", image[(int)pos.X, (int)pos.Y, (int)pos.Z]);
                }
            }
            catch (Exception e)
            {
                RuntimeSystem.LogException(e);
                // A read error is shown as the marker text instead of a value.
                builder.Append(e.Message);
            }

            point.ValueString = builder.ToString();
        }

        [GLib.ConnectBefore]
        void OnButtonReleaseEvent(object o, ButtonReleaseEventArgs args)
        {
            // Releases are consumed so they do not reach default handlers.
            args.RetVal = true;
        }

        /// <summary>
        /// After each rendered frame while recording, renders the view into the byte buffer, flips
        /// it vertically and appends it to the stream with vidwriteframe. An evaluation context is
        /// pushed for the interpreter call and popped in the finally block even if writing fails.
        /// </summary>
        void drawingArea_OnFrameRendered(object sender, EventArgs e)
        {
            if (recordingFrameBuffer != null && recordingStream.value != null)
            {
                try
                {
                    interpreter.Engine.EvaluationStack.PushContext();
                    // Takes the raw byte array that RenderToMatrix fills; the loop below works on
                    // it in place.
                    byte[] data = recordingFrameBuffer.raw_ptr<byte>();
                    drawingArea.RenderToMatrix(recordingFrameBuffer);

                    // One row is width * 3 bytes (RGB). Rows are swapped top to bottom, so
                    // rendered frames with the first row at the bottom come out upright.
                    byte[] tmp = new byte[3 * recordingFrameBuffer.dim2];
                    // With 4 rows, rows 0 and 3 and then rows 1 and 2 are swapped; with an odd
                    // count the middle row stays in place.
                    for (int rowUp = 0; rowUp < recordingFrameBuffer.dim1 / 2; rowUp++)
                    {
                        System.Array.Copy(data, rowUp * tmp.Length, tmp, 0, tmp.Length);
                        System.Array.Copy(data, (recordingFrameBuffer.dim1 - 1 - rowUp) * tmp.Length, data, rowUp * tmp.Length, tmp.Length);
                        System.Array.Copy(tmp, 0, data, (recordingFrameBuffer.dim1 - 1 - rowUp) * tmp.Length, tmp.Length);
                    }

                    // The frame number divided by 25 gives the frame time in seconds, so the video
                    // plays at 25 fps whatever the render rate.
                    double timestamp = frameId++ / 25.0;

                    // Adds references for the arguments handed to the interpreter call.
                    CoreLibrary.Addref(recordingStream);
                    CoreLibrary.Addref(recordingFrameBuffer);
                    // The frame time in seconds is passed as a QValue beside the stream and the
                    // buffer.
                    interpreter.EvaluateFunctionCall("vidwriteframe", recordingStream, new QValue(timestamp), recordingFrameBuffer);
                }
                finally
                {
                    interpreter.Engine.EvaluationStack.PopContext();
                }
            }
        }

        /// <summary>
        /// GLib calls this every 10 ms while animated browsing is on: it eases zoom, theta and phi
        /// towards their targets and advances slice playback. Nothing happens until the widget is
        /// realized.
        /// </summary>
        bool timer_Tick()
        {
            if (IsRealized)
            {
                // Going from zoom 1 to 2, internal_zoom passes 1.25, 1.4375 and so on; the gap
                // shrinks by a quarter each tick and falls under 0.01 after about 16 ticks,
                // roughly 0.16 s.
                if (internal_zoom != zoom)
                {
                    // Image-space point at the centre of the view, taken at the old internal_zoom,
                    // so the same point stays centred after the zoom step.
                    double mcx = (horScrollbar.Value + 0.5 * drawingArea.Allocation.Width) / internal_zoom;
                    double mcy = (verScrollbar.Value + 0.5 * drawingArea.Allocation.Height) / internal_zoom;

                    // Each tick moves internal_zoom a quarter of the remaining gap to zoom; once
                    // the gap is under 0.01 it snaps so the animation ends instead of creeping
                    // forever.
                    if (Math.Abs(zoom - internal_zoom) < 0.01)
                        internal_zoom = zoom;
                    else internal_zoom = internal_zoom + 0.25 * (zoom - internal_zoom);
             
                    // Scroll moves made by the animation itself must not raise OnScrollChanged;
                    // the flag is cleared right after.
                    suspendOnScrollChange = true;
                    SetAutoScrollSize(internal_zoom);
                    SetScrollPos(
                        (int)(mcx * internal_zoom - 0.5 * drawingArea.Allocation.Width),
                        (int)(mcy * internal_zoom - 0.5 * drawingArea.Allocation.Height));
                    suspendOnScrollChange = false;

                    drawingArea.QueueDraw();
                }

                if (Param3DTheta != drawingArea.Param3DTheta)
                {
                    // Eases the displayed angle 10% of the way to the target each tick, snapping
                    // within 0.01.
                    drawingArea.Param3DTheta = drawingArea.Param3DTheta + (Param3DTheta - drawingArea.Param3DTheta) * 0.1f;

                    if (Math.Abs(drawingArea.Param3DTheta - Param3DTheta) < 0.01)
                        drawingArea.Param3DTheta = Param3DTheta;

                    drawingArea.QueueDraw();

                    if (On3DViewChanged != null)
                        On3DViewChanged(this, EventArgs.Empty);
                }
                // Phi is eased the same way as theta, and each step raises On3DViewChanged.
                if (Param3DPhi != drawingArea.Param3DPhi)
                {                  
                    drawingArea.Param3DPhi = drawingArea.Param3DPhi + (Param3DPhi - drawingArea.Param3DPhi) * 0.1f;

                    if (Math.Abs(drawingArea.Param3DPhi - Param3DPhi) < 0.01)
                        drawingArea.Param3DPhi = Param3DPhi;

                    drawingArea.QueueDraw();

                    if (On3DViewChanged != null)
                        On3DViewChanged(this, EventArgs.Empty);
                }

                // Playback reads sliceSelector, which exists only in 3D mode.
                if (Play.Active)
                {
                    double a = sliceSelector.Slider.Adjustment.Lower;
                    double b = sliceSelector.Slider.Adjustment.Upper;
                    // With the 10 ms timer, fps * 0.01 slices per tick gives fps slices per
                    // second, e.g. 25 fps advances 0.25 per tick.
                    double c = fps * 0.01;

                    // Backward playback steps down by c without going below the lower bound a.
                    if (Rewind.Active)
                    {
                        sliceSelector.Slider.Value = Math.Max(a, sliceSelector.Slider.Value - c);
                        // Reaching the lower end wraps to the upper end in Cycle mode, reverses
                        // direction in forward/backward mode, otherwise stops playback.
                        if (sliceSelector.Slider.Value == a)
                        {
                            if (Cycle.Active)
                                sliceSelector.Slider.Value = b;
                            else if (FBCycle.Active)
                            {
                                // Flips the direction radio, so the next tick moves the other way.
                                if (Forward.Active)
                                    Rewind.Active = true;
                                else
                                    Forward.Active = true;
                            }
                            else
                                Play.Active = false;
                        }

                        drawingArea.SliceIndex = (int)sliceSelector.Slider.Value;
                        UpdateSliceIndexLabel();
                    }
                    else if(Forward.Active)
                    {
                        // Forward playback steps up by c without passing the upper bound b,
                        // mirroring the backward branch.
                        sliceSelector.Slider.Value = Math.Min(b, sliceSelector.Slider.Value + c);
                        if (sliceSelector.Slider.Value == b)
                        {
                            if (Cycle.Active)
                                sliceSelector.Slider.Value = a;
                            else if (FBCycle.Active)
                            {
                                if (Forward.Active)
                                    Rewind.Active = true;
                                else
                                    Forward.Active = true;
                            }
                            else
                                Play.Active = false;
                            
                        }

                        
                        drawingArea.SliceIndex = (int)sliceSelector.Slider.Value;
                        UpdateSliceIndexLabel();
                    }

                }
            }

            // Returning false removes the GLib timeout, so the timer stops once the widget is
            // destroyed.
            return !isDestroyed;
        }

        /// <summary>
        /// Recomputes the scroll bounds for the new drawing area size and re-fits the image when
        /// fit-to-window mode is on.
        /// </summary>
        void OnSizeAllocated(object o, SizeAllocatedArgs args)
        {
            SetAutoScrollSize(zoom);

            if (fitToWindow)
                ZoomFit.Activate();
        }
        #endregion

        #region Zoom and scroll methods
        /// <summary>
        /// Setting 2 while the view centre lies on image point (300, 200) at zoom 1 keeps that
        /// point centred: the new scroll position is 600 and 400 minus half the allocation.
        /// Assignments before realization are ignored. The combo text is updated and
        /// OnScrollChanged raised after the change.
        /// </summary>
        public double Zoom
        {
            get
            {
                return zoom;
            }
            set
            {
                // Skips no-op changes and any change before realization, since the centre
                // computation needs the scrollbars and allocation.
                if (Math.Abs(zoom - value) < 2.220446049250313e-16 || IsRealized == false)
                    return;

                // Centre of view in image coordinates at the old zoom; after rescaling, the scroll
                // position is set so this point stays centred.
                double mcx = (horScrollbar.Value + 0.5 * drawingArea.Allocation.Width) / zoom;
                double mcy = (verScrollbar.Value + 0.5 * drawingArea.Allocation.Height) / zoom;

                // The target is stored first; the branch below applies it at once only without
                // animated browsing.
                zoom = value;

                // With animated browsing, only the target zoom is set here and timer_Tick eases
                // internal_zoom towards it.
                if (drawingArea.EnableAnimatedBrowsing == false)
                {
                    internal_zoom = zoom;                

                    suspendOnScrollChange = true;
                    // Scroll bounds must be updated before the position, or SetScrollPos would
                    // clamp to the old range.
                    SetAutoScrollSize(zoom);
                    SetScrollPos(
                        (int)(mcx * zoom - 0.5 * drawingArea.Allocation.Width),
                            (int)(mcy * zoom - 0.5 * drawingArea.Allocation.Height));
                    suspendOnScrollChange = false;

                    drawingArea.QueueDraw();
                }

                // Writing the combo text raises Changed; suspendUpdate stops ZoomComboBox_Changed
                // from feeding the value back into Zoom.
                suspendUpdate = true;                
                if (IsRealized)
                    ZoomComboBox.Entry.Text = string.Format("{0}%", (100 * zoom).ToString("0.0"));
                suspendUpdate = false;

                // Any explicit zoom leaves fit-to-window mode; OnZoomFitActivated sets the flag
                // again after assigning Zoom.
                fitToWindow = false;
                if (OnScrollChanged != null && !suspendOnScrollChange)
                    OnScrollChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Sets both scroll ranges from the image size scaled by internal_zoom minus the drawing
        /// area size; 1000 columns at zoom 2 in an 800-wide view give a horizontal range of
        /// 0..1200.
        /// </summary>
        void SetAutoScrollSize(double zoom)
        {
            int width, height;
            if (!enable3dMode)
            {
                // Scroll range is the scaled image size minus the visible size, so a view larger
                // than the image gives 0 and disables the scrollbar.
                width = (int)(image.dim2 * internal_zoom);
                height = (int)(image.dim1 * internal_zoom);
            }
            else
            {
                // In 3D mode the view is a square of the largest dimension, whatever the slicing
                // plane.
                int dim = Math.Max(image.dim1, Math.Max(image.dim2, image.dim3));
                width = (int)(dim * internal_zoom);
                height = (int)(dim * internal_zoom);
            }

            width -= drawingArea.Allocation.Width;
            height -= drawingArea.Allocation.Height;

            // A disabled scrollbar signals that that axis fits entirely.
            horScrollbar.Sensitive = width > 0;
            verScrollbar.Sensitive = height > 0;
            horScrollbar.Adjustment.SetBounds(0, Math.Max(width, 0),
                                              horScrollbarAdjustment.StepIncrement,
                                              horScrollbarAdjustment.PageIncrement,
                                              horScrollbarAdjustment.PageSize);
            verScrollbar.Adjustment.SetBounds(0, Math.Max(height, 0),
                                              verScrollbarAdjustment.StepIncrement,
                                              verScrollbarAdjustment.PageIncrement,
                                              verScrollbarAdjustment.PageSize);
        }

        /// <summary>
        /// With an upper bound of 1200, x = -30 becomes 0 and x = 1500 becomes 1200.
        /// </summary>
        void SetScrollPos(double x, double y)
        {
            // Clamps to [0, Upper] and only writes when something changed, so redundant calls
            // raise no scroll event.
            x = Math.Min(horScrollbar.Adjustment.Upper, Math.Max(0, x));
            y = Math.Min(verScrollbar.Adjustment.Upper, Math.Max(0, y));

            if (x != horScrollbar.Value || y != verScrollbar.Value)
            {
                horScrollbar.Value = x;
                verScrollbar.Value = y;

                if (OnScrollChanged != null && !suspendOnScrollChange)
                    OnScrollChanged(this, EventArgs.Empty);
                drawingArea.QueueDraw();
            }
        }
        #endregion

        #region Drawing setting value computation
        /// <summary>
        /// Returns per-channel gains in X, Y and Z and an offset in W, so a displayed value is v *
        /// gain + offset; a disabled channel gets gain 0. It can fill the auto range and rewrite
        /// the manual bounds as a side effect.
        /// </summary>
        public OpenTK.Vector4 CalculateColorFilter()
        {
            float brightness = 0;
            float contrast = 1;

            // Default window maps 0..255 to 0..1, so contrast is 1/255 with no offset.
            if (DefaultIntensityWindow.Active)
            {
                brightness = 0;
                contrast = 1.0f / 255.0f;
            }
            else if (AutoIntensityWindow.Active)
            {
                // The auto range is computed at most once per image, then reused until the Image
                // setter clears it.
                if (!minIntensity.HasValue)
                    minIntensity = image.Minimum();
                if (!maxIntensity.HasValue)
                    maxIntensity = image.Maximum();

                // Maps [min, max] to [0, 1]: contrast = 1/(max-min), brightness = -min*contrast,
                // e.g. range 10..20 gives 0.1 and -1. Equal min and max give infinity, replaced by
                // 1.
                contrast = (float)(1.0f / (maxIntensity.Value - minIntensity.Value));
                if (float.IsInfinity(contrast))
                    contrast = 1;
                brightness = (float)(-contrast * minIntensity.Value);
            }
            else if (ManualIntensityWindow.Active)
            {
                // Missing auto bounds are taken from the manual ones in this branch.
                if (!minIntensity.HasValue)
                    minIntensity = manualMinIntensity;
                if (!maxIntensity.HasValue)
                    maxIntensity = manualMaxIntensity;

                // An empty or inverted manual range falls back to the full image range and is
                // stored back.
                if (manualMinIntensity >= manualMaxIntensity)
                {
                    minIntensity = manualMinIntensity = image.Minimum();
                    maxIntensity = manualMaxIntensity = image.Maximum();
                }

                contrast = (float)(1.0f / (manualMaxIntensity - manualMinIntensity));
                if (float.IsInfinity(contrast))
                    contrast = 1;
                brightness = (float)(-contrast * manualMinIntensity);
            }  

            // Integer types are scaled by their type's maximum, on the reading that integer data
            // reaches the shader already normalised to 0..1 by that maximum.
            switch (image.elemTypeId)
            {
                // UInt8 data under the default window gives 1/255 * 255 = 1, so the gain is 1.
                case MatrixElemTypeId.UInt8:
                    contrast *= 0xFF;
                    break;
                case MatrixElemTypeId.Int8:
                    contrast *= 0x7F;
                    break;
                case MatrixElemTypeId.UInt16:
                    contrast *= 0xFFFF;
                    break;
                case MatrixElemTypeId.Int16:
                    contrast *= 0x7FFF;
                    break;
                case MatrixElemTypeId.UInt32:
                    contrast *= 0xFFFFFFFF;
                    break;
                case MatrixElemTypeId.Int32:
                    contrast *= 0x7FFFFFFF;
                    break;
            }

            // Gains are zeroed per channel when its toggle is off; the offset stays.
            OpenTK.Vector4 filter =
                    new OpenTK.Vector4(
                        contrast * (RedChannelFilter.Active ? 1 : 0),
                        contrast * (GreenChannelFilter.Active ? 1 : 0),
                        contrast * (BlueChannelFilter.Active ? 1 : 0),
                        brightness);

            // Inversion maps v to 1 - v: negate the gains and replace the offset b by 1 - b.
            if (Invert.Active)
            {
                // e.g. gain 0.1 and offset -1 become gain -0.1 and offset 2.
                filter.Xyz = -filter.Xyz;
                filter.W = 1.0f - filter.W;
            }

            return filter;
        }

        /// <summary>
        /// Returns the control colours of the chosen colormap from low to high values, with RGB in
        /// X, Y and Z and 0 in W; Jet, for example, runs blue, cyan, yellow, red.
        /// </summary>
        public OpenTK.Vector4[] CalculateColorMap()
        {
            OpenTK.Vector4[] mat = new OpenTK.Vector4[0];
            // The colormap radio group shares one value, so reading CurrentValue on any member
            // returns the index of the active map.
            switch (ColormapGrayscale.CurrentValue)
            {
                // Index 0 returns an empty array, leaving colouring to the drawing area.
                case 0:
                    break;
                case 1:
                    mat = new OpenTK.Vector4[]
                    { 
                        new OpenTK.Vector4(0, 0, 0, 0),
                        new OpenTK.Vector4(1, 1, 1, 0)
                    };
                    break;
                case 2:
                    mat = new OpenTK.Vector4[]
                    {
                        new OpenTK.Vector4(0, 0, 1, 0),
                        new OpenTK.Vector4(0, 1, 1, 0),
                        new OpenTK.Vector4(1, 1, 0, 0),
                        new OpenTK.Vector4(1, 0, 0, 0)
                    };
                    break;
                case 3:
                    mat = new OpenTK.Vector4[]
                    {
                        new OpenTK.Vector4(1, 0, 0, 0),
                        new OpenTK.Vector4(0, 1, 0, 0),
                        new OpenTK.Vector4(0, 0, 1, 0)
                    };
                    break;
                case 4:
                    mat = new OpenTK.Vector4[]
                    {
                        new OpenTK.Vector4(0, 0, 0, 0),
                        new OpenTK.Vector4(1, 0, 0, 0),
                        new OpenTK.Vector4(1, 1, 0, 0),
                        new OpenTK.Vector4(1, 1, 1, 0)
                    };
                    break;
                case 5:
                    mat = new OpenTK.Vector4[]
                    {
                        new OpenTK.Vector4(0, 1, 1, 0),
                        new OpenTK.Vector4(0.5f, 0.5f, 1, 0),
                        new OpenTK.Vector4(1, 0, 1, 0)                        
                    };
                    break;
                case 6:
                    mat = new OpenTK.Vector4[]
                    {
                        new OpenTK.Vector4(0, 1, 1, 0),
                        new OpenTK.Vector4(1, 0, 1, 0),
                        new OpenTK.Vector4(1, 1, 0, 0)                        
                    };
                    break;
                case 7:
                    mat = new OpenTK.Vector4[]
                    {
                        new OpenTK.Vector4(1, 0, 0, 0),
                        new OpenTK.Vector4(1, 1, 0, 0),
                        new OpenTK.Vector4(0, 1, 0, 0),
                        new OpenTK.Vector4(0, 1, 1, 0),
                        new OpenTK.Vector4(0, 0, 1, 0),
                        new OpenTK.Vector4(1, 0, 1, 0),
                        new OpenTK.Vector4(1, 0, 0, 0)
                    };
                    // HSV starts and ends on red so the map wraps round the hue circle.
                    break;
            }
            return mat;            
        }
        
        #endregion

        #region Other stuff
        /// <summary>
        /// Returns a matrix the caller must release: either the image with an extra reference, or a
        /// new GPU matrix with channel gains, offset, gamma and a 255 scale applied through the
        /// evaluation stack. With the default window and gamma 2 on a double image, a value of 100
        /// becomes (100/255)^2 * 255, about 39.2.
        /// </summary>
        public Matrix ProcessImage()
        {
            Matrix processed;
            // Without a computation engine, or with the default window and gamma 1, the source
            // image is returned with an extra reference; the caller owns one reference either way.
            if (CoreLibrary.ComputationEngine == null ||
                (this.DefaultIntensityWindow.IsSelected() && (Math.Abs(manualGamma - 1.0) < 2.220446049250313e-16)))
            {
                processed = image;
                CoreLibrary.Addref(processed);
            }
            else
            {
                OpenTK.Vector4 colorFilter = CalculateColorFilter();
                IEvaluationStack stack = CoreLibrary.ComputationEngine.EvaluationStack;
                // A new matrix with the image's element type and dimensions, placed on the GPU.
                processed = CoreLibrary.Factory.Alloc(
                    AllocationFlags.ForceGPUTarget, image.elemType, image.dims);

                stack.PushContext();
                // Each channel slice is multiplied in place by its filter gain (X, Y, Z for
                // channels 0 to 2, 1 for others) and written into processed.
                for (int i = 0; i < image.dim3; i++)
                {
                    // Pushes the index triple (:, :, i) and reads channel i of the image.
                    stack.Push(QValue.SliceIndexAll);
                    stack.Push(QValue.SliceIndexAll);
                    stack.Push((double)i);

                    stack.ArrayGetAt(image, 3, BoundaryAccessMode.Unchecked);
                    QValue slice = stack.Pop();
                    stack.PushRef(slice);

                    stack.Push(
                        i == 0 ? colorFilter.X :
                        i == 1 ? colorFilter.Y :
                        i == 2 ? colorFilter.Z : 1.0);

                    // Multiplies the channel slice in place by the gain pushed just before.
                    stack.Process(OperatorTypes.OP_PW_MULTIPLY_ASSIGN);
                    stack.Clear();

                    stack.Push(QValue.SliceIndexAll);
                    stack.Push(QValue.SliceIndexAll);
                    stack.Push((double)i);
                    stack.Push(slice);
                    // Writes the scaled slice into channel i of processed.
                    stack.ArraySetAt(processed, 3, BoundaryAccessMode.Unchecked);
                    stack.Clear();
                }

                // Adds the brightness offset; the addition yields a new matrix, so the old buffer
                // is released and replaced.
                stack.PushRef(processed);
                stack.Push((double)colorFilter.W);
                stack.Process(OperatorTypes.OP_ADD);
                // The addition produced a new matrix, so the buffer allocated above is released
                // here.
                processed.Release();
                stack.PushRef(processed = (Matrix)stack.Pop().value);

                stack.Clear();
                stack.Push(processed);
                // Applies gamma, then scales by 255 for an 8-bit style range.
                stack.Push(manualGamma);
                // Raises every element to manualGamma in place.
                stack.Process(OperatorTypes.OP_PW_POW_ASSIGN);

                stack.Push(255.0);
                // The final factor 255 turns the 0..1 range into 0..255.
                stack.Process(OperatorTypes.OP_PW_MULTIPLY_ASSIGN);

                stack.PushRef(processed = (Matrix)stack.Pop().value);
                stack.Clear();
                // Closes the context opened before the channel loop.
                stack.PopContext();
            }
            return processed;
        }

        /// <summary>
        /// A popup matches only while it exists and carries exactly the given title.
        /// </summary>
        public bool IsPopupWindowActive(string title)
        {
            return (Popup != null) && (Popup.Title == title);
        }

        /// <summary>
        /// Creates a utility window at the drawing area's screen origin and makes it the current
        /// popup, destroying any earlier one. It closes itself on focus loss unless the host window
        /// is active.
        /// </summary>
        public Window CreatePopupWindow(string title)
        {
            // Only one popup exists at a time; a new one replaces any earlier one.
            if (Popup != null)
                Popup.Destroy();

            Window wnd = new Window(WindowType.Toplevel);
            wnd.TypeHint = Gdk.WindowTypeHint.Utility;
            wnd.BorderWidth = 2;
            wnd.Title = title;
            wnd.Events |= Gdk.EventMask.FocusChangeMask;
            DateTime displayTime = DateTime.UtcNow;

            int x, y;
            // Needs the drawing area's GdkWindow; both callers return early when it is null.
            drawingArea.Widget.GdkWindow.GetOrigin(out x, out y);
            wnd.Move(x, y);
            wnd.FocusOutEvent += (o, args) =>
                {
                    // Focus-out events within 0.2 s of creation are ignored, so the popup is not
                    // closed by the focus change that showing it causes.
                    if (DateTime.UtcNow > displayTime.AddSeconds(0.2))
                        Gtk.Application.Invoke(delegate
                        {
                            // Destroys the popup only when the host window is not active either,
                            // deferred to the main loop.
                            if (!GetParentWindow().IsActive)
                                wnd.Destroy();
                        });
                };
            // Clears Popup once the window is gone so IsPopupWindowActive stops matching it.
            wnd.Destroyed += (a, b) => Popup = null;

            if (Popup != null)
                Popup.Destroy();
            return Popup = wnd;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Stored as markup and applied to the label beside the horizontal scrollbar.
        /// </summary>
        public string Title
        {
            get
            {
                return titleMarkup;
            }
            set
            {
                titleMarkup = value;
                titleLabel.Markup = value;
            }
        }

        /// <summary>
        /// Gives access to the main toolbar, not the 3D one.
        /// </summary>
        public Toolbar Toolbar
        {
            get { return toolbar; }
        }

        public IImageViewerDrawingArea DrawingArea
        {
            get { return drawingArea; }
        }
        #endregion

        #region IImageViewerHost Members

        #region Internal stuff

        #region Attributes
        /// <summary>
        /// Created on the first switch to full screen and reused afterwards; OnDestroyed destroys
        /// it.
        /// </summary>
        Window fullScreenWindow;
        #endregion

        #region User tools
        /// <summary>
        /// Adds a user tool (has to be a RadioAction).
        /// </summary>
        /// <param name="action"></param>
        public void AddUserTool(RadioAction action)
        {
            // Joining ToolMove's group makes the new tool exclusive with the built-in ones.
            action.JoinGroupExt(ToolMove);
            // Tools are inserted after the built-in ones; the position counter advances so later
            // tools keep their order. _insertPosition is set only when toolbar menus are shown.
            toolbar.InsertItem(action.CreateToolBarItem(), _insertPosition++);
        }
        #endregion

        /// <summary>
        /// Records the name, then lets the drawing area write the file; errors propagate to the
        /// caller.
        /// </summary>
        public void SaveToFile(string fileName)
        {
            this.fileName = fileName;            
            drawingArea.SaveToFile(fileName);
        }

        public void SaveToFile(string fileName, System.Drawing.Imaging.ImageFormat format)
        {
            this.fileName = fileName;
            drawingArea.SaveToFile(fileName, format);
        }

        /// <summary>
        /// Asks for a file name with the image codec filters and a .png default; a failed save is
        /// shown in an error dialog instead of being thrown.
        /// </summary>
        void Save_Activated(object sender, EventArgs e)
        {
            Gtk.FileFilter[] filefilters = RuntimeSystem.GetImageCodecFilters(true);

            string fileName = null;
            if (RuntimeSystem.ShowSaveFileDialog(Catalog.GetString("Save Image"), filefilters, ".png", ref fileName, GetParentWindow()))
            {
                try
                {
                    SaveToFile(fileName);
                }
                catch (Exception ex)
                {
                    RuntimeSystem.ShowErrorMsg(
                        string.Format(Catalog.GetString("An error occurred wile saving \"{0}\"!"), System.IO.Path.GetFileName(fileName)),
                        ex.Message);
                } 
            }
        }

        /// <summary>
        /// Same flow as Save_Activated, but the drawing area writes a screenshot of the view.
        /// </summary>
        void SaveScreenshot_Activated(object sender, EventArgs e)
        {
            Gtk.FileFilter[] filefilters = RuntimeSystem.GetImageCodecFilters(true);

            string fileName = null;
            if (RuntimeSystem.ShowSaveFileDialog(Catalog.GetString("Save screenshot"), filefilters, ".png", ref fileName, GetParentWindow()))
            {
                try
                {
                    drawingArea.SaveScreenshot(fileName);
                }
                catch (Exception ex)
                {
                    RuntimeSystem.ShowErrorMsg(
                        string.Format(Catalog.GetString("An error occurred wile saving \"{0}\"!"), System.IO.Path.GetFileName(fileName)),
                        ex.Message);
                }
            }
        }

        /// <summary>
        /// Saves drawingArea.Image, the matrix the drawing area holds, in .qd format.
        /// </summary>
        void SaveQd_Activated(object sender, EventArgs e)
        {
            Gtk.FileFilter qdFilter = new Gtk.FileFilter();
            qdFilter.AddPattern("*.qd");                       
            qdFilter.Name = Catalog.GetString("Quasar data files (*.qd)");

            string fileName = null;
            if (RuntimeSystem.ShowSaveFileDialog(Catalog.GetString("Save data file"), new Gtk.FileFilter[]{qdFilter}, ".qd", ref fileName, GetParentWindow()))
            {
                try
                {
                    CoreLibrary.save(fileName, drawingArea.Image);
                }
                catch (Exception ex)
                {
                    RuntimeSystem.ShowErrorMsg(
                        string.Format(Catalog.GetString("An error occurred wile saving \"{0}\"!"), System.IO.Path.GetFileName(fileName)),
                        ex.Message);
                }
            }
        }

        /// <summary>
        /// Errors from releasing the recording are shown in a dialog; StopRecording resets the menu
        /// state regardless.
        /// </summary>
        void RecordStop_Activated(object sender, EventArgs e)
        {
            try
            {
                StopRecording();
            }
            catch (Exception ex)
            {
                RuntimeSystem.ShowErrorMsg("Error while finishing recording", ex.Message);
            }
        }

        /// <summary>
        /// Offers .mp4 and .avi; the chosen extension decides the encoder in StartRecording.
        /// </summary>
        void RecordVideo_Activated(object sender, EventArgs e)
        {
            Gtk.FileFilter mp4Filter = new Gtk.FileFilter();
            mp4Filter.AddPattern("*.mp4");
            mp4Filter.Name = Catalog.GetString("MPEG4 video files (*.mp4)");

            Gtk.FileFilter aviFilter = new Gtk.FileFilter();
            aviFilter.AddPattern("*.avi");
            aviFilter.Name = Catalog.GetString("AVI files (*.avi)");            

            string fileName = null;
            if (RuntimeSystem.ShowSaveFileDialog(Catalog.GetString("Record video"), new Gtk.FileFilter[] { mp4Filter, aviFilter }, ".mp4", ref fileName, GetParentWindow()))
            {
                try
                {
                    StartRecording(fileName);
                }
                catch (Exception ex)
                {
                    RuntimeSystem.ShowErrorMsg("An error occurred while recording the video", ex.Message);
                }
            }
        }

        /// <summary>
        /// Walks up to the top-level widget; the result is null when that widget is not a Window.
        /// </summary>
        Window GetParentWindow()
        {
            Widget w = this;
            while (w.Parent != null)
                w = w.Parent;
            return w as Window;
        }

        /// <summary>
        /// Creates an interpreter, imports the video module if its functions are missing, opens the
        /// stream with vidsave and allocates the frame buffer; drawingArea_OnFrameRendered then
        /// writes a frame after each render. It needs a computation engine for the allocation.
        /// </summary>
        public void StartRecording(string filename)
        {
            recordingTicksStart = DateTime.UtcNow.Ticks;           

            frameId = 0;

            interpreter = new DirectInterpreter(null, CoreLibrary.ComputationEngine, false, false);
            // Both functions must exist before the first frame is written.
            if (!interpreter.FunctionExists("vidsave") || !interpreter.FunctionExists("vidwriteframe"))
                interpreter.ImportModule("Quasar.Video.dll");

            // An .avi extension selects the rawvideo encoder, anything else mpeg4.
            string encoder = System.IO.Path.GetExtension(filename).ToLower().Equals(".avi") ? "rawvideo" : "mpeg4";

            // bit rate scales with the number of image pixels, relative to 1024x768
            double video_bit_rate;

            // Bit rate follows the pixel count of the image, not of the drawing area.
            switch (videoQuality)
            {
                case VideoQualityLevels.Highest:
                    // Bit rate scales with pixel count relative to 1024x768: a 512x384 image at
                    // High gets 20 Mbit/s * 0.25 = 5 Mbit/s.
                    video_bit_rate = 50000000.0 * image.dim1 * image.dim2 / (1024 * 768);
                    break;
                case VideoQualityLevels.High:
                    video_bit_rate = 20000000.0 * image.dim1 * image.dim2 / (1024 * 768);
                    break;
                case VideoQualityLevels.Medium:
                    video_bit_rate = 5000000.0 * image.dim1 * image.dim2 / (1024 * 768);
                    break;
                case VideoQualityLevels.Low:
                    video_bit_rate = 500000.0 * image.dim1 * image.dim2 / (1024 * 768);
                    break;
                default:
                    // Fixed 10 Mbit/s when the level matches no case.
                    video_bit_rate = 10000000.0;
                    break;
            }

            // create parameters object
            QObject parameters = new QObject();

            parameters["video_bit_rate"] = new QValue(video_bit_rate);
            parameters["bits_per_color"] = new QValue(8.0);
            parameters["encoder"] = new QValue(encoder);

            parameters["frame_width"] = new QValue((double)drawingArea.Allocation.Width);
            parameters["frame_height"] = new QValue((double)drawingArea.Allocation.Height);
            // Frames are timestamped at 25 per second in drawingArea_OnFrameRendered, so this rate
            // must stay in step with it.
            parameters["avg_frame_rate"] = new QValue(25.0);
            parameters["gop_size"] = new QValue(25.0);
           
            // The frame buffer matches the drawing area allocation at start; the frame size passed
            // to vidsave uses the same sizes.
            recordingFrameBuffer = 
                CoreLibrary.ComputationEngine.MatrixFactory.Alloc(AllocationFlags.ForceGPUTarget, 
                typeof(byte), drawingArea.Allocation.Height, drawingArea.Allocation.Width, 3);
            // The first return value of vidsave is kept as the stream for later frames.
            QValue[] prets = interpreter.EvaluateFunctionCall("vidsave", new QValue(filename), parameters);
            recordingStream = prets[0];

            // While recording, other save and recording actions are disabled; StopRecording turns
            // them back on.
            RecordStop.Sensitive = true;
            RecordVideo.Sensitive = false;
            VideoQuality.Sensitive = false;

            Save.Sensitive = false;
            SaveScreenshotAction.Sensitive = false;
        }

        /// <summary>
        /// Renders the current view into a new 3-channel byte matrix whose height and width are
        /// rounded up to multiples of 16, e.g. a 300x500 area gives 304x512. The caller owns the
        /// result.
        /// </summary>
        public Matrix RasterizeView()
        {
            Matrix clipped = CoreLibrary.ComputationEngine.MatrixFactory.Alloc(
                AllocationFlags.ForceGPUTarget,
                typeof(byte), Align(drawingArea.Allocation.Height), Align(drawingArea.Allocation.Width), 3);
            drawingArea.RenderToMatrix(clipped);

            return clipped;
        }

        private static int Align(int p)
        {
            // Rounds up to a multiple of 16, e.g. 100 becomes 112 and 96 stays 96.
            return (p + 15) & ~15;
        }

        /// <summary>
        /// Ends a recording by releasing the stream and buffer and disposing the interpreter.
        /// OnDestroyed also calls it.
        /// </summary>
        public void StopRecording()
        {
            try
            {
                // Releases the stream and buffer together with the interpreter; the finally block
                // restores the menu state even if releasing throws.
                CoreLibrary.Release(recordingStream);
                CoreLibrary.Release(recordingFrameBuffer);
                recordingStream = QValue.Empty;
                recordingFrameBuffer = null;

                if (interpreter != null)
                {
                    interpreter.Dispose();
                    interpreter = null;
                }
            }
            finally
            {
                RecordStop.Sensitive = false;
                RecordVideo.Sensitive = true;
                Save.Sensitive = true;
                SaveScreenshotAction.Sensitive = true;
                VideoQuality.Sensitive = true;
            }
        }

        /// <summary>
        /// Moves the whole viewer into an undecorated window covering the widget's monitor, or back
        /// into this widget. Both directions end by disposing the drawing area and creating a new
        /// one, so it renders in its new window.
        /// </summary>
        void Fullscreen_Activated(object sender, EventArgs e)
        {
            Window parent = GetParentWindow();
            if (Fullscreen.Active)
            {
                // The full-screen window is placed on the monitor that currently shows the widget.
                int monitor = this.Screen.GetMonitorAtWindow(this.ParentWindow);
                if (fullScreenWindow == null)
                {
                    fullScreenWindow = new Window(string.Empty);
                    fullScreenWindow.Decorated = false;
                    fullScreenWindow.TypeHint = Gdk.WindowTypeHint.Normal;
                    fullScreenWindow.Events |= Gdk.EventMask.KeyPressMask;
                    // Escape leaves full screen; Mod1 with Return flips it, as in OnKeyPressEvent.
                    fullScreenWindow.KeyPressEvent += (sender2, evt) =>
                    {
                        if (evt.Event.Key == Gdk.Key.Escape)
                            Fullscreen.Active = false;
                        else if (evt.Event.Key == Gdk.Key.Return && (evt.Event.State & Gdk.ModifierType.Mod1Mask) > 0)
                        {
                            Fullscreen.Active = !Fullscreen.Active;
                        }                     
                    };
                }
                // Position and size come from the monitor found above, then the window is also
                // maximized.
                Gdk.Rectangle rect = fullScreenWindow.Screen.GetMonitorGeometry(monitor);
                fullScreenWindow.Move(rect.X, rect.Y);
                fullScreenWindow.Resize(rect.Width, rect.Height);

                drawingArea.Widget.Hide();
                // The whole vbox moves into the full-screen window; drawingArea is hidden during
                // the move and shown again afterwards.
                vbox.Reparent(fullScreenWindow);
                toolbar.Hide();
                horScrollbar.Visible = false;
                verScrollbar.Visible = false;
                horScrollbarBox.Visible = false;
                fullScreenWindow.Maximize();
                drawingArea.Widget.Show();
                fullScreenWindow.Show();

                // The host window is hidden unless it is the root window.
                if(parent.GdkWindow != RootWindow)
                    parent.Visible = false;

                // Other GL widgets in the host window are hidden while full screen, except those
                // inside this drawing area.
                foreach (var widget in parent.ChildrenOfType<Gtk.GLWidget>())
                    if (!drawingArea.Widget.ChildrenOfType<Gtk.GLWidget>().Contains(widget))
                        widget.Hide();
            }
            else
            {
                // Leaving full screen shows the host window again before the viewer is moved back.
                if (parent.GdkWindow != RootWindow)
                    parent.Visible = true;

                drawingArea.Widget.Hide();
                toolbar.Hide();
                vbox.Reparent(this);
                ShowAll();
                drawingArea.Widget.Show();
                toolbar.Show();
                // The full-screen window is hidden, not destroyed, so the next switch reuses it.
                fullScreenWindow.HideAll();

                foreach (var widget in parent.ChildrenOfType<Gtk.GLWidget>())
                    widget.Show();
            }

            //attach instance to new window
            // destroy old gl-drawing source.
            table.Remove(drawingArea.Widget);
            // The old area is disposed; CreateDrawingArea then builds a new one and reconnects its
            // events to this widget.
            drawingArea.Widget.Dispose();

            CreateDrawingArea(image);
            table.Attach(drawingArea.Widget, 0, 1, 0, 1);
            drawingArea.Widget.Show();
        }

        /// <summary>
        /// Assigning a matrix takes a reference on it, releases the old one and hands the new one
        /// to the drawing area; a different instance also clears the auto range and recomputes the
        /// scroll size.
        /// </summary>
        public Matrix Image
        {
            get
            {
                return image;
            }
            set
            {
                // Any new matrix instance, same dims or not, resets the auto intensity range and
                // recomputes the scroll size.
                bool dimsChanged = this.image != value;
                // Keep track of timing
                ticksLastUpdate = DateTime.UtcNow.Ticks;

                // Releases the old image before storing the new one; after destruction
                // (drawingArea null) the new image is stored without a reference.
                if (drawingArea != null)
                    CoreLibrary.Addref(value);
                CoreLibrary.Release(image);
                image = value;
                if (drawingArea == null)
                    return;

                // The drawing area receives the same instance this widget now holds a reference
                // to.
                drawingArea.Image = image;

                if (dimsChanged)
                {
                    maxIntensity = null;
                    minIntensity = null;
                    // Passes an empty SizeAllocatedArgs; OnSizeAllocated does not read its
                    // arguments.
                    OnSizeAllocated(this, new SizeAllocatedArgs());
                }
            }
        }

        /// <summary>
        /// A 512x512x3 image suits a 2D viewer, while a 512x512x64 volume suits only a 3D one.
        /// </summary>
        public bool IsCompatible(Matrix image)
        {
            // Compatibility is decided only by the 3D test used in the constructor, where more
            // than 4 channels counts as a volume.
            return enable3dMode == (image.dim3 > 4);
        }

        /// <summary>
        /// Saves the current view as a screenshot to the given file.
        /// </summary>
        public void SaveScreenshot(string filename)
        {
            EnsureVisible();

            drawingArea.SaveScreenshot(filename);
        }

        /// <summary>
        /// When the widget lacks focus, shows its GDK window and runs the message loop once;
        /// SaveScreenshot calls it first.
        /// </summary>
        public void EnsureVisible()
        {
            if (!IsFocus)
            {
                GdkWindow.Show();
                RuntimeSystem.HandleMessageLoop(false);
            }
        }
        #endregion

        public long TicksLastUpdate
        {
            get { return ticksLastUpdate; }
        }

        /// <summary>
        /// The interface works in float; values pass through the double Zoom property and its
        /// rules.
        /// </summary>
        float IImageDisplay.Zoom
        {
            get { return (float)Zoom; }
            set { Zoom = value; }
        }

        /// <summary>
        /// Zooms in the displayed content to fit the whole window size.
        /// </summary>
        public void ZoomFitToWindow()
        {
            // Goes through the ZoomFit action, so fit mode is set as for the toolbar button.
            ZoomFit.Activate();
        }

        /// <summary>
        /// The 3D toolbar is only shown in 3D mode, whatever value is set.
        /// </summary>
        public bool ShowToolbars
        {
            get { return toolbarVisible; }
            set
            {
                toolbar.Visible = toolbarVisible = value;
                if(toolbar3d != null)
                    toolbar3d.Visible = value && enable3dMode;
            }
        }

        /// <summary>
        /// Hides or shows both scrollbars and the row holding the title.
        /// </summary>
        public bool ShowScrollbars
        {
            get { return scrollbarsVisible; }
            set
            {
                scrollbarsVisible = value;
                horScrollbar.Visible = value;
                verScrollbar.Visible = value;
                horScrollbarBox.Visible = value;
            }
        }

        /// <summary>
        /// Retrieves a System.Drawing.PointF corresponding to the horizontal and vertical offset for 
        /// relative auto scrolling of the displayed content (used to display images with higher resolution
        /// than the displayed window).
        /// </summary>
        public System.Drawing.PointF ScrollPosition
        {
            // Before realization the getter returns an empty point and the setter does nothing;
            // afterwards the setter clamps through SetScrollPos.
            get { return IsRealized ? new System.Drawing.PointF((float)horScrollbar.Value, (float)verScrollbar.Value) : System.Drawing.PointF.Empty; }
            set
            {
                if (IsRealized)
                    SetScrollPos(value.X, value.Y);
            }
        }

        /// <summary>
        /// Interpolation mode for zooming in or out.
        /// </summary>
        public InterpolationModes InterpolationMode
        {
            // Reads and writes the shared value of the interpolation radio group.
            get { return (InterpolationModes)NearestNeighborInterpolation.CurrentValue; }
            set { NearestNeighborInterpolation.CurrentValue = (int)value; }
        }

        public ImshowController Controller
        {
            get { return controller; }
        }

        #region IImageDisplay Members


        void IImageDisplay.Save(string filename, System.Drawing.Imaging.ImageFormat format)
        {
            SaveToFile(filename, format);
        }

        void IImageDisplay.Save(string filename)
        {
            SaveToFile(filename);
        }

        #endregion

        #region IImageDisplay Members


        /// <summary>
        /// Always returns an empty rectangle.
        /// </summary>
        public System.Drawing.Rectangle ClientRectangle
        {
            get {
                return System.Drawing.Rectangle.Empty;
            }
        }

        #endregion

        /// <summary>
        /// Only queues a redraw; shader parameters are not rebuilt.
        /// </summary>
        public void Invalidate()
        {
            drawingArea.QueueDraw();
        }

        #region IImageDisplay Members

        public IEnumerable<MarkerPoint> Points
        {
            get {
                // Returns the live list of markers, not a copy.
                return points;
            }
        }

        #endregion

        #region IImageDisplay Members

        public IEnumerable<VectorLayer> VectorLayers
        {
            get
            {
                return vectorLayers;
            }
        }

        /// <summary>
        /// Takes a reference on each layer; ClearVectorLayers and OnDestroyed release them.
        /// </summary>
        public void AddVectorLayer(VectorLayer layer)
        {
            layer.Addref();
            vectorLayers.Add(layer);
        }

        public void ClearVectorLayers()
        {
            foreach (var layer in vectorLayers)
                layer.Release();
            vectorLayers.Clear();
        }

        #endregion

        /// <summary>
        /// The zoom currently drawn, which trails Zoom during animated zooming.
        /// </summary>
        public double InternalZoom
        {
            get { return internal_zoom; }
        }

        public double HorizontalScrollPosition
        {
            get { return horScrollbar.Value; }
        }

        public double VerticalScrollPosition
        {
            get { return verScrollbar.Value; }
        }

        public double ManualGamma
        {
            get { return manualGamma; }
        }

        /// <summary>
        /// Enables or disables the rotate tool.
        /// </summary>
        public bool Enable3DControl
        {
            get { return ToolRotate3D.Sensitive; }
            set { ToolRotate3D.Sensitive = value; }
        }

        /// <summary>
        /// Scroll-wheel rotation mode divides or multiplies this by 1.25.
        /// </summary>
        public double Param3DScale
        {
            get { return param3DScale; }
            set { param3DScale = value; }
        }

        /// <summary>
        /// Without animated browsing the drawing area takes the angle at once; with it, timer_Tick
        /// eases it there. The setter uses drawingArea, so it must not be called after destruction.
        /// </summary>
        public double Param3DTheta
        {
            get { return param3DTheta; }
            set
            {
                param3DTheta = value;
                if (!drawingArea.EnableAnimatedBrowsing)
                    drawingArea.Param3DTheta = value;
            }
        }

        public double Param3DPhi
        {
            get { return param3DPhi; }
            set
            {
                param3DPhi = value;
                if (!drawingArea.EnableAnimatedBrowsing)
                    drawingArea.Param3DPhi = value;
            }
        }

        /// <summary>
        /// The getter returns 0 once drawingArea is null; the setter needs the drawing area and
        /// keeps the slider and label in step with it.
        /// </summary>
        public int SliceIndex
        {
            get { return drawingArea != null ? drawingArea.SliceIndex : 0; }
            set
            {
                drawingArea.SliceIndex = value;
                if (sliceSelector != null && sliceSelector.Slider.Value != value)
                    sliceSelector.Slider.Value = value;
                UpdateSliceIndexLabel();
            }
        }

        bool IImageDisplay.IsRealized
        {
            get { return IsRealized; }
        }

        #endregion

        /// <summary>
        /// The values follow the order of the quality submenu items: Monster quality, High, OK,
        /// Terrible.
        /// </summary>
        enum VideoQualityLevels
        {
            Highest = 0,
            High = 1,
            Medium = 2,
            Low = 3
        }
    }
}
