/*
 * Draws a reference-counted VectorLayer into the current GL context as a 2D overlay sized to the
 * display widget. Draw installs a pixel-space orthographic projection, turns off texturing,
 * blending, lighting, depth testing and face culling, and paints the layer through the display's
 * 2D drawing surface. It then restores the matrices and those capabilities. The wrapper holds one
 * reference on the layer from construction and gives it back when its own count reaches zero.
 */
using Quasar.Runtime.GUI.Drawing;
using OpenTK.Graphics.OpenGL;
using Quasar.Computations;

namespace Quasar.UI.OpenGL
{
    /// <summary>
    /// Implements compatibility mode vector drawing in OpenGL
    /// </summary>
    internal sealed class GL2dVectorLayerWrapper: IGLRenderObject, IRefCountable
    {
        protected int refCount;
        protected bool hasUpdates;

        VectorLayer wrappedLayer;

        public GL2dVectorLayerWrapper(VectorLayer wrappedLayer)
        {
            refCount = 1;
            this.wrappedLayer = wrappedLayer;
            wrappedLayer.Addref();
        }

        public GLDisplay display { get; set; }

        public bool HasUpdates
        {
            get { return this.wrappedLayer != null ? wrappedLayer.HasUpdates : false; }
        }

        public void Draw()
        {
            // The widget's allocated size sets the orthographic extent, so one unit equals one
            // pixel.
            int width = display.Widget.Allocation.Width;
            int height = display.Widget.Allocation.Height;

            // Only capabilities that were on are switched off and later switched back on, which
            // leaves the caller's state as it was.
            bool texture2d = GL.IsEnabled(EnableCap.Texture2D);
            bool blend = GL.IsEnabled(EnableCap.Blend);
            bool lighting = GL.IsEnabled(EnableCap.Lighting);
            bool depth = GL.IsEnabled(EnableCap.DepthTest);
            bool cullFace = GL.IsEnabled(EnableCap.CullFace);

            try
            {
                GL.MatrixMode(MatrixMode.Projection);
                GL.PushMatrix();
                GL.LoadIdentity();

                // With FlipY, y runs up from the bottom edge; otherwise y = 0 is the top edge, so
                // on a 640x480 widget the point (0,480) is the bottom-left corner.
                if (display.FlipY)
                    GL.Ortho(0, width, 0, height, 0.0, 1.0);
                else
                    GL.Ortho(0, width, height, 0, 0.0, 1.0);
                GL.MatrixMode(MatrixMode.Modelview);
                GL.PushMatrix();
                GL.LoadIdentity();

                if (texture2d)
                    GL.Disable(EnableCap.Texture2D);
                if (blend)
                    GL.Disable(EnableCap.Blend);
                if (lighting)
                    GL.Disable(EnableCap.Lighting);
                if (depth)
                    GL.Disable(EnableCap.DepthTest);
                if (cullFace)
                    GL.Disable(EnableCap.CullFace);

                wrappedLayer.Paint(display.drawingSurface2d, new Cairo.Rectangle(0, 0, width, height));
            }
            finally
            {
                // Runs even if painting throws: pops modelview, then projection, matching the
                // pushes, and leaves modelview as the current mode.
                GL.MatrixMode(MatrixMode.Modelview);
                GL.PopMatrix();
                GL.MatrixMode(MatrixMode.Projection);
                GL.PopMatrix();
                GL.MatrixMode(MatrixMode.Modelview);
                if (texture2d)
                    GL.Enable(EnableCap.Texture2D);
                if (blend)
                    GL.Enable(EnableCap.Blend);
                if (lighting)
                    GL.Enable(EnableCap.Lighting);
                if (depth)
                    GL.Enable(EnableCap.DepthTest);
                if (cullFace)
                    GL.Enable(EnableCap.CullFace);
                hasUpdates = false;
            }
        }

        public void DisposeOpenGLResources()
        {
            this.wrappedLayer.DisposeOpenGLResources();
        }

        public void Dispose()
        {
            // Nulling the layer means repeated Dispose calls release it only once, and HasUpdates
            // then reports false.
            if (wrappedLayer != null)
            {
                wrappedLayer.Release();
                wrappedLayer = null;
            }
        }

        #region IRefCountable Members

        public void Addref()
        {
            refCount++;
        }

        public void Release()
        {
            // The count starts at 1 in the constructor, so one Release without a matching Addref
            // disposes the wrapper.
            if (--refCount <= 0)
                Dispose();
        }

        #endregion
    }
}
