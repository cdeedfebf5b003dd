using System;
using System.Linq;

using Quasar.TypeSystem;
using Quasar.Computations;

using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Compiler.CodeFactory;

namespace Quasar.Compiler
{
    public sealed partial class Compiler : IDisposable, Computations.Runtime.IModuleImportInterface, IValidityChecker, Computations.ITypeInferenceCallback
    {
		#region Member function declarations

		#region PragmaDirectives

		bool PragmaExpressionOptimizer(MatchResult result)
        {
            if (result.assignments["x"].symbol.type != SymbolTypes.Variable)
                PragmaSyntaxError();

            // The deprecation warning is issued before the on/off value is examined.
            ShowWarning(linenumber, false, WarningTypes.Deprecated, "#pragma expression_compiler is deprecated. Use {!function_transform enable=\"kernel_generator\"} or {!function_transform disable=\"kernel_generator\"}  instead.");

            switch ((string)result.assignments["x"].symbol.value)
            {
                case "on":
                    autoKernelGeneration = true;
                    break;
                case "off":
                    autoKernelGeneration = false;
                    break;
                default:
                    PragmaSyntaxError();
                    break;
            }

            return PragmaExpand(result, "0");
		}

		/// <summary>
		/// Only warns and expands; no compiler state changes.
		/// </summary>
		bool PragmaReductions(MatchResult result)
        {
            ShowWarning(linenumber, false, WarningTypes.Deprecated, "#pragma reductions has been deprecated and has no longer an effect anymore.");
            return PragmaExpand(result, "0");
        }

        /// <summary>
        /// Only warns and expands; no compiler state changes.
        /// </summary>
        bool PragmaShowReductions(MatchResult result)
        {
            ShowWarning(linenumber, false, WarningTypes.Deprecated, "#pragma show_reductions has been deprecated and has no longer an effect anymore.");
            return PragmaExpand(result, "0");
        }

        /// <summary>
        /// Only warns and expands; no compiler state changes.
        /// </summary>
        bool PragmaOutOfBoundsChecks(MatchResult result)
        {
            ShowWarning(linenumber, false, WarningTypes.Deprecated, "#pragma out_of_bounds_checks has been deprecated and has no longer an effect anymore.");
            return PragmaExpand(result, "0");
        }

        bool PragmaInline(MatchResult result)
        {
            if (result.assignments["x"].symbol.type != SymbolTypes.Variable)
                PragmaSyntaxError();

            switch ((string)result.assignments["x"].symbol.value)
            {
                case "on":
                    autoInlining = true;
                    break;
                case "off":
                    autoInlining = false;
                    break;
                default:
                    PragmaSyntaxError();
                    break;
            }

            return PragmaExpand(result, "0");
        }

        /// <summary>
        /// Searches forward from the instruction after `codeAttrIns` for the loop's conditional
        /// jump and stores a LoopMarker in `markers`. A basic-block search is tried first, then a
        /// linear scan of the instruction list. Returns false when no loop is found.
        /// </summary>
        internal bool AnnotateLoopMarker(InstructionNode codeAttrIns, MarkerTypes markerType, CodeAttribute codeAttribute = null)
        {
            InstructionNode node = codeAttrIns.Next;
            if (node.BasicBlock != null)
            {
                BasicBlock startblock = node.BasicBlock, tmp = null;
                // The start block itself is the first candidate, followed by all of its
                // successors. The first block that ends in a JumpIfFalse whose target is exactly
                // `node` is chosen.
                if ((tmp = CoreUtils.ToEnumerable(startblock).Concat(startblock.GetAllSuccessors(true)).FirstOrDefault(p =>
                    p.Last is InstructionNodes.JumpIfFalse && ReferenceEquals(((InstructionNodes.JumpIfFalse)p.Last).JumpTarget, node)
                    )) != null)
                {
                    // Here the key is the jump instruction itself, while the linear scan below
                    // uses the instruction before the jump. GetLoopMarkerForInstruction also
                    // checks `ins.Next`, so a lookup from the instruction before the jump finds
                    // either key.
                    markers[tmp.Last] = new LoopMarker(markerType, codeAttribute);
                    return true;
                }
            }

            while (node != null)
            {
                string attrName;
                // The first conditional jump met ends the scan, and the marker goes on the
                // instruction just before it.
                if (node.Type == InstructionTypes.II_JUMP_FALSE)
                {
                    markers[node.Previous] = new LoopMarker(markerType, codeAttribute);
                    return true;
                }
                else
                    if (node.Type == InstructionTypes.II_METADATA)
                    {
                        markers[node.Previous] = new LoopMarker(markerType, codeAttribute);
                        return true;
                    }
                    else
                        if (node.Type == InstructionTypes.II_JUMP_LOCAL ||
                            (node.Type == InstructionTypes.II_EXPRESSION &&
                                    node.Expr.IsCodeAttribute(out attrName) &&
                                    (attrName == "serial" || attrName == "parallel" || attrName == "interpreted")
                             )
                        )
                {
                    // An unconditional local jump, or another serial/parallel/interpreted
                    // attribute, ends the search unmarked, so the marker is never placed on a loop
                    // beyond that point.
                    return false;
                }

                node = node.Next;
            }

            // Reached the end of the instruction list without finding a jump.
            return false;
        }

        /// <summary>
        /// Checks `ins` first, then the instruction after it, which matches the two keys
        /// AnnotateLoopMarker can use.
        /// </summary>
        internal bool GetLoopMarkerForInstruction(InstructionNode ins, out LoopMarker marker)
        {
            return (markers.TryGetValue(ins, out marker) || (ins.Next != null && markers.TryGetValue(ins.Next, out marker)));
        }

        /// <summary>
        /// Overwrites any marker already stored for `ins`.
        /// </summary>
        internal void SetLoopMarkerForInstruction(InstructionNode ins, LoopMarker marker)
        {
            markers[ins] = marker;
        }

        bool PragmaForceParallel(MatchResult result)
        {
            if ((LocalContext.fd.flags & FunctionFlags.Lambda) > 0)
            {
                result.node.flags |= ExpressionTreeNode.Flags.Concealed;
                return false;
            }

            ShowWarning(linenumber, false, WarningTypes.Deprecated, "#pragma force_parallel is deprecated. Use {!parallel for} instead.");
            // The expansion result is ignored. Success depends only on finding a loop from the
            // current instruction, and failure throws.
            PragmaExpand(result, "0");
            if (AnnotateLoopMarker(LocalContext.currentInstruction, MarkerTypes.ForceParallel))
            {
                return true;
            }
            throw new GenericCompilerException("#pragma force_parallel: no loop found!");
        }

        bool PragmaForceSerial(MatchResult result)
        {
            // Same lambda handling as force_parallel.
            if ((LocalContext.fd.flags & FunctionFlags.Lambda) > 0)
            {
                result.node.flags |= ExpressionTreeNode.Flags.Concealed;
                return false;
            }

            ShowWarning(linenumber, false, WarningTypes.Deprecated, "#pragma force_serial is deprecated. Use {!serial for} instead.");
            PragmaExpand(result, "0");
            // Identical to force_parallel except that the marker type is ForceSerial.
            if (AnnotateLoopMarker(LocalContext.currentInstruction, MarkerTypes.ForceSerial))
            {
                return true;
            }
            throw new GenericCompilerException("#pragma force_serial: no loop found!");
        }

	
		/// <summary>
		/// Every extension name, taken as the symbol's string form, reaches the default branch and
		/// throws with that name in the message.
		/// </summary>
		bool PragmaUnlock(MatchResult result)
		{
			string extension = result.assignments["x"].symbol.ToString();
			switch (extension) 
			{
				default:
					throw new GenericCompilerException("#pragma unlock: unknown extension `{0}`!", extension);
			}
		}

        #endregion

        /// <summary>
        /// If the first parameter is a variable reference named `argName` (e.g. the `for` in
        /// `{!parallel for}`), it is replaced at index 0 by a parameter keyed `argName` with a null
        /// value. The instruction's expression is then rebuilt from the attribute. Returns true
        /// only when this replacement happened.
        /// </summary>
        private static bool ConvertCodeAttributeArgToString(InstructionNode ins, CodeAttribute attr, string argName)
        {
            if (attr.@params.Count > 0 && ((ExpressionTreeNode)attr.@params[0]).IsVariableRefWithName(argName))
            {
                attr.@params.RemoveAt(0);
                attr.@params.Insert(0, argName, null);
                ins.Expr = attr.ToExpression();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dispatches on the attribute name. Returns true only when a loop was annotated, a bare
        /// `barrier` was converted, or a macro expansion returned true. `ins` is passed by ref so
        /// that macro expansion can replace it.
        /// </summary>
        internal bool ProcessCodeAttribute(CodeAttribute attr, ref InstructionNode ins)
        {
            switch (attr.name)
            {
                case "serial":
                case "parallel":
                case "interpreted":
                    // These three names only act on a loop when a `for` parameter is present or
                    // the first argument can be converted to one. Otherwise they fall out with
                    // false; if not, control jumps into the `loop` case.
                    if (attr.@params["for"] == null && !ConvertCodeAttributeArgToString(ins, attr, "for"))
                        break;
                    goto case "loop";
                case "kernel_fusion":
                    // Returns true only when a bare `barrier` argument was converted. An explicit
                    // `barrier` parameter, or no barrier at all, gives false.
                    if (attr.@params["barrier"] == null && ConvertCodeAttributeArgToString(ins, attr, "barrier"))
                        return true;
                    break;
                case "loop":
                    // serial→ForceSerial, parallel→ForceParallel, loop→LoopParallelism. Any other
                    // name reaching here (only `interpreted`) becomes ForceInterpreted.
                    var markerType = attr.name == "serial" ? MarkerTypes.ForceSerial : attr.name == "parallel" ? MarkerTypes.ForceParallel : attr.name == "loop" ? MarkerTypes.LoopParallelism : MarkerTypes.ForceInterpreted;
                    // The warning is shown when the current function type is not KernelFunction.
                    // Processing continues, and the marker is still annotated below.
                    if (LocalContext.fd.functionType != FunctionTypes.KernelFunction && markerType == MarkerTypes.ForceInterpreted)
                        ShowWarning(ins.LineNumber, false, WarningTypes.ForLoopInterpreted,
                            "`{!interpreted for}` is ignored inside a kernel/device function.");
                    // The attribute name goes into the message, e.g. "{!parallel for}: no loop
                    // found!".
                    if (!AnnotateLoopMarker(ins, markerType, attr))
                        throw new GenericCompilerException("{{!{0} for}}: no loop found!", attr.name);
                    return true;
                case "auto_specialize":
                    // Throws unless the current function passes IsSpecializableFunction. Otherwise
                    // it requests specialization and returns false.
                    if (!IsSpecializableFunction(LocalContext.fd))
                        throw new GenericCompilerException("{{!auto_specialize}}: the function `{0}` is not specializable! Dynamically typed or function input arguments are needed.", LocalContext.fd.name);
                    RequireSpecialization(LocalContext.fd, "{!auto_specialize} attribute set", true, true);
                    break;
                case "reduction":
                    // Only the key treat_vecX_as_vec is acted on, and only when its value is a
                    // constant bool. Other keys and non-constant values are skipped silently.
                    foreach(var el in attr.@params) 
                    {
                        bool boolval;
                        switch(el.Key) {
                            case "treat_vecX_as_vec":
                                if (el.Value.IsConstantBool(out boolval))
                                    expressionOptimizer.TreatVecXAsVec = boolval;
                                break;
                        }
                    }
                    break;
                case "cuda_launch_bounds":
                    // A missing parameter leaves `maxThreadsPerBlock` unchanged. Values below 1
                    // throw, and a value such as 256 is stored in the local context as is.
                    var maxThreadsPerBlock = (int?)attr.@params["max_threads_per_block"];
                    if (maxThreadsPerBlock.HasValue)
                    {
                        if (maxThreadsPerBlock.Value < 1)
                            throw new GenericCompilerException("`{{!cuda_launch_bounds}}` Invalid value for parameter max_threads_per_block!");

                        LocalContext.maxThreadsPerBlock = maxThreadsPerBlock.Value;
                    }
                    break;
                case "simd_noupcast":
                    // The named variable must already exist in the local context. Its VariableInfo
                    // gains the SIMDNoUpcast flag.
                    var variable = (VariableDeclaration?)attr.@params["enable"];
                    if (variable.HasValue)
                    {
                        VariableInfo @var;
                        if (!LocalContext.TryGetValue(variable.Value.variableName, out @var))
                            throw new GenericCompilerException("`{{!simd_noupcase}}` variable with name '{0}' undefined in the local context!", variable.Value.variableName);
                        @var.flags |= VariableInfo.Flags.SIMDNoUpcast;
                    }
                    break;
                case "remoting_support":
                    // Acts only when `enable` is present and true. It must come before any
                    // dependency has been added to the program; if it comes later, an exception is
                    // thrown.
                    var val = (bool?)attr.@params["enable"];
                    if (val.HasValue && val.Value)
                    {
                        if (program.Dependencies.Count > 0)
                            throw new GenericCompilerException("`{remoting}` attribute must be placed at the top of the source code file, before all imports!");
                        settings.EnableQBinGeneration = true;
                    }
                    break;
                default:
                    // Unknown names are looked up as macros. If one is found, the expansion result
                    // is returned; otherwise the method returns false.
                    InstructionNodes.Macro macro_ins;
                    if (LocateMacro(attr.name, out macro_ins))
                        return ExpandMacro(ref ins, macro_ins, attr);
                    break;
            }
            return false;
        }

		/// <summary>
		/// For a non-nop expression instruction, the cast requires Expr to be a PostFixExpression
		/// and raises InvalidCastException otherwise. The shared `stack` is cleared after every
		/// instruction, whatever its type.
		/// </summary>
		private void JunkDetection(InstructionNode ins)
		{
			if (ins.Type == InstructionTypes.II_EXPRESSION)
			{
				if (!ins.IsNop())
				{
                    PostFixExpression pfx = (PostFixExpression)ins.Expr;
				}
			}

			stack.Clear();
		}

        /// <summary>
        /// Both ShowWarning overloads pass the WarningTypes value as the integer subtype to
        /// ShowInformation.
        /// </summary>
        internal void ShowWarning(LineNumberRange linenumber, Symbol targetSymbol, bool printToConsole, WarningTypes warningType, string warning, params object[] args)
        {
            ShowInformation(linenumber, targetSymbol, printToConsole, CompilerMessage.Types.Warning, (int)warningType, warning, args);
        }

        internal void ShowWarning(LineNumberRange linenumber, bool printToConsole, WarningTypes warningType, string warning, params object[] args)
        {
            ShowInformation(linenumber, null, printToConsole, CompilerMessage.Types.Warning, (int)warningType, warning, args);
        }

        /// <summary>
        /// Performance hints are never printed to the console; they are only recorded through
        /// callbacks and `messages`.
        /// </summary>
        internal void ShowPerformanceHint(LineNumberRange linenumber, Symbol targetSymbol, PerformanceHints performanceHint, string text, params object[] args)
        {
            ShowInformation(linenumber, targetSymbol, false, CompilerMessage.Types.PerformanceHint, (int)performanceHint, text, args);
        }

        /// <summary>
        /// The pipeline runs in this order: a per-type settings filter, the IgnoreWarning debug
        /// flag, formatting, deduplication, callbacks, then console output and storage. Types
        /// without a case in the switch (such as errors) are always enabled.
        /// </summary>
        internal void ShowInformation(LineNumberRange linenumber, Symbol targetSymbol, bool printToConsole, CompilerMessage.Types type, int subType, string text, params object[] args)
        {
            bool enableMsg = true; /* default */
            switch (type)
            {
                case CompilerMessage.Types.Information:
                    enableMsg = settings.IsInformationMsgEnabled((InformationMsgTypes)subType);
                    break;
                case CompilerMessage.Types.Warning:
                    enableMsg = settings.IsWarningEnabled((WarningTypes)subType);
                    break;
                case CompilerMessage.Types.PerformanceHint:
                    enableMsg = settings.IsPerformanceHintEnabled((PerformanceHints)subType);
                    break;
                case CompilerMessage.Types.Optimization:
                    enableMsg = settings.IsOptimizationMsgEnabled((OptimizationMsgTypes)subType);
                    break;
                default:
                    break;
            }


            if (!enableMsg)
                return;

            // Messages raised while the current instruction carries IgnoreWarning are dropped
            // before they are formatted.
            if (CurrentInstruction != null && (CurrentInstruction.Flags & DebuggingFlags.IgnoreWarning) > 0)
                return;

            // Without args the text is used verbatim, so literal braces like "{!parallel for}"
            // need no escaping. With args, braces must be doubled, as the "{{!" messages above do.
            string warning = args.Length>0?string.Format(text, args):text;
            CompilerMessage newMessage = new CompilerMessage(program, linenumber, type, subType, targetSymbol, warning);

            // Only the last 20 messages are compared. With 5 stored, Skip(-15) skips none and all
            // 5 are checked; with 50 stored, the first 30 are skipped. A match drops the new
            // message before any callback runs.
            if (messages.Count > 0 && messages.Skip(messages.Count - 20).Any(msg_ => newMessage.Equals(msg_)))
                return;

            bool ret = true;
            // `&=` does not short-circuit, so every callback runs even after one returns false.
            // The second argument is true only for the most recently pushed callback. With no
            // callbacks, Peek is never reached and `ret` stays true.
            foreach (var element in showInformationCallbacks)
                ret &= element(newMessage, ReferenceEquals(element, showInformationCallbacks.Peek()));

            if (ret)
            {
                // Console output needs ShowWarnings, printToConsole and a valid line range.
                // Warnings print in yellow and everything else in green, and the colour is reset
                // to gray afterwards.
                if (settings.ShowWarnings && printToConsole && linenumber.IsValid)
                {
                    switch (type)
                    {
                        case CompilerMessage.Types.Warning:
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            break;
                        default:
                            Console.ForegroundColor = ConsoleColor.Green;
                            break;
                    }

                    Console.WriteLine("{0} - Line {1}: {2}", RuntimeSystem.GetFileName(program.source_filename, settings.OSAgnosticPathHandling), linenumber, warning);
                    Console.ForegroundColor = ConsoleColor.Gray;
                }

                // A message is stored only when every callback accepted it.
                messages.Add(newMessage);
            }
        }

        /// <summary>
        /// Callbacks form a stack: the last one pushed is the one flagged as top in
        /// ShowInformation, and PopInformationCallback removes it.
        /// </summary>
        public void PushInformationCallback(OnShowInformationCallback onShowInformation)
        {
            showInformationCallbacks.Push(onShowInformation);
        }

        public void PopInformationCallback()
        {
            showInformationCallbacks.Pop();
        }

        internal void ShowInformation(LineNumberRange linenumber, bool printToConsole, CompilerMessage.Types type, int subType, string text, params object[] args)
        {
            ShowInformation(linenumber, null, printToConsole, type, subType, text, args);
        }

        /// <summary>
        /// Returns true only at global scope. Inside a function it returns false, and raises an
        /// error first if `generateError` is set.
        /// </summary>
        private bool CheckTopContext(bool generateError)
        {
            if (!LocalContext.IsGlobalContext)
            {
                if (generateError)
                    LocalContext.RaiseError("This operation is only allowed at the global scope (not within a function)!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Generates output for each kernel function compiler and runs the external compiler on it.
        /// An exception from one compiler becomes a BackendCompilationError message, so the
        /// remaining compilers are still processed.
        /// </summary>
        public void PhaseIV(bool generateOutputFile = true)
        {
            CompilationPhase = CompilationPhases.KernelCompilation;
            RuntimeSystem.HandleMessageLoop(true);

            if (program.kernelFunctions.Count > 0)
            {
                foreach (KernelFunctionCompiler kernelFunctionCompiler in kernelFunctionCompilers)
                {
                    try
                    {
                        if (generateOutputFile)
                            kernelFunctionCompiler.Generator.GenerateOutputFile(program.source_filename);
                        if (!settings.SuppressExternalCompilation)
                            kernelFunctionCompiler.Generator.CallExternalCompiler(backEndTaskQueue, null);
                    }
                    catch (Exception ex)
                    {
                        messages.Add(new CompilerMessage(program, linenumber, CompilerMessage.Types.Error, (int)ErrorTypes.BackendCompilationError,
                            String.Format("Error while calling external compiler: {0}\nCheck output log for more information.", ex.Message)));
                    }
                }
            }

            // The compilers are reset even when the program has no kernel functions.
            foreach(var kernelFunctionCompiler in kernelFunctionCompilers) {
                kernelFunctionCompiler.Reset();
            }

            // Tasks queued by CallExternalCompiler run here only when this instance owns the
            // context stack and external compilation is not suppressed.
            if (!settings.SuppressExternalCompilation && isContextstackOwner && backEndTaskQueue != null)
                backEndTaskQueue.RunTasks();
        }

        private void ImportModule(ModuleImportInfo moduleImportInfo, ModuleImportOptions importOptions)
        {
            string moduleName = moduleImportInfo.moduleName;
            CompiledProgram dependency;
            // A pooled module is reused in two cases, checked in order: a circular import, and an
            // up-to-date cached build under incremental compilation.
            if (program.pool.TryGetValue(moduleName, out dependency))
            {
                // Check for circular dependencies
                if (contexts.Any(c => c.fd.declaring_module == moduleName))
                {
                    program.AddDependency(dependency);
                    return;
                }
                else if (settings.EnableIncrementalCompilation && !CompiledProgram.RequiresRecompilationRecursively(dependency))
                {
                    // Its definitions are re-imported into this compiler. A separate compiler then
                    // runs PhaseIV without writing an output file.
                    ImportModuleDefs(dependency, importOptions);

                    using (var compiler = new Compiler(settings, program.pool, dependency, stdOut, backEndTaskQueue))
                        compiler.PhaseIV(false);

                    return;
                }
            }

            switch (moduleImportInfo.type)
            {
                case ModuleTypes.SourceCodeModule:
                case ModuleTypes.CppSourceCodeModule:
                case ModuleTypes.CudaSourceCodeModule:
                case ModuleTypes.NativeLibrary:
                    {
                        // The caller's context is taken off the shared stack while the child
                        // compiles. It is pushed back either in the try block or in the finally
                        // block, and `contextPopped` records which, so it is never pushed twice.
                        Context oldlocalcontext = contexts.Pop(true);

                        Compiler newCompiler = new Compiler(program.pool, settings, contexts, globalContext, stdOut, backEndTaskQueue, expressionOptimizer, coreMetaFunctions, lambdaFunctionDescriptors, customFileLoader, messages);
                        // Re-raises the child's stage changes with this compiler as the sender. It
                        // is unsubscribed in the finally block.
                        CompilationStageChangedDelegate forwarder = (Compiler c, CompilationPhases stage, string moduleName_) =>
                        {
                            OnCompilationStageChanged(this, stage, moduleName_);
                        };

                        if (OnCompilationStageChanged != null)
                            newCompiler.OnCompilationStageChanged += forwarder;

                        bool oldReductionFlag = expressionOptimizer.verboseMode;
                        bool contextPopped = false;
                        // When reductions of imported modules should not be shown, both the child
                        // and the shared optimizer are silenced. The optimizer's previous
                        // verbosity is restored after a successful compile.
                        if (!showReductionsForImportedModules)
                        {
                            newCompiler.showReductions = false;
                            expressionOptimizer.verboseMode = false;
                        }

                        try
                        {
                            dependency = newCompiler.CompileFile(moduleImportInfo.moduleFileName, program, moduleImportInfo.type);

                            newCompiler.UndefineLocalReductions();
                            // The module's symbols and reductions are read from whatever context
                            // the child compilation left on top of the stack.
                            dependency.symbolDefinitions = LocalContext.GetSymbolDefinitions();
                            dependency.reductions = LocalContext.GetReductions();

                            // undefine reductions if `import protected`
                            if (importOptions == ModuleImportOptions.IgnoreInSymbolSearch)
                            {
                                // For a protected import, the module's reductions are undefined
                                // and its context is popped, so its definitions stay out of symbol
                                // search.
                                UndefineReductions(LocalContext.reductions);
                                contexts.Pop(true);
                            }

                            contexts.Push(oldlocalcontext);
                            contextPopped = true;
                            expressionOptimizer.verboseMode = oldReductionFlag;

                            program.AddDependency(dependency);

                            // The child's instructions are kept under the module name in the
                            // global context's compiler.
                            if (settings.KeepOutputInMemory)
                                globalContext.compiler.moduleInstructions[dependency.module_name] = newCompiler.instructions;
                        }
                        finally
                        {
                            if (OnCompilationStageChanged != null)
                                newCompiler.OnCompilationStageChanged -= forwarder;

                            // Runs in the finally block, so a failed module build aborts the whole
                            // compilation even when an exception is already propagating. It
                            // reloads `dependency` from the pool.
                            if (settings.ReportMultipleErrors && program.pool.TryGetValue(moduleName, out dependency) && !dependency.compilation_successful)
                            {
                                string errmessage = string.Format("Errors while compiling `{0}`, see output log. Compilation aborted.", dependency.module_name);
                                messages.Add(new CompilerMessage(program, linenumber, CompilerMessage.Types.Error, (int)ErrorTypes.UnspecifiedError, errmessage));
                                throw new CompilationAbortedException(errmessage);
                            }

                            if (!contextPopped)
                                contexts.Push(oldlocalcontext);
                        }

                    }
                    break;
                case ModuleTypes.ManagedLibrary:
                {
                    // Each managed library is loaded once per global context. A protected import
                    // skips loading symbols but still records the file name.
                    if (!globalContext.importedModules.Contains(moduleImportInfo.moduleFileName))
                    {
                        if ((importOptions & ModuleImportOptions.IgnoreInSymbolSearch) == 0)
                        {
                            Context oldlocalcontext = contexts.Pop(true);
                            // The DLL's symbols go into a fresh context, and the caller's context
                            // is then pushed back above it. The fresh context stays on the stack
                            // underneath.
                            contexts.Push(new Context(this));
                            // no implicit export of all symbols!
                            Computations.Runtime.ExternalInterface.ImportDllModule(moduleImportInfo.moduleFileName, this, false);
                            contexts.Push(oldlocalcontext);
                        }
                        globalContext.importedModules.Add(moduleImportInfo.moduleFileName);
                    }
                    // Each program lists a given DLL only once.
                    if (!program.importedDllLibraries.Contains(moduleImportInfo))
                    {
                        program.importedDllLibraries.Add(moduleImportInfo);
                    }
                    break;
                }
                default:
                    throw new NotSupportedException("Unsupported module type for `import` keyword!");
            }
        }

        /// <summary>
        /// A non-overloaded function becomes a variable in the local context. A variadic overloaded
        /// function gets reductions for 0 to 16 arguments. Any other overloaded function gets one
        /// reduction matching its parameter list.
        /// </summary>
        void Computations.Runtime.IModuleImportInterface.OnFunctionImport(string name, TypedMethodInfo methodInfo, string moduleFileName, bool isOverloaded)
        {
            if (isOverloaded == false)
            {
                VariableInfo tmp;
                // An existing name is reported unless it is flagged as overridable. The import
                // then overwrites it.
                if (LocalContext.TryGetValue(name, out tmp) && (tmp.flags & VariableInfo.Flags.IsOverridable) == 0)
                {
                    LocalContext.RaiseError("Import of module `{0}` overrides the definition of {1}!", RuntimeSystem.GetFileName(moduleFileName, settings.OSAgnosticPathHandling), name);
                }

                var newvar = new VariableInfo(name, ValueFromTypeInfo(methodInfo.TypeInfo), LocalContext.currentInstruction, LocalContext);
                newvar.flags |= VariableInfo.Flags.IsImported;
                // The Overridable method flag carries over, so a later import of the same name is
                // not reported.
                if ((methodInfo.flags & TypedMethodFlags.Overridable) > 0)
                    newvar.flags |= VariableInfo.Flags.IsOverridable;
                LocalContext[name] = newvar;
            }
            else if ((methodInfo.flags & TypedMethodFlags.VariadicArguments) > 0)
            {
                // Support for `params object[]` varargs:
                for (int n = 0; n <= 16; n++)
                {
                    // `node` and `tmp` are the same object.
                    ExpressionTreeNode node = null,
                             tmp = node = new ExpressionTreeNode(new Symbol(SymbolTypes.ArrayIndexer, name));
                    node.children = new ExpressionTreeNode[n];
                    for (int i = 0; i < n; i++)
                        tmp.children[i] = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, "A" + i));
                    ExpressionTree.SetParent(tmp);
                    tmp.CaptureVariables();
                    tmp.TypeInfo = methodInfo.retType;

                    ReductionDefinition reduction;
                    // ExternalFunction is the application callback, so any match is fixed to the
                    // imported function's return type.
                    expressionOptimizer.Add(out reduction, null, tmp,
                        null, null, ExternalFunction,
                        program.source_filename, null, linenumber, LocalContext.RaiseError);
                }
            }
            else
            {
                // Import a new reduction
                int n = methodInfo.inArgs.Length;
                // The symbol carries the arity, and each child takes its name and type from the
                // method's parameter.
                var node = new ExpressionTreeNode(new Symbol(SymbolTypes.ArrayIndexer, name, n))
                {
                    children = new ExpressionTreeNode[n]
                };
                var tmp = node;
                for (int i = 0; i < n; i++)
                {
                    tmp.children[i] = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, methodInfo.inArgs[i].name), methodInfo.inArgs[i].type);
                }

                ExpressionTree.SetParent(tmp);
                tmp.CaptureVariables();
                tmp.type = ValueFromTypeInfo(methodInfo.retType);

                ReductionDefinition reduction;
                expressionOptimizer.Add(out reduction, null, tmp,
                    null, null, ExternalFunction,
                    program.source_filename, null, linenumber, LocalContext.RaiseError);
            }
        }

        /// <summary>
        /// Marks the matched node to block further optimization and fixes its type, copied from the
        /// reduction's search expression. Always returns true.
        /// </summary>
        private static bool ExternalFunction(MatchResult matchResult)
        {
            matchResult.node.flags |= ExpressionTreeNode.Flags.BlockOptimization | ExpressionTreeNode.Flags.TypeIsFixed;
            matchResult.node.type = matchResult.reduction.searchExpression.type;
            return true;
        }

        void Computations.Runtime.IModuleImportInterface.OnVariableImport(string name, QValue value, QTypeInfo type)
        {
            // Void and type-info values are stored as they are. Every other value is replaced by a
            // placeholder value derived from the declared type.
            switch (value.type)
            {
                case QValue.Types.QVT_VOID:
                case QValue.Types.QVT_TYPEINFO:
                    LocalContext.Add(name, value); break;
                default:
                    LocalContext.Add(name, ValueFromTypeInfo(type)); break;
            }
        }

        /// <summary>
        /// Class imports do not change the compiler's state.
        /// </summary>
        void Computations.Runtime.IModuleImportInterface.OnClassImport(TypedObjectInfo objectInfo)
        {
        }

        /// <summary>
        /// Method imports do not change the compiler's state.
        /// </summary>
        void Computations.Runtime.IModuleImportInterface.OnMethodImport(TypedObjectInfo objectInfo, TypedMethodInfo methodInfo, System.Reflection.MethodInfo dotNetMethod)
        {
        }

        /// <summary>
        /// Field imports do not change the compiler's state.
        /// </summary>
        void Computations.Runtime.IModuleImportInterface.OnFieldImport(TypedObjectInfo objectInfo, TypedFieldInfo fieldInfo, System.Reflection.MemberInfo dotNetField)
        {
        }

        bool Computations.Runtime.IModuleImportInterface.FindType(string typeName, out QTypeInfo typeInfo)
        {
            // The name is resolved through TypeResolver using the shared type cache. Returns true
            // exactly when parsing produced a type.
            typeInfo = QTypeInfo.Parse(typeName, TypeResolver, contexts.typeCache);
            return typeInfo != null;
        }

        T Computations.Runtime.IModuleImportInterface.QueryObject<T>()
        {
            // Only a request for exactly Compiler returns this instance. Any other reference type
            // yields null, and a non-nullable value type throws NullReferenceException when null
            // is unboxed.
            if (typeof(T) == typeof(Compiler))
                return (T)(object)this;
            else
                return (T)(object)null;
        }

        void Computations.Runtime.IModuleImportInterface.OnBeginModule(Type type)
        {
            // Do nothing
        }

        void Computations.Runtime.IModuleImportInterface.OnEndModule()
        {
            // Do nothing
        }

        /// <summary>
        /// First, the module's DLLs and dependencies are re-imported through ImportModule, which
        /// can recurse. Then its symbols and reductions are restored unless the import is
        /// protected. Finally it is added as a dependency.
        /// </summary>
        private void ImportModuleDefs(CompiledProgram prg, ModuleImportOptions importOptions)
        {
            // Import only
            foreach (var dep in prg.importedDllLibraries)
                ImportModule(dep, importOptions);

            // ToArray iterates over a snapshot, so dependencies added during the nested imports
            // cannot disturb the loop.
            foreach (CompiledProgram c in prg.Dependencies.ToArray())
                ImportModule(c.ModuleImportInfo, importOptions);

            // (Re-)import module definitions
            if ((importOptions & ModuleImportOptions.IgnoreInSymbolSearch) == 0)
            {
                // A context is pushed only when the module saved symbol definitions. Its
                // reductions are re-added either way.
                if (prg.symbolDefinitions != null)
                    contexts.Push(new Context(this, prg.symbolDefinitions, prg.module_name));

                ReductionDefinition newReduction;
                // Each stored reduction is rebuilt: its parameters are reparsed through
                // CodeAttribute, and its replacement is wrapped by ReductionApplication.
                foreach (var reduction in prg.reductions)
                    expressionOptimizer.Add(out newReduction, reduction.parameters != null ? new CodeAttribute(reduction.parameters).@params : null, reduction.searchExpression,
                        null, reduction.whereClause, ReductionApplication(reduction.replacementExpression),
                        prg.source_filename, null, reduction.lineNumber, LocalContext.RaiseError);

                // When the module's context was pushed above the caller's context, swapping puts
                // the caller's context back on top.
                if (prg.symbolDefinitions != null)
                    SwapTopContexts();
            }

            // Mark as dependency
            program.AddDependency(prg);
        }

		#endregion
    }
}
