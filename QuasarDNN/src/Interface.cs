/*
 * Exposes cuDNN operations as Quasar built-in functions: convolution gradients for data, filter
 * and bias, softmax, pooling and activation, plus tensor layout conversions. run is called once
 * per thread and builds a thread-static array of DNNContext objects, one per CUDA context handle
 * the engine reports, and also an engine-only context for CPU layout work. Each built-in calls
 * EnterFunction to pick a context and tag it with its name, validates its arguments with the Check
 * helpers, and builds cached tensor and filter descriptors. It then pins its matrices to CUDA
 * inside an engine command, selects the context and stream, and issues the cuDNN call between
 * BeginLibCall and EndLibCall, choosing float or double from the engine's scalar type. cleanup
 * disposes the contexts of the calling thread.
 */
using GASS.CUDA;
using GASS.CUDA.DNN;
using GASS.CUDA.Types;
using Quasar.Computations;
using Quasar.Computations.Math;
using QValue = Quasar.Computations.QValue;
using Quasar.TypeSystem;
using QArgTypeString = Quasar.Computations.QObject.ArgTypeAttribute;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace Quasar.DNN
{
    /// <summary>
    /// Static holder for the per-thread cuDNN contexts and for every built-in function below; all
    /// state lives in the two thread-static fields, so each thread that calls run gets its own
    /// contexts.
    /// </summary>
    public static class Interface
    {
        /// <summary>
        /// Binds one CUDA context handle to one cuDNN handle and owns four descriptor caches.
        /// Descriptors handed out by the Get methods stay in these caches and are destroyed only by
        /// Dispose, so callers share them and must not dispose them.
        /// </summary>
        public class DNNContext : IDisposable
        {
            /// <summary>
            /// The computation engine used for matrix allocation, pinning, commands and property
            /// queries.
            /// </summary>
            public readonly IComputationEngine engine;
            /// <summary>
            /// cuDNN handle created in the constructor while this context is current; it is null
            /// for the engine-only context.
            /// </summary>
            public readonly CudaDNNContext dnn;
            /// <summary>
            /// Driver context handle made current by Select before any cuDNN work.
            /// </summary>
            public readonly CUcontext ctxHandle;
            public readonly CUDA cuda;
            /// <summary>
            /// Taken from the engine's scalar type, not from any matrix; every built-in switches on
            /// it to choose float or double arguments, so a Half engine reaches the
            /// unsupported-type branch.
            /// </summary>
            public readonly cudnnDataType dataType;
            /// <summary>
            /// Cache for tensors of at most four dimensions, keyed by the padded (x,y,z,w) sizes,
            /// data type and layout, so a matrix of size 8x3x32 and one of 8x3x32x1 share one
            /// entry.
            /// </summary>
            public readonly Dictionary<Tuple<Int4, cudnnDataType, cudnnTensorFormat>, TensorDescriptor> tensorDescriptors;
            /// <summary>
            /// Filter descriptors of at most four dimensions, keyed the same way as the 4D tensor
            /// cache.
            /// </summary>
            public readonly Dictionary<Tuple<Int4, cudnnDataType, cudnnTensorFormat>, FilterDescriptor> filterDescriptors;

            /// <summary>
            /// Cache for tensors of more than four dimensions, keyed by the NDDims built from the
            /// full dims array together with data type and layout.
            /// </summary>
            public readonly Dictionary<Tuple<NDDims, cudnnDataType, cudnnTensorFormat>, TensorDescriptor> nDTensorDescriptors;
            /// <summary>
            /// Filter descriptors of more than four dimensions, keyed like the N-D tensor cache.
            /// </summary>
            public readonly Dictionary<Tuple<NDDims, cudnnDataType, cudnnTensorFormat>, FilterDescriptor> nDfilterDescriptors;

            /// <summary>
            /// Set by EnterFunction or EnterLayoutFunction on every call and used as the prefix of
            /// every error message, so it names the function that most recently entered this
            /// context.
            /// </summary>
            public string functionName;
            /// <summary>
            /// Index of this context within the thread's context array; descriptor objects receive
            /// it in Update and GetDescriptor to obtain their per-context native descriptor.
            /// </summary>
            public readonly int deviceId;

            /// <summary>
            /// Select must run before the CudaDNNContext is created so the cuDNN handle is made in
            /// this driver context; the descriptor caches start empty.
            /// </summary>
            public DNNContext(IComputationEngine engine, CUDA cuda, CUcontext ctxHandle, int deviceId)
            {
                this.cuda = cuda;
                this.ctxHandle = ctxHandle;
                this.engine = engine;

                Select();
                dnn = new CudaDNNContext();
                tensorDescriptors = new Dictionary<Tuple<Int4, cudnnDataType, cudnnTensorFormat>, TensorDescriptor>();
                filterDescriptors = new Dictionary<Tuple<Int4, cudnnDataType, cudnnTensorFormat>, FilterDescriptor>();

                nDTensorDescriptors = new Dictionary<Tuple<NDDims, cudnnDataType, cudnnTensorFormat>, TensorDescriptor>();
                nDfilterDescriptors = new Dictionary<Tuple<NDDims, cudnnDataType, cudnnTensorFormat>, FilterDescriptor>();

                this.deviceId = deviceId;

                #region data type
                // Maps the engine scalar type to the cuDNN type; any other scalar type leaves
                // dataType at the enum's default value.
                switch (engine.TypeEnvironment.ScalarType)
                {
                    case ScalarTypes.Single: dataType = cudnnDataType.Float; break;
                    case ScalarTypes.Double: dataType = cudnnDataType.Double; break;
                    case ScalarTypes.Half: dataType = cudnnDataType.Half; break;
                    default: break;
                }
                #endregion
            }

            /// <summary>
            /// A context without CUDA: it holds only the engine, for the layout conversions, which
            /// call the runtime's shuffledims and need no cuDNN handle.
            /// </summary>
            public DNNContext(IComputationEngine engine)
            {
                this.engine = engine;
            }

            /// <summary>
            /// Makes the owning driver context current first, so cached descriptors and the cuDNN
            /// handle are destroyed in the context they were created in.
            /// </summary>
            public void Dispose()
            {
                Select();

                //Dispose all TensorDescriptors
                foreach (var t in tensorDescriptors.Values.Concat(nDTensorDescriptors.Values))
                    t.Dispose();
                // Clearing after disposal leaves no disposed descriptor reachable through the
                // cache.
                tensorDescriptors.Clear();
                nDTensorDescriptors.Clear();

                //Dispose all FilterDescriptors
                foreach (var f in filterDescriptors.Values.Concat(nDfilterDescriptors.Values))
                    f.Dispose();
                filterDescriptors.Clear();
                nDfilterDescriptors.Clear();

                // The handle is disposed last, after every descriptor it may have been used with.
                if (dnn != null)
                    dnn.Dispose();
            }

            /// <summary>
            /// Each read builds a new Lazy, so nothing is cached between reads; every access to
            /// Value calls cudnnGetVersion again.
            /// </summary>
            public Lazy<Version> cuDNNVersion
            {
                get
                {
                    return new Lazy<Version>(CudaDNNNativeMethods.cudnnGetVersion);
                }
            }

            /// <summary>
            /// Packs up to four matrix dimensions into an Int4, with w set to 1 when dims has three
            /// entries or fewer. Example: dims [8,3,32,32] gives x=8, y=3, z=32, w=32. More than
            /// four dimensions raises InvalidOperationException.
            /// </summary>
            public Int4 GetMatrix4DDimensions(Matrix matrix)
            {
                if (matrix.numdims > 4) throw new InvalidOperationException("Matrix dimensionality should not be > 4 for this function!");
                return new Int4
                {
                    x = matrix.dim1,
                    y = matrix.dim2,
                    z = matrix.dim3,
                    w = matrix.dims.Length > 3 ? matrix.dims[3] : 1
                };
            }

            [System.Diagnostics.Conditional("DEBUG")]
            private void CheckContext()
            {
            }

            /// <summary>
            /// Chooses the cuDNN type from the matrix element type: Int16 gives Int8, Int64 gives
            /// UInt8, Int32, Half, Single and Double map to the matching type, and UInt8 or any
            /// other element type keeps the Float starting value.
            /// </summary>
            public cudnnDataType GetCudnnDataTypeForMatrix(Matrix matrix)
            {
                //Determine data type
                cudnnDataType datatype = cudnnDataType.Float;
                switch (matrix.elemTypeId)
                {
                    case MatrixElemTypeId.Int16: datatype = cudnnDataType.Int8; break;
                    case MatrixElemTypeId.Int64: datatype = cudnnDataType.UInt8; break;
                    case MatrixElemTypeId.Int32: datatype = cudnnDataType.Int32; break;
                    case MatrixElemTypeId.Half: datatype = cudnnDataType.Half; break;
                    case MatrixElemTypeId.Single: datatype = cudnnDataType.Float; break;
                    case MatrixElemTypeId.Double: datatype = cudnnDataType.Double; break;
                    default: break;
                }
                return datatype;
            }

            /// <summary>
            /// Get a tensor descriptor for a Quasar matrix - the tensor descriptors will be cached.
            /// </summary>
            public TensorDescriptor GetTensorDescriptorForMatrix(Matrix matrix, cudnnTensorFormat tensorfaromat = cudnnTensorFormat.NCHW)
            {
                return GetTensorDescriptorForDims(matrix.dims, matrix.numdims, GetCudnnDataTypeForMatrix(matrix), tensorfaromat);
            }


            /// <summary>
            /// Get a tensor descriptor for given tensor dimensions - the tensor descriptors will be cached.
            /// </summary>
            public TensorDescriptor GetTensorDescriptorForDims(int[] tensorDims, int numDims, cudnnDataType datatype, cudnnTensorFormat tensorforamt)
            {
                TensorDescriptor desc;
                if (numDims <= 4)
                {
                    // Entries past index 3 are ignored on this path. Example: the five-entry
                    // arrays built by CalculateConvTensorDescriptors for a 4D X keep only their
                    // first four values.
                    Int4 tensorDims_int4 = new Int4() { x = tensorDims[0], y = tensorDims[1], z = tensorDims[2], w = tensorDims.Length > 3 ? tensorDims[3] : 1 };

                    Tuple<Int4, cudnnDataType, cudnnTensorFormat> key = new Tuple<Int4, cudnnDataType, cudnnTensorFormat>(tensorDims_int4, datatype, tensorforamt);
                    if (tensorDescriptors.TryGetValue(key, out desc))
                        return desc;

                    desc = new TensorDescriptor();
                    // The Int4 is read in the order the layout stores it: for NCHW, (x,y,z,w) is
                    // (n,c,h,w); for NHWC it is (n,h,w,c), so c comes from w. Example: NHWC dims
                    // [8,32,32,3] are passed as n=8, c=3, h=32, w=32.
                    desc.SetTensor4dDescriptor(tensorforamt, datatype, tensorDims_int4.x,
                        tensorforamt == cudnnTensorFormat.NHWC ? tensorDims_int4.w : tensorDims_int4.y,
                        tensorforamt == cudnnTensorFormat.NHWC ? tensorDims_int4.y : tensorDims_int4.z,
                        tensorforamt == cudnnTensorFormat.NHWC ? tensorDims_int4.z : tensorDims_int4.w);
                    // Stored under the key so the next request with equal sizes, type and layout
                    // returns this same descriptor.
                    tensorDescriptors[key] = desc;
                }
                else
                {
                    // The cache key uses the original dims, while the descriptor uses the extended
                    // copy below.
                    NDDims nDTensorDims = new NDDims(tensorDims);

                    // On this branch numDims is at least 5, so this always equals numDims.
                    int numDims_ = Math.Max(5, numDims);
                    int[] tensorDims_nD = CoreUtils.ExtendOnes(tensorDims, numDims_);

                    Tuple<NDDims, cudnnDataType, cudnnTensorFormat> key = new Tuple<NDDims, cudnnDataType, cudnnTensorFormat>(nDTensorDims, datatype, tensorforamt);
                    if (nDTensorDescriptors.TryGetValue(key, out desc))
                        return desc;

                    desc = new TensorDescriptor();
                    // Strides are packed row-major from CalcStrides; the layout argument takes
                    // part in the cache key but is not passed to SetTensorNdDescriptor.
                    desc.SetTensorNdDescriptor(datatype, tensorDims_nD.Length, tensorDims_nD, CalcStrides(tensorDims_nD));
                    nDTensorDescriptors[key] = desc;
                }
                return desc;
            }

            /// <summary>
            /// Computes packed row-major strides from the last dimension backwards: the last stride
            /// is 1 and each earlier stride is the next stride times the next dimension. Example:
            /// dims [2,3,4,5] give [60,20,5,1].
            /// </summary>
            public int[] CalcStrides(int[] dims)
            {
                int numdims = dims.Length;
                int[] strides = new int[numdims];
                for (int i = numdims - 1; i >= 0; i--)
                {
                    strides[i] = i == numdims - 1 ? 1 : strides[i + 1] * dims[i + 1];
                }
                return strides;
            }

            /// <summary>
            /// Thin wrapper that exposes the CoreUtils stride calculation to users of the context.
            /// </summary>
            public void CalcShuffleDimStrides(int[] dims, int[] shuffle, out int[] newDim, out int[] newStrides)
            {
                CoreUtils.CalcShuffleDimStrides(dims, shuffle, out newDim, out newStrides);
            }

            /// <summary>
            /// Mirrors GetTensorDescriptorForDims for filters: 4D filters use the same (n,c,h,w)
            /// versus (n,h,w,c) reading of the Int4. Filters with more dimensions pass matrix.dims
            /// and the layout straight to SetFilterNdDescriptor, with no extension or strides.
            /// </summary>
            public FilterDescriptor GetFilterDescriptorForMatrix(Matrix matrix, cudnnTensorFormat tensorforamt)
            {
                FilterDescriptor desc;
                var datatype = GetCudnnDataTypeForMatrix(matrix);
                if (matrix.numdims <= 4)
                {
                    Int4 filterDims = GetMatrix4DDimensions(matrix);
                    Tuple<Int4, cudnnDataType, cudnnTensorFormat> key = new Tuple<Int4, cudnnDataType, cudnnTensorFormat>(filterDims, datatype, tensorforamt);

                    if (filterDescriptors.TryGetValue(key, out desc))
                        return desc;

                    desc = new FilterDescriptor();
                    // SetFilter4dDescriptor takes the data type before the layout, the reverse of
                    // SetTensor4dDescriptor.
                    desc.SetFilter4dDescriptor(datatype, tensorforamt, filterDims.x,
                        tensorforamt == cudnnTensorFormat.NHWC ? filterDims.w : filterDims.y,
                        tensorforamt == cudnnTensorFormat.NHWC ? filterDims.y : filterDims.z,
                        tensorforamt == cudnnTensorFormat.NHWC ? filterDims.z : filterDims.w);
                    filterDescriptors[key] = desc;
                }
                else
                {
                    NDDims nDTensorDims = new NDDims(matrix.dims);

                    Tuple<NDDims, cudnnDataType, cudnnTensorFormat> key = new Tuple<NDDims, cudnnDataType, cudnnTensorFormat>(nDTensorDims, datatype, tensorforamt);
                    if (nDfilterDescriptors.TryGetValue(key, out desc))
                    {
                        return desc;
                    }
                    desc = new FilterDescriptor();
                    desc.SetFilterNdDescriptor(datatype, tensorforamt, matrix.numdims, matrix.dims);
                    nDfilterDescriptors[key] = desc;
                }
                return desc;
            }

            /// <summary>
            /// Makes this driver context current on the calling thread; every built-in calls it
            /// right before its cuDNN call because several contexts can be used on one thread.
            /// </summary>
            public void Select()
            {
                cuda.SetCurrentContext(ctxHandle);
            }

            /// <summary>
            /// A zero stream pointer skips the call, so the handle keeps whatever stream it was
            /// last given.
            /// </summary>
            public void SetStream(CUstream stream)
            {
                if (stream.Pointer != IntPtr.Zero)
                    dnn.SetStream(stream);
            }
        }

        //Interface retrieves a CUDA context from the engine and sets it before each invocation of a cuDNN function
        [ThreadStatic] static DNNContext[] _contexts = null;
        // Without CUDA the layout conversions run on the CPU through this engine-only context.
        [ThreadStatic] static DNNContext _cpuContext = null;

        /// <summary>
        /// Initialises this thread only, because both context fields are thread-static. The
        /// engine-only context is created first, before any platform check, so layout conversions
        /// work even when the engine reports no CUDA target. In that case the method returns early
        /// and _contexts keeps its previous value, null on a new thread.
        /// </summary>
        public static void run(IComputationEngine engine, IEvaluationStack stack)
        {
            if (engine == null)
                return;
            _cpuContext = new DNNContext(engine);

            // Only initialize the context if we add any support for CUDA platforms via this plugin!
            object retObj;
            // If the engine does not answer this query, initialisation continues as if CUDA were
            // supported.
            if (engine.QueryProperty(EngineProperties.SupportedPlatformTargets, 0, out retObj))
            {
                if (!((PlatformTargets)retObj).HasFlag(PlatformTargets.NVidia_CUDA))
                    return;
            }

            // One context is assumed when the engine does not report a count.
            int numStreams = 1;
            if (engine.QueryProperty(EngineProperties.CUDANumContexts, 0, out retObj))
            {
                numStreams = (int)retObj;
            }

            try
            {
                engine.QueryProperty(EngineProperties.CUDAContext, 0, out retObj);
                // The CUDA object is shared by all contexts; each gets its own driver handle
                // queried by index.
                CUDA cuda = (CUDA)retObj;
                _contexts = new DNNContext[numStreams];

                for (int i = 0; i < numStreams; i++)
                {
                    engine.QueryProperty(EngineProperties.CUDAContextHandle, i, out retObj);
                    _contexts[i] = new DNNContext(engine, cuda, (CUcontext)retObj, i);
                }

                // Each constructor calls Select, leaving the last created context current; this
                // restores context 0. With a single context it is already current.
                if (numStreams > 1)
                    _contexts[0].Select();
            }
            catch (Exception e)
            {
                // Any failure during setup is printed and leaves _contexts null, so later cuDNN
                // calls report that cuDNN is unavailable while layout conversions fall back to the
                // engine-only context.
                System.Console.WriteLine("Error occured while trying to initialize cuDNN: " + e.Message);
                _contexts = null;
            }
        }

        /// <summary>
        /// Dereferences _contexts directly, so it requires a successful run on this thread.
        /// </summary>
        internal static int GetContextCount()
        {
            return _contexts.Length;
        }

        /// <summary>
        /// Returns the context at a raw index with no wrap-around, unlike EnterFunction.
        /// </summary>
        internal static DNNContext GetContext(int index)
        {
            return _contexts[index];
        }

        /// <summary>
        /// Disposes and nulls the reference, so calling it again on the same variable does nothing.
        /// </summary>
        public static void DisposeSafe<T>(ref T disposable) where T : class, IDisposable
        {
            if (disposable != null)
            {
                disposable.Dispose();
                disposable = null;
            }
        }

        /// <summary>
        /// Takes the command's CUDA stream when it is a CUstream; otherwise returns a new empty
        /// CUstream.
        /// </summary>
        internal static CUstream GetStream(ICommand cmd)
        {
            var stream = cmd.GetStream(PointerTypes.CUDADevicePointer);
            return stream is CUstream ? (CUstream)stream : new CUstream();
        }

        /// <summary>
        /// A null pin yields an empty device variable, which is how an absent workspace reaches
        /// cuDNN; otherwise the pin's CUDA device pointer is wrapped, with size -1 passed through
        /// when no size is given.
        /// </summary>
        internal static CudaDeviceVariable<T> GetCUDAPointer<T>(IPin pin, int size = -1) where T : struct
        {
            if (pin == null)
                return new CudaDeviceVariable<T>();
            return new CudaDeviceVariable<T>((CUdeviceptr)(ulong)pin.GetPointer(PointerTypes.CUDADevicePointer).ToInt64(), size);
        }

        /// <summary>
        /// Accepts a matrix value with element type Int16, Int64, Int32, UInt8, Half, Single or
        /// Double; anything else, including scalars, is reported with a 1-based argument number.
        /// </summary>
        static void CheckMatrixArgAnyDim(DNNContext ctx, QValue a, int argIndex)
        {
            if (a.type != QValue.Types.QVT_MATRIX ||
                (((Matrix)a.value).elemTypeId != MatrixElemTypeId.Int16 && ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Int64 &&
                 ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Int32 && ((Matrix)a.value).elemTypeId != MatrixElemTypeId.UInt8 &&
                 ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Half && ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Single &&
                 ((Matrix)a.value).elemTypeId != MatrixElemTypeId.Double))
            {
                ThrowDNNException(ctx, "argument {0} should be a matrix!", 1 + argIndex);
            }
        }

        /// <summary>
        /// Compares each argument with the one before it, so for n arguments there are n-1 checks;
        /// names must be parallel to args and every mismatching pair is reported with both names
        /// and their formatted sizes.
        /// </summary>
        static void CheckEqualDimensions(DNNContext ctx, string[] names, params QValue[] args)
        {
            for (int i = 1; i < args.Length; i++)
                if (!Matrix.HasCompatibleDimensions((Matrix)args[i-1].value, (Matrix)args[i].value))
                {
                    Matrix m1 = (Matrix)args[i - 1].value;
                    Matrix m2 = (Matrix)args[i].value;
                    ThrowDNNException(ctx, "argument `{0}` and `{1}` should have the same dimensions (got `{2}` and `{3}`)!", new object[] { names[i - 1], names[i],
                        CoreUtils.FormatDimensions(m1.dims, m1.numdims), CoreUtils.FormatDimensions(m2.dims, m2.numdims) });
                }
        }

        

        /// <summary>
        /// Formats the message, prefixes the current function name and passes it to
        /// CoreLibrary.error.
        /// </summary>
        static void ThrowDNNException(DNNContext context, string format, params object[] args)
        {
            CoreLibrary.error(context.functionName + " - " + string.Format(format, args));
        }

        /// <summary>
        /// Parses case-insensitively, so "fast", "Fast" and "FAST" all match; Enum.TryParse also
        /// accepts numeric strings. On failure enumVal is set to default before the accepted names
        /// are listed in lower case.
        /// </summary>
        static void CheckEnumStringVal<T>(DNNContext context, QValue strVal, int argIndex, out T enumVal) where T : struct
        {
            if (strVal.type != QValue.Types.QVT_STRING || !Enum.TryParse<T>((string)strVal.value, true, out enumVal))
            {
                enumVal = default(T);
                ThrowDNNException(context, "argument {0}: the following values are accepted: '{1}'", 1 + argIndex, string.Join("', '", Enum.GetNames(typeof(T)).Select(v => v.ToLower())));
            }
        }

        static void CheckScalarVal(DNNContext context, QValue alpha, int argIndex, out Double dAlpha)
        {
            if (alpha.type != QValue.Types.QVT_SCALAR)
            {
                ThrowDNNException(context, "argument {0} should be a scalar value!", 1 + argIndex);
            }
            dAlpha = alpha.ToDouble();
        }

        /// <summary>
        /// Requires both an untyped-object value and an instance of T; the error message reads the
        /// class name from T's ClassVisibleAttribute, so T must carry that attribute.
        /// </summary>
        static void CheckObject<T>(DNNContext ctx, QValue obj, int argIndex, out T outObj) where T : QObject
        {
            outObj = obj.value as T;
            if ((obj.type != QValue.Types.QVT_UNTYPEDOBJECT) || (outObj == null))
            {
                QObject.ClassVisibleAttribute attr = (QObject.ClassVisibleAttribute)typeof(T).GetCustomAttributes(typeof(QObject.ClassVisibleAttribute), true)[0];
                ThrowDNNException(ctx, "argument {0} should be an object of class '{1}'!", 1 + argIndex, attr.className);
            }
        }

        /// <summary>
        /// Reports the engine-wide data type, not the type of any argument.
        /// </summary>
        static void ThrowUnsupportedDataType(DNNContext ctx)
        {
            ThrowDNNException(ctx, "the data type '{0}' is not supported by this function!", ctx.dataType.ToString());
        }

        /// <summary>
        /// Zero-based size of one dimension, with 1 for any dimension past the stored dims.
        /// Example: for dims [8,3,32,32], size(v,1) is 3 and size(v,4) is 1.
        /// </summary>
        static int size(QValue value, int dim)
        {
            Matrix mat = (Matrix)value;
            return dim < mat.dims.Length ? mat.dims[dim] : 1;
        }

        /// <summary>
        /// Dimension count as computed by the runtime's ndims function, converted to int.
        /// </summary>
        static int ndims(QValue value)
        {
            return CoreLibrary.ndims(value).ToInt();
        }

        /// <summary>
        /// Lower-case enum name; EnumValueFromString parses case-insensitively, so the pair
        /// round-trips.
        /// </summary>
        public static string EnumValueToString<T>(T t) where T : struct
        {
            return t.ToString().ToLower();
        }

        /// <summary>
        /// Unlike CheckEnumStringVal, this throws ArgumentException directly and carries no
        /// function-name prefix.
        /// </summary>
        public static void EnumValueFromString<T>(string strVal, out T t) where T : struct
        {
            if (!Enum.TryParse<T>(strVal, true, out t))
            {
                throw new ArgumentException(string.Format("Invalid value! The following values are supported: '{0}'",
                    string.Join("', '", Enum.GetNames(typeof(T)).Select(v => v.ToLower()))));
            }
        }

        /// <summary>
        /// Reports the formatted message only when the assertion is false.
        /// </summary>
        public static void SizeAssertion(DNNContext ctx, bool assertion, string message, params object[] args)
        {
            if (!assertion)
                ThrowDNNException(ctx, message, args);
        }

        /// <summary>
        /// Reads _contexts into a local once, so the null check and the count used below see one
        /// array.
        /// </summary>
        public static void EnterFunction(string functionName, out DNNContext ctx)
        {
            DNNContext[] localContexts = _contexts;
            // run leaves _contexts null when the engine has no CUDA device (or cuDNN failed to start).
            if (localContexts == null)
                CoreLibrary.error(functionName + " - cuDNN is not available: no CUDA device was found!");
            // The engine is taken from context 0; every context on a thread shares the same
            // engine.
            IComputationEngine engine = localContexts[0].engine;

            object retObj;

            //Select correct context
            if (engine.QueryProperty(EngineProperties.GPUPreference, 0, out retObj))
            {
                // GPU preference is taken modulo the context count. Example: preference 3 with two
                // contexts selects index 1.
                int currentStream = (int)retObj;
                ctx = _contexts[currentStream % localContexts.Length];
            }
            else
            {
                ctx = _contexts[0];
            }

            if (ctx == null)
                throw new InvalidOperationException("cuDNN context not initialized!");

            // The name stays on the shared context until the next call enters it, so errors raised
            // in between carry this prefix.
            ctx.functionName = functionName;
        }

        /// <summary>
        /// Like EnterFunction, but when run found no CUDA device the engine-only context is taken,
        /// so that a layout conversion runs on the CPU.
        /// </summary>
        static void EnterLayoutFunction(string functionName, out DNNContext ctx)
        {
            // The engine-only context is used only when run left no CUDA contexts on this thread
            // but did create the CPU context; otherwise EnterFunction decides, including its
            // unavailable-cuDNN error.
            if (_contexts != null || _cpuContext == null)
                EnterFunction(functionName, out ctx);
            else
                (ctx = _cpuContext).functionName = functionName;
        }

        /// <summary>
        /// Builds a 1-by-n row vector in the engine's scalar type. Example: values 8, 3, 16, 16 on
        /// a Single engine become float[] {8,3,16,16} with dims [1,4]. Any scalar type other than
        /// Half, Single or Double throws NotSupportedException.
        /// </summary>
        public static QValue MakeVector(DNNContext context, params double[] v)
        {
            Array arr;
            switch (context.engine.TypeEnvironment.ScalarType)
            {
                case ScalarTypes.Half:
                    HalfFloat[] h = new HalfFloat[v.Length];
                    for (int i = 0; i < v.Length; i++)
                        h[i] = new HalfFloat(v[i]);
                    arr = h;
                    break;
                case ScalarTypes.Single:
                    float[] f = new float[v.Length];
                    for (int i = 0; i < v.Length; i++)
                        f[i] = (float)v[i];
                    arr = f;
                    break;
                case ScalarTypes.Double:
                    double[] d = new double[v.Length];
                    for (int i = 0; i < v.Length; i++)
                        d[i] = (double)v[i];
                    arr = d;
                    break;
                default:
                    throw new NotSupportedException();
            }
            return context.engine.MatrixFactory.New(AllocationFlags.None, arr, new int[] { 1, v.Length });
        }


        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_version

Returns the version of the currently installed cuDNN library.

Usage:
: function [ver : scalar] = cudnn_version()

Returns:
ver - the current version of cuDNN, or 0 if cuDNN is not available
")]
        public static QValue cudnn_version()
        {
            // Returns 0 without touching CUDA when this thread has no contexts.
            DNNContext ctx = _contexts == null ? null : _contexts[0];
            if (ctx == null) return 0.0;

            object retObj;

            //Check only if CUDA platform support is enabled
            if (ctx.engine.QueryProperty(EngineProperties.SupportedPlatformTargets, 0, out retObj))
            {
                if (!((PlatformTargets)retObj).HasFlag(PlatformTargets.NVidia_CUDA))
                    return 0.0;
            }

            //Check only if CUDA is supported by device
            if (ctx.engine.QueryProperty(EngineProperties.CUDAContext, 0, out retObj))
            {
                CUDA cu = (CUDA)retObj;
                // Reads the compute capability major number of the device; majors below 3 return
                // 0.
                int smCount = cu.GetDeviceAttribute(CUDeviceAttribute.COMPUTE_CAPABILITY_MAJOR);
                if (smCount < 3)
                    return 0.0;
            }
            try
            {
                // Each call queries the native library again, because cuDNNVersion returns a fresh
                // Lazy.
                Version ver = ctx.cuDNNVersion.Value;
                // Only major.minor is kept. Example: version 7.6 becomes the scalar 7.6. This
                // parses with the invariant culture's decimal separator, and a failure is caught and
                // returns 0.
                return double.Parse(ver.ToString(2), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return (QValue)0.0;
            }
        }

        /// <summary>
        /// Builds the data descriptors for a convolution call. A regular filter takes X and Y's own
        /// sizes. A flattened filter instead folds dimensions 0 and 1 of X into the batch, and both
        /// descriptors take their spatial sizes, indices 2 to 4, from X and not from Y.
        /// </summary>
        static void CalculateConvTensorDescriptors(DNNContext ctx, QValue X, QValue Y, QValue filterCoeff, bool isFlattenedFilter, cudnnTensorFormat tensorforamt, out TensorDescriptor xDesc, out TensorDescriptor yDesc)
        {
            if (!isFlattenedFilter)
            {
                xDesc = ctx.GetTensorDescriptorForMatrix((Matrix)X, tensorforamt);
                yDesc = ctx.GetTensorDescriptorForMatrix((Matrix)Y, tensorforamt);
            }
            else
            {
                //In case of depthwise separable convolution, the first two dimensions of the input tensor
                //are flattened, as we need a separate filter for each dimension 0 and 1 of the input tensor.

                cudnnDataType xDataType = ctx.GetCudnnDataTypeForMatrix((Matrix)X);
                cudnnDataType yDataType = ctx.GetCudnnDataTypeForMatrix((Matrix)Y);

                // One filter input channel: every channel becomes its own image. Example: X
                // [4,6,32,32] with filter [2,1,3,3] gives x [24,1,32,32,1] and y [24,2,32,32,1];
                // since ndims(X) is 4 only the first four entries are used.
                if (size(filterCoeff, 1) == 1)
                {
                    xDesc = ctx.GetTensorDescriptorForDims(
                        new int[] { size(X, 0) * size(X, 1), 1, size(X, 2), size(X, 3), size(X, 4) }, ndims(X),
                        xDataType, tensorforamt);

                    yDesc = ctx.GetTensorDescriptorForDims(
                        new int[] { size(X, 0) * size(X, 1), size(filterCoeff, 0), size(X, 2), size(X, 3), size(X, 4) }, ndims(X),
                        yDataType, tensorforamt);
                }
                else
                {
                    // Groups of size(filterCoeff,1) channels, with integer division. Example: X
                    // [4,6,32,32] with filter [1,3,3,3] gives x [8,3,32,32,1] and y [8,1,32,32,1].
                    xDesc = ctx.GetTensorDescriptorForDims(
                        new int[] { size(X, 0) * size(X, 1) / size(filterCoeff, 1), size(filterCoeff, 1), size(X, 2), size(X, 3), size(X, 4) }, ndims(X),
                        xDataType, tensorforamt);

                    yDesc = ctx.GetTensorDescriptorForDims(
                        new int[] { size(X, 0) * size(X, 1) / size(filterCoeff, 1), size(filterCoeff, 0), size(X, 2), size(X, 3), size(X, 4) }, ndims(X),
                        yDataType, tensorforamt);
                }
            }
        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_convolution_backward_data

Calculates the gradient of the convolution with respect to the data using the CUDNN library

Usage:
: function [] = cudnn_convolution_backward_data(alpha : scalar, filterCoeff, Y, beta : scalar, X, convDesc : qdnn_conv_descriptor)

Parameters:
alpha - scale factor for the calculated gradient
W - the filter coefficients for the convolution (a tensor in pchw format, with p=output channels and c=input channels)
dY - input differential of Y (the output signal of the convolution)
beta - scale factor for dX (dX = beta * dX + alpha * grad)
dX - output differential of X (the input signal of the convolution)
convDesc - a convolution descriptor, providing more parameters for the convolution

Remarks:
* dX and dY should have the same dimensions as X or Y
")]
        [Function(flags = BuiltInFunctionFlags.FreeArguments | BuiltInFunctionFlags.NoAutoArgDereferencing)]
        public static QValue cudnn_convolution_backward_data(
            [QArgTypeString("scalar")] QValue qvAlpha,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue filterCoeff,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue dY,
            [QArgTypeString("scalar")] QValue qvBeta,
            [QArgTypeString("cube{5}[scalar'half|scalar]")] QValue dX,
            [QArgTypeString("qdnn_conv_descriptor")] QValue conv_desc)
        {
            DNNContext ctx;
            // Entered before any check so that argument errors carry this function's name.
            EnterFunction("cudnn_convolution_backward_data", out ctx);

            double alpha;
            double beta;
            DNNConvolutionDescriptor convDesc;
            CheckScalarVal(ctx, qvAlpha, 0, out alpha);
            CheckMatrixArgAnyDim(ctx, filterCoeff, 1);
            CheckMatrixArgAnyDim(ctx, dY, 2);
            CheckScalarVal(ctx, qvBeta, 3, out beta);
            CheckMatrixArgAnyDim(ctx, dX, 4);
            CheckObject(ctx, conv_desc, 5, out convDesc);

            // A flattened filter is detected from channel counts alone, and it relaxes the regular
            // channel assertions below in favour of the grouped one.
            bool isFlattenedFilter = false;

            List<cudnnDataType[]> SupportedDataFilterConfiguration;

            if (convDesc._dataTensorformat == cudnnTensorFormat.NHWC)
            {
                // In NHWC the channel is index 3. Flattening applies when the filter has one input
                // channel but dX has several, or the filter has one output channel and its input
                // channels divide dX's channel count.
                isFlattenedFilter = (size(filterCoeff, 3) == 1 && size(dX, 3) > 1) ||
                    (size(filterCoeff, 0) == 1 && size(filterCoeff, 3) < size(dX, 3) && size(dX, 3) % size(filterCoeff, 3) == 0);

                SizeAssertion(ctx, size(dY, 0) == size(dX, 0), "input and output tensors: n-dim do not match");
                SizeAssertion(ctx, size(dY, 3) == size(filterCoeff, 0) || isFlattenedFilter, "output and filter tensor: c-dim does not match");
                SizeAssertion(ctx, size(dX, 3) == size(filterCoeff, 3) || isFlattenedFilter, "input and filter tensor: c-dim does not match");
                // For a flattened filter the output channels must equal input channels times
                // filter outputs, or input channels must equal output channels times filter
                // inputs.
                SizeAssertion(ctx, (size(filterCoeff, 3) == 1 && size(dX, 3) * size(filterCoeff, 0) == size(dY, 3)) ||
                            (size(filterCoeff, 0) == 1 && size(dX, 3) == size(dY, 3) * size(filterCoeff, 3)) || !isFlattenedFilter, "input and filter tensor: c-dim does not match");

                // Supported combinations of data type and convolution compute type for cudnnConvolutionBackwardData().
                SupportedDataFilterConfiguration = new List<cudnnDataType[]>() {
                    { new[] { cudnnDataType.Half, cudnnDataType.Half } },
                    { new[] { cudnnDataType.Half, cudnnDataType.Float } },
                    { new[] { cudnnDataType.Float, cudnnDataType.Float } }
                };
            }
            else if (convDesc._dataTensorformat == cudnnTensorFormat.NCHW)
            {
                // NCHW keeps channels at index 1. Example: filter [2,1,3,3] and dX [4,6,32,32] set
                // the flag through the first clause, and the grouped assertion then needs dY to
                // have 6*2 = 12 channels.
                isFlattenedFilter = (size(filterCoeff, 1) == 1 && size(dX, 1) > 1) ||
                        (size(filterCoeff, 0) == 1 && size(filterCoeff, 1) < size(dX, 1) && size(dX, 1) % size(filterCoeff, 1) == 0);

                SizeAssertion(ctx, size(dY, 0) == size(dX, 0), "input and output tensors: n-dim do not match");
                SizeAssertion(ctx, size(dY, 1) == size(filterCoeff, 0) || isFlattenedFilter, "output and filter tensor: c-dim does not match");
                SizeAssertion(ctx, size(dX, 1) == size(filterCoeff, 1) || isFlattenedFilter, "input and filter tensor: c-dim does not match");
                SizeAssertion(ctx, (size(filterCoeff, 1) == 1 && size(dX, 1) * size(filterCoeff, 0) == size(dY, 1)) ||
                            (size(filterCoeff, 0) == 1 && size(dX, 1) == size(dY, 1) * size(filterCoeff, 1)) || !isFlattenedFilter, "input and filter tensor: c-dim does not match");

                // Supported combinations of data type and convolution compute type for cudnnConvolutionBackwardData().
                SupportedDataFilterConfiguration = new List<cudnnDataType[]>() {
                    { new[] { cudnnDataType.Half, cudnnDataType.Half } },
                    { new[] { cudnnDataType.Half, cudnnDataType.Float } },
                    { new[] { cudnnDataType.Float, cudnnDataType.Float } },
                    { new[] { cudnnDataType.Double, cudnnDataType.Double } }
                };
            }
            else
            {
                // An unknown layout gets an empty list, so no type pair can match it.
                SupportedDataFilterConfiguration = new List<cudnnDataType[]>() { };
                ThrowDNNException(ctx, "TensorFormat={0} is not supported yet!", convDesc._dataTensorformat);
            }

            #region datatype checking
            // All three tensors must share dX's type, and the pair (dX type, compute type) must
            // appear in the list above. Example: Float data with a Double compute type is
            // rejected.
            cudnnDataType ConvDatatype = convDesc.GetCudnnDataTypeForConvDesc();
            cudnnDataType FilterDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)filterCoeff);
            cudnnDataType InputDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dY);
            cudnnDataType dXDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dX);

            if (!Array.TrueForAll(new[] { InputDatatype, FilterDatatype }, value => value == dXDatatype))
            {
                ThrowDNNException(ctx, "dX, dY and filterCoeff must have a same data type!");
            }
            else if (!SupportedDataFilterConfiguration.Any(p => p.SequenceEqual(new[] { dXDatatype, ConvDatatype })))
            {
                ThrowDNNException(ctx, "Combination of ConvDatatype={0}, dX={1}, dY={2}, filterCoeff={3}, and TensorFormat={4} is not a supported configuration!",
                convDesc.computation_datatype, dXDatatype, InputDatatype, FilterDatatype, convDesc._dataTensorformat);
            }
            #endregion


            // The filter layout follows the convolution descriptor's data layout.
            var filterDesc = ctx.GetFilterDescriptorForMatrix((Matrix)filterCoeff, convDesc._dataTensorformat);

            TensorDescriptor xDesc, yDesc;
            CalculateConvTensorDescriptors(ctx, dX, dY, filterCoeff, isFlattenedFilter, convDesc._dataTensorformat, out xDesc, out yDesc);

            //Make sure we have an algorithm selected
            convDesc.UpdateBackwardData(ctx, filterDesc, yDesc, xDesc);

            //Allocate workspace if required
            Matrix workspaceMatrix = null;
            // This size is valid only after UpdateBackwardData has chosen the algorithm for these
            // descriptors.
            var workspaceSize = convDesc.bwDataWorkspaceSize;
            // A size of 0 allocates nothing; the null pin then becomes an empty device pointer in
            // GetCUDAPointer.
            if ((int)workspaceSize > 0)
            {
                workspaceMatrix = ctx.engine.MatrixFactory.Alloc(AllocationFlags.Workspace, typeof(byte), new int[] { 1, (int)workspaceSize });
            }

            // dX is pinned read-write because cuDNN blends its previous contents with beta; the
            // pins and the command are released when the block ends.
            using (ICommand cmd = ctx.engine.CreateCommand())
            using (var rProc_DataTensor = ctx.engine.PinObject((Matrix)dX, PinningTargets.SingleCUDA, ReadWriteModes.ReadWrite))
            using (var rProc_Dy = ctx.engine.PinObject((Matrix)dY, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_filterCoeff = ctx.engine.PinObject((Matrix)filterCoeff, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_DnWorkspace = workspaceMatrix != null ? ctx.engine.PinObject(workspaceMatrix, PinningTargets.SingleCUDA, ReadWriteModes.ReadWrite) : null)
            {
                // Every pinned buffer is registered with the command before the stream is read
                // from it.
                cmd.Add(rProc_DataTensor);
                cmd.Add(rProc_Dy);
                cmd.Add(rProc_filterCoeff);

                if (rProc_DnWorkspace != null)
                    cmd.Add(rProc_DnWorkspace);

                // Select and SetStream run after pinning and directly before the library call, so
                // the call lands in this context on the command's stream.
                ctx.Select();
                ctx.SetStream(GetStream(cmd));
                cmd.BeginLibCall("cuDNN", "cudnnConvolutionBackwardData");
                // Dispatches on the engine type, so Half data goes to the unsupported-type branch
                // even when the Half pairs above accepted it.
                switch (ctx.dataType)
                {
                    case cudnnDataType.Float:
                        ctx.dnn.ConvolutionBackwardData((float)alpha, filterDesc, GetCUDAPointer<float>(rProc_filterCoeff),
                            yDesc, GetCUDAPointer<float>(rProc_Dy), convDesc.GetDescriptor(ctx.deviceId), convDesc._cudnnbwDataAlgo, GetCUDAPointer<byte>(rProc_DnWorkspace, (int)workspaceSize),
                            (float)beta, xDesc, GetCUDAPointer<float>(rProc_DataTensor));
                        break;
                    case cudnnDataType.Double:
                        ctx.dnn.ConvolutionBackwardData(alpha, filterDesc, GetCUDAPointer<double>(rProc_filterCoeff),
                            yDesc, GetCUDAPointer<double>(rProc_Dy), convDesc.GetDescriptor(ctx.deviceId), convDesc._cudnnbwDataAlgo, GetCUDAPointer<byte>(rProc_DnWorkspace, (int)workspaceSize),
                            beta, xDesc, GetCUDAPointer<double>(rProc_DataTensor));
                        break;
                    default:
                        ThrowUnsupportedDataType(ctx);
                        break;
                }
                cmd.EndLibCall();
            }

            // The workspace is released only after its pin has been disposed at the end of the
            // using block.
            if (workspaceMatrix != null)
                workspaceMatrix.Release();

            // The gradient is written into dX in place; nothing is returned.
            return QValue.Empty;
        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_convolution_backward_filter

Calculates the gradient of the convolution with respect to the filter coefficients, using the CUDNN library.

Usage:
: function [] = cudnn_convolution_backward_filter(alpha : scalar, X, dY, beta : scalar, filterCoeff, convDesc : qdnn_conv_descriptor)

Parameters:
alpha - scale factor for the calculated gradient
X - the input signal (a tensor in nchw format)
dY - input differential of Y (the output signal of the convolution)
beta - scale factor for dW (dW = beta * dW + alpha * grad)
dW - output gradient of W - the filter coefficients for the convolution
convDesc - a convolution descriptor, providing more parameters for the convolution
")]
        [Function(flags = BuiltInFunctionFlags.FreeArguments | BuiltInFunctionFlags.NoAutoArgDereferencing)]
        public static QValue cudnn_convolution_backward_filter(
            [QArgTypeString("scalar")] QValue qvAlpha,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue X,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue dY,
            [QArgTypeString("scalar")] QValue qvBeta,
            [QArgTypeString("cube{5}[scalar'half|scalar]")] QValue dW,
            [QArgTypeString("qdnn_conv_descriptor")] QValue conv_desc
            )
        {
            DNNContext ctx;
            // Same structure as the data gradient, with X and dY read and dW written.
            EnterFunction("cudnn_convolution_backward_filter", out ctx);

            double alpha;
            double beta;
            DNNConvolutionDescriptor convDesc;
            CheckScalarVal(ctx, qvAlpha, 0, out alpha);
            CheckMatrixArgAnyDim(ctx, X, 1);
            CheckMatrixArgAnyDim(ctx, dY, 2);
            CheckScalarVal(ctx, qvBeta, 3, out beta);
            CheckMatrixArgAnyDim(ctx, dW, 4);
            CheckObject(ctx, conv_desc, 5, out convDesc);

            bool isFlattenedFilter = false;

            List<cudnnDataType[]> SupportedDataFilterConfiguration;

            // Channel rules match cudnn_convolution_backward_data, with dW as the filter and X as
            // the input.
            if (convDesc._dataTensorformat == cudnnTensorFormat.NHWC)
            {
                isFlattenedFilter = (size(dW, 3) == 1 && size(X, 3) > 1) ||
                        (size(dW, 0) == 1 && size(dW, 3) < size(X, 3) && size(X, 3) % size(dW, 3) == 0);

                SizeAssertion(ctx, size(dY, 0) == size(X, 0), "input and output tensors: n-dim do not match");
                SizeAssertion(ctx, size(dY, 3) == size(dW, 0) || isFlattenedFilter, "output and filter tensor: c-dim does not match");
                SizeAssertion(ctx, size(X, 3) == size(dW, 3) || isFlattenedFilter, "input and filter tensor: c-dim does not match");
                SizeAssertion(ctx, (size(dW, 3) == 1 && size(X, 3) * size(dW, 0) == size(dY, 3)) ||
                            (size(dW, 0) == 1 && size(X, 3) == size(dY, 3) * size(dW, 3)) || !isFlattenedFilter, "input and filter tensor: c-dim does not match");

                // NHWC allows only Half or Float data with Float compute, and only for X of at
                // most four dimensions.
                if (((Matrix)X).numdims <= 4)
                {
                    SupportedDataFilterConfiguration = new List<cudnnDataType[]>() {
                        { new[] { cudnnDataType.Half, cudnnDataType.Float } },
                        { new[] { cudnnDataType.Float, cudnnDataType.Float } }
                    };

                }
                else
                {
                    // An empty list rejects every NHWC call whose X has more than four dimensions.
                    SupportedDataFilterConfiguration = new List<cudnnDataType[]>() { };
                }
            }
            else if (convDesc._dataTensorformat == cudnnTensorFormat.NCHW)
            {
                isFlattenedFilter = (size(dW, 1) == 1 && size(X, 1) > 1) ||
                        (size(dW, 0) == 1 && size(dW, 1) < size(X, 1) && size(X, 1) % size(dW, 1) == 0);

                SizeAssertion(ctx, size(dY, 0) == size(X, 0), "input and output tensors: n-dim do not match");
                SizeAssertion(ctx, size(dY, 1) == size(dW, 0) || isFlattenedFilter, "output and filter tensor: c-dim does not match");
                SizeAssertion(ctx, size(X, 1) == size(dW, 1) || isFlattenedFilter, "input and filter tensor: c-dim does not match");
                SizeAssertion(ctx, (size(dW, 1) == 1 && size(X, 1) * size(dW, 0) == size(dY, 1)) ||
                            (size(dW, 0) == 1 && size(X, 1) == size(dY, 1) * size(dW, 1)) || !isFlattenedFilter, "input and filter tensor: c-dim does not match");

                // NCHW allows Half/Half for 4D X only; 5D X keeps Half/Float, Float/Float and
                // Double/Double.
                if (((Matrix)X).numdims <= 4)
                {
                    SupportedDataFilterConfiguration = new List<cudnnDataType[]>() {
                            { new[] { cudnnDataType.Half, cudnnDataType.Half } },
                            { new[] { cudnnDataType.Half, cudnnDataType.Float } },
                            { new[] { cudnnDataType.Float, cudnnDataType.Float } },
                            { new[] { cudnnDataType.Double, cudnnDataType.Double } }
                        };
                }
                else
                {
                    SupportedDataFilterConfiguration = new List<cudnnDataType[]>() { { new[] { cudnnDataType.Half, cudnnDataType.Float } }, { new[] { cudnnDataType.Float, cudnnDataType.Float } }, { new[] { cudnnDataType.Double, cudnnDataType.Double } } };
                }
            }
            else
            {
                SupportedDataFilterConfiguration = new List<cudnnDataType[]>() { };
                ThrowDNNException(ctx, "TensorFormat={0} is not supported yet!", convDesc._dataTensorformat);
            }


            #region Data types checking
            cudnnDataType ConvDatatype = convDesc.GetCudnnDataTypeForConvDesc();
            cudnnDataType InputDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)X);
            cudnnDataType OutputDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dY);
            cudnnDataType dWDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dW);

            // X's type is the reference that dY and dW must match, and the pair (X type, compute
            // type) must be listed.
            if (!Array.TrueForAll(new[] { OutputDatatype, dWDatatype }, value => value == InputDatatype))
            {
                ThrowDNNException(ctx, "X, dY and dW must have a same data type!");
            }
            else if (!SupportedDataFilterConfiguration.Any(p => p.SequenceEqual(new[] { InputDatatype, ConvDatatype })))
            {
                ThrowDNNException(ctx, "Combination of ConvDatatype={0}, dX={1}, dY={2}, dW={3}, and TensorFormat={4} is not a supported configuration!",
                convDesc.computation_datatype, InputDatatype, OutputDatatype, dWDatatype, convDesc._dataTensorformat);
            }
            #endregion
            var filterDesc = ctx.GetFilterDescriptorForMatrix((Matrix)dW, convDesc._dataTensorformat);

            TensorDescriptor xDesc, yDesc;
            CalculateConvTensorDescriptors(ctx, X, dY, dW, isFlattenedFilter, convDesc._dataTensorformat, out xDesc, out yDesc);
                

            //Make sure we have an algorithm selected
            convDesc.UpdateBackwardFilter(ctx, xDesc, yDesc, filterDesc);

            //Allocate workspace if required
            Matrix workspaceMatrix = null;
            // Read after UpdateBackwardFilter, which chooses the filter algorithm and its
            // workspace size.
            var workspaceSize = convDesc.bwFilterWorkspaceSize;
            if ((int)workspaceSize > 0)
            {
                workspaceMatrix = ctx.engine.MatrixFactory.Alloc(AllocationFlags.Workspace, typeof(byte), new int[] { 1, (int)workspaceSize });
            }

            // dW is pinned read-write since beta scales its old contents; X and dY are only read.
            using (ICommand cmd = ctx.engine.CreateCommand())
            using (var rProc_X = ctx.engine.PinObject((Matrix)X, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_dY = ctx.engine.PinObject((Matrix)dY, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_filter = ctx.engine.PinObject((Matrix)dW, PinningTargets.SingleCUDA, ReadWriteModes.ReadWrite))
            using (var rProc_Workspace = workspaceMatrix != null ? ctx.engine.PinObject(workspaceMatrix, PinningTargets.SingleCUDA, ReadWriteModes.ReadWrite) : null)
            {

                cmd.Add(rProc_X);
                cmd.Add(rProc_dY);
                cmd.Add(rProc_filter);

                if (rProc_Workspace != null)
                    cmd.Add(rProc_Workspace);

                ctx.Select();
                ctx.SetStream(GetStream(cmd));
                cmd.BeginLibCall("cuDNN", "cudnnConvolutionBackwardFilter");
                switch (ctx.dataType)
                {
                    case cudnnDataType.Float:
                        ctx.dnn.ConvolutionBackwardFilter((float)alpha, xDesc, GetCUDAPointer<float>(rProc_X),
                            yDesc, GetCUDAPointer<float>(rProc_dY), convDesc.GetDescriptor(ctx.deviceId), convDesc._cudnnbwFilterAlgo, GetCUDAPointer<byte>(rProc_Workspace, (int)workspaceSize),
                            (float)beta, filterDesc, GetCUDAPointer<float>(rProc_filter));
                        break;
                    case cudnnDataType.Double:
                        ctx.dnn.ConvolutionBackwardFilter(alpha, xDesc, GetCUDAPointer<double>(rProc_X),
                            yDesc, GetCUDAPointer<double>(rProc_dY), convDesc.GetDescriptor(ctx.deviceId), convDesc._cudnnbwFilterAlgo, GetCUDAPointer<byte>(rProc_Workspace, (int)workspaceSize),
                            beta, filterDesc, GetCUDAPointer<double>(rProc_filter));
                        break;
                    default:
                        ThrowUnsupportedDataType(ctx);
                        break;
                }
                cmd.EndLibCall();
            }

            if (workspaceMatrix != null)
                workspaceMatrix.Release();

            return QValue.Empty;
        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_convolution_backward_bias

Calculates the gradient of the convolution with respect to the bias, which is defined as the sum of all intensities per
feature map across all images of the input tensor.

Usage:
: function [] = cudnn_convolution_backward_bias(alpha : scalar, dY, beta : scalar, dB)

Parameters:
alpha - scaling factor for the input
dY - input differential of Y (the output signal of the convolution)
beta - scale factor for dB (dB = beta * dB + alpha * grad)
dB - differential with respect to the bias B

Remarks:
* dB should be preallocated with dimensions 1 x c x 1 x 1 (i.e., a row vector)
* dY should have the same dimensions as Y (the output signal)
")]
        [Function(flags = BuiltInFunctionFlags.FreeArguments | BuiltInFunctionFlags.NoAutoArgDereferencing)]
        public static QValue cudnn_convolution_backward_bias(
            [QArgTypeString("scalar")] QValue qvAlpha,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue dY,
            [QArgTypeString("scalar")] QValue qvBeta,
            [QArgTypeString("cube{5}[scalar'half|scalar]")] QValue dB)
        {
            // Sums dY per channel into dB through cudnnConvolutionBackwardBias.
            DNNContext ctx;
            EnterFunction("cudnn_convolution_backward_bias", out ctx);

            double alpha;
            double beta;
            CheckScalarVal(ctx, qvAlpha, 0, out alpha);
            CheckMatrixArgAnyDim(ctx, dY, 1);
            CheckScalarVal(ctx, qvBeta, 2, out beta);
            CheckMatrixArgAnyDim(ctx, dB, 3);


            cudnnDataType dYDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dY);
            cudnnDataType dBDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dB);

            // Only the types of dB and dY are compared; there is no list of supported pairs here.
            if (!Array.TrueForAll(new[] { dBDatatype }, value => value == dYDatatype))
            {
                ThrowDNNException(ctx, "input and output must have a same data type.");
            }

            // Both descriptors are NCHW regardless of any descriptor object.
            var xDesc = ctx.GetTensorDescriptorForMatrix((Matrix)dY, cudnnTensorFormat.NCHW);
            var dBDesc = ctx.GetTensorDescriptorForMatrix((Matrix)dB, cudnnTensorFormat.NCHW);

            // dB must be 1 x C x 1 x 1 with C = size(dY,1). Example: dY [8,16,32,32] needs dB
            // [1,16,1,1], and a trailing fifth dimension is read as 1.
            SizeAssertion(ctx, size(dB, 0) == 1 && size(dB, 1) == size(dY, 1) && size(dB, 2) == 1 && size(dB, 3) == 1, "B argument should be a cube of size 1xCx1x1!");

            // dB is pinned read-write because beta blends its existing values.
            using (ICommand cmd = ctx.engine.CreateCommand())
            using (var rProc_dY_DataTensor = ctx.engine.PinObject((Matrix)dY, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_dB_FilterTensor = ctx.engine.PinObject((Matrix)dB, PinningTargets.SingleCUDA, ReadWriteModes.ReadWrite))
            {

                cmd.Add(rProc_dY_DataTensor);
                cmd.Add(rProc_dB_FilterTensor);

                ctx.Select();
                ctx.SetStream(GetStream(cmd));
                cmd.BeginLibCall("cuDNN", "cudnnConvolutionBackwardBias");
                switch (ctx.dataType)
                {
                    case cudnnDataType.Float:
                        ctx.dnn.ConvolutionBackwardBias((float)alpha, xDesc, GetCUDAPointer<float>(rProc_dY_DataTensor),
                            (float)beta, dBDesc, GetCUDAPointer<float>(rProc_dB_FilterTensor));
                        break;
                    case cudnnDataType.Double:
                        ctx.dnn.ConvolutionBackwardBias(alpha, xDesc, GetCUDAPointer<double>(rProc_dY_DataTensor),
                            beta, dBDesc, GetCUDAPointer<double>(rProc_dB_FilterTensor));
                        break;
                    default:
                        ThrowUnsupportedDataType(ctx);
                        break;
                }
                cmd.EndLibCall();
            }

            return QValue.Empty;
        }


        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_softmax_forward

This function calculates the softmax function, using the CUDNN library

Usage:
: function [] = cudnn_softmax_forward(algorithm : string, mode : string, alpha : scalar, x, beta : scalar, y)

Parameters:
algorithm - the softmax algorithm to be used (""fast"", ""accurate"" or ""log"")
mode - the softmax mode to be used (""instance"" or ""channel"")
alpha - scale factor for the input x
x - the input signal (a tensor in nchw format)
beta - scale factor for the output (y = beta * y + alpha * softmax(x))
y - the output signal (a tensor in nchw format)

Remarks:
* y needs to be preallocated (see <uninit>), with the same dimensions of x
")]
        [Function(flags = BuiltInFunctionFlags.FreeArguments | BuiltInFunctionFlags.NoAutoArgDereferencing)]
        public static QValue cudnn_softmax_forward(
            [QArgTypeString("string")] QValue qvAlgorithm,
            [QArgTypeString("string")] QValue qvMode,
            [QArgTypeString("scalar")] QValue qvAlpha,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue src,
            [QArgTypeString("scalar")] QValue qvBeta,
            [QArgTypeString("cube{5}[scalar'half|scalar]")] QValue dst
            )
        {
            DNNContext ctx;
            // Algorithm and mode come from strings and are parsed case-insensitively against the
            // cuDNN enum names.
            EnterFunction("cudnn_softmax_forward", out ctx);
            double alpha, beta;
            cudnnSoftmaxAlgorithm algorithm;
            cudnnSoftmaxMode softmaxmode;
            CheckEnumStringVal(ctx, qvAlgorithm, 0, out algorithm);
            CheckEnumStringVal(ctx, qvMode, 1, out softmaxmode);
            CheckScalarVal(ctx, qvAlpha, 2, out alpha);
            CheckMatrixArgAnyDim(ctx, src, 3);
            CheckScalarVal(ctx, qvBeta, 4, out beta);
            CheckMatrixArgAnyDim(ctx, dst, 5);

            cudnnDataType srcDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)src);
            cudnnDataType dstDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dst);

            // Input and output must have the same data type.
            if (!Array.TrueForAll(new[] { dstDatatype }, value => value == srcDatatype))
            {
                ThrowDNNException(ctx, "input and output must have a same data type.");
            }

            // Softmax always uses NCHW descriptors for src and dst.
            var srcDesc = ctx.GetTensorDescriptorForMatrix((Matrix)src, cudnnTensorFormat.NCHW);
            var dstDesc = ctx.GetTensorDescriptorForMatrix((Matrix)dst, cudnnTensorFormat.NCHW);

            // With beta 0 the destination is pinned write-only, so its old contents need not be
            // provided. Example: beta 0.5 reads and writes dst.
            using (ICommand cmd = ctx.engine.CreateCommand())
            using (var rProc_src = ctx.engine.PinObject((Matrix)src, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_dst = ctx.engine.PinObject((Matrix)dst, PinningTargets.SingleCUDA, beta != 0 ? ReadWriteModes.ReadWrite : ReadWriteModes.WriteOnly))
            {
                cmd.Add(rProc_src);
                cmd.Add(rProc_dst);

                ctx.Select();
                ctx.SetStream(GetStream(cmd));
                cmd.BeginLibCall("cuDNN", "cudnnSoftmaxForward");
                switch (ctx.dataType)
                {
                    case cudnnDataType.Float:
                        ctx.dnn.SoftmaxForward(algorithm, softmaxmode, (float)alpha, srcDesc, GetCUDAPointer<float>(rProc_src), (float)beta, dstDesc, GetCUDAPointer<float>(rProc_dst));
                        break;
                    case cudnnDataType.Double:
                        ctx.dnn.SoftmaxForward(algorithm, softmaxmode, alpha, srcDesc, GetCUDAPointer<double>(rProc_src), beta, dstDesc, GetCUDAPointer<double>(rProc_dst));
                        break;
                    default:
                        ThrowUnsupportedDataType(ctx);
                        break;
                }
                cmd.EndLibCall();
            }

            return QValue.Empty;
        }


        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_softmax_backward

This function calculates the gradient of the softmax function, using the CUDNN library

Usage:
: function [] = cudnn_softmax_backward(algorithm : string, mode : string, alpha : scalar, y, dy, beta : scalar, dx)

Parameters:
algorithm - the softmax algorithm to be used (""fast"", ""accurate"" or ""log"")
mode - the softmax mode to be used (""instance"" or ""channel"")
alpha - scale factor for the calculated gradient
y - the output signal (here used as an input)
dy - input differential of the output signal y
beta - scale factor for the output differential (dx = beta * dx + alpha * grad)
dx - output differential of the input signal x

Remarks:
* y, dy and dx all need to have the same dimensions
")]
        [Function(flags = BuiltInFunctionFlags.FreeArguments | BuiltInFunctionFlags.NoAutoArgDereferencing)]
        public static QValue cudnn_softmax_backward(
            [QArgTypeString("string")] QValue qvAlgorithm,
            [QArgTypeString("string")] QValue qvMode,
            [QArgTypeString("scalar")] QValue qvAlpha,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue Y,
            [QArgTypeString("cube{5}[scalar'half|scalar]")] QValue dY,
            [QArgTypeString("scalar")] QValue qvBeta,
            [QArgTypeString("cube{5}[scalar'half|scalar]")] QValue dX
            )
        {
            DNNContext ctx;
            // y, dy and dx are matched by type only; their sizes are compared only by cuDNN
            // against the descriptors.
            EnterFunction("cudnn_softmax_backward", out ctx);
            double alpha, beta;
            cudnnSoftmaxAlgorithm algorithm;
            cudnnSoftmaxMode softmaxmode;
            CheckEnumStringVal(ctx, qvAlgorithm, 0, out algorithm);
            CheckEnumStringVal(ctx, qvMode, 1, out softmaxmode);
            CheckScalarVal(ctx, qvAlpha, 2, out alpha);
            CheckMatrixArgAnyDim(ctx, Y, 3);
            CheckMatrixArgAnyDim(ctx, dY, 4);
            CheckScalarVal(ctx, qvBeta, 5, out beta);
            CheckMatrixArgAnyDim(ctx, dX, 6);

            cudnnDataType YDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)Y);
            cudnnDataType dXDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dX);
            cudnnDataType dYDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dY);

            // Y, dY and dX must have the same data type.
            if (!Array.TrueForAll(new[] { dXDatatype, dYDatatype }, value => value == YDatatype))
            {
                ThrowDNNException(ctx, "input and output must have a same data type.");
            }

            // One NCHW descriptor per tensor; equal sizes share one cached descriptor.
            var yDesc = ctx.GetTensorDescriptorForMatrix((Matrix)Y, cudnnTensorFormat.NCHW);
            var dyDesc = ctx.GetTensorDescriptorForMatrix((Matrix)dY, cudnnTensorFormat.NCHW);
            var dxDesc = ctx.GetTensorDescriptorForMatrix((Matrix)dX, cudnnTensorFormat.NCHW);

            // dY is pinned read-only and dX read-write, since only dX is written.
            using (ICommand cmd = ctx.engine.CreateCommand())
            using (var rProc_y = ctx.engine.PinObject((Matrix)Y, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_dy = ctx.engine.PinObject((Matrix)dY, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_dx = ctx.engine.PinObject((Matrix)dX, PinningTargets.SingleCUDA, ReadWriteModes.ReadWrite))
            {
                cmd.Add(rProc_y);
                cmd.Add(rProc_dy);
                cmd.Add(rProc_dx);

                ctx.Select();
                ctx.SetStream(GetStream(cmd));
                cmd.BeginLibCall("cuDNN", "cudnnSoftmaxBackward");
                switch (ctx.dataType)
                {
                    case cudnnDataType.Float:
                        ctx.dnn.SoftmaxBackward(algorithm, softmaxmode, (float)alpha, yDesc, GetCUDAPointer<float>(rProc_y), dyDesc, GetCUDAPointer<float>(rProc_dy), (float)beta, dxDesc, GetCUDAPointer<float>(rProc_dx));
                        break;
                    case cudnnDataType.Double:
                        ctx.dnn.SoftmaxBackward(algorithm, softmaxmode, alpha, yDesc, GetCUDAPointer<double>(rProc_y), dyDesc, GetCUDAPointer<double>(rProc_dy), beta, dxDesc, GetCUDAPointer<double>(rProc_dx));
                        break;
                    default:
                        ThrowUnsupportedDataType(ctx);
                        break;
                }
                cmd.EndLibCall();
            }

            return QValue.Empty;
        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_pooling_getforwardoutputdim

Provides the output tensor dimensions after the pooling has been applied, using the following formula
which is applied to the spatial dimensions of the tensor.

outputDim = 1 + (inputDim + 2*padding - windowDim)/poolingStride

Usage:
: function sz = cudnn_pooling_getforwardoutputdim(x, poolingDesc : qdnn_pooling_descriptor)

Parameters:
x - the input signal
poolingDesc - the pooling descriptor to be used providing extra parameters for the pooling process
sz - the size of the output tensor
")]
        public static QValue cudnn_pooling_getforwardoutputdim(QValue X,
            QValue poolingDesc
            )
        {
            DNNContext ctx;
            // This function has no FreeArguments flag, so arguments go through the runtime's
            // default handling.
            EnterFunction("cudnn_pooling_getforwardoutputdim", out ctx);
            CheckMatrixArgAnyDim(ctx, X, 0);
            DNNPoolingDescriptor poolingDescObj;
            CheckObject(ctx, poolingDesc, 1, out poolingDescObj);

            // Update must run before GetDescriptor so the native pooling descriptor for this
            // device exists.
            poolingDescObj.Update(ctx.deviceId);

            // The input descriptor uses the pooling descriptor's layout.
            var srcDataDesc = ctx.GetTensorDescriptorForMatrix((Matrix)X, poolingDescObj._dataTensorformat);

            //Get output size
            QValue outValue = QValue.Empty;
            // Two spatial dimensions give four output sizes (n, c, h, w) as a 1x4 vector. Example:
            // [8,3,32,32] with a 2x2 window, stride 2 and no padding gives [8,3,16,16].
            if (poolingDescObj.dims == 2)
            {
                int out_nout = 0, out_cout = 0, out_hout = 0, out_wout = 0;
                CudaDNNNativeMethods.cudnnGetPooling2dForwardOutputDim(poolingDescObj.GetDescriptor(ctx.deviceId).Desc, srcDataDesc.Desc,
                    ref out_nout, ref out_cout, ref out_hout, ref out_wout);

                outValue = MakeVector(ctx, out_nout, out_cout, out_hout, out_wout);
            }
            else if (poolingDescObj.dims == 3)
            {

                // Three spatial dimensions give dims+2 = 5 output sizes; any other dims value
                // leaves the result Empty.
                int outDim = poolingDescObj.dims + 2;
                int[] outDims = new int[outDim];
                CudaDNNNativeMethods.cudnnGetPoolingNdForwardOutputDim(poolingDescObj.GetDescriptor(ctx.deviceId).Desc, srcDataDesc.Desc, outDim, outDims);


                outValue = MakeVector(ctx, CoreUtils.Map(outDims, v => (double)v));
            }

            return outValue;

        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_pooling_forward

Performs pooling of the input values (i.e., the maximum or average of a local neighborhood of values), resulting
in a tensor of smaller dimensions. The dimensions of this tensor can be retrieved using <cudnn_pooling_getforwardoutputdim>

Usage:
: function [] = cudnn_pooling_forward(alpha : scalar, x, beta : scalar, y, poolingDesc : qdnn_pooling_descriptor)

Parameters:
alpha - scaling parameter for the input signal
x - the input signal (a tensor in nchw format)
beta - scaling parameter for the output signal (y = beta * y + alpha * x)
y - the output signal (a tensor in nchw format)
poolingDesc - the pooling descriptor to be used providing extra parameters for the pooling process

Remarks:
* x and y should have the same dimensions
")]
        [Function(flags = BuiltInFunctionFlags.FreeArguments | BuiltInFunctionFlags.NoAutoArgDereferencing)]
        public static QValue cudnn_pooling_forward(
            [QArgTypeString("scalar")] QValue qvAlpha,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue X,
            [QArgTypeString("scalar")] QValue qvBeta,
            [QArgTypeString("cube{5}[scalar'half|scalar]")] QValue Y,
            [QArgTypeString("qdnn_pooling_descriptor")] QValue poolingDesc
            )
        {
            DNNContext ctx;
            // Pools X into Y using the pooling descriptor's layout for both tensors.
            EnterFunction("cudnn_pooling_forward", out ctx);

            double alpha;
            double beta;
            CheckScalarVal(ctx, qvAlpha, 0, out alpha);
            CheckMatrixArgAnyDim(ctx, X, 1);
            CheckScalarVal(ctx, qvBeta, 2, out beta);
            CheckMatrixArgAnyDim(ctx, Y, 3);
            DNNPoolingDescriptor poolingDescObj;
            CheckObject(ctx, poolingDesc, 4, out poolingDescObj);


            cudnnDataType inputDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)X);
            cudnnDataType outputDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)Y);

            // Input and output must have the same data type.
            if (!Array.TrueForAll(new[] { outputDatatype }, value => value == inputDatatype))
            {
                ThrowDNNException(ctx, "input and output must have a same data type.");
            }

            // Update precedes both descriptor construction and GetDescriptor in the call below.
            poolingDescObj.Update(ctx.deviceId);

            var xDesc = ctx.GetTensorDescriptorForMatrix((Matrix)X, poolingDescObj._dataTensorformat);
            var yDesc = ctx.GetTensorDescriptorForMatrix((Matrix)Y, poolingDescObj._dataTensorformat);

            // Y is pinned before X; with beta 0 Y is write-only because its old values are not
            // read.
            using (ICommand cmd = ctx.engine.CreateCommand())
            using (var rProc_Y = ctx.engine.PinObject((Matrix)Y, PinningTargets.SingleCUDA, beta == 0 ? ReadWriteModes.WriteOnly : ReadWriteModes.ReadWrite))
            using (var rProc_X = ctx.engine.PinObject((Matrix)X, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            {
                cmd.Add(rProc_Y);
                cmd.Add(rProc_X);

                ctx.Select();
                ctx.SetStream(GetStream(cmd));
                cmd.BeginLibCall("cuDNN", "cudnnPoolingForward");
                switch (ctx.dataType)
                {
                    case cudnnDataType.Float:
                        ctx.dnn.PoolingForward(poolingDescObj.GetDescriptor(ctx.deviceId),
                            (float)alpha, xDesc, GetCUDAPointer<float>(rProc_X),
                            (float)beta, yDesc, GetCUDAPointer<float>(rProc_Y));
                        break;
                    case cudnnDataType.Double:
                        ctx.dnn.PoolingForward(poolingDescObj.GetDescriptor(ctx.deviceId),
                            alpha, xDesc, GetCUDAPointer<double>(rProc_X),
                            beta, yDesc, GetCUDAPointer<double>(rProc_Y));
                        break;
                    default:
                        ThrowUnsupportedDataType(ctx);
                        break;
                }
                cmd.EndLibCall();
            }

            return QValue.Empty;
        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_pooling_backward

Calculates the gradient of the pooling operation, using the CUDNN library

Usage:
: function [] = cudnn_pooling_backward(alpha : scalar, y, dy, beta : scalar, dx, poolingDesc : qdnn_pooling_descriptor)

Parameters:
alpha - scaling parameter for the gradient
y - the output signal of the pooling operation
dy - input differential of the output signal y
x - the input signal of the pooling operation
beta - scaling factor for dx (dx = beta * dx + alpha * grad)
dx - output differential of the input signal x
poolingDesc - the pooling descriptor to be used providing extra parameters for the pooling process

Remarks:
* y and dy should have the same dimensions
* dx should have the same dimensions as x
")]
        [Function(flags = BuiltInFunctionFlags.FreeArguments | BuiltInFunctionFlags.NoAutoArgDereferencing)]
        public static QValue cudnn_pooling_backward(
            [QArgTypeString("scalar")] QValue qvAlpha,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue Y,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue dY,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue X,
            [QArgTypeString("scalar")] QValue qvBeta,
            [QArgTypeString("cube{5}[scalar'half|scalar]")] QValue dX,
            [QArgTypeString("qdnn_pooling_descriptor")] QValue poolingDesc
            )
        {
            DNNContext ctx;
            // Gradient of pooling: needs Y, dY and X together with the dX that is written.
            EnterFunction("cudnn_pooling_backward", out ctx);
            double alpha;
            double beta;
            CheckScalarVal(ctx, qvAlpha, 0, out alpha);
            CheckMatrixArgAnyDim(ctx, Y, 1);
            CheckMatrixArgAnyDim(ctx, dY, 2);
            CheckMatrixArgAnyDim(ctx, X, 3);
            CheckScalarVal(ctx, qvBeta, 4, out beta);
            CheckMatrixArgAnyDim(ctx, dX, 5);
            DNNPoolingDescriptor poolingDescObj;
            CheckObject(ctx, poolingDesc, 6, out poolingDescObj);

            cudnnDataType inputDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)X);
            cudnnDataType outputDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)Y);

            cudnnDataType dXDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dX);
            cudnnDataType dYDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dY);

            // All tensors must have the same data type.
            if (!Array.TrueForAll(new[] { outputDatatype, dXDatatype, dYDatatype }, value => value == inputDatatype))
            {
                ThrowDNNException(ctx, "input and output must have a same data type.");
            }

            // Update runs before the four descriptors and the call that reads the native
            // descriptor.
            poolingDescObj.Update(ctx.deviceId);

            var xDataDesc = ctx.GetTensorDescriptorForMatrix((Matrix)X, poolingDescObj._dataTensorformat);
            var dxDataDesc = ctx.GetTensorDescriptorForMatrix((Matrix)dX, poolingDescObj._dataTensorformat);
            var yDesc = ctx.GetTensorDescriptorForMatrix((Matrix)Y, poolingDescObj._dataTensorformat);
            var outdyDesc = ctx.GetTensorDescriptorForMatrix((Matrix)dY, poolingDescObj._dataTensorformat);

            // Four buffers are pinned; X and dX are pinned read-write.
            using (ICommand cmd = ctx.engine.CreateCommand())
            using (var rProc_Y = ctx.engine.PinObject((Matrix)Y, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_dY = ctx.engine.PinObject((Matrix)dY, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_X = ctx.engine.PinObject((Matrix)X, PinningTargets.SingleCUDA, ReadWriteModes.ReadWrite))
            using (var rProc_dX = ctx.engine.PinObject((Matrix)dX, PinningTargets.SingleCUDA, ReadWriteModes.ReadWrite))
            {
                cmd.Add(rProc_Y);
                cmd.Add(rProc_dY);
                cmd.Add(rProc_X);
                cmd.Add(rProc_dX);

                ctx.Select();
                ctx.SetStream(GetStream(cmd));
                cmd.BeginLibCall("cuDNN", "cudnnPoolingBackward");
                switch (ctx.dataType)
                {
                    case cudnnDataType.Float:
                        ctx.dnn.PoolingBackward(poolingDescObj.GetDescriptor(ctx.deviceId),
                            (float)alpha, yDesc, GetCUDAPointer<float>(rProc_Y), outdyDesc, GetCUDAPointer<float>(rProc_dY), xDataDesc, GetCUDAPointer<float>(rProc_X), (float)beta, dxDataDesc, GetCUDAPointer<float>(rProc_dX));
                        break;
                    case cudnnDataType.Double:
                        ctx.dnn.PoolingBackward(poolingDescObj.GetDescriptor(ctx.deviceId),
                            alpha, yDesc, GetCUDAPointer<double>(rProc_Y), outdyDesc, GetCUDAPointer<double>(rProc_dY), xDataDesc, GetCUDAPointer<double>(rProc_X), beta, dxDataDesc, GetCUDAPointer<double>(rProc_dX));
                        break;
                    default:
                        ThrowUnsupportedDataType(ctx);
                        break;
                }
                cmd.EndLibCall();
            }

            return QValue.Empty;
        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_activation_forward

Applies a pointwise neural activation function to the input signal

Usage:
: function [] = cudnn_activation_forward(alpha : scalar, x, beta : scalar, y, activationDesc : qdnn_activation_descriptor)

Parameters:
alpha - scale factor for the input signal (after applying the neural activation function)
x - the input signal (a tensor in nchw format)
beta - scale factor for the output signal (y = beta * y + alpha * activation(x))
y - the output signal (a tensor in nchw format)
activationDesc - the activation descriptor to be used providing extra parameters for the activation process
")]
        [Function(flags = BuiltInFunctionFlags.FreeArguments | BuiltInFunctionFlags.NoAutoArgDereferencing)]
        public static QValue cudnn_activation_forward(
            [QArgTypeString("scalar")] QValue qvAlpha,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue X,
            [QArgTypeString("scalar")] QValue qvBeta,
            [QArgTypeString("cube{5}[scalar'half|scalar]")] QValue Y,
            [QArgTypeString("qdnn_activation_descriptor")] QValue activationDesc
            )
        {
            DNNContext ctx;
            // Applies the activation described by the descriptor object, using its data layout for
            // X and Y.
            EnterFunction("cudnn_activation_forward", out ctx);

            double alpha;
            double beta;
            CheckScalarVal(ctx, qvAlpha, 0, out alpha);
            CheckMatrixArgAnyDim(ctx, X, 1);
            CheckScalarVal(ctx, qvBeta, 2, out beta);
            CheckMatrixArgAnyDim(ctx, Y, 3);
            DNNActivationDescriptor activObj;
            CheckObject(ctx, activationDesc, 4, out activObj);

            cudnnDataType inputDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)X);
            cudnnDataType outputDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)Y);

            // Input and output must have the same data type.
            if (!Array.TrueForAll(new[] { outputDatatype }, value => value == inputDatatype))
            {
                ThrowDNNException(ctx, "input and output must have a same data type.");
            }

            // Update must run before GetDescriptor in the library call.
            activObj.Update(ctx.deviceId);

            var xDesc = ctx.GetTensorDescriptorForMatrix((Matrix)X, activObj._dataTensorformat);
            var yDesc = ctx.GetTensorDescriptorForMatrix((Matrix)Y, activObj._dataTensorformat);

            // Y is write-only when beta is 0, so it is not read before cuDNN writes it.
            using (ICommand cmd = ctx.engine.CreateCommand())
            using (var rProc_X = ctx.engine.PinObject((Matrix)X, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_Y = ctx.engine.PinObject((Matrix)Y, PinningTargets.SingleCUDA, beta == 0 ? ReadWriteModes.WriteOnly : ReadWriteModes.ReadWrite))
            {
                cmd.Add(rProc_X);
                cmd.Add(rProc_Y);

                ctx.Select();
                ctx.SetStream(GetStream(cmd));
                cmd.BeginLibCall("cuDNN", "cudnnActivationForward");
                switch (ctx.dataType)
                {
                    case cudnnDataType.Float:
                        ctx.dnn.ActivationForward(activObj.GetDescriptor(ctx.deviceId),
                            (float)alpha, xDesc, GetCUDAPointer<float>(rProc_X),
                            (float)beta, yDesc, GetCUDAPointer<float>(rProc_Y));
                        break;
                    case cudnnDataType.Double:
                        ctx.dnn.ActivationForward(activObj.GetDescriptor(ctx.deviceId),
                            alpha, xDesc, GetCUDAPointer<double>(rProc_X),
                            beta, yDesc, GetCUDAPointer<double>(rProc_Y));
                        break;
                    default:
                        ThrowUnsupportedDataType(ctx);
                        break;
                }
                cmd.EndLibCall();
            }

            return QValue.Empty;
        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_activation_backward

Calculates the gradient of the neural activation function

Usage:
: function [] = cudnn_activation_backward(alpha : scalar, y, dy, x, beta : scalar, dx, activationDesc : qdnn_activation_descriptor)

Parameters:
alpha - scale factor for the gradient
y - (input) the output signal (a tensor in nchw format)
dy - input differential of the output signal y
x - the input signal (a tensor in nchw format)
beta - scale factor for the output differential dx (dx = beta * dx + alpha * grad)
dx - output differential of the input signal x
activationDesc - the activation descriptor to be used providing extra parameters for the activation process
")]
        [Function(flags = BuiltInFunctionFlags.FreeArguments | BuiltInFunctionFlags.NoAutoArgDereferencing)]
        public static QValue cudnn_activation_backward(
            [QArgTypeString("scalar")] QValue qvAlpha,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue Y,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue dY,
            [QArgTypeString("cube{5}[scalar'half|scalar]'const")] QValue X,
            [QArgTypeString("scalar")] QValue qvBeta,
            [QArgTypeString("cube{5}[scalar'half|scalar]")] QValue dX,
            [QArgTypeString("qdnn_activation_descriptor")] QValue activationDesc
            )
        {
            DNNContext ctx;
            // Backward pass of the activation; needs Y, dY and X, and writes dX.
            EnterFunction("cudnn_activation_backward", out ctx);

            DNNActivationDescriptor activObj;
            double alpha;
            double beta;
            CheckScalarVal(ctx, qvAlpha, 0, out alpha);
            CheckMatrixArgAnyDim(ctx, Y, 1);
            CheckMatrixArgAnyDim(ctx, dY, 2);
            CheckMatrixArgAnyDim(ctx, X, 3);
            CheckScalarVal(ctx, qvBeta, 4, out beta);
            CheckMatrixArgAnyDim(ctx, dX, 5);
            CheckObject(ctx, activationDesc, 6, out activObj);


            cudnnDataType inputDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)X);
            cudnnDataType outputDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)Y);
            cudnnDataType outputdxDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dX);
            cudnnDataType outputdyDatatype = ctx.GetCudnnDataTypeForMatrix((Matrix)dY);

            // All tensors must have the same data type.
            if (!Array.TrueForAll(new[] { outputDatatype, outputdxDatatype, outputdyDatatype }, value => value == inputDatatype))
            {
                ThrowDNNException(ctx, "input and output must have a same data type.");
            }

            // Update precedes the layout lookups and GetDescriptor.
            activObj.Update(ctx.deviceId);

            var sourceYDataTensor = ctx.GetTensorDescriptorForMatrix((Matrix)Y, activObj._dataTensorformat);
            var sourceXDataTensor = ctx.GetTensorDescriptorForMatrix((Matrix)X, activObj._dataTensorformat);
            var sourceDyTensor = ctx.GetTensorDescriptorForMatrix((Matrix)dY, activObj._dataTensorformat);
            var destinationdxTensor = ctx.GetTensorDescriptorForMatrix((Matrix)dX, activObj._dataTensorformat);



            // X and dX are pinned read-write; Y and dY are pinned read-only.
            using (ICommand cmd = ctx.engine.CreateCommand())
            using (var rProc_y = ctx.engine.PinObject((Matrix)Y, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_dy = ctx.engine.PinObject((Matrix)dY, PinningTargets.SingleCUDA, ReadWriteModes.ReadOnly))
            using (var rProc_x = ctx.engine.PinObject((Matrix)X, PinningTargets.SingleCUDA, ReadWriteModes.ReadWrite))
            using (var rProc_dx = ctx.engine.PinObject((Matrix)dX, PinningTargets.SingleCUDA, ReadWriteModes.ReadWrite))
            {
                cmd.Add(rProc_y);
                cmd.Add(rProc_dy);
                cmd.Add(rProc_x);
                cmd.Add(rProc_dx);

                ctx.Select();
                ctx.SetStream(GetStream(cmd));
                cmd.BeginLibCall("cuDNN", "cudnnActivationBackward");
                switch (ctx.dataType)
                {
                    case cudnnDataType.Float:
                        ctx.dnn.ActivationBackward(activObj.GetDescriptor(ctx.deviceId),
                            (float)alpha,  sourceYDataTensor, GetCUDAPointer<float>(rProc_y), sourceDyTensor, GetCUDAPointer<float>(rProc_dy), sourceXDataTensor, GetCUDAPointer<float>(rProc_x),
                            (float)beta, destinationdxTensor, GetCUDAPointer<float>(rProc_dx));
                        break;
                    case cudnnDataType.Double:
                        ctx.dnn.ActivationBackward(activObj.GetDescriptor(ctx.deviceId),
                            alpha, sourceYDataTensor, GetCUDAPointer<double>(rProc_y), sourceDyTensor , GetCUDAPointer<double>(rProc_dy), sourceXDataTensor, GetCUDAPointer<double>(rProc_x), beta, 
                            destinationdxTensor, GetCUDAPointer<double>(rProc_dx));
                        break;
                    default:
                        ThrowUnsupportedDataType(ctx);
                        break;
                }
                cmd.EndLibCall();
            }

            return QValue.Empty;
        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_nchw_tensor

Converts a 4D tensor from hwcn format to nchw format (h=height, w=width, c=channels, n=images)

Usage:
: function [y] = cudnn_nchw_tensor(x)

Parameters:
x - the input 4D tensor in hwcn format

Returns:
y - the converted output 4D tensor in nchw format
")]
        public static QValue cudnn_nchw_tensor(
            QValue X
            )
        {
            DNNContext ctx;
            // Uses the layout entry, so this works on the CPU through the engine-only context when
            // no CUDA context exists on this thread.
            EnterLayoutFunction("cudnn_nchw_tensor", out ctx);

            //INPUT dimensions must be 4 or less than 4 as cuDNN supports only 4-dimensional tensor
            CheckMatrixArgAnyDim(ctx, X, 0);
            Matrix Xmat = (Matrix)X;
            // More than four dimensions returns X itself with an added reference, because the
            // caller receives it as a new result.
            if (Xmat.numdims > 4)
            {
                CoreLibrary.Addref(X);
                return X;
            }

            // [3,2,0,1] is the inverse permutation of the [2,3,1,0] used by cudnn_hwcn_tensor, so
            // applying both functions in turn restores the original order.
            return cudnn_shuffledims_helper(ctx, X, new[] { 3, 2, 0, 1 });

        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_ncdhw_tensor

Converts a 5D tensor from hwdcn format to ncdhw format (h=height, w=width, d=depth, c=channels, n=images)

Usage:
: function [y] = cudnn_ncdhw_tensor(x)

Parameters:
x - the input 4D tensor in hwdcn format

Returns:
y - the converted output 5D tensor in ncdhw format
")]
        public static QValue cudnn_ncdhw_tensor(
            QValue X
            )
        {
            DNNContext ctx;
            // Layout entry point again: cuDNN is not needed for a permutation.
            EnterLayoutFunction("cudnn_ncdhw_tensor", out ctx);

            //INPUT dimensions must be 5 or less than 5
            CheckMatrixArgAnyDim(ctx, X, 0);
            Matrix Xmat = (Matrix)X;
            // Above five dimensions the input is returned unchanged with an extra reference.
            if (Xmat.numdims > 5)
            {
                CoreLibrary.Addref(X);
                return X;
            }

            // [4,3,2,0,1] is the inverse permutation of cudnn_hwdcn_tensor's [3,4,2,1,0].
            return cudnn_shuffledims_helper(ctx, X, new[] { 4, 3, 2, 0, 1 });

        }
        /// <summary>
        /// Calls the runtime's two-argument shuffledims through the reduction engine and pops its
        /// result from the evaluation stack; it needs only the engine, so the CPU context is
        /// enough.
        /// </summary>
        static QValue cudnn_shuffledims_helper(DNNContext ctx, QValue X, int[] shuffle)
        {
            IComputationEngine engine = ctx.engine;
            RuntimeReductionEngine redEngine = engine.RuntimeReductionEngine;
            IEvaluationStack stack = engine.EvaluationStack;
            // The permutation is built as a row vector in the engine's scalar type, holding each
            // index as a number.
            QValue shuffleMat = MakeVector(ctx, CoreUtils.Map(shuffle, v => (double)v));
            // X gains a reference before it is handed to FunctionCall as an argument.
            CoreLibrary.Addref(X);
            // FunctionCall returns false when no shuffledims function is registered, which throws
            // InvalidOperationException.
            if (!redEngine.FunctionCall(new QFunctionKey("shuffledims", 2), stack, new QValue[] { X, shuffleMat }))
                throw new InvalidOperationException("cudnn_shuffledims requires the shuffledims function which is currently not present!");
            return stack.PopValue();
        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_hwcn_tensor

Converts a 4D tensor from nchw format to hwcn format (h=height, w=width, c=channels, n=images)

Usage:
: function [y] = cudnn_hwcn_tensor(x)

Parameters:
x - the input 4D tensor in nchw format

Returns:
y - the converted output 4D tensor in hwcn format
")]
        public static QValue cudnn_hwcn_tensor(
            QValue X
            )
        {
            DNNContext ctx;
            // Entered through the layout path so that it can run without CUDA.
            EnterLayoutFunction("cudnn_hwcn_tensor", out ctx);

            //INPUT dimensions must be 4 or less than 4 as cuDNN supports only 4-dimensional tensor
            CheckMatrixArgAnyDim(ctx, X, 0);
            Matrix Xmat = (Matrix)X;
            // More than four dimensions returns the input with an added reference.
            if (Xmat.numdims > 4)
            {
                CoreLibrary.Addref(X);
                return X;
            }

            // Inverse of cudnn_nchw_tensor's permutation [3,2,0,1].
            return cudnn_shuffledims_helper(ctx, X, new[] { 2, 3, 1, 0 });

        }

        [Category("Machine Learning/Deep learning")]
        [Description(@"Function: cudnn_hwdcn_tensor

Converts a 5D tensor from ncdhw format to hwdcn format (h=height, w=width, d=depth, c=channels, n=images)

Usage:
: function [y] = cudnn_hwdcn_tensor(x)

Parameters:
x - the input 5D tensor in ncdhw format

Returns:
y - the converted output 5D tensor in hwdcn format
")]
        public static QValue cudnn_hwdcn_tensor(
            QValue X
            )
        {
            DNNContext ctx;
            // Layout conversion for 5D tensors, with the same CPU fallback as the other layout
            // functions.
            EnterLayoutFunction("cudnn_hwdcn_tensor", out ctx);

            //INPUT dimensions must be 5 or less than 5
            CheckMatrixArgAnyDim(ctx, X, 0);
            Matrix Xmat = (Matrix)X;
            // Above five dimensions the input is returned with an extra reference.
            if (Xmat.numdims > 5)
            {
                CoreLibrary.Addref(X);
                return X;
            }

            // Inverse of cudnn_ncdhw_tensor's [4,3,2,0,1].
            return cudnn_shuffledims_helper(ctx, X, new[] { 3, 4, 2, 1, 0 });
          
        }

        /// <summary>
        /// Disposes only the calling thread's CUDA contexts, each of which selects itself first,
        /// then clears the array so EnterFunction reports unavailability afterwards. The
        /// engine-only context is kept, so layout conversions keep working on this thread.
        /// </summary>
        public static void cleanup()
        {
            if (_contexts != null)
            {
                foreach (DNNContext ctx in _contexts)
                    ctx.Dispose();
                _contexts = null;
            }
        }
    }


}
