/*
 * Runs the second compilation phase of a module and the steps after it. PhaseII either reloads a
 * saved binary that is at least as new as the source, or walks the instruction list with
 * PhaseII_CompileRange, which optimizes expressions and checks conditions, switches, keywords and
 * try blocks, and then saves a new binary. Next it runs the third phase when no errors were
 * recorded, prunes overload entries in modules that are not top level, closes the kernel function
 * compilers and records symbol definitions and reductions. ApplyFunctionPostProcessingTransforms
 * runs an ordered list of transforms over global or function code. SetupKernelFunctionGenerators
 * chooses the kernel back ends from the target and back-end settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.FunctionTransforms;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using IO = System.IO;
using System.Diagnostics;
using Quasar.Runtime;
using Quasar.Compiler.Backends.LLVM;
using Quasar.Compiler.Backends.CUDA;
using static Quasar.RuntimeSystem;
using Quasar.Tools;
using Quasar.Profiler;
using System.Runtime.CompilerServices;
using Quasar.Compiler.Interactivity;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Backends.VivadoHLS;

namespace Quasar.Compiler
{
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        /// <summary>
        /// Runs each transform's PostProcess over the current local context's code: the whole
        /// instruction list when the context is global, otherwise the function body. With no list
        /// given, it uses the phase II list during compilation-and-optimization and the phase III
        /// list in any other phase. The result is the changed flag of the last transform run, so an
        /// empty list returns false. A function that is a nop returns false before any analysis or
        /// transform.
        /// </summary>
        public bool ApplyFunctionPostProcessingTransforms(List<FunctionTransformBase> functionTransforms = null)
        {
            bool compilation_success = false; 
            functionTransforms = functionTransforms ?? (CompilationPhase == CompilationPhases.CompilationAndOptimization ?
                    functionTransforms_PhaseII : functionTransforms_PhaseIII);
            // Pending errors are raised before any transform starts, so transforms never run on
            // state that has already failed.
            ThrowErrors(); // throw any pending exceptions

            bool isGlobalContext = LocalContext.IsGlobalContext; 

            var codeBlock = new CodeBlock(isGlobalContext ? instructions.All : ((InstructionNodes.Function)LocalContext.First).Body);
            
            FunctionTransformData data;
            // ToDictionary throws if two context values share a name. The line range runs from the
            // first node's start to the last node's end. Only non-global contexts in
            // compilation-and-optimization log to TransformLogger; every other case gets a
            // DummyTransformLogger.
            data  = new FunctionTransformData(LocalContext.First, isGlobalContext, LocalContext.Values.ToDictionary(f => f.name)) {
                    sourceFileName = program.source_filename,
                    moduleName = program.module_name,
                    compiler = this,
                    context = LocalContext,
                    parentContext = ParentContext,
                    globalContext = globalContext,
                    codeBlock = codeBlock,
                    lineNumber = new LineNumberRange(LocalContext.First.LineNumber.start, LocalContext.Last.LineNumber.end),
                    log = !isGlobalContext && CompilationPhase == CompilationPhases.CompilationAndOptimization ? 
                                TransformLogger : new DummyTransformLogger()
            };
            if (!isGlobalContext)
            {
                // assign local variables to the function
                var func = (InstructionNodes.Function)LocalContext.First;
                // The function receives the variable dictionary before analysis and transforms, so
                // they see the current locals.
                func.localVariables = data.localVariables;
                if (func.IsNop()) return false;
            }
            // Control flow analysis runs once before the transforms. The function variant also
            // receives the function node.
            if (isGlobalContext)
                ControlFlowAnalyzer.Analyze(codeBlock);
            else
                ControlFlowAnalyzer.Analyze(codeBlock, (InstructionNodes.Function)LocalContext.First);
            
            try
            {
                // loggingStack stops a second BeginFunction when this method is re-entered for the
                // function already on top. The finally block pops only when the top is this
                // function.
                if (data.function != null && (loggingStack.Count == 0 || loggingStack.Peek() != data.function))
                {
                    data.log.BeginFunction(
                        data.function.Name,
                        data.function.descriptor.contextName,
                        data.function.MetaDescription,
                        data.function.MetaReference,
                        data.function.Content.LineNumberRange);
                    loggingStack.Push(data.function);
                }
                // Once stream transforms have been applied, an extra "Code intelligence" pass is
                // logged with the function content, so the log holds the code as it was before
                // post-processing.
                if (data.function != null && streamTransformsApplied != null &&
                    streamTransformsApplied.Any())
                {
                    data.log.BeginPass("Code intelligence", "Generic code enhancements and preprocessing for subsequent optimization", PlatformTargets.Default);
                    // PushRange narrows the code block to the function content for logging.
                    // PopRange restores the full block for the transforms that follow.
                    data.codeBlock.PushRange(data.function.Content);
                    data.log.EndPass(true, data.codeBlock);
                    data.codeBlock.PopRange();
                }
                // Transforms run in list order, and each sees the code as the previous one left
                // it.
                foreach (FunctionTransformBase transform in functionTransforms)
                {
                    bool changed = false;
                    try
                    {
                        data.log.BeginPass(transform.Name, transform.Description, PlatformTargets.Default);
                        changed = transform.PostProcess(data);
                    }
                    catch (Exception)
                    {
                        // A throwing transform is counted as changed, so the finally block logs
                        // the current code before the exception propagates.
                        changed = true;
                        throw;
                    }
                    finally
                    {
                        if (data.function != null)
                        {
                            data.codeBlock.PushRange(data.function.Content);
                            data.log.EndPass(changed, changed ? data.codeBlock : null);
                            data.codeBlock.PopRange();
                        }
                        // This is assigned again for every transform, so only the last transform's
                        // flag reaches the return value.
                        compilation_success = changed;
                    }
                }
                // Transforms can add or remove context variables, so the function's variable
                // dictionary is rebuilt from the context afterwards.
                if (!isGlobalContext) // update variable list of lambda functions
                {
                    var func = (InstructionNodes.Function)data.context.First;
                    func.localVariables = data.context.Values.ToDictionary(f => f.name);
                   
                    // In kernel compilation, device and host functions whose body carries a
                    // tuning_param code attribute get a performance hint that points to the
                    // kernel/function optimizer.
                    if (CompilationPhase == CompilationPhases.KernelCompilation)
                    {
                        if (func.descriptor.functionType == FunctionTypes.DeviceFunction ||
                            func.descriptor.functionType == FunctionTypes.HostFunction)
                        {
                            data.codeBlock.PushRange(data.function.Body);
                            if (data.codeBlock.EnumCodeAttributes().Any(codeAttr => codeAttr.name == "tuning_param"))
                                ShowPerformanceHint(data.lineNumber, null, PerformanceHints.IterativeOptimization,
                                    "This function can be further optimized using the kernel/function optimizer. [link:kernelopt]");
                            data.codeBlock.PopRange();
                        }
                    }
                }
            }
            finally
            {
                // Runs whether or not a transform threw. Afterwards ThrowErrors raises the errors
                // recorded during the transforms.
                data.log?.EndFunction();

                if (loggingStack.Count > 0 && loggingStack.Peek() == data.function)
                    loggingStack.Pop();
                data.compiler.ThrowErrors();
            }
            return compilation_success;
        }

        /// <summary>
        /// Reads and replaces only the phase II transform list. The phase III list is not reachable
        /// through this property.
        /// </summary>
        public List<FunctionTransformBase> FunctionTransforms
        {
            get { return functionTransforms_PhaseII; }
            set { functionTransforms_PhaseII = value; }
        }


        #region Unsure Function Call (of generic functions)

        /// <summary>
        /// Saves the current count of unsure calls as a mark, and PopUnsureFunctionCallStack
        /// truncates back to it, so calls must pair in stack order. Example: with 3 calls, push
        /// stores 3; after two more are added the count is 5, and pop removes those last two.
        /// </summary>
        public void PushUnsureFunctionCallStack()
        {
            unsureFunctionCallStack.Push(unsureFunctionCalls.Count);
        }

        public void PopUnsureFunctionCallStack()
        {
            var index = unsureFunctionCallStack.Pop();
            // Removes from the end until the count matches the saved mark. Entries added before
            // the matching push are kept.
            while (unsureFunctionCalls.Count > index)
            {
                unsureFunctionCalls.RemoveAt(unsureFunctionCalls.Count - 1);
            }
        }

        #endregion

        /// <summary>
        /// Builds kernel function generators from the platform target and back-end settings, wraps
        /// each in a KernelFunctionCompiler and attaches function resolution and information
        /// callbacks. A Default target is first replaced from the computation preference, and
        /// generators are then chosen by preference. An explicit target selects generators by its
        /// flags.
        /// </summary>
        private void SetupKernelFunctionGenerators()
        {
            
            var tmp_kernelGenerators = new List<IKernelFunctionGenerator>();

            if (settings.PlatformTarget == PlatformTargets.Default)
            {
                switch (settings.computationPreference)
                {
                    // Example: the GPU preference sets the target to CPU|NVidia_CUDA, so CPU code
                    // is generated alongside CUDA.
                    case ComputationPreference.CPU: settings.PlatformTarget = PlatformTargets.CPU; break;
                    case ComputationPreference.GPU: settings.PlatformTarget = PlatformTargets.CPU | PlatformTargets.NVidia_CUDA; break;
                    case ComputationPreference.GenericCPU_CUDA_OpenCL: settings.PlatformTarget = PlatformTargets.CPU | PlatformTargets.OpenCL; break;
                }

                /* default configuration all enabled targets */
                if (settings.computationPreference == ComputationPreference.GPU)
                {
                    if (settings.CUDABackEnd == CUDABackEndCompiler.NVidiaC ||
                        settings.CUDABackEnd == CUDABackEndCompiler.NVidiaRTC)
                    {
                        tmp_kernelGenerators.Add(new CuKernelFunctionGen(program, settings, PlatformTargets.NVidia_CUDA, stdOut));
                    }
                }
                // Together with the LLVM check further down, this adds exactly one CPU generator
                // in the Default branch: CuKernelFunctionGen for non-LLVM back ends,
                // LLVMKernelFunctionGen for LLVM.
                if (settings.CPUBackEnd != CPUBackEndCompiler.LLVM)
                {
                    tmp_kernelGenerators.Add(new CuKernelFunctionGen(program, settings, PlatformTargets.CPU, stdOut));
                }
                if (settings.computationPreference == ComputationPreference.GenericCPU_CUDA_OpenCL &&
                   settings.OpenCLBackEnd == OpenCLBackEndCompiler.OpenCLDriver)
                {
                    tmp_kernelGenerators.Add(new LLVMKernelFunctionGen(program, settings, LLVMTarget.Generic_OpenCL, stdOut));
                }
                if (settings.computationPreference == ComputationPreference.GPU &&
                   settings.CUDABackEnd == CUDABackEndCompiler.LLVM)
                {
                    tmp_kernelGenerators.Add(new LLVMKernelFunctionGen(program, settings, LLVMTarget.NVidia_CUDA, stdOut));
                }
                if (settings.computationPreference == ComputationPreference.GenericCPU_CUDA_OpenCL &&
                    settings.OpenCLBackEnd == OpenCLBackEndCompiler.LLVM)
                {
                    tmp_kernelGenerators.Add(new LLVMKernelFunctionGen(program, settings, LLVMTarget.NVidia_OpenCL, stdOut));
                }
                if ( settings.CPUBackEnd == CPUBackEndCompiler.LLVM)
                {
                    tmp_kernelGenerators.Add(new LLVMKernelFunctionGen(program, settings, LLVMTarget.CPU, stdOut));
                }
            }
            else
            {
                // With an explicit target, each flag paired with its back-end setting adds one
                // generator, and several flags can be active at once.
                if (settings.PlatformTarget.HasFlag(PlatformTargets.NVidia_CUDA) &&
                    (settings.CUDABackEnd == CUDABackEndCompiler.NVidiaC || settings.CUDABackEnd == CUDABackEndCompiler.NVidiaRTC))
                {
                    tmp_kernelGenerators.Add(new CuKernelFunctionGen(program, settings, PlatformTargets.NVidia_CUDA, stdOut));
                }
                if (settings.PlatformTarget.HasFlag(PlatformTargets.CPU) && settings.CPUBackEnd != CPUBackEndCompiler.LLVM)
                {
                    tmp_kernelGenerators.Add(new CuKernelFunctionGen(program, settings, PlatformTargets.CPU, stdOut));
                }
                // && binds tighter than ||, so the generic OpenCL generator is added when any
                // OpenCL bit is set with the driver back end, or when the OpenCL bits equal
                // Generic_OpenCL with any back end. Example: Generic_OpenCL with the LLVM back end
                // still adds it.
                if ((settings.PlatformTarget & PlatformTargets.OpenCL) != 0 &&
                       settings.OpenCLBackEnd == OpenCLBackEndCompiler.OpenCLDriver ||
                       (settings.PlatformTarget & PlatformTargets.OpenCL) == PlatformTargets.Generic_OpenCL)
                {
                    tmp_kernelGenerators.Add(new LLVMKernelFunctionGen(program, settings, LLVMTarget.Generic_OpenCL, stdOut));
                }
                if (settings.PlatformTarget.HasFlag(PlatformTargets.NVidia_CUDA) && settings.CUDABackEnd == CUDABackEndCompiler.LLVM)
                {
                    tmp_kernelGenerators.Add(new LLVMKernelFunctionGen(program, settings, LLVMTarget.NVidia_CUDA, stdOut));
                }
                if (settings.PlatformTarget.HasFlag(PlatformTargets.NVidia_OpenCL) && settings.OpenCLBackEnd == OpenCLBackEndCompiler.LLVM)
                {
                    tmp_kernelGenerators.Add(new LLVMKernelFunctionGen(program, settings, LLVMTarget.NVidia_OpenCL, stdOut));
                }
                if (settings.PlatformTarget.HasFlag(PlatformTargets.CPU) &&
                    ( settings.CPUBackEnd == CPUBackEndCompiler.LLVM))
                {
                    tmp_kernelGenerators.Add(new LLVMKernelFunctionGen(program, settings, LLVMTarget.CPU, stdOut));
                }
                // The FPGA HLS generator comes only from an explicit target flag; the Default
                // branch adds none.
                if (settings.PlatformTarget.HasFlag(PlatformTargets.Xilinx_FPGA_HLS))
                {
                    tmp_kernelGenerators.Add(new VivadoHLSKernelFunctionGen(program, settings, PlatformTargets.Xilinx_FPGA_HLS, stdOut));
                }
            }
            // Compilers are created in generator order, and all of them share this compiler's
            // lambda resolver.
            kernelFunctionCompilers = tmp_kernelGenerators.Select(gen =>
                    new KernelFunctionCompiler(gen, LambdaExpressionResolver, this)).ToArray();
            {
                foreach (var gen in tmp_kernelGenerators)
                {
                    // Copied into a local so each resolver closure filters by its own generator's
                    // flags.
                    var genPlatformFlags = gen.PlatformTarget;
                    // Maps a function name to a descriptor. It takes the first "impl" instance
                    // whose platform targets contain all of the generator's flags, and otherwise
                    // the generic descriptor. Names that are unknown or not functions give null.
                    // Example: generator flags CUDA match an instance targeting CPU|CUDA, but not
                    // one targeting CPU only.
                    gen.FunctionResolver += (functionName) =>
                    {
                        VariableInfo varInfo;
                        if (LocateVariable(functionName, out varInfo))
                        {
                            var fd = varInfo.type.value as FunctionDescriptor;
                            if (fd != null)
                            {
                                var instances = fd.GetMetaData<InstructionNodes.Function[]>("impl");
                                var func = instances?.FirstOrDefault(f => (f.descriptor.platformTargets & genPlatformFlags) == genPlatformFlags);
                                var retDesc = func?.descriptor ?? fd;
                                return retDesc;
                            }
                        }
                        return null;
                    };
                    gen.ShowInformation += ShowInformation;
                }
            }
        }

        #region QRT

        /// <summary>
        /// LocalContext is the top of the context stack. ParentContext is its second element, so it
        /// needs at least two contexts.
        /// </summary>
        public Context LocalContext => contexts.LocalContext;
        public Context ParentContext => contexts.ElementAt(1);

        /// <summary>
        /// Gives the first context, in stack enumeration order, that is global and has a function
        /// descriptor, or null if none does.
        /// </summary>
        public Context ModuleContext => contexts.FirstOrDefault(ctx => ctx.fd != null && ctx.IsGlobalContext);

        public ContextStack Contexts => contexts;

        /// <summary>
        /// Finds a variable and returns its type: a QTypeInfo value directly, a function
        /// descriptor's typeInfo, otherwise Unspecified. isLocal is true when the defining context
        /// is not global, and also for unknown names. With IgnoreCase, a found name holding neither
        /// a type nor a function throws. An unknown name is instead passed to stack.Evaluate as a
        /// variable reference before Unspecified is returned.
        /// </summary>
        public QTypeInfo TypeResolver(string varName, TypeResolverFlags flags, out bool isLocal)
        {
            var ignore_case = flags.HasFlag(TypeResolverFlags.IgnoreCase);
            VariableInfo varInfo;
            if (LocateVariable(varName, out varInfo))
            {
                var ret = varInfo.type.value as QTypeInfo;
                isLocal = !varInfo.definingContext.IsGlobalContext;
                if (ret == null)
                {
                    var fd = varInfo.type.value as FunctionDescriptor;
                    if (fd != null)
                        return fd.typeInfo;
                    if (ignore_case)
                       throw new GenericCompilerException("Type `{0}` is not a valid type!", varName);
                    return QTypeInfo.Unspecified;
                }
                return ret;
            }
            if (ignore_case)
                stack.Evaluate(new QValue(QValue.Types.QVT_VARIABLE_REF, varName), ignore_case, true);
            isLocal = true;
            return QTypeInfo.Unspecified;
        }

        QTypeInfo ITypeInferenceCallback.CreateAnonymousInstanceType()
        {
            // The name is the module name, "$anonymous" and the counter. Example: module "m" with
            // counter 2 gives "m$anonymous2" and leaves the counter at 3.
            var anonymousObjName = program.module_name + "$anonymous" + (anonymousObjectCounter++);
            var anonymousObj = new TypedObjectInfo(program.module_name, anonymousObjName);
            {
                VariableInfo objectType;
                // The built-in `object` type must be resolvable here, because its type info is
                // dereferenced without a check.
                // The built-in `object` type of the type system has no class definition to inherit.
                if (LocateVariable("object", out objectType) && objectType.TypeInfo.typedObjectDef != null)
                    anonymousObj.InheritFrom(objectType.TypeInfo.typedObjectDef);
                // The new type is flagged untyped, listed in program.anonymousTypes and added to
                // the global context under its generated name.
                anonymousObj.flags = TypedObjectInfo.TypedObjectFlags.UntypedObject;
                program.anonymousTypes.Add(anonymousObj.GetInstanceType());
                AddToGlobalContext(anonymousObjName, anonymousObj);
            }
            return anonymousObj.GetInstanceType();
        }
     
        #endregion

        #region Lambda Function Resolver

        /// <summary>
        /// Returns the descriptor recorded for a lambda symbol. TryGetValue leaves it null when
        /// none is recorded. Every KernelFunctionCompiler uses this as its resolver.
        /// </summary>
        private FunctionDescriptor LambdaExpressionResolver(Symbol symbol)
        {
            FunctionDescriptor desc;
            lambdaFunctionDescriptors.TryGetValue(symbol, out desc);
            return desc;
        }

        #endregion

        #region Phase II: Compilation

        /// <summary>
        /// Initializes the phase, then either loads a fresh binary or compiles and saves one. It
        /// then runs phase III if error-free and finishes with overload pruning, closing the kernel
        /// compilers, checking unsure calls, removing nops and storing the symbol results.
        /// </summary>
        private void PhaseII()
        {

            InitializePhaseTwo();

            string qls_path;
            bool loadedFromBinary = false;
            // A binary is reused only when it exists and was written no earlier than the source.
            // An empty source filename prevents reuse.
            if (settings.EnableQBinGeneration)
            {
                qls_path = program.GetFileName(CompiledProgram.FileTypes.QuasarBinary);
                if (qls_path != null && !string.IsNullOrEmpty(program.source_filename) &&
                    System.IO.File.Exists(qls_path) && System.IO.File.GetLastWriteTimeUtc(qls_path) >= System.IO.File.GetLastWriteTimeUtc(program.source_filename))
                {
                    var pool = program.pool;
                    var tmpProgram = program;
                    // The loaded program replaces the current one in the pool. Its kernel
                    // functions are copied to the old object, so code still holding that object
                    // sees them.
                    program = CompiledProgram.Load(qls_path, pool);
                    // the binary holds no folder: keep the module's, which names its own files (its .qbin for a remote run)
                    program.module_path = tmpProgram.module_path;
                    tmpProgram.kernelFunctions = program.kernelFunctions;
                    pool[program.module_name] = program;
                    // Instructions are rebuilt from the stored array, and the local context bounds
                    // are reset to the new list.
                    instructions = InstructionList.FromInstructionArray(program.instructions, program.module_name, this, 0);
                    {
                        LocalContext.First = instructions.First;
                        LocalContext.Body = instructions.First;
                        LocalContext.Last = instructions.Last;

                        foreach (InstructionNodes.Function func in instructions.OfType<InstructionNodes.Function>())
                        {
                            // Non-host functions that have any void-typed input argument are
                            // flagged GenericFunction.
                            if (func.descriptor.functionType != FunctionTypes.HostFunction &&
                                func.descriptor.inArgs.Any(arg => arg.type.typeSpec == QValue.Types.QVT_VOID))
                            {
                                func.descriptor.flags |=  Quasar.Computations.FunctionFlags.GenericFunction;
                            }
                        }
                        // need to add function descriptors of nested functions to local list
                        foreach (var func in instructions.All.LocalFunctions)
                        {
                            LocalContext[func.Name] = new VariableInfo(func.Name, new QValue(QValue.Types.QVT_FUNCTION,
                                func.descriptor), func, LocalContext);
                        }
                    }
                    // Every dependency of the loaded program is entered into the pool under its
                    // module name before the module definitions are imported.
                    foreach (var depProgram in program.Dependencies)
                        pool[depProgram.module_name] = (CompiledProgram)depProgram;
                    ImportModuleDefs(program, ModuleImportOptions.None);
                    // The global context gets a descriptor named GLOBAL_CONTEXT_NAME.
                    LocalContext.fd = new FunctionDescriptor {
                        name = GLOBAL_CONTEXT_NAME
                    };
                    loadedFromBinary = true;
                }
            }

            if (!loadedFromBinary)
            {
                // For a fresh compile the list is split into basic blocks, kernel functions and
                // dependencies are cleared, and the runtime module is imported, all before
                // compiling unless SkipPhaseII is set.
                instructions.ExtractBasicBlocks(this, globalBasicBlock);
                LocalContext.First = instructions.First;
                LocalContext.Body = instructions.First;
                LocalContext.Last = instructions.Last;
                program.kernelFunctions.Clear();
                program.ClearDependencies();

                ImportModule(RuntimeSystem.ModuleImportInfo, ModuleImportOptions.None);

                if (!settings.SkipPhaseII)
                    PhaseII_CompileRange(instructions.All);

                if (settings.EnableQBinGeneration)
                {
                    qls_path = program.GetFileName(CompiledProgram.FileTypes.QuasarBinary);
                    if (!string.IsNullOrEmpty(program.source_filename))
                    {
                        // Uses the same freshness rule as loading: the binary is saved only when
                        // missing or older than the source. Symbol definitions and reductions are
                        // captured first so the binary contains them.
                        if (!System.IO.File.Exists(qls_path) || System.IO.File.GetLastWriteTimeUtc(qls_path) < System.IO.File.GetLastWriteTimeUtc(program.source_filename))
                        {
                            program.symbolDefinitions = LocalContext.GetSymbolDefinitions();
                            program.reductions = LocalContext.GetReductions();
                            instructions.StoreInstructionArray(false, program);
                            program.Save(qls_path);
                        }
                    }
                }
            }

            // Any recorded error message, including one from phase II, skips phase III.
            if (!settings.SkipPhaseIIIandIV && !messages.Any(msg => msg.type == CompilerMessage.Types.Error))
            {
                PhaseIII_CompileRange(instructions.All);
            }

            // In a module that is not top level, an overloaded descriptor whose name and original
            // name are both functions in the local context has its original name removed. The
            // overload entry stays.
            if (GetFirstGlobalContext()?.fd?.declaring_module != null &&
                    !program.pool[GetFirstGlobalContext().fd.declaring_module].isTopLevel)
            {
                foreach (var desc in overloadData.Keys.OfType<FunctionDescriptor>())
                {
                    var data = overloadData[desc];
                    VariableInfo varInfoA, varInfoB;
                    if (data.numOverloads > 0 && LocalContext.TryGetValue(desc.name, out varInfoA))
                    {
                        if (varInfoA.type.type == QValue.Types.QVT_FUNCTION || varInfoA.type.type == QValue.Types.QVT_FUNCTION)
                        {
                            if (LocalContext.TryGetValue(data.originalName, out varInfoB))
                            {
                                if (varInfoB.type.type == QValue.Types.QVT_FUNCTION || varInfoB.type.type == QValue.Types.QVT_FUNCTION)
                                {
                                    LocalContext.Remove(data.originalName);
                                }
                            }
                        }
                    }
                }
            }
            // Every kernel function compiler is closed before unsure calls are checked and nops
            // are removed.
            foreach (var compiler in kernelFunctionCompilers)
            {
                compiler.Close();
            }
            CheckUnsureFunctions();
            instructions.EliminateNops();

            // Taken again after phase III and cleanup. These values replace the ones written into
            // the binary earlier.
            program.symbolDefinitions = LocalContext.GetSymbolDefinitions();
            program.reductions = LocalContext.GetReductions();

            if (settings.KeepOutputInMemory)
            {
                // Keeps the instruction list under the module name, replacing any earlier entry
                // for that module.
                moduleInstructions[program.module_name] = instructions;
            }
                
        }

        /// <summary>
        /// Sets the phase. The expression optimizer and core meta functions are created only on the
        /// first call; later calls reuse them and only reinitialize the optimizer.
        /// </summary>
        public void InitializePhaseTwo()
        {
            CompilationPhase = CompilationPhases.CompilationAndOptimization;

            expressionOptimizer = expressionOptimizer ??
                            new ExpressionOptimizer(settings.typeEnvironment, contexts.typeCache)
                                {verboseMode = showReductions};
            coreMetaFunctions = coreMetaFunctions ?? new CoreMetaFunctions(expressionOptimizer, contexts);

            ReinitExpressionOptimizer();
        }

        /// <summary>
        /// Walks the range node by node until End or a null node and dispatches on instruction
        /// type. Compiler and internal exceptions are recorded and handled when
        /// handleCompilerErrors is set. Otherwise the loop continues without recording them. Either
        /// way processing moves on to the next node, except for CompilationAbortedException, which
        /// propagates.
        /// </summary>
        public void PhaseII_CompileRange(InstructionRange range, bool handleCompilerErrors = true)
        {
            // next is updated only after processing, because processing can replace or move cur.
            InstructionNode next = range.First;
            for (InstructionNode cur = range.First; cur != range.End && cur != null; cur = next)
            {
                if (cur.IsNop())
                {
                    next = cur.Next;
                    continue;
                }

                SetCurrentInstruction(cur);
                try
                {
                    switch (cur.Type)
                    {
                        case InstructionTypes.II_EXPRESSION:
                            InstructionNodes.Expression exprInstr = (InstructionNodes.Expression)cur;
                            var expr = cur.Expr;
                            // A code attribute keeps its unoptimized expression. When
                            // ProcessCodeAttribute handles it, optimization and junk detection are
                            // skipped.
                            if (expr.IsCodeAttribute())
                            {
                                exprInstr.UnoptimizedExpr = exprInstr.Expr;
                                var attr = new Quasar.Compiler.CodeFactory.CodeAttribute(expr);
                                if (ProcessCodeAttribute(attr, ref cur)) break;
                            }
                            PerformReductionBasedExprOptimization(exprInstr, false);
                            JunkDetection(cur);
                            break;
                        case InstructionTypes.II_JUMP_FALSE:
                            InstructionNodes.JumpIfFalse jmpFalseInstr = (InstructionNodes.JumpIfFalse)cur;
                            CheckJumpConditionForCommonFallacies(jmpFalseInstr.Expr);
                            // The condition is optimized in condition mode and must then be scalar
                            // or void-typed. Any other type raises an error.
                            PerformReductionBasedExprOptimization(jmpFalseInstr, true, settings.SimplifyExpressions);
                            var tinfo = jmpFalseInstr.Expr.TypeInfo;
                            if (tinfo.typeSpec != QValue.Types.QVT_VOID && !Utils_II.IsScalar(tinfo))
                            {
                                LocalContext.RaiseError("if requires a scalar expression (got expression of type `{0}`)", tinfo.ToString());
                            }
                            break;
                        case InstructionTypes.II_JUMP_LOCAL:
                            break;
                        case InstructionTypes.II_SWITCH:
                            InstructionNodes.Switch switchInstr = (InstructionNodes.Switch)cur;
                            PerformReductionBasedExprOptimization(switchInstr, true);
                            JunkDetection(cur);

                            // When the switch is on an enum, each case label must be an identifier
                            // naming a member, and "_" is left as the default. Example: for an
                            // enum with members a and b, case b becomes b's enum value and case c
                            // raises an error.
                            var enumType = switchInstr.Expr.TypeInfo as EnumTypeInfo;
                            if (enumType != null)
                            {
                                foreach (InstructionNodes.Switch.Case caseInstr in switchInstr.cases)
                                {
                                    if (caseInstr.Value.type != SymbolTypes.Variable)
                                    {
                                        LocalContext.RaiseError("Enum type expected for case `{0}`", caseInstr.Value.ToString());
                                    }
                                    else if ((string)caseInstr.Value.value != "_") // do not change default values
                                    {
                                        var caseValue = (string)caseInstr.Value.value;
                                        if (!enumType.Contains(caseValue))
                                        {
                                            LocalContext.RaiseError(caseInstr.Value, "Enumeration `{0}` has no member with name `{1}`!", enumType.name, caseValue);
                                        }
                                        else
                                        {
                                            // replace Identifier with EnumerationEntry value
                                            caseInstr.Value = new Symbol(enumType.GetValue(caseValue));
                                        }
                                    }
                                }
                            }
                            break;
                        case InstructionTypes.II_KEYWORD:
                        {
                            var oldInstr = cur;
                            ProcessKeyword(ref cur);
                            // ProcessKeyword may replace cur. In that case stream transforms also
                            // run on the replaced node.
                            if (!ReferenceEquals(cur, oldInstr))
                            {
                                ApplyFunctionStreamTransforms(oldInstr);
                            }
                            break;
                        }
                        case InstructionTypes.II_TRY:
                            if (LocalContext.fd != null && LocalContext.fd.functionType != FunctionTypes.HostFunction)
                                LocalContext.RaiseError("try/catch blocks are not allowed within kernel/device functions!");
                            break;
                    }
                    ThrowErrors();
                    next = cur.Next;
                    // Reaching the end of the list triggers PostProcessFunction(false) before the
                    // stream transforms for this node.
                    if (next == null)
                        PostProcessFunction(false);
                    ApplyFunctionStreamTransforms(cur);
                    // Stream transforms can detach the node that was next, so next is then read
                    // again from cur.
                    if (next != null? next.List == null : false) // try to relocate node, dirty fix
                        next = cur.Next; 
                    continue;
                }
                catch (CompilerException ex)
                {
                    if (handleCompilerErrors)
                    {
                        // The error uses the exception's own line number and target symbol.
                        messages.Add(new CompilerMessage(program, ex.line_number, CompilerMessage.Types.Error, (int)ErrorTypes.CaughtException, ex.targetSymbol, ex.description));
                        HandleException(ex);
                    }
                    continue; // continue with next code
                }
                catch (CompilerMultipleErrorException ex)
                {
                    if (handleCompilerErrors)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (var msg in ex.errors)
                        {
                            sb.AppendLine(msg.ToString());
                        }
                        // All errors are joined into one message at the current instruction's
                        // line.
                        messages.Add(new CompilerMessage(program, LocalContext.currentInstruction.LineNumber, CompilerMessage.Types.Error, (int)ErrorTypes.CaughtException, sb.ToString()));
                        HandleException(ex);
                    }
                    continue;
                }
                catch (CompilationAbortedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (handleCompilerErrors)
                    {
                        HandleInternalException(ref ex);
                        HandleException(ex);
                    }
                    continue;
                }
                finally
                {
                    // At the start of each iteration next equals cur, so when an exception strikes
                    // before next is set, this moves past the failing node instead of processing
                    // it again.
                    if (next == cur)
                        next = cur.Next;
                }
            }
        }
        
        /// <summary>
        /// Warns when an if condition contains an atomic operator or an increment, since these
        /// change their left-hand side. It enumerates every subexpression of the condition.
        /// </summary>
        private void CheckJumpConditionForCommonFallacies(ExpressionTreeNode expr)
        {
            // check for atomic stuff inside expression
            foreach (ExpressionTreeNode subExpr in expr)
            {
                if (subExpr.symbol.type == SymbolTypes.Operator)
                {
                    var op = (OperatorTypes)subExpr.symbol.value;
                    if (Utils_II.IsAtomicOperator(op) || op == OperatorTypes.OP_INCREMENT)
                    {
                        ShowWarning(linenumber, true, WarningTypes.PossibleTypo, "If-statement expression contains an atomic operation which changes the LHS `{0}`. {1}.",
                            subExpr.children[0].ToString(), (op != OperatorTypes.OP_NOTEQUAL) ? "Check for a possible typo" : "Matlab's `~=` is `!=` in Quasar");
                    }
                }
            }
        }

        #endregion
    }
}
