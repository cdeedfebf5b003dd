using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Generic;

using GASS.CUDA;
using GASS.CUDA.Types;
using GASS.CUDA.OpenGL;
using GASS.Types;

using OpenTK.Graphics.OpenGL;
using OpenTK.Graphics;

using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.CUDA;
using Quasar.TypeSystem;

namespace Quasar.UI.OpenGL
{
    using static Math2;
    using static ReadWriteModes;

    using BufferPointer = IntPtr;

    public class GLAbstractMesh : QObject, IGLRenderObject
    {
        // The vertex buffer served by this renderobject.
        private uint vertexBuffer;

        // The matrix data (common or GPU) underlying the buffer.
        private Matrix data;

        // The type of primitives the structure of this buffer is composed of.
        private readonly BeginMode primitiveType;

        private GLDataTypeAdapter.GLData glData;
        
        // True if the buffer data has changed and the graphical memory
        // has to be updated in the next Draw() call.
        private bool updateData;

        // True if the render object has any updates, so the renderer has to be
        // refreshed on the next Draw() call.
        private bool hasUpdates;

        // Object color.
        private OpenTK.Graphics.Color4 color = Color4.White;

        // If true, the pointer to the buffer's data has changed, and it must be reset
        // in the next update.
        private bool updateBufferPtr = true;

        // If data is stored on the GPU and the display is CUDA accelerated,
        // the buffer is registered to CUDA for interopability and stored in here.
        private CUGraphicsResource graphicsResource = new CUGraphicsResource();

        public bool HasUpdates { get { return hasUpdates; } }

        public float? PointSize { get; set; }
        public Color4 Color { get { return color; } set { color = value; } }
        public int? VertexOffset { get; set; }
        public int? VertexCount { get; set; }

        public GLDisplay display { get; set; }

        public GLAbstractMesh(Matrix value, BeginMode primitiveType)
        {
            this.primitiveType = primitiveType;
            Data = value;
        }

        public Matrix Data
        {
            get { return data; }
            set
            {
                if (value.elemTypeId != MatrixElemTypeId.TypedObject)
                    throw new ArgumentException("OpenGL display: an object matrix is expected!");

                // Keep a buffer reallocation that is still pending from an earlier assignment.
                updateBufferPtr = updateBufferPtr && updateData;
                // Every assignment forces an upload on the next Draw. updateBufferPtr is not set
                // when the same object is reassigned, so only its contents are rewritten into the
                // existing buffer.
                updateData = true;
                hasUpdates = true;

                // Release the old buffer:
                if (!ReferenceEquals(data, value))
                {
                    // Skipped when the same object is reassigned, so releasing it cannot drop the
                    // reference this mesh still relies on.
                    CoreLibrary.Release(data);

                    // Add ref the new value and reset the buffer.
                    CoreLibrary.Addref(value);
                    data = value;
                    // A different object may have a different size, so the GL buffer store must be
                    // reallocated.
                    updateBufferPtr = true;
                }
            }
        }

        private void UploadData(Matrix value, bool updateBufferPtr)
        {
            // Check if the type can be interpreted by this renderer.
            TypedObjectInfo structInfo = TypedObjectInfo.Get(value.elemType).GetTypedObjectInfo();
            if (structInfo == null)
                throw new ArgumentException("OpenGL display: an object matrix is expected!");

            // Recognize the type.
            glData = GLDataTypeAdapter.RecognizeData(structInfo);

            // Calculate the vertex count.
            int stride = glData.stride;
            // Copy only up to the end of the drawn range. For example, with VertexCount 100 and
            // VertexOffset 20, 120 elements are copied. With no VertexCount the whole matrix
            // (numel) is copied.
            long numEl = VertexCount.HasValue ? VertexCount + (VertexOffset ?? 0) ?? value.numel : value.numel;

            if (vertexBuffer == 0)
                GL.GenBuffers(1, out vertexBuffer);

            glData.SetupVertexBufferPointersLegacyGL(vertexBuffer);

            // A plain matrix, or a CuMatrix whose memory is host-side (PinnedHostMem or UnifiedMem), goes
            // through a host-memory upload. Only a device-resident CuMatrix takes the
            // device-to-device path below.
            if (data.GetType() != typeof(CuMatrix) ||
                (((CuMatrix)(object)data).MemFlags & (CuMemFlags.UnifiedMem | CuMemFlags.PinnedHostMem)) != 0)
            {
                // This is a common matrix or a page-locked CU matrix:
                // Bind the buffer and upload the matrix data to the GPU.
                data.BeginRead();
                // Pin the managed array so its address stays fixed while GL reads from it or it is
                // copied into the mapped buffer. It is freed right after, so the address must not
                // be kept.
                GCHandle handle = GCHandle.Alloc(data.raw, GCHandleType.Pinned);
                // A new data object means the buffer store is reallocated at numel * stride bytes
                // and filled in the same call. For example, 1000 vertices with a 32-byte stride
                // gives 32000 bytes.
                if (updateBufferPtr)
                {
                    // This just allocates the memory for it.
                    GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(value.numel * stride), handle.AddrOfPinnedObject(), BufferUsageHint.StaticDraw);
                }
                else
                {
                    // The same data object with changed contents overwrites the existing store in
                    // place. This relies on numEl * stride not exceeding the size allocated when
                    // the pointer was last set.
                    BufferPointer bufferPtr = GL.MapBuffer(BufferTarget.ArrayBuffer, BufferAccess.WriteOnly);
                    Unsafe.UnsafeCopyMemory(bufferPtr, handle.AddrOfPinnedObject(), numEl * ((long)stride));
                    GL.UnmapBuffer(BufferTarget.ArrayBuffer);
                }
                handle.Free();
            }
            else
            {
                // This is a non-page-locked CudaMatrix. The buffer is mapped instead and
                // we perform a direct device-to-device copy.

                // Reallocate buffer only if the pointers are changed or if it is initializing for the first time.
                if (updateBufferPtr || graphicsResource.Pointer == IntPtr.Zero)
                {
                    // If we are here, we don't even know whether the current graphicsResource
                    // is valid and trying to unregister it would throw an exception. Therefore we set the
                    // size of the buffer first, unregister previous resource (if it exists),
                    // then register the new resource.
                    GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(value.numel * stride), IntPtr.Zero, BufferUsageHint.StaticDraw);

                    // Registration is tied to the buffer store that was just reallocated, so the
                    // old registration is dropped before the new one is made.
                    UnregisterGraphicsResource();
                    // WriteDiscard tells CUDA the previous buffer contents need not be preserved,
                    // since the whole range is overwritten each upload.
                    CuMgr.cuda.LastError = CUOpenGLDriver.cuGraphicsGLRegisterBuffer(ref graphicsResource, vertexBuffer, CUGraphicsRegisterFlags.WriteDiscard);
                }

                // Map the resource and get its pointer.
                // We don't use EnsurePinned, because the binding call does not expect data
                // to be pinned in page-locked memory.
                CUdeviceptr bufferPtr = new CUdeviceptr();
                SizeT size = new SizeT();
                // The buffer must stay mapped to CUDA for the whole copy and be unmapped before GL
                // uses it again for drawing.
                CuMgr.cuda.LastError = CUDADriver.cuGraphicsMapResources(1, ref graphicsResource, new CUstream());
                CuMgr.cuda.LastError = CUDADriver.cuGraphicsResourceGetMappedPointer(ref bufferPtr, ref size, graphicsResource);

                // Pin the source matrix for reading so its device memory stays valid during the
                // copy.
                using (var cmd = CuMgr.CreateCommand(CuPin.Get((CuMatrix)(object)data, Read, CuLockModes.DeviceMemory)))
                {
                    cmd.Addref();
                    cmd.CopyDeviceToDevice(((CuMatrix)(object)data).deviceptr, bufferPtr, numEl * stride);
                    // Wait for the copy to finish before unmapping, so GL never sees a partly
                    // written buffer.
                    cmd.WaitForCompletion(null);
                }
                CuMgr.cuda.LastError = CUDADriver.cuGraphicsUnmapResources(1, ref graphicsResource, new CUstream());
            }
        }

        private void UnregisterGraphicsResource()
        {
            // A zero pointer means nothing was registered yet, so there is nothing to unregister.
            if (graphicsResource.Pointer != IntPtr.Zero)
            {
                CuMgr.cuda.LastError = CUDADriver.cuGraphicsUnregisterResource(graphicsResource);
                graphicsResource = new CUGraphicsResource();
            }
        }

        public void DisposeOpenGLResources()
        {
            UnregisterGraphicsResource();

            if (vertexBuffer != 0)
            {
                GL.DeleteBuffers(1, ref vertexBuffer);
                // Reset to 0 so a later UploadData generates a fresh buffer instead of using a
                // deleted name.
                vertexBuffer = 0;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Balances the Addref taken in the Data setter.
            CoreLibrary.Release(data);
        }

        void IGLRenderObject.Draw()
        {
            // Upload data or just specify the pointers!
            if (updateData)
            {
                // The flag is passed by value before being cleared, so the upload still sees
                // whether reallocation is required.
                UploadData(data, updateBufferPtr);
                updateData = false;
                updateBufferPtr = false;
            }
            else
            {
                // No new data, but the client state and pointers are reapplied every frame because
                // they are restored after each draw.
                glData.SetupVertexBufferPointersLegacyGL(vertexBuffer);
            }
            GL.Color4(color);

            if (PointSize != null)
            {
                // Program-controlled point size is turned off so the fixed PointSize value takes
                // effect.
                GL.Disable(EnableCap.VertexProgramPointSize);
                GL.PointSize(PointSize.Value);
            }

            bool hasNormals = glData.normalOffset != null;

            // Lighting is enabled only when normals exist. ColorMaterial lets the per-vertex or
            // object color drive the ambient and diffuse material.
            if (hasNormals)
            {
                GL.ColorMaterial(MaterialFace.FrontAndBack, ColorMaterialParameter.AmbientAndDiffuse);
                GL.Enable(EnableCap.ColorMaterial);
                GL.Enable(EnableCap.Lighting);
            }

            // Draw the bound vertex buffer.
            int offs = VertexOffset ?? 0;
            // Without VertexCount, the draw runs from the offset to the end. For example, 1000
            // elements with offset 200 gives 800 vertices.
            long count = VertexCount ?? data.numel - offs;
            // DrawArrays takes an int count, so the long is narrowed here.
            GL.DrawArrays(primitiveType, offs, Math2.LongToInt(count));

            // Restore the OpenGL state.
            if (hasNormals)
            {
                GL.Disable(EnableCap.ColorMaterial);
                GL.Disable(EnableCap.Lighting);
            }
            glData.RestoreVertexBufferStateLegacyGL();
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            hasUpdates = false;
        }
    }


    // Struct data can consist of vertex position, normal, color, texcoord.
    internal static class GLDataTypeAdapter
    {
        /// <summary>
        /// Fixed attribute locations that shaders must bind to when the generic attribute path is
        /// used.
        /// </summary>
        private const int id_vertex = 0;
        private const int id_normal = 1;
        private const int id_color = 2;
        private const int id_texture = 3;
        private const int id_pointsize = 4;

        public struct GLData
        {
            public int? positionOffset;
            public int? colorOffset;
            public int? normalOffset;
            public int? textureOffset;
            public int? pointSizeOffset;

            public int positionNumel;
            public int colorNumel;
            public int normalNumel;
            public int textureNumel;
            public int pointSizeNumel;

            public int stride;

            /// <summary>
            /// Each optional field enables or disables its client array. This way an array enabled
            /// for a previous object cannot leak into this draw.
            /// </summary>
            public void SetupVertexBufferPointersLegacyGL(uint vertexBuffer)
            {
                if (positionOffset != null)
                    GL.EnableClientState(ArrayCap.VertexArray);
                else
                    GL.DisableClientState(ArrayCap.VertexArray);

                if (normalOffset != null)
                    GL.EnableClientState(ArrayCap.NormalArray);
                else
                    GL.DisableClientState(ArrayCap.NormalArray);

                if (textureOffset != null)
                    GL.EnableClientState(ArrayCap.TextureCoordArray);
                else
                    GL.DisableClientState(ArrayCap.TextureCoordArray);

                if (colorOffset != null)
                    GL.EnableClientState(ArrayCap.ColorArray);
                else
                    GL.DisableClientState(ArrayCap.ColorArray);

                // Bind the buffer and setup the pointers to the vertex data.
                GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);
                // Vertex components are read as float or double depending on the computation
                // engine's float type. The struct fields must therefore match that precision.
                bool isfloat = CoreLibrary.ComputationEngine.FltType == typeof(float);

                if (positionOffset != null)
                {
                    // The stride is the full struct size, so each attribute is read from its own
                    // offset within one interleaved record per vertex.
                    GL.VertexPointer(positionNumel, isfloat ? VertexPointerType.Float : VertexPointerType.Double,
                        stride, new IntPtr(positionOffset.Value));
                }

                if (normalOffset != null)
                {
                    GL.NormalPointer(isfloat ? NormalPointerType.Float : NormalPointerType.Double,
                        stride, new IntPtr(normalOffset.Value));
                }

                if (textureOffset != null)
                {
                    GL.TexCoordPointer(textureNumel,
                        isfloat ? TexCoordPointerType.Float : TexCoordPointerType.Double,
                        stride, new IntPtr(textureOffset.Value));
                }

                if (colorOffset != null)
                {
                    GL.ColorPointer(colorNumel,
                        isfloat ? ColorPointerType.Float : ColorPointerType.Double,
                        stride, new IntPtr(colorOffset.Value));
                }
            }

            /// <summary>
            /// Disables only the arrays this layout enabled.
            /// </summary>
            public void RestoreVertexBufferStateLegacyGL()
            {
                if (positionOffset != null)
                    GL.DisableClientState(ArrayCap.VertexArray);

                if (normalOffset != null)
                    GL.DisableClientState(ArrayCap.NormalArray);

                if (textureOffset != null)
                    GL.DisableClientState(ArrayCap.TextureCoordArray);

                if (colorOffset != null)
                    GL.DisableClientState(ArrayCap.ColorArray);
            }

            public void SetupVertexBufferPointers(uint vertexBuffer)
            {
                if (positionOffset != null)
                    GL.EnableVertexAttribArray(id_vertex);

                if (normalOffset != null)
                    GL.EnableVertexAttribArray(id_normal);

                if (textureOffset != null)
                    GL.EnableVertexAttribArray(id_texture);

                if (colorOffset != null)
                    GL.EnableVertexAttribArray(id_color);

                if (pointSizeOffset != null)
                    GL.EnableVertexAttribArray(id_pointsize);

                // Bind the buffer and setup the pointers to the vertex data.
                GL.BindBuffer(BufferTarget.ArrayBuffer, vertexBuffer);
                bool isfloat = CoreLibrary.ComputationEngine.FltType == typeof(float);

                if (positionOffset != null)
                {
                    GL.VertexAttribPointer(id_vertex, positionNumel,
                        isfloat ? VertexAttribPointerType.Float : VertexAttribPointerType.Double,
                        false, stride, new IntPtr(positionOffset.Value));
                }

                if (normalOffset != null)
                {
                    GL.VertexAttribPointer(id_normal, normalNumel,
                        isfloat ? VertexAttribPointerType.Float : VertexAttribPointerType.Double,
                        false, stride, new IntPtr(normalOffset.Value));
                }

                if (textureOffset != null)
                {
                    GL.VertexAttribPointer(id_texture, textureNumel,
                        isfloat ? VertexAttribPointerType.Float : VertexAttribPointerType.Double,
                        false, stride, new IntPtr(textureOffset.Value));
                }

                if (colorOffset != null)
                {
                    GL.VertexAttribPointer(id_color, colorNumel,
                        isfloat ? VertexAttribPointerType.Float : VertexAttribPointerType.Double,
                        false, stride, new IntPtr(colorOffset.Value));
                }

                if (pointSizeOffset != null)
                {
                    GL.VertexAttribPointer(id_pointsize, pointSizeNumel,
                        isfloat ? VertexAttribPointerType.Float : VertexAttribPointerType.Double,
                        false, stride, new IntPtr(pointSizeOffset.Value));
                }
            }

            public void RestoreVertexBufferState()
            {
                if (positionOffset != null)
                    GL.DisableVertexAttribArray(id_vertex);

                if (normalOffset != null)
                    GL.DisableVertexAttribArray(id_normal);

                if (textureOffset != null)
                    GL.DisableVertexAttribArray(id_texture);

                if (colorOffset != null)
                    GL.DisableVertexAttribArray(id_color);

                if (pointSizeOffset != null)
                    GL.DisableVertexAttribArray(id_pointsize);
            }
        }

        /// <summary>
        /// Builds the interleaved vertex layout from the struct's field names. Fields with unknown
        /// names are skipped, but their type is still checked.
        /// </summary>
        public static GLData RecognizeData(TypedObjectInfo quasarStructType)
        {
            GLData glData = new GLData();
            // The stride is the marshalled struct size, which includes any padding between
            // vertices.
            glData.stride = quasarStructType.marshalledSize;

            foreach (string name in quasarStructType.fields.Keys)
            {
                QTypeInfo fieldType = quasarStructType.fields[name].type;
                int numel = 0;
                int fieldOffset = quasarStructType.fields[name].offset;

                // A scalar field counts as one component.
                if (fieldType.CompareToSpecification(QTypeInfo.Scalar) == TypeComparisonResult.Comply)
                    numel = 1;
                else
                if (fieldType.typeSpec == QValue.Types.QVT_TYPEDOBJECT && !fieldType.IsPointer)
                {
                    TypedObjectInfo fieldTypedef = fieldType.typedObjectDef;
                    var fields = new List<TypedFieldInfo>(fieldTypedef.fields.Values);

                    // A nested struct counts as a vector, with one component per field, so every
                    // field must be scalar.
                    if (fields.Any(f => !(f.type.CompareToSpecification(QTypeInfo.Scalar) 
                            == TypeComparisonResult.Comply)))
                        throw new ArgumentException("OpenGL display: input matrix has a wrong type specification!");

                    numel = fields.Count;
                }
                else
                if (fieldType.typeSpec == QValue.Types.QVT_MATRIX &&
                    fieldType.typeLength != null && fieldType.typeLength.Value <= 4)
                    numel = fieldType.typeLength.Value;
                else
                    throw new ArgumentException(string.Format("OpenGL display: fields of type '{0}' are not supported!", fieldType.ToString()));

                // The matching is by exact, case-sensitive name. A field named "texture" is
                // recognized but given no pointer.
                switch (name)
                {
                    case "position":
                        glData.positionOffset = fieldOffset;
                        glData.positionNumel = numel;
                        break;
                    case "color":
                        glData.colorOffset = fieldOffset;
                        glData.colorNumel = numel;
                        break;
                    case "normal":
                        glData.normalOffset = fieldOffset;
                        glData.normalNumel = numel;
                        break;
                    case "texcoord":
                        glData.textureOffset = fieldOffset;
                        glData.textureNumel = numel;
                        break;
                    case "texture":
                        break;
                    case "pointsize":
                        glData.pointSizeOffset = fieldOffset;
                        glData.pointSizeNumel = numel;
                        break;
                    default:
                        break;
                }
            }

            return glData;
        }
    }
}
