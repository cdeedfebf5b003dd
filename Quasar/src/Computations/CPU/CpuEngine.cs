using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Interpreter;
using Quasar.Computations.Math;
using QuickFont;
using OpenTK.Graphics;
using Quasar.Profiler;
using Quasar.TypeSystem;
using Quasar.Compiler;
using Quasar.Computations.Runtime;

namespace Quasar.Computations.CPU
{
    public sealed partial class CpuEngine : IComputationEngine, IDisposable
    {
        /// <summary>
        /// Indexed by OperatorTypes; the constructor sets the standard binary operators to true and every
        /// other entry stays false.
        /// </summary>
        private bool[] is_std_binary_operator = new bool[(int)OperatorTypes.OP_COUNT];

        private IEvaluationStack stack;
        private int[,] binary_op_lut;
        private CpuFFT fft;
        private RuntimeReductionEngine rre = new RuntimeReductionEngine();
        readonly int maxThreads;

        //Multithreading support        
        private const int maxThreadsPerBlock = 1024;

        IMatrixFactory matrixFactory;
        TypeEnvironment typeEnvironment;
        RuntimeSettings runtimeSettings;
        CpuRuntimeAPI runtimeAPI;
        
        private NativeInterface nativeInterface;
        private ProfilerBase profiler;
        private CpuDynKernelMemoryMgr dynamicMemoryMgr;

        private readonly ArgumentDecl[] specialKernelArgDecl = new ArgumentDecl[]
        {
            new ArgumentDecl("gridDim", QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, 3, QTypeInfo.Flags.Integer, AccessModifiers.@const)) { typeId = KTypeId.ivecX },
            new ArgumentDecl("blockDim", QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, 3, QTypeInfo.Flags.Integer, AccessModifiers.@const)) { typeId = KTypeId.ivecX },
            new ArgumentDecl("nThreads", QTypeInfo.Int32) { typeId = KTypeId.iscalar }
        };

        #region Module support
        public const string ModuleName = "$CORELIB_CPU";
        private Dictionary<string, IntPtr> moduleLookup = new Dictionary<string,IntPtr>();
        private Dictionary<IntPtr, ModuleInfo> modules = new Dictionary<IntPtr, ModuleInfo>();
        internal TypeCache typeCache = new TypeCache();
#if QUASAR_REPEATED_DECLARATION
        public TypeCache TypeCache { get { return typeCache; } }
#endif
        #endregion

        public CpuEngine(RuntimeSettings runtimeSettings, bool saveInstance)
        {                
            // Each entry is indexed by the operator's enum value, so the array must be sized by
            // OperatorTypes.OP_COUNT for these writes to stay in range.
            is_std_binary_operator[(int)OperatorTypes.OP_ADD] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_SUB] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_MULTIPLY_ASSIGN] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_DIVIDE_ASSIGN] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_POW_ASSIGN] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_POW] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_DIVIDE] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_SUB_ASSIGN] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_PW_MULTIPLY] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LOG_AND] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LOG_OR] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_ADD_ASSIGN] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LESSOREQ] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_GREATEROREQ] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_EQUAL] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_NOTEQUAL] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_LESS] = true;
            is_std_binary_operator[(int)OperatorTypes.OP_GREATER] = true;

            // The table is indexed [type of x, type of w], so order matters: matrix by scalar is 2
            // while scalar by matrix is 3. Every pair not set below stays 0 and is rejected by
            // BinaryFunctor.
            binary_op_lut = new int[(int)QValue.Types.QVT_COUNT, (int)QValue.Types.QVT_COUNT];
            //scalar x <op> scalar y 
            binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_SCALAR] = 1;
            //matrix x <op> scalar y
            binary_op_lut[(int)QValue.Types.QVT_MATRIX, (int)QValue.Types.QVT_SCALAR] = 2;
            //scalar x <op> matrix y
            binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_MATRIX] = 3;
            //matrix x <op> matrix y
            binary_op_lut[(int)QValue.Types.QVT_MATRIX, (int)QValue.Types.QVT_MATRIX] = 4;
            //complex x <op> complex y
            binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_COMPLEXSCALAR] = 5;
            //complex matrix x <op> complex y
            binary_op_lut[(int)QValue.Types.QVT_COMPLEXMATRIX, (int)QValue.Types.QVT_COMPLEXSCALAR] = 6;
            //complex x <op> complex matrix y
            binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_COMPLEXMATRIX] = 7;
            //complex matrix x <op> complex matrix y
            binary_op_lut[(int)QValue.Types.QVT_COMPLEXMATRIX, (int)QValue.Types.QVT_COMPLEXMATRIX] = 8;
            //complex x <op> scalar y
            binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_SCALAR] = 9;
            //scalar x <op> complex y
            binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_COMPLEXSCALAR] = 10;
            //complex matrix x <op> scalar y
            binary_op_lut[(int)QValue.Types.QVT_COMPLEXMATRIX, (int)QValue.Types.QVT_SCALAR] = 11;
            //scalar x <op> complex matrix y
            binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_COMPLEXMATRIX] = 12;
            //matrix x <op> complex y
            binary_op_lut[(int)QValue.Types.QVT_MATRIX, (int)QValue.Types.QVT_COMPLEXSCALAR] = 13;
            //complex x <op> matrix y
            binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_MATRIX] = 14;
            //complex matrix x <op> matrix y
            binary_op_lut[(int)QValue.Types.QVT_COMPLEXMATRIX, (int)QValue.Types.QVT_MATRIX] = 15;
            //matrix x <op> complex matrix y
            binary_op_lut[(int)QValue.Types.QVT_MATRIX, (int)QValue.Types.QVT_COMPLEXMATRIX] = 16;
            //cell matrix x <op> cell matrix y
            binary_op_lut[(int)QValue.Types.QVT_CELLMATRIX, (int)QValue.Types.QVT_CELLMATRIX] = 17;
            //string x <op> string y
            binary_op_lut[(int)QValue.Types.QVT_STRING, (int)QValue.Types.QVT_STRING] = 18;
            //scalar/complex x <op> cell matrix y
            binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_CELLMATRIX] = 19;
            // A complex scalar shares code 19 with a real scalar, so both go down the same
            // recursive cell-matrix path.
            binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_CELLMATRIX] = 19;
            //cell matrix x <op> scalar/complex y
            binary_op_lut[(int)QValue.Types.QVT_CELLMATRIX, (int)QValue.Types.QVT_SCALAR] = 20;
            binary_op_lut[(int)QValue.Types.QVT_CELLMATRIX, (int)QValue.Types.QVT_COMPLEXSCALAR] = 20;
            //object x <op> object y
            binary_op_lut[(int)QValue.Types.QVT_UNTYPEDOBJECT, (int)QValue.Types.QVT_UNTYPEDOBJECT] = 21;
            // Any mix of untyped and typed objects, and dynamic with dynamic, maps to one code;
            // dynamic mixed with typed or untyped is not listed and stays unsupported.
            binary_op_lut[(int)QValue.Types.QVT_UNTYPEDOBJECT, (int)QValue.Types.QVT_TYPEDOBJECT] = 21;
            binary_op_lut[(int)QValue.Types.QVT_TYPEDOBJECT, (int)QValue.Types.QVT_TYPEDOBJECT] = 21;
            binary_op_lut[(int)QValue.Types.QVT_TYPEDOBJECT, (int)QValue.Types.QVT_UNTYPEDOBJECT] = 21;
            binary_op_lut[(int)QValue.Types.QVT_UNTYPEDOBJECT, (int)QValue.Types.QVT_UNTYPEDOBJECT] = 21;
            //struct array x <op> struct array y
            binary_op_lut[(int)QValue.Types.QVT_STRUCTARRAY, (int)QValue.Types.QVT_STRUCTARRAY] = 22;
            //scalar/complex x <op> object y
            binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_TYPEDOBJECT] = 23;
            // Scalars and complex scalars against typed or dynamic objects share code 23, but
            // untyped objects on this side are not listed.
            binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_TYPEDOBJECT] = 23;
            binary_op_lut[(int)QValue.Types.QVT_SCALAR, (int)QValue.Types.QVT_UNTYPEDOBJECT] = 23;
            binary_op_lut[(int)QValue.Types.QVT_COMPLEXSCALAR, (int)QValue.Types.QVT_UNTYPEDOBJECT] = 23;
            //object x <op> scalar/complex y
            binary_op_lut[(int)QValue.Types.QVT_TYPEDOBJECT, (int)QValue.Types.QVT_SCALAR] = 24;
            binary_op_lut[(int)QValue.Types.QVT_TYPEDOBJECT, (int)QValue.Types.QVT_COMPLEXSCALAR] = 24;
            binary_op_lut[(int)QValue.Types.QVT_UNTYPEDOBJECT, (int)QValue.Types.QVT_SCALAR] = 24;
            binary_op_lut[(int)QValue.Types.QVT_UNTYPEDOBJECT, (int)QValue.Types.QVT_COMPLEXSCALAR] = 24;
            //<unsupported combination>
            //...all other combinations

            //Register built-in functions
            RegisterBuiltinFunction("parallel_do", new function_varargs(ParallelDo),
                BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects);
            RegisterBuiltinFunction("serial_do", new function_varargs(SerialDo),
                BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects);

            RegisterBuiltinFunction("fft1", new function_1arg(fft1), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("fft2", new function_1arg(fft2), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("fft3", new function_1arg(fft3), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("fftn", new function_varargs(fftn), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("ifft1", new function_1arg(ifft1), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("ifft2", new function_1arg(ifft2), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("ifft3", new function_1arg(ifft3), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("ifftn", new function_varargs(ifftn), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("irealfft1", new function_1arg(irealfft1), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("irealfft2", new function_1arg(irealfft2), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("irealfft3", new function_1arg(irealfft3), BuiltInFunctionFlags.Default);            
            RegisterBuiltinFunction("irealfftn", new function_varargs(irealfftn), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("max_block_size", new function_varargs(max_block_size), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("opt_block_size", new function_varargs(opt_block_size), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("opt_block_cnt", new function_varargs(opt_block_cnt), BuiltInFunctionFlags.Default);

            RegisterBuiltinFunction("randseed", new function_varargs(randseed), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("gpu_count", new function_varargs(gpu_count), BuiltInFunctionFlags.Default);
            RegisterBuiltinFunction("gpu_feature", new function_varargs(gpu_feature), BuiltInFunctionFlags.Default);            

            this.runtimeSettings = runtimeSettings;            
            typeEnvironment = runtimeSettings.TypeEnvironment;

            dynamicMemoryMgr = new CpuDynKernelMemoryMgr(this);
            
            // Only one engine can be the saved instance; a later engine built with saveInstance
            // replaces it, and Dispose clears it only if it still points at this engine.
            if (saveInstance)
                CpuMgr.Engine = this; //Save singleton instance for pointer resolution in CUDA

            runtimeAPI = new CpuRuntimeAPI();
            fft = new CpuFFT();
            matrixFactory = new DefaultMatrixFactory();

            //Register instance builtin functions
            CoreLibrary.RegisterFunctions(this, typeEnvironment);

            //Create evaluation stack
            stack = new EvaluationStack(this);

            //Determine max supported threads
            maxThreads = runtimeSettings.EnableOpenMP ? System.Math.Min(Environment.ProcessorCount, runtimeSettings.MaxCPUThreads) : 1;
        }

        public Quasar.TypeSystem.ScalarTypes ScalarType
        {
            get { return runtimeSettings.TypeEnvironment.ScalarType; }
        }

        public Type FltType
        {
            get { return typeEnvironment.NativeScalarType; }
        }

        public Type ComplexFltType
        {
            get { return typeEnvironment.NativeComplexType; }
        }

        public TypeEnvironment TypeEnvironment
        {
            get { return typeEnvironment; }
        }

        /// <summary>
        /// The native interface is created lazily on first access and kept for later calls; Dispose
        /// closes it only if it was ever created.
        /// </summary>
        public NativeInterface NativeInterface
        {
            get
            {
                if (nativeInterface != null)
                    return nativeInterface;
                else
                    return (nativeInterface = new NativeInterface());
            }
        }

        /// <summary>
        /// Modules are unloaded first, while the native interface and other resources are still
        /// live; the keys are copied with ToArray because UnloadModule may remove entries from
        /// moduleLookup during the loop.
        /// </summary>
        public void Dispose()
        {
            //*** Free loaded modules
            foreach (string m in moduleLookup.Keys.ToArray())
                UnloadModule(m);

            //*** Free native interface
            if (nativeInterface != null)
            {
                nativeInterface.Close();
                nativeInterface = null;
            }

            // Global object and pin caches are reset here, so disposing any engine affects state
            // shared beyond this instance.
            QObject.Reset();
            CpuPin.ClearCache();

            CoreUtils.DisposeObj(ref fft);
            CoreUtils.DisposeObj(ref rre);
            CoreUtils.DisposeObj(ref dynamicMemoryMgr);

            // References are dropped after disposal so a disposed engine cannot reach its old
            // settings or stack; later calls that use them will fail with null references.
            stack = null;
            typeEnvironment = null;
            runtimeSettings = null;
            runtimeAPI = null;
            rre = null;
            nativeInterface = null;

            if (CpuMgr.Engine == this)
                CpuMgr.Engine = null;
        }

        public string Name
        {
            get { return CpuMgr.ProcessorName; }
        }

        public RuntimeSettings Settings
        {
            get { return runtimeSettings; }
        }

        public void DebugHelp(string fileName, LineNumberRange lineNumber, object message)
        {
            //do nothing for the CPU
        }

        private const string IndexOutOfRangeMessage = "Index was outside the bounds of the array";

        /// <summary>
        /// Builds a point-wise one-argument function from a real operator type and an optional
        /// complex one; a null complexOp makes complex inputs throw NotSupportedException.
        /// </summary>
        public BuiltinFunctionDescriptor UnaryFunctor(string name, Type realOp, Type complexOp, BuiltInFunctionResultFlags flags)
        {
            GenericTypes.Handler realFunc = GenericTypes.GetHandler(realOp, false);
            GenericTypes.Handler complexFunc = GenericTypes.GetHandler(complexOp, true);

            function_1arg f = delegate(QValue x)
            {
                QValue result = new QValue();
                switch (x.type)
                { 
                    case QValue.Types.QVT_SCALAR:
                        result.type = QValue.Types.QVT_SCALAR;
                        // Scalar values are unboxed as double, so a scalar QValue must hold a
                        // boxed double or the cast throws InvalidCastException.
                        result.value = realFunc.func.Invoke(realFunc.obj, new object[] { realFunc.calc, (double)x.value });
                        break;
                    case QValue.Types.QVT_MATRIX:
                        result.type = QValue.Types.QVT_MATRIX;
                        // With IntegerResult set, the mapped matrix gets int elements; otherwise
                        // it keeps the input element type.
                        result.value = ((Matrix)x.value).Map(realOp,
                            ((flags & BuiltInFunctionResultFlags.IntegerResult) > 0) ?
                                typeof(int) : ((Matrix)x.value).elemType);
                        break;
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        if (complexOp != null)
                        {
                            Complex c = (Complex)complexFunc.func.Invoke(complexFunc.obj, new object[] { complexFunc.calc, (Complex)x.value });
                            // Without ComplexResult only the real part is kept, e.g. a result of
                            // 3+4i becomes the scalar 3.
                            result.type = ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0) ?
                                QValue.Types.QVT_COMPLEXSCALAR : QValue.Types.QVT_SCALAR;
                            result.value = ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0) ? (object)c : (object)c.re;
                        }
                        else //throw appropriate error
                            throw new NotSupportedException("Function not supported for this data type: " + name + "!");
                        break;
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        if (complexOp != null)
                        {
                            result.type = ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0) ?
                                QValue.Types.QVT_COMPLEXMATRIX : QValue.Types.QVT_MATRIX;
                            // MapR gives a real matrix when ComplexResult is not set, matching the
                            // scalar case that keeps only the real part.
                            result.value = ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0) ?
                                (object)((ComplexMatrix)x.value).Map(complexOp) :
                                ((ComplexMatrix)x.value).MapR(complexOp);
                        }
                        else //throw appropriate error
                            throw new NotSupportedException("Function not supported for this data type: " + name + "!");

                        break;
                    case QValue.Types.QVT_CELLMATRIX:
                        // Cells and objects are handled by calling the function again by name with
                        // one argument, so the name given here must be the one it is registered
                        // under.
                        result = CoreLibrary.RecursiveCellMatrixOperation(() => FunctionCall(name, 1), name, x);
                        break;
                    case QValue.Types.QVT_UNTYPEDOBJECT:
                    case QValue.Types.QVT_TYPEDOBJECT:
                        result = CoreLibrary.RecursiveObjectOperation(() => FunctionCall(name, 1), name, x);
                        break;                    
                    default:
                        throw new NotSupportedException("Function not supported for this data type: " + name + "!");
                }
                return result;
            };

            return new BuiltinFunctionDescriptor()
            {
                name = name,
                type = BuiltInFunctionFlags.GenericPointWise1arg,
                flags = flags,
                realOp = realOp,
                complexOp = complexOp,
                functor = f
            };
        }

        /// <summary>
        /// Same scheme as UnaryFunctor for two arguments; the pair of argument types is looked up
        /// in binary_op_lut instead of switching on a single type.
        /// </summary>
        public BuiltinFunctionDescriptor BinaryFunctor(string name, Type realOp, Type complexOp, BuiltInFunctionResultFlags flags)
        {
            GenericTypes.Handler realFunc = GenericTypes.GetHandler(realOp, false);
            GenericTypes.Handler complexFunc = GenericTypes.GetHandler(complexOp, true);

            function_2args f = delegate(QValue x, QValue w)
            {
                QValue result = new QValue();
                // Unlisted type pairs keep the default 0 in binary_op_lut and fall through to the
                // default case, so a new pair needs both a table entry and a case here; codes 9 to
                // 16 and 18 and 22 are entered in the table but have no case, so mixed
                // real/complex pairs, strings and struct arrays all throw here.
                switch (binary_op_lut[(int)x.type, (int)w.type])
                {
                    case 1: //Scalar x Scalar
                        result.type = QValue.Types.QVT_SCALAR;
                        result.value = realFunc.func.Invoke(realFunc.obj, new object[] { realFunc.calc, (double)x.value, (double)w.value });
                        break;
                    case 2: //Matrix x Scalar
                        result.type = QValue.Types.QVT_MATRIX;
                        result.value = Matrix.binary_op((Matrix)x.value, (double)w.value, realOp);
                        break;
                    case 3: //Scalar x Matrix
                        result.type = QValue.Types.QVT_MATRIX;
                        result.value = Matrix.binary_op((double)x.value, (Matrix)w.value, realOp);
                        break;
                    case 4: //Matrix x Matrix
                        result.type = QValue.Types.QVT_MATRIX;
                        result.value = Matrix.binary_op((Matrix)x.value, (Matrix)w.value, realOp);
                        break;
                    case 5: //Complex x Complex
                        if (complexOp != null)
                        {
                            Complex c = (Complex)complexFunc.func.Invoke(complexFunc.obj, new object[] { complexFunc.calc, (Complex)x.value, (Complex)w.value });
                            result.type = ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0) ?
                                QValue.Types.QVT_COMPLEXSCALAR : QValue.Types.QVT_SCALAR;
                            result.value = ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0) ? (object)c : (object)c.re;
                        }
                        else //throw appropriate error
                            throw new NotSupportedException("Function not supported for the specified argument data types: " + name + "!");
                        break;
                    case 6: //ComplexMatrix x Complex
                        if (complexOp != null)
                        {
                            // Complex matrix results are always complex here, even without
                            // ComplexResult, unlike the complex scalar case above.
                            result.type = QValue.Types.QVT_COMPLEXMATRIX;
                            result.value = ComplexMatrix.binary_op((ComplexMatrix)x.value, (Complex)w.value, complexOp);
                        }
                        else //throw appropriate error
                            throw new NotSupportedException("Function not supported for the specified argument data types: " + name + "!");
                        break;
                    case 7: //Complex x ComplexMatrix
                        if (complexOp != null)
                        {
                            result.type = QValue.Types.QVT_COMPLEXMATRIX;
                            result.value = ComplexMatrix.binary_op((Complex)x.value, (ComplexMatrix)w.value, complexOp);
                        }
                        else //throw appropriate error
                            throw new NotSupportedException("Function not supported for the specified argument data types: " + name + "!");
                        break;
                    case 8:  //ComplexMatrix x ComplexMatrix
                        if (complexOp != null)
                        {
                            result.type = QValue.Types.QVT_COMPLEXMATRIX;
                            result.value = ComplexMatrix.binary_op((ComplexMatrix)x.value, (ComplexMatrix)w.value, complexOp);
                        }
                        else //throw appropriate error
                            throw new NotSupportedException("Function not supported for the specified argument data types: " + name + "!");
                        break;
                    case 17:  //CellMatrix x CellMatrix
                    case 19:  //Scalar x CellMatrix
                    case 20:  //CellMatrix x Scalar
                        // The recursive call goes by name with two arguments, so the function must
                        // be registered under this name as a two-argument function.
                        result = CoreLibrary.RecursiveCellMatrixOperation(() => FunctionCall(name, 2), name, x, w);
                        break;
                    case 21:  //Object x Object
                    case 23:  //Scalar x Object
                    case 24:  //Object x Scalar
                        result = CoreLibrary.RecursiveObjectOperation(() => FunctionCall(name, 2), name, x, w);
                        break;
                    default:
                        throw new NotSupportedException("Function not supported for the specified argument data types: " + name + "!");
                }
                return result;
            };

            return new BuiltinFunctionDescriptor()
            {
                name = name,
                type = BuiltInFunctionFlags.GenericPointWise2arg,
                flags = flags,
                realOp = realOp,
                complexOp = complexOp,
                functor = f
            };
        }

        /// <summary>
        /// Registers a descriptor with the reduction engine. Variadic functors must carry a
        /// FunctionAttribute on their method; fixed-arity ones get minimum and maximum set to their
        /// parameter count.
        /// </summary>
        public void RegisterBuiltinFunction(BuiltinFunctionDescriptor fd)
        {
            FunctionDescriptor descriptor = new FunctionDescriptor()
            {
                name = fd.name,
                builtinFunction = fd,
                flags = FunctionFlags.BuiltinFunction,
                inArgs = new ArgumentDecl[0],
                declaring_module = "Quasar.Runtime.dll"
            };

            QLambdaExpression fe = new QLambdaExpression(descriptor, fd.functor, null);
            FunctionAttribute attr;

            if (fd.functor is function_varargs)
            {
                // Gives null if the method has no FunctionAttribute, and null is then passed on to
                // rre.Add.
                attr = (FunctionAttribute)Attribute.GetCustomAttribute(fd.functor.Method, typeof(FunctionAttribute));
            }
            else
            {
                // For an anonymous delegate this counts the parameters of the compiled method,
                // e.g. 1 for function_1arg and 2 for function_2args.
                int n = fd.functor.Method.GetParameters().Length;
                attr = new FunctionAttribute() { minArguments = n, maxArguments = n };
            }

            // Registering the same name twice is left to rre.Add to handle.
            rre.Add(fd.name, fe, attr);
        }

        public void RegisterBuiltinFunction(string name, Delegate functor, BuiltInFunctionFlags functionType)
        {
            BuiltinFunctionDescriptor desc = new BuiltinFunctionDescriptor()
            {
                name = name,
                functor = functor,
                type = functionType
            };
            RegisterBuiltinFunction(desc);
        }

        public IEvaluationStack EvaluationStack
        {
            get { return stack; }
        }

        public IMatrixFactory MatrixFactory
        {
            get
            {
                return matrixFactory;
            }
            set
            {
                matrixFactory = value;
            }
        }

        public RuntimeReductionEngine RuntimeReductionEngine { get { return rre; } }
    }
}
