using System;
using System.ComponentModel;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Computations.Math;
using Quasar.Runtime.GUI.Drawing;

namespace Quasar.GUI {
    /// <summary>
    /// Allows programmatic control over the visualization window.
    /// </summary>
    [ClassVisible("qimshow")]
    [Category("User interfaces")]
    [Description("An image viewer object (as constructed by the function <imshow>). Allows\n" +
                 "to manipulate many of the properties of the image viewer programmatically, such as\n" +
                 "the zoom factor, scroll position, 3D viewing angles etc.")]
    public sealed class ImshowController : QObject {
        /// <summary>
        /// Event fired when the user selects a point with the point selection tool.
        /// </summary>
        [MemberVisible]
        [Description("Event raised when the user selects a point with the point selection tool (Obsolete: please use on_select_point!).")]
        public Event onSelectPoint = new Event();

        /// <summary>
        /// Event fired when the user selects a point with the point selection tool.
        /// </summary>
        [MemberVisible]
        [Description("Event raised when the user selects a point with the point selection tool.")]
        public Event on_select_point = new Event();

        /// <summary>
        /// Event raised when the user starts pressing a key using the keyboard.
        /// </summary>
        [MemberVisible]
        [Description("Event raised when the user starts pressing a key using the keyboard.")]
        public Event on_key_press = new Event();

        /// <summary>
        /// Event raised when the user releases a keyboard key.
        /// </summary>
        [MemberVisible]
        [Description("Event raised when the user releases a keyboard key.")]
        public Event on_key_release = new Event();

        [NonSerialized]
        private readonly IImageDisplay imageDisplay;
        private PointF scrollPosition = new PointF();
        private bool suspendUpdate;
        private double _zoom = 1, _theta, _phi, _scale = 1;
        private Matrix _scroll;
        [NonSerialized]
        private readonly HashSet<ImshowController> linkedDisplays = new HashSet<ImshowController>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Quasar.GUI.ImshowController"/> class.
        /// </summary>
        /// <param name="imageDisplay">Image display.</param>
        public ImshowController(IImageDisplay imageDisplay) {
            this.imageDisplay = imageDisplay;

            imageDisplay_OnScrollChange(this, EventArgs.Empty);
            imageDisplay.OnScrollChanged += imageDisplay_OnScrollChange;
            imageDisplay.On3DViewChanged += imageDisplay_On3DViewChanged;
            imageDisplay.OnSelectPoint += imageDisplay_OnSelectPoint;
            imageDisplay.OnKeyPress += imageDisplay_OnKeyPress;
            imageDisplay.OnKeyRelease += imageDisplay_OnKeyRelease;

            if (CoreLibrary.ComputationEngine != null) _scroll = (Matrix)CoreLibrary.vec(new double[] { scrollPosition.X, scrollPosition.Y });
        }

        /// <summary>
        /// Gets the image display this controller is attached to.
        /// </summary>
        /// <value>The display.</value>
        public IImageDisplay Display { get { return imageDisplay; } }

        /// <summary>
        /// Gets or sets the theta polar viewing angle (3D datasets only).
        /// </summary>
        [MemberVisible]
        [Description("Polar viewing angle (3D datasets only)")]
        public double theta { 
            get { return _theta; }
            set { 
                _theta = value;
                suspendUpdate = true;
                imageDisplay.Param3DTheta = value;
                suspendUpdate = false;
            }
        }

        /// <summary>
        /// Gets or sets the phi polar viewing angle (3D datasets only).
        /// </summary>
        [MemberVisible]
        [Description("Azimuthal viewing angle (3D datasets only)")]
        public double phi { 
            get { return _phi; }
            set { 
                _phi = value;
                suspendUpdate = true;
                imageDisplay.Param3DPhi = value;
                suspendUpdate = false;
            }
        }

        /// <summary>
        /// Gets or sets the scaling factor (3D datasets only).
        /// </summary>
        [MemberVisible]
        [Description("Scaling factor (3D datasets only)")]
        public double scale { 
            get { return _scale; }
            set { 
                _scale = value; 
                suspendUpdate = true;
                imageDisplay.Param3DScale = value;
                suspendUpdate = false;
            }
        }

        /// <summary>
        /// Gets or sets the index of the currently displayed slice (3D or 4D datasets only)
        /// </summary>
        [MemberVisible]
        [Description("Slice index (3D or 4D datasets only)")]
        public int slice_index {
            get { return imageDisplay.SliceIndex; } 
            set { suspendUpdate = true; imageDisplay.SliceIndex = value; suspendUpdate = false; }
        }

        /// <summary>
        /// Gets or sets the zoom factor of this image viewer.
        /// </summary>
        [MemberVisible]
        [Description("Image zoom factor (default: 1)")]
        public double zoom {
            get { return _zoom; }
            set {
                _zoom = value;
                
                suspendUpdate = true;                
                imageDisplay.Zoom = (float)value;
                suspendUpdate = false;
            }
        }

        /// <summary>
        /// Gets or sets the visibility of the toolbar
        /// </summary>
        /// <value><c>true</c> if show toolbar; otherwise, <c>false</c>.</value>
        [MemberVisible]
        [Description("Gets or sets the visibility of the toolbar")]
        public bool show_toolbar {
            get { return imageDisplay.ShowToolbars; }
            set { imageDisplay.ShowToolbars = value; }
        }

        /// <summary>
        /// Gets or sets the visibility of scrollbars
        /// </summary>
        /// <value><c>true</c> if show scrollbars; otherwise, <c>false</c>.</value>
        [MemberVisible]
        [Description("Gets or sets the visibility of the scrollbars")]
        public bool show_scrollbars {
            get { return imageDisplay.ShowScrollbars; }
            set { imageDisplay.ShowScrollbars = value; }
        }

        /// <summary>
        /// Sets the zoom automatically by fitting the image size to the window size
        /// </summary>
        [MemberVisible]
        [Description("Sets the zoom automatically by fitting the image size to the window size")]
        public void fittowindow() {
            imageDisplay.ZoomFitToWindow();
        }

        /// <summary>
        /// Gets or sets the scroll position of the image.
        /// </summary>
        [MemberVisible]
        [Description("Scroll position of the image")]
        public Matrix scroll {
            get { return _scroll; }
            set {
                if (value.numel < 2) return;

                CoreLibrary.Release(_scroll);
                _scroll = value;
                suspendUpdate = true;
                imageDisplay.ScrollPosition = new PointF((float)value[0], (float)value[1]);
                suspendUpdate = false;
            }
        }

        /// <summary>
        /// Save the controlled image contents to disk
        /// </summary>
        /// <param name="filename">File name to save to</param>
        [MemberVisible]
        [Description(
            "Function: qimshow.save\n" +
            "\n" +
            "Saves the displayed image to disk\n" +
            "\n" +
            ":function [] = qimshow.save(filename)"
        )]
        public void save(string filename) {
            imageDisplay.Save(filename);
        }

        /// <summary>
        /// Save the current rendered image (as displayed on screen) to disk
        /// </summary>
        /// <param name="filename">File name to save to</param>
        [MemberVisible]
        [Description(
            "Function: qimshow.save_renderbuffer\n" +
            "\n" +
            "Saves the rendered image (together with all displayed layers) to disk\n" +
            "\n" +
            ":function [] = qimshow.save_renderbuffer(filename)"
        )]
        public void save_renderbuffer(string filename) {
            imageDisplay.SaveScreenshot(filename);
        }

        /// <summary>
        /// Rasterizes the current image view into a new image container.
        /// </summary>
        /// <returns>The current image view, rastered as image.</returns>
        [MemberVisible]
        [Description(
            "Function: qimshow.rasterize\n" +
            "\n" +
            "Rasterizes the complete view (together with all displayed layers) into an image\n" +
            "\n" +
            "Returns:\n" +
            "y - an image of type cube[uint8].\n" +
            "\n" +
            ":function [y : cube[uint8]] = qimshow.rasterize()")]
        [return: ArgType("cube[uint8]")]
        public Matrix rasterize() {
            imageDisplay.EnsureVisible();
            return imageDisplay.RasterizeView();
        }

        /// <summary>
        /// Connects this instance to another instance, locking the
        /// scroll positions together. This is useful to compare images
        /// at the same zoom factor. 
        /// </summary>
        /// <param name="b">Another qimshow instance.</param>
        [MemberVisible]
        [Description(
            "Function: qimshow.connect\n" +
            "\n" +
            "Connects the image to another image, locking the scroll position and zooming controls.\n" +
            "This is useful when comparing different images.\n" +
            "\n" +
            ":function [] = qimshow.connect(target : qimshow)"
        )]
        public void connect(ImshowController b) {
            if (ReferenceEquals(this, b) || b == null) {
                return;
            }

            if (!linkedDisplays.Contains(b)) {
                linkedDisplays.Add(b);
                linkedDisplays.ToList().ForEach(x => { if (x != null) x.connect(b); });
                b.connect(this);
            }
        }

        /// <summary>
        /// Disconnects this instance from all other instances it was connected to.
        /// </summary>
        [MemberVisible]
        [Description(
            "Function: qimshow.disconnect\n" +
            "\n" +
            "Disconnects the image from all other images, undoing the <qimshow/connect> operation.\n" +
            "\n" +
            ":function [] = qimshow.disconnect()")]
        public void disconnect() {
            linkedDisplays.All(ld => ld.linkedDisplays.Remove(this));
            linkedDisplays.Clear();
        }

        /// <summary>
        /// Enables 3D controls for this instance.
        /// </summary>
        [MemberVisible]
        [Description(
            "Function: qimshow.enable_3dcontrol\n" +
            "\n" +
            "Enables the 3D image controls for this viewer (for example when a custom 3D renderer is used).\n" +
            "\n" +
            ":function [] = qimshow.enable_3dcontrol()")]
        public void enable_3dcontrol() {
            imageDisplay.Enable3DControl = true;
        }

        /// <summary>
        /// Disables 3D controls for this instance.
        /// </summary>
        [MemberVisible]
        [Description(
            "Function: qimshow.disable_3dcontrol\n" +
            "\n" +
            "Disables the 3D image controls for this viewer.\n" +
            "\n" +
            ":function [] = qimshow.disable_3dcontrol()")]
        public void disable_3dcontrol() {
            imageDisplay.Enable3DControl = false;
        }

        /// <summary>
        /// Removes all visual layers that were previously added to this instance.
        /// </summary>
        [MemberVisible]
        [Description(
            "Function: qimshow.clearlayers\n" +
            "\n" +
            "Removes all layers from this viewer.\n" +
            "\n" +
            ":function [] = qimshow.clearlayer()")]
        public void clearlayers() {
            imageDisplay.ClearVectorLayers();
        }

        /// <summary>
        /// Adds a new vector layer to this image view.
        /// </summary>
        /// <param name="layer">Layer.</param>
        [MemberVisible]
        [Description(
            "Function: qimshow.addlayer\n" +
            "\n" +
            "Adds a new vector layer to this viewer.\n" +
            "\n" +
            ":function [] = qimshow.addlayer(layer : qvectorlayer)")]
        public void addlayer(VectorLayer layer) {
            imageDisplay.AddVectorLayer(layer);
        }

        /// <summary>
        /// Updates the image display.
        /// </summary>
        [MemberVisible]
        [Description(
            "Function: qimshow.update\n" +
            "\n" +
            "Updates the image display (by re-rendering the content).\n" +
            "\n" +
            ":function [] = qimshow.update()")]
        public void update() {
            imageDisplay.Invalidate();
        }

        /// <summary>
        /// Indicates whether the window has been closed.
        /// </summary>
        [MemberVisible]
        [Description("Indicates whether the control has been closed")]
        public bool closed() {
            return !imageDisplay.IsRealized;
        }

        /// <summary>
        /// Starts recording the displayed image to a video file.
        /// </summary>
        /// <param name="filename">The video filename.</param>
        [MemberVisible]
        [Description(
            "Function: qimshow.start_capture\n" +
            "\n" +
            "Starts video capturing on the current image display.\n" +
            "\n" +
            ":function [] = qimshow.start_capture(filename : string)\n" +
            "\n" +
            "Parameters:\n" +
            "filename - a video file (e.g. .mp4 for MPEG4 encoding).\n" +
            "\n" +
            "See also: <qimshow.end_capture>"
        )]
        public void start_capture(string filename) {
            imageDisplay.StartRecording(filename);
        }

        /// <summary>
        /// Ends capturing the video stream to a video file.
        /// </summary>
        [MemberVisible]
        [Description(
            "Function: qimshow.end_capture\n" +
            "\n" +
            "Ends video capturing on the current image display.\n" +
            "\n" +
            ":function [] = qimshow.end_capture()\n" +
            "\n" +
            "See also: <qimshow.start_capture>"
        )]
        public void end_capture() {
            imageDisplay.StopRecording();
        }

        /// <summary>
        /// Cleanups resources when object is deallocated.
        /// </summary>
        public override void Dispose() {
            if (_scroll != null) {
                _scroll.Release();
                _scroll = null;
            }
        }

        private void imageDisplay_OnSelectPoint(object sender, SelectPointEventArgs e) {
            Matrix point = (Matrix)CoreLibrary.vec(e.pos);
            onSelectPoint.fire(point);
            on_select_point.fire(point);
            CoreLibrary.Release(point);
        }

        private void imageDisplay_OnScrollChange(object sender, EventArgs e) {
            suspendUpdate = true;

            try {
                zoom = imageDisplay.Zoom;
                if (scrollPosition != imageDisplay.ScrollPosition && !suspendUpdate) {
                    scrollPosition = imageDisplay.ScrollPosition;
                    if (CoreLibrary.ComputationEngine != null) scroll = (Matrix)CoreLibrary.vec(new double[] { scrollPosition.X, scrollPosition.Y });
                }

                foreach(ImshowController ld in linkedDisplays) {
                    if (ld.imageDisplay.Zoom != imageDisplay.Zoom || ld.imageDisplay.ScrollPosition != imageDisplay.ScrollPosition) {
                        ld.imageDisplay.Zoom = imageDisplay.Zoom;
                        ld.imageDisplay.ScrollPosition = imageDisplay.ScrollPosition;
                        ld.imageDisplay_OnScrollChange(sender, e);
                    }
                }
            } finally {
                suspendUpdate = false;
            }
        }

        private void imageDisplay_On3DViewChanged(object sender, EventArgs e) {
            suspendUpdate = true;

            try {
                theta = imageDisplay.Param3DTheta;
                phi = imageDisplay.Param3DPhi;
                scale = imageDisplay.Param3DScale;

                foreach (ImshowController ld in linkedDisplays) {
                    if (ld.imageDisplay.Param3DTheta != theta ||
                        ld.imageDisplay.Param3DPhi != phi ||
                        ld.imageDisplay.Param3DScale != scale ||
                        ld.imageDisplay.SliceIndex != slice_index) {
                            ld.imageDisplay.Param3DTheta = theta;
                            ld.imageDisplay.Param3DPhi = phi;
                            ld.imageDisplay.Param3DScale = scale;
                            ld.imageDisplay.SliceIndex = slice_index;
                            ld.imageDisplay_On3DViewChanged(sender, e);
                    }
                }
            } finally {
                suspendUpdate = false;
            }
        }

        private void imageDisplay_OnKeyPress(object sender, Gtk.KeyPressEventArgs e) {
            if (on_key_press == null) {
                return;
            }

            on_key_press.fire(new KeyEvent(e.Event.Key, e.Event.State));
        }

        private void imageDisplay_OnKeyRelease(object sender, Gtk.KeyReleaseEventArgs e) {
            if (on_key_release == null) {
                return;
            }

            on_key_release.fire(new KeyEvent(e.Event.Key, e.Event.State));
        }
    }

    /// <summary>
    /// Offscreen image renderer.
    /// </summary>
    public class DummyImageDisplay : IImageDisplay {
        /// <summary>
        /// Initializes a new instance of the <see cref="Quasar.GUI.DummyImageDisplay"/> class.
        /// </summary>
        public DummyImageDisplay() {
            controller = new ImshowController(this);
        }

        #region IImageDisplay implementation

        /// <summary>
        /// Occurs when scroll position is changed.
        /// </summary>
        public event EventHandler OnScrollChanged = delegate { };

        /// <summary>
        /// Occurs when the 3D view configuration has changed.
        /// </summary>
        public event EventHandler On3DViewChanged = delegate { };

        /// <summary>
        /// Occurs when the user has selected a 3D point for display.
        /// </summary>
        public event EventHandler<SelectPointEventArgs> OnSelectPoint = delegate { };

        /// <summary>
        /// Occurs when the user presses a key.
        /// </summary>
        public event EventHandler<Gtk.KeyPressEventArgs> OnKeyPress = delegate { };

        /// <summary>
        /// Occurs when the user releases a key.
        /// </summary>
        public event EventHandler<Gtk.KeyReleaseEventArgs> OnKeyRelease = delegate { };

        /// <summary>
        /// Gets or sets the zoom factor.
        /// </summary>
        public float Zoom { get; set; }

        /// <summary>
        /// Gets or sets whether toolbars are to be shown.
        /// </summary>
        public bool ShowToolbars { get; set; }

        /// <summary>
        /// Gets or sets whether scrollbars are to be shown.
        /// </summary>
        public bool ShowScrollbars { get; set; }

        /// <summary>
        /// Gets or sets the scroll position.
        /// </summary>
        public PointF ScrollPosition { get; set; }

        /// <summary>
        /// Gets or sets the interpolation mode.
        /// </summary>
        public InterpolationModes InterpolationMode { get; set; }

        /// <summary>
        /// Gets or sets the image to be displayed.
        /// </summary>
        public Matrix Image { get; set; }

        /// <summary>
        /// Rasterizes the view as currently displayed.
        /// For 2D images, this returns the image content.
        /// For 3D images, this returns the rendered 3D image view.
        /// </summary>
        /// <returns>The rendered image view.</returns>
        public Matrix RasterizeView() {
            return Image;
        }

        /// <summary>
        /// Zooms the image to fit the window.
        /// </summary>
        public void ZoomFitToWindow() {
            // dummy
        }

        /// <summary>
        /// Save the image to a file, using the file system image filters.
        /// </summary>
        /// <param name="filename">The filename to use.</param>
        /// <param name="format">The image format to use when saving.</param>
        public void Save(string filename, System.Drawing.Imaging.ImageFormat format) {
            // dummy
        }

        /// <summary>
        /// Save the image to a file automatically detecting the filetype from the filename.
        /// </summary>
        /// <param name="filename">The filename to use.</param>
        public void Save(string filename) {
            // dummy
        }

        /// <summary>
        /// Save the current screenshot of the renderbuffer (as rendered on screen) to a file.
        /// In contrast to <see cref="Save(string)"/>, this method saves the current rendering
        /// buffer (thus, including the scrollbars, vector layers, or rendered 3-D images).
        /// </summary>
        /// <param name="filename">The file to save to.</param>
        public void SaveScreenshot(string filename) {
            // dummy
        }

        /// <summary>
        /// Gets or sets the ticks at which the last update was performed.
        /// </summary>
        public long TicksLastUpdate { get; set; }

        /// <summary>
        /// Gets a rectangle representing the client size of the underlying Gtk.Widget.
        /// </summary>
        public System.Drawing.Rectangle ClientRectangle { get; set; }

        /// <summary>
        /// Invalidate this instance.
        /// </summary>
        public void Invalidate() {
            // dummy
        }

        /// <summary>
        /// Gets or sets a value indicating whether 3D control widgets are to be enabled.
        /// </summary>
        /// <value><c>true</c> if 3D control is to be enabled; otherwise, <c>false</c>.</value>
        public bool Enable3DControl { get; set; }

        /// <summary>
        /// Gets or sets the scaling parameter for 3D display.
        /// </summary>
        public double Param3DScale { get; set; }

        /// <summary>
        /// Gets or sets the parameter <c>theta</c> that controls the 3D appearance
        /// of the image.
        /// </summary>
        public double Param3DTheta { get; set; }

        /// <summary>
        /// Gets or sets the parameter <c>phi</c> that controls the 3D appearance
        /// of the image.
        /// </summary>
        public double Param3DPhi { get; set; }


        /// <summary>
        /// Gets or sets the index of the slice.
        /// </summary>
        public int SliceIndex { get; set; }

        private readonly ImshowController controller;

        /// <summary>
        /// Gets the image display controller.
        /// </summary>
        public ImshowController Controller {
            get { return controller; }
        }

        /// <summary>
        /// Determines whether the display is compatible with an image datatype, given
        /// the way it is set up.
        /// </summary>
        /// <returns><c>true</c> if the display is compatible with the image datatype; otherwise, <c>false</c>.</returns>
        /// <param name="image">The image to check compatibility for.</param>
        public bool IsCompatible (Matrix image) {
            return true;
        }

        public bool IsRealized { 
            get { return true;} 
        }

        public void SetManualIntensityRange(double minValue, double maxValue)
        {
            // dummy stub
        }

        public void AddVectorLayer(VectorLayer layer)
        {
            layer.Dispose();
            // dummy stub
        }

        public void ClearVectorLayers()
        {
            // dummy stub
        }

        public void StartRecording(string fileName)
        {
            // dummy stub
        }

        public void StopRecording()
        {
            // dummy stub
        }

        public void EnsureVisible()
        {
            // dummy stub
        }
        #endregion
    }
}
