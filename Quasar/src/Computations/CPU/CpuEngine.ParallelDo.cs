using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Quasar.Compiler;
using Quasar.Interpreter;
using Quasar.Profiler;
using Quasar.TypeSystem;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;

namespace Quasar.Computations.CPU
{
    /// <summary>
    /// The CPU computation engine. In combination with the Cpu kernel compiler
    /// the CpuEngine can be used to write parallel computation kernels.
    /// </summary>
    public sealed partial class CpuEngine
    {
        #region IComputationEngine Members
        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public void ArrayGetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode)
        {
            QValue[] indices;
            int[] indicesUI;
            bool useUIOverload, indicesIsMatrix;

            ExtractIndices(num_indices, out indices, out indicesUI, out useUIOverload, out indicesIsMatrix);

            for (; ; )
            {
                switch (x.type)
                {
                    case QValue.Types.QVT_VOID:
                        // in order to detect assignment building
                        x = stack.Pop();
                        continue;
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                    case QValue.Types.QVT_CELLMATRIX:
                        {
                            QValue res;
                            int ndims = (int)CoreLibrary.ndims(x);
                            // A single matrix index with no more elements than the array's
                            // dimensions is read as one coordinate vector, not as a list of linear
                            // indices. Example: A[[2,3]] on a 2-D array reads element (2,3).
                            if (indicesIsMatrix && ndims > 1 && ((Matrix)indices[0].value).numel <= ndims)
                                // vector-overload  A[ [v1, v2, v3, v4 ...] ]
                                res = ArrayGetAt(x, (int[])GenericTypes.Cast(((Matrix)indices[0].value).raw, typeof(int)), boundsMode);
                            else if (useUIOverload)
                                // direct uint overload   A[v1, v2, v3, v4 ...]
                                res = ArrayGetAt(x, indicesUI, boundsMode);
                            else
                                // auto-boxed slice access  A[v1, v2, v3, v4 ...]
                                res = ArrayGetSliceAt(x, indices, boundsMode);
                            stack.Push(res);
                            return;
                        }
                    case QValue.Types.QVT_STRING:
                        {
                            QValue res;
                            if (useUIOverload)
                                res = InterpreterAux.StringGetAt(this, x, boundsMode, indicesUI);
                            else
                                res = InterpreterAux.StringGetSliceAt(this, x, boundsMode, indices);
                            stack.Push(res);
                            return;
                        }
                    default:
                        // try for faster processing...
                        try
                        {
                            // Other types are handed to rre. On success, the result is the value
                            // it left on top of the stack.
                            if (rre.ArrayGetSliceAt(x, indices, boundsMode))
                            {
                                // obj.Data[B1, f, n,m] -> obj
                                QValue res = stack.Pop();
                                stack.Push(res);
                                return;
                            }
                        }
                        finally
                        {
                            // The boxed indices are disposed whether or not the handler succeeds
                            // or throws. On the matrix and string paths above they are not
                            // disposed here.
                            foreach (QValue q in indices)
                                q.Dispose();
                        }
                        break;
                }

                // Reached only when rre did not handle the type, because every handled case
                // returns.
                throw new ApplicationException(String.Format("Slice access [] is not supported for objects of type `{0}`", x.TypeName));
            }
        }
        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void ArraySetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode)
        {
            // The value to assign sits above the target and the indices on the stack, so it is
            // popped first.
            QValue y = stack.Pop();

            QValue[] indices;
            int[] indicesUI;
            bool useUIOverload, indicesIsMatrix, release = false;

            ExtractIndices(num_indices, out indices, out indicesUI, out useUIOverload, out indicesIsMatrix);

            while (x.type == QValue.Types.QVT_VOID)
            {
                // a = function().b = 2;
                // the variable on the left side was never created
                // in order to detect assignment building, as an exception
                x = stack.Pop();
                // x was popped in place of a never-created variable, so this method owns it and
                // disposes it after the assignment.
                release = true;
            }

            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        int ndims = (int)CoreLibrary.ndims(x);

                        if (indicesIsMatrix && ndims > 1 && ((Matrix)indices[0].value).numel <= ndims)
                            // vector-overload  A[ [v1, v2, v3, v4 ...] ]
                            ArraySetAt(x, (int[])GenericTypes.Cast(((Matrix)indices[0].value).raw, typeof(int)), y, boundsMode);
                        else if (useUIOverload)
                            // direct uint overload   A[v1, v2, v3, v4 ...]
                            ArraySetAt(x, indicesUI, y, boundsMode);
                        else // auto-boxed slice access  A[v1, v2, v3, v4 ...]
                            ArraySetSliceAt(x, indices, y, boundsMode);

                        break;
                    }
                default:
                    // try for faster processing...
                    bool handled;
                    try
                    {
                        handled = rre.ArraySetSliceAt(x, indices, y, boundsMode);
                        if (handled)
                            // obj.Data[B1, f, n,m] -> obj
                            y = stack.Pop();
                    }
                    finally
                    {
                        foreach (QValue q in indices)
                            q.Dispose();
                    }

                    if (!handled)
                        throw new ApplicationException(
                            String.Format(
                                "Slice assignment [] is not supported for objects of type `{0}`",
                                x.TypeName));
                    break;
            }

            if (release)
                x.Dispose();

            // The assigned value is pushed back so the assignment can be used as an expression.
            stack.Push(y);
        }

        /// <summary>
        /// Multiassign on the CPU engine
        /// </summary>
        public void MVAssign(int num_args)
        {
            // Only matrices, complex matrices and multi-variable references are spread across
            // num_args stack slots; any other value is pushed back unchanged.
            QValue x = stack.PopValue();

            // x must maintain a list of multiple variable references
            if (x.type == QValue.Types.QVT_MATRIX || x.type == QValue.Types.QVT_CELLMATRIX)
            {
                Matrix m = (Matrix)x.value;
                if (m.numel != num_args)
                    throw new ApplicationException("Invalid number of variables for multi-assignment!");

                // PopValue handed over a reference, released once the elements are pushed, as in
                // the complex branch below; cell elements are pushed with their own reference.
                m.BeginRead();
                for (int i = 0; i < num_args; i++)
                    stack.PushRef(m.GetAt(i));
                m.Release();
            }
            else if (x.type == QValue.Types.QVT_COMPLEXMATRIX)
            {
                // Convert to a vector of scalars
                ComplexMatrix m = (ComplexMatrix)x.value;
                if (m.numel != num_args)
                    throw new ApplicationException("Invalid number of variables for multi-assignment!");

                m.BeginRead();
                for (int i = 0; i < num_args; i++)
                    stack.Push(m[i]);
                m.Release();
            }
            else if (x.type == QValue.Types.QVT_MULTIVAR_REF)
            {
                QMultiVarRef m = ((QMultiVarRef)x.value);
                if (m.refs.Length != num_args)
                    throw new ApplicationException("Invalid number of variables for multi-assignment!");

                for (int i = 0; i < num_args; i++)
                    stack.Push(m.refs[i]);
            }
            else
            {
                stack.Push(x);
            }
        }

        /// <summary>
        /// Return the correct file extension for a module (on Linux and MacOs different file extensions are used).
        /// </summary>
        /// <returns></returns>
        private string GetModuleExt()
        {
            string fileext;
            switch (RuntimeSystem.Platform)
            {
                case RuntimeSystem.Platforms.MacOS:
                    fileext = ".dylib";
                    break;
                case RuntimeSystem.Platforms.Unix:
                    fileext = ".so";
                    break;
                default:
                    fileext = ".dll";
                    break;
            }

            // Add architecture specific extension
            string arch = IntPtr.Size == 8 ? ".64" : ".32";

            // Add scalar type
            if (runtimeSettings.TypeEnvironment.ScalarType == ScalarTypes.Double)
                arch += "D";

            return arch + fileext;
        }

        /// <summary>
        /// Loads a CPU kernel module (containing the compiled and linked kernel functions of a certain module)
        /// either from a file (fileName and moduleName parameters) or from an assembly (that interfaces a mixedmode CPU
        /// plugin) that programatically imports the module directly from its EXE.
        /// </summary>
        /// <param name="assembly">The assembly that can be used to import the module (see remarks)</param>
        /// <param name="fileName">The file name of the module that should be loaded (see remarks). If assembly is null
        /// then fileName must be non-null.</param>
        /// <param name="moduleName">The module name that is contained within the module.</param>
        /// <param name="flags"></param>
        /// <param name="callingModulePath"></param>
        /// <returns>
        /// true if the module has successfully been loaded, false otherwise
        /// </returns>
        public bool LoadModule(Assembly assembly, string fileName, string moduleName, RegisterModuleFlags flags, string callingModulePath)
        {
            bool success = false;
            if (assembly == null)
            {
                // A name that lacks a platform extension gets one. A trailing ".32" or ".64" is
                // removed first, so that it is not doubled.
                if (fileName != null && !IsValidModuleExtension(fileName))
                {
                    // If we received an invalid extension e.g. file.32 then we correct this
                    if (fileName.EndsWith(".32") || fileName.EndsWith(".64"))
                        fileName = fileName.Substring(0, fileName.Length - 3);

                    // Add standard module extension
                    fileName += GetModuleExt();
                }

                // A null fileName skips the disk lookup and is passed straight to the loader.
                if (fileName == null || RuntimeSystem.ResolveNativeModule(ref fileName, callingModulePath))
                {
                    LoadModule(fileName, moduleName);   // fileName will be converted to its full form
                    success = true;
                }
                else if ((flags & RegisterModuleFlags.RMF_LOAD_CPUMODULE) > 0)
                    throw new System.IO.FileNotFoundException("Could not find module " + fileName, fileName);
            }
            else
                success = LoadModuleFromAssembly(assembly, moduleName);

            return success;
        }

        /// <summary>
        /// Load a module directly from memory
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="moduleName"></param>
        /// <param name="flags"></param>
        /// <param name="options"></param>
        public void LoadModuleFromData(byte[] bytes, string moduleName, RegisterModuleFlags flags, RegisterModuleOptions options)
        {
            if (options == RegisterModuleOptions.RM_CPU_MODULE)
            {
                // Get filename extension (.32.so, .32.dll, ...)
                string arch, ext, fltType;
                GetArchitectureAndExtension(out arch, out ext, out fltType);

                // Dynamically create a native module filename
                string filename = System.IO.Path.Combine(RuntimeSystem.GetIntermediateDir(), moduleName + fltType + arch);

                // Write module to disk                
                System.IO.File.WriteAllBytes(filename, bytes);

                // Load module
                LoadModule(filename, moduleName);
            }
        }

        /// <summary>
        /// Check if the module extension is valid for the current platform.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        [SuppressMessage("ReSharper", "ConvertIfStatementToReturnStatement")]
        private static bool IsValidModuleExtension(string fileName)
        {
            // Only the last extension is checked, so "m.64.dll" yields ".dll" and is accepted.
            string ext = System.IO.Path.GetExtension(fileName).ToLower();
            return ext == ".dll" || ext == ".so" || ext == ".dylib";
        }

        /// <summary>
        /// Launches a given kernel function <paramref name="fn"/> in parallel to every element 
        /// of a certain matrix
        /// </summary>
        /// <param name="args">[dim + varargs + kernel]</param>
        /// <returns>varargs from kernel are returned, or QValue.Empty</returns>
        [ReturnValue(typeof(CoreLibrary.TypeInference), "paralleldo_typechecker")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects), Description(
@"Function: parallel_do

Launches a given kernel function `fn` in parallel to every element 
of a certain matrix

: function [] = parallel_do(dim,varargs,fn : kernel_function)

A kernel function is a Quasar function with a special attribute 
`__kernel__`, that can be parallelized. Kernel functions are 
launched in parallel on every element of a certain matrix, using 
the `parallel_do` built-in function. The `__kernel__` attribute 
specifies that the function should be natively compiled for the 
targeted computation engine (e.g. CUDA, CPU). Consequently, 
`__kernel__` functions are considerably faster than regular 
functions")]
        [Category("Parallel Programming")]
        public QValue ParallelDo(params QValue[] args)
        {
            QValue xFn = args[args.Length - 1];

            // Process the parallel_do specification matrix
            QValue xSpec = args[0];
            int kernelStart = args.Length - 2;
            int dim1, dim2, dim3;
            int offset1, offset2, offset3;

            switch (xSpec.type)
            {
                case QValue.Types.QVT_MATRIX:
                    Matrix m = (Matrix)xSpec.value;
                    m.BeginRead();
                    float[] f = (float[])GenericTypes.Cast(m.raw, typeof(float));
                    // A column vector (numdims 1, dim2 1, more than one element) is treated as 2-D
                    // so it takes the dims-plus-offsets branch; a single row vector stays 1-D and
                    // holds only the dims.
                    int numdims = m.numdims == 1 && m.dim2 == 1 && m.numel > 1 ? 2 : m.numdims;

                    if (numdims == 1 && m.dim1 == 1)
                    {
                        dim1 = (int)f[0];
                        dim2 = m.numel > 1 ? (int)f[1] : 1;
                        dim3 = m.numel > 2 ? (int)f[2] : 1;

                        offset1 = offset2 = offset3 = 0;
                    }
                    else if (numdims == 2)
                    {
                        dim1 = (int)f[0];
                        dim2 = m.dim2 > 1 ? (int)f[1] : 1;
                        dim3 = m.dim2 > 2 ? (int)f[2] : 1;

                        // For a 2-row spec, the second row starts at index m.dim2 in f and holds
                        // the block sizes. Example: [64,32;8,4] gives dims 64x32 and blocks 8x4,
                        // so the grid is 8x8.
                        offset1 = (int)f[m.dim2];
                        // A missing block entry defaults to 1, unlike the 1-D branch where offsets
                        // stay 0 and so trigger automatic block sizing below.
                        offset2 = m.dim2 > 1 ? (int)f[m.dim2 + 1] : 1;
                        offset3 = m.dim2 > 2 ? (int)f[m.dim2 + 2] : 1;
                    }
                    else
                        throw new InvalidOperationException("parallel_do: the first argument should be a vector!");
                    break;
                case QValue.Types.QVT_SCALAR:
                    dim1 = 1;
                    dim2 = Convert.ToInt32(xSpec.value);
                    dim3 = 1;

                    offset1 = offset2 = offset3 = 0;
                    break;
                default:
                    throw new InvalidOperationException("parallel_do: the first argument should be a vector!");
            }

            if (dim1 < 0 || dim2 < 0 || dim3 < 0)
                throw new InvalidOperationException(String.Format("(parallel_do) one of the loop dimensions is negative (got {0}x{1}x{2})!", dim1, dim2, dim3));

            // Load kernel function
            if (!(xFn.value is QLambdaExpression expr) || expr.functionDescriptor == null
                || expr.functionDescriptor.functionType != FunctionTypes.KernelFunction)
                throw new InvalidOperationException(
                    "(parallel_do) Kernel function expected! Check if the corresponding function / lambda expression is declared with the __kernel__ attribute!");

            FunctionDescriptor kf = expr.functionDescriptor;
            if ((kf.platformTargets & PlatformTargets.CPU) == 0)
                throw new InvalidOperationException(String.Format(
                    "parallel_do: kernel function '{0}' was not compiled for the CPU!",
                    kf.name));

            // kernelStart counts the arguments between the spec and the function. The error
            // message adds 2 for those two when reporting the expected total.
            if (kf.inArgs.Length != kernelStart)
                throw new InvalidOperationException(
                    String.Format("parallel_do: invalid number of input arguments, {0} arguments expected!",
                                  2 + kf.inArgs.Length));

            // Swap dimensions if required
            if (kf.flags.HasFlag(FunctionFlags.RowVectorKernel) && dim2 == 1)
            {
                if (dim1 > 1)
                {
                    // swap zero dim with first dim
                    Math2.Swap(ref dim1, ref dim2);
                    Math2.Swap(ref offset1, ref offset2);
                }
                else if (dim3 > 1)
                {
                    // swap zero dim with second dim
                    Math2.Swap(ref dim3, ref dim2);
                    Math2.Swap(ref offset3, ref offset2);
                }
            }
            else if (kf.flags.HasFlag(FunctionFlags.ColVectorKernel) && dim1 == 1)
            {
                // Column-vector kernels iterate over dim1, so dim3 is moved into it when dim1 is
                // 1.
                Math2.Swap(ref dim1, ref dim3);
                Math2.Swap(ref offset1, ref offset3);
            }

            // Check target size
            int totalSize = dim1 * dim2 * dim3;
            // An empty domain is valid only when no closure outputs are expected. Otherwise the
            // output arguments would never be written, so it throws.
            if (totalSize == 0)
            {
                if (kf.outArgs.Length > 0 && expr.closure != null)
                    throw new InvalidOperationException(
                        String.Format("(parallel_do) One of the dimensions [{0},{1},{2}] is zero!", dim1, dim2, dim3));
                return QValue.Empty;
            }

            //--- Start profiling ---
            int prof_id = 0;
            int retThreads = maxThreads;
            int[] gridShape = null;
            int[] blockShape = null;

            if (profiler != null)
                profiler.CpuProfilingStart(out prof_id);

            try
            {
                // Calculate block dimensions if not provided
                // Skip this for small matrices as parallel access will be slower than serial
                if (offset1 == 0)
                {
                    // Below maxThreadsPerBlock elements the kernel runs as one thread with 1x1x1
                    // blocks, so the grid equals the data dimensions.
                    if (dim1 * dim2 * dim3 < maxThreadsPerBlock)
                    {
                        // Small matrix, do it serial
                        offset1 = 1;
                        offset2 = 1;
                        offset3 = 1;
                        retThreads = 1;
                    }
                    // Otherwise, calculate a 2d block size (size 3d kernels)
                    else if (!IsSizeSupported(dim1, dim2, dim3, kf.ndims,
                             kf.flags.HasFlag(FunctionFlags.UseSharedMemory),
                             out offset1, out offset2, out offset3))
                    {
                        throw new InvalidOperationException();
                    }
                }
                else if (dim1 % offset1 > 0 || dim2 % offset2 > 0 || dim3 % offset3 > 0)
                    throw new InvalidOperationException(
                        String.Format("(parallel_do) The data dimensions ({0}x{1}x{2}) must be a multiple of the block dimensions ({3}x{4}x{5}).",
                                    dim1, dim2, dim3, offset1, offset2, offset3));

                // Grid and block arrays are stored with dim2 first and dim1 second. The profiler
                // call in finally swaps them back to dim1, dim2, dim3 order.
                gridShape = new[] { dim2 / offset2, dim1 / offset1, dim3 / offset3 };
                blockShape = new[] { offset2, offset1, offset3 };

                var nativeArgs = new List<QValue>();

                // The native kernel receives the user arguments without the spec and the function,
                // followed by the grid shape, block shape and thread count, always in this order.
                nativeArgs.AddRange(args.Subarray(1, args.Length - 2));       // remove dim and function
                nativeArgs.Add(new Matrix(gridShape, new[] { 3 }));			// d_bx
                nativeArgs.Add(new Matrix(blockShape, new[] { 3 }));  // d_tx
                nativeArgs.Add(retThreads);

                // Invoke the kernel code
                NativeCall(kf, nativeArgs.ToArray(), expr.closure);

                // Process return value of the kernel launch
                return ProcessReturnValue(args, expr, kf);

            }
            finally
            {
                // gridShape and blockShape are still null if an exception is thrown before they
                // are assigned, for example on a non-divisible block size. Indexing them here
                // would then raise a different exception that hides the original one.
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(prof_id, CPUCommandTypes.KernelLaunch,
                        retThreads, new[]
                            {
                                gridShape[1], gridShape[0], gridShape[2],
                                blockShape[1], blockShape[0], blockShape[2]
                            }, kf.declaring_module, kf.symbol_name);
            }
        }

        private QValue ProcessReturnValue(QValue[] args, QLambdaExpression expr, FunctionDescriptor kf)
        {
            // Collect return arguments
            QValue ret;
            if (kf.outArgs.Length > 0 && expr.closure != null)
            {
                expr.closure.BeginRead();
                QValue[] returnArgs = new QValue[kf.outArgs.Length];
                int i = 0;
                // Output fields are matched to kf.outArgs by order of appearance in the closure's
                // field dictionary, so the two orders must agree.
                foreach (TypedFieldInfo fi in expr.closure.TypeInfo.typedObjectDef.fields.Values)
                {
                    if ((fi.flags & TypedFieldFlags.KernelOutputArgument) > 0)
                    {
                        returnArgs[i] = expr.closure.GetValue(this, fi.name);

                        QValue instance;
                        int vecLength = kf.outArgs[i].type.typeLength ?? 0;

                        switch (kf.outArgs[i].typeId)
                        {
                            case KTypeId.scalar:
                            case KTypeId.iscalar:
                                instance = new QValue(0.0);
                                break;
                            case KTypeId.cscalar:
                                instance = new QValue(default(Complex));
                                break;
                            case KTypeId.vec:
                            case KTypeId.mat:
                            case KTypeId.cube:
                            case KTypeId.cvec:
                            case KTypeId.cmat:
                            case KTypeId.ccube:
                                // Matrix-typed outputs are returned as they are. i is advanced
                                // here because `continue` skips the i++ at the end of the block.
                                i++;
                                continue;
                            case KTypeId.vecX:
                            case KTypeId.ivecX:
								instance = new QValue(matrixFactory.ConstantMatrix(AllocationFlags.ForceCPUTarget, typeEnvironment.NativeScalarType, 0.0, 1, vecLength));
                                break;
                            case KTypeId.cvecX:
								instance = new QValue(matrixFactory.ConstantComplexMatrix(AllocationFlags.ForceCPUTarget, typeEnvironment.NativeComplexType, default(Complex), 1, vecLength));
                                break;
                            default:
                                throw new InvalidOperationException();
                        }

                        // After reading the result, the closure field is reset to a fresh zero
                        // value of the same kind, so a later launch does not see this launch's
                        // output. The local reference is then released.
                        expr.closure.SetValue(this, fi.name, instance);
                        CoreLibrary.Release(instance);
                        i++;
                    }
                }
                // A single output is returned directly, and several are wrapped in a QMultiVarRef
                // that MVAssign unpacks.
                ret = returnArgs.Length == 1 ? returnArgs[0] : new QMultiVarRef(returnArgs);
            }
            else
                ret = QValue.Empty;
            return ret;
        }

        private static string GetErrorDescription(ErrorArgs error)
        {
            string desc;
            switch (error.code)
            {
                case ErrorCodes.OutOfBounds:
                    desc = "index out of bounds detected";
                    break;
                case ErrorCodes.Overflow:
                    desc = "integer overflow detected";
                    break;
                case ErrorCodes.UserError:
                    desc = "error from user-code";
                    break;
                case ErrorCodes.NanOrInf:
                    desc = "NaN (Not a number) or Inf (Infinite) value detected";
                    break;
                case ErrorCodes.NaN:
                    desc = "NaN (Not a number) value detected";
                    break;
                case ErrorCodes.AssertionFailed:
                    desc = "assertion failed";
                    break;
                case ErrorCodes.DynMemBlockSizeTooLarge:
                    desc = "the requested data dimensions for dynamic allocation were too large";
                    break;
                case ErrorCodes.DynMemOutOfMemory:
                    desc = "not sufficient memory in the dynamic memory pool";
                    break;
                case ErrorCodes.DynMemInvalidState:
                    desc = "the CPU dynamic memory system entered an invalid state";
                    break;
                default:
                    desc = String.Format("unspecified error: {0}", (int)error.code);
                    break;
            }
            return desc;
        }

        /// <summary>
        /// Launches a given kernel function <paramref name="fn"/> in *serial* to every element 
        /// of a certain matrix
        /// </summary>
        /// <param name="args">[dim + varargs + kernel]</param>
        /// <returns>QValue.Empty</returns>
        [ReturnValue(typeof(CoreLibrary.TypeInference), "paralleldo_typechecker")]
        [Function(flags = BuiltInFunctionFlags.HasSideEffects), Description(
@"Function: serial_do

Lauches a given kernel function `fn` in *serial* to every element 
of a certain matrix

: function [] = serial_do(dim,varargs,fn : kernel_function)

The parameters of the serial_do function are exactly the same
as those of <parallel_do>. The main difference between serial_do
and parallel_do is that the operations are performed sequentially
rather than in parallel. This is useful for algorithms that
cannot be parallelized (or that are very difficult to parallelize).
Generally, the serial operations will be performed by the host CPU.

See also: <parallel_do>")]
        [Category("Parallel Programming")]
        public QValue SerialDo(params QValue[] args)
        {
            QValue xFn = args.Last();

            // Process the parallel_do specification matrix
            QValue xSpec = args[0];
            int kernelStart = args.Length - 2;
            int dim1, dim2, dim3;

            switch (xSpec.type)
            {
                case QValue.Types.QVT_MATRIX:
                    Matrix m = (Matrix)xSpec.value;
                    // Unlike ParallelDo, the spec holds only dimensions here. A second row, if
                    // present, is ignored, and the kernel always runs with 1x1x1 blocks on one
                    // thread.
                    if (m.numdims == 1)
                    {
                        dim1 = (int)m[0];
                        dim2 = m.numel > 1 ? (int)m[1] : 1;
                        dim3 = m.numel > 2 ? (int)m[2] : 1;
                    }
                    else if (m.numdims == 2)
                    {
                        dim1 = (int)m[0, 0];
                        dim2 = m.dim2 > 1 ? (int)m[0, 1] : 1;
                        dim3 = m.dim2 > 2 ? (int)m[0, 2] : 1;
                    }
                    else
                        throw new InvalidOperationException("parallel_do: the first argument should be a vector!");
                    break;
                case QValue.Types.QVT_SCALAR:
                    dim1 = 1;
                    dim2 = Convert.ToInt32(xSpec.value);
                    dim3 = 1;
                    break;
                default:
                    throw new InvalidOperationException("parallel_do: the first argument should be a vector!");
            }

            if (dim1 < 0 || dim2 < 0 || dim3 < 0)
                throw new InvalidOperationException(String.Format("(serial_do) one of the loop dimensions is negative (got {0}x{1}x{2})!", dim1, dim2, dim3));

            // Load kernel function
            if (!(xFn.value is QLambdaExpression expr) || expr.functionDescriptor == null
                || expr.functionDescriptor.functionType != FunctionTypes.KernelFunction)
                throw new InvalidOperationException(
                    "(serial_do) Kernel function expected! Check if the corresponding function / lambda expression is declared with the __kernel__ attribute!");

            FunctionDescriptor kf = expr.functionDescriptor;
            if (kf.inArgs.Length != kernelStart)
                throw new InvalidOperationException(
                    String.Format("serial_do: invalid number of input arguments, {0} arguments expected!",
                                   2 + kf.inArgs.Length));

            // Check if data is empty
            int totalSize = dim1 * dim2 * dim3;
            if (totalSize == 0)
            {
                if (kf.outArgs.Length > 0 && expr.closure != null)
                    throw new InvalidOperationException(
                        String.Format("(serial_do) One of the dimensions [{0},{1},{2}] is zero!",
                                      dim1, dim2, dim3));
                return QValue.Empty;
            }

            //--- Start profiling ---
            int prof_id = 0;
            int[] gridShape = null;
            if (profiler != null)
                profiler.CpuProfilingStart(out prof_id);

            try
            {
                // The same dim2-first order as in ParallelDo is used, so kernels compiled for
                // either entry point read the grid the same way.
                gridShape = new[] { dim2, dim1, dim3 };
                int[] blockShape = { 1, 1, 1 };

                var nativeArgs = new List<QValue>();
                nativeArgs.AddRange(args.Subarray(1, args.Length - 2));			// remove dim and function
                nativeArgs.Add(new Matrix(gridShape, new[] { 3 }));				//d_bx
                nativeArgs.Add(new Matrix(blockShape, new[] { 3 }));			//d_tx
                nativeArgs.Add(1);												//numThreads

                // Invoke the kernel code
                NativeCall(kf, nativeArgs.ToArray(), expr.closure);

                // Process return value of the kernel launch
                return ProcessReturnValue(args, expr, kf);
            }
            finally
            {
                if (profiler != null)
                    profiler.CpuProfilingEndKernelLaunch(prof_id, CPUCommandTypes.KernelLaunch,
                        1, new[]
                            {
                                gridShape[1], gridShape[0], gridShape[2],
                                1, 1, 1
                            }, kf.declaring_module, kf.name);
            }
        }
        #endregion

        /// <summary>
        /// Calculates the block dimensions for a kernel launch of the given data dimensions.
        /// </summary>
        /// <returns>true if the data dimensions are supported, false otherwise</returns>
        public static bool IsSizeSupported(int dim1, int dim2, int dim3, int kernelNumDims, bool useSharedMemory, out int blkdim1, out int blkdim2, out int blkdim3)
        {
            // The CUDA block-shape calculation is reused with the CPU limit on threads per block.
            return CUDA.CuEngine.CalculateBlockShape(null, maxThreadsPerBlock, useSharedMemory, dim1, dim2, dim3, kernelNumDims, out blkdim1, out blkdim2, out blkdim3);
        }

        #region FFT/DFT
        //-----------------------------------------------------------------------------------------------------------------
        //
        // 1D, ... , ND transforms
        //
        //-----------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Core 1D Fourier transformation routine. Computes the 1D DFT of x along the last dimension
        /// that has a size greater than one.
        /// </summary>
        /// <param name="dir">fftw_direction.Forward for FFT, fftw_direction.Backward for IFFT</param>
        /// <param name="x">x is a real-valued or complex-valued matrix</param>
        /// <returns>a complex-valued matrix containing the Fourier transform of x</returns>
        private QValue fft1(QValue x, fftw_direction dir)
        {
            switch (x.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return x;								 // noop

                case QValue.Types.QVT_MATRIX:
                {
                    // The inverse transform exists only as complex to complex, so a real input is
                    // converted to complex first. The forward transform takes the real input
                    // directly.
                    if (dir != fftw_direction.Forward)
                    {
                        // convert to complex, then do the fft
                        CoreUtils.Assign(ref x, CoreLibrary.complex(x));
                        goto case QValue.Types.QVT_COMPLEXMATRIX;
                    }

                    Matrix xmat = (Matrix)x.value;
                    // The output precision follows the engine's scalar type: single-precision
                    // complex for float, otherwise double.
                    ComplexMatrix x_out = new ComplexMatrix(FltType == typeof(float) ? typeof(FltComplex) : typeof(Complex), xmat.dims);

                    fft.fft1(xmat, x_out);
                    return x_out;
                }
                case QValue.Types.QVT_COMPLEXMATRIX:
                {
                    // here we do fft/ifft
                    ComplexMatrix xmat = (ComplexMatrix)x.value;
                    ComplexMatrix x_out = new ComplexMatrix(FltType == typeof(float) ? typeof(FltComplex) : typeof(Complex), xmat.dims);

                    fft.fft1(xmat, ref x_out, dir);
                    return x_out;
                }

                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Core 2D Fourier transformation routine. Computes the 2D DFT of x along the first (dim=0)
        /// and second (dim=1) dimension of x
        /// </summary>
        /// <param name="dir">fftw_direction.Forward for FFT, fftw_direction.Backward for IFFT</param>
        /// <param name="x">x is a real-valued or complex-valued matrix</param>
        /// <returns>a complex-valued matrix containing the Fourier transform of x.</returns>
        private QValue fft2(QValue x, fftw_direction dir)
        {
            switch (x.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return x;//noop
                case QValue.Types.QVT_MATRIX:
                    {
                        if (dir != fftw_direction.Forward)
                        {
                            // convert to complex, then do the fft
                            CoreUtils.Assign(ref x, CoreLibrary.complex(x));
                            goto case QValue.Types.QVT_COMPLEXMATRIX;
                        }

                        Matrix xmat = (Matrix)x.value;
                        ComplexMatrix x_out = new ComplexMatrix(ComplexFltType, xmat.dims);

                        fft.fft2(xmat, x_out);
                        return x_out;
                    }
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        // here we do fft/ifft
                        ComplexMatrix xmat = (ComplexMatrix)x.value;
                        ComplexMatrix x_out = new ComplexMatrix(ComplexFltType, xmat.dims);

                        fft.fft2(xmat, ref x_out, dir);
                        return x_out;
                    }
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Computes the 3D DFT of x along the first (dim=0), second (dim=1) and third (dim=3) 
        /// dimension of x.
        /// </summary>
        /// <param name="dir">fftw_direction.Forward for FFT, fftw_direction.Backward for IFFT</param>
        /// <param name="x">x is a real-valued or complex-valued scalar , matrix or cube</param>
        /// <returns>a complex-valued scalar, matrix or cube containing the Fourier transform of x.</returns>
        private QValue fft3(QValue x, fftw_direction dir)
        {
            switch (x.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return x;//noop
                case QValue.Types.QVT_MATRIX:
                    {
                        if (dir != fftw_direction.Forward)
                        {
                            // convert to complex, then do the fft
                            CoreUtils.Assign(ref x, CoreLibrary.complex(x));
                            goto case QValue.Types.QVT_COMPLEXMATRIX;
                        }

                        Matrix xmat = (Matrix)x.value;
                        ComplexMatrix x_out = new ComplexMatrix(ComplexFltType, xmat.dims);

                        fft.fft3(xmat, x_out);
                        return x_out;
                    }
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        ComplexMatrix xmat = (ComplexMatrix)x.value;
                        ComplexMatrix x_out = new ComplexMatrix(ComplexFltType, xmat.dims);
                        fft.fft3(xmat, ref x_out, dir);
                        return x_out;
                    }
                default:
                    throw new NotSupportedException();
            }
        }

		[ReturnValue(typeof(CpuEngine), "irealfft_typeinference")]
		[Category("Mathematics")]
		[Description(@"Function: irealfft1

Computes the real part of a 1D inverse Discrete Fourier Transform (DFT) of x along the last dimension
that has size != 1. 

:function y = irealfft1(x)

Parameters:
x - a complex-valued input matrix.

Returns:
y - a real-valued output matrix

See also:
   <fft1>, <ifft1>")]
		public QValue irealfft1(QValue x)
		{
			switch (x.type)
			{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_COMPLEXSCALAR:
					return x;
				case QValue.Types.QVT_MATRIX:
					// convert to complex, then do the ifft
					CoreUtils.Assign(ref x, CoreLibrary.complex(x));
					goto case QValue.Types.QVT_COMPLEXMATRIX;
				case QValue.Types.QVT_COMPLEXMATRIX:
					ComplexMatrix xmat = (ComplexMatrix)x.value;
					Matrix x_out = new Matrix(FltType, xmat.dims);

					fft.ifft1(xmat, ref x_out);
					return x_out;
				default:
					throw new NotSupportedException();
			}
		}

		[ReturnValue(typeof(CpuEngine), "irealfft_typeinference")]
		[Category("Mathematics")]
		[Description(@"Function: irealfft2

Computes the real part of a 2D inverse Discrete Fourier Transform (DFT) of x along the first (0) and
second (1) dimension of x

:function y = irealfft2(x)

Parameters:
x - a real-valued or complex-valued input matrix.

Returns:
y - a real-valued output matrix

See also: 
  <fft2>")]
		public QValue irealfft2(QValue x)
		{
			switch (x.type)
			{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_COMPLEXSCALAR:
					return x;
				case QValue.Types.QVT_MATRIX:
					// convert to complex, then do the ifft
					CoreUtils.Assign(ref x, CoreLibrary.complex(x));
					goto case QValue.Types.QVT_COMPLEXMATRIX;
				case QValue.Types.QVT_COMPLEXMATRIX:
					ComplexMatrix xmat = (ComplexMatrix)x.value;
					Matrix x_out = new Matrix(FltType, xmat.dims);

					fft.ifft2(xmat, ref x_out);
					return x_out;
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Computes the real part of the 3D inverse Fourier transform of x.
		/// </summary>
		/// <param name="x">a <c>QValue</c> - containing either a 
		/// <c>Matrix</c>, a <c>ComplexMatrix</c>, <c>Scalar</c> or <c>ComplexScalar</c> object</param>
		/// <returns>
		/// a real-valued matrix, or the scalar <paramref name="x"/> itself.
		/// </returns>
		[ReturnValue(typeof(CpuEngine), "irealfft_typeinference")]
		[Category("Mathematics")]
		[Description(@"Function: irealfft3

Computes the real-part of a 3D Discrete Fourier Transform (DFT) of x.

:function y = irealfft3(x)

Parameters:
x - a real-valued or complex-valued input matrix.

y - a real-valued output matrix


See also: 
  <ifft3>, <fft3>
")]
		public QValue irealfft3(QValue x)
		{
			switch (x.type)
			{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_COMPLEXSCALAR:
					return x;
				case QValue.Types.QVT_MATRIX:
					// convert to complex, then do the ifft
					CoreUtils.Assign(ref x, CoreLibrary.complex(x));
					goto case QValue.Types.QVT_COMPLEXMATRIX;
				case QValue.Types.QVT_COMPLEXMATRIX:
					ComplexMatrix xmat = (ComplexMatrix)x.value;
					Matrix x_out = new Matrix(FltType, xmat.dims);

					fft.ifft3(xmat, ref x_out);
					return x_out;
				default:
					throw new NotSupportedException();
			}
		}
        #endregion
    }
}
