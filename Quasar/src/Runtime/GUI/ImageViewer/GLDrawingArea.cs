/*
 * Shows a Matrix image in a GTK OpenGL widget and overlays marker points, their coordinate labels
 * and vector layers on it. In 2D the image is drawn as a rectangle texture; in 3D a square slice
 * is cut through a 3D texture, with the slice orientation set by two angles. A shader applies the
 * host's colour filter, colour map and gamma. The constructor hooks the GL lifecycle events,
 * OnInitialized builds the GL objects and uploads the image, and OnRenderFrame reads zoom, scroll
 * and colour settings from the host on every frame. ProjectPoint and UnprojectPoint map between
 * voxel and widget coordinates using the modelview captured by the last 3D frame.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

using Gdk;
using Gtk;
using GLib;
using Quasar.GUI;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Interfaces;
using Quasar.Runtime.GUI.Drawing;
using Quasar.Resources;

namespace Quasar.Runtime.GUI.ImageViewer
{
    /// <summary>
    /// The IImageViewerDrawingArea members at the end simply pass through to the matching
    /// Gtk.Widget members.
    /// </summary>
    public class GLDrawingArea : Gtk.GLWidget, IImageViewerDrawingArea
    {
        private UInt32 textureId;   //OpenGL texture handle
        private UInt32 bufferId;    //OpenGL pixel buffer object (used for transfering image data to the texture)
        /// <summary>
        /// Byte size of the pixel buffer currently allocated. The starting value of -1 never equals
        /// a computed size, so the first TransferImageData always creates the buffer.
        /// </summary>
        private long bufferSize = -1;

        /// <summary>
        /// Replaced through LoadShader, which disposes the previous program first.
        /// </summary>
        private Shader shader;

        /// <summary>
        /// Either the Matrix that was passed in, or a local Matrix built from it when it was a
        /// remoting proxy (see the Image setter).
        /// </summary>
        private Matrix image;
        /// <summary>
        /// Supplies every view setting read during a frame: zoom, scroll positions, interpolation
        /// mode, colour filter and map, gamma, marker points and vector layers.
        /// </summary>
        private IImageViewerHost host;

        /// <summary>
        /// Renders the marker labels. It is created in OnInitialized and disposed in
        /// OnShuttingDown.
        /// </summary>
        private QuickFont.QFont printer;

        private RenderingModes renderingMode;
        /// <summary>
        /// Passed as the third texture coordinate of the 3D slice quad. The 2D path ignores it.
        /// </summary>
        private int sliceIndex;

        /// <summary>
        /// The surface that vector layers paint onto. It is created once the GL context exists.
        /// </summary>
        private DrawingSurface2D glDrawingSurface;

        /// <summary>
        /// Recomputed on every 3D frame from the two angles and the image dimensions, then uploaded
        /// as the shader's transform3d.
        /// </summary>
        private OpenTK.Matrix4 textureTransform;
        /// <summary>
        /// The modelview (pan and zoom of the maxDim square) read back during the last 3D frame.
        /// GetForwardTransform builds on it, so projected points follow the most recently rendered
        /// view.
        /// </summary>
        private OpenTK.Matrix4 modelTransform;

        /// <summary>
        /// Set by the first OnRenderFrame. RenderToMatrix checks it so it never reads an empty
        /// framebuffer.
        /// </summary>
        private bool isRendered = false;
        /// <summary>
        /// Holds the message of an exception thrown while copying the image into the texture, so
        /// the exception does not escape the GL initialization or Image setter.
        /// </summary>
        private string errorMsg = null;
        /// <summary>
        /// Passed by ref to CopyToOpenGLTexture, so whatever it stores is kept across uploads. It
        /// is disposed at shutdown.
        /// </summary>
        private ICopyToOpenGLTextureData transferData;

        /// <summary>
        /// Raised at the end of each frame, after GL.Finish, so handlers see completed drawing.
        /// </summary>
        public event EventHandler OnFrameRendered;

        public GLDrawingArea(Matrix image, IImageViewerHost host)
            : base()
        {
            // bufferId is still 0 at this point, so the setter only stores the image. The first
            // upload happens in OnInitialized.
            this.Image = image;
            this.host = host;
            this.textureTransform = OpenTK.Matrix4.Identity;

            // A process-wide OpenTK setting. Contexts created after it share textures, buffers and
            // programs with one another.
            OpenTK.Graphics.GraphicsContext.ShareContexts = true;

            // Adds pointer, button, key and scroll events to the widget's mask, so the interface
            // events forwarded below are actually delivered.
            this.Events |= (Gdk.EventMask.PointerMotionMask | Gdk.EventMask.ButtonMotionMask | Gdk.EventMask.ButtonPressMask | Gdk.EventMask.KeyPressMask | Gdk.EventMask.ScrollMask);
            this.Initialized += new EventHandler(OnInitialized);
            this.ShuttingDown += new EventHandler(OnShuttingDown);
            this.RenderFrame += new EventHandler(OnRenderFrame);
        }

        /// <summary>
        /// Runs once the GL context exists. It builds the label font, the fixed GL state, the
        /// texture, the shader and the drawing surface, then uploads the current image.
        /// </summary>
        private void OnInitialized(object sender, EventArgs e)
        {
            var font = new System.Drawing.Font(FontFamily.GenericSansSerif, 10.0f);
            var config = new QuickFont.QFontBuilderConfiguration(true, true);
            config.ShadowConfig.GlyphMargin = 8;
            config.ForcePowerOfTwo = true;
            config.TextGenerationRenderHint = QuickFont.TextGenerationRenderHint.ClearTypeGridFit;
            config.GlyphMargin = 4;
            printer = new QuickFont.QFont(font, config);
            // Disables QuickFont's viewport transform for print positions.
            printer.Options.TransformToViewport = null;
            printer.Options.CharacterSpacing = 0.01f;
            printer.Options.DropShadowActive = true;
            // The System.Drawing font is disposed right after the QFont has been built from it.
            font.Dispose();

            GL.ShadeModel(ShadingModel.Smooth);
            GL.ClearColor(0.25f, 0.25f, 0.25f, 1.0f);
            GL.Disable(EnableCap.DepthTest);
            GL.Enable(EnableCap.Texture2D);
            GL.Disable(EnableCap.Lighting);

            // A single texture name is reused for every later upload. Only the pixel buffer is
            // reallocated.
            GL.GenTextures(1, out textureId);
            // Modulate multiplies texel colours by the current colour. This is why OnRenderFrame
            // sets white before drawing the image quad.
            GL.TexEnv(TextureEnvTarget.TextureEnv, TextureEnvParameter.TextureEnvMode, (int)TextureEnvMode.Modulate);

            // The shader is chosen from renderingMode only here, so RenderingMode must be set
            // before the widget initializes for the shader to match the texture target.
            String shaderCode = ResourceManager.GetText(typeof(GLDrawingArea), this.renderingMode == RenderingModes.Mode2D ? "Runtime.GUI.ImageViewer.ImageShader2D.glsl" : "Runtime.GUI.ImageViewer.ImageShader3D.glsl");
            LoadShader(shaderCode);

            glDrawingSurface = new OpenGLDrawingSurface2D(this);

            TransferImageData();
        }

        /// <summary>
        /// Needs the GL context to be current, since it disposes and creates GL program objects.
        /// </summary>
        public void LoadShader(String shaderCode)
        {
            if (this.shader != null)
                this.shader.Dispose();
            this.shader = OpenGLUtils.CreateShader(shaderCode);
        }

        /// <summary>
        /// Uploads the image into the texture through a pixel unpack buffer. 2D images use a
        /// rectangle texture and 3D images use a 3D texture.
        /// </summary>
        private void TransferImageData()
        {
            GL.ActiveTexture(TextureUnit.Texture0);
            
            long bufferSize = image.numel * image.ElemSize;
            // With float at 4 bytes, a 512×512 double image needs 262144 × 4 = 1,048,576 bytes of
            // buffer.
            if (image.elemTypeId == MatrixElemTypeId.Double) //OpenGL only supports floating-point textures, therefore we need to convert doubles to floats.
                bufferSize = image.numel * Marshal.SizeOf(typeof(float));
            // Rectangle textures are addressed in texel units rather than 0..1. That is why the 2D
            // quad in OnRenderFrame uses the image dimensions as texture coordinates.
            TextureTarget target = this.renderingMode == RenderingModes.Mode2D ? TextureTarget.TextureRectangle : TextureTarget.Texture3D;

            // The buffer is reallocated only when the byte size changes. Successive images of the
            // same size and element type reuse it.
            if (this.bufferSize != bufferSize) //Buffer sizes dont match, so we need to recreate the buffer
            {
                if (bufferId > 0)
                    GL.DeleteBuffers(1, ref bufferId);

                GL.GenBuffers(1, out this.bufferId);
                GL.BindBuffer(BufferTarget.PixelUnpackBuffer, bufferId);
                // Allocates storage without data (null pointer); the copy below fills it.
                GL.BufferData(BufferTarget.PixelUnpackBuffer, new IntPtr(bufferSize), IntPtr.Zero, BufferUsageHint.StreamCopy);
                this.bufferSize = bufferSize;
                // Unbinding matters because, while a buffer is bound to the unpack target, pixel
                // upload pointers are read as offsets into that buffer.
                GL.BindBuffer(BufferTarget.PixelUnpackBuffer, 0);
            }

            try
            {
                image.CopyToOpenGLTexture(target, bufferId, textureId, ref transferData);
            }
            catch (Exception e)
            {
                // A failed copy leaves the texture as it was and only records the message.
                this.errorMsg = e.Message;
            }
        }

        /// <summary>
        /// Frees every GL resource while the context is still current. Zeroing bufferId also stops
        /// the Image setter from attempting uploads afterwards.
        /// </summary>
        private void OnShuttingDown(object sender, EventArgs e)
        {
            if (this.transferData != null)
            {
                this.transferData.Dispose();
                this.transferData = null;
            }

            if (this.textureId > 0)
            {
                GL.DeleteTexture(textureId);
                this.textureId = 0;
            }

            if (this.bufferId > 0)
            {
                GL.DeleteBuffers(1, ref bufferId);
                this.bufferId = 0;
                this.bufferSize = 0;
            }

            if (this.printer != null)
            {
                this.printer.Dispose();
                this.printer = null;
            }

            if (this.shader != null)
            {
                this.shader.Dispose();
                this.shader = null;
            }

            if (glDrawingSurface != null)
            {
                this.glDrawingSurface.Dispose();
                this.glDrawingSurface = null;
            }
        }

        /// <summary>
        /// Draws one frame in this order: the image (2D rectangle or 3D slice), the 2D outline,
        /// vector layers, marker cross-hairs, then labels in widget pixels.
        /// </summary>
        private void OnRenderFrame(object sender, EventArgs e)
        {
            {
                this.isRendered = true;

                Gdk.Rectangle allocation = this.Allocation;

                double imageWidth, imageHeight;
                int maxDim = 0;
                // In 2D, screen width follows columns (dim2) and height follows rows (dim1). For
                // example, 100 rows × 200 columns at zoom 2 gives 400×200 pixels. In 3D the
                // largest dimension sets a square.
                switch (this.renderingMode)
                {
                    case RenderingModes.Mode2D:
                        imageWidth = image.dim2 * host.InternalZoom;
                        imageHeight = image.dim1 * host.InternalZoom;
                        break;
                    case RenderingModes.Mode3D:
                        maxDim = Math.Max(image.dim1, Math.Max(image.dim2, image.dim3));
                        imageWidth = maxDim * host.InternalZoom;
                        imageHeight = maxDim * host.InternalZoom;
                        break;
                    default:
                        throw new NotSupportedException();
                }
                // If the image is wider than the widget, the offset is the negated scroll
                // position; otherwise the image is centred. For example, a 600-pixel widget and a
                // 400-pixel image give an xOffset of 100.
                double xOffset = allocation.Width < imageWidth ? -host.HorizontalScrollPosition : Math.Floor((allocation.Width - imageWidth) / 2);
                double yOffset = allocation.Height < imageHeight ? -host.VerticalScrollPosition : Math.Floor((allocation.Height - imageHeight) / 2);
                // Because offsetMaxX − xOffset equals imageWidth, the scale factors below reduce
                // to InternalZoom in 2D.
                double offsetMaxX = xOffset + imageWidth;
                double offsetMaxY = yOffset + imageHeight;

                TextureMinFilter minFilter;
                TextureMagFilter magFilter;
                // Only Bilinear gets linear fixed-function filtering. Every other mode, including
                // the bicubic ones, samples with Nearest, and the mode number is also passed to
                // the shader.
                if (host.InterpolationMode == InterpolationModes.Bilinear)
                {
                    minFilter = TextureMinFilter.Linear;
                    magFilter = TextureMagFilter.Linear;
                }
                else
                {
                    minFilter = TextureMinFilter.Nearest;
                    magFilter = TextureMagFilter.Nearest;
                }

                Vector4 colorFilter = host.CalculateColorFilter();
                Vector4[] colorMap = host.CalculateColorMap();

                int width = this.Allocation.Width;
                int height = this.Allocation.Height;
                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadIdentity();
                // Top is 0 and bottom is height, so y grows downward like GTK pixel coordinates.
                GL.Ortho(0.0, width, height, 0.0, 0.0, 1.0);
                GL.Viewport(0, 0, width, height);

                GL.MatrixMode(MatrixMode.Modelview);
                GL.LoadIdentity();
                GL.Clear(ClearBufferMask.ColorBufferBit);

                GL.Color3(System.Drawing.Color.White);
                GL.ActiveTexture(TextureUnit.Texture0);

                switch (this.renderingMode)
                {
                    case RenderingModes.Mode2D:
                        {
                            GL.BindTexture(TextureTarget.TextureRectangle, textureId);
                            GL.TexParameter(TextureTarget.TextureRectangle, TextureParameterName.TextureMinFilter, (int)minFilter);
                            GL.TexParameter(TextureTarget.TextureRectangle, TextureParameterName.TextureMagFilter, (int)magFilter);

                            GL.Enable(EnableCap.TextureRectangle);

                            // Maps image pixel (column c, row r) to widget pixel (xOffset +
                            // c·zoom, yOffset + r·zoom).
                            GL.Translate(xOffset, yOffset, 0);
                            GL.Scale((offsetMaxX - xOffset) / image.dim2, (offsetMaxY - yOffset) / image.dim1, 1);
                            GL.UseProgram(shader.programId);
                            shader.SetValue("interpolationMode", (int)host.InterpolationMode);
                            shader.SetValue("colorFilter", colorFilter);
                            shader.SetValue("colorMap", colorMap.Length);
                            shader.SetValue("colorMapVals", colorMap);
                            shader.SetValue("gamma", (float)host.ManualGamma);

                            // coordOffset and coordScale repeat the translate and scale just
                            // applied to the modelview.
                            shader.SetValue("coordOffset", new Vector3((float)xOffset, (float)yOffset, 0.0f));
                            shader.SetValue("coordScale", new Vector3((float)((offsetMaxX - xOffset) / image.dim2), (float)((offsetMaxY - yOffset) / image.dim1), 0.0f));

                            // Vertices and texture coordinates are the same texel-unit corners,
                            // because rectangle textures use unnormalised coordinates.
                            GL.Begin(BeginMode.Quads);
                            GL.TexCoord2(0, 0); GL.Vertex2(0, 0);
                            GL.TexCoord2(image.dim2, 0); GL.Vertex2(image.dim2, 0);
                            GL.TexCoord2(image.dim2, image.dim1); GL.Vertex2(image.dim2, image.dim1);
                            GL.TexCoord2(0, image.dim1); GL.Vertex2(0, image.dim1);
                            GL.End();

                            GL.UseProgram(0);
                            GL.Disable(EnableCap.TextureRectangle);
                        }
                        break;
                    case RenderingModes.Mode3D:
                        {
                            GL.BindTexture(TextureTarget.Texture3D, textureId);
                            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMinFilter, (int)minFilter);
                            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMagFilter, (int)magFilter);
                            // With ClampToBorder on all three axes, rotated slice samples that
                            // fall outside the volume take the border colour instead of repeating
                            // edge texels.
                            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureBorderColor, new float[] { 64f, 64f, 64f, 0.0f });
                            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToBorder);
                            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToBorder);
                            GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapR, (int)TextureWrapMode.ClampToBorder);

                            GL.Enable(EnableCap.Texture3DExt);

                            GL.Translate(xOffset, yOffset, 0);
                            GL.Scale((offsetMaxX - xOffset) / maxDim, (offsetMaxY - yOffset) / maxDim, 1);
                            // The modelview is captured after pan and zoom, before any rotation.
                            // ProjectPoint and UnprojectPoint rely on this value.
                            GL.GetFloat(GetPName.ModelviewMatrix, out modelTransform);

                            // Swaps the x and z axes and leaves y and w unchanged.
                            OpenTK.Matrix4 flip = new OpenTK.Matrix4(0.0f, 0.0f, 1.0f, 0.0f,
                                                                     0.0f, 1.0f, 0.0f, 0.0f,
                                                                     1.0f, 0.0f, 0.0f, 0.0f,
                                                                     0.0f, 0.0f, 0.0f, 1.0f);

                            // For example, both angles at 0 give phi = 90; Param3DPhi = 30 and
                            // Param3DTheta = 10 give 90 − 30 + 20 = 80 degrees.
                            double phi = 90d - Param3DPhi + 2d * Param3DTheta;

                            // OpenTK multiplies row vectors, so the factors apply left to right.
                            // The point is centred on the maxDim square, rotated about Z by phi,
                            // about Y by −Param3DPhi and about X by −Param3DTheta, shifted by half
                            // of each dimension plus 0.5, scaled by 1/dim, and finally flipped.
                            textureTransform = OpenTK.Matrix4.Mult(OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateTranslation(-0.5f * maxDim, -0.5f * maxDim, -0.5f * maxDim),
                                           OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateRotationZ(Math2.DegreesToRadians((float)phi)),
                                            OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateRotationY(-Math2.DegreesToRadians((float)Param3DPhi)),
                                             OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateRotationX(-Math2.DegreesToRadians((float)Param3DTheta)),
                                              OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateTranslation(0.5f * image.dim1 + 0.5f, 0.5f * image.dim2 + 0.5f, 0.5f * image.dim3 + 0.5f),
                                               OpenTK.Matrix4.Scale(1.0f / image.dim1, 1.0f / image.dim2, 1.0f / image.dim3)))))), flip);

                            GL.UseProgram(shader.programId);
                            // Unlike the 2D branch, this branch ORs 8 into the interpolation mode
                            // before uploading it.
                            shader.SetValue("interpolationMode", (int)host.InterpolationMode | 8);
                            shader.SetValue("colorFilter", colorFilter);
                            shader.SetValue("colorMap", colorMap.Length);
                            shader.SetValue("colorMapVals", colorMap);
                            shader.SetValue("gamma", (float)host.ManualGamma);
                            shader.SetValue("transform3d", textureTransform);

                            // Texture coordinates use the same maxDim units as the vertices. The
                            // third component carries sliceIndex and the fourth is 1.
                            GL.Begin(BeginMode.Quads);
                            GL.TexCoord4(0, 0, sliceIndex, 1); GL.Vertex2(0, 0);
                            GL.TexCoord4(maxDim, 0, sliceIndex, 1); GL.Vertex2(maxDim, 0);
                            GL.TexCoord4(maxDim, maxDim, sliceIndex, 1); GL.Vertex2(maxDim, maxDim);
                            GL.TexCoord4(0, maxDim, sliceIndex, 1); GL.Vertex2(0, maxDim);
                            GL.End();

                            GL.UseProgram(0);
                            GL.Disable(EnableCap.Texture3DExt);
                        }
                        break;
                }

                //Outline of the image
                if (this.renderingMode != RenderingModes.Mode3D)
                {
                    GL.Color3(System.Drawing.Color.Black);
                    GL.Begin(BeginMode.LineLoop);
                    GL.Vertex2(0, 0);
                    GL.Vertex2(image.dim2, 0);
                    GL.Vertex2(image.dim2, image.dim1);
                    GL.Vertex2(0, image.dim1);
                    GL.End();
                }

                //Draw vector layers (using cairo with opengl surface)
                foreach (VectorLayer layer in (host.VectorLayers))
                {
                    // The bounds are always columns × rows. Layers paint under whatever modelview
                    // the image branch left in place.
                    layer.Paint(glDrawingSurface, new Cairo.Rectangle(0, 0, image.dim2, image.dim1));
                }

                //Set modelview matrix to pan image so that the top-left most corner is at position [0, 0].
                GL.MatrixMode(MatrixMode.Projection);
                GL.LoadIdentity();
                GL.Ortho(0.0, width, height, 0.0, 0.0, 1.0);

                GL.MatrixMode(MatrixMode.Modelview);
                GL.LoadIdentity();
                // This mapping matches the 2D image branch. In 3D it replaces the maxDim-based
                // scale, so markers and layers do not share one scale.
                GL.Translate(xOffset, yOffset, 0);
                GL.Scale((offsetMaxX - xOffset) / image.dim2, (offsetMaxY - yOffset) / image.dim1, 1);


                GL.Color3(System.Drawing.Color.Red);
                GL.Begin(BeginMode.Lines);
                // Keeps a gap of about 10 screen pixels around each point. At zoom 4 this is
                // ceil(2.5) = 3 image pixels (12 screen pixels); at zoom 0.5 it is 20 image
                // pixels.
                int markerSize = (int)Math.Ceiling(10 / host.InternalZoom);
                foreach (MarkerPoint p in host.Points)
                {
                    // Adding 0.5 moves the point to the centre of its pixel.
                    Vector3d pos = new Vector3d((float)p.position.X + 0.5f, (float)p.position.Y + 0.5f, (float)p.position.Z + 0.5f);
                    if (renderingMode == RenderingModes.Mode3D)
                    {
                        pos = ProjectPoint(pos);
                    }
                    else
                    {
                        // Snaps to a pixel centre. For example, X = 3.7 becomes 4.2, and
                        // floor(3.7) + 0.5 gives 3.5.
                        pos.X = Math.Floor(pos.X - 0.5) + 0.5;
                        pos.Y = Math.Floor(pos.Y - 0.5) + 0.5;
                    }
                    
                    // Each marker is four segments running from the image edges toward the point.
                    // They stop markerSize short of it and are clamped to the 0..dim range.
                    GL.Vertex2(0, pos.Y);
                    GL.Vertex2(Math.Max(0, pos.X - markerSize), pos.Y);

                    GL.Vertex2(pos.X, 0);
                    GL.Vertex2(pos.X, Math.Max(0, pos.Y - markerSize));

                    GL.Vertex2(Math.Min(pos.X + markerSize, image.dim2), pos.Y);
                    GL.Vertex2(image.dim2, pos.Y);

                    GL.Vertex2(pos.X, Math.Min(pos.Y + markerSize, image.dim1));
                    GL.Vertex2(pos.X, image.dim1);
                }
                GL.End();
                
                //Print text
                GL.MatrixMode(MatrixMode.Modelview);
                // Labels are placed in widget pixels, so the zoom and offset are applied by hand
                // below instead of through the modelview.
                GL.LoadIdentity();
                GL.Enable(EnableCap.Texture2D);
                GL.Disable(EnableCap.Blend);
                GL.Disable(EnableCap.Lighting);
                GL.Enable(EnableCap.ColorMaterial);
                GL.Disable(EnableCap.DepthTest);

                // To draw text with QuickFont, call the QFont.Begin method first...
                QuickFont.QFont.InvalidateViewport();
                QuickFont.QFont.Begin();
                foreach (MarkerPoint p in host.Points)
                {
                    Vector3d pos = new Vector3d((float)p.position.X + 0.5f, (float)p.position.Y + 0.5f, (float)p.position.Z + 0.5f);
                    float posX = (float)(xOffset + pos.X * host.InternalZoom);
                    float posY = (float)(yOffset + pos.Y * host.InternalZoom);
                    // In 3D the projected coordinates are used directly as label positions.
                    if (renderingMode == RenderingModes.Mode3D)
                    {
                        pos = ProjectPoint(pos);
                        posX = (float)(pos.X);
                        posY = (float)(pos.Y);
                    }

                    String strX, strY;
                    // strX is printed at the left margin on the point's row, and strY at the top
                    // margin in its column. For the two axis-aligned 3D views (Param3DPhi 0 with
                    // Param3DTheta ±90, and Param3DPhi ±90 with Param3DTheta 0), other coordinates
                    // are shown.
                    if (renderingMode == RenderingModes.Mode3D && Param3DPhi == 0.0 && Math.Abs(Param3DTheta) == 90) {
                        strX = p.position.Z.ToString("0");
                        strY = p.position.X.ToString("0");
                    } else if (renderingMode == RenderingModes.Mode3D && Math.Abs(Param3DPhi) == 90 && Param3DTheta == 0.0) {
                        strX = p.position.Y.ToString("0");
                        strY = p.position.Z.ToString("0");
                    } else if (renderingMode == RenderingModes.Mode3D) {
                        strX = p.position.X.ToString("0");
                        strY = p.position.Y.ToString("0");
                    } else {
                        strX = p.position.Y.ToString("0");
                        strY = p.position.X.ToString("0");
                    }

                    // The drop shadow is switched on for the labels of each point and off again
                    // after them.
                    printer.Options.DropShadowActive = true;
                    printer.Options.Colour = new Color4(1.0f, 0.5f, 0.5f, 1.0f);
                    // Adding 4 + max(offset, 0) keeps margin labels 4 pixels inside the image
                    // edge. They stay at the widget edge when the image is scrolled and its offset
                    // is negative.
                    printer.Print(strX, QuickFont.QFontAlignment.Left, new Vector2((float)(4 + Math.Max(xOffset, 0)), posY));
                    printer.Print(strY, QuickFont.QFontAlignment.Left, new Vector2(posX, (float)(4 + Math.Max(yOffset, 0))));

                    printer.Options.Colour = new Color4(1.0f, 1.0f, 1.0f, 1.0f);
                    printer.Print(p.ValueString, QuickFont.QFontAlignment.Left, new Vector2(posX, posY));
                    printer.Options.DropShadowActive = false;
                }
                QuickFont.QFont.End();


                GL.Disable(EnableCap.ColorMaterial);
                GL.Disable(EnableCap.Blend);
                GL.Disable(EnableCap.Texture2D);

                // Blocks until every queued GL command has finished, so listeners and
                // RenderToMatrix read a complete frame.
                GL.Finish();

                if (OnFrameRendered != null)
                    OnFrameRendered(this, e);
            }
        }


        /// <summary>
        /// Copies the framebuffer into dest as 8-bit RGB, dest.dim2 wide and dest.dim1 high,
        /// starting at GL's bottom-left origin.
        /// </summary>
        public void RenderToMatrix(Matrix dest) 
        {
            // The context must be current before rendering or reading pixels outside the
            // RenderFrame callback.
            this.MakeCurrent();

            if (!this.isRendered)
                OnRenderFrame(this, EventArgs.Empty);

            dest.BeginWrite();
            byte[] bytes = dest.raw_ptr<byte>();
            // Pinning stops the garbage collector from moving the array while GL writes into its
            // address.
            GCHandle pinnedArray = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            // An alignment of 1 packs each row as exactly dim2 × 3 bytes with no padding.
            // Afterwards the alignment goes back to GL's default of 4.
            GL.PixelStore(PixelStoreParameter.PackAlignment, 1);
            GL.ReadPixels(0, 0, dest.dim2, dest.dim1, OpenTK.Graphics.OpenGL.PixelFormat.Rgb, PixelType.UnsignedByte, pinnedArray.AddrOfPinnedObject());
            GL.PixelStore(PixelStoreParameter.PackAlignment, 4);
            pinnedArray.Free();
        }

        /// <summary>
        /// Accepts five modes. Bilinear uses linear texture filtering; the others are sampled with
        /// Nearest and passed to the shader.
        /// </summary>
        public bool SupportsInterpolationMode(InterpolationModes mode)
        {
            return mode == InterpolationModes.Nearest || mode == InterpolationModes.Bilinear || 
                   mode == InterpolationModes.Bicubic || mode == InterpolationModes.BicubicCatMullrom || 
                   mode == InterpolationModes.BicubicSpline;
        }

        /// <summary>
        /// Maps voxel coordinates to widget pixels. It inverts the slice rotation built in voxel
        /// units on a maxDim cube, prepends a shift that centres the real dimensions inside that
        /// cube, and appends the captured modelTransform. It only reflects a view once a 3D frame
        /// has been rendered.
        /// </summary>
        private OpenTK.Matrix4 GetForwardTransform()
        {
            int maxDim = Math2.Max(image.dim1, image.dim2, image.dim3);
            OpenTK.Matrix4 model = this.modelTransform;
            OpenTK.Matrix4 forward = OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateTranslation(-0.5f * maxDim, -0.5f * maxDim, -0.5f * maxDim),
                                OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateRotationZ(Math2.DegreesToRadians((float)(90d - Param3DPhi + 2d * Param3DTheta))),
                                 OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateRotationY(-Math2.DegreesToRadians((float)Param3DPhi)),
                                  OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateRotationX(-Math2.DegreesToRadians((float)Param3DTheta)),
                                     OpenTK.Matrix4.CreateTranslation(0.5f * maxDim + 0.5f, 0.5f * maxDim + 0.5f, 0.5f * maxDim + 0.5f)))));
            forward.Invert();

            // For example, with dims 64×128×32, maxDim is 128 and the shift is (32, 0, 48).
            OpenTK.Matrix4 offset = OpenTK.Matrix4.CreateTranslation((maxDim - image.dim1) * 0.5f,
                                                                     (maxDim - image.dim2) * 0.5f,
                                                                     (maxDim - image.dim3) * 0.5f);
            model = OpenTK.Matrix4.Mult(offset, OpenTK.Matrix4.Mult(forward, model));
            return model;
        }

        /// <summary>
        /// Inverts the forward transform to map widget coordinates back to voxel coordinates, then
        /// clamps each axis to 0..dim−1. For example, X = 70 with dim1 = 64 becomes 63.
        /// </summary>
        public Vector3d UnprojectPoint(Vector3d point) {
            OpenTK.Matrix4 model = GetForwardTransform();
            model.Invert();
            Vector4 xyz_t = Vector4.Transform(new Vector4((float)point.X, (float)point.Y, (float)point.Z, 1f), model);
            // The division by W is kept general, although every factor here is affine and leaves W
            // at 1.
            Vector3d coord =  new Vector3d(xyz_t.X / xyz_t.W, xyz_t.Y / xyz_t.W, xyz_t.Z / xyz_t.W);

            if (coord.X < 0) coord.X = 0;
            if (coord.Y < 0) coord.Y = 0;
            if (coord.Z < 0) coord.Z = 0;
            if (coord.X > image.dim1 - 1) coord.X = image.dim1 - 1;
            if (coord.Y > image.dim2 - 1) coord.Y = image.dim2 - 1;
            if (coord.Z > image.dim3 - 1) coord.Z = image.dim3 - 1;
            return coord;
        }

        /// <summary>
        /// Skips the W division; every matrix in the chain is affine, so W stays 1.
        /// </summary>
        public Vector3d ProjectPoint(Vector3d point) {
            OpenTK.Matrix4 model = GetForwardTransform();
            Vector4 xyz_t = Vector4.Transform(new Vector4((float)point.X, (float)point.Y, (float)point.Z, 1f), model);
            return new Vector3d(xyz_t.X, xyz_t.Y, xyz_t.Z);
        }

        /// <summary>
        /// In 2D, saves the host's processed image at full resolution, independent of zoom. In 3D,
        /// it saves a screenshot of the widget instead.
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

        public void SaveToFile(String filename, System.Drawing.Imaging.ImageFormat format)
        {
            if (this.renderingMode == RenderingModes.Mode2D) {
                Matrix img = host.ProcessImage();
                // Opens read access before raw is handed to BitmapFromData; Release afterwards
                // closes the processed image.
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
            // A null format lets Bitmap.Save pick the format itself.
            SaveScreenshot(filename, null);
        }

        public void SaveScreenshot(String filename, System.Drawing.Imaging.ImageFormat format)
        {
            System.Drawing.Bitmap wShot = new System.Drawing.Bitmap(this.Allocation.Width, this.Allocation.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                // Bgr matches GDI+ 24bpp byte order. GL's default pack alignment of 4 matches the
                // GDI+ rule of padding each row to 4 bytes.
                BitmapData wBmD = wShot.LockBits(new System.Drawing.Rectangle(0, 0, this.Allocation.Width, this.Allocation.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                IntPtr wHandle = wBmD.Scan0;
                OpenTK.Graphics.OpenGL.GL.ReadPixels(0, 0, wBmD.Stride / 3, this.Allocation.Height, OpenTK.Graphics.OpenGL.PixelFormat.Bgr, PixelType.UnsignedByte, wBmD.Scan0);

                byte[] bytes = new byte[wBmD.Stride];
                byte[] bytes2 = new byte[wBmD.Stride];
                // GL returns rows bottom-first, so row i is swapped with row Height−1−i. For a
                // height of 5 this swaps 0↔4 and 1↔3 and leaves row 2 in place.
                for (int i = 0; i < this.Allocation.Height / 2; ++i)
                {
                    Marshal.Copy(new IntPtr(wHandle.ToInt64() + i * bytes.Length), bytes, 0, bytes.Length);
                    Marshal.Copy(new IntPtr(wHandle.ToInt64() + (this.Allocation.Height - 1 - i) * bytes2.Length), bytes2, 0, bytes2.Length);

                    Marshal.Copy(bytes2, 0, new IntPtr(wHandle.ToInt64() + i * bytes2.Length), bytes2.Length);
                    Marshal.Copy(bytes, 0, new IntPtr(wHandle.ToInt64() + (this.Allocation.Height - 1 - i) * bytes.Length), bytes.Length);
                    
                }
                wShot.UnlockBits(wBmD);
                if (format == null)
                    wShot.Save(filename);
                else
                    wShot.Save(filename, format);
            }
            finally
            {
                if (wShot != null) wShot.Dispose();
            }
        }

        public Gtk.Widget Widget { get { return this; } }
        /// <summary>
        /// Left empty because all shader parameters are uploaded again on every frame.
        /// </summary>
        public void UpdateShaderParams() { }
        public bool EnableAnimatedBrowsing { get { return true; } }
        public Matrix Image
        {
            get { return this.image; }
            set
            {
                // A remoting proxy is replaced by a local Matrix constructed from its raw data and
                // dimensions, after BeginRead is called on the proxy.
                if (System.Runtime.Remoting.RemotingServices.IsTransparentProxy(value))
                {
                    value.BeginRead();
                    this.image = new Matrix(value.raw, value.elemMaxDims, value.dims);
                }
                else
                    this.image = value;

                // Uploads only between OnInitialized and OnShuttingDown, when a pixel buffer
                // exists. MakeCurrent is needed because this can run outside the GL callbacks.
                if (bufferId != 0)
                {
                    this.MakeCurrent();
                    TransferImageData();
                    this.QueueDraw();
                }
                

            }
        }
        
        /// <summary>
        /// Changing the mode neither redraws nor reloads the shader. The shader follows the mode
        /// only at initialization, and the texture target is chosen at the next upload.
        /// </summary>
        public RenderingModes RenderingMode { get { return this.renderingMode; } set { this.renderingMode = value; } }
        /// <summary>
        /// Unlike the angle properties, setting the slice index queues a redraw.
        /// </summary>
        public int SliceIndex { get { return this.sliceIndex; } set { this.sliceIndex = value; this.QueueDraw(); } }
        /// <summary>
        /// Both angles are in degrees. They are read on every 3D frame and by GetForwardTransform,
        /// and setting them does not queue a redraw.
        /// </summary>
        public double Param3DTheta { get; set; }
        public double Param3DPhi { get; set; }

        #region IImageViewerDrawingArea Members
        void IImageViewerDrawingArea.QueueDraw()
        {
            this.QueueDraw();
        }

        Gdk.Rectangle IImageViewerDrawingArea.Allocation
        {
            get { return this.Allocation; }
        }

        event MotionNotifyEventHandler IImageViewerDrawingArea.MotionNotifyEvent
        {
            add { this.MotionNotifyEvent += value; }
            remove { this.MotionNotifyEvent -= value; }
        }

        event ButtonPressEventHandler IImageViewerDrawingArea.ButtonPressEvent
        {
            add { this.ButtonPressEvent += value; }
            remove { this.ButtonPressEvent -= value; }
        }

        event ButtonReleaseEventHandler IImageViewerDrawingArea.ButtonReleaseEvent
        {
            add { this.ButtonReleaseEvent += value; }
            remove { this.ButtonReleaseEvent -= value; }
        }

        event ScrollEventHandler IImageViewerDrawingArea.ScrollEvent
        {
            add { this.ScrollEvent += value; }
            remove { this.ScrollEvent -= value; }
        }

        event KeyPressEventHandler IImageViewerDrawingArea.KeyPressEvent
        {
            add { this.KeyPressEvent += value; }
            remove { this.KeyPressEvent -= value; }
        }

        event KeyReleaseEventHandler IImageViewerDrawingArea.KeyReleaseEvent
        {
            add { this.KeyReleaseEvent += value; }
            remove { this.KeyReleaseEvent -= value; }
        }

        event SizeAllocatedHandler IImageViewerDrawingArea.SizeAllocated
        {
            add { this.SizeAllocated += value; }
            remove { this.SizeAllocated -= value; }
        }

        void IImageViewerDrawingArea.GrabFocus()
        {
            this.GrabFocus();
        }
        #endregion
    }
}
