/*
 * Rewrites matrix and vector expressions in function bodies into generated kernel functions, and
 * expands operator definitions into kernels. PostProcess walks the expression and def instructions
 * of a function body and works on a deep copy of each expression. It runs reduction-based
 * optimization gated by ReductionCallback, and applies code attributes that switch generation on
 * or off and change the threshold, SIMD width, reduction mode and VecX matching for later
 * instructions. Other expressions go to AutoKernelGeneration, which scouts candidate
 * subexpressions, filters them, and emits kernels through AutoKernelGenerationForMatch.
 * StreamProcess sends operator instructions to ExpandOperator, which turns the operator's
 * replacement expression into a kernel and erases the operator instruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Text;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;
using Quasar.Computations;

namespace Quasar.Compiler.FunctionTransforms
{
    [FunctionTransform("Automatic kernel generator")]
    [System.ComponentModel.Description("Automatically generates kernel functions for high-level matrix operations, such as C[:,2]=(B[:,1]-3).*A[:,k]")]
    public partial class AutoKernelGeneratorTransform : FunctionTransformBase
    {
        /// <summary>
        /// Default generator type: it is passed to ExtractSearchExpression, and when it is
        /// GenerateForLoop the scout is run with ScoutFlags.ForLoopGenerator.
        /// </summary>
        public GeneratorTypes defaultGeneratorType;
        /// <summary>
        /// Minimum expression depth before a kernel is generated; when null, PostProcess uses the
        /// compiler setting for host functions and 0 for other functions.
        /// </summary>
        public int? generatorThreshold = null;
        /// <summary>
        /// SIMD width handed to the generator; null means 1.
        /// </summary>
        public int? generatorSimdWidth = null;
        public GenerateReductionModes generateReduction;
        /// <summary>
        /// Starting VecX matching mode for PostProcess; a function_transform attribute can replace
        /// it for the rest of the walk.
        /// </summary>
        public bool enableVecXMatching = false;

        /// <summary>
        /// Receives the kernels built by AutoKernelGenerationForMatch, both from
        /// AutoKernelGeneration and from operator expansion.
        /// </summary>
        public List<InstructionNode> generatedKernels;
        /// <summary>
        /// Used only by ExpandOperator to build its DefaultCallback; AutoKernelGeneration takes its
        /// provider as a parameter instead.
        /// </summary>
        public IContextProvider contextProvider;
        private const int BLACK = 0;
        private const int WHITE = 1;
		/// <summary>
		/// Passed through to AutoKernelGenerationForMatch by AutoKernelGeneration; ExpandOperator
		/// always passes true.
		/// </summary>
		public bool compileGeneratedKernels = true;

        /// <summary>
        /// Accepts or rejects a reduction match: false for any node nested under an array indexer,
        /// and false for an assignment whose left side is an indexer when the search pattern's left
        /// side is a plain variable, so C[:,1] = ... is not matched by a pattern of the form x =
        /// ....
        /// </summary>
        public static bool ReductionCallback(MatchResult m)
        {
            var node = m.node;

            if (HasArrayIndexerParent(node))
                return false;

            if (node.symbol.IsAssignmentOperator()) // special case for matrix multiplications: ensure that some part of the expression is an array indexer
                if ((node.children[0].IsArrayIndexer() || node.children[0].IsArray2ndLevelIndexer()) && m.reduction.searchExpression.children[0].IsVariableRef())
                    return false;

            return true;
        }

        /// <summary>
        /// Tests only ancestors, not the node itself, and returns true for an indexer at any
        /// height, not just the direct parent; a root node yields false.
        /// </summary>
        private static bool HasArrayIndexerParent(ExpressionTreeNode node)
        {
            while (node.parent != null)
            {
                if (node.parent.IsArrayIndexer() || node.parent.IsArray2ndLevelIndexer())
                    return true;

                node = node.parent;
            }

            return false;
        }

        public override bool PostProcess(FunctionTransformData ftd)
        {
            if (ftd.FunctionDescriptor.flags.HasFlag(FunctionFlags.RunOnHost) || ftd.FunctionDescriptor.flags.HasFlag(FunctionFlags.RunOnHost))
                return false; // don't apply to methods only called at the host

            // Reduces to: host functions always, other functions only when kernel dynamic memory
            // is enabled.
            if (ftd.FunctionDescriptor.functionType == FunctionTypes.HostFunction ||
                (ftd.FunctionDescriptor.functionType != FunctionTypes.HostFunction && ftd.compiler.Settings.EnableKernelDynamicMemory)) // allow explicit use of this transform for dynamic kernel compilation
            {
                bool restituted = false;

                bool isHostFunction = ftd.FunctionDescriptor.functionType == FunctionTypes.HostFunction;
                var autoKernelGeneration = ftd.compiler.autoKernelGeneration;
                // An explicit field value wins; otherwise host functions use the compiler setting
                // and non-host functions use 0, so any depth qualifies there.
                var threshold = this.generatorThreshold ?? (isHostFunction ? ftd.compiler.Settings.AutoKernelGeneratorThreshold : 0);
                var simdWidth = this.generatorSimdWidth ?? 1;
                var generateReduction = this.generateReduction;
                var enableVecXMatching = this.enableVecXMatching;

                // Set only by the kernel_fusion attribute branch and never reset, so it stays true
                // for every later instruction of this walk.
                bool barrier = false;
                foreach (InstructionNode ins in InstructionList.LocalWalker(ftd.Body))
                {
                    ftd.compiler.SetCurrentInstruction(ins);

                    // Only expression statements and def declarations are candidates.
                    if (ins.Type != InstructionTypes.II_EXPRESSION && ins.Type != InstructionTypes.II_EXPRESSION &&
                        !ins.IsKeyword(KeywordTypes.KW_DEF))
                        continue;

                    if (ins.Expr == null)
                        continue;
                    // The copy is what gets rewritten; it replaces the instruction's expression
                    // only through OptimizedExpr, and only when some step changed it.
                    ExpressionTreeNode expr = ins.Expr.DeepCopy();

                    bool isDeclarationStatement = ins.IsKeyword(KeywordTypes.KW_DEF);

                    // Clearing Processed on function calls lets the reduction optimizer reconsider
                    // them.
                    foreach (ExpressionTreeNode child in expr)
                        if (child.symbol.type == SymbolTypes.Function || child.symbol.type == SymbolTypes.MemberFunction)
                            child.flags &= (~ExpressionTreeNode.Flags.Processed);

                    if (ftd.compiler.PerformReductionBasedExprOptimization(expr, ins.TVS, ReductionCallback, null))
                    {
                        ins.OptimizedExpr = expr;
                        restituted = true;
                    }


                    // A code attribute only changes the settings used for the following
                    // instructions; it is never itself turned into a kernel.
                    if (expr.IsCodeAttribute())
                    {
                        CodeFactory.CodeAttribute ca = new CodeFactory.CodeAttribute(expr);
                        if (ca.name == "function_transform" && ca.@params["enable"] == "kernel_generator")
                        {
                            autoKernelGeneration = true;
                            // Each nullable cast yields null when the parameter is absent, so the
                            // current value is kept.
                            threshold = (int?)ca.@params["threshold"] ?? threshold;
                            simdWidth = (int?)ca.@params["simd_width"] ?? simdWidth;
                            // no_reduction true gives None and false gives Global; when absent,
                            // None stays None and anything else, including Local, becomes Global.
                            generateReduction = ((bool?)ca.@params["no_reduction"] ?? (generateReduction == GenerateReductionModes.None)) ? GenerateReductionModes.None : GenerateReductionModes.Global;
                            // Unlike the other parameters, an absent vecx_matching resets to false
                            // rather than keeping the current value.
                            enableVecXMatching = (bool?)ca.@params["vecx_matching"] ?? false;
                        }
                        else if (ca.name == "function_transform" && ca.@params["disable"] == "kernel_generator")
                        {
                            autoKernelGeneration = false;
                        }
                        else if (ca.name == "kernel_fusion" && ca.@params["barrier"] == null ||
                            ca.name == "function_transform" && ca.@params["enable"] == "kernel_generator")
                        {
                            autoKernelGeneration = true;
                            barrier = true;
                            threshold = 0;
                            enableVecXMatching = true;
                            generateReduction = GenerateReductionModes.Local;
                        }
                    }
                    else
                    {
                        // Runs when generation is enabled by the compiler or an attribute, and
                        // also for non-host functions when the compiler's automatic generation is
                        // off.
                        if (autoKernelGeneration ||
                            (ftd.FunctionDescriptor.functionType != FunctionTypes.HostFunction && !ftd.compiler.autoKernelGeneration))
                        {
                            // A def statement is passed as hasOutput, so the root of a declaration
                            // is marked Processed in AutoKernelGeneration.
                            bool generated = AutoKernelGeneration(ftd.compiler, ftd, expr, ftd.compiler.Program.source_filename, ins.LineNumber, isHostFunction, threshold, simdWidth, null, isDeclarationStatement, false, generateReduction, barrier, enableVecXMatching);
                            restituted |= generated;
                            if (generated)
                            {
                                // After kernels are generated, processed flags are cleared and the
                                // reduction optimizer runs again over the rewritten tree before it
                                // is stored.
                                expr.ClearProcessedFlag();
                                expr.CopyFrom(ftd.compiler.PerformReductionBasedExprOptimization(expr, true, ins.TVS));
                                ins.OptimizedExpr = expr;
                            }
                        }
                    }
                }
                return restituted;
            }
            return false;
        }

        /// <summary>
        /// Expands every operator expression in the code block; simdImplied is true, so any
        /// expansion reports a change.
        /// </summary>
        public override bool StreamProcess(FunctionTransformData ftd)
        {
            bool simdImplied = true;
            bool restituted = false;

            foreach (InstructionNode ins in ftd.codeBlock.Range)
            {
                if (ins.IsNop())
                    continue;

                InstructionTypes type = ins.Type;

                switch (type)
                {
                    case InstructionTypes.II_EXPRESSION:
                        if (ins.IsOperator())
                        {
                            ExpandOperator(ftd.compiler, ins);
                            restituted |= simdImplied;
                        }
                        break;
                }
            }
            return restituted;
        }

        /// <summary>
        /// Builds a kernel from an operator's replacement expression, names it from the operator
        /// and its variable types, inserts it before the following instruction and removes the
        /// operator instruction.
        /// </summary>
        private void ExpandOperator(Compiler compiler, InstructionNode ins)
        {
            InstructionNodes.Operator oper = (InstructionNodes.Operator)ins;
            ExpressionTreeNode searchExpr = oper.SearchExpr;
            ExpressionTreeNode replacementExpr = oper.ReplacementExpr;

            var matrixDescriptors = new Dictionary<ExpressionTreeNode, int>(new CodeFactory.ReferenceExpressionTreeNodeEqualityComparer());
            var replacedExpressions = new List<ExpressionTreeNode>();
            int tmp = 0;

            ExpressionTree.AddTypeSpec(replacementExpr, searchExpr); // Needed for finding the `size` parameter
            // With IgnoreType the scout must list the whole replacement expression as replaceable;
            // otherwise the operator cannot be expanded and an exception is thrown.
            AutoKernelGenerationScout(new DefaultCallback(compiler, contextProvider), new AKGContext(), replacementExpr, 0, ref tmp, matrixDescriptors, replacedExpressions, ScoutFlags.IgnoreType);

            if (!replacedExpressions.Contains(replacementExpr))
                throw new GenericCompilerException("Cannot expand operator `{0}`!", replacementExpr.ToString());

            // Type inference runs inside the operator's context; the finally block pops that
            // context and clears the stack even when inference throws.
            var context = oper.PushContext(compiler);
            try
            {
                compiler.TypeInferenceForExpression(ref replacementExpr);
                oper.ReplacementExpr = replacementExpr;

                if (replacementExpr.TypeInfo.typeSpec == QValue.Types.QVT_VOID)
                {
                    throw new GenericCompilerException("Operator `{0}`: can not deduce the type of the result!", searchExpr.ToString());
                }
            }
            finally
            {
                compiler.Contexts.Pop(true);
                compiler.Stack.Clear();
            }

            // The name drops the first three characters of the operator enum name and appends each
            // variable's type, with unknown types as "unk"; for OP_INDEX this gives "index_" plus
            // the types, and non-word characters become underscores.
            string name = null;
            if (searchExpr.symbol.type == SymbolTypes.Operator)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(((OperatorTypes)searchExpr.symbol.value).ToString().Substring(3).ToLower());
                sb.Append("_");
                sb.Append(string.Join("_", searchExpr.variables.Values.Select(
                    (child) => (child.typeSpec == QValue.Types.QVT_VOID ? "unk" : child.ToString())).ToArray()));
                name = sb.ToString();
                name = System.Text.RegularExpressions.Regex.Replace(name, @"[^\w]", "_");
            }

            // Index and slice operators are generated without an added context.
            bool addContext = !searchExpr.symbol.IsOperator(OperatorTypes.OP_INDEX) &&
                               !searchExpr.symbol.IsOperator(OperatorTypes.OP_SLICE);

            // Captured before erasing so the kernel is inserted where the operator instruction
            // stood.
            InstructionNode after = ins.Next; // insert before this

            replacementExpr.flags |= ExpressionTreeNode.Flags.Processed; // to prevent other transforms from being applied
            AutoKernelGenerationForMatch(compiler, replacementExpr, searchExpr, ins.LineNumber, ref after, false, true, null, Algorithms.Default,
                GeneratorTypes.GenerateKernelFunction, addContext, false, true, true, GenerateReductionModes.Global, 1, name, generatedKernels);
            ins.Erase();
        }

        /// <summary>
        /// Scouts node for replaceable subexpressions, applies a chain of skip rules to each, and
        /// generates a kernel for every survivor whose variable types are all known; returns true
        /// when any kernel was generated.
        /// </summary>
        public bool AutoKernelGeneration(Compiler compiler, IContextProvider contextProvider, ExpressionTreeNode node, string source_filename, LineNumberRange line_number,
            bool isHostFunction, int threshold, int simdWidth, Func<ExpressionTreeNode, int, bool> userAccept = null, bool hasOutput = false, bool autoInlining = false,
            GenerateReductionModes generateReduction = GenerateReductionModes.Global, bool noSentinel = false, bool enableVecXMatching = false, bool reportInfoAndWarnings = true)
        {
            var matrixDescriptors = new Dictionary<ExpressionTreeNode, int>(new CodeFactory.ReferenceExpressionTreeNodeEqualityComparer());
            var replacedExpressions = new List<ExpressionTreeNode>();

            DefaultCallback callback = new DefaultCallback(compiler, contextProvider);
            bool restituted = false;
            int tmp = 0;

            AKGContext context = new AKGContext { isDeviceOrKernelFunction = !isHostFunction };
            // Expressions already handled by this generator are left unchanged.
            if (node.flags.HasFlag(ExpressionTreeNode.Flags.AKG_Processed))
                return false;

            try
            {
                // A failure during scouting is reported as an internal optimizer warning and the
                // whole expression is skipped.
                AutoKernelGenerationScout(callback, context, node, 0, ref tmp, matrixDescriptors, replacedExpressions,
                    (isHostFunction ? ScoutFlags.IsHostFunction : 0) | (enableVecXMatching ? ScoutFlags.EnableVecX : 0) |
                    (defaultGeneratorType == GeneratorTypes.GenerateForLoop ? ScoutFlags.ForLoopGenerator : 0));
            }
            catch (Exception)
            {
                compiler.stdOut.WriteLine("{0} - Line {1}: Warning: internal optimizer error.", RuntimeSystem.GetFileName(source_filename, compiler.Settings.OSAgnosticPathHandling), line_number);
                return false;
            }

            for (int i = 0; i < replacedExpressions.Count; ++i)
            {
                Algorithms algorithm;
                GeneratorTypes generatorType;
                ExpressionTreeNode original = replacedExpressions[i];
                // Each scouted entry is replaced by its extracted search expression, which also
                // determines the algorithm and generator type.
                replacedExpressions[i] = ExtractSearchExpression(callback, replacedExpressions[i], matrixDescriptors, null, new Dictionary<ExpressionTreeNode, string>(),
                    isHostFunction, defaultGeneratorType, noSentinel, out algorithm, out generatorType);

                replacedExpressions[i].flags |= node.flags & ExpressionTreeNode.Flags.Processed;

                // Reductions, matrix products, vector-matrix-vector products and the root of a
                // declaration are marked Processed so later passes leave them alone.
                if (algorithm == Algorithms.ParallelReduction || algorithm == Algorithms.MatrixMultiplication || algorithm == Algorithms.VectorMatrixVectorMultiplication || (hasOutput && original.IsRoot))
                    replacedExpressions[i].flags |= ExpressionTreeNode.Flags.Processed;

                int expressionDepth = GetExpressionDepth(context, replacedExpressions[i]);

                // Shallow expressions are skipped unless some variable is a non-scalar matrix;
                // with the host default threshold this filters trivial statements.
                if (expressionDepth < threshold && !AnyVariableHasNonScalarMatrixType(replacedExpressions[i])) // and if any of the input references is a matrix --> expose SIMD or scalar vectorization
                    continue;

                if (userAccept != null && !userAccept(replacedExpressions[i], expressionDepth))
                    continue;

                // When every node is scalar or of fixed length and no node has a nontrivial
                // filter, the entry is skipped unless VecX matching is on; even then it is skipped
                // inside the second argument of size or in an assert call.
                if (replacedExpressions[i].All((n) => n.TypeInfo.IsScalar() || n.TypeInfo.typeLength.HasValue) &&
                    !replacedExpressions[i].Any((n) => GetFilterForNode(context, n, out var filter) && !(filter is ConstantVal || (filter is Aggregator && n.children.Length == 1))))
                {
                    if (!enableVecXMatching || IsSizeSlice(original))
                        continue;
                    if (enableVecXMatching && node.IsFunction("assert"))
                        continue;
                }

                // Nothing to vectorize when all nodes are scalars, non-expandable typed objects or
                // enum values.
                if (replacedExpressions[i].All((n) => n.TypeInfo.IsScalar() || (n.TypeInfo.typeSpec == QValue.Types.QVT_TYPEDOBJECT && !IsExpandableTypedObject(n.TypeInfo.typedObjectDef)) || n.TypeInfo.typeSpec == QValue.Types.QVT_ENUMVALUE))
                    continue;

                // Plain default or constructor expressions over variables, scalars, operators,
                // vector expressions or constant-sliced fixed-size arrays are left for SIMD
                // processing instead of a kernel.
                if ((algorithm == Algorithms.Default || algorithm == Algorithms.MatrixConstructor) && !enableVecXMatching && IsEligableForSIMDProcessing(replacedExpressions[i].TypeInfo) &&
                    replacedExpressions[i].All((c) => (c.IsVariableRef() || c.symbol.type == SymbolTypes.Scalar || c.symbol.type == SymbolTypes.Operator || c.symbol.type == SymbolTypes.ArrayIndexer || c.IsVectorExpr() ||
                    (c.IsArrayIndexer(out string name) && c.children.All(IsConstantSlice) && contextProvider.GetLocalVariableType(name).fixedMatrixSize != null)) || (GetFilterForNode(context, c, out var filter) && !filter.AcceptAsVecX)))
                    continue;

                var variables = replacedExpressions[i].Root.variables;

                // A plain assignment or declaration of a leaf value is not worth a kernel.
                if (replacedExpressions[i].symbol.IsOperator(OperatorTypes.OP_ASSIGN) && (replacedExpressions[i].children[0].IsVariableRef() || replacedExpressions[i].children[0].IsVariableDecl()) && replacedExpressions[i].children[1].IsLeaf)
                    continue;

                // Counts variables whose type is static; a partial count triggers a warning naming
                // the variables typed void, and only a full count allows generation after
                // CheckTypes passes.
                int inferableDecls = variables.Values.Count(v => v.IsStatic);
                if (inferableDecls > 0 && inferableDecls < replacedExpressions[i].variables.Count) // check if all types are known or could be deduced except for variables...
                { // ... including static variables
                    if (reportInfoAndWarnings)
                    {
                        var buf = new StringBuilder();
                        foreach (var name in variables.Keys)
                            if (variables[name].typeSpec == QValue.Types.QVT_VOID)
                            {
                                if (buf.Length > 0)
                                    buf.Append(", ");
                                buf.Append("`");
                                buf.Append(name);
                                buf.Append("`");
                            }
                        compiler.ShowWarning(line_number, replacedExpressions[i].symbol, compiler.Settings.ShowMissedOptOpportunities, WarningTypes.MissedOpportunityForOptimization,
                            "Missed opportunity for optimization for `{0}`: could not determine the type of the variables {1}.", replacedExpressions[i].ToString(), buf.ToString());
                    }
                }
                else if (inferableDecls == variables.Count &&
                    CheckTypes(context, replacedExpressions[i], compiler, line_number, algorithm, !isHostFunction, enableVecXMatching))  // all types are known
                {
                    // Non-global reductions insert after the first node of the local context;
                    // global mode inserts at the containing function at global scope.
                    InstructionNode insertPoint = generateReduction != GenerateReductionModes.Global ? compiler.LocalContext.First.Next : compiler.GetContainingFunctionAtGlobalScope();
                    restituted |= AutoKernelGenerationForMatch(compiler, replacedExpressions[i], null, line_number, ref insertPoint, true, isHostFunction, contextProvider,
                        algorithm, generatorType, true, autoInlining, compileGeneratedKernels, reportInfoAndWarnings,
                        generateReduction, simdWidth, null, generatedKernels);
                }
            }

            return restituted;
        }

        /// <summary>
        /// True for a constant scalar, vector or sequence index argument.
        /// </summary>
        private bool IsConstantSlice(ExpressionTreeNode arg)
        {
            return arg.IsConstantScalar() || arg.IsConstantVector() || arg.IsConstantSequence();
        }

        /// <summary>
        /// True when the node or one of its ancestors is the second argument of a two-argument size
        /// call.
        /// </summary>
        static bool IsSizeSlice(ExpressionTreeNode node)
        {
            while (node.parent != null)
            {
                if (node.parent.IsFunction("size", 2) && object.ReferenceEquals(node, node.parent.children[1]))
                    return true;

                node = node.parent;
            }

            return false;
        }

        bool AnyVariableHasNonScalarMatrixType(ExpressionTreeNode node) // checks if at least one variable is not a scalar matrix
        {
            CodeFactory.ReferenceExpressionTreeNodeEqualityComparer comparer = new CodeFactory.ReferenceExpressionTreeNodeEqualityComparer();

            foreach (ExpressionTreeNode child in node.Where((n) => n.IsVariableRef() || n.IsArrayIndexer() || n.IsArray2ndLevelIndexer()))
            {
                var ti = child.TypeInfo;
                if (ti.typeSpec == QValue.Types.QVT_MATRIX && ti.GetElementType().typeSpec == QValue.Types.QVT_SCALAR) // matrix of primitive types
                {
                    // -1 when the node has no parent; that case returns true in the check below.
                    int argIndex = child.parent != null ? child.parent.children.IndexOf(child, comparer) : -1;

                    // A scalar-element matrix counts unless it is an argument of a function with a
                    // registered filter whose type for that argument is not Default.
                    if (child.parent == null || !child.parent.IsFunction(out string name) || !filters.TryGetValue(name, out var filter) || filter.GetArgType(argIndex) == FilterArgTypes.Default)
                        return true;
                }
            }

            return false;
        }
    }
}
