/*
 * A function transform that turns kernel and device functions into one or more platform-specific
 * implementations and registers them with the program. While the global context streams,
 * StreamProcess predeclares every eligible device function with each kernel function compiler.
 * PostProcess then compiles each kernel or device function inside its own context.
 * CompileKernelOrDeviceFunction copies the function, runs the copy through the kernel transform
 * pipeline (ApplyKernelTransformPipeline, then ApplyKernelTransforms), and rewrites the
 * parallel_do/serial_do call sites that launch it. It then inserts the results before the original
 * and passes them to InvokeKernelFunctionCompilers. Compiler information callbacks are pushed and
 * popped in matching pairs around the work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Interactivity;
using Quasar.Compiler.KernelTransforms;

using Quasar.Computations;
using static Quasar.Computations.CoreUtils;
using Quasar.TypeSystem;

namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// Keeps the root of the kernel transform pipeline and a logger, and uses them for every
    /// function it processes.
    /// </summary>
    [FunctionTransform("Kernel post processing transform")]
    [System.ComponentModel.Description(
"Invokes the kernel transform pipeline. Optimizes and generates\n           target-specific code for the kernel functions.")]
    public class KernelPostProcessor : FunctionTransformBase
    {
        /// <summary>
        /// Either an IDemuxConnector, which may split one input into several implementations, or a
        /// plain transform that yields exactly one. It also preprocesses device function
        /// descriptors before predeclaration.
        /// </summary>
        private readonly KernelTransformBase kernelTransformRoot;
        /// <summary>
        /// Passed into every KernelTransformData, so each pass of the pipeline reports through this
        /// logger.
        /// </summary>
        private readonly ITransformLogger kernelTransformLogger;

        public KernelPostProcessor(KernelTransformBase kernelTransformRoot, ITransformLogger kernelTransformLogger)
        {
            this.kernelTransformRoot = kernelTransformRoot;
            this.kernelTransformLogger = kernelTransformLogger;
        }

        /// <summary>
        /// Supplies a DummyTransformLogger so the log is never null. ApplyKernelTransforms calls
        /// BeginKernel, BeginPass, EndPass and EndKernel without checking for null.
        /// </summary>
        public KernelPostProcessor(KernelTransformBase kernelTransformRoot)
            : this(kernelTransformRoot, new DummyTransformLogger())
        {
        }

        /// <summary>
        /// Does its work only when processing starts at the first instruction of the global
        /// content, so device functions have declarations before any body is compiled in
        /// PostProcess. Returns false to report that the code was not changed.
        /// </summary>
        public override bool StreamProcess(FunctionTransformData ftd)
        {
            // Reference equality of the first nodes identifies the start of the content, not
            // merely a node with equal contents.
            if (object.ReferenceEquals(ftd.codeBlock.First, ftd.Content.First) && ftd.context.IsGlobalContext)
            {
                // Predeclare all device functions, so that we have handles to their code implementations ready
                foreach (InstructionNodes.Function function in ftd.Content.LocalFunctions
                    .Where(fn => fn.descriptor.functionType == FunctionTypes.DeviceFunction
                        && (fn.descriptor.flags & (FunctionFlags.Virtual | FunctionFlags.Concealed | FunctionFlags.Native)) == 0))
                {
                    // One declaration is made per device function per kernel function compiler.
                    // The descriptor is preprocessed separately for each compiler's platform
                    // target.
                    foreach (KernelFunctionCompiler kgen in ftd.compiler.kernelFunctionCompilers)
                    {
                        FunctionDescriptor fd = function.descriptor;
                        // Passing a local by ref lets the preprocessing substitute a descriptor
                        // for this compiler without reassigning function.descriptor.
                        kernelTransformRoot.PreprocessFunctionDescriptor(ref fd, kgen.Generator.PlatformTarget);
                        kgen.PredeclareFunction(fd);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Runs only outside the global context, so compiler.Contexts and compiler.ParentContext
        /// describe the scope of the function being finished.
        /// </summary>
        public override bool PostProcess(FunctionTransformData ftd)
        {
            bool changed = false;

            if (!ftd.context.IsGlobalContext)
            {
                changed |= CompileKernelOrDeviceFunction(ftd.compiler, ftd.function);
            }

            return changed;
        }

        /// <summary>
        /// Returns true once the pipeline and the back-end compilers have run, even if no compiler
        /// accepted an implementation. Returns false for skipped functions: already compiled, not a
        /// kernel or device function, flagged Native/Concealed/Virtual, or nested in a Native or
        /// Concealed function.
        /// </summary>
        private bool CompileKernelOrDeviceFunction(Compiler compiler, InstructionNodes.Function function)
        {
            // fd refers to the same descriptor as function.descriptor, so the context name
            // assigned below stays on the function.
            FunctionDescriptor fd = function.descriptor;

            if (fd.contextName == null)
            {
                // At this point, if no context name has been assigned to the function,
                // it means that the function is in the global context. In order to generate
                // a valid CUDA/OpenCL kernel code, it should be assigned a context.
                fd.contextName = compiler.GetContextName(1 /* get parent function context */);
            }

            // Kernel functions are keyed by refSymbol. A function already in the table is not
            // compiled a second time when PostProcess visits it again.
            if (compiler.Program.kernelFunctions.ContainsKey(fd.refSymbol))
            {
                return false;
            }

            if (fd.functionType != FunctionTypes.KernelFunction &&
                fd.functionType != FunctionTypes.DeviceFunction)
            {
                return false;
            }

            // Uses the same flag filter as StreamProcess, so only device functions that were
            // predeclared reach code generation.
            if ((fd.flags & (FunctionFlags.Native | FunctionFlags.Concealed | FunctionFlags.Virtual)) != 0)
            {
                return false;
            }

            // Checks every enclosing function up to the global context. Virtual is not tested on
            // the parents, only Native and Concealed.
            if (EnumParentFunctions(compiler.Contexts).Any(parentFunc => (parentFunc.descriptor.flags & (FunctionFlags.Native | FunctionFlags.Concealed)) != 0))
            {
                return false;
            }

            // Kernels may return results only through output arguments of the scalar type specs
            // listed. A void output, or any other type spec, aborts compilation with a hint to use
            // a device function instead.
            if (fd.functionType == FunctionTypes.KernelFunction && fd.outArgs.Length > 0)
            {
                foreach (ArgumentDecl arg in fd.outArgs)
                {
                    if (arg.type.typeSpec == QValue.Types.QVT_VOID
                        || (arg.type.typeSpec != QValue.Types.QVT_SCALAR &&
                            arg.type.typeSpec != QValue.Types.QVT_SCALAR &&
                            arg.type.typeSpec != QValue.Types.QVT_SCALAR &&
                            arg.type.typeSpec != QValue.Types.QVT_COMPLEXSCALAR &&
                            arg.type.typeSpec != QValue.Types.QVT_SCALAR))
                    {
                        throw new System.InvalidOperationException(
                            string.Format("A kernel function cannot have an output argument of type `{0}`! Or did you intend to write a device function (__device__)?",
                                arg.type.ToString()));
                    }
                }
            }

            List<KernelFunctionImplementation> kernelFunctionImplementations = new List<KernelFunctionImplementation>();
            // Yields one entry per generated implementation. The result is empty when the target
            // platform narrows to None.
            IEnumerable<KernelTransformData> lfds = ApplyKernelTransformPipeline(compiler, function);

            foreach (KernelTransformData lfd in lfds)
            {
                // The content range is captured before lfd.function is reassigned below.
                InstructionRange optimizedCode = lfd.function.Content;

                new CodeBlock(lfd.function.Body).EliminateNops();

                // InsertBefore returns the first inserted node, which is the copied function
                // header. lfd.function then points into the main list, directly before the
                // original function.
                lfd.function = (InstructionNodes.Function)function.List.InsertBefore(function, optimizedCode);
                // Basic blocks are assigned only after insertion, because the copied instructions
                // must first belong to the main list.
                InstructionList.AssignBasicBlocks(compiler, optimizedCode);
                kernelFunctionImplementations.Add(new KernelFunctionImplementation
                {
                    descriptor = lfd.function.descriptor,
                    platformTarget = lfd.TargetPlatform,
                    function = lfd.function,
                    dims = lfd.dims,
                    signature = lfd.function.descriptor.typeInfo
                });
            }

            // Insert the original code as a comment:
            function.List.InsertBefore(function.Body.First,
                new InstructionNodes.CommentMetadata(
                    function.Body.First.LineNumber, "Original kernel function (for debugging purposes)"));

            FunctionDescriptor declaredDeviceFunction = null;

            // declaredDeviceFunction receives the descriptor of the last pair compiled, or null if
            // none was.
            InvokeKernelFunctionCompilers(compiler, function, kernelFunctionImplementations, out declaredDeviceFunction);
            if (declaredDeviceFunction != null)
            {
                // Erase the current cached call flavor - it will be replaced with a device declaration
                compiler.overloadData[declaredDeviceFunction] = new Compiler.FunctionOverloadInformation(function);
            }

            return true;
        }

        #region Pipeline initialization, etc.
        /// <summary>
        /// Skips the first entry of the context stack and walks outward. It yields the function
        /// node that opens each context, passes over contexts that do not start with a function,
        /// and stops at the global context.
        /// </summary>
        private IEnumerable<InstructionNodes.Function> EnumParentFunctions(Compiler.ContextStack contextStack)
        {
            foreach (Compiler.Context ctx in contextStack.Skip(1))
            {
                if (ctx.IsGlobalContext)
                {
                    break;
                }

                InstructionNodes.Function func = ctx.First as InstructionNodes.Function;
                if (func != null)
                {
                    yield return func;
                }
            }
        }

        /// <summary>
        /// Pairs each back-end compiler with each implementation, generates code for every accepted
        /// pair and records the result in compiler.Program.kernelFunctions. func receives the
        /// descriptor from the last successful GenerateFunction.
        /// </summary>
        private static void InvokeKernelFunctionCompilers(Compiler compiler, InstructionNodes.Function function, IEnumerable<KernelFunctionImplementation> implementations, out FunctionDescriptor func)
        {
            func = null;
            // A pair is kept when the platform bits overlap and the compiler reports that it
            // supports the function and the functions it references. For example, a compiler
            // targeting GPU paired with an implementation for CPU|GPU gives a non-zero AND and is
            // kept. The query is lazy, so the filters run inside the foreach, after earlier pairs
            // have already been generated.
            var kernelImpls
                = from kgen in compiler.kernelFunctionCompilers
                  from impl in implementations
                  select new { kgen, impl }
                  into a
                  where (a.kgen.Generator.PlatformTarget & a.impl.platformTarget) != 0
                  let referencedFunctions = EnumReferencedFunctions(compiler, a.impl.descriptor, a.impl.function.Body)
                  where a.kgen.SupportsFunction(a.impl.descriptor, referencedFunctions)
                  select new { a.kgen, a.impl };

            // Counts the pairs actually attempted. Zero triggers the warning at the end.
            int num = 0;
            // Deduplicates compiler messages across pairs. Each value is the union of the platform
            // targets whose generation produced that message.
            Dictionary<CompilerMessage, PlatformTargets> generatedMessages = new Dictionary<CompilerMessage, PlatformTargets>();
            foreach (var kgenImpl in kernelImpls)
            {
                num++;
                KernelFunctionCompiler kgen = kgenImpl.kgen;
                KernelFunctionImplementation impl = kgenImpl.impl;

                // Routes messages raised during this pair's generation. The first occurrence of a
                // message is shown; repeats are hidden but still add this implementation's
                // platform to the record.
                compiler.PushInformationCallback(
                    delegate(CompilerMessage message, bool isTopContext)
                    {
                        PlatformTargets matchingPlatform;
                        if (generatedMessages.TryGetValue(message, out matchingPlatform))
                        {
                            generatedMessages[message] = matchingPlatform | impl.platformTarget;
                            return false; // do not show this message
                        }
                        else
                        {
                            generatedMessages.Add(message, impl.platformTarget);
                            return true; // show the message for the first time
                        }
                    });

                try
                {
                    // The body is cast to an instruction array for the generator. Source file and
                    // line are passed for diagnostics.
                    func = kgen.GenerateFunction(impl.descriptor, (InstructionNode[])impl.function.Body, impl.signature, impl.dims, compiler.Program.source_filename, function.LineNumber);
                    // The key and module come from the implementation, so the registry lookup at
                    // the top of CompileKernelOrDeviceFunction finds this entry.
                    func.refSymbol = impl.descriptor.refSymbol;
                    func.declaring_module = compiler.Program.module_name;
                    // Without UseSharedMemory the size is 0. With it, an explicit non-zero size
                    // from the descriptor wins; otherwise the per-block maximum from the settings
                    // is used. For example, flag set and descriptor size 0 gives the settings
                    // value.
                    func.sharedMemSize =
                        (func.flags & FunctionFlags.UseSharedMemory) <= 0 ? 0 :
                        impl.descriptor.sharedMemSize != 0 ? impl.descriptor.sharedMemSize :
                        compiler.Settings.GetCUDATargetGPUMaxSharedMemoryPerBlock();

                    // Links the generated descriptor back to the function node it was built from.
                    Utils_II.SetDefiningInstruction(func, impl.function);

                    PostFixExpression parameterList = (PostFixExpression)impl.function.Expr;
                    // Builds a multi-line debug header for the generated code, showing name,
                    // targets, flags, dims, closure fields, type, complexity and shared memory
                    // size.
                    var dbgComment = new StringBuilder();
                    dbgComment.AppendFormat("---- {0}!{1} - {2} ----", func.contextName, func.name, func.platformTargets);
                    // The closing rule is one dash shorter than the first header line. A
                    // 21-character first line, for example, gives 20 dashes.
                    int dashCount = dbgComment.Length - 1;
                    dbgComment.AppendLine();
                    dbgComment.AppendFormat("flags={0}, dims={1}", func.flags, impl.dims);
                    dbgComment.AppendLine();
                    dbgComment.AppendFormat("closure=[{0}], type={1}",
                        string.Join(", ", func.closureVars.fields.Values.Select(f => string.Format("{0}: {1} ({2})", f.name, f.type.ToString(), f.flags))),
                        func.typeInfo);
                    dbgComment.AppendLine();
                    dbgComment.AppendFormat("complexity_level={0}, shared_mem_size={1}", func.complexity_level, func.sharedMemSize);
                    dbgComment.AppendLine();
                    dbgComment.AppendFormat(new string('-', dashCount));

                    // The header goes directly before the implementation's body, inside the copy
                    // inserted by CompileKernelOrDeviceFunction.
                    function.List.InsertBefore(impl.function.Body.First,
                        new InstructionNodes.CommentMetadata(
                            function.LineNumber, dbgComment.ToString()));

                    FunctionDescriptor oldFunc;
                    // When two compilers produce the same refSymbol, their targets are merged. A
                    // first entry for target A followed by one for target B leaves A|B on the
                    // stored descriptor.
                    if (compiler.Program.kernelFunctions.TryGetValue(func.refSymbol, out oldFunc))
                    {
                        func.platformTargets |= oldFunc.platformTargets;
                    }
                    compiler.Program.kernelFunctions[func.refSymbol] = func;

                    // The hint is given only when error checking is requested and at least one GPU
                    // bit is among the merged targets.
                    if ((func.flags & FunctionFlags.CheckError) > 0
                        && ((func.platformTargets & PlatformTargets.GPU) > 0))
                    {
                        compiler.ShowPerformanceHint(function.LineNumber, null, PerformanceHints.ErrorChecks,
                            "Kernel function `{0}` with target `{1}` requires error/assertion checking, which results in an extra device->host memory copy.",
                            function.Name, func.platformTargets);
                    }
                }
                catch (CompilerException ex)
                {
                    // The exception is enriched when the function is marked for breakpoints, or
                    // when a line number is invalid. The source line comes from the
                    // "src-linenumber" metadata if the exception has none, and the text of the
                    // generated code is appended.
                    if (impl.function.Flags.HasFlag(DebuggingFlags.Breakpoint) || !impl.function.LineNumber.IsValid
                        || !ex.line_number.IsValid)
                    {
                        if (!ex.line_number.IsValid) ex.line_number = impl.function.descriptor.GetMetaData<LineNumberRange>("src-linenumber");
                        ex.description += "\n--- During the compilation of automatically generated code:\n[`" + new CodeBlock(impl.function.Content) + "']";
                    }

                    throw ex;
                }
                catch (KernelFunctionGeneratorException ex) // An exception that has escaped lower level calls
                {
                    // A generator exception is replaced by a new one whose message ends with the
                    // generated code, under the same conditions apart from the exception's line.
                    if (impl.function.Flags.HasFlag(DebuggingFlags.Breakpoint) || !impl.function.LineNumber.IsValid)
                        ex = new KernelFunctionGeneratorException("{0}{1}", ex.Message,
                            "\n--- During the compilation of automatically generated code:\n[`" + new CodeBlock(impl.function.Content) + "']");
                    throw ex;
                }
                finally
                {
                    // Runs on success and on exceptions, so the callback stack stays balanced with
                    // the push above.
                    compiler.PopInformationCallback();
                }
            }

            if (num == 0)
            {
                compiler.ShowWarning(function.LineNumber, true, WarningTypes.TargetPlatform,
                    string.Format("For the current target platform, no implementation could be generated for function `{0}`", function.Name));
            }
            else
            {
                // Appends to each recorded message the function name and the combined targets
                // whose generation raised it.
                foreach (var kvp in generatedMessages)
                {
                    CompilerMessage cmsg = kvp.Key;
                    PlatformTargets matchingPlatform = kvp.Value;

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(cmsg.message);
                    sb.AppendFormat("--- During back-end code generation of function `{0}` for target `{1}`", function.Name, matchingPlatform);
                    cmsg.message = sb.ToString();
                }
            }
        }

        /// <summary>
        /// Works on a copy of the function. It scans the copy for attributes, finds the call sites
        /// in the enclosing scope that launch this function, builds the pipeline input and replaces
        /// those call sites in the main list with the pipeline's rewritten versions.
        /// </summary>
        private IEnumerable<KernelTransformData> ApplyKernelTransformPipeline(Compiler compiler, InstructionNodes.Function function)
        {
            KernelTransformData[] lfdOut;

            FunctionDescriptor fd = function.descriptor;

            // The pipeline changes only this copy. The original function stays in place until
            // CompileKernelOrDeviceFunction inserts the results before it.
            InstructionList codeBlock = function.List.CopyRange(function.Content);
            InstructionNodes.Function newFunction = (InstructionNodes.Function)codeBlock.First;
            newFunction.UpdateExpression();

            Compiler.Context outerContext = compiler.ParentContext;
            KernelFlags loopFilterFlags = KernelFlags.None;
            // Starts from the global setting and can only be narrowed by a kernel attribute.
            PlatformTargets targetPlatform = compiler.Settings.PlatformTarget;

            List<ParallelDoInfo> parallelDos = new List<ParallelDoInfo>();

            string newKernelName = fd.name;
            string metaDescription = null;

            // Step 1 - scan for metadata
            foreach (InstructionNode instr in newFunction.Body.LocalStatements)
            {
                switch (instr.Type)
                {
                    case InstructionTypes.II_EXPRESSION:
                        ExpressionTreeNode expr = instr.Expr;
                        if (expr.IsCodeAttribute())
                        {
                            CodeAttribute attr = new CodeAttribute(expr);

                            switch (attr.name)
                            {
                                case "meta":
                                    // A "meta" description is appended to every compiler message
                                    // raised while the pipeline runs.
                                    metaDescription = (string)attr.@params["desc"];
                                    break;

                                case "kernel":
                                    // The attribute's targets are intersected with the current
                                    // ones. Settings A|B with attribute B leaves B. Attribute C
                                    // leaves None: a warning is given and no implementation is
                                    // produced further down.
                                    string attrKernelTarget = (string)attr.@params["target"];
                                    if (attrKernelTarget != null)
                                    {
                                        PlatformTargets multiFunctionPlatformTarget = Compiler.ParsePlatformTargets(attrKernelTarget);
                                        targetPlatform &= multiFunctionPlatformTarget;
                                        if (targetPlatform == PlatformTargets.None)
                                        {
                                            compiler.ShowWarning(instr.LineNumber, true, WarningTypes.TargetPlatform,
                                                "Function `{0}` (with designation `{1}`) cannot be compiled for the target platform `{2}`!", fd.name,
                                                Utils_II.GetDescription<PlatformTargets>(multiFunctionPlatformTarget),
                                                Utils_II.GetDescription<PlatformTargets>(compiler.Settings.PlatformTarget));
                                        }
                                    }
                                    // fd.name is used first; the attribute's "name" applies only
                                    // when fd.name is null.
                                    newKernelName = newKernelName ?? (string)attr.@params["name"];
                                    break;

                                case "loop":
                                    newKernelName = newKernelName ?? (string)attr.@params["name"];
                                    break;
                            }
                        }
                        break;

                    case InstructionTypes.II_KEYWORD:
                        if (((InstructionNodes.Keyword)instr).keyword == KeywordTypes.KW_RETURN)
                        {
                            newFunction.descriptor.flags |= FunctionFlags.None;
                        }
                        break;
                }
            }

            if (metaDescription != null)
            {
                // This callback stays active until the matching pop near the end of this method.
                compiler.PushInformationCallback((message, isTopHandler) =>
                    {
                        message.message += "\n--- During " + metaDescription;
                        return true;
                    });
            }

            // The search scope is the enclosing function body, or all instructions when the
            // function is defined globally.
            InstructionRange funcContent = !outerContext.IsGlobalContext ? new InstructionRange(outerContext.Body, outerContext.Last) : compiler.Instructions.All;
            // The function counts as assigned to its parent scope when the parent has an output
            // argument with its name. It also counts when it is used anywhere other than directly
            // inside parallel_do/serial_do. Either case adds KeepUniqueKernelFunction to the
            // flags.
            bool kernelAssignedToParentScope = outerContext.fd != null && outerContext.fd.outArgs != null &&
                outerContext.fd.outArgs.Any(arg => (arg.name == fd.name));

            CodeBlock cb = new CodeBlock(funcContent.List, false, true);
            cb.PushRange(funcContent);
            foreach (ExpressionTreeNode expr in cb.EnumVariableAccesses(fd.name, false))
            {
                // Accesses with no parent expression do not count.
                if (expr.parent != null && 
                    (!expr.parent.IsFunction("parallel_do") && !expr.parent.IsFunction("serial_do")))
                {
                    kernelAssignedToParentScope = true;
                    break;
                }
            }
            cb.PopRange();

            if (kernelAssignedToParentScope)
            {
                loopFilterFlags |= KernelFlags.KeepUniqueKernelFunction;
            }

            // Collects every parallel_do/serial_do call in the enclosing scope whose last argument
            // names this function. Each one becomes a ParallelDoInfo.
            foreach (InstructionNodes.Expression exprStmt in funcContent.Expressions.OfType<InstructionNodes.Expression>())
            {
                ExpressionTreeNode expr = exprStmt.Expr;
                if (exprStmt.Type != InstructionTypes.II_EXPRESSION)
                {
                    continue;
                }

                exprStmt.OptimizedExpr = expr;

                foreach (ExpressionTreeNode treeNode in expr)
                {
                    if (treeNode == null)
                    {
                        continue;
                    }

                    if (treeNode.symbol.type == SymbolTypes.Function)
                    {
                        if (treeNode.GetFunctionName() == "parallel_do" 
                            || treeNode.GetFunctionName() == "serial_do")
                        {
                            // Only calls that launch this function are collected; loops over other
                            // functions are ignored.
                            if (treeNode.children.Last().IsVariableRefWithName(fd.name))
                            {
                                if (treeNode.GetFunctionName() == "serial_do")
                                {
                                    // A single serial_do call is enough to make the whole kernel
                                    // SerialOnly.
                                    loopFilterFlags |= KernelFlags.SerialOnly;
                                }

                                // A copy of the calling statement is placed before the last
                                // instruction of the copied code block, so the pipeline sees the
                                // launch site together with the body.
                                InstructionNode newInstructionList = codeBlock.InsertBefore(codeBlock.Last,
                                    function.List.CopyRange(InstructionRange.Single(exprStmt)));

                                ExpressionTreeNode dataDims = treeNode.children[0];
                                ExpressionTreeNode blockDims = null;

                                // A first argument built as a two-element vector is read as [data
                                // dims, block dims], and one-element vectors are unwrapped. For
                                // example, [[n],[m]] gives dataDims n and blockDims m. Any other
                                // form leaves blockDims null.
                                if ((dataDims.TypeInfo.sizeFlags & QTypeInfo.SizeFlags.NonSingletonDim1_2) > 0 && dataDims.IsVectorExpr()
                                    && dataDims.children.Length == 2)
                                {
                                    blockDims = dataDims.children[1];
                                    dataDims = dataDims.children[0];

                                    if (blockDims.IsVectorExpr() && blockDims.children.Length == 1)
                                    {
                                        blockDims = blockDims.children[0];
                                    }

                                    if (dataDims.IsVectorExpr() && dataDims.children.Length == 1)
                                    {
                                        dataDims = dataDims.children[0];
                                    }
                                }

                                parallelDos.Add(new ParallelDoInfo
                                {
                                    originalRange = InstructionRange.Single(exprStmt),
                                    originalNode = treeNode,
                                    range = InstructionRange.Single(newInstructionList),
                                    dataDims = dataDims,
                                    blockDims = blockDims
                                });
                            }
                        }
                    }
                }
            }

            int dims = Compiler.GetKernelFunctionDims(fd);
            // parallelDos, dataDimensions and blockDimensions share the indexes of the local
            // parallelDos list. Later code relies on index i meaning the same call site in every
            // output.
            KernelTransformData lfdIn = new KernelTransformData
                {
                    lineNumber = new LineNumberRange(codeBlock.First.LineNumber.start, codeBlock.Last.LineNumber.end),
                    moduleName = compiler.Program.module_name,
                    sourceFileName = compiler.Program.source_filename,
                    kernelName = newKernelName,
                    function = newFunction,
                    variables = new Dictionary<string, LoopVariable>(),
                    dims = dims,
                    parallelDos = parallelDos.Map(p => p.range),
                    kernelBody = newFunction.Body,
                    dataDimensions = parallelDos.Map(p => p.dataDims),
                    blockDimensions = parallelDos.Map(p => p.blockDims),
                    compiler = compiler,
                    flags = loopFilterFlags,
                    log = kernelTransformLogger,
                    TargetPlatform = targetPlatform,
                    outerFunctionType = (outerContext.fd == null) ? FunctionTypes.HostFunction : outerContext.fd.functionType
                };

            // Every local starts as InOut. A local that is neither a closure field nor an argument
            // becomes New. Closure fields and arguments stay InOut. For example, a temporary t
            // that is not an argument is New, and an input argument x stays InOut.
            foreach (Compiler.VariableInfo var in function.localVariables.Values)
            {
                LoopVariableClassification varUsage = LoopVariableClassification.InOut;

                if (!fd.closureVars.fields.ContainsKey(var.name) && fd.outArgs.Any(arg => (arg.name == var.name)))
                {
                    varUsage = LoopVariableClassification.InOut;
                }
                else if (!fd.closureVars.fields.ContainsKey(var.name) && fd.inArgs.All(arg => (arg.name != var.name)))
                {
                    varUsage = LoopVariableClassification.New;
                }

                lfdIn.variables.Add(var.name, new LoopVariable(var.name, var.TypeInfo, varUsage));
            }

            lfdIn.codeBlock = new CodeBlock(codeBlock, false, true);

            // With no target platform, an empty result makes CompileKernelOrDeviceFunction insert
            // nothing, and InvokeKernelFunctionCompilers then gives its no-implementation warning.
            if (lfdIn.TargetPlatform == PlatformTargets.None)
            {
                lfdOut = new KernelTransformData[0];
            }
            else
            {
                ApplyKernelTransforms(lfdIn, out lfdOut);

                if (lfdOut.Length == 0)
                    throw new GenericCompilerException("Compiler error - no optimization pipeline defined for kernel function `{0}`", fd.name);

                // If every output rewrote each call site the same way as the first output, one
                // inline replacement serves all targets. Zip compares only up to the shorter list
                // of call sites.
                KernelTransformData mainKernelImpl = lfdOut[0];
                if (lfdOut.All(p => p == mainKernelImpl ||
                    p.parallelDos.Zip(mainKernelImpl.parallelDos, InstructionRange.SequenceEquals).All(q => q)))
                {
                    parallelDos.ForEach((parallelDo, index) =>
                        {
                            InstructionRange optimizedDo = mainKernelImpl.parallelDos[index];
                            // Unchanged call sites are inserted as they are. Changed ones are
                            // wrapped in debug region attributes that record the original
                            // expression.
                            if (ParallelDoHasChanged(parallelDo.originalRange.First, optimizedDo))
                            {
                                CodeBlock newBlock = new CodeBlock(true);
                                BeginRecordOptimizedRegion(newBlock, parallelDo, (loopFilterFlags & KernelFlags.SerialOnly) > 0);

                                newBlock.AppendBlock(new CodeBlock(optimizedDo));
                                EndRecordOptimizedRegion(newBlock);

                                optimizedDo = newBlock.Range;
                            }

                            // The rewritten code is inserted before the original statement and
                            // then the original is removed, so positions before the call site stay
                            // valid.
                            function.List.InsertBefore(parallelDo.originalRange.First, optimizedDo);
                            function.List.RemoveRange(parallelDo.originalRange);
                        });
                }
                else
                {
                    // Outputs that differ get distinct names by appending a 1-based index, so f
                    // with two outputs becomes f$1 and f$2.
                    lfdOut.ForEach((impl, index) => impl.kernelName = string.Format("{0}${1}", impl.kernelName, 1 + index));
                    parallelDos.ForEach((parallelDo, index) =>
                        {
                            CodeBlock cbNew = new CodeBlock(true);
                            // A host caller chooses an implementation at run time through
                            // schedule. A device caller chooses by compile target through an if
                            // chain on $target.
                            if (lfdIn.outerFunctionType == FunctionTypes.HostFunction)
                            {
                                BeginRecordOptimizedRegion(cbNew, parallelDo, (loopFilterFlags & KernelFlags.SerialOnly) > 0);
                                GenerateDynamicSchedCodeHost(cbNew, function, parallelDo.originalNode, parallelDo.originalRange, index, lfdOut, outerContext);
                                EndRecordOptimizedRegion(cbNew);
                            }
                            else
                            {
                                GenerateTargetDependentCodeDevice(cbNew, function, parallelDo.originalNode, parallelDo.originalRange, index, lfdOut, outerContext);
                            }

                            function.List.InsertBefore(parallelDo.originalRange.First, cbNew.Range);
                            function.List.RemoveRange(parallelDo.originalRange);
                        });

                    // The descriptor names and function expressions are brought in line with the
                    // new names used at the call sites.
                    lfdOut.ForEach(impl =>
                    {
                        impl.function.descriptor.name = impl.kernelName;
                        impl.function.UpdateExpression();
                    });
                }

                // Stores all generated function nodes on the original descriptor under "impl".
                function.descriptor.SetMetaData("impl", lfdOut.Map(lfd => lfd.function));
            }

            if (metaDescription != null)
            {
                compiler.PopInformationCallback();
            }

            return lfdOut;
        }

        /// <summary>
        /// originalRange and originalNode refer to the call statement in the enclosing scope. range
        /// is its copy inside the kernel's code block.
        /// </summary>
        private sealed class ParallelDoInfo
        {
            public InstructionRange originalRange;
            public ExpressionTreeNode originalNode;
            public InstructionRange range;
            public ExpressionTreeNode dataDims, blockDims;
        }

        /// <summary>
        /// One generated implementation, handed to InvokeKernelFunctionCompilers with the platform
        /// bits it was built for.
        /// </summary>
        private sealed class KernelFunctionImplementation
        {
            public PlatformTargets platformTarget;
            public FunctionDescriptor descriptor;
            public InstructionNodes.Function function;
            public int dims;
            public FunctionTypeInfo signature;
        }

        /// <summary>
        /// Emits a dbg_serial_do or dbg_parallel_do attribute carrying the original call text, then
        /// the region start marker. EndRecordOptimizedRegion must close the region afterwards.
        /// </summary>
        private static void BeginRecordOptimizedRegion(CodeBlock cb, ParallelDoInfo parallelDo, bool serialOnly)
        {
            CodeAttributeParameters param = new CodeAttributeParameters();
            param.Add("expr", parallelDo.originalRange.First.Expr.ToString());
            cb.AppendCodeAttribute(cb.First.LineNumber, (serialOnly) ? "dbg_serial_do" : "dbg_parallel_do", param);
            cb.AppendCodeAttribute(cb.First.LineNumber, "dbg_optimized_region_start", new CodeAttributeParameters());
        }

        private static void EndRecordOptimizedRegion(CodeBlock cb)
        {
            cb.AppendCodeAttribute(cb.First.LineNumber, "dbg_optimized_region_end", new CodeAttributeParameters());
        }

        /// <summary>
        /// Counts as changed when the new range has more than one instruction, has no expression,
        /// or has an expression different from the original call.
        /// </summary>
        private bool ParallelDoHasChanged(InstructionNode originalParallelDo, InstructionRange newRange)
        {
            return
                newRange.First != newRange.Last ||
                newRange.First.Expr == null ||
                !newRange.First.Expr.Equals(originalParallelDo.Expr);
        }

        /// <summary>
        /// Emits code that calls schedule with the original arguments plus a cell array of the
        /// implementations. It then switches on the integer result to run the matching
        /// implementation's call site.
        /// </summary>
        private static void GenerateDynamicSchedCodeHost(CodeBlock cb, InstructionNodes.Function function, 
            ExpressionTreeNode originalParallelDoNode, InstructionRange originalParallelDo,
            int parallelDoIndex, KernelTransformData[] lfdOut, Compiler.Context outerContext)
        {
            PostFixExpressionBuilder schedCall = new PostFixExpressionBuilder();
            IContextProvider contextProvider = new DefaultContextProvider(function);
            int i = 0;
            // The last argument, the launched function, is left out here and replaced by the cell
            // array.
            foreach (ExpressionTreeNode arg in originalParallelDoNode.children.Take(originalParallelDoNode.children.Length - 1))
            {
                if (arg.IsFunction() || arg.IsMemberFunction())
                {
                    // Function-call arguments other than the first (the dims) are hoisted into
                    // unique $sched_arg locals so they are evaluated once before scheduling.
                    if (!object.ReferenceEquals(arg, originalParallelDoNode.children[0]))
                    {
                        string argvar = contextProvider.AddUniqueLocalVariable("$sched_arg", arg.TypeInfo);
                        PostFixExpressionBuilder argvarcreate = new PostFixExpressionBuilder();
                        argvarcreate.variableRef(argvar, arg.TypeInfo);
                        argvarcreate.val(arg);
                        argvarcreate.assign(arg.TypeInfo);

                        cb.AppendExpressionInstruction(originalParallelDo.LineNumberRange, argvarcreate);

                        // substitute all calls to arg with $sched_arg
                        foreach (KernelTransformData lfd in lfdOut)
                        {
                            for (int pd_ind = 0; pd_ind < lfd.NumParallelDoExpr; pd_ind++)
                            {
                                ExpressionTreeNode dataBlockDims = lfd.GetParallelDoExpr(pd_ind);
                                // The same argument, at the same position in each implementation's
                                // parallel-do expression, is replaced by the new local, keeping
                                // the two consistent.
                                if (dataBlockDims != null && i < dataBlockDims.children.Length - 1
                                    && dataBlockDims.children[i].Equals(arg))
                                {
                                    dataBlockDims.children[i].CopyFrom(
                                        ExpressionTreeNodeUtils.MakeVariableRef(argvar, arg.TypeInfo));
                                }
                            }
                        }

                        // CopyFrom changes the node in place, so the val call below pushes the
                        // variable reference, not the original call.
                        arg.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(argvar, arg.TypeInfo));
                    }
                }

                schedCall.val(arg);
                i++;
            }

            foreach (KernelTransformData lfd in lfdOut)
            {
                // Each renamed kernel is also registered in the outer context as a function-valued
                // variable, so later references to the name resolve.
                schedCall.variableRef(lfd.kernelName, lfd.function.descriptor.typeInfo);
                outerContext[lfd.kernelName] = new Compiler.VariableInfo(lfd.kernelName, new QValue(QValue.Types.QVT_FUNCTION, lfd.function.descriptor), lfd.function, outerContext);
            }

            schedCall.cellArrayCtor(lfdOut.Length, QTypeInfo.CellVec);
            // The argument count equals the original child count: all arguments but the last, plus
            // the cell array. parallel_do(dims, x, f) with two implementations becomes
            // schedule(dims, x, {f$1, f$2}), which has 3 arguments.
            schedCall.function("schedule", originalParallelDoNode.children.Length, QTypeInfo.Int);

            SwitchGroup scheduler = new SwitchGroup(schedCall);

            foreach (KernelTransformData impl in lfdOut)
            {
                // The case value is the implementation's position in lfdOut, matching its position
                // in the cell array passed to schedule.
                i = Array.IndexOf(lfdOut, impl);
                CodeBlock kernelImplCall = impl.codeBlock.CopyRange(impl.parallelDos[parallelDoIndex]);

                // The copied call site still names the original function; it is pointed at this
                // implementation's renamed kernel.
                kernelImplCall.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> {
                        {impl.function.Name, ExpressionTreeNodeUtils.MakeVariableRef(impl.kernelName, impl.function.descriptor.typeInfo)}
                    });

                scheduler.Add(new Symbol(i), kernelImplCall);
            }

            // A result outside 0 to N-1 falls into the empty default case and runs no
            // implementation.
            scheduler.AddEmptyDefaultCase();
            CodeBlock switchGroup = CodeBlock.MakeSwitch(scheduler);
            switchGroup.PrecalculateConstants();
            cb.AppendBlock(switchGroup);
            // The trailing nop gives jumps that leave the block a target inside it.
            cb.AppendInstruction(InstructionNodes.CreateNop(new LineNumberRange()));

            // Redirect all out-of-block jumps to the first instruction *after* the trailer
            cb.Range.ForEach(n => n.RedirectJumps(cb.End, cb.Last));
        }

        /// <summary>
        /// Builds an if/else-if chain with one branch per implementation. Each branch tests $target
        /// against the lowercased platform description; there is no else branch.
        /// </summary>
        private void GenerateTargetDependentCodeDevice(CodeBlock cb, InstructionNodes.Function function,
            ExpressionTreeNode originalParallelDoNode, InstructionRange originalParallelDo,
            int parallelDoIndex, KernelTransformData[] lfdOut, Compiler.Context outerContext)
        {
            If statement = null;

            foreach (var lfd in lfdOut)
            {
                PostFixExpressionBuilder targetCondition = new PostFixExpressionBuilder();
                targetCondition.constant(Utils_II.GetDescription<PlatformTargets>(lfd.TargetPlatform).ToLower());
                targetCondition.function("$target", 1, QTypeInfo.Int);

                if (statement == null)
                {
                    statement = new If(targetCondition, lfd.lineNumber);
                }
                else
                {
                    statement.AppendElseIf(targetCondition, lfd.lineNumber);
                }

                // A copy of the implementation's call site, with the function name replaced by the
                // implementation's kernel name.
                CodeBlock impl = new CodeBlock(lfd.parallelDos[parallelDoIndex].Copy(), true, true);
                impl.SubstituteVariables(new Dictionary<string, string>
                    {
                        {lfd.function.Name, lfd.kernelName}
                    });

                statement.Append(impl.Range);
            }

            cb.AppendBlock(new CodeBlock(statement.Range));
            cb.AppendInstruction(InstructionNodes.CreateNop(new LineNumberRange()));

            // Redirect all out-of-block jumps to the first instruction *after* the trailer
            cb.Range.ForEach(n => n.RedirectJumps(cb.End, cb.Last));
        }

        /// <summary>
        /// Lazily yields a key (name, argument count) for each call in the body to a name not
        /// defined locally. Arguments, function-valued variables in any context and names bound by
        /// a conditional-if count as local. A name bound by a conditional-if is recorded in
        /// traversal order, so calls met before it are still yielded. Repeated calls yield repeated
        /// keys.
        /// </summary>
        private static IEnumerable<QFunctionKey> EnumReferencedFunctions(Compiler compiler,
            FunctionDescriptor fd, InstructionRange functionBody)
        {
            HashSet<string> localDefs = new HashSet<string>();
            localDefs.Add(string.Empty);
            foreach (ArgumentDecl arg in fd.inArgs)
            {
                localDefs.Add(arg.name);
            }

            // Function-valued variables visible in any context on the stack count as local
            // definitions, not as references to other functions.
            foreach (Compiler.VariableInfo var in compiler.Contexts.SelectMany(c => c.Values))
            {
                if (var.type.type == QValue.Types.QVT_FUNCTION
                    && var.TypeInfo.typeSpec != QValue.Types.QVT_VOID
                    && var.TypeInfo.typeSpec == QValue.Types.QVT_FUNCTION)
                {
                    localDefs.Add(var.name);
                }
            }

            foreach (InstructionNode node in functionBody.Expressions.Where(n => n.Expr != null))
            {

                foreach (ExpressionTreeNode expr in node.Expr)
                {
                    switch (expr.symbol.type)
                    {
                        case SymbolTypes.Operator:
                            if (expr.symbol.IsOperator(OperatorTypes.OP_COND_IF))
                            {
                                // The first child of a conditional-if names the variable it binds,
                                // as a plain variable or as a declaration.
                                ExpressionTreeNode argIdent = expr.children[0];
                                switch (argIdent.symbol.type)
                                {
                                    case SymbolTypes.Variable:
                                        localDefs.Add((string)argIdent.symbol.value);
                                        break;

                                    case SymbolTypes.VariableDecl:
                                        localDefs.Add(((VariableDeclaration)argIdent.symbol.value).variableName);
                                        break;
                                }
                            }
                            break;
                        case SymbolTypes.Function:
                            string varName = (string)expr.symbol.value;
                            if (!localDefs.Contains(varName))
                            {
                                yield return new QFunctionKey(varName, expr.symbol.num_args);
                            }
                            break;

                            if (expr.children[0].symbol.type == SymbolTypes.Variable)
                            {
                                varName = (string)expr.children[0].symbol.value;
                                if (!localDefs.Contains(varName))
                                {
                                    yield return new QFunctionKey(varName, expr.symbol.num_args);
                                }
                            }
                            break;
                    }
                }
            }
        }
        #endregion

        #region Kernel Transform Pipeline execution
        /// <summary>
        /// Opens a log entry for the kernel and records an "&lt;init&gt;" pass with the starting
        /// code. It then runs the demux or the single root transform. The return value reports
        /// whether the code was optimized.
        /// </summary>
        private bool ApplyKernelTransforms(KernelTransformData lfd, out KernelTransformData[] lfdOut)
        {
            IDemuxConnector demux = kernelTransformRoot as IDemuxConnector;
            try
            {
                lfd.log.BeginKernel(lfd.kernelName, lfd.function.descriptor.contextName, lfd.function.descriptor.functionType, lfd.lineNumber);
                lfd.log.BeginPass("<init>", null, lfd.TargetPlatform);
                lfd.log.EndPass(true, lfd.codeBlock);
                bool optimized;
                if (demux != null)
                {
                    // A demux may return several outputs; the plain path always returns exactly
                    // the input object.
                    optimized = demux.Transform(lfd, out lfdOut);
                }
                else
                {
                    optimized = kernelTransformRoot.Transform(lfd);
                    lfdOut = new KernelTransformData[] { lfd };
                }

                // The target summary is shown only for an optimized function with more than one
                // successful logged pass and a valid line range.
                if (optimized && lfd.log.SuccessfulPasses.Count() > 1 && lfd.lineNumber.IsValid)
                {
                    lfd.compiler.ShowInformation(lfd.lineNumber, false,
                        CompilerMessage.Types.Information, 0,
                        "The {0} function was compiled for the following targets:\n{1}\n\n",
                        lfd.function.descriptor.functionType != FunctionTypes.DeviceFunction ? "kernel" : "device",
                        string.Join("\n", lfdOut.Select(lf => TransformLogger.FormatPlatformName(lf.function.descriptor.platformTargets)))
                    );
                }

                return optimized;
            }
            finally
            {
                // In finally, so every BeginKernel is closed even when a transform throws.
                lfd.log.EndKernel();
            }
        }
        #endregion
    }
}
