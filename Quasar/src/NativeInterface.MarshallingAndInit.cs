/*
 * Converts values between managed QValue objects and the fixed-layout QValue_t32/QValue_t64
 * structures exchanged with native Quasar code, picking the layout from IntPtr.Size on every call.
 * Scalars travel inline, with the shared dblScalar flag choosing the double or single fields in
 * both directions. Matrices, strings and objects travel as handles made by CreateHandle and
 * resolved again by GetObjFromHandle. InitModule sets dblScalar and creates the host. The static
 * InitHost reads a QuasarContext from shared memory, runs InitModule, fills the delegates and
 * writes the context back, while the Hyperion engine assembly is reached only through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;

using Quasar;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using Quasar.Interpreter;


namespace Quasar
{
    using QObjectHandle=System.IntPtr;


	public partial class NativeInterface
	{
        /// <summary>
        /// unmarshals a value container structure from quasar-native code to a C# QValue object (32 bit)
        /// </summary> 
        /// <param name="val"></param>
        /// <returns></returns>
        protected QValue UnmarshalValue(QValue_t32 val)
        {
            QValue ret;

            // Dispatches on the native type tag. Scalar kinds read inline fields, and every array,
            // string and object kind resolves privateObj through GetObjFromHandle, so that handle
            // must have been made by CreateHandle. Vectors, matrices, cubes and n-cubes all become
            // one QVT_MATRIX value, because the dimension count is kept inside the Matrix object
            // itself.
            switch (val.dataType)
            {
                // Void carries no payload, so privateObj is not read.
                case DataTypes.TYPE_VOID: ret = QValue.Empty; break;
                // The structure is read with no per-value precision flag, so dblScalar must agree
                // with the precision the native side wrote.
                case DataTypes.TYPE_SCALAR: ret = dblScalar ? new QValue(val.dblVal) : new QValue(val.fltVal); break;
                case DataTypes.TYPE_INT: ret = new QValue(val.intVal); break;
                case DataTypes.TYPE_COMPLEXSCALAR: ret = dblScalar ? new QValue(val.dblCplxVal) : new QValue(val.fltCplxVal); break;
                case DataTypes.TYPE_VEC: ret = new QValue(QValue.Types.QVT_MATRIX, GetObjFromHandle<Matrix>(val.privateObj)); break;
                case DataTypes.TYPE_MAT: ret = new QValue(QValue.Types.QVT_MATRIX, GetObjFromHandle<Matrix>(val.privateObj)); break;
                case DataTypes.TYPE_CUBE: ret = new QValue(QValue.Types.QVT_MATRIX, GetObjFromHandle<Matrix>(val.privateObj)); break;
                case DataTypes.TYPE_NCUBE: ret = new QValue(QValue.Types.QVT_MATRIX, GetObjFromHandle<Matrix>(val.privateObj)); break;
                case DataTypes.TYPE_CVEC: ret = new QValue(QValue.Types.QVT_COMPLEXMATRIX, GetObjFromHandle<ComplexMatrix>(val.privateObj)); break;
                case DataTypes.TYPE_CMAT: ret = new QValue(QValue.Types.QVT_COMPLEXMATRIX, GetObjFromHandle<ComplexMatrix>(val.privateObj)); break;
                case DataTypes.TYPE_CCUBE: ret = new QValue(QValue.Types.QVT_COMPLEXMATRIX, GetObjFromHandle<ComplexMatrix>(val.privateObj)); break;
                case DataTypes.TYPE_NCCUBE: ret = new QValue(QValue.Types.QVT_COMPLEXMATRIX, GetObjFromHandle<ComplexMatrix>(val.privateObj)); break;
                case DataTypes.TYPE_STRING: ret = new QValue(QValue.Types.QVT_STRING, GetObjFromHandle<string>(val.privateObj)); break;
                case DataTypes.TYPE_LAMBDAEXPR: ret = new QValue(QValue.Types.QVT_LAMBDAEXPRESSION, GetObjFromHandle<QLambdaExpression>(val.privateObj)); break;
                case DataTypes.TYPE_TYPEDOBJECT: ret = new QValue(QValue.Types.QVT_TYPEDOBJECT, GetObjFromHandle<QTypedObject>(val.privateObj)); break;
                case DataTypes.TYPE_UNTYPEDOBJECT: ret = new QValue(QValue.Types.QVT_UNTYPEDOBJECT, GetObjFromHandle<QObject>(val.privateObj)); break;
                case DataTypes.TYPE_TYPEINFO: ret = new QValue(QValue.Types.QVT_TYPEINFO, GetObjFromHandle<QTypeInfo>(val.privateObj)); break;
                // The resolved named parameter is assigned to ret directly, without the
                // two-argument constructor that tags the other object kinds.
                case DataTypes.TYPE_NAMEDPARAM: ret = GetObjFromHandle<QNamedParam>(val.privateObj); break;

                default:
                    // Any other tag throws NotImplementedException, including integer tags such as
                    // TYPE_INT8 that ElemTypeToDataType produces for matrix elements.
                    throw new NotImplementedException();
            }

            return ret;
        }

        /// <summary>
        /// unmarshals a value container structure from quasar-native code to a .Net QValue object (64 bit)
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        protected QValue UnmarshalValue(QValue_t64 val)
        {
            QValue ret;

            // Mirrors the 32-bit overload tag for tag, reading the 64-bit layout. For the real
            // matrix kinds, the resolved Matrix is assigned to ret directly rather than passed
            // through the two-argument constructor.
            switch (val.dataType)
            {
                case DataTypes.TYPE_VOID: ret = QValue.Empty; break;
                case DataTypes.TYPE_SCALAR: ret = dblScalar ? new QValue(val.dblVal) : new QValue(val.fltVal); break;
                case DataTypes.TYPE_INT: ret = new QValue(val.intVal); break;
                case DataTypes.TYPE_COMPLEXSCALAR: ret = dblScalar ? new QValue(val.dblCplxVal) : new QValue(val.fltCplxVal); break;
                case DataTypes.TYPE_VEC: ret = GetObjFromHandle<Matrix>(val.privateObj); break;
                case DataTypes.TYPE_MAT: ret = GetObjFromHandle<Matrix>(val.privateObj); break;
                case DataTypes.TYPE_CUBE: ret = GetObjFromHandle<Matrix>(val.privateObj); break;
                case DataTypes.TYPE_NCUBE: ret = GetObjFromHandle<Matrix>(val.privateObj); break;
                case DataTypes.TYPE_CVEC: ret = new QValue(QValue.Types.QVT_COMPLEXMATRIX, GetObjFromHandle<ComplexMatrix>(val.privateObj)); break;
                case DataTypes.TYPE_CMAT: ret = new QValue(QValue.Types.QVT_COMPLEXMATRIX, GetObjFromHandle<ComplexMatrix>(val.privateObj)); break;
                case DataTypes.TYPE_CCUBE: ret = new QValue(QValue.Types.QVT_COMPLEXMATRIX, GetObjFromHandle<ComplexMatrix>(val.privateObj)); break;
                case DataTypes.TYPE_NCCUBE: ret = new QValue(QValue.Types.QVT_COMPLEXMATRIX, GetObjFromHandle<ComplexMatrix>(val.privateObj)); break;
                case DataTypes.TYPE_STRING: ret = new QValue(QValue.Types.QVT_STRING, GetObjFromHandle<string>(val.privateObj)); break;
                case DataTypes.TYPE_LAMBDAEXPR: ret = new QValue(QValue.Types.QVT_LAMBDAEXPRESSION, GetObjFromHandle<QLambdaExpression>(val.privateObj)); break;
                case DataTypes.TYPE_TYPEDOBJECT: ret = new QValue(QValue.Types.QVT_TYPEDOBJECT, GetObjFromHandle<QTypedObject>(val.privateObj)); break;
                case DataTypes.TYPE_UNTYPEDOBJECT: ret = new QValue(QValue.Types.QVT_UNTYPEDOBJECT, GetObjFromHandle<QObject>(val.privateObj)); break;
                case DataTypes.TYPE_TYPEINFO: ret = new QValue(QValue.Types.QVT_TYPEINFO, GetObjFromHandle<QTypeInfo>(val.privateObj)); break;
                case DataTypes.TYPE_NAMEDPARAM: ret = GetObjFromHandle<QNamedParam>(val.privateObj); break;

                default:
                    throw new NotImplementedException();
            }

            return ret;
        }


        /// <summary>
        /// unmarshals a value container structure from quasar-native code to a .Net QValue object.
        /// </summary>
        /// <param name="ptr"></param>
        /// <returns></returns>
        protected QValue UnmarshalValue(IntPtr ptr)
        {
            QValue ret;

            // The process bitness decides which layout is read. For example, a 64-bit process,
            // where IntPtr.Size is 8, reads a QValue_t64 at ptr.
            if (IntPtr.Size == 4)
            {
                // PtrToStructure copies the native bytes into a managed struct, so later native
                // writes at ptr do not change val.
                QValue_t32 val = (QValue_t32)Marshal.PtrToStructure(ptr, typeof(QValue_t32));
                ret = UnmarshalValue(val);
            }
            else
            {
                QValue_t64 val = (QValue_t64)Marshal.PtrToStructure(ptr, typeof(QValue_t64));
                ret = UnmarshalValue(val);
            }

            return ret;
        }


        /// <summary>
        /// unmarshals a value container structure from quasar-native code to a .Net QValue object.
        /// </summary>
        /// <param name="value">QValue_t32 or QValue_t64 structure depending on the architecture</param>
        /// <returns></returns>
        public QValue UnmarshalObjValue(object value)
        {
            QValue ret;

            // value must be a boxed structure of the matching layout. The unboxing cast throws
            // InvalidCastException otherwise, for example when a QValue_t32 is passed in a 64-bit
            // process.
            if (IntPtr.Size == 4)
                ret = UnmarshalValue((QValue_t32)value);
            else
                ret = UnmarshalValue((QValue_t64)value);

            return ret;
        }


        /// <summary>
        /// marshals a .Net QValue object to a value container structure for quasar-native code.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public object MarshalObjValue(QValue val)
        {
            // The structure is returned boxed, so callers need not know the layout.
            // UnmarshalObjValue in the same process reverses the conversion.
            return IntPtr.Size == 4 ? (object)MarshalValue32(val) : (object)MarshalValue64(val);
        }


        /// <summary>
        /// marshals a .Net QValue object to a value container structure for quasar-native code.
        /// </summary>
        /// <param name="val"></param>
        /// <param name="ptr"></param>
        protected void MarshalValue(QValue val, IntPtr ptr)
        {
            // fDeleteOld is false, so whatever structure sat at ptr before is overwritten without
            // anything it referenced being released.
            if (IntPtr.Size == 4)
                Marshal.StructureToPtr(MarshalValue32(val), ptr, false);
            else
                Marshal.StructureToPtr(MarshalValue64(val), ptr, false);
        }


        /// <summary>
        /// marshals a .Net QValue object to a value container structure for quasar-native code (32 bit).
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        protected QValue_t32 MarshalValue32(QValue val)
        {
            QValue_t32 ret;
            // Fields that a case does not set keep their defaults, for example the dims and
            // elemType for scalars and strings.
            ret = new QValue_t32();


            switch (val.type)
            {
                case QValue.Types.QVT_SCALAR:
                    ret.dataType = DataTypes.TYPE_SCALAR;
                    // Convert accepts any numeric boxed value, so an int held in a scalar QValue
                    // still becomes a double or a float here.
                    if (dblScalar)
                        ret.dblVal = Convert.ToDouble(val.value);
                    else
                        ret.fltVal = Convert.ToSingle(val.value);
                    break;

                case QValue.Types.QVT_COMPLEXSCALAR:
                    ret.dataType = DataTypes.TYPE_COMPLEXSCALAR;

                    if (dblScalar)
                        ret.dblCplxVal = (Complex)val.value;
                    else
                        ret.fltCplxVal = (FltComplex)(Complex)val.value;

                    break;

                case QValue.Types.QVT_MATRIX:
                // Cell matrices share this path. They are sent as ordinary Matrix handles whose
                // element tag comes from ElemTypeToDataType.
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        Matrix m = (Matrix)val.value;

                        // numdims picks the tag: above 3 gives TYPE_NCUBE, 3 gives TYPE_CUBE, 2
                        // gives TYPE_MAT and anything lower gives TYPE_VEC. For example, a numdims
                        // of 3 becomes TYPE_CUBE.
                        ret.dataType = m.numdims > 3 ? DataTypes.TYPE_NCUBE :
                                       m.numdims == 3 ? DataTypes.TYPE_CUBE :
                                       m.numdims == 2 ? DataTypes.TYPE_MAT :
                                       DataTypes.TYPE_VEC;

                        ret.elemType = ElemTypeToDataType(m.elemTypeId, m.elemMaxDims);
                        // Only the first three extents travel in the structure. Higher dimensions
                        // of an n-cube are read from the Matrix behind the handle, as GetNDims
                        // does.
                        ret.dim1 = m.dim1;
                        ret.dim2 = m.dim2;
                        ret.dim3 = m.dim3;

                        // The handle lets GetObjFromHandle find this matrix again when native code
                        // passes the structure back.
                        ret.privateObj = CreateHandle(m);

                        break;
                    }

                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        ComplexMatrix m = (ComplexMatrix)val.value;

                        ret.dataType = m.numdims > 3 ? DataTypes.TYPE_NCCUBE :
                                       m.numdims == 3 ? DataTypes.TYPE_CCUBE :
                                       m.numdims == 2 ? DataTypes.TYPE_CMAT :
                                       DataTypes.TYPE_CVEC;

                        // Complex matrices always report TYPE_COMPLEXSCALAR elements, and their
                        // element type id is not consulted.
                        ret.elemType = DataTypes.TYPE_COMPLEXSCALAR;
                        ret.dim1 = m.dim1;
                        ret.dim2 = m.dim2;
                        ret.dim3 = m.dim3;

                        ret.privateObj = CreateHandle(m);

                        break;
                    }

                case QValue.Types.QVT_STRING: ret.dataType = DataTypes.TYPE_STRING; ret.privateObj = CreateHandle(val.value); break;
                case QValue.Types.QVT_LAMBDAEXPRESSION: ret.dataType = DataTypes.TYPE_LAMBDAEXPR; ret.privateObj = CreateHandle(val.value); break;
                // External functions are sent with the lambda tag. On the way back, UnmarshalValue
                // therefore resolves them as QLambdaExpression and tags them QVT_LAMBDAEXPRESSION.
                case QValue.Types.QVT_EXTERNAL_FUNCTION: ret.dataType = DataTypes.TYPE_LAMBDAEXPR; ret.privateObj = CreateHandle(val.value); break;
                // A null object is sent as a zero handle instead of as a handle to null.
                case QValue.Types.QVT_UNTYPEDOBJECT: ret.dataType = DataTypes.TYPE_UNTYPEDOBJECT; ret.privateObj = val.value == null ? IntPtr.Zero : CreateHandle(val.value); break;
                case QValue.Types.QVT_TYPEDOBJECT: ret.dataType = DataTypes.TYPE_TYPEDOBJECT; ret.privateObj = val.value == null ? IntPtr.Zero : CreateHandle(val.value); break;
                // Void carries no payload, and UnmarshalValue turns it back into QValue.Empty.
                case QValue.Types.QVT_VOID: ret.dataType = DataTypes.TYPE_VOID; ret.privateObj = IntPtr.Zero; break;
                case QValue.Types.QVT_TYPEINFO: ret.dataType = DataTypes.TYPE_TYPEINFO; ret.privateObj = CreateHandle(val.value); break;
                case QValue.Types.QVT_NAMED_PARAM: ret.dataType = DataTypes.TYPE_NAMEDPARAM; ret.privateObj = CreateHandle(val.value); break;

                default:
                    // Kinds without a native tag throw NotImplementedException.
                    throw new NotImplementedException();
            }

            return ret;
        }


        /// <summary>
        /// marshals a .Net QValue object to a value container structure for quasar-native code (64 bit).
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        protected QValue_t64 MarshalValue64(QValue val)
        {
            QValue_t64 ret;
            ret = new QValue_t64();


            // Applies the same mapping as MarshalValue32, written into the 64-bit layout. Any
            // change to one must be mirrored in the other so that both bitnesses send the same
            // tags.
            switch (val.type)
            {
                case QValue.Types.QVT_SCALAR:
                    ret.dataType = DataTypes.TYPE_SCALAR;
                    if (dblScalar)
                        ret.dblVal = Convert.ToDouble(val.value);
                    else
                        ret.fltVal = Convert.ToSingle(val.value);
                    break;

                case QValue.Types.QVT_COMPLEXSCALAR:
                    ret.dataType = DataTypes.TYPE_COMPLEXSCALAR;

                    if (dblScalar)
                        ret.dblCplxVal = (Complex)val.value;
                    else
                        ret.fltCplxVal = (FltComplex)(Complex)val.value;

                    break;

                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        Matrix m = (Matrix)val.value;

                        ret.dataType = m.numdims > 3 ? DataTypes.TYPE_NCUBE :
                                       m.numdims == 3 ? DataTypes.TYPE_CUBE :
                                       m.numdims == 2 ? DataTypes.TYPE_MAT :
                                       DataTypes.TYPE_VEC;

                        // elemMaxDims only affects the tag when the elements are themselves
                        // matrices or complex matrices.
                        ret.elemType = ElemTypeToDataType(m.elemTypeId, m.elemMaxDims);
                        ret.dim1 = m.dim1;
                        ret.dim2 = m.dim2;
                        ret.dim3 = m.dim3;

                        ret.privateObj = CreateHandle(m);

                        break;
                    }

                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        ComplexMatrix m = (ComplexMatrix)val.value;

                        ret.dataType = m.numdims > 3 ? DataTypes.TYPE_NCCUBE :
                                       m.numdims == 3 ? DataTypes.TYPE_CCUBE :
                                       m.numdims == 2 ? DataTypes.TYPE_CMAT :
                                       DataTypes.TYPE_CVEC;

                        ret.elemType = DataTypes.TYPE_COMPLEXSCALAR;
                        ret.dim1 = m.dim1;
                        ret.dim2 = m.dim2;
                        ret.dim3 = m.dim3;

                        ret.privateObj = CreateHandle(m);

                        break;
                    }

                case QValue.Types.QVT_STRING: ret.dataType = DataTypes.TYPE_STRING; ret.privateObj = CreateHandle(val.value); break;
                case QValue.Types.QVT_LAMBDAEXPRESSION: ret.dataType = DataTypes.TYPE_LAMBDAEXPR; ret.privateObj = CreateHandle(val.value); break;
                case QValue.Types.QVT_EXTERNAL_FUNCTION: ret.dataType = DataTypes.TYPE_LAMBDAEXPR; ret.privateObj = CreateHandle(val.value); break;
                case QValue.Types.QVT_UNTYPEDOBJECT: ret.dataType = DataTypes.TYPE_UNTYPEDOBJECT; ret.privateObj = val.value == null ? IntPtr.Zero : CreateHandle(val.value); break;
                case QValue.Types.QVT_TYPEDOBJECT: ret.dataType = DataTypes.TYPE_TYPEDOBJECT; ret.privateObj = val.value == null ? IntPtr.Zero : CreateHandle(val.value); break;
                case QValue.Types.QVT_TYPEINFO: ret.dataType = DataTypes.TYPE_TYPEINFO; ret.privateObj = CreateHandle(val.value); break;
                case QValue.Types.QVT_VOID: ret.dataType = DataTypes.TYPE_VOID; ret.privateObj = IntPtr.Zero; break;
                case QValue.Types.QVT_NAMED_PARAM: ret.dataType = DataTypes.TYPE_NAMEDPARAM; ret.privateObj = CreateHandle(val.value); break;

                default:
                    throw new NotImplementedException();
            }

            return ret;
        }


        /// <summary>
        /// translates an internal QMatrix.ElemTypeId to a public DataType
        /// </summary>
        /// <param name="elemTypeId"></param>
        /// <returns></returns>
        private static DataTypes ElemTypeToDataType(MatrixElemTypeId elemTypeId, ElemMaxDims elemMaxDims)
        {
            DataTypes ret;

            // Maps the managed element type id to the tag that native code uses for elements.
            // Several ids share one tag; for example, Single and Double both become TYPE_SCALAR.
            switch (elemTypeId)
            {
                case MatrixElemTypeId.Single:
                case MatrixElemTypeId.Double: ret = DataTypes.TYPE_SCALAR; break;

                case MatrixElemTypeId.Int8: ret = DataTypes.TYPE_INT8; break;
                case MatrixElemTypeId.UInt8: ret = DataTypes.TYPE_UINT8; break;
                case MatrixElemTypeId.Int16: ret = DataTypes.TYPE_INT16; break;
                case MatrixElemTypeId.UInt16: ret = DataTypes.TYPE_UINT16; break;
                case MatrixElemTypeId.Int32: ret = DataTypes.TYPE_INT; break;
                case MatrixElemTypeId.UInt32: ret = DataTypes.TYPE_UINT32; break;
                case MatrixElemTypeId.Int64: ret = DataTypes.TYPE_INT64; break;
                case MatrixElemTypeId.UInt64: ret = DataTypes.TYPE_UINT64; break;

                case MatrixElemTypeId.TypedObject: ret = DataTypes.TYPE_TYPEDOBJECT; break;        // the native code has no notion of untyped/typed objects
                case MatrixElemTypeId.TypedObjectPtr: ret = DataTypes.TYPE_TYPEDOBJECT; break;     // the native code has no notion of untyped/typed objects

                // For nested matrices, the declared maximum element dimensionality picks the tag:
                // _1D gives TYPE_VEC, _2D gives TYPE_MAT, _3D gives TYPE_CUBE, and any other value
                // gives TYPE_NCUBE.
                case MatrixElemTypeId.Matrix: ret = elemMaxDims == ElemMaxDims._1D ? DataTypes.TYPE_VEC : elemMaxDims == ElemMaxDims._2D ? DataTypes.TYPE_MAT : elemMaxDims == ElemMaxDims._3D ? DataTypes.TYPE_CUBE : DataTypes.TYPE_NCUBE; break;
                case MatrixElemTypeId.ComplexMatrix: ret = elemMaxDims == ElemMaxDims._1D ? DataTypes.TYPE_CVEC : elemMaxDims == ElemMaxDims._2D ? DataTypes.TYPE_CMAT : elemMaxDims == ElemMaxDims._3D ? DataTypes.TYPE_CCUBE : DataTypes.TYPE_NCCUBE; break;
                // QValue elements have no single native tag and are sent as TYPE_VOID, the same as
                // unknown ids below.
                case MatrixElemTypeId.QValue: ret = DataTypes.TYPE_VOID; break;

                case MatrixElemTypeId.SingleComplex:
                case MatrixElemTypeId.DoubleComplex:
                // All complex precisions, half included, share TYPE_COMPLEXSCALAR.
                case MatrixElemTypeId.HalfComplex: ret = DataTypes.TYPE_COMPLEXSCALAR; break;

                case MatrixElemTypeId.TypeInfo: ret = DataTypes.TYPE_TYPEINFO; break;

                default: ret = DataTypes.TYPE_VOID; break;
            }

            return ret;
        }


        /// <summary>
        /// returns the dimension vector of a matrix or complex matrix instance
        /// <param name="matrixHandle"></param>
        /// <param name="dims"></param>
        /// </summary>
        private bool GetNDims(IntPtr matrixHandle, IntPtr dims, ref int nDimsWritten)
        {
            // The handle is resolved as IRefCountable and then tested against both matrix classes.
            // Any other object records an error and returns false.
            IRefCountable o = GetObjFromHandle<IRefCountable>(matrixHandle);

            // dispatch depending on the type of matrix

            if (o is Matrix)
            {
                Matrix m = (Matrix)o;
                // nDimsWritten enters as the capacity of dims in ints and leaves as the count
                // used. For a one-dimensional matrix, the count is the first non-singleton index
                // plus one. If that index is 1, n becomes the smaller of the capacity and 2.
                int n = Math.Min(nDimsWritten, m.numdims == 1 ? (CoreUtils.GetFirstNonSingletonDim(m.dims)+1) : m.numdims);

                for (int i = 0; i < n; i++)
                    Marshal.WriteInt32(dims, 4 * i, m.dims[i]);

                nDimsWritten = n;

                return true;
            }
            else if (o is ComplexMatrix)
            {
                ComplexMatrix m = (ComplexMatrix)o;
                int n = Math.Min(nDimsWritten, m.numdims == 1 ? (CoreUtils.GetFirstNonSingletonDim(m.dims)+1) : m.numdims);

                // Here the loop is also bounded by the length of m.dims.
                for (int i = 0; i < n && i < m.dims.Length; i++)
                    Marshal.WriteInt32(dims, 4 * i, m.dims[i]);

                nDimsWritten = n;

                return true;
            }
            else
            {
                // The error is stored through SetLastError instead of being thrown, so the failure
                // reaches the caller only as a false result.
                SetLastError(new InvalidOperationException("Could not determine the dimensions for this object!"));
                return false;
            }
        }


        /// <summary>
        /// unloads the named module from the host environment.
        /// </summary>
        /// <param name="moduleName"></param>
        private bool UnloadModule(string moduleName)
        {
            // Forwards to the host, so host must already have been set by InitModule or InitHost.
            return host.UnloadModule(moduleName);
        }


        /// <summary>
        /// queries various host properties like the CUDA context or streams.
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="param"></param>
        /// <param name="dst"></param>
        /// <param name="nBytes"></param>
        protected virtual bool QueryProperty(HostProperties prop, int param, IntPtr dst, IntPtr nBytes)
        {
            bool ret = false;
            // Only the two OpenCL properties are handled. Any other property leaves ret false and
            // writes nothing to dst.
            switch (prop)
            {
                case HostProperties.OPENCL_CURRENT_CONTEXT:
                    {
                        Assembly hyperionAssembly = GetHyperionAssembly();
                        // ClMgr is found by name in the Hyperion assembly, and its public static
                        // method is invoked with the host's computation engine. The result is
                        // unboxed as IntPtr.
                        Type cct = hyperionAssembly.GetType("Quasar.HyperionEngine.Devices.OpenCL.ClMgr");
                        IntPtr ctx = (IntPtr)cct.InvokeMember("GetOpenCLContext", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { host.ComputationEngine });

                        // nBytes is used as an integer size, not dereferenced, and must equal the
                        // pointer size, for example 8 in a 64-bit process. Otherwise nothing is
                        // written and false is returned.
                        if (nBytes.ToInt32() == IntPtr.Size)
                        {
                            Marshal.WriteIntPtr(dst, ctx);
                            ret = true;
                        }

                        break;
                    }

                case HostProperties.OPENCL_COMMANDQUEUE:
                    {
                        Assembly hyperionAssembly = GetHyperionAssembly();
                        Type cct = hyperionAssembly.GetType("Quasar.HyperionEngine.Devices.OpenCL.ClMgr");
                        // The command queue lookup also passes param, the caller's integer
                        // argument, to GetOpenCLCommandQueue.
                        IntPtr stream = (IntPtr)cct.InvokeMember("GetOpenCLCommandQueue", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { host.ComputationEngine, param });

                        if (nBytes.ToInt32() == IntPtr.Size)
                        {
                            Marshal.WriteIntPtr(dst, stream);
                            ret = true;
                        }

                        break;
                    }
            }

            return ret;
        }


        /// <summary>
        /// Turns a device name into either a computation preference or a device config file name.
        /// Each accepted name sets exactly one of the two outputs.
        /// </summary>
        protected internal static void ParseDeviceName(string deviceName, out RuntimeSystem.ComputationPreference pref, out string hyperionDeviceConfigFile )
        {
            // These defaults match the config-file case, where pref stays None and only the file
            // name is filled in.
            pref = RuntimeSystem.ComputationPreference.None;
            hyperionDeviceConfigFile = null;

            // Matching ignores case, so "CPU" and "Cuda" are accepted. "cuda" maps to the GPU
            // preference.
            switch (deviceName.ToLower())
            {
                case "cpu": pref = RuntimeSystem.ComputationPreference.CPU; break;
                case "cuda": pref = RuntimeSystem.ComputationPreference.GPU; break;
                default:

                    // Any name ending in .device.xml, in any case, is taken as a device
                    // description file and passed on unchanged. Any other name throws.
                    if (deviceName.ToLower().EndsWith(".device.xml"))
                    {
                        // looks like its a device description file
                        hyperionDeviceConfigFile = deviceName;
                    }
                    else
                        throw new InvalidOperationException("Unrecognized computation device: " + deviceName);
                    
                    break;
            }
        }

        /// <summary>
        /// Builds a computation engine from an XML device description. It first locates the file,
        /// then calls the Hyperion factory through reflection.
        /// </summary>
        protected internal static IComputationEngine CreateHyperionComputationEngine(string configFile, Computations.Runtime.RuntimeSettings runtimeSettings)
        {
            List<string> searchDirs = new List<string>();
            // configFilePath is passed by ref, so LocateFile can replace it with the path it
            // finds. That value is what the factory receives.
            string configFilePath = configFile;

            RuntimeSystem.LocateFileDirs foundInDir;
            // The full path and the assembly, application, base and startup directories are all
            // allowed as places to search. On failure, only the file name appears in the exception
            // text.
            if (!RuntimeSystem.LocateFile(ref configFilePath,
                                            ref searchDirs,
                                            RuntimeSystem.LocateFileDirs.FullPath |
                                            RuntimeSystem.LocateFileDirs.AssemblyDirectory |
                                            RuntimeSystem.LocateFileDirs.ApplicationDirectory |
                                            RuntimeSystem.LocateFileDirs.BaseDirectory |
                                            RuntimeSystem.LocateFileDirs.StartupDirectory,
                                            out foundInDir))
            {
                throw new InvalidOperationException(string.Format("Could not find device config file '{0}'!", Path.GetFileName(configFilePath)));
            }   

            Assembly hyperionAssembly = GetHyperionAssembly();
            Type cct = hyperionAssembly.GetType("Quasar.HyperionEngine.Devices.DeviceConfigManager");
            // The factory is called by name through reflection, so this code compiles without a
            // reference to the Hyperion assembly. A missing type or method only shows up at run
            // time.
            return (IComputationEngine)cct.InvokeMember("CreateComputationEngineFromXmlConfig", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { configFilePath, runtimeSettings });
        }


        /// <summary>
        /// Returns the Hyperion engine assembly, loading it by name only when the search of loaded
        /// assemblies finds none.
        /// </summary>
        private static Assembly GetHyperionAssembly()
        {
            Assembly hyperionAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == "Quasar.HyperionEngine");
            if (hyperionAssembly == null)
                hyperionAssembly = AppDomain.CurrentDomain.Load("Quasar.HyperionEngine");
            return hyperionAssembly;
        }


        /// <summary>
        /// initializes the Quasar native interface using the given computation device.
        /// </summary> 
        /// <param name="deviceName"></param>
        /// <param name="useDoublePrecision"></param>
        protected virtual bool InitModule(string deviceName, bool useDoublePrecision, out string errorMsg)
        {
            errorMsg = null;

            // dblScalar must be set before any marshaling, because every scalar conversion in this
            // class reads it.
            dblScalar = useDoublePrecision;
            ScalarTypes scalarType = dblScalar ? ScalarTypes.Double : ScalarTypes.Single;

            try
            {
                // Host creation errors are caught and reported through errorMsg instead of
                // propagating. In that case host keeps whatever value it had before.
                host = (QuasarHost)QuasarHost.Create(deviceName, false, scalarType, true);
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
            }

            return true;
        }


        /// <summary>
        /// returns the type of a QValue container structure for the current architecture
        /// </summary>
        public static Type QValueNativeType
        {
            // Lets callers size or allocate the matching native structure without testing
            // IntPtr.Size themselves.
            get { return IntPtr.Size == 4 ? typeof(QValue_t32) : typeof(QValue_t64); }
        }


        /// <summary>
        /// Prepares the managed side for an in-process caller and returns the context boxed as
        /// object.
        /// </summary>
        public object InitHost()
        {
            // While an interpreter context exists, the host is rebuilt from the engine and
            // interpreter of the context returned by Peek on every call, replacing any earlier
            // host.
            if (DirectInterpreter.Contexts.Count > 0)
            {
                DirectInterpreter interpreter = DirectInterpreter.Contexts.Peek().Interpreter;
                host = (QuasarHost)QuasarHost.Create(interpreter.Engine, interpreter);
            }

            // The context structure is built only once. Later calls return the stored ctx with the
            // names written here unchanged.
            if (!hostInitialized)
            {
                ctx = New<QuasarContext>();
                SetupDelegates(ref ctx);
                // The device name is written as "cuda" whichever host was chosen above.
                StringMarshaler.WriteString(ctx.deviceName, "cuda");
                StringMarshaler.WriteString(ctx.runtimeName, "Quasar .Net runtime");
                ctx.structSize = Marshal.SizeOf(typeof(QuasarContext));
                hostInitialized = true;
            }

            return ctx;
        }

        /// <summary>
        /// Opens the shared memory through which the static InitHost exchanges a QuasarContext.
        /// </summary>
        protected static MemoryMappedFile AccessSharedMemory()
        {
#pragma warning disable 162
            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
                return MemoryMappedFile.OpenExisting("quasar_init", MemoryMappedFileRights.ReadWrite);
            else
                return MemoryMappedFile.CreateFromFile("/tmp/quasar_init", FileMode.Open);
#pragma warning restore 162
        }


        /// <summary>
        /// Initializes the Quasar Native Interface from a system call.
        /// The QuasarContext is read from a memory mapped file named "quasar_init".
        /// Then the following steps are performed:
        /// * acquire device name from ctx
        /// * call InitModule()
        /// * setup the exported function pointers in ctx
        /// * write back ctx to the memory mapped file
        /// </summary>
        /// <param name="unused"></param>
        /// <returns></returns>
        public static int InitHost(string unused)
        {
            // A fresh NativeInterface is created for each call, and the string argument is never
            // read.
            NativeInterface nif = new NativeInterface();
            int ret;

            try
            {
                // read in the QuasarContext structure
                // acquire device name from ctx
                // call InitModule(..., out QuasarContext ctx);
                // populate the exported function pointers in ctx
                // write back ctx

                using (MemoryMappedFile mmf = AccessSharedMemory())
                using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor())
                {
                    // Exactly the marshaled size of QuasarContext is read from offset 0, so both
                    // processes must agree on that layout.
                    byte[] data = new byte[Marshal.SizeOf(typeof(QuasarContext))];
                    accessor.ReadArray(0, data, 0, data.Length);

                    QuasarContext ctx = StructFromByteArray<QuasarContext>(data);
                    string deviceName = StringMarshaler.ReadString(ctx.deviceName);

                    // An empty device name skips InitModule and leaves errorMsg in ctx untouched.
                    // The delegates are still set up and the context is still written back.
                    if (!string.IsNullOrEmpty(deviceName))
                    {
                        string errorMsg;
                        // Any scalar type other than Single selects double precision.
                        nif.InitModule(deviceName, ctx.scalarType != ScalarTypes.Single, out errorMsg);
                        StringMarshaler.WriteString(ctx.errorMsg, errorMsg);
                    }

                    nif.SetupDelegates(ref ctx);

                    // The updated context is serialized into the same buffer and written back at
                    // offset 0. That write is how the results reach the other user of the mapping.
                    StructToByteArray(ctx, data);
                    accessor.WriteArray(0, data, 0, data.Length);
                }

                ret = 0;
            }
            catch (Exception e)
            {
                // A failure prints the message and stack trace to standard output and returns 1,
                // while success returns 0. An exception raised before WriteArray leaves the shared
                // memory unchanged.
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                ret = 1;
            }

            return ret;
        }


        /// <summary>
        /// gets a MachineInfo descriptor
        /// </summary>
        /// <param name="machineInfo"></param>
        /// <returns></returns>
        private bool GetMachineInfo(out MachineInfo machineInfo)
        {
            // Copies the managed machine description field by field into the native-layout
            // MachineInfo, writing strings through StringMarshaler.
            Quasar.MachineInfo mi  = QuasarHost.GetMachineInfo();
            machineInfo = New<MachineInfo>();

            StringMarshaler.WriteString(machineInfo.hostName, mi.hostName);
            StringMarshaler.WriteString(machineInfo.domainName, mi.domainName);
            StringMarshaler.WriteString(machineInfo.ipAddress, mi.ipAddress);

            machineInfo.cpu.numCPUcores = mi.cpu.numCPUcores;
            StringMarshaler.WriteString(machineInfo.cpu.cpuName, mi.cpu.cpuName);
            machineInfo.cpu.platform = mi.cpu.platform;
            // Version strings are parsed with new Version, which throws on text that is not a
            // valid version.
            machineInfo.cpu.platformVersion = new Version(mi.cpu.platformVersion);
            machineInfo.cpu.archBits = mi.cpu.archBits;
            machineInfo.cpu.totalMemory = mi.cpu.totalMemory;

            machineInfo.cuda.driverVersion = new Version(mi.cuda.driverVersion);
            machineInfo.cuda.runtimeVersion = new Version(mi.cuda.runtimeVersion);
            machineInfo.cuda.archBits = mi.cuda.archBits;
            machineInfo.cuda.installed = mi.cuda.installed ? (byte)1 : (byte)0;

            // numPlatforms is taken from the same array that is marshaled, so the count and the
            // pointer stay in step; the same holds for the device list below.
            machineInfo.opencl.numPlatforms = mi.opencl.platforms.Length;
            machineInfo.opencl.platforms = MarshalPlatforms(mi.opencl.platforms);
            machineInfo.opencl.installed = mi.opencl.installed ? (byte)1 : (byte)0;

            machineInfo.numComputationDevices = mi.computationDevices.Length;
            machineInfo.computationDevices = MarshalComputationDevices(mi.computationDevices);

            // The method returns true whenever it completes; failures surface as exceptions
            // instead.
            return true;
        }

        /// <summary>
        /// Copies device descriptions into unmanaged memory as a table of pointers that native code
        /// can walk.
        /// </summary>
        private static IntPtr MarshalComputationDevices(Quasar.ComputationDeviceInfo[] computationDeviceInfo)
        {
            // Each managed device record is first mapped to a native-layout struct, then copied
            // into unmanaged memory.
            ComputationDeviceInfo[] nativeComputationDeviceInfo = CoreUtils.Map(computationDeviceInfo, (Quasar.ComputationDeviceInfo q) =>
                {
                    ComputationDeviceInfo z = New<ComputationDeviceInfo>();

                    z.target = q.target;
                    z.ordinal = q.ordinal;
                    // deviceId names the target as "cpu", "cuda" or "opencl", and for any other
                    // target falls back to the device config file.
                    StringMarshaler.WriteString(z.deviceId, q.target == ModuleTargets.CPU ? "cpu" : q.target == ModuleTargets.CUDA ? "cuda" : q.target == ModuleTargets.OpenCL ? "opencl" : q.deviceConfigFile);
                    StringMarshaler.WriteString(z.name, q.name);
                    StringMarshaler.WriteString(z.shortName, q.shortName);
                    StringMarshaler.WriteString(z.vendor, q.vendor);
                    StringMarshaler.WriteString(z.driverVersion, q.driverVersion);
                    z.totalMemory = q.totalMemory;
                    z.available = q.available ? (byte)1 : (byte)0;
                    StringMarshaler.WriteString(z.deviceConfigFile, q.deviceConfigFile);

                    return z;
                });

            // allocate the array of ComputationDeviceInfo structs
            int size1 = Marshal.SizeOf(typeof(ComputationDeviceInfo));
            // The result is a table with one IntPtr per device, each pointing to its own
            // AllocHGlobal block holding one struct. For example, three devices in a 64-bit
            // process give a 24-byte table plus three struct blocks.
            IntPtr ptr1 = Marshal.AllocHGlobal(computationDeviceInfo.Length * IntPtr.Size);

            for (int i = 0; i < computationDeviceInfo.Length; i++)
            {
                IntPtr ptr2 = Marshal.AllocHGlobal(size1);

                // fDeleteOld is false because each block is freshly allocated and holds no earlier
                // struct to release.
                Marshal.StructureToPtr(nativeComputationDeviceInfo[i], ptr2, false);
                Marshal.WriteIntPtr(ptr1 + i * IntPtr.Size, ptr2);
            }

            return ptr1;
        }
    }
}
