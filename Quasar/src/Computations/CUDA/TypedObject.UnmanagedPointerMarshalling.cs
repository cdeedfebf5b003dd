/*
 * Writes and reads pointer fields when typed objects are marshalled into unmanaged host memory.
 * MarshalUnmanagedPointer returns the unmanaged address of a referenced matrix, complex matrix or
 * typed object, and a function pointer for lambdas. UnmarshalUnmanagedPointer maps an address read
 * back to its registered owner, or wraps unregistered dynamic memory in a new object that the
 * caller releases through createList.
 */
using System;
using System.Collections.Generic;

using GASS.CUDA;
using GASS.CUDA.Types;

using Quasar.Computations.CPU;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Computations.CUDA
{
    public unsafe partial class CuTypedObject : QTypedObject
    {
        //  Purpose: Returns unmanaged pointer or array.
        public static byte[] MarshalUnmanagedPointer(QValue value)
        {
            // Unlike MarshalPointer, no transfer is triggered here; a null value writes a zero
            // pointer of host width.
            switch (value.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    
                    var m = (CuMatrix)value.value;
                    return m == null ? GetBytes(IntPtr.Zero) : GetBytes(m.unmanagedptr);

                case QValue.Types.QVT_COMPLEXMATRIX:
                    
                    var cm = (CuComplexMatrix)value.value;
                    return cm == null ? GetBytes(IntPtr.Zero) : GetBytes(cm.unmanagedptr);

                case QValue.Types.QVT_TYPEDOBJECT:

                    var s = (CuTypedObject)value.value;
                    if (s == null)
                        return GetBytes(IntPtr.Zero);
                    else
                        return GetBytes(s.unmanagedptr);

                case QValue.Types.QVT_LAMBDAEXPRESSION:

                    var l = (QLambdaExpression)value.value;
                    // Lambdas use the CPU typed object's function pointer.
                    var fPtr = CpuTypedObject.GetFunctionPointer(l);
                    return GetBytes(fPtr);

                default:
                    throw new NotImplementedException();
            }
        }

        //  Purpose: Reads back the unmanaged pointers
        //  Type is the expected type of the value, which can be used to determine the type of the pointer
        public static QValue UnmarshalUnmanagedPointer(MemorySpan<byte> src, long offset, QTypeInfo type, List<IRefCountable> createList)
        {
            // The pointer is read at host width.
            var unmanagedPtr = src.ReadIntPtr(offset);

            // If it is a NULL pointer, easy road to Nashville
            if (unmanagedPtr == IntPtr.Zero)
                return new QValue(type.typeSpec, null);

            // Find the owner of the pointer
            var gcobj = CpuPin.GetOwner(unmanagedPtr);

            // If not found, then it is an object in unregistered dynamic memory.
            // wrap it in a CuTypedObject or CuMatrix class
            if (gcobj == null)
            {
                // Instantiate objects out of unregistered dynamic memory
                var engine = CpuMgr.Engine;

                // Typed objects are only tagged with the address, while matrices and cell matrices
                // take their dimensions from after the pointer and are copied into managed memory
                // at once. Each wrapper is registered with the dynamic kernel memory manager and
                // added to createList.
                if (engine.IsUnregisteredDynamicMemoryPointer(unmanagedPtr))
                {
                    switch (type.typeSpec)
                    {
                        case QValue.Types.QVT_TYPEDOBJECT:
                            var co = type.typedObjectDef.CreateInstance<CuTypedObject>(engine, true, null);
                            ((CPU.IPinnableObject)co).IFoundYouInUnmanagedMemoryAt(unmanagedPtr);
                            gcobj = co;
                            break;

                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_CELLMATRIX:
                            gcobj = new CuMatrix(type.GetElementType().GetRawType(engine.TypeEnvironment), UnmarshalMatrixDims(src, offset, type.max_dims));
                            gcobj.IFoundYouInUnmanagedMemoryAt(unmanagedPtr);
                            gcobj.TransferToManagedMemory();
                            break;

                        case QValue.Types.QVT_COMPLEXMATRIX:
                            gcobj = new CuComplexMatrix(type.GetElementType().GetRawType(engine.TypeEnvironment), UnmarshalMatrixDims(src, offset, type.max_dims));
                            gcobj.IFoundYouInUnmanagedMemoryAt(unmanagedPtr);
                            gcobj.TransferToManagedMemory();
                            break;

                        default:
                            throw new NotImplementedException(string.Format("Unmarshalling an object of type '{0}' from dynamic kernel memory is not implemented yet", type.ToString()));
                    }
                    
                    CpuMgr.Engine.DynKernelMemoryMgr.RegisterObject(gcobj);
                    createList.Add((IRefCountable)gcobj);
                }
                else
                    throw new ApplicationException("Invalid pointer operation in device memory: the kernel function wrote a pointer value to memory that Quasar could not validate.");
            }

            // The value carries the expected type together with the found or new owner.
            return new QValue(type.typeSpec, gcobj);
        }
    }
}
