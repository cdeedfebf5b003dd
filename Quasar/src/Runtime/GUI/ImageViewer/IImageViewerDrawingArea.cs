/*
 * Contract for a Gtk drawing area that renders a Matrix image. It exposes the underlying Widget
 * and its allocation, queues redraws, updates shader parameters, saves images and screenshots, and
 * renders into a Matrix. It also controls the rendering mode, slice and 3D angles, unprojects
 * points, and forwards Gtk input, size and frame-rendered events.
 */
using System;
using Gtk;
using Gdk;
using System.Drawing.Imaging;
using OpenTK;

using Quasar.Computations.Math;
using Quasar.GUI;

namespace Quasar.Runtime.GUI.ImageViewer
{
    public interface IImageViewerDrawingArea
    {
        Widget Widget { get; }
        void QueueDraw();
        void UpdateShaderParams();

        bool EnableAnimatedBrowsing { get; }

        void SaveToFile(string filename);
        void SaveToFile(string filename, ImageFormat format);
        void SaveScreenshot(string filename);
        void SaveScreenshot(string filename, ImageFormat format);

        Rectangle Allocation { get; }
        Quasar.Computations.Math.Matrix Image { get; set; }

        bool SupportsInterpolationMode(InterpolationModes mode);
        /// <summary>
        /// Writes into the dest Matrix supplied by the caller instead of returning a new one.
        /// </summary>
        void RenderToMatrix(Computations.Math.Matrix dest);

        RenderingModes RenderingMode { get; set; }

        int SliceIndex { get; set; }
        double Param3DTheta { get; set; }
        double Param3DPhi { get; set; }

        Vector3d UnprojectPoint(Vector3d point);

        event MotionNotifyEventHandler MotionNotifyEvent;
        event ButtonPressEventHandler ButtonPressEvent;
        event ButtonReleaseEventHandler ButtonReleaseEvent;
        event ScrollEventHandler ScrollEvent;

        event KeyPressEventHandler KeyPressEvent;
        event KeyReleaseEventHandler KeyReleaseEvent;

        event SizeAllocatedHandler SizeAllocated;
        event EventHandler OnFrameRendered;

        void GrabFocus();
    }
}
