/*
 * Hosts an interactive OpenGL 3D view inside a GTK control, with a toolbar, a context menu and
 * members that scripts can call. The constructor builds the widget tree and actions. Key and mouse
 * handlers only record state: held-key flags, mouse position, and camera angles, translation and
 * target zoom. A GLib timer started in glControl_Initialized turns that state into camera changes
 * each tick, rebuilds worldTransformMtx and queues a redraw. glControl_RenderFrame clears the
 * frame, loads the matrices, draws every render object and the coordinate overlay, signals sync(),
 * and can append the frame to a video. rasterize renders the same scene offscreen and reads it
 * back into matrices.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.Types;

using Gdk;
using Gtk;

using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using QuickFont;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.CUDA;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.Interpreter;
using Quasar.Runtime.GUI;
using Quasar.Runtime.GUI.Drawing;
using Quasar.UI.Events;
using Quasar.UI.Win;
using Quasar.UI.Utils;

#endregion

namespace Quasar.UI.OpenGL
{
    /// <summary>
    /// Exposed to scripts as "qgldisplay". The control's widget is a vertical box with the toolbar
    /// on top and a container holding the GL widget below it.
    /// </summary>
    [QObject.ClassVisible("qgldisplay")]
    [global::System.ComponentModel.Category("User interfaces")]
    [global::System.ComponentModel.Description("A display object that can be used for interactive 3D visualization (through OpenGL)")]
    public class GLDisplay : Control
    {
        #region Constructor

        /// <summary>
        /// Builds the widget tree, the lights, the GL widget and its handlers, the actions, the
        /// toolbar and the menus. ZoomIn, ZoomOut and Zoom100 are field initializers, so they
        /// already exist when the toolbar is filled here. Throws when the UI library is not set to
        /// the OpenGL renderer.
        /// </summary>
        public GLDisplay()
        {
            // GLDisplay now by default uses OpenGL for its rendering
            if (UILibrary.ImshowRenderer != UILibrary.ImShowRenderer.OpenGL)
                throw new global::System.ApplicationException("Cannot create OpenGL display because OpenGL is currently disabled. Remove the commandline argument -nogl or set the configuration variable USE_OPENGL to True");

            // vbox is the root widget that the Widget property returns.
            vbox = new VBox(false, 0);

            // Initialize widget
            OnWidgetCreated(vbox);

            // The GL widget sits in this separate container so that Fullscreen_Activated can move
            // it, GL context and all, into another window and back.
            container = new HBox();
            toolbar = new Toolbar();

            toolbar.ToolbarStyle = ToolbarStyle.Icons;
            toolbar.CanFocus = false;
            toolbar.ReceivesDefault = false;
            // Key presses on the toolbar are swallowed and focus is sent back to the GL widget, so
            // the arrow keys keep driving the camera.
            toolbar.KeyPressEvent += Toolbar_KeyPressEvent;

            // The toolbar keeps its natural height and the GL container takes all remaining space.
            vbox.PackStart(toolbar, false, false, 0);
            vbox.PackStart(container, true, true, 0);

            // In silent mode the widgets are built but not shown.
            if (!RuntimeSystem.SilentMode)
                vbox.ShowAll();


            // Eight lights, indices 0 to 7, are stored as a 1x8 matrix so scripts can reach them
            // through the lights property. Addref keeps the matrix alive until
            // glControl_Unrealized releases it.
            var lights = new GLLight[8];
            for (int i = 0; i < lights.Length; i++)
                lights[i] = new GLLight(i);

            _lights = Interface.CreateMatrix(lights, 1, lights.Length);
            _lights.Addref();

            var mode = (int)CoreLibrary.ComputationEngine.RuntimeSettings.GLAntialiasingMode;

            // 600 pixels is only the requested starting height. The event mask has to include
            // motion, button, key and scroll events, or the handlers below never fire.
            glControl = new Gtk.GLWidget() { HeightRequest = 600 };
            glControl.Events |= EventMask.ButtonMotionMask | EventMask.ButtonPressMask | EventMask.ButtonReleaseMask | EventMask.KeyPressMask | EventMask.KeyReleaseMask | EventMask.ScrollMask;
            glControl.CanFocus = true;

            // RenderFrame draws each frame, Initialized runs once the GL context exists, and
            // Unrealized frees GL resources while the context is still usable.
            glControl.RenderFrame += glControl_RenderFrame;
            glControl.MotionNotifyEvent += glControl_MotionNotifyEvent;
            glControl.ButtonPressEvent += glControl_ButtonPressEvent;
            glControl.ButtonReleaseEvent += glControl_ButtonReleaseEvent;
            glControl.ScrollEvent += glControl_ScrollEvent;
            glControl.SizeAllocated += glControl_SizeAllocated;
            glControl.Initialized += glControl_Initialized;
            glControl.Unrealized += glControl_Unrealized;

            container.Child = glControl;
            glControl.Show();
            // Focus starts on the GL widget so key presses reach glControl_KeyPressEvent right
            // away.
            glControl.GrabFocus();
            glControl.KeyPressEvent += glControl_KeyPressEvent;
            glControl.KeyReleaseEvent += glControl_KeyReleaseEvent;

            // Setup the image icons
            var stockIcons = new IconFactory();
            // Each icon is registered under its file name, and the actions below use that name as
            // their stock id. AddDefault makes these ids resolvable across the application.
            stockIcons.Add("Icon.ShowCoordinates.png", new IconSet(Resources.ResourceManager.GetIcon("Icon.ShowCoordinates.png")));
            stockIcons.Add("Icon.Fullscreen.png", new IconSet(Resources.ResourceManager.GetIcon("Icon.Fullscreen.png")));
            stockIcons.Add("Tool.Pointer.png", new IconSet(Resources.ResourceManager.GetIcon("Tool.Pointer.png")));
            stockIcons.Add("Tool.Rotate3D.png", new IconSet(Resources.ResourceManager.GetIcon("Tool.Rotate3D.png")));
            stockIcons.Add("Icon.Picture.Save.png", new IconSet(Resources.ResourceManager.GetIcon("Icon.Picture.Save.png")));
            stockIcons.Add("Icon.Media.Record.png", new IconSet(Resources.ResourceManager.GetIcon("Icon.Media.Record.png")));
            stockIcons.Add("Icon.Media.Stop.png", new IconSet(Resources.ResourceManager.GetIcon("Icon.Media.Stop.png")));
            stockIcons.AddDefault();

            // Setup actions
            RecordVideo = new Gtk.Action("Record video", Mono.Unix.Catalog.GetString("Record video..."), null, "Icon.Media.Record.png");
            RecordStop = new Gtk.Action("Stop recording", Mono.Unix.Catalog.GetString("Stop recording"), null, "Icon.Media.Stop.png");
            ResetCameraPosition = new Gtk.Action("Reset camera", Mono.Unix.Catalog.GetString("Reset camera pos"), null, null);
            ShowToolbar = new ToggleAction("Show toolbar", Mono.Unix.Catalog.GetString("Show toolbar"), null, null);
            ShowCoordinates = new ToggleAction("Show coordinates", Mono.Unix.Catalog.GetString("Show coordinates"), null, "Icon.ShowCoordinates.png");
            VideoQuality = new Gtk.Action("Video quality", Mono.Unix.Catalog.GetString("Video quality"), null, null);
            AutoRotate = new ToggleAction("Auto rotate", Mono.Unix.Catalog.GetString("Auto rotate"), null, null);
            Fullscreen = new ToggleAction("Fullscreen", Mono.Unix.Catalog.GetString("Fullscreen"), "Enter/leave fullscreen mode", "Icon.Fullscreen.png");
            SaveColorImage = new Gtk.Action("Save color image", Mono.Unix.Catalog.GetString("Save color image..."), Mono.Unix.Catalog.GetString("Saves the color image to file"), "Icon.Picture.Save.png");
            SaveDepthImage = new Gtk.Action("Save depth image", Mono.Unix.Catalog.GetString("Save depth image..."), Mono.Unix.Catalog.GetString("Saves the depth image to file"), null);
            // The two tools form one radio group, so only one can be active at a time. Rotate 3D
            // is the default, which makes a left-drag turn the camera.
            ToolPointer = new RadioAction("ToolPointer", Mono.Unix.Catalog.GetString("Pointer"), null, "Tool.Pointer.png", 0);
            ToolRotate3D = new RadioAction("ToolRotate3D", Mono.Unix.Catalog.GetString("Rotate 3D"), null, "Tool.Rotate3D.png", 1);
            ToolRotate3D.JoinGroupExt(ToolPointer);
            ToolRotate3D.Active = true;

            // Setup the toolbar
            toolbar.AppendItem(ZoomIn.CreateToolBarItem());
            toolbar.AppendItem(ZoomOut.CreateToolBarItem());
            toolbar.AppendItem(Zoom100.CreateToolBarItem());
            toolbar.AppendItem(new SeparatorToolItem());
            toolbar.AppendItem(ToolPointer.CreateToolBarItem());
            toolbar.AppendItem(ToolRotate3D.CreateToolBarItem());
            toolbar.AppendItem(new SeparatorToolItem());
            // Clicking the main part of this button saves a color image. Its drop-down menu,
            // filled further down, also offers depth image, recording and quality choices.
            var saveButton = new MenuToolButton("Icon.Picture.Save.png");
            toolbar.AppendItem(saveButton);

            toolbar.AppendItem(new SeparatorToolItem());
            toolbar.AppendItem(ShowCoordinates.CreateToolBarItem());
            toolbar.AppendItem(Fullscreen.CreateToolBarItem());

            if (!RuntimeSystem.SilentMode)
                toolbar.ShowAll();

            // Initialize state
            RecordStop.Sensitive = false;
            ShowCoordinates.Active = true;
            ShowToolbar.Active = true;

            // Connect callbacks
            ShowToolbar.Activated += ShowToolbar_Activated;
            RecordVideo.Activated += RecordVideo_Activated;
            RecordStop.Activated += StopRecording_Activated;
            ResetCameraPosition.Activated += ResetCameraPosition_Activated;
            // The overlay is drawn inside glControl_RenderFrame, so a toggle only needs a redraw.
            ShowCoordinates.Toggled += (c, d) => glControl.QueueDraw();
            Fullscreen.Activated += Fullscreen_Activated;
            // The Fullscreen button starts insensitive. The script method fullscreen() sets the
            // action's Active flag directly.
            Fullscreen.Sensitive = false;

            // Create context menu for gl control
            var contextMenu = new Menu();
            contextMenu.Append(ShowToolbar.CreateMenuItem());
            contextMenu.Append(ShowCoordinates.CreateMenuItem());
            contextMenu.Append(ResetCameraPosition.CreateMenuItem());
            contextMenu.Append(AutoRotate.CreateMenuItem());
            contextMenu.Append(new SeparatorMenuItem());
            contextMenu.Append(SaveColorImage.CreateMenuItem());
            contextMenu.Append(RecordVideo.CreateMenuItem());
            contextMenu.Append(RecordStop.CreateMenuItem());

            // Save buton
            saveButton.Menu = new Menu();

            saveButton.Clicked += (c, d) => SaveColorImage.Activate();

            ((Menu)saveButton.Menu).Append(SaveColorImage.CreateMenuItem());
            ((Menu)saveButton.Menu).Append(SaveDepthImage.CreateMenuItem());
            ((Menu)saveButton.Menu).Append(RecordVideo.CreateMenuItem());
            ((Menu)saveButton.Menu).Append(RecordStop.CreateMenuItem());

            // Each quality radio item sets videoQuality. Activating the second child ("High")
            // right after makes the menu match the field's default. StartRecording reads the
            // choice when it derives a bit rate.
            var miVideoQuality = (MenuItem)VideoQuality.CreateMenuItem();
            ((Menu)saveButton.Menu).Append(miVideoQuality);
            miVideoQuality.Submenu = new Menu();

            ((MenuItem)((Menu)miVideoQuality.Submenu).AppendRadioMenuItem("Monster quality")).Activated += (c, d) => videoQuality = VideoQualityLevels.Highest;
            ((MenuItem)((Menu)miVideoQuality.Submenu).AppendRadioMenuItem("High")).Activated += (c, d) => videoQuality = VideoQualityLevels.High;
            ((MenuItem)((Menu)miVideoQuality.Submenu).AppendRadioMenuItem("OK")).Activated += (c, d) => videoQuality = VideoQualityLevels.Medium;
            ((MenuItem)((Menu)miVideoQuality.Submenu).AppendRadioMenuItem("Terrible")).Activated += (c, d) => videoQuality = VideoQualityLevels.Low;

            ((MenuItem)((Menu)miVideoQuality.Submenu).Children[1]).Activate();

            ((Menu)miVideoQuality.Submenu).ShowAll();

            // These buttons only move the zoom target newlogScale. A step of 0.5 changes zoom by a
            // factor of about 1.41, and timer_Tick eases the actual logScale toward it. Zoom 1:1
            // sets the target to 0, which means zoom 1.
            ZoomIn.Activated += (c, d) => newlogScale += 0.5;
            ZoomOut.Activated += (c, d) => newlogScale -= 0.5;
            Zoom100.Activated += (c, d) => newlogScale = 0;

            SaveColorImage.Activated += SaveColorImage_Activated;
            SaveDepthImage.Activated += SaveDepthImage_Activated;

            // The context menu is attached through Utils.AddContextMenu, and its callback pops the
            // menu up.
            Utils.Utils.AddContextMenu(glControl, (c, d) =>
                {
                    contextMenu.Popup();
                    contextMenu.ShowAll();
                });
        }

        /// <summary>
        /// ConnectBefore lets this handler run before the toolbar's own key handling. Setting
        /// RetVal stops the key there, and focus goes back to the GL widget.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity"), GLib.ConnectBefore]
        void Toolbar_KeyPressEvent(object o, Gtk.KeyPressEventArgs args)
        {
            args.RetVal = true; // Ignore key stroke (else focus is lost)
            glControl.GrabFocus();
        }

        /// <summary>
        /// Maps a key to a held-state flag: pushed is true on press and false on release.
        /// timer_Tick reads these flags on every tick, so holding a key repeats its movement once
        /// per tick. It returns true only for the keys listed, so GTK stops propagating those and
        /// passes all others on.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        bool HandleKeyEvent(Gdk.Key key, bool pushed)
        {
            bool retval = false;
            switch (key)
            {
                case Gdk.Key.Left:
                    keyArrowLeftPressed = pushed;
                    retval = true;
                    break;
                case Gdk.Key.Right:
                    keyArrowRightPressed = pushed;
                    retval = true;
                    break;
                case Gdk.Key.Up:
                    keyArrowUpPressed = pushed;
                    retval = true;
                    break;
                case Gdk.Key.Down:
                    keyArrowDownPressed = pushed;
                    retval = true;
                    break;
                case Gdk.Key.Page_Up:
                    keyPageUpPressed = pushed;
                    retval = true;
                    break;
                case Gdk.Key.Page_Down:
                    keyPageDownPressed = pushed;
                    retval = true;
                    break;
                case Gdk.Key.plus:
                case Gdk.Key.KP_Add:
                    keyZoomInPressed = pushed;
                    retval = true;
                    break;

                case Gdk.Key.minus:
                case Gdk.Key.KP_Subtract:
                    keyZoomOutPressed = pushed;
                    retval = true;
                    break;
            }

            return retval;
        }

        /// <summary>
        /// Records whether Ctrl and Alt (Mod1) are held at each key press. timer_Tick uses
        /// keyAltPressed to switch the arrow keys from rotating to panning.
        /// </summary>
        [GLib.ConnectBefore]
        void glControl_KeyPressEvent(object o, Gtk.KeyPressEventArgs args)
        {
            keyControlPressed = (args.Event.State & ModifierType.ControlMask) > 0;
            keyAltPressed = (args.Event.State & ModifierType.Mod1Mask) > 0;
            args.RetVal = HandleKeyEvent(args.Event.Key, true);
        }

        /// <summary>
        /// Any key release clears both modifier flags, whichever key was let go.
        /// </summary>
        [GLib.ConnectBefore]
        void glControl_KeyReleaseEvent(object o, KeyReleaseEventArgs args)
        {
            args.RetVal = HandleKeyEvent(args.Event.Key, false);
            keyControlPressed = false;
            keyAltPressed = false;
        }

        /// <summary>
        /// Model part of the camera: translation, zoom and rotations, as built by
        /// UpdateWorldTransformMatrix.
        /// </summary>
        internal OpenTK.Matrix4 WorldTransformMtx
        {
            get { return worldTransformMtx; }
        }

        /// <summary>
        /// Perspective and look-at matrix from UpdateViewport. Render objects can read it next to
        /// WorldTransformMtx.
        /// </summary>
        internal OpenTK.Matrix4 ProjectionMtx
        {
            get { return projectionMtx; }
        }

        /// <summary>
        /// The setter flags frameRateChanged only when the value really differs. timer_Tick then
        /// registers a new timer with the new period. UpdateSyncTicks also uses this rate to pace
        /// sync().
        /// </summary>
        [QObject.MemberVisibleAttribute]
        [global::System.ComponentModel.Description("Gets or sets the display frame rate (in frames per second). The default is 50.")]
        public double framerate
        {
            set
            {
                if (frameRate != value)
                {
                    frameRate = value;
                    frameRateChanged = true;
                }
            }
            get
            {
                return frameRate;
            }
        }

        /// <summary>
        /// The color is parsed with Interface.ParseColor and takes effect at the next
        /// PrepareRendering, which calls GL.ClearColor. The getter returns it as an RGBA vector.
        /// </summary>
        [QObject.MemberVisibleAttribute]
        [global::System.ComponentModel.Description("Gets or sets the background color for the OpenGL display control")]
        public QValue background_color
        {
            set
            {
                backgroundColor = Interface.ParseColor(value);
            }
            get
            {
                return Interface.vec(backgroundColor.R, backgroundColor.G, backgroundColor.B, backgroundColor.A);
            }
        }

        /// <summary>
        /// The 1x8 matrix of GLLight objects built in the constructor. The lights themselves are
        /// changed through the matrix, so assigning the property throws.
        /// </summary>
        [QObject.MemberVisible("vec[qscenelight]")]
        [global::System.ComponentModel.Description("Gets the lights associated to this OpenGL display")]
        public Matrix lights
        {
            get { return _lights; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Sets the next sync deadline, in 100 ns DateTime ticks, to now plus one frame period. At
        /// 50 fps that is 1e7 / 50 = 200000 ticks, which is 20 ms.
        /// </summary>
        private void UpdateSyncTicks()
        {
            sync_ticks = (DateTime.UtcNow.Ticks + (long)(1e7 / framerate));
        }

        /// <summary>
        /// Pumps the GTK message loop until the sync_ticks deadline, then clears the frame signal
        /// and sets the next deadline, which paces script loops that call sync() once per frame. It
        /// leaves early when a frame has been rendered since the last call, when the widget is not
        /// mapped, or when updates are suspended. sync_ticks starts at 0, so the very first call
        /// goes through the loop once and returns.
        /// </summary>
        [QObject.MemberVisible]
        [global::System.ComponentModel.Description("Function: qgldisplay.sync\n\nBlocks until the next frame has been presented.\n\n:function [] = qgldisplay.sync()")]
        public void sync()
        {
            DateTime cur;

            do
            {
                // Handle mouse or keyboard events that are necessary to prevent the program from hanging
                // (for example, when the application is shutting down and the user attempts to close (or kill)
                // the program).
                RuntimeSystem.HandleMessageLoop(true);

                // syncSignal is set at the end of glControl_RenderFrame. The two other checks keep
                // the loop from spinning while nothing can be drawn.
                if (syncSignal || !glControl.IsMapped || this.suspendUpdates)
                    break;

                cur = DateTime.UtcNow;
            } while (cur.Ticks < sync_ticks);

            // Clearing the signal here means the next call waits for a new frame or a new
            // deadline.
            syncSignal = false;
            UpdateSyncTicks();
        }

        /// <summary>
        /// Starts capturing to a video file
        /// </summary>
        /// <param name="args">The arguments for this function</param>
        [QObject.MemberVisible]
        [Description("Function: qgldisplay.start_capture\n\nStarts video capturing on the current image display.\n\n:function [] = qgldisplay.start_capture(filename : string, frame_rate = 25, bit_rate = 0)\n\nParameters:\nfilename - a video file (e.g. .mp4 for MPEG4 encoding).\nframe_rate - the frame rate used for the video\nbit_rate - the average bitrate used for encoding.\n\nSee also: <qgldisplay.end_capture>")]
        public void start_capture(params QValue[] args)
        {
            // Accepts one to three arguments: a file name, an optional frame rate and an optional
            // bit rate. A rate of 0 or a missing rate makes StartRecording derive the value.
            if (args.Length < 1 || args.Length > 3)
                throw new ApplicationException("start_capture: invalid number of arguments");

            var filename = args[0].ToString();
            // The frame rate is read as an integer.
            int frameRate = args.Length > 1 ? args[1].ToInt() : 0;
            double bitRate = args.Length > 2 ? args[2].ToDouble() : 0;

            StartRecording(filename, frameRate, bitRate);
        }

        /// <summary>
        /// Ends capturing
        /// </summary>
        [QObject.MemberVisible]
        [Description("Function: qgldisplay.end_capture\n\nEnds video capturing on the current image display.\n\n:function [] = qgldisplay.end_capture()\n\nSee also: <qgldisplay.start_capture>")]
        public void end_capture()
        {
            StopRecording();
        }

        /// <summary>
        /// Stops recording from the menu. Any failure inside StopRecording is ignored, so the
        /// buttons always go back to their idle state.
        /// </summary>
        void StopRecording_Activated(object sender, EventArgs e)
        {
            try
            {
                StopRecording();
            }
            catch (Exception) { }

            RecordStop.Sensitive = false;
            RecordVideo.Sensitive = true;
            VideoQuality.Sensitive = true;
        }

        /// <summary>
        /// Asks for an .mp4 or .avi file name, with .mp4 as the default extension. If starting
        /// fails, the error is shown and the buttons stay unchanged. On success only Stop stays
        /// enabled.
        /// </summary>
        void RecordVideo_Activated(object sender, EventArgs e)
        {
            var mp4Filter = new FileFilter();
            mp4Filter.AddPattern("*.mp4");
            mp4Filter.Name = Mono.Unix.Catalog.GetString("MPEG4 video files (*.mp4)");

            var aviFilter = new FileFilter();
            aviFilter.AddPattern("*.avi");
            aviFilter.Name = Mono.Unix.Catalog.GetString("AVI files (*.avi)");

            string fileName = null;
            if (RuntimeSystem.ShowSaveFileDialog(Mono.Unix.Catalog.GetString("Save video"), new[] { mp4Filter, aviFilter }, ".mp4", ref fileName, GetParentWindow()))
            {
                try
                {
                    StartRecording(fileName, 0, 0);
                }
                catch (Exception ex)
                {
                    RuntimeSystem.ShowErrorMsg("Error recording video", ex.Message);
                    return;
                }

                RecordStop.Sensitive = true;
                RecordVideo.Sensitive = false;
                VideoQuality.Sensitive = false;
            }
        }

        /// <summary>
        /// Opens a video stream. It resets the frame counter, picks a frame rate and a bit rate,
        /// creates a private DirectInterpreter, and imports Quasar.Video.dll if "vidsave" or
        /// "vidwriteframe" is not yet known. It then allocates a height x width x 3 byte frame
        /// buffer and calls vidsave. The frame size is fixed here from the widget size at this
        /// moment, and glControl_RenderFrame reads frames at that size.
        /// </summary>
        private void StartRecording(string filename, double frameRate = 0d, double bitRate = 0d)
        {
            recordingTicksStart = DateTime.UtcNow.Ticks;
            frameId = 0;

            // With no explicit rate, the display frame rate is used, and 25 if that is 0.
            if (frameRate == 0d)
            {
                frameRate = this.frameRate;
                if (frameRate == 0) frameRate = 25;
            }

            interpreter = new DirectInterpreter(null, CoreLibrary.ComputationEngine, true, false);
            var ctx = DirectInterpreter.ModuleImportContext;

            if (!ctx.ContainsKey("vidsave") || !ctx.ContainsKey("vidwriteframe"))
            {
                ExternalInterface.ImportDllModule(RuntimeSystem.ResolveModule(null, "Quasar.Video.dll", true), interpreter, false, true);
            }

            // The codec comes only from the extension, compared in lower case: ".avi" gives
            // rawvideo and every other extension gives mpeg4.
            var codec = Path.GetExtension(filename).ToLower().Equals(".avi") ? "rawvideo" : "mpeg4";

            // The bit rate scales with the pixel count relative to 1024x768 and with the frame
            // rate relative to 25. Example: High quality at 800x600 and 50 fps gives 20e6 * 480000
            // / 786432 ≈ 12.2e6, times 2 ≈ 24.4e6 bits per second.
            if (bitRate == 0d)
            {
                int h = glControl.Allocation.Height, w = glControl.Allocation.Width;
                switch (videoQuality)
                {
                    case VideoQualityLevels.Highest:
                        bitRate = 50e6 * h * w / (1024d * 768d);
                        break;
                    case VideoQualityLevels.High:
                        bitRate = 20e6 * h * w / (1024d * 768d);
                        break;
                    case VideoQualityLevels.Medium:
                        bitRate = 5e6 * h * w / (1024d * 768d);
                        break;
                    case VideoQualityLevels.Low:
                        bitRate = 0.5e6 * h * w / (1024d * 768d);
                        break;
                    // Used for any value outside the four levels above.
                    default:
                        bitRate = 10e6;
                        break;
                }

                bitRate *= frameRate / 25;
            }

            // glControl_RenderFrame divides the frame index by this rate to get each frame's
            // timestamp.
            this.recordFrameRate = frameRate;

            var options = new QObject();
            options["video_bit_rate"] = new QValue(bitRate);
            options["encoder"] = new QValue(codec);
            options["frame_width"] = new QValue((double)glControl.Allocation.Width);
            options["frame_height"] = new QValue((double)glControl.Allocation.Height);
            // The encoder gets the frame rate truncated to an integer, a group-of-pictures size of
            // 25 and 8 bits per color.
            options["avg_frame_rate"] = new QValue((double)(int)frameRate);
            options["gop_size"] = new QValue(25.0);
            options["bits_per_color"] = new QValue(8.0);

            // Rows are the widget height and columns its width, with 3 bytes per pixel, which
            // matches the RGB ReadPixels in glControl_RenderFrame.
            recordingFrameBuffer = CoreLibrary.ComputationEngine.MatrixFactory.Alloc(AllocationFlags.None, typeof(byte), glControl.Allocation.Height, glControl.Allocation.Width, 3);
            // vidsave returns the stream handle as its first result. glControl_RenderFrame records
            // only while this handle and the frame buffer are set.
            var retVal = interpreter.EvaluateFunctionCall("vidsave", new QValue(filename), (QValue)options);
            recordingStream = retVal[0];
        }

        /// <summary>
        /// Releases the stream and the frame buffer and disposes the interpreter. Once
        /// recordingFrameBuffer is null, glControl_RenderFrame stops writing frames.
        /// </summary>
        private void StopRecording()
        {
            CoreLibrary.Release(recordingStream); recordingStream = QValue.Empty;
            CoreLibrary.Release(recordingFrameBuffer); recordingFrameBuffer = null;
            if (interpreter != null)
            {
                interpreter.Dispose();
                interpreter = null;
            }
        }

        /// <summary>
        /// Shows or hides the toolbar to match the toggle state.
        /// </summary>
        void ShowToolbar_Activated(object sender, EventArgs e)
        {
            toolbar.Visible = ShowToolbar.Active;
        }

        /// <summary>
        /// Resets the angles, the translation and the zoom target. UpdateWorldTransformMatrix still
        /// uses the current logScale, so the zoom change shows up gradually as timer_Tick eases
        /// toward the new target.
        /// </summary>
        void ResetCameraPosition_Activated(object sender, EventArgs e)
        {
            pitchAngle = 0;
            rollAngle = 0;
            yawAngle = 0;
            newlogScale = 0;
            translate = new Vector4(0, 0, 0, 1);
            glControl.QueueDraw();

            UpdateWorldTransformMatrix();
        }

        /// <summary>
        /// Setting Active on the toggle action emits its activation, which runs
        /// Fullscreen_Activated.
        /// </summary>
        [QObject.MemberVisible]
        public void fullscreen()
        {
            Fullscreen.Active = true;
        }

        /// <summary>
        /// When switched on, it creates a toplevel window with the position and size of the monitor
        /// showing the display, moves the GL container into it and hides the parent window. When
        /// switched off, the container's current parent is that window, so the container is moved
        /// back into vbox and the window is hidden. Ref() keeps the container alive while it is
        /// taken out of vbox. A parent that is the root window is never hidden.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Gtk.Application.Init")]
        void Fullscreen_Activated(object sender, EventArgs e)
        {
            Gtk.Window fullscreenWin;
            var parentWin = GetParentWindow();
            if (Fullscreen.Active)
            {
                var monitor = vbox.Screen.GetMonitorAtWindow(vbox.ParentWindow);
                fullscreenWin = new Gtk.Window(Gtk.WindowType.Toplevel);
                var rect = fullscreenWin.Screen.GetMonitorGeometry(monitor);
                fullscreenWin.Move(rect.X, rect.Y);
                fullscreenWin.Resize(rect.Width, rect.Height);
                container.Ref();
                container.Reparent(fullscreenWin);
                fullscreenWin.Fullscreen();
                fullscreenWin.ShowAll();
                if (parentWin.GdkWindow != Widget.RootWindow) parentWin.Visible = false;
            }
            else
            {
                fullscreenWin = (Gtk.Window)container.Parent;
                if (parentWin.GdkWindow != Widget.RootWindow) parentWin.Visible = true;
                container.Reparent(vbox);
                fullscreenWin.HideAll();
            }

        }

        /// <summary>
        /// Translates a matrix element type into the GL pixel type used by ReadPixels and
        /// TexImage2D. Any type not listed throws NotSupportedException.
        /// </summary>
        private static PixelType GetPixelTypeForElemTypeId(MatrixElemTypeId elemTypeId)
        {
            switch (elemTypeId)
            {
                case MatrixElemTypeId.Int8:
                    return PixelType.Byte;
                case MatrixElemTypeId.UInt8:
                    return PixelType.UnsignedByte;
                case MatrixElemTypeId.Int16:
                    return PixelType.Short;
                case MatrixElemTypeId.UInt16:
                    return PixelType.UnsignedShort;
                case MatrixElemTypeId.Int32:
                    return PixelType.Int;
                case MatrixElemTypeId.UInt32:
                    return PixelType.UnsignedInt;
                case MatrixElemTypeId.Single:
                    return PixelType.Float;
                default:
                    throw new NotSupportedException("(qvectorlayer3d.rasterize) Datatype not supported!");
            }
        }

        /// <summary>
        /// Renders the scene offscreen into colorImg and depthImg. It builds a framebuffer with a
        /// color texture and a depth renderbuffer of the images' size, checks that the framebuffer
        /// is complete, and sets a viewport and a flipped projection for that size. It then runs
        /// renderAction with FlipY set, waits for GL, reads both buffers back, unbinds them, and
        /// deletes the GL objects. It does nothing when the GL widget has no context yet.
        /// </summary>
        public void rasterize(Matrix colorImg, Matrix depthImg, System.Action renderAction)
        {
            if (!glControl.IsRealized) return;

            glControl.MakeCurrent();

            var colorSizeBytes = colorImg.numel * colorImg.ElemSize;
            var depthSizeBytes = depthImg.numel * depthImg.ElemSize;

            // Rows (dim1) are the image height and columns (dim2) the width. Both images must
            // agree, the color image needs 1, 3 or 4 channels, and the depth image needs exactly
            // 1.
            if (colorImg.dim1 != depthImg.dim1 || colorImg.dim2 != depthImg.dim2)
                throw new ArgumentException("(qvectorlayer3d.rasterize) The color image and the depth image should have the same width and height!");

            if (colorImg.dim3 != 1 && colorImg.dim3 != 3 && colorImg.dim3 != 4)
                throw new ArgumentException("(qvectorlayer3d.rasterize) The color image should consist of either 1, 3 or 4 color components!");

            if (depthImg.dim3 != 1)
                throw new ArgumentException("(qvectorlayer3d.rasterize) The depth image should consist of one component!");

            RenderbufferStorage depthBufferStorage;

            // The depth storage follows the element size: float gives 32-bit float depth, 32-bit
            // integers give 32-bit depth, and 16-bit integers give 16-bit depth. Any other type,
            // 8-bit included, is rejected.
            switch (depthImg.elemTypeId)
            {
                case MatrixElemTypeId.Single:
                    depthBufferStorage = RenderbufferStorage.DepthComponent32f;
                    break;
                case MatrixElemTypeId.Int32:
                case MatrixElemTypeId.UInt32:
                    depthBufferStorage = RenderbufferStorage.DepthComponent32;
                    break;
                case MatrixElemTypeId.Int16:
                case MatrixElemTypeId.UInt16:
                    depthBufferStorage = RenderbufferStorage.DepthComponent16;
                    break;
                default:
                    throw new ArgumentException(string.Format("(qvectorlayer3d.rasterize) Unsupported type for depth image: '{0}'!", depthImg.GetTypeInfo()));
            }

            // One channel maps to Luminance, three to RGB and four to RGBA. For float images the
            // internal format switches to the matching 32-bit float format, so values are not
            // quantized to bytes.
            PixelInternalFormat colorInternalFormat = colorImg.dim3 == 3 ? PixelInternalFormat.Rgb : (colorImg.dim3 == 4 ? PixelInternalFormat.Rgba : PixelInternalFormat.Luminance);
            PixelFormat colorFormat = colorImg.dim3 == 3 ? PixelFormat.Rgb : (colorImg.dim3 == 4 ? PixelFormat.Rgba : PixelFormat.Luminance);
            var colorType = GetPixelTypeForElemTypeId(colorImg.elemTypeId);

            if (colorType == PixelType.Float)
            {
                colorInternalFormat = colorImg.dim3 == 3 ? PixelInternalFormat.Rgb32f : (colorImg.dim3 == 4 ? PixelInternalFormat.Rgba32f : (PixelInternalFormat)ArbTextureFloat.Luminance32fArb);
            }

            uint depthBuffer;

            // depthBuffer holds the framebuffer object name generated here, and the color texture
            // and depth renderbuffer are attached to it.
            GL.GenFramebuffers(1, out depthBuffer);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, depthBuffer);

            uint renderTexture;

            GL.GenTextures(1, out renderTexture);
            GL.BindTexture(TextureTarget.Texture2D, renderTexture);
            // Width is dim2 and height is dim1. Passing IntPtr.Zero only allocates texture storage
            // and uploads no data.
            GL.TexImage2D(TextureTarget.Texture2D, 0, colorInternalFormat, colorImg.dim2, colorImg.dim1, 0, colorFormat, colorType, IntPtr.Zero);

            uint renderbuffer;

            GL.GenRenderbuffers(1, out renderbuffer);
            GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, renderbuffer);
            GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, depthBufferStorage, depthImg.dim2, depthImg.dim1);
            GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, renderbuffer);

            GL.FramebufferTexture(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, renderTexture, 0);

            GL.DrawBuffer(DrawBufferMode.ColorAttachment0);
            if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
            {
                throw new InvalidOperationException("glCheckFramebufferStatus returned an error, unable to continue!");
            }

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, depthBuffer);

            // UpdateViewport(..., true) puts a z-negating scale in front of the projection for
            // this image size. The viewport is set here directly, and viewportDirty is cleared so
            // PrepareRendering keeps this setup instead of using the widget size.
            UpdateViewport(colorImg.dim2, colorImg.dim1, true);
            GL.Viewport(viewport);
            viewportDirty = false;

            PrepareRendering();

            try
            {
                // FlipY is visible to render objects through the internal property and is reset in
                // finally, even if renderAction throws.
                FlipY = true;
                renderAction();
            }
            finally
            {
                FlipY = false;
            }

            // Waits until all rendering is done before the pixels are read back.
            GL.Finish();

            // Both reads come from the framebuffer bound above, color first and then depth.
            TransferRenderBufferToMatrix(colorImg, colorFormat, colorType);
            TransferRenderBufferToMatrix(depthImg, PixelFormat.DepthComponent, GetPixelTypeForElemTypeId(depthImg.elemTypeId));

            GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
            GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, 0);

            // Tells the next PrepareRendering to rebuild the projection and viewport from the
            // widget size, undoing the offscreen setup.
            viewportDirty = true;

            GL.DeleteRenderbuffers(1, ref renderbuffer);
            GL.DeleteFramebuffers(1, ref depthBuffer);
            GL.DeleteTexture(renderTexture);
        }

        /// <summary>
        /// Copies the bound framebuffer's pixels into a matrix. For a CuMatrix the pixels go into a
        /// GL pixel buffer, which is registered with CUDA, mapped, and copied device-to-device into
        /// the matrix's device memory, after which the matrix is marked as changed on the device.
        /// For any other matrix the host array is pinned and read into directly.
        /// </summary>
        private void TransferRenderBufferToMatrix(Matrix matrix, PixelFormat pixelFormat, PixelType pixelType)
        {
            if (matrix is CuMatrix)
            {
                uint pbo;

                var matrixSizeBytes = matrix.ElemSize * matrix.numel;

                GL.GenBuffers(1, out pbo);

                GL.BindBuffer(BufferTarget.PixelPackBuffer, pbo);
                // A null data pointer only reserves matrix.ElemSize * numel bytes for the pixel
                // buffer.
                GL.BufferData(BufferTarget.PixelPackBuffer, new IntPtr(matrixSizeBytes), IntPtr.Zero, BufferUsageHint.DynamicCopy);
                GL.BindBuffer(BufferTarget.PixelPackBuffer, 0);

                CUGraphicsResource pboResource = new CUGraphicsResource();
                var retCode = CuMgr.cuda.LastError = GASS.CUDA.OpenGL.CUOpenGLDriver.cuGraphicsGLRegisterBuffer(ref pboResource, pbo, CUGraphicsRegisterFlags.ReadOnly);

                var deviceptr = new CUdeviceptr();
                SizeT size = new SizeT();

                GL.BindBuffer(BufferTarget.PixelPackBuffer, pbo);
                // With a pixel-pack buffer bound, the last argument is an offset into that buffer,
                // so the pixels land in the buffer and not in host memory.
                GL.ReadPixels(0, 0, matrix.dim2, matrix.dim1, pixelFormat, pixelType, IntPtr.Zero);
                GL.BindBuffer(BufferTarget.PixelPackBuffer, 0);

                GASS.CUDA.CUDADriver.cuGraphicsMapResources(1, ref pboResource, new CUstream());
                GASS.CUDA.CUDADriver.cuGraphicsResourceGetMappedPointer(ref deviceptr, ref size, pboResource);

                IPinnableObject cMatrix = (CuMatrix)matrix;
                // A matrix with no device memory yet gets it allocated on demand before the copy.
                if ((ulong)cMatrix.deviceptr == (ulong)new CUdeviceptr())
                    cMatrix.AcquireDeviceResources();

                CuMgr.cuda.CopyDeviceToDevice(deviceptr, cMatrix.deviceptr, matrixSizeBytes);
                GASS.CUDA.CUDADriver.cuGraphicsUnmapResources(1, ref pboResource, new CUstream());

                GASS.CUDA.CUDADriver.cuGraphicsUnregisterResource(pboResource);

                GL.DeleteBuffers(1, ref pbo);

                // Marks the device copy as the current one, so host reads pick up the new pixels.
                cMatrix.SetDirtyInDeviceMemory();
            }
            else
            {
                // BeginWrite comes before the host array is overwritten. Pinning keeps the array
                // from moving while GL writes into it.
                matrix.BeginWrite();
                GCHandle iDataHandle = GCHandle.Alloc(matrix.raw, GCHandleType.Pinned);
                GL.ReadPixels(0, 0, matrix.dim2, matrix.dim1, pixelFormat, pixelType, iDataHandle.AddrOfPinnedObject());
                iDataHandle.Free();
            }
        }

        /// <summary>
        /// Script version of rasterize. It draws the display's own render objects and runs on the
        /// main thread, where the GL context lives.
        /// </summary>
        [QObject.MemberVisible(callOnMainThread = true)]
        [Description("Function: rasterize\n\nRasterizes the specified surface (to obtain a matrix).\n\n:function [] = qgldisplay.rasterize(color_img : cube, depth_img : cube)\n\nParameters:\ncolor_img - the output color image\ndepth_img - the output depth image\n")]
        public void rasterize(Matrix colorImg, Matrix depthImg)
        {
            rasterize(colorImg, depthImg, Draw);
        }

        /// <summary>
        /// Asks for a file name, then renders a fixed 1024x768 float color and depth image
        /// offscreen, whatever the widget size. The chosen image is multiplied by 255, so values in
        /// [0,1] map to [0,255], then turned into a bitmap and saved. Any failure is shown as an
        /// error message.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        void SaveImage(bool depth)
        {
            FileFilter[] filters = RuntimeSystem.GetImageCodecFilters(true);
            string fileName = null;

            if (RuntimeSystem.ShowSaveFileDialog(depth ? Mono.Unix.Catalog.GetString("Save depth image") : Mono.Unix.Catalog.GetString("Save color image"), filters, ".png", ref fileName, GetParentWindow()))
            {
                try
                {
                    var w = 1024;
                    var h = 768;

                    Matrix mColorBuf = CoreLibrary.ComputationEngine.MatrixFactory.Alloc(AllocationFlags.ForceCPUTarget, typeof(float), new int[] { h, w, 3 });
                    Matrix mDepth = CoreLibrary.ComputationEngine.MatrixFactory.Alloc(AllocationFlags.ForceCPUTarget, typeof(float), new int[] { h, w, 1 });
                    rasterize(mColorBuf, mDepth, Draw);

                    var outMat = depth ? mDepth : mColorBuf;
                    outMat.inplace_Multiply(255);
                    outMat.BeginRead();

                    using (System.Drawing.Bitmap map = CoreLibrary.BitmapFromData(outMat.elemTypeId, outMat.raw, outMat.dims))
                    {
                        map.Save(fileName);
                    }

                    mDepth.Release();
                    mColorBuf.Release();
                }
                catch (Exception ex)
                {
                    RuntimeSystem.ShowErrorMsg(string.Format(Mono.Unix.Catalog.GetString("An error occurred wile saving \"{0}\"!"), Path.GetFileName(fileName)), ex.Message);
                }
            }
        }

        void SaveDepthImage_Activated(object sender, EventArgs e)
        {
            SaveImage(true);
        }

        void SaveColorImage_Activated(object sender, EventArgs e)
        {
            SaveImage(false);
        }

        /// <summary>
        /// Last pointer position in widget pixels. Rotation and panning in
        /// glControl_MotionNotifyEvent are computed from the change since this point.
        /// </summary>
        double mousePosX, mousePosY;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [GLib.ConnectBefore]
        void glControl_ButtonPressEvent(object o, ButtonPressEventArgs args)
        {
            mousePosX = args.Event.X;
            mousePosY = args.Event.Y;

            int button = (int)args.Event.Button;
            if (button == 1 && ToolRotate3D.Active) return; // Rotate3D tool does not use this event

            if (on_mouse_down != null)
            {
                var mouseEvent = new MouseEvent(new Vector3((float)args.Event.X, (float)args.Event.Y, 0), button, args.Event.State);
                on_mouse_down.fire((QValue)mouseEvent);
            }
        }

        /// <summary>
        /// Mirrors the press handler: a left release with Rotate 3D is ignored, and other releases
        /// fire on_mouse_up.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        void glControl_ButtonReleaseEvent(object o, ButtonReleaseEventArgs args)
        {
            int button = (int)args.Event.Button;
            if (button == 1 && ToolRotate3D.Active) return; // Rotate3D tool does not use this event

            if (on_mouse_up != null)
            {
                var mouseEvent = new MouseEvent(new Vector3((float)args.Event.X, (float)args.Event.Y, 0), button, args.Event.State);
                on_mouse_up.fire((QValue)mouseEvent);
            }
        }

        /// <summary>
        /// Takes the button from the modifier state, preferring button 1, then 2, then 3. A left
        /// drag with Rotate 3D moves the camera and stores the new position. Any other motion is
        /// passed to scripts through on_mouse_move.
        /// </summary>
        [GLib.ConnectBefore]
        void glControl_MotionNotifyEvent(object o, Gtk.MotionNotifyEventArgs args)
        {
            int button = args.Event.State.HasFlag(ModifierType.Button1Mask) ? 1 : args.Event.State.HasFlag(ModifierType.Button2Mask) ? 2 :
                args.Event.State.HasFlag(ModifierType.Button3Mask) ? 3 : 0;

            if (button == 1 && ToolRotate3D.Active)
            {
                // Pixel deltas are scaled by 0.01, so a 10 pixel drag gives 0.1.
                var mx = (float)(args.Event.X - mousePosX) * 0.01f;
                var my = (float)(args.Event.Y - mousePosY) * 0.01f;

                mousePosX = args.Event.X;
                mousePosY = args.Event.Y;

                // Alt+drag pans. The offset (5*mx, 5*my) is turned by minus the roll angle so it
                // follows the screen direction, then scaled by 0.2 / zoom. Example: a 10 pixel
                // horizontal drag at zoom 1 moves translate by 0.1 before the turn.
                if (args.Event.State.HasFlag(ModifierType.Mod1Mask))
                {
                    var offsetVec3 = Vector3.TransformPosition(new Vector3(5 * mx, 5 * my, 0), Matrix4.CreateRotationZ(-Math2.DegreesToRadians((float)rollAngle)));
                    offsetVec3 = Vector3.Multiply(offsetVec3, (float)(1.0 / zoom) * 0.2f);

                    translate = Vector4.Transform(translate, Matrix4.CreateTranslation(offsetVec3));
                }
                else if (!args.Event.State.HasFlag(ModifierType.ControlMask))
                {
                    // Ordinary movement
                    rollAngle += mx * 360 * 0.1;
                    // Without Ctrl, horizontal drag changes roll and vertical drag changes pitch
                    // by delta * 36 degrees, so 10 pixels give 3.6 degrees.
                    pitchAngle -= my * 360 * 0.1;
                }
                else
                {
                    // Yaw movement
                    yawAngle -= Math.Sign(mx) * Math.Sqrt(mx * mx + my * my) * 360 * 0.1;
                }

                // All three angles are wrapped with Math2.Periodize using a period of 360.
                // frameUpdate makes the next timer tick redraw.
                rollAngle = Math2.Periodize(rollAngle, 360.0);
                pitchAngle = Math2.Periodize(pitchAngle, 360.0);
                yawAngle = Math2.Periodize(yawAngle, 360.0);
                frameUpdate = true;

                UpdateWorldTransformMatrix();
            }
            else
            {
                // Fire a mouse_move event
                if (on_mouse_move != null)
                {
                    var mouseEvent = new MouseEvent(new Vector3((float)args.Event.X, (float)args.Event.Y, 0), button, args.Event.State);
                    on_mouse_move.fire((QValue)mouseEvent);
                    mouseEvent.Release();
                }
            }
        }

        /// <summary>
        /// Scrolling up raises the zoom target by 0.1, a factor of about 1.07. Every other scroll
        /// direction lowers it by 0.1.
        /// </summary>
        void glControl_ScrollEvent(object o, ScrollEventArgs args)
        {
            if (args.Event.Direction == ScrollDirection.Up)
                newlogScale += 0.1;
            else
                newlogScale -= 0.1;

            frameUpdate = true;
        }

        /// <summary>
        /// Rebuilds the projection for the new size and asks for a redraw.
        /// </summary>
        void glControl_SizeAllocated(object o, SizeAllocatedArgs args)
        {
            var width = args.Allocation.Width;
            var height = args.Allocation.Height;
            UpdateViewport(width, height);
            frameUpdate = true;
        }

        /// <summary>
        /// Builds the projection: a 45 degree (0.25π) field of view, the given aspect ratio, a near
        /// plane at 1 and a far plane at 16. It is multiplied with a look-at from (0,2,0) toward
        /// the origin with z up, so projectionMtx also holds the fixed eye. worldTransformMtx holds
        /// the camera movement. Example: 800x600 gives an aspect ratio of 1.333.
        /// </summary>
        private void UpdateViewport(int width, int height, bool flip = false)
        {
            float aspect_ratio = (float)width / (float)height;
            int side = (int)(aspect_ratio * height);

            projectionMtx = Matrix4.CreatePerspectiveFieldOfView(0.25F * (float)Math.PI, aspect_ratio, 1.0f, 16);
            Matrix4 lookat = Matrix4.LookAt(0, 2, 0, 0, 0, 0, 0, 0, 1);

            projectionMtx = Matrix4.Mult(lookat, projectionMtx);
            if (flip)
                projectionMtx = Matrix4.Mult(Matrix4.Scale(1, 1, -1), projectionMtx);

            viewport = new System.Drawing.Rectangle(0, 0, width, height);
            // updateViewport makes the next glControl_RenderFrame send the rectangle to
            // GL.Viewport and reset the font viewport.
            updateViewport = true;
        }

        /// <summary>
        /// Source id of the redraw timer that glControl_Initialized and timer_Tick register.
        /// </summary>
        uint timerId = 0;

        /// <summary>
        /// Runs once the GL context exists. It creates the 2D drawing surface, installs a debug
        /// callback when GL is at least 4.3 (major * 100 + minor, so 4.5 gives 405), sets the fixed
        /// GL state, starts the redraw timer, reads the point size range, builds the overlay font,
        /// initializes the lights and builds the first world matrix.
        /// </summary>
        void glControl_Initialized(object sender, EventArgs e)
        {
            drawingSurface2d = new OpenGLDrawingSurface2D(glControl);

            if (enableGlErrorHandling && glControl.GlVersionMajor * 100 + glControl.GlVersionMinor >= 403)
            {
                var callback = new OpenTK.Graphics.OpenGL.DebugProc(debugProc);
                // The GCHandle keeps the delegate from being garbage-collected while native GL
                // still holds a pointer to it. glControl_Unrealized frees it.
                debugProcHandle = GCHandle.Alloc(callback, GCHandleType.Normal);

                OpenTK.Graphics.OpenGL.GL.DebugMessageCallback(callback, IntPtr.Zero);
            }

            GL.ClearColor(backgroundColor);

            GL.Enable(EnableCap.CullFace);
            GL.Disable(EnableCap.Texture2D);
            GL.Enable(EnableCap.Light0);
            GL.Enable(EnableCap.DepthTest);
            GL.Hint(HintTarget.PolygonSmoothHint, HintMode.Nicest);
            GL.Hint(HintTarget.LineSmoothHint, HintMode.Nicest);
            GL.Enable(EnableCap.ColorMaterial);
            GL.ColorMaterial(MaterialFace.FrontAndBack, ColorMaterialParameter.AmbientAndDiffuse);
            GL.LightModel(LightModelParameter.LightModelAmbient, new float[] { 0.75f, 0.75f, 0.75f, 1f });

            // The timer period is 1000 / frameRate milliseconds truncated to an integer: 50 fps
            // gives 20 ms, and 60 fps gives 16 ms.
            timerId = GLib.Timeout.Add((uint)(1000 / frameRate), timer_Tick);
            frameRateChanged = false;

            // Stores the range of point sizes the GL implementation supports, which render objects
            // can read.
            GL.GetDouble(GetPName.PointSizeMin, out minPointSize);
            GL.GetDouble(GetPName.PointSizeMax, out maxPointSize);

            // Initialize the font printer
            var fontConfig = new QFontBuilderConfiguration(true, true);
            fontConfig.ShadowConfig.GlyphMargin = 8;
            fontConfig.ForcePowerOfTwo = false;
            fontConfig.TextGenerationRenderHint = TextGenerationRenderHint.ClearTypeGridFit;
            fontConfig.GlyphMargin = 4;
            var fontBuilderConfig = fontConfig;

            var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 10);

            printer = new QFont(font, fontBuilderConfig);
            printer.Options.TransformToViewport = null;
            printer.Options.DropShadowActive = false;
            printer.Options.CharacterSpacing = 0.01f;

            // BeginWrite marks the light matrix as changed on the host before each light sets its
            // own GL state.
            if (_lights != null)
            {
                _lights.BeginWrite();
                var lights = _lights.raw_ptr<GLLight>();
                foreach (var light in lights)
                    light.Initialize();
            }

            // Disable color material by default
            GL.Disable(EnableCap.ColorMaterial);

            // Disable blending I think(?)
            GL.Disable(EnableCap.Blend);

            // Disable texturing by default
            GL.Disable(EnableCap.Texture2D);

            UpdateWorldTransformMatrix();
        }

        /// <summary>
        /// Prints only high-severity GL debug messages to the console. All others are ignored.
        /// </summary>
        void debugProc(DebugSource source, DebugType type, int id, DebugSeverity severity, int length, IntPtr message, IntPtr userParam)
        {
            if (severity == global::OpenTK.Graphics.OpenGL.DebugSeverity.DebugSeverityHigh)
            {
                var msg = Marshal.PtrToStringAnsi(message, length);
                System.Console.WriteLine("OpenGL debug message: {0} {1}", type, msg);
            }
        }

        /// <summary>
        /// Frees each render object's GL resources, releases the reference held by this display,
        /// and empties the list.
        /// </summary>
        [QObject.MemberVisible]
        [Description("Removes all the displayed objects from this display")]
        public void clear()
        {
            foreach (var ro in renderObjects)
            {
                ro.DisposeOpenGLResources();
                ro.Release();
            }

            renderObjects.Clear();
        }

        /// <summary>
        /// The timer callback. Returning true keeps the timer running, so it stops once the widget
        /// is unrealized. When the frame rate changed, it registers a new timer and returns false
        /// to drop this one. Otherwise it applies auto-rotate, zoom easing and held keys to the
        /// camera, then queues a redraw if anything changed or any render object reports updates.
        /// With auto_update on (the default), every tick redraws.
        /// </summary>
        bool timer_Tick()
        {
            // Enable auto-update when the camera is moving
            var changes = autoUpdate || frameUpdate;

            // When the frame rate changes just re-register our timer
            if (frameRateChanged)
            {
                timerId = GLib.Timeout.Add((uint)(1000 / frameRate), timer_Tick);
                frameRateChanged = false;
                frameUpdate = false;
                glControl.QueueDraw();
                return false;
            }

            // Auto-rotate adds 20 / frameRate degrees per tick, about 20 degrees per second when
            // ticks keep up with the frame rate.
            if (AutoRotate.Active)
            {
                rollAngle += 20.0 / frameRate;
                if (rollAngle > 360.0)
                    rollAngle -= 360.0;
                UpdateWorldTransformMatrix();

                changes = true;
            }

            // Check if the user has attempted to change the scale
            if (newlogScale != logScale)
            {
                // Force some smoothening
                logScale += 0.5 * (newlogScale - logScale);

                // Fix very small amounts at the end
                if (Math.Abs(logScale - newlogScale) < 1e-6)
                    logScale = newlogScale;

                // Each tick closes half the gap between logScale and its target, and snaps once
                // the gap is below 1e-6. Going from 0 to 0.5 gives 0.25, 0.375, and so on, with
                // the snap after 19 ticks.
                UpdateWorldTransformMatrix();

                // Enable redraw
                changes = true;
            }

            // Check if the user is requesting movement or transformation
            var moveV = Vector4.Multiply(new Vector4(Vector3.TransformPosition(new Vector3(0, 1, 0), Matrix4.CreateRotationZ(Math2.DegreesToRadians((float)(-rollAngle)))) * (float)(1 / zoom)), 0.2f);
            // moveV and sideV are the screen-up and screen-right directions turned by minus the
            // roll and scaled by 0.2 / zoom. A Vector4 built from a Vector3 has W 0, so adding
            // them leaves translate.W at 1.
            var sideV = Vector4.Multiply(new Vector4(Vector3.TransformPosition(new Vector3(1, 0, 0), Matrix4.CreateRotationZ(Math2.DegreesToRadians((float)(-rollAngle)))) * (float)(1 / zoom)), 0.2f);

            // Check if the user wants to perform something
            if (!keyAltPressed)
            {
                // Without Alt, the arrows change roll or pitch by 2 degrees per tick.
                if (keyArrowLeftPressed)
                {
                    rollAngle -= 2;
                    changes = true;
                }
                if (keyArrowRightPressed)
                {
                    rollAngle += 2;
                    changes = true;
                }

                if (keyArrowUpPressed)
                {
                    pitchAngle -= 2;
                    changes = true;
                }

                if (keyArrowDownPressed)
                {
                    pitchAngle += 2;
                    changes = true;
                }
            }
            else
            {
                // With Alt, the arrows pan by 0.2 * moveV or sideV, which is 0.04 / zoom per tick.
                if (keyArrowLeftPressed)
                {
                    translate -= 0.2f * sideV;
                    changes = true;
                }

                if (keyArrowRightPressed)
                {
                    translate += 0.2f * sideV;
                    changes = true;
                }

                if (keyArrowUpPressed)
                {
                    translate += 0.2f * moveV;
                    changes = true;
                }

                if (keyArrowDownPressed)
                {
                    translate -= 0.2f * moveV;
                    changes = true;
                }
            }

            // Check for zooming & page up & down
            if (keyPageDownPressed)
            {
                // Page Down and Page Up change pitch by 2 degrees per tick, and + and - change the
                // zoom target by 0.05 per tick.
                pitchAngle += 2;
                changes = true;
            }

            if (keyPageUpPressed)
            {
                pitchAngle -= 2;
                changes = true;
            }

            if (keyZoomInPressed)
            {
                newlogScale += 0.05;
                changes = true;
            }

            if (keyZoomOutPressed)
            {
                newlogScale -= 0.05;
                changes = true;
            }

            // While suspended, input is still applied to the camera, but no redraw is queued and
            // frameUpdate is kept for later.
            if (suspendUpdates)
                return glControl.IsRealized;

            if (changes)
            {
                // Update the world transformation matrix
                UpdateWorldTransformMatrix();

                // If so, trigger the redraw
                glControl.QueueDraw();
                // Redraws when the camera changed or when a render object changed outside OpenGL.
                changes = false;
            }
            else if (renderObjects.Any(obj => obj.HasUpdates))
            {
                // Individual objects may be updated by non-OpenGL operations; check whether any of them
                // have been modified. If so, trigger a redraw.
                glControl.QueueDraw();
            }

            // The request is consumed here, so property setters and input handlers cause one
            // redraw each.
            frameUpdate = false;
            return glControl.IsRealized;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////////
        #region Suspend and resume updates
        [QObject.MemberVisible]
        [Description("Temporarily suspends all updates to this display")]
        public void suspend_updates()
        {
            // While set, glControl_RenderFrame returns without drawing, sync() returns at once,
            // and timer_Tick queues no redraws.
            suspendUpdates = true;
        }

        [QObject.MemberVisible]
        [Description("Resumes updates to this display")]
        public void resume_updates()
        {
            suspendUpdates = false;
        }
        #endregion

        /////////////////////////////////////////////////////////////////////////////////////////////////
        #region Camera settings
        [QObject.MemberVisible]
        [Description("Gets or sets the zoom factor of this OpenGL display (default: 1)")]
        public double zoom
        {
            get
            {
                return Math.Pow(2.0, logScale);
            }
            set
            {
                newlogScale = Math.Log(value, 2.0);
                frameUpdate = true;
            }
        }

        [QObject.MemberVisible]
        [Description("Gets or sets the camera pitch angle (in degrees) for this OpenGL display")]
        public double pitch
        {
            get
            {
                return pitchAngle;
            }
            set
            {
                pitchAngle = value;
                frameUpdate = true;

                // Update the transformation matrix
                UpdateWorldTransformMatrix();
            }
        }

        [QObject.MemberVisible]
        [Description("Gets or sets the camera yaw angle (in degrees) for this OpenGL display")]
        public double yaw
        {
            get
            {
                return yawAngle;
            }
            set
            {
                yawAngle = value;
                frameUpdate = true;

                // Update the transformation matrix
                UpdateWorldTransformMatrix();
            }
        }

        [QObject.MemberVisible]
        [Description("Gets or sets the camera roll angle (in degrees) for this OpenGL display")]
        public double roll
        {
            get
            {
                return rollAngle;
            }
            set
            {
                rollAngle = value;
                UpdateWorldTransformMatrix();
                frameUpdate = true;
            }
        }

        [QObject.MemberVisible]
        [Description("Gets or sets whether the current camera coordinates are shown")]
        public bool show_coords
        {
            get
            {
                return ShowCoordinates.Active;
            }
            set
            {
                ShowCoordinates.Active = value;
            }
        }

        [QObject.MemberVisible]
        [Description("Gets or sets the visibility of the toolbar")]
        public bool show_toolbar
        {
            get
            {
                return toolbar.Visible;
            }
            set
            {
                toolbar.Visible = value;
            }
        }

        /// <summary>
        /// Read by PrepareRendering: true disables back-face culling for each frame.
        /// </summary>
        bool drawBackFaces = false;
        [QObject.MemberVisible]
        [Description("Gets or sets whether the back facing triangles are drawn (disables back-face culling).")]
        public bool draw_backfaces
        {
            get
            {
                return drawBackFaces;
            }
            set
            {
                drawBackFaces = value;
            }
        }

        /// <summary>
        /// Read by PrepareRendering. With the default false, depth testing is switched off each
        /// frame, even though glControl_Initialized enables it.
        /// </summary>
        bool enableZBuffer = false;
        [QObject.MemberVisible]
        [Description("Enables/disables the z-buffer for rendering.")]
        public bool enable_zbuffer
        {
            get
            {
                return enableZBuffer;
            }
            set
            {
                enableZBuffer = value;
            }
        }

        /// <summary>
        /// When true, timer_Tick redraws on every tick. Setting it to true also requests an
        /// immediate redraw.
        /// </summary>
        bool autoUpdate = true;
        [QObject.MemberVisible]
        [Description("If true, the GL display is refreshed even when there are no updates (default=true)")]
        public bool auto_update
        {
            set
            {
                autoUpdate = value;
                frameUpdate |= value;
            }
            get
            {
                return autoUpdate;
            }
        }

        /// <summary>
        /// recordFrameRate is the rate used for video timestamps, and frameRate the display rate.
        /// translate is homogeneous with W = 1, and ToVector3 divides by W.
        /// </summary>
        double recordFrameRate = 25.0f;
        double frameRate = 50.0f;
        Vector4 translate = new Vector4(0, 0, 0, 1);
        Matrix4 projectionMtx = Matrix4.Identity;
        Matrix4 worldTransformMtx = Matrix4.Identity;


        /// <summary>
        /// The getter returns a new 1x3 matrix. The setter reads the first three elements, keeps W
        /// at 1 and rebuilds the world matrix.
        /// </summary>
        [QObject.MemberVisible("vec3")]
        [Description("Gets or sets the camera position")]
        public Matrix position
        {
            get
            {
                return Interface.CreateMatrix(new float[] { translate.X, translate.Y, translate.Z }, 1, 3);
            }
            set
            {
                value.BeginRead();
                translate = new Vector4((float)value[0], (float)value[1], (float)value[2], 1);
                UpdateWorldTransformMatrix();
            }
        }

        [QObject.MemberVisible]
        [Description("Adds a display object to this container\nParameters:\nobject - the object to add (for example a vertex buffer)\ntype - the type of the object\n\nAdditionally, you may pass extra parameters that serve as options.\nThis must be done in (name, value)-pairs). Accepted options are \"pointsize\" (in pixels) and \"color\" (a color value)")]
        public void add(params QValue[] args)
        {
            if (args.Length < 2)
                throw new ArgumentException("qgldisplay.add expects at least two parameters!");

            if (args[1].type != QValue.Types.QVT_STRING)
                throw new ArgumentException("qgldisplay.add: the second argument should be a string!");

            QValue obj = args[0];
            string type = (string)args[1];

            switch (obj.type)
            {
                case QValue.Types.QVT_MATRIX:
                    // Mesh construction uses GL, so the widget's context is made current first.
                    glControl.MakeCurrent();

                    // Enum.Parse throws for a name that is not a BeginMode value.
                    var mode = (BeginMode)Enum.Parse(typeof(BeginMode), type, true);
                    var mesh = new GLAbstractMesh((Matrix)obj, mode) { display = this };
                    renderObjects.Add(mesh);
                    ParseOptions(args, 2, mesh);
                    frameUpdate = true;
                    break;
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    var renderObject = obj.value as IGLRenderObject;
                    if (renderObject != null)
                    {
                        if (type != "layer")
                            throw new ArgumentException("(qgldisplay.add) type must be 'layer' for this object!");
                        renderObjects.Add(renderObject);
                        // The display takes its own reference to an object the script passed in.
                        // clear() and set() release it later.
                        renderObject.Addref();
                        renderObject.display = this;
                        frameUpdate = true;
                    }
                    else
                    {
                        var vectorLayer = obj.value as VectorLayer;
                        if (vectorLayer != null)
                        {
                            if (type != "layer")
                                throw new ArgumentException("(qgldisplay.add) type must be 'layer' for this object!");
                            renderObject = new GL2dVectorLayerWrapper(vectorLayer);
                            renderObjects.Add(renderObject);
                            renderObject.display = this;
                            frameUpdate = true;
                        }
                        else throw new ArgumentException(string.Format("(qgldisplay.add) don't know what to do with an object of type '{0}'!", obj.TypeName));
                    }
                    break;
                default:
                    throw new ArgumentException(string.Format("(qgldisplay.add) don't know what to do with an object of type '{0}'!", obj.TypeName));
            }
        }

        /// <summary>
        /// Reads (name, value) pairs from startIndex: "pointsize", "color", "offset" and "count".
        /// Unknown names are skipped. Offset and count are reset to null first, so a call without
        /// them clears earlier values. A name with no value after it makes args[i + 1] throw
        /// IndexOutOfRangeException.
        /// </summary>
        private static void ParseOptions(QValue[] args, int startIndex, GLAbstractMesh mesh)
        {
            mesh.VertexOffset = null;
            mesh.VertexCount = null;

            for (int i = startIndex; i < args.Length; i += 2)
            {
                if (args[i].type != QValue.Types.QVT_STRING)
                    throw new ArgumentException("qgldisplay.add: options should come in (name, value)-pairs!");
                switch ((string)args[i])
                {
                    case "pointsize":
                        mesh.PointSize = args[i + 1].ToFloat();
                        break;
                    case "color":
                        mesh.Color = Interface.ParseColor(args[i + 1]);
                        break;
                    case "offset":
                        mesh.VertexOffset = args[i + 1].ToInt();
                        break;
                    case "count":
                        mesh.VertexCount = args[i + 1].ToInt();
                        break;
                }
            }
        }

        [QObject.MemberVisible]
        [Description("Updates a display object in this container [deprecated]\nParameters:\nindex - the index of the object to change\ntype - the type of the object\nobject - the object to add (for example a vertex buffer)\n\n:qgldisplay.set(index, type, object, ...)\n\nNotes:\nnew programs should no longer use this method; use the qvectorlayer3d functionality instead.")]
        public void set(params QValue[] args)
        {
            if (args.Length < 3)
                throw new ArgumentException("qgldisplay.set expects at least three parameters!");

            if (args[0].type != QValue.Types.QVT_SCALAR)
                throw new ArgumentException("qgldisplay.set: the first argument should be integer!");

            if (args[1].type != QValue.Types.QVT_STRING)
                throw new ArgumentException("qgldisplay.set: the second argument should be a string!");

            int index = args[0].ToInt32();
            string type = args[1].ToString();

            QValue val = args[2];

            if (index == renderObjects.Count)
            {
                var _args = CoreUtils.Prepend(CoreUtils.Prepend(args.Skip(3).ToArray(), args[1]), args[2]);
                add(_args);
            }
            else
            {
                var currentRenderObj = renderObjects[index];
                var mesh = currentRenderObj as GLAbstractMesh;
                if (mesh != null && val.type == QValue.Types.QVT_MATRIX)
                {
                    mesh.Data = (Matrix)val;
                    ParseOptions(args, 3, mesh);
                }
                else
                {
                    var renderObject = (val.value as IGLRenderObject);
                    if (renderObject != null)
                    {
                        currentRenderObj.Release();
                        renderObjects[index] = renderObject;
                        renderObjects[index].Addref();
                        renderObject.display = this;
                    }
                    else
                        throw new ArgumentException(string.Format("(qgldisplay.set) don't know what to do with an object of type '{0}'!", val.TypeName));
                }
            }
        }

        /// <summary>
        /// Ignored before the GL widget is realized. The previous texture is released, and the new
        /// one is uploaded at once. Draw binds it around all render objects.
        /// </summary>
        [QObject.MemberVisible]
        [Description("Sets the current texture that is used for rendering")]
        public void set_texture(Matrix texture)
        {
            if (!glControl.IsRealized) return;

            glControl.MakeCurrent();

            if (currentTexture != null)
                currentTexture.Release();
            currentTexture = new GLTexture(texture);
            currentTexture.TransferData();

            frameUpdate = true;
        }

        /// <summary>
        /// Tied to the Auto rotate menu toggle, which timer_Tick checks.
        /// </summary>
        [QObject.MemberVisible]
        public bool auto_rotate
        {
            get
            {
                return AutoRotate.Active;
            }
            set
            {
                AutoRotate.Active = value;
            }
        }

        [QObject.MemberVisible]
        [Description("Unprojects the specified screen coordinate to world coordinates")]
        [return: QObject.ArgType("vec3")]
        public Matrix unproject([QObject.ArgType("vec3")] Matrix position)
        {
            // Create matrix
            var modelViewProjection = Matrix4.Invert(Matrix4.Mult(worldTransformMtx, projectionMtx));

            // Compute projected point on near and far plane
            var pos = Interface.ReadVector3(position);
            var vec = new Vector4(
                ((pos.X - viewport.X) / viewport.Width) * 2f - 1f,
                ((pos.Y - viewport.Y) / viewport.Height) * 2f - 1f,
                (pos.Z - 0.2f),
                1f);

            // Inverse projection with inverse matrix
            var outVec4 = Vector4.Transform(vec, modelViewProjection);
            if (outVec4.W > 0)
            {
                // Get 3D world point
                outVec4.X /= outVec4.W;
                outVec4.Y /= outVec4.W;
                outVec4.Z /= outVec4.W;
            }
            else
            {
                outVec4 = new Vector4(float.NaN, float.NaN, float.NaN, 0);
            }



            return Interface.CreateVector(outVec4.Xyz, true);
        }

        [QObject.MemberVisible]
        [Description("Unprojects the specified world coordinates to screen coordinates")]
        [return: QObject.ArgType("vec3")]
        public Matrix project([QObject.ArgType("vec3")] Matrix position)
        {
            // Create matrix
            var modelViewProjection = Matrix4.Mult(worldTransformMtx, projectionMtx);

            var vec = new Vector4(Interface.ReadVector3(position), 1f);

            // Projection
            var outVec4 = Vector4.Transform(vec, modelViewProjection);
            if (outVec4.W > 0)
            {
                // Get screen coordinates
                outVec4.X /= outVec4.W;
                outVec4.Y /= outVec4.W;
                outVec4.Z /= outVec4.W;
            }
            else
            {
                outVec4 = new Vector4(float.NaN, float.NaN, float.NaN, 0);
            }

            // Transform to device coordinates
            outVec4.X = (outVec4.X + 1) * (viewport.Width * 0.5f) + viewport.X;
            outVec4.Y = (outVec4.Y + 1) * (viewport.Height * 0.5f) + viewport.Y;
            outVec4.Z = outVec4.Z + 0.2f;

            return Interface.CreateVector(outVec4.Xyz, true);
        }

        /// <summary>
        /// A read-only copy of projectionMtx. Assigning it throws.
        /// </summary>
        [QObject.MemberVisible("mat")]
        [Description("Gets the current projection transform matrix")]
        public Matrix projectionmtx
        {
            get
            {
                return Interface.CreateMatrix(projectionMtx);
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// A read-only copy of worldTransformMtx. Assigning it throws.
        /// </summary>
        [QObject.MemberVisible("mat")]
        [Description("Gets the current world transform matrix\n\nNotes:\nThe world transform matrix is calculated as follows:\nA = RotateZ(roll) * RotateY(yaw) * RotateX(pitch) * Translate(translate)\nwhere RotateX(.), RotateY(.), RotateZ(.) are rotation matrices that rotate respectively around the \nx-axis, y-axis and z-axis. Translate(.) is a translation matrix.")]
        public Matrix worldtransformmtx
        {
            get
            {
                return Interface.CreateMatrix(worldTransformMtx);
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Turns homogeneous coordinates into a 3D point by dividing by W.
        /// </summary>
        private static Vector3 ToVector3(Vector4 v)
        {
            return new Vector3(v.X / v.W, v.Y / v.W, v.Z / v.W);
        }

        /// <summary>
        /// With OpenTK's row-vector convention, the leftmost factor acts on a point first:
        /// translate, then scale by the current zoom, then roll about Z, yaw about Y and pitch
        /// about X. zoom is 2^logScale, the eased value, not the target.
        /// </summary>
        private void UpdateWorldTransformMatrix()
        {
            // Update the transformation matrix
            worldTransformMtx =
                    Matrix4.CreateTranslation(ToVector3(translate)) *
                    Matrix4.Scale((float)zoom) *
                    Matrix4.CreateRotationZ(Math2.DegreesToRadians((float)rollAngle)) *
                    Matrix4.CreateRotationY(Math2.DegreesToRadians((float)yawAngle)) *
                    Matrix4.CreateRotationX(Math2.DegreesToRadians((float)pitchAngle)
                );
        }

        #endregion

        /////////////////////////////////////////////////////////////////////////////////////////////////
        #region Rendering
        void glControl_RenderFrame(object sender, EventArgs e)
        {
            if (!glControl.IsRealized || this.suspendUpdates) return;

            PrepareRendering();

            if (updateViewport)
            {
                GL.Viewport(viewport);
                QuickFont.QFont.InvalidateViewport();

                updateViewport = false;
            }

            Draw();
            if (ShowCoordinates.Active)
            {
                QuickFont.QFont.InvalidateViewport();

                // The overlay uses pixel coordinates with y pointing down (top = 0) and an
                // identity modelview. The text color is the inverse of the background color, and
                // the three lines are placed 16 pixels apart.
                GL.MatrixMode(MatrixMode.Projection);
                GL.Ortho(0, glControl.Allocation.Width, glControl.Allocation.Height, 0, 0.0, 1.0);

                GL.MatrixMode(MatrixMode.Modelview);
                GL.LoadIdentity();

                GL.Enable(EnableCap.Texture2D);
                GL.Disable(EnableCap.Blend);
                GL.Disable(EnableCap.Lighting);
                GL.Enable(EnableCap.ColorMaterial);
                GL.Disable(EnableCap.DepthTest);

                QuickFont.QFont.Begin();
                printer.Options.Colour = new Color4(1 - backgroundColor.R, 1 - backgroundColor.G, 1 - backgroundColor.B, 1);
                printer.Print(string.Format("Position: ({0:0.00} {1:0.00} {2:0.00})", translate.X, translate.Y, translate.Z), QFontAlignment.Left, new Vector2(0, 0));
                printer.Print(string.Format("Roll: {0:0.00} deg Pitch: {1:0.00} deg Yaw: {2:0.00} deg ", rollAngle, pitchAngle, yawAngle), QFontAlignment.Left, new Vector2(0, 16));
                printer.Print(string.Format("Zoom: {0:0.00}", zoom), QFontAlignment.Left, new Vector2(0, 32));
                QuickFont.QFont.End();

                // The overlay's caps are switched back off so the next frame starts from the state
                // PrepareRendering expects.
                GL.Disable(EnableCap.ColorMaterial);
                GL.Disable(EnableCap.Blend);
                GL.Disable(EnableCap.Texture2D);
            }

            // GL.Finish completes the frame before syncSignal lets a waiting sync() return and
            // before the pixels are read for recording.
            GL.Finish();
            syncSignal = true;

            // Record this frame
            if (recordingFrameBuffer != null && recordingStream.value != null)
            {
                try
                {
                    // The frame is passed through the recording interpreter inside its own
                    // evaluation context, which is popped in finally.
                    interpreter.Engine.EvaluationStack.PushContext();

                    // Reads the bottom-left region that matches the frame buffer size set when
                    // recording started, as RGB bytes.
                    var frameData = recordingFrameBuffer.raw_ptr<byte>();
                    GCHandle iDataHandle = GCHandle.Alloc(frameData, GCHandleType.Pinned);
                    GL.ReadPixels(0, 0, recordingFrameBuffer.dim2, recordingFrameBuffer.dim1, PixelFormat.Rgb, PixelType.UnsignedByte, iDataHandle.AddrOfPinnedObject());
                    iDataHandle.Free();

                    // Flip the y-axis
                    var scanLineBuffer = new byte[3 * recordingFrameBuffer.dim2];
                    // GL rows start at the bottom, so rows are swapped to put the top first. For
                    // 600 rows, row 0 swaps with 599 and so on, up to 299 with 300.
                    for (int scanLine = 0; scanLine < recordingFrameBuffer.dim1 / 2; scanLine++)
                    {
                        Array.Copy(frameData, scanLine * scanLineBuffer.Length, scanLineBuffer, 0, scanLineBuffer.Length);
                        Array.Copy(frameData, (recordingFrameBuffer.dim1 - 1 - scanLine) * scanLineBuffer.Length, frameData, scanLine * scanLineBuffer.Length, scanLineBuffer.Length);
                        Array.Copy(scanLineBuffer, 0, frameData, (recordingFrameBuffer.dim1 - 1 - scanLine) * scanLineBuffer.Length, scanLineBuffer.Length);
                    }

                    // Timestamps count rendered frames, not wall time: frame 50 at 25 fps is
                    // stamped 2.0 seconds.
                    var frameTimestamp = (frameId++) / recordFrameRate;

                    CoreLibrary.Addref(recordingStream); CoreLibrary.Addref(recordingFrameBuffer);
                    interpreter.EvaluateFunctionCall("vidwriteframe", recordingStream, new QValue(frameTimestamp), (QValue)recordingFrameBuffer);
                }
                finally
                {
                    interpreter.Engine.EvaluationStack.PopContext();
                }
            }
        }

        /// <summary>
        /// Binds the current texture, if any, draws each render object in the order it was added,
        /// then unbinds the texture.
        /// </summary>
        void Draw()
        {
            // Draw list of surfaces
            if (currentTexture != null)
                currentTexture.BindTexture();

            foreach (var surf in renderObjects)
                surf.Draw();

            if (currentTexture != null)
                currentTexture.UnbindTexture();
        }

        /// <summary>
        /// Per-frame GL setup shared by on-screen and offscreen rendering. It clears color and
        /// depth, rebuilds the projection from the widget size if rasterize marked it dirty, loads
        /// the projection and world matrices, applies the back-face and depth-test settings,
        /// updates the enabled lights and finally turns fixed-function lighting off.
        /// </summary>
        void PrepareRendering()
        {
            //////////////////////////////////////////////////////////////////////////////////////
            #region Check for GL state changes
            GL.ClearColor(backgroundColor);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            if (viewportDirty)
            {
                UpdateViewport(glControl.Allocation.Width, glControl.Allocation.Height);

                viewportDirty = false;
            }

            // Update projection matrix
            GL.MatrixMode(MatrixMode.Projection);
            GL.LoadMatrix(ref projectionMtx);

            // Load world transform
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LoadMatrix(ref worldTransformMtx);

            GL.DepthFunc(DepthFunction.Less);

            if (drawBackFaces)
                GL.Disable(EnableCap.CullFace);
            else
                GL.Enable(EnableCap.CullFace);

            if (enableZBuffer)
                GL.Enable(EnableCap.DepthTest);
            else
                GL.Disable(EnableCap.DepthTest);

            if (_lights != null)
            {
                var lightPtr = _lights.raw_ptr<GLLight>();
                foreach (var light in lightPtr)
                    if (light.enabled)
                        light.Update();
            }

            // Disable lighting, since it doesn't work well with the renderer for vector objects
            GL.Disable(EnableCap.Lighting);
            #endregion
        }
        #endregion

        /// <summary>
        /// The GTK widget that represents this control: the vbox holding the toolbar and the GL
        /// container.
        /// </summary>
        public override Widget Widget
        {
            get { return vbox; }
        }

        /// <summary>
        /// ConnectBefore makes this run while the GL context still exists, so GL-backed resources
        /// can be freed. It removes the debug callback before freeing its handle, closes a
        /// recording through StopRecording, then disposes the 2D surface, texture, lights, render
        /// objects and buffer pool.
        /// </summary>
        [GLib.ConnectBefore]
        void glControl_Unrealized(object sender, EventArgs e)
        {
            glControl.MakeCurrent();

            if (debugProcHandle.IsAllocated)
            {
                OpenTK.Graphics.OpenGL.GL.DebugMessageCallback(null, IntPtr.Zero);
                debugProcHandle.Free();
            }

            if (recordingStream != (string)null)
                StopRecording();

            // Release all allocated resources
            if (drawingSurface2d != null)
            {
                drawingSurface2d.Dispose();
                drawingSurface2d = null;
            }

            if (currentTexture != null)
            {
                currentTexture.Release();
                currentTexture = null;
            }

            if (_lights != null)
            {
                _lights.Release();
                _lights = null;
            }

            clear();

            if (arrayBufferPool != null)
            {
                arrayBufferPool.Dispose();
                arrayBufferPool = null;
            }
        }

        /// <summary>
        /// Releases the three script events, then lets the base control finish disposal.
        /// </summary>
        public override void Dispose()
        {
            Utils.Utils.Release(ref on_mouse_down);
            Utils.Utils.Release(ref on_mouse_move);
            Utils.Utils.Release(ref on_mouse_up);

            base.Dispose();
        }

        /// <summary>
        /// Maps a point through the world and projection matrices to window pixels, using the
        /// viewport GL currently holds (x, y, width, height). y is flipped with 1 - ndcY so the
        /// origin is top-left, as in the overlay. Example: NDC (0,0) in an 800x600 viewport gives
        /// (400, 300).
        /// </summary>
        public Vector3 GetScreenCoordinates(Vector3 objectCoordinate)
        {
            var vec4 = new Vector4(objectCoordinate.X, objectCoordinate.Y, objectCoordinate.Z, 1);
            Vector4 viewport;
            GL.GetFloat(GetPName.Viewport, out viewport);

            var outPt1 = Vector4.Transform(vec4, worldTransformMtx);
            var outPt2 = Vector4.Transform(outPt1, projectionMtx);
            var ndcSpacePos = new Vector3(outPt2.X / outPt2.W, outPt2.Y / outPt2.W, outPt2.Z / outPt2.W);
            var windowSpacePos = new Vector3(viewport.Z / 2 * (1 + ndcSpacePos.X) + viewport.X, viewport.W / 2 * (1 - ndcSpacePos.Y) + viewport.Y, ndcSpacePos.Z);
            return windowSpacePos;
        }

        /// <summary>
        /// Draws text at a 3D point. The current modelview times the inverse world matrix gives the
        /// transform a render object added on top of the camera. The point is moved through it,
        /// projected to window pixels, and the text is drawn centered there in QFont's pixel space.
        /// The text caps are turned off again afterwards.
        /// </summary>
        public void PrintText(Vector3 pos, Color4 color, string text)
        {
            GL.Enable(EnableCap.Texture2D);
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Lighting);
            GL.Enable(EnableCap.ColorMaterial);

            // Transform back to object-local coordinates
            Matrix4 M;
            GL.GetFloat(GetPName.ModelviewMatrix, out M);
            M = Matrix4.Mult(M, Matrix4.Invert(worldTransformMtx));
            pos = Vector4.Transform(new Vector4(pos, 1), M).Xyz;

            var carPos = GetScreenCoordinates(pos);
            QuickFont.QFont.Begin();
            GL.Translate(carPos.X, carPos.Y, -carPos.Z);
            printer.Options.Colour = color;
            printer.Print(text, QFontAlignment.Centre, new Vector2(0, 0));
            QuickFont.QFont.End();

            GL.Disable(EnableCap.ColorMaterial);
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Texture2D);
        }

        #endregion

        /////////////////////////////////////////////////////////////////////////////////////////////////
        #region Private members
        System.Drawing.Rectangle viewport;
        bool updateViewport;
        bool viewportDirty;
        /// <summary>
        /// Set after each rendered frame and cleared by sync().
        /// </summary>
        private bool syncSignal = false;

        /// <summary>
        /// Held-key flags. HandleKeyEvent sets them and timer_Tick applies them on every tick.
        /// </summary>
        bool keyArrowLeftPressed = false;
        bool keyArrowRightPressed = false;
        bool keyArrowUpPressed = false;
        bool keyArrowDownPressed = false;

        bool keyPageDownPressed;
        bool keyPageUpPressed;
        bool keyZoomInPressed = false;
        bool keyZoomOutPressed = false;

        bool keyControlPressed = false;
        bool keyAltPressed = false;

        /// <summary>
        /// frameUpdate is a redraw request that timer_Tick consumes. frameRateChanged makes
        /// timer_Tick register a new timer.
        /// </summary>
        bool frameUpdate = false;
        bool suspendUpdates = false;
        bool frameRateChanged = false;

        private readonly VBox vbox;
        private readonly Gtk.Container container;

        readonly Toolbar toolbar;
        QFont printer;
        OpenTK.Graphics.Color4 backgroundColor;
        /// <summary>
        /// Keeps the debug callback delegate alive. It is allocated only when the callback was
        /// installed.
        /// </summary>
        GCHandle debugProcHandle;

        /// <summary>
        /// Recording state. The interpreter, stream and frame buffer exist only between
        /// StartRecording and StopRecording. frameId counts written frames.
        /// </summary>
        DirectInterpreter interpreter;
        QValue recordingStream;
        Matrix recordingFrameBuffer = null;
        long recordingTicksStart;
        int frameId;

        /// <summary>
        /// The texture bound around Draw, owned by this display and released when replaced or
        /// unrealized.
        /// </summary>
        GLTexture currentTexture;
        Matrix _lights;

        /// <summary>
        /// Public so render objects can draw 2D content and check the point size range read at
        /// initialization.
        /// </summary>
        public OpenGLDrawingSurface2D drawingSurface2d;
        public double minPointSize;
        public double maxPointSize;

        /// <summary>
        /// When true, glControl_Initialized installs the GL debug callback if the context is 4.3 or
        /// newer.
        /// </summary>
        bool enableGlErrorHandling = true;
        ArrayBufferPool arrayBufferPool = new ArrayBufferPool();

        /// <summary>
        /// Camera angles in degrees, used by UpdateWorldTransformMatrix.
        /// </summary>
        double pitchAngle = 0;
        double rollAngle = 0;
        double yawAngle = 0;

        /// <summary>
        /// logScale is the applied log2 zoom. newlogScale is the target that timer_Tick eases
        /// logScale toward.
        /// </summary>
        double logScale = 0;
        double newlogScale = 0;

        /// <summary>
        /// Public so other UI code can reuse the same actions in menus and toolbars.
        /// </summary>
        public readonly ToggleAction ShowToolbar;
        public readonly ToggleAction ShowCoordinates;
        public readonly Gtk.Action ResetCameraPosition;
        public readonly Gtk.Action RecordVideo;
        public readonly Gtk.Action RecordStop;
        public readonly Gtk.Action VideoQuality;
        public readonly ToggleAction AutoRotate;
        public readonly Gtk.Action SaveColorImage;
        public readonly Gtk.Action SaveDepthImage;
        public readonly RadioAction ToolPointer;
        public readonly RadioAction ToolRotate3D;
        public readonly ToggleAction Fullscreen;

        /// <summary>
        /// A list of renderable GL surfaces
        /// </summary>
        readonly List<IGLRenderObject> renderObjects = new List<IGLRenderObject>();

        /// <summary>
        /// Bit rates per level at 1024x768 and 25 fps: 50, 20, 5 and 0.5 million bits per second.
        /// </summary>
        enum VideoQualityLevels
        {
            Highest = 0, High = 1, Medium = 2, Low = 3
        }

        /// <summary>
        /// Matches the "High" menu item the constructor activates.
        /// </summary>
        VideoQualityLevels videoQuality = VideoQualityLevels.High;

        /// <summary>
        /// Fired with a MouseEvent holding the widget position, button and modifier state. Left
        /// presses are not sent while Rotate 3D is active.
        /// </summary>
        [QObject.MemberVisible]
        [Description("Event raised when the user clicks on a mouse button.")]
        public Quasar.Computations.Runtime.Event on_mouse_down = new Quasar.Computations.Runtime.Event();

        [QObject.MemberVisible]
        [Description("Event raised when the user is moving the mouse.")]
        public Quasar.Computations.Runtime.Event on_mouse_move = new Quasar.Computations.Runtime.Event();

        [QObject.MemberVisible]
        [Description("Event raised when the user releases a mouse button.")]
        public Quasar.Computations.Runtime.Event on_mouse_up = new Quasar.Computations.Runtime.Event();

        /// <summary>
        /// Field initializers run before the constructor body, so the toolbar code there can use
        /// these actions.
        /// </summary>
        public readonly Gtk.Action ZoomIn = new Gtk.Action("Zoom in", Mono.Unix.Catalog.GetString("Zoom in"), null, Gtk.Stock.ZoomIn);
        public readonly Gtk.Action ZoomOut = new Gtk.Action("Zoom out", Mono.Unix.Catalog.GetString("Zoom out"), null, Gtk.Stock.ZoomOut);
        public readonly Gtk.Action Zoom100 = new Gtk.Action("Zoom 1:1", Mono.Unix.Catalog.GetString("Zoom 1:1"), null, Gtk.Stock.Zoom100);

        /// <summary>
        /// The DateTime tick deadline set by UpdateSyncTicks. It starts at 0, so the first sync()
        /// returns after one loop iteration.
        /// </summary>
        long sync_ticks;

        /// <summary>
        /// Pool shared with render objects. glControl_Unrealized disposes it.
        /// </summary>
        internal ArrayBufferPool ArrayBufferPool
        {
            get { return arrayBufferPool; }
        }

        private readonly Gtk.GLWidget glControl;

        /// <summary>
        /// True only while rasterize runs its render action, so render objects can tell an
        /// offscreen pass from an on-screen one.
        /// </summary>
        internal bool FlipY
        {
            get;
            private set;
        }
        #endregion

        /// <summary>
        /// The GL extension list reported by the widget's context.
        /// </summary>
        public string Extensions
        {
            get { return glControl.Extensions; }
        }
    }
}
