/*
 * Contracts for an image display control that shows a Matrix image. It covers zoom and scroll
 * state, interpolation, 3D view scale and angles, the slice index, a manual intensity range,
 * vector overlay layers, saving, screenshots and recording. It raises events for scrolling, 3D
 * view changes, point selection and Gtk key presses.
 */
using System;

using Quasar.Runtime.GUI.Drawing;

namespace Quasar.GUI
{
    public enum InterpolationModes
    {
        Nearest = 0,
        Bilinear = 1,
        Bicubic = 2,
        BicubicCatMullrom = 3,
        BicubicSpline = 4,
    }

    public interface IImageDisplay
    {
        float Zoom { get; set; }
        void ZoomFitToWindow();

        bool ShowToolbars { get; set; }
        bool ShowScrollbars { get; set; }
        System.Drawing.PointF ScrollPosition { get; set; }
        InterpolationModes InterpolationMode { get; set; }

        Quasar.Computations.Math.Matrix Image { get; set; }
        /// <summary>
        /// Returns the rendered view as a Matrix, separate from the source matrix held in Image.
        /// </summary>
        Quasar.Computations.Math.Matrix RasterizeView();

        void Save(string filename, System.Drawing.Imaging.ImageFormat format);
        void Save(string filename);
        void SaveScreenshot(string filename);

        long TicksLastUpdate { get; }
        System.Drawing.Rectangle ClientRectangle { get; }
        void Invalidate();

        bool Enable3DControl { get; set; }
        double Param3DScale { get; set; }
        double Param3DTheta { get; set; }
        double Param3DPhi { get; set; }
        int SliceIndex { get; set; }

        ImshowController Controller { get; }
        /// <summary>
        /// Takes a candidate Matrix and reports whether this display is compatible with it.
        /// </summary>
        bool IsCompatible(Quasar.Computations.Math.Matrix image);
        bool IsRealized { get; }

        void SetManualIntensityRange(double minValue, double maxValue);
        void AddVectorLayer(VectorLayer layer);
        void ClearVectorLayers();

        void StartRecording(string fileName);
        void StopRecording();
        void EnsureVisible();

        event EventHandler OnScrollChanged;
        event EventHandler On3DViewChanged;
        event EventHandler<SelectPointEventArgs> OnSelectPoint;
        event EventHandler<Gtk.KeyPressEventArgs> OnKeyPress;
        event EventHandler<Gtk.KeyReleaseEventArgs> OnKeyRelease;
    }
}
