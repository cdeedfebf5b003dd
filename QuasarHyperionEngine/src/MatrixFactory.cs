namespace Quasar.HyperionEngine {
    using System;
    using Quasar.Computations;
    using Quasar.Computations.Math;
    using Quasar.Compiler;
    using Quasar.HyperionEngine.DataStructures;
    using Quasar.TypeSystem;

    /// <summary>
    /// Provides a runtime matrix factory implementation for Hyperion
    /// </summary>
    internal sealed class MatrixFactory : IMatrixFactory
    {
        /// <summary>Reference to runtime engine</summary>
        private readonly ComputationEngine engine;

        /// <summary>
        /// Constructs a new MatrixFactory
        /// </summary>
        /// <param name="engine">Reference to the computation engine</param>
        public MatrixFactory(ComputationEngine engine)
        {
            this.engine = engine;
        }
        
        private void Missing(string functionName)
        {
            throw new InvalidOperationException(string.Format(
                "The function '{0}' seems to be missing in the Quasar core library. "+
                "This indicates that some functionality may not yet have been implemented in compact_core.q. "+
                "It is also possible that the correct overload could not be found.", functionName));
        }

        /// <summary>
        /// Returns RuntimeControl.Target from AllocationFlags, assuming that if will never return 'default' unless @is really default
        /// </summary>
        private RuntimeControl.Target GetTarget(AllocationFlags flags)
        {
            // FollowGlobalTarget takes precedence over ForceGPU and ForceCPU. When it is set but
            // no global allocation parameters exist, the force flags are not consulted and the
            // result falls through to default.
            if ((flags & AllocationFlags.ApplyUserAttributes) > 0)
            {
                RuntimeControl.AllocationParams aparams = ((RuntimeControl)engine.RuntimeAPI).GetAllocationParams();
                if (aparams != null)
                    return aparams.target;
            }
            else if ((flags & AllocationFlags.ForceGPUTarget) > 0)
            {
                return RuntimeControl.Target.gpu;
            }
            else if ((flags & AllocationFlags.ForceCPUTarget) > 0)
            {
                return RuntimeControl.Target.cpu;
            }

            // Reached when no flag applies or the global parameters are null. Callers treat
            // default as "acquire no device resources yet".
            return RuntimeControl.Target.@default;
        }
        
        /// <summary>
        /// Gets the type of matrix for use with this engine.
        /// </summary>
        public Type MatrixType
        {
            get { return typeof(HyMatrix); }
        }
        
        /// <summary>
        /// Gets the type of complex matrix for use with this engine.
        /// </summary>
        public Type ComplexMatrixType
        {
            get { return typeof(HyComplexMatrix); }
        }

        /// <summary>
        /// Creates a new Matrix initialized with elems, interpreted as row-major order
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elems">Matrix elements as RowMajorOrder</param>
        /// <param name="dims">Matrix dimensions</param>
        /// <returns>Matrix</returns>
        public Matrix New(AllocationFlags flags, Array elems, params int[] dims)
        {
            return new HyMatrix(this.engine, elems.GetType().GetElementType(), elems, new ElemMaxDims(0), dims);
        }
        
        /// <summary>
        /// Creates a new Matrix from the array of element values
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elems">Matrix elements</param>
        /// <param name="elemMaxDims">Display limits for each length along dimension</param>
        /// <param name="dims">Matrix dimensions</param>
        /// <returns>Matrix</returns>
        public Matrix New(AllocationFlags flags, Array elems, ElemMaxDims elemMaxDims, params int[] dims)
        {
            return new HyMatrix(this.engine, elems.GetType().GetElementType(), elems, elemMaxDims, dims);
        }

        /// <summary>
        /// Allocates unintiialized Matrix
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix element</param>
        /// <param name="dims">Matrix dimensions</param>
        /// <returns>MatrixMemory</returns>
        public Matrix Alloc(AllocationFlags flags, Type elemType, params int[] dims)
        {
            return Alloc(flags, elemType, default(ElemMaxDims), dims);
        }
        
        /// <summary>
        /// Allocates unintiialized Matrix
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix element</param>
        /// <param name="elemMaxDims">Display limits for each length along dimension</param>
        /// <param name="dims">Matrix dimensions</param>
        /// <returns>MatrixMemory</returns>
        public Matrix Alloc(AllocationFlags flags, Type elemType, ElemMaxDims elemMaxDims, params int[] dims)
        {
            Array memory = null;
            // Only QValue matrices get host memory here, filled with zero, because a QValue array
            // would otherwise hold default entries rather than numeric zeros. Every other element
            // type passes null memory and is left uninitialized.
            if (elemType == typeof(QValue))
            {
                // Prod64 computes the element count as a 64-bit product, so for dims {1000, 1000}
                // this allocates 1,000,000 entries. An empty dims or a zero dimension gives a
                // zero-length array.
                memory = new QValue[CoreUtils.Prod64(dims)];
                QValue[] elems = (QValue[])memory;
                for (int i = 0; i < elems.Length; i++)
                    elems[i] = (QValue)0;
            }

            var m = new HyMatrix(engine, elemType, memory, elemMaxDims, dims);
            switch (GetTarget(flags))
            {
                case RuntimeControl.Target.cpu:
                    m.AcquireDeviceResources(engine.CpuDevPool);
                    break;
                case RuntimeControl.Target.gpu:
                    // CUDA is preferred over OpenCL. If neither pool exists, the matrix stays
                    // without device resources instead of failing.
                    MemoryResourceMgr.DeviceMemoryPool pool = engine.CudaDevPool ?? engine.ClDevPool;
                    if (pool != null)
                        m.AcquireDeviceResources(pool);
                    break;
                // Storage is left unbound so that later use decides where the data lives.
                case RuntimeControl.Target.@default: break;
            }

            return m;
        }

        /// <summary>
        /// Creates a vector of linearly spaced elements
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix elements.</param>
        /// <param name="start">Starting point</param>
        /// <param name="end">End point</param>
        /// <param name="count">Number of elements</param>
        /// <returns>Double vector</returns>
        public Matrix Linspace(AllocationFlags flags, Type elemType, double start, double end, int count)
        {
            IEvaluationStack stack = engine.EvaluationStack;
            // Up to 512 elements are built on the host directly. Larger vectors are generated by
            // the core library's linspace, which avoids a long host loop and transfer. The flags
            // are not used on either path.
            if (count <= 512)
            {
                // fast approach for small matrices
                return new HyMatrix(engine, elemType, Matrix.Linspace(elemType, start, end, count), ElemMaxDims.None, new int[] { 1, count });
            }
            else if (engine.RuntimeReductionEngine.FunctionCall(new QFunctionKey("linspace", 3), stack,
                new QValue[] { (QValue)start, (QValue)end, (QValue)count}))
            {
                // A successful FunctionCall leaves its result on the evaluation stack, so it must
                // be popped exactly once here to keep the stack balanced.
                return (Matrix)stack.PopValue();
            }
            else
            {
                // Missing always throws, so the following return null is never reached.
                Missing("linspace");
            }
            return null;
        }
        
        /// <summary>
        /// Returns a zero matrix
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix elements.</param>
        /// <param name="dims">Dimensions of the matrix.</param>
        /// <returns>Matrix of requested element type and shape, where all elements are zero.</returns>
        public Matrix Zeros(AllocationFlags flags, Type elemType, params int[] dims)
        {
            IEvaluationStack stack = engine.EvaluationStack;
            // Only float and double go through the constant or core-library path. Other element
            // types are served by Alloc, which zero-fills only for QValue.
            if (elemType == typeof(float) || elemType == typeof(double))
            {
                // The same 512-element threshold as Linspace. For example, dims {16, 32} gives 512
                // elements and is still built directly, while {16, 33} gives 528 and goes to the
                // core library.
                if (CoreUtils.Prod64(dims) <= 512)
                {
                    return engine.CreateMatrix(Matrix.ConstantMatrix(elemType, 0.0, dims));
                }
                else if (dims.Length <= 3)
                {
                    // For one to three dimensions, the dimensions are passed as separate scalar
                    // arguments, so the overload is chosen by arity, for example zeros/2 for
                    // {rows, cols}.
                    if (!engine.RuntimeReductionEngine.FunctionCall(new QFunctionKey("zeros", dims.Length), stack,
                        CoreUtils.Map(dims, (d) => (QValue)d)))
                    {
                        Missing("zeros");
                    }
                }
                else if (!engine.RuntimeReductionEngine.FunctionCall(new QFunctionKey("zeros", 1), stack,
                    new QValue[] { (QValue)vec(dims) }))
                {
                    Missing("zeros");
                }
            }
            else
            {
                return Alloc(flags, elemType, dims);
            }

            // Reached only after a successful core-library call, so the result is on the
            // evaluation stack.
            return (Matrix)stack.PopValue();
        }
        
        /// <summary>
        /// Returns a zero matrix
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix elements.</param>
        /// <param name="elemMaxDims">Display limits for each length along dimension</param>
        /// <param name="dims">Dimensions of the matrix.</param>
        /// <returns>Matrix of requested element type and shape, where all elements are zero.</returns>
        public Matrix Zeros(AllocationFlags flags, Type elemType, ElemMaxDims elemMaxDims, params int[] dims)
        {
            // For float and double, elemMaxDims is dropped because the overload without display
            // limits is used.
            if (elemType == typeof(float) || elemType == typeof(double))
                return Zeros(flags, elemType, dims);
            // Other types are served by Alloc, which zero-fills only for QValue.
            return Alloc(flags, elemType, elemMaxDims, dims);
        }

        /// <summary>
        /// Returns a ones matrix
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix elements.</param>
        /// <param name="dims">Dimensions of the matrix.</param>
        /// <returns>Matrix of requested element type and shape, where all elements are one.</returns>
        public Matrix Ones(AllocationFlags flags, Type elemType, params int[] dims)
        {
            IEvaluationStack stack = engine.EvaluationStack;
            // Unlike Zeros, no element type filter is applied, so every type goes through the
            // constant or core-library path.
            if (CoreUtils.Prod64(dims) <= 512)
            {
                return engine.CreateMatrix(Matrix.ConstantMatrix(elemType, 1.0, dims));
            }
            else if (dims.Length <= 3)
            {
                if (!engine.RuntimeReductionEngine.FunctionCall(new QFunctionKey("ones", dims.Length), stack,
                    CoreUtils.Map(dims, (d) => (QValue)d)))
                {
                    Missing("ones");
                }
            }
            else if (!engine.RuntimeReductionEngine.FunctionCall(new QFunctionKey("ones", 1), stack,
                new QValue[] { (QValue)vec(dims) }))
            {
                Missing("ones");
            }
            return (Matrix)stack.PopValue();
        }

        /// <summary>
        /// Returns a constant-valued matrix
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix elements.</param>
        /// <param name="value">Value of matrix elements.</param>
        /// <param name="dims">Dimensions of the matrix.</param>
        /// <returns>Matrix of requested element type and shape</returns>
        public Matrix ConstantMatrix(AllocationFlags flags, Type elemType, double value, params int[] dims)
        {
            IEvaluationStack stack = engine.EvaluationStack;
            if (CoreUtils.Prod64(dims) <= 512)
            {
                return engine.CreateMatrix(Matrix.ConstantMatrix(elemType, value, dims));
            }
            else if (dims.Length <= 3)
            {
                // The arguments are laid out as the dimensions followed by the value. For example,
                // dims {4, 5, 6} and value 2.5 give {4, 5, 6, 2.5}, and __const/4 is called.
                QValue[] stackvals = new QValue[1 + dims.Length];
                for (int i = 0; i < dims.Length; i++)
                    stackvals[i] = (QValue)dims[i];
                stackvals[dims.Length] = (QValue)value;

                // The key's arity is the dimension count plus one, matching the argument layout
                // above.
                if (!engine.RuntimeReductionEngine.FunctionCall(new QFunctionKey("__const", stackvals.Length), stack,
                    stackvals))
                {
                    throw new NotImplementedException();
                }
            }
            else if (!engine.RuntimeReductionEngine.FunctionCall(new QFunctionKey("__const", 2), stack,
                new QValue[] { (QValue)value, (QValue)vec(dims) }))
            {
                Missing("zeros");
            }
            return (Matrix)stack.PopValue();
        }

        /// <summary>
        /// Returns an identity matrix.
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix elements.</param>
        /// <param name="rows">Number of rows. Number of cols will be the same.</param>
        /// <returns>Identity matrix of requested element type</returns>
        public Matrix IdentityMatrix(AllocationFlags flags, Type elemType, int rows)
        {
            // The identity matrix is always built on the host and handed to the engine, with no
            // size threshold; the flags are ignored.
            return engine.CreateMatrix(Matrix.IdentityMatrix(elemType, rows));
        }
        
        /// <summary>
        /// Returns a random generated Matrix, whose entries are uniformly distributed
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix elements.</param>
        /// <param name="dims">Dimensions of the matrix.</param>
        /// <returns>Matrix.</returns>
        public Matrix Rand(AllocationFlags flags, Type elemType, params int[] dims)
        {
            // Random values are generated on the host for any size, and the flags are ignored.
            return engine.CreateMatrix(Matrix.Rand(elemType, dims));
        }

        /// <summary>
        /// Returns a random generated Matrix, whose entries are normally distributed
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix elements.</param>
        /// <param name="dims">Dimensions of the matrix.</param>
        /// <returns>Matrix.</returns>
        public Matrix Randn(AllocationFlags flags, Type elemType, params int[] dims)
        {
            return engine.CreateMatrix(Matrix.Randn(elemType, dims));
        }
         
        /// <summary>
        /// Creates a new complex matrix from the array of element values
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elems">Matrix elements</param>
        /// <param name="dims">Matrix dimensions</param>
        /// <returns>Matrix</returns>
        public ComplexMatrix Complex(AllocationFlags flags, Array elems, params int[] dims)
        {
            return new HyComplexMatrix(this.engine, elems, dims);
        }

        /// <summary>
        /// Returns Complex Matrix type from nominal type
        /// </summary>
        private static Type ComplexElemType(Type t)
        {
            // Only float and double have complex counterparts. Any other real element type throws
            // NotSupportedException.
            if (t == typeof(float)) return typeof(FltComplex);
            else if (t == typeof(double)) return typeof(Complex);
            else throw new NotSupportedException();
        }


        /// <summary>
        /// Creates a new complex matrix from a real 2D matrix
        /// </summary>
        /// <param name="re">Real values</param>
        /// <returns>Matrix</returns>
        public ComplexMatrix Complex(Matrix re)
        {
            // fast approach for small matrices
            if (re.numel < 512)
            {
                // BeginRead is called before the element-wise lambda reads re[ind] on the host.
                re.BeginRead();
                // Each element is constructed as a double-based Complex, whichever element type
                // ComplexElemType reports.
                return engine.CreateMatrix(new ComplexMatrix(ComplexElemType(re.elemType), re.dims, (int[] ind) => new Complex(re[ind])));
            }

            // get function from reduction engine
            IEvaluationStack stack = engine.EvaluationStack;
            if (!engine.RuntimeReductionEngine.FunctionCall(new QFunctionKey("complex", 1), stack,
                new QValue[] { (QValue)re }))
            {
                throw new NotImplementedException();
            }
            return (ComplexMatrix)stack.PopValue();
        }
        
        /// <summary>
        /// Creates a new complex matrix from components
        /// </summary>
        /// <param name="re">Real value</param>
        /// <param name="im">Imaginary value</param>
        /// <returns>Matrix</returns>
        public ComplexMatrix Complex(Matrix re, Matrix im)
        {
            // fast approach for small matrices
            if (re.numel < 512)
            {
                re.BeginRead();
                // Both operands are prepared for host reads, since the lambda reads from each.
                im.BeginRead();
                return engine.CreateMatrix(new ComplexMatrix(ComplexElemType(re.elemType), re.dims, (int[] ind) => new Complex(re[ind], im[ind])));
            }

            // get function from reduction engine
            IEvaluationStack stack = engine.EvaluationStack;
            if (!engine.RuntimeReductionEngine.FunctionCall(new QFunctionKey("complex", 2), stack,
                new QValue[] { (QValue)re, (QValue)im }))
            {
                throw new NotImplementedException();
            }
            return (ComplexMatrix)stack.PopValue();
        }

        /// <summary>
        /// Returns a constant-valued complex matrix
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix elements.</param>
        /// <param name="value">Value of matrix elements.</param>
        /// <param name="dims">Matrix dimensions.</param>
        /// <returns>A complex matrix</returns>
        public ComplexMatrix ConstantComplexMatrix(AllocationFlags flags, Type elemType, Complex value, params int[] dims)
        {
            IEvaluationStack stack = engine.EvaluationStack;
            if (CoreUtils.Prod64(dims) <= 512)
            {
                return engine.CreateMatrix(ComplexMatrix.ConstantMatrix(elemType, value, dims));
            }
            else if (dims.Length <= 3)
            {
                // Same layout as ConstantMatrix: the dimensions first, then the complex value,
                // passed to __cconst with an arity of the dimension count plus one.
                QValue[] stackvals = new QValue[1 + dims.Length];
                for (int i = 0; i < dims.Length; i++)
                    stackvals[i] = (QValue)dims[i];
                stackvals[dims.Length] = (QValue)value;

                if (!engine.RuntimeReductionEngine.FunctionCall(new QFunctionKey("__cconst", stackvals.Length), stack,
                    stackvals))
                {
                    throw new NotImplementedException();
                }
            }
            else if (!engine.RuntimeReductionEngine.FunctionCall(new QFunctionKey("__cconst", 2), stack,
                new QValue[] { (QValue)value, (QValue)vec(dims) }))
            {
                Missing("zeros");
            }
            return (ComplexMatrix)stack.PopValue();
        }

        /// <summary>
        /// Allocates unintiialized complex matrix.
        /// </summary>
        /// <param name="flags">Allocation flags</param>
        /// <param name="elemType">Type of matrix element. This is the type of real or imaginary part of elements.</param>
        /// <param name="dims">Matrix dimensions</param>
        /// <returns>Matrix</returns>
        public ComplexMatrix CAlloc(AllocationFlags flags, Type elemType, params int[] dims)
        {
            // elemType is ignored here, and the storage is passed as null.
            return new HyComplexMatrix(this.engine, null, dims);
        }
        
        /// <summary>
        /// Helper function to efficiently create Matrix of row-vector shape
        /// </summary>
        private Matrix vec(params int[] v)
        {
            Array elems;
            // The vector's element type follows the environment's scalar type, so that the shape
            // vector matches what the core-library overloads expect. Any other scalar type throws.
            switch (engine.TypeEnvironment.ScalarType) // currently does not support extended types
            {
                case ScalarTypes.Single:
                    float[] val1 = new float[v.Length];
                    for (int i = 0; i < v.Length; i++) val1[i] = v[i];
                    elems = val1;
                    break;
                case ScalarTypes.Double:
                    double[] val2 = new double[v.Length];
                    for (int i = 0; i < v.Length; i++) val2[i] = v[i];
                    elems = val2;
                    break;
                case ScalarTypes.Half:
                    HalfFloat[] val3 = new HalfFloat[v.Length];
                    // The value is converted to double first because the HalfFloat conversion used
                    // here takes a double. Integers above the half-precision exact range lose
                    // precision.
                    for (int i = 0; i < v.Length; i++) val3[i] = (HalfFloat)(double)v[i];
                    elems = val3;
                    break;
                default: throw new NotImplementedException();
            }
            
            // The vector is always shaped 1 x n, so for dims {2, 3, 4, 5} the result is the row
            // vector [2 3 4 5].
            return New(AllocationFlags.None, elems, 1, v.Length);
        }
    }
}
