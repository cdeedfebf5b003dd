/*
 * Defines the rendering commands that the 3D vector layer queues and replays. Each RenderingCmd
 * subclass stores its arguments when it is built, makes its OpenGL calls in Draw, and releases any
 * reference-counted matrices, textures or buffers in Dispose. Most commands use the fixed-function
 * API: Begin/End, the matrix stack and enable flags. DrawPrimitiveFromMatrix chooses one of four
 * paths: immediate mode for small plain arrays, GL buffers filled by CUDA device-to-device copies
 * for CUDA matrices, pinned host memory for other matrices, or buffers with a data-type adapter
 * for custom vertex types. Commands share state only through the GL context, so queue order
 * decides the color, transform and flags each draw sees.
 */
using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.Types;
using Quasar.Computations;
using Quasar.Computations.CUDA;
using Quasar.Computations.Math;
using Quasar.Computations.Interfaces;
using Quasar.Runtime.GUI.Drawing;
using Color = OpenTK.Graphics.Color4;
using Quasar.TypeSystem;

namespace Quasar.UI.OpenGL
{
    [QObject.ClassVisible("qvectorlayer3d")]
    [System.ComponentModel.Category("User interfaces")]
    [System.ComponentModel.Description("Represents a layer for 3D vector drawings (using OpenGL)")]
    public partial class GL3dVectorLayer : QObject, IGLRenderObject
    {
        /// <summary>
        /// Rendering commands
        /// </summary>
        protected abstract class RenderingCmd : IDisposable
        {
            /// <summary>
            /// Called by the layer's Draw while it holds the queue lock, once per replay; a command
            /// can therefore run many times.
            /// </summary>
            public abstract void Draw(GLDisplay display);

            protected RenderingCmd()
            { 
            }
            /// <summary>
            /// No-op by default; commands that hold references or GL objects override it.
            /// </summary>
            public virtual void Dispose()
            {
            }
        }

        /// <summary>
        /// Sets the GL current color and, for a translucent color, turns on blending; the setting
        /// affects every later command in the queue.
        /// </summary>
        protected class SetColor : RenderingCmd
        {
            public Color color;
            public SetColor(Color color)
            {
                this.color = color;
            }
            public override void Draw(GLDisplay display)
            {
                GL.Color4(this.color);

                // Alpha below 1 uses standard alpha blending: with A = 0.5 the result is half the
                // new color plus half the color already in the framebuffer.
                if (this.color.A < 1f)
                {
                    GL.Enable(EnableCap.Blend);

                    // The Gequal 0 alpha test passes every fragment whose alpha is at least 0, so
                    // enabling it does not discard ordinary fragments.
                    GL.AlphaFunc(AlphaFunction.Gequal, 0f);
                    GL.Enable(EnableCap.AlphaTest);
                    GL.BlendFunc(BlendingFactorSrc.SrcAlpha,BlendingFactorDest.OneMinusSrcAlpha);
                    GL.BlendEquation(BlendEquationMode.FuncAdd);
                }
                else
                {
                    // An opaque color turns blending and the alpha test off again, undoing an
                    // earlier translucent SetColor.
                    GL.Disable(EnableCap.Blend);
                    GL.Disable(EnableCap.AlphaTest);
                }
            }
        }
        protected class SetPenWidthCmd : RenderingCmd
        {
            /// <summary>
            /// Stored as double and narrowed to float for glLineWidth.
            /// </summary>
            double penWidth;
            public SetPenWidthCmd(double penWidth)
            {
                this.penWidth = penWidth;
            }
            public override void Draw(GLDisplay display)
            {
                GL.LineWidth((float)penWidth);
            }
        }
        /// <summary>
        /// Sets line stippling for the given dash style. The repeat factor is the pen width
        /// captured when the command was built, truncated to int: a width of 2.7 gives factor 2, so
        /// each bit of the 16-bit pattern covers 2 pixels.
        /// </summary>
        protected class SetPenDashStyle : RenderingCmd
        {
            DashStyles penDashStyle;
            double penWidth;
            public SetPenDashStyle(DashStyles penDashStyle, double penWidth)
            {
                this.penDashStyle = penDashStyle;
                this.penWidth = penWidth;
            }
            public override void Draw(GLDisplay display)
            {
                // A value that matches none of these cases leaves the stipple state as it was.
                switch (penDashStyle)
                {
                    // Solid restores a full pattern with factor 1 before disabling stippling, so a
                    // later enable does not bring back an old dash.
                    case DashStyles.Solid:
                        GL.LineStipple(1, 0xFFFF);
                        GL.Disable(EnableCap.LineStipple);
                        break;
                    case DashStyles.Dash:
                        GL.LineStipple((int)penWidth, 0xCCCC);
                        GL.Enable(EnableCap.LineStipple);
                        break;
                    case DashStyles.Dot:
                        GL.LineStipple((int)penWidth, 0x5555);
                        GL.Enable(EnableCap.LineStipple);
                        break;
                    case DashStyles.DashDot:
                        GL.LineStipple((int)penWidth, 0x5F5F);
                        GL.Enable(EnableCap.LineStipple);
                        break;
                    case DashStyles.DashDotDot:
                        GL.LineStipple((int)penWidth, 0x5757);
                        GL.Enable(EnableCap.LineStipple);
                        break;
                }
            }
        }
        protected class SetPointSizeCmd : RenderingCmd
        {
            double pointSize;
            public SetPointSizeCmd(double pointSize)
            {
                this.pointSize = pointSize;
            }
            /// <summary>
            /// Scales by the zoom current at replay, then clamps into the display's range. With
            /// size 3, zoom 2, min 1 and max 10 the size is 6; with zoom 5, 15 is clamped to 10.
            /// Max runs last, so min wins if the two bounds cross.
            /// </summary>
            public override void Draw(GLDisplay display)
            {
                double sizef = pointSize * display.zoom;
                sizef = Math.Min(sizef, display.maxPointSize);
                sizef = Math.Max(sizef, display.minPointSize);
                GL.PointSize((float)sizef);
               
            }
        }
        /// <summary>
        /// Draws one segment in immediate mode from two stored points.
        /// </summary>
        protected class DrawLine : RenderingCmd
        {
            public Vector3 p1, p2;
            public DrawLine(Vector3 p1, Vector3 p2)
            {
                this.p1 = p1;
                this.p2 = p2;
            }
            public override void Draw(GLDisplay display)
            {
                GL.Begin(BeginMode.Lines);
                GL.Vertex3(p1);
                GL.Vertex3(p2);
                GL.End();
            }
        }
        /// <summary>
        /// Draws any BeginMode from a stored vertex array in immediate mode; the array is kept by
        /// reference.
        /// </summary>
        protected class DrawPrimitive : RenderingCmd
        {
            public Vector3[] v;
            public BeginMode mode;

            public DrawPrimitive(Vector3[] v, BeginMode mode)
            {
                this.v = v;
                this.mode = mode;
            }

            public override void Draw(GLDisplay display)
            {
                GL.Begin(mode);
                foreach (Vector3 vi in v)
                {
                    GL.Vertex3(vi);
                }
                GL.End();
            }
        }
        /// <summary>
        /// Draws a matrix of vertex data in a given primitive mode. num_comp is the number of
        /// components per vertex for numeric matrices, and coords_offset and coords_count are
        /// element counts: with 3 components, offset 6 means vertex 2. The command holds references
        /// on the matrices and the texture and keeps any GL buffers it allocates until Dispose.
        /// </summary>
        protected class DrawPrimitiveFromMatrix : RenderingCmd
        {
            protected Matrix coords,indices;
            protected GLTexture texture;
            protected BeginMode mode;
            protected int num_comp;
            /// <summary>
            /// 0 until the first transfer allocates them; the buffers are then reused and refilled
            /// on every Draw.
            /// </summary>
            protected uint vertexBuffer, indexBuffer;
            /// <summary>
            /// True for Int32, Single and Double matrices, which take the numeric array paths; any
            /// other element type is drawn as a custom vertex structure.
            /// </summary>
            protected bool primitiveVertexType;
            protected long coords_offset, coords_count, index_offset, index_count;
            protected CUGraphicsResource vertexGraphicsResource, indexGraphicsResource;

            /// <summary>
            /// Taken from the display on the first Draw; Dispose returns the vertex buffer to the
            /// pool only when this was set.
            /// </summary>
            ArrayBufferPool arrayBufferPool;

            private const int id_vertex = 0;
            private const int id_normal = 1;
            private const int id_color = 2;
            private const int id_texture = 3;
            private const int id_pointsize = 4;

            /// <summary>
            /// True uses client-state vertex arrays; false feeds generic attribute 0 for shader
            /// programs, as the voxel subclass needs.
            /// </summary>
            protected bool useLegacyGL = true;

            /// <summary>
            /// Adds references to coords and to any texture so that they stay alive while the
            /// command is queued. The range defaults to the whole matrix; indices is still null
            /// here, so index_count starts at 0 and the indexed constructor sets it afterwards.
            /// </summary>
            public DrawPrimitiveFromMatrix( Matrix coords, GLTexture texture, int num_comp, BeginMode mode)
            {
                this.coords = coords;
                this.coords.Addref();
                this.texture = texture;
                if( texture != null )
                    texture.Addref();
                this.mode = mode;
                this.num_comp = num_comp;
                coords_offset = 0;
                coords_count = coords.numel;
                index_offset = 0;
                index_count = indices == null ? 0 : indices.numel;
                primitiveVertexType = coords.elemTypeId == MatrixElemTypeId.Int32 ||
                                      coords.elemTypeId == MatrixElemTypeId.Single ||
                                      coords.elemTypeId == MatrixElemTypeId.Double;
            }
            /// <summary>
            /// Builds an indexed draw over the full index range and adds a reference to the index
            /// matrix.
            /// </summary>
            public DrawPrimitiveFromMatrix(Matrix coords, Matrix indices, GLTexture texture, int num_comp, BeginMode mode)
                :this(coords,texture,num_comp,mode)
            {
                this.indices = indices;
                index_count = indices == null ? 0 : indices.numel;
                if( indices != null )
                    indices.Addref();
            }
            /// <summary>
            /// Replaces the default ranges with explicit ones after the chained constructors have
            /// run; all four values are element counts.
            /// </summary>
            public DrawPrimitiveFromMatrix(Matrix coords, int coords_offset, int coords_count, Matrix indices, int index_offset, int index_count, GLTexture texture, int num_comp, BeginMode mode)
                : this(coords,indices, texture, num_comp, mode)
            {
                this.coords_offset = (long)coords_offset;
                this.coords_count = (long)coords_count;
                this.index_offset = (long)index_offset;
                this.index_count = (long)index_count;
            }
           

            private bool HasIndexBuffer
            {
                get { return indices != null; }
            }

            public override void Draw(GLDisplay display)
            {
                // The texture is uploaded and bound before any vertices are sent and is unbound at
                // the end of Draw.
                if (texture != null)
                {
                    texture.TransferData();
                    texture.BindTexture();
                }

                if (arrayBufferPool == null)
                    arrayBufferPool = display.ArrayBufferPool;

                if (primitiveVertexType)
                {
                    // for small arrays without indices we use legacy gl
                    if (coords.numel < num_comp * 256 && !HasIndexBuffer && useLegacyGL)
                    {
                        coords.BeginRead();
                        GL.Begin(mode);
                        // Only 2, 3 or 4 components are accepted; each loop step reads one vertex
                        // of num_comp elements.
                        switch (num_comp)
                        {
                            case 2:
                                for (long i = coords_offset; i < coords_offset + coords_count; i += 2)
                                    GL.Vertex2(coords[i], coords[i + 1]);
                                break;
                            case 3:
                                for (long i = coords_offset; i < coords_offset + coords_count; i += 3)
                                    GL.Vertex3(coords[i], coords[i + 1], coords[i + 2]);
                                break;
                            case 4:
                                for (long i = coords_offset; i < coords_offset + coords_count; i += 4)
                                    GL.Vertex4(coords[i], coords[i + 1], coords[i + 2], coords[i + 3]);
                                break;
                            default:
                                throw new InvalidOperationException("Invalid number of components!");
                        }
                        GL.End();
                    }
                    // for cuda matrices we use buffer objects
                    else if (coords.GetType() == typeof(CuMatrix))
                    {
                        // The CUDA path copies the data into a GL buffer and leaves it bound, so
                        // the pointer offset 0 below refers to the start of that buffer.
                        TransferVertexData();
                        if (useLegacyGL)
                        {
                            GL.EnableClientState(ArrayCap.VertexArray);
                            GL.VertexPointer(num_comp, GetVertexPointerType(), 0, 0);
                        }
                        else
                        {
                            GL.EnableVertexAttribArray(0);
                            GL.VertexAttribPointer(0, num_comp, GetVertexAttribPointerType(), false, 0, 0);
                        }

                        // The transfer keeps each element's byte position, so the first vertex is
                        // the element offset divided by the component count: offset 6 and count 24
                        // with 3 components give first 2 and 8 vertices.
                        if (!HasIndexBuffer)
                            GL.DrawArrays(mode, Math2.LongToInt(coords_offset / num_comp), Math2.LongToInt(coords_count / num_comp));
                        else
                        {
                            // The index data goes into its own buffer, which must be bound as the
                            // element array for the offsets below to refer to it.
                            TransferIndexData();
                            GL.BindBuffer(BufferTarget.ElementArrayBuffer, indexBuffer);

                            // The whole index matrix is drawn with DrawElements; a sub-range uses
                            // DrawRangeElements starting at its byte offset in the index buffer.
                            if (index_offset == 0 && index_count == indices.numel)
                                GL.DrawElements(mode, Math2.LongToInt(indices.numel), GetIndexElementType(), IntPtr.Zero);
                            else
                                GL.DrawRangeElements(mode, 0, Math2.LongToInt(coords.numel / num_comp - 1), Math2.LongToInt(index_count), GetIndexElementType(), new IntPtr(index_offset * indices.ElemSize));
                            GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);
                            
                        }

                        if (useLegacyGL)
                        {
                            GL.DisableClientState(ArrayCap.VertexArray);
                        }
                        else
                        {
                            GL.DisableVertexAttribArray(0);
                        }
                        // Unbinding the array buffer keeps later client-array or immediate-mode
                        // commands from reading it by mistake.
                        GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
                    }
                    else
                    {
                        coords.BeginRead();

                        if (useLegacyGL)
                            GL.EnableClientState(ArrayCap.VertexArray);
                        else
                            GL.EnableVertexAttribArray(0);

                        if (!HasIndexBuffer)
                        {
                            // The array is pinned only for the draw call; OpenGL reads client-side
                            // arrays during the call, so the handle can be freed right after.
                            var handle = System.Runtime.InteropServices.GCHandle.Alloc(coords.raw, System.Runtime.InteropServices.GCHandleType.Pinned);

                            if (useLegacyGL)
                                GL.VertexPointer(num_comp, GetVertexPointerType(), 0, handle.AddrOfPinnedObject());
                            else
                                GL.VertexAttribPointer(0, num_comp, GetVertexAttribPointerType(), false, 0, handle.AddrOfPinnedObject());

                            GL.DrawArrays(mode, Math2.LongToInt(coords_offset / num_comp), Math2.LongToInt(coords_count / num_comp));
                            handle.Free();
                        }
                        else
                        {
                            indices.BeginRead();
                            // Vertex and index arrays are both pinned, and the index pointer, not
                            // a buffer offset, is passed to the draw call.
                            var handle = System.Runtime.InteropServices.GCHandle.Alloc(coords.raw, System.Runtime.InteropServices.GCHandleType.Pinned);
                            var handleix = System.Runtime.InteropServices.GCHandle.Alloc(indices.raw, System.Runtime.InteropServices.GCHandleType.Pinned);

                            if (useLegacyGL)
                                GL.VertexPointer(num_comp, GetVertexPointerType(), 0, handle.AddrOfPinnedObject());
                            else
                                GL.VertexAttribPointer(0, num_comp, GetVertexAttribPointerType(), false, 0, handle.AddrOfPinnedObject());

                            if (index_offset == 0 && index_count == indices.numel)
                                GL.DrawElements(mode, Math2.LongToInt(indices.numel), GetIndexElementType(), handleix.AddrOfPinnedObject());
                            else
                            {
                                // The sub-range starts index_offset elements past the pinned index
                                // array, worked out in bytes with the index element size.
                                GL.DrawRangeElements(mode, 0, Math2.LongToInt(coords.numel / num_comp - 1), Math2.LongToInt(index_count), GetIndexElementType(), new IntPtr(handleix.AddrOfPinnedObject().ToInt64() + index_offset * indices.ElemSize));
                            }
                            handleix.Free();
                            handle.Free();
                        }

                        if (useLegacyGL)
                            GL.DisableClientState(ArrayCap.VertexArray);
                        else
                            GL.DisableVertexAttribArray(0);
                    }
                }
                // Custom vertex types
                else
                {
                    // For a custom element type the type system must give object info; without it
                    // the draw is rejected.
                    TypedObjectInfo objectType = Quasar.TypeSystem.TypedObjectInfo.Get(coords.elemType).GetTypedObjectInfo();

                    if (objectType == null)
                        throw new ArgumentException("OpenGL display: an object matrix is expected!");

                    // The adapter built from the object type sets up the vertex attribute pointers
                    // for the struct layout and restores them afterwards.
                    GLDataTypeAdapter.GLData data = GLDataTypeAdapter.RecognizeData(objectType);

                    TransferVertexData();

                    if (!HasIndexBuffer)
                    {
                        if( useLegacyGL)
                            data.SetupVertexBufferPointersLegacyGL(vertexBuffer);
                        else
                            data.SetupVertexBufferPointers(vertexBuffer);

                        // Here each matrix element is one whole vertex, so coords_offset and
                        // coords_count are used directly as vertex indices, with no division by
                        // num_comp.
                        GL.DrawArrays(mode, Math2.LongToInt(coords_offset), Math2.LongToInt(coords_count));

                        if (useLegacyGL)
                            data.RestoreVertexBufferStateLegacyGL();
                        else
                        data.RestoreVertexBufferState();
                    }
                    else
                    {
                        TransferIndexData();
                        if (useLegacyGL)
                            data.SetupVertexBufferPointersLegacyGL(vertexBuffer);
                        else
                            data.SetupVertexBufferPointers(vertexBuffer);

                        GL.BindBuffer(BufferTarget.ElementArrayBuffer, indexBuffer);
                        if (index_offset == 0 && index_count == indices.numel)
                            GL.DrawElements(mode, Math2.LongToInt(indices.numel), GetIndexElementType(), IntPtr.Zero);
                        else
                            GL.DrawRangeElements(mode, 0, Math2.LongToInt(coords.numel - 1), Math2.LongToInt(index_count), GetIndexElementType(), new IntPtr(index_offset * indices.ElemSize));

                        GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);

                        if (useLegacyGL)
                            data.RestoreVertexBufferStateLegacyGL();
                        else
                        data.RestoreVertexBufferState();
                    }
                    GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
                }


                if (texture != null)
                    texture.UnbindTexture();

            }
            /// <summary>
            /// Copies the requested range of coords into this command's vertex buffer, allocating
            /// the buffer once at the size of the full matrix so any later range fits. The range
            /// keeps its original byte offset inside the buffer, which is why draws use
            /// the vertex at coords_offset as first vertex.
            /// </summary>
            private void TransferVertexData()
            {
                // The buffer is sized for the whole matrix so that any later range fits; its size
                // is fixed at the first allocation.
                long size = coords.numel * coords.ElemSize;

                if (vertexBuffer == 0)
                    arrayBufferPool.AllocateBuffer(size, out vertexBuffer);


                GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);

                // Byte offset and length of the range: element offset 6 and count 24 with 4-byte
                // floats give start 24 and 96 bytes.
                long startOffset = coords_offset * coords.ElemSize;
                long chunkSize = coords_count * coords.ElemSize;

                // GPU to GPU
                if (coords is CuMatrix)
                {
                    CUdeviceptr devPtr = new CUdeviceptr();
                    SizeT devSize = (SizeT)0;

                    // The GL buffer is registered with CUDA, mapped to get a device pointer,
                    // filled by a device-to-device copy, then unmapped and unregistered on every
                    // transfer.
                    arrayBufferPool.RegisterCUDABuffer(vertexBuffer, out vertexGraphicsResource);
                    CuMgr.cuda.LastError = CUDADriver.cuGraphicsMapResources(1, ref vertexGraphicsResource, new CUstream());
                    CuMgr.cuda.LastError = CUDADriver.cuGraphicsResourceGetMappedPointer(ref devPtr, ref devSize, vertexGraphicsResource);

                    using (var cmd = CuMgr.CreateCommand(CuPin.Get((CuMatrix)coords)))
                    {
                        cmd.Addref();
                        cmd.CopyDeviceToDevice(((CuMatrix)coords).deviceptr + startOffset, devPtr + startOffset, (SizeT)chunkSize);
                        // Waiting makes the copy complete before the buffer is unmapped and handed
                        // back to OpenGL.
                        cmd.WaitForCompletion(null);
                    }

                    CuMgr.cuda.LastError = CUDADriver.cuGraphicsUnmapResources(1, ref vertexGraphicsResource, new CUstream());
                    arrayBufferPool.UnregisterCUDABuffer(vertexBuffer, vertexGraphicsResource);
                }
                // CPU To GPU
                else
                {
                    // Host data is copied through a write-only mapping of the bound buffer into
                    // the same byte offset, then the buffer is unmapped before drawing.
                    coords.BeginRead();

                    var handle = System.Runtime.InteropServices.GCHandle.Alloc(coords.raw, System.Runtime.InteropServices.GCHandleType.Pinned);
                    Unsafe.UnsafeCopyMemory(new IntPtr(GL.MapBuffer(BufferTarget.ArrayBuffer, BufferAccess.WriteOnly).ToInt64() + startOffset),
                        new IntPtr(handle.AddrOfPinnedObject().ToInt64() + startOffset), chunkSize);

                    GL.UnmapBuffer(BufferTarget.ArrayBuffer);
                    handle.Free();
                }
            }
            /// <summary>
            /// Fills the index buffer the same way TransferVertexData fills the vertex buffer, but
            /// the buffer comes from GenBuffers instead of the pool; Dispose deletes it directly.
            /// </summary>
            private void TransferIndexData()
            {
                long size = indices.numel * indices.ElemSize;

                if (indexBuffer == 0)
                {
                    GL.GenBuffers(1, out indexBuffer);
                    GL.BindBuffer(BufferTarget.ElementArrayBuffer, indexBuffer);
                    // A null data pointer only reserves storage for the whole index matrix; the
                    // requested range is copied in below.
                    GL.BufferData(BufferTarget.ElementArrayBuffer, new IntPtr(size), IntPtr.Zero, BufferUsageHint.StreamDraw);
                    
                }
                else
                {
                    GL.BindBuffer(BufferTarget.ElementArrayBuffer, indexBuffer);
                }

                long startOffset = index_offset * indices.ElemSize;
                long chunkSize = index_count * indices.ElemSize;

                // GPU to GPU
                if (indices is CuMatrix)
                {
                    CUdeviceptr devPtr = new CUdeviceptr();
                    SizeT devSize = (SizeT)0;

                    arrayBufferPool.RegisterCUDABuffer(indexBuffer, out indexGraphicsResource);
                    CuMgr.cuda.LastError = CUDADriver.cuGraphicsMapResources(1, ref indexGraphicsResource, new CUstream());
                    CuMgr.cuda.LastError = CUDADriver.cuGraphicsResourceGetMappedPointer(ref devPtr, ref devSize, indexGraphicsResource);

                    using (var cmd = CuMgr.CreateCommand(CuPin.Get((CuMatrix)indices)))
                    {
                        cmd.Addref();
                        cmd.CopyDeviceToDevice(((CuMatrix)indices).deviceptr + startOffset, devPtr + startOffset, (SizeT)chunkSize);
                        cmd.WaitForCompletion(null);
                    }

                    CuMgr.cuda.LastError = CUDADriver.cuGraphicsUnmapResources(1, ref indexGraphicsResource, new CUstream());
                    arrayBufferPool.UnregisterCUDABuffer(indexBuffer, indexGraphicsResource);
                }
                // CPU To GPU
                else
                {
                    indices.BeginRead();

                    var handle = System.Runtime.InteropServices.GCHandle.Alloc(indices.raw, System.Runtime.InteropServices.GCHandleType.Pinned);
                    Unsafe.UnsafeCopyMemory(new IntPtr(GL.MapBuffer(BufferTarget.ElementArrayBuffer, BufferAccess.WriteOnly).ToInt64() + startOffset),
                        new IntPtr(handle.AddrOfPinnedObject().ToInt64() + startOffset), chunkSize);

                    GL.UnmapBuffer(BufferTarget.ElementArrayBuffer);
                    handle.Free();
                }
            }
            /// <summary>
            /// Maps the coords element type to the client-array type; Draw calls it only on the
            /// numeric paths, whose element types are exactly these three.
            /// </summary>
            private VertexPointerType GetVertexPointerType()
            {
                switch (coords.elemTypeId)
                {
                    case MatrixElemTypeId.Single:
                        return VertexPointerType.Float;
                    case MatrixElemTypeId.Double:
                        return VertexPointerType.Double;
                    case MatrixElemTypeId.Int32:
                        return VertexPointerType.Int;

                    default:
                        throw new InvalidOperationException(string.Format("Matrix type '{0}' not supported for this operation!", coords.GetTypeInfo().ToString()));
                }
            }
            /// <summary>
            /// Same mapping as GetVertexPointerType, for the generic attribute path.
            /// </summary>
            private VertexAttribPointerType GetVertexAttribPointerType()
            {
                switch (coords.elemTypeId)
                {
                    case MatrixElemTypeId.Single:
                        return VertexAttribPointerType.Float;
                    case MatrixElemTypeId.Double:
                        return VertexAttribPointerType.Double;
                    case MatrixElemTypeId.Int32:
                        return VertexAttribPointerType.Int;

                    default:
                        throw new InvalidOperationException(string.Format("Matrix type '{0}' not supported for this operation!", coords.GetTypeInfo().ToString()));
                }
            }
            /// <summary>
            /// Signed and unsigned index types of the same width share one GL type, so the bits are
            /// read as unsigned.
            /// </summary>
            private DrawElementsType GetIndexElementType()
            {
                switch (indices.elemTypeId)
                {
                    case MatrixElemTypeId.Int32:
                    case MatrixElemTypeId.UInt32:
                        return DrawElementsType.UnsignedInt;
                    case MatrixElemTypeId.Int16:
                    case MatrixElemTypeId.UInt16:
                        return DrawElementsType.UnsignedShort;
                    default:
                        throw new ArgumentException(string.Format("Unsupported type for index buffer: {0}!", indices.GetTypeInfo().ToString()));
                }
            }

            /// <summary>
            /// The vertex buffer goes back to the pool, while the index buffer, created with
            /// GenBuffers, is deleted directly. The references are then released and the fields
            /// nulled, so each one is released once.
            /// </summary>
            public override void Dispose()
            {
                
                if (vertexBuffer != 0 && arrayBufferPool != null)
                    arrayBufferPool.DisposeBuffer(ref vertexBuffer);

                if (indexBuffer != 0)
                {
                    GL.DeleteBuffers(1, ref indexBuffer);
                    indexBuffer = 0;
                }
                if (coords != null)
                {
                    coords.Release();
                    coords = null;
                }
                if (indices != null)
                {
                    indices.Release();
                    indices = null;
                }
                if (texture != null)
                {
                    texture.Release();
                    texture = null;
                }
                
            }
        }
        /// <summary>
        /// Draws the 12 edges of an axis-aligned box as 24 vertices in Lines mode: four on the face
        /// at p1.Z, four on the face at p2.Z, and four joining the two faces.
        /// </summary>
        protected class DrawBox : RenderingCmd
        {
            public Vector3 p1, p2;
            public DrawBox(Vector3 p1, Vector3 p2)
            {
                this.p1 = p1;
                this.p2 = p2;
            }
            public override void Draw(GLDisplay display)
            {
                GL.Begin(BeginMode.Lines);

                GL.Vertex3(p1.X, p1.Y, p1.Z); GL.Vertex3(p2.X, p1.Y, p1.Z);
                GL.Vertex3(p1.X, p1.Y, p1.Z); GL.Vertex3(p1.X, p2.Y, p1.Z);
                GL.Vertex3(p2.X, p2.Y, p1.Z); GL.Vertex3(p2.X, p1.Y, p1.Z);
                GL.Vertex3(p2.X, p2.Y, p1.Z); GL.Vertex3(p1.X, p2.Y, p1.Z);

                GL.Vertex3(p1.X, p1.Y, p2.Z); GL.Vertex3(p2.X, p1.Y, p2.Z);
                GL.Vertex3(p1.X, p1.Y, p2.Z); GL.Vertex3(p1.X, p2.Y, p2.Z);
                GL.Vertex3(p2.X, p2.Y, p2.Z); GL.Vertex3(p2.X, p1.Y, p2.Z);
                GL.Vertex3(p2.X, p2.Y, p2.Z); GL.Vertex3(p1.X, p2.Y, p2.Z);

                GL.Vertex3(p1.X, p1.Y, p1.Z); GL.Vertex3(p1.X, p1.Y, p2.Z);
                GL.Vertex3(p2.X, p1.Y, p1.Z); GL.Vertex3(p2.X, p1.Y, p2.Z);
                GL.Vertex3(p1.X, p2.Y, p1.Z); GL.Vertex3(p1.X, p2.Y, p2.Z);
                GL.Vertex3(p2.X, p2.Y, p1.Z); GL.Vertex3(p2.X, p2.Y, p2.Z);


                GL.End();
            }
        }
        /// <summary>
        /// Draws text through the layer's own display instead of the display passed to Draw, using
        /// the color stored when the command was built.
        /// </summary>
        protected class PrintText : RenderingCmd
        {
            public Vector3 p;
            public Color c;
            public string t;
            public GL3dVectorLayer d;

            public PrintText(Vector3 p, Color c, string t, GL3dVectorLayer d)
            {
                this.p = p;
                this.c = c;
                this.t = t;
                this.d = d;
            }
            public override void Draw(GLDisplay display)
            {
                d.display.PrintText(p, c, t);
            }
        }
        /// <summary>
        /// Draws a texture on a quad given by four corners, tinted by the pen color stored when the
        /// command was built.
        /// </summary>
        protected class DrawImageCmd : RenderingCmd
        {
            GLTexture texture;
            Vector3[] corners;
            Color penColor;
            ICopyToOpenGLTextureData transferData;

            public DrawImageCmd( Vector3[] corners, Color penColor, GLTexture texture)
            {
                this.corners = corners;
                this.texture = texture;
                this.penColor = penColor;
                // The command keeps its own reference, so the caller can release its reference as
                // soon as the command is queued.
                texture.Addref();
            }
            public override void Draw(GLDisplay display)
            {
                texture.TransferData();
                texture.BindTexture();

                // More than three channels means the texture has alpha, which needs blending.
                bool useBlending = texture.NumChannels > 3;

                // The Color4 channels are already in the range 0 to 1 and are passed as they are;
                // the alpha test below compares the same alpha.
                GL.Color4(new float[] { penColor.R, penColor.G, penColor.B, penColor.A });

                if (useBlending || penColor.A < 1.0)
                {
                    GL.Enable(EnableCap.Blend);
                    // One and OneMinusSrcAlpha is the premultiplied-alpha blend: source colors are
                    // added unscaled.
                    GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.OneMinusSrcAlpha);
                }

                GL.Begin(BeginMode.Quads);
                // Corner 0 gets texture coordinate (0,0) and the corners go around the image to
                // (0,1), which matches the corner order drawimage builds.
                GL.TexCoord2(0, 0);
                GL.Vertex3(corners[0]);
                GL.TexCoord2(1, 0);
                GL.Vertex3(corners[1]);
                GL.TexCoord2(1, 1);
                GL.Vertex3(corners[2]);
                GL.TexCoord2(0, 1);
                GL.Vertex3(corners[3]);
                GL.End();


                if (useBlending)
                {
                    GL.Disable(EnableCap.Blend);
                }

                texture.UnbindTexture();

            }
            /// <summary>
            /// Releases the texture reference taken in the constructor and nulls it so that it is
            /// released once.
            /// </summary>
            public override void Dispose()
            {
                if (transferData != null)
                {
                    transferData.Dispose();
                    transferData = null;
                }
                if (texture != null)
                {
                    texture.Release();
                    texture = null;
                }
            }
        }
        /// <summary>
        /// Replays another render object by calling its own Draw, ignoring the display argument;
        /// the object is kept alive by the reference taken in the constructor.
        /// </summary>
        protected class DrawRenderObj : RenderingCmd
        {
            public IGLRenderObject renderObj;
            public DrawRenderObj(IGLRenderObject renderObj)
            {
                this.renderObj = renderObj;
                renderObj.Addref();
            }
            public override void Draw(GLDisplay display)
            {
                renderObj.Draw();
            }
            public override void Dispose()
            {
                base.Dispose();
                renderObj.Release();
            }
        }
        /// <summary>
        /// set = true replaces the current GL matrix with LoadMatrix; false multiplies it on the
        /// right with MultMatrix, so transforms build up in queue order.
        /// </summary>
        protected class Transform : RenderingCmd
        {
            public Matrix4 matrix;
            protected bool set;
            public Transform(Matrix4 matrix, bool set = false)
            {
                this.matrix = matrix;
                this.set = set;
            }
            public override void Draw(GLDisplay display)
            {
                if (set)
                    GL.LoadMatrix(ref matrix);
                else
                    GL.MultMatrix(ref matrix);
            }
        }
        /// <summary>
        /// Pushes or pops the GL matrix stack at its position in the queue.
        /// </summary>
        protected class TransformStackOperation : RenderingCmd
        {
            public bool push;
            public TransformStackOperation(bool push)
            {
                this.push = push;
            }
            public override void Draw(GLDisplay display)
            {
                if (push)
                    GL.PushMatrix();
                else
                    GL.PopMatrix();
            }
        }
        /// <summary>
        /// Turns any GL capability on or off at its position in the queue; the z-buffer setter uses
        /// it for DepthTest.
        /// </summary>
        protected class EnableCmd : RenderingCmd
        {
            public EnableCap cap;
            public bool enabled;
            public EnableCmd(EnableCap cap, bool enabled)
            {
                this.cap = cap;
                this.enabled = enabled;
            }
            public override void Draw(GLDisplay display)
            {
                if (enabled)
                    GL.Enable(cap);
                else
                    GL.Disable(cap);
            }
        }
        /// <summary>
        /// ColorMaterial makes the current color set by SetColor drive the ambient and diffuse
        /// material when lighting is on.
        /// </summary>
        protected class EnableLighting : RenderingCmd
        {
            public bool enabled;
            public EnableLighting(bool enabled)
            {
                this.enabled = enabled;
            }
            public override void Draw(GLDisplay display)
            {
                if (enabled)
                {
                    GL.ColorMaterial(MaterialFace.FrontAndBack, ColorMaterialParameter.AmbientAndDiffuse);
                    GL.Enable(EnableCap.ColorMaterial);
                    GL.Enable(EnableCap.Lighting);
                }
                else
                {
                    GL.Disable(EnableCap.ColorMaterial);
                    GL.Disable(EnableCap.Lighting);
                }
            }
        }

        #region TypeHandlers

        /// <summary>
        /// Draws each point of an N x 3 matrix as a voxel. Points are sent to the layer's
        /// geometry-shader program, and the base class's generic attribute path supplies them as
        /// attribute 0.
        /// </summary>
        private class FillVoxelsFromMatrix : DrawPrimitiveFromMatrix
        {
            GL3dVectorLayer layer;
            float shading;

            /// <summary>
            /// No texture and Points mode; shading keeps its default of 0.
            /// </summary>
            public FillVoxelsFromMatrix(GL3dVectorLayer layer, Matrix coords, int num_comp)
                : base(coords, null, num_comp, BeginMode.Points)
            {
                useLegacyGL = false; // we need new gl to use the geometry shaders necessary for voxels
                this.layer = layer;
            }
            public FillVoxelsFromMatrix(GL3dVectorLayer layer, Matrix coords, int coords_offset, int coords_count, Matrix indices, int index_offset, int index_count, int num_comp, float shading)
                : base(coords, coords_offset, coords_count, indices, index_offset, index_count, null, num_comp, BeginMode.Points)
            {
                useLegacyGL = false;
                this.layer = layer;
                this.shading = shading;
            }
            public override void Draw(GLDisplay display)
            {
                // Builds the program on first use, which throws if the extension is missing or
                // compiling fails; it is bound before any uniforms are set.
                var shader = layer.InitFillVoxelsShader();
                GL.UseProgram(shader);

                var projMtx = layer.display.ProjectionMtx;
                var worldMtx = layer.display.WorldTransformMtx;

                // The display's projection and world matrices are read at each replay and passed
                // under these uniform names.
                GL.UniformMatrix4(GL.GetUniformLocation(shader, "glm_ProjectionMatrix"), false, ref projMtx);
                GL.UniformMatrix4(GL.GetUniformLocation(shader, "glm_WorldMatrix"), false, ref worldMtx);

                GL.Uniform1(GL.GetUniformLocation(shader, "shading"), shading);

                // The base draw runs with the program still bound, so the shader processes every
                // point.
                base.Draw(display);

                // Unbinding the program lets the fixed-function commands after this one render
                // normally.
                GL.UseProgram(0);
            }
        }

        #endregion
    }
}
