/*
 * Turns script calls on the 3D vector layer into queued rendering commands that are added through
 * Add, so nothing reaches OpenGL until the layer's Draw replays the queue. Shape methods read vec3
 * matrices with Interface.ReadVector3 and work out rectangle corners from a center and two axes.
 * Transform methods build OpenTK Matrix4 values that multiply or replace the current OpenGL matrix
 * at replay time. Each command stores the current color and texture as they are at the time of the
 * call. The voxel path compiles and links a vertex, fragment and geometry shader from embedded
 * resources once per layer, and FillVoxelsFromMatrix binds that program when it draws.
 */
using System;
using System.IO;
using System.Text;
using Quasar.Computations;
using Quasar.Computations.CUDA;
using Quasar.Computations.Math;
using Quasar.Runtime.GUI.Drawing;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Color = OpenTK.Graphics.Color4;
using ShaderType = OpenTK.Graphics.OpenGL.ShaderType;
using ShaderParameter = OpenTK.Graphics.OpenGL.ShaderParameter;

namespace Quasar.UI.OpenGL
{
    public partial class GL3dVectorLayer
    {
        /// <summary>
        /// Reads an embedded resource from this class's assembly and returns its whole content as
        /// text; resourceName must be the full manifest name, namespace prefix included, as the
        /// shader loaders below pass it.
        /// </summary>
        public static string GetResourceText( string resourceName )
        {
            // GetManifestResourceStream returns null for an unknown name, and the StreamReader
            // constructor then throws, so a misspelled resource name fails here.
            var stream = typeof(GL3dVectorLayer).Assembly.GetManifestResourceStream(resourceName);
            StreamReader reader = new StreamReader( stream );

            return reader.ReadToEnd();
        }

        /// <summary>
        /// Compiles GLSL source into an existing shader object and throws with the driver's log if
        /// compilation fails, so a shader that will not compile never gets linked.
        /// </summary>
        public static void CompileShader( int shader, string source )
        {
            GL.ShaderSource(shader, source);
            GL.CompileShader(shader);

            string log;
            // The log is read before the status check so that the exception message can carry the
            // compiler's diagnostics.
            GL.GetShaderInfoLog(shader, out log);

            int status_code;
            GL.GetShader(shader, ShaderParameter.CompileStatus, out status_code);
            // A CompileStatus of 1 means GL_TRUE; any other value is treated as a failed compile.
            if (status_code != 1)
                throw new System.ApplicationException("Shader compilation error: \n" + log);
        }
        
        /// <summary>
        /// OpenGL object handles for the voxel shader program; 0 means not yet created.
        /// InitFillVoxelsShader uses the program handle as its lazy-init flag, and
        /// DisposeOpenGLResources deletes each object and sets it back to 0.
        /// </summary>
        int fillVoxelsShaderProgram = 0;
        int fillVoxelsVert = 0;
        int fillVoxelsFrag = 0;
        int fillVoxelsGeom = 0;
        /// <summary>
        /// Static, so once one layer has found the extension, every later layer in the process
        /// skips the extension-string search.
        /// </summary>
        private static bool geometryExtension = false;

        /// <summary>
        /// Returns the linked voxel shader program and builds it on the first call: it checks for
        /// the geometry shader extension, creates three shader objects, compiles each from its
        /// embedded GLSL resource, attaches them and links. Calls after a successful build return
        /// the cached handle with no GL work.
        /// </summary>
        internal int InitFillVoxelsShader()
        {
            if( fillVoxelsShaderProgram == 0 )
            {
                // display.Extensions is searched with Contains, so this is a substring test;
                // display must already be set before the first voxel draw.
                if( !geometryExtension && !display.Extensions.Contains("EXT_geometry_shader4"))
                    throw new System.ApplicationException("Your video card does not support EXT_geometry_shader4 OpenGL extension required to fill voxels.");

                geometryExtension = true;
                // The program and the shader objects are created before any source is compiled, so
                // their handles are assigned even if a later step throws.
                fillVoxelsShaderProgram = GL.CreateProgram();
                fillVoxelsVert = GL.CreateShader(ShaderType.VertexShader);
                fillVoxelsFrag = GL.CreateShader(ShaderType.FragmentShader);
                fillVoxelsGeom = GL.CreateShader(ShaderType.GeometryShaderExt);

                var shaderFragText = GetResourceText("Quasar.UI.OpenGL.Shaders.PointToCubeFrag.glsl");
                var shaderVertText = GetResourceText("Quasar.UI.OpenGL.Shaders.PointToCubeVert.glsl");
                var shaderGeomText =  GetResourceText("Quasar.UI.OpenGL.Shaders.PointToCubeGeom.glsl");

                // CompileShader throws on the first shader that fails, and the exception leaves
                // this method before linking.
                CompileShader(fillVoxelsFrag, shaderFragText);
                CompileShader(fillVoxelsVert, shaderVertText);
                CompileShader(fillVoxelsGeom, shaderGeomText);

                GL.AttachShader(fillVoxelsShaderProgram, fillVoxelsFrag);
                GL.AttachShader(fillVoxelsShaderProgram, fillVoxelsVert);
                GL.AttachShader(fillVoxelsShaderProgram, fillVoxelsGeom);

                // A geometry shader from EXT_geometry_shader4 is linked as a program stage like
                // the other two, with no separate setup call.
                GL.LinkProgram(fillVoxelsShaderProgram);

                int status;
                GL.GetProgram( fillVoxelsShaderProgram , ProgramParameter.LinkStatus , out status);
                // A LinkStatus of 0 means the link failed; the info log is then read for the
                // exception message.
                if (status == 0)
                {
                    string info;
                    GL.GetProgramInfoLog(fillVoxelsShaderProgram, out info);
                    // Some drivers return an empty log on failure, so a placeholder keeps the
                    // exception text from ending blank.
                    if (string.IsNullOrEmpty(info))
                        info = "[No error information was returned by glGetProgramInfoLog].";

                    throw new System.ApplicationException("Error while linking OpenGL shader: " + info);
                }
            }

            return fillVoxelsShaderProgram;
        }


        #region QObjects
        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.fillvoxels

Fills N cubic voxels using the current color (see <qvectorlayer3d.setcolor>).
The function uses a geometry shader to limit the amount of memory needed to transfer
cube triangles to the GPU

:function [] = qvectorlayer3d.fillvoxels(p : cube, offset=0, count=numel(p), shading=0.0)

Parameters:
p - a matrix of size N x 3 containing the coordinates of each of the points.
offset - offset of the vertex to start drawing
count - number of vertices to draw
shading - shading level used for rendering voxels (between 0 and 1).
")]
        public void fillvoxels(QValue[] args)
        {
            // Accepts one to four arguments; without count the rest of the matrix is drawn.
            if (args.Length < 1 || args.Length > 4)
                throw new ArgumentException("qglvectorlayer3d.fillvoxels: invalid number of parameters!");

            // p may be a plain or a cell matrix; offset, count and shading must each be scalars
            // when given.
            if (args[0].type != QValue.Types.QVT_MATRIX && args[0].type != QValue.Types.QVT_CELLMATRIX)
                throw new ArgumentException("Invalid argument 'p'");

            if (args.Length > 1 && args[1].type != QValue.Types.QVT_SCALAR)
                throw new ArgumentException("Invalid argument 'offset'");

            if (args.Length > 2 && args[2].type != QValue.Types.QVT_SCALAR)
                throw new ArgumentException("Invalid argument 'count'");

            if (args.Length > 3 && args[3].type != QValue.Types.QVT_SCALAR)
                throw new ArgumentException("Invalid argument 'shading'");

            // With one argument the whole matrix is drawn, and the shading field keeps its default
            // of 0.
            Matrix coords = (Matrix)args[0];

            if (args.Length == 1)
                Add(new FillVoxelsFromMatrix(this, coords,3));
            else
            {
                int coords_offset = args[1].ToInt32();
                // offset and count are element counts, not point counts. For 10 points (30
                // elements) and offset 6, count defaults to 24; the base draw turns these into
                // first vertex 6/3 = 2 and 24/3 = 8 vertices, which is points 2 to 9.
                int coords_count = args.Length > 2 ? args[2].ToInt32() : Math2.LongToInt(coords.numel) - coords_offset;
                // Shading is 0 when not given and is passed to the shader unchanged.
                float shading = args.Length < 4 ? 0f : args[3].ToFloat();

                // The texture argument is null, so voxels ignore the texture set with settexture.
                Add(new FillVoxelsFromMatrix(this, coords, coords_offset, coords_count, null, 0,0, 3, shading ));
            }
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.drawpolygon

Draws a single polygon of N points using the current color (see <qvectorlayer3d.setcolor>), the current pen
width (see <qvectorlayer3d.setpenwidth>) and the current pen dash style (see <qvectorlayer3d.setpendashstyle>).

:function [] = qvectorlayer3d.drawpolygon(p : cube)

Parameters:
p - a matrix of size N x 3 containing the coordinates of each of the points.
")]
        public void drawpolygon([QObject.ArgType("cube[??]")] Matrix p)
        {
            // LineLoop joins the last point back to the first, so the outline closes without
            // repeating the first row.
            Add(new DrawPrimitiveFromMatrix(p, currentTexture, 3, BeginMode.LineLoop)); 
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.fillpolygon

Fills a single convex polygon of N points using the current color (see <qvectorlayer3d.setcolor>).
:function [] = qvectorlayer3d.fillpolygon(p : cube)

Parameters:
p - a matrix of size N x 3 containing the coordinates of each of the points.
")]
        public void fillpolygon([QObject.ArgType("cube[??]")] Matrix p)
        {
            // Legacy Polygon mode fills the points as one polygon; the current texture is handed
            // over and the command takes its own reference to it.
            Add(new DrawPrimitiveFromMatrix(p, currentTexture, 3, BeginMode.Polygon)); 
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.drawpoint

Draws one single point using the current color (see <qvectorlayer3d.setcolor>).

:function [] = qvectorlayer3d.drawpoint(p : vec3)

Parameters:
p - (x,y,z)-coordinate of the point

Notes:
When rendering multiple points, it is adviced to use the <qvectorlayer3d.drawpoints> function, to improve performance.")]
        public void drawpoint([QObject.ArgType("vec3")] Matrix p) { Vector3 v = Interface.ReadVector3(p); Add(new DrawPrimitive(new Vector3[] { v }, BeginMode.Points)); }

        /// <summary>
        /// Same argument handling as fillvoxels without shading: offset and count are element
        /// counts, so with 3 components an offset of 9 starts at the fourth point.
        /// </summary>
        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.drawpoints

Draws N points using the current color (see <qvectorlayer3d.setcolor>).

:function [] = qvectorlayer3d.drawpoints(p : cube, offset=0, count=numel(p))

Parameters:
p - a matrix of size N x 3 containing the coordinates of each of the points.
offset - offset of the vertex to start drawing
count - number of vertices to draw")]
        public void drawpoints(QValue[] args)
        {
            // Accepts one to three arguments; without count the rest of the matrix is drawn.
            if (args.Length < 1 || args.Length > 3)
                throw new ArgumentException("qglvectorlayer3d.fillquads: invalid number of parameters!");

            // Only the argument count and the type of p are checked here; offset and count are
            // converted with ToInt32 whatever their type.
            if (args[0].type != QValue.Types.QVT_MATRIX && args[0].type != QValue.Types.QVT_CELLMATRIX)
                throw new ArgumentException("Invalid argument 'p'");

            Matrix coords = (Matrix)args[0];

            if( args.Length == 1 )
                Add(new DrawPrimitiveFromMatrix(coords,currentTexture,3, BeginMode.Points));
            else
            {
                int coords_offset = args[1].ToInt32();
                // With no count, all elements from offset to the end of the matrix are drawn.
                int coords_count = args.Length > 2 ? args[2].ToInt32() : Math2.LongToInt(coords.numel) - coords_offset;
                Add(new DrawPrimitiveFromMatrix(coords,  coords_offset, coords_count, null, 0,0, currentTexture, 3, BeginMode.Points));
            }
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.drawrect

Draws a rectangle using the current color (see <qvectorlayer3d.setcolor>).

:function [] = qvectorlayer3d.drawrect(ctr : vec3, dim1 : vec3, dim2 : vec3)

Parameters:
ctr - (x, y, z)-coordinate of the center of the rectangle
dim1 - vector of length 3 with the first axis of the rectangle (e.g. specifying its height)
dim2 - vector of length 3 with the second axis of the rectangle (e.g. specifying its width)

Notes:
The coordinates of the corner points of the rectangle are calculated as `ctr - 0.5*dim1 - 0.5*dim2`,`ctr + 0.5*dim1 - 0.5*dim2`, `ctr + 0.5*dim1 + 0.5*dim2`, `ctr - 0.5*dim1 + 0.5*dim2`.

Notes:
When rendering multiple rectangles, it is adviced to use the <qvectorlayer3d.drawlines> function, to improve performance.")]
        public void drawrect([QObject.ArgType("vec3")] Matrix ctr, [QObject.ArgType("vec3")] Matrix dim1, [QObject.ArgType("vec3")] Matrix dim2)
        {
            Vector3 vctr = Interface.ReadVector3(ctr), vdim1 = Interface.ReadVector3(dim1), vdim2 = Interface.ReadVector3(dim2);
            // Corners go around the rectangle in order. For ctr (0,0,0), dim1 (0,2,0) and dim2
            // (4,0,0): p1 (-2,-1,0), p2 (-2,1,0), p3 (2,1,0), p4 (2,-1,0), so LineLoop traces the
            // outline without crossing.
            Vector3 p1 = vctr - 0.5f * vdim1 - 0.5f * vdim2;
            Vector3 p2 = vctr + 0.5f * vdim1 - 0.5f * vdim2;
            Vector3 p3 = vctr + 0.5f * vdim1 + 0.5f * vdim2;
            Vector3 p4 = vctr - 0.5f * vdim1 + 0.5f * vdim2;

            Add(new DrawPrimitive(new Vector3[] { p1, p2, p3, p4 }, BeginMode.LineLoop));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.fillrect

Fills a rectangle using the current color (see <qvectorlayer3d.setcolor>).

:function [] = qvectorlayer3d.drawrect(ctr : vec3, dim1 : vec3, dim2 : vec3)

Parameters:
ctr - (x, y, z)-coordinate of the center of the rectangle
dim1 - vector of length 3 with the first axis of the rectangle (e.g. specifying its height)
dim2 - vector of length 3 with the second axis of the rectangle (e.g. specifying its width)

Notes:
The coordinates of the corner points of the rectangle are calculated as `ctr - 0.5*dim1 - 0.5*dim2`,`ctr + 0.5*dim1 - 0.5*dim2`, `ctr + 0.5*dim1 + 0.5*dim2`, `ctr - 0.5*dim1 + 0.5*dim2`.

")]
        public void fillrect([QObject.ArgType("vec3")] Matrix ctr, [QObject.ArgType("vec3")] Matrix dim1, [QObject.ArgType("vec3")] Matrix dim2)
        {
            Vector3 vctr = Interface.ReadVector3(ctr), vdim1 = Interface.ReadVector3(dim1), vdim2 = Interface.ReadVector3(dim2);
            // The corners are worked out exactly as in drawrect, and the order in which they go
            // around the rectangle is what lets Quads fill it as one convex quad.
            Vector3 p1 = vctr - 0.5f * vdim1 - 0.5f * vdim2;
            Vector3 p2 = vctr + 0.5f * vdim1 - 0.5f * vdim2;
            Vector3 p3 = vctr + 0.5f * vdim1 + 0.5f * vdim2;
            Vector3 p4 = vctr - 0.5f * vdim1 + 0.5f * vdim2;

            Add(new DrawPrimitive(new Vector3[] { p1, p2, p3, p4 }, BeginMode.Quads));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.drawimage

Draws a 2D image in 3D coordinates.

:function [] = qvectorlayer3d.drawimage(ctr : vec3, dim1 : vec3, dim2 : vec3, image : cube)

Parameters:
ctr - (x, y, z)-coordinate of the center of the image rectangle
dim1 - vector of length 3 with the first axis of the image rectangle (e.g. specifying its height)
dim2 - vector of length 3 with the second axis of the image rectangle (e.g. specifying its width)
image - the image to be drawn

Notes:
The coordinates of the corner points of the rectangle are calculated as `ctr - 0.5*dim1 - 0.5*dim2`,`ctr + 0.5*dim1 - 0.5*dim2`, `ctr + 0.5*dim1 + 0.5*dim2`, `ctr - 0.5*dim1 + 0.5*dim2`.

")]
        public void drawimage([QObject.ArgType("vec3")] Matrix ctr, [QObject.ArgType("vec3")] Matrix dim1, [QObject.ArgType("vec3")] Matrix dim2, [QObject.ArgType("cube")] Matrix img)
        {
            // The corners follow the same formula as drawrect; DrawImageCmd gives p1 to p4 the
            // texture coordinates (0,0), (1,0), (1,1) and (0,1).
            Vector3 vctr = Interface.ReadVector3(ctr), vdim1 = Interface.ReadVector3(dim1), vdim2 = Interface.ReadVector3(dim2);
            Vector3 p1 = vctr - 0.5f * vdim1 - 0.5f * vdim2;
            Vector3 p2 = vctr + 0.5f * vdim1 - 0.5f * vdim2;
            Vector3 p3 = vctr + 0.5f * vdim1 + 0.5f * vdim2;
            Vector3 p4 = vctr - 0.5f * vdim1 + 0.5f * vdim2;

            // A texture is built from the image matrix for this one command.
            GLTexture texture = new GLTexture(img);
            Add(new DrawImageCmd(new Vector3[] { p1, p2, p3, p4 }, currentColor, texture));
            // DrawImageCmd took its own reference in its constructor, so releasing here hands
            // ownership to the queued command, and clear frees the texture when it disposes that
            // command.
            texture.Release();
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.draw

Draws the specified object.")]
        public void draw([QObject.ArgType("object")] QObject obj)
        {
            // Only objects that implement IGLRenderObject can be queued; any other object is
            // rejected before anything is added.
            IGLRenderObject robj = obj as IGLRenderObject;
            if( robj == null )
                throw new ApplicationException("qvectorlayer3d.draw: object is not a render object");

            // DrawRenderObj adds a reference to the object and releases it on dispose, which keeps
            // the object alive while it is queued.
            Add(new DrawRenderObj(robj));
            hasUpdates = true;
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.drawbox

Draws an axis-aligned 3D box the current color (see <qvectorlayer3d.setcolor>).

:function [] = qvectorlayer3d.drawbox(p1 : vec3, p2 : vec3)

Parameters:
p1 - (x, y, z)-coordinate of the left-top-front corner of the box
p2 - (x, y, z)-coordinate of the right-bottom-back corner of the box
")]
        public void drawbox([QObject.ArgType("vec3")] Matrix p1, [QObject.ArgType("vec3")] Matrix p2)
        {
            // The two points are stored unchanged; DrawBox uses each coordinate of p1 and p2 as a
            // face plane, so the corners need not be ordered.
            Vector3 vp1 = Interface.ReadVector3(p1), vp2 = Interface.ReadVector3(p2);
            Add(new DrawBox(vp1, vp2));
            hasUpdates = true;
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.translatetransform

Shifts the current coordinate axes in the horizontal and vertical direction, by
performing a translation.

:function [] = qvectorlayer3d.translatetransform(translate : vec3)

Parameters:
translate - the (x,y,z)-coordinates of the translation vector

")]
        public void translatetransform([QObject.ArgType("vec3")] Matrix p1)
        {
            Vector3 vp1 = Interface.ReadVector3(p1);
            // At replay this multiplies the current GL matrix, so it affects every command queued
            // after it until a pop or reset.
            Add(new Transform(Matrix4.CreateTranslation(vp1),false));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.scaletransform

Scales the current coordinate axes by a constant.

:function [] = qvectorlayer3d.scaletransform(scale : vec3)

Parameters:
scale - magnification vector (components > 1 corresponds to magnification).

")]
        public void scaletransform([QObject.ArgType("vec3")] Matrix p1)
        {
            Vector3 vp1 = Interface.ReadVector3(p1);
            // Matrix4.Scale is applied per axis; a component of 1 leaves that axis unchanged.
            Add(new Transform(Matrix4.Scale(vp1), false));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.rotatetransform

Rotates the coordinate system by `angle`-degrees (clockwise) around a given vector.

:function [] = qvectorlayer3d.rotatetransform(axis : vec3, angle : scalar)

Parameters:
axis - a 3D unit vector of the rotation axis
angle - the angle used for the rotation (in degrees)

Notes:
a rotation around a given point (x,y,z) can be obtained by combining translations and a rotation:
:layer.translatetransform([x,y,z])
:layer.rotatetransform(axis,angle)
:layer.translatetransform(-[x,y,z])


")]
        public void rotatetransform([QObject.ArgType("vec3")] Matrix axis, double degrees)
        {
            Vector3 v_axis = Interface.ReadVector3(axis);
            // Degrees are converted to radians for CreateFromAxisAngle, for example 90 becomes
            // about 1.5708.
            Add(new Transform(Matrix4.CreateFromAxisAngle(v_axis, Math2.DegreesToRadians( (float)degrees) ),false));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.multiplytransform

Applies the specified 4x4 matrix transform.

:function [] = qvectorlayer3d.multiplytransform(tf : mat)

Parameters:
tf - a 4x4 transform matrix to apply (note: right multiplication is used)

")]
        public void multiplytransform([QObject.ArgType("mat")] Matrix tf)
        {
            // The script matrix is read into an OpenTK Matrix4 and multiplied into the current
            // matrix at replay, like the other transforms.
            Matrix4 mat = Interface.ReadMatrix4(tf);
            Add(new Transform(mat,false));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.pushtransform

Pushes a copy of the current transform matrix for this vector layer to the stack. This function is useful when applying
certain geometric transformations that need to be undone later (using the function <qvectorlayer3d.poptransform>.

:function [] = qvectorlayer3d.pushtransform()

")]
        public void pushtransform()
        {
            // Replayed as GL.PushMatrix; Draw also wraps the whole queue in its own push and pop,
            // so pushed matrices do not outlive one replay.
            Add(new TransformStackOperation(true));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.poptransform

Pops one transform matrix from the stack (pushed using <qvectorlayer3d.pushtransform>) and selects this matrix as the
current transform matrix.

:function [] = qvectorlayer3d.poptransform()

")]
        public void poptransform()
        {
            // Replayed as GL.PopMatrix, restoring the matrix saved by the matching pushtransform.
            Add(new TransformStackOperation(false));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.resettransform

Resets the current transform matrix (by replacing it with an identity matrix).

:function [] = qvectorlayer3d.resettransform()

")]
        public void resettransform()
        {
            // Stores the value display.WorldTransformMtx has now, Matrix4 being a struct, and
            // replays it with LoadMatrix, replacing rather than multiplying the current matrix.
            Add(new Transform(display.WorldTransformMtx,true));
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description(
@"Function: qvectorlayer3d.print

Prints text in 3D at the specified position, using the current color (see <qvectorlayer3d.setcolor>).

:function [] = qvectorlayer3d.print(position : vec3, ...)

Parameters:
position - the (x,y,z) of the position to start printing.")]
        public void print(params QValue[] vals)
        {
            // Unlike fillvoxels, the position must be a plain matrix; a cell matrix is rejected.
            if (vals.Length < 1 || vals[0].type != QValue.Types.QVT_MATRIX)
                throw new ArgumentException("(qvectorlayer3d.print) Expected: 3D Vector with the position!");

            Vector3 p = Interface.ReadVector3((Matrix)vals[0]);

            StringBuilder sb = new StringBuilder();
            for (int i = 1; i < vals.Length; i++)
            {
                // Void values are skipped so that they add no text.
                if (vals[i].type == QValue.Types.QVT_VOID)
                    continue;

                // Values that implement ISafeStringConvertible write themselves into the builder
                // with a limit of 256; the rest fall back to ToString.
                if (vals[i].value is ISafeStringConvertible)
                    ((ISafeStringConvertible)vals[i].value).PrintToStringBuilder(sb, 256);
                else
                    sb.Append(vals[i].ToString());
            }

            // The position, the color at call time and the joined text are stored; PrintText draws
            // through the layer's display at replay.
            Add(new PrintText(p, currentColor, sb.ToString(), this));
        }

        [QObject.MemberVisible(callOnMainThread = true)]
        [System.ComponentModel.Description(
@"Function: rasterize

Rasterizes the specified surface (to obtain a matrix).
:function [] = qvectorlayer3d.rasterize(color_img : cube, depth_img : cube)

Parameters:
color_img - the output color image
depth_img - the output depth image
")]
        public void rasterize(Matrix colorImg, Matrix depthImg)
        {
            // The display runs this layer's Draw as the rendering callback and fills the two
            // output matrices; the attribute routes the call to the main thread.
            display.rasterize(colorImg, depthImg, this.Draw);
        }

        [QObject.MemberVisible]
        [System.ComponentModel.Description("Enables or disables OpenGL lighting. Note: you can turn on/off lighting at any time in between different rendering commands")]
        public bool enable_lighting { get { return enableLighting;} set { enableLighting = value; Add(new EnableLighting(value)); } }

        #endregion
    }
}
