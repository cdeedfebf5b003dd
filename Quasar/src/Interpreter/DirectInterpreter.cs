/*
 * Runs a compiled Quasar program one instruction at a time. Run fetches the instruction at ip and
 * advances ip. It then sends expressions to EvaluateExpression, a postfix stack machine over the
 * shared EvaluationStack, and handles conditional and local jumps, try markers, and keywords
 * through ProcessKeyword. Variables live in a per-thread ContextStack: built-in names at the
 * bottom, module-level definitions above them, and a fresh Context pushed by each function or
 * lambda call and popped when the call returns. Function declarations, lambdas and lazy
 * expressions are parsed once and cached; calls re-enter Run, evaluate one expression, or go to
 * the engine's native code. Imports run other modules in child interpreters that share the engine
 * and context stack, and errors go to user catch blocks or the attached debugger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using GASS.CUDA;
using GASS.CUDA.FFT;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Computations.CUDA;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.Hardware;
using Quasar.Profiler;
using Quasar.Runtime;
using Quasar.TypeSystem;

namespace Quasar.Interpreter
{
#pragma warning disable 0169, 0414, 0649
	/// <summary>
	/// Implements IModuleImportInterface so ExternalInterface.ImportDllModule can report imported
	/// functions, variables and classes back to it, and IDisposable for teardown. All instances on
	/// one thread-pool slot share the static Contexts stack. In Dispose, only an interpreter
	/// created with hasPrivateEngine set resets the contexts, disposes the engine and releases its
	/// reference to the stack.
	/// </summary>
	public sealed class DirectInterpreter : IModuleImportInterface, IDisposable
	{
        // Dictionaries for internal caching to avoid repeated parsing of user-specified code (typically, in loops)
        Dictionary<int, FunctionDescriptor> functionCache = new Dictionary<int, FunctionDescriptor>();
        /// <summary>
        /// Keyed by the OP_LAMBDADEFSTART symbol of an expression, so a lambda inside a loop body
        /// is parsed by ExpressionCompiler only the first time its instruction runs. Filled by
        /// CacheLambdaExpression.
        /// </summary>
        Dictionary<Symbol, FunctionDescriptor> lambdaExpressionCache = new Dictionary<Symbol, FunctionDescriptor>();
        /// <summary>
        /// Keyed by the OP_LAZYEXPR_START symbol, filled by CacheLazyExpression; ReadLazyExpression
        /// pushes the cached object instead of building a new one on each evaluation.
        /// </summary>
        Dictionary<Symbol, QLazyExpression> lazyExpressionCache = new Dictionary<Symbol, QLazyExpression>();
        /// <summary>
        /// Overwritten by the constructor argument. It is false for the child interpreters that
        /// ImportModule creates for source modules. That lets Reset and UnloadModules dispose those
        /// children, while their own Dispose leaves the shared engine and context stack alone.
        /// </summary>
        readonly bool hasPrivateEngine = true;

        /// <summary>
        /// Changing it through the Program property resets ip and clears the caches, whose keys
        /// refer to the old program's instructions and symbols.
        /// </summary>
        CompiledProgram program;
        /// <summary>
        /// Index of the next instruction to fetch. Run reads instructions[ip] and increments before
        /// executing, so while an instruction runs ip already points past it; that is why
        /// LineNumber and RaiseBreakpoint look at ip - 1.
        /// </summary>
        int ip;
        /// <summary>
        /// Set only when thermal throttling is enabled for a private engine and the provider could
        /// be created; while it is null, CheckHWTemperature does nothing.
        /// </summary>
        IResourceMonitorProvider resourceMonitor;
        /// <summary>
        /// TickCount (or profiler ticks) of the last periodic housekeeping pass in Run or
        /// RunProfiled: message loop, debugger timer event and temperature check. Reset sets it to
        /// 0, so the first instruction after a reset triggers a pass.
        /// </summary>
        long watchdogTimer;

		/// <summary>
		/// Initializes a new instance of the <see cref="DirectInterpreter"/> class.
		/// </summary>
		/// <param name="program"></param>
		public DirectInterpreter(CompiledProgram program, IComputationEngine computationEngine, bool initCoreLibrary = true, bool hasPrivateEngine = true)
        {
            // Set up default context, reusing shared contexts if possible, where ContextStacks are stored in the thread pool
            this.globalContext = new Context(this, true);

            // The evaluation stack comes from the engine, so interpreters that share an engine
            // also share one evaluation stack; the cast requires the engine's stack to be an
            // EvaluationStack.
            this.stack = (EvaluationStack)computationEngine.EvaluationStack;
            this.computationEngine = computationEngine;
            stack.computationEngine = computationEngine;
            ip             = 0;
			typeEnvironment = computationEngine.TypeEnvironment;

            // Emulates kernels for DebugParallelDo and DebugSerialDo when this interpreter owns
            // the module that declared them.
            ParallelDoInterpreter = new ParallelDoInterpreter(this);

            this.hasPrivateEngine = hasPrivateEngine;

            // A new ContextStack is created when this thread has none, or when a private-engine
            // interpreter finds the existing one empty or holding only empty contexts; Reset then
            // pushes the global and module contexts. Otherwise the existing stack is shared and
            // its reference count raised, which is the path child interpreters for imported
            // modules take when a stack exists.
            if (Contexts == null || 
                       (hasPrivateEngine && Contexts.Count == 0 || 
                        hasPrivateEngine && Contexts.All(c => c.Count == 0)))
            {
                Contexts = new ContextStack();

                this.Reset(ResetModes.Default);
            }
            else
            {
                Contexts.Addref();
            }

			// Removing the 'Quasar.Runtime' entry lets the following import register the core
			// library's functions again through the IModuleImportInterface callbacks instead of
			// skipping it as already run.
			if (initCoreLibrary)
			{
				// Core library functions are reloaded when a new interpreter instance is initiated,
				// to reset function ids, .. etc.
				Contexts.loadedModules.Remove("Quasar.Runtime");

				this.ImportModule(typeof(CoreLibrary).Assembly.Location);
			}

			// The runtime API object gains a reference here; InitializeGlobalContext adds another
			// when it binds the engine's runtime API as '$rt'.
			this.computationEngine.RuntimeAPI.UpdateType();
			this.computationEngine.RuntimeAPI.Addref();
			// Points the evaluation stack at this thread's context stack, which may have just been
			// created above; EvaluateFunctionCall refreshes the same field before each call.
			this.stack.contexts = Contexts;
			// Assigning through the property loads the program's compiled module binaries and
			// registers it in loadedModules, so it has to come after Contexts is set up.
			this.Program = program;

            // If constructing the nvidia-smi provider throws, resourceMonitor stays null and
            // throttling is skipped. An exception after construction leaves the provider set with
            // whatever GPU temperature meters were subscribed so far.
            if (hasPrivateEngine && computationEngine.RuntimeSettings.EnableThermalThrottling)
            {
                try
                {
                    this.resourceMonitor = new NVIDIASMIMonitorProvider();

                    foreach (var meter in this.resourceMonitor.EnumerateMeters().Where(meter => meter.resourceType == ResourceTypes.GPU && meter.resourceCategory == ResourceCategory.Temperature))
                    {
                        this.resourceMonitor.Subscribe(meter);
                    }
                }
                catch (Exception)
                {
                    // Swallow exception - most likely, nvidia-smi was not found
                }
            }
        }

		public IComputationEngine Engine { get { return this.computationEngine; } }

		/// <summary>
		/// Stored in slot 1 of RuntimeSystem's thread-pool objects rather than in a field, so every
		/// DirectInterpreter on the same thread sees the same scope chain. ContextStack.Release
		/// sets it to null, after which the next constructor creates a fresh stack.
		/// </summary>
		static public ContextStack Contexts
        {
            get { return RuntimeSystem.GetThreadPoolObj<ContextStack>(1); }
            set { RuntimeSystem.SetThreadPoolObj<ContextStack>(1, value); }
        }
        /// <summary>
        /// When true, Run checks breakpoint flags and step requests before each instruction and
        /// raises timer events, OnException first hands errors to the debugger callback, and child
        /// interpreters for imported modules inherit the setting.
        /// </summary>
        public bool DebuggerAttached { get; set; }

        /// <summary>
        /// Set by the debugger (Spectroscope) on the interpreters it creates; the interpreter
        /// itself does not consult it.
        /// </summary>
        public bool RestoreNDRangeSettingsFromClassBinder { get; set; }

        /// <summary>
        /// Callback handler for dynamic allocation of shared memory.
        /// </summary>
        static internal Computations.QLambdaDelegate SharedMemoryHandler { get; set; }

        /// <summary>
        /// Callback handler for thread synchronization in the emulator.
        /// </summary>
        static internal Func<bool, bool> SyncThreadsHandler { get; set; }

		/// <summary>
		/// While true, Run does not stop at instructions flagged Breakpoint; RaiseBreakpoint and
		/// Reset set it back to false, so it lasts until the next stop.
		/// </summary>
		public bool TemporarilyIgnoreBreakpoints
		{
			get;
			set;
		}

		internal EvaluationStack EvaluationStack
        {
            get { return this.stack; }
        }

        public CompiledProgram Program
        {
            get { return this.program; }
            set
            {
                this.program = value;
                this.ip = 0;

                // Only named modules are registered; a program without module_name just gets ip
                // reset and its caches cleared.
                if (this.program != null && this.program.module_name != null)
                {
                    // A module already present in loadedModules keeps its existing ModuleInfo and
                    // binaries.
                    if (!Contexts.loadedModules.ContainsKey(this.program.module_name))
                    {
                        var linkFileName = this.program.GetFileName(CompiledProgram.FileTypes.CudaPTXFile);
                        // Strips the last two extensions from the PTX file name to get the base
                        // name passed to LoadModule. For 'dir/m.a.b', the inner LastIndexOf finds
                        // the final dot, the outer search starts just before it and finds the dot
                        // before 'a', and the result is 'dir/m'.
                        linkFileName = linkFileName.Substring(0, linkFileName.LastIndexOf('.', linkFileName.LastIndexOf('.') - 1));

                        bool moduleLoaded = computationEngine.LoadModule(null, linkFileName,
                                this.program.module_name, RegisterModuleFlags.RMF_NONE);

                        // A failed load is an error only for native libraries and C++ or CUDA
                        // source modules; other module types continue without binaries.
                        if (!moduleLoaded)
                        {
                            if (program.module_type == ModuleTypes.NativeLibrary ||
                                program.module_type == ModuleTypes.CppSourceCodeModule ||
                                program.module_type == ModuleTypes.CudaSourceCodeModule)
                            {
                                throw new RuntimeError(
                                    "Could not load module '{0}' - no binaries could be located for this module.",
                                    linkFileName);
                            }
                        }

                        // The ModuleInfo constructor marks the module as run, so ImportModule will
                        // not execute its top-level code again.
                        Contexts.loadedModules[this.program.module_name] = new ModuleInfo(this.program, this);

                        LocalContext.sourceFileName = this.program.source_filename;
                    }

                    // Each anonymous type of the program is bound by name in the current top
                    // context as a type-info value, so TypeResolver finds it like a declared type.
                    foreach (var anonymousType in this.program.anonymousTypes)
                    {
                        LocalContext[anonymousType.GetTypedObjectInfo().name] = new QValue(QValue.Types.QVT_TYPEINFO, anonymousType);
                    }
                }

                // The caches are keyed by instruction positions and symbols of the previous
                // program, so they are dropped whenever the program changes.
                this.functionCache.Clear();
                this.lambdaExpressionCache.Clear();
                this.lazyExpressionCache.Clear();
            }
        }

        /// <summary>
        /// Entry of ContextStack.loadedModules. moduleType decides which branch of Reset unloads
        /// it, and run tells ImportModule whether the module's top-level code still has to execute.
        /// </summary>
        public class ModuleInfo
        {
            public enum ModuleTypes
            {
                SourceCodeModule,
                ManagedModule,
                NativeModule
            }

            public CompiledProgram program;
            public Assembly assembly;
            /// <summary>
            /// Reset sets this to false for every module, so the next import of a source module
            /// runs its top-level code again.
            /// </summary>
            public bool run;
            /// <summary>
            /// Child interpreter that executed a source module; Reset and UnloadModules dispose it
            /// when it does not own its engine.
            /// </summary>
            public DirectInterpreter interpreter;
            public ModuleTypes moduleType;

            public string fileName;
            public string moduleName;

            public ModuleInfo(CompiledProgram program, DirectInterpreter interpreter)
            {
                this.program     = program;
                this.interpreter = interpreter;
                this.run         = true;
                this.fileName    = program.source_filename;
                this.moduleName  = program.module_name;
                this.moduleType  = ModuleTypes.SourceCodeModule;
            }

            /// <summary>
            /// Managed module; Reset passes the assembly to ExternalInterface.UnloadDllModule and
            /// then drops the entry.
            /// </summary>
            public ModuleInfo(Assembly assembly, string moduleName)
            {
                this.assembly   = assembly;
                this.fileName   = assembly.Location;
                this.moduleName   = moduleName;
                this.run        = true;
                this.moduleType = ModuleTypes.ManagedModule;
            }

            /// <summary>
            /// Native library loaded by the engine from fileName; later only its moduleName is
            /// used, for computationEngine.UnloadModule.
            /// </summary>
            public ModuleInfo(string fileName, string moduleName)
            {
                this.fileName = fileName;
                this.moduleName = moduleName;
                this.run = true;
                this.moduleType = ModuleTypes.NativeModule;
            }
        }

        /// <summary>
        /// Fills a context with the language's predefined names: numeric constants, boolean and
        /// null values, the ':' slice marker, device and memory names as strings, the runtime API
        /// as '$rt', and one type-info value per internal type name. Reset and PushGlobalContext
        /// call it on the global context at the bottom of the scope chain.
        /// </summary>
        public static void InitializeGlobalContext(IContext context, TypeEnvironment typeEnv, IComputationEngine engine = null)
		{
			// pi is rounded to single precision before widening, so the stored value is
			// 3.1415927410125732 rather than Math.PI's 3.141592653589793.
			context.Add("pi", new QValue((double)(float)Math.PI));
			context.Add("true", new QValue(true));
			context.Add("false", new QValue(false));
			context.Add("null", QObject.Null);
			context.Add("nullptr", QTypedObject.Null);
			// The colon is an ordinary name bound to QValue.SliceIndexAll, so an index written
			// with ':' resolves through the normal variable lookup.
			context.Add(":", QValue.SliceIndexAll);
			context.Add("eps", new QValue(typeEnv.ScalarEpsValue));
			context.Add("nan", new QValue(Double.NaN));
			context.Add("posinfty", new QValue(Double.PositiveInfinity));
			context.Add("neginfty", new QValue(Double.NegativeInfinity));
			// Device and memory placement names evaluate to strings equal to their own names.
			context.Add("gpu", new QValue("gpu"));
			context.Add("cpu", new QValue("cpu"));
			context.Add("auto", new QValue("auto"));
			context.Add("pinnedhostmem", new QValue("pinnedhostmem"));
			context.Add("texturemem", new QValue("texturemem"));

			// With an engine, its shared runtime API object is stored and its reference count
			// raised; without one, a fresh RuntimeAPI is created.
			var rt = engine == null ? null : engine.RuntimeAPI;
			if (rt == null)
				context.Add("$rt", new RuntimeAPI());
			else
			{
				context.Add("$rt", rt);
				rt.Addref();
			}

            // Each internal type name is parsed and flagged TypeInfo so the stored value denotes
            // the type itself; TypeResolver accepts it and EvaluateFunctionCall treats a call on
            // it as a constructor.
            foreach (var typeName in QTypeInfo.InternalTypeNames)
            {
                QTypeInfo typeInfo = QTypeInfo.Parse(typeName);
                typeInfo.flags |= QTypeInfo.Flags.TypeInfo;
				context.Add(typeName, new QValue(QValue.Types.QVT_TYPEINFO, typeInfo));
            }
        }
    
		/// <summary>
		/// Parses the function declared by the keyword instruction at k = ip. That instruction's
		/// data lists the captured variable symbols and may be null, k + 1 holds the declaration
		/// expression, and the body starts at k + 3. The descriptor is cached under k + 2, which is
		/// the ip ProcessKeyword holds when it looks the descriptor up.
		/// </summary>
		private FunctionDescriptor ReadFunctionDescriptor(int ip)
        {
            var ins_x = program.instructions[ip];
            var symbol = (PostFixExpression)ins_x.data;
            // From here on ip is k + 1, the declaration instruction.
            ins_x = program.instructions[++ip];
            var expression = (PostFixExpression)ins_x.data;

            // The declaration expression must end with the assignment operator; anything else is
            // rejected.
            if (!expression.symbols.Last().IsOperator(OperatorTypes.OP_ASSIGN))
            {
                throw new RuntimeError("Wrong function declaration!");
            }

            var fd = ExpressionCompiler.ParseFunctionDeclaration(expression, program.module_name, TypeResolver, Contexts.typeCache, true);
            fd.interpreter = this;
            // fd.ip = k + 3: the instruction at k + 2 sits between declaration and body, and
            // GetFunctionLastIp reads the end of the function from its jump offset.
            fd.ip = ip + 2;

            functionCache[ip + 1] = fd;

            // Determine the function's closure variables (free variables)
            fd.closureVars = new TypedObjectInfo(this.program.module_name, String.Format("{0}_{1}_closure{2}", fd.contextName, fd.name, ip), ip);

            // Kernel out arguments are added as fields flagged VariableLengthArray and
            // KernelOutputArgument; AssignClosureVariables skips them unless the capture list also
            // marks them Captured.
            if (fd.functionType == FunctionTypes.KernelFunction)
			{
				// All kernels have access to their own out arguments (which capture the result from shared memory)
				foreach (var outArg in fd.outArgs)
                {
                    fd.closureVars.fields[outArg.name] = new TypedFieldInfo(outArg.name, outArg.type, TypedFieldFlags.VariableLengthArray | TypedFieldFlags.KernelOutputArgument);
                }
            }

            // Each captured symbol becomes a closure field: a plain variable gets an unspecified
            // type, a declared variable its declared type. A name already present, such as a
            // kernel out argument, is only marked Captured so it will be read from the enclosing
            // scope. Type names assigned to variables are skipped.
            if (symbol != null && symbol.symbols.Length > 0)
            {
                foreach (var sym in symbol.symbols)
                {
                    TypedFieldInfo fieldInfo;

                    switch (sym.type)
                    {
                        case SymbolTypes.Variable:
                            string varName = (string)sym.value;
                            if (fd.closureVars.fields.TryGetValue(varName, out fieldInfo))
                            {
                                fieldInfo.flags |= TypedFieldFlags.Captured;
                                continue;
                            }

                            fieldInfo = new TypedFieldInfo(varName, QTypeInfo.Unspecified);
                            break;

                        case SymbolTypes.VariableDecl:
                            var varDecl = (VariableDeclaration)sym.value;
                            var varType = GetCachedType(varDecl.typeString);
                            if (fd.closureVars.fields.TryGetValue(varDecl.variableName, out fieldInfo))
                            {
                                fieldInfo.flags |= TypedFieldFlags.Captured;
                                continue;
                            }
                            fieldInfo = new TypedFieldInfo(varDecl.variableName, varType);
                            break;

                        default:
                            throw new InvalidOperationException();
                    }

                    if (fieldInfo.type.typeSpec == QValue.Types.QVT_TYPEINFO)
                    {
                        // Typename variable was assigned -> not a true closure variable
                        continue;
                    }

                    fd.closureVars.AddField(fieldInfo);
                }

                // The closure type is finalized only when a capture list was given. A kernel with
                // out arguments but no capture list keeps an unfinalized closure type, which
                // AssignClosureVariables finalizes on first use. With neither, closureVars becomes
                // null and no closure object is created.
                computationEngine.FinalizeType(fd.closureVars.GetInstanceType(), null);
            }
            // Functions that do not capture any variable of the parent scope have no closure
            else if (fd.closureVars.fields.Count == 0)
            {
                fd.closureVars = null;
            }

            return fd;
        }

        /// <summary>
        /// Returns the last ip of a FunctionDescriptor.
        /// </summary>
        /// <param name="program"></param>
        /// <param name="fd"></param>
        /// <returns></returns>
        public static int GetFunctionLastIp(ICompiledProgram program, FunctionDescriptor fd)
        {
            // Expression-bodied descriptors (lambdas, reductions) return fd.ip itself, so
            // LocalWalker yields nothing for them. For statement functions, 0 is returned when
            // fd.ip is out of range or the preceding instruction is not a NOP, which also makes
            // the walk empty.
            if (fd.expression != null)
                return fd.ip;

            // The instruction that precedes fd.ip holds the offset of the end of the function
            if (fd.ip <= 0 || fd.ip >= program.instructions.Length + 1 ||
                program.instructions[fd.ip - 1].type != InstructionTypes.II_NOP)
                return 0;
            
            return program.instructions[fd.ip - 1].jump.offset;
        }

        /// <summary>
        /// Yields the instructions of a function body from fd.ip up to, but excluding, its last ip.
        /// With skipSubfunctions, a nested KW_FUNCTION keyword at i jumps to the end offset stored
        /// at i + 2, the layout ReadFunctionDescriptor reads, and the loop's ++i then moves one
        /// past that offset.
        /// </summary>
        static private IEnumerable<Instruction> LocalWalker(CompiledProgram program, FunctionDescriptor fd, bool skipSubfunctions)
        {
            int ip_last = DirectInterpreter.GetFunctionLastIp(program, fd);

            for(int i = fd.ip; i < ip_last; ++i)
            {
                var ins = program.instructions[i];

                switch(ins.type)
                {
                    case InstructionTypes.II_KEYWORD:
                        if(ins.keyword == KeywordTypes.KW_FUNCTION && skipSubfunctions)
                        {
                            i = program.instructions[i+2].jump.offset;
                            continue;
                        }
                        else
                            yield return ins;
                        break;
                    default:
                        yield return ins;
                        break;
                }
            }
        }

        /// <summary>
        /// Parses every lambda in the expression from left to right. Each closure type is named
        /// '_closure_vN', with N counting all lambdas cached so far; the third cached lambda gets
        /// '_closure_v3'. Nested lambdas are cached by recursing into the parsed body, and the scan
        /// resumes after the lambda's end marker so nested symbols are not visited twice at this
        /// level.
        /// </summary>
        private void CacheLambdaExpression(PostFixExpression expression)
        {
            for (int i = 0; i < expression.symbols.Length; ++i)
            {
                var sym = expression.symbols[i];

                if (!sym.IsOperator(OperatorTypes.OP_LAMBDADEFSTART))
                    continue;

                // Determine the lambda function's closure variables (free variables)
                FunctionDescriptor fd = ExpressionCompiler.ParseLambdaExpression(expression, program.module_name, i, TypeResolver, Contexts.typeCache);

                fd.closureVars.name = String.Format("_closure_v{0}", lambdaExpressionCache.Count + 1);
			    fd.interpreter = this;
                // The descriptor's ip is the interpreter's current position, just past the
                // instruction holding the expression, so lambdas report that location.
                fd.ip = ip;

                lambdaExpressionCache[sym] = fd;
                
                // Recursively check for lambda expressions that are nested inside this lambda expression
                CacheLambdaExpression(fd.expression);

                i = fd.end_marker;
            }
        }

        /// <summary>
        /// Wraps the symbols strictly between each lazy start marker and its end marker in a
        /// QLazyExpression, caches it under the start symbol, and recurses into the body for nested
        /// lazy expressions. The body is evaluated only when its Evaluate callback is invoked, not
        /// when the expression is read.
        /// </summary>
        private void CacheLazyExpression(PostFixExpression expression)
        {
            for (int i = 0; i < expression.symbols.Length; ++i)
            {
                var sym = expression.symbols[i];

                if (!sym.IsOperator(OperatorTypes.OP_LAZYEXPR_START))
                    continue;

                int eol;
                PostFixExpressionParser.ExtractLazyExprEndMarker(expression, i, out eol);

                // Takes the body only: with the start marker at 4 and the end marker at 9, the
                // count is 9 - 1 - 4 = 4, copying the symbols at 5 to 8.
                var symbols = expression.symbols.Subarray(i + 1, eol - 1 - i);
                var expr = new QLazyExpression(symbols);

                lazyExpressionCache[sym] = expr;

                CacheLazyExpression(expr);

                i = eol;

                // Evaluating runs the body on this interpreter's evaluation stack and returns the
                // value left on top.
                expr.Evaluate += () =>
                {
                    this.EvaluateExpression(expr);
                    return this.stack.PopValue();
                };
            }
        }

        /// <summary>
        /// Resolves a type name against the scope chain: the top context first, then the others
        /// from index 1 downward. isLocal reports a hit in the second context from the top, or a
        /// hit in the top context when at most two contexts exist. With contexts [function, module,
        /// global], a type found in the function's context gives false and one found in the module
        /// context gives true.
        /// </summary>
        internal static QTypeInfo TypeResolver(string typeName, TypeResolverFlags flags, out bool isLocal)
        {
            QValue val;

            bool exists = true;

            int hash = FastLookup.CalcHash(typeName);

            if (!Contexts.Peek().TryGetValueByHash(hash, typeName, out val))
            {
                exists = false;
                // isLocal is set false up front, so it stays false when the name is found nowhere.
                isLocal = false;

                var contexts = Contexts.ToArray();
                for (int i = 1; i < contexts.Length; ++i)
                {
                    if (contexts[i].TryGetValueByHash(hash, typeName, out val))
                    {
                        exists = true;
                        isLocal = i <= 1;
                        break;
                    }
                }
            }
            else
            {
                // A hit in the top context counts as local only when the top context is the module
                // or global scope.
                isLocal = Contexts.Count <= 2;
            }

            if(!exists)
            {
                if (flags.HasFlag(TypeResolverFlags.GenerateErrorIfNotExists))
                    throw new RuntimeError("Type not defined: '{0}'!", typeName);

                return QTypeInfo.Unspecified;
            }
            else if(val.type == QValue.Types.QVT_SCALAR && flags.HasFlag(TypeResolverFlags.AllowIntegerTypeParamValues))
            {
                // A scalar variable used as a type argument, for example N holding 4, yields an
                // Int type that carries 4 as constantValue.
                QTypeInfo constantInfo = QTypeInfo.Int;
                constantInfo.constantValue = val;

                return constantInfo;
            }
			else if (val.type != QValue.Types.QVT_VOID &&
					 val.type != QValue.Types.QVT_TYPEINFO)
			{
				if (flags.HasFlag(TypeResolverFlags.GenerateErrorIfNotExists))
					throw new RuntimeError("Type expected (got variable '{0}')!", typeName);

				return QTypeInfo.Unspecified;
			}

            QTypeInfo qti = (QTypeInfo)val.value;

            // A class name is stored as a type whose own typeSpec is QVT_TYPEINFO; it is turned
            // into the instance type so callers get the class type itself.
            if (qti.typeSpec == QValue.Types.QVT_TYPEINFO)
            {
                qti = qti.GetTypedObjectInfo().GetInstanceType();
            }

            return qti;
        }

        /// <summary>
        /// Parses a type string through TypeResolver with the context stack's type cache; Reset
        /// clears that cache.
        /// </summary>
        public QTypeInfo GetCachedType(string typeName)
        {
            return QTypeInfo.Parse(typeName, TypeResolver, Contexts.typeCache);
        }

        /// <summary>
        /// Replaces the parallel_do, serial_do, shared and shared_zeros built-ins with the Debug*
        /// methods, which emulate kernels marked RunInterpreted in this interpreter. The flag also
        /// makes ProcessKeyword recompute RunInterpreted for each device and kernel declaration.
        /// </summary>
        public void EnableKernelFunctionDebugging()
        {
            enableKernelFunctionDebugging = true;

            computationEngine.RegisterBuiltinFunction("parallel_do", new function_varargs(DebugParallelDo), BuiltInFunctionFlags.Default);
            computationEngine.RegisterBuiltinFunction("serial_do", new function_varargs(DebugSerialDo), BuiltInFunctionFlags.Default);
            computationEngine.RegisterBuiltinFunction("shared", new function_varargs(DebugShared), BuiltInFunctionFlags.Default);
            computationEngine.RegisterBuiltinFunction("shared_zeros", new function_varargs(DebugSharedZeros), BuiltInFunctionFlags.Default);
        }

        /// <summary>
        /// Runs a postfix expression on the evaluation stack. Literals are pushed as values and
        /// names as unresolved references, which the consumer either evaluates or assigns to;
        /// operators and calls pop their operands and push results. Lambda and lazy start markers
        /// make the loop jump over their bodies. Nothing is popped at the end: the caller reads the
        /// result from the stack.
        /// </summary>
        public void EvaluateExpression(PostFixExpression expression)
        {
            stack.currentExpression = expression;

            for (int i = 0; i < expression.symbols.Length; ++i)
            {
                Symbol symbol = expression.symbols[i];

                switch (symbol.type)
                {
                    case SymbolTypes.Scalar:
                        // Numeric literals are always converted to double, whatever their stored
                        // type.
                        this.stack.PushValue(new QValue(QValue.Types.QVT_SCALAR, Convert.ToDouble(symbol.value)));
                        break;

					case SymbolTypes.ComplexScalar:
						this.stack.PushValue(new QValue(QValue.Types.QVT_COMPLEXSCALAR, symbol.value));
						break;

                    case SymbolTypes.String:
                        this.stack.PushValue(new QValue(QValue.Types.QVT_STRING, symbol.value));
                        break;

                    case SymbolTypes.Variable:
						// The name is not looked up here, so the same reference can become the
						// target of an assignment or be read later through stack.Evaluate.
						this.stack.PushValue(new QValue(QValue.Types.QVT_VARIABLE_REF, symbol.value));
                        break;

					case SymbolTypes.VariableDecl:
						// A typed declaration becomes a checked reference carrying the parsed
						// type, which EvaluateAssignment validates against the assigned value.
						var varDecl = (VariableDeclaration)symbol.value;
						this.stack.PushValue(new QValue(QValue.Types.QVT_CHECKED_VARIABLE_REF, 
							new QCheckedVarRef(varDecl.variableName, GetCachedType(varDecl.typeString))));
						break;

					case SymbolTypes.TypeCheck:
						// The value is checked against the type and pushed back unchanged, so the
						// check does not alter the stack.
						var typeCheck = (TypeCheck)symbol.value;
						var qValue = this.stack.PopValue();
						if (! qValue.CompliesWithTypeSpec( GetCachedType(typeCheck.typeString) ) )
						{
							throw new RuntimeError("Argument has the wrong type, expected '{0}', got '{1}'!", 
								typeCheck.typeString, qValue.TypeName);
						}
						this.stack.PushValue(qValue);
						break;

                    case SymbolTypes.Operator:
                        OperatorTypes op = (OperatorTypes)symbol.value;
                        switch (op)
                        {
							case OperatorTypes.OP_ASSIGN: EvaluateAssignment(); break;

							// These handlers leave i on the matching end marker, and the loop's
							// ++i steps over it; the end-marker cases only make such markers
							// harmless if reached.
							case OperatorTypes.OP_LAMBDADEFSTART: ReadLambdaExpression(expression, ref i); break;
							case OperatorTypes.OP_LAZYEXPR_START: ReadLazyExpression(expression, ref i); break;

							case OperatorTypes.OP_LAMBDADEFEND:
							case OperatorTypes.OP_LAZYEXPR_END:
								break;
                            
							// name = value inside an argument list becomes a QNamedParam.
							case OperatorTypes.OP_DEF_ASSIGN: ReadNamedParameter(); break;
                            
							case OperatorTypes.OP_SPREAD: EvaluateSpreadOperator(); break;

                            // Compound assignments read the target, combine and write back in
                            // EvaluateAtomicOperation.
                            case OperatorTypes.OP_ADD_ASSIGN:
                            case OperatorTypes.OP_SUB_ASSIGN:
                            case OperatorTypes.OP_MULTIPLY_ASSIGN:
                            case OperatorTypes.OP_DIVIDE_ASSIGN:
                            case OperatorTypes.OP_POW_ASSIGN:
                            case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                            case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                            case OperatorTypes.OP_PW_POW_ASSIGN:
                            case OperatorTypes.OP_XOR_ASSIGN:
                            case OperatorTypes.OP_OR_ASSIGN:
                            case OperatorTypes.OP_AND_ASSIGN:
                            case OperatorTypes.OP_MIN_ASSIGN:
                            case OperatorTypes.OP_MAX_ASSIGN:
                                this.EvaluateAtomicOperation(op);
                                break;

                            // Exchange operators yield the target's old value; see
                            // EvaluateAtomicExchangeOperation.
                            case OperatorTypes.OP_COMPAREEXCHANGE:
                            case OperatorTypes.OP_EXCHANGE:
                                this.EvaluateAtomicExchangeOperation(op);
                                break;

                            default:
                                // Every other operator is applied by the evaluation stack itself.
                                stack.Process(op);
                                break;
                        }

                        break;

                    case SymbolTypes.ArrayIndexer:
                        var array_name = (string)symbol.value;
                        // An indexer without a name builds a matrix from its elements; otherwise
                        // it is indexed access on a named variable.
                        if (array_name.Length == 0)
                            EvaluateMatrixConstructor(symbol.num_args);
                        else
                            EvaluateArrayIndexer(array_name, symbol.num_args);
                        break;

                    case SymbolTypes.Array2ndLevelIndexer:
                        // Indexing a value computed earlier in the expression, such as a call
                        // result, rather than a named variable.
                        EvaluateArray2ndLevelIndexer(symbol.num_args);
                        break;

                    case SymbolTypes.Function2ndLevelEval:
                        // Calling a value computed earlier in the expression, such as a function
                        // returned by another call.
                        EvaluateFunction2ndLevelEval(symbol.num_args);
                        break;

                    case SymbolTypes.Referencer:
                        // Collects several assignment targets into one multi-variable reference.
                        EvaluateReferencer(symbol.num_args);
                        break;

                    case SymbolTypes.Function:

                        EvaluateFunctionCall((string)symbol.value, symbol.num_args);

                        break;

                    case SymbolTypes.CellArrayConstructor:
                        EvaluateCellConstructor(symbol.num_args);
                        break;

                    case SymbolTypes.MemberReference:
                        EvaluateMemberReference((string)symbol.value, symbol.num_args);
                        break;

                    case SymbolTypes.MemberFunction:
                        EvaluateMemberFunction((string)symbol.value, symbol.num_args);
                        break;

                    case SymbolTypes.TypeName:
                        // A type name pushes its parsed type-info value, for use as a constructor
                        // or argument.
                        stack.Push(new QValue(QValue.Types.QVT_TYPEINFO, GetCachedType((String)symbol.value)));
                        break;

                    default:
                        throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Replaces one vector argument with its elements on the stack and records the extra count
        /// with AddVariadicArgs; the next call adds it to its num_args. A call with one spread
        /// 3-element vector has num_args 1; after spreading, three values are on the stack and 2
        /// extra arguments are recorded, giving 3. Values with numdims above 1 are rejected.
        /// </summary>
        private void EvaluateSpreadOperator()
        {
            QValue value = stack.PopValue();

            switch (value.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    var m = (Matrix)value.value;
                    if (m.numdims > 1)
                    {
                        throw new RuntimeError("The spread operator can only be applied to vectors!");
                    }
                    // BeginRead is called before the elements are read on the host.
                    m.BeginRead();

                    for (int i = 0; i < m.numel; ++i)
                        this.stack.Push(m.GetAt(i));
                    
                    this.stack.AddVariadicArgs(m.numel.LongToInt() - 1);
                    break;
                
                case QValue.Types.QVT_COMPLEXMATRIX:
                    var m_c = (Matrix)value.value;
                    if (m_c.numdims > 1)
                    {
                        throw new RuntimeError("The spread operator can only be applied to vectors!");
                    }
                    m_c.BeginRead();
 
                    for (int i = 0; i < m_c.numel; ++i)
                        this.stack.Push(m_c[i]);
                    
                    this.stack.AddVariadicArgs(m_c.numel.LongToInt() - 1);
                    break;

                case QValue.Types.QVT_MULTIVAR_REF:
                    var refs = (QMultiVarRef)value.value;
                    foreach (var reference in refs.refs)
                        this.stack.Push(reference);
                    
                    this.stack.AddVariadicArgs(refs.refs.Length - 1);
                    break;

                default:
                    throw new RuntimeError("The spread operator is not supported for values of type '{0}'", value.TypeName);
            }
            // The spread value itself is disposed once its elements are on the stack.
            value.Dispose();
        }

        /// <summary>
        /// Pops num_args targets in reverse so values[0] is the leftmost, checks each is an
        /// assignable reference, and pushes them together as one QMultiVarRef for a
        /// multi-assignment. Any other value raises 'LValue expected'.
        /// </summary>
        private void EvaluateReferencer(int num_args)
        {
            var values = new QValue[num_args];
            for (int i = num_args - 1; i >= 0; --i)
            {
                values[i] = stack.Pop();
                if (values[i].type != QValue.Types.QVT_VARIABLE_REF && 
                    values[i].type != QValue.Types.QVT_CHECKED_VARIABLE_REF &&
                    values[i].type != QValue.Types.QVT_MEMBER_REF &&
                    values[i].type != QValue.Types.QVT_MATRIXEL_REF) // Allow expressions like [x[2], y] = ..)
                {
                    throw new RuntimeError("LValue expected for assignment!");
                }
            }

            stack.PushValue(new QMultiVarRef(values));
        }

        /// <summary>
        /// The value is resolved with PopValue, but the name below it must still be an unresolved
        /// variable reference.
        /// </summary>
        private void ReadNamedParameter()
        {
            var val = stack.PopValue();
            var name = stack.Pop();
            if (name.type != QValue.Types.QVT_VARIABLE_REF)
            {
                throw new RuntimeError("Named parameter requires variable name.");
            }

            stack.Push((QValue)new QNamedParam((string)name.value, val, false));
        }

		/// <summary>
		/// Creates a closure object from the closure type and copies into it the current value of
		/// each field's variable, looked up through the active scope chain. A closure therefore
		/// captures values when the function or lambda is declared or evaluated. A null definition
		/// yields null, and the type is finalized on demand first.
		/// </summary>
		private QTypedObject AssignClosureVariables(TypedObjectInfo closureVarDefs)
        {
            if (closureVarDefs == null)
                return null;

            if (!closureVarDefs.IsFinalized)
            {
                computationEngine.FinalizeType(closureVarDefs.GetInstanceType(), null);
            }

            var closureVars = closureVarDefs.CreateInstance<QTypedObject>(computationEngine, true);

            // Fields flagged VariableLengthArray and KernelOutputArgument mask to
            // VariableLengthArray alone and are skipped; with Captured also set, the masked value
            // differs and the field is read.
            foreach(var fieldDef in closureVarDefs.fields.Values)
            {
                // Kernel out arguments that are not captured are not read from the current scope
                if ((fieldDef.flags & (TypedFieldFlags.VariableLengthArray | TypedFieldFlags.Captured)) == TypedFieldFlags.VariableLengthArray)
                    continue;

                var val = this.stack.Evaluate(new QValue(QValue.Types.QVT_VARIABLE_REF, fieldDef.name));
                
                closureVars.SetValue(computationEngine, fieldDef.name, val);
                // The evaluated value is released once it has been stored in the closure object.
                val.Dispose();
            }

            return closureVars;
        }

        /// <summary>
        /// Searches every context except the bottom one (the global built-ins), top first, and
        /// answers at the first hit. A lambda value counts when it has a closure, or when the
        /// current context has no descriptor or runs a host function; any other value counts
        /// whenever it is found.
        /// </summary>
        private bool IsClosureVarDefined(string varName)
        {
            QValue val;
            int hash = FastLookup.CalcHash(varName);

            var contexts = Contexts.ToArray();

            for (int i = 0; i < contexts.Length - 1; ++i)
            {
                if (contexts[i].TryGetValueByHash(hash, varName, out val))
                    return val.type != QValue.Types.QVT_LAMBDAEXPRESSION || 
                          ((val.value as QLambdaExpression).closure != null || 
                            this.LocalContext.fd == null || 
                            this.LocalContext.fd.functionType == FunctionTypes.HostFunction);
            }

            return false;
        }

        /// <summary>
        /// Turns a lambda in an expression into a QLambdaExpression value on the stack. It fetches
        /// or builds the cached descriptor, completes its closure variable list, and switches
        /// kernel and device lambdas to the program's kernel descriptor. It then captures the
        /// current closure values and wraps them with a delegate. i is left on the lambda's end
        /// marker.
        /// </summary>
        private void ReadLambdaExpression(PostFixExpression expression, ref int i)
        {
			FunctionDescriptor fd;
            if (!lambdaExpressionCache.TryGetValue(expression.symbols[i], out fd))
            {
                CacheLambdaExpression(expression);

                if (!lambdaExpressionCache.TryGetValue(expression.symbols[i], out fd))
                    throw new RuntimeError("Interpreter error: could not find lambda expression in internal cache!");
            }

            // Skips the body symbols in the caller's loop; the body is evaluated only when the
            // lambda is called.
            i = fd.end_marker;
            
            // When parsing produced an empty closure type, names used in the body that are defined
            // in an enclosing non-global context and are not parameters become untyped closure
            // fields. The fields are added to the cached descriptor, so later evaluations see a
            // non-empty closure type and skip this scan.
            if (fd.closureVars != null && fd.closureVars.fields.Count == 0)
            {
                foreach (var sym in fd.expression.symbols)
                {
                    // Prevent against having parameters declared in outer functions caused by closure variable detection
                    if ((sym.type == SymbolTypes.Variable || sym.type == SymbolTypes.ArrayIndexer || sym.type == SymbolTypes.Function) &&
                         IsClosureVarDefined((string)sym.value) &&
                         fd.inArgs.All(arg => arg.name != (string)sym.value))
                    {
                        // Could be a variable that is declared in the parent context -> make it a closure variable
                        fd.closureVars.fields[(string)sym.value] = new TypedFieldInfo((string)sym.value, QTypeInfo.Unspecified);
                    }
                }
            }
            
            switch (fd.functionType)
            {
                // If we have a kernel/device function, we do also overwrite the ip of the FunctionDescriptor in the kernelFunctions Dictionary
                // Therefore, we need to refetch the kernel descriptor for the lambda expression we are analyzing
                case FunctionTypes.KernelFunction:
				case FunctionTypes.DeviceFunction:
                    FunctionDescriptor kernelFd;

                    // Overwrite ip in dictionary
                    if (program.kernelFunctions.TryGetValue(fd.refSymbol, out kernelFd))
                    {
                        // The program's kernel descriptor takes over from here, with its ip set to
                        // the interpreter's current position.
                        kernelFd.ip = ip;

                        // ..and refetch descriptor
                        fd = kernelFd;

                        foreach (var arg in kernelFd.inArgs.Concat(kernelFd.outArgs))
                        {
                            if (arg.type.typeSpec != QValue.Types.QVT_TYPEDOBJECT)
                                continue;

                            // Reparse the type from the original string representation, this time using the context stack
                            arg.type = QTypeInfo.Parse(arg.type.ToString(), TypeResolver, Contexts.typeCache);
                        }

                        if (kernelFd.closureVars != null)
                        {
                            foreach(var field in kernelFd.closureVars.fields.Values)
                            {
                                if (field.type.typeSpec != QValue.Types.QVT_TYPEDOBJECT)
                                    continue;

                                // Reparse the type from the original string representation, this time using the context stack
                                field.type = QTypeInfo.Parse(field.type.ToString(), TypeResolver, Contexts.typeCache);
                            }
                        }
					}
                    break;
            }

			if (fd.closureVars != null)
            {
                // Wipe closure var type definitions, if no closure variables were identified
			    if (fd.closureVars.fields.Count == 0)
                    fd.closureVars = null;
			    else
			    {
			        // Finalizing fixes the closure type's layout before AssignClosureVariables
			        // instantiates it.
			        if(!fd.closureVars.IsFinalized)
					    computationEngine.FinalizeType(fd.closureVars.GetInstanceType(), null);
                    
                }
		    }
				

            // Captured values are read now, when the lambda expression is evaluated, not when the
            // lambda is later called.
            var closureVarInstance = AssignClosureVariables(fd.closureVars);

            Delegate function = GetInterpreterLambdaDelegateForDescriptor(fd, closureVarInstance);

			// The value keeps descriptor, delegate and closure object together; invoking it runs
			// the delegate built above.
			this.stack.Push(new QValue(QValue.Types.QVT_LAMBDAEXPRESSION, new QLambdaExpression(fd, function, closureVarInstance)));
        }

        /// <summary>
        /// Device functions go through EvaluateNativeLambdaExpression, which calls compiled code
        /// unless debugging asks for interpretation; all other functions evaluate their body
        /// expression in EvaluateLambdaExpression.
        /// </summary>
        private QLambdaDelegate GetInterpreterLambdaDelegateForDescriptor(FunctionDescriptor ld, QTypedObject closureVars)
        {
            QLambdaDelegate function;

            if (ld.functionType == FunctionTypes.DeviceFunction)
            {
                function = (args) => EvaluateNativeLambdaExpression(ld, closureVars, args);
            }
            else
            {
                function = (args) => EvaluateLambdaExpression(ld, closureVars, args);
            }

            return function;
        }

        /// <summary>
        /// Pushes the cached lazy expression as a value without evaluating it and moves i to its
        /// end marker. With the start at i = 4 and a 4-symbol body, i becomes 9, the end marker,
        /// which the caller's loop steps past.
        /// </summary>
        private void ReadLazyExpression(PostFixExpression expression, ref int i)
        {
            QLazyExpression lazyExpression;
            if (!lazyExpressionCache.TryGetValue(expression.symbols[i], out lazyExpression))
            {
                CacheLazyExpression(expression);

                if (!lazyExpressionCache.TryGetValue(expression.symbols[i], out lazyExpression))
                    throw new RuntimeError("Interpreter error: could not find lazy expression in internal cache!");
            }

            stack.Push(new QValue(QValue.Types.QVT_LAZYEXPRESSION, lazyExpression));

            i = i + lazyExpression.symbols.Length + 1; 
        }


        private void EvaluateCellConstructor(int num_args)
        {
            // num_args counts the written elements; spread operators inside add their extra
            // element counts, which are read and added here.
            num_args += this.stack.ReadVariadicArgs();
            this.computationEngine.ConstructCellMatrix(num_args);
        }

        private void EvaluateMatrixConstructor(int num_args)
        {
            num_args += this.stack.ReadVariadicArgs();
            this.computationEngine.ConstructMatrix(num_args);
        }

        /// <summary>
        /// Builds a reference to an element or slice of a named variable without reading it, so the
        /// same code serves reads (through stack.Evaluate) and assignments. All-scalar indices give
        /// a QMatrixElemRef with integer positions; any other index kind gives a QMatrixSliceRef
        /// holding the index values.
        /// </summary>
        private void EvaluateArrayIndexer(String array_name, int num_args)
        {
            num_args += this.stack.ReadVariadicArgs();

            QValue[] index;
            int[] i_ind;
            bool single_index;
            this.ReadArrayIndexerArguments(num_args, out index, out i_ind, out single_index);

            QValue arrayVal;

            int varHash = FastLookup.CalcHash(array_name);

            // The top context is tried first; otherwise every context is searched from the top,
            // including the top again, and the first hit wins. arrayVal stays QValue.Empty when
            // nothing matched.
            if (!Contexts.Peek().TryGetValueByHash(varHash, array_name, out arrayVal))
            {
                foreach (var ctx in Contexts.ToArray())
                {
                    if (ctx.TryGetValueByHash(varHash, array_name, out arrayVal))
                        break;
                }

                if (arrayVal.Equals(QValue.Empty))
                    throw new RuntimeError("Undefined variable: '{0}'!", array_name);
            }

            // The container gains a reference for the lifetime of the element or slice reference;
            // EvaluateAssignment disposes it after writing.
            arrayVal.Retain();

            if (single_index)
            {
                stack.PushValue((QValue)new QMatrixElemRef(arrayVal, i_ind));
            }
            else
            {
                stack.PushValue((QValue)new QMatrixSliceRef(arrayVal, index));
            }
        }

		/// <summary>
		/// Index kinds accepted in the one- and two-index forms when not every index is a scalar:
		/// void (an omitted index), scalar, matrix, type info, sequence and untyped object.
		/// </summary>
		static private bool IsValidIndexerType(QValue.Types type)
		{
			return type == QValue.Types.QVT_VOID 
				|| type == QValue.Types.QVT_SCALAR 
				|| type == QValue.Types.QVT_MATRIX
				|| type == QValue.Types.QVT_TYPEINFO
				|| type == QValue.Types.QVT_SEQUENCE
				|| type == QValue.Types.QVT_UNTYPEDOBJECT;
		}

		/// <summary>
		/// Index expressions may still be references (a name, an element or a member access), so
		/// they are resolved to values; plain values pass through unchanged.
		/// </summary>
		private QValue EvalHelper(QValue val)
		{
			switch (val.type)
			{
				case QValue.Types.QVT_MATRIXEL_REF:
				case QValue.Types.QVT_MATRIXSLICE_REF:
				case QValue.Types.QVT_MEMBER_REF:
				case QValue.Types.QVT_MATRIXELMEMBER_REF:
				case QValue.Types.QVT_VARIABLE_REF:
				case QValue.Types.QVT_CHECKED_VARIABLE_REF:
					return stack.Evaluate(val);

				default:
					return val;
			}
		}

        /// <summary>
        /// Pops num_indices index values, last index first, and reports whether every index is a
        /// scalar, in which case i_ind holds the integer positions for a direct element access. The
        /// one- and two-index forms are unrolled. The general form also handles zero indices,
        /// yielding empty arrays with single_index true. For x(2, v) with v a matrix, single_index
        /// is false and both index values are kept.
        /// </summary>
        private void ReadArrayIndexerArguments(int num_indices, out QValue[] index, out int[] i_ind, out bool single_index)
        {
            switch(num_indices)
            {
                case 1:
                {
                    index = new[] { EvalHelper(stack.Pop()) };

                    var indexVal = index[0];

                    i_ind = new int[1];

                    single_index = indexVal.type == QValue.Types.QVT_SCALAR;
                    if (single_index)
                        i_ind[0] = indexVal.ToInt();
                    else if (!IsValidIndexerType(indexVal.type))
						throw new RuntimeError("Invalid array/matrix indexer!");
                
                    break;
                }

                case 2:
                {
                    index = new QValue[2];
                    index[1] = EvalHelper(stack.Pop());
                    index[0] = EvalHelper(stack.Pop());

                    var indexVal0 = index[0];
                    var indexVal1 = index[1];

                    i_ind = new int[2];

                    single_index = indexVal0.type == QValue.Types.QVT_SCALAR && indexVal1.type == QValue.Types.QVT_SCALAR;
                    if (single_index)
                    {
                        i_ind[0] = indexVal0.ToInt();
                        i_ind[1] = indexVal1.ToInt();
                    }
					else if (!IsValidIndexerType(indexVal0.type) ||
							 !IsValidIndexerType(indexVal1.type))
						throw new RuntimeError("Invalid array/matrix indexer!");
                    break;
                }

                default:
                {
                    i_ind = new int[num_indices];
                    index = new QValue[num_indices];
                    single_index = true;

                    // Popping from the last index down keeps index[i] aligned with the order the
                    // indices were written.
                    for (int i = num_indices - 1; i >= 0; --i)
                    {
                        var indexVal = index[i] = EvalHelper(stack.Pop());

                        switch (indexVal.type)
                        {
                            case QValue.Types.QVT_VOID:
                                single_index = false;
                                break;

                            case QValue.Types.QVT_SCALAR:
                                i_ind[i] = indexVal.ToInt();
                                break;
									
							case QValue.Types.QVT_MATRIX:
							case QValue.Types.QVT_UNTYPEDOBJECT:
							case QValue.Types.QVT_SEQUENCE:
                                single_index = false;
                                break;

							default:
								throw new RuntimeError("Invalid array/matrix indexer!");
                        }
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Works like EvaluateArrayIndexer, but the container is the value below the indices on the
        /// stack, for example a call result or a previous index; PopValue resolves it first.
        /// </summary>
        private void EvaluateArray2ndLevelIndexer(int num_args)
        {
            num_args += this.stack.ReadVariadicArgs();

            QValue[] index;
            int[] i_ind;
            bool single_index;
            this.ReadArrayIndexerArguments(num_args, out index, out i_ind, out single_index);

            QValue val = stack.PopValue();

            if (single_index)
            {
                stack.PushValue((QValue)new QMatrixElemRef(val, i_ind));
            }
            else
            {
                stack.PushValue((QValue)new QMatrixSliceRef(val, index));
            }
        }

        /// <summary>
        /// Builds a reference to obj.member, optionally followed by indices, for both reading and
        /// assignment. The object is popped from below the indices.
        /// </summary>
        private void EvaluateMemberReference(String member_name, int num_args)
        {
            num_args += this.stack.ReadVariadicArgs();

            QValue[] index;
            int[] i_ind;
            bool single_index;
            this.ReadArrayIndexerArguments(num_args, out index, out i_ind, out single_index);

            var obj = stack.Pop();

            // An element of a cell matrix of typed objects becomes a QMatrixElemMemberRef, so
            // EvaluateAssignment can read the element, set its member and write the element back
            // into the cell matrix. Otherwise the object is evaluated and referenced directly.
            if (obj.type == QValue.Types.QVT_MATRIXEL_REF && num_args == 0)
            {
                var matrixel = ((QMatrixElemRef)obj.value);

                if (matrixel.matrix.type == QValue.Types.QVT_CELLMATRIX && 
                   ((Matrix)((QMatrixElemRef)obj.value).matrix).elemTypeId == MatrixElemTypeId.TypedObject)
                {
                    stack.PushValue((QValue)
                        new QMatrixElemMemberRef(
                            ((QMatrixElemRef)obj.value).matrix, 
                            ((QMatrixElemRef)obj.value).indices, member_name));
                }
                else
                {
                    stack.PushValue((QValue)new QMemberRef(stack.Evaluate(obj), index, member_name));
                }
            }
            else
            {
                stack.PushValue((QValue)new QMemberRef(stack.Evaluate(obj), index, member_name));
            }

            // With indices, the member reference is wrapped in an element reference when all
            // indices are scalars, or in a slice reference otherwise, so an indexed member
            // addresses part of that member.
            if (num_args > 0)
            {
                var memref = stack.PopValue();

                if (single_index)
                {
                    stack.PushValue((QValue)new QMatrixElemRef(memref, i_ind));
                }
                else
                {
                    stack.PushValue((QValue)new QMatrixSliceRef(memref, index));
                }
            }
        }

        /// <summary>
        /// Calls obj.member(args), with the arguments above the object on the stack. First the
        /// runtime reduction engine may handle the call under the key (member, 1 + num_args), with
        /// the object as first argument; a handled call returns at once. Otherwise the object's own
        /// method runs, and object and arguments are released afterwards even when it throws.
        /// </summary>
        private void EvaluateMemberFunction(String member_name, int num_args)
        {
            num_args += this.stack.ReadVariadicArgs();

            var args = stack.PopValue(num_args);
            var obj = stack.PopValue();

            var arguments = args.Prepend(obj);

            // The current ip and line are saved in the top context before the call.
            var currentContext = this.LocalContext;
            currentContext.ip = this.ip;
            currentContext.lineNumber = this.LineNumber;


            // Allow external reduction matching for member functions with signature repMatrix(x, 'rep', len)
            var fSignature = new QFunctionKey(member_name, 1 + num_args);

            if (this.computationEngine.RuntimeReductionEngine.MemberFunctionCall(fSignature, this.stack, arguments))
                return;

            try
            {
                switch (obj.type)
                {
                    case QValue.Types.QVT_UNTYPEDOBJECT:
                        QObject o = (QObject)obj.value;
                        stack.Push(o.CallMethod(computationEngine, member_name, args));
                        break;
                    case QValue.Types.QVT_TYPEDOBJECT:
                        QTypedObject to = (QTypedObject)obj.value;
                        stack.Push(to.CallMethod(computationEngine, member_name, args));
                        break;
                    case QValue.Types.QVT_STRING:
                        throw new RuntimeError("Method '{0}' does not exist for string object!", member_name);
                    default:
                        throw new RuntimeError("Method call '{0}' is only allowed on objects (unless a reduction is defined)!", member_name);
                }
            }
            finally
            {
                CoreLibrary.Release(obj);
                for (int i = 0; i < num_args; ++i)
                    args[i].Dispose();
            }
        }

		/// <summary>
		/// Resolves a call by name. An empty name is a parenthesized expression and yields its last
		/// value. A name bound in any context is invoked as a lambda or external function, or as a
		/// constructor when it names a type. Names bound nowhere go to the evaluation stack's
		/// built-in function lookup, with the arguments still on the stack.
		/// </summary>
		private void EvaluateFunctionCall(string function_name, int num_args)
		{
			num_args += this.stack.ReadVariadicArgs();

			QValue function;
            QValue[] arguments;
			var  currentContext = this.LocalContext;

            this.stack.contexts = Contexts; // Update the context stack for the internal evaluation stack

            // With two values on the stack, the first is released and the second is the result;
            // with none, QValue.Empty is pushed.
            if (function_name.Length == 0) // Handles e.g. "(10)"
            {
                arguments = stack.PopValue(num_args);
                if (num_args == 0)
                    stack.Push(QValue.Empty);
                else {
                    for (var i = 0; i < arguments.Length - 1; i++)
                        CoreLibrary.Release(arguments[i]);
                    stack.Push(arguments[arguments.Length - 1]);
                }
                
                return;
            }

            // Stack<T> enumerates from the top, so a definition in an inner scope shadows an outer
            // one with the same name.
            int varHash = FastLookup.CalcHash(function_name);
            bool found = false;
            function = QValue.Empty;
            // Go through all contexts..
            foreach (DirectInterpreter.Context ctx in Contexts)
            {
                // ..and check if the context has our function either in its registered symbol or its variable list
                if (ctx.TryGetValueByHash(varHash, function_name, out function))
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                this.stack.FunctionCall(function_name, num_args);
                return;
            }

			switch (function.type)
			{
				case QValue.Types.QVT_LAMBDAEXPRESSION:
				case QValue.Types.QVT_EXTERNAL_FUNCTION:
					arguments = stack.PopValue(num_args);

					// A reduction registered for this name and argument count replaces the call
					// when it matches.
					if (computationEngine.RuntimeReductionEngine.FunctionCall(
						new QFunctionKey(function_name, num_args), this.stack, arguments))
						return;

					try
					{
						((QLambdaExpression)function.value).Invoke(arguments);
					}
					finally
					{
						// The popped arguments are released after the call, whether or not it
						// throws.
						foreach (var a in arguments)
							CoreLibrary.Release(a);
					}
				break;
				// A type name used like a function constructs a value; the arguments stay on the
				// stack for EvaluateConstructor to pop.
				case QValue.Types.QVT_TYPEINFO:
					var constructorType = function.value as QTypeInfo;
					
					this.EvaluateConstructor(function_name, constructorType, num_args);

				break;
				default:
					throw new RuntimeError("Variable '{0}' is not a function!", function_name);
			}
		}

        /// <summary>
        /// Constructs a value of the given type from num_args stack values. A scalar type named
        /// 'int' goes through the built-in int function. Every other type uses the generic
        /// constructor, and the popped arguments are disposed after it. A null type_name, as passed
        /// by EvaluateFunction2ndLevelEval, never matches 'int'.
        /// </summary>
        private void EvaluateConstructor(string type_name, QTypeInfo typeInfo, int num_args)
        {
            switch(typeInfo.typeSpec)
            {
                case QValue.Types.QVT_SCALAR:
                    if(type_name=="int")
					    this.stack.FunctionCall(type_name, num_args);
					else
					{
						var args = this.stack.PopValue(num_args);
						this.stack.Aux.GenericCtor (typeInfo, args);
						foreach (var arg in args)
							arg.Dispose ();
					}
                    break;

				default:
					var args_ = this.stack.PopValue(num_args);
					this.stack.Aux.GenericCtor (typeInfo, args_);
					foreach (var arg in args_)
						arg.Dispose ();
					break;
            }
        }

        /// <summary>
        /// Calls a computed value, such as a function returned by another call, with the arguments
        /// above it. For a type value the arguments are pushed back, because EvaluateConstructor
        /// pops them itself. The called value is disposed afterwards.
        /// </summary>
        private void EvaluateFunction2ndLevelEval(int num_args)
        {
            num_args += this.stack.ReadVariadicArgs();

            var args = stack.PopValue(num_args);
            QValue function = stack.PopValue();

            switch(function.type)
            {
                case QValue.Types.QVT_LAMBDAEXPRESSION:
                case QValue.Types.QVT_EXTERNAL_FUNCTION:
					try
					{
						((QLambdaExpression)function.value).Invoke(args);
					}
					finally
					{
						foreach (var a in args)
							CoreLibrary.Release(a);
					}
                    break;

                case QValue.Types.QVT_TYPEINFO:
                    var constructorType = function.value as QTypeInfo;
                    for(int i=0; i<num_args; ++i)
                        stack.Push(args[i]);

                    this.EvaluateConstructor(null, constructorType, num_args);
                    break;

                default:
                    throw new RuntimeError("Attempt to evaluate an object of type '{0}' as a function!", function.TypeName);
            }

            function.Dispose();
        }

        /// <summary>
        /// Calls a function value from host code with evaluated arguments. For a lambda with
        /// several declared outputs, the result is one multi-value reference that PopReturnValues
        /// unpacks; with one or zero outputs, that many values are popped. Any other value goes
        /// through the second-level call path.
        /// </summary>
        public QValue[] EvaluateIndirectFunctionCall(QValue function, params QValue[] args)
        {
            this.stack.contexts = Contexts; // Update the context stack for the internal evaluation stack

            if (function.type == QValue.Types.QVT_LAMBDAEXPRESSION)
            {
                var lambda = (QLambdaExpression)function.value;
                lambda.Invoke(args);

                // Several outputs come back as one multi-value reference.
                if (lambda.TypeInfo.outArgTypes.Length > 1)
                    return this.PopReturnValues();

                return stack.PopValue(lambda.TypeInfo.outArgTypes.Length);
            }

            // The function goes below its arguments, the layout EvaluateFunction2ndLevelEval
            // expects when it pops args.Length values and then the function.
            stack.Push(function);
            stack.Push(args);
            this.EvaluateFunction2ndLevelEval(args.Length);

            return this.PopReturnValues();
        }

        public bool FunctionExists(string function_name, out QLambdaExpression lambda)
        {
            // Go through all contexts..
            foreach (DirectInterpreter.Context ctx in Contexts)
            {
                // ..and check if the context has our function either in its registered symbol or its variable list
                if (ctx.ContainsKey(function_name))
                {
                    // A name bound in any context settles the answer: true with the lambda when
                    // the bound value is a QLambdaExpression, false otherwise, even if a global
                    // function of that name exists.
                    lambda = ctx[function_name].value as QLambdaExpression;                   
                    return lambda != null;
                }
            }

            // Slow sanity check - also check if the engine has this function in its global functions registry
            for (int numArgs = -1; numArgs < 32; ++numArgs)
            {
                // Only names bound in no context reach the reduction engine, which is queried for
                // argument counts -1 through 31; the first function found is returned.
                var globalFunctions = computationEngine.RuntimeReductionEngine.LookupFunction(new QFunctionKey(function_name, numArgs));
                if (globalFunctions.Length > 0)
                {
                    lambda = globalFunctions[0];
                    return true;
                }
            }

            lambda = null;

            return false;
        }

        public bool FunctionExists(string function_name)
        {
            QLambdaExpression lambda;
            return FunctionExists(function_name, out lambda);
        }

        /// <summary>
        /// Calls a named function from host code. A fresh evaluation-stack context isolates the
        /// call, the arguments are pushed, the call is resolved like one inside an expression, and
        /// the results are popped. The stack context is restored even when the call throws.
        /// </summary>
        public QValue[] EvaluateFunctionCall(string function_name, params QValue[] args)
        {
            this.stack.PushContext();

            try
            {
                this.stack.contexts = Contexts; // Update the context stack for the internal evaluation stack

                // Push the arguments onto the stack
                stack.Push(args);

                this.EvaluateFunctionCall(function_name, args.Length);

                return this.PopReturnValues();
            }
            finally
            {
                this.stack.PopContext();
            }
        }

        /// <summary>
        /// Pops the top value and unpacks a multi-value reference into its components; any other
        /// value becomes a one-element array. The whole evaluation stack is cleared afterwards,
        /// dropping any leftovers.
        /// </summary>
        public QValue[] PopReturnValues()
        {
            QValue[] ret;
            var value = stack.Pop();
            if (value.type == QValue.Types.QVT_MULTIVAR_REF)
            {
                var refs = (QMultiVarRef)value.value;
                ret = new QValue[refs.refs.Length];
                for (int i = 0; i < refs.refs.Length; ++i)
                {
                    ret[i] = refs.refs[i];
                }
            }
            else
            {
                ret = new[] { value };
            }

            stack.Clear();

            return ret;
        }

		/// <summary>
		/// Pops the right-hand value (resolved) and the left-hand target (unresolved) and stores
		/// according to the target kind. The assigned value is pushed back, so assignment can be
		/// used as an expression. Containers held by element, slice and member references are
		/// disposed after the write, balancing the reference taken when the reference was built.
		/// </summary>
		private void EvaluateAssignment()
		{
			var r = this.stack.PopValue();
			var l = this.stack.Pop();

		    switch (l.type)
		    {
		        case QValue.Types.QVT_VARIABLE_REF:
		            var varName = (String)l.value;
		            // Retained because the context keeps its own reference, while the copy pushed
		            // at the end belongs to the stack.
		            r.Retain();
                    LocalContext.SetValue(varName, r, true);

                    break;

				case QValue.Types.QVT_CHECKED_VARIABLE_REF:
					var pair = (QCheckedVarRef)l.value;
					varName  = pair.varName;
					// The checked reference carries the declared type; a non-compliant value is
					// rejected before anything is stored.
					if (!r.CompliesWithTypeSpec(pair.type))
						throw new RuntimeError("Type mismatch for assignment (expected: {0}, got: {1})!", pair.type, r.TypeName);

					r.Retain();
					LocalContext.SetValue(varName, r, true);

					break;

                // Element writes go through the engine for real, complex and cell matrices; any
                // other container is an indexing error.
                case QValue.Types.QVT_MATRIXEL_REF:
                    var matrixelref = (QMatrixElemRef)l.value;

                    switch (matrixelref.matrix.type)
                    {
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                        case QValue.Types.QVT_CELLMATRIX:
                            this.computationEngine.ArraySetAt(matrixelref.matrix, matrixelref.indices, r, BoundaryAccessMode.Default);
                            break;
                        default:
                            throw new RuntimeError("Invalid array/matrix indexer!");
                    }
                    matrixelref.matrix.Dispose();
                    break;

                case QValue.Types.QVT_MATRIXSLICE_REF:
                    var matrixslice = (QMatrixSliceRef)l.value;

                    switch (matrixslice.matrix.type)
                    {
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                        case QValue.Types.QVT_CELLMATRIX:
                            this.computationEngine.ArraySetSliceAt(matrixslice.matrix, matrixslice.indices, r, BoundaryAccessMode.Default);
                            break;
                        default:
                            throw new RuntimeError("Invalid array/matrix slice indexer!");
                    }
                    matrixslice.matrix.Dispose();
                    break;

                case QValue.Types.QVT_MEMBER_REF:
                    var memref = (QMemberRef)l.value;

                    // Assigning to a member of a null object fails before the object kind is
                    // examined.
                    if (memref.obj.value == null)
                        throw new RuntimeError("Object is null - cannot access its members!");

                    switch (memref.obj.type)
                    {
                        case QValue.Types.QVT_UNTYPEDOBJECT:
                            ((QObject)memref.obj.value)[memref.memberName] = r;
                            break;

                        case QValue.Types.QVT_TYPEDOBJECT:
                            ((QTypedObject)memref.obj.value).SetValue(computationEngine, memref.memberName, r);
                            break;

                        default:
                            throw new RuntimeError("Member access is only allowed for objects!");
                    }
                    memref.obj.Dispose();
                    break;

                // The element is read, its member changed, and the element written back, so the
                // containing matrix holds the updated object.
                case QValue.Types.QVT_MATRIXELMEMBER_REF:
                    var matrixelemref = (QMatrixElemMemberRef)l.value;

                    switch (matrixelemref.matrix.type)
                    {
                        // This case can happen e.g. if we have cellarr(i).fieldname = .., whereas cellarr(i) is a referencer
                        // to an element of a cell array
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                        case QValue.Types.QVT_CELLMATRIX:
                            var cellvalue = computationEngine.ArrayGetAt(matrixelemref.matrix, matrixelemref.indices,
                                BoundaryAccessMode.Default);

                            switch (cellvalue.type)
                            {
                                case QValue.Types.QVT_UNTYPEDOBJECT:
                                    ((QObject) cellvalue)[matrixelemref.memberName] = r;
                                    break;

                                case QValue.Types.QVT_TYPEDOBJECT:
                                    ((QTypedObject) cellvalue).SetValue(computationEngine, matrixelemref.memberName, r);
                                    break;

                                default:
                                    throw new RuntimeError("Member access is only allowed for objects!");
                            }

                            computationEngine.ArraySetAt(matrixelemref.matrix, matrixelemref.indices, cellvalue,
                                BoundaryAccessMode.Default);
                            break;
                        default:
                            throw new RuntimeError("Invalid array/matrix indexer!");
                    }
                    matrixelemref.matrix.Dispose();
                    break;

                // Three right-hand forms fill several targets: another multi-value reference
                // (several function outputs), a real or cell matrix whose elements are distributed
                // one per target, and a complex matrix. Any other value can only fill a single
                // target.
                case QValue.Types.QVT_MULTIVAR_REF:
                    var mvref = (QMultiVarRef)l.value;
                    if (r.type == QValue.Types.QVT_MULTIVAR_REF)
                    {
                        // Multi-value return value from a function is assigned
                        var refs = (QMultiVarRef)r.value;

                        // Target and value counts must match exactly.
                        if (((QMultiVarRef)l.value).refs.Length != refs.refs.Length)
                            throw new RuntimeError("Invalid number of variables for multi-assignment!");

                        for (int i = 0; i < mvref.refs.Length; ++i)
                        {
                            switch (mvref.refs[i].type)
                            {
                                case QValue.Types.QVT_VARIABLE_REF:
                                    varName = (string)mvref.refs[i].value;
                                    break;

                                // Allow 'number i = ..' type of assignments - only allowed for standard variables, not matrixel, matrixslice, memberref
                                case QValue.Types.QVT_CHECKED_VARIABLE_REF:
                                    pair = (QCheckedVarRef)mvref.refs[i].value;
                                    varName = pair.varName;
                                    if (!refs.refs[i].CompliesWithTypeSpec(pair.type))
                                        throw new RuntimeError("Type mismatch for assignment (expected: {0}, got: {1})!", pair.type, refs.refs[i].TypeName);
                                break;

                                // Element, slice and member targets reuse the single-target
                                // assignment by pushing the target and the value and recursing.
                                case QValue.Types.QVT_MATRIXEL_REF:
                                case QValue.Types.QVT_MATRIXSLICE_REF:
                                case QValue.Types.QVT_MEMBER_REF:
                                    // Run the standard assignment routine
                                    this.stack.PushRef(mvref.refs[i]);
                                    this.stack.PushRef(refs.refs[i]);

                                    this.EvaluateAssignment();

                                    continue;
                                default:
                                    throw new NotSupportedException();
                            }

                            // The context stores the component, and Retain adds the reference the
                            // context owns.
                            LocalContext.SetValue(varName, refs.refs[i], true);
                            refs.refs[i].Retain();
                        }
                    }
                    // This case occurs when the right-hand side of the assignment is a reference (multivarref) to 
                    // one or multiple array/matrix elements or member variables
                    else if (r.type == QValue.Types.QVT_MATRIX || r.type == QValue.Types.QVT_CELLMATRIX)
                    {
                        // For [a, b] = v with v a 2-element matrix, a receives element 0 of v and
                        // b element 1. A 3-element v raises the count error, which also reports
                        // v's dimensions.
                        var refs = (Matrix)r.value;
                        refs.BeginRead();
                        if (((QMultiVarRef)l.value).refs.Length != refs.numel)
                        {
                            throw new RuntimeError(
                                "Invalid number of variables for multi-assignment: the left-hand side has {1} element(s), while {2} elements are expected (the right-hand side has dimensions {0})!",
                                    Computations.CoreUtils.GetDescription(refs.GetTypeInfo(), refs.dims, refs.numdims, useColon: true),
                                    mvref.refs.Length, refs.numel);
                        }
                            

                        for (int i = 0; i < mvref.refs.Length; ++i)
                        {
                            switch (mvref.refs[i].type)
                            {
                                case QValue.Types.QVT_VARIABLE_REF:
                                    varName = (string)mvref.refs[i].value;
                                    var val = refs.GetAt(i);
                                    LocalContext.SetValue(varName, val, true);
                                    break;

                                case QValue.Types.QVT_CHECKED_VARIABLE_REF:
                                    varName = ((QCheckedVarRef)mvref.refs[i].value).varName;
                                    val = refs.GetAt(i);
                                    LocalContext.SetValue(varName, val, true);
                                    break;

                                case QValue.Types.QVT_MATRIXEL_REF:
                                case QValue.Types.QVT_MATRIXSLICE_REF:
                                case QValue.Types.QVT_MEMBER_REF:
                                    // Run the standard assignment routine
                                    this.stack.PushRef(mvref.refs[i]);
                                    this.stack.PushRef(refs.GetAt(i));

                                    this.EvaluateAssignment();
                                    break;

                                default:
                                    throw new NotSupportedException();
                            }
                        }
                    }
                    else if (r.type == QValue.Types.QVT_COMPLEXMATRIX)
                    {
                        // Targets here are read as plain variable names; each receives one complex
                        // element.
                        var refs = (ComplexMatrix)r.value;
                        refs.BeginRead();
                        if (((QMultiVarRef)l.value).refs.Length != refs.numel)
                            throw new RuntimeError("Invalid number of variables for multi-assignment!");

                        for (int i = 0; i < mvref.refs.Length; ++i)
                        {
                            varName = (string)mvref.refs[i].value;
                            LocalContext.SetValue(varName, (QValue)refs[i], true);
                        }
                    }
                    else
                    {
                        // A single non-matrix value fills a one-target multi-reference; more
                        // targets raise an error.
                        if (((QMultiVarRef)l.value).refs.Length != 1)
                            throw new RuntimeError("Invalid number of variables for multi-assignment!");

                        varName = (string)mvref.refs[0].value;
                        LocalContext.SetValue(varName, r, true);
                    }
                    break;

                default:
                    throw new RuntimeError("Invalid use of the assignment operator!");
            }
            // The assigned value is the expression's result.
            stack.PushValue(r);
		}

		/// <summary>
		/// Implements OP_ADD_ASSIGN and the other compound assignments. It reads the target,
		/// combines it with the right-hand value through stack.Aux.AtomicOp, writes the result back
		/// and leaves the new value on the stack.
		/// </summary>
		private void EvaluateAtomicOperation(OperatorTypes op)
        {
			var r = this.stack.PopValue();
			var l = this.stack.Pop();

		    QValue val;
		    string varName;
		    switch (l.type)
		    {
				case QValue.Types.QVT_CHECKED_VARIABLE_REF:
		        case QValue.Types.QVT_VARIABLE_REF:
					varName = l.type == QValue.Types.QVT_CHECKED_VARIABLE_REF ? ((QCheckedVarRef)l.value).varName : (String)l.value;
                    int hash = FastLookup.CalcHash(varName);
                    if (LocalContext.TryGetValueByHash(hash, varName, out val))
                    {
                        // A scalar stored directly in the top context takes a fast path: the
                        // combined value replaces the variable without an extra retain, and the
                        // same value is pushed as an alias.
                        if (val.type == QValue.Types.QVT_SCALAR || val.type == QValue.Types.QVT_COMPLEXSCALAR)
                        {
                            // Optimized code execution path for scalar operations (only applicable to CPU)
                            this.stack.PushValue(val);
                            this.stack.PushValue(r);
                            this.stack.Aux.AtomicOp(op);

                            r = this.stack.Pop();
                            LocalContext.SetValueByHash(hash, varName, r, false);

                            this.stack.PushRef(r);
                        }
                        else
                        {
                            // Fallback system for array operations, which run *not* in-place but create a new matrix instead
                            this.stack.Push(l);
                            this.stack.Push(r);
                            this.stack.Process(op);
                        }
                    }
		            break;

                case QValue.Types.QVT_MEMBER_REF:
                    var memberref = (QMemberRef)l.value;
                    memberref.obj.Retain(); // Otherwise assignment for the member reference below will destruct the object (QTypedObject/QObject is reference counted)
                    // The reference is pushed twice: AtomicOp consumes one copy together with r to
                    // produce the combined value, and the other stays below as the target that
                    // EvaluateAssignment pops.
                    this.stack.Push(l);
                    this.stack.Push(l);
                    this.stack.Push(r);
                    this.stack.Aux.AtomicOp(op);

                    EvaluateAssignment();
                    break;

                case QValue.Types.QVT_MATRIXSLICE_REF:
                    var matrixslice = (QMatrixSliceRef)l.value;

                    switch (matrixslice.matrix.type)
                    {
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                        case QValue.Types.QVT_CELLMATRIX:

                            // ArraySetSliceAt releases all index values - retain them here until the assignment
                            foreach (var index in matrixslice.indices)
                                index.Retain();

                            // The current slice is read, combined with r and written back through
                            // the same index values, and the combined slice is left on the stack.
                            this.stack.Push(this.computationEngine.ArrayGetSliceAt(matrixslice.matrix, matrixslice.indices, BoundaryAccessMode.Default));
                            this.stack.Push(r);

                            this.stack.Aux.AtomicOp(op);

                            r = this.stack.Pop();
                            this.computationEngine.ArraySetSliceAt(matrixslice.matrix, matrixslice.indices, r,
                                BoundaryAccessMode.Default);

                            this.stack.Push(r);

                            break;
                    }

                    // Releases the container reference taken when the slice reference was built.
                    matrixslice.matrix.Dispose();
                    break;

                case QValue.Types.QVT_MATRIXEL_REF:
                    var matrixelement = (QMatrixElemRef)l.value;
                    switch (matrixelement.matrix.type)
                    {
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                        case QValue.Types.QVT_CELLMATRIX:
                            // For an element holding 5 and an add-assign of 2, ArrayGetAt reads 5,
                            // AtomicOp yields 7, ArraySetAt writes 7 back, and 7 is left on the
                            // stack.
                            this.stack.Push(this.computationEngine.ArrayGetAt(matrixelement.matrix, matrixelement.indices,
                                BoundaryAccessMode.Default));
                            this.stack.Push(r);

                            this.stack.Aux.AtomicOp(op);

                            r = this.stack.Pop();
                            this.computationEngine.ArraySetAt(matrixelement.matrix, matrixelement.indices, r,
                                BoundaryAccessMode.Default);

                            this.stack.Push(r);
                            break;
                    }

                    matrixelement.matrix.Dispose();
                    break;

                default:
                    throw new RuntimeError("Invalid use of the assignment operator!");
		    }
		}

        /// <summary>
        /// Exchange and compare-exchange: the stack holds the target, an optional comparand and the
        /// new value. AtomicOp leaves the old value below the value to write. The write goes
        /// through EvaluateAssignment, so every target kind works, and the old value is what the
        /// expression yields.
        /// </summary>
        private void EvaluateAtomicExchangeOperation(OperatorTypes op)
        {
            var val = this.stack.PopValue();
            var compare = op == OperatorTypes.OP_COMPAREEXCHANGE ? this.stack.PopValue() : QValue.Empty;
            var lval = this.stack.Pop();

            this.stack.Push(lval);
            if (op == OperatorTypes.OP_COMPAREEXCHANGE)
            {
                this.stack.PushRef(compare);
            }
            this.stack.PushRef(val);

            this.stack.Aux.AtomicOp(op);

            var write = this.stack.PopValue();
            var ret = this.stack.PopValue();

            // Retain the left-hand side reference since it will be released when calling EvaluateAssignment
            if (lval.type == QValue.Types.QVT_MATRIXEL_REF)
            {
                ((QMatrixElemRef) lval.value).matrix.Retain();
            }
            else if (lval.type == QValue.Types.QVT_MATRIXSLICE_REF)
            {
                ((QMatrixSliceRef)lval.value).matrix.Retain();
            }
            else if (lval.type == QValue.Types.QVT_MEMBER_REF)
            {
                ((QMemberRef)lval.value).obj.Retain();
            }

            // The target is pushed again because AtomicOp consumed the earlier copy along with its
            // operands.
            this.stack.Push(lval);
            this.stack.Push(write);
            this.EvaluateAssignment();

            // Pop lhs value and return old value
            this.stack.Pop().Dispose();
            this.stack.Push(ret);
        }

        //////////////////////////////////////////
        //
        //  Internal properties
        //
        //////////////////////////////////////////
        
        public Context LocalContext { get { return DirectInterpreter.Contexts.Peek(); } }

		public int InstructionPointer { get { return this.ip; } set { this.ip = value; } }

        /// <summary>
        /// Line range of the instruction being executed, the one at ip - 1, since Run has already
        /// advanced ip; outside the program it is LineNumberRange.Empty.
        /// </summary>
        public LineNumberRange LineNumber
        {
            get
            {
                int index = this.ip - 1;
                if (index < 0 || index >= program.instructions.Length)
                    return LineNumberRange.Empty;
                
                return program.instructions[index].linenumber;
            }
        }

        /// <summary>
        /// Looks up a catch block of the current context that accepts the given exception.
        /// Returns an action that transfers control to that catch block, or null if none matches.
        /// </summary>
        private Action GetUserExceptionHandler(Exception innerException)
        {
            ExceptionHandlerContext handler;
            // The context ip is synced first so GetExceptionHandler can drop try handlers whose
            // range no longer contains the failing instruction.
            this.LocalContext.ip = this.ip;

            if (this.LocalContext.GetExceptionHandler(out handler))
            {
                var exception = QException.FromException(innerException);
                var exceptionType = exception.TypeInfo;
                int catchIp = handler.catchIp;

                // Catch clauses form a chain: each starts with a KW_CATCH keyword at catchIp, has
                // its argument declaration at catchIp + 1 and its body at catchIp + 2, and the
                // instruction before the keyword holds the jump to the next clause. The first
                // clause whose declared type accepts the exception wins; the chain ends at an
                // instruction that is not a catch keyword.
                while (program.instructions[catchIp].type == InstructionTypes.II_KEYWORD &&
                       program.instructions[catchIp].keyword == KeywordTypes.KW_CATCH)
                {
                    var catchExpression = (PostFixExpression)program.instructions[catchIp + 1].data;
                    var argDecl = ExpressionCompiler.ParseArgumentDeclaration(catchExpression.symbols[0], TypeResolver, Contexts.typeCache);

                    if (exceptionType.CompareToSpecification(argDecl.type) == TypeComparisonResult.Comply)
                    {
                        // The transfer is deferred, so OnException can first let the debugger
                        // decide. When run, it moves ip to the clause body and rebinds the catch
                        // variable in the current context.
                        return () =>
                        {
                            this.ip = catchIp + 2;
                            this.LocalContext.Remove(argDecl.name);
                            this.LocalContext.Add(argDecl.name, (QValue)(QObject)exception);
                        };
                    }

                    catchIp = program.instructions[catchIp - 1].jump.offset;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true for the CUDA driver errors unknown, launch failed, deinitialized, illegal
        /// instruction and invalid PC, and for SEHException; false for everything else.
        /// </summary>
        public static bool IsFatalException(Exception ex)
        {
            var cudaException = ex as CUDAException;
            if (cudaException != null)
            {
                if (cudaException.CUDAError == CudaErrorUnknown ||
                    cudaException.CUDAError == CudaErrorLaunchFailed ||
                    cudaException.CUDAError == CudaErrorDeinitialized ||
                    cudaException.CUDAError == CudaErrorIllegalInstruction ||
                    cudaException.CUDAError == CudaErrorInvalidPc)
                {
                    return true;
                }
            }

            return ex is SEHException;
        }

        /// <summary>
        /// Central error path of Run and RunProfiled. It looks up a matching user catch block and
        /// adds CUDA hints to the message. Then it lets an attached debugger decide, transfers
        /// control to the catch block, or throws a RuntimeError carrying program and line.
        /// Returning normally means execution continues at the ip this method left.
        /// </summary>
        private void OnException(Exception innerException, string msg, LineNumberRange lineNumber, params object[] args)
        {
            var userHandler = GetUserExceptionHandler(innerException);

            var cudaException = innerException as CUDAException;
            if (cudaException != null)
            {
                // These error codes get a pointer to cuda-memcheck appended to the message.
                if (cudaException.CUDAError == CudaErrorIllegalAddress ||
                    cudaException.CUDAError == CudaErrorIllegalInstruction ||
                    cudaException.CUDAError == CudaErrorUnknown ||
                    cudaException.CUDAError == CudaErrorMisalignedAddress)
                {
                    msg += "Please use 'cuda-memcheck' to obtain more information on this problem.\n";
                }
            }

            // CUDA errors while concurrent kernel execution is on get an extra note about that
            // mode.
            if (cudaException != null && CuMgr.RuntimeSettings != null && CuMgr.RuntimeSettings.EnableConcurrentKernelExecution)
            {
                msg += "Warning: the current program is executed with concurrent kernel mode active.\n";
                msg += "Disabling this mode (see program settings) may give a more informative error.";
            }

            if (DebuggerAttached)
            {
                // The topmost context with a valid line number gives the reported location; its
                // interpreter's program supplies the module name and source line.
                var errorContext = Contexts.ToArray().FirstOrDefault(ctx => ctx.lineNumber.IsValid);
                var errorProgram = errorContext == null ? null : errorContext.Interpreter.program;

                var evt = new DebuggerEvent();
                evt.type = userHandler == null ? DebuggerEvent.Types.UnhandledError : DebuggerEvent.Types.HandledError;
                evt.data = innerException;

                // The evaluation stack is cleared and reused to pass the formatted message, and
                // the location when known, to the debugger callback.
                this.stack.Clear();
                this.stack.Push(string.Format(msg, args));
                if (errorContext != null)
                {
                    this.stack.Push(string.Format("{0}.q - line {1}: {2}", errorProgram.module_name, errorContext.lineNumber, errorProgram.GetCodeLine(errorContext.lineNumber)));
                }

                this.LocalContext.ip = this.ip;
                this.LocalContext.lineNumber = this.LineNumber;
                Contexts.RaiseDebuggerCallback(this, evt);

                // If the debugger handled the event and left ip unchanged, a matching catch block
                // runs; without one, ip moves back two instructions to run the statement again.
                // For II_JUMP_FALSE these are the jump and its condition, both consumed by Run. If
                // the debugger moved ip, execution continues there.
                if (evt.handled && Contexts.Count > 0)
                {
                    if (this.LocalContext.ip == this.ip && userHandler != null)
                    {
                        userHandler();
                    }
                    else if (this.LocalContext.ip == this.ip)
                    {
                        // Retry the statement that caused the exception
                        this.ip -= 2;
                    }
                    else
                    {
                        this.ip = this.LocalContext.ip;
                    }
                    return;
                }
            }
            else if (userHandler != null)
            {
                userHandler();
                return;
            }

            throw new RuntimeError(innerException, program, lineNumber, msg, args);
        }

        /// <summary>
        /// One scope of the scope chain: a FastLookup name table plus state saved while control is
        /// elsewhere (ip, lineNumber), debugger step settings, try handlers and kernel debug
        /// records. Function and lambda calls, imports, class and alias definitions, and Reset
        /// create them.
        /// </summary>
        public class Context : FastLookup, IContext
        {
            /// <summary>
            /// Function running in this scope; global contexts get a '[Globals]' descriptor, and
            /// KW_RETURN treats a descriptor whose ip is 0 as top level.
            /// </summary>
            public FunctionDescriptor fd;
            public string sourceFileName;

            // Debugging
            public int ip;
			/// <summary>
			/// Saved together with ip when control leaves the scope, so the debugger and error
			/// reports can show where each scope stopped.
			/// </summary>
			public LineNumberRange lineNumber; // Used when the debugger asks for the IR source code line

            // Used to work around multiple step operations while debugging (e.g. F5 + F10) and allow setting of temporary breakpoints
            public int? DebugStepLinenumber;
            /// <summary>
            /// While set, Run raises a StepOver event at each executable instruction whose position
            /// differs from it; NOP and metadata instructions are ignored.
            /// </summary>
            public int? DebugStepIp;
            /// <summary>
            /// StepInto here makes the next UserFunctionCall or EvaluateLambdaExpression raise a
            /// StepOver event on entry, and makes EvaluateNativeLambdaExpression interpret the
            /// callee while kernel debugging is on.
            /// </summary>
            public StepModes DebugStepMode;

            // Sync threads
            public int barrier; // Used by the emulator to implement thread barriers

            // Signalling action to terminate execution of a Context. Used by debugger during termination.
            public bool valid = true;

            /// <summary>
            /// True for module-level and built-in scopes; KW_REDUCTION declarations only take
            /// effect in such a context.
            /// </summary>
            public readonly bool isGlobalContext;

            /// <summary>
            /// Maps a kernel descriptor to the descriptor and closure object of its latest
            /// declaration, for DebugParallelDo and DebugSerialDo.
            /// </summary>
            Dictionary<FunctionDescriptor, KernelDebugInfo> kernelDebugInfo = new Dictionary<FunctionDescriptor, KernelDebugInfo>();
            /// <summary>
            /// Active try blocks, innermost first.
            /// </summary>
            LinkedList<ExceptionHandlerContext> exceptionHandlers = new LinkedList<ExceptionHandlerContext>();

            protected DirectInterpreter interpreter;

            public Context()
            {
               
            }

            /// <summary>
            /// Global contexts get a descriptor named '[Globals]' so code reading fd always finds
            /// one at module level.
            /// </summary>
            public Context(DirectInterpreter interpreter, bool isGlobalContext)
            {
                this.interpreter     = interpreter;
                this.isGlobalContext = isGlobalContext;

                if(isGlobalContext)
                    this.fd = new FunctionDescriptor { name = "[Globals]" };
            }

            public Context(DirectInterpreter interpreter, bool isGlobalContext, string sourceFileName, string moduleName) :
                this(interpreter, isGlobalContext)
            {
                this.sourceFileName = sourceFileName;
                if (this.fd != null)
                    this.fd.declaring_module = moduleName;
            }

            public DirectInterpreter Interpreter
            {
                get { return this.interpreter; }
                set { this.interpreter = value; }
            }

            /// <summary>
            /// The bound value is disposed before the name is removed.
            /// </summary>
            public void Remove(string varName)
            {
                QValue val;
                if (TryGetValue(varName, out val))
                {
                    val.Dispose();

                    base.Remove(varName);
                }
            }
            
            /// <summary>
            /// Uses the indexer, so an existing binding is replaced instead of causing an error.
            /// </summary>
            void IContext.Add(string varName, QValue value)
            {
                this[varName] = value;
            }

            string[] IContext.Keys
            {
                get { return this.ToArray(); }
            }

            /// <summary>
            /// Disposes the scope's own values and the closure objects recorded for kernel
            /// debugging. ContextStack.Pop(engine) calls this; the plain Stack Pop leaves the
            /// context intact.
            /// </summary>
            public void Destroy(IComputationEngine engine)
            {
                this.Dispose();

                foreach (var kdi in kernelDebugInfo.Values)
                {
                    if (kdi.debugClosureVars != null)
                    {
                        new QValue(kdi.debugClosureVars).Dispose();
                    }
                }
            }

            public void SetKernelDebugInfo(IComputationEngine engine, FunctionDescriptor kf, FunctionDescriptor debugFd, QTypedObject closureVars)
            {
                this.kernelDebugInfo[kf] = new KernelDebugInfo
                        {
                            debugFunctionDescriptor = debugFd,
                            debugClosureVars        = closureVars
                        };
            }

            public bool GetKernelDebugInfo(FunctionDescriptor kf, out KernelDebugInfo kdi)
            {
                return this.kernelDebugInfo.TryGetValue(kf, out kdi);
            }

            /// <summary>
            /// Registers a try block entered at startIp whose catch chain begins at catchIp.
            /// Handlers that no longer enclose startIp are discarded first, including one with the
            /// same startIp when a loop re-enters the block, so repeated entries do not pile up.
            /// </summary>
            public void AddExceptionHandler(int startIp, int catchIp)
            {
                this.DiscardExceptionHandlers(startIp);

                this.exceptionHandlers.AddFirst(new ExceptionHandlerContext()
                {
                    startIp = startIp,
                    catchIp = catchIp
                });
            }

            /// <summary>
            /// Keeps a handler only while startIp &lt; ip &lt; catchIp. For startIp 10 and catchIp
            /// 20, ip 15 keeps it, while ip 10, 20 or 25 removes it.
            /// </summary>
            private void DiscardExceptionHandlers(int ip)
            {
                LinkedListNode<ExceptionHandlerContext> node = null;
                for (var _node = exceptionHandlers.First; _node != null; _node = node)
                {
                    node = _node.Next;

                    if (ip > _node.Value.startIp)
                    {
                        // Still "inside" the try-block if IP is upper-bounded by the target catch block
                        if (ip < _node.Value.catchIp)
                            continue;
                    }

                    // Discard the exception handler on both cases:
                    // 1.) either we have jumped out of the try block
                    // 2.) or we have left the catch block
                    exceptionHandlers.Remove(_node);
                }
            }

            /// <summary>
            /// Prunes with the context's saved ip, then returns the innermost remaining handler.
            /// </summary>
            public bool GetExceptionHandler(out ExceptionHandlerContext handler)
            {
                this.DiscardExceptionHandlers(this.ip);

                if (exceptionHandlers.Count == 0)
                {
                    handler = new ExceptionHandlerContext();
                    return false;
                }

                handler = exceptionHandlers.First.Value;

                return true;
            }

            int IContext.Ip
            {
                get { return this.ip; }
            }

            FunctionDescriptor IContext.Descriptor
            {
                get { return fd; }
            }

            LineNumberRange IContext.LineNumber
            {
                get { return lineNumber; }
            }

            bool IContext.IsGlobalContext
            {
                get { return isGlobalContext; }
            }

            string IContext.SourceFileName
            {
                get { return sourceFileName; }
            }
        }

        /// <summary>
        /// startIp is the ip just after the II_TRY instruction; catchIp is the first catch keyword.
        /// </summary>
        public struct ExceptionHandlerContext
        {
            public int startIp, catchIp;
        }

        /// <summary>
        /// Debug descriptor and closure object recorded for a kernel declaration, used when the
        /// kernel is emulated.
        /// </summary>
        public class KernelDebugInfo
        {
            public FunctionDescriptor debugFunctionDescriptor;
            public QTypedObject debugClosureVars;
        }

        /// <summary>
        /// Scope chain shared by all interpreters on a thread, plus cross-interpreter state: loaded
        /// modules, the parsed type cache and the debugger callback. It is reference counted: the
        /// creator holds the first reference, interpreters that join it add one, and the last
        /// Release clears the thread's Contexts slot.
        /// </summary>
        public class ContextStack : Stack<Context>, IRefCountable
        {
            public event DebuggerCallback debuggerCallback;
			bool elevateContextAccess;

            public Context elevatedContext;
            
            private int refCount = 1;

            public Quasar.TypeSystem.TypeCache typeCache = new Quasar.TypeSystem.TypeCache();

            /// <summary>
            /// Tracks loaded modules.
            /// </summary>
            public Dictionary<String, ModuleInfo> loadedModules = new Dictionary<string, ModuleInfo>();

            public ContextStack() : base()
            { }

            /// <summary>
            /// Unlike the inherited Pop, this destroys the removed context and disposes its values.
            /// </summary>
            public void Pop(IComputationEngine computationEngine)
            {
                var ctx = base.Pop();
                ctx.Destroy(computationEngine);
                
            }

            /// <summary>
            /// Program events are suspended while the debugger callback runs and resumed even if it
            /// throws; with no callback attached nothing else happens.
            /// </summary>
            public void RaiseDebuggerCallback(DirectInterpreter directInterpreter, DebuggerEvent evt)
            {
                // Suspend all events that the user might have attached to Quasar statements.
                // This is to avoid having code run within Breakpoint/Timer event handlers, which can be very confusing for the users working in the debugger
                // (since the state of Context.Count etc. can change during an event handler for a Timer or Breakpoint event)
                try
                {
                    Computations.Runtime.Event.SuspendAllEvents();

                    if (debuggerCallback == null)
                    {
                        return;
                    }

                    debuggerCallback(directInterpreter, evt);
                }
                finally
                {
                    Quasar.Computations.Runtime.Event.ResumeAllEvents();
                }
            }

            public void Addref()
            {
                ++refCount;
            }
            /// <summary>
            /// At zero the thread's Contexts slot is cleared, so the next interpreter creates a new
            /// stack.
            /// </summary>
            public void Release()
            {
                if (0 == --refCount)
                {
                    DirectInterpreter.Contexts = null;
                }
            }

            /// <summary>
            /// Searches contexts from the top and returns the first record for the kernel.
            /// </summary>
            public bool GetKernelDebugInfo(FunctionDescriptor kf, out KernelDebugInfo kdi)
            {
                foreach (var ctx in this)
                {
                    if (ctx.GetKernelDebugInfo(kf, out kdi))
                        return true;
                }

                kdi = null;
                return false;
            }

			public bool ElevateContextAccess { get { return elevateContextAccess; } }

            private bool DebugMode
            {
                get
                {
                    return DirectInterpreter.Contexts != null && 
                           DirectInterpreter.Contexts.Count > 0 && 

                           DirectInterpreter.Contexts.Peek().Interpreter.DebuggerAttached;
                }
            }

			/// <summary>
			/// Has an effect only while the top context's interpreter has a debugger attached.
			/// </summary>
			public void EnableElevatedContextAccess()
			{
				if (this.DebugMode)
				{
					elevateContextAccess = true;
				}
			}

			public void DisableElevatedContextAccess()
			{
				elevateContextAccess = false;
			}
        }

        const bool nativeDeviceFunctionCalls = true;
        bool enableKernelFunctionDebugging = false;
        
        /// <summary>
        /// Shared by UserFunctionCall and EvaluateLambdaExpression: each nested call adds one, and
        /// a call made at depth 512 is rejected before any context is pushed.
        /// </summary>
        int recursionDepth = 0;
        const int MAX_RECURSION_DEPTH = 512;

        // CUDA driver error codes
        const CUResult CudaErrorDeinitialized = (CUResult)4;
        /// <summary>
        /// Numeric CUDA driver result codes used by IsFatalException and OnException to classify
        /// errors.
        /// </summary>
        const CUResult CudaErrorIllegalAddress = (CUResult)700;
        const CUResult CudaErrorIllegalInstruction = (CUResult)715;
        const CUResult CudaErrorMisalignedAddress = (CUResult)716;
        const CUResult CudaErrorInvalidPc = (CUResult)718;
        const CUResult CudaErrorLaunchFailed = (CUResult)719;
        const CUResult CudaErrorUnknown = (CUResult)999;
    
		/// <summary>
		/// Interpreter error with an optional program and line range. The message is built with
		/// string.Format from the arguments, so literal braces in a message have to be doubled. The
		/// program reference is excluded from serialization.
		/// </summary>
		[Serializable]
        public class RuntimeError : ApplicationException
        {
            [NonSerialized]
            private CompiledProgram _program;

            public RuntimeError() { }
            public RuntimeError(string message, params object[] args) : base(string.Format(message, args)) { }

            public RuntimeError(CompiledProgram program, LineNumberRange lineNumber, string message, params object[] args) : base(string.Format(message, args))
            {
                this.Program = program;
                this.LineNumber = lineNumber;
            }

            public RuntimeError(Exception innerException, CompiledProgram program, LineNumberRange lineNumber, string message, params object[] args) : 
                base(string.Format(message, args), innerException)
            {
				this.Program = program;
				this.LineNumber = lineNumber;
            }

            protected RuntimeError(System.Runtime.Serialization.SerializationInfo info , System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

            public CompiledProgram Program
            {
                get { return _program; }
                private set { _program = value; }
            }

            public LineNumberRange LineNumber { get; private set; }
        }

        /// <summary>
        /// Bottom scope holding the built-ins; Reset pushes this same object first each time and
        /// fills it again.
        /// </summary>
        Context globalContext;
        
        /// <summary>
        /// Shared with the engine; see the constructor.
        /// </summary>
        readonly EvaluationStack stack;
        
        IComputationEngine computationEngine;
        TypeEnvironment typeEnvironment;

        bool isDisposed = false;

        /// <summary>
        /// Flags combine: ResetAll unloads both managed and native modules.
        /// </summary>
        [Flags]
        public enum ResetModes { 
            Default = 0,
            UnloadNativeModules = 1,
            UnloadManagedModules = 2,
            ResetAll = UnloadManagedModules | UnloadNativeModules
        }

        /// <summary>
        /// Stored per context in DebugStepMode.
        /// </summary>
        public enum StepModes
        {
            Off,
            StepInto,
            StepOver,
            StepOut,
            BreakImmediately,
            /// <summary>
            /// Runs on until the next breakpoint: the step records are cleared as with Off, but
            /// the debugger is told to continue.
            /// </summary>
            Continue,
        }

        //////////////////////////////////////////
        //
        // Debugging extensions
        //
        //////////////////////////////////////////
        
        public void Run()
        {
            // Executes instructions from ip until a KW_RETURN or KW_END keyword makes
            // ProcessKeyword return false; function calls re-enter this loop recursively through
            // UserFunctionCall. Exceptions are caught per instruction and handed to OnException.
            // Unless it rethrows, the loop continues at whatever ip it left.
            Instruction ins = program.instructions[this.ip];
            while (true)
            {
                ins = program.instructions[this.ip]; this.ip++;

                if (DebuggerAttached)
                {
                    var ctx = this.LocalContext;
				    
                    // Breakpoints are checked before the step request, so a breakpoint on the
                    // stepped-to line raises one event first.
                    if (((ins.flags & DebuggingFlags.Breakpoint) != 0) && !this.TemporarilyIgnoreBreakpoints)
                    {
                        this.RaiseBreakpoint(DebuggerEvent.Types.Breakpoint);
                    }
				    
                    // Read after the breakpoint: Continue or a step chosen while paused there
                    // changes them.
	                var debugStepLinenumber = ctx.DebugStepLinenumber;
	                var debugStepIp = ctx.DebugStepIp;
                    if ((debugStepLinenumber != null && debugStepLinenumber.Value != this.LineNumber.end && this.LineNumber.end != 0) ||
                        (debugStepIp != null && debugStepIp.Value != this.ip && ins.type != InstructionTypes.II_NOP && ins.type != InstructionTypes.II_METADATA))
                    {
                        this.RaiseBreakpoint(DebuggerEvent.Types.StepOver);
                    }

                    // While paused the debugger may move the ip (set next statement, edit and
                    // continue): the instruction before it is the one that runs now.
                    ins = program.instructions[this.ip - 1];

                    // Environment.TickCount is in milliseconds. With a debugger attached, the
                    // timer event and temperature check run no more often than about every 10 ms;
                    // without one, the message loop runs about every 100 ms.
                    var time = Environment.TickCount;
                    if (time > this.watchdogTimer + 10)
                    {
                        // A separate stack context keeps the debugger's evaluations away from the
                        // program's stack.
                        this.stack.PushContext();

                        try
                        {
                            // The timer event is used as a clock/timer to fire other events and keep the debugger UI updated
                            DebuggerEvent evt = new DebuggerEvent { type = DebuggerEvent.Types.Timer };
                            Contexts.RaiseDebuggerCallback(this, evt);

                            this.watchdogTimer = Environment.TickCount;
                        }
                        finally
                        {
                            // Clear the stack and restore the context to its former state
                            this.stack.Clear();
                            this.stack.PopContext();
                        }

                        this.CheckHWTemperature();
                    }
                }
                else
                {
                    long time = Environment.TickCount;
                    if (time > this.watchdogTimer + 100)
                    {
                        RuntimeSystem.HandleMessageLoop(false);

                        this.watchdogTimer = Environment.TickCount;

                        this.CheckHWTemperature();
                    }
                }

                try
                {
                    switch (ins.type)
                    {
                        case InstructionTypes.II_EXPRESSION:

                            // Each statement starts on an empty stack; the value it leaves is not
                            // used.
                            this.stack.Clear();
                            this.EvaluateExpression((PostFixExpression)ins.data);
                            break;

                        case InstructionTypes.II_JUMP_FALSE:
                            {
                                bool condition;
                                // The condition is the instruction after the jump, and both are
                                // consumed. A false condition moves ip to the jump target;
                                // otherwise execution continues after the condition.
                                Instruction next_ins = program.instructions[this.ip]; this.ip++;
                                this.stack.Clear();
                                this.EvaluateExpression((PostFixExpression)next_ins.data);

                                // Empty statements count as false
                                QValue val = this.stack.PopValue();
                                condition = !(val.ToBoolean());
                                if (condition) this.ip = ins.jump.offset;

                                break;
                            }
                        case InstructionTypes.II_JUMP_LOCAL:
                            this.ip = ins.jump.offset;
                            break;

                        case InstructionTypes.II_KEYWORD:
                            // A false result ends this Run call, returning to UserFunctionCall or
                            // to the host.
                            if (!this.ProcessKeyword(ins)) return;
                            break;

                        case InstructionTypes.II_NOP:
                        case InstructionTypes.II_METADATA:
                            break;

                        case InstructionTypes.II_TRY:
                            // The handler covers everything from the instruction after II_TRY up
                            // to its jump offset, where the catch chain begins.
                            this.LocalContext.AddExceptionHandler(this.ip, ins.jump.offset);
                            break;
                    }
                }
                catch (TargetInvocationException ex)
                {
                    // Errors from reflection-invoked code arrive wrapped; the innermost exception
                    // is reported instead.
                    var ex_ = ex as Exception;
                    while (ex_.InnerException != null) ex_ = ex_.InnerException;
                    OnException(ex_, "{0}\n", ins.linenumber, ex_.Message);
                }
                catch (DllNotFoundException ex)
                {
                    OnException(ex, "Dll not found: {0}\n", ins.linenumber, ex.Message);
                }
                catch (SEHException ex) // GPU crash
                {
                    OnException(ex, "A native exception occurred: {0}\n", ins.linenumber, ex.Message);
                }
                catch (CUFFTException ex) // CUFFT Error
                {
                    OnException(ex, "CuFFT error: {0} ({1})\n", ins.linenumber, ex.Message, ex.CUFFTError.ToString());
                }
                catch (CUDAException ex)
                {
                    OnException(ex, "{0}\n", ins.linenumber, ex.Message);
                }
                catch (DebuggerException)
                {
                    // Debugger exceptions bypass OnException and leave Run.
                    throw;
                }
                catch(Exception ex)
                {
                    OnException(ex, "{0}\n", ins.linenumber, ex.Message);
                }
            }
        }

        /// <summary>
        /// Blocks while any temperature reading exceeds 75 in the meter's unit. Each pass sleeps
        /// one second per hot reading and then reads all meters again, until none is above the
        /// limit.
        /// </summary>
        private void CheckHWTemperature()
        {
            if (this.resourceMonitor != null && this.Engine.RuntimeSettings.EnableThermalThrottling)
            {
                var temperatureRestored = false;

                while (!temperatureRestored)
                {
                    temperatureRestored = true;
                    foreach (var value in this.resourceMonitor.Readout())
                    {
                        if (value.Meter.resourceCategory == ResourceCategory.Temperature && value.Value > 75)
                        {
                            // Hardware is too hot! Wait for 1 second before resuming execution
                            Thread.Sleep(1000);

                            temperatureRestored = false;
                        }
                    }

                }
                
            }
        }

        /// <summary>
        /// Pauses for the debugger. It records ip and line in the top context and clears the
        /// line-based step request and the breakpoint override. It then raises the event with the
        /// current instruction's flags, or Breakpoint when ip - 1 is outside the program, and
        /// resumes at whatever ip the debugger stored in the context.
        /// </summary>
        internal void RaiseBreakpoint(DebuggerEvent.Types type)
        {
            var breakpoint = this.ip - 1 >= 0 && this.ip - 1 < this.program.instructions.Length ? this.program.instructions[this.ip - 1].flags : DebuggingFlags.Breakpoint;
            var evt = new DebuggerEvent { type = type, debuggingFlags = breakpoint };

            // The context does not hang onto the IP address after resuming execution - if step over is executed
            // the next time in the function, it will reset the ip pointer to the right place
            this.LocalContext.ip = this.ip;
            this.LocalContext.lineNumber = this.LineNumber;
            this.LocalContext.DebugStepLinenumber = null;
            this.TemporarilyIgnoreBreakpoints = false;
            Contexts.RaiseDebuggerCallback(this, evt);
            this.ip = this.LocalContext.ip;
        }
        
        /// <summary>
        /// Dimensions reported to the profiler for the pseudo kernel launch that accounts for
        /// debugger timer events.
        /// </summary>
        static readonly int[] debuggerLaunchDims = new int[6] { 1, 1, 1, 1, 1, 1 };
        /// <summary>
        /// Same execution loop as Run, but each instruction is timed by the profiler and attributed
        /// to its line and ip. After OnException the code jumps back to resume and re-enters the
        /// loop from the current ip; the inner finally still closes profiling of the failed
        /// instruction. Breakpoint flags are not examined here, only pending step requests.
        /// </summary>
        public void RunProfiled()
        {
            Instruction ins = program.instructions[0];
            // The try encloses the whole loop; after an exception is handled here, the run goes
            // back to resume and carries on from the ip that the handler set.
            resume:
            try
            {
                for (; ; )
                {
                    int prof_time;
                    var gip = this.ip;

                    ins = program.instructions[this.ip]; this.ip++;

                    if (DebuggerAttached)
                    {
                        var ctx = this.LocalContext;
                        var debugStepLinenumber = ctx.DebugStepLinenumber;
                        var debugStepIp = ctx.DebugStepIp;
                        if ((debugStepLinenumber != null && debugStepLinenumber.Value != this.LineNumber.end && this.LineNumber.end != 0) ||
                            (debugStepIp != null && debugStepIp.Value != this.ip && ins.type != InstructionTypes.II_NOP && ins.type != InstructionTypes.II_METADATA))
                        {
                            this.RaiseBreakpoint(DebuggerEvent.Types.StepOver);
                        }

                        // Profiler ticks drive the housekeeping interval here, and the debugger
                        // timer callback is itself recorded as a CPU kernel launch so its cost
                        // appears in the profile.
                        var ticks = this.Profiler.Ticks();
                        if (ticks > this.watchdogTimer + 1000)
                        {
                            int process;
                            this.Profiler.CpuProfilingStart(out process);

                            // The timer event is used as a clock/timer to fire other events and keep the debugger UI updated
                            DebuggerEvent evt = new DebuggerEvent { type = DebuggerEvent.Types.Timer };
                            this.watchdogTimer = ticks;

                            this.stack.PushContext();

                            try
                            {
                                Contexts.RaiseDebuggerCallback(this, evt);
                            }
                            finally
                            {
                                this.stack.Clear();
                                this.stack.PopContext();

                                this.Profiler.CpuProfilingEndKernelLaunch(process, CPUCommandTypes.KernelLaunch, 1,
                                    debuggerLaunchDims,
                                    "$interpreter", "debugger");
                            }
                        }
                    }
                    else
                    {
                        var ticks = this.Profiler.Ticks();
                        if (ticks > this.watchdogTimer + 1000)
                        {
                            this.watchdogTimer = ticks;
                            RuntimeSystem.HandleMessageLoop(false);
                        }
                    }

                    // Timing starts after housekeeping, so message loop and debugger work are not
                    // charged to the instruction.
                    this.Profiler.ProfilingStart(out prof_time);

                    try
                    {
                        switch (ins.type)
                        {
                            case InstructionTypes.II_EXPRESSION:
                            
                                this.stack.Clear();
                                this.EvaluateExpression((PostFixExpression) ins.data);
                                break;

                            case InstructionTypes.II_JUMP_FALSE:
                            {
                                bool condition;
                                Instruction next_ins = program.instructions[this.ip];
                                this.ip++;
                                this.stack.Clear();
                                this.EvaluateExpression((PostFixExpression) next_ins.data);

                                // Empty statements count as false
                                QValue val = this.stack.PopValue();
                                condition = !(val.ToBoolean());
                                if (condition) this.ip = ins.jump.offset;
                                break;
                            }
                            case InstructionTypes.II_JUMP_LOCAL:
                                this.ip = ins.jump.offset;
                                break;

                            case InstructionTypes.II_KEYWORD:
                                if (!this.ProcessKeyword(ins)) return;
                                break;

                            case InstructionTypes.II_NOP:
                            case InstructionTypes.II_METADATA:
                                break;

                            case InstructionTypes.II_TRY:
                                this.LocalContext.AddExceptionHandler(this.ip, ins.jump.offset);
                                break;
                        }
                    }
                    finally
                    {
                        this.Profiler.ProfilingEnd(prof_time, program, ins.linenumber.end, gip);
                    }
                }
            }
            catch (TargetInvocationException ex)
            {
                var ex_ = ex as Exception;
                while (ex_.InnerException != null) ex_ = ex_.InnerException;
                this.OnException(ex_, "{0}\n", ins.linenumber, ex_.Message);
                goto resume;
            }
            catch (DllNotFoundException ex)
            {
                this.OnException(ex, "Dll not found: {0}\n", ins.linenumber, ex.Message);
                goto resume;
            }
            catch (CUFFTException ex) // CUFFT Error
            {
                this.OnException(ex, "CuFFT error: {0} ({1})\n", ins.linenumber, ex.Message, ex.CUFFTError.ToString());
                goto resume;
            }
            catch (CUDAException ex)
            {
                this.OnException(ex, "{0}\n", ins.linenumber, ex.Message);
                goto resume;
            }
            catch (DebuggerException)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.OnException(ex, "{0}\n", ins.linenumber, ex.Message);
                goto resume;
            }
        }

        /// <summary>
        /// Returns the shared context stack to a fresh program state. It pops and destroys every
        /// context, marks all modules as not run, optionally unloads managed and native modules,
        /// clears function, lambda, reduction and type caches, and pushes the global context plus a
        /// new module context. Errors while unloading one module are swallowed so the others can
        /// still be unloaded.
        /// </summary>
        public void Reset(ResetModes resetModes)
		{
            this.stack.Clear();

            if (Contexts == null)
                return;

            while (Contexts.Count > 0 && this.computationEngine != null)
            {
                Contexts.Pop(this.computationEngine);
            }

            // Modules that stay loaded get run = false, so their top-level code executes again on
            // the next import.
            foreach (var module in DirectInterpreter.Contexts.loadedModules.Values)
				module.run = false;

            if ((resetModes & ResetModes.UnloadManagedModules) > 0)
            {
                foreach(var moduleName in Contexts.loadedModules.Keys.ToArray())
                {
                    var module = Contexts.loadedModules[moduleName];

                    try
                    {
                        // Unload .NET assembly
                         if(module.moduleType == ModuleInfo.ModuleTypes.ManagedModule)
                        {
                            Quasar.Computations.Runtime.ExternalInterface.UnloadDllModule(module.assembly);
                            module.assembly = null;

                            Contexts.loadedModules.Remove(moduleName);
                        }
					}
                    catch (Exception) { }
                }
            }

            if ((resetModes & ResetModes.UnloadNativeModules) > 0)
            {
                if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
                {
                    // Give the operating system time to release the module files
                    Thread.Sleep(250);
                }

                foreach (var moduleName in Contexts.loadedModules.Keys.ToArray())
                {
                    var module = Contexts.loadedModules[moduleName];

                    try
                    {
                        // Unload native modules
                        if(module.moduleType == ModuleInfo.ModuleTypes.SourceCodeModule || module.moduleType == ModuleInfo.ModuleTypes.NativeModule)
                        {
                            computationEngine.UnloadModule(module.moduleName);
                            module.program = null;

                            Contexts.loadedModules.Remove(moduleName);
                        }

                        // Dispose the interpreter of the module (which shares the engine)
                        if (module.interpreter != null && !module.interpreter.hasPrivateEngine)
                        {
                            // Source-module interpreters that share the engine are disposed here;
                            // their Dispose neither resets nor disposes the shared engine.
                            module.interpreter.Dispose();
                            module.interpreter = null;

                            Contexts.loadedModules.Remove(moduleName);
                        }
                       
                    }
                    catch (Exception) { }
                }
            }

            this.functionCache.Clear();
            this.lambdaExpressionCache.Clear();
            // The reduction engine is locked while it resets.
            if (this.computationEngine.RuntimeReductionEngine != null)
            {
                lock (this.computationEngine.RuntimeReductionEngine)
                {
                    this.computationEngine.RuntimeReductionEngine.Reset();
                }
            }
            Contexts.typeCache.Clear();
			this.computationEngine.TypeCache.Clear();

            this.stack.Aux.Reset();
			this.typeEnvironment.Reset();

			// The reused global context goes at the bottom, with a new module-level context for
			// the program's own definitions on top of it.
			Contexts.Push(this.globalContext);
			Contexts.Push(new Context(this, true));

            // Add program itself to loadedModules
            // (This resets the flag to unloaded in case of recompilation of the main module
            if (this.program != null && this.program.module_name != null)
            {
                // The main program is recorded with run = false.
                Contexts.loadedModules[this.program.module_name] = new ModuleInfo(this.program, this) {run = false};
            }

			InitializeGlobalContext(this.globalContext, this.typeEnvironment, this.computationEngine);

            this.TemporarilyIgnoreBreakpoints = false;

            this.watchdogTimer = 0;
		}

        /// <summary>
        /// True when the stack holds fewer than two contexts, or only the global context and an
        /// empty module context, meaning nothing has been defined since Reset.
        /// </summary>
        public bool IsReset
        {
            get
            {
                return Contexts.Count < 2 ||
                      (Contexts.Count == 2 && Contexts.Peek().Count == 0);
            }
        }

        /// <summary>
        /// Unloads the libraries named by moduleNames.
        /// </summary>
        /// <param name="moduleNames">A collection of library aliases, as they where provided to import in the Quasar programming language.</param>
        /// <returns>True if libraries where unloaded, otherwise false</returns>
        public bool UnloadModules(IEnumerable<String> moduleNames)
        {
            // Unknown names are skipped. Each known module is unloaded from the engine whatever
            // its kind, and its interpreter is disposed when it shares the engine. The result
            // tells whether anything was unloaded.
            var unloaded = false;
            foreach (var moduleName in moduleNames)
            {
                ModuleInfo info = null;
                
                if(!Contexts.loadedModules.TryGetValue(moduleName, out info))
                {
                    continue;
                }

                this.computationEngine.UnloadModule(moduleName);
                Contexts.loadedModules.Remove(moduleName);

                unloaded = true;

                if (info != null && info.interpreter != null && !info.interpreter.hasPrivateEngine)
                {
                    info.interpreter.Dispose();
                    info.interpreter = null;
                }
            }

            return unloaded;
        }

        /// <summary>
        /// Swaps the top context for newContext. The current position is saved into the old top,
        /// execution continues at newContext's saved ip, and the old context is returned
        /// undestroyed so the caller can switch back.
        /// </summary>
        internal Context ContextSwitch(Context newContext)
		{
            this.LocalContext.ip = this.ip;
            this.LocalContext.lineNumber = this.LineNumber;
			this.ip   = newContext.ip;

			var oldContext = DirectInterpreter.Contexts.Pop();
			DirectInterpreter.Contexts.Push(newContext);

			return oldContext;
		}


        /// <summary>
        /// The last case is the default. Scalars, complex scalars and strings are compared with
        /// Equals against the other cases in order, and the first equal one wins; any other value
        /// takes the default. With cases (1, 2, default), the value 2 selects the second case and 3
        /// the default.
        /// </summary>
        static Case CaseSelector(Case[] cases, QValue value)
        {
            // Only numbers and strings are compared with the cases, otherwise the default case is taken
            if (value.type != QValue.Types.QVT_SCALAR && value.type != QValue.Types.QVT_COMPLEXSCALAR && value.type != QValue.Types.QVT_STRING)
                return cases.Last();

            for (int i = 0; i < cases.Length-1; ++i)
                if (value.Equals(cases[i].value))
                    return cases[i];

            return cases.Last();
        }

	    /// <summary>
	    /// Executes one keyword instruction; ip already points past it, and most keywords consume
	    /// the following instruction as their argument. Returns false for KW_END, and for KW_RETURN
	    /// at top level or after a completed return, which ends the current Run loop.
	    /// </summary>
	    private bool ProcessKeyword(Instruction ins)
	    {
		    Context currentContext = this.LocalContext;

		    KeywordTypes keyword = ins.keyword;

		    switch (keyword)
		    {
			    case KeywordTypes.KW_SWITCH:
                    // The selector expression is the next instruction; ip jumps straight to the
                    // chosen case's offset.
                    Case[] cases = (Case[])ins.data;
                    ins = program.instructions[this.ip]; this.ip++;
			        this.stack.Clear();
                    this.EvaluateExpression((PostFixExpression) ins.data);
                    this.ip = CaseSelector(cases, this.stack.PopValue()).jump.offset;
				    break;

			    case KeywordTypes.KW_FUNCTION:
                    // ip is now the keyword's position plus 2, the key under which
                    // ReadFunctionDescriptor caches the descriptor for the keyword at ip - 2.
                    ins = program.instructions[this.ip++];
                    FunctionDescriptor ld;
					if (!functionCache.TryGetValue(this.ip, out ld))
                    {
                        ld = ReadFunctionDescriptor(this.ip - 2);
                    }

                    // Kernel and device functions that contain breakpoints are run by the interpreter
                    if (enableKernelFunctionDebugging)
                    {
                        // With kernel debugging on, every device or kernel declaration recomputes
                        // RunInterpreted from whether its own body contains a breakpoint.
                        if (ld.functionType == FunctionTypes.DeviceFunction || ld.functionType == FunctionTypes.KernelFunction)
                        {
                            var localBreakpoint = LocalWalker(program, ld, skipSubfunctions: false).Any(localIns => (localIns.flags & DebuggingFlags.Breakpoint) > 0);
                            if (localBreakpoint)
                            {
                                ld.debuggingFlags |= FunctionDebuggingFlags.RunInterpreted;
                            }
                            else
                            {
                                ld.debuggingFlags &= ~FunctionDebuggingFlags.RunInterpreted;
                            }
                        }
                    }

					QValue debugVal;
					
					string declName = ld.name;
					var hash = FastLookup.CalcHash(declName);
				    // optimizedBuild is true when this scope already binds the name, from an
				    // earlier declaration or an earlier execution of this one.
				    bool optimizedBuild = currentContext.TryGetValueByHash(hash, declName, out debugVal);

                    // Closure values are captured at declaration time, before it is decided
                    // whether the existing binding is kept.
                    var closureVars = AssignClosureVariables(ld.closureVars);
                    if (optimizedBuild)
                    {
                        // A function that was already declared is kept, unless it is a host function with closure variables
                        // or a kernel function of the module
                        if ((ld.functionType != FunctionTypes.HostFunction || !HasClosureVariables(ld)) &&
                            !program.kernelFunctions.ContainsKey(ld.refSymbol))
                        {
                            // When the old binding is kept, the fresh closure object is either
                            // recorded as debug info for the existing kernel or released.
                            if (enableKernelFunctionDebugging && ld.functionType == FunctionTypes.KernelFunction)
                            {
                                currentContext.SetKernelDebugInfo(this.computationEngine, ((QLambdaExpression) debugVal.value).functionDescriptor, ld, closureVars);
                            }
                            else
                            {
                                new QValue(closureVars).Dispose();
                            }
                            // This break leaves the keyword switch and keeps the existing binding.
                            break;
                        }
                    }

                    // The old value is released before the new binding replaces it.
                    if(optimizedBuild)
                        debugVal.Dispose();

                    switch (ld.functionType)
                    {
					    case FunctionTypes.HostFunction:

						    // Host functions run interpreted through UserFunctionCall on the
						    // interpreter that declared them, with the closure captured above.
						    currentContext.SetValueByHash(hash, declName, new QLambdaExpression(ld,
						    new QLambdaDelegate((args) =>
						    {
							    ld.interpreter.UserFunctionCall(ld, closureVars, args);
						    })
						    , closureVars), false);
					    break;

					    case FunctionTypes.DeviceFunction:
						    FunctionDescriptor kernelFd;
						    // For a device function the module compiled, the compiled descriptor's
						    // ip follows this declaration, and its context name, flags and symbol
						    // name are copied into ld.
						    if (this.program.kernelFunctions.TryGetValue(ld.refSymbol, out kernelFd))
						    {
							    kernelFd.ip = ld.ip;

                                ld.contextName = kernelFd.contextName;
                                ld.flags = kernelFd.flags;
							    ld.symbol_name = kernelFd.symbol_name;
						    }

						    if (kernelFd != null)
						    {
							    ld.outArgs = kernelFd.outArgs;
							    ReparseFunctionTypedObjectTypes(ld);
						    }

						    // Device functions below ComplexityLevels.High always run interpreted.
						    // Others call compiled code unless RunInterpreted is set; the flag is
						    // read on every call, so breakpoint changes take effect without
						    // redeclaring.
						    if (kernelFd != null && kernelFd.complexity_level < ComplexityLevels.High)
						    {
							    currentContext.SetValueByHash(hash, declName, new QLambdaExpression(ld, 
								new QLambdaDelegate((args) =>
								{
									ld.interpreter.UserFunctionCall(ld, closureVars, args);
								})
								, closureVars), false);
						    }
						    else
						    {
							    currentContext.SetValueByHash(hash, declName, new QLambdaExpression(ld, 
								new QLambdaDelegate((args) =>
								{
                                    if ((ld.debuggingFlags & FunctionDebuggingFlags.RunInterpreted) == 0)
                                        ld.interpreter.EvaluateNativeLambdaExpression(ld, closureVars, args);
                                    else
                                        ld.interpreter.UserFunctionCall(ld, closureVars, args);
								})
								, closureVars), false);
						    }

						    break;

                        case FunctionTypes.KernelFunction:
                            if (this.program.kernelFunctions.TryGetValue(ld.refSymbol, out kernelFd))
                            {
                                kernelFd.ip = ld.ip;
                                // A redeclaration merges state from the previously bound kernel:
                                // flags and platform targets are OR-ed in, shared memory size is
                                // taken when the old one targeted the GPU, the larger warp time
                                // prediction is kept, and analysis weights fall back to the old
                                // ones.
                                if (optimizedBuild && debugVal.value != null)
                                {
                                    var oldFunction = ((QLambdaExpression) debugVal.value).functionDescriptor;
                                    // Old flags must be kept, e.g. the external flag if a prior function stub was declared with that flag
                                    // (otherwise there'd be a code-gen error)
                                    kernelFd.flags |= oldFunction.flags;
                                    kernelFd.platformTargets |= oldFunction.platformTargets;
                                    if ((oldFunction.platformTargets & PlatformTargets.GPU) > 0)
                                        kernelFd.sharedMemSize = oldFunction.sharedMemSize;
                                    kernelFd.SetMetaData("warp_time_prediction", Math.Max(kernelFd.GetMetaData<double>("warp_time_prediction"), oldFunction.GetMetaData<double>("warp_time_prediction")));
                                    kernelFd.SetMetaData("compiler_analysis_weights", kernelFd.GetMetaData<int[]>("compiler_analysis_weights") ?? oldFunction.GetMetaData<int[]>("compiler_analysis_weights"));
                                }
                            }
                            else
                            {
                                // A kernel the module did not compile is bound, on its first
                                // declaration only, to a stub that refuses direct calls.
                                if (!optimizedBuild)
                                {
                                    currentContext.SetValueByHash(hash, declName, new QLambdaExpression(ld, new QLambdaDelegate((args) =>
                                    {
                                        throw new RuntimeError("A kernel function cannot be called directly!");
                                    }), closureVars), false);
                                }
                                break;
                            }

						    // Calling the bound value directly throws; the value carries kernelFd,
						    // which DebugParallelDo and DebugSerialDo read through its
						    // functionDescriptor.
						    currentContext.SetValueByHash(hash, declName, new QLambdaExpression(kernelFd,
							new QLambdaDelegate((args) =>
						    {
							    throw new RuntimeError("A kernel function cannot be called directly!");
						    }), closureVars), false);
                            
                            // Typed-object argument types are resolved again against the current
                            // scopes, and the declared out arguments replace the compiled
                            // descriptor's.
                            ReparseFunctionTypedObjectTypes(kernelFd);
                            kernelFd.outArgs = ld.outArgs;

                            // Kernel function debugging will also need device functions (to pass flags => DebuggingFlags.RunInterpreted)
                            // - merge debuggingFlags from device and kernel FunctionDescriptors
                            kernelFd.debuggingFlags |= ld.debuggingFlags;

                            if (enableKernelFunctionDebugging)
                            {
                                currentContext.SetKernelDebugInfo(this.computationEngine, kernelFd, ld, closureVars);
                            }
                        
                        break;

                        default:
                            throw new NotSupportedException();
                }
                break;

			    case KeywordTypes.KW_RETURN:
                    // A descriptor with ip 0 belongs to no function body, so the run simply stops.
                    ld = currentContext.fd;
				    // If we manage to reach the end of the file then return cleanly
				    if (ld.ip == 0)
				    { //An RETURN operation outside a function was encountered
					    this.stack.Clear();
					    return false;
				    }

                    // In the kernel emulator, SyncThreadsHandler(true) decides whether this thread
                    // returns now; without a handler the return is immediate. If it declines,
                    // execution continues with the next instruction.
                    if (SyncThreadsHandler == null || SyncThreadsHandler(true))
                    {
                        // The function's stack context is popped first, so the values pushed below
                        // land on the restored stack level.
                        this.stack.PopContextIgnoreReturn();

                        // RETURN was used in non-void function -> assemble return value list
                        QValue[] retvals = new QValue[ld.outArgs.Length];
                        // Each output argument must have been assigned in the function's context
                        // and comply with its declared type. One output is pushed as a value; zero
                        // or several are pushed as one QMultiVarRef, which PopReturnValues and
                        // multi-assignment unpack.
                        for (int i = 0; i < ld.outArgs.Length; ++i)
                        {
                            QValue argval;
                            if (!currentContext.TryGetValue(ld.outArgs[i].name, out argval))
                            {
                                throw new RuntimeError("Function '{0}': output argument '{1}' was not set!", ld.name, ld.outArgs[i].name);
                            }

                            argval.Retain();

                            if (!argval.CompliesWithTypeSpec(ld.outArgs[i].type))
                            {
                                throw new RuntimeError("Function '{0}': output argument '{1}' has the wrong type (expected: '{2}', got '{3}')!", ld.name, ld.outArgs[i].name, ld.outArgs[i].type.ToString(), argval.TypeName);
                            }
                            retvals[i] = argval;
                        }

                        if (retvals.Length == 1)
                        {
                            stack.PushValue(retvals[0]);
                        }
                        else
                        {
                            this.stack.PushValue((QValue)new QMultiVarRef(retvals));
                        }

                        return false;
                    }

                    break;

			    // The reduction's expression instruction is consumed in every case, but
			    // registration only happens in a global (module-level) context.
			    case KeywordTypes.KW_REDUCTION:
				    ins = program.instructions[this.ip++];

					if (!this.LocalContext.isGlobalContext)
						break;

				    var commandTree = (PostFixExpression)ins.data;
					var cmds = ExpressionTree.Build(commandTree, null, TypeResolver, Contexts.typeCache);

                    ExpressionTreeNode parameters, searchExpr, replaceExpr, whereClauseExpr;
					ExpressionCompiler.ParseReductionExpression(cmds, out parameters, out searchExpr, out replaceExpr, out whereClauseExpr, TypeResolver, Contexts.typeCache);

		            // Accepted search patterns, by tree depth: a single indexed access or
		            // member-function call, an assignment to an indexed expression, or a flat list
		            // of plain variables. Other shapes are not registered, and no error is raised.
		            Int32 searchExprMaxDepth = searchExpr.MaxDepth;
					// single variable/matrixel reductions
					if ((searchExprMaxDepth == 2 && searchExpr.symbol.type == SymbolTypes.ArrayIndexer) ||
                        //matrixel-free reductions, i.e. single function calls, OR assignment operations
						(searchExprMaxDepth == 2 && searchExpr.symbol.type == SymbolTypes.MemberFunction) ||
						(searchExprMaxDepth == 3 && searchExpr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && searchExpr.children[0].symbol.type == SymbolTypes.ArrayIndexer) ||
						(searchExprMaxDepth == 2 && // multivar reductions
							searchExpr.children.Length == searchExpr.variables.Count &&
							searchExpr.children.All(c => c.symbol.type == SymbolTypes.Variable)
						)
					)
					{
						ExpressionTree.AddTypeSpec(searchExpr, searchExpr);

                        int numTypeParams;
                        // In a parametric reduction, the first numTypeParams variables are left
                        // out of the generated function's arguments.
                        bool isParametricReduction = IsParametricReduction(searchExpr, out numTypeParams);
                        
						var reductionName = GetReductionName(parameters);

						// The replacement becomes an expression-bodied function with one output
						// named 'out' of the search expression's type. It runs through
						// EvaluateLambdaExpression like a lambda without closure.
						var fd = new FunctionDescriptor
						{
						    expression = (PostFixExpression)replaceExpr,
                            inArgs = isParametricReduction ? 
                                Computations.CoreUtils.Map(searchExpr.variables.Skip(numTypeParams).ToArray(), 
                                    x => new ArgumentDecl(x.Key, x.Value)) : 
                                Computations.CoreUtils.Map(searchExpr.variables.ToArray(), x => new ArgumentDecl(x.Key, x.Value)),
                            outArgs = new [] { new ArgumentDecl("out", searchExpr.TypeInfo) },
                            interpreter = this,
                            ip = this.ip,
                            declaring_module = this.program.module_name,
                            name = reductionName,
						    flags = searchExpr.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic) ? FunctionFlags.VariadicArguments : FunctionFlags.None
						};

						fd.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(fd, filterSpecialKernelArgs: true);

						var function = new QLambdaExpression(GetInterpreterLambdaDelegateForDescriptor(fd, null), fd);

						QLambdaExpression whereClause = null;
						// An optional where clause becomes a second expression function over the
						// same arguments, registered alongside the reduction.
						if (whereClauseExpr != null)
						{
							fd = new FunctionDescriptor
							{
								expression = (PostFixExpression)whereClauseExpr,
                                inArgs = fd.inArgs,
                                outArgs = new[] { new ArgumentDecl("out", QTypeInfo.Int)},
                                interpreter = this,
                                ip = this.ip,
                                declaring_module = this.program.module_name,
                                name = reductionName + "_whereclause",
                                flags = searchExpr.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic) ? FunctionFlags.VariadicArguments : FunctionFlags.None
                            };

							whereClause = new QLambdaExpression(GetInterpreterLambdaDelegateForDescriptor(fd, null));
							whereClause.TypeInfo.inArgTypes = function.TypeInfo.inArgTypes;
							whereClause.TypeInfo.outArgTypes = new[] { QTypeInfo.Scalar };
						}

                        this.computationEngine.RuntimeReductionEngine.Add(searchExpr, function, whereClause);
                    }

                    break;

			    // Operator and macro declarations are not executed here; their argument
			    // instruction is skipped.
			    case KeywordTypes.KW_OPERATOR:
				    ins = program.instructions[this.ip++];
				    break;
			    case KeywordTypes.KW_MACRO:
				    ins = program.instructions[this.ip++];
				    break;

			    // Every value the argument expression leaves on the stack becomes an argument of
			    // the built-in print; KW_ERROR below does the same for error.
			    case KeywordTypes.KW_PRINT:
				    ins = program.instructions[this.ip++];
				    this.stack.Clear();
				    this.EvaluateExpression((PostFixExpression)ins.data);
				    this.stack.FunctionCall("print", this.stack.Count);
				    break;

                case KeywordTypes.KW_ERROR:
                    ins = program.instructions[ip++];
                    stack.Clear();
                    EvaluateExpression((PostFixExpression)ins.data);
                    stack.FunctionCall("error", stack.Count);
                    break;

			    case KeywordTypes.KW_IMPORT:
                    this.stack.Clear();
                    ins = program.instructions[this.ip++];

                    // Each module named in the import expression is resolved and passed to
                    // ImportModule.
                    ExpressionCompiler.ParseImportExpression((PostFixExpression)ins.data, 
                        ExpressionCompiler.ModuleImportParseFlags.ResolveModule, this.program,
                        (moduleImportInfo, options) => this.ImportModule(moduleImportInfo));
                    break;

			    // Each listed name, plain or declared with a type, is bound in the top context to
			    // a symbolic value without payload.
			    case KeywordTypes.KW_SYMBOLIC:
				    ins = program.instructions[this.ip++];
				    foreach (Symbol sym in ((PostFixExpression)ins.data).symbols)
				    {
						if (sym.type == SymbolTypes.VariableDecl)
							LocalContext[((VariableDeclaration)sym.value).variableName] = new QValue(QValue.Types.QVT_SYMBOLIC, null);
						else // SymbolTypes.Variable
							LocalContext[(string)sym.value] = new QValue(QValue.Types.QVT_SYMBOLIC, null);
				    }
                    this.stack.Clear();
                    break;

				case KeywordTypes.KW_TYPE:
                    this.stack.Clear();
                    ins = program.instructions[this.ip++];
                    PostFixExpression typeExpression = (PostFixExpression) ins.data;
                    TypeDescriptor typeDescriptor = ExpressionCompiler.ParseTypeDescriptor(typeExpression, TypeResolver, Contexts.typeCache);
                    // A generic alias is parsed inside a temporary context where each type
                    // parameter is bound to itself, then wrapped with its parameter list. The
                    // temporary context is popped without being destroyed.
                    if (typeDescriptor.isAlias)
                    {
                        QTypeInfo aliasTarget;
                        if (typeDescriptor.genericTypeParams == null)
                        {
                            aliasTarget = GetCachedType(typeDescriptor.aliasName);
                        }
                        else
                        {
                            Contexts.Push(new Context(this, false));
                            try
                            {
                                foreach (var typeParam in typeDescriptor.genericTypeParams)
                                    LocalContext[typeParam.name] = (QTypeInfo)typeParam;

                                aliasTarget = new GenericTypeAlias(
                                    TypeSystem.QTypeInfo.Parse(typeDescriptor.aliasName, TypeResolver),
                                    typeDescriptor.genericTypeParams);
                            }
                            finally
                            {
                                Contexts.Pop();
                            }
                        }

                        LocalContext[typeDescriptor.name] = new QValue(QValue.Types.QVT_TYPEINFO, aliasTarget);
                    }
                    else if (typeDescriptor.isEnum)
                    {
                        ReadEnumDefinition(typeDescriptor);
                    }
                    else
                    {
                        ReadClassDefinition(typeDescriptor);
                    }
                    break;

				// The argument instruction is skipped. Inside the emulator the handler
				// synchronizes the emulated threads; otherwise the engine is synchronized.
				case KeywordTypes.KW_SYNCTHREADS:
				    ins = program.instructions[this.ip++];
                    if (SyncThreadsHandler != null)
                    {
					    SyncThreadsHandler(false);
                    }
				    else
                    {
					    this.computationEngine.Synchronize();
                    }
					break;

				// Memory fences have no effect in the interpreter, and no argument instruction is
				// consumed.
				case KeywordTypes.KW_MEMFENCE:
					break;

				// Without a debugger, the stop keyword does nothing.
				case KeywordTypes.KW_STOP:
					if (DebuggerAttached)
                    {
						RaiseBreakpoint(DebuggerEvent.Types.Stop);
                    }
					break;

				case KeywordTypes.KW_NOP:
					break;

				case KeywordTypes.KW_END:
				//return cleanly
					return false;
			}
            return true;
	    }

        /// <summary>
        /// Typed-object argument types parsed earlier refer to classes by name. Reparsing their
        /// string form through TypeResolver binds them to the definitions visible in the current
        /// scope chain.
        /// </summary>
        private static void ReparseFunctionTypedObjectTypes(FunctionDescriptor kfd)
        {
            foreach (var kernelArg in kfd.inArgs.Concat(kfd.outArgs).Where(decl => decl.type.typeSpec == QValue.Types.QVT_TYPEDOBJECT))
            {
                kernelArg.type = QTypeInfo.Parse(kernelArg.type.ToString(), TypeResolver, Contexts.typeCache);
            }

        }

        /// <summary>
        /// Looks among the reduction's parameters for an assignment of an identifier to 'name' and
        /// uses that identifier; without one the name is 'reduction'.
        /// </summary>
        private static string GetReductionName(ExpressionTreeNode parameters)
        {
            var reductionNameNode = parameters == null ? null : parameters.children.FirstOrDefault(c => c.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && c.children[0].symbol.type == SymbolTypes.Variable && (string)c.children[0].symbol.value == "name" && c.children[1].symbol.type == SymbolTypes.Variable);
            if (reductionNameNode == null)
                return "reduction";

            return (string)reductionNameNode.children[1].symbol.value;
        }

        static private bool HasClosureVariables(FunctionDescriptor fd)
        {
            return fd.closureVars != null && fd.closureVars.fields.Count > 0;
        }

        /// <summary>
        /// Counts variable names that act as type parameters. A name counts when some variable's
        /// type is a type parameter of that name, or is a typed object whose generic parameters
        /// include it (compared by name). For variables {T, x} with x typed by type parameter T, T
        /// counts once and the reduction is parametric.
        /// </summary>
        private static bool IsParametricReduction(ExpressionTreeNode searchExpr, out int numTypeParams)
        {
            bool isParametricReduction = false;
            numTypeParams = 0;
            var nameEqualityComparer = new TypeParameter.NameEqualityComparer();
            foreach (var name in searchExpr.variables.Keys)
            {
                var typeParam = new TypeParameter(name);
                if (searchExpr.variables.Values.Any(v => v.Equals(typeParam) || (v.typedObjectDef != null && v.typedObjectDef.genericTypeParams != null && v.typedObjectDef.genericTypeParams.Contains(typeParam, nameEqualityComparer))))
                {
                    numTypeParams += 1;
                    isParametricReduction = true;
                }
            }
            return isParametricReduction;
        }

        /// <summary>
        /// Reads a class body. The first instruction's jump offset marks the end, and each
        /// instruction before it must be a single 'name : type' declaration, which becomes a field.
        /// The class name is bound before the fields are read, which lets field types refer to the
        /// class. Generic type parameters are bound in a temporary context that is popped, not
        /// destroyed, at the end.
        /// </summary>
        private void ReadClassDefinition(TypeDescriptor typeDescriptor)
        {
            var ins = program.instructions[this.ip++];
            int dataEnd = ins.jump.offset;

            // Records module, class name and the position of the header instruction that holds the
            // end offset.
            TypedObjectInfo typedObjectInfo  = new TypedObjectInfo(program.module_name, typeDescriptor.name, this.ip-1);
            if (typeDescriptor.isDynamic)
            {
                typedObjectInfo.flags |= TypedObjectInfo.TypedObjectFlags.UntypedObject;
            }
            if (!typeDescriptor.isMutable)
            {
                typedObjectInfo.flags |= TypedObjectInfo.TypedObjectFlags.Immutable;
            }

            var classResult   = new QTypeInfo(typeDescriptor.isDynamic ? QValue.Types.QVT_UNTYPEDOBJECT : QValue.Types.QVT_TYPEDOBJECT)
            {
                typedObjectDef = typedObjectInfo
            };

            // Enter name into namespace
            LocalContext[typeDescriptor.name] = new QValue(QValue.Types.QVT_TYPEINFO, classResult);

            // Read in class definition
            Context localContext = new Context(this, false, this.program.source_filename, this.program.module_name);

            try
            {
                Contexts.Push(localContext);

				typedObjectInfo.genericTypeParams = typeDescriptor.genericTypeParams;
                if (typedObjectInfo.genericTypeParams != null)
                {
                    foreach (var typeParam in typedObjectInfo.genericTypeParams)
                    {
                        localContext[typeParam.name] = (QTypeInfo)typeParam;
                    }
                }
                
				// The base class is finalized before InheritFrom copies from it.
				if (typeDescriptor.parentClassName != null)
                {
                    var qDerivedType = this.GetCachedType(typeDescriptor.parentClassName);
                    var derivedType = qDerivedType.GetTypedObjectInfo();
                    if (derivedType == null)
                    {
                        throw new RuntimeError("Class expected for inheritance! '{0}' is not a class name", typeDescriptor.parentClassName);
                    }
                    if (!derivedType.IsFinalized)
                    {
                        this.computationEngine.FinalizeType(qDerivedType, null);
                    }
                    typedObjectInfo.InheritFrom(derivedType);
                }

                while (this.ip < dataEnd)
                {
                    ins = program.instructions[this.ip++];
                    var typeDecl = (PostFixExpression)ins.data;
                    if (typeDecl == null || typeDecl.symbols.Length != 1 || typeDecl.symbols[0].type != SymbolTypes.VariableDecl)
                    {
                        throw new RuntimeError("Syntax error: expected: \"var : type\"!");
                    }
	                var varDecl = (VariableDeclaration) typeDecl.symbols[0].value;

                    TypedFieldInfo fieldInfo = new TypedFieldInfo(varDecl.variableName,
                        GetCachedType(varDecl.typeString));

                    typedObjectInfo.AddField(fieldInfo);
                }

                // Generic types are finalized on the client side (when they are instantiated (e.g. by passing the instance as an argument in a function call))
                if (typedObjectInfo.genericTypeParams.IsNullOrEmpty())
                {
                    this.computationEngine.FinalizeType(classResult, null);
                }
                // Cached by name in the shared type cache, which Reset clears.
                Contexts.typeCache.Cache(typeDescriptor.name, classResult);
            }
            finally
            {
                Contexts.Pop();
            }
        }

        /// <summary>
        /// Enumerators count upward from 0, and an explicit value restarts the count: A, B = 5, C
        /// gives A = 0, B = 5, C = 6. The enum is bound in the top context before its members are
        /// read, and its instance type is cached by name.
        /// </summary>
        private QTypeInfo ReadEnumDefinition(TypeDescriptor typeDescriptor)
        {
            var ins = this.program.instructions[this.ip++];
            int dataEnd = ins.jump.offset;

            EnumTypeInfo enumResult = new EnumTypeInfo(program.module_name, typeDescriptor.name);
            enumResult.typeSpec     = QValue.Types.QVT_SCALAR;

            // Enter name into namespace
            LocalContext[typeDescriptor.name] = enumResult;
            
            int value = 0;

            while (this.ip < dataEnd)
            {
                ins = program.instructions[this.ip++];
                var enumeratorDecl = (PostFixExpression)ins.data;

                // Either 1 variable declaration only (incremented automatically)
                if (enumeratorDecl != null && enumeratorDecl.symbols.Length == 1 && enumeratorDecl.symbols[0].type == SymbolTypes.Variable)
                {
                    // A written value appears in postfix form as name, number and assignment
                    // operator, for example B, 5, assign.
                    var varName = (string)enumeratorDecl.symbols[0].value;
                    enumResult.Add(varName, value++);
                }
                // OR 1 variable declaration followed by integer declaration
                else if (enumeratorDecl != null && enumeratorDecl.symbols.Length == 3 &&
                         enumeratorDecl.symbols[0].type == SymbolTypes.Variable &&
                         enumeratorDecl.symbols[1].type == SymbolTypes.Scalar &&
                         enumeratorDecl.symbols[2].IsOperator(OperatorTypes.OP_ASSIGN))
                {
                    var varName = (string)enumeratorDecl.symbols[0].value;
                    value = Convert.ToInt32(enumeratorDecl.symbols[1].value);
                    enumResult.Add(varName, value++);
                }
                else
                {
                    throw new ApplicationException("Syntax error: expected: \"var = value\"!");
                }
            }

            Contexts.typeCache.Cache(enumResult.name, enumResult.GetInstanceType());
            return enumResult;
        }
        
        /// <summary>
        /// Calls a statement-bodied function. It checks argument count and recursion depth, then
        /// pushes a new context positioned at fd.ip. Arguments are bound in order: type parameters,
        /// positional values, packed variadic values, closure values and defaults. The body runs in
        /// Run or RunProfiled until KW_RETURN. In every outcome the function's context is popped
        /// and destroyed and the caller's ip restored.
        /// </summary>
        internal void UserFunctionCall(FunctionDescriptor fd, QTypedObject closureVars, QValue[] vals)
        {
        	bool variadicArgsLastArg = (fd.flags & (FunctionFlags.VariadicArguments)) > 0;

			// Too many arguments fail here, before anything is pushed; too few are checked later
			// against the defaults.
			if (! variadicArgsLastArg && vals.Length > fd.inArgs.Length)
			{
				throw new RuntimeError("Function '{0}': wrong number of arguments (expected: {1}, got {2})!", fd.name, fd.inArgs.Length, vals.Length);
			}

			if (this.recursionDepth >= DirectInterpreter.MAX_RECURSION_DEPTH)
            {
                throw new RuntimeError("The maximum recursion depth for function calls ({0}) has been reached. Watch out for infinitely recursive functions.", MAX_RECURSION_DEPTH);
            }

            var prev_context = this.LocalContext;
            prev_context.ip = this.ip;
            prev_context.lineNumber = prev_context.Interpreter.LineNumber;

            var prev_debugMode = prev_context.DebugStepMode;

            Context localContext = new Context(this, false) { ip = this.ip = fd.ip, fd = fd, sourceFileName = this.program.source_filename };
            
            Contexts.Push(localContext);
            
            this.stack.PushContext();

            // The argument number can be different from passed values, e.g. due to default arguments
            int i;

            try
            {
                if (fd.typeArgs.Length > 0)
                {
                    TypeParameterDeduction(fd, vals, localContext);
                }

                // For parameters (a, b, rest) with the variadic flag and 5 values, argsCount =
                // min(5, 2) = 2. a and b are bound, and the 3 remaining values become a cell array
                // bound to rest.
                int argsCount = variadicArgsLastArg ? Math.Min(vals.Length, fd.inArgs.Length - 1) : vals.Length;
                i = 0;
                for (; i < fd.inArgs.Length && i < argsCount; ++i )
                {
                    var val = vals[i];

                    // Bound before the type check; on failure the handler below pops the whole
                    // context, discarding the binding.
                    localContext[fd.inArgs[i].name] = val;
                    CoreLibrary.Addref(val);

                    if (!val.CompliesWithTypeSpec(fd.inArgs[i].type))
                        throw new RuntimeError("Function '{0}': argument '{1}' has the wrong type (expected: '{2}', got '{3}')!", fd.name, fd.inArgs[i].name, fd.inArgs[i].type.ToString(), val.TypeName);
                }
                // Push the remaining values to the VA args parameter
				if (variadicArgsLastArg)
				{
					int numVAArgs = (vals.Length - argsCount);
					for (; i < vals.Length; ++i)
						stack.PushRef(vals[i]); // these only have to be aliased as `args' is allocated & initialized on the CPU only

					EvaluateCellConstructor(numVAArgs);
					localContext[fd.inArgs[fd.inArgs.Length - 1].name] = this.stack.Pop();
				}

                LoadClosureVars(fd, closureVars, localContext);
            }
            catch
            {
                // A binding failure undoes the call setup (stack context, function context, ip)
                // before the exception propagates.
                this.stack.PopContextIgnoreReturn();
                Contexts.Pop(this.computationEngine);
                this.ip = this.LocalContext.ip;
                throw;
            }

            // Evaluate default arguments AFTER argument check to avoid statements in default value expressions being evaluated twice
            // when an exception is thrown
            try
            {
                ++this.recursionDepth;
                // Defaults start at the first unbound parameter and are evaluated in the new
                // context, so a default can use earlier parameters. For (a, b = 2) called with one
                // value, i is 1 and b's default expression supplies 2.
                for (; i < (variadicArgsLastArg ? fd.inArgs.Length - 1 : fd.inArgs.Length); ++i)
                {
                    if (fd.inArgs[i].defaultValue == null)
                    {
						if (variadicArgsLastArg)
						{
							throw new RuntimeError("Function '{0}': wrong number of arguments (expected at least: {1}, got {2})!", fd.name, fd.inArgs.Count(a => a.defaultValue == null) - 1, vals.Length);
						}
						else
						{
							throw new RuntimeError("Function '{0}': wrong number of arguments (expected: {1}, got {2})!", fd.name, fd.inArgs.Length, vals.Length);
						}
                    }

                    this.EvaluateExpression(fd.inArgs[i].defaultValue);
                    localContext[fd.inArgs[i].name] = this.stack.PopValue();
                }

                if (this.DebuggerAttached && prev_debugMode == StepModes.StepInto)
                {
                    this.RaiseBreakpoint(DebuggerEvent.Types.StepOver);
                }
                
                // The body runs in a nested execution loop that ends at the function's KW_RETURN,
                // leaving its outputs on the evaluation stack.
                if (this.Profiler == null)
                {
                    this.Run();
                }
                else
                {
                    this.RunProfiled();
                }
			}
			catch (Exception)
			{
                this.stack.PopContextIgnoreReturn();
                throw;
			}
			finally
			{
                // The function context is destroyed and the caller's saved ip restored, whether
                // the body returned or threw.
                Contexts.Pop(this.computationEngine);
				this.ip = this.LocalContext.ip;

                --this.recursionDepth;
			}
        }

        /// <summary>
        /// Calls a device function through the engine's native code path and pushes the result.
        /// With kernel debugging on, a function marked RunInterpreted, or any call while the user
        /// steps into, is interpreted instead: statement functions through UserFunctionCall,
        /// expression lambdas through EvaluateLambdaExpression. Variadic values past the fixed
        /// parameters are packed into one cell array, passed as the last argument and disposed
        /// after the call.
        /// </summary>
        private void EvaluateNativeLambdaExpression(FunctionDescriptor ld, QTypedObject closureVars, QValue[] vals)
        {
            if (enableKernelFunctionDebugging)
            {
                if (ld.debuggingFlags.HasFlag(FunctionDebuggingFlags.RunInterpreted) ||
                    this.LocalContext.DebugStepMode == StepModes.StepInto)
                {
                    this.LocalContext.ip = ip;
                    this.LocalContext.lineNumber = LineNumber;
                    if (ld.expression == null) // external
                    {
                        UserFunctionCall(ld, closureVars, vals);
                    }
                    else
                    {
                        EvaluateLambdaExpression(ld, closureVars, vals);
                    }

                    return;
                }
            }

			if (ld.flags.HasFlag(FunctionFlags.VariadicArguments))
			{
				// With inArgs (x, rest) and 4 values, fixedArgsCount is 1 and the 3 trailing
				// values become one cell array, so NativeCall receives 2 values.
				int fixedArgsCount = (ld.inArgs.Length - 1);
				int variadicArgsCount = (vals.Length - fixedArgsCount); // only variadic args are pushed onto the stack

				for (int i = fixedArgsCount; i < vals.Length; ++i)
					stack.PushRef(vals[i]); // used only by host code, aliased to keep `args' with a consistent refcount
				
				EvaluateCellConstructor(variadicArgsCount);
				vals = (vals.Subarray(0, fixedArgsCount)).Append(this.stack.Pop()); // release arg pointer!
			}
			
            this.stack.Push(this.computationEngine.NativeCall(ld, vals, closureVars));

			if (ld.flags.HasFlag(FunctionFlags.VariadicArguments))
				vals.Last().Dispose(); // release the variadic args cell array here (it was aliased)
        }
        
        /// <summary>
        /// Evaluates an expression-bodied function. Unlike UserFunctionCall, the argument count
        /// must match exactly unless variadic, and each argument is type-checked before it is
        /// bound. The body is a single postfix expression evaluated in a new context, and its
        /// result stays on the evaluation stack for the caller. ip is moved to ld.ip meanwhile, so
        /// line numbers and errors refer to the lambda's location.
        /// </summary>
        private void EvaluateLambdaExpression(FunctionDescriptor ld, QTypedObject closureVars, QValue[] vals)
        {
            bool variadicArgsLastArg = (ld.flags & (FunctionFlags.VariadicArguments)) > 0;

			if (!variadicArgsLastArg && vals.Length != ld.inArgs.Length)
			{
				throw new RuntimeError("Wrong number of arguments in lambda expression (expected: {0}, got {1})!", ld.inArgs.Length, vals.Length);
			}

            if (this.recursionDepth >= DirectInterpreter.MAX_RECURSION_DEPTH)
            {
                throw new RuntimeError("The maximum recursion depth for function calls ({0}) has been reached. Watch out for infinitely recursive functions.", MAX_RECURSION_DEPTH);
            }

            var prevDebugMode = this.LocalContext.DebugStepMode;
            this.LocalContext.ip = this.ip;

            this.ip = ld.ip;

			Context localContext = new Context(this, false) {fd = ld, lineNumber = LineNumber, sourceFileName = this.program.source_filename};

			// Without the variadic flag every passed value is a fixed argument; with it, the last
			// parameter collects the rest as a cell array.
			int fixedArgsCount = variadicArgsLastArg ? ld.inArgs.Length - 1 : vals.Length;
			// check if these option args where passed and assign them
			for (int i = 0; i < ld.inArgs.Length && i < fixedArgsCount; i++)
			{
				var val = vals[i];

				if (!val.CompliesWithTypeSpec(ld.inArgs[i].type))
					throw new RuntimeError("Function '{0}': argument '{1}' has the wrong type (expected: '{2}')!", ld.name, ld.inArgs[i].name, ld.inArgs[i].type.ToString());
				
				localContext[ld.inArgs[i].name] = val;
				CoreLibrary.Addref(val);
			}

			// this closure will only have args.Last()
			if (variadicArgsLastArg)
			{
				int varArgsCount = (vals.Length - fixedArgsCount);
				for (int i = fixedArgsCount; i < vals.Length; ++i)
				{
					stack.PushRef(vals[i]);
					// new cell arr holds a reference
				}
				EvaluateCellConstructor(varArgsCount);
				localContext[ld.inArgs.Last().name] = this.stack.Pop(); // release when explicitly destroying localContext off contextstack
			}

            LoadClosureVars(ld, closureVars, localContext);
			Contexts.Push(localContext);

            this.stack.PushContext();

			try {

				// Only used for lambdas/anonymous functions - incremented
				++this.recursionDepth;

				if (this.DebuggerAttached && prevDebugMode == StepModes.StepInto)
				{
					this.RaiseBreakpoint(DebuggerEvent.Types.StepOver);
				}
			
				this.EvaluateExpression(ld.expression);
			}
			finally {

                // Cleanup runs whether or not evaluation throws: the stack context and the lambda
                // context are popped, the latter destroyed, and the caller's ip is restored.
                this.stack.PopContext();

                Contexts.Pop(this.computationEngine);
				this.ip = this.LocalContext.ip;

                --this.recursionDepth;
			}
        }

	    /// <summary>
	    /// Copies every captured field from the closure object into the new context under its name,
	    /// so the body sees captured values as ordinary local variables. Nothing is copied when the
	    /// descriptor has no closure type.
	    /// </summary>
	    private void LoadClosureVars(FunctionDescriptor fd, QTypedObject closureVars, Context newContext)
        {
            // Add closure variables to the local scope
            if (fd.closureVars != null)
            {
                foreach(var name in fd.closureVars.fields.Keys)
                {
                    var val = closureVars.GetValue(this.computationEngine, name);
                    newContext[name] = val;
                }
            }
        }

        /// <summary>
        /// Import a module (.q, .cu or .dll) into the current execution context/namespace.
        /// </summary>
        /// <param name="moduleName">The .cu, .q or .dll file to be imported.</param>
        public void ImportModule(string moduleName)
        {
	        // Wraps the name in a one-symbol import expression so it is resolved exactly like an
	        // import statement.
	        PostFixExpression postFixExpression = new PostFixExpression(new Symbol[] {new Symbol(moduleName)});
			ExpressionCompiler.ParseImportExpression(postFixExpression, ExpressionCompiler.ModuleImportParseFlags.ResolveModule, this.program,
				(moduleImportInfo, options) => this.ImportModule(moduleImportInfo));
        }

        /// <summary>
        /// Loads a resolved module into the current scope chain, with a different path for source,
        /// native and managed modules. Modules already marked as run are not executed again.
        /// </summary>
        public void ImportModule(ModuleImportInfo moduleImportInfo)
        {
            var moduleName = moduleImportInfo.moduleName;
            // moduleName is the raw, unescaped module name (e.g. with ./ if the user chose to declare a module as ./Mod1/Mod2/.. etc)
            // moduleFileName is the fully resolved file name of that declared module

            switch (moduleImportInfo.type)
	        {
		        // Source modules run their top-level code in a child interpreter that shares the
		        // engine and context stack. The importer's top context is popped, a new global
		        // context for the module is pushed, and the child runs. The importer's context is
		        // then pushed back, so the module's definitions stay visible one level below the
		        // importer's own scope.
		        case ModuleTypes.SourceCodeModule:
		        case ModuleTypes.CppSourceCodeModule:
		        case ModuleTypes.CudaSourceCodeModule:

                    ModuleInfo moduleInfo;
                    DirectInterpreter interpreter;
			        var contextBackup = Contexts.Pop();
				        
			        if (DirectInterpreter.Contexts.loadedModules.TryGetValue(moduleName, out moduleInfo))
			        {
				        // A registered module that has not run since the last Reset runs again; an
				        // already run module only has the importer's context restored.
				        if (! moduleInfo.run)
				        {
					        DirectInterpreter.Contexts.Push(new Context(this, true, moduleInfo.program.source_filename, moduleName));

					        interpreter = new DirectInterpreter(moduleInfo.program, this.computationEngine, initCoreLibrary:false, hasPrivateEngine:false)
					        {
						        DebuggerAttached = this.DebuggerAttached,
                                Profiler = this.Profiler
					        };

					        if (this.Profiler != null)
						        interpreter.RunProfiled();
					        else
						        interpreter.Run();

					        // The module's 'main' binding is removed from the module context left
					        // below the importer's scope.
					        this.LocalContext.Remove("main");
					        DirectInterpreter.Contexts.Push(contextBackup);

					        moduleInfo.run = true;
				        }
				        else
				        {
					        DirectInterpreter.Contexts.Push(contextBackup);
				        }
			        }
			        else
			        {
				        // A module imported for the first time comes from the program pool and is
				        // registered before it runs.
				        var moduleProgram = this.program.pool[moduleName];
				        DirectInterpreter.Contexts.Push(new Context(this, true, moduleProgram.source_filename, moduleName));

				        interpreter = new DirectInterpreter(moduleProgram, this.computationEngine, initCoreLibrary:false, hasPrivateEngine:false)
				        {
					        DebuggerAttached = this.DebuggerAttached
				        };
				        DirectInterpreter.Contexts.loadedModules[moduleName] = new ModuleInfo(moduleProgram, interpreter);

				        interpreter.Profiler = this.Profiler;
				        if (this.Profiler != null)
					        interpreter.RunProfiled();
				        else
					        interpreter.Run();

				        this.LocalContext.Remove("main");
				        DirectInterpreter.Contexts.Push(contextBackup);	

                        this.stack.Clear();
				        // The module's kernel descriptors are copied into the importer's program,
				        // so declarations and lambdas in the importer can find them by refSymbol.
				        foreach(var kernelKey in moduleProgram.kernelFunctions.Keys)
				        {
					        this.program.kernelFunctions[kernelKey] = moduleProgram.kernelFunctions[kernelKey];
				        }

			        }
			        break;
		
		        // Native libraries are loaded by the engine as CPU modules unless already loaded
		        // and run.
		        case ModuleTypes.NativeLibrary:
                    // For native libraries - run the host initialization function (like in C#)
			        if (!DirectInterpreter.Contexts.loadedModules.TryGetValue(moduleName, out moduleInfo) || !moduleInfo.run)
			        {
                        this.computationEngine.LoadModule(null, moduleImportInfo.moduleFileName,
                                moduleName, RegisterModuleFlags.RMF_LOAD_CPUMODULE, program.module_path);
                        
                        DirectInterpreter.Contexts.loadedModules[moduleName] = new ModuleInfo(moduleImportInfo.moduleFileName, moduleName);
			        }
			        break;

                // The module gets its own global context inserted directly below the importer's
                // top context. ModuleImportContext, the second context from the top, points there
                // while ImportDllModule reports the imported members.
                case ModuleTypes.ManagedLibrary:

                    Assembly assembly = null;
					
		            if (DirectInterpreter.Contexts.loadedModules.TryGetValue(moduleName, out moduleInfo) && moduleInfo.run)
		            {
			            break;
		            }

					var context = DirectInterpreter.Contexts.Pop();
					DirectInterpreter.Contexts.Push(new Context(this, true, moduleImportInfo.moduleFileName, moduleName));

                    DirectInterpreter.Contexts.Push(context);

		            // importing methods, functions, member variables, and (static) class declarations into the running context
		            assembly = ExternalInterface.ImportDllModule(moduleImportInfo.moduleFileName, 
				         this, this.computationEngine, this.stack, assembly, false, true);
		 
                    DirectInterpreter.Contexts.loadedModules[moduleName] = new ModuleInfo(assembly, moduleName);
                    break;

				default:
					throw new NotSupportedException("Unsupported file extension for 'import' keyword!");
            }
        }

        #region Profiling

        /// <summary>
        /// When set, calls and imports run their code with RunProfiled instead of Run.
        /// </summary>
        public Quasar.Profiler.ProfilerBase Profiler { get; set; }

        #endregion
        
        /// <summary>
        /// Pushes a new non-global scope tagged with the current program's source file.
        /// </summary>
        public void PushContext()
        {
            this.PushContext(new Context(this, false) { sourceFileName = this.program == null ? null : this.program.source_filename });
        }
        public void PushContext(Context ctx)
        {
            Contexts.Push(ctx);
        }
        /// <summary>
        /// Removes the top scope without destroying it.
        /// </summary>
        public void PopContext()
        {
            Contexts.Pop();
        }

		/// <summary>
		/// Binds the function's type parameters in the new context from the actual arguments. A
		/// parameter typed directly by T takes the value's type, and a parametric matrix type takes
		/// the element type. A generic typed object takes the argument's first type parameter, and
		/// constrained matrix dimension names take the value's ndims, numel or per-dimension size.
		/// Any type parameter still unbound raises an error naming all of them.
		/// </summary>
		private void TypeParameterDeduction(FunctionDescriptor fd, QValue[] vals, Context context)
		{
			for (int i = 0; i < fd.inArgs.Length && i < vals.Length; ++i)
			{
				var val = vals[i];
				var qType = fd.inArgs[i].type;
				
				var tp = qType as TypeParameter;
				if (tp != null)
				{
					this.SetTypeParameterValue(context, fd, tp.name, new QValue(QValue.Types.QVT_TYPEINFO, val.Type));
				}
				else
				{
					QTypeInfo ti;
					if (qType.IsParametricMatrixType(out ti) && (tp = ti as TypeParameter) != null)
					{
						this.SetTypeParameterValue(context, fd, tp.name, new QValue(QValue.Types.QVT_TYPEINFO, val.Type.GetElementType()));
					}
					else if (qType.typeSpec == QValue.Types.QVT_TYPEDOBJECT && qType.typeParameters.Length > 0 &&
						(tp = qType.typeParameters[0] as TypeParameter) != null)
					{
						QTypeInfo callingType = ((QTypedObject)val.value).TypeInfo;
						if (callingType.typeParameters.Length > 0)
						{
							this.SetTypeParameterValue(context, fd, tp.name, new QValue(QValue.Types.QVT_TYPEINFO, callingType.typeParameters[0]));
						}
					}

		            var cti = qType as ConstrainedMatrixTypeInfo;

		            if (cti != null)
		            {
			            // A dimension count written as a name binds that name to the value's
			            // ndims; ':' means unconstrained and binds nothing.
			            if (cti.maxDimsExpr != null && cti.maxDimsExpr.symbol.type == SymbolTypes.Variable)
			            {
				            var tpName = (string)cti.maxDimsExpr.symbol.value;
				            if (tpName != ":")
				            {
							    this.SetTypeParameterValue(context, fd, tpName, CoreLibrary.ndims(vals[i]));
				            }
			            }

			            if (cti.dimsExpr != null) {
							for (int j = 0; j < cti.dimsExpr.Length; ++j)
							{
								if (cti.dimsExpr[j].symbol.type == SymbolTypes.Variable)
								{
									var tpName = (string)cti.dimsExpr[j].symbol.value;
									if (tpName != ":")
									{
										// With a one-dimensional constraint the name gets numel;
										// otherwise the j-th dimension name gets size(value, j).
										this.SetTypeParameterValue(context, fd, tpName, qType.max_dims == 1 ?
											CoreLibrary.numel(vals[i]) :
											CoreLibrary.size(vals[i], j));
									}
								}
							}
			            }
		            }
				}
            }

			var unresolvedParameters = 
				from arg in fd.typeArgs
				where ! context.ContainsKey(arg.name)
				select arg.name;

			var unresolvedParameterList = unresolvedParameters.ToList();

			if (unresolvedParameterList.Count > 0)
			{
				throw new RuntimeError("Function '{0}': the following type parameters could not be deduced from the context: '{1}'.", fd.name, String.Join("', '", unresolvedParameterList));
			}
        }

        /// <summary>
        /// Binds a type parameter and rejects a second deduction that disagrees with the first. Two
        /// types must match at least as well as Comply, and other values must be equal. Two
        /// parameters both typed T, called with a scalar and a string, therefore fail on the
        /// second.
        /// </summary>
        private void SetTypeParameterValue(Context context, FunctionDescriptor fd, string name, QValue newValue)
        {
			QValue existingValue;
			var hash = name.GetHashCode();
			if (context.TryGetValueByHash(hash, name, out existingValue))
			{
				if (existingValue.type == QValue.Types.QVT_TYPEINFO &&
					newValue.type == QValue.Types.QVT_TYPEINFO &&
					((QTypeInfo)existingValue.value).SpecificationMatches((QTypeInfo)newValue.value) > TypeComparisonResult.Comply ||		
					(existingValue.type != QValue.Types.QVT_TYPEINFO || newValue.type != QValue.Types.QVT_TYPEINFO) && !existingValue.Equals(newValue))
				{
					throw new RuntimeError(program, LineNumber, "Function '{0}': inconsistency in type parameter '{1}' value deduction (value could be either {2} or {3})!", name, fd.name, existingValue.ToString(), newValue.ToString());
				}
			}
			context.SetValueByHash(hash, name, newValue);
		}

        /// <summary>
        /// Replaces serial_do while kernel debugging. Kernels not marked RunInterpreted, or flagged
        /// RunOnHost or Native, go straight to the engine. Interpreted kernels are emulated by the
        /// interpreter of their declaring module, using the descriptor of the latest declaration
        /// when one was recorded. The kernel is the last argument.
        /// </summary>
        [Function]
        public QValue DebugSerialDo(params QValue[] args)
        {
            var kernelArg = args.Last();
            var lambda = kernelArg.value as QLambdaExpression;
            if (lambda == null || lambda.functionDescriptor == null || lambda.functionDescriptor.functionType != FunctionTypes.KernelFunction)
                throw new InvalidOperationException("(parallel_do) Kernel function expected! Check if the corresponding function / lambda expression is declared with the __kernel__ attribute!");

            var fd = lambda.functionDescriptor;

            // Not interpreted, i.e. non-debuggable = direct pass-through
            if ((fd.debuggingFlags & FunctionDebuggingFlags.RunInterpreted) == 0 || (fd.flags & (FunctionFlags.RunOnHost | FunctionFlags.Native)) > 0)
                return this.computationEngine.SerialDo(args);

            ModuleInfo moduleInfo;
            // If the declaring module is not in loadedModules, the call falls back to the engine's
            // ParallelDo.
            if (!Contexts.loadedModules.TryGetValue(fd.declaring_module, out moduleInfo))
                return this.computationEngine.ParallelDo(args);

            KernelDebugInfo kdi;
            if (Contexts.GetKernelDebugInfo(fd, out kdi))
            {
                var kernelArgs = new QValue[args.Length];
                Array.Copy(args, kernelArgs, args.Length - 1);
                kernelArgs[args.Length - 1] = new QLambdaExpression(kdi.debugFunctionDescriptor, null, kdi.debugClosureVars);

                return moduleInfo.interpreter.ParallelDoInterpreter.EmulateParallelDo(kdi.debugFunctionDescriptor, true, args);
            }

            return moduleInfo.interpreter.ParallelDoInterpreter.EmulateParallelDo(fd, true, args);
        }
        
        /// <summary>
        /// Replaces parallel_do while kernel debugging; it follows the same routing as
        /// DebugSerialDo but emulates in parallel mode and passes every kernel without
        /// RunInterpreted to the engine.
        /// </summary>
        [Function]
        public QValue DebugParallelDo(params QValue[] args)
        {
            var kernelArg = args[args.Length - 1];
            var lambda = kernelArg.value as QLambdaExpression;
            if (lambda == null || lambda.functionDescriptor == null || lambda.functionDescriptor.functionType != FunctionTypes.KernelFunction)
                throw new InvalidOperationException("(parallel_do) Kernel function expected! Check if the corresponding function / lambda expression is declared with the __kernel__ attribute!");

            var fd = lambda.functionDescriptor;

            // Not interpreted, i.e. non-debuggable = direct pass-through
            if ((fd.debuggingFlags & FunctionDebuggingFlags.RunInterpreted) == 0)
                return this.computationEngine.ParallelDo(args);

            ModuleInfo moduleInfo;
            if (!Contexts.loadedModules.TryGetValue(fd.declaring_module, out moduleInfo))
                return this.computationEngine.ParallelDo(args);

            KernelDebugInfo kdi;
            if (Contexts.GetKernelDebugInfo(fd, out kdi))
            {
                var kernelArgs = new QValue[args.Length];
                Array.Copy(args, kernelArgs, args.Length - 1);
                kernelArgs[args.Length - 1] = new QLambdaExpression(kdi.debugFunctionDescriptor, null, kdi.debugClosureVars);

                return moduleInfo.interpreter.ParallelDoInterpreter.EmulateParallelDo(kdi.debugFunctionDescriptor, false, args);
            }

            return moduleInfo.interpreter.ParallelDoInterpreter.EmulateParallelDo(fd, false, args);
        }

        QValue DebugSharedZeros(params QValue[] args)
        {
            return this.DebugShared(args);
        }

        /// <summary>
        /// Valid only while the emulator has installed SharedMemoryHandler; the handler pushes the
        /// allocated value, which is popped and returned.
        /// </summary>
        QValue DebugShared(params QValue[] args)
        {
            if (SharedMemoryHandler == null)
                throw new InvalidOperationException("(shared) This function can only be called from within __kernel__ or __device__ functions!");

            SharedMemoryHandler(args);

            return this.stack.Pop();
        }

        /// <summary>
        /// Sets or clears the breakpoint flag on one instruction, then recomputes RunInterpreted
        /// for each function of that module bound in any context (descriptors with ip &gt; 0). A
        /// function is interpreted when its body, nested functions included, has a breakpoint, or
        /// calls by name a function already marked RunInterpreted. Always returns true.
        /// </summary>
        public static bool SetBreakpoint(CompiledProgram prg, int index, bool value)
        {
            if (value)
                prg.instructions[index].flags |= DebuggingFlags.Breakpoint;
            else
                prg.instructions[index].flags &= ~DebuggingFlags.Breakpoint;

            var fds = new HashSet<FunctionDescriptor>();
            foreach (var ctx in Contexts)
            {
                foreach (var ident in ctx)
                {
                    var val = ctx[ident];
                    if (val.type != QValue.Types.QVT_LAMBDAEXPRESSION || val.value == null)
                        continue;

                    var fd = ((QLambdaExpression)val.value).functionDescriptor;
                    if (fd.declaring_module != prg.module_name || fd.ip <= 0)
                        continue;

                    fds.Add(fd);
                }
            }

            foreach (var fd in fds)
            {
                bool localBreakpoint = false;
                bool saCallBreakpoint = false;
                foreach (var ins in LocalWalker(prg, fd, skipSubfunctions: false))
                {
                    if ((ins.flags & DebuggingFlags.Breakpoint) > 0)
                    {
                        localBreakpoint = true;
                    }

                    if (ins.type == InstructionTypes.II_EXPRESSION)
                    {
                        var pfe = (PostFixExpression) ins.data;
                        foreach (var sym in pfe.symbols)
                        {
                            // Check for user-declared functions from a subfunction which has breakpoints set
                            if (sym.type == SymbolTypes.Function)
                            {
                                var name = (string) sym.value;
                                var hash = FastLookup.CalcHash(name);
                                QValue val;

                                // The called name is resolved through every context; the first
                                // binding found decides.
                                foreach (var ctx in Contexts.ToArray())
                                {
                                    if (ctx.TryGetValueByHash(hash, name, out val))
                                    {
                                        var le = val.value as QLambdaExpression;
                                        if (le != null && (le.functionDescriptor.debuggingFlags &
                                                           FunctionDebuggingFlags.RunInterpreted) > 0)
                                        {
                                            saCallBreakpoint = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (localBreakpoint || saCallBreakpoint)
                        break;
                }

                if (localBreakpoint || saCallBreakpoint)
                {
                    fd.debuggingFlags |= FunctionDebuggingFlags.RunInterpreted;
                }
                else
                {
                    fd.debuggingFlags &= ~FunctionDebuggingFlags.RunInterpreted;
                }
            }

			return true;
        }

        /// <summary>
        /// Second context from the top of the stack. ImportModule arranges for this to be the
        /// imported module's context while a managed library is loaded, and the import callbacks
        /// write into it.
        /// </summary>
        public static Context ModuleImportContext
        {
            get
            {
                return Contexts.ElementAt(1);
            }
        }

        /// <summary>
        /// Fills the global context again and pushes it once more on top of the stack.
        /// </summary>
        public void PushGlobalContext()
        {
            InitializeGlobalContext(this.globalContext, this.typeEnvironment, this.computationEngine);
            Contexts.Push(this.globalContext);
        }

        #region IModuleImportInterface interface

        /// <summary>
        /// Registers an imported function. A plain, non-overloaded one is bound as an external
        /// function in ModuleImportContext. If that name already holds a type there, the function
        /// is added to the reduction engine as an overload; any other non-external binding is an
        /// error. Overloaded, variadic and reorder-schedulable functions always go to the reduction
        /// engine.
        /// </summary>
        void IModuleImportInterface.OnFunctionImport(string name, TypedMethodInfo methodInfo, string moduleFileName, bool isOverloaded)
        {
            var currentContext = DirectInterpreter.ModuleImportContext;
            var lambda = methodInfo.BuildLambdaExpression();
            
            if (!isOverloaded && (methodInfo.flags & (TypedMethodFlags.VariadicArguments | TypedMethodFlags.SupportsReorderedScheduling)) == 0)
            {
                QValue globalVal;
				// An existing external function of the same name is overwritten by the else
				// branch.
				if (currentContext.TryGetValue(methodInfo.name, out globalVal) && globalVal.type != QValue.Types.QVT_EXTERNAL_FUNCTION)
				{
					if (globalVal.type == QValue.Types.QVT_TYPEINFO)
					{
						this.computationEngine.RuntimeReductionEngine.AddFunction(name, methodInfo, lambda);
					}
					else
					{
						throw new RuntimeError("Import of module '{0}' overrides the definition of {1}!", Path.GetFileName(moduleFileName), name);
					}
				}
                else
                {
                    currentContext[name] = new QValue(QValue.Types.QVT_EXTERNAL_FUNCTION, lambda);
                }
            }
            else
            {
                this.computationEngine.RuntimeReductionEngine.AddFunction(name, methodInfo, lambda);
            }
        }

        /// <summary>
        /// The imported value is stored in the module context and gains a reference for it.
        /// </summary>
        void IModuleImportInterface.OnVariableImport(string name, QValue value, QTypeInfo type)
        {
            var currentContext = DirectInterpreter.ModuleImportContext;
            currentContext[name] = value;
            CoreLibrary.Addref(value);
        }

        /// <summary>
        /// Finalizes the imported class with no type arguments and registers its .NET container
        /// type with QObject, so instances map to the interpreter type.
        /// </summary>
        void IModuleImportInterface.OnClassImport(TypedObjectInfo typedObjectInfo)
        {
            // The derived class might overload/shadow the base class with additional members
            typedObjectInfo.Finalize(typedObjectInfo.containerType, typedObjectInfo.rawType, new QTypeInfo[0], this.typeEnvironment);

            QObject.RegisterType(typedObjectInfo.containerType, typedObjectInfo.GetInstanceType());
        }

        /// <summary>
        /// Parses the name through TypeResolver and the shared type cache; a null result means the
        /// type is unknown.
        /// </summary>
        bool IModuleImportInterface.FindType(string typeName, out QTypeInfo typeInfo)
        {
            // parse type name and return type info
            typeInfo = QTypeInfo.Parse(typeName, TypeResolver, Contexts.typeCache, false, false);

            return typeInfo != null;
        }

        /// <summary>
        /// Lets import code reach this interpreter; every other requested type gets its default
        /// value.
        /// </summary>
        T IModuleImportInterface.QueryObject<T>()
        {
            if (typeof(T) == typeof(DirectInterpreter))
                return (T) (object) this;

            return default(T);
        }

        /// <summary>
        /// Begin, end, method and field notifications need no action here.
        /// </summary>
        void IModuleImportInterface.OnBeginModule(Type type) { }
        void IModuleImportInterface.OnEndModule() { }
        
        void IModuleImportInterface.OnMethodImport(TypedObjectInfo objectInfo, TypedMethodInfo methodInfo, MethodInfo dotNetMethod) { }
        void IModuleImportInterface.OnFieldImport(TypedObjectInfo objectInfo, TypedFieldInfo fieldInfo, MemberInfo dotNetField) { }

        #endregion
        #region IDisposable Interface

        /// <summary>
        /// Safe to call more than once. With a private engine, it resets everything including
        /// module unloading, disposes the engine, and empties and releases the shared context
        /// stack. An interpreter sharing the engine only drops its own references. The global
        /// context is cleared in both cases.
        /// </summary>
        public void Dispose()
        {
            if (isDisposed)
                return;

            isDisposed = true;

            if (this.hasPrivateEngine)
            {
                this.Reset(ResetModes.ResetAll);
            }

            if (this.computationEngine != null)
            {
                if (this.hasPrivateEngine)
                {
                    this.computationEngine.Dispose();
                }
                this.computationEngine = null;
            }
    
            if (this.hasPrivateEngine && Contexts != null)
            {
                Contexts.Clear();
                ((IRefCountable)Contexts).Release();
            }

            if (globalContext != null)
            {
                globalContext.Clear();
                globalContext = null;
            }

            Computations.CoreUtils.DisposeObj(ref this.resourceMonitor);

            functionCache = null;
			lambdaExpressionCache = null;
            lazyExpressionCache = null;
            typeEnvironment = null;

            program = null;
            this.Profiler = null;
            this.ParallelDoInterpreter = null;
        }

        public bool IsDisposed
        {
            get { return isDisposed; }
        }

        #endregion

        /// <summary>
        /// Created by the constructor and set to null by Dispose.
        /// </summary>
        public ParallelDoInterpreter ParallelDoInterpreter { get; private set; }
    }
}
