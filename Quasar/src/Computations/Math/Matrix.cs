/*
 * Holds a dense array of one element type, of any number of dimensions, in a flat managed array in
 * row-major order (the last index varies fastest). Around it sit element access, elementwise
 * arithmetic and comparisons, reductions and running folds along a dimension, the matrix product,
 * slicing by index vectors, factories, text output and type description. Most operations take the
 * element type at run time: they fetch a converter or calculator for elemTypeId from GenericTypes,
 * build the matching Generic* method through FastMethodInvoker, call it, and wrap the call in
 * optional profiler start and end calls. Element objects that carry reference counts gain a
 * reference when a new array takes copies of them and are released when an array is freed or a
 * slot is overwritten. An optional ICpuUnsafeArray mirrors the data in unmanaged memory; BeginRead
 * and BeginWrite pull dirty mirror data back before managed access, and the IPinnableObject
 * members pin the mirror and move data between the two copies.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Quasar.Compiler;
using Quasar.TypeSystem;
using Quasar.Profiler;
using Quasar.Remoting;
using Quasar.Computations.CPU;
using Quasar.Computations.Runtime.Dynamic;

namespace Quasar.Computations.Math
{
    /// <summary>Basic matrix class for representing vector, matrix and tensor data on the CPU.</summary>
    [System.Diagnostics.DebuggerDisplay("{ToStringDbg}")]
    [Serializable]
    public class Matrix : IPinnableObject, IDisposable, ISafeStringConvertible, IRefCountable
    {
        /// <summary>
        /// A sequential pair of pointer-sized fields, ptr and closureVars. Its size equals the 2 *
        /// IntPtr size that ElemSize gives FunctionPointer and RemoteObj elements.
        /// </summary>
        private struct MarshallableFunctionPointer
        {
            public IntPtr ptr;
            public IntPtr closureVars;
        }

        /// <summary>
        /// Selects how slice methods treat indices outside the data. With Default the converted
        /// index goes straight into array indexing, so the array bounds check throws. With Zero the
        /// Get methods return default(R) for that position and the Put methods skip it.
        /// </summary>
        public enum BoundaryExtensionModes
        {
            Default, Zero
        }

        /// <summary>
        /// Receives the current multi-index. Create and GenericInit pass one int[] instance and
        /// advance it in place with NextIndex after each call, so a callback sees new contents each
        /// time and must not keep the array.
        /// </summary>
        public delegate T InitFunction<out T>(int[] index);
        /// <summary>
        /// Combines the running accumulator with the next element, both as double. The folding
        /// methods below seed it with 0 for sums, 1 for products, double.MinValue for maxima and
        /// double.MaxValue for minima.
        /// </summary>
        public delegate double FoldingOperation (double A, double B);

        /// <summary>
        /// Flat element storage in row-major order. IsDisposed treats a null value as disposed, and
        /// TransferToManagedMemory allocates it when it is null and the unmanaged mirror holds
        /// newer data.
        /// </summary>
        protected Array elem;
        public Type elemType;
        /// <summary>
        /// Extents of every dimension. When the constructor gets up to three dims, this array is
        /// padded with 1s to exactly three entries; with more, it is a copy in which every entry
        /// after the first is raised to at least 1. Example: dims {4} become {4, 1, 1}.
        /// </summary>
        public readonly int[] dims;
        /// <summary>
        /// The first three extents are cached separately for the fixed 2-D and 3-D index formulas,
        /// where position = (m * dim2 + n) * dim3 + p.
        /// </summary>
        public readonly int dim1;
        public readonly int dim2;
        public readonly int dim3;
        /// <summary>
        /// Comes from CoreUtils.CountDims(dims) rather than dims.Length. CreateIndex sizes
        /// multi-indices by it, LinearizeIndex walks at most this many positions, and the 1-D
        /// checks in slicing and NextIndex compare against it.
        /// </summary>
        public readonly int numdims;
        /// <summary>
        /// Product of all extents. It gates every element loop in this class, and ReleaseElem and
        /// AddrefElem walk exactly this many slots.
        /// </summary>
        public readonly long numel;
        /// <summary>
        /// Carried over to derived matrices (Copy, Reshape, Transpose, Map). ElemSize uses it to
        /// size Matrix and ComplexMatrix elements, and GetTypeInfo passes it on as the max_dims of
        /// the element type.
        /// </summary>
        public readonly ElemMaxDims elemMaxDims;
        /// <summary>
        /// Decoded once from elemType in the constructor. Every per-type switch in this class
        /// (indexers, reference counting, ElemSize, type info, printing) dispatches on it instead
        /// of on elemType.
        /// </summary>
        public readonly MatrixElemTypeId elemTypeId;
        /// <summary>
        /// The unmanaged mirror is not serialized. It stays null until OnCpuPinnedStateChanged
        /// allocates it or IFoundYouInUnmanagedMemoryAt wraps an existing address, and most
        /// transfer methods do nothing while it is null.
        /// </summary>
        [NonSerialized]
        protected ICpuUnsafeArray unsafeArray;
        /// <summary>
        /// The creator holds the first reference. Addref raises the count, and Release lowers it
        /// and disposes the matrix once the count drops below 1.
        /// </summary>
        protected internal int ref_count = 1;

        /// <summary>
        /// Leaves every readonly field at its default (dims null, numel 0). No code shown here
        /// calls it.
        /// </summary>
        private Matrix()
        {
        }

        /// <summary>
        /// The chained constructor runs first, so dims, numel and elemTypeId are set before this
        /// body allocates numel slots of ElemSize bytes through CpuMgr. QValue slots are then each
        /// set to QValue(0.0), so Zeros and the init constructor start from a numeric zero rather
        /// than the array's default value.
        /// </summary>
        public Matrix(Type elemType, ElemMaxDims elemMaxDims, params int[] dims)
            : this(elemType, (Array)null, elemMaxDims, dims)
        {
            elem = CpuMgr.Allocate(elemType, numel, ElemSize);
            if (elemTypeId == MatrixElemTypeId.QValue)
            {
                QValue[] values = (QValue[])elem;
                for (int i = 0; i < numel; i++)
                    values[i] = new QValue(0.0);
            }
        }

        /// <summary>
        /// The main constructor validates and records the shape. A multi-rank array is rejected,
        /// while a null array is accepted and leaves elem null for the caller to allocate. The
        /// length of a non-null array is not compared with numel here.
        /// </summary>
        public Matrix(Type elemType, Array re, ElemMaxDims elemMaxDims, params int[] _dims)
        {
            if (re != null && re.Rank > 1)
                throw new ArgumentException("Matrix constructor expects one-dimensional array!");

            // Missing trailing extents become 1. Example: _dims {5, 2} give dims {5, 2, 1}, dim3 =
            // 1 and numel 10. Extents are not clamped on this path, so a 0 in _dims gives numel 0.
            if (_dims.Length <= 3)
            {
                dim1 = _dims[0];
                dim2 = _dims.Length > 1 ? _dims[1] : 1;
                dim3 = _dims.Length > 2 ? _dims[2] : 1;
                dims = new int[] { dim1, dim2, dim3 };
            }
            else
            {
                // The clone keeps later changes to the caller's array out of dims. Only entries
                // from index 1 on are raised to 1, so {3, 0, 2, 4} becomes {3, 1, 2, 4} while the
                // first extent stays as given.
                dims = (int[])_dims.Clone();
                for (int i = 1; i < dims.Length; i++)
                {
                    if (dims[i] < 1)
                        dims[i] = 1;
                }
                dim1 = dims[0];
                dim2 = dims[1];
                dim3 = dims[2];
            }
            numdims = CoreUtils.CountDims(dims);
            this.elemType = elemType;
            elemTypeId = DecodeTypeId(elemType);
            elem = re;
            this.elemMaxDims = elemMaxDims;
            // For up to three dims the product is taken in int and then widened; for more dims
            // Prod64 multiplies in long. Example: {2, 3, 4} gives 24.
            numel = dims.Length <= 3 ? dim1 * dim2 * dim3 : CoreUtils.Prod64(dims);
        }

        /// <summary>
        /// Allocates storage with no element dimension bound (ElemMaxDims.None).
        /// </summary>
        public Matrix(Type elemType, params int[] dims)
            : this(elemType, ElemMaxDims.None, dims)
        {
        }

        /// <summary>
        /// The element type comes from the array's runtime type, e.g. double for a double[]. The
        /// array itself becomes elem, so the matrix shares it with the caller.
        /// </summary>
        public Matrix(Array re, params int[] dims)
            : this(re.GetType().GetElementType(), re, ElemMaxDims.None, dims)
        {
        }

        public Matrix(Array re, ElemMaxDims elemMaxDims, params int[] dims)
            : this(re.GetType().GetElementType(), re, elemMaxDims, dims)
        {
        }

        /// <summary>
        /// The chained constructor allocates the storage first. The body then gets the converter
        /// for the element type and calls GenericInit&lt;elemType, converterType&gt; through a
        /// reflection handler, which fills each slot by converting the QValue that f returns for
        /// its multi-index. Ones, ConstantMatrix, IdentityMatrix, Rand and Randn all build on this.
        /// </summary>
        public Matrix(Type elemType, int[] dims, InitFunction<QValue> f)
            : this(elemType, dims)
        {
            object converter = GenericTypes.Get(elemTypeId, elemType);
            FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), "GenericInit", new Type[] { elemType, converter.GetType() });
            handler.Invoke(this, new object[] { f, converter });
        }

        /// <summary>
        /// Any dimension outside 0..dims.Length-1 reports extent 1, consistent with the padding of
        /// dims. Example: for dims {4, 5, 1}, length(1) is 5 while length(7) and length(-1) are 1.
        /// </summary>
        public int length(int dim)
        {
            return dim >= 0 && dim < dims.Length ? dims[dim] : 1;
        }

        /// <summary>
        /// Counts one more holder of this matrix. The IPinnableObject InternalAddRef path lands
        /// here too, so pin-queue references share this count.
        /// </summary>
        public virtual void Addref()
        {
            ref_count++;
        }

        /// <summary>
        /// Decrements first and then tests, so a count of 1 goes to 0 and disposes at once. A count
        /// already at 0 goes to -1 and calls Dispose again.
        /// </summary>
        public virtual void Release()
        {
            if ((ref_count -= 1) < 1)
                Dispose();
        }

        /// <summary>
        /// Frees resources only when CpuMgr.Engine is non-null; without an engine, only
        /// finalization is suppressed. The unmanaged mirror is handled before the managed array. A
        /// mirror whose pointer belongs to dynamic kernel memory is first unregistered from that
        /// manager, so it no longer maps the address to this matrix.
        /// </summary>
        public virtual void Dispose()
        {
            CpuEngine engine = CpuMgr.Engine;
            if (engine != null)
            {
                if (unsafeArray != null)
                {
                    if (engine.IsDynamicMemoryPointer(unsafeArray.Pointer))
                        engine.DynKernelMemoryMgr.UnregisterObject(this);
                    CoreUtils.DisposeObj<ICpuUnsafeArray>(ref unsafeArray);
                }
                if (elem != null)
                {
                    // CpuMgr.Free takes elem by reference, so the array is saved first.
                    // ReleaseElem then still has the slots in hand and drops the references held
                    // by the freed array.
                    Array oldElem = elem;
                    CpuMgr.Free(engine, ref elem, elem.LongLength, ElemSize);
                    ReleaseElem(oldElem);
                }
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Also true for a matrix built by the array constructor with a null array, until something
        /// allocates elem.
        /// </summary>
        public virtual bool IsDisposed
        {
            get { return elem == null; }
        }

        /// <summary>
        /// True only for more than three counted dimensions, which matches the constructor's
        /// separate path for long dims arrays.
        /// </summary>
        public bool IsHigherDimensional
        {
            get { return numdims > 3; }
        }

        /// <summary>
        /// Called when this matrix is located at an unmanaged address. For elements without
        /// reference counts, the address is wrapped as a DynKernelMemoryUnsafeArray of numel
        /// elements. Matrices of ref-counted elements get no wrapper here.
        /// </summary>
        void IPinnableObject.IFoundYouInUnmanagedMemoryAt(IntPtr ptr)
        {
            if (!IsElemRefCountable)
                unsafeArray = new DynKernelMemoryUnsafeArray(elemType, ptr, numel);
        }

        /// <summary>
        /// Allocates a matrix for T and then walks the flat array in step with a row-major
        /// multi-index, so data[i] is the value for the index that NextIndex reached. Example: dims
        /// {2, 3} visit (0,0), (0,1), (0,2), (1,0), (1,1), (1,2). The cast to T[] needs
        /// CpuMgr.Allocate to return an array of exactly T.
        /// </summary>
        public static Matrix Create<T>(int[] dims, InitFunction<T> f)
        {
            Matrix result = new Matrix(typeof(T), dims);
            T[] data = (T[])result.elem;
            // Has numdims entries, all 0, which is the index of element 0.
            int[] index = result.CreateIndex();
            for (int i = 0; i < result.numel; i++)
            {
                data[i] = f(index);
                result.NextIndex(index);
            }
            // Values from f may be ref-counted objects. This adds one reference per stored object
            // for the new matrix as their holder.
            result.AddrefElem();
            return result;
        }

        /// <summary>
        /// The same walk as Create, but each QValue from the callback is converted to R by the
        /// converter. The init constructor invokes this through reflection, with the element type
        /// and the converter's runtime type as the type arguments.
        /// </summary>
        public void GenericInit<R, T>(InitFunction<QValue> initFunction, T converter) where T : IQValueConvertible<R>
        {
            R[] data = (R[])elem;
            int[] index = CreateIndex();
            for (int i = 0; i < numel; i++)
            {
                data[i] = converter.FromQValue(initFunction(index));
                NextIndex(index);
            }
        }

        /// <summary>
        /// The order of the tests matters. float, double and HalfFloat are matched before the
        /// primitive switch. Concrete types such as QValue, Complex and FltComplex are matched
        /// before the layout test, which a struct with sequential or explicit layout would
        /// otherwise meet. QObject is tried last, and any type left over throws
        /// NotSupportedException.
        /// </summary>
        public static MatrixElemTypeId DecodeTypeId(Type elemType)
        {
            MatrixElemTypeId typeId;
            // Exact type equality is used here, so a type derived from one of these does not match
            // them, while the QTypedObject, Matrix, ComplexMatrix and QObject branches accept
            // subclasses through IsAssignableFrom.
            if (elemType == typeof(float))
                typeId = MatrixElemTypeId.Single;
            else if (elemType == typeof(double))
                typeId = MatrixElemTypeId.Double;
            else if (elemType == typeof(HalfFloat))
                typeId = MatrixElemTypeId.Half;
            else if (elemType.IsPrimitive)
            {
                // Primitive types outside this list, such as bool, char or IntPtr, reach the
                // default case and throw NotSupportedException.
                switch (Type.GetTypeCode(elemType))
                {
                    case TypeCode.SByte: typeId = MatrixElemTypeId.Int8; break;
                    case TypeCode.Int16: typeId = MatrixElemTypeId.Int16; break;
                    case TypeCode.Int32: typeId = MatrixElemTypeId.Int32; break;
                    case TypeCode.Int64: typeId = MatrixElemTypeId.Int64; break;
                    case TypeCode.Byte: typeId = MatrixElemTypeId.UInt8; break;
                    case TypeCode.UInt16: typeId = MatrixElemTypeId.UInt16; break;
                    case TypeCode.UInt32: typeId = MatrixElemTypeId.UInt32; break;
                    case TypeCode.UInt64: typeId = MatrixElemTypeId.UInt64; break;
                    default: throw new NotSupportedException();
                }
            }
            else if (typeof(QTypedObject).IsAssignableFrom(elemType))
                typeId = MatrixElemTypeId.TypedObjectPtr;
            else if (typeof(Matrix).IsAssignableFrom(elemType))
                typeId = MatrixElemTypeId.Matrix;
            else if (typeof(ComplexMatrix).IsAssignableFrom(elemType))
                typeId = MatrixElemTypeId.ComplexMatrix;
            else if (elemType == typeof(QValue))
                typeId = MatrixElemTypeId.QValue;
            else if (elemType == typeof(QLambdaExpression))
                typeId = MatrixElemTypeId.FunctionPointer;
            else if (elemType == typeof(Complex))
                typeId = MatrixElemTypeId.DoubleComplex;
            else if (elemType == typeof(FltComplex))
                typeId = MatrixElemTypeId.SingleComplex;
            else if (elemType == typeof(string))
                typeId = MatrixElemTypeId.String;
            else if (elemType == typeof(QTypeInfo))
                typeId = MatrixElemTypeId.TypeInfo;
            else if (elemType == typeof(QRemoteObjProxy))
                typeId = MatrixElemTypeId.RemoteObj;
            else if (elemType.IsLayoutSequential || elemType.IsExplicitLayout)
                typeId = MatrixElemTypeId.TypedObject;
            else if (typeof(QObject).IsAssignableFrom(elemType))
                typeId = MatrixElemTypeId.UntypedObject;
            else
                throw new NotSupportedException();
            return typeId;
        }

        /// <summary>
        /// Typed view of the storage. An element type other than T makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public T[] raw_ptr<T>()
        {
            return (T[])raw;
        }

        /// <summary>
        /// Virtual, so a subclass may supply its storage through another array.
        /// </summary>
        [System.Diagnostics.DebuggerHidden]
        public virtual Array raw
        {
            get { return elem; }
        }

        /// <summary>
        /// The static generic form lets GetAt and the ref-counted slice paths read any element type
        /// through its converter, once they have built the closed method by reflection.
        /// </summary>
        public static QValue GenericGetAt<R, T>(T converter, R[] elem, int n) where T : IQValueConvertible<R>
        {
            return converter.ToQValue(elem[n]);
        }

        /// <summary>
        /// The new value is converted before anything is released, so a conversion that throws
        /// leaves the old slot and its reference untouched. For QValue storage the old slot is
        /// released through CoreLibrary.Release; for element types implementing IRefCountable, a
        /// non-null old value is released. No reference is added for the new value here, so SetAt
        /// adds it beforehand.
        /// </summary>
        public static void GenericSetAt<R, T>(T converter, R[] elem, int n, QValue value) where T : IQValueConvertible<R>
        {
            R newValue = converter.FromQValue(value);
            // The typeof comparisons depend only on the type arguments, so each closed
            // instantiation takes a single branch.
            if (typeof(R) == typeof(QValue))
            {
                CoreLibrary.Release((QValue)(object)elem[n]);
            }
            else if (typeof(IRefCountable).IsAssignableFrom(typeof(R)))
            {
                R oldValue = elem[n];
                if (oldValue != null)
                    ((IRefCountable)oldValue).Release();
            }
            elem[n] = newValue;
        }

        /// <summary>
        /// Takes the array as a parameter so Dispose can pass the copy it saved before CpuMgr.Free
        /// changed elem. The five object-pointer ids hold IRefCountable references directly; QValue
        /// slots are released when their wrapped value is IRefCountable. Numeric, string and
        /// typed-struct storage needs nothing.
        /// </summary>
        protected void ReleaseElem(Array elem)
        {
            switch (elemTypeId)
            {
                case MatrixElemTypeId.TypedObjectPtr:
                case MatrixElemTypeId.Matrix:
                case MatrixElemTypeId.ComplexMatrix:
                case MatrixElemTypeId.FunctionPointer:
                case MatrixElemTypeId.RemoteObj:
                    {
                        // The cast needs the storage to be an array whose elements are reference
                        // types implementing IRefCountable; null slots are skipped.
                        IRefCountable[] objects = (IRefCountable[])elem;
                        for (int i = 0; i < numel; i++)
                        {
                            IRefCountable obj = objects[i];
                            if (obj != null)
                                obj.Release();
                        }
                        break;
                    }
                // Only the wrapped value counts here; QValues that hold plain numbers are passed
                // over.
                case MatrixElemTypeId.QValue:
                    {
                        QValue[] values = (QValue[])elem;
                        for (int i = 0; i < numel; i++)
                        {
                            IRefCountable obj = values[i].value as IRefCountable;
                            if (obj != null)
                                obj.Release();
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// The mirror of ReleaseElem. Whenever another array starts holding the same element
        /// objects (Create, Copy, VertCat, the slice getters), each object gains one reference for
        /// that holder. Transpose and Reshape call it on the source instead, which adds the same
        /// references because the result holds the same objects.
        /// </summary>
        protected void AddrefElem()
        {
            switch (elemTypeId)
            {
                case MatrixElemTypeId.TypedObjectPtr:
                case MatrixElemTypeId.Matrix:
                case MatrixElemTypeId.ComplexMatrix:
                case MatrixElemTypeId.FunctionPointer:
                case MatrixElemTypeId.RemoteObj:
                    {
                        IRefCountable[] objects = (IRefCountable[])elem;
                        for (int i = 0; i < numel; i++)
                        {
                            IRefCountable obj = objects[i];
                            if (obj != null)
                                obj.Addref();
                        }
                        break;
                    }
                case MatrixElemTypeId.QValue:
                    {
                        QValue[] values = (QValue[])elem;
                        for (int i = 0; i < numel; i++)
                        {
                            IRefCountable obj = values[i].value as IRefCountable;
                            if (obj != null)
                                obj.Addref();
                        }
                        break;
                    }
            }
        }

        public double this[int n]
        {
            // Also serves as the flat read path for this[int[]] and for the numeric printer.
            get
            {
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Single: return ((float[])elem)[n];
                    case MatrixElemTypeId.Double: return ((double[])elem)[n];
                    case MatrixElemTypeId.Int32: return ((int[])elem)[n];
                    case MatrixElemTypeId.QValue: return ((QValue[])elem)[n].ToDouble();
                    default: return Convert.ToDouble(elem.GetValue(n));
                }
            }
            // The Int32 case truncates toward zero, so 2.7 stores 2. The default path uses
            // Convert.ChangeType, which rounds to the nearest value with ties to even and throws
            // OverflowException when the value is out of range. On an Int16 matrix, 2.7 stores 3
            // and 2.5 stores 2.
            set
            {
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Single: ((float[])elem)[n] = (float)value; break;
                    case MatrixElemTypeId.Double: ((double[])elem)[n] = value; break;
                    case MatrixElemTypeId.Int32: ((int[])elem)[n] = (int)value; break;
                    case MatrixElemTypeId.Half: ((HalfFloat[])elem)[n] = new HalfFloat(value); break;
                    case MatrixElemTypeId.QValue: ((QValue[])elem)[n] = (QValue)value; break;
                    default: elem.SetValue(Convert.ChangeType(value, elemType), n); break;
                }
            }
        }

        /// <summary>
        /// The same conversions as the int indexer, for flat positions beyond the int range; .NET
        /// arrays accept long indices directly.
        /// </summary>
        public double this[long n]
        {
            get
            {
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Single: return ((float[])elem)[n];
                    case MatrixElemTypeId.Double: return ((double[])elem)[n];
                    case MatrixElemTypeId.Int32: return ((int[])elem)[n];
                    case MatrixElemTypeId.QValue: return ((QValue[])elem)[n].ToDouble();
                    default: return Convert.ToDouble(elem.GetValue(n));
                }
            }
            set
            {
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Single: ((float[])elem)[n] = (float)value; break;
                    case MatrixElemTypeId.Double: ((double[])elem)[n] = value; break;
                    case MatrixElemTypeId.Int32: ((int[])elem)[n] = (int)value; break;
                    case MatrixElemTypeId.Half: ((HalfFloat[])elem)[n] = new HalfFloat(value); break;
                    case MatrixElemTypeId.QValue: ((QValue[])elem)[n] = (QValue)value; break;
                    default: elem.SetValue(Convert.ChangeType(value, elemType), n); break;
                }
            }
        }

        /// <summary>
        /// Rows are dim2 elements apart. Example: in a 3x4 matrix, [2, 1] is flat position 2 * 4 +
        /// 1 = 9. Columns are not checked separately: [0, 5] reads flat position 5, which is
        /// element [1, 1]; only the flat array bound applies. No QValue fast path exists here, so
        /// QValues go through Convert.
        /// </summary>
        public double this[int m, int n]
        {
            get
            {
                int pos = m * dim2 + n;
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Single: return ((float[])elem)[pos];
                    case MatrixElemTypeId.Double: return ((double[])elem)[pos];
                    case MatrixElemTypeId.Int32: return ((int[])elem)[pos];
                    default: return Convert.ToDouble(elem.GetValue(pos));
                }
            }
            set
            {
                int pos = m * dim2 + n;
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Single: ((float[])elem)[pos] = (float)value; break;
                    case MatrixElemTypeId.Double: ((double[])elem)[pos] = value; break;
                    case MatrixElemTypeId.Int32: ((int[])elem)[pos] = (int)value; break;
                    case MatrixElemTypeId.Half: ((HalfFloat[])elem)[pos] = new HalfFloat(value); break;
                    default: elem.SetValue(Convert.ChangeType(value, elemType), pos); break;
                }
            }
        }

        /// <summary>
        /// Example: with dims {2, 3, 4}, [1, 2, 3] gives (1 * 3 + 2) * 4 + 3 = 23, the last
        /// element. As with the 2-D form, only the flat array bound is enforced.
        /// </summary>
        public double this[int m, int n, int p]
        {
            get
            {
                int pos = (m * dim2 + n) * dim3 + p;
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Single: return ((float[])elem)[pos];
                    case MatrixElemTypeId.Double: return ((double[])elem)[pos];
                    case MatrixElemTypeId.Int32: return ((int[])elem)[pos];
                    default: return Convert.ToDouble(elem.GetValue(pos));
                }
            }
            set
            {
                int pos = (m * dim2 + n) * dim3 + p;
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Single: ((float[])elem)[pos] = (float)value; break;
                    case MatrixElemTypeId.Double: ((double[])elem)[pos] = value; break;
                    case MatrixElemTypeId.Int32: ((int[])elem)[pos] = (int)value; break;
                    case MatrixElemTypeId.Half: ((HalfFloat[])elem)[pos] = new HalfFloat(value); break;
                    default: elem.SetValue(Convert.ChangeType(value, elemType), pos); break;
                }
            }
        }

        /// <summary>
        /// Turns a multi-index into a flat row-major position, using the extents in dims.
        /// </summary>
        private int LinearizeIndex(int[] ind, int numdims)
        {
            // A single index on 1-D data is already a flat position, whatever dims holds.
            if (ind.Length == 1 && numdims == 1)
                return ind[0];
            // Fewer indices than the expected dimension count throw. Extra trailing indices beyond
            // that count are accepted and ignored.
            if (ind.Length < numdims)
                throw new InvalidOperationException(string.Format("The number of dimensions do not match for the indexing operation (got: {0}, expected: {1})!", ind.Length, dims.Length));

            // Horner-style accumulation over min(dims.Length, numdims) positions. Example: dims
            // {2, 3, 4} with ind {1, 2, 3} and numdims 3 give ((1 * 3) + 2) * 4 + 3 = 23. With
            // dims {3, 4, 1}, ind {2, 1} and numdims 2, the result is 2 * 4 + 1 = 9.
            int pos = ind[0];
            int count = System.Math.Min(dims.Length, numdims);
            for (int i = 1; i < count; i++)
                pos = pos * dims[i] + ind[i];
            return pos;
        }

        /// <summary>
        /// Uses this matrix's own counted dimensions.
        /// </summary>
        private int LinearizeIndex(int[] ind)
        {
            return LinearizeIndex(ind, numdims);
        }

        /// <summary>
        /// Converts the multi-index to a flat position and then goes through the int indexer, with
        /// its conversions.
        /// </summary>
        public double this[int[] ind]
        {
            get { return this[LinearizeIndex(ind)]; }
            set { this[LinearizeIndex(ind)] = value; }
        }

        /// <summary>
        /// Each call looks up the converter and builds the closed GenericGetAt&lt;elemType,
        /// converterType&gt; handler on the runtime type again. The element comes back as a QValue
        /// of whatever kind the converter produces, e.g. a wrapped matrix for cell data.
        /// </summary>
        public virtual QValue GetAt(int n)
        {
            object converter = GenericTypes.Get(elemTypeId, elemType);
            FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericGetAt", new Type[] { elemType, converter.GetType() });
            return (QValue)handler.Invoke(null, new object[] { converter, elem, n });
        }

        /// <summary>
        /// The value's count is raised before storing, because GenericSetAt releases the slot's old
        /// value but adds nothing for the new one. The matrix thus holds its own reference while
        /// the caller keeps theirs. TypedObject storage is skipped, since those elements are stored
        /// as structs.
        /// </summary>
        public virtual void SetAt(int n, QValue value)
        {
            object converter = GenericTypes.Get(elemTypeId, elemType);
            FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericSetAt", new Type[] { elemType, converter.GetType() });
            // For TypedObject storage the converter presumably copies the struct into the slot, so
            // no reference is taken.
            if (elemTypeId != MatrixElemTypeId.TypedObject)
                CoreLibrary.Addref(value);
            handler.Invoke(null, new object[] { converter, elem, n, value });
        }

        /// <summary>
        /// Flattens with the same row-major formula as the 2-D indexer, e.g. (2, 1) in a 3x4 matrix
        /// is 9.
        /// </summary>
        public QValue GetAt(int m, int n)
        {
            return GetAt(m * dim2 + n);
        }

        public void SetAt(int m, int n, QValue value)
        {
            SetAt(m * dim2 + n, value);
        }

        /// <summary>
        /// Flattens as (m * dim2 + n) * dim3 + p before the flat GetAt.
        /// </summary>
        public QValue GetAt(int m, int n, int p)
        {
            return GetAt((m * dim2 + n) * dim3 + p);
        }

        public void SetAt(int m, int n, int p, QValue value)
        {
            SetAt((m * dim2 + n) * dim3 + p, value);
        }

        /// <summary>
        /// Rejects index arrays shorter than the counted dimensions, through LinearizeIndex.
        /// </summary>
        public QValue GetAt(int[] ind)
        {
            return GetAt(LinearizeIndex(ind));
        }

        public void SetAt(int[] ind, QValue value)
        {
            SetAt(LinearizeIndex(ind), value);
        }

        /// <summary>
        /// Must run before elem is read whenever a mirror may exist. If a kernel left newer data in
        /// unmanaged memory (IsDirty), that data is copied back into elem first.
        /// </summary>
        public virtual void BeginRead()
        {
            if (unsafeArray != null && unsafeArray.IsDirty)
                ((IPinnableObject)this).TransferToManagedMemory();
        }

        /// <summary>
        /// Dirty data is pulled in first, so writes that touch only part of the array do not drop
        /// results from a kernel.
        /// </summary>
        public virtual void BeginWrite(BeginWriteModes beginWriteMode)
        {
            if (unsafeArray != null)
            {
                if (unsafeArray.IsDirty)
                    ((IPinnableObject)this).TransferToManagedMemory();
                // Marks the mirror as stale, so the next TransferToUnmanagedMemory writes the
                // managed array out again.
                unsafeArray.NeedsUpdate = true;
            }
        }

        public void BeginWrite()
        {
            BeginWrite(BeginWriteModes.Default);
        }

        /// <summary>
        /// Reads src in row-major order for dim1 x dim2 and writes the transpose. Example: for a
        /// 2x3 source, source element (1, 0) at flat 3 goes to dst[0 * 2 + 1] = 1, which is row 0,
        /// column 1 of the 3x2 result.
        /// </summary>
        public Array GenericTranspose<R>()
        {
            if (dim3 > 1)
                throw new InvalidOperationException("Matrix transposition not supported for 3-D data!");

            R[] src = (R[])elem;
            R[] dst = new R[src.Length];
            // The loop writes dst column by column through the j * dim1 offset, so each
            // destination slot receives exactly one source element.
            for (int j = 0; j < dim2; j++)
                for (int i = 0; i < dim1; i++)
                    dst[j * dim1 + i] = src[i * dim2 + j];
            return dst;
        }

        /// <summary>
        /// Accepts at most two counted dimensions. The result has dims {dim2, dim1}, so a vector
        /// with dims {n, 1, 1} becomes a 1 x n matrix.
        /// </summary>
        public virtual Matrix Transpose()
        {
            if (numdims > 2)
                throw new InvalidOperationException("Matrix transposition not supported for 3-D (or higher dimensional) data!");

            FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), "GenericTranspose", new Type[] { elemType });
            // The new array holds the same element objects as this one, so each gains a reference
            // before the result is built.
            AddrefElem();
            return new Matrix((Array)handler.Invoke(this, new object[0]), elemMaxDims, new int[] { dim2, dim1 });
        }

        /// <summary>
        /// RevSubtract puts the scalar first, so each element becomes 0 - x.
        /// </summary>
        public static Matrix operator -(Matrix x)
        {
            return binary_op(x, 0.0, typeof(GenericOperations.RevSubtract<,>));
        }

        /// <summary>
        /// Every matrix-matrix operator goes through binary_op, which requires equal element type
        /// ids and compatible dimensions and always returns a new matrix.
        /// </summary>
        public static Matrix operator +(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.Add<,>));
        }

        public static Matrix operator -(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.Subtract<,>));
        }

        /// <summary>
        /// Elementwise product (Mul). The matrix product is multiply(a, b).
        /// </summary>
        public static Matrix operator *(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.Mul<,>));
        }

        public static Matrix operator /(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.Divide<,>));
        }

        /// <summary>
        /// Elementwise power of each element to the matching element of b.
        /// </summary>
        public static Matrix operator ^(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.Pow<,>));
        }

        /// <summary>
        /// Matrix-scalar operators convert the scalar once to the element type with
        /// calculator.FromDouble and apply it to every element.
        /// </summary>
        public static Matrix operator +(Matrix a, double b)
        {
            return binary_op(a, b, typeof(GenericOperations.Add<,>));
        }

        public static Matrix operator -(Matrix a, double b)
        {
            return binary_op(a, b, typeof(GenericOperations.Subtract<,>));
        }

        /// <summary>
        /// With the scalar first, the matrix is still passed first and a Rev* operation keeps the
        /// order. Example: 5 - A becomes RevSubtract(A, 5), i.e. 5 - a for each element.
        /// </summary>
        public static Matrix operator -(double b, Matrix a)
        {
            return binary_op(a, b, typeof(GenericOperations.RevSubtract<,>));
        }

        public static Matrix operator *(Matrix a, double b)
        {
            return binary_op(a, b, typeof(GenericOperations.Mul<,>));
        }

        public static Matrix operator /(Matrix a, double b)
        {
            return binary_op(a, b, typeof(GenericOperations.Divide<,>));
        }

        public static Matrix operator /(double b, Matrix a)
        {
            return binary_op(a, b, typeof(GenericOperations.RevDivide<,>));
        }

        public static Matrix operator ^(Matrix a, double b)
        {
            return binary_op(a, b, typeof(GenericOperations.Pow<,>));
        }

        public static Matrix operator ^(double b, Matrix a)
        {
            return binary_op(a, b, typeof(GenericOperations.RevPow<,>));
        }

        /// <summary>
        /// Complex scalars always give a ComplexMatrix of FltComplex (single precision), even for a
        /// double matrix, because GenericBinaryOperationMC casts each complex result to FltComplex.
        /// </summary>
        public static ComplexMatrix operator +(Matrix a, Complex b)
        {
            return binary_op(a, b, typeof(GenericOperations.Add<,>));
        }

        public static ComplexMatrix operator -(Matrix a, Complex b)
        {
            return binary_op(a, b, typeof(GenericOperations.Subtract<,>));
        }

        public static ComplexMatrix operator *(Matrix a, Complex b)
        {
            return binary_op(a, b, typeof(GenericOperations.Mul<,>));
        }

        public static ComplexMatrix operator /(Matrix a, Complex b)
        {
            return binary_op(a, b, typeof(GenericOperations.Divide<,>));
        }

        public static ComplexMatrix operator ^(Matrix a, Complex b)
        {
            return binary_op(a, b, typeof(GenericOperations.Pow<,>));
        }

        public static ComplexMatrix operator -(Complex b, Matrix a)
        {
            return binary_op(a, b, typeof(GenericOperations.RevSubtract<,>));
        }

        public static ComplexMatrix operator /(Complex b, Matrix a)
        {
            return binary_op(a, b, typeof(GenericOperations.RevDivide<,>));
        }

        public static ComplexMatrix operator ^(Complex b, Matrix a)
        {
            return binary_op(a, b, typeof(GenericOperations.RevPow<,>));
        }

        /// <summary>
        /// &amp; and | are logical (LogAnd, LogOr), not bitwise. With the scalar on the left they
        /// go to the scalar-first kernel, so the scalar is the first operand.
        /// </summary>
        public static Matrix operator &(double a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.LogAnd<,>));
        }

        public static Matrix operator |(double a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.LogOr<,>));
        }

        public static Matrix operator &(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.LogAnd<,>));
        }

        public static Matrix operator |(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.LogOr<,>));
        }

        /// <summary>
        /// Logical NOT goes through the matrix-scalar path; the 0.0 only fills the second operand
        /// slot.
        /// </summary>
        public static Matrix operator !(Matrix a)
        {
            return binary_op(a, 0.0, typeof(GenericOperations.LogNot<,>));
        }

        /// <summary>
        /// Comparisons give a matrix of the same element type and shape, because the elementwise
        /// kernels allocate their results with typeof(R).
        /// </summary>
        public static Matrix operator <(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.Less<,>));
        }

        public static Matrix operator <(Matrix a, double b)
        {
            return binary_op(a, b, typeof(GenericOperations.Less<,>));
        }

        /// <summary>
        /// Scalar-first comparisons swap the operands and mirror the operator: 2 &lt; A is computed
        /// as A &gt; 2. In the same way &lt;= becomes &gt;= and &gt; becomes &lt;.
        /// </summary>
        public static Matrix operator <(double a, Matrix b)
        {
            return binary_op(b, a, typeof(GenericOperations.Greater<,>));
        }

        public static Matrix operator <=(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.Le<,>));
        }

        public static Matrix operator <=(Matrix a, double b)
        {
            return binary_op(a, b, typeof(GenericOperations.Le<,>));
        }

        public static Matrix operator <=(double a, Matrix b)
        {
            return binary_op(b, a, typeof(GenericOperations.Ge<,>));
        }

        public static Matrix operator >(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.Greater<,>));
        }

        public static Matrix operator >(Matrix a, double b)
        {
            return binary_op(a, b, typeof(GenericOperations.Greater<,>));
        }

        public static Matrix operator >(double a, Matrix b)
        {
            return binary_op(b, a, typeof(GenericOperations.Less<,>));
        }

        public static Matrix operator >=(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.Ge<,>));
        }

        public static Matrix operator >=(Matrix a, double b)
        {
            return binary_op(a, b, typeof(GenericOperations.Ge<,>));
        }

        public static Matrix operator >=(double a, Matrix b)
        {
            return binary_op(b, a, typeof(GenericOperations.Le<,>));
        }

        /// <summary>
        /// Named methods, because == and != are not overloaded for Matrix. Equality is symmetric,
        /// so the scalar-first forms simply swap the operands.
        /// </summary>
        public static Matrix Eq(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.Equal<,>));
        }

        public static Matrix Eq(Matrix a, double b)
        {
            return binary_op(a, b, typeof(GenericOperations.Equal<,>));
        }

        public static Matrix Eq(double a, Matrix b)
        {
            return binary_op(b, a, typeof(GenericOperations.Equal<,>));
        }

        public static Matrix Neq(Matrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.NotEqual<,>));
        }

        public static Matrix Neq(Matrix a, double b)
        {
            return binary_op(a, b, typeof(GenericOperations.NotEqual<,>));
        }

        public static Matrix Neq(double a, Matrix b)
        {
            return binary_op(b, a, typeof(GenericOperations.NotEqual<,>));
        }

        /// <summary>
        /// The in-place forms write into this matrix's own array and return this same object, with
        /// one extra reference added for the returned value.
        /// </summary>
        public virtual Matrix inplace_Add(Matrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.Add<,>));
        }

        public virtual Matrix inplace_Subtract(Matrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.Subtract<,>));
        }

        public virtual Matrix inplace_Multiply(Matrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.Mul<,>));
        }

        public virtual Matrix inplace_Divide(Matrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.Divide<,>));
        }

        public virtual Matrix inplace_PointwisePow(Matrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.Pow<,>));
        }

        public virtual Matrix inplace_Add(double b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.Add<,>));
        }

        public virtual Matrix inplace_Subtract(double b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.Subtract<,>));
        }

        public virtual Matrix inplace_Multiply(double b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.Mul<,>));
        }

        public virtual Matrix inplace_Divide(double b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.Divide<,>));
        }

        public virtual Matrix inplace_PointwisePow(double b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.Pow<,>));
        }

        /// <summary>
        /// The generic matrix product for element types without a dedicated loop. result[i, j] is
        /// the sum over k of a[i, k] * b[k, j], starting from default(R). Example: a 2x3 times a
        /// 3x2 gives a 2x2 with dst[i * 2 + j] = sum of left[i * 3 + k] * right[k * 2 + j].
        /// </summary>
        public static Matrix GenericMultiply<R, T>(T calculator, Matrix a, Matrix b) where T : ICalculator<R>
        {
            Matrix result = new Matrix(a.elemType, new int[] { a.dim1, b.dim2 });
            R[] left = (R[])a.elem;
            R[] right = (R[])b.elem;
            R[] dst = (R[])result.elem;
            for (int i = 0; i < a.dim1; i++)
            {
                for (int j = 0; j < b.dim2; j++)
                {
                    // default(R) serves as the additive zero for the numeric types.
                    R sum = default(R);
                    for (int k = 0; k < a.dim2; k++)
                        sum = calculator.Add(sum, calculator.Mul(left[i * a.dim2 + k], right[k * b.dim2 + j]));
                    dst[i * result.dim2 + j] = sum;
                }
            }
            return result;
        }

        /// <summary>
        /// A specialised loop for float, which avoids calculator calls per term; the sum is kept in
        /// float precision.
        /// </summary>
        private static Matrix MultiplySingle(Matrix a, Matrix b)
        {
            Matrix result = new Matrix(a.elemType, new int[] { a.dim1, b.dim2 });
            float[] left = (float[])a.elem;
            float[] right = (float[])b.elem;
            float[] dst = (float[])result.elem;
            for (int i = 0; i < a.dim1; i++)
            {
                for (int j = 0; j < b.dim2; j++)
                {
                    float sum = 0f;
                    for (int k = 0; k < a.dim2; k++)
                        sum += left[i * a.dim2 + k] * right[k * b.dim2 + j];
                    dst[i * result.dim2 + j] = sum;
                }
            }
            return result;
        }

        private static Matrix MultiplyDouble(Matrix a, Matrix b)
        {
            Matrix result = new Matrix(a.elemType, new int[] { a.dim1, b.dim2 });
            double[] left = (double[])a.elem;
            double[] right = (double[])b.elem;
            double[] dst = (double[])result.elem;
            for (int i = 0; i < a.dim1; i++)
            {
                for (int j = 0; j < b.dim2; j++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < a.dim2; k++)
                        sum += left[i * a.dim2 + k] * right[k * b.dim2 + j];
                    dst[i * result.dim2 + j] = sum;
                }
            }
            return result;
        }

        /// <summary>
        /// Checks that a's column count equals b's row count and that neither operand has a third
        /// dimension. A float or double a takes the direct loops; other element types take
        /// GenericMultiply through reflection. b's element type is not checked separately, so a
        /// different array type fails at the cast inside the chosen loop.
        /// </summary>
        public static QValue multiply(Matrix a, Matrix b)
        {
            if (a.dim2 != b.dim1)
                throw new InvalidOperationException("Matrix multiplication: the number of cols in 'a' should match the number of rows in 'b'!");
            if (a.dim3 != 1 || b.dim3 != 1)
                throw new InvalidOperationException("Matrix multiplication not supported for three-dimensional data!");

            Matrix result;
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                // The loop is chosen by a's element type alone.
                if (a.elemTypeId == MatrixElemTypeId.Single)
                    result = MultiplySingle(a, b);
                else if (a.elemTypeId == MatrixElemTypeId.Double)
                    result = MultiplyDouble(a, b);
                else
                {
                    object calculator = GenericTypes.Get(a.elemTypeId, a.elemType);
                    FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(Matrix), "GenericMultiply", new Type[] { a.elemType, calculator.GetType() });
                    result = (Matrix)handler.Invoke(null, new object[] { calculator, a, b });
                }
                // A 1x1 product is returned as a plain number. Example: a 1x3 row times a 3x1
                // column gives a QValue holding the dot product instead of a matrix. The finally
                // block still reports the profiler entry on this early return.
                if (result.numel == 1)
                    return new QValue(result[0]);
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { a.dim1, a.dim2, b.dim2, 1, 1, 1 }, "$CORELIB_CPU", "multiply");
            }
            return result;
        }

        /// <summary>
        /// Kahan compensated summation. y is the next value minus the carried error, t the new sum,
        /// and the compensation the part of y that t lost. Example in double: at sum 1e16, adding
        /// 1.0 rounds t to 1e16 and sets the compensation to -1; the next 1.0 then enters as y = 2,
        /// and t = 1e16 + 2 is exact. For integer calculators the compensation stays zero.
        /// </summary>
        public double GenericSum<R, T>(T calculator) where T : ICalculator<R>
        {
            R[] data = (R[])elem;
            R compensation = default(R);
            R sum = default(R);
            for (int i = 0; i < numel; i++)
            {
                // Subtracting the previous rounding error here folds it into the next addition.
                R y = calculator.Subtract(data[i], compensation);
                R t = calculator.Add(sum, y);
                compensation = calculator.Subtract(calculator.Subtract(t, sum), y);
                sum = t;
            }
            return calculator.ToDouble(sum);
        }

        /// <summary>
        /// BeginRead copies dirty unmanaged data back before the kernel reads elem. The result is
        /// always a double, whatever the element type.
        /// </summary>
        public virtual double Sum()
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object calculator = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericSum", new Type[] { elemType, calculator.GetType() });
                // Without this, results a kernel left only in the unmanaged mirror would be
                // missing from the sum.
                BeginRead();
                return (double)handler.Invoke(this, new object[] { calculator });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "sum1");
            }
        }

        /// <summary>
        /// Folds away one dimension. The shape is viewed as outer x count x inner, with element (i,
        /// k, j) at i * count * inner + k * inner + j. The result keeps the shape, with extent 1 at
        /// dim. Values are accumulated in double and converted back once per output.
        /// </summary>
        public Matrix GenericDimensionFolding<R, T>(T converter, int dim, double initValue, FoldingOperation op) where T : IDoubleConvertible<R>
        {
            R[] src = (R[])elem;
            // Example: dims {2, 3, 4} and dim = 1 give outer 2, count 3, inner 4, and a result of
            // {2, 1, 4}. dst[5] (i = 1, j = 1) folds src[13], src[17] and src[21]. A dim outside
            // 0..dims.Length-1 makes dims[dim] throw.
            int outer = CoreUtils.Prod(dims.Take(dim));
            int count = dims[dim];
            int inner = CoreUtils.Prod(dims.Skip(dim + 1));
            int[] newDims = new int[dims.Length];
            // Only the folded extent changes; padding 1s stay as they are.
            for (int i = 0; i < dims.Length; i++)
                newDims[i] = i == dim ? 1 : dims[i];
            Matrix result = new Matrix(elemType, newDims);
            R[] dst = (R[])result.elem;
            for (int i = 0; i < outer; i++)
            {
                for (int j = 0; j < inner; j++)
                {
                    // Start of the strided run for this (i, j) pair; consecutive k are inner
                    // elements apart.
                    int offset = i * count * inner + j;
                    double acc = initValue;
                    for (int k = 0; k < count; k++)
                        acc = op(acc, converter.ToDouble(src[offset + k * inner]));
                    dst[i * inner + j] = converter.FromDouble(acc);
                }
            }
            return result;
        }

        /// <summary>
        /// Same layout as GenericDimensionFolding, but every step's running value is written back
        /// at its own position, so the result has the input's shape. Example: a run of 1, 2, 3
        /// along dim with + and start 0 becomes 1, 3, 6; with Math.Max and start double.MinValue,
        /// 2, 1, 3 becomes 2, 2, 3.
        /// </summary>
        public Matrix GenericRecursiveDimensionFolding<R, T>(T converter, int dim, double initValue, FoldingOperation op) where T : IDoubleConvertible<R>
        {
            R[] src = (R[])elem;
            int outer = CoreUtils.Prod(dims.Take(dim));
            int count = dims[dim];
            int inner = CoreUtils.Prod(dims.Skip(dim + 1));
            Matrix result = new Matrix(elemType, dims);
            R[] dst = (R[])result.elem;
            for (int i = 0; i < outer; i++)
            {
                for (int j = 0; j < inner; j++)
                {
                    int offset = i * count * inner + j;
                    double acc = initValue;
                    // The accumulator is reset to initValue for each (i, j) run, so runs do not
                    // leak into one another.
                    for (int k = 0; k < count; k++)
                        dst[offset + k * inner] = converter.FromDouble(acc = op(acc, converter.ToDouble(src[offset + k * inner])));
                }
            }
            return result;
        }

        /// <summary>
        /// Sums along one dimension, folding with + from 0. If the folded extent is 0, each output
        /// gets the initial value, converted.
        /// </summary>
        public virtual Matrix Sum(int dim)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericDimensionFolding", new Type[] { elemType, converter.GetType() });
                return (Matrix)handler.Invoke(this, new object[] { converter, dim, 0.0, new FoldingOperation((x, y) => x + y) });
            }
            finally
            {
                if (profiler != null)
                {
                    // The profiler gets the outer and inner run counts of the same layout used by
                    // the fold.
                    int outer = CoreUtils.Prod(dims.Take(dim));
                    int inner = CoreUtils.Prod(dims.Skip(dim + 1));
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { outer, inner, 1, 1, 1, 1 }, "$CORELIB_CPU", "sum2");
                }
            }
        }

        /// <summary>
        /// Folds with * from 1.0; an empty run therefore gives 1.
        /// </summary>
        public virtual Matrix Prod(int dim)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericDimensionFolding", new Type[] { elemType, converter.GetType() });
                return (Matrix)handler.Invoke(this, new object[] { converter, dim, 1.0, new FoldingOperation((x, y) => x * y) });
            }
            finally
            {
                if (profiler != null)
                {
                    int outer = CoreUtils.Prod(dims.Take(dim));
                    int inner = CoreUtils.Prod(dims.Skip(dim + 1));
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { outer, inner, 1, 1, 1, 1 }, "$CORELIB_CPU", "prod2");
                }
            }
        }

        /// <summary>
        /// Starts from double.MinValue, the most negative finite double, so runs of negative values
        /// still produce their true maximum.
        /// </summary>
        public virtual Matrix Maximum(int dim)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericDimensionFolding", new Type[] { elemType, converter.GetType() });
                return (Matrix)handler.Invoke(this, new object[] { converter, dim, double.MinValue, new FoldingOperation(System.Math.Max) });
            }
            finally
            {
                if (profiler != null)
                {
                    int outer = CoreUtils.Prod(dims.Take(dim));
                    int inner = CoreUtils.Prod(dims.Skip(dim + 1));
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { outer, inner, 1, 1, 1, 1 }, "$CORELIB_CPU", "max2");
                }
            }
        }

        /// <summary>
        /// Starts from double.MaxValue, so any finite element replaces it on the first step.
        /// </summary>
        public virtual Matrix Minimum(int dim)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericDimensionFolding", new Type[] { elemType, converter.GetType() });
                return (Matrix)handler.Invoke(this, new object[] { converter, dim, double.MaxValue, new FoldingOperation(System.Math.Min) });
            }
            finally
            {
                if (profiler != null)
                {
                    int outer = CoreUtils.Prod(dims.Take(dim));
                    int inner = CoreUtils.Prod(dims.Skip(dim + 1));
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { outer, inner, 1, 1, 1, 1 }, "$CORELIB_CPU", "min2");
                }
            }
        }

        /// <summary>
        /// Multiplies in the element type, not in double, starting from FromDouble(1.0). An empty
        /// matrix therefore yields 1.
        /// </summary>
        public double GenericProd<R, T>(T calculator) where T : ICalculator<R>
        {
            R product = calculator.FromDouble(1.0);
            R[] data = (R[])elem;
            for (int i = 0; i < numel; i++)
                product = calculator.Mul(product, data[i]);
            return calculator.ToDouble(product);
        }

        /// <summary>
        /// Reads through BeginRead like Sum(), then multiplies every element.
        /// </summary>
        public virtual double Prod()
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object calculator = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericProd", new Type[] { elemType, calculator.GetType() });
                BeginRead();
                return (double)handler.Invoke(this, new object[] { calculator });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "prod1");
            }
        }

        /// <summary>
        /// Running sum along dim, through the recursive fold; the profiler also records the run
        /// length count.
        /// </summary>
        public virtual Matrix Cumsum(int dim)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericRecursiveDimensionFolding", new Type[] { elemType, converter.GetType() });
                return (Matrix)handler.Invoke(this, new object[] { converter, dim, 0.0, new FoldingOperation((x, y) => x + y) });
            }
            finally
            {
                if (profiler != null)
                {
                    int outer = CoreUtils.Prod(dims.Take(dim));
                    int count = dims[dim];
                    int inner = CoreUtils.Prod(dims.Skip(dim + 1));
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { outer, inner, count, 1, 1, 1 }, "$CORELIB_CPU", "cumsum");
                }
            }
        }

        /// <summary>
        /// Running product along dim, seeded with 1.
        /// </summary>
        public virtual Matrix Cumprod(int dim)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericRecursiveDimensionFolding", new Type[] { elemType, converter.GetType() });
                return (Matrix)handler.Invoke(this, new object[] { converter, dim, 1.0, new FoldingOperation((x, y) => x * y) });
            }
            finally
            {
                if (profiler != null)
                {
                    int outer = CoreUtils.Prod(dims.Take(dim));
                    int count = dims[dim];
                    int inner = CoreUtils.Prod(dims.Skip(dim + 1));
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { outer, inner, count, 1, 1, 1 }, "$CORELIB_CPU", "cumprod");
                }
            }
        }

        /// <summary>
        /// Running minimum along dim, seeded with double.MaxValue.
        /// </summary>
        public virtual Matrix Cummin(int dim)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericRecursiveDimensionFolding", new Type[] { elemType, converter.GetType() });
                return (Matrix)handler.Invoke(this, new object[] { converter, dim, double.MaxValue, new FoldingOperation(System.Math.Min) });
            }
            finally
            {
                if (profiler != null)
                {
                    int outer = CoreUtils.Prod(dims.Take(dim));
                    int count = dims[dim];
                    int inner = CoreUtils.Prod(dims.Skip(dim + 1));
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { outer, inner, count, 1, 1, 1 }, "$CORELIB_CPU", "cummin");
                }
            }
        }

        /// <summary>
        /// Running maximum along dim, seeded with double.MinValue.
        /// </summary>
        public virtual Matrix Cummax(int dim)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericRecursiveDimensionFolding", new Type[] { elemType, converter.GetType() });
                return (Matrix)handler.Invoke(this, new object[] { converter, dim, double.MinValue, new FoldingOperation(System.Math.Max) });
            }
            finally
            {
                if (profiler != null)
                {
                    int outer = CoreUtils.Prod(dims.Take(dim));
                    int count = dims[dim];
                    int inner = CoreUtils.Prod(dims.Skip(dim + 1));
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { outer, inner, count, 1, 1, 1 }, "$CORELIB_CPU", "cummax");
                }
            }
        }

        public double GenericMinimum<R, T>(T calculator) where T : ICalculator<R>
        {
            double result = double.MaxValue;
            R[] data = (R[])elem;
            for (int i = 0; i < numel; i++)
                result = System.Math.Min(result, calculator.ToDouble(data[i]));
            return result;
        }

        /// <summary>
        /// An empty matrix returns double.MinValue, the most negative finite double, not the
        /// smallest positive one.
        /// </summary>
        public double GenericMaximum<R, T>(T calculator) where T : ICalculator<R>
        {
            double result = double.MinValue;
            R[] data = (R[])elem;
            for (int i = 0; i < numel; i++)
                result = System.Math.Max(result, calculator.ToDouble(data[i]));
            return result;
        }

        public virtual double Minimum()
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object calculator = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericMinimum", new Type[] { elemType, calculator.GetType() });
                BeginRead();
                return (double)handler.Invoke(this, new object[] { calculator });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "min1");
            }
        }

        public virtual double Maximum()
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object calculator = GenericTypes.Get(elemTypeId, elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericMaximum", new Type[] { elemType, calculator.GetType() });
                BeginRead();
                return (double)handler.Invoke(this, new object[] { calculator });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "max1");
            }
        }

        /// <summary>
        /// The shape is padded with 1s up to cnt.Length (and a shorter cnt with 1s up to the
        /// shape's length), then each axis is multiplied by its count.
        /// Example: dims {2, 3} with cnt {2, 2} gives {4, 6}. Each output index reads the source at
        /// index mod the source size. The constraint on T allows only value-type elements.
        /// </summary>
        public Matrix GenericReplicate<T>(int[] cnt) where T : struct
        {
            // dims always has at least three entries, so a short cnt is padded at the end.
            // Example: dims {2, 3, 1} and cnt {2, 2} give cnt {2, 2, 1}.
            if (cnt.Length < dims.Length)
                cnt = cnt.Concat(Enumerable.Repeat(1, dims.Length - cnt.Length)).ToArray();
            // When cnt is the longer array, the shape gets trailing 1s instead, so both arrays
            // have the same length for the pointwise product.
            int[] paddedDims = dims.Concat(Enumerable.Repeat(1, cnt.Length - dims.Length)).ToArray();
            int[] newDims = CoreUtils.PointwiseProd(paddedDims, cnt);
            T[] data = (T[])elem;
            // Create walks the output index in row-major order and calls this lambda once per
            // output element.
            return Create<T>(newDims, index =>
            {
                int[] srcIndex = new int[index.Length];
                for (int i = 0; i < index.Length; i++)
                    srcIndex[i] = index[i] % paddedDims[i];
                // Example: with paddedDims {2, 3, 1}, output index (3, 4, 0) reduces to (1, 1, 0)
                // and reads source element 1 * 3 + 1 = 4. The lambda captures data, so it reads
                // this matrix's storage as it is while Create runs.
                return data[LinearizeIndex(srcIndex, index.Length)];
            });
        }

        /// <summary>
        /// Needs a count for every counted dimension. The element type fills GenericReplicate's
        /// type argument, whose struct constraint excludes reference element types.
        /// </summary>
        public virtual Matrix Replicate(int[] cnt)
        {
            // Example: a matrix with three counted dimensions rejects cnt {2, 2}.
            if (cnt.Length < numdims)
                throw new ArgumentException(string.Format("'replicate': the multiplication vector should have {0} components!", numdims));

            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericReplicate", new Type[] { elemType });
                return (Matrix)handler.Invoke(this, new object[] { cnt });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { CoreUtils.Prod(cnt), (int)numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "repmat");
            }
        }

        /// <summary>
        /// The total count must stay the same. Example: 2x6 to {3, 4} is allowed, while {5, 2}
        /// throws. The elements are copied into a new matrix built with the new dims, which go
        /// through the constructor's padding.
        /// </summary>
        public virtual Matrix Reshape(params int[] new_dims)
        {
            // Prod64 keeps the product in long, so very large shapes do not overflow.
            if (CoreUtils.Prod64(new_dims) != numel)
                throw new InvalidOperationException("'reshape': the number of elements may not change!");

            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                Matrix result = new Matrix(elemType, elemMaxDims, new_dims);
                // A shallow copy: reference elements end up shared by both matrices.
                Array.Copy(elem, result.elem, numel);
                // Called on the source, which adds one reference per shared object; the new matrix
                // is their second holder.
                AddrefElem();
                return result;
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "reshape");
            }
        }

        /// <summary>
        /// Reorders the dimensions of the data. CalcShuffleDimStrides returns the new extents and,
        /// for each destination dimension, a stride into the flat source array; GenericShuffleDims
        /// then gathers the elements.
        /// </summary>
        public virtual Matrix ShuffleDims(params int[] newDim)
        {
            // A single entry means there is nothing to reorder, and a plain Copy is returned.
            if (newDim.Length == 1)
                return Copy();
            if (newDim.Length < dims.Length)
                throw new InvalidOperationException(string.Format("(shuffledims) parameter has invalid length (expecting: {0}, got: {1})", dims.Length, newDim.Length));

            Matrix result;
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                int[] newDims, strides;
                // The strides are in source elements, ordered by destination dimension.
                CoreUtils.CalcShuffleDimStrides(dims, newDim, out newDims, out strides);
                result = new Matrix(elemType, elemMaxDims, newDims);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(typeof(Matrix), "GenericShuffleDims", new Type[] { elemType });
                handler.Invoke(this, new object[] { result, strides });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "shuffledims");
            }
            return result;
        }

        /// <summary>
        /// For 1-D data a straight copy is made. Otherwise the destination multi-index walks in
        /// row-major order and each destination element reads src at the sum of d[k] * index[k].
        /// Example: with d = {1, 3}, destination index (2, 1) reads src[2 * 1 + 1 * 3] = src[5].
        /// </summary>
        public void GenericShuffleDims<T>(Matrix A, int[] d)
        {
            T[] dst = (T[])A.elem;
            T[] src = (T[])elem;
            // One counted dimension leaves a single order, so no index arithmetic is needed.
            if (numdims == 1)
            {
                Array.Copy(src, dst, src.Length);
            }
            else
            {
                int[] index = A.CreateIndex();
                int count = index.Length;
                for (int i = 0; i < numel; i++)
                {
                    // d must have at least as many entries as the destination's counted
                    // dimensions.
                    int pos = 0;
                    for (int k = 0; k < count; k++)
                        pos += d[k] * index[k];
                    dst[i] = src[pos];
                    A.NextIndex(index);
                }
            }
        }

        /// <summary>
        /// Each value is computed as a + i * step rather than by repeated addition, so rounding
        /// errors do not build up along the sequence. The result is always a 1 x count row.
        /// </summary>
        public static Matrix GenericSeq<R, T>(T convertor, double a, double b, double step) where T : IDoubleConvertible<R>
        {
            // Math2.CalcSequenceLength alone fixes how many values there are.
            int count = Math2.CalcSequenceLength(a, b, step);
            R[] data = new R[count];
            for (int i = 0; i < count; i++)
                data[i] = convertor.FromDouble(a + i * step);
            return new Matrix(data, new int[] { 1, count });
        }

        /// <summary>
        /// Builds the sequence for the element type through its converter and GenericSeq.
        /// </summary>
        public static Matrix Seq(Type elemType, double a, double b, double step)
        {
            // Throws only when b differs from a, the sign of b - a differs from the sign of step,
            // and b is not a - step. Example: a = 5, b = 1, step = 1 throws; a = 1, b = 0, step =
            // 1 passes, since b == a - step, and its length is left to CalcSequenceLength.
            if (b != a && Math2.Sign(b - a) != Math2.Sign(step) && b != a - step)
                throw new InvalidOperationException("Invalid step size for sequence!");

            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(DecodeTypeId(elemType), elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(Matrix), "GenericSeq", new Type[] { elemType, converter.GetType() });
                return (Matrix)handler.Invoke(null, new object[] { converter, a, b, step });
            }
            finally
            {
                if (profiler != null)
                {
                    int count = Math2.CalcSequenceLength(a, b, step);
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, count, 1, 1, 1, 1 }, "$CORELIB_CPU", "seq");
                }
            }
        }

        /// <summary>
        /// Computes value i = a + (b - a) * i / (count - 1) in the element type.
        /// </summary>
        public static R[] GenericLinspace<R, T>(T calculator, double a, double b, int count) where R : struct where T : ICalculator<R>
        {
            R start = calculator.FromDouble(a);
            R range = calculator.FromDouble(b - a);
            R steps = calculator.FromDouble(count - 1);
            // When the spacing is exactly 1, range and steps are both set to 1, so each value is a
            // + i with no rounding from division. Example: a = 0, b = 4, count = 5 gives 0, 1, 2,
            // 3, 4 exactly.
            if (b - a == count - 1)
                range = steps = calculator.FromDouble(1.0);

            R[] result = new R[count];
            // With a single element there is no spacing; it returns a alone and avoids dividing by
            // steps = 0. A count of 0 gives an empty array.
            if (count == 1)
            {
                result[0] = start;
            }
            else
            {
                // Multiplying before dividing keeps integer element types from truncating range /
                // steps to zero.
                for (int i = 0; i < count; i++)
                    result[i] = calculator.Add(start, calculator.Divide(calculator.Mul(range, calculator.FromDouble(i)), steps));
            }
            return result;
        }

        /// <summary>
        /// Returns the plain element array, not a Matrix, so the caller picks the shape.
        /// </summary>
        public static Array Linspace(Type elemType, double a, double b, int count)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object calculator = GenericTypes.Get(DecodeTypeId(elemType), elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(Matrix), "GenericLinspace", new Type[] { elemType, calculator.GetType() });
                return (Array)handler.Invoke(null, new object[] { calculator, a, b, count });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, count, 1, 1, 1, 1 }, "$CORELIB_CPU", "linspace");
            }
        }

        /// <summary>
        /// Only float and double storage is handled; other element types throw
        /// NotSupportedException.
        /// </summary>
        [Obsolete("The map function is obsolete, because it only works with SINGLE and DOUBLE matrices.")]
        public Matrix map(Delegate f)
        {
            Matrix result = new Matrix(elemType, elemMaxDims, dims);
            long count = numel;
            if (elemTypeId == MatrixElemTypeId.Single)
            {
                float[] src = (float[])elem;
                float[] dst = (float[])result.elem;
                // f must be a GenericTypes.UnaryFunction<double>, or the cast throws
                // InvalidCastException. Float elements go through double and are cast back.
                GenericTypes.UnaryFunction<double> func = (GenericTypes.UnaryFunction<double>)f;
                for (long i = 0; i < count; i++)
                    dst[i] = (float)func(src[i]);
            }
            else if (elemTypeId == MatrixElemTypeId.Double)
            {
                double[] src = (double[])elem;
                double[] dst = (double[])result.elem;
                GenericTypes.UnaryFunction<double> func = (GenericTypes.UnaryFunction<double>)f;
                for (long i = 0; i < count; i++)
                    dst[i] = func(src[i]);
            }
            else
            {
                throw new NotSupportedException();
            }
            return result;
        }

        /// <summary>
        /// Applies a unary operation in the element's own type. The operation and the calculator
        /// are created with new() once per call, and the result keeps shape, element type and
        /// elemMaxDims.
        /// </summary>
        public static Matrix GenericMap<R, T, S>(Matrix A) where T : IGenericUnaryOperation<R, S>, new() where S : ICalculator<R>, new()
        {
            Matrix result = new Matrix(A.elemType, A.elemMaxDims, A.dims);
            long count = A.numel;
            R[] src = (R[])A.elem;
            R[] dst = (R[])result.elem;
            T operation = new T();
            S calculator = new S();
            for (long i = 0; i < count; i++)
                dst[i] = operation.op(calculator, src[i]);
            return result;
        }

        public static Matrix GenericMapI<R, S, C, V, T>(Matrix A) where R : struct where S : ICalculator<R>, new() where C : struct where V : ICalculator<C>, new() where T : IGenericUnaryOperation<C, V>, new()
        {
            Matrix result = new Matrix(typeof(R), A.elemMaxDims, A.dims);
            long count = A.numel;
            C[] src = (C[])A.elem;
            R[] dst = (R[])result.raw;
            T operation = new T();
            S dstCalculator = new S();
            V srcCalculator = new V();
            for (long i = 0; i < count; i++)
            {
                // Any precision beyond a double is lost in this conversion step.
                C value = operation.op(srcCalculator, src[i]);
                dst[i] = dstCalculator.FromDouble(srcCalculator.ToDouble(value));
            }
            return result;
        }

        /// <summary>
        /// Same element type: GenericMap with the element type, its calculator type and the
        /// operation type. Different type: GenericMapI, which also needs the return type and its
        /// calculator.
        /// </summary>
        public Matrix Map(Type op, Type returnElemType)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                FastInvokeHandler handler;
                // The calculator type is looked up from the source element id, not from
                // returnElemType.
                Type calculatorType = GenericTypes.GetTypeHandle(elemTypeId);
                // Comparing Type objects decides whether a conversion step is needed.
                if (returnElemType == elemType)
                    handler = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(Matrix), "GenericMap", elemType, calculatorType, op);
                else
                    handler = FastMethodInvoker.InstantiateStaticRSCVTGenericMethod(typeof(Matrix), "GenericMapI", returnElemType, GenericTypes.GetTypeHandle(DecodeTypeId(returnElemType)), elemType, calculatorType, op);
                return (Matrix)handler.Invoke(null, new object[] { this });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "map[" + op.Name + "]");
            }
        }

        /// <summary>
        /// Throws ApplicationException naming both shapes when HasCompatibleDimensions returns
        /// false.
        /// </summary>
        public static void CheckCompatibleDimensions(Matrix a, Matrix b)
        {
            if (!HasCompatibleDimensions(a, b))
                throw new ApplicationException(string.Format("Both matrices should have the same dimensions for this operation (got: [{0}] and [{1}])!", CoreUtils.FormatDimensions(a.dims, a.numdims), CoreUtils.FormatDimensions(b.dims, b.numdims)));
        }

        /// <summary>
        /// Two 1-D matrices need only equal element counts, whatever their padded dims arrays hold.
        /// Otherwise the counted dimensions must agree and so must the extents of the first numdims
        /// dimensions. Example: shapes 2x3 and 3x2 are rejected even though both hold six elements.
        /// </summary>
        public static bool HasCompatibleDimensions(Matrix a, Matrix b)
        {
            bool compatible = true;
            // For a pair of vectors, only the element counts are compared.
            if (a.numdims == 1 && b.numdims == 1)
                compatible = a.numel == b.numel;
            else if (a.numdims != b.numdims)
                compatible = false;
            else
            {
                for (int i = 0; i < a.numdims; i++)
                {
                    if (a.dims[i] != b.dims[i])
                        compatible = false;
                }
            }
            return compatible;
        }

        /// <summary>
        /// Elementwise kernel for two matrices. It checks the shapes, allocates a result of x's
        /// dims in type R, and applies operation.op to each pair of elements. The loop bound is
        /// x.numel.
        /// </summary>
        public static Matrix GenericBinaryOperationMM<R, T, S>(Matrix x, Matrix y) where T : IGenericBinaryOperation<R, S>, new() where S : ICalculator<R>, new()
        {
            CheckCompatibleDimensions(x, y);
            Matrix result = new Matrix(typeof(R), x.dims);
            long count = x.numel;
            R[] left = (R[])x.elem;
            R[] right = (R[])y.elem;
            R[] dst = (R[])result.elem;
            S calculator = new S();
            T operation = new T();
            for (long i = 0; i < count; i++)
                dst[i] = operation.op(calculator, left[i], right[i]);
            return result;
        }

        /// <summary>
        /// Converts the scalar once with FromDouble and applies op(element, scalar) to each
        /// element.
        /// </summary>
        public static Matrix GenericBinaryOperationMS<R, T, S>(Matrix x, double y) where T : IGenericBinaryOperation<R, S>, new() where S : ICalculator<R>, new()
        {
            Matrix result = new Matrix(typeof(R), x.dims);
            long count = x.numel;
            R[] src = (R[])x.elem;
            R[] dst = (R[])result.elem;
            S calculator = new S();
            // The conversion happens once, so every element sees the same converted scalar.
            R scalar = calculator.FromDouble(y);
            T operation = new T();
            for (long i = 0; i < count; i++)
                dst[i] = operation.op(calculator, src[i], scalar);
            return result;
        }

        /// <summary>
        /// Scalar-first kernel: op receives the scalar as its left operand, e.g. for 2 / A it
        /// computes 2 / a.
        /// </summary>
        public static Matrix GenericBinaryOperationSM<R, T, S>(double x, Matrix y) where T : IGenericBinaryOperation<R, S>, new() where S : ICalculator<R>, new()
        {
            Matrix result = new Matrix(typeof(R), y.dims);
            long count = y.numel;
            S calculator = new S();
            T operation = new T();
            R scalar = calculator.FromDouble(x);
            R[] src = (R[])y.elem;
            R[] dst = (R[])result.elem;
            for (long i = 0; i < count; i++)
                dst[i] = operation.op(calculator, scalar, src[i]);
            return result;
        }

        /// <summary>
        /// Checks the shapes like the copying kernel, then writes the results into x's own array.
        /// </summary>
        public static Matrix GenericBinaryOperationInplaceMM<R, T, S>(Matrix x, Matrix y) where T : IGenericBinaryOperation<R, S>, new() where S : ICalculator<R>, new()
        {
            CheckCompatibleDimensions(x, y);
            Matrix result = new Matrix(typeof(R), x.dims);
            long count = x.numel;
            R[] left = (R[])x.elem;
            R[] right = (R[])y.elem;
            S calculator = new S();
            T operation = new T();
            for (int i = 0; i < count; i++)
                left[i] = operation.op(calculator, left[i], right[i]);
            // Returns x itself, so the caller gets the same object with its values changed.
            return x;
        }

        /// <summary>
        /// The result always holds FltComplex. op.cop yields the complex value for (element, y),
        /// which is then narrowed to single precision.
        /// </summary>
        public static ComplexMatrix GenericBinaryOperationMC<R, T, S>(Matrix x, Complex y) where T : IGenericBinaryOperation<R, S>, new() where S : ICalculator<R>, new()
        {
            ComplexMatrix result = new ComplexMatrix(typeof(FltComplex), x.dims);
            long count = x.numel;
            R[] src = (R[])x.elem;
            FltComplex[] dst = result.raw_ptr<FltComplex>();
            S calculator = new S();
            T operation = new T();
            // The flat order matches x, so the result keeps x's shape.
            for (int i = 0; i < count; i++)
                dst[i] = (FltComplex)operation.cop(calculator, src[i], y);
            return result;
        }

        /// <summary>
        /// Converts the scalar once and overwrites x's elements in place, then returns x.
        /// </summary>
        public static Matrix GenericBinaryOperationInplaceMS<R, T, S>(Matrix x, double y) where T : IGenericBinaryOperation<R, S>, new() where S : ICalculator<R>, new()
        {
            Matrix result = new Matrix(typeof(R), x.dims);
            long count = x.numel;
            R[] data = (R[])x.elem;
            S calculator = new S();
            R scalar = calculator.FromDouble(y);
            T operation = new T();
            for (int i = 0; i < count; i++)
                data[i] = operation.op(calculator, data[i], scalar);
            return x;
        }

        /// <summary>
        /// Both operands must have the same element type id; no implicit promotion takes place.
        /// </summary>
        public static Matrix binary_op(Matrix x, Matrix y, Type operation)
        {
            if (x.elemTypeId != y.elemTypeId)
                throw new InvalidOperationException("Matrices should have the same type!");

            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                // The element type, its calculator type and the operation type are passed to build
                // the closed kernel.
                FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(Matrix), "GenericBinaryOperationMM", x.elemType, GenericTypes.GetTypeHandle(x.elemTypeId), operation);
                return (Matrix)handler.Invoke(null, new object[] { x, y });
            }
            finally
            {
                // The profiler records y's element count as the work size.
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)y.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "op[" + operation.Name + "]");
            }
        }

        /// <summary>
        /// Scalar on the left: the kernel is chosen by the matrix y's element type.
        /// </summary>
        public static Matrix binary_op(double x, Matrix y, Type operation)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(Matrix), "GenericBinaryOperationSM", y.elemType, GenericTypes.GetTypeHandle(y.elemTypeId), operation);
                return (Matrix)handler.Invoke(null, new object[] { x, y });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)y.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "op[" + operation.Name + "]");
            }
        }

        /// <summary>
        /// Matrix on the left with a scalar right operand; the MS kernel converts the scalar to the
        /// element type.
        /// </summary>
        public static Matrix binary_op(Matrix x, double y, Type operation)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(Matrix), "GenericBinaryOperationMS", x.elemType, GenericTypes.GetTypeHandle(x.elemTypeId), operation);
                return (Matrix)handler.Invoke(null, new object[] { x, y });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)x.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "op[" + operation.Name + "]");
            }
        }

        /// <summary>
        /// Returns a ComplexMatrix instead of a Matrix; element types are not checked, as only one
        /// matrix is involved.
        /// </summary>
        public static ComplexMatrix binary_op(Matrix x, Complex y, Type operation)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(Matrix), "GenericBinaryOperationMC", x.elemType, GenericTypes.GetTypeHandle(x.elemTypeId), operation);
                return (ComplexMatrix)handler.Invoke(null, new object[] { x, y });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)x.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "op[" + operation.Name + "]");
            }
        }

        /// <summary>
        /// In-place combination of two matrices of equal element type id. The result is x itself.
        /// </summary>
        public static Matrix binary_op_inplace(Matrix x, Matrix y, Type operation)
        {
            if (x.elemTypeId != y.elemTypeId)
                throw new InvalidOperationException("Matrices should have the same type!");

            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(Matrix), "GenericBinaryOperationInplaceMM", x.elemType, GenericTypes.GetTypeHandle(x.elemTypeId), operation);
                // The caller receives x as a new reference, so x's count is raised for the
                // returned value.
                x.Addref();
                return (Matrix)handler.Invoke(null, new object[] { x, y });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)x.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "op_inplace[" + operation.Name + "]");
            }
        }

        /// <summary>
        /// In-place combination with a scalar; x is returned with one extra reference, as in the
        /// matrix form.
        /// </summary>
        public static Matrix binary_op_inplace(Matrix x, double y, Type operation)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(Matrix), "GenericBinaryOperationInplaceMS", x.elemType, GenericTypes.GetTypeHandle(x.elemTypeId), operation);
                x.Addref();
                return (Matrix)handler.Invoke(null, new object[] { x, y });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)x.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "op_inplace[" + operation.Name + "]");
            }
        }

        /// <summary>
        /// Builds a new matrix of the same type, dims and elemMaxDims and copies the storage.
        /// </summary>
        public virtual Matrix Copy()
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                Matrix result = new Matrix(elemType, elemMaxDims, dims);
                // Copies element values. For reference elements these are the references, so both
                // matrices share the objects.
                Array.Copy(elem, result.elem, numel);
                // Each shared object gains one reference for the copy, so disposing either matrix
                // leaves the other's elements alive.
                result.AddrefElem();
                return result;
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "copy");
            }
        }

        /// <summary>
        /// Copies numel elements into target's existing array with no reference-count changes.
        /// target must hold at least numel slots of a compatible type.
        /// </summary>
        public virtual void CopyPreserved(Matrix target)
        {
            Array.Copy(elem, target.elem, numel);
        }

        /// <summary>
        /// Drops singleton dimensions by reshaping; the element order and count stay the same.
        /// </summary>
        public Matrix Squeeze()
        {
            return Reshape(CoreUtils.GetNonSingletonDims(dims));
        }

        /// <summary>
        /// Relies on the allocating constructor. QValue slots are set to 0 explicitly; other types
        /// get whatever CpuMgr.Allocate returns.
        /// </summary>
        public static Matrix Zeros(Type elemType, ElemMaxDims elemMaxDims, params int[] dims)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                return new Matrix(elemType, elemMaxDims, dims);
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, CoreUtils.Prod(dims), 1, 1, 1, 1 }, "$CORELIB_CPU", "zeros");
            }
        }

        /// <summary>
        /// One QValue captured by the lambda is returned for every index and converted per slot by
        /// the init constructor.
        /// </summary>
        public static Matrix Ones(Type elemType, params int[] dims)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                QValue one = new QValue(1.0);
                // The index argument is ignored; every slot gets 1.
                return new Matrix(elemType, dims, _ => one);
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, CoreUtils.Prod(dims), 1, 1, 1, 1 }, "$CORELIB_CPU", "ones");
            }
        }

        /// <summary>
        /// Like Ones, but with a captured val.
        /// </summary>
        public static Matrix ConstantMatrix(Type elemType, double val, params int[] dims)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                QValue value = new QValue(val);
                return new Matrix(elemType, dims, _ => value);
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, CoreUtils.Prod(dims), 1, 1, 1, 1 }, "$CORELIB_CPU", "constmtx");
            }
        }

        /// <summary>
        /// The init callback sees row and column and returns 1 on the diagonal. Example: rows = 3
        /// puts ones at flat positions 0, 4 and 8.
        /// </summary>
        public static Matrix IdentityMatrix(Type elemType, int rows)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                // ind[0] and ind[1] are the row and column of the current element.
                return new Matrix(elemType, new int[] { rows, rows }, ind => new QValue(ind[0] == ind[1] ? 1.0 : 0.0));
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { rows, rows, 1, 1, 1, 1 }, "$CORELIB_CPU", "eye");
            }
        }

        /// <summary>
        /// One uniform draw in [0, 1) per element, taken in row-major order.
        /// </summary>
        public static Matrix Rand(Type elemType, params int[] dims)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                return new Matrix(elemType, dims, _ => new QValue(Math2.UniformRandom(0.0, 1.0)));
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, CoreUtils.Prod(dims), 1, 1, 1, 1 }, "$CORELIB_CPU", "rand");
            }
        }

        /// <summary>
        /// One Gaussian draw per element, in row-major order.
        /// </summary>
        public static Matrix Randn(Type elemType, params int[] dims)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                return new Matrix(elemType, dims, _ => new QValue(Math2.GaussianRandom()));
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, CoreUtils.Prod(dims), 1, 1, 1, 1 }, "$CORELIB_CPU", "randn");
            }
        }

        /// <summary>
        /// The first pass checks every input against x[0]'s column count, rejects third dimensions
        /// and adds up the rows. The second pass copies each input's rows below the previous ones.
        /// Example: a 2x3 and a 1x3 give a 3x3, whose last row comes from data[6..8].
        /// </summary>
        public static Matrix GenericVertCat<R>(Matrix[] x)
        {
            int rows = 0;
            int cols = x[0].dim2;
            foreach (Matrix m in x)
            {
                // Each input's dirty unmanaged data is pulled back before its elements are read.
                m.BeginRead();
                if (m.dim2 != cols)
                    throw new InvalidOperationException("VertCat: matrix dimensions are incompatible!");
                if (m.dim3 > 1)
                    throw new InvalidOperationException("VertCat not supported for 3-D data!");
                rows += m.dim1;
            }

            int rowOffset = 0;
            R[] data = new R[rows * cols];
            foreach (Matrix m in x)
            {
                // GenericTypes.Cast brings each input to R, the element type of x[0].
                R[] src = (R[])GenericTypes.Cast(m.elem, typeof(R));
                // The input's own dim2 is used as row stride; it equals cols after the first pass.
                for (int i = 0; i < m.dim1; i++)
                    for (int j = 0; j < cols; j++)
                        data[(rowOffset + i) * cols + j] = src[i * m.dim2 + j];
                rowOffset += m.dim1;
            }
            // The result takes x[0]'s elemMaxDims.
            Matrix result = new Matrix(data, x[0].elemMaxDims, new int[] { rows, cols });
            result.AddrefElem();
            return result;
        }

        /// <summary>
        /// Builds the generic concatenation for x[0]'s element type, so at least one matrix is
        /// needed.
        /// </summary>
        public static Matrix VertCat(params Matrix[] x)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                FastInvokeHandler handler = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(Matrix), "GenericVertCat", new Type[] { x[0].elemType });
                return (Matrix)handler.Invoke(null, new object[] { x });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, x.Length, 1, 1, 1, 1 }, "$CORELIB_CPU", "vertcat");
            }
        }

        /// <summary>
        /// Chooses the shape for n gathered elements. A source that is not 1-D, or that holds a
        /// single element, gives a 1 x n row. A 1-D source keeps its orientation: every extent
        /// greater than 1 is replaced by n. Example: a 1-D source with dims {5, 1, 1} and n = 3
        /// gives {3, 1, 1}.
        /// </summary>
        protected int[] ReshapeVectorDims(long n)
        {
            // LongToInt converts n to int for the shape.
            if (numdims > 1 || numel == 1)
                return new int[] { 1, Math2.LongToInt(n) };

            // Extents of 1 stay in place, so a column stays a column.
            int[] result = new int[dims.Length];
            for (int i = 0; i < result.Length; i++)
                result[i] = Math2.LongToInt(dims[i] > 1 ? n : dims[i]);
            return result;
        }

        public Matrix GenericGetSlice1D<R, I, T>(T converter, Matrix indices) where T : IIntConvertible<I>
        {
            long count = indices.numel;
            BeginRead();
            indices.BeginRead();
            I[] ind = (I[])indices.elem;
            R[] dst = new R[count];
            R[] src = (R[])elem;
            // Negative positions also throw, since the array bounds check rejects them.
            for (long i = 0; i < count; i++)
                dst[i] = src[converter.ToInt(ind[i])];
            return new Matrix(dst, ReshapeVectorDims(count));
        }

        /// <summary>
        /// Same gather, but any position outside 0..numel-1 yields default(R): 0 for numbers, null
        /// for references.
        /// </summary>
        public Matrix GenericGetSliceZeroExt1D<R, I, T>(T converter, Matrix indices) where T : IIntConvertible<I>
        {
            long count = indices.numel;
            BeginRead();
            indices.BeginRead();
            I[] ind = (I[])indices.elem;
            R[] dst = new R[count];
            R[] src = (R[])elem;
            for (long i = 0; i < count; i++)
            {
                int pos = converter.ToInt(ind[i]);
                // The flat range is checked, not a per-dimension one.
                dst[i] = pos >= 0 && pos < numel ? src[pos] : default(R);
            }
            return new Matrix(dst, ReshapeVectorDims(count));
        }

        /// <summary>
        /// Scatters x's elements to the indexed positions. BeginWrite on this marks the mirror for
        /// a later write-out, and BeginRead pulls dirty data of x and the index vector.
        /// </summary>
        public void GenericPutSlice1D<R, I, T>(T converter, Matrix indices, Matrix x) where T : IIntConvertible<I>
        {
            long count = indices.numel;
            // This comes before the loop, so a kernel's pending results are not overwritten by the
            // old managed data.
            BeginWrite();
            x.BeginRead();
            indices.BeginRead();
            I[] ind = (I[])indices.elem;
            R[] src = (R[])x.elem;
            R[] dst = (R[])elem;
            // With duplicate indices the later entry wins. Example: indices {2, 2} and x {7, 9}
            // leave 9 at position 2.
            for (long i = 0; i < count; i++)
                dst[converter.ToInt(ind[i])] = src[i];
        }

        /// <summary>
        /// Same scatter, but positions outside 0..numel-1 are skipped.
        /// </summary>
        public void GenericPutSliceZeroExt1D<R, I, T>(T converter, Matrix indices, Matrix x) where T : IIntConvertible<I>
        {
            long count = indices.numel;
            BeginWrite();
            x.BeginRead();
            indices.BeginRead();
            I[] ind = (I[])indices.elem;
            R[] src = (R[])x.elem;
            R[] dst = (R[])elem;
            for (long i = 0; i < count; i++)
            {
                int pos = converter.ToInt(ind[i]);
                if (pos >= 0 && pos < numel)
                    dst[pos] = src[i];
            }
        }

        /// <summary>
        /// Writes one value x to every indexed position. x already has type R, converted by
        /// PutSliceConstantUnchecked.
        /// </summary>
        public void GenericPutSliceConst1D<R, I, T>(T converter, Matrix indices, R x) where T : IIntConvertible<I>
        {
            long count = indices.numel;
            BeginWrite();
            indices.BeginRead();
            I[] ind = (I[])indices.elem;
            R[] dst = (R[])elem;
            for (long i = 0; i < count; i++)
                dst[converter.ToInt(ind[i])] = x;
        }

        /// <summary>
        /// The constant scatter, skipping positions outside 0..numel-1.
        /// </summary>
        public void GenericPutSliceConstZeroExt1D<R, I, T>(T converter, Matrix indices, R x) where T : IIntConvertible<I>
        {
            long count = indices.numel;
            BeginWrite();
            indices.BeginRead();
            I[] ind = (I[])indices.elem;
            R[] dst = (R[])elem;
            for (long i = 0; i < count; i++)
            {
                int pos = converter.ToInt(ind[i]);
                if (pos >= 0 && pos < numel)
                    dst[pos] = x;
            }
        }

        /// <summary>
        /// Takes the outer product of two index vectors: dst[i, j] = src[ind1[i], ind2[j]], with
        /// rows dim2 apart. Example: on a 3x4 matrix, indices1 {0, 2} and indices2 {1} read flat 1
        /// and 9, giving a 2x1 result.
        /// </summary>
        public Matrix GenericGetSlice2D<R, I, T>(T converter, Matrix indices1, Matrix indices2) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            R[] dst = new R[count1 * count2];
            R[] src = (R[])elem;
            // The column index is not checked against dim2, only the flat bound.
            for (int i = 0; i < count1; i++)
                for (int j = 0; j < count2; j++)
                    dst[i * count2 + j] = src[converter.ToInt(ind1[i]) * dim2 + converter.ToInt(ind2[j])];
            return new Matrix(dst, new int[] { count1, count2 });
        }

        /// <summary>
        /// Zero-extended 2-D gather. Each coordinate is checked against its own extent, so a column
        /// of 5 in a 3x4 matrix gives default(R) instead of wrapping.
        /// </summary>
        public Matrix GenericGetSliceZeroExt2D<R, I, T>(T converter, Matrix indices1, Matrix indices2) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            R[] dst = new R[count1 * count2];
            R[] src = (R[])elem;
            for (int i = 0; i < count1; i++)
            {
                for (int j = 0; j < count2; j++)
                {
                    int m = converter.ToInt(ind1[i]);
                    int n = converter.ToInt(ind2[j]);
                    // Both coordinates are converted and tested separately before the flat
                    // position is formed.
                    dst[i * count2 + j] = m >= 0 && n >= 0 && m < dim1 && n < dim2 ? src[m * dim2 + n] : default(R);
                }
            }
            return new Matrix(dst, new int[] { count1, count2 });
        }

        /// <summary>
        /// 2-D scatter: x's element (i, j) at i * count2 + j goes to (ind1[i], ind2[j]).
        /// </summary>
        public void GenericPutSlice2D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix x) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            BeginWrite();
            x.BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            R[] src = (R[])x.elem;
            R[] dst = (R[])elem;
            for (int i = 0; i < count1; i++)
                for (int j = 0; j < count2; j++)
                    dst[converter.ToInt(ind1[i]) * dim2 + converter.ToInt(ind2[j])] = src[i * count2 + j];
        }

        /// <summary>
        /// 2-D scatter that skips pairs falling outside dim1 x dim2.
        /// </summary>
        public void GenericPutSliceZeroExt2D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix x) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            BeginWrite();
            x.BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            R[] src = (R[])x.elem;
            R[] dst = (R[])elem;
            for (int i = 0; i < count1; i++)
            {
                for (int j = 0; j < count2; j++)
                {
                    int m = converter.ToInt(ind1[i]);
                    int n = converter.ToInt(ind2[j]);
                    if (m >= 0 && n >= 0 && m < dim1 && n < dim2)
                        dst[m * dim2 + n] = src[i * count2 + j];
                }
            }
        }

        /// <summary>
        /// Writes one constant to every (ind1[i], ind2[j]) pair.
        /// </summary>
        public void GenericPutSliceConst2D<R, I, T>(T converter, Matrix indices1, Matrix indices2, R x) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            R[] dst = (R[])elem;
            for (int i = 0; i < count1; i++)
                for (int j = 0; j < count2; j++)
                    dst[converter.ToInt(ind1[i]) * dim2 + converter.ToInt(ind2[j])] = x;
        }

        /// <summary>
        /// Constant 2-D scatter that skips pairs outside the matrix.
        /// </summary>
        public void GenericPutSliceConstZeroExt2D<R, I, T>(T converter, Matrix indices1, Matrix indices2, R x) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            R[] dst = (R[])elem;
            for (int i = 0; i < count1; i++)
            {
                for (int j = 0; j < count2; j++)
                {
                    int m = converter.ToInt(ind1[i]);
                    int n = converter.ToInt(ind2[j]);
                    if (m >= 0 && n >= 0 && m < dim1 && n < dim2)
                        dst[m * dim2 + n] = x;
                }
            }
        }

        /// <summary>
        /// 3-D outer-product gather. Example: on dims {2, 3, 4}, indices {1}, {2}, {0, 3} read flat
        /// (1 * 3 + 2) * 4 + 0 = 20 and 23.
        /// </summary>
        public Matrix GenericGetSlice3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            int count3 = Math2.LongToInt(indices3.numel);
            BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            I[] ind3 = (I[])indices3.elem;
            R[] dst = new R[count1 * count2 * count3];
            R[] src = (R[])elem;
            // Result positions run in the same row-major order over the three index lengths.
            for (int i = 0; i < count1; i++)
                for (int j = 0; j < count2; j++)
                    for (int k = 0; k < count3; k++)
                        dst[(i * count2 + j) * count3 + k] = src[(converter.ToInt(ind1[i]) * dim2 + converter.ToInt(ind2[j])) * dim3 + converter.ToInt(ind3[k])];
            return new Matrix(dst, new int[] { count1, count2, count3 });
        }

        /// <summary>
        /// Zero-extended 3-D gather; a triple counts as inside only when each coordinate is within
        /// its own extent.
        /// </summary>
        public Matrix GenericGetSliceZeroExt3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            int count3 = Math2.LongToInt(indices3.numel);
            BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            I[] ind3 = (I[])indices3.elem;
            R[] dst = new R[count1 * count2 * count3];
            R[] src = (R[])elem;
            for (int i = 0; i < count1; i++)
            {
                for (int j = 0; j < count2; j++)
                {
                    for (int k = 0; k < count3; k++)
                    {
                        int m = converter.ToInt(ind1[i]);
                        int n = converter.ToInt(ind2[j]);
                        int p = converter.ToInt(ind3[k]);
                        // An outside triple gives default(R).
                        dst[(i * count2 + j) * count3 + k] = m >= 0 && n >= 0 && p >= 0 && m < dim1 && n < dim2 && p < dim3 ? src[(m * dim2 + n) * dim3 + p] : default(R);
                    }
                }
            }
            return new Matrix(dst, new int[] { count1, count2, count3 });
        }

        /// <summary>
        /// 3-D scatter. x is read before this matrix is marked for writing; each x element (i, j,
        /// k) lands at the indexed triple.
        /// </summary>
        public void GenericPutSlice3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3, Matrix x) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            int count3 = Math2.LongToInt(indices3.numel);
            x.BeginRead();
            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            I[] ind3 = (I[])indices3.elem;
            R[] src = (R[])x.elem;
            R[] dst = (R[])elem;
            for (int i = 0; i < count1; i++)
                for (int j = 0; j < count2; j++)
                    for (int k = 0; k < count3; k++)
                        dst[(converter.ToInt(ind1[i]) * dim2 + converter.ToInt(ind2[j])) * dim3 + converter.ToInt(ind3[k])] = src[(i * count2 + j) * count3 + k];
        }

        /// <summary>
        /// 3-D scatter that skips triples outside dim1 x dim2 x dim3.
        /// </summary>
        public void GenericPutSliceZeroExt3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3, Matrix x) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            int count3 = Math2.LongToInt(indices3.numel);
            x.BeginRead();
            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            I[] ind3 = (I[])indices3.elem;
            R[] src = (R[])x.elem;
            R[] dst = (R[])elem;
            for (int i = 0; i < count1; i++)
            {
                for (int j = 0; j < count2; j++)
                {
                    for (int k = 0; k < count3; k++)
                    {
                        int m = converter.ToInt(ind1[i]);
                        int n = converter.ToInt(ind2[j]);
                        int p = converter.ToInt(ind3[k]);
                        if (m >= 0 && n >= 0 && p >= 0 && m < dim1 && n < dim2 && p < dim3)
                            dst[(m * dim2 + n) * dim3 + p] = src[(i * count2 + j) * count3 + k];
                    }
                }
            }
        }

        /// <summary>
        /// Writes one constant to every indexed triple.
        /// </summary>
        public void GenericPutSliceConst3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3, R x) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            int count3 = Math2.LongToInt(indices3.numel);
            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            I[] ind3 = (I[])indices3.elem;
            R[] dst = (R[])elem;
            for (int i = 0; i < count1; i++)
                for (int j = 0; j < count2; j++)
                    for (int k = 0; k < count3; k++)
                        dst[(converter.ToInt(ind1[i]) * dim2 + converter.ToInt(ind2[j])) * dim3 + converter.ToInt(ind3[k])] = x;
        }

        /// <summary>
        /// Constant 3-D scatter that skips triples outside the matrix.
        /// </summary>
        public void GenericPutSliceConstZeroExt3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3, R x) where T : IIntConvertible<I>
        {
            int count1 = Math2.LongToInt(indices1.numel);
            int count2 = Math2.LongToInt(indices2.numel);
            int count3 = Math2.LongToInt(indices3.numel);
            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] ind1 = (I[])indices1.elem;
            I[] ind2 = (I[])indices2.elem;
            I[] ind3 = (I[])indices3.elem;
            R[] dst = (R[])elem;
            for (int i = 0; i < count1; i++)
            {
                for (int j = 0; j < count2; j++)
                {
                    for (int k = 0; k < count3; k++)
                    {
                        int m = converter.ToInt(ind1[i]);
                        int n = converter.ToInt(ind2[j]);
                        int p = converter.ToInt(ind3[k]);
                        if (m >= 0 && n >= 0 && p >= 0 && m < dim1 && n < dim2 && p < dim3)
                            dst[(m * dim2 + n) * dim3 + p] = x;
                    }
                }
            }
        }

        /// <summary>
        /// N-dimensional gather. sizes holds each index vector's length and becomes the result
        /// shape. The destination index walks over sizes, and source coordinate k is
        /// ind[k][dstIndex[k]]. Example: index vectors {0, 1} and {2} on a 2x3 matrix read (0, 2)
        /// and (1, 2), flat 2 and 5.
        /// </summary>
        public Matrix GenericGetSliceND<R, I, T>(T converter, Matrix[] indices) where T : IIntConvertible<I>
        {
            // LongToInt converts each index vector's length to an int extent.
            int[] sizes = new int[indices.Length];
            for (int i = 0; i < sizes.Length; i++)
                sizes[i] = Math2.LongToInt(indices[i].numel);
            BeginRead();
            I[][] ind = new I[indices.Length][];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i].BeginRead();
                ind[i] = (I[])indices[i].elem;
            }
            R[] dst = new R[CoreUtils.Prod(sizes)];
            R[] src = (R[])elem;
            Matrix result = new Matrix(dst, sizes);
            // Both index arrays are numdims long and start at zero.
            int[] dstIndex = CreateIndex();
            int[] srcIndex = CreateIndex();
            // The result wraps dst directly, so filling dst fills the result; BeginWrite marks its
            // mirror, if any, as stale.
            result.BeginWrite();
            for (int j = 0; j < dst.Length; j++)
            {
                // Each coordinate comes from its own index vector at the current destination
                // position.
                for (int k = 0; k < srcIndex.Length; k++)
                    srcIndex[k] = converter.ToInt(ind[k][dstIndex[k]]);
                dst[j] = src[LinearizeIndex(srcIndex)];
                NextIndex(dstIndex, sizes);
            }
            return result;
        }

        /// <summary>
        /// Zero-extended N-dimensional gather. The coordinate check stops at the first coordinate
        /// outside dims[k], and that element becomes default(R).
        /// </summary>
        public Matrix GenericGetSliceZeroExtND<R, I, T>(T converter, Matrix[] indices) where T : IIntConvertible<I>
        {
            int[] sizes = new int[indices.Length];
            for (int i = 0; i < sizes.Length; i++)
                sizes[i] = Math2.LongToInt(indices[i].numel);
            BeginRead();
            I[][] ind = new I[indices.Length][];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i].BeginRead();
                ind[i] = (I[])indices[i].elem;
            }
            R[] dst = new R[CoreUtils.Prod(sizes)];
            R[] src = (R[])elem;
            Matrix result = new Matrix(dst, sizes);
            int[] dstIndex = CreateIndex();
            int[] srcIndex = CreateIndex();
            result.BeginWrite();
            for (int j = 0; j < dst.Length; j++)
            {
                bool inside = true;
                // The loop condition also tests inside, so no further coordinates are computed
                // once one is out of range.
                for (int k = 0; k < srcIndex.Length && inside; k++)
                {
                    srcIndex[k] = converter.ToInt(ind[k][dstIndex[k]]);
                    inside &= srcIndex[k] >= 0 && srcIndex[k] < dims[k];
                }
                dst[j] = inside ? src[LinearizeIndex(srcIndex)] : default(R);
                NextIndex(dstIndex, sizes);
            }
            return result;
        }

        /// <summary>
        /// N-dimensional scatter. It walks x's elements in order while a source index advances over
        /// the index lengths, and writes each to the position picked by the index vectors.
        /// </summary>
        public void GenericPutSliceND<R, I, T>(T converter, Matrix[] indices, Matrix x) where T : IIntConvertible<I>
        {
            int[] sizes = new int[indices.Length];
            for (int i = 0; i < sizes.Length; i++)
                sizes[i] = Math2.LongToInt(indices[i].numel);
            x.BeginRead();
            BeginWrite();
            I[][] ind = new I[indices.Length][];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i].BeginRead();
                ind[i] = (I[])indices[i].elem;
            }
            R[] src = (R[])x.elem;
            R[] dst = (R[])elem;
            int[] srcIndex = new int[indices.Length];
            int[] dstIndex = new int[indices.Length];
            // src.Length is x's element count, so x should hold as many elements as the product of
            // the index lengths.
            for (int j = 0; j < src.Length; j++)
            {
                for (int k = 0; k < dstIndex.Length; k++)
                    dstIndex[k] = converter.ToInt(ind[k][srcIndex[k]]);
                dst[LinearizeIndex(dstIndex)] = src[j];
                NextIndex(srcIndex, sizes);
            }
        }

        /// <summary>
        /// N-dimensional scatter that skips elements whose target coordinate lies outside dims[k]
        /// in any dimension.
        /// </summary>
        public void GenericPutSliceZeroExtND<R, I, T>(T converter, Matrix[] indices, Matrix x) where T : IIntConvertible<I>
        {
            int[] sizes = new int[indices.Length];
            for (int i = 0; i < sizes.Length; i++)
                sizes[i] = Math2.LongToInt(indices[i].numel);
            x.BeginRead();
            BeginWrite();
            I[][] ind = new I[indices.Length][];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i].BeginRead();
                ind[i] = (I[])indices[i].elem;
            }
            R[] src = (R[])x.elem;
            R[] dst = (R[])elem;
            int[] srcIndex = new int[indices.Length];
            int[] dstIndex = new int[indices.Length];
            for (int j = 0; j < src.Length; j++)
            {
                bool inside = true;
                for (int k = 0; k < dstIndex.Length && inside; k++)
                {
                    dstIndex[k] = converter.ToInt(ind[k][srcIndex[k]]);
                    inside &= dstIndex[k] >= 0 && dstIndex[k] < dims[k];
                }
                if (inside)
                    dst[LinearizeIndex(dstIndex)] = src[j];
                NextIndex(srcIndex, sizes);
            }
        }

        /// <summary>
        /// Writes one constant to each of the product-of-lengths target positions.
        /// </summary>
        public void GenericPutSliceConstND<R, I, T>(T converter, Matrix[] indices, R x) where T : IIntConvertible<I>
        {
            int[] sizes = new int[indices.Length];
            for (int i = 0; i < sizes.Length; i++)
                sizes[i] = Math2.LongToInt(indices[i].numel);
            BeginWrite();
            I[][] ind = new I[indices.Length][];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i].BeginRead();
                ind[i] = (I[])indices[i].elem;
            }
            R[] dst = (R[])elem;
            // The number of combinations is the product of the index vector lengths.
            int total = CoreUtils.Prod(sizes);
            int[] srcIndex = new int[indices.Length];
            int[] dstIndex = new int[indices.Length];
            for (int j = 0; j < total; j++)
            {
                for (int k = 0; k < dstIndex.Length; k++)
                    dstIndex[k] = converter.ToInt(ind[k][srcIndex[k]]);
                dst[LinearizeIndex(dstIndex)] = x;
                NextIndex(srcIndex, sizes);
            }
        }

        /// <summary>
        /// Odometer increment over arbitrary extents: the last position moves fastest and carries
        /// leftward. Example: with cnt {2, 3}, (0, 2) becomes (1, 0), and (1, 2) wraps to (0, 0).
        /// No carry is returned, unlike the instance NextIndex.
        /// </summary>
        private static void NextIndex(int[] index, int[] cnt)
        {
            // The loop stops at the first position that does not overflow.
            for (int i = index.Length - 1; i >= 0; i--)
            {
                index[i]++;
                if (index[i] >= cnt[i])
                    index[i] = 0;
                else
                    break;
            }
        }

        /// <summary>
        /// Constant N-dimensional scatter that skips target combinations falling outside the
        /// matrix.
        /// </summary>
        public void GenericPutSliceConstZeroExtND<R, I, T>(T converter, Matrix[] indices, R x) where T : IIntConvertible<I>
        {
            int[] sizes = new int[indices.Length];
            for (int i = 0; i < sizes.Length; i++)
                sizes[i] = Math2.LongToInt(indices[i].numel);
            BeginWrite();
            I[][] ind = new I[indices.Length][];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i].BeginRead();
                ind[i] = (I[])indices[i].elem;
            }
            R[] dst = (R[])elem;
            // Sized by indices.Length, as in the non-extended version.
            int total = CoreUtils.Prod(sizes);
            int[] srcIndex = new int[indices.Length];
            int[] dstIndex = new int[indices.Length];
            for (int j = 0; j < total; j++)
            {
                bool inside = true;
                for (int k = 0; k < dstIndex.Length && inside; k++)
                {
                    dstIndex[k] = converter.ToInt(ind[k][srcIndex[k]]);
                    inside &= dstIndex[k] >= 0 && dstIndex[k] < dims[k];
                }
                if (inside)
                    dst[LinearizeIndex(dstIndex)] = x;
                NextIndex(srcIndex, sizes);
            }
        }

        /// <summary>
        /// Picks the 1-D gather kernel by mode. The converter belongs to the index vector's element
        /// type, not to this matrix's, because it turns index values into ints.
        /// </summary>
        protected Matrix GetSliceUnchecked(Matrix indices, BoundaryExtensionModes boundExt)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                // The index element type is a type argument of the kernel, next to the data
                // element type.
                object converter = GenericTypes.Get(indices.elemTypeId, indices.elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericGetSlice1D" : "GenericGetSliceZeroExt1D", new Type[] { elemType, indices.elemType, converter.GetType() });
                Matrix result = (Matrix)handler.Invoke(this, new object[] { converter, indices });
                // The gathered array shares reference elements with this matrix, so each gains a
                // reference for the result.
                result.AddrefElem();
                return result;
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)indices.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "vector_slice_get");
            }
        }

        /// <summary>
        /// 2-D form. The public GetSlice has already checked that both index vectors share an
        /// element type, so one converter serves both.
        /// </summary>
        protected Matrix GetSliceUnchecked(Matrix indices1, Matrix indices2, BoundaryExtensionModes boundExt)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericGetSlice2D" : "GenericGetSliceZeroExt2D", new Type[] { elemType, indices1.elemType, converter.GetType() });
                Matrix result = (Matrix)handler.Invoke(this, new object[] { converter, indices1, indices2 });
                result.AddrefElem();
                return result;
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "matrix_slice_get");
            }
        }

        protected Matrix GetSliceUnchecked(Matrix indices1, Matrix indices2, Matrix indices3, BoundaryExtensionModes boundExt)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericGetSlice3D" : "GenericGetSliceZeroExt3D", new Type[] { elemType, indices1.elemType, converter.GetType() });
                Matrix result = (Matrix)handler.Invoke(this, new object[] { converter, indices1, indices2, indices3 });
                result.AddrefElem();
                return result;
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, (int)indices3.numel, 1, 1, 1 }, "$CORELIB_CPU", "cube_slice_get");
            }
        }

        /// <summary>
        /// N-dimensional form; indices[0] supplies the converter for all index vectors.
        /// </summary>
        protected Matrix GetSliceUnchecked(Matrix[] indices, BoundaryExtensionModes boundExt)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(indices[0].elemTypeId, indices[0].elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericGetSliceND" : "GenericGetSliceZeroExtND", new Type[] { elemType, indices[0].elemType, converter.GetType() });
                Matrix result = (Matrix)handler.Invoke(this, new object[] { converter, indices });
                result.AddrefElem();
                return result;
            }
            finally
            {
                if (profiler != null)
                {
                    // The profiler gets the first two index lengths and the product of all the
                    // others as its three work sizes.
                    int[] size = new int[]
                    {
                        (int)indices[0].numel,
                        (int)indices[1].numel,
                        CoreUtils.Prod(CoreUtils.Map<Matrix, int>(Quasar.Compiler.Utils.Subarray<Matrix>(indices, 2, indices.Length - 2), ind => (int)ind.numel)),
                        1, 1, 1
                    };
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, size, "$CORELIB_CPU", string.Format("cube{0}_slice_get", indices.Length));
                }
            }
        }

        /// <summary>
        /// Ref-counted storage goes element by element through GenericGetAt and GenericSetAt, so
        /// each overwritten slot releases its old object. Other storage uses the typed kernel
        /// chosen by mode.
        /// </summary>
        protected void PutSliceUnchecked(Matrix indices, Matrix x, BoundaryExtensionModes boundExt)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                // This path converts between x's and this matrix's element types through the two
                // converters, so a QValue destination can take elements from an x of another type.
                if (IsElemRefCountable)
                {
                    int count = Math2.LongToInt(indices.numel);
                    BeginWrite();
                    x.BeginRead();
                    indices.BeginRead();
                    // One converter reads x, the other writes this matrix.
                    object srcConverter = GenericTypes.Get(x.elemTypeId, x.elemType);
                    object dstConverter = GenericTypes.Get(elemTypeId, elemType);
                    FastInvokeHandler setter = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericSetAt", new Type[] { elemType, dstConverter.GetType() });
                    FastInvokeHandler getter = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericGetAt", new Type[] { x.elemType, srcConverter.GetType() });
                    // GenericGetAt returns a value without adding a reference, and GenericSetAt
                    // releases the old slot without adding one for the new value, so the count of
                    // the new value is raised here before it is stored.
                    for (int i = 0; i < count; i++)
                    {
                        QValue value = (QValue)getter.Invoke(null, new object[] { srcConverter, x.elem, i });
                        CoreLibrary.Addref(value);
                        // Index values are read through the double indexer and truncated to int.
                        setter.Invoke(null, new object[] { dstConverter, elem, (int)indices[i], value });
                    }
                }
                else
                {
                    // Typed path: the converter for the index element type goes to the scatter
                    // kernel, which writes x's array directly.
                    object converter = GenericTypes.Get(indices.elemTypeId, indices.elemType);
                    FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericPutSlice1D" : "GenericPutSliceZeroExt1D", new Type[] { elemType, indices.elemType, converter.GetType() });
                    handler.Invoke(this, new object[] { converter, indices, x });
                }
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)indices.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "vector_slice_put");
            }
        }

        /// <summary>
        /// 2-D form. The ref-counted path stores x's element (i, j) at indices1[i] * dim2 +
        /// indices2[j], adding a reference for each stored value.
        /// </summary>
        protected void PutSliceUnchecked(Matrix indices1, Matrix indices2, Matrix x, BoundaryExtensionModes boundExt)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                if (IsElemRefCountable)
                {
                    int count1 = Math2.LongToInt(indices1.numel);
                    int count2 = Math2.LongToInt(indices2.numel);
                    BeginWrite();
                    x.BeginRead();
                    indices1.BeginRead();
                    indices2.BeginRead();
                    object srcConverter = GenericTypes.Get(x.elemTypeId, x.elemType);
                    object dstConverter = GenericTypes.Get(elemTypeId, elemType);
                    FastInvokeHandler setter = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericSetAt", new Type[] { elemType, dstConverter.GetType() });
                    FastInvokeHandler getter = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericGetAt", new Type[] { x.elemType, srcConverter.GetType() });
                    for (int i = 0; i < count1; i++)
                        for (int j = 0; j < count2; j++)
                        {
                            QValue value = (QValue)getter.Invoke(null, new object[] { srcConverter, x.elem, i * count2 + j });
                            CoreLibrary.Addref(value);
                            // The row stride is this matrix's dim2, as in the typed kernels.
                            setter.Invoke(null, new object[] { dstConverter, elem, (int)indices1[i] * dim2 + (int)indices2[j], value });
                        }
                }
                else
                {
                    object converter = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                    FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericPutSlice2D" : "GenericPutSliceZeroExt2D", new Type[] { elemType, indices1.elemType, converter.GetType() });
                    handler.Invoke(this, new object[] { converter, indices1, indices2, x });
                }
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "matrix_slice_put");
            }
        }

        /// <summary>
        /// 3-D form, following the same two paths as the 1-D and 2-D versions; positions use (r *
        /// dim2 + c) * dim3 + p.
        /// </summary>
        protected void PutSliceUnchecked(Matrix indices1, Matrix indices2, Matrix indices3, Matrix x, BoundaryExtensionModes boundExt)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                if (IsElemRefCountable)
                {
                    int count1 = Math2.LongToInt(indices1.numel);
                    int count2 = Math2.LongToInt(indices2.numel);
                    int count3 = Math2.LongToInt(indices3.numel);
                    BeginWrite();
                    x.BeginRead();
                    indices1.BeginRead();
                    indices2.BeginRead();
                    indices3.BeginRead();
                    object srcConverter = GenericTypes.Get(x.elemTypeId, x.elemType);
                    object dstConverter = GenericTypes.Get(elemTypeId, elemType);
                    FastInvokeHandler setter = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericSetAt", new Type[] { elemType, dstConverter.GetType() });
                    FastInvokeHandler getter = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericGetAt", new Type[] { x.elemType, srcConverter.GetType() });
                    for (int i = 0; i < count1; i++)
                        for (int j = 0; j < count2; j++)
                            for (int k = 0; k < count3; k++)
                            {
                                QValue value = (QValue)getter.Invoke(null, new object[] { srcConverter, x.elem, (i * count2 + j) * count3 + k });
                                CoreLibrary.Addref(value);
                                setter.Invoke(null, new object[] { dstConverter, elem, ((int)indices1[i] * dim2 + (int)indices2[j]) * dim3 + (int)indices3[k], value });
                            }
                }
                else
                {
                    object converter = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                    FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericPutSlice3D" : "GenericPutSliceZeroExt3D", new Type[] { elemType, indices1.elemType, converter.GetType() });
                    handler.Invoke(this, new object[] { converter, indices1, indices2, indices3, x });
                }
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, (int)indices3.numel, 1, 1, 1 }, "$CORELIB_CPU", "cube_slice_put");
            }
        }

        /// <summary>
        /// N-dimensional form. The index count must cover every counted dimension before any work
        /// starts.
        /// </summary>
        protected void PutSliceUnchecked(Matrix[] indices, Matrix x, BoundaryExtensionModes boundExt)
        {
            if (indices.Length < numdims)
                throw new InvalidOperationException(string.Format("The number of indices should be at least {0}!", numdims));

            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                if (IsElemRefCountable)
                {
                    BeginWrite();
                    x.BeginRead();
                    for (int i = 0; i < indices.Length; i++)
                        indices[i].BeginRead();
                    object srcConverter = GenericTypes.Get(x.elemTypeId, x.elemType);
                    object dstConverter = GenericTypes.Get(elemTypeId, elemType);
                    FastInvokeHandler setter = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericSetAt", new Type[] { elemType, dstConverter.GetType() });
                    FastInvokeHandler getter = FastMethodInvoker.InstantiateStaticGenericMethod(GetType(), "GenericGetAt", new Type[] { x.elemType, srcConverter.GetType() });
                    // Both index arrays are sized by x's counted dimensions. srcIndex walks x in
                    // row-major order, and dstIndex gets the mapped coordinates.
                    int[] srcIndex = x.CreateIndex();
                    int[] dstIndex = x.CreateIndex();
                    for (int j = 0; j < x.numel; j++)
                    {
                        // Coordinate k is the indices[k] entry at x's k-th position, read through
                        // the double indexer.
                        for (int k = 0; k < dstIndex.Length; k++)
                            dstIndex[k] = (int)indices[k][srcIndex[k]];
                        QValue value = (QValue)getter.Invoke(null, new object[] { srcConverter, x.elem, j });
                        CoreLibrary.Addref(value);
                        setter.Invoke(null, new object[] { dstConverter, elem, LinearizeIndex(dstIndex), value });
                        x.NextIndex(srcIndex);
                    }
                }
                else
                {
                    object converter = GenericTypes.Get(indices[0].elemTypeId, indices[0].elemType);
                    FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericPutSliceND" : "GenericPutSliceZeroExtND", new Type[] { elemType, indices[0].elemType, converter.GetType() });
                    handler.Invoke(this, new object[] { converter, indices, x });
                }
            }
            finally
            {
                if (profiler != null)
                {
                    int[] size = new int[]
                    {
                        (int)indices[0].numel,
                        (int)indices[1].numel,
                        CoreUtils.Prod(CoreUtils.Map<Matrix, int>(Quasar.Compiler.Utils.Subarray<Matrix>(indices, 2, indices.Length - 2), ind => (int)ind.numel)),
                        1, 1, 1
                    };
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, size, "$CORELIB_CPU", string.Format("cube{0}_slice_put", indices.Length));
                }
            }
        }

        /// <summary>
        /// Convert.ChangeType turns the scalar into a boxed element value, which rounds for integer
        /// types: 3.6 becomes 4 in an int matrix. Element types that Convert cannot produce throw
        /// InvalidCastException.
        /// </summary>
        protected void PutSliceConstantUnchecked(Matrix indices, double x, BoundaryExtensionModes boundExt)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(indices.elemTypeId, indices.elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericPutSliceConst1D" : "GenericPutSliceConstZeroExt1D", new Type[] { elemType, indices.elemType, converter.GetType() });
                // The boxed value is passed as the R argument of the constant kernel.
                handler.Invoke(this, new object[] { converter, indices, Convert.ChangeType(x, elemType) });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)indices.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "vector_slice_put_const");
            }
        }

        /// <summary>
        /// 2-D constant fill, with the same conversion of the scalar.
        /// </summary>
        protected void PutSliceConstantUnchecked(Matrix indices1, Matrix indices2, double x, BoundaryExtensionModes boundExt)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericPutSliceConst2D" : "GenericPutSliceConstZeroExt2D", new Type[] { elemType, indices1.elemType, converter.GetType() });
                handler.Invoke(this, new object[] { converter, indices1, indices2, Convert.ChangeType(x, elemType) });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "matrix_slice_put_const");
            }
        }

        /// <summary>
        /// 3-D constant fill, with the same conversion of the scalar.
        /// </summary>
        protected void PutSliceConstantUnchecked(Matrix indices1, Matrix indices2, Matrix indices3, double x, BoundaryExtensionModes boundExt)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericPutSliceConst3D" : "GenericPutSliceConstZeroExt3D", new Type[] { elemType, indices1.elemType, converter.GetType() });
                handler.Invoke(this, new object[] { converter, indices1, indices2, indices3, Convert.ChangeType(x, elemType) });
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, (int)indices3.numel, 1, 1, 1 }, "$CORELIB_CPU", "cube_slice_put_const");
            }
        }

        /// <summary>
        /// N-dimensional constant fill; indices[0] again supplies the index converter.
        /// </summary>
        protected void PutSliceConstantUnchecked(Matrix[] indices, double x, BoundaryExtensionModes boundExt)
        {
            int profilerId = 0;
            ProfilerBase profiler = CpuMgr.Profiler;
            if (profiler != null)
                profiler.CpuProfilingStart(out profilerId);
            try
            {
                object converter = GenericTypes.Get(indices[0].elemTypeId, indices[0].elemType);
                FastInvokeHandler handler = FastMethodInvoker.InstantiateGenericMethod(GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericPutSliceConstND" : "GenericPutSliceConstZeroExtND", new Type[] { elemType, indices[0].elemType, converter.GetType() });
                handler.Invoke(this, new object[] { converter, indices, Convert.ChangeType(x, elemType) });
            }
            finally
            {
                if (profiler != null)
                {
                    int[] size = new int[]
                    {
                        (int)indices[0].numel,
                        (int)indices[1].numel,
                        CoreUtils.Prod(CoreUtils.Map<Matrix, int>(Quasar.Compiler.Utils.Subarray<Matrix>(indices, 2, indices.Length - 2), ind => (int)ind.numel)),
                        1, 1, 1
                    };
                    profiler.CpuProfilingEndKernelLaunch(profilerId, CPUCommandTypes.KernelLaunch, 1, size, "$CORELIB_CPU", string.Format("cube{0}_slice_put_const", indices.Length));
                }
            }
        }

        /// <summary>Extracts a 1-D submatrix given the specified indices.</summary>
        /// <param name="indices">The index vector. The length of the result returned by this function
        /// is consistent with the number of elements in this index vector.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, a zero
        /// element is returned. Otherwise an exception is thrown.</param>
        /// <returns>The extracted submatrix (it is guranteed to be a deep copy of the source).</returns>
        public Matrix GetSlice(Matrix indices, BoundaryExtensionModes boundExt)
        {
            // Both the data and the index must have exactly one counted dimension.
            if (numdims != 1) throw new InvalidOperationException("This operation is only allowed for 1-D data!");
            if (indices.numdims != 1) throw new InvalidOperationException("Index argument should be a 1-D vector!");

            return GetSliceUnchecked(indices, boundExt);
        }

        /// <summary>Extracts a 2-D submatrix given the specified indices.</summary>
        /// <param name="indices1">The first index. The first dimension of the result returned by this function
        /// is consistent with the number of elements in this index vector.</param>
        /// <param name="indices2">The second index. The second dimension of the result returned by this function
        /// is consistent with the number of elements in this index vector.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, a zero
        /// element is returned. Otherwise an exception is thrown.</param>
        /// <returns>The extracted submatrix (it is guranteed to be a deep copy of the source).</returns>
        public Matrix GetSlice(Matrix indices1, Matrix indices2, BoundaryExtensionModes boundExt)
        {
            // Data with up to two counted dimensions is accepted, which includes vectors.
            if (numdims > 2) throw new InvalidOperationException("This operation is only allowed for 2-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");

            // Both index vectors share one converter further down, so they must have the same
            // element type.
            if (indices1.elemTypeId != indices2.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!");

            return GetSliceUnchecked(indices1, indices2, boundExt);
        }

        /// <summary>Extracts a 3-D submatrix given the specified indices.</summary>
        /// <param name="indices1">The first index. The first dimension of the result returned by this function
        /// is consistent with the number of elements in this index vector.</param>
        /// <param name="indices2">The second index. The second dimension of the result returned by this function
        /// is consistent with the number of elements in this index vector.</param>
        /// <param name="indices3">The third index. The third dimension of the result returned by this function
        /// is consistent with the number of elements in this index vector.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, a zero
        /// element is returned. Otherwise an exception is thrown.</param>
        /// <returns>The extracted submatrix (it is guranteed to be a deep copy of the source).</returns>
        public Matrix GetSlice(Matrix indices1, Matrix indices2, Matrix indices3, BoundaryExtensionModes boundExt)
        {
            // This overload checks only the index vectors; positions are then formed with this
            // matrix's dim2 and dim3.
            if (indices1.numdims != 1 || indices2.numdims != 1 || indices3.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");

            if (indices1.elemTypeId != indices2.elemTypeId || indices1.elemTypeId != indices3.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!"); 

            return GetSliceUnchecked(indices1, indices2, indices3, boundExt);
        }

        /// <summary>Extracts a ND submatrix given the specified indices.</summary>
        /// <param name="indices">The indices. The dimensions of the result returned by this function
        /// are consistent with the number of elements in these index vectors.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, a zero
        /// element is returned. Otherwise an exception is thrown.</param>
        /// <returns>The extracted submatrix (it is guranteed to be a deep copy of the source).</returns>
        public Matrix GetSlice(Matrix[] indices, BoundaryExtensionModes boundExt)
        {
            // Every index argument must be a vector, and all must share indices[0]'s element type.
            if (indices.Any(ind => ind.numdims != 1)) throw new InvalidOperationException("Index arguments should be a 1-D vector!");

            if (indices.Any(ind => ind.elemTypeId != indices[0].elemTypeId)) throw new InvalidOperationException("Indices should be of the same type!"); 

            // At least one index vector is needed for each counted dimension.
            if (indices.Length < numdims) throw new InvalidOperationException(string.Format("The number of indices should be at least {0}!", numdims));

            return GetSliceUnchecked(indices, boundExt);
        }

        /// <summary>Assigns a value to a 1-D submatrix of the calling object.</summary>
        /// <param name="indices">Index. The length of the assigned matrix should match the length of this index vector.</param>
        /// <param name="x">The matrix to assign.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, the element
        /// is ignored. Otherwise an exception is thrown.</param>
        public void PutSlice(Matrix indices, Matrix x, BoundaryExtensionModes boundExt)
        {
            // A 1-D scatter onto 1-D data with a 1-D index.
            if (numdims != 1) throw new InvalidOperationException("This operation is only allowed for 1-D data!");
            if (indices.numdims != 1) throw new InvalidOperationException("Index argument should be a 1-D vector!");
            // One x element per index entry.
            if (indices.numel != x.numel) throw new InvalidOperationException("The length of the index vector should be consistent with the dimensions of the assigned matrix!");

            // Element types must match, unless this matrix holds QValues, which can store
            // converted values of any type.
            if (x.elemTypeId != elemTypeId && elemTypeId != MatrixElemTypeId.QValue)  throw new InvalidOperationException("Type mismatch for slice assignment operation!");

            PutSliceUnchecked(indices, x, boundExt);
        }

        /// <summary>Assigns a value to a 2-D submatrix of the calling object.</summary>
        /// <param name="indices1">First index. The first dimension of the assigned matrix should match the length of this index vector.</param>
        /// <param name="indices2">Second index. The second dimension of the assigned matrix should match the length of this index vector.</param>
        /// <param name="x">The matrix to assign.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, the element
        /// is ignored. Otherwise an exception is thrown.</param>
        public void PutSlice(Matrix indices1, Matrix indices2, Matrix x, BoundaryExtensionModes boundExt)
        {
            // Allows up to two counted dimensions, as GetSlice does.
            if (numdims > 2) throw new InvalidOperationException("This operation is only allowed for 2-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            // A multi-dimensional x must have dim1 and dim2 equal to the index lengths and dim3
            // equal to 1. A 1-D x may lie along either index: lengths (numel, 1) or (1, numel).
            // Example: index lengths 1 and 5 accept a 1-D x of five elements.
            if (x.numdims > 1 && (indices1.numel != x.dim1 || indices2.numel != x.dim2 || x.dim3 != 1) || x.numdims == 1 && (indices1.numel != x.numel || indices2.numel != 1) && (indices2.numel != x.numel || indices1.numel != 1)) throw new InvalidOperationException("The length of the index vector should be consistent with the dimensions of the assigned matrix!");
 
            if (indices1.elemTypeId != indices2.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!");

            if (x.elemTypeId != elemTypeId && elemTypeId != MatrixElemTypeId.QValue)  throw new InvalidOperationException("Type mismatch for slice assignment operation!");

            PutSliceUnchecked(indices1, indices2, x, boundExt);
        }

        /// <summary>Assigns a value to a 3-D submatrix of the calling object.</summary>
        /// <param name="indices1">First index. The first dimension of the assigned matrix should match the length of this index vector.</param>
        /// <param name="indices2">Second index. The second dimension of the assigned matrix should match the length of this index vector.</param>
        /// <param name="indices3">Third index. The third dimension of the assigned matrix should match the length of this index vector.</param>
        /// <param name="x">The matrix to assign.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, the element
        /// is ignored. Otherwise an exception is thrown.</param>
        public void PutSlice(Matrix indices1, Matrix indices2, Matrix indices3, Matrix x, BoundaryExtensionModes boundExt)
        {
            if (indices1.numdims != 1 || indices2.numdims != 1 || indices3.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            // A full match of x's three extents passes at once. Otherwise a 3-D x fails, a 2-D x
            // may fill any two index axes with the third index of length 1, and a 1-D x may lie
            // along any one axis with the other two of length 1. Example: index lengths {4, 1, 6}
            // accept a 4x6 x through the pair of axes 1 and 3.
            if (indices1.numel != x.dim1 || indices2.numel != x.dim2 || indices3.numel != x.dim3) 
            {
                if (x.numdims == 3 || 
                    x.numdims == 2 && (indices1.numel != x.dim1 || indices2.numel != x.dim2 || indices3.numel != 1) && (indices2.numel != x.dim1 || indices3.numel != x.dim2 || indices1.numel != 1) && (indices1.numel != x.dim1 || indices3.numel != x.dim2 || indices2.numel != 1) || 
                    x.numdims == 1 && (indices1.numel != x.numel || indices2.numel != 1 || indices3.numel != 1) && (indices2.numel != x.numel || indices1.numel != 1 || indices3.numel != 1) && (indices3.numel != x.numel || indices2.numel != 1 || indices1.numel != 1)) 
                        throw new InvalidOperationException("The length of the index vector should be consistent with the dimensions of the assigned matrix!");
            }
  
            if (indices1.elemTypeId != indices2.elemTypeId || indices1.elemTypeId != indices3.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!");

            if (x.elemTypeId != elemTypeId && elemTypeId != MatrixElemTypeId.QValue) throw new InvalidOperationException(string.Format("Type mismatch for slice assignment operation ({0} = {1})!", GetTypeInfo(), x.GetTypeInfo()));

            PutSliceUnchecked(indices1, indices2, indices3, x, boundExt);
        }

        /// <summary>Assigns a value to a ND submatrix of the calling object.</summary>
        /// <param name="indices">Indices.</param>
        /// <param name="x">The matrix to assign.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, the element
        /// is ignored. Otherwise an exception is thrown.</param>
        public void PutSlice(Matrix[] indices, Matrix x, BoundaryExtensionModes boundExt)
        {
            // Checks the index vectors and element types; shapes are matched inside the kernels.
            if (indices.Any(ind => ind.numdims != 1)) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if (indices.Any(ind => ind.elemTypeId != indices[0].elemTypeId)) throw new InvalidOperationException("Indices should be of the same type!"); 
            // A QValue destination accepts any x element type; otherwise the ids must be equal.
            if (x.elemTypeId != elemTypeId && elemTypeId != MatrixElemTypeId.QValue) throw new InvalidOperationException(string.Format("Type mismatch for slice assignment operation ({0} = {1})!", GetTypeInfo(), x.GetTypeInfo()));
            if (indices.Length < numdims) throw new InvalidOperationException(string.Format("The number of indices should be at least {0}!", numdims));
  
            PutSliceUnchecked(indices, x, boundExt);
        }

        /// <summary>Assigns a scalar value to a 1-D submatrix of the calling object.</summary>
        /// <param name="indices">Index vector.</param>
        /// <param name="x">The scalar value to assign.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, the element
        /// is ignored. Otherwise an exception is thrown.</param>
        public void PutSliceConstant(Matrix indices, double x, BoundaryExtensionModes boundExt)
        {
            // 1-D constant fill; only data and index shapes are checked, since the scalar is
            // converted later.
            if (numdims != 1) throw new InvalidOperationException("This operation is only allowed for 1-D data!");
            if (indices.numdims != 1) throw new InvalidOperationException("Index argument should be a 1-D vector!");
            
            PutSliceConstantUnchecked(indices, x, boundExt);
        }

        /// <summary>Assigns a value to a 2-D submatrix of the calling object.</summary>
        /// <param name="indices1">First index. The first dimension of the assigned matrix should match the length of this index vector.</param>
        /// <param name="indices2">Second index. The second dimension of the assigned matrix should match the length of this index vector.</param>
        /// <param name="x">The matrix to assign.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, the element
        /// is ignored. Otherwise an exception is thrown.</param>
        public void PutSliceConstant(Matrix indices1, Matrix indices2, double x, BoundaryExtensionModes boundExt)
        {
            // 2-D constant fill, with the same dimensional limit as the 2-D PutSlice.
            if (numdims > 2) throw new InvalidOperationException("This operation is only allowed for 2-D data!");
            if (indices1.numdims != 1 || indices2.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
 
            if (indices1.elemTypeId != indices2.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!");
 
            PutSliceConstantUnchecked(indices1, indices2, x, boundExt);
        }

        /// <summary>Assigns a value to a 3-D submatrix of the calling object.</summary>
        /// <param name="indices1">First index. The first dimension of the assigned matrix should match the length of this index vector.</param>
        /// <param name="indices2">Second index. The second dimension of the assigned matrix should match the length of this index vector.</param>
        /// <param name="indices3">Third index. The third dimension of the assigned matrix should match the length of this index vector.</param>
        /// <param name="x">The matrix to assign.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, the element
        /// is ignored. Otherwise an exception is thrown.</param>
        public void PutSliceConstant(Matrix indices1, Matrix indices2, Matrix indices3, double x, BoundaryExtensionModes boundExt)
        {
            // 3-D constant fill; only index shape and type agreement are checked.
            if (indices1.numdims != 1 || indices2.numdims != 1 || indices3.numdims != 1) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
 
            if (indices1.elemTypeId != indices2.elemTypeId || indices1.elemTypeId != indices3.elemTypeId) throw new InvalidOperationException("Indices should be of the same type!");

            PutSliceConstantUnchecked(indices1, indices2, indices3, x, boundExt);
        }

        /// <summary>Assigns a scalar value to a ND submatrix of the calling object.</summary>
        /// <param name="indices">Indices.</param>
        /// <param name="x">The scalar value to assign.</param>
        /// <param name="boundExt">Boundary extension mode. If zero, when the index falls outside of the index space, the element
        /// is ignored. Otherwise an exception is thrown.</param>
        public void PutSliceConstant(Matrix[] indices, double x, BoundaryExtensionModes boundExt)
        {
            // N-dimensional constant fill: all indices must be vectors of one type, at least one
            // per counted dimension.
            if (indices.Any(ind => ind.numdims != 1)) throw new InvalidOperationException("Index arguments should be a 1-D vector!");
            if (indices.Any(ind => ind.elemTypeId != indices[0].elemTypeId)) throw new InvalidOperationException("Indices should be of the same type!"); 
            if (indices.Length < numdims) throw new InvalidOperationException(string.Format("The number of indices should be at least {0}!", numdims));
  
            PutSliceConstantUnchecked(indices, x, boundExt);
        }

        /// <summary>Implicit conversion to QValue.</summary>
        /// <param name="x">A matrix.</param>
        /// <returns>The matrix stored in a QValue object.</returns>
        [System.Diagnostics.DebuggerStepThrough]
        public static implicit operator QValue(Matrix x)
        {
            // A null matrix still becomes a matrix-kind QValue that wraps null. No reference count
            // changes here.
            if (x == null)
                return new QValue(QValue.Types.QVT_MATRIX, (object)x);
            // Ref-counted, string, typed-struct and lambda storage is tagged as a cell matrix.
            if (x.IsCellMatrix)
                return new QValue(QValue.Types.QVT_CELLMATRIX, (object)x);
            return new QValue(QValue.Types.QVT_MATRIX, (object)x);
        }

        /// <summary>
        /// Tests the spec in layers: the overall kind, then dimension count or fixed length, then
        /// sizes per dimension, then the element type. It returns false at the first failed layer.
        /// </summary>
        public bool CompliesWithTypeSpec(QTypeInfo typeInfo)
        {
            // A void spec accepts any matrix.
            if (typeInfo.typeSpec == QValue.Types.QVT_VOID)
                return true;
            if (typeInfo.typeSpec != QValue.Types.QVT_MATRIX && typeInfo.typeSpec != QValue.Types.QVT_CELLMATRIX)
                return false;
            // A fixed length in the spec replaces the limit on the dimension count.
            if (numdims > typeInfo.max_dims && !typeInfo.typeLength.HasValue)
                return false;
            if (typeInfo.typeLength.HasValue && numel != typeInfo.typeLength.Value)
                return false;

            // Sizes per dimension are compared only for multi-dimensional specs and non-empty
            // data; dimensions whose size the spec cannot infer are skipped.
            if (typeInfo.max_dims > 1 && numel > 0)
            {
                int size;
                for (int i = 0; i < typeInfo.max_dims; i++)
                {
                    if (typeInfo.TryInferMatrixSizeAlongDim(i, out size) && size != length(i))
                        return false;
                }
            }

            QTypeInfo elemTypeInfo;
            // A parametric spec names an element type, which is matched below.
            if (typeInfo.IsParametricMatrixType(out elemTypeInfo))
            {
                TypeClass typeClass = elemTypeInfo as TypeClass;
                if (typeClass != null)
                {
                    QTypeInfo actualElemType = GetTypeInfo().GetElementType();
                    // For a type class, a void element type or a match result of 0 or less counts
                    // as compliance.
                    return actualElemType.typeSpec == QValue.Types.QVT_VOID || typeClass.SpecificationMatches(actualElemType) <= 0;
                }
                // A void element parameter accepts any element type.
                if (elemTypeInfo.typeSpec == QValue.Types.QVT_VOID)
                    return true;

                // Only the integer width bits are compared. The expected combinations mirror how
                // GetTypeInfo encodes each integer type, e.g. UInt32 as uint8 | uint16 and Int16
                // as int8 | uint8. Element ids without a case here, such as Int64 or String, pass.
                QTypeInfo.Flags integerMask = QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer_uint16 | QTypeInfo.Flags.Integer_uint64;
                QTypeInfo.Flags integerFlags = elemTypeInfo.flags & integerMask;
                switch (elemTypeId)
                {
                    case MatrixElemTypeId.Single:
                        if ((elemTypeInfo.flags & QTypeInfo.Flags.Float_PrecisionMask) != QTypeInfo.Flags.Float_Single)
                            return false;
                        break;
                    case MatrixElemTypeId.Double:
                        if ((elemTypeInfo.flags & QTypeInfo.Flags.Float_PrecisionMask) != QTypeInfo.Flags.Float_Double)
                            return false;
                        break;
                    case MatrixElemTypeId.Half:
                        if ((elemTypeInfo.flags & QTypeInfo.Flags.Float_PrecisionMask) != QTypeInfo.Flags.Float_Half)
                            return false;
                        break;
                    case MatrixElemTypeId.UInt8:
                        if (integerFlags != (QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint8))
                            return false;
                        break;
                    case MatrixElemTypeId.UInt16:
                        if (integerFlags != (QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint16))
                            return false;
                        break;
                    case MatrixElemTypeId.UInt32:
                        if (integerFlags != (QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer_uint16))
                            return false;
                        break;
                    case MatrixElemTypeId.Int8:
                        if (integerFlags != (QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8))
                            return false;
                        break;
                    case MatrixElemTypeId.Int16:
                        if (integerFlags != (QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint8))
                            return false;
                        break;
                    case MatrixElemTypeId.Int32:
                        if (integerFlags != (QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint16) && integerFlags != QTypeInfo.Flags.Integer)
                            return false;
                        break;
                    case MatrixElemTypeId.Matrix:
                        if (elemTypeInfo.typeSpec != QValue.Types.QVT_MATRIX && elemTypeInfo.typeSpec != QValue.Types.QVT_CELLMATRIX)
                            return false;
                        // The spec must allow at least as many element dimensions as elemMaxDims,
                        // unless this matrix has no bound (None).
                        if (elemTypeInfo.max_dims < (int)elemMaxDims && elemMaxDims != ElemMaxDims.None)
                            return false;
                        break;
                    case MatrixElemTypeId.ComplexMatrix:
                        if (elemTypeInfo.typeSpec != QValue.Types.QVT_COMPLEXMATRIX)
                            return false;
                        if (elemTypeInfo.max_dims < (int)elemMaxDims && elemMaxDims != ElemMaxDims.None)
                            return false;
                        break;
                    case MatrixElemTypeId.QValue:
                        // A QValue matrix does not comply with any concrete element type.
                        return false;
                    case MatrixElemTypeId.FunctionPointer:
                        if (elemTypeInfo.typeSpec != QValue.Types.QVT_LAMBDAEXPRESSION)
                            return false;
                        break;
                    case MatrixElemTypeId.TypedObject:
                        if (elemTypeInfo.typeSpec != QValue.Types.QVT_TYPEDOBJECT || elemTypeInfo.IsPointer || elemTypeInfo.GetTypedObjectInfo().name != TypedObjectInfo.Get(elemType).GetTypedObjectInfo().name)
                            return false;
                        break;
                    case MatrixElemTypeId.UntypedObject:
                        if (elemTypeInfo.typeSpec != QValue.Types.QVT_UNTYPEDOBJECT)
                            return false;
                        break;
                    case MatrixElemTypeId.TypedObjectPtr:
                        if (elemTypeInfo.typeSpec != QValue.Types.QVT_TYPEDOBJECT || !elemTypeInfo.IsPointer || elemTypeInfo.GetTypedObjectInfo().name != TypedObjectInfo.Get(elemType).GetTypedObjectInfo().name)
                            return false;
                        break;
                    // Remote object storage accepts any element parameter.
                    case MatrixElemTypeId.RemoteObj:
                        return true;
                }
                return true;
            }

            // With no element parameter, float storage needs a plain matrix spec and Int32 storage
            // needs the Integer flag. Other ids return false.
            if (elemTypeId == MatrixElemTypeId.Single || elemTypeId == MatrixElemTypeId.Double || elemTypeId == MatrixElemTypeId.Half)
                return typeInfo.typeSpec == QValue.Types.QVT_MATRIX;
            if (elemTypeId == MatrixElemTypeId.Int32)
                return (typeInfo.flags & QTypeInfo.Flags.Integer) != 0;
            if (elemTypeId == MatrixElemTypeId.QValue)
                return typeInfo.typeSpec == QValue.Types.QVT_VOID;
            if (elemTypeId == MatrixElemTypeId.RemoteObj)
                return typeInfo.typeSpec == QValue.Types.QVT_VOID;
            return false;
        }

        /// <summary>
        /// True for the six element ids whose slots hold counted references: typed object pointers,
        /// matrices, complex matrices, QValues, lambdas and remote objects.
        /// </summary>
        public bool IsElemRefCountable
        {
            get { return _IsElemRefCountable(elemTypeId); }
        }

        /// <summary>
        /// These are exactly the ids that ReleaseElem and AddrefElem act on.
        /// </summary>
        protected static bool _IsElemRefCountable(MatrixElemTypeId elemTypeId)
        {
            return elemTypeId == MatrixElemTypeId.TypedObjectPtr || elemTypeId == MatrixElemTypeId.Matrix || elemTypeId == MatrixElemTypeId.ComplexMatrix || elemTypeId == MatrixElemTypeId.QValue || elemTypeId == MatrixElemTypeId.FunctionPointer || elemTypeId == MatrixElemTypeId.RemoteObj;
        }

        public bool IsCellMatrix
        {
            get { return _IsCellMatrix(elemTypeId); }
        }

        /// <summary>
        /// Cell matrices are the ref-counted kinds plus strings and typed structs; FunctionPointer
        /// is already among the ref-counted ones.
        /// </summary>
        protected static bool _IsCellMatrix(MatrixElemTypeId elemTypeId)
        {
            return _IsElemRefCountable(elemTypeId) || elemTypeId == MatrixElemTypeId.String || elemTypeId == MatrixElemTypeId.TypedObject || elemTypeId == MatrixElemTypeId.FunctionPointer;
        }

        /// <summary>
        /// A zeroed multi-index of numdims entries, the index of element 0.
        /// </summary>
        public int[] CreateIndex()
        {
            return new int[numdims];
        }

        /// <summary>
        /// Advances a row-major multi-index and returns how many positions wrapped to zero.
        /// </summary>
        public int NextIndex(int[] index)
        {
            int carry = 0;
            // One-dimensional data counts straight up to numel and reports carry 1 on wrap-around,
            // whatever dims holds.
            if (numdims == 1)
            {
                index[0]++;
                if (index[0] >= numel)
                {
                    index[0] = 0;
                    carry = 1;
                }
            }
            else
            {
                // Odometer over dims from the last position. Example: with dims {2, 3}, (0, 2)
                // becomes (1, 0) with carry 1, and (1, 2) becomes (0, 0) with carry 2. The printer
                // uses the carry to close and reopen brackets.
                for (int i = index.Length - 1; i >= 0; i--)
                {
                    index[i]++;
                    if (index[i] >= dims[i])
                    {
                        carry++;
                        index[i] = 0;
                    }
                    else
                        break;
                }
            }
            return carry;
        }

        /// <summary>
        /// Writes the matrix as nested bracketed text, within a character limit.
        /// </summary>
        void ISafeStringConvertible.PrintToStringBuilder(StringBuilder sb, int characterLimit, bool nicelyOrganized, bool copySystemMem, HashSet<ISafeStringConvertible> printedObjects)
        {
            // The element limit depends on the element kind and layout: 10 for typed objects, 8192
            // for the organised layout, 256 otherwise. Larger matrices print only a type and size
            // description.
            int maxPrintElems = elemTypeId == MatrixElemTypeId.TypedObject || elemTypeId == MatrixElemTypeId.TypedObjectPtr ? 10 : nicelyOrganized ? 8192 : 256;

            // An empty matrix prints as [] before any other check.
            if (numel == 0)
            {
                sb.Append("[]");
                return;
            }
            else if (numel > maxPrintElems) 
            {
                sb.Append(CoreUtils.GetDescription(this.GetTypeInfo(), dims, numdims, false)); 
                return; 
            }

            // Only when copySystemMem is set are dirty unmanaged data pulled back; ToStringDbg
            // passes false, so the debugger view triggers no transfer.
            if (copySystemMem)
                BeginRead();

            // A matrix whose storage is not allocated prints a marker instead of elements.
            if (elem == null)
            {
                sb.Append("(not in CPU memory)");
                return;
            }

            // The set is shared with the nested prints of element values.
            printedObjects = printedObjects ?? new HashSet<ISafeStringConvertible>();
            // For a 1-D column vector, each element gets its own inner brackets.
            bool isColumnVector = numdims == 1 && dim1 > 1 && dim2 == 1;

            // Object-like elements are printed with braces, fetched one at a time as QValues.
            if (elemTypeId == MatrixElemTypeId.TypedObject || elemTypeId == MatrixElemTypeId.UntypedObject || elemTypeId == MatrixElemTypeId.String || IsElemRefCountable)
            {
                CoreUtils.IMatrixFormatter formatter;
                if (nicelyOrganized && numdims > 1)
                    formatter = new CoreUtils.NicelyOrganizedFormatter(sb, numdims, dims, new char[] { '{', '}' }, characterLimit);
                else
                    formatter = new CoreUtils.DefaultMatrixFormatter(sb, new char[] { '{', '}' });

                int[] index = CreateIndex();
                for (int i = 0; i < numdims; i++)
                    formatter.BeginDim();
                for (int i = 0; i < numel; i++)
                {
                    // GetAt returns the element as a QValue, which is released after printing
                    // below.
                    QValue value = GetAt(index);
                    string text = ISafeStringConvertibleHelpers.PrintValueToStringBuilder(value, printedObjects, characterLimit, nicelyOrganized, copySystemMem);
                    if (isColumnVector)
                        formatter.NextElem(string.Format("{{{0}}}", text));
                    else
                        formatter.NextElem(text);
                    // Pairs with the QValue obtained from GetAt above.
                    CoreLibrary.Release(value);
                    // The carry tells how many dimensions were completed. Example: in a 2x3
                    // matrix, moving from (0, 2) to (1, 0) closes one bracket, writes a separator
                    // and opens one again.
                    int carry = NextIndex(index);
                    if (i < numel - 1)
                    {
                        for (int k = 0; k < carry; k++)
                            formatter.EndDim();
                        formatter.Separator();
                        for (int k = 0; k < carry; k++)
                            formatter.BeginDim();
                        // The limit is checked after each separator. Once it is passed, an
                        // ellipsis is written and the loop stops; the closing brackets below still
                        // run.
                        if (sb.Length > characterLimit)
                        {
                            formatter.Ellipsis();
                            break;
                        }
                    }
                }
                for (int i = 0; i < numdims; i++)
                    formatter.EndDim();
            }
            else
            {
                // Numeric storage is printed with square brackets, reading each element as a
                // double.
                CoreUtils.IMatrixFormatter formatter;
                if (nicelyOrganized && numdims > 1)
                    formatter = new CoreUtils.NicelyOrganizedFormatter(sb, numdims, dims, new char[] { '[', ']' }, characterLimit);
                else
                    formatter = new CoreUtils.DefaultMatrixFormatter(sb, new char[] { '[', ']' });

                int[] index = CreateIndex();
                for (int i = 0; i < numdims; i++)
                    formatter.BeginDim();
                for (int i = 0; i < numel; i++)
                {
                    // The double from the indexer is wrapped in a QValue for the shared value
                    // printer.
                    string text = ISafeStringConvertibleHelpers.PrintValueToStringBuilder((QValue)this[index], printedObjects, characterLimit, nicelyOrganized, copySystemMem);
                    if (isColumnVector)
                        formatter.NextElem(string.Format("[{0}]", text));
                    else
                        formatter.NextElem(text);
                    int carry = NextIndex(index);
                    if (i < numel - 1)
                    {
                        for (int k = 0; k < carry; k++)
                            formatter.EndDim();
                        formatter.Separator();
                        for (int k = 0; k < carry; k++)
                            formatter.BeginDim();
                        if (sb.Length > characterLimit)
                        {
                            formatter.Ellipsis();
                            break;
                        }
                    }
                }
                for (int i = 0; i < numdims; i++)
                    formatter.EndDim();
            }
        }

        /// <summary>
        /// Uses a 1024-character limit and the organised layout, and pulls unmanaged data back
        /// first.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            ((ISafeStringConvertible)this).PrintToStringBuilder(sb, 1024, true, true, null);
            return sb.ToString();
        }

        /// <summary>
        /// Same text as ToString, but without pulling unmanaged data, so inspecting in a debugger
        /// does not cause memory transfers.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public string ToStringDbg
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                ((ISafeStringConvertible)this).PrintToStringBuilder(sb, 1024, true, false, null);
                return sb.ToString();
            }
        }

        /// <summary>
        /// With decRef the count is shown one lower. Example: ref_count 3 prints "ref count: 2".
        /// </summary>
        public virtual string DebugInfoToString(bool decRef)
        {
            return string.Format("ref count: {0}", decRef ? ref_count - 1 : ref_count);
        }

        /// <summary>
        /// Describes this matrix as a QTypeInfo: matrix or cell matrix, the counted dimensions, the
        /// element type parameter, and size details for small data.
        /// </summary>
        public QTypeInfo GetTypeInfo()
        {
            QTypeInfo[] typeParameters;
            bool isCell = false;
            switch (elemTypeId)
            {
                case MatrixElemTypeId.Single:
                    // When the element type equals the engine's default scalar type, no type
                    // parameter is given; otherwise the precision is named.
                    if (CoreLibrary.ComputationEngine.TypeEnvironment.ScalarType == ScalarTypes.Single)
                        typeParameters = new QTypeInfo[0];
                    else
                        typeParameters = new QTypeInfo[] { QTypeInfo.Single };
                    break;
                case MatrixElemTypeId.Double:
                    if (CoreLibrary.ComputationEngine.TypeEnvironment.ScalarType == ScalarTypes.Double)
                        typeParameters = new QTypeInfo[0];
                    else
                        typeParameters = new QTypeInfo[] { QTypeInfo.Double };
                    break;
                case MatrixElemTypeId.Half:
                    if (CoreLibrary.ComputationEngine.TypeEnvironment.ScalarType == ScalarTypes.Half)
                        typeParameters = new QTypeInfo[0];
                    else
                        typeParameters = new QTypeInfo[] { QTypeInfo.Half };
                    break;
                case MatrixElemTypeId.Matrix:
                    typeParameters = new QTypeInfo[] { new QTypeInfo(QValue.Types.QVT_MATRIX, (int)elemMaxDims) };
                    isCell = true;
                    break;
                case MatrixElemTypeId.ComplexMatrix:
                    typeParameters = new QTypeInfo[] { new QTypeInfo(QValue.Types.QVT_COMPLEXMATRIX, (int)elemMaxDims) };
                    isCell = true;
                    break;
                case MatrixElemTypeId.FunctionPointer:
                    typeParameters = new QTypeInfo[] { new QTypeInfo(QValue.Types.QVT_LAMBDAEXPRESSION) };
                    isCell = true;
                    break;
                case MatrixElemTypeId.Int8:
                    // Integer widths are encoded as combinations of width flags;
                    // CompliesWithTypeSpec compares against the same combinations.
                    typeParameters = new QTypeInfo[] { new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 } };
                    break;
                case MatrixElemTypeId.Int16:
                    typeParameters = new QTypeInfo[] { new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint8 } };
                    break;
                case MatrixElemTypeId.Int32:
                    typeParameters = new QTypeInfo[] { new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint16 } };
                    break;
                case MatrixElemTypeId.Int64:
                    typeParameters = new QTypeInfo[] { new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_int8 | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer_uint16 } };
                    break;
                case MatrixElemTypeId.UInt8:
                    typeParameters = new QTypeInfo[] { new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint8 } };
                    break;
                case MatrixElemTypeId.UInt16:
                    typeParameters = new QTypeInfo[] { new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint16 } };
                    break;
                case MatrixElemTypeId.UInt32:
                    typeParameters = new QTypeInfo[] { new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint8 | QTypeInfo.Flags.Integer_uint16 } };
                    break;
                case MatrixElemTypeId.UInt64:
                    typeParameters = new QTypeInfo[] { new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = QTypeInfo.Flags.Integer | QTypeInfo.Flags.Integer_uint64 } };
                    break;
                // QValue and remote object storage have an unspecified element type and count as
                // cells.
                case MatrixElemTypeId.QValue:
                case MatrixElemTypeId.RemoteObj:
                    typeParameters = new QTypeInfo[] { QTypeInfo.Unspecified };
                    isCell = true;
                    break;
                case MatrixElemTypeId.String:
                    typeParameters = new QTypeInfo[] { QTypeInfo.String };
                    isCell = true;
                    break;
                case MatrixElemTypeId.TypedObject:
                    typeParameters = new QTypeInfo[] { TypedObjectInfo.Get(elemType) };
                    isCell = true;
                    break;
                case MatrixElemTypeId.UntypedObject:
                    typeParameters = new QTypeInfo[] { QTypeInfo.Object };
                    isCell = true;
                    break;
                case MatrixElemTypeId.TypedObjectPtr:
                    typeParameters = new QTypeInfo[] { TypedObjectInfo.Get(elemType) };
                    isCell = true;
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Up to 64 elements carry exact size: 1-D data as a length, other shapes as the first
            // numdims extents.
            int? typeLength = null;
            int[] fixedMatrixSize = null;
            if (numdims == 1 && numel <= 64)
                typeLength = (int)numel;
            else if (numel <= 64)
                fixedMatrixSize = dims.Take(numdims).ToArray();

            // Bit i is set for each dimension i with an extent above 1. Example: dims {1, 5, 3}
            // set bits 1 and 2, giving 6.
            QTypeInfo.SizeFlags sizeFlags = QTypeInfo.SizeFlags.None;
            for (int i = 0; i < dims.Length; i++)
            {
                if (dims[i] > 1)
                    sizeFlags |= (QTypeInfo.SizeFlags)(1 << i);
            }

            // The kind follows isCell; the counted dimensions become the type's dimension count.
            return new QTypeInfo(isCell ? QValue.Types.QVT_CELLMATRIX : QValue.Types.QVT_MATRIX, numdims)
            {
                typeParameters = typeParameters,
                typeLength = typeLength,
                fixedMatrixSize = fixedMatrixSize,
                sizeFlags = sizeFlags
            };
        }

        /// <summary>
        /// Appends the size in parentheses only when the type info carries none, which happens
        /// above 64 elements. Example: a 1-D matrix of 100 elements gets "(100)", and dims {10, 10,
        /// 1} give "(10,10,1)".
        /// </summary>
        public string GetTypeName()
        {
            StringBuilder sb = new StringBuilder();
            QTypeInfo typeInfo = GetTypeInfo();
            sb.Append(typeInfo.ToString());
            // The type text of small matrices already includes their size.
            if (!typeInfo.typeLength.HasValue && typeInfo.fixedMatrixSize == null)
            {
                if (numdims == 1)
                    sb.AppendFormat("({0})", numel);
                else
                    sb.AppendFormat("({0})", string.Join<int>(",", dims));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Copies the matrix into an OpenGL texture (which is resized to the matrix) through the
        /// pixel buffer bufferId, which must hold numel * ElemSize bytes. Rows become texture
        /// rows; a last dimension of 3 or 4 gives an RGB or RGBA texture, anything else a
        /// single-channel one. Double data is converted to float. System memory needs no state
        /// between copies, so transferData is released.
        /// </summary>
        public virtual void CopyToOpenGLTexture(OpenTK.Graphics.OpenGL.TextureTarget texTarget, uint bufferId, uint textureId, ref Interfaces.ICopyToOpenGLTextureData transferData)
        {
            // The last counted dimension gives the channel count, so an image with dims {h, w, 3}
            // becomes an RGB texture of width w and height h.
            var nchannels = dims[numdims - 1];
            // Three channels map to RGB and four to RGBA; every other count maps to single-channel
            // luminance.
            var internalFormat = (nchannels == 3) ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgb : (nchannels == 4) ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgba : OpenTK.Graphics.OpenGL.PixelInternalFormat.Luminance;
            var format = (nchannels == 3) ? OpenTK.Graphics.OpenGL.PixelFormat.Rgb : (nchannels == 4) ? OpenTK.Graphics.OpenGL.PixelFormat.Rgba : OpenTK.Graphics.OpenGL.PixelFormat.Luminance;
            OpenTK.Graphics.OpenGL.PixelType pixelType;
            Array data = raw;
            // The pixel type follows the element type; element types outside this list throw
            // NotSupportedException.
            switch (elemTypeId)
            {
                case MatrixElemTypeId.Int8: pixelType = OpenTK.Graphics.OpenGL.PixelType.Byte; break;
                case MatrixElemTypeId.UInt8: pixelType = OpenTK.Graphics.OpenGL.PixelType.UnsignedByte; break;
                case MatrixElemTypeId.Int16: pixelType = OpenTK.Graphics.OpenGL.PixelType.Short; break;
                case MatrixElemTypeId.UInt16: pixelType = OpenTK.Graphics.OpenGL.PixelType.UnsignedShort; break;
                case MatrixElemTypeId.Int32: pixelType = OpenTK.Graphics.OpenGL.PixelType.Int; break;
                case MatrixElemTypeId.UInt32: pixelType = OpenTK.Graphics.OpenGL.PixelType.UnsignedInt; break;
                case MatrixElemTypeId.Half: pixelType = OpenTK.Graphics.OpenGL.PixelType.HalfFloat; break;
                case MatrixElemTypeId.Single:
                case MatrixElemTypeId.Double:
                    pixelType = OpenTK.Graphics.OpenGL.PixelType.Float;
                    // Float data uses 32-bit float internal formats so that values are not clamped
                    // to 8 bits.
                    internalFormat = (nchannels == 3) ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgb32f : (nchannels == 4) ? OpenTK.Graphics.OpenGL.PixelInternalFormat.Rgba32f : (OpenTK.Graphics.OpenGL.PixelInternalFormat)OpenTK.Graphics.OpenGL.All.Luminance32fArb;
                    // GL is given float pixels, so double data is narrowed into a new float array
                    // first.
                    if (elemTypeId == MatrixElemTypeId.Double)
                        data = Array.ConvertAll((double[])data, v => (float)v);
                    break;
                default: throw new NotSupportedException("(copy_to_opengl) Datatype not supported!");
            }

            // Pinning keeps the array in place while GL copies it; the handle is freed even if the
            // copy throws.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                OpenTK.Graphics.OpenGL.GL.BindBuffer(OpenTK.Graphics.OpenGL.BufferTarget.PixelUnpackBuffer, bufferId);
                OpenTK.Graphics.OpenGL.GL.BufferSubData(OpenTK.Graphics.OpenGL.BufferTarget.PixelUnpackBuffer, IntPtr.Zero,
                    new IntPtr(Buffer.ByteLength(data)), handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }

            // The filtering and clamp-to-edge wrap settings are applied to the bound texture
            // before its image is defined.
            OpenTK.Graphics.OpenGL.GL.BindTexture(texTarget, textureId);
            OpenTK.Graphics.OpenGL.GL.TexParameter(texTarget, OpenTK.Graphics.OpenGL.TextureParameterName.TextureMinFilter, (int)OpenTK.Graphics.OpenGL.TextureMinFilter.Linear);
            OpenTK.Graphics.OpenGL.GL.TexParameter(texTarget, OpenTK.Graphics.OpenGL.TextureParameterName.TextureMagFilter, (int)OpenTK.Graphics.OpenGL.TextureMagFilter.Linear);
            OpenTK.Graphics.OpenGL.GL.TexParameter(texTarget, OpenTK.Graphics.OpenGL.TextureParameterName.TextureWrapS, (int)OpenTK.Graphics.OpenGL.TextureWrapMode.ClampToEdge);
            OpenTK.Graphics.OpenGL.GL.TexParameter(texTarget, OpenTK.Graphics.OpenGL.TextureParameterName.TextureWrapT, (int)OpenTK.Graphics.OpenGL.TextureWrapMode.ClampToEdge);
            // Rows are tightly packed, so widths that are not multiples of 4 read correctly.
            OpenTK.Graphics.OpenGL.GL.PixelStore(OpenTK.Graphics.OpenGL.PixelStoreParameter.UnpackAlignment, 1);
            // With a pixel unpack buffer bound, the IntPtr.Zero data argument means offset 0 in
            // that buffer, so the image comes from the bytes copied above. A 3-D texture takes
            // width dim3, height dim2 and depth dim1.
            if (texTarget == OpenTK.Graphics.OpenGL.TextureTarget.Texture3D)
                OpenTK.Graphics.OpenGL.GL.TexImage3D(texTarget, 0, internalFormat, dim3, dim2, dim1, 0, format, pixelType, IntPtr.Zero);
            else
                OpenTK.Graphics.OpenGL.GL.TexImage2D(texTarget, 0, internalFormat, dim2, dim1, 0, format, pixelType, IntPtr.Zero);
            OpenTK.Graphics.OpenGL.GL.BindTexture(texTarget, 0);
            OpenTK.Graphics.OpenGL.GL.BindBuffer(OpenTK.Graphics.OpenGL.BufferTarget.PixelUnpackBuffer, 0);

            // The parameter is passed by reference, so the caller's variable ends up null after
            // any old transfer data is disposed.
            if (transferData != null)
                transferData.Dispose();
            transferData = null;
        }

        /// <summary>
        /// Bytes per element in unmanaged layout, used for allocation and the mirror size.
        /// </summary>
        public virtual int ElemSize
        {
            get
            {
                int size = 0;
                switch (elemTypeId)
                {
                    // A pointer plus one 4-byte extent per element dimension, with 3 extents when
                    // the bound is None. Example on 64-bit: 8 + 3 * 4 = 20, rounded up to 24.
                    case MatrixElemTypeId.Matrix:
                    case MatrixElemTypeId.ComplexMatrix:
                        {
                            int ptrSize = Marshal.SizeOf(typeof(IntPtr));
                            size = ptrSize + (elemMaxDims == ElemMaxDims.None ? 3 : (int)elemMaxDims) * 4;
                            // Rounds up to a multiple of the pointer size; for powers of two,
                            // adding size - 1 and masking the low bits does this. Example: 28
                            // becomes 32 with 8-byte pointers.
                            size = (size + ptrSize - 1) & ~(ptrSize - 1);
                            break;
                        }
                    case MatrixElemTypeId.TypedObjectPtr:
                        size = Marshal.SizeOf(typeof(IntPtr));
                        break;
                    // Typed structs use their marshalled size from the type info.
                    case MatrixElemTypeId.TypedObject:
                        {
                            TypedObjectInfo info = TypedObjectInfo.Get(elemType).GetTypedObjectInfo();
                            size = info.marshalledSize;
                            break;
                        }
                    // Two pointer-sized fields per element.
                    case MatrixElemTypeId.FunctionPointer:
                    case MatrixElemTypeId.RemoteObj:
                        size = 2 * Marshal.SizeOf(typeof(IntPtr));
                        break;
                    case MatrixElemTypeId.Int32:
                        size = 4;
                        break;
                    case MatrixElemTypeId.Single:
                        size = 4;
                        break;
                    case MatrixElemTypeId.Double:
                        size = 8;
                        break;
                    case MatrixElemTypeId.String:
                        size = IntPtr.Size;
                        break;
                    case MatrixElemTypeId.UntypedObject:
                        size = IntPtr.Size;
                        break;
                    // Other primitive and struct types use Marshal.SizeOf.
                    default:
                        size = Marshal.SizeOf(elemType);
                        break;
                }
                return size;
            }
        }

        /// <summary>
        /// Rebuilds reference storage from pointers a kernel wrote into unmanaged memory. Each
        /// pointer is mapped to its owning object, or else to a new typed object bound to that
        /// address.
        /// </summary>
        private void UpdatePtrsFromUnmarshalledMemory(IntPtr[] unmanagedPtrs)
        {
            // A fresh array of numel slots; zero pointers leave null slots.
            Array newElem = Array.CreateInstance(elemType, new long[] { numel });
            for (int i = 0; i < numel; i++)
            {
                // Zero stands for an empty slot and is skipped.
                if (unmanagedPtrs[i] != IntPtr.Zero)
                {
                    // First looks for a pinned object that owns this address.
                    IPinnableObject obj = CpuPin.GetOwner(unmanagedPtrs[i]);
                    // No owner found: the address must belong to dynamic kernel memory, otherwise
                    // an ApplicationException is thrown.
                    if (obj == null)
                    {
                        CpuEngine engine = CpuMgr.Engine;
                        if (!engine.DynKernelMemoryMgr.IsValidPointer(unmanagedPtrs[i]))
                            throw new ApplicationException("Invalid pointer operation in CPU memory: the kernel function wrote a pointer value to memory that Quasar could not validate.");
                        // A new typed object of the element type is created and bound to the
                        // address, then registered so later lookups find it.
                        obj = (IPinnableObject)TypedObjectInfo.Get(elemType).GetTypedObjectInfo().CreateInstance<QTypedObject>(engine, false, null);
                        obj.IFoundYouInUnmanagedMemoryAt(unmanagedPtrs[i]);
                        engine.DynKernelMemoryMgr.RegisterObject(obj);
                    }
                    // SetValue throws InvalidCastException when the object's type does not fit the
                    // array; that is turned into an ApplicationException naming both types.
                    try
                    {
                        newElem.SetValue(obj, i);
                    }
                    catch (InvalidCastException)
                    {
                        throw new ApplicationException(string.Format("Invalid pointer operation in CPU memory: obtained an object of type '{0}' while expecting: '{1}'!", GetTypeInfo(obj).ToString(), GetTypeInfo().GetElementType().ToString()));
                    }
                    // The new array becomes a holder of the object.
                    obj.Addref();
                }
            }

            // The old storage must be an array of reference-type elements. Its elements are
            // released only after the new references are added, so an object present in both
            // arrays keeps a count above zero throughout.
            object[] oldElem = (object[])elem;
            for (int i = 0; i < numel; i++)
            {
                IPinnableObject old = oldElem[i] as IPinnableObject;
                if (old != null)
                    old.Release();
            }
            elem = newElem;
        }

        /// <summary>
        /// Gives the type info for matrices, complex matrices and typed objects; any other object
        /// yields null.
        /// </summary>
        private static QTypeInfo GetTypeInfo(IPinnableObject obj)
        {
            Matrix matrix = obj as Matrix;
            if (matrix != null)
                return matrix.GetTypeInfo();
            ComplexMatrix complexMatrix = obj as ComplexMatrix;
            if (complexMatrix != null)
                return complexMatrix.GetTypeInfo();
            QTypedObject typedObject = obj as QTypedObject;
            if (typedObject != null)
                return typedObject.TypeInfo;
            return null;
        }

        /// <summary>
        /// Reads the mirror's address; with no mirror allocated this throws NullReferenceException.
        /// </summary>
        public IntPtr unmanagedptr
        {
            get { return unsafeArray.Pointer; }
        }

        /// <summary>
        /// Starts from managed-only and adds the unmanaged, pinned and dirty bits when a mirror
        /// exists.
        /// </summary>
        CpuMemFlags IPinnableObject.MemFlags
        {
            get
            {
                CpuMemFlags flags = CpuMemFlags.InManagedMemory;
                if (unsafeArray != null)
                {
                    flags |= CpuMemFlags.InUnmanagedMemory;
                    if (unsafeArray.IsPinned)
                        flags |= CpuMemFlags.Pinned;
                    if (unsafeArray.IsDirty)
                        flags |= CpuMemFlags.DirtyInUnmanagedMem;
                }
                // A disposed matrix reports only Disposed; all other flags are dropped.
                if (IsDisposed)
                    flags = CpuMemFlags.Disposed;
                return flags;
            }
        }

        /// <summary>
        /// Marks the mirror as holding newer data, so the next BeginRead copies it back. Without a
        /// mirror it does nothing.
        /// </summary>
        void IPinnableObject.SetDirtyInUnmanagedMemory()
        {
            if (unsafeArray != null)
                unsafeArray.IsDirty = true;
        }

        /// <summary>
        /// Pinning gives the matrix an unmanaged mirror from AllocUnsafeArray (pinned host memory
        /// for a CuMatrix when enabled), marked as needing the managed data so that the pin copies
        /// it over. Unpinning keeps the mirror for the next pin. Calls that do not change the
        /// pinned state return at once.
        /// </summary>
        void IPinnableObject.OnCpuPinnedStateChanged(Queue<IPinnableObject> pinQ, bool pinned, ReadWriteModes readWriteMode)
        {
            // Only the Pinned bit is compared, so a call that does not change the pinned state
            // returns at once.
            CpuMemFlags targetFlags = pinned ? CpuMemFlags.Pinned : CpuMemFlags.None;
            if (((this as IPinnableObject).MemFlags & CpuMemFlags.Pinned) == targetFlags)
                return;

            // This branch is reached only while the Pinned flag is set, and that flag needs a
            // mirror, so unsafeArray is non-null here.
            if (!pinned)
            {
                unsafeArray.Unpin();
                return;
            }

            // Pending results of earlier kernels are pulled in first, as the access requires.
            if ((readWriteMode & ReadWriteModes.Read) != 0)
                BeginRead();
            if ((readWriteMode & ReadWriteModes.Write) != 0)
                BeginWrite();

            // The mirror is allocated on the first pin, with numel * ElemSize bytes. NeedsUpdate
            // makes the next transfer write the managed data into it.
            if (unsafeArray == null)
            {
                unsafeArray = AllocUnsafeArray(elemType, numel, numel * ElemSize, true);
                unsafeArray.NeedsUpdate = true;
            }
            unsafeArray.Pin();
        }

        /// <summary>
        /// Copies dirty unmanaged data into elem, allocating elem first when it is null, and then
        /// clears the dirty flag.
        /// </summary>
        public virtual void TransferToManagedMemory()
        {
            if (unsafeArray != null && unsafeArray.IsDirty)
            {
                // elem is null here if it was never allocated, in which case it is created at full
                // size before the read.
                if (elem == null)
                    elem = CpuMgr.Allocate(elemType, numel, ElemSize);
                unsafeArray.Read(elem);
                unsafeArray.IsDirty = false;
            }
        }

        /// <summary>
        /// Writes managed data to the mirror when it is marked stale. With nocopy the managed data
        /// is not written, but the mirror is still marked up to date.
        /// </summary>
        public virtual void TransferToUnmanagedMemory(bool nocopy)
        {
            if (unsafeArray != null && unsafeArray.NeedsUpdate)
            {
                // nocopy only skips the copy; NeedsUpdate is cleared either way.
                if (!nocopy)
                    unsafeArray.Write(elem);
                unsafeArray.NeedsUpdate = false;
            }
        }

        /// <summary>
        /// Pin-queue references go through the public Addref and Release, so they share this
        /// matrix's one count.
        /// </summary>
        void IPinnableObject.InternalAddRef()
        {
            Addref();
        }

        void IPinnableObject.InternalReleaseRef()
        {
            Release();
        }

        /// <summary>
        /// The base class always creates an UnmanagedUnsafeArray; subclasses may override this to
        /// allocate another kind of mirror.
        /// </summary>
        protected virtual ICpuUnsafeArray AllocUnsafeArray(Type elemType, long numel, long size, bool pinned)
        {
            return new UnmanagedUnsafeArray(elemType, numel, size, true);
        }
    }
}
