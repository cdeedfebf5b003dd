using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Computations.CPU;
using Quasar.Computations.CUDA;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.Interpreter;
using Quasar.TypeSystem;

namespace Quasar
{
    /// <summary>
    /// Hosts the Quasar runtime for another program (a C/C++ host through NativeInterface, or a
    /// .NET program): it owns a computation engine and an interpreter and implements the host API
    /// (IQuasarHost) on top of them. Hosts that compile Quasar source come from the compiler
    /// assembly (Quasar.exe: QuasarHostExt), which Create loads by reflection.
    /// </summary>
    public class QuasarHost : IQuasarHost
    {
        #region Fields

        [ThreadStatic]
        private static QuasarHost current;

        protected DirectInterpreter interpreter;
        protected IComputationEngine ce;
        protected IEvaluationStack es;
        protected RuntimeReductionEngine rre;
        protected ScalarTypes scalarType;

        private readonly Dictionary<IRefCountable, IPin> pins = new Dictionary<IRefCountable, IPin>();

        /// <summary>
        /// A host around the engine and interpreter of a running program does not dispose them.
        /// </summary>
        private bool ownsEngine = true;

        #endregion

        #region Creation

        /// <summary>
        /// The host of the current thread (the last one created on it).
        /// </summary>
        public static QuasarHost Current
        {
            get { return current; }
        }

        /// <summary>
        /// Creates a host with its own engine and interpreter for the device "cpu", "cuda" or a
        /// Hyperion device configuration file (*.device.xml). With loadCompiler set, the host
        /// of the compiler assembly (Quasar.exe) is created, which can load source modules.
        /// </summary>
        public static IQuasarHost Create(string deviceName, bool loadCompiler, ScalarTypes scalarType, bool enableConcurrentKernelExecution)
        {
            QuasarHost host = loadCompiler ? CreateCompilerHost() : new QuasarHost();
            string errorMsg;
            if (!host.InitHost(deviceName, scalarType, enableConcurrentKernelExecution, out errorMsg))
                throw new InvalidOperationException(errorMsg ?? "The Quasar host could not be initialized!");
            current = host;
            return host;
        }

        /// <summary>
        /// Creates a host around an existing engine and interpreter (for modules called from a
        /// running Quasar program).
        /// </summary>
        public static IQuasarHost Create(IComputationEngine engine, DirectInterpreter interpreter)
        {
            var host = new QuasarHost
            {
                ce = engine,
                es = engine.EvaluationStack,
                rre = engine.RuntimeReductionEngine,
                interpreter = interpreter,
                scalarType = engine.TypeEnvironment.ScalarType,
                ownsEngine = false
            };
            current = host;
            return host;
        }

        private static QuasarHost CreateCompilerHost()
        {
            string path = System.IO.Path.Combine(RuntimeSystem.GetAssemblyDir(), "Quasar.exe");
            Assembly compiler = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Quasar") ?? Assembly.LoadFrom(path);
            Type hostType = compiler.GetType("Quasar.QuasarHostExt", true);
            return (QuasarHost)Activator.CreateInstance(hostType);
        }

        /// <summary>
        /// Creates the engine and the interpreter. Without a compiler the interpreter starts
        /// with an empty program; binary modules can be loaded into it.
        /// </summary>
        protected virtual bool InitHost(string deviceName, ScalarTypes scalarType, bool enableConcurrentKernelExecution, out string errorMsg)
        {
            errorMsg = null;
            this.scalarType = scalarType;
            try
            {
                RuntimeSystem.ComputationPreference pref;
                string deviceConfigFile;
                ParseDeviceName(deviceName, out pref, out deviceConfigFile);

                RuntimeSystem.Initialize();
                var te = new TypeEnvironment { ScalarType = scalarType };
                RuntimeSettings rs = InitRuntimeSettings(te, enableConcurrentKernelExecution);
                IComputationEngine engine = deviceConfigFile != null
                    ? CreateHyperionComputationEngine(deviceConfigFile, rs)
                    : RuntimeSystem.CreateComputationEngine(pref, rs);

                CoreLibrary.run(engine, engine.EvaluationStack);
                // The empty program has no instructions to run; functions are called on it.
                this.interpreter = new DirectInterpreter(new CompiledProgram(), engine, true, true);

                this.ce = engine;
                this.es = engine.EvaluationStack;
                this.rre = engine.RuntimeReductionEngine;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message + "\nStacktrace:\n" + ex.StackTrace;
            }
            return this.interpreter != null;
        }

        /// <summary>
        /// Splits a device name into a computation preference ("cpu", "cuda") or a Hyperion
        /// device configuration file.
        /// </summary>
        protected void ParseDeviceName(string deviceName, out RuntimeSystem.ComputationPreference pref, out string hyperionDeviceConfigFile)
        {
            NativeInterface.ParseDeviceName(deviceName, out pref, out hyperionDeviceConfigFile);
        }

        /// <summary>
        /// Runtime settings for a host: the type environment and the runtime configuration
        /// (Quasar.Runtime.config.xml) when it is loaded.
        /// </summary>
        public static RuntimeSettings InitRuntimeSettings(TypeEnvironment typeEnvironment, bool enableConcurrentKernelExecution)
        {
            var rs = new RuntimeSettings
            {
                TypeEnvironment = typeEnvironment,
                EnableConcurrentKernelExecution = enableConcurrentKernelExecution
            };
            var cfg = ConfigurationSystem.Runtime;
            if (cfg != null)
            {
                rs.EnableOpenMP = cfg["RUNTIME_OPENMP_ENABLE"];
                rs.MaxCPUThreads = cfg["RUNTIME_OPENMP_MAXCPUTHREADS"];
                rs.EnableOpenGL = cfg["USE_OPENGL"];
                rs.EnableCUDAPinnedHostMemory = cfg["RUNTIME_CUDA_ENABLEPINNEDHOSTMEM"];
                rs.MaxConcurrentKernels = cfg["RUNTIME_CUDA_MAXCONCURRENTKERNELS"];
                rs.KernelDynamicMemory = cfg["RUNTIME_KERNEL_DYNAMICMEMORY"];
                rs.KernelDynamicMemoryMaxBlocksize = cfg["RUNTIME_KERNEL_DYNAMICMEMORY_MAXBLOCKSIZE"];
            }
            return rs;
        }

        /// <summary>
        /// Creates the engine described by a Hyperion device configuration file
        /// (Quasar.HyperionEngine.dll, loaded by reflection).
        /// </summary>
        public static IComputationEngine CreateHyperionComputationEngine(string configFile, RuntimeSettings runtimeSettings)
        {
            return NativeInterface.CreateHyperionComputationEngine(configFile, runtimeSettings);
        }

        /// <summary>
        /// Describes the machine: host name and address, CPU, CUDA, OpenCL and the computation
        /// devices (the CPU, every CUDA device and every Hyperion device configuration).
        /// </summary>
        public static MachineInfo GetMachineInfo()
        {
            var mi = new MachineInfo();
            mi.hostName = Environment.MachineName;
            mi.domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            var address = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName())
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            mi.ipAddress = address != null ? address.ToString() : System.Net.IPAddress.Loopback.ToString();

            mi.cpu.numCPUcores = Environment.ProcessorCount;
            mi.cpu.cpuName = CpuMgr.ProcessorName;
            mi.cpu.platform = RuntimeSystem.Platform;
            mi.cpu.platformVersion = Environment.OSVersion.Version;
            mi.cpu.archBits = 8 * IntPtr.Size;
            mi.cpu.totalMemory = CpuMgr.GetTotalSystemMemory();

            int numCuda = CuMgr.NumDevices;
            mi.cuda.installed = numCuda > 0;
            mi.cuda.archBits = 8 * IntPtr.Size;
            if (numCuda > 0)
            {
                mi.cuda.driverVersion = CuMgr.CUDADriverVersion;
                mi.cuda.runtimeVersion = CuMgr.CUDAVersion;
            }
            // OpenCL devices as the Hyperion engine's OpenCL manager (Quasar.HyperionEngine.dll,
            // by reflection) numbers them; the platforms are not listed
            Type clMgr = Type.GetType("Quasar.HyperionEngine.Devices.OpenCL.ClMgr, Quasar.HyperionEngine");
            int numOpenCL = clMgr == null ? 0 : (int)clMgr.GetProperty("NumDevices").GetValue(null);
            mi.opencl.platforms = new OpenCLPlatformInfo[0];
            mi.opencl.installed = numOpenCL > 0;

            var devices = new List<ComputationDeviceInfo>();
            devices.Add(new ComputationDeviceInfo
            {
                target = ModuleTargets.CPU,
                ordinal = 0,
                name = CpuMgr.ProcessorName,
                shortName = "CPU",
                vendor = CpuMgr.GetCPUVendor(),
                driverVersion = Environment.Version.ToString(),
                totalMemory = mi.cpu.totalMemory,
                available = true
            });
            for (int i = 0; i < numCuda; i++)
                devices.Add(new ComputationDeviceInfo { target = ModuleTargets.CUDA, ordinal = i, name = "CUDA device #" + i, shortName = "GPU #" + i, vendor = "NVIDIA", driverVersion = mi.cuda.driverVersion == null ? null : mi.cuda.driverVersion.ToString(), available = true });
            for (int i = 0; i < numOpenCL; i++)
            {
                MethodInfo getProperty = clMgr.GetMethods().First(m => m.Name == "GetDeviceProperty" && !m.IsGenericMethod && m.GetParameters().Length == 2);
                object device = clMgr.GetMethod("GetDeviceByOrdinal").Invoke(null, new object[] { i });
                Func<string, string> property = name => (string)getProperty.Invoke(null, new[] { device, Enum.Parse(getProperty.GetParameters()[1].ParameterType, name) });
                devices.Add(new ComputationDeviceInfo { target = ModuleTargets.OpenCL, ordinal = i, name = property("Name"), shortName = "OpenCL #" + i, vendor = property("Vendor"), driverVersion = property("DriverVersion"), available = true });
            }
            int ordinal = 0;
            foreach (var file in RuntimeSystem.GetHyperionDeviceConfigFiles())
            {
                string name = System.IO.Path.GetFileName(file);
                devices.Add(new ComputationDeviceInfo { target = ModuleTargets.Hyperion, ordinal = ordinal++, name = name, shortName = name.Substring(0, name.Length - ".device.xml".Length), deviceConfigFile = file, available = true });
            }
            mi.computationDevices = devices.ToArray();
            return mi;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The computation engine of the host.
        /// </summary>
        public IComputationEngine ComputationEngine
        {
            get { return ce; }
        }

        /// <summary>
        /// The interpreter of the host.
        /// </summary>
        public DirectInterpreter Interpreter
        {
            get { return interpreter; }
        }

        /// <summary>
        /// Resolves type names through the interpreter's contexts.
        /// </summary>
        public TypeResolverDelegate TypeResolver
        {
            get { return DirectInterpreter.TypeResolver; }
        }

        /// <summary>
        /// The type cache of the interpreter's contexts.
        /// </summary>
        public TypeCache TypeCache
        {
            get { return DirectInterpreter.Contexts.typeCache; }
        }

        #endregion

        #region Modules

        /// <summary>
        /// Loading Quasar source needs the compiler: the host created with loadCompiler
        /// (QuasarHostExt) overrides this.
        /// </summary>
        public virtual void LoadSourceModule(string sourceModule)
        {
            throw new InvalidOperationException(string.Format("Cannot load source module '{0}': the host was created without the Quasar compiler!", sourceModule));
        }

        /// <summary>
        /// Compiling source held in memory needs the compiler: the host created with
        /// loadCompiler (QuasarHostExt) overrides this.
        /// </summary>
        public virtual void LoadModuleFromSource(string moduleName, string sourceString)
        {
            throw new InvalidOperationException(string.Format("Cannot compile module '{0}': the host was created without the Quasar compiler!", moduleName));
        }

        /// <summary>
        /// Imports a compiled module (.qlib, .dll, native library) into the interpreter.
        /// </summary>
        public void LoadBinaryModule(string binaryModule)
        {
            interpreter.ImportModule(RuntimeSystem.ResolveModule(interpreter.Program, binaryModule, true));
        }

        public bool UnloadModule(string moduleName)
        {
            return interpreter.UnloadModules(new[] { moduleName });
        }

        /// <summary>
        /// Registers a native module stored in a file with the engine.
        /// </summary>
        public void RegisterModule(RegisterModuleOptions options, string moduleName, string fileName, RegisterModuleFlags flags)
        {
            ce.LoadModule(null, fileName, moduleName, flags);
        }

        /// <summary>
        /// Registers a native module held in memory (dataSize bytes at data) with the engine.
        /// </summary>
        public void RegisterModuleFromData(RegisterModuleOptions options, IntPtr data, IntPtr dataSize, string moduleName, RegisterModuleFlags flags)
        {
            byte[] bytes = new byte[dataSize.ToInt64()];
            Marshal.Copy(data, bytes, 0, bytes.Length);
            ce.LoadModuleFromData(bytes, moduleName, flags, options);
        }

        #endregion

        #region Functions

        public bool FunctionExists(string functionName)
        {
            return interpreter.FunctionExists(functionName);
        }

        public void FunctionCall(string functionName, QValue[] inArgs, out QValue[] outArgs)
        {
            outArgs = interpreter.EvaluateFunctionCall(functionName, inArgs);
        }

        public void FunctionCall(QValue functionValue, QValue[] inArgs, out QValue[] outArgs)
        {
            outArgs = interpreter.EvaluateIndirectFunctionCall(functionValue, inArgs);
        }

        /// <summary>
        /// Finds a function by name (the part of the signature before '(').
        /// </summary>
        public QValue LookupFunction(string functionSignature)
        {
            string name = functionSignature.Split('(')[0].Trim();
            QLambdaExpression lambda;
            if (!interpreter.FunctionExists(name, out lambda))
                throw new InvalidOperationException(string.Format("Function '{0}' not found!", functionSignature));
            return new QValue(lambda);
        }

        /// <summary>
        /// Finds a type by name.
        /// </summary>
        public QValue LookupType(string quasarTypeName)
        {
            return ParseType(quasarTypeName);
        }

        /// <summary>
        /// Refers to a method by its signature "name(arg1, arg2, ...)"; the object counts as the
        /// first argument.
        /// </summary>
        public MethodRef LookupMethod(QValue classType, string functionSignature)
        {
            int open = functionSignature.IndexOf('(');
            string name = (open < 0 ? functionSignature : functionSignature.Substring(0, open)).Trim();
            int numArgs = 0;
            if (open >= 0)
            {
                string args = functionSignature.Substring(open + 1).TrimEnd(')', ' ').Trim();
                numArgs = args.Length == 0 ? 0 : args.Split(',').Length;
            }
            return new MethodRef(new QFunctionKey(name, 1 + numArgs));
        }

        /// <summary>
        /// Calls a method: a reduction matching the method first, otherwise the method of the
        /// object.
        /// </summary>
        public void MethodCall(MethodRef function, QValue target, QValue[] inArgs, out QValue[] outArgs)
        {
            var key = new QFunctionKey(function.key.name, 1 + inArgs.Length);
            QValue result;
            if (rre.MemberFunctionCall(key, es, new[] { target }.Concat(inArgs).ToArray()))
                result = es.Pop();
            else if (target.type == QValue.Types.QVT_UNTYPEDOBJECT)
                result = ((QObject)target.value).CallMethod(ce, key.name, inArgs);
            else if (target.type == QValue.Types.QVT_TYPEDOBJECT)
                result = ((QTypedObject)target.value).CallMethod(ce, key.name, inArgs);
            else
                throw new InvalidOperationException(string.Format("Method call '{0}' is only allowed on objects!", key.name));
            outArgs = result.type == QValue.Types.QVT_MULTIVAR_REF ? ((QMultiVarRef)result.value).refs.ToArray() : new[] { result };
        }

        /// <summary>
        /// Makes a function of a native module (symbolName in moduleName) callable: the signature
        /// is the function's declaration as the back-ends write it, e.g.
        /// "[] = __kernel__ f(y : vec, val : scalar)".
        /// </summary>
        public QLambdaExpression LoadFunction(QTypedObject closureArgs, string moduleName, string functionSignature, string symbolName, FunctionFlags functionFlags, PlatformTargets platformTargets,
            int complexity, int sharedMemSize, double warpTimePrediction)
        {
            var fd = ExpressionCompiler.ParseFunctionDeclaration(ExpressionCompiler.CompileExpression(functionSignature), moduleName, TypeResolver, TypeCache, true);
            fd.symbol_name = symbolName;
            fd.flags |= functionFlags;
            fd.platformTargets = platformTargets;
            fd.complexity_level = complexity;
            fd.sharedMemSize = sharedMemSize;
            fd.SetMetaData("warpTimePrediction", warpTimePrediction);
            // The function table's addField takes no field flags: as the interpreter does for a
            // kernel's closure, the fields named by the declared outputs are the kernel's output
            // arguments, which the engine returns after the launch.
            if (closureArgs != null)
                foreach (var outArg in fd.outArgs)
                    if (closureArgs.TypeInfo.typedObjectDef.fields.TryGetValue(outArg.name, out var field))
                        field.flags |= TypedFieldFlags.KernelOutputArgument;

            IComputationEngine engine = ce;
            QLambdaDelegate call = args =>
            {
                QValue[] ret = engine.NativeCall(fd, args, closureArgs);
                engine.EvaluationStack.Push(ret.Length == 0 ? QValue.Empty : ret.Length == 1 ? ret[0] : (QValue)new QMultiVarRef(ret));
            };
            return new QLambdaExpression(fd, call, closureArgs);
        }

        #endregion

        #region Values

        public QValue CreateVector(QTypeInfo elemType, int numel)
        {
            return CreateNCube(elemType, 1, numel);
        }

        public QValue CreateVector<T>(QTypeInfo elemType, T[] array) where T : struct
        {
            return CreateNCube(elemType, new[] { 1, array.Length }, array);
        }

        public QValue CreateMatrix(QTypeInfo elemType, int dim1, int dim2)
        {
            return CreateNCube(elemType, dim1, dim2);
        }

        public QValue CreateMatrix<T>(QTypeInfo elemType, int dim1, int dim2, T[] elem)
        {
            return CreateNCube(elemType, new[] { dim1, dim2 }, elem);
        }

        /// <summary>
        /// Stacks the given rows into a matrix, like [row1; row2; ...].
        /// </summary>
        public QValue CreateMatrix(QValue[] rows)
        {
            foreach (var row in rows)
                es.Push(row);
            ce.ConstructMatrix(rows.Length);
            return es.Pop();
        }

        public QValue CreateCube(QTypeInfo elemType, int dim1, int dim2, int dim3)
        {
            return CreateNCube(elemType, dim1, dim2, dim3);
        }

        public QValue CreateCube<T>(QTypeInfo elemType, int dim1, int dim2, int dim3, T[] elem)
        {
            return CreateNCube(elemType, new[] { dim1, dim2, dim3 }, elem);
        }

        /// <summary>
        /// A zero-initialized array of the given element type and dimensions.
        /// </summary>
        public QValue CreateNCube(QTypeInfo elemType, params int[] dim)
        {
            Type rawType = elemType.GetRawType(ce.TypeEnvironment, false);
            if (IsComplex(elemType))
                return (QValue)ce.MatrixFactory.Complex(AllocationFlags.None, Array.CreateInstance(rawType, dim.Aggregate(1L, (a, b) => a * b)), dim);
            return (QValue)ce.MatrixFactory.Zeros(AllocationFlags.None, rawType, dim);
        }

        /// <summary>
        /// An array of the given element type and dimensions holding elem (converted to the
        /// element type of the engine when needed).
        /// </summary>
        public QValue CreateNCube<T>(QTypeInfo elemType, int[] dims, T[] elem)
        {
            Type rawType = elemType.GetRawType(ce.TypeEnvironment, false);
            Array data = elem;
            if (typeof(T) != rawType && typeof(T).IsPrimitive && rawType.IsPrimitive)
            {
                data = Array.CreateInstance(rawType, elem.Length);
                for (int i = 0; i < elem.Length; i++)
                    data.SetValue(Convert.ChangeType(elem[i], rawType), i);
            }
            if (IsComplex(elemType))
                return (QValue)ce.MatrixFactory.Complex(AllocationFlags.None, data, dims);
            return (QValue)ce.MatrixFactory.New(AllocationFlags.None, data, dims);
        }

        private static bool IsComplex(QTypeInfo elemType)
        {
            return elemType.typeSpec == QValue.Types.QVT_COMPLEXSCALAR || elemType.typeSpec == QValue.Types.QVT_COMPLEXMATRIX;
        }

        /// <summary>
        /// A new instance of a user-defined (typed) object type.
        /// </summary>
        public QValue CreateTypedObject(QTypeInfo objType)
        {
            return new QValue(objType.GetTypedObjectInfo().CreateInstance<QTypedObject>(ce, true, objType));
        }

        /// <summary>
        /// A new untyped (dynamic) object.
        /// </summary>
        public QValue CreateUntypedObject(QTypeInfo objType)
        {
            return new QValue(new QObject());
        }

        /// <summary>
        /// A new object of the given type: typed objects for user-defined types, untyped objects
        /// otherwise.
        /// </summary>
        public T CreateObject<T>(QTypeInfo objType) where T : class
        {
            QValue v = objType.typeSpec == QValue.Types.QVT_TYPEDOBJECT ? CreateTypedObject(objType) : CreateUntypedObject(objType);
            return (T)v.value;
        }

        public QValue CreateString(string text)
        {
            return new QValue(text);
        }

        public QValue CreateLambda(FunctionTypeInfo functionType, QLambdaDelegate del)
        {
            var fd = new FunctionDescriptor
            {
                name = "lambda",
                typeInfo = functionType,
                functionType = functionType.functionType,
                inArgs = functionType.inArgTypes.Select((t, i) => new ArgumentDecl("arg" + i, t)).ToArray(),
                outArgs = functionType.outArgTypes.Select((t, i) => new ArgumentDecl("out" + i, t)).ToArray()
            };
            return new QValue(new QLambdaExpression(fd, del, del, null));
        }

        /// <summary>
        /// Builds a value of the given type from constructor arguments: arrays from their
        /// elements, objects with their fields in declaration order.
        /// </summary>
        public QValue CreateGeneric(QTypeInfo elemType, params QValue[] args)
        {
            switch (elemType.typeSpec)
            {
                case QValue.Types.QVT_TYPEDOBJECT:
                    var obj = CreateTypedObject(elemType);
                    var fields = elemType.GetTypedObjectInfo().GetFields(true).ToArray();
                    for (int i = 0; i < args.Length && i < fields.Length; i++)
                        ((QTypedObject)obj.value).SetValue(ce, fields[i].name, args[i]);
                    return obj;
                case QValue.Types.QVT_CELLMATRIX:
                    foreach (var a in args)
                        es.Push(a);
                    ce.ConstructCellMatrix(args.Length);
                    return es.Pop();
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                    foreach (var a in args)
                        es.Push(a);
                    ce.ConstructMatrix(args.Length);
                    return es.Pop();
                default:
                    if (args.Length != 1)
                        throw new ArgumentException(string.Format("Type '{0}' takes one value, got {1}!", elemType, args.Length));
                    return args[0];
            }
        }

        /// <summary>
        /// A named parameter (name = value) for function calls.
        /// </summary>
        public QValue CreateNamedParam(string paramName, QValue value)
        {
            return (QValue)new QNamedParam(paramName, value);
        }

        public int[] GetNDims(QValue obj)
        {
            switch (obj.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    return ((Matrix)obj.value).dims.ToArray();
                case QValue.Types.QVT_COMPLEXMATRIX:
                    return ((ComplexMatrix)obj.value).dims.ToArray();
                default:
                    return new[] { 1, 1 };
            }
        }

        public QValue Addref(QValue obj)
        {
            obj.Retain();
            return obj;
        }

        public QValue Release(QValue obj)
        {
            obj.Dispose();
            return obj;
        }

        public QTypeInfo GetType(QValue value)
        {
            return value.Type;
        }

        #endregion

        #region Variables and fields

        /// <summary>
        /// Reads a variable of the innermost context that defines it.
        /// </summary>
        public bool ReadVariable(string varName, out QValue value)
        {
            foreach (DirectInterpreter.Context ctx in DirectInterpreter.Contexts)
            {
                if (ctx.TryGetValue(varName, out value))
                    return true;
            }
            value = QValue.Empty;
            return false;
        }

        /// <summary>
        /// Writes a variable of the current context.
        /// </summary>
        public bool WriteVariable(string varName, QValue value)
        {
            var ctx = interpreter.LocalContext;
            QValue old;
            if (ctx.TryGetValue(varName, out old))
                old.Dispose();
            value.Retain();
            ctx[varName] = value;
            return true;
        }

        public bool GetField(QValue obj, string fieldName, out QValue value)
        {
            object o = obj.value;
            if (o is QTypedObject)
                value = ((QTypedObject)o).GetValue(ce, fieldName);
            else if (o is QObject)
            {
                value = ((QObject)o)[fieldName];
                value.Retain();
            }
            else
            {
                value = QValue.Empty;
                return false;
            }
            return true;
        }

        public bool SetField(QValue obj, string fieldName, QValue value)
        {
            object o = obj.value;
            if (o is QTypedObject)
                ((QTypedObject)o).SetValue(ce, fieldName, value);
            else if (o is QObject)
                ((QObject)o)[fieldName] = value;
            else
                return false;
            return true;
        }

        /// <summary>
        /// Calls callback for every field of an object (its name and type).
        /// </summary>
        public void EnumFields(QValue obj, Action<string, QTypeInfo, object> callback, object userData)
        {
            if (obj.value is QObject)
            {
                foreach (var field in ((QObject)obj.value).GetFieldTypeEnumerator())
                    callback(field.Item1, field.Item2, userData);
                return;
            }
            QTypeInfo type = obj.type == QValue.Types.QVT_TYPEINFO ? (QTypeInfo)obj.value : obj.Type;
            var def = type.GetTypedObjectInfo();
            if (def == null)
                throw new ArgumentException(string.Format("Type '{0}' has no fields!", type));
            foreach (var field in def.GetFields(true))
                callback(field.name, field.type, userData);
        }

        /// <summary>
        /// Calls callback for every function registered with the engine (name, argument and
        /// return types, flags, the function value); stops when it returns false.
        /// </summary>
        public void EnumFunctions(EnumFunctionsDelegate callback, object userData)
        {
            rre.EnumFunctions(callback, userData);
        }

        /// <summary>
        /// Calls callback for every variable of the interpreter's contexts, innermost first,
        /// with its context and value; flags bit 0 is set for global variables. Stops when the
        /// callback returns false.
        /// </summary>
        public void EnumVariables(Func<DirectInterpreter.Context, string, QValue, int, object, bool> callback, object userData)
        {
            foreach (DirectInterpreter.Context ctx in DirectInterpreter.Contexts)
            {
                foreach (string name in ((IContext)ctx).Keys)
                {
                    if (!callback(ctx, name, ctx[name], ctx.isGlobalContext ? 1 : 0, userData))
                        return;
                }
            }
        }

        #endregion

        #region Memory access

        /// <summary>
        /// Pins an object on the given memory resource and returns its data pointer; Unlock
        /// releases the pin.
        /// </summary>
        public LockResults Lock(QValue value, LockingModes lockingMode, MemResources memResource, out IntPtr pData)
        {
            pData = IntPtr.Zero;
            var obj = value.value as IRefCountable;
            if (obj == null)
                return LockResults.LOCKRESULT_INVALID;

            PinningTargets target;
            PointerTypes pointerType;
            switch (memResource)
            {
                case MemResources.MEMRESOURCE_CPU: target = PinningTargets.CPU; pointerType = PointerTypes.CPUPointer; break;
                case MemResources.MEMRESOURCE_SINGLE_CUDA: target = PinningTargets.SingleCUDA; pointerType = PointerTypes.CUDADevicePointer; break;
                case MemResources.MEMRESOURCE_SINGLE_OPENCL: target = PinningTargets.SingleOpenCL; pointerType = PointerTypes.OpenCLPointer; break;
                case MemResources.MEMRESOURCE_MANAGED: target = PinningTargets.Managed; pointerType = PointerTypes.ManagedPointer; break;
                default: return LockResults.LOCKRESULT_RES_NOT_AVAILABLE;
            }

            lock (pins)
            {
                if (pins.ContainsKey(obj))
                    return LockResults.LOCKRESULT_INUSE;
                try
                {
                    var rw = ToReadWriteModes(lockingMode);
                    IPin pin = ce.PinObject(obj, target, rw);
                    pin.Lock(rw);
                    pData = pin.GetPointer(pointerType);
                    pins.Add(obj, pin);
                }
                catch (OutOfMemoryException)
                {
                    return LockResults.LOCKRESULT_OUT_OF_MEM;
                }
                catch (NotSupportedException)
                {
                    return LockResults.LOCKRESULT_RES_NOT_AVAILABLE;
                }
            }
            return LockResults.LOCKRESULT_OK;
        }

        public void Unlock(QValue value, LockingModes lockingMode, MemResources memResource)
        {
            var obj = value.value as IRefCountable;
            IPin pin;
            lock (pins)
            {
                if (obj == null || !pins.TryGetValue(obj, out pin))
                    return;
                pins.Remove(obj);
            }
            pin.Unlock(ToReadWriteModes(lockingMode));
            pin.Dispose();
        }

        private static ReadWriteModes ToReadWriteModes(LockingModes mode)
        {
            return (mode.HasFlag(LockingModes.LOCK_READ) ? ReadWriteModes.Read : ReadWriteModes.None) |
                   (mode.HasFlag(LockingModes.LOCK_WRITE) ? ReadWriteModes.Write : ReadWriteModes.None);
        }

        #endregion

        #region Types

        public QTypeInfo ParseType(string typeName)
        {
            return QTypeInfo.Parse(typeName, TypeResolver, TypeCache, true);
        }

        /// <summary>
        /// Starts a new user-defined type; fields and parameters are added next and FinalizeType
        /// completes it.
        /// </summary>
        public QTypeInfo CreateType(string moduleName, string typeName, CreateTypeFlags createTypeFlags)
        {
            return new QTypeInfo(QValue.Types.QVT_TYPEDOBJECT) { typedObjectDef = new TypedObjectInfo(moduleName, typeName) };
        }

        public bool AddField(QTypeInfo typeInfo, string fieldName, QTypeInfo fieldType)
        {
            return typeInfo.GetTypedObjectInfo().AddField(new TypedFieldInfo(fieldName, fieldType));
        }

        /// <summary>
        /// Adds a field at a fixed byte offset of the native layout.
        /// </summary>
        public bool AddFieldWithOffset(QTypeInfo typeInfo, string fieldName, QTypeInfo fieldType, int offset)
        {
            return typeInfo.GetTypedObjectInfo().AddField(new TypedFieldInfo(fieldName, fieldType) { offset = offset });
        }

        public TypeParameter AddParameter(QTypeInfo typeInfo, TypeParameter typeParameter)
        {
            var def = typeInfo.GetTypedObjectInfo();
            def.genericTypeParams = (def.genericTypeParams ?? new TypeParameter[0]).Concat(new[] { typeParameter }).ToArray();
            return typeParameter;
        }

        /// <summary>
        /// Completes a type: the engine builds its raw (marshalling) type.
        /// </summary>
        public void FinalizeType(QTypeInfo typeInfo)
        {
            ce.FinalizeType(typeInfo, null);
        }

        public TypeParameter CreateTypeParameter(string paramName, QTypeInfo paramType)
        {
            return new TypeParameter(paramName, paramType);
        }

        public QTypeInfo CreateTypeClass(QTypeInfo[] elemTypes)
        {
            return new TypeClass(elemTypes);
        }

        public QTypeInfo CreatePointerType(QTypeInfo type)
        {
            var ptr = type.Copy();
            ptr.flags |= QTypeInfo.Flags.PointerReference;
            return ptr;
        }

        public QTypeInfo CreateFunctionType(FunctionTypes functionType, QTypeInfo[] inputTypes, QTypeInfo[] outputTypes, FunctionTypeFlags flags)
        {
            return new FunctionTypeInfo { functionType = functionType, inArgTypes = inputTypes, outArgTypes = outputTypes, functionFlags = flags };
        }

        public void Type_InheritType(QTypeInfo objType, QTypeInfo baseType)
        {
            objType.GetTypedObjectInfo().InheritFrom(baseType.GetTypedObjectInfo());
        }

        public QTypeInfo Type_InstantiateType(QTypeInfo type, QTypeInfo[] typeParams)
        {
            return type.Instantiate(t => { }, TypeCache, typeParams);
        }

        public QTypeInfo Type_GetElementType(QTypeInfo type)
        {
            return type.GetElementType();
        }

        /// <summary>
        /// The native data type code (DataTypes) of a type.
        /// </summary>
        public DataTypes Type_GetDatatype(QTypeInfo type)
        {
            switch (type.typeSpec)
            {
                case QValue.Types.QVT_SCALAR:
                    if ((type.flags & QTypeInfo.Flags.Integer) == 0)
                        return DataTypes.TYPE_SCALAR;
                    switch (type.flags & (QTypeInfo.Flags)(0xF << 12))
                    {
                        case QTypeInfo.Flags.Integer_int8: return DataTypes.TYPE_INT8;
                        case QTypeInfo.Flags.Integer_uint8: return DataTypes.TYPE_UINT8;
                        case QTypeInfo.Flags.Integer_int16: return DataTypes.TYPE_INT16;
                        case QTypeInfo.Flags.Integer_uint16: return DataTypes.TYPE_UINT16;
                        case QTypeInfo.Flags.Integer_uint32: return DataTypes.TYPE_UINT32;
                        case QTypeInfo.Flags.Integer_int64: return DataTypes.TYPE_INT64;
                        case QTypeInfo.Flags.Integer_uint64: return DataTypes.TYPE_UINT64;
                        default: return DataTypes.TYPE_INT;
                    }
                case QValue.Types.QVT_COMPLEXSCALAR: return DataTypes.TYPE_COMPLEXSCALAR;
                case QValue.Types.QVT_MATRIX:
                    return type.max_dims == 1 ? DataTypes.TYPE_VEC : type.max_dims == 2 ? DataTypes.TYPE_MAT : type.max_dims == 3 ? DataTypes.TYPE_CUBE : DataTypes.TYPE_NCUBE;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    return type.max_dims == 1 ? DataTypes.TYPE_CVEC : type.max_dims == 2 ? DataTypes.TYPE_CMAT : type.max_dims == 3 ? DataTypes.TYPE_CCUBE : DataTypes.TYPE_NCCUBE;
                case QValue.Types.QVT_STRING: return DataTypes.TYPE_STRING;
                case QValue.Types.QVT_TYPEINFO: return DataTypes.TYPE_TYPEINFO;
                case QValue.Types.QVT_LAMBDAEXPRESSION: return DataTypes.TYPE_LAMBDAEXPR;
                case QValue.Types.QVT_TYPEDOBJECT: return DataTypes.TYPE_TYPEDOBJECT;
                case QValue.Types.QVT_UNTYPEDOBJECT: return DataTypes.TYPE_UNTYPEDOBJECT;
                default: return DataTypes.TYPE_VOID;
            }
        }

        /// <summary>
        /// Module, name, flags, base class and type parameters of a user-defined type; sizes
        /// receives the native size of the type for each requested memory resource.
        /// </summary>
        public void Type_GetClassInfo(QTypeInfo type, out string moduleName, out string typeName, out int flags, MemResources[] memResources, IntPtr[] sizes,
            out QTypeInfo baseClass, out TypeParameter[] genericTypeParams, out QTypeInfo[] typeParameters)
        {
            var def = type.GetTypedObjectInfo();
            if (def == null)
                throw new ArgumentException(string.Format("Type '{0}' is not a class!", type));
            moduleName = def.module_name;
            typeName = def.name;
            flags = (int)def.flags;
            for (int i = 0; i < memResources.Length; i++)
            {
                int size, alignment;
                GetRawSizeOfType(type, memResources[i], out size, out alignment);
                sizes[i] = new IntPtr(size);
            }
            baseClass = def.BaseClass == null ? null : def.BaseClass.GetInstanceType();
            genericTypeParams = def.genericTypeParams;
            typeParameters = type.typeParameters;
        }

        /// <summary>
        /// Size and alignment (bytes) of the native representation of a type.
        /// </summary>
        public void GetRawSizeOfType(QTypeInfo type, MemResources memResource, out int sizeInBytes, out int alignment)
        {
            var def = type.GetTypedObjectInfo();
            if (def != null && type.typeSpec == QValue.Types.QVT_TYPEDOBJECT)
            {
                sizeInBytes = def.marshalledSize;
                alignment = def.alignmentSize;
                return;
            }
            sizeInBytes = type.GetMarshalledSize(ce.TypeEnvironment);
            alignment = Math.Min(sizeInBytes, IntPtr.Size);
        }

        #endregion

        #region Application

        public IEvaluationStack CreateStack()
        {
            return new EvaluationStack(ce);
        }

        /// <summary>
        /// Runs the GUI until every window is closed.
        /// </summary>
        public void RunApp()
        {
            RuntimeSystem.WaitTillFinished();
        }

        public void DoEvents()
        {
            RuntimeSystem.HandleMessageLoop(false);
        }

        /// <summary>
        /// ProfilingModes.None switches profiling off. The profilers themselves live in the
        /// compiler assembly: the host created with loadCompiler (QuasarHostExt) overrides this;
        /// this host returns false for every other mode.
        /// </summary>
        public virtual bool EnableProfiling(ProfilingModes profilingModes, string outputFileName = null)
        {
            if (profilingModes != ProfilingModes.None)
                return false;
            interpreter.Profiler = null;
            ce.AttachProfiler(null);
            return true;
        }

        /// <summary>
        /// OpenCL context and command queue of a Hyperion engine (Quasar.HyperionEngine.dll).
        /// </summary>
        public bool QueryProperty(HostProperties prop, int param, out object value)
        {
            value = null;
            string method = prop == HostProperties.OpenCLCurrentContext ? "GetOpenCLContext" : prop == HostProperties.OpenCLCommandQueue ? "GetOpenCLCommandQueue" : null;
            if (method == null)
                return false;
            Assembly hyperion = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Quasar.HyperionEngine");
            Type clMgr = hyperion == null ? null : hyperion.GetType("Quasar.HyperionEngine.Devices.OpenCL.ClMgr");
            if (clMgr == null)
                return false;
            object[] args = prop == HostProperties.OpenCLCommandQueue ? new object[] { ce, param } : new object[] { ce };
            value = clMgr.InvokeMember(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, args);
            return true;
        }

        /// <summary>
        /// Releases the pins, and the interpreter and the engine when the host created them.
        /// </summary>
        public virtual bool Dispose()
        {
            lock (pins)
            {
                foreach (var pin in pins.Values)
                    pin.Dispose();
                pins.Clear();
            }
            if (interpreter != null && ownsEngine)
            {
                interpreter.Dispose();
                interpreter = null;
            }
            if (ce != null && ownsEngine)
            {
                CoreLibrary.cleanup();
                ce.Dispose();
                ce = null;
            }
            if (current == this)
                current = null;
            return true;
        }

        #endregion
    }
}
