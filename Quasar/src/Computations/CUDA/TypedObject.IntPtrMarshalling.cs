/*
 * Writes and reads the device-pointer fields used when typed objects are marshalled for CUDA.
 * MarshalPointer makes each referenced matrix, complex matrix or typed object resident on the
 * device and returns its pointer bytes. UnmarshalPointer maps a pointer read back from device
 * memory to its registered owner. Pointers into unregistered dynamic memory are wrapped in new
 * objects that the caller releases through createList.
 */
using System;
using System.Collections.Generic;

using GASS.CUDA;
using GASS.CUDA.Types;

using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Computations.CUDA
{
    public unsafe partial class CuTypedObject : QTypedObject
    {
        //  Purpose: Returns the bytes of the device pointer of the value
        public static byte[] MarshalPointer(QValue value)
        {
            // Any pinnable value without a device pointer is uploaded first, so the written
            // pointer is not zero.
            var pin = value.value as IPinnableObject;
            if (pin != null)
                // to ensure we get a non-null pointer
                if (pin.deviceptr == default(CUdeviceptr))
                    pin.TransferToDeviceMemory(null, false);

            switch (value.type)
            {
                // A null matrix writes a zero pointer. Otherwise the matrix is synchronised to the
                // device and marked dirty there, so the next system-memory access reads it back.
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    
                    var m = (CuMatrix)value.value;
                    if (m == null)
                        return GetBytes(default(CUdeviceptr));
                    m.TestAccess(CuMemFlags.InDeviceMemory);
                    m.SetDirty(CuMemFlags.DirtyInDevMem);
                    return GetBytes(m.deviceptr);

                case QValue.Types.QVT_COMPLEXMATRIX:
                    
                    var cm = (CuComplexMatrix)value.value;
                    if (cm == null)
                        return GetBytes(default(CUdeviceptr));
                    // Same as the matrix case, with the dirty mark set before the synchronisation.
                    cm.SetDirty(CuMemFlags.DirtyInDevMem);
                    cm.TestAccess(CuMemFlags.InDeviceMemory);
                    return GetBytes(cm.deviceptr);

                // Typed objects are synchronised to the device but not marked dirty.
                case QValue.Types.QVT_TYPEDOBJECT:

                    var s = (CuTypedObject)value.value;
                    if (s == null)
                        return GetBytes(default(CUdeviceptr));
                    else
                    {
                        s.TestAccess(CuMemFlags.InDeviceMemory);
                        return GetBytes(s.devicePtr);
                    }

                case QValue.Types.QVT_LAMBDAEXPRESSION:

                    var l = (QLambdaExpression)value.value;
                    return GetBytes(GetFunctionPointer(l));

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Reads max_dims 32-bit dimensions that follow the data pointer. Example: with three
        /// dimensions they sit at offset + CUDEVICEPTR_SIZE and at 4 and 8 bytes past that.
        /// </summary>
        static int[] UnmarshalMatrixDims(MemorySpan<byte> src, long offset, int max_dims)
        {
            offset += CuEngine.CUDEVICEPTR_SIZE; // get passed the matrix data pointer

            var dims = new int[max_dims];
            for (int i = 0; i < max_dims; i++)
                dims[i] = src.ReadInt32(offset + i * 4);

            return dims;
        }

        //  Purpose: Reads back the pointers
        public static QValue UnmarshalPointer(MemorySpan<byte> src, long offset, QTypeInfo type, List<IRefCountable> createList)
        {
            CUdeviceptr devptr;

            // The pointer width follows the CUDA mode: 4 bytes for CUDA32 and 8 otherwise.
            if (CuEngine.CUDA32)
                devptr = (CUdeviceptr)src.ReadUInt32(offset);
            else
                devptr = (CUdeviceptr)src.ReadUInt64(offset);

            // If it is a NULL pointer, easy road to Nashville
            if (devptr == default(CUdeviceptr)) return new QValue(type.typeSpec, null);

            // A registered owner is reused as it is, without being added to createList.
            var gcobj = CuPin.GetOwner(devptr);
            
            // If not found, then it is an object in unregistered dynamic memory.
            // wrap it in a CuTypedObject or CuMatrix class
            if (gcobj == null)
            {
                var engine = CuMgr.Engine;

                // A typed object found here is created and flagged as living on the device with
                // newer data there, while matrices are built around the pointer with the
                // dimensions read after it. Each wrapper is registered with the dynamic memory
                // manager and added to createList so that the caller releases it.
                if (engine.IsUnregisteredDynamicMemoryPointer(devptr))
                {
                    switch (type.typeSpec)
                    {
                        case QValue.Types.QVT_TYPEDOBJECT:
                            var co = type.typedObjectDef.CreateInstance<CuTypedObject>(engine, true, null);
                            co.IFoundYouInGPUMemoryAt(devptr);
                            gcobj = co;
                            break;

                        case QValue.Types.QVT_MATRIX:
                            gcobj = new CuMatrix(type.GetElementType().GetRawType(engine.TypeEnvironment), devptr, UnmarshalMatrixDims(src, offset, type.max_dims));
                            break;

                        case QValue.Types.QVT_COMPLEXMATRIX:
                            gcobj = new CuComplexMatrix(type.GetElementType().GetRawType(engine.TypeEnvironment), devptr, UnmarshalMatrixDims(src, offset, type.max_dims));
                            break;

                        default:
                            throw new NotImplementedException(string.Format("Unmarshalling an object of type '{0}' from dynamic kernel memory is not implemented yet", type.ToString()));
                    }

                    engine.dynamicMemoryMgr.RegisterObject(gcobj);
                    createList.Add((IRefCountable)gcobj);
                }
                else
                    throw new ApplicationException("Invalid pointer operation in device memory: the kernel function wrote a pointer value to memory that Quasar could not validate.");
            }

            return new QValue(type.typeSpec, gcobj);
        }

        // Returns LE bytes equal to the pointer
        static byte[] GetBytes(CUdeviceptr devicePtr)
        {
            // The byte count follows the CUDA pointer width rather than the host's.
            if (CuEngine.CUDA32)
                return BitConverter.GetBytes(((UIntPtr)devicePtr).ToUInt32());
            else
                return BitConverter.GetBytes(((UIntPtr)devicePtr).ToUInt64());
        }

        /// <summary>
        /// Host pointers use the width of IntPtr in the running process.
        /// </summary>
        static byte[] GetBytes(IntPtr ptr)
        {
            if (IntPtr.Size == 4)
                return BitConverter.GetBytes(ptr.ToInt32());
            else
                return BitConverter.GetBytes(ptr.ToInt64());
        }
    }
}
