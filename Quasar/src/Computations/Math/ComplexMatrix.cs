using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;
using Quasar.Computations.CPU;
using Quasar.Computations.Runtime.Dynamic;
using Quasar.Compiler;
using Quasar.TypeSystem;

namespace Quasar.Computations.Math
{
    /// <summary>
    /// A class for complex matrices. Elements can stored as single or double precision complex numbers.
    /// </summary>
    public class ComplexMatrix : IPinnableObject, IDisposable, ISafeStringConvertible, IRefCountable
    {
        /// <summary>
        /// Type of boundary extension in the case of slice extraction or insertion
        /// </summary>
        public enum BoundaryExtensionModes
        {
            /// <summary>
            /// Default. Indicies should lie within the matrix ranges. The exception is thrown if an index is out of range.
            /// </summary>
            Default = 0,
            /// <summary>
            /// Boundary extension is zero. If an index is out of range during slice extraction, the value 0 is returned. If an index is out of range during slice insertion, the insertion is ignored.
            /// </summary>
            Zero
        }

        /// <summary>
        /// Matrix element initializer function
        /// </summary>
        /// <typeparam name="T">Element type</typeparam>
        /// <param name="index">Index to be initialized</param>
        /// <returns></returns>
        public delegate T InitFunction<out T>(int[] index);

        /// <summary>
        /// Underlying strongly typed array that contains elements of this matrix.
        /// </summary>
        protected Array elem;
        /// <summary>
        /// Element type
        /// </summary>
        public readonly Type elemType;

        /// <summary>
        /// Dimension array.
        /// </summary>
        public readonly int[] dims;
        /// <summary>
        /// Size of the first dimension (0-th index in the dims array)
        /// </summary>
	public readonly int dim1;
        /// <summary>
        /// Size of the second dimension (1-st index in the dims array)
        /// </summary>
	public readonly int dim2;
        /// <summary>
        /// Size of the third dimension (2-nd index in the dims array)
        /// </summary>
	public readonly int dim3;
        /// <summary>
        /// Number of dimensions.
        /// </summary>
	public readonly int numdims;
        /// <summary>
        /// Number of elements
        /// </summary>
	public readonly long numel;

        /// <summary>
        /// Whether this is a single precision complex matrix
        /// </summary>
        public readonly bool is_singleprec_cplx_mtx;
        /// <summary>
        /// Whether this is a double precision complex matrix
        /// </summary>
        public readonly bool is_doubleprec_cplx_mtx;

        /// <summary>
        /// Optional mirror of the element data in unmanaged memory. It stays null until
        /// OnCpuPinnedStateChanged creates a ManagedUnsafeArray over elem or
        /// IFoundYouInUnmanagedMemoryAt wraps an existing address. The null checks below treat null
        /// as "no unmanaged copy, the managed data is current".
        /// </summary>
        [NonSerialized]
        protected ICpuUnsafeArray unsafeArray;

        /// <summary>
        /// Reference counter
        /// </summary>
        protected internal int ref_count = 1;

        /// <summary>
        /// Function that can combine two complex numbers into a single complex number
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <returns></returns>
        public delegate Complex FoldingOperation(Complex A, Complex B);

        /// <summary>
        /// Default matrix constructor
        /// </summary>
        private ComplexMatrix()
        {
        }

        /// <summary>
        /// Initialized a complex matrix with given dimensions.
        /// </summary>
        /// <param name="elemType">Element type (float or double)</param>
        /// <param name="dims">Matrix dimensions</param>
        public ComplexMatrix(Type elemType, params int[] dims)
            : this(elemType, null, dims)
        {
            // The chained constructor runs first with a null array, so dims, numel and the
            // element-type check are already settled when this line asks CpuMgr.Allocate for numel
            // elements of Marshal.SizeOf(elemType) bytes. An unsupported element type therefore
            // throws before anything is allocated.
            elem = CpuMgr.Allocate(elemType, numel, Marshal.SizeOf(elemType));
        }

        /// <summary>
        /// Initializes a complex matrix whose elements are stored in an existing strongly typed .NET array, with given dimensions.
        /// </summary>
	/// <param name="elemType">Element type</param>
        /// <param name="elem">Element array</param>
        /// <param name="dims">Matrix dimensions</param>
        public ComplexMatrix(Type elemType, Array elem, params int[] _dims)
        {
            // Only a flat array is accepted because the indexers and kernels address elements
            // through one row-major offset. A null array is allowed so that the allocating
            // constructor can chain here and fill elem afterwards.
            if (elem != null && elem.Rank > 1)
                throw new ArgumentException("Complex matrix constructor expects one-dimensional array!");

            // Up to three sizes are padded with 1 to exactly three entries, so dim1, dim2 and dim3
            // can always be read. For example, _dims {4} gives dims {4,1,1} and numel 4, and {2,3}
            // gives {2,3,1}. An empty _dims array fails at _dims[0].
            if (_dims.Length <= 3)
            {
                dim1 = _dims[0];
                dim2 = _dims.Length > 1 ? _dims[1] : 1;
                dim3 = _dims.Length > 2 ? _dims[2] : 1;

                dims = new int[] { dim1, dim2, dim3 };
            }
            else
            {
                // Longer shapes are cloned so that the caller's array is not shared. Every size
                // after the first that is below 1 is raised to 1, so {2,0,3,4} becomes {2,1,3,4};
                // the first size is kept as given.
                dims = (int[])_dims.Clone();
                for (int i = 1; i < dims.Length; i++)
                    if (dims[i] < 1)
                        dims[i] = 1;

                dim1 = dims[0];
                dim2 = dims[1];
                dim3 = dims[2];
            }

            // numdims comes from CoreUtils.CountDims and can be smaller than dims.Length.
            // CreateIndex, NextIndex and LinearizeIndex all work with numdims entries, not with
            // the full dims array.
            this.numdims = CoreUtils.CountDims(dims);
            this.elem = elem;
            this.elemType = elemType;
            // The count is formed as a long product so that large shapes do not overflow int while
            // multiplying; 50000 x 50000 x 1 gives 2.5e9, above int.MaxValue. Shapes with more
            // than three sizes use CoreUtils.Prod64 instead.
            numel = dims.Length <= 3 ? (long)dim1 * dim2 * dim3 : CoreUtils.Prod64(dims);

            // Precision is fixed here from elemType. Exactly one of the two flags ends up true,
            // because any other type throws just below, and the kernels and indexers rely on this
            // when they cast elem to FltComplex[] or Complex[].
            this.is_singleprec_cplx_mtx = elemType == typeof(FltComplex);
            this.is_doubleprec_cplx_mtx = elemType == typeof(Complex);

            if (!is_singleprec_cplx_mtx && !is_doubleprec_cplx_mtx)
                throw new ArgumentException("Complex matrix constructor expects single or double precision complex number array!");
        }
        /// <summary>
        /// Initializes a complex matrix whose elements are stored in an existing strongly typed .NET array, with given dimensions. The complex matrix references the array.
        /// </summary>
        /// <param name="elem">Element array</param>
        /// <param name="dims">Matrix dimensions</param>
        public ComplexMatrix(Array elem, params int[] dims)
            : this(elem.GetType().GetElementType(), elem, dims)
        {
        }

        /// <summary>
        /// Initializes a complex matrix and sets its element values.
        /// </summary>
        /// <param name="elemType">Element type (should be either FltComplex or Complex)</param>
        /// <param name="dims">Matrix dimensions</param>
        /// <param name="f">Function that initializes the element values</param>
        public ComplexMatrix(Type elemType, int[] dims, InitFunction<Complex> f)
            : this(elemType, dims)
        {
            this.elemType = elemType;
            // The chained constructor has already allocated numel elements. This loop walks one
            // multi-index in row-major order, so for a 2x3 matrix f is called with {0,0}, {0,1},
            // {0,2}, {1,0} and so on. The same index array is mutated by NextIndex between calls,
            // so f must not keep a reference to it.
            int[] index = CreateIndex();
            if (is_singleprec_cplx_mtx)
            {
                FltComplex[] vals = (FltComplex[])elem;
                for (int i = 0; i < numel; i++)
                {
                    // f always produces double-precision Complex values, and for single-precision
                    // storage each value is narrowed to FltComplex here, so the extra precision is
                    // dropped.
                    vals[i] = (FltComplex)f(index);
                    NextIndex(index);
                }
            }
            else if (is_doubleprec_cplx_mtx)
            {
                Complex[] vals = (Complex[])elem;
                for (int i = 0; i < numel; i++)
                {
                    vals[i] = f(index);
                    NextIndex(index);
                }
            }
            else throw new NotImplementedException();
        }


        /// <summary>
        /// Returns the size of a specific dimension. If the index is out of range, returns 1.
        /// </summary>
        /// <param name="dim">Dimension</param>
        /// <returns></returns>
        public int length(int dim)
        {
            // Dimensions past the stored ones report size 1, so callers can ask about any
            // dimension. For dims {4,5,1}, length(1) is 5 and length(7) is 1; negative indices
            // also give 1.
            return dim >= 0 && dim < dims.Length ? dims[dim] : 1;
        }

        /// <summary>
        /// Returns the managed element array as a strongly typed array.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T[] raw_ptr<T>() where T : struct
        {
            // The cast throws InvalidCastException when T differs from the stored element type,
            // for example when Complex[] is requested from a single-precision matrix.
            return (T[])raw;
        }

        /// <summary>
        /// Managed element array
        /// </summary>
        [DebuggerHidden]
        public virtual Array raw
        {
            get
            {
                // Returns the live element array itself. Readers call BeginRead and writers call
                // BeginWrite first, so that the managed contents agree with any unmanaged mirror.
                return elem;
            }
        }

        /// <summary>
        /// A factory for creating a complex matrix given dimensions and an element initialization function
        /// </summary>
        /// <typeparam name="T">Element type (should be either FltComplex or Complex)</typeparam>
        /// <param name="dims">Matrix dimensions</param>
        /// <param name="f">Function that initializes the element values</param>
        /// <returns></returns>
        public static ComplexMatrix Create<T>(int[] dims, InitFunction<T> f)
        {
            // Unlike the InitFunction<Complex> constructor, f produces values already in the
            // storage type T, so T must be FltComplex or Complex; any other T makes the
            // constructor throw. The fill order is the same row-major walk driven by NextIndex.
            ComplexMatrix x = new ComplexMatrix(typeof(T), dims);
            T[] vals = (T[])x.elem;
            int[] index = x.CreateIndex();
            for (int i = 0; i < x.numel; i++)
            {
                vals[i] = f(index);
                x.NextIndex(index);
            }
            return x;
        }

        /// <summary>
        /// Each Addref must be matched by a Release. The count already starts at 1 for whoever
        /// created the object.
        /// </summary>
        public virtual void Addref()
        {
            this.ref_count++;
        }

        public virtual void Release()
        {
            // The object disposes itself as soon as the count drops below 1, that is, on the
            // Release that balances the creator's initial reference when no Addref was made.
            if (--this.ref_count < 1)
                Dispose();
        }

        void IPinnableObject.InternalAddRef()
        {
            // Pinning bookkeeping shares the same counter as ordinary Addref and Release calls.
            Addref();
        }
        void IPinnableObject.InternalReleaseRef()
        {
            Release();
        }

        public virtual void Dispose()
        {
            // Cleanup happens only when a CPU engine is available. With no engine, neither the
            // mirror nor elem is released, and IsDisposed keeps returning false.
            CpuEngine engine = CpuMgr.Engine;
            if (engine != null)
            {
                if (unsafeArray != null)
                {
                    // A mirror created by IFoundYouInUnmanagedMemoryAt points into the engine's
                    // dynamic kernel memory. The object is therefore unregistered from
                    // DynKernelMemoryMgr before the mirror itself is disposed.
                    if (engine.IsDynamicMemoryPointer(unsafeArray.Pointer))
                        engine.DynKernelMemoryMgr.UnregisterObject(this);
                    CoreUtils.DisposeObj<ICpuUnsafeArray>(ref unsafeArray);
                }
                // The element size given to CpuMgr.Free is 8 bytes for single precision and 16 for
                // double precision. elem is passed by reference so that the free routine can clear
                // it.
                if (elem != null)
                    CpuMgr.Free(engine, ref elem, elem.Length, is_singleprec_cplx_mtx ? 8 : 16);
            }
        }
        public virtual bool IsDisposed
        {
            get
            {
                // Disposal is detected only through elem being null. In this class elem is cleared
                // only by the by-reference call to CpuMgr.Free in Dispose.
                return elem == null;
            }
        }

        /// <summary>
        /// Optionally triggers the copy of data from unmanaged to managed memory. This method should be called before accessing raw data arrays for the purpose of read-only purposes (i.e., the data in unamanged memory is considered 'dirty')
        /// </summary>
        public virtual void BeginRead()
        {
            // A dirty mirror means unmanaged code has written newer data, so that data is copied
            // into elem before any managed read. With no mirror, or a clean one, nothing happens.
            if (unsafeArray != null && unsafeArray.IsDirty)
                (this as IPinnableObject).TransferToManagedMemory();
        }
        /// <summary>
        /// Optionally triggers the copy of data from unmanaged to managed memory. This method should be called for write purposes. After calling this method, raw data object may be modified. Calling this method also invalidates any data in unmanaged memory.
        /// </summary>
        public virtual void BeginWrite(BeginWriteModes beginWriteMode)
        {
            // The sync has to come before NeedsUpdate is set; otherwise managed edits would start
            // from outdated data and later overwrite the unmanaged results. NeedsUpdate then marks
            // the unmanaged copy as stale, so TransferToUnmanagedMemory writes elem out again.
            if (unsafeArray != null)
            {
                if (unsafeArray.IsDirty)
                    (this as IPinnableObject).TransferToManagedMemory();
                unsafeArray.NeedsUpdate = true;
            }
        }
        /// <summary>
        /// Optionally triggers the copy of data from unmanaged to managed memory. This method should be called for write purposes. After calling this method, raw data object may be modified. Calling this method also invalidates any data in unmanaged memory.
        /// </summary>
        public void BeginWrite()
        {
            BeginWrite(BeginWriteModes.Default);
        }

        /// <summary>
        /// Flattens a multi-index in row-major order, matching the indexers. For dims {2,3,4} and
        /// ind {1,2,3}: n = 1, then 1*3+2 = 5, then 5*4+3 = 23. A single index into a
        /// one-dimensional layout is returned directly as the flat offset.
        /// </summary>
        private int LinearizeIndex(int[] ind, int numdims)
        {
            if (ind.Length == 1 && numdims == 1)
            {
                return ind[0];
            }
            else
            {
                // Any other index must have exactly numdims entries, or the call throws. No
                // per-dimension range check is made here.
                if (ind.Length != numdims)
                    throw new InvalidOperationException(String.Format("The number of dimensions do not match for the indexing operation (got: {0}, expected: {1})!", ind.Length, this.dims.Length));
                int n = ind[0];
                // The loop stops at the smaller of dims.Length and numdims, so sizes in dims
                // beyond numdims play no part, and ind[0] is never scaled by dims[0].
                for (int i = 1, L = System.Math.Min(this.dims.Length, numdims); i < L; i++)
                    n = n * this.dims[i] + ind[i];
                return n;
            }
        }
        private int LinearizeIndex(int[] ind)
        {
            // Uses the matrix's own dimension count. Replicate calls the two-argument overload
            // instead, so that it can linearize with the length of the result's index.
            return LinearizeIndex(ind, numdims);
        }
        /// <summary>
        /// Returns or sets the element at the given index (flat indexing). No boundary checks are executed for faster access.
        /// </summary>
        /// <param name="ind">Multidimensional index</param>
        /// <returns></returns>
        public Complex this[int[] ind]
        {
            [DebuggerStepThrough]
            get
            {
                // Delegates to the flat indexer after LinearizeIndex, so the index must have
                // numdims entries, or a single entry when the matrix is 1-D.
                return this[LinearizeIndex(ind)];
            }
            [DebuggerStepThrough]
            set
            {
                this[LinearizeIndex(ind)] = value;
            }
        }

        /// <summary>
        /// Returns or sets the element at the given index (flat indexing). No boundary checks are executed for faster access.
        /// </summary>
        /// <param name="n">Element index</param>
        /// <returns></returns>
        public virtual Complex this[int n]
        {
            [DebuggerStepThrough]
            get
            {
                // Single-precision storage is widened to Complex on read. The setter below narrows
                // back to FltComplex, so writing a double-precision value and reading it again can
                // return a slightly different number.
                if (is_singleprec_cplx_mtx)
                    return (Complex)((FltComplex[])elem)[n];
                else if (is_doubleprec_cplx_mtx)
                    return ((Complex[])elem)[n];
                else return Complex.Zero;
            }
            [DebuggerStepThrough]
            set
            {
                // The stored value is narrowed for single precision; for double precision it is
                // stored unchanged.
                if (is_singleprec_cplx_mtx)
                    ((FltComplex[])elem)[n] = (FltComplex)value;
                else if (is_doubleprec_cplx_mtx)
                    ((Complex[])elem)[n] = value;
            }
        }
        /// <summary>
        /// Returns or sets the element at the given index (flat indexing). No boundary checks are executed for faster access.
        /// </summary>
        /// <param name="m">First index</param>
        /// <param name="n">Second index</param>
        /// <returns></returns>
        public virtual Complex this[int m, int n]
        {
            [DebuggerStepThrough]
            get
            {
                // Two indices address row m and column n with a row length of dim2; in a 3x4
                // matrix, [2,1] is offset 2*4+1 = 9. This offset equals element [m,n,0] only when
                // dim3 is 1.
                if (is_singleprec_cplx_mtx)
                    return (Complex)((FltComplex[])elem)[m * dim2 + n];
                else if (is_doubleprec_cplx_mtx)
                    return ((Complex[])elem)[m * dim2 + n];
                else return Complex.Zero;
            }
            [DebuggerStepThrough]
            set
            {
                if (is_singleprec_cplx_mtx)
                    ((FltComplex[])elem)[m * dim2 + n] = (FltComplex)value;
                else if (is_doubleprec_cplx_mtx)
                    ((Complex[])elem)[m * dim2 + n] = value;
            }
        }

        /// <summary>
        /// Returns or sets the element at the given index (flat indexing). No boundary checks are executed for faster access.
        /// </summary>
        /// <param name="m">First index</param>
        /// <param name="n">Second index</param>
        /// <param name="p">Third element</param>
        /// <returns></returns>
        public virtual Complex this[int m, int n, int p]
        {
            [DebuggerStepThrough]
            get
            {
                // The offset is (m*dim2+n)*dim3+p. For dims {2,3,4}, [1,2,3] gives (1*3+2)*4+3 =
                // 23, the same result as LinearizeIndex.
                if (is_singleprec_cplx_mtx)
                    return (Complex)((FltComplex[])elem)[(m * dim2 + n) * dim3 + p];
                else if (is_doubleprec_cplx_mtx)
                    return ((Complex[])elem)[(m * dim2 + n) * dim3 + p];
                else return Complex.Zero;
            }
            [DebuggerStepThrough]
            set
            {
                if (is_singleprec_cplx_mtx)
                    ((FltComplex[])elem)[(m * dim2 + n) * dim3 + p] = (FltComplex)value;
                else if (is_doubleprec_cplx_mtx)
                    ((Complex[])elem)[(m * dim2 + n) * dim3 + p] = value;
            }
        }

        /// <summary>
        /// Transposes a matrix.
        /// </summary>
        /// <param name="hermitian">If true, the transpose operation includes conjugation of all elements.</param>
        /// <returns></returns>
        public virtual ComplexMatrix Transpose(bool hermitian)
        {
            // Only 1-D and 2-D data is transposed. The result swaps dim1 and dim2 and is filled
            // through the InitFunction constructor.
            if (dim3 > 1)
                throw new InvalidOperationException("Matrix transposition not supported for 3-D data!");

            // The result's init function receives either one flat index, when the result is
            // one-dimensional, or a row/column pair. For a pair, result[i,j] reads this[j,i,0]; a
            // 2x3 source gives a 3x2 result whose [2,1] is source [1,2]. With hermitian set, each
            // value is conjugated as it is copied.
            if (hermitian)
                return new ComplexMatrix(this.elemType, new int[] { dim2, dim1, dim3 }, ind => ind.Length == 1 ? this[ind[0]].conjugate : this[ind[1], ind[0], 0].conjugate);
            else
                return new ComplexMatrix(this.elemType, new int[] { dim2, dim1, dim3 }, ind => ind.Length == 1 ? this[ind[0]] : this[ind[1], ind[0], 0]);
        }

        /// <summary>
        /// Multiplies two matrices.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static QValue Multiply(ComplexMatrix a, ComplexMatrix b)
        {
            // The inner sizes must agree: a is a.dim1 x a.dim2, b is b.dim1 x b.dim2 with a.dim2
            // == b.dim1, and the result is a.dim1 x b.dim2.
            if (a.dim2 != b.dim1)
                throw new InvalidOperationException("Matrix multiplication: the number of cols in 'a' should match the number of rows in 'b'!");

            if (a.dim3 != 1 || b.dim3 != 1)
                throw new InvalidOperationException("Matrix multiplication not supported for three-dimensional data!");

            // Profiling pattern used throughout the class: a start marker is taken only when
            // CpuMgr.Profiler is set. The finally block then reports the call with a six-entry
            // size vector and a kernel name, even when the body throws.
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                ComplexMatrix y = new ComplexMatrix(a.elemType, new int[] { a.dim1, b.dim2 });

                // b's array is cast to the same element type as a's, so both operands must have
                // the same precision. The result's precision follows a.
                if (a.is_singleprec_cplx_mtx)
                {
                    FltComplex[] avals = (FltComplex[])a.elem;
                    FltComplex[] bvals = (FltComplex[])b.elem;
                    FltComplex[] yvals = (FltComplex[])y.elem;

                    // Plain triple loop in row-major layout: y[i,j] is the sum over k of
                    // a[i,k]*b[k,j], with a[i,k] at i*a.dim2+k and b[k,j] at k*b.dim2+j. For a 2x3
                    // times 3x2 product, y[1,0] = a[1,0]b[0,0] + a[1,1]b[1,0] + a[1,2]b[2,0].
                    for (int i = 0; i < a.dim1; i++)
                        for (int j = 0; j < b.dim2; j++)
                        {
                            // In this branch the accumulator is FltComplex, so sums of
                            // single-precision inputs stay in single precision. The double branch
                            // below is the same apart from the type.
                            FltComplex sum = new FltComplex();
                            for (int k = 0; k < a.dim2; k++)
                                sum += avals[i * a.dim2 + k] * bvals[k * b.dim2 + j];
                            yvals[i * y.dim2 + j] = sum;
                        }
                }
                else if (a.is_doubleprec_cplx_mtx)
                {
                    Complex[] avals = (Complex[])a.elem;
                    Complex[] bvals = (Complex[])b.elem;
                    Complex[] yvals = (Complex[])y.elem;

                    for (int i = 0; i < a.dim1; i++)
                        for (int j = 0; j < b.dim2; j++)
                        {
                            Complex sum = new Complex();
                            for (int k = 0; k < a.dim2; k++)
                                sum += avals[i * a.dim2 + k] * bvals[k * b.dim2 + j];
                            yvals[i * y.dim2 + j] = sum;
                        }
                }
                else throw new NotImplementedException();

                // A 1x1 product, such as a row vector times a column vector, is returned as a
                // scalar QValue. Anything larger goes through the implicit ComplexMatrix-to-QValue
                // conversion.
                return y.numel == 1 ? new QValue(y[0]) : (QValue)y;
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { a.dim1, a.dim2, b.dim2, 1, 1, 1 }, "$CORELIB_CPU", "cmultiply"); }        
        }

        /// <summary>
        /// Returns the sum of all elements, using the Kahan-Babushka summation algorithm.
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="calculator"></param>
        /// <returns></returns>
        public Complex GenericSum<R, T>(T calculator)
            where T : IComplexCalculator<R>
        {
            R[] vals = (R[])elem;

            // Compensated summation. For each element v: y = v - c, t = sum + y, c = (t - sum) -
            // y, then sum = t. c holds the low-order part lost by the last addition and is taken
            // back out of the next element. An empty matrix returns default(R) passed through
            // ToComplex.
            R sum = default(R); R c = default(R);
            for (int i = 0; i < numel; i++)
            {
                R y = calculator.Subtract(vals[i], c);
                R t = calculator.Add(sum, y);
                c = calculator.Subtract(calculator.Subtract(t, sum), y);
                sum = t;
            }

            return calculator.ToComplex(sum);
        }

        /// <summary>
        /// Returns the sum of all elements.
        /// </summary>
        /// <returns></returns>
        public virtual Complex Sum()
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                // A default instance of GenericTypes.FltComplex or GenericTypes.Complex is the
                // calculator object. Its runtime type becomes the second generic argument, so the
                // call resolves to GenericSum<FltComplex, GenericTypes.FltComplex> or the
                // double-precision pair.
                object sample = is_singleprec_cplx_mtx ? (object)default(GenericTypes.FltComplex) : default(GenericTypes.Complex);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), "GenericSum", new Type[] { elemType, sample.GetType() });

                // BeginRead runs before the kernel so that a dirty unmanaged mirror is copied into
                // elem first, because the kernel reads elem directly.
                BeginRead();
                return (Complex)method(this, new object[] { sample });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)this.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "csum1"); }
        }

        /// <summary>
        /// Returns the product of all elements
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="calculator"></param>
        /// <returns></returns>
        public Complex GenericProd<R, T>(T calculator)
            where T : IComplexCalculator<R>
        {
            // The product starts from 1 converted to the storage type and multiplies the elements
            // in flat order, so an empty matrix yields 1. Unlike GenericSum, there is no
            // compensation step.
            R prod = calculator.FromComplex(new Complex(1));
            R[] vals = (R[])elem;
            for (int i = 0; i < numel; i++)
                prod = calculator.Mul(prod, vals[i]);
            return calculator.ToComplex(prod);
        }

        /// <summary>
        /// Returns the product of all elements.
        /// </summary>
        /// <returns></returns>
        public virtual Complex Prod()
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                // Same dispatch as Sum, with GenericProd as the kernel. BeginRead again precedes
                // the call.
                object sample = is_singleprec_cplx_mtx ? (object)default(GenericTypes.FltComplex) : default(GenericTypes.Complex);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), "GenericProd", new Type[] { elemType, sample.GetType() });

                BeginRead();
                return (Complex)method(this, new object[] { sample });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)this.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cprod1"); }
        }

        /// <summary>
        /// Folds the selected dimension using a binary operation.
        /// </summary>
        /// <typeparam name="R">Real type</typeparam>
        /// <typeparam name="T">Converter type</typeparam>
        /// <param name="converter">Converter</param>
        /// <param name="dim">Selected dimension</param>
        /// <param name="initValue">Initialization operation</param>
        /// <param name="op">Binary operation</param>
        /// <returns></returns>
        public ComplexMatrix GenericDimensionFolding<R, T>(T converter, int dim, Complex initValue, FoldingOperation op)
            where T : IComplexConvertible<R>
        {
            ComplexMatrix x;
            R[] srcVals = (R[])elem;

            // The shape is viewed as prev x curr x next, where prev is the product of the sizes
            // before dim and next is the product of the sizes after it. For dims {2,3,4} and dim
            // 1, prev = 2, curr = 3 and next = 4. dim must lie inside dims, or dims[dim] throws.
            int prevElems = CoreUtils.Prod(this.dims.Take(dim));
            int currElems = dims[dim];
            int nextElems = CoreUtils.Prod(this.dims.Skip(dim + 1));
            // The result keeps every size except the one at dim, which becomes 1, so {2,3,4}
            // folded along dimension 1 gives {2,1,4}.
            int[] rdims = new int[this.dims.Length];
            for (int i = 0; i < this.dims.Length; i++)
                rdims[i] = i == dim ? 1 : this.dims[i];

            x = new ComplexMatrix(elemType, rdims);
            R[] trgVals = (R[])x.elem;

            // For each (i,j) pair, the curr elements along dim lie next elements apart, starting
            // at i*curr*next + j. With the numbers above, (1,2) starts at 1*12+2 = 14 and reads
            // offsets 14, 18 and 22. The value starts at initValue and becomes op(value, element)
            // for k = 0, 1, 2 in that order.
            for (int i = 0; i < prevElems; i++)
                for (int j = 0; j < nextElems; j++)
                {
                    int offset = i * currElems * nextElems + j;
                    Complex value = initValue;
                    for (int k = 0; k < currElems; k++)
                        value = op(value, converter.ToComplex(srcVals[offset + k * nextElems]));

                    // Results are stored densely at i*next + j. This matches the row-major layout
                    // of rdims because the folded dimension has size 1.
                    trgVals[i * nextElems + j] = converter.FromComplex(value);
                }

            return x;
        }

        /// <summary>
        /// Folds the selected dimension using an addition operation (summation of elements in each vector along the given dimension)
        /// </summary>
        /// <param name="dim">Dimension</param>
        /// <returns></returns>
        public virtual ComplexMatrix Sum(int dim)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object sample = is_singleprec_cplx_mtx ? (object)default(GenericTypes.FltComplex) : default(GenericTypes.Complex);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), "GenericDimensionFolding", new Type[] { elemType, sample.GetType() });
                // An initial value of 0 with addition makes this the sum along dim. The finally
                // block recomputes the prev and next products only for the profiler report.
                return (ComplexMatrix)method(this, new object[] { sample, dim, new Complex(0), new FoldingOperation((x, y) => x + y) });
            }
            finally { if (__profiler != null) { int n1 = CoreUtils.Prod(this.dims.Take(dim)); int n2 = CoreUtils.Prod(this.dims.Skip(dim + 1)); __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { n1, n2, 1, 1, 1, 1 }, "$CORELIB_CPU", "csum2"); } }
        }

        /// <summary>
        /// Folds the selected dimension using a multiplication operation (multiplication of elements in each vector along the given dimension)
        /// </summary>
        /// <param name="dim">Dimension</param>
        /// <returns></returns>
        public virtual ComplexMatrix Prod(int dim)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object sample = is_singleprec_cplx_mtx ? (object)default(GenericTypes.FltComplex) : default(GenericTypes.Complex);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), "GenericDimensionFolding", new Type[] { elemType, sample.GetType() });
                // An initial value of 1 with multiplication makes this the product along dim.
                return (ComplexMatrix)method(this, new object[] { sample, dim, new Complex(1), new FoldingOperation((x, y) => x * y) });
            }
            finally { if (__profiler != null) { int n1 = CoreUtils.Prod(this.dims.Take(dim)); int n2 = CoreUtils.Prod(this.dims.Skip(dim + 1)); __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { n1, n2, 1, 1, 1, 1 }, "$CORELIB_CPU", "cprod2"); } }
        }

        /// <summary>
        /// Recursively folds the selected dimension using a binary operation.
        /// </summary>
        /// <typeparam name="R">Real type</typeparam>
        /// <typeparam name="T">Converter type</typeparam>
        /// <param name="converter">Converter</param>
        /// <param name="dim">Selected dimension</param>
        /// <param name="initValue">Initialization operation</param>
        /// <param name="op">Binary operation</param>
        /// <returns></returns>
        public ComplexMatrix GenericRecursiveDimensionFolding<R, T>(T converter, int dim, Complex initValue, FoldingOperation op)
            where T : IComplexConvertible<R>
        {
            ComplexMatrix x;
            R[] srcVals = (R[])elem;

            // Uses the same prev/curr/next decomposition as GenericDimensionFolding, but the
            // result keeps the full shape, and every position along dim receives the running value
            // instead of only the final one.
            int prevElems = CoreUtils.Prod(this.dims.Take(dim));
            int currElems = dims[dim];
            int nextElems = CoreUtils.Prod(this.dims.Skip(dim + 1));
            x = new ComplexMatrix(elemType, dims);
            R[] trgVals = (R[])x.elem;

            for (int i = 0; i < prevElems; i++)
                for (int j = 0; j < nextElems; j++)
                {
                    int offset = i * currElems * nextElems + j;
                    Complex value = initValue;
                    // The assignment inside the call both advances the running value and stores
                    // it. Along a vector [1, 2, 3], addition from 0 gives 1, 3, 6, and
                    // multiplication from 1 gives 1, 2, 6.
                    for (int k = 0; k < currElems; k++)
                        trgVals[offset + k * nextElems] = converter.FromComplex(value = op(value, converter.ToComplex(srcVals[offset + k * nextElems])));
                }

            return x;
        }

        /// <summary>
        /// Folds the selected dimension using an addition operation (summation of elements in each vector along the given dimension)
        /// </summary>
        /// <param name="dim">Dimension</param>
        /// <returns></returns>
        public virtual ComplexMatrix Cumsum(int dim)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object sample = is_singleprec_cplx_mtx ? (object)default(GenericTypes.FltComplex) : default(GenericTypes.Complex);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), "GenericRecursiveDimensionFolding", new Type[] { elemType, sample.GetType() });
                // Running sum along dim, starting at 0; the output has the same shape as the
                // input.
                return (ComplexMatrix)method(this, new object[] { sample, dim, new Complex(0), new FoldingOperation((x, y) => x + y) });
            }
            finally { if (__profiler != null) { int n1 = CoreUtils.Prod(this.dims.Take(dim)); int _n2 = this.dims[dim]; int n2 = CoreUtils.Prod(this.dims.Skip(dim + 1)); __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { n1, n2, _n2, 1, 1, 1 }, "$CORELIB_CPU", "ccumsum"); } }
        }

        /// <summary>
        /// Folds the selected dimension using a multiplication operation (multiplication of elements in each vector along the given dimension)
        /// </summary>
        /// <param name="dim">Dimension</param>
        /// <returns></returns>
        public virtual ComplexMatrix Cumprod(int dim)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object sample = is_singleprec_cplx_mtx ? (object)default(GenericTypes.FltComplex) : default(GenericTypes.Complex);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), "GenericRecursiveDimensionFolding", new Type[] { elemType, sample.GetType() });
                // Running product along dim, starting at 1; the output has the same shape as the
                // input.
                return (ComplexMatrix)method(this, new object[] { sample, dim, new Complex(1), new FoldingOperation((x, y) => x * y) });
            }
            finally { if (__profiler != null) { int n1 = CoreUtils.Prod(this.dims.Take(dim)); int _n2 = this.dims[dim]; int n2 = CoreUtils.Prod(this.dims.Skip(dim + 1)); __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { n1, n2, _n2, 1, 1, 1 }, "$CORELIB_CPU", "ccumprod"); } }
        }

        public static ComplexMatrix operator -(ComplexMatrix x)
        {
            // Negation reuses the reversed subtraction that the scalar-minus-matrix operator below
            // uses, with a scalar of 0.
            return binary_op(x, new Complex(0), typeof(GenericOperations.ComplexRevSubtract<,>));
        }

        public static ComplexMatrix operator +(ComplexMatrix a, ComplexMatrix b)
        {
            // Matrix-with-matrix operators go through binary_op, which requires equal precision.
            // The generic kernel then requires compatible shapes and returns a new matrix.
            return binary_op(a, b, typeof(GenericOperations.ComplexAdd<,>));
        }
        public static ComplexMatrix operator -(ComplexMatrix a, ComplexMatrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexSubtract<,>));
        }
        public static ComplexMatrix operator *(ComplexMatrix a, ComplexMatrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexMul<,>));
        }
        public static ComplexMatrix operator /(ComplexMatrix a, ComplexMatrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexDivide<,>));
        }
        public static ComplexMatrix operator ^(ComplexMatrix a, ComplexMatrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexPow<,>));
        }

        public static ComplexMatrix operator +(ComplexMatrix a, Matrix b)
        {
            // A real Matrix on the right is converted element by element to the complex storage
            // type inside GenericBinaryOperationMM2. Shapes must be compatible, and the result has
            // the complex operand's precision.
            return binary_op(a, b, typeof(GenericOperations.ComplexAdd<,>));
        }
        public static ComplexMatrix operator -(ComplexMatrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexSubtract<,>));
        }
        public static ComplexMatrix operator *(ComplexMatrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexMul<,>));
        }
        public static ComplexMatrix operator /(ComplexMatrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexDivide<,>));
        }
        public static ComplexMatrix operator ^(ComplexMatrix a, Matrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexPow<,>));
        }

        public static ComplexMatrix operator +(Matrix a, ComplexMatrix b)
        {
            // With a real Matrix on the left, the complex matrix is passed first. Addition and
            // multiplication keep the plain operation, while subtraction, division and power
            // switch to the Rev variants.
            return binary_op(b, a, typeof(GenericOperations.ComplexAdd<,>));
        }
        public static ComplexMatrix operator -(Matrix a, ComplexMatrix b)
        {
            return binary_op(b, a, typeof(GenericOperations.ComplexRevSubtract<,>));
        }
        public static ComplexMatrix operator *(Matrix a, ComplexMatrix b)
        {
            return binary_op(b, a, typeof(GenericOperations.ComplexMul<,>));
        }
        public static ComplexMatrix operator /(Matrix a, ComplexMatrix b)
        {
            return binary_op(b, a, typeof(GenericOperations.ComplexRevDivide<,>));
        }
        public static ComplexMatrix operator ^(Matrix a, ComplexMatrix b)
        {
            return binary_op(b, a, typeof(GenericOperations.ComplexRevPow<,>));
        }

        public static ComplexMatrix operator +(ComplexMatrix a, Complex b)
        {
            // For a Complex scalar on the right, the scalar is converted to the storage type once
            // and combined with every element.
            return binary_op(a, b, typeof(GenericOperations.ComplexAdd<,>));
        }
        public static ComplexMatrix operator -(ComplexMatrix a, Complex b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexSubtract<,>));
        }
        public static ComplexMatrix operator *(ComplexMatrix a, Complex b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexMul<,>));
        }
        public static ComplexMatrix operator /(ComplexMatrix a, Complex b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexDivide<,>));
        }
        public static ComplexMatrix operator ^(ComplexMatrix a, Complex b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexPow<,>));
        }

        public static ComplexMatrix operator +(ComplexMatrix a, double b)
        {
            // Double scalars reuse the Complex paths after being wrapped in new Complex(b).
            return binary_op(a, new Complex(b), typeof(GenericOperations.ComplexAdd<,>));
        }
        public static ComplexMatrix operator -(ComplexMatrix a, double b)
        {
            return binary_op(a, new Complex(b), typeof(GenericOperations.ComplexSubtract<,>));
        }
        public static ComplexMatrix operator *(ComplexMatrix a, double b)
        {
            return binary_op(a, new Complex(b), typeof(GenericOperations.ComplexMul<,>));
        }
        public static ComplexMatrix operator /(ComplexMatrix a, double b)
        {
            return binary_op(a, new Complex(b), typeof(GenericOperations.ComplexDivide<,>));
        }
        public static ComplexMatrix operator ^(ComplexMatrix a, double b)
        {
            return binary_op(a, new Complex(b), typeof(GenericOperations.ComplexPow<,>));
        }

        public static ComplexMatrix operator -(Complex b, ComplexMatrix a)
        {
            // With a scalar on the left, the operands are swapped into binary_op(ComplexMatrix,
            // Complex) and the Rev variants are chosen. Only -, / and ^ have a scalar-first form
            // here.
            return binary_op(a, b, typeof(GenericOperations.ComplexRevSubtract<,>));
        }
        public static ComplexMatrix operator /(Complex b, ComplexMatrix a)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexRevDivide<,>));
        }
        public static ComplexMatrix operator ^(Complex b, ComplexMatrix a)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexRevPow<,>));
        }

        public static ComplexMatrix operator -(double b, ComplexMatrix a)
        {
            return binary_op(a, new Complex(b), typeof(GenericOperations.ComplexRevSubtract<,>));
        }
        public static ComplexMatrix operator /(double b, ComplexMatrix a)
        {
            return binary_op(a, new Complex(b), typeof(GenericOperations.ComplexRevDivide<,>));
        }
        public static ComplexMatrix operator ^(double b, ComplexMatrix a)
        {
            return binary_op(a, new Complex(b), typeof(GenericOperations.ComplexRevPow<,>));
        }

        //logical
        public static ComplexMatrix Eq(ComplexMatrix a, ComplexMatrix b)
        {
            // The comparison result is a ComplexMatrix with the same shape and precision as the
            // matrix operand, filled per element by ComplexEqual.
            return binary_op(a, b, typeof(GenericOperations.ComplexEqual<,>));
        }
        public static ComplexMatrix Eq(ComplexMatrix a, Complex b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexEqual<,>));
        }
        public static ComplexMatrix Eq(Complex a, ComplexMatrix b)
        {
            // Scalar-first comparisons just swap the arguments.
            return binary_op(b, a, typeof(GenericOperations.ComplexEqual<,>));
        }
        public static ComplexMatrix Neq(ComplexMatrix a, ComplexMatrix b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexNotEqual<,>));
        }
        public static ComplexMatrix Neq(ComplexMatrix a, Complex b)
        {
            return binary_op(a, b, typeof(GenericOperations.ComplexNotEqual<,>));
        }
        public static ComplexMatrix Neq(Complex a, ComplexMatrix b)
        {
            return binary_op(b, a, typeof(GenericOperations.ComplexNotEqual<,>));
        }

        //inplace
        public ComplexMatrix inplace_Add(ComplexMatrix b)
        {
            // In-place operators overwrite this matrix's elements and return the same instance.
            // binary_op_inplace adds a reference to it first, so the returned reference can be
            // released separately from the caller's original one.
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexAdd<,>));
        }
        public ComplexMatrix inplace_Subtract(ComplexMatrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexSubtract<,>));
        }
        public ComplexMatrix inplace_Multiply(ComplexMatrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexMul<,>));
        }
        public ComplexMatrix inplace_Divide(ComplexMatrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexDivide<,>));
        }
        public ComplexMatrix inplace_Pow(ComplexMatrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexPow<,>));
        }
        public ComplexMatrix inplace_Add(Matrix b)
        {
            // For in-place operations with a real Matrix, each real value passes through the
            // calculators' ToComplex and FromComplex before op is applied, and the shapes must be
            // compatible.
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexAdd<,>));
        }
        public ComplexMatrix inplace_Subtract(Matrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexSubtract<,>));
        }
        public ComplexMatrix inplace_PointwiseMultiply(Matrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexMul<,>));
        }
        public ComplexMatrix inplace_PointwiseDivide(Matrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexDivide<,>));
        }
        public ComplexMatrix inplace_PointwisePow(Matrix b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexPow<,>));
        }
        public ComplexMatrix inplace_Add(Complex b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexAdd<,>));
        }
        public ComplexMatrix inplace_Subtract(Complex b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexSubtract<,>));
        }
        public ComplexMatrix inplace_Multiply(Complex b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexMul<,>));
        }
        public ComplexMatrix inplace_Divide(Complex b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexDivide<,>));
        }
        public ComplexMatrix inplace_PointwisePow(Complex b)
        {
            return binary_op_inplace(this, b, typeof(GenericOperations.ComplexPow<,>));
        }
        public ComplexMatrix inplace_Multiply(double b)
        {
            // Only multiplication and division have in-place double overloads; both wrap the
            // scalar in new Complex(b).
            return binary_op_inplace(this, new Complex(b), typeof(GenericOperations.ComplexMul<,>));
        }
        public ComplexMatrix inplace_Divide(double b)
        {
            return binary_op_inplace(this, new Complex(b), typeof(GenericOperations.ComplexDivide<,>));
        }

        //functions (triginometric, exp, abs etc...)

        /// <summary>
        /// Maps a function to all elements in the complex matrix.
        /// </summary>
        /// <typeparam name="R">Real type</typeparam>
        /// <typeparam name="T">Operation type</typeparam>
        /// <typeparam name="S">Calculator type</typeparam>
        /// <param name="A">Input value</param>
        /// <returns></returns>
        public static ComplexMatrix GenericMap<R, T, S>(ComplexMatrix A)
            where T : IGenericComplexUnaryOperation<R, S>, new()
            where S : IComplexCalculator<R>, new()
        {
            // The output has A's element type and shape. Each element is computed independently by
            // operation T with calculator S, in flat order.
            ComplexMatrix B = new ComplexMatrix(A.elemType, A.dims);

            long numel = A.numel;
            R[] avals = (R[])A.elem;
            R[] bvals = (R[])B.elem;
            // The operation and calculator are constructed once through new() and reused for every
            // element.
            T _op = new T();
            S _func = new S();

            for (long i = 0; i < numel; i++)
                bvals[i] = _op.op(_func, avals[i]);

            return B;
        }
        /// <summary>
        /// Maps a function to all elements in the complex matrix.
        /// </summary>
        /// <param name="op">Operation type</param>
        /// <returns></returns>
        public ComplexMatrix Map(Type op)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                // The calculator type is GenericTypes.FltComplex or GenericTypes.Complex,
                // depending on precision. The helper receives the element type, the calculator
                // type and the open operation type op and builds a closed GenericMap from them.
                // The handler is invoked with a null target because GenericMap is static.
                Type real_type = this.is_singleprec_cplx_mtx ? typeof(GenericTypes.FltComplex) : typeof(GenericTypes.Complex);
                FastInvokeHandler method = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(ComplexMatrix), "GenericMap", this.elemType, real_type, op);
                return (ComplexMatrix)method(null, new object[] { this });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)this.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cmap[" + op.Name + "]"); }
        }


        /// <summary>
        /// Maps a function to all elements in the complex matrix. Results in a real valued matrix.
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <typeparam name="S"></typeparam>
        /// <typeparam name="C"></typeparam>
        /// <typeparam name="V"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="A"></param>
        /// <returns></returns>
        public static Matrix GenericMapR<R, S, C, V, T>(ComplexMatrix A)
            where R : struct
            where S : ICalculator<R>, new()
            where C : struct
            where V : IComplexCalculator<C>, new()
            where T : IGenericComplexUnaryOperation<C, V>, new()
        {
            // The result is a real Matrix of the same shape whose element type R is float or
            // double, as chosen by MapR. Each complex element is transformed by T, reduced to its
            // real part by V.Real and converted into R by S.FromDouble.
            Matrix B = new Matrix(typeof(R), A.dims);

            long numel = A.numel;
            C[] avals = (C[])A.elem;
            R[] bvals = (R[])B.raw;
            T _op = new T();
            S _firstFunc = new S();
            V _secondFunc = new V();

            for (long i = 0; i < numel; i++)
                bvals[i] = _firstFunc.FromDouble(_secondFunc.Real(_op.op(_secondFunc, avals[i])));

            return B;
        }
        /// <summary>
        /// Maps a function to all elements in the complex matrix. Results in a real valued matrix.
        /// </summary>
        /// <param name="op"></param>
        /// <returns></returns>
        public Matrix MapR(Type op)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                Type complex_type = this.is_singleprec_cplx_mtx ? typeof(GenericTypes.FltComplex) : typeof(GenericTypes.Complex);
                // Five type arguments are supplied, in the order R, S, C, V, T: float with
                // GenericTypes.Single or double with GenericTypes.Double for the real result, then
                // the complex element type, its calculator, and op.
                FastInvokeHandler method = FastMethodInvoker.InstantiateStaticRSCVTGenericMethod(typeof(ComplexMatrix), "GenericMapR", this.is_singleprec_cplx_mtx ? typeof(float) : typeof(double), this.is_singleprec_cplx_mtx ? typeof(GenericTypes.Single) : typeof(GenericTypes.Double), this.elemType, complex_type, op);
                return (Matrix)method(null, new object[] { this });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)this.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cmapR[" + op.Name + "]"); }
        }


        public static bool HasCompatibleDimensions(ComplexMatrix a, ComplexMatrix b)
        {
            // When both operands report one dimension, only their element counts are compared.
            // Otherwise the dimension counts and each of the first numdims sizes must agree
            // exactly; there is no broadcasting.
            bool ret = true;
            if (a.numdims == 1 && b.numdims == 1) ret = a.numel == b.numel;
            else if (a.numdims != b.numdims) ret = false;
            else
                for (int k = 0; k < a.numdims; k++) if (a.dims[k] != b.dims[k]) ret = false;
            return ret;
        }
        public static bool HasCompatibleDimensions(Matrix a, ComplexMatrix b)
        {
            // Same rule for a real Matrix against a complex one, read from the Matrix's numdims,
            // numel and dims.
            bool ret = true;
            if (a.numdims == 1 && b.numdims == 1) ret = a.numel == b.numel;
            else if (a.numdims != b.numdims) ret = false;
            else
                for (int k = 0; k < a.numdims; k++) if (a.dims[k] != b.dims[k]) ret = false;
            return ret;
        }

        public static void CheckCompatibleDimensions(ComplexMatrix a, ComplexMatrix b)
        {
            // Throws ApplicationException with both shapes formatted. The matrix-with-matrix
            // kernels call this as their first step.
            if (!HasCompatibleDimensions(a, b))
                throw new ApplicationException(String.Format("Both matrices should have the same dimensions for this operation (got: [{0}] and [{1}])!", CoreUtils.FormatDimensions(a.dims, a.numdims), CoreUtils.FormatDimensions(b.dims, b.numdims)));
        }
        public static void CheckCompatibleDimensions(ComplexMatrix a, Matrix b)
        {
            // The arguments are swapped to reach the (Matrix, ComplexMatrix) overload. The rule is
            // symmetric, so the order does not change the answer.
            if (!HasCompatibleDimensions(b, a))
                throw new ApplicationException(String.Format("Both matrices should have the same dimensions for this operation (got: [{0}] and [{1}])!", CoreUtils.FormatDimensions(a.dims, a.numdims), CoreUtils.FormatDimensions(b.dims, b.numdims)));
        }
        public static void CheckCompatibleDimensions(Matrix a, ComplexMatrix b)
        {
            if (!HasCompatibleDimensions(a, b))
                throw new ApplicationException(String.Format("Both matrices should have the same dimensions for this operation (got: [{0}] and [{1}])!", CoreUtils.FormatDimensions(a.dims, a.numdims), CoreUtils.FormatDimensions(b.dims, b.numdims)));
        }

        /// <summary>
        /// Applies a binary operation to a matrix and a scalar element-wise.
        /// </summary>
        /// <typeparam name="R">Real type</typeparam>
        /// <typeparam name="T">Operation type</typeparam>
        /// <typeparam name="S">Calculator type</typeparam>
        /// <param name="x">Left-hand side operand</param>
        /// <param name="y">Right-hand side operand</param>
        /// <returns></returns>
        public static ComplexMatrix GenericBinaryOperationMS<R, T, S>(ComplexMatrix x, Complex y)
            where T : IGenericComplexBinaryOperation<R, S>, new()
            where S : IComplexCalculator<R>, new()
        {
            // The result's element type is typeof(R), so R must be FltComplex or Complex. The
            // scalar is converted to R once, before the loop.
            ComplexMatrix z = new ComplexMatrix(typeof(R), x.dims);

            long numel = x.numel;
            R[] xvals = (R[])x.elem;
            R[] zvals = (R[])z.elem;

            S _func = new S();
            R y_ = _func.FromComplex(y);
            T _op = new T();

            for (long i = 0; i < numel; i++)
                zvals[i] = _op.op(_func, xvals[i], y_);

            return z;
        }
        /// <summary>
        /// Applies a binary operation to a scalar and a matrix element-wise.
        /// </summary>
        /// <typeparam name="R">Real type</typeparam>
        /// <typeparam name="T">Operation type</typeparam>
        /// <typeparam name="S">Calculator type</typeparam>
        /// <param name="x">Left-hand side operand</param>
        /// <param name="y">Right-hand side operand</param>
        /// <returns></returns>
        public static ComplexMatrix GenericBinaryOperationSM<R, T, S>(Complex x, ComplexMatrix y)
            where R : struct
            where T : IGenericComplexBinaryOperation<R, S>, new()
            where S : IComplexCalculator<R>, new()
        {
            // Same as the matrix-scalar kernel, except that the scalar is the left argument of op
            // for every element.
            ComplexMatrix z = new ComplexMatrix(typeof(R), y.dims);

            long numel = y.numel;
            S _firstFunc = new S();
            T _op = new T();
            R x_ = _firstFunc.FromComplex(x);

            R[] yvals = (R[])y.elem;
            R[] zvals = (R[])z.elem;

            for (long i = 0; i < numel; i++)
                zvals[i] = _op.op(_firstFunc, x_, yvals[i]);

            return z;
        }
        /// <summary>
        /// Applies a binary operation to a complex matrix and a matrix element-wise.
        /// </summary>
        /// <typeparam name="R">Real complex type</typeparam>
        /// <typeparam name="T">Operation type</typeparam>
        /// <typeparam name="S">Calculator type</typeparam>
        /// <param name="x">Left-hand side operand</param>
        /// <param name="y">Right-hand side operand</param>
        /// <returns></returns>
        public static ComplexMatrix GenericBinaryOperationMM<R, T, S>(ComplexMatrix x, ComplexMatrix y)
            where R : struct
            where T : IGenericComplexBinaryOperation<R, S>, new()
            where S : IComplexCalculator<R>, new()
        {
            // Shapes are checked before allocation, so an incompatible pair throws without
            // allocating. Both arrays are then walked in the same flat order, which lines up
            // because matching shapes share the same row-major layout.
            CheckCompatibleDimensions(x, y);

            ComplexMatrix z = new ComplexMatrix(typeof(R), x.dims);

            long numel = x.numel;
            R[] xvals = (R[])x.elem;
            R[] yvals = (R[])y.elem;
            R[] zvals = (R[])z.elem;

            S _func = new S();
            T _op = new T();

            for (long i = 0; i < numel; i++)
                zvals[i] = _op.op(_func, xvals[i], yvals[i]);

            return z;
        }

        public static ComplexMatrix GenericBinaryOperationMM2<R, S, C, V, T>(ComplexMatrix x, Matrix y)
            where R : struct
            where S : ICalculator<R>, new()
            where C : struct
            where V : IComplexCalculator<C>, new()
            where T : IGenericComplexBinaryOperation<C, V>, new()
        {
            CheckCompatibleDimensions(x, y);

            ComplexMatrix z = new ComplexMatrix(x.elemType, x.dims);

            long numel = x.numel;
            C[] xvals = (C[])x.elem;
            R[] yvals = (R[])y.raw;
            C[] zvals = (C[])z.elem;

            S _firstFunc = new S();
            V _secondFunc = new V();
            T _op = new T();

            for (long i = 0; i < numel; i++)
                zvals[i] = _op.op(_secondFunc, xvals[i], _secondFunc.FromDouble(_firstFunc.ToDouble(yvals[i])));

            return z;
        }

        /// <summary>
        /// Applies a binary operation to two complex matrices element-wise, storing the result in the first matrix.
        /// </summary>
        /// <typeparam name="R">Real complex type</typeparam>
        /// <typeparam name="T">Operation type</typeparam>
        /// <typeparam name="S">Calculator type</typeparam>
        /// <param name="x">Left-hand side operand</param>
        /// <param name="y">Right-hand side operand</param>
        /// <returns></returns>
        public static ComplexMatrix GenericBinaryOperationInplaceMM<R, T, S>(ComplexMatrix x, ComplexMatrix y)
            where T : IGenericComplexBinaryOperation<R, S>, new()
            where S : IComplexCalculator<R>, new()
        {
            CheckCompatibleDimensions(x, y);

            ComplexMatrix z = new ComplexMatrix(typeof(R), x.dims);

            long numel = x.numel;
            R[] xvals = (R[])x.elem;
            R[] yvals = (R[])y.elem;
            S _func = new S();
            T _op = new T();

            // Element i is read from both arrays before it is written, so x and y may be the same
            // instance. x is returned, and y is only read.
            for (long i = 0; i < numel; i++)
                xvals[i] = _op.op(_func, xvals[i], yvals[i]);

            return x;
        }

        /// <summary>
        /// Applies a binary operation to a matrix and a scalar element-wise, storing the result in the matrix.
        /// </summary>
        /// <typeparam name="R">Real type</typeparam>
        /// <typeparam name="T">Operation type</typeparam>
        /// <typeparam name="S">Calculator type</typeparam>
        /// <param name="x">Left-hand side operand</param>
        /// <param name="y">Right-hand side operand</param>
        /// <returns></returns>
        public static ComplexMatrix GenericBinaryOperationInplaceMS<R, T, S>(ComplexMatrix x, Complex y)
            where T : IGenericComplexBinaryOperation<R, S>, new()
            where S : IComplexCalculator<R>, new()
        {
            ComplexMatrix z = new ComplexMatrix(typeof(R), x.dims);

            long numel = x.numel;
            R[] xvals = (R[])x.elem;
            S _func = new S();
            T _op = new T();
            R y_ = _func.FromComplex(y);

            // The scalar is converted once; x's elements are replaced in flat order, and x itself
            // is returned.
            for (long i = 0; i < numel; i++)
                xvals[i] = _op.op(_func, xvals[i], y_);

            return x;
        }

        public static ComplexMatrix GenericBinaryOperationInplaceMM2<R, S, C, V, T>(ComplexMatrix x, Matrix y)
            where R : struct
            where S : ICalculator<R>, new()
            where C : struct
            where V : IComplexCalculator<C>, new()
            where T : IGenericComplexBinaryOperation<C, V>, new()
        {
            CheckCompatibleDimensions(x, y);

            ComplexMatrix z = new ComplexMatrix(x.elemType, x.dims);

            long numel = x.numel;
            C[] xvals = (C[])x.elem;
            R[] yvals = (R[])y.raw;

            S _firstFunc = new S();
            V _secondFunc = new V();
            T _op = new T();

            for (long i = 0; i < numel; i++)
                xvals[i] = _op.op(_secondFunc, xvals[i], _secondFunc.FromComplex(_firstFunc.ToComplex(yvals[i])));

            return x;
        }

        public static ComplexMatrix binary_op(ComplexMatrix x, ComplexMatrix y, Type operation)
        {
            // Both operands must share a precision because the kernel casts both arrays to the
            // same R[]; mixed precision is rejected here.
            if (x.is_singleprec_cplx_mtx != y.is_singleprec_cplx_mtx)
                throw new InvalidOperationException("Matrices should have the same type!");

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                Type real_type = x.is_singleprec_cplx_mtx ? typeof(GenericTypes.FltComplex) : typeof(GenericTypes.Complex);
                // operation is an open generic type such as ComplexAdd<,>. The helper closes it
                // with the element type and the calculator type and returns a handler, which is
                // called with a null target because the kernel is static.
                FastInvokeHandler method = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(ComplexMatrix), "GenericBinaryOperationMM", x.elemType, real_type, operation);
                return (ComplexMatrix)method(null, new object[] { x, y });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)y.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cop[" + operation.Name + "]"); }
        }

        public static ComplexMatrix binary_op(ComplexMatrix x, Matrix y, Type operation)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                Type real_type = x.is_singleprec_cplx_mtx ? typeof(GenericTypes.FltComplex) : typeof(GenericTypes.Complex);
                // The real operand supplies its element type and a calculator type, which
                // GenericTypes.GetTypeHandle looks up from its elemTypeId. They fill the R and S
                // parameters of GenericBinaryOperationMM2.
                FastInvokeHandler method = FastMethodInvoker.InstantiateStaticRSCVTGenericMethod(typeof(ComplexMatrix), "GenericBinaryOperationMM2", y.elemType, GenericTypes.GetTypeHandle(y.elemTypeId), x.elemType, real_type, operation);
                return (ComplexMatrix)method(null, new object[] { x, y });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)y.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cop[" + operation.Name + "]"); }
        }

        public static ComplexMatrix binary_op(ComplexMatrix x, Complex y, Type operation)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                Type real_type = x.is_singleprec_cplx_mtx ? typeof(GenericTypes.FltComplex) : typeof(GenericTypes.Complex);
                // With a scalar operand no precision check is needed, because the kernel converts
                // the Complex scalar to the matrix's storage type.
                FastInvokeHandler method = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(ComplexMatrix), "GenericBinaryOperationMS", x.elemType, real_type, operation);
                return (ComplexMatrix)method(null, new object[] { x, y });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)x.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cop[" + operation.Name + "]"); }
        }

        public static ComplexMatrix binary_op(Complex x, ComplexMatrix y, Type operation)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                Type real_type = y.is_singleprec_cplx_mtx ? typeof(GenericTypes.FltComplex) : typeof(GenericTypes.Complex);
                FastInvokeHandler method = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(ComplexMatrix), "GenericBinaryOperationSM", y.elemType, real_type, operation);
                return (ComplexMatrix)method(null, new object[] { x, y });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)y.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cop[" + operation.Name + "]"); }
        }

        public static ComplexMatrix binary_op_inplace(ComplexMatrix x, ComplexMatrix y, Type operation)
        {
            if (x.is_singleprec_cplx_mtx != y.is_singleprec_cplx_mtx)
                throw new InvalidOperationException("Matrices should have the same type!");

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                Type real_type = x.is_singleprec_cplx_mtx ? typeof(GenericTypes.FltComplex) : typeof(GenericTypes.Complex);
                FastInvokeHandler method = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(ComplexMatrix), "GenericBinaryOperationInplaceMM", x.elemType, real_type, operation);
                // The extra reference is taken before the kernel runs and belongs to the returned
                // instance, which is x itself.
                x.Addref();
                return (ComplexMatrix)method(null, new object[] { x, y });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)y.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cop_inplace[" + operation.Name + "]"); }
        }

        public static ComplexMatrix binary_op_inplace(ComplexMatrix x, Complex y, Type operation)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                Type real_type = x.is_singleprec_cplx_mtx ? typeof(GenericTypes.FltComplex) : typeof(GenericTypes.Complex);
                FastInvokeHandler method = FastMethodInvoker.InstantiateStaticRTSGenericMethod(typeof(ComplexMatrix), "GenericBinaryOperationInplaceMS", x.elemType, real_type, operation);
                x.Addref();
                return (ComplexMatrix)method(null, new object[] { x, y });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)x.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cop_inplace[" + operation.Name + "]"); }
        }

        public static ComplexMatrix binary_op_inplace(ComplexMatrix x, Matrix y, Type operation)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                Type real_type = x.is_singleprec_cplx_mtx ? typeof(GenericTypes.FltComplex) : typeof(GenericTypes.Complex);
                FastInvokeHandler method = FastMethodInvoker.InstantiateStaticRSCVTGenericMethod(typeof(ComplexMatrix), "GenericBinaryOperationInplaceMM2", y.elemType, GenericTypes.GetTypeHandle(y.elemTypeId), x.elemType, real_type, operation);
                x.Addref();
                return (ComplexMatrix)method(null, new object[] { x, y });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)y.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cop_inplace[" + operation.Name + "]"); }
        }

        /// <summary>
        /// Returns a copy of this matrix.
        /// </summary>
        /// <returns></returns>
        public virtual ComplexMatrix Copy()
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                // Only the elements are copied. The new matrix starts with its own count of 1 and
                // no unmanaged mirror.
                ComplexMatrix z = new ComplexMatrix(this.elemType, this.dims);
                Array.Copy(elem, z.elem, numel);
                return z;
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)this.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "ccopy"); }
        }

        /// <summary>
        /// Copies this matrix to a target matrix that has already been allocated and has the same dimensions as this matrix.
        /// </summary>
        /// <param name="target"></param>
        public virtual void CopyPreserved(ComplexMatrix target)
        {
            // target must already hold at least numel elements of the same element type, or
            // Array.Copy throws. Its shape is not checked.
            Array.Copy(elem, target.elem, numel);
        }

        /// <summary>
        /// Squeezes the dimension array -- i.e., removes singleton dimensions.
        /// </summary>
        /// <returns></returns>
        public ComplexMatrix Squeeze()
        {
            // Reshape copies the data, so the squeezed matrix is separate from this one and has
            // the same element count.
            return Reshape(CoreUtils.GetNonSingletonDims(this.dims));
        }

        /// <summary>
        /// Generates a matrix of zeros with given dimensions.
        /// </summary>
        /// <param name="dims">Dimensions</param>
        /// <returns></returns>
        public static ComplexMatrix Zeros(Type elemType, params int[] dims)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                // No fill is done here; the contents are whatever the constructor's
                // CpuMgr.Allocate call supplies.
                return new ComplexMatrix(elemType, dims);
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, CoreUtils.Prod(dims), 1, 1, 1, 1 }, "$CORELIB_CPU", "czeros"); }
        }
        /// <summary>
        /// Generates a matrix of ones with given dimensions.
        /// </summary>
        /// <param name="dims">Dimensions</param>
        /// <returns></returns>
        public static ComplexMatrix Ones(Type elemType, params int[] dims)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                // Every element is set to 1 + 0i through the init-function constructor, which
                // narrows the value to FltComplex for single precision.
                return new ComplexMatrix(elemType, dims, _ => new Complex(1, 0));
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, CoreUtils.Prod(dims), 1, 1, 1, 1 }, "$CORELIB_CPU", "cones"); }
        }
        /// <summary>
        /// Generates a matrix with all elements equal a value.
        /// </summary>
        /// <param name="val">Value</param>
        /// <param name="dims">Dimensions</param>
        /// <returns></returns>
        public static ComplexMatrix ConstantMatrix(Type elemType, Complex val, params int[] dims)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                // The lambda captures val and ignores the index, so every element receives the
                // same value.
                return new ComplexMatrix(elemType, dims, _ => val);
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, CoreUtils.Prod(dims), 1, 1, 1, 1 }, "$CORELIB_CPU", "cconstmtx"); }
        }

        /// <summary>
        /// Extracts real parts of all elements
        /// </summary>
        /// <returns></returns>
        public virtual Matrix RealPart() 
        {
            // Real and imaginary parts come back through MapR as a real Matrix of float or double,
            // matching this matrix's precision.
            return MapR(typeof(GenericFunctions.Real<,>));
        }
        /// <summary>
        /// Extracts imaginary parts of all elements
        /// </summary>
        /// <returns></returns>
        public virtual Matrix ImagPart() 
        {
            return MapR(typeof(GenericFunctions.Imag<,>));
        }

        /// <summary>
        /// Replicates the matrix along each dimension, the given number of times.
        /// </summary>
        /// <param name="cnt">Replicate counter</param>
        /// <returns></returns>
        public virtual ComplexMatrix Replicate(int[] cnt)
        {
            // The new sizes are the element-wise products of dims and cnt. Each output position is
            // mapped back to the source by taking every coordinate modulo the source size. A 2x3
            // source replicated by {2,2} gives a 4x6 result, and output [3,4] reads source [1,1],
            // offset 1*3+1 = 4.
            int[] newdims = CoreUtils.PointwiseProd(dims, cnt);
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                // The init function returns the storage type directly, so single-precision values
                // are widened by the indexer and narrowed back here. LinearizeIndex is given
                // index.Length so that the result's index count is used.
                if (is_singleprec_cplx_mtx)
                    return Create<FltComplex>(newdims, (index => (FltComplex)this[LinearizeIndex(index.Select((tt, k) => tt % dims[k]).ToArray(), index.Length)]));
                else
                    return Create<Complex>(newdims, (index => this[LinearizeIndex(index.Select((tt, k) => tt % dims[k]).ToArray(), index.Length)]));
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { CoreUtils.Prod(cnt), (int)this.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "crepmat"); }
        }

        /// <summary>
        /// Returns a matrix with the same elements but reshaped to a new shape (number of elements has to remain the same)
        /// </summary>
        /// <param name="new_dims">New dimensions</param>
        /// <returns></returns>
        public virtual ComplexMatrix Reshape(params int[] new_dims)
        {
            // Only the element count must stay the same. The data is copied in flat order, so a
            // 2x3 matrix reshaped to {3,2} keeps its element sequence and is cut into rows of two.
            if (CoreUtils.Prod64(new_dims) != numel)
                throw new InvalidOperationException("'reshape': the number of elements may not change!");

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                ComplexMatrix B = new ComplexMatrix(elemType, new_dims);
                Array.Copy(elem, B.elem, numel);
                return B;
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)this.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "creshape"); }
        }
        /// <summary>
        /// Returns a matrix with the same elements but reshaped into a new dimension order
        /// </summary>
        /// <param name="newDim">New dimension order</param>
        /// <returns></returns>
        public virtual ComplexMatrix ShuffleDims(params int[] newDim)
        {
            // A single-entry order has nothing to permute, so a plain copy is returned.
            if (newDim.Length == 1) return this.Copy();

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                int[] fwdStrides = new int[newDim.Length];
                int[] new_dims;
                // CalcShuffleDimStrides supplies the permuted sizes and one stride per output
                // dimension. The per-type helper uses fwdStrides[i] as the source step for output
                // coordinate i.
                CoreUtils.CalcShuffleDimStrides(this.dims, newDim, out new_dims, out fwdStrides);

                ComplexMatrix B = new ComplexMatrix(elemType, new_dims);
                
                if (is_singleprec_cplx_mtx)
                    ShuffleDims<FltComplex>(B, fwdStrides);
                else if (is_doubleprec_cplx_mtx)
                    ShuffleDims<Complex>(B, fwdStrides);
                else throw new NotImplementedException();
                
                return B;
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)this.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cshuffledims"); }
        }
        private void ShuffleDims<T>(ComplexMatrix A, int[] d)
        {
            T[] bvals = (T[])A.elem;
            T[] avals = (T[])this.elem;

            // A one-dimensional source has only one ordering, so its data is copied straight
            // across.
            if (numdims == 1)
            {
                Array.Copy((Array)avals, (Array)bvals, avals.Length);
                return;
            }

           // The output index is walked in row-major order, and the source offset is the sum of
           // the index entries times the strides d. If d is {1,3} for a 2x3 source, output [2,1]
           // reads offset 2*1+1*3 = 5, which is source [1,2].
           int[] ind = A.CreateIndex();
           int n = System.Math.Min(A.dims.Length, ind.Length);

            for (int k = 0; k < numel; k++)
            {
                int offs = 0;
                for (int i = 0; i < n; i++)
                    offs += d[i] * ind[i];
                bvals[k] = avals[offs];

                A.NextIndex(ind);
            }   
         }

        /// <summary>
        /// Generic vertical concatentation function
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <param name="x">Input matrices</param>
        /// <returns></returns>
        public static ComplexMatrix GenericVertCat<R>(ComplexMatrix[] x)
        {
            int totalRows = 0;
            // Every input must have the same column count and be at most 2-D, and the result's row
            // count is summed in this pass. BeginRead is called on each input here so that the
            // copy below sees current data. x must contain at least one matrix.
            int cols = x[0].dim2;
            foreach (ComplexMatrix _x in x)
            {
                _x.BeginRead();
                if (_x.dim2 != cols)
                    throw new InvalidOperationException("VertCat: matrix dimensions are incompatible!");
                if (_x.dim3 > 1)
                    throw new InvalidOperationException("VertCat not supported for 3-D data!");
                totalRows += _x.dim1;
            }

            int i0 = 0;
            Type elemType = x[0].elemType;
            // Rows are copied block by block: row i of an input lands at row i0 + i of the result.
            // Stacking a 2x3 and a 1x3 matrix puts the second matrix's row 0 at result row 2,
            // offset 6.
            R[] yvals = new R[totalRows * cols];
            foreach (ComplexMatrix _x in x)
            {
                R[] xvals = (R[])_x.elem;
                for (int i = 0; i < _x.dim1; i++)
                    for (int j = 0; j < cols; j++)
                        yvals[(i0 + i) * cols + j] = xvals[i * _x.dim2 + j];
                i0 += _x.dim1;
            }

            // The filled array is wrapped, not copied, and the Array constructor takes the element
            // type from R. Each input array is cast to R[], so every input must have the same
            // element type.
            ComplexMatrix y = new ComplexMatrix((Array)yvals, new int[] { totalRows, cols });
            return y;
        }
        /// <summary>
        /// Concatenates matrices vertically.
        /// </summary>
        /// <param name="x">Input matrices</param>
        /// <returns></returns>
        public static ComplexMatrix VertCat(params ComplexMatrix[] x)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                // The generic kernel is closed over the first matrix's element type only.
                FastInvokeHandler method = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(ComplexMatrix), "GenericVertCat", new Type[] { x[0].elemType });
                return (ComplexMatrix)method(null, new object[] { x });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, x.Length, 1, 1, 1, 1 }, "$CORELIB_CPU", "cvertcat"); }
        }

        /// <summary>
        /// Reshapes the current dim array corresponding to a vector
        /// </summary>
        /// <param name="n">Number of elements</param>
        /// <returns></returns>
        protected int[] ReshapeVectorDims(long n)
        {
            // Gives the shape of a 1-D slice result. A source with more than one dimension yields
            // a row vector {1, n}. A 1-D source keeps its orientation, with each size above 1
            // replaced by n, so dims {5,1,1} with n = 3 becomes {3,1,1}.
            if (numdims > 1)
                return new int[] { 1, Math2.LongToInt(n) };
            else
            {
                int[] new_dims = new int[dims.Length];
                for (int i = 0; i < new_dims.Length; i++)
                    new_dims[i] = Math2.LongToInt(dims[i] > 1 ? n : dims[i]);
                return new_dims;
            }
        }

        /// <summary>
        /// Slice selection from a single index vector.
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <typeparam name="I"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="converter"></param>
        /// <param name="indices">Index vector</param>
        /// <returns></returns>
        public ComplexMatrix GenericGetSlice1D<R, I, T>(T converter, Matrix indices)
            where T : IIntConvertible<I>
        {
            // Each entry of the index matrix is converted to an int and used as a flat offset into
            // elem. The result has one value per index entry, in the index matrix's own order, so
            // repeated indices repeat values.
            long n = indices.numel;
            BeginRead();
            indices.BeginRead();
            I[] cindices = (I[])indices.raw;
            R[] yvals = new R[n];
            R[] xvals = (R[])elem;
            for (long i = 0; i < n; i++)
                yvals[i] = xvals[converter.ToInt(cindices[i])];
            return new ComplexMatrix(yvals, ReshapeVectorDims(n));
        }

        public ComplexMatrix GenericGetSliceZeroExt1D<R, I, T>(T converter, Matrix indices)
            where T : IIntConvertible<I>
        {
            long n = indices.numel;
            BeginRead();
            indices.BeginRead();
            I[] cindices = (I[])indices.raw;
            R[] yvals = new R[n];
            R[] xvals = (R[])elem;
            for (long i = 0; i < n; i++)
            {
                int ind = converter.ToInt(cindices[i]);
                // Offsets outside [0, length) give default(R) instead of throwing.
                yvals[i] = ind >= 0 && ind < xvals.LongLength ? xvals[ind] : default(R);
            }
            return new ComplexMatrix(yvals, ReshapeVectorDims(n));
        }

        public void GenericPutSlice1D<R, I, T>(T converter, Matrix indices, ComplexMatrix x)
            where T : IIntConvertible<I>
        {
            long n = indices.numel;
            // BeginWrite marks this matrix's unmanaged mirror for refresh. Value i of x is written
            // to offset indices[i]; with repeated indices the last write wins. x needs at least as
            // many elements as the index matrix.
            BeginWrite();
            x.BeginRead();
            indices.BeginRead();
            I[] cindices = (I[])indices.raw;
            R[] xvals = (R[])x.elem;
            R[] yvals = (R[])elem;
            for (long i = 0; i < n; i++)
                yvals[converter.ToInt(cindices[i])] = xvals[i];
        }

        public void GenericPutSliceZeroExt1D<R, I, T>(T converter, Matrix indices, ComplexMatrix x)
            where T : IIntConvertible<I>
        {
            long n = indices.numel;
            BeginWrite();
            x.BeginRead();
            indices.BeginRead();
            I[] cindices = (I[])indices.raw;
            R[] xvals = (R[])x.elem;
            R[] yvals = (R[])elem;
            for (long i = 0; i < n; i++)
            {
                int ind = converter.ToInt(cindices[i]);
                // Offsets outside [0, numel) are skipped, and the matching values of x are
                // dropped.
                if (ind >= 0 && ind < numel)
                    yvals[ind] = xvals[i];
            }
        }

        public void GenericPutSliceConst1D<R, I, T>(T converter, Matrix indices, R x)
            where T : IIntConvertible<I>
        {
            // The same value, already in the storage type, is written at every indexed offset.
            // PutSliceConstant converts the Complex to FltComplex first for single precision.
            long n = indices.numel;
            BeginWrite();
            indices.BeginRead();
            I[] cindices = (I[])indices.raw;

            R[] yvals = (R[])elem;
            for (long i = 0; i < n; i++)
                yvals[converter.ToInt(cindices[i])] = x;
        }

        public void GenericPutSliceConstZeroExt1D<R, I, T>(T converter, Matrix indices, R x)
            where T : IIntConvertible<I>
        {
            long n = indices.numel;
            BeginWrite();
            indices.BeginRead();
            I[] cindices = (I[])indices.raw;

            R[] yvals = (R[])elem;
            for (long i = 0; i < n; i++)
            {
                int ind = converter.ToInt(cindices[i]);
                // Out-of-range offsets are ignored, leaving those elements unchanged.
                if (ind >= 0 && ind < numel)
                    yvals[ind] = x;
            }
        }

        public ComplexMatrix GenericGetSlice2D<R, I, T>(T converter, Matrix indices1, Matrix indices2)
            where T : IIntConvertible<I>
        {
            // The result is n x m, where n and m are the two index counts. Entry [i,j] reads row
            // indices1[i] and column indices2[j] at offset row*dim2+col, so every combination of
            // the two lists is taken. Rows {0,2} with column {1} of a 3x4 matrix read offsets 1
            // and 9.
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);

            BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            R[] yvals = new R[n * m];
            R[] avals = (R[])elem;

            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                    yvals[i * m + j] = avals[converter.ToInt(cindices1[i]) * dim2 + converter.ToInt(cindices2[j])];

            return new ComplexMatrix(yvals, new int[] { n, m });
        }

        public ComplexMatrix GenericGetSliceZeroExt2D<R, I, T>(T converter, Matrix indices1, Matrix indices2)
            where T : IIntConvertible<I>
        {
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);

            BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            R[] yvals = new R[n * m];
            R[] avals = (R[])elem;

            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                {
                    int ind1 = converter.ToInt(cindices1[i]);
                    int ind2 = converter.ToInt(cindices2[j]);
                    // Each index is checked against its own dimension, and any pair outside the
                    // 2-D bounds yields default(R).
                    yvals[i * m + j] = (ind1 >= 0 && ind2 >= 0 && ind1 < dim1 && ind2 < dim2) ? avals[ind1 * dim2 + ind2] : default(R);
                }

            return new ComplexMatrix(yvals, new int[] { n, m });
        }

        public void GenericPutSlice2D<R, I, T>(T converter, Matrix indices1, Matrix indices2, ComplexMatrix x)
            where T : IIntConvertible<I>
        {
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);

            BeginWrite();
            x.BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            // x is read as an n x m block in row-major order, and x[i*m+j] goes to position
            // [indices1[i], indices2[j]].
            R[] xvals = (R[])x.raw;
            R[] yvals = (R[])elem;

            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                    yvals[converter.ToInt(cindices1[i]) * dim2 + converter.ToInt(cindices2[j])] = xvals[i * m + j];
        }

        public void GenericPutSliceZeroExt2D<R, I, T>(T converter, Matrix indices1, Matrix indices2, ComplexMatrix x)
            where T : IIntConvertible<I>
        {
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);

            BeginWrite();
            x.BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            R[] xvals = (R[])x.elem;
            R[] yvals = (R[])elem;

            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                {
                    int ind1 = converter.ToInt(cindices1[i]);
                    int ind2 = converter.ToInt(cindices2[j]);
                    // Out-of-range pairs are skipped, so the target element keeps its old value.
                    if (ind1 >= 0 && ind2 >= 0 && ind1 < dim1 && ind2 < dim2)
                        yvals[ind1 * dim2 + ind2] = xvals[i * m + j];
                }
        }

        public void GenericPutSliceConst2D<R, I, T>(T converter, Matrix indices1, Matrix indices2, R x)
            where T : IIntConvertible<I>
        {
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);

            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            R[] yvals = (R[])elem;

            // Every (row, column) combination of the two index lists receives x.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                    yvals[converter.ToInt(cindices1[i]) * dim2 + converter.ToInt(cindices2[j])] = x;
        }

        public void GenericPutSliceConstZeroExt2D<R, I, T>(T converter, Matrix indices1, Matrix indices2, R x)
            where T : IIntConvertible<I>
        {
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);

            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            R[] yvals = (R[])elem;

            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                {
                    int ind1 = converter.ToInt(cindices1[i]);
                    int ind2 = converter.ToInt(cindices2[j]);
                    // Only combinations inside dim1 x dim2 are written; the others are ignored.
                    if (ind1 >= 0 && ind2 >= 0 && ind1 < dim1 && ind2 < dim2)
                        yvals[ind1 * dim2 + ind2] = x;
                }
        }

        public ComplexMatrix GenericGetSlice3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3)
            where T : IIntConvertible<I>
        {
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);
            int p = Math2.LongToInt(indices3.numel);

            BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            I[] cindices3 = (I[])indices3.raw;
            R[] yvals = new R[n * m * p];
            R[] avals = (R[])elem;

            // The result is n x m x p. Entry (i,j,k) reads offset (r*dim2 + c)*dim3 + s, with r =
            // indices1[i], c = indices2[j] and s = indices3[k]. For dims {2,3,4}, (r,c,s) =
            // (1,2,3) is offset 23.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                    for (int k = 0; k < p; k++)
                        yvals[(i * m + j) * p + k] = avals[(converter.ToInt(cindices1[i]) * dim2 + converter.ToInt(cindices2[j])) * dim3 + converter.ToInt(cindices3[k])];

            return new ComplexMatrix(yvals, new int[] { n, m, p });

        }

        public ComplexMatrix GenericGetSliceZeroExt3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3)
            where T : IIntConvertible<I>
        {
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);
            int p = Math2.LongToInt(indices3.numel);

            BeginRead();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            I[] cindices3 = (I[])indices3.raw;
            R[] yvals = new R[n * m * p];
            R[] avals = (R[])elem;

            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                    for (int k = 0; k < p; k++)
                    {
                        int ind1 = converter.ToInt(cindices1[i]);
                        int ind2 = converter.ToInt(cindices2[j]);
                        int ind3 = converter.ToInt(cindices3[k]);
                        // If any coordinate lies outside its own dimension, the position gets
                        // default(R).
                        yvals[(i * m + j) * p + k] = (ind1 >= 0 && ind2 >= 0 && ind3 >= 0 && ind1 < dim1 && ind2 < dim2 && ind3 < dim3) ? avals[(ind1 * dim2 + ind2) * dim3 + ind3] : default(R);
                    }

            return new ComplexMatrix(yvals, new int[] { n, m, p });
        }

        public void GenericPutSlice3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3, ComplexMatrix x)
            where T : IIntConvertible<I>
        {
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);
            int p = Math2.LongToInt(indices3.numel);

            // x is synced for reading before this matrix is prepared for writing. x[(i*m+j)*p+k]
            // goes to the position picked by the three index lists.
            x.BeginRead();
            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            I[] cindices3 = (I[])indices3.raw;
            R[] xvals = (R[])x.elem;
            R[] yvals = (R[])elem;

            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                    for (int k = 0; k < p; k++)
                        yvals[(converter.ToInt(cindices1[i]) * dim2 + converter.ToInt(cindices2[j])) * dim3 + converter.ToInt(cindices3[k])] = xvals[(i * m + j) * p + k];
        }

        public void GenericPutSliceZeroExt3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3, ComplexMatrix x)
            where T : IIntConvertible<I>
        {
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);
            int p = Math2.LongToInt(indices3.numel);

            x.BeginRead();
            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            I[] cindices3 = (I[])indices3.raw;
            R[] xvals = (R[])x.elem;
            R[] yvals = (R[])elem;

            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                    for (int k = 0; k < p; k++)
                    {
                        int ind1 = converter.ToInt(cindices1[i]);
                        int ind2 = converter.ToInt(cindices2[j]);
                        int ind3 = converter.ToInt(cindices3[k]);
                        // Positions with any coordinate out of range are skipped.
                        if (ind1 >= 0 && ind2 >= 0 && ind3 >= 0 && ind1 < dim1 && ind2 < dim2 && ind3 < dim3)
                            yvals[(ind1 * dim2 + ind2) * dim3 + ind3] = xvals[(i * m + j) * p + k];
                    }

        }

        public void GenericPutSliceConst3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3, R x)
            where T : IIntConvertible<I>
        {
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);
            int p = Math2.LongToInt(indices3.numel);

            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            I[] cindices3 = (I[])indices3.raw;
            R[] yvals = (R[])elem;

            // Every triple of indices from the three lists receives x.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                    for (int k = 0; k < p; k++)
                        yvals[(converter.ToInt(cindices1[i]) * dim2 + converter.ToInt(cindices2[j])) * dim3 + converter.ToInt(cindices3[k])] = x;
        }

        public void GenericPutSliceConstZeroExt3D<R, I, T>(T converter, Matrix indices1, Matrix indices2, Matrix indices3, R x)
            where T : IIntConvertible<I>
        {
            int n = Math2.LongToInt(indices1.numel);
            int m = Math2.LongToInt(indices2.numel);
            int p = Math2.LongToInt(indices3.numel);

            BeginWrite();
            indices1.BeginRead();
            indices2.BeginRead();
            indices3.BeginRead();
            I[] cindices1 = (I[])indices1.raw;
            I[] cindices2 = (I[])indices2.raw;
            I[] cindices3 = (I[])indices3.raw;
            R[] yvals = (R[])elem;

            for (int i = 0; i < n; i++)
                for (int j = 0; j < m; j++)
                    for (int k = 0; k < p; k++)
                    {
                        int ind1 = converter.ToInt(cindices1[i]);
                        int ind2 = converter.ToInt(cindices2[j]);
                        int ind3 = converter.ToInt(cindices3[k]);
                        if (ind1 >= 0 && ind2 >= 0 && ind3 >= 0 && ind1 < dim1 && ind2 < dim2 && ind3 < dim3)
                            yvals[(ind1 * dim2 + ind2) * dim3 + ind3] = x;
                    }
        }

        /// <summary>
        /// Slice selection from a multiple index vectors
        /// </summary>
        /// <typeparam name="R"></typeparam>
        /// <typeparam name="I"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="converter"></param>
        /// <param name="indices">Indices</param>
        /// <returns></returns>
        public ComplexMatrix GenericGetSliceND<R, I, T>(T converter, Matrix[] indices)
            where T : IIntConvertible<I>
        {
            // The output shape is the list of index counts, cnt[d] = numel of indices[d]. The
            // result wraps vals directly, so filling vals after y is constructed fills y.
            int[] cnt = new int[indices.Length];
            for (int d = 0; d < indices.Length; d++)
                cnt[d] = Math2.LongToInt(indices[d].numel);

            BeginRead();
            I[][] nindex = new I[indices.Length][];
            for (int d = 0; d < indices.Length; d++)
            {
                indices[d].BeginRead();
                nindex[d] = (I[])indices[d].raw;
            }
            R[] vals = new R[CoreUtils.Prod(cnt)];
            R[] selfvals = (R[])elem;

            ComplexMatrix y = new ComplexMatrix(vals, cnt);
            // ind walks the output positions and indUnderly holds the mapped source coordinates.
            // Both come from CreateIndex and have numdims entries, so only the first numdims index
            // matrices are read.
            int[] ind = CreateIndex();
            int[] indUnderly = CreateIndex();
            // On a freshly built matrix, whose mirror is still null, BeginWrite has no effect.
            y.BeginWrite();

            for (int k = 0; k < vals.Length; k++)
            {
                // Source coordinate d is indices[d][ind[d]]. With index lists {1,0} and {2} on a
                // 2x3 matrix, output (0,0) reads source [1,2] and output (1,0) reads source [0,2].
                for (int d = 0; d < indUnderly.Length; d++)
                    indUnderly[d] = converter.ToInt(nindex[d][ind[d]]);
                vals[k] = selfvals[LinearizeIndex(indUnderly)];

                // The static NextIndex advances ind like an odometer over cnt, moving the last
                // coordinate first.
                NextIndex(ind, cnt);
            }

            return y;
        }

        public ComplexMatrix GenericGetSliceZeroExtND<R, I, T>(T converter, Matrix[] indices)
            where T : IIntConvertible<I>
        {
            int[] cnt = new int[indices.Length];
            for (int d = 0; d < indices.Length; d++)
                cnt[d] = Math2.LongToInt(indices[d].numel);

            BeginRead();
            I[][] nindex = new I[indices.Length][];
            for (int d = 0; d < indices.Length; d++)
            {
                indices[d].BeginRead();
                nindex[d] = (I[])indices[d].raw;
            }
            R[] vals = new R[CoreUtils.Prod(cnt)];
            R[] selfvals = (R[])elem;

            ComplexMatrix y = new ComplexMatrix(vals, cnt);
            int[] ind = CreateIndex();
            int[] indUnderly = CreateIndex();
            y.BeginWrite();

            for (int k = 0; k < vals.Length; k++)
            {
                bool availInd = true;
                // The check stops at the first coordinate outside [0, dims[d]). That position gets
                // default(R), and its remaining coordinates are not computed.
                for (int d = 0; d < indUnderly.Length && availInd; d++)
                    availInd = (indUnderly[d] = converter.ToInt(nindex[d][ind[d]])) >= 0
                               && indUnderly[d] < dims[d];
                vals[k] = availInd ? selfvals[LinearizeIndex(indUnderly)] : default(R);

                NextIndex(ind, cnt);
            }

            return y;
        }

        public void GenericPutSliceND<R, I, T>(T converter, Matrix[] indices, ComplexMatrix x)
            where T : IIntConvertible<I>
        {
            int[] cnt = new int[indices.Length];
            for (int d = 0; d < indices.Length; d++)
                cnt[d] = Math2.LongToInt(indices[d].numel);

            x.BeginRead();
            BeginWrite();

            I[][] nindex = new I[indices.Length][];
            for (int d = 0; d < indices.Length; d++)
            {
                indices[d].BeginRead();
                nindex[d] = (I[])indices[d].raw;
            }

            R[] vals = (R[])x.raw;
            R[] selfvals = (R[])elem;

            // Here ind and indUnderly are sized by the number of index matrices, and
            // LinearizeIndex requires that count to equal numdims (or both to be 1). The loop runs
            // over x's elements, so x's element count should equal the product of the index
            // counts; with repeated positions the last value written wins.
            int[] ind = new int[indices.Length];
            int[] indUnderly = new int[indices.Length];
            for (int k = 0; k < vals.Length; k++)
            {
                for (int d = 0; d < indUnderly.Length; d++)
                    indUnderly[d] = converter.ToInt(nindex[d][ind[d]]);
                selfvals[LinearizeIndex(indUnderly)] = vals[k];

                NextIndex(ind, cnt);
            }
        }

        public void GenericPutSliceZeroExtND<R, I, T>(T converter, Matrix[] indices, ComplexMatrix x)
            where T : IIntConvertible<I>
        {
            int[] cnt = new int[indices.Length];
            for (int d = 0; d < indices.Length; d++)
                cnt[d] = Math2.LongToInt(indices[d].numel);

            x.BeginRead();
            BeginWrite();

            I[][] nindex = new I[indices.Length][];
            for (int d = 0; d < indices.Length; d++)
            {
                indices[d].BeginRead();
                nindex[d] = (I[])indices[d].raw;
            }

            R[] vals = (R[])x.raw;
            R[] selfvals = (R[])elem;

            int[] ind = new int[indices.Length];
            int[] indUnderly = new int[indices.Length];
            for (int k = 0; k < vals.Length; k++)
            {
                // A position with any coordinate out of range is skipped, and the x value meant
                // for it is not written anywhere.
                bool availInd = true;
                for (int d = 0; d < indUnderly.Length && availInd; d++)
                    availInd = (indUnderly[d] = converter.ToInt(nindex[d][ind[d]])) >= 0
                               && indUnderly[d] < dims[d];
                if(availInd)
                    selfvals[LinearizeIndex(indUnderly)] = vals[k];

                NextIndex(ind, cnt);
            }
        }

        public void GenericPutSliceConstND<R, I, T>(T converter, Matrix[] indices, R x)
            where T : IIntConvertible<I>
        {
            int[] cnt = new int[indices.Length];
            for (int d = 0; d < indices.Length; d++)
                cnt[d] = Math2.LongToInt(indices[d].numel);

            BeginWrite();

            I[][] nindex = new I[indices.Length][];
            for (int d = 0; d < indices.Length; d++)
            {
                indices[d].BeginRead();
                nindex[d] = (I[])indices[d].raw;
            }

            // With no x array to size the loop, the count is the product of the index counts;
            // every combination of indices receives x.
            R[] selfvals = (R[])elem;

            int nd = CoreUtils.CountDims(cnt);
            int _numel = CoreUtils.Prod(cnt);

            int[] ind = new int[indices.Length];
            int[] indUnderly = new int[indices.Length];
            for (int k = 0; k < _numel; k++)
            {
                for (int d = 0; d < indUnderly.Length; d++)
                    indUnderly[d] = converter.ToInt(nindex[d][ind[d]]);
                selfvals[LinearizeIndex(indUnderly)] = x;

                NextIndex(ind, cnt);
            }
        }

        /// <summary>
        /// Odometer increment: the last coordinate moves first, wraps to 0 at its count and carries
        /// into the previous one. With cnt {2,3}, {0,2} becomes {1,0} and {1,2} wraps to {0,0}.
        /// Unlike the instance NextIndex, no carry count is returned.
        /// </summary>
        private static void NextIndex(int[] index, int[] cnt)
        {
            for (int k = index.Length - 1; k >= 0; k--)
            {
                index[k]++;
                if (index[k] >= cnt[k])
                    index[k] = 0;
                else break;
            }
        }

        public void GenericPutSliceConstZeroExtND<R, I, T>(T converter, Matrix[] indices, R x)
            where T : IIntConvertible<I>
        {
            int[] cnt = new int[indices.Length];
            for (int d = 0; d < indices.Length; d++)
                cnt[d] = Math2.LongToInt(indices[d].numel);

            BeginWrite();

            I[][] nindex = new I[indices.Length][];
            for (int d = 0; d < indices.Length; d++)
            {
                indices[d].BeginRead();
                nindex[d] = (I[])indices[d].raw;
            }

            R[] selfvals = (R[])elem;

            int nd = CoreUtils.CountDims(cnt);
            int _numel = CoreUtils.Prod(cnt);

            // Sized by indices.Length, as in the non-extended version.
            int[] ind = new int[indices.Length];
            int[] indUnderly = new int[indices.Length];
            // Combinations with a coordinate out of range are skipped, leaving those elements
            // unchanged.
            for (int k = 0; k < _numel; k++)
            {
                bool availInd = true;
                for (int d = 0; d < indUnderly.Length && availInd; d++)
                    availInd = (indUnderly[d] = converter.ToInt(nindex[d][ind[d]])) >= 0
                               && indUnderly[d] < dims[d];
                if(availInd)
                    selfvals[LinearizeIndex(indUnderly)] = x;

                NextIndex(ind, cnt);
            }
        }

        /// <summary>
        /// Extracts the slice of values given by a set of index matrices
        /// </summary>
        /// <param name="indices">Index matrices</param>
        /// <param name="boundExt">Boundary extension mode</param>
        /// <returns></returns>
        public ComplexMatrix GetSlice(Matrix indices, BoundaryExtensionModes boundExt)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                // GenericTypes.Get returns a converter object for the index matrix's element type.
                // Its runtime type becomes T, indices.elemType becomes I, and this matrix's
                // element type becomes R. The boundary mode only decides which kernel name is
                // instantiated.
                object inputType = GenericTypes.Get(indices.elemTypeId, indices.elemType);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), boundExt == BoundaryExtensionModes.Default ? "GenericGetSlice1D" : "GenericGetSliceZeroExt1D", new Type[] { elemType, indices.elemType, inputType.GetType() });
                return (ComplexMatrix)method(this, new object[] { inputType, indices });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)indices.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cvector_slice_get"); }
        }
        /// <summary>
        /// Extracts the slice of values given by a set of index matrices
        /// </summary>
        /// <param name="indices1">Index matrix along the first index</param>
        /// <param name="indices2">Index matrix along the second index</param>
        /// <param name="boundExt">Boundary extension mode</param>
        /// <returns></returns>
        public ComplexMatrix GetSlice(Matrix indices1, Matrix indices2, BoundaryExtensionModes boundExt)
        {
            // Both index matrices are read with one converter, so their element types must match.
            if (indices1.elemTypeId != indices2.elemTypeId)
                throw new NotSupportedException("Index matrices should all be of the same type!");

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object inputType = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), boundExt == BoundaryExtensionModes.Default ? "GenericGetSlice2D" : "GenericGetSliceZeroExt2D", new Type[] { elemType, indices1.elemType, inputType.GetType() });
                return (ComplexMatrix)method(this, new object[] { inputType, indices1, indices2 });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cmatrix_slice_get"); }
        }
        /// <summary>
        /// Extracts the slice of values given by a set of index matrices
        /// </summary>
        /// <param name="indices1">Index matrix along the first index</param>
        /// <param name="indices2">Index matrix along the second index</param>
        /// <param name="indices3">Index matrix along the third index</param>
        /// <param name="boundExt">Boundary extension mode</param>
        /// <returns></returns>
        public ComplexMatrix GetSlice(Matrix indices1, Matrix indices2, Matrix indices3, BoundaryExtensionModes boundExt)
        {
            // All three index matrices share one converter, so their element types must match.
            if (indices1.elemTypeId != indices2.elemTypeId || indices1.elemTypeId != indices3.elemTypeId)
                throw new NotSupportedException("Index matrices should all be of the same type!");

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object inputType = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), boundExt == BoundaryExtensionModes.Default ? "GenericGetSlice3D" : "GenericGetSliceZeroExt3D", new Type[] { elemType, indices1.elemType, inputType.GetType() });
                return (ComplexMatrix)method(this, new object[] { inputType, indices1, indices2, indices3 });
            }
            finally { if (__profiler != null) { __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, (int)indices3.numel, 1, 1, 1 }, "$CORELIB_CPU", "ccube_slice_get"); } }
        }
        /// <summary>
        /// Extracts the slice of values given by a set of index matrices
        /// </summary>
        /// <param name="indices">Index matrices</param>
        /// <param name="boundExt">Boundary extension mode</param>
        /// <returns></returns>
        public ComplexMatrix GetSlice(Matrix[] indices, BoundaryExtensionModes boundExt)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object inputType = GenericTypes.Get(indices[0].elemTypeId, indices[0].elemType);
                // The N-D kernels read every index matrix with one converter built from the
                // element type of indices[0].
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(this.GetType(), boundExt == BoundaryExtensionModes.Default ? "GenericGetSliceND" : "GenericGetSliceZeroExtND", new Type[] { elemType, indices[0].elemType, inputType.GetType() });
                return (ComplexMatrix)method(this, new object[] { inputType, indices });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices[0].numel, (int)indices[1].numel, CoreUtils.Prod(CoreUtils.Map(indices.Subarray(2, indices.Length - 2), ind => (int)ind.numel)), 1, 1, 1 }, "$CORELIB_CPU", "ccube" + indices.Length.ToString() + "_slice_get"); }
        }

        /// <summary>
        /// Inserts values in selected positions given by a set of index matrices
        /// </summary>
        /// <param name="indices">Index matrices</param>
        /// <param name="x">Values</param>
        /// <param name="boundExt">Boundary extension mode</param>
        public void PutSlice(Matrix indices, ComplexMatrix x, BoundaryExtensionModes boundExt)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object inputType = GenericTypes.Get(indices.elemTypeId, indices.elemType);
                // Dispatch mirrors GetSlice; the kernel returns nothing, so the handler's result
                // is discarded.
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), boundExt == BoundaryExtensionModes.Default ? "GenericPutSlice1D" : "GenericPutSliceZeroExt1D", new Type[] { elemType, indices.elemType, inputType.GetType() });
                method(this, new object[] { inputType, indices, x });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)indices.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cvector_slice_put"); }
        }
        /// <summary>
        /// Inserts values in selected positions given by a set of index matrices
        /// </summary>
        /// <param name="indices1">Index matrix along the first dimension</param>
        /// <param name="indices2">Index matrix along the second dimension</param>
        /// <param name="x">Values</param>
        /// <param name="boundExt">Boundary extension mode</param>
        public void PutSlice(Matrix indices1, Matrix indices2, ComplexMatrix x, BoundaryExtensionModes boundExt)
        {
            if (indices1.elemTypeId != indices2.elemTypeId)
                throw new NotSupportedException("Index matrices should all be of the same type!");

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object inputType = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), boundExt == BoundaryExtensionModes.Default ? "GenericPutSlice2D" : "GenericPutSliceZeroExt2D", new Type[] { elemType, indices1.elemType, inputType.GetType() });
                method(this, new object[] { inputType, indices1, indices2, x });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cmatrix_slice_put"); }
        }

        /// <summary>
        /// Inserts values in selected positions given by a set of index matrices
        /// </summary>
        /// <param name="indices1">Index matrix along the first dimension</param>
        /// <param name="indices2">Index matrix along the second dimension</param>
        /// <param name="indices3">Index matrix along the third dimension</param>
        /// <param name="x">Values</param>
        /// <param name="boundExt">Boundary extension mode</param>
        public void PutSlice(Matrix indices1, Matrix indices2, Matrix indices3, ComplexMatrix x, BoundaryExtensionModes boundExt)
        {
            if (indices1.elemTypeId != indices2.elemTypeId || indices1.elemTypeId != indices3.elemTypeId)
                throw new NotSupportedException("Index matrices should all be of the same type!");

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object inputType = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), boundExt == BoundaryExtensionModes.Default ? "GenericPutSlice3D" : "GenericPutSliceZeroExt3D", new Type[] { elemType, indices1.elemType, inputType.GetType() });
                method(this, new object[] { inputType, indices1, indices2, indices3, x });
            }
            finally { if (__profiler != null) { __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, (int)indices3.numel, 1, 1, 1 }, "$CORELIB_CPU", "ccube_slice_put"); } }
        }

        /// <summary>
        /// Inserts values in selected positions given by a set of index matrices
        /// </summary>
        /// <param name="indices">Index matrices</param>
        /// <param name="x">Values</param>
        /// <param name="boundExt">Boundary extension mode</param>
        public void PutSlice(Matrix[] indices, ComplexMatrix x, BoundaryExtensionModes boundExt)
        {
            // Validation before dispatch: each index must be a 1-D vector, all indices must share
            // an element type so that one converter fits, and there must be at least numdims of
            // them.
            if (indices.Any(ind => ind.numdims != 1))
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");

            if (indices.Any(ind => ind.elemTypeId != indices[0].elemTypeId))
                throw new InvalidOperationException("Indices should be of the same type!");
            if(indices.Length < numdims)
                throw new InvalidOperationException("The number of indices should be at least " + numdims + "!");

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object inputType = GenericTypes.Get(indices[0].elemTypeId, indices[0].elemType);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), boundExt == BoundaryExtensionModes.Default ? "GenericPutSliceND" : "GenericPutSliceZeroExtND", new Type[] { elemType, indices[0].elemType, inputType.GetType() });
                method(this, new object[] { inputType, indices, x });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices[0].numel, (int)indices[1].numel, CoreUtils.Prod(CoreUtils.Map(indices.Subarray(2, indices.Length - 2), ind => (int)ind.numel)), 1, 1, 1 }, "$CORELIB_CPU", "ccube" + indices.Length.ToString() + "_slice_put"); }
        }

        /// <summary>
        /// Inserts a given value in positions specified by an index matrix
        /// </summary>
        /// <param name="indices">Index matrix</param>
        /// <param name="x">Value</param>
        /// <param name="boundExt">Boundary extension mode</param>
        public void PutSliceConstant(Matrix indices, Complex x, BoundaryExtensionModes boundExt)
        {
            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object inputType = GenericTypes.Get(indices.elemTypeId, indices.elemType);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), boundExt == BoundaryExtensionModes.Default ? "GenericPutSliceConst1D" : "GenericPutSliceConstZeroExt1D", new Type[] { elemType, indices.elemType, inputType.GetType() });
                // For single precision the value is boxed as FltComplex, so that it matches the
                // kernel's R parameter.
                method(this, new object[] { inputType, indices, this.is_singleprec_cplx_mtx ? (object)(FltComplex)x : (object)x });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { 1, (int)indices.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cvector_slice_put_const"); }
        }
        /// <summary>
        /// Inserts a given value in positions specified by two index matrices
        /// </summary>
        /// <param name="indices1">Index matrix along the first dimension</param>
        /// <param name="indices2">Index matrix along the second dimension</param>
        /// <param name="x">Value</param>
        /// <param name="boundExt">Boundary extension mode</param>
        public void PutSliceConstant(Matrix indices1, Matrix indices2, Complex x, BoundaryExtensionModes boundExt)
        {
            if (indices1.elemTypeId != indices2.elemTypeId)
                throw new NotSupportedException("Index matrices should all be of the same type!");

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object inputType = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), boundExt == BoundaryExtensionModes.Default ? "GenericPutSliceConst2D" : "GenericPutSliceConstZeroExt2D", new Type[] { elemType, indices1.elemType, inputType.GetType() });
                // The same precision-dependent boxing as the 1-D overload, for the two-list
                // kernel.
                method(this, new object[] { inputType, indices1, indices2, this.is_singleprec_cplx_mtx ? (object)(FltComplex)x : (object)x });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, 1, 1, 1, 1 }, "$CORELIB_CPU", "cmatrix_slice_put_const"); }
        }
        /// <summary>
        /// Inserts a given value in positions specified by three index matrices
        /// </summary>
        /// <param name="indices1">Index matrix along the first dimension</param>
        /// <param name="indices2">Index matrix along the second dimension</param>
        /// <param name="indices3">Index matrix along the third dimension</param>
        /// <param name="x">Value</param>
        /// <param name="boundExt">Boundary extension mode</param>
        public void PutSliceConstant(Matrix indices1, Matrix indices2, Matrix indices3, Complex x, BoundaryExtensionModes boundExt)
        {
            if (indices1.elemTypeId != indices2.elemTypeId || indices1.elemTypeId != indices3.elemTypeId)
                throw new NotSupportedException("Index matrices should all be of the same type!");

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object inputType = GenericTypes.Get(indices1.elemTypeId, indices1.elemType);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), boundExt == BoundaryExtensionModes.Default ? "GenericPutSliceConst3D" : "GenericPutSliceConstZeroExt3D", new Type[] { elemType, indices1.elemType, inputType.GetType() });
                method(this, new object[] { inputType, indices1, indices2, indices3, this.is_singleprec_cplx_mtx ? (object)(FltComplex)x : (object)x });
            }
            finally { if (__profiler != null) { __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices1.numel, (int)indices2.numel, (int)indices3.numel, 1, 1, 1 }, "$CORELIB_CPU", "ccube_slice_put_const"); } }
        }
        /// <summary>
        /// Inserts a given value in positions specified by a set of index matrices
        /// </summary>
        /// <param name="indices">Index matrices</param>
        /// <param name="x">Value</param>
        /// <param name="boundExt">Boundary extension mode</param>
        public void PutSliceConstant(Matrix[] indices, Complex x, BoundaryExtensionModes boundExt)
        {
            if (indices.Any(ind => ind.numdims != 1))
                throw new InvalidOperationException("Index arguments should be a 1-D vector!");

            if (indices.Any(ind => ind.elemTypeId != indices[0].elemTypeId))
                throw new InvalidOperationException("Indices should be of the same type!");
            if (indices.Length < numdims)
                throw new InvalidOperationException("The number of indices should be at least " + numdims + "!");

            int __profId = 0; var __profiler = CpuMgr.Profiler; if (__profiler != null) __profiler.CpuProfilingStart(out __profId);
            try
            {
                object inputType = GenericTypes.Get(indices[0].elemTypeId, indices[0].elemType);
                FastInvokeHandler method = FastMethodInvoker.InstantiateGenericMethod(typeof(ComplexMatrix), boundExt == BoundaryExtensionModes.Default ? "GenericPutSliceConstND" : "GenericPutSliceConstZeroExtND", new Type[] { elemType, indices[0].elemType, inputType.GetType() });
                // The same precision-dependent boxing, passed to the N-D constant kernels.
                method(this, new object[] { inputType, indices, this.is_singleprec_cplx_mtx ? (object)(FltComplex)x : (object)x });
            }
            finally { if (__profiler != null) __profiler.CpuProfilingEndKernelLaunch(__profId, Profiler.CPUCommandTypes.KernelLaunch, 1, new int[] { (int)indices[0].numel, (int)indices[1].numel, CoreUtils.Prod(CoreUtils.Map(indices.Subarray(2, indices.Length - 2), ind => (int)ind.numel)), 1, 1, 1 }, "$CORELIB_CPU", "ccube" + indices.Length.ToString() + "_slice_put_const"); }
        }

        /// <summary>
        /// Determines whether this value complies to a given type specification.
        /// </summary>
        /// <param name="typeInfo"></param>
        /// <returns></returns>
        public bool CompliesWithTypeSpec(QTypeInfo typeInfo)
        {
            // A void spec matches anything; otherwise only complex-matrix and cell-matrix specs
            // can match.
            if (typeInfo.typeSpec == QValue.Types.QVT_VOID) return true;
            if (typeInfo.typeSpec != QValue.Types.QVT_COMPLEXMATRIX && typeInfo.typeSpec != QValue.Types.QVT_CELLMATRIX) return false;

            // Too many dimensions fail unless the spec fixes an element count, in which case numel
            // must equal that count exactly.
            if (numdims > typeInfo.max_dims && !typeInfo.typeLength.HasValue) return false;
            if (typeInfo.typeLength.HasValue && numel != typeInfo.typeLength.Value) return false;
            // For non-empty data and specs with two or more dimensions, every size the spec can
            // infer must equal length(d). Dimensions beyond dims report 1 through length.
            if (typeInfo.max_dims > 1 && numel > 0)
                for (int d = 0; d < typeInfo.max_dims; d++)
                {
                    int sz;
                    if (typeInfo.TryInferMatrixSizeAlongDim(d, out sz) && sz != this.length(d))
                        return false;
                }
            // Cell-matrix specs also compare the full inferred type info and accept any result
            // better than SizeMismatch.
            if (typeInfo.typeSpec == QValue.Types.QVT_CELLMATRIX)
                return this.GetTypeInfo().CompareToSpecification(typeInfo) < TypeComparisonResult.SizeMismatch;
            return true;
        }

        /// <summary>
        /// Implicit conversion to QValue.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public static implicit operator QValue(ComplexMatrix x)
        {
            // Tags this instance as QVT_COMPLEXMATRIX inside a QValue.
            return new QValue(QValue.Types.QVT_COMPLEXMATRIX, x);
        }

        /// <summary>
        /// Determines type info corresponding to this instance of a value
        /// </summary>
        /// <returns></returns>
        public QTypeInfo GetTypeInfo()
        {
            // Small matrices carry their size in the type. Up to 64 elements, a 1-D matrix records
            // its length in typeLength, and a multi-dimensional one records its first numdims
            // sizes in fixedMatrixSize; larger matrices leave both null.
            int? inferredScalarSize = null;
            int[] fixedMatrixSize = null;
            if (numdims == 1 && numel <= 64)
                inferredScalarSize = (int)numel;
            else if (numel <= 64)
                fixedMatrixSize = dims.Take(numdims).ToArray();

            // Bit i of sizeFlags is set for each dimension larger than 1, so dims {1,5,1} give the
            // value 2 and {3,4,1} give 3.
            QTypeInfo.SizeFlags sizeFlags = QTypeInfo.SizeFlags.None;
            for (int i = 0; i < dims.Length; i++)
                if (dims[i] > 1)
                    sizeFlags |= (QTypeInfo.SizeFlags)(1 << i);

            return new QTypeInfo(QValue.Types.QVT_COMPLEXMATRIX, numdims) { typeLength = inferredScalarSize, fixedMatrixSize = fixedMatrixSize, sizeFlags = sizeFlags };
        }

        /// <summary>
        /// Returns a string that represents the type name corresponding to this value
        /// </summary>
        /// <returns></returns>
        public string GetTypeName()
        {
            StringBuilder sb = new StringBuilder();
            QTypeInfo ti = GetTypeInfo();
            sb.Append(ti.ToString());
            // A size suffix is added only when the type info carries no size, that is above 64
            // elements. A 1-D matrix gets (numel), and others get the comma-joined dims; a 20x20
            // matrix prints (20,20,1) because dims holds three entries.
            if (!ti.typeLength.HasValue && ti.fixedMatrixSize == null)
            {
                if (numdims == 1)
                    sb.AppendFormat("({0})", numel);
                else sb.AppendFormat("({0})", String.Join(",", dims));
            }

            return sb.ToString();
        }

        public int[] GetNonSingletonDims()
        {
            return CoreUtils.GetNonSingletonDims(this.dims);
        }

        /* Misc */
        protected int[] CreateIndex()
        {
            // Zero-based multi-index with one entry per counted dimension, pointing at the first
            // element.
            return new int[this.numdims];
        }
        protected int NextIndex(int[] index)
        {
            // Returns how many dimensions wrapped, which the printer uses to close and reopen
            // brackets. A 1-D matrix counts up to numel and reports a carry of 1 when it wraps.
            // Otherwise the last coordinate moves first: for dims {2,3}, {0,2} becomes {1,0} with
            // carry 1, and {1,2} becomes {0,0} with carry 2.
            int carry = 0;
            if (this.numdims == 1)
            {
                if ((++index[0]) >= this.numel)
                {
                    index[0] = 0;
                    carry = 1;
                }
            }
            else
            {
                for (int i = index.Length - 1; i >= 0; i--)
                {
                    if ((++index[i]) >= this.dims[i])
                    {
                        carry++;
                        index[i] = 0;
                    }
                    else break;
                }
            }
            return carry;
        }


        /* String conversion */
        void ISafeStringConvertible.PrintToStringBuilder(StringBuilder sb, int characterLimit, bool nicelyOrganized, bool copyToSystemMem, HashSet<ISafeStringConvertible> printedObjects)
        {
            // The nicely organized form allows larger outputs. An empty matrix prints [], and
            // anything above the limit prints only the description from CoreUtils.GetDescription.
            int numelLimit = nicelyOrganized ? 8192 : 256;
            if (numel == 0)
            {
                sb.Append("[]");
                return;
            }
            if (numel > numelLimit)
            {
                sb.Append(CoreUtils.GetDescription(this.GetTypeInfo(), this.dims, numdims, false));
                return;
            }

            // A 1-D matrix laid out along the first dimension, such as dims {4,1,1}, is shown as a
            // column, with each element in its own brackets.
            bool isVector = numdims == 1 && dim1 > 1 && dim2 == 1;

            // BeginRead makes sure that values changed in unmanaged memory are the ones printed.
            BeginRead();
            CoreUtils.IMatrixFormatter fmt;
            if (nicelyOrganized && numdims > 1)
                fmt = new CoreUtils.NicelyOrganizedFormatter(sb, numdims, this.dims, new char[] { '[', ']' }, characterLimit);
            else fmt = new CoreUtils.DefaultMatrixFormatter(sb, new char[] { '[', ']' });

            // One BeginDim per dimension opens the nesting before the first element.
            int[] index = CreateIndex();
            for (int d = 0; d < numdims; d++)
                fmt.BeginDim();

            for (int i = 0; i < numel; i++)
            {
                if (isVector)
                {
                    fmt.NextElem("[" + this[index].ToString() + "]");
                }
                else fmt.NextElem(this[index].ToString());

                // carry tells how many dimension levels the last step completed. Those levels are
                // closed, a separator is written, and the same number are reopened, so in a 2x3
                // matrix the step from [0,2] to [1,0] closes and reopens one level. Printing stops
                // with an ellipsis once the builder grows past characterLimit.
                int carry = NextIndex(index);
                if (i < numel - 1)
                {
                    for (int j = 0; j < carry; j++) fmt.EndDim();
                    fmt.Separator();
                    for (int j = 0; j < carry; j++) fmt.BeginDim();
                    if (sb.Length > characterLimit)
                    {
                        fmt.Ellipsis();
                        break;
                    }
                }
            }

            // Closes every dimension opened at the start, including after an ellipsis break.
            for (int d = 0; d < numdims; d++)
                fmt.EndDim();
        }
        public override string ToString()
        {
            // Uses the nicely organized layout with a 1024-character limit.
            StringBuilder sb = new StringBuilder();
            (this as ISafeStringConvertible).PrintToStringBuilder(sb, /*maxStringLengthFromConfig*/1024, /*nicelyOrganized*/true, /*copyToSystemMem*/true, null);
            return sb.ToString();
        }

        /// <summary>
        /// Detailed info, for debugging purposes
        /// </summary>
        /// <returns></returns>
        public virtual string DebugInfoToString(bool decRef)
        {
            // With decRef true the reported count is one lower, so a count of 2 is shown as 1.
            return String.Format("ref count: {0}", decRef ? this.ref_count - 1 : this.ref_count);
        }

        /* Unmanaged memory handling */

        /// <summary>
        /// Pointer to the data in unmanaged memory
        /// </summary>
        public IntPtr unmanagedptr
        {
            get
            {
                // Valid only once a mirror exists. Until OnCpuPinnedStateChanged or
                // IFoundYouInUnmanagedMemoryAt creates one, unsafeArray is null and reading this
                // property throws NullReferenceException.
                return unsafeArray.Pointer;
            }
        }

        CpuMemFlags IPinnableObject.MemFlags
        {
            get
            {
                // The data is reported as present in both managed and unmanaged memory, with
                // Pinned and Dirty added from the mirror's state. A disposed object reports
                // Disposed alone, which replaces all other flags.
                CpuMemFlags flags = CpuMemFlags.InManagedMemory | CpuMemFlags.InUnmanagedMemory;
                if (unsafeArray != null)
                {
                    if (unsafeArray.IsPinned)
                        flags |= CpuMemFlags.Pinned;
                    if (unsafeArray.IsDirty)
                        flags |= CpuMemFlags.Dirty;
                }
                if (IsDisposed)
                    flags = CpuMemFlags.Disposed;
                return flags;
            }
        }

        void IPinnableObject.SetDirtyInUnmanagedMemory()
        {
            // Marks the mirror as holding newer data, so the next BeginRead, BeginWrite or
            // TransferToManagedMemory copies it back into elem. Without a mirror the call does
            // nothing.
            if (unsafeArray != null)
                unsafeArray.IsDirty = true;
        }

        /// <summary>
        /// Copies the data from unmanaged memory to managed memory, if the unmanaged data is dirty.
        /// </summary>
        public virtual void TransferToManagedMemory()
        {
            // Copies only when the mirror is dirty and clears the flag afterwards, so repeated
            // calls do not copy again.
            if (unsafeArray != null && unsafeArray.IsDirty)
            {
                unsafeArray.Read(elem);
                unsafeArray.IsDirty = false;
            }
        }

        /// <summary>
        /// Copies the data from managed memory to unmanaged memory, if the unmanaged data needs to be updated.
        /// </summary>
        /// <param name="nocopy">If true, the unmanaged data is marked as up to date without copying</param>
        public virtual void TransferToUnmanagedMemory(bool nocopy)
        {
            // Writes only when NeedsUpdate is set. With nocopy true, the flag is cleared without
            // writing elem out.
            if (unsafeArray != null && unsafeArray.NeedsUpdate)
            {
                if (!nocopy)
                    unsafeArray.Write(elem);
                unsafeArray.NeedsUpdate = false;
            }
        }

        void IPinnableObject.IFoundYouInUnmanagedMemoryAt(IntPtr address)
        {
            // Adopts data already held at address in dynamic kernel memory: the count is set to 0
            // and the mirror wraps that address for numel elements. Dispose later checks
            // IsDynamicMemoryPointer to unregister such objects.
            ref_count = 0;
            unsafeArray = new DynKernelMemoryUnsafeArray(elemType, address, numel);
        }

        void IPinnableObject.OnCpuPinnedStateChanged(Queue<IPinnableObject> pinQ, bool pinned, ReadWriteModes readWriteMode)
        {
            // Nothing happens if the current Pinned flag already matches the requested state.
            // Before pinning, the read/write mode decides whether dirty unmanaged data is pulled
            // in and whether the mirror is marked for refresh.
            CpuMemFlags targetFlags = pinned ? CpuMemFlags.Pinned : CpuMemFlags.None;
            if (((this as IPinnableObject).MemFlags & CpuMemFlags.Pinned) == targetFlags)
                return;

            if (pinned)
            {
                if ((readWriteMode & ReadWriteModes.Read) != 0)
                    BeginRead();
                if ((readWriteMode & ReadWriteModes.Write) != 0)
                    BeginWrite();
            }

            // A mirror over elem is created lazily, on the first pin or unpin request that gets
            // past the check above.
            if (unsafeArray == null)
                unsafeArray = new ManagedUnsafeArray(elem, false);

            if (pinned)
                unsafeArray.Pin();
            else
                unsafeArray.Unpin();
        }
    }
}
