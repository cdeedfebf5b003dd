/*
 * Holds the layer's drawing state and its ordered, lock-protected queue of rendering commands, and
 * replays that queue into OpenGL. Setter methods update a field and also queue a command, so a
 * state change takes effect at its place in the queue. Drawing methods queue
 * DrawPrimitiveFromMatrix commands with the matching OpenGL primitive mode. Draw walks the queue
 * under the same lock that Add and clear take, then resets matrix and fixed-function state in a
 * finally block. clear disposes every queued command and restores the default field values, and
 * DisposeOpenGLResources also deletes the voxel shader objects.
 */
using System;
using Quasar.Computations;
using Quasar.Computations.CUDA;
using Quasar.Computations.Math;
using Quasar.Runtime.GUI.Drawing;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Color = OpenTK.Graphics.Color4;

namespace Quasar.UI.OpenGL
{
    public partial class GL3dVectorLayer
    {
        #region QObjects

        /// <summary>
        /// Color at call time, copied into PrintText and DrawImageCmd; clear resets it to opaque
        /// black.
        /// </summary>
        private OpenTK.Graphics.Color4 currentColor;

        /// <summary>
        /// penWidth is also the stipple repeat factor that setpendashstyle captures; pointSize is
        /// scaled by the display zoom only at replay, in SetPointSizeCmd.
        /// </summary>
        private double penWidth = 1.0, pointSize = 1.0;
        private bool enableZBuffer;
        private bool enableLighting;
        /// <summary>
        /// Reference-counted; the layer holds one reference, and each command that receives it adds
        /// its own, so releasing it here never frees a texture a queued command still uses.
        /// </summary>
        private GLTexture currentTexture;
        /// <summary>
        /// Set by Add, clear and update, and cleared at the end of Draw.
        /// </summary>
        private bool hasUpdates;

        #endregion

        #region Properties

        /// <summary>
        /// Needed at replay and by resettransform, rasterize, PrintText and the voxel shader, so it
        /// must be set before any of these run.
        /// </summary>
        public GLDisplay display { get; set; }

        public bool HasUpdates { get { return hasUpdates; } }

        #endregion

        /// <summary>
        /// Field initializers run before this body, so cmdQueue already exists when clear locks it.
        /// </summary>
        public GL3dVectorLayer()
        {
            clear();
        }

        #region MATLAB methods

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.clear

Removes all rendering objects from this vector layer. Use this function
to update the content of a vector layer.

:function [] = qvectorlayer3d.clear()

")]
        public void clear()
        {
            // Same lock as Draw and Add, so the queue cannot be emptied while a replay is walking
            // it.
            lock (cmdQueue)
            {
                // Disposing each command releases the matrices, textures and GL buffers it holds
                // before the list drops it.
                foreach (RenderingCmd cmd in cmdQueue)
                    cmd.Dispose();

                cmdQueue.Clear();
            }

            if (currentTexture != null)
            {
                currentTexture.Release();
                currentTexture = null;
            }
            penWidth = 1.0;
            pointSize = 1.0;
            // The reset fields only affect values copied into later commands; no command is queued
            // for them.
            currentColor = new Color(0f, 0f, 0f, 1f);
            enableZBuffer = true;
            hasUpdates = true;
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("Enables/disables the z-buffer for rendering.")]
        public bool enable_zbuffer
        {
            get
            {
                return enableZBuffer;
            }
            set
            {
                enableZBuffer = value;
                // Queues a depth-test toggle, so commands before and after it in the queue can use
                // different z-buffer settings.
                Add(new EnableCmd(EnableCap.DepthTest, value));
            }
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.settexture

Sets the current texture used for filling operations (e.g. <qvectorlayer3d.fillquads>,
<qvectorlayer3d.fillpolygon>, <qvectorlayer3d.filltriangles>, <qvectorlayer3d.filltrianglefan>,
<qvectorlayer3d.filltrianglestrip>).

:function [] = qvectorlayer3d.settexture(tex : cube[??])

Parameters:
tex - the new texture to use for subsequent filling operations

Notes:
o For textures to be rendered, a user-defined vertex type with texture coordinates
will need to be defined.
o Use <qvectorlayer3d.unsettexture> to reset the texture after the filling operation.

")]
        public void settexture([QObject.ArgType("cube[??]")] Matrix texture)
        {
            // The previous texture is released, but commands that already hold it keep their own
            // references.
            if (currentTexture != null)
                currentTexture.Release();

            // Only commands created after this call pick up the new texture.
            currentTexture = new GLTexture(texture);


        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.unsettexture

Unsets the current texture for filling operations (resulting in untextured primitives in
subsequent filling operations). This function should be used after a filling operation, in
combination with <qvectorlayer3d.settexture>

:function [] qvectorlayer3d.unsettexture()

")]
        public void unsettexture()
        {
            // Later fill commands get a null texture and draw untextured.
            if (currentTexture != null)
            {
                currentTexture.Release();
                currentTexture = null;
            }
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.setcolor

Sets the current color of the pen for this vector layer. The pen affects
all drawing operations that are strokes or curves (e.g. <qvectorlayer3d.drawline>).

The color can be specified in three different formats:
* An (R,G,B)-vector with values between 0 and 1 (red=[1,0,0],green=[0,1,0],blue=[0,0,1])
* An (R,G,B,A)-vector with values between 0 and 1, which includes an alpha component.
* A string with a color name. For the list of colors, see
[Solid colors](http://www.c-sharpcorner.com/uploadfile/mahesh/wpf-solidcolorbrush/)

:function [] = qvectorlayer3d.setcolor(color)

Parameters:
color - the new color

")]
        public void setcolor(QValue color)
        {
            // The parsed color is kept for later text and image commands and also queued as a GL
            // color change.
            currentColor = Interface.ParseColor(color);
            Add(new GL3dVectorLayer.SetColor(currentColor));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.setpenwidth

Sets the current pen width for this vector layer. The pen affects
all drawing operations that are strokes or curves (e.g. <qvectorlayer3d.drawline>).
Use this function to draw thick lines.

:function [] = qvectorlayer3d.setpenwidth(penWidth : scalar)

Parameters:
penWidth - The new pen width, specified in pixels (default=1).

")]
        public void setpenwidth(double penWidth)
        {
            this.penWidth = penWidth;
            Add(new SetPenWidthCmd(penWidth));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.setpointsize

Sets the current point size. The point size affects
all point drawing operations (e.g. <qvectorlayer3d.drawpoint>, <qvectorlayer3d.drawpoints>).

:function [] = qvectorlayer3d.setpointsize(pointSize : scalar)

Parameters:
pointSize - The new point size, specified in pixels (default=1).

")]
        public void setpointsize(double pointSize)
        {
            this.pointSize = pointSize;
            Add(new SetPointSizeCmd(pointSize));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.setpendashstyle

Sets the current dash style for this vector layer. The pen affects
all drawing operations that are strokes or curves (e.g. <qvectorlayer3d.drawline>).
Different dashstyles are accepted: ""solid"" (default), ""dash"", ""dot"", ""dashdot"", ""dashdotdot""

:function [] = qvectorlayer3d.setpendashstyle(dashStyle : string)

Parameters:
dashStyle - the new dash style (default=""solid"")

")]
        public void setpendashstyle(string dashStyle)
        {
            // Parsing ignores case, so "dashdot" matches DashDot; an unknown name makes Enum.Parse
            // throw before anything is queued.
            DashStyles ds = (DashStyles)Enum.Parse(typeof(DashStyles), dashStyle, true);
            // The pen width current at this call becomes the stipple factor, so a later
            // setpenwidth does not change the factor of this dash style.
            Add(new SetPenDashStyle(ds, penWidth));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.drawline

Draws a line using the current color (see <qvectorlayer3d.setcolor>), the current pen
width (see <qvectorlayer3d.setpenwidth>) and the current pen dash style (see <qvectorlayer3d.setpendashstyle>).

:function [] = qvectorlayer3d.drawline(start : vec3, end : vec3)

Parameters:
start - (x,y,z)-coordinate of the start of the line
end - (x,y,z)-coordinate of the end of the line

Notes:
When rendering multiple lines, it is adviced to use the <qvectorlayer3d.drawlines> or <qvectorlayer3d.drawlinestrip> function, to improve performance.")]
        public void drawline([QObject.ArgType("vec3")] Matrix p1, [QObject.ArgType("vec3")] Matrix p2)
        {
            Vector3 v1 = Interface.ReadVector3(p1), v2 = Interface.ReadVector3(p2);
            // Queued as its own immediate-mode command with two vertices.
            Add(new DrawLine(v1, v2));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.drawlines

Draws N lines using the current color (see <qvectorlayer3d.setcolor>), the current pen
width (see <qvectorlayer3d.setpenwidth>) and the current pen dash style (see <qvectorlayer3d.setpendashstyle>).

:function [] = qvectorlayer3d.drawlines(p : cube)

Parameters:
p - a matrix of size N x 6 containing the coordinates of each of the points (x1 y1 z1 x2 y2 z2), where 
(x1,y1,z1) are the coordinates of the start point and where (x2,y2,z2) correspond to the end point.
")]
        public void drawlines([QObject.ArgType("cube[??]")] Matrix p)
        {
            // Consecutive triples form vertices and each pair of vertices forms one segment in
            // Lines mode.
            Add(new DrawPrimitiveFromMatrix(p, currentTexture, 3, BeginMode.Lines));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.drawlinestrip

Draws a line strip (a group of connected line segments) using the current color (see <qvectorlayer3d.setcolor>), the current pen
width (see <qvectorlayer3d.setpenwidth>) and the current pen dash style (see <qvectorlayer3d.setpendashstyle>).

:function [] = qvectorlayer3d.drawlinestrip(p : cube)

Parameters:
p - a matrix of size N x 3 containing the coordinates of each of the points.
")]
        public void drawlinestrip([QObject.ArgType("cube[??]")] Matrix p)
        {
            Add(new DrawPrimitiveFromMatrix(p, currentTexture, 3, BeginMode.LineStrip));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.filltriangles

Fills N triangles using the current color (see <qvectorlayer3d.setcolor>).
Each triplet of points is treated as an independent triangle.
:function [] = qvectorlayer3d.filltriangles(p : cube)

Parameters:
p - a matrix of size (3N) x 3 containing the coordinates of each of the points.
")]
        public void filltriangles([QObject.ArgType("cube[??]")] Matrix p)
        {
            // Every three vertices form one triangle; leftover vertices that do not fill a
            // triangle are ignored by OpenGL.
            Add(new DrawPrimitiveFromMatrix(p, currentTexture, 3, BeginMode.Triangles));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.fillindexedtriangles

Fills N triangles using the current color (see <qvectorlayer3d.setcolor>)
and using the specified set of indices.
Each triplet of indices corresponds to an independent triangle.
:function [] = qvectorlayer3d.fillindexedtriangles(points : cube, indices : cube[int])

Parameters:
points - a matrix of size M x 3 containing the coordinates of each of the points.
indices - a vector of length 3N, specifying the indices of the points.
")]
        public void fillindexedtriangles([QObject.ArgType("cube[??]")] Matrix points, [QObject.ArgType("cube[??]")] Matrix indices)
        {
            // Indices must be Int32, UInt32, Int16 or UInt16 elements, and the signed types are
            // read as unsigned, so every index must be non-negative and below the point count.
            Add(new DrawPrimitiveFromMatrix(points,indices, currentTexture, 3, BeginMode.Triangles));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.filltrianglestrip

Fills N triangles using the current color (see <qvectorlayer3d.setcolor>).
Each triangle is defined for each point presented after the two previous points.
:function [] = qvectorlayer3d.filltrianglestrip(p : cube)

Parameters:
p - a matrix of size (2+N) x 3 containing the coordinates of each of the points.
")]
        public void filltrianglestrip([QObject.ArgType("cube[??]")] Matrix p)
        {
            // After the first two vertices, each new vertex forms a triangle with the two before
            // it.
            Add(new DrawPrimitiveFromMatrix(p, currentTexture, 3, BeginMode.TriangleStrip));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.filltrianglefan

Fills N triangles using the current color (see <qvectorlayer3d.setcolor>).
Vertices 0, n-1 and n define a triangle.
:function [] = qvectorlayer3d.filltrianglefan(p : cube)

Parameters:
p - a matrix of size (2+N) x 3 containing the coordinates of each of the points.
")]
        public void filltrianglefan([QObject.ArgType("cube[??]")] Matrix p)
        {
            // Vertex 0 is shared by every triangle; for 5 vertices the triangles are (0,1,2),
            // (0,2,3) and (0,3,4).
            Add(new DrawPrimitiveFromMatrix(p, currentTexture, 3, BeginMode.TriangleFan));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.fillquads

Fills N quads using the current color (see <qvectorlayer3d.setcolor>).
:function [] = qvectorlayer3d.fillquads(p : cube, offset=0, count=numel(p))

Parameters:
p - a matrix of size (4N) x 3 containing the coordinates of each of the points.
offset - offset of the vertex to start drawing
count - number of vertices to draw")]
        public void fillquads(QValue[] args)
        {
            // Same argument rules as drawpoints, with Quads mode: each group of four vertices is
            // one quad.
            if (args.Length < 1 || args.Length > 3)
                throw new ArgumentException("qglvectorlayer3d.fillquads: invalid number of parameters!");

            if (args[0].type != QValue.Types.QVT_MATRIX && args[0].type != QValue.Types.QVT_CELLMATRIX)
                throw new ArgumentException("Invalid argument 'p'");

            Matrix coords = (Matrix)args[0];
            if (args.Length == 1)
                Add(new DrawPrimitiveFromMatrix(coords, currentTexture, 3, BeginMode.Quads));
            else
            {
                int coords_offset = args[1].ToInt32();
                // With no count, all elements from offset to the end are drawn, so offset should
                // be a multiple of 3 to start on a vertex.
                int coords_count = args.Length > 2 ? args[2].ToInt32() : Math2.LongToInt(coords.numel) - coords_offset;
                Add(new DrawPrimitiveFromMatrix(coords, coords_offset, coords_count, null, 0,0, currentTexture, 3, BeginMode.Quads));
            }
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Replays every queued command against this layer's display, in the order it was queued.
        /// </summary>
        public void Draw()
        {
            // Pushing first keeps the transforms recorded in the queue from leaking into whatever
            // renders after this layer.
            GL.PushMatrix();

            try
            {

                // Held for the whole replay so that Add or clear on another thread waits until it
                // finishes.
                lock (cmdQueue)
                {
                    foreach (RenderingCmd cmd in cmdQueue)
                        cmd.Draw(display);
                }
            }
            finally
            {
                // Runs even if a command throws, resetting line width, stipple, blending, point
                // size and lighting to the values the queue may have changed.
                GL.PopMatrix();
                GL.LineWidth(1);
                GL.Disable(EnableCap.LineStipple);
                GL.Disable(EnableCap.Blend);
                GL.PointSize(1);
                GL.Disable(EnableCap.Lighting);

                // Cleared after every replay, including one that failed.
                hasUpdates = false;
            }
        }

        #endregion

        #region Other methods

        /// <summary>
        /// The list also serves as the lock object for all queue access.
        /// </summary>
        private readonly List<RenderingCmd> cmdQueue = new List<RenderingCmd>();

        /// <summary>
        /// clear runs first so that each command deletes its own buffers. The shader objects and
        /// the program are then deleted and zeroed, so a later voxel draw would rebuild them. The
        /// GL calls need the layer's OpenGL context to be current.
        /// </summary>
        public void DisposeOpenGLResources()
        {
            clear();

            if (fillVoxelsFrag != 0)
            {
                GL.DeleteShader(fillVoxelsFrag);

                fillVoxelsFrag = 0;
            }

            if (fillVoxelsVert != 0)
            {
                GL.DeleteShader(fillVoxelsVert);

                fillVoxelsVert = 0;
            }

            if (fillVoxelsGeom != 0)
            {
                GL.DeleteShader(fillVoxelsGeom);

                fillVoxelsGeom = 0;
            }

            if (fillVoxelsShaderProgram != 0)
            {
                GL.DeleteProgram(fillVoxelsShaderProgram);

                fillVoxelsShaderProgram = 0;
            }

            base.Dispose();
        }

        /// <summary>
        /// Frees no OpenGL objects itself; those are freed only through DisposeOpenGLResources.
        /// </summary>
        public override void Dispose()
        {
            
            base.Dispose();
        }
        
        [QObject.MemberVisible]
        [System.ComponentModel.Description("Function: qvectorlayer.update\n\nMarks this vector layer for updating")]
        public void update()
        {
            // Sets the flag without queuing anything.
            hasUpdates = true;
        }

        /// <summary>
        /// Every queued command goes through here; the lock matches Draw and clear, and each
        /// addition sets the update flag.
        /// </summary>
        private void Add(RenderingCmd cmd)
        {
            lock (cmdQueue)
            {
                cmdQueue.Add(cmd);
            }

            hasUpdates = true;
        }

        #endregion
    }
}
