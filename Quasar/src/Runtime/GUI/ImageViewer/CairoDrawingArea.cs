using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using OpenTK;

using Gtk;
using Quasar.GUI;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Runtime.GUI.Drawing;

namespace Quasar.Runtime.GUI.ImageViewer
{
    /// <summary>
    /// Drawing area of the image viewer without OpenGL. The matrix is turned on the CPU into a
    /// Cairo image surface at image resolution (colour filter, colour map and gamma of the host;
    /// in 3D the rotated slice of the volume), which Cairo then pans and zooms like the textured
    /// quad of <see cref="GLDrawingArea"/>. Outline, vector layers, markers and their labels are
    /// drawn on top.
    /// </summary>
    public class CairoDrawingArea : Gtk.DrawingArea, IImageViewerDrawingArea
    {
        private Matrix image;
        private IImageViewerHost host;

        private RenderingModes renderingMode;
        private int sliceIndex;
        private double param3DTheta, param3DPhi;

        // The converted image and the settings it was made with; it is remade when they change.
        private Cairo.ImageSurface frame;
        private string frameKey;
        private string errorMsg;

        // Pan and zoom of the last frame (image or slice-quad pixels to screen), the counterpart
        // of GLDrawingArea's saved modelview.
        private OpenTK.Matrix4 modelTransform = OpenTK.Matrix4.Identity;

        public event EventHandler OnFrameRendered;

        public CairoDrawingArea(Matrix image, IImageViewerHost host)
        {
            this.host = host;
            this.Image = image;
            // Pointer, button, key and scroll events must be requested, or Gtk never delivers them.
            this.Events |= (Gdk.EventMask.PointerMotionMask | Gdk.EventMask.ButtonMotionMask | Gdk.EventMask.ButtonPressMask | Gdk.EventMask.ButtonReleaseMask | Gdk.EventMask.KeyPressMask | Gdk.EventMask.ScrollMask);
        }

        protected override bool OnExposeEvent(Gdk.EventExpose evnt)
        {
            using (Cairo.Context g = Gdk.CairoHelper.Create(evnt.Window))
                Render(g, Allocation.Width, Allocation.Height);
            if (OnFrameRendered != null)
                OnFrameRendered(this, EventArgs.Empty);
            return true;
        }

        protected override void OnDestroyed()
        {
            if (frame != null)
            {
                frame.Dispose();
                frame = null;
            }
            base.OnDestroyed();
        }

        /// <summary>
        /// Draws the view into a width x height area, with the same offsets as GLDrawingArea: an
        /// image narrower than the view is centred, a wider one is panned by the scroll position.
        /// </summary>
        private void Render(Cairo.Context g, int width, int height)
        {
            bool mode3D = renderingMode == RenderingModes.Mode3D;
            int maxDim = Math2.Max(image.dim1, image.dim2, image.dim3);
            // In 3D the slice is drawn on a square of the largest extent, so any rotation fits.
            int quadWidth = mode3D ? maxDim : image.dim2, quadHeight = mode3D ? maxDim : image.dim1;
            double zoom = host.InternalZoom;
            double imageWidth = quadWidth * zoom, imageHeight = quadHeight * zoom;
            double xOffset = width < imageWidth ? -host.HorizontalScrollPosition : Math.Floor((width - imageWidth) / 2);
            double yOffset = height < imageHeight ? -host.VerticalScrollPosition : Math.Floor((height - imageHeight) / 2);
            modelTransform = OpenTK.Matrix4.Mult(OpenTK.Matrix4.Scale((float)zoom, (float)zoom, 1f), OpenTK.Matrix4.CreateTranslation((float)xOffset, (float)yOffset, 0f));

            g.SetSourceRGB(0.25, 0.25, 0.25);
            g.Paint();
            UpdateFrame(quadWidth, quadHeight);

            g.Save();
            g.Translate(xOffset, yOffset);
            g.Scale(zoom, zoom);
            using (var pattern = new Cairo.SurfacePattern(frame))
            {
                pattern.Filter = host.InterpolationMode == InterpolationModes.Bilinear ? Cairo.Filter.Bilinear : Cairo.Filter.Nearest;
                g.SetSource(pattern);
                g.Rectangle(0, 0, quadWidth, quadHeight);
                g.Fill();
            }
            // Vector layers paint in image pixel coordinates under the same pan and zoom.
            using (var surface = new CairoDrawingSurface2D(g, width, height, false))
                foreach (VectorLayer layer in host.VectorLayers)
                    layer.Paint(surface, new Cairo.Rectangle(0, 0, image.dim2, image.dim1));
            g.Restore();

            g.LineWidth = 1;
            if (!mode3D)
            {
                g.SetSourceRGB(0, 0, 0);
                g.Rectangle(xOffset - 0.5, yOffset - 0.5, imageWidth + 1, imageHeight + 1);
                g.Stroke();
            }

            g.SelectFontFace("Sans", Cairo.FontSlant.Normal, Cairo.FontWeight.Normal);
            g.SetFontSize(13);
            if (errorMsg != null)
                DrawText(g, errorMsg, 4, 4, 1, 0.5, 0.5, true);
            foreach (MarkerPoint p in host.Points)
            {
                // Screen position of the pixel centre; in 2D the crosshair snaps to the centre of
                // the pixel the marker falls in.
                Vector3d pos = new Vector3d(p.position.X + 0.5, p.position.Y + 0.5, p.position.Z + 0.5);
                double posX = xOffset + pos.X * zoom, posY = yOffset + pos.Y * zoom;
                double crossX = xOffset + (Math.Floor(pos.X - 0.5) + 0.5) * zoom, crossY = yOffset + (Math.Floor(pos.Y - 0.5) + 0.5) * zoom;
                if (mode3D)
                {
                    pos = ProjectPoint(pos);
                    crossX = posX = pos.X;
                    crossY = posY = pos.Y;
                }

                // Each arm stops 10 screen pixels from the point and is clamped to the image.
                g.SetSourceRGB(1, 0, 0);
                g.MoveTo(xOffset, crossY); g.LineTo(Math.Max(xOffset, crossX - 10), crossY);
                g.MoveTo(crossX, yOffset); g.LineTo(crossX, Math.Max(yOffset, crossY - 10));
                g.MoveTo(Math.Min(crossX + 10, xOffset + imageWidth), crossY); g.LineTo(xOffset + imageWidth, crossY);
                g.MoveTo(crossX, Math.Min(crossY + 10, yOffset + imageHeight)); g.LineTo(crossX, yOffset + imageHeight);
                g.Stroke();

                // The labels follow the displayed plane, as in GLDrawingArea.
                string strX, strY;
                if (mode3D && Param3DPhi == 0.0 && Math.Abs(Param3DTheta) == 90) {
                    strX = p.position.Z.ToString("0");
                    strY = p.position.X.ToString("0");
                } else if (mode3D && Math.Abs(Param3DPhi) == 90 && Param3DTheta == 0.0) {
                    strX = p.position.Y.ToString("0");
                    strY = p.position.Z.ToString("0");
                } else if (mode3D) {
                    strX = p.position.X.ToString("0");
                    strY = p.position.Y.ToString("0");
                } else {
                    strX = p.position.Y.ToString("0");
                    strY = p.position.X.ToString("0");
                }
                DrawText(g, strX, 4 + Math.Max(xOffset, 0), posY, 1, 0.5, 0.5, true);
                DrawText(g, strY, posX, 4 + Math.Max(yOffset, 0), 1, 0.5, 0.5, true);
                DrawText(g, p.ValueString, posX, posY, 1, 1, 1, false);
            }
        }

        /// <summary>
        /// Draws text with its top-left corner at (x, y), optionally over a black drop shadow.
        /// </summary>
        private static void DrawText(Cairo.Context g, string text, double x, double y, double r, double gr, double b, bool shadow)
        {
            if (string.IsNullOrEmpty(text))
                return;
            double ascent = g.FontExtents.Ascent;
            if (shadow)
            {
                g.SetSourceRGB(0, 0, 0);
                g.MoveTo(x + 1, y + 1 + ascent);
                g.ShowText(text);
            }
            g.SetSourceRGB(r, gr, b);
            g.MoveTo(x, y + ascent);
            g.ShowText(text);
        }

        /// <summary>
        /// Remakes the image surface when the image or a display setting changed. Each pixel gets
        /// v * gain + offset per channel (the host's colour filter, integer types normalised by
        /// their maximum as in an OpenGL texture), clamped to [0, 1] and raised to the gamma. A
        /// colour map replaces the colour by interpolating its entries at the intensity.
        /// </summary>
        private void UpdateFrame(int width, int height)
        {
            Vector4 filter = host.CalculateColorFilter();
            Vector4[] colorMap = host.CalculateColorMap();
            double gamma = host.ManualGamma;
            string key = string.Join("|", filter, string.Join(";", colorMap), gamma, renderingMode, sliceIndex, param3DTheta, param3DPhi, width, height);
            if (frame != null && key == frameKey)
                return;
            if (frame != null)
                frame.Dispose();
            frame = new Cairo.ImageSurface(Cairo.Format.ARGB32, width, height);
            frameKey = key;
            errorMsg = null;

            bool mode3D = renderingMode == RenderingModes.Mode3D;
            // In 3D a 4th dimension holds the channels; in 2D the 3rd does.
            int channels = mode3D ? (image.numdims > 3 ? image.dims[3] : 1) : image.dim3;
            // The intensity for a colour map uses the common gain of the enabled channels (signed,
            // so inversion carries over).
            float gain = Math.Abs(filter.X) >= Math.Abs(filter.Y) ? (Math.Abs(filter.X) >= Math.Abs(filter.Z) ? filter.X : filter.Z) : (Math.Abs(filter.Y) >= Math.Abs(filter.Z) ? filter.Y : filter.Z);
            OpenTK.Matrix4 toVolume = QuadToVolume();
            Func<long, double> read;
            try
            {
                image.BeginRead();
                read = Reader(image.raw);
            }
            catch (Exception e)
            {
                // The error is shown in the view instead of being thrown out of the expose handler.
                errorMsg = e.Message;
                return;
            }

            unsafe
            {
                for (int y = 0; y < height; y++)
                {
                    uint* row = (uint*)((byte*)frame.DataPtr + y * frame.Stride);
                    for (int x = 0; x < width; x++)
                    {
                        long index;
                        if (mode3D)
                        {
                            // The pixel centre of the slice quad goes through the slice rotation
                            // into voxel coordinates; samples outside the volume stay transparent.
                            Vector4 u = Vector4.Transform(new Vector4(x + 0.5f, y + 0.5f, sliceIndex, 1f), toVolume);
                            int i = (int)Math.Floor(u.X + 1e-4), j = (int)Math.Floor(u.Y + 1e-4), k = (int)Math.Floor(u.Z + 1e-4);
                            if (i < 0 || j < 0 || k < 0 || i >= image.dim1 || j >= image.dim2 || k >= image.dim3)
                            {
                                row[x] = 0;
                                continue;
                            }
                            index = (((long)i * image.dim2 + j) * image.dim3 + k) * channels;
                        }
                        else
                            index = ((long)y * image.dim2 + x) * channels;

                        double v0 = read(index), v1 = channels >= 3 ? read(index + 1) : v0, v2 = channels >= 3 ? read(index + 2) : v0;
                        double r, g, b, a = channels == 4 && !mode3D ? Tone(read(index + 3), Math.Abs(gain), 0, 1) : 1;
                        if (colorMap.Length >= 2)
                        {
                            double t = Tone((v0 + v1 + v2) / 3, gain, filter.W, gamma) * (colorMap.Length - 1);
                            int m = Math.Min((int)t, colorMap.Length - 2);
                            double f = t - m;
                            r = filter.X != 0 ? colorMap[m].X * (1 - f) + colorMap[m + 1].X * f : 0;
                            g = filter.Y != 0 ? colorMap[m].Y * (1 - f) + colorMap[m + 1].Y * f : 0;
                            b = filter.Z != 0 ? colorMap[m].Z * (1 - f) + colorMap[m + 1].Z * f : 0;
                        }
                        else
                        {
                            r = Tone(v0, filter.X, filter.W, gamma);
                            g = Tone(v1, filter.Y, filter.W, gamma);
                            b = Tone(v2, filter.Z, filter.W, gamma);
                        }
                        // ARGB32 holds premultiplied colour in a native-endian 32-bit word.
                        row[x] = ((uint)(a * 255 + 0.5) << 24) | ((uint)(r * a * 255 + 0.5) << 16) | ((uint)(g * a * 255 + 0.5) << 8) | (uint)(b * a * 255 + 0.5);
                    }
                }
            }
            frame.MarkDirty();
        }

        private static double Tone(double v, float gain, float offset, double gamma)
        {
            v = v * gain + offset;
            v = v < 0 ? 0 : v > 1 ? 1 : v;
            return gamma == 1.0 ? v : Math.Pow(v, gamma);
        }

        /// <summary>
        /// Reads elements as doubles; integer types are normalised by their maximum.
        /// </summary>
        private static Func<long, double> Reader(Array raw)
        {
            switch (raw)
            {
                case double[] a: return i => a[i];
                case float[] a: return i => a[i];
                case byte[] a: return i => a[i] / 255.0;
                case sbyte[] a: return i => a[i] / 127.0;
                case ushort[] a: return i => a[i] / 65535.0;
                case short[] a: return i => a[i] / 32767.0;
                case uint[] a: return i => a[i] / 4294967295.0;
                case int[] a: return i => a[i] / 2147483647.0;
            }
            throw new NotSupportedException(string.Format("Data type ({0}) cannot be displayed!", raw.GetType().GetElementType().Name));
        }

        /// <summary>
        /// Maps slice-quad coordinates (x, y, slice index) to voxel coordinates (dim1, dim2, dim3)
        /// with the same rotation chain as GLDrawingArea's texture transform: centre the quad,
        /// rotate by Z, Y and X, then move to the volume centre plus half a voxel. In 2D the quad
        /// is the image itself.
        /// </summary>
        private OpenTK.Matrix4 QuadToVolume()
        {
            if (renderingMode != RenderingModes.Mode3D)
                return OpenTK.Matrix4.Identity;
            float half = 0.5f * Math2.Max(image.dim1, image.dim2, image.dim3);
            return OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateTranslation(-half, -half, -half),
                    OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateRotationZ(Math2.DegreesToRadians((float)(90d - param3DPhi + 2d * param3DTheta))),
                     OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateRotationY(-Math2.DegreesToRadians((float)param3DPhi)),
                      OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateRotationX(-Math2.DegreesToRadians((float)param3DTheta)),
                       OpenTK.Matrix4.CreateTranslation(0.5f * image.dim1 + 0.5f, 0.5f * image.dim2 + 0.5f, 0.5f * image.dim3 + 0.5f)))));
        }

        /// <summary>
        /// Voxel (or, in 2D, image) coordinates to screen coordinates of the last frame.
        /// </summary>
        public Vector3d ProjectPoint(Vector3d point)
        {
            Vector4 p = Vector4.Transform(new Vector4((float)point.X, (float)point.Y, (float)point.Z, 1f), OpenTK.Matrix4.Mult(OpenTK.Matrix4.Invert(QuadToVolume()), modelTransform));
            return new Vector3d(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Screen coordinates (z: the slice index) to voxel coordinates, clamped to valid indices;
        /// in 2D x runs along the columns and y along the rows.
        /// </summary>
        public Vector3d UnprojectPoint(Vector3d point)
        {
            Vector4 p = Vector4.Transform(new Vector4((float)point.X, (float)point.Y, (float)point.Z, 1f), OpenTK.Matrix4.Mult(OpenTK.Matrix4.Invert(modelTransform), QuadToVolume()));
            bool mode3D = renderingMode == RenderingModes.Mode3D;
            return new Vector3d(Clamp(p.X / p.W, mode3D ? image.dim1 : image.dim2), Clamp(p.Y / p.W, mode3D ? image.dim2 : image.dim1), Clamp(p.Z / p.W, image.dim3));
        }

        private static double Clamp(double v, int size)
        {
            return v < 0 ? 0 : v > size - 1 ? size - 1 : v;
        }

        /// <summary>
        /// Only nearest and bilinear: those are the filters Cairo scales with.
        /// </summary>
        public bool SupportsInterpolationMode(InterpolationModes mode)
        {
            return mode == InterpolationModes.Nearest || mode == InterpolationModes.Bilinear;
        }

        private Cairo.ImageSurface RenderToSurface(int width, int height)
        {
            var surface = new Cairo.ImageSurface(Cairo.Format.RGB24, width, height);
            using (var g = new Cairo.Context(surface))
                Render(g, width, height);
            surface.Flush();
            return surface;
        }

        /// <summary>
        /// Renders the view at dest's size (dim1 x dim2 x 3 bytes) as tightly packed RGB rows,
        /// bottom row first like GLDrawingArea's ReadPixels, which the viewer flips.
        /// </summary>
        public void RenderToMatrix(Matrix dest)
        {
            dest.BeginWrite();
            byte[] bytes = dest.raw_ptr<byte>();
            using (var surface = RenderToSurface(dest.dim2, dest.dim1))
            {
                byte[] row = new byte[surface.Stride];
                for (int y = 0; y < dest.dim1; y++)
                {
                    Marshal.Copy(surface.DataPtr + y * surface.Stride, row, 0, row.Length);
                    int o = (dest.dim1 - 1 - y) * 3 * dest.dim2;
                    for (int x = 0; x < dest.dim2; x++)
                    {
                        // RGB24 stores B, G, R, unused per pixel on little-endian machines.
                        bytes[o + 3 * x] = row[4 * x + 2];
                        bytes[o + 3 * x + 1] = row[4 * x + 1];
                        bytes[o + 3 * x + 2] = row[4 * x];
                    }
                }
            }
        }

        /// <summary>
        /// In 2D the processed image is saved at its native resolution. In 3D only the rendered
        /// view exists, so a screenshot is taken.
        /// </summary>
        public void SaveToFile(String filename)
        {
            if (this.renderingMode == RenderingModes.Mode2D) {
                Matrix img = host.ProcessImage();
                CoreLibrary.imwrite((QValue)filename, (QValue)img);
                img.Release();
            } else {
                SaveScreenshot(filename);
            }
        }

        public void SaveToFile(String filename, ImageFormat format)
        {
            if (this.renderingMode == RenderingModes.Mode2D) {
                Matrix img = host.ProcessImage();
                img.BeginRead();
                using (System.Drawing.Bitmap bmp = CoreLibrary.BitmapFromData(img.elemTypeId, img.raw, img.dims))
                {
                    bmp.Save(filename, format);
                }
                img.Release();
            } else {
                SaveScreenshot(filename, format);
            }
        }

        public void SaveScreenshot(String filename)
        {
            SaveScreenshot(filename, null);
        }

        /// <summary>
        /// Saves the view at the widget's current size; without a format, the file is saved with
        /// no format given.
        /// </summary>
        public void SaveScreenshot(String filename, ImageFormat format)
        {
            using (var surface = RenderToSurface(Allocation.Width, Allocation.Height))
            using (var bmp = new System.Drawing.Bitmap(surface.Width, surface.Height, surface.Stride, PixelFormat.Format32bppRgb, surface.DataPtr))
            {
                if (format == null)
                    bmp.Save(filename);
                else
                    bmp.Save(filename, format);
            }
        }

        public Gtk.Widget Widget { get { return this; } }

        /// <summary>
        /// Drops the converted image, so the next frame is made with the host's current settings.
        /// </summary>
        public void UpdateShaderParams() { this.frameKey = null; }

        /// <summary>
        /// Each frame is converted on the CPU, so the viewer sets zoom and view angles at once
        /// instead of animating them.
        /// </summary>
        public bool EnableAnimatedBrowsing { get { return false; } }

        public Matrix Image
        {
            get { return this.image; }
            set
            {
                // A remoting proxy's data is read through a local Matrix over its raw data.
                if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(value))
                {
                    value.BeginRead();
                    this.image = new Matrix(value.raw, value.elemMaxDims, value.dims);
                }
                else
                    this.image = value;
                this.frameKey = null;
                this.QueueDraw();
            }
        }

        public RenderingModes RenderingMode { get { return this.renderingMode; } set { this.renderingMode = value; this.QueueDraw(); } }
        public int SliceIndex { get { return this.sliceIndex; } set { this.sliceIndex = value; this.QueueDraw(); } }
        public double Param3DTheta { get { return this.param3DTheta; } set { this.param3DTheta = value; this.QueueDraw(); } }
        public double Param3DPhi { get { return this.param3DPhi; } set { this.param3DPhi = value; this.QueueDraw(); } }
    }
}
