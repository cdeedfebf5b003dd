#pragma warning disable 0162 // Unreachable code

namespace Quasar.Compiler
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;

    using Quasar.Compiler.Logic;
    using Quasar.Computations;
    using Quasar.Computations.CPU;
    using Quasar.Computations.Math;
    using Quasar.Computations.Runtime;
    using Quasar.Compiler.CodeFactory;
    using Quasar.Compiler.Expressions;
    using Quasar.Compiler.Interactivity;
    using Quasar.TypeSystem;

    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
#if QUASAR_REPEATED_DECLARATION
        public delegate void CompilationStageChangedDelegate(Compiler compiler, Compiler.CompilationPhases newPhase, string moduleName);

        public delegate void CompilationProgressChangedDelegate(Compiler compiler, IProgressInteractionHandle progressHandle, int step, int totalSteps, string contextName);
#endif

        #region Additional members declared in Compiler.*.cs
#if QUASAR_REPEATED_DECLARATION
        public enum CompilationPhases
        {
            KernelSpecialization,
            CompilationAndOptimization
        }
#endif

        private static void ConvertRhsToInteger(ExpressionTreeNode node)
        {
            Quasar.Compiler.Expressions.PostFixExpressionBuilder builder = new Quasar.Compiler.Expressions.PostFixExpressionBuilder();
            // The right-hand child is wrapped in an int(...) call and replaced in place, so the
            // node itself stays the same object.
            builder.val(node.children[1]);
            builder.function("int", 1, QTypeInfo.Int);
            node.children[1].CopyFrom(builder);
        }

        /// <summary>
        /// Removes the function_inline annotations and inlines the function call at the the call site
        /// </summary>
        /// <param name="node"></param>
        /// <returns>whether an inlining annotation was removed</returns>
        public static bool StripInliningMetaFunction(ref ExpressionTreeNode node)
        {
            bool success = false;
            // When a $inline-wrapped function reference is found, it is rewritten into a plain
            // call with the same arguments. The visitor then returns false instead of true for
            // that node.
            node.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, delegate(ExpressionTreeNode n)
            {
                string function_name = null;
                if (n.symbol.type == SymbolTypes.Referencer
                    && n.children[0].IsFunction("$inline")
                    && n.children[0].children[0].IsVariableRef(out function_name))
                {
                    n.CopyFrom(ExpressionTreeNodeUtils.MakeFunctionExpr(function_name, n.TypeInfo, n.children.Skip(1).ToArray()));

                    success = true;
                    return false;
                }
                else
                    return true;
            });
            return success;
        }

        internal FunctionDescriptor GetFunctionDescriptor(Symbol s)
        {
            FunctionDescriptor fd;
            this.lambdaFunctionDescriptors.TryGetValue(s, out fd);
            return fd;
        }

        public bool BuiltinFunctionExists(string function_name, int num_args)
        {
            // A builtin counts as existing if any one of the kernel function compilers implements
            // it with this number of arguments.
            return this.kernelFunctionCompilers.Any(delegate(KernelFunctionCompiler compiler)
            {
                return compiler.Generator.IsFunctionImplemented(function_name, num_args, FunctionImplementedFlags.CheckBuiltinFunctions);
            });
        }

        public BuiltinFunctionDescriptor LookupBuiltinFunction(string functionName, int numArgs)
        {
            // we need the expression optimizer to look up builtin functions (we don't want to replicate the cpu engine's function lookup logic)
            if (expressionOptimizer == null)
                expressionOptimizer = new Quasar.Compiler.Expressions.ExpressionOptimizer(settings.typeEnvironment, this.contexts.typeCache);

            CpuEngine optimizer = expressionOptimizer.cpuEngine;
            return optimizer.LookupBuiltinFunction(functionName, numArgs);
        }

        internal Context GetFirstGlobalContext()
        {
            return this.contexts.ToArray().FirstOrDefault(f => f.IsGlobalContext);
        }

        internal void AddToGlobalContext(string name, QValue value)
        {
            Context globalContext = this.GetFirstGlobalContext();
            // An existing entry is never overwritten. When there is no global context, the value
            // is silently dropped.
            if (globalContext != null && !globalContext.ContainsKey(name))
                globalContext.Add(name, value);
        }

        internal bool IsStdBinaryOperator(OperatorTypes op)
        {
            return this.is_std_binary_operator[(byte)op];
        }

        // returns the dimensionality of the specified kernel function descriptor
        public static int GetKernelFunctionDims(FunctionDescriptor kfd)
        {
            if (kfd.functionType != Quasar.TypeSystem.FunctionTypes.KernelFunction)
                return 0;

            int numIterations = 0;
            // Find the order of the subsript operator: $$subsref(@in_0, [row, col, height])
            foreach (ArgumentDecl arg in kfd.inArgs.Where(arg => KernelFunctionDefs.IsSpecialArg(arg) &&
                                                            !KernelFunctionDefs.IsCooperativeThreadingParam(arg) &&
                                                            arg.name != "tc"))
            {
                numIterations = Utils_II.IsScalar(arg.type) ? 1 : arg.type.typeLength ?? 0;
            }

            // Arguments are size agnostic
            if (0 == numIterations)
                numIterations = kfd.ndims;

            return numIterations;
        }

        bool IsSharedMemoryAllocationFunction(ExpressionTreeNode node)
        {
            string functionName;
            BuiltinFunctionDescriptor descriptor;
            return node.IsFunction(out functionName)
                && (descriptor = this.LookupBuiltinFunction(functionName, node.children.Length)) != null
                && descriptor.type.HasFlag(BuiltInFunctionFlags.IsSharedMemoryAllocationFunction);
        }

        public static bool IsSpecializableFunction(FunctionDescriptor fd)
        {
            // A function qualifies when any argument or closure field is non-static or is a
            // function value. The global context never qualifies, and neither does a function
            // flagged as not specialisable.
            return fd.name != Compiler.GLOBAL_CONTEXT_NAME
                && (fd.inArgs.Any(arg => !arg.type.IsStatic || arg.type.typeSpec == QValue.Types.QVT_FUNCTION)
                    || fd.closureVars.fields.Values.Any(f => !f.type.IsStatic || f.type.typeSpec == QValue.Types.QVT_FUNCTION))
                && !fd.flags.HasFlag(FunctionFlags.NotSpecializable);
        }

        internal TypedObjectInfo GenerateClosureVarDescriptor()
        {
            TypedObjectInfo typeDesc = new TypedObjectInfo();
            typeDesc.module_name = this.program.module_name;
            typeDesc.name = GenerateClosureVarName();
            return typeDesc;
        }

        /// <summary>
        /// Internal counter, currently used to uniquely name anonymous variables in function closures
        /// </summary>
        /// <returns></returns>
        internal string GenerateClosureVarName()
        {
            // The counter is pre-incremented, so the first name is _closure1_data.
            return "_closure" + (++closureCount).ToString() + "_data";
        }

        internal string GenerateUniqueKernelName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = this.GetContextName();
                while (name.StartsWith(Compiler.OPT_PREFIX))
                    name = name.Substring(5); // remove opt__ prefix
                name = name.TrimStart('_');
            }
            else
            {
                // An explicit name gets the module name in front of it, so that kernels from
                // different modules do not collide.
                name = this.program.module_name + '_' + name;
            }

            int counter = 0;
            VariableInfo varInfo;
            string newName = (OPT_PREFIX + name);
            // The candidate name must clash neither with an existing variable nor with any name
            // this compiler already handed out. Names recorded in generatedNames stay reserved
            // even before they are declared. A clash on "x" tries OPT_PREFIX+"x1", then "x2", and
            // so on.
            while (LocateVariable(newName, out varInfo) || this.generatedNames.Contains(newName))
            {
                newName = OPT_PREFIX + name + (++counter);
            }

            this.generatedNames.Add(newName);
            return newName;
        }

        /// <summary>
        /// Make sure that overloaded versions of a function don't generated colliding names
        /// </summary>
        /// <param name="overloadId">The overload ID</param>
        /// <returns></returns>
        string GenerateUniqueOverloadName(string functionName, int overloadId)
        {
            // generate an ID that's unique to the module
            int r = program.module_name.GetHashCode();
            StringBuilder sb = new StringBuilder();
            sb.Append(functionName);
            sb.Append('$');
            for (int i = 0; i < 3; i++)
            {
                sb.Append(Compiler.characters[r & 63]);
                r >>= 6;
            }
            sb.Append('_');
            sb.Append(overloadId);
            return sb.ToString();
        }

        internal static string BuildContextName(string contextName, string name)
        {
            // With an empty context name, the name is returned without a leading underscore.
            if (string.IsNullOrEmpty(contextName))
                return name;

            return contextName + '_' + name;
        }

        internal static bool IsOptimizedFunction(string function_name)
        {
            return function_name.StartsWith(Compiler.OPT_PREFIX)
                || function_name.StartsWith("!");
        }


        public static ExpressionTreeNode GetExpressionForConstant(QValue constantValue, QTypeInfo specTypeInfo)
        {
            Quasar.Compiler.Expressions.PostFixExpressionBuilder builder = new Quasar.Compiler.Expressions.PostFixExpressionBuilder();
            int ndims = 0;
            int[] dims = null;
            int? typeLength = null; 

            switch (constantValue.type)
            {
                // scalar operations
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    // NOTE: technically, we are shortchanging ourselves here, because a constant has to be enclosed by const()
                    // instead, we rely on Quasar's type promotion to do this for us --- to change this, we will have to modify
                    // the branch divergence reduction as well, which looks for constant nodes
                    if (((int)specTypeInfo.flags & 16) != 0)
                        builder.val(new ExpressionTreeNode(new Symbol(constantValue.ToInt())));
                    else
                        builder.val(new ExpressionTreeNode(constantValue.ToSymbol()));
                    break;
                // matrix
                case QValue.Types.QVT_MATRIX:
                    Matrix matrix = (Matrix)constantValue.value;
                    QTypeInfo eltTypeSpec = specTypeInfo.GetElementType();
                    // A one-dimensional matrix becomes a single vector constructor, and its length
                    // is recorded as typeLength. For higher dimensions, the full dims are kept in
                    // fixedMatrixSize instead.
                    if ((ndims = matrix.numdims) == 1) // shortcut for vectors
                    {
                        typeLength = Math2.LongToInt(matrix.numel);
                        for (int i = 0; i < matrix.numel; ++i)
                            builder.val(GetExpressionForConstant(matrix.GetAt(i), eltTypeSpec));
                        builder.vectorCtor(Math2.LongToInt(matrix.numel));
                    }
                    else
                    {
                        dims = matrix.dims;
                        var index = new int[matrix.numdims]; // generic n-dimensional code
                        // The index advances like an odometer, with the last dimension moving
                        // fastest. Each wrap of a dimension closes one vector of that size. For
                        // dims [2,3], three values are pushed and then vectorCtor(3) runs. After
                        // six values there are two such rows, index[0] reaches 2, and
                        // vectorCtor(2) wraps both rows into the matrix.
                        for (int i = 0; i < matrix.numel; ++i)
                        {
                            builder.val(GetExpressionForConstant(matrix.GetAt(index), eltTypeSpec));

                            // fold up as many new-rows as needed
                            for (int dd = index.Length - 1; dd >= 0; --dd)
                            {
                                index[dd]++;
                                if (index[dd] >= matrix.dims[dd])
                                {
                                    builder.vectorCtor(matrix.dims[dd]);
                                    index[dd] = 0;
                                }
                                else
                                    break;
                            }
                        }
                    }
                    break;
                // complex matrix
                case QValue.Types.QVT_COMPLEXMATRIX:
                    ComplexMatrix complexMatrix = (ComplexMatrix)constantValue.value;
                    eltTypeSpec = specTypeInfo.GetElementType();
                    if ((ndims = complexMatrix.numdims) == 1) // shortcut for vectors
                    {
                        typeLength = Math2.LongToInt(complexMatrix.numel);
                        for (int i = 0; i < complexMatrix.numel; ++i)
                            builder.val(GetExpressionForConstant(complexMatrix[i], specTypeInfo));
                        builder.vectorCtor(Math2.LongToInt(complexMatrix.numel));
                    }
                    else
                    {
                        dims = complexMatrix.dims;
                        var index = new int[complexMatrix.numdims]; // generic n-dimensional code
                        for (int i = 0; i < complexMatrix.numel; ++i)
                        {
                            builder.val(GetExpressionForConstant(complexMatrix[index], specTypeInfo));

                            // fold up as many new-rows as needed
                            for (int dd = index.Length - 1; dd >= 0; --dd)
                            {
                                index[dd]++;
                                if (index[dd] >= complexMatrix.dims[dd])
                                {
                                    builder.vectorCtor(complexMatrix.dims[dd]);
                                    index[dd] = 0;
                                }
                                else
                                    break;
                            }
                        }
                    }
                    break;
                default:
                    // Only real or complex scalars and matrices can become
                    // expressions. Any other value type is treated as an internal error.
                    throw new NotSupportedException("Internal compiler error - cannot convert constant to an expression");
            }

            // The builder gives back a node whose type info is then overwritten in place. The
            // result is marked constexpr and carries the original constant value, with no type
            // parameters. For scalars, ndims stays 0, and dims and typeLength stay null.
            ExpressionTreeNode constantExpression = builder;
            QTypeInfo constValueTypeInfo = (QTypeInfo)constantExpression.type.value;
            constValueTypeInfo.typeSpec = constantValue.type;
            constValueTypeInfo.max_dims = ndims;
            constValueTypeInfo.access_modifier |= AccessModifiers.@const;
            constValueTypeInfo.typeLength = typeLength;
            constValueTypeInfo.fixedMatrixSize = dims;
            constValueTypeInfo.constantValue = constantValue;
            constValueTypeInfo.typeParameters = new QTypeInfo[] { };

            return constantExpression;
        }

        private bool ExpandMacro(ref InstructionNode ins, InstructionNodes.Macro macro, CodeAttribute attr)
        {
            Dictionary<string, ExpressionTreeNode> variable_map = new Dictionary<string, ExpressionTreeNode>();

            // The argument count must match exactly. Otherwise an error is raised and the
            // instruction is left unchanged.
            if (macro.descriptor.inArgs.Length != attr.@params.Count)
            {
                this.LocalContext.RaiseError("Invalid number of arguments for macro `{0}`: expected {1}, got {2}!", macro.descriptor.name, macro.descriptor.inArgs.Length, attr.@params.Count);
                return false;
            }

            for (int i = 0; i < macro.descriptor.inArgs.Length; ++i)
            {
                ArgumentDecl macroArg = macro.descriptor.inArgs[i];
                ExpressionTreeNode argVal = attr.@params[i];
                variable_map[macroArg.name] = argVal;
            }

            // The body is copied so that the macro definition itself is never changed by the
            // substitution.
            CodeBlock macroBody = new CodeBlock(macro.Body.List.CopyRange(macro.Body), true, true);
            macroBody.Last.Erase(); // erase the macro end blocks (doesn't trigger the predicator to kick in if we leave this in)
            // Arguments are substituted as expressions, by parameter name, before dead branches
            // are removed. Branches that depend on the argument values can then fold away.
            macroBody.SubstituteExpressions(variable_map);
            macroBody.EliminateDeadBranches(null); // eliminates the case nodes caused by macro invocation

            // replace the original macro call node with body of the macro
            InstructionNode next = ins.Next;
            InstructionNode newNext = ins.List.InsertBefore(next, macroBody.Range);
            ins.Erase();
            ins = newNext.Previous;

            return true;
        }
        #endregion

        #region Compilation progress/stage events
        public event CompilationStageChangedDelegate OnCompilationStageChanged;
        public event CompilationProgressChangedDelegate OnCompilationProgressChanged;

        public CompilationPhases CompilationPhase
        {
            get
            {
                return compilationPhase;
            }
            private set
            {
                // The field is set before the event fires, so handlers read the new phase. When
                // nobody is subscribed, the event is not raised.
                compilationPhase = value;
                if (OnCompilationStageChanged == null)
                    return;

                OnCompilationStageChanged(this, value, program.module_name);
            }
        }
        #endregion

        public ITransformLogger TransformLogger
        {
            get
            {
                return transformLogger;
            }
            set
            {
                transformLogger = value;
            }
        }

        void SetupTransforms()
        {
            // kernel transform
            KernelTransformRoot = 
                new KernelTransforms.Connectors.SequentialConnector
                    {
                        new KernelTransforms.ClosureVariablePromotionTransform(), // make sure all closure variables are available in the child contexts
                        new KernelTransforms.BranchDivergenceReducerTransform(),
                        new KernelTransforms.AutoVectorizationTransform(),
                        new KernelTransforms.OptimizationPassTransform(),
                        new KernelTransforms.MemoryCoalescingTransform(),
                        new KernelTransforms.KernelInterchangeTransform(),
                        new KernelTransforms.KernelFullFlatteningTransform(),
                        new KernelTransforms.FixedSizedMatrixFlatteningTransform(),
                        new KernelTransforms.KernelDataAccessScout(),
                        new KernelTransforms.SIMDProcessingTransform(),
                        new KernelTransforms.BoundaryHandlingTransform(),

                        // NOTE: This logic needs to be in a separate transform, as we need to break the BranchDivergenceReducer's pattern matcher (N_0 * 2 + 1 needs to be broken up 
                        //       into a separate line of its own
                        new KernelTransforms.PartialSizedMatrixFlatteningTransform(),
                        new KernelTransforms.Connectors.PlatformTargetDemuxConnector
                            {
                                { new KernelTransforms.Connectors.SequentialConnector
                                                    {
                                                        new KernelTransforms.TargetSpecificOptimizationsTransform(),
                                                        new KernelTransforms.ParallelReductionTransform(), // NOTE: TargetSpecificOptimizations generates a parallel_reduction statement
                                                        new KernelTransforms.ParallelDimensionReductionTransform(), // Switch the order of parallel execution of dimensions
                                                        new KernelTransforms.LocalWindowingTransform_v2(),
                                                        new KernelTransforms.CooperativeGroupTransform(), // Distribute kernel execution of multiple of the same dimension
                                                        new KernelTransforms.SharedMemCachingTransform(), // Cache the data in shared memory
                                                        new KernelTransforms.StaticBlockSizeOptimizionTransform(),
                                                        new KernelTransforms.KernelFlatteningTransform(), // Flatten the kernel
                                                        new KernelTransforms.PromoteAssertionsTransform(),
                                                        new KernelTransforms.KernelTilingTransform(),
                                                        new KernelTransforms.RemoveSingletonMatrixDimensions(),
                                                        new KernelTransforms.KernelAdvancedPostOptimization(),
                                            }, 30 },
                                { new KernelTransforms.Connectors.SequentialConnector
                                                    {
                                                        new KernelTransforms.TargetSpecificOptimizationsTransform(),
                                                        new KernelTransforms.ParallelDimensionReductionTransform(),
                                                        new KernelTransforms.KernelFlatteningTransform(), // Flatten the kernel
                                                        new KernelTransforms.KernelTilingTransform(),
                                                        new KernelTransforms.KernelAdvancedPostOptimization(),
                                                        new Backends.CPU.CPUSkeletonCodeGeneratorPass(),
                                            }, 1 },
                                { new Backends.VivadoHLS.VivadoHLSPreparationPass(), 128 },
                                },
                        new KernelTransforms.BoundaryAccessorTransform()
                    };

            // function transforms


            // phase II
            functionTransforms_PhaseII = new List<FunctionTransforms.FunctionTransformBase>
                            {
                                new FunctionTransforms.ConvertLambdasToRegular(
                                        new LambdaExpressionResolverDelegate(this.LambdaExpressionResolver)), // perform lambda/function handle resolve in iterative kernels
                                new FunctionTransforms.FunctionInliningTransform(), // perform function inlining as early on as possible
                                new FunctionTransforms.GenericFunctionPredicator(), // specialize all (nonrecursive) generic functions at the call site
                                // optimization candidate 1
                                new FunctionTransforms.FunctionOptimizationTransform(Quasar.Compiler.FunctionTransforms.Phases.Prephase),
                                new FunctionTransforms.ImperfectLoopOptimizationTransform(),
                                new FunctionTransforms.AutoForLoopParallelizer(),
                                new FunctionTransforms.FunctionDataTransferOptimizer(),
                                new FunctionTransforms.KernelDynamicMemHandler(),
                                new FunctionTransforms.SharedMemPromotionTransform(),
                                new FunctionTransforms.AutoKernelGeneratorTransform(),
                                new FunctionTransforms.AutoFunctionInstantiation(), // generate function instances from templated functions
                                new FunctionTransforms.HighLevelInferenceTransform(),
                                new FunctionTransforms.AutoPassAsyncScalarValues(),
                                new FunctionTransforms.ModularOptimizationFw(),
                                new FunctionTransforms.FunctionOptimizationTransform(Quasar.Compiler.FunctionTransforms.Phases.Middlephase), // optimization candidate 2
                                new FunctionTransforms.AutoKernelSpecialization(), // automatically detect and generate (type,size) specialization for all templated kernels
                                new FunctionTransforms.FunctionOptimizationTransform(Quasar.Compiler.FunctionTransforms.Phases.Postphase), // optimization candidate 3
                                new FunctionTransforms.FunctionInliningTransform(), // perform function inlining a second time in case anything's been changed
                                new FunctionTransforms.DeviceFunctionParallelizableTest(),
                            };

            // phase III

            functionTransforms_PhaseIII = new List<FunctionTransforms.FunctionTransformBase>
                                {
                                    new FunctionTransforms.KernelPostProcessor(this.KernelTransformRoot, this.TransformLogger),
                                    new FunctionTransforms.BoundaryAccessorTransform()
                                };
                                    
        }

        public static Quasar.Computations.PlatformTargets ParsePlatformTargets(string targetString)
        {
            // A null target selects all platforms. Matching on names ignores case, and an unknown
            // name throws.
            if (targetString == null)
                return Quasar.Computations.PlatformTargets.Default;

            Quasar.Computations.PlatformTargets parseResult;
            if (!Enum.TryParse<Quasar.Computations.PlatformTargets>(targetString, true, out parseResult))
                throw new GenericCompilerException("Unknown target platform specified: `{0}`", targetString);
            return parseResult;
        }

        public void BeginFunctionStreamTransforms(InstructionNodes.Function function)
        {
            var isGlobal = LocalContext.IsGlobalContext;
            if (!isGlobal && CompilationPhase == CompilationPhases.CompilationAndOptimization)
            {
                var tl = TransformLogger;
                var cb = new CodeBlock(function.Content);
                tl.BeginFunction(function.Name, function.descriptor.contextName, function.MetaDescription, function.MetaReference, function.Content.LineNumberRange);
                // The untouched function body is logged as an initial pass marked as applied. This
                // gives the log a starting state that later passes can be compared against.
                tl.BeginPass(OPTPIPELINE_INITNAME, null, Quasar.Computations.PlatformTargets.Default);
                cb.PushRange(function.Content);
                tl.EndPass(true, cb);
                cb.PopRange();

                // Logging only happens for non-global functions in the optimisation phase. The
                // same condition decides whether the function is pushed onto the logging stack.
                loggingStack.Push(function);
            }

            // One flag per phase II transform. ApplyFunctionStreamTransforms writes into this
            // array by pass index, so this method has to run first for each function.
            streamTransformsApplied = new bool[this.functionTransforms_PhaseII.Count];
        }

        // returns true if any transform was applied to the function
        public bool ApplyFunctionStreamTransforms(InstructionNode ins)
        {
            bool anyApplied = false;

            // The phase decides which transform list runs. Phase III only post-processes kernels
            // and boundary accessors.
            var functionTransforms = CompilationPhase == CompilationPhases.CompilationAndOptimization ? 
                                            this.functionTransforms_PhaseII :
                                            this.functionTransforms_PhaseIII;

            // Macro definitions are skipped, as are contexts with no instruction list. Macros are
            // expanded at their call sites instead.
            if (LocalContext.First == null 
                || LocalContext.First.List == null 
                || ins.IsMacro()) //  ignore macro definitions
                return false;

            // Errors left from earlier steps are raised before any transform runs, so that no pass
            // starts from code that is already invalid.
            ThrowErrors(true);

            var cb = new CodeBlock(InstructionRange.Single(ins));
            if (!LocalContext.IsGlobalContext)
            {
                var f = LocalContext.First;
                if (f == null || !f.IsFunction())
                    return false;
            }
            // The transform logger is used only for non-global contexts. In the global context, tl
            // is null and the ?. calls skip all logging.
            ITransformLogger tl = !LocalContext.IsGlobalContext ? TransformLogger : null;
            FunctionTransforms.FunctionTransformData ftd = new FunctionTransforms.FunctionTransformData(
                LocalContext.First,
                LocalContext.IsGlobalContext,
                new Dictionary<string, VariableInfo>())
                {
                    sourceFileName = this.program.source_filename,
                    moduleName = this.program.module_name,
                    compiler = this,
                    context = this.LocalContext,
                    parentContext = this.ParentContext,
                    globalContext = this.globalContext,
                    codeBlock = cb,
                    lineNumber = this.linenumber,
                    log = tl
                };

            Utils_II.ForEach(functionTransforms,
                (ftr, index) =>
                    {
                        // call into the plugin
                        tl?.BeginPass(ftr.Name, ftr.Description, PlatformTargets.Default);
                        bool applied = ftr.StreamProcess(ftd);
                        tl?.EndPass(applied, ftd.codeBlock);

                        // The flag keeps only the result of the latest call for each pass. A pass
                        // that did something on an earlier instruction is overwritten with false
                        // if it does nothing on this one.
                        if (this.streamTransformsApplied != null && index < this.streamTransformsApplied.Length) this.streamTransformsApplied[index] = applied;
                        anyApplied = anyApplied || applied;

                        this.ThrowErrors(true);                        
                    });

            return anyApplied;
        }
    }
}
