/*
 * Implements the built-in allocation functions and several reshaping and reference-count helpers
 * of the CoreLibrary. Most matrix allocators (zeros, ones, uninit, uninit_T, czeros, cuninit,
 * rand, randn, cell) pass their dimension arguments to alloc, which turns them into an int array
 * and calls a factory delegate on the current ComputationEngine. The shared-memory allocators
 * throw when run here, as their exception messages say they can only be called from kernel/device
 * functions. uninit_proto builds an uninitialized copy of a typed object, field by field, through
 * the recursive uninit_proto_helper. repmat and reshape read their target sizes through ParseDims;
 * ParseDimsCheckPosInfty is a variant that maps positive infinity to int.MinValue.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Quasar.Compiler;
using Quasar.Computations.Math;
using Quasar.TypeSystem;

namespace Quasar.Computations
{
    public static partial class CoreLibrary
    {
        #region "Shared memory allocators"

        /// <summary>
        /// Executing this method always throws; its attribute flags mark it as a shared memory
        /// allocation function, and the exception message restricts it to kernel/device functions.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "shared_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsAllocationFunction | BuiltInFunctionFlags.IsSharedMemoryAllocationFunction)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: shared_zeros

Allocates *zero-initialized* shared memory according to the dimensions x.
It is important to use the keyword 'syncthreads' because the zero-
initialization operation is distributed along all threads. The 'syncthreads'
keyword then ensures that all threads see a fully zero-initialized copy of y.

: function y = shared_zeros(x)
: syncthreads

Notes:
o The function <shared_zeros> can only be called from kernel/device functions.
o The amount of shared memory is restricted to about 32K. When the maximum
of shared memory is exceeded, an error will be generated.

See also:
<shared>

")]
        public static QValue shared_zeros(params QValue[] a)
        {
            throw new InvalidOperationException("The function 'shared_zeros' can only be called from within kernel/device functions!");
        }

        /// <summary>
        /// Hidden typed variant that forwards its arguments unchanged to shared, with the same
        /// attribute flags as the other shared allocators.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "generic_shared_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsAllocationFunction | BuiltInFunctionFlags.IsSharedMemoryAllocationFunction, hidden=true)]
        public static QValue shared_T(params QValue[] a)
        {
            return shared(a);
        }

        /// <summary>
        /// Hidden typed variant that forwards to shared_zeros, so a call here ends in the same
        /// InvalidOperationException.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "generic_shared_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsAllocationFunction | BuiltInFunctionFlags.IsSharedMemoryAllocationFunction, hidden=true)]
        public static QValue shared_zeros_T(params QValue[] a)
        {
            return shared_zeros(a);
        }


        /// <summary>
        /// Always throws when executed here; its exception message restricts it to kernel/device
        /// functions.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "czeros_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsAllocationFunction | BuiltInFunctionFlags.IsSharedMemoryAllocationFunction)]
        [System.ComponentModel.Description(@"Function: cshared

Allocates *uninitialized* complex-valued shared memory according to
the dimensions x.

: function y = cshared(x)
: function y = complex(shared(x))  % through reductions

Notes:
o The function <cshared> can only be called from kernel/device functions.
o The amount of shared memory is restricted to about 32K. When the maximum
of shared memory is exceeded, an error will be generated.

See also:
<shared>, <cshared_zeros>

")]
        public static QValue cshared(params QValue[] a)
        {
            throw new InvalidOperationException("The function 'cshared' can only be called from within kernel/device functions!");
        }

        /// <summary>
        /// Always throws when executed here; its exception message restricts it to kernel/device
        /// functions.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "czeros_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsAllocationFunction | BuiltInFunctionFlags.IsSharedMemoryAllocationFunction)]
        [System.ComponentModel.Description(@"Function: cshared_zeros

Allocates *zero-initialized* complex-valued shared memory according
to the dimensions x.
It is important to use the keyword 'syncthreads' because the zero-
initialization operation is distributed along all threads. The 'syncthreads'
keyword then ensures that all threads see a fully zero-initialized copy of y.

: function y = cshared_zeros(x)
: function y = complex(shared_zeros(x))  % through reductions
: syncthreads

Notes:
o The function <cshared_zeros> can only be called from kernel/device functions.
o The amount of shared memory is restricted to about 32K. When the maximum
of shared memory is exceeded, an error will be generated.

See also:
<shared>

")]
        public static QValue cshared_zeros(params QValue[] a)
        {
            throw new InvalidOperationException("The function 'cshared_zeros' can only be called from within kernel/device functions!");
        }

        #endregion

        #region "Generic allocation"

        /// <summary>
        /// Converts one dimension value to int and rejects fractional values: 3.0 gives 3, while
        /// 2.5 throws because Floor(2.5) is 2. NaN also throws, since NaN never equals Floor(NaN).
        /// </summary>
        private static int DimensionsToInt(double dims)
        {
            if(dims != System.Math.Floor(dims))
            {
                throw new InvalidOperationException("Dimensions should be integer!");
            }
            return (int)dims;
        }

        /// <summary>
        /// Turns the user's dimension arguments into an int array and hands it to the allocator
        /// delegate, wrapping the result in a QValue of the given type. There are three accepted
        /// forms: one scalar, one dimension vector, or several scalars. Any other mix reaches the
        /// ArgumentException at the end.
        /// </summary>
        public static QValue alloc(QValue[] dims, QValue.Types type, AllocatorFunction allocator)
        {
            var engine = CoreLibrary.ComputationEngine;
            // With one argument, the scalar and matrix cases are handled here; a single argument
            // of any other type falls out of this block to the final throw.
            if (dims.Length == 1)
            {
                var els = dims[0];
                if(els.type == QValue.Types.QVT_SCALAR)
                {
                    // A single scalar n yields a row vector: zeros(5) allocates with dimensions
                    // {1, 5}, not 5x5.
                    int dim = DimensionsToInt((double)els.value);
                    int[] idims = new int[] { 1, dim };
                    return new QValue() { type = type, value = allocator(engine, idims) };
                }
                else if (els.type == QValue.Types.QVT_MATRIX)
                {
                    Matrix mdims = (Matrix)els.value;
                    // A dimension matrix must be one-dimensional (a vector) with at most 16
                    // entries, so zeros([2,3,4]) becomes dimensions {2,3,4}.
                    if (mdims.numdims != 1 || mdims.numel > 16)
                        throw new InvalidOperationException(string.Format("Invalid matrix dimensions specified! The maximum dimensionality is: {0}.", 16));

                    int[] idims = CvtMtxToIndexList(mdims);
                    return new QValue() { type = type, value = allocator(engine, idims) };
                }

            }
            else if (dims.All (d => d.type == QValue.Types.QVT_SCALAR))
            {
                // Every argument is a scalar here, so each one is converted through
                // DimensionsToInt: zeros(2,3) gives {2,3}. With no arguments at all, All is true
                // on the empty array, so the allocator receives an empty dimension array.
                var idims = CoreUtils.Map(dims, (QValue d) => DimensionsToInt((double)d.value));
                return new QValue(type, allocator(engine, idims));
            }
            throw new ArgumentException("Function zeros/uninit/ones/czeros/cuninit/rand/randn/cell: all arguments should be scalars!");
        }
        #endregion

        #region "Allocation functions"

        [ReturnValue(typeof(TypeInference), "zeros_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.IsAllocationFunction)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: zeros

Creates a *zero-initialized* real-valued data vector/matrix

: function y = zeros(n)

: function y = zeros(m,n)

: function y = zeros(m,n,p)

: function y = zeros(m,n,p,...)

Parameters:
m,n,p - the dimensions of the vector/matrix. In case one argument is provided, this argument can be a vector where each component specifies the length in the corresponding dimension.")]
        public static QValue zeros(params QValue[] dims)
        {
            // Zero-filled real matrix of the engine's floating-point type, with user allocation
            // attributes applied.
            return alloc(dims, QValue.Types.QVT_MATRIX, (engine, idims) => engine.MatrixFactory.Zeros(AllocationFlags.ApplyUserAttributes, engine.FltType, idims));
        }

        [ReturnValue(typeof(TypeInference), "zeros_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.IsAllocationFunction)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: ones

Creates a *one-initialized* real-valued data vector/matrix

: function y = ones(n)

: function y = ones(m,n)

: function y = ones(m,n,p)

: function y = ones(m,n,p,...)

Parameters:
m,n,p - the dimensions of the vector/matrix. In case one argument is provided, this argument can be a vector where each component specifies the length in the corresponding dimension.")]
        public static QValue ones(params QValue[] dims)
        {
            // Same argument handling as zeros; the factory fills every element with one.
            return alloc(dims, QValue.Types.QVT_MATRIX, (engine, idims) => engine.MatrixFactory.Ones(AllocationFlags.ApplyUserAttributes, engine.FltType, idims));
        }

        [ReturnValue(typeof(TypeInference), "zeros_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsAllocationFunction)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: uninit

Creates an *uninitialized* real-valued data vector/matrix

: function y = uninit(n)

: function y = uninit(m,n)

: function y = uninit(m,n,p)

: function y = uninit(m,n,p,...)

Parameters:
m,n,p - the dimensions of the vector/matrix. In case one argument is provided, this argument can be a vector where each component specifies the length in the corresponding dimension.")]
        public static QValue uninit(params QValue[] dims)
        {
            // Uses the factory's plain Alloc, so element values are not initialized.
            return alloc(dims, QValue.Types.QVT_MATRIX, (engine, idims) => engine.MatrixFactory.Alloc(AllocationFlags.ApplyUserAttributes, engine.FltType, idims));
        }

        [ReturnValue(typeof(TypeInference), "generic_zeros_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsAllocationFunction)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: uninit[T]

Creates an *uninitialized* data vector/matrix of the specified type T

: function y = uninit[T](n)

: function y = uninit[T](m,n)

: function y = uninit[T](m,n,p)

: function y = uninit[T](m,n,p,...)

Parameters:
m,n,p - the dimensions of the vector/matrix. In case one argument is provided, this argument can be a vector where each component specifies the length in the corresponding dimension.")]
        public static QValue uninit_T(params QValue[] args)
        {
            // At least a type and one dimension are required, because args[0] is the type and the
            // rest are dimensions.
            if (args.Length < 2)
                throw new ArgumentException("Not enough arguments for function 'uninit_T'!");

            // A default QValue as first argument selects QTypeInfo.Unspecified; a value of any
            // other non-type kind throws.
            var t = args[0] == default(QValue) ? QTypeInfo.Unspecified : args[0].type == QValue.Types.QVT_TYPEINFO ? (QTypeInfo)args[0] : throw new ArgumentException("uninit_T function expects a type as the first argument!");
            // The arguments after the type become the dimensions passed to alloc, so uninit_T(T,
            // 3, 4) allocates {3, 4}.
            QValue[] dims = Compiler.Utils.Subarray(args, 1, args.Length - 1);
            // The raw element type is resolved once here, and the allocator lambdas below capture
            // it.
            var elemType = t.GetRawType(ComputationEngine.TypeEnvironment);

            // A complex scalar type spec produces a complex matrix through CAlloc; every other
            // type spec produces a real QVT_MATRIX through Alloc with the same element type.
            if (t.typeSpec == QValue.Types.QVT_COMPLEXSCALAR)
                return alloc(dims, QValue.Types.QVT_COMPLEXMATRIX, (engine, idims) => engine.MatrixFactory.CAlloc(AllocationFlags.ApplyUserAttributes, elemType, idims));
            else
                return alloc(dims, QValue.Types.QVT_MATRIX, (engine, idims) => engine.MatrixFactory.Alloc(AllocationFlags.ApplyUserAttributes, elemType, idims));
        }

        /// <summary>
        /// Creates a new instance of a typed object's type whose matrix and cell fields are freshly
        /// allocated but uninitialized, with sizes taken from the field types or, if those give no
        /// size, from the original object's field values. Any argument that is not a typed object
        /// throws.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "uninit_proto_speculator")]
        [Function(hidden=true)]
        [System.ComponentModel.Category("Built-in function")]
        public static QValue uninit_proto(params QValue[] args)
        {
            if (args.Length != 1)
                throw new ArgumentException("'uninit_proto' expects exactly one argument!");

            var engine = ComputationEngine;
            switch (args[0].type)
            {
                case QValue.Types.QVT_TYPEDOBJECT:
                    QTypedObject typedObj = ((QTypedObject)args[0].value);

                    Quasar.TypeSystem.TypedObjectInfo typedObjectInfo = typedObj.typeInfo.GetTypedObjectInfo();
                    // The new instance comes from the object's type info, not from copying
                    // typedObj.
                    QTypedObject proto = typedObjectInfo.CreateInstance<QTypedObject>(engine, true, null);

                    // Each field's original value is wrapped in a Lazy, so it is read from
                    // typedObj only if the helper cannot infer the size from the field type.
                    foreach (var fieldInfo in typedObjectInfo.fields.Values)
                    {
                        // Fields for which the helper returns false (non-matrix types) are not set
                        // here and keep whatever CreateInstance gave them.
                        if (uninit_proto_helper(engine, fieldInfo.type, new Lazy<QValue>(() => typedObj.GetValue(engine, fieldInfo.name)), out QValue newValue))
                        {
                            proto.SetValue(engine, fieldInfo.name, newValue);
                            // The reference held by newValue is released once it has been stored
                            // into the prototype.
                            newValue.Dispose();
                        }
                    }
                    return proto;
            }
            throw new ArgumentException("'uninit_proto': object expected!");
        }

        /// <summary>
        /// Returns true and sets newValue for matrix, complex matrix and cell matrix types; for any
        /// other type spec it returns false and newValue stays default. Cell matrices recurse into
        /// their elements, so nested cells are handled level by level.
        /// </summary>
        private static bool uninit_proto_helper(IComputationEngine engine, QTypeInfo typeInfo, Lazy<QValue> prototype, out QValue newValue)
        {
            newValue = default(QValue);
            QValue protoValue = default(QValue);
            switch (typeInfo.typeSpec)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    // The size is inferred from the type information alone; when it is null, the
                    // original value must be read to learn the size.
                    int[] newSize = typeInfo.InferMatrixSize();
                    if (newSize != null && typeInfo.typeSpec != QValue.Types.QVT_CELLMATRIX)
                    {
                        // Known-size, non-cell case: the allocation uses the element type's raw
                        // type and AllocationFlags.None, and the prototype value is never read.
                        newValue = (QValue)engine.MatrixFactory.Alloc(AllocationFlags.None, typeInfo.GetElementType().GetRawType(engine.TypeEnvironment), newSize);
                    }
                    else
                    {
                        // Forcing the Lazy reads the original field or cell element only on this
                        // path.
                        protoValue = prototype.Value;

                        // The size vector of the original value is passed as the single dimension
                        // argument of uninit_T, so it takes alloc's vector branch: an original of
                        // size [4,5] yields a new 4x5 allocation.
                        QValue newSizeVal = CoreLibrary.size(protoValue);
                        newValue = CoreLibrary.uninit_T(typeInfo.GetElementType(), newSizeVal);
                        // The original value is released right away for non-cell types; for a cell
                        // matrix it is kept, because its elements are read in the loop below.
                        if (typeInfo.typeSpec != QValue.Types.QVT_CELLMATRIX)
                            protoValue.Dispose();
                        newSizeVal.Dispose();
                    }

                    if (typeInfo.typeSpec == QValue.Types.QVT_CELLMATRIX)
                    {
                        // A cell matrix always takes the branch above, because the size check
                        // excludes it, so protoValue holds the original object's cell matrix here
                        // and not the default value. It is disposed only after its elements have
                        // been read below.
                        var origCellMatrix = (Matrix)protoValue;
                        // newCellMatrix was allocated with the original cell matrix's size, so
                        // index positions and linear positions line up between the two.
                        var newCellMatrix = (Matrix)newValue;
                        // index holds the multi-dimensional position, and NextIndex advances it in
                        // step with the linear counter i.
                        int[] index = newCellMatrix.CreateIndex();
                        for (int i = 0; i < newCellMatrix.numel; i++)
                        {
                            // Each cell position may have its own element type, so the type is
                            // looked up per index rather than once for the whole matrix.
                            QTypeInfo elemInfo = typeInfo.GetElementTypeAtPosition(index);
                            // The lambda captures the loop variable i. This works because the Lazy
                            // is forced, if at all, inside this call before i advances.
                            if (uninit_proto_helper(engine, elemInfo, new Lazy<QValue>(() => origCellMatrix.GetAt(i)), out QValue newElemValue))
                            {
                                // Cells whose element type the helper does not handle are left as
                                // allocated.
                                newCellMatrix.SetAt(index, newElemValue); 
                            }
                            newCellMatrix.NextIndex(index);
                        }
                        protoValue.Dispose();
                    }
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Complex counterpart of zeros: the matrix is filled with default(Complex) using the
        /// engine's complex floating-point type.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "czeros_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.IsAllocationFunction)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: czeros

Creates a *zero-initialized* complex-valued data vector or matrix

: function y = czeros(n)

: function y = czeros(m,n)

: function y = czeros(m,n,p)

: function y = czeros(m,n,p,...)

Parameters:
m,n,p - the dimensions of the vector/matrix. In case one argument is provided, this argument can be a vector where each component specifies the length in the corresponding dimension.")]
        public static QValue czeros(params QValue[] dims)
        {
            return alloc(dims, QValue.Types.QVT_COMPLEXMATRIX, (engine, idims) => engine.MatrixFactory.ConstantComplexMatrix(AllocationFlags.ApplyUserAttributes, engine.ComplexFltType, default(Complex), idims));
        }

        [ReturnValue(typeof(TypeInference), "czeros_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsAllocationFunction)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: cuninit

Creates a *uninitialized* complex-valued data vector of length a

: function y = cuninit(n)

: function y = cuninit(m,n)

: function y = cuninit(m,n,p)

: function y = cuninit(m,n,p,...)

Parameters:
m,n,p - the dimensions of the vector/matrix. In case one argument is provided, this argument can be a vector where each component specifies the length in the corresponding dimension.")]
        public static QValue cuninit(params QValue[] dims)
        {
            // Complex counterpart of uninit, allocating through CAlloc without initializing the
            // elements.
            return alloc(dims, QValue.Types.QVT_COMPLEXMATRIX, (engine, idims) => engine.MatrixFactory.CAlloc(AllocationFlags.ApplyUserAttributes, engine.ComplexFltType, idims));
        }

        [ReturnValue(typeof(TypeInference), "rand_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.HintNonParallelizable | BuiltInFunctionFlags.IsAllocationFunction | BuiltInFunctionFlags.HasSideEffects)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: rand

Creates a uniformly distributed data vector/matrix (values are in the range [0,1[)

: function y = rand()

: function y = rand(n)

: function y = rand(m,n)

: function y = rand(m,n,p)

: function y = ones(m,n,p,...)

Parameters:
m,n,p - the dimensions of the vector/matrix. In case one argument is provided, this argument can be a vector where each component specifies the length in the corresponding dimension.")]
        public static QValue rand(params QValue[] dims)
        {
            // With no arguments, rand returns one scalar drawn from Math2.UniformRandom(0, 1)
            // instead of reaching alloc.
            if(dims.Length == 0)
            {
                return new QValue(Math.Math2.UniformRandom(0d, 1d));
            }


            // With arguments it uses alloc's usual forms, so rand(3) is a 1x3 row vector.
            return alloc(dims, QValue.Types.QVT_MATRIX, (engine, idims) => engine.MatrixFactory.Rand(AllocationFlags.ApplyUserAttributes, engine.FltType, idims));
        }

        [ReturnValue(typeof(TypeInference), "rand_size_speculator")]
        [Function(flags=BuiltInFunctionFlags.HintNonParallelizable | BuiltInFunctionFlags.IsAllocationFunction | BuiltInFunctionFlags.HasSideEffects)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: randn

Creates a Gaussian distributed data vector/matrix, with mean=0 and standard deviation=1

: function y = randn()

: function y = randn(n)

: function y = randn(m,n)

: function y = randn(m,n,p)

: function y = randn(m,n,p,...)

Parameters:
m,n,p - the dimensions of the vector/matrix. In case one argument is provided, this argument can be a vector where each component specifies the length in the corresponding dimension.")]
        public static QValue randn(params QValue[] dims)
        {
            // With no arguments, randn returns one scalar drawn from Math2.GaussianRandom.
            if (dims.Length == 0)
            {
                return new QValue(Math.Math2.GaussianRandom());
            }

            return alloc(dims, QValue.Types.QVT_MATRIX, (engine, idims) => engine.MatrixFactory.Randn(AllocationFlags.ApplyUserAttributes, engine.FltType, idims));
        }

        /// <summary>
        /// Cell elements are QValue objects; unlike the numeric allocators, this allocation passes
        /// AllocationFlags.None instead of applying user attributes.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "cell_size_speculator")]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: cell

Creates an empty cell vector/matrix 

: function y = cell(n)

: function y = cell(m,n)

: function y = cell(m,n,p)

: function y = cell(m,n,p,...)

Parameters:
m,n,p - the dimensions of the vector/matrix. In case one argument is provided, this argument can be a vector where each component specifies the length in the corresponding dimension.")]
        public static QValue cell(params QValue[] dims)
        {
            return alloc(dims, QValue.Types.QVT_CELLMATRIX, (engine, idims) => engine.MatrixFactory.Alloc(AllocationFlags.None, typeof(QValue), idims));
        }

        /// <summary>
        /// Only a scalar argument is accepted; a matrix or any other argument type throws
        /// NotSupportedException.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "eye_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.UseDynamicKernelMemory)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: eye

Creates an n x n identity matrix

: function y = eye(n)

Parameters:
n - size (number of rows/cols) of the output matrix

")]
        public static QValue eye(QValue a)
        {
            switch (a.type)
            {
                case QValue.Types.QVT_SCALAR:
                    {
                        // Convert.ToInt32 rounds a double to the nearest integer, sending ties to
                        // the even one, so eye(2.5) gives a 2x2 matrix and eye(3.5) a 4x4 matrix.
                        var d = Convert.ToInt32(a.value);
                        var engine = CoreLibrary.ComputationEngine;
                        return new QValue() { type = QValue.Types.QVT_MATRIX, value = engine.MatrixFactory.IdentityMatrix(AllocationFlags.ApplyUserAttributes, engine.FltType, d) };
                    }
                default:
                    throw new NotSupportedException(string.Format("eye: unsupported argument type (got '{0}')!", a.TypeName));
            }
        }

        #endregion

        #region "Other allocators/converters"

        /// <summary>
        /// Tiles a scalar or matrix value according to the replication counts in dims, which are
        /// read by ParseDims with default {1,1,1}. Each count must be at least 1.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "repmat_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.UseDynamicKernelMemory)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: repmat

Repeats the matrix 'dims' times.

: function y = repmat(a,dims)

Parameters:
a - the matrix to repeat
dims - the number of times to repeat in each dimension

")]
        public static QValue repmat(QValue x, QValue dims)
        {
            // A scalar count n becomes {1, n, 1}, so repmat(x, 3) repeats along the second
            // dimension only.
            int[] pdims = ParseDims(dims, new int[] { 1, 1, 1 });
            bool allSingleton = true;
            // This pass both validates every count (zero or negative throws) and detects the case
            // where nothing needs replicating.
            for(int i = 0; i < pdims.Length; i++)
            {
                if(pdims[i] < 1)
                {
                    throw new InvalidOperationException("repmat: replication dimensions should be positive!");
                }
                if(pdims[i] != 1)
                {
                    allSingleton = false;
                }
            }
            if (allSingleton)
            {
                // When every count is 1 the input itself is returned. Retain adds a reference, so
                // the caller owns one, as it would own a new matrix.
                x.Retain();
                return x;
            }
            var engine = CoreLibrary.ComputationEngine;
            var Factory = engine.MatrixFactory;

            switch (x.type)
            {
                // A scalar needs no source matrix: repmat(7, [2,3]) becomes a constant matrix
                // {2,3,1} filled with 7.
                case QValue.Types.QVT_SCALAR:
                    return (QValue)Factory.ConstantMatrix(AllocationFlags.ApplyUserAttributes, engine.FltType, (double)x.value, pdims);
                // Same as the scalar case, but a complex scalar gives a complex constant matrix.
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return (QValue)Factory.ConstantComplexMatrix(AllocationFlags.ApplyUserAttributes, engine.ComplexFltType, (Complex)x.value, pdims);
                case QValue.Types.QVT_MATRIX:
                    {
                        Matrix m = (Matrix)x.value;
                        // Real and complex matrices are tiled by their own Replicate methods,
                        // using the same count array.
                        return (QValue)m.Replicate(pdims);
                    }
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        ComplexMatrix cm = (ComplexMatrix)x.value;
                        return (QValue)cm.Replicate(pdims);
                    }
                default:
                    throw new NotSupportedException(string.Format("repmat: unsupported argument type (got '{0}')!", x.TypeName));
            }
        }

        public static int[] ParseDims(QValue dims, int[] @default)
        {
            int[] pdims;
            switch (dims.type)
            {
                case QValue.Types.QVT_SCALAR:
                    // A scalar sets only the second entry, so the remaining entries keep their
                    // default values.
                    pdims = @default;
                    pdims[1] = Convert.ToInt32(dims.value);
                    break;
                case QValue.Types.QVT_MATRIX:
                    {
                        Matrix dmtx = (Matrix)dims.value;
                        // The dims matrix must be a non-empty one-dimensional vector.
                        if(dmtx.numdims != 1 || dmtx.numel < 1)
                            throw new InvalidOperationException("'dims' argument should be a vector!");
                        dmtx.BeginRead();
                        // Short vectors overwrite the leading entries of the default array;
                        // missing trailing entries keep the default values, which are read before
                        // anything overwrites them.
                        if (dmtx.numel <= 3)
                        {
                            pdims = @default;
                            pdims[0] = Convert.ToInt32(dmtx[0]);
                            pdims[1] = dmtx.numel > 1 ? Convert.ToInt32(dmtx[1]) : @default[1];
                            pdims[2] = dmtx.numel > 2 ? Convert.ToInt32(dmtx[2]) : @default[2];
                        }
                        else
                        {
                            // Longer vectors get a new array with one entry per element, and the
                            // default array is not used.
                            pdims = new int[dmtx.numel];
                            for (int dd = 0; dd < pdims.Length; dd++)
                            {
                                pdims[dd] = Convert.ToInt32(dmtx[dd]);
                            }
                        }

                    }
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        ComplexMatrix dcm = (ComplexMatrix)dims.value;
                        // For complex dims, the vector must also have at most 16 entries.
                        if (dcm.numdims != 1 || dcm.numel < 1 || dcm.numel > 16)
                            throw new InvalidOperationException("'dims' argument should be a vector!");
                        dcm.BeginRead();
                        if (dcm.numel <= 3)
                        {
                            pdims = @default;
                            // Each complex element goes through Convert.ToInt32, as in the real
                            // case.
                            pdims[0] = Convert.ToInt32(dcm[0]);
                            pdims[1] = dcm.numel > 1 ? Convert.ToInt32(dcm[1]) : @default[1];
                            pdims[2] = dcm.numel > 2 ? Convert.ToInt32(dcm[2]) : @default[2];
                        }
                        else
                        {
                            pdims = new int[dcm.numel];
                            for (int dd = 0; dd < pdims.Length; dd++)
                            {
                                pdims[dd] = Convert.ToInt32(dcm[dd]);
                            }
                        }
                    } break;
                default:
                    // Any other dims type (such as a cell matrix or typed object) is rejected as
                    // not being a vector.
                    throw new InvalidOperationException("'dims' argument should be a vector!");
            }
            return pdims;
        }

        /// <summary>
        /// Same parsing rules as ParseDims, except that each value equal to positive infinity
        /// becomes int.MinValue. Callers can then tell an infinite size apart from every value that
        /// Convert.ToInt32 produces from a finite number.
        /// </summary>
        internal static int[] ParseDimsCheckPosInfty(QValue dims, int[] @default)
        {
            // The value is unboxed as double before the infinity test, and finite values go
            // through Convert.ToInt32 unchanged.
            Func<object, int> conv = (object x) => double.IsPositiveInfinity((double)x) ? int.MinValue : Convert.ToInt32(x);
            int[] pdims;
            switch (dims.type)
            {
                case QValue.Types.QVT_SCALAR:
                    // As in ParseDims, results of up to three entries are written into and
                    // returned as the caller's default array.
                    pdims = @default;
                    pdims[1] = conv(dims.value);
                    break;
                case QValue.Types.QVT_MATRIX:
                    {
                        Matrix dmtx = (Matrix)dims.value;
                        // The dims matrix must be a non-empty one-dimensional vector.
                        if (dmtx.numdims != 1 || dmtx.numel < 1)
                            throw new InvalidOperationException("'dims' argument should be a vector!");
                        dmtx.BeginRead();
                        if (dmtx.numel <= 3)
                        {
                            pdims = @default;
                            pdims[0] = conv(dmtx[0]);
                            pdims[1] = dmtx.numel > 1 ? conv(dmtx[1]) : @default[1];
                            pdims[2] = dmtx.numel > 2 ? conv(dmtx[2]) : @default[2];
                        }
                        else
                        {
                            // Vectors of four or more entries get a new array of exactly that
                            // length.
                            pdims = new int[dmtx.numel];
                            for (int dd = 0; dd < pdims.Length; dd++)
                            {
                                pdims[dd] = conv(dmtx[dd]);
                            }
                        }

                    }
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        ComplexMatrix dcm = (ComplexMatrix)dims.value;
                        // Complex dims are also limited to at most 16 entries.
                        if (dcm.numdims != 1 || dcm.numel < 1 || dcm.numel > 16)
                            throw new InvalidOperationException("'dims' argument should be a vector!");
                        dcm.BeginRead();
                        if (dcm.numel <= 3)
                        {
                            pdims = @default;
                            pdims[0] = conv(dcm[0]);
                            pdims[1] = dcm.numel > 1 ? conv(dcm[1]) : @default[1];
                            pdims[2] = dcm.numel > 2 ? conv(dcm[2]) : @default[2];
                        }
                        else
                        {
                            pdims = new int[dcm.numel];
                            for (int dd = 0; dd < pdims.Length; dd++)
                            {
                                pdims[dd] = conv(dcm[dd]);
                            }
                        }
                    }
                    break;
                default:
                    throw new InvalidOperationException("'dims' argument should be a vector!");
            }
            return pdims;
        }

        #region "Release"

        /// <summary>
        /// Hidden helper that drops one reference from a QValue by disposing it; Addref below is
        /// its counterpart.
        /// </summary>
        [Function(hidden = true)]
        public static void Release(QValue _x)
        {
            _x.Dispose();
        }

        [Function(hidden=true)]
        public static void Addref(QValue _x)
        {
            // Adds a reference so the value outlives a later matching Release.
            _x.Retain();
        }

        /// <summary>
        /// Overload for matrices: a matrix that does not implement IRefCountable is left untouched.
        /// </summary>
        [Function(hidden = true)]
        public static void Release(Matrix _x)
        {
            IRefCountable cnt = _x as IRefCountable;
            if (cnt != null)
                cnt.Release();
        }

        [Function(hidden=true)]
        public static void Addref(Matrix _x)
        {
            // Reference counting is applied only through IRefCountable; for other matrix types
            // this overload does nothing.
            IRefCountable cnt = _x as IRefCountable;
            if (cnt != null)
                cnt.Addref();
        }
        #endregion

        #region "Reshape"

        /// <summary>
        /// Gives a matrix new dimensions read by ParseDims with default {1,1,1}. Scalars pass
        /// through unchanged, and matrix element counts are handled by each type's Reshape method.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "reshape_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.UseDynamicKernelMemory)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description(@"Function: reshape

Changes the dimensions of a matrix, by reordering the elements of the matrix.
Note that Quasar uses a row-major ordering of the elements by default.

: function y = reshape(a,dims)

Parameters:
a - the matrix to reshape
dims - the new dimensions of the matrix. Note that the number of elements may
not change, i.e. it is required that prod(dims) = numel(a)


")]
        public static QValue reshape(QValue x, QValue qv_dims)
        {
            // reshape(a, 6) parses to {1,6,1}, and reshape(a, [2,3]) to {2,3,1}.
            int[] dims = ParseDims(qv_dims, new int[] { 1, 1, 1 });
            QValue qval;
            switch (x.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    // A scalar or complex scalar is returned as-is, whatever dims says.
                    qval = x;
                    break;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        // Real matrices and cell matrices share Matrix.Reshape, whose result is
                        // converted straight to a QValue.
                        qval = (QValue)((Matrix)x.value).Reshape(dims);
                        break;
                    }
                case QValue.Types.QVT_COMPLEXMATRIX:
                    // A complex matrix is rewrapped explicitly as QVT_COMPLEXMATRIX around its
                    // reshaped value.
                    qval = new QValue(QValue.Types.QVT_COMPLEXMATRIX, ((ComplexMatrix)x.value).Reshape(dims));
                    break;
                default:
                    throw new NotSupportedException(string.Format("reshape: unsupported argument type (got '{0}')!", x.TypeName));
            }
            return qval;
        }

        /// <summary>
        /// Hidden variant with the same type speculator, forwarding directly to reshape.
        /// </summary>
        [ReturnValue(typeof(TypeInference), "reshape_speculator")]
        [Function(flags=BuiltInFunctionFlags.Parallelizable, hidden=true)]
        public static QValue static_reshape(QValue x, QValue qv_dims)
        {
            return CoreLibrary.reshape(x, qv_dims);
        }

        #endregion

        #endregion
    }
}
