/*
 * Generates kernel code for two kinds of matched expressions: reductions (sum, prod, min, mindim,
 * max, maxdim, mean) and matrix or vector products. Each generator's Initialize must run first,
 * because it sets the dimensionality, the output mode and the chosen reduction type or product
 * algorithm that every later step reads. AppendCustomKernelFunctionArgs then either returns the
 * output from the kernel as a captured closure variable or passes it in as an input argument.
 * GetRootExpression and PlaceExpression build the loop body, while AddOutputInitialization and
 * GenerateOutputMatrix emit the code that prepares the output before the loop or the parallel_do
 * call. In the matrix generator, ExpandExpression stores the operand dimension expressions that
 * the size assertions, the output allocation and the parallel_do extent are built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Profiler;
using Quasar.Resources;
using Quasar.TypeSystem;

namespace Quasar.Compiler.FunctionTransforms {
    public partial class AutoKernelGeneratorTransform : FunctionTransformBase {

        #region generators

        private sealed partial class ParallelReductionGenerator : GeneratorBase {

            /// <summary>
            /// Reads the input rank from the first child and, when a second child is present, takes
            /// the reduction dimension from it; the output rank and the per-variable access
            /// modifiers are set from these.
            /// </summary>
            public override void Initialize() {
                base.Initialize();
                dimensionality = match.children[0].TypeInfo.max_dims;
                parallelReductionType = GetParallelReductionType();

                if (match.children.Length == 2) {
                    // The return value of IsConstantInt is ignored, so only the out value is used.
                    match.children[1].IsConstantInt(out reductionDimension);
                }
                // Reducing along the last dimension drops that dimension; reducing along any other
                // keeps the rank and later gives that dimension size 1. Example: rank 3 reduced
                // along dimension 2 gives output rank 2, and along dimension 0 gives output rank
                // 3.
                outputDimensionality = reductionDimension != dimensionality - 1 
                    ? dimensionality : dimensionality - 1;

                // Determine whether the kernel can have return values
                has_kernel_retval = Utils_II.IsScalar(match.TypeInfo)
                    || Utils_II.IsVecXType(match.TypeInfo)
                    || Utils_II.IsCubeXType(match.TypeInfo);

                // Reductions always write to an output, whether it is returned from the kernel or
                // passed in as an argument.
                has_output = true;
                match.TypeInfo = Utils_II.RemoveFlag(match.TypeInfo, QTypeInfo.Flags.None);

                // The entries are copied to an array first, so the dictionary can be written
                // inside the loop without being enumerated at the same time.
                foreach (var kvp in match.variables.ToArray()) {
                    if (IsMatrixType(kvp.Value)) {
                        // The modifier is set on a copy, and the copy then replaces the dictionary
                        // entry.
                        var mdType = kvp.Value.Copy();
                        SetDefaultUncheckedModifier(ref mdType.access_modifier);
                        match.variables[kvp.Key] = mdType;
                    }
                }
            }

            /// <summary>
            /// Maps the matched function name to a reduction kind through a lookup table; mindim
            /// and maxdim share the ids of min and max. A null or unknown name throws
            /// NotImplementedException.
            /// </summary>
            private ParallelReductionType GetParallelReductionType() {
                string fname = match.GetFunctionName();
                ParallelReductionType prt;
                if (fname != null) {
                    // The table is built on first use and reused after that.
                    if (reductionFunctionIds == null) {
                        reductionFunctionIds = new Dictionary<string, int>(7)
                        {
                            { "sum",    0 },
                            { "prod",   1 },
                            { "min",    2 },
                            { "mindim", 2 },
                            { "max",    3 },
                            { "maxdim", 3 },
                            { "mean",   4 }
                        };
                    }
                    int id;
                    if (reductionFunctionIds.TryGetValue(fname, out id)) {
                        switch (id) {
                            case 0: prt = ParallelReductionType.Sum; break;
                            case 1: prt = ParallelReductionType.Prod; break;
                            case 2: prt = ParallelReductionType.Min; break;
                            case 3: prt = ParallelReductionType.Max; break;
                            case 4: prt = ParallelReductionType.Mean; break;
                            default: throw new NotImplementedException();
                        }
                    } else {
                        throw new NotImplementedException();
                    }
                } else {
                    throw new NotImplementedException();
                }
                return prt;
            }

            /// <summary>
            /// True when the reduction collapses everything to a value with zero dimensions.
            /// </summary>
            private bool HasScalarOutput {
                get { return match.TypeInfo.max_dims == 0; }
            }
                        
            /// <summary>
            /// A returned output becomes an out argument plus a captured closure variable. Only
            /// prod, min and max also get the KernelOutputArgument flag; sum and mean do not. When
            /// the output is not returned, it is passed in as an input argument with a size-free
            /// type.
            /// </summary>
            protected override void AppendCustomKernelFunctionArgs(FunctionDescriptor kfd, List<ArgumentDecl> inArgs, List<ArgumentDecl> outArgs) {
                if (has_kernel_retval) {
                    outArgs.Add(CreateArgumentDecl(OUTPUT_ARG_NAME, this.match.TypeInfo.Copy()));
                    var closureType = TypedFieldFlags.Captured;
                    if (parallelReductionType == ParallelReductionType.Prod
                        || parallelReductionType == ParallelReductionType.Min
                        || parallelReductionType == ParallelReductionType.Max) {
                            closureType |= TypedFieldFlags.KernelOutputArgument;
                    }
                    kfd.closureVars.AddField(new TypedFieldInfo(OUTPUT_ARG_NAME, match.TypeInfo.Copy(), closureType));
                } else {
                    inArgs.Add(CreateArgumentDecl(OUTPUT_ARG_NAME, AutoMakeReturnTypeSizeFree(match.TypeInfo).Copy()));
                    if (IsMatrixType(inArgs[0].type)) {
                        SetDefaultUncheckedModifier(ref inArgs[0].type.access_modifier);
                    }
                }
            }

            /// <summary>
            /// A deep copy, so later rewriting of the body leaves the matched tree unchanged.
            /// </summary>
            protected override ExpressionTreeNode GetRootExpression() {
                return match.children[0].DeepCopy();
            }

            /// <summary>
            /// Builds the postfix form of "target op= value", where op is += for sum and mean, *=
            /// for prod, and min or max assignment for the other two. A scalar output is the target
            /// itself. A vector output is indexed by the non-reduced position, and a higher-rank
            /// output is indexed by every position with 0 in the reduced slot.
            /// </summary>
            protected override void PlaceExpression(CodeBlock snippet, ExpressionTreeNode root) {
                OperatorTypes reductionOp = OperatorTypes.OP_ADD_ASSIGN;
                switch (parallelReductionType)
                {
                    case ParallelReductionType.Sum:
                    case ParallelReductionType.Mean:
                        reductionOp = OperatorTypes.OP_ADD_ASSIGN;
                        break;
                    case ParallelReductionType.Prod:
                        reductionOp = OperatorTypes.OP_MULTIPLY_ASSIGN;
                        break;
                    case ParallelReductionType.Min:
                        reductionOp = OperatorTypes.OP_MIN_ASSIGN;
                        break;
                    case ParallelReductionType.Max:
                        reductionOp = OperatorTypes.OP_MAX_ASSIGN;
                        break;
                }

                var pb = new PostFixExpressionBuilder();
                if (HasScalarOutput) {
                    pb.variableRef(OUTPUT_ARG_NAME, match.TypeInfo);
                } else {
                    // Special case: Optimize vector index
                    if (match.TypeInfo.max_dims == 1) {
                        // Example: input rank 2 reduced along dimension 0 pushes only pos[1],
                        // giving out[pos[1]].
                        for (int i = 0; i < this.dimensionality; i++) {
                            if (i != reductionDimension) {
                                pb.constant(i);
                                pb.arrayIndexer("pos", 1, QTypeInfo.Int);
                            }
                        }
                        pb.arrayIndexer(OUTPUT_ARG_NAME, 1, match.TypeInfo.GetElementType());
                    } else {
                        // Example: rank 3 reduced along dimension 1 gives out[pos[0], 0, pos[2]],
                        // so every position along the reduced axis accumulates into the same
                        // element.
                        for (int i = 0; i < outputDimensionality; i++) {
                            if (i != reductionDimension) {
                                pb.constant(i);
                                pb.arrayIndexer("pos", 1, QTypeInfo.Int);
                            } else {
                                pb.constant(0);
                            }
                        }
                        pb.arrayIndexer(OUTPUT_ARG_NAME, outputDimensionality, match.TypeInfo.GetElementType());
                    }
                }
                pb.val(root);
                // For mean, each term is multiplied by NORM_CONST, which AddOutputInitialization
                // sets to the reciprocal of the element count. The sum of the scaled terms is then
                // the mean; with 4 elements, each term is multiplied by 0.25.
                if (parallelReductionType == ParallelReductionType.Mean) {
                    var targetType = HasScalarOutput ? match.TypeInfo : match.TypeInfo.GetElementType();
                    pb.variableRef(NORM_CONST, targetType);
                    pb.op(OperatorTypes.OP_MULTIPLY, targetType);
                }
                pb.op(reductionOp, match.TypeInfo);

                // Optimize register index
                var opt = OptimizeConstantVectorIndices((ExpressionTreeNode)pb, null);
                // Several positions update the same output element, so a kernel_accumulator
                // attribute records the target (the assignment's left child) and the reduction
                // operator.
                if (!this.HasScalarOutput) {
                    // Mark the instructions as none-independent
                    snippet.InsertCodeAttribute(snippet.End, autoKernelLineNumber,
                        new CodeAttribute("kernel_accumulator", new CodeAttributeParameters
                        {
                            {"name", opt.children[0]},
                            {"type", ExpressionCompiler.operatorList[(byte)reductionOp]}
                        })
                    );
                }
                base.PlaceExpression(snippet, opt);
            }
            
            /// <summary>
            /// Assigns the identity of the reduction to the output: 0 for sum and mean, 1 for prod,
            /// the type's maxvalue for min and its minvalue for max. Integer, complex or real
            /// literals are chosen to match the result type.
            /// </summary>
            private void AddOutputInitialization(CodeBlock snippet) {
                var pb = new PostFixExpressionBuilder();
                pb.variableRef(OUTPUT_ARG_NAME);
                switch (parallelReductionType)
                {
                    case ParallelReductionType.Sum:
                    case ParallelReductionType.Mean:
                        if (match.TypeInfo.flags.HasFlag(QTypeInfo.Flags.Integer)) {
                            pb.constant(0);
                        } else if (Utils_II.IsComplexScalar(match.TypeInfo)) {
                            pb.constant(new Complex(0.0));
                        } else {
                            pb.constant(0.0);
                        }
                        break;
                    case ParallelReductionType.Prod:
                        if (match.TypeInfo.flags.HasFlag(QTypeInfo.Flags.Integer)) {
                            pb.constant(1);
                        } else if (Utils_II.IsComplexScalar(match.TypeInfo)) {
                            pb.constant(new Complex(1.0));
                        } else {
                            pb.constant(1.0);
                        }
                        break;
                    case ParallelReductionType.Min:
                        // For vector result types, the element type names the limit, so maxvalue
                        // and minvalue give a scalar bound.
                        pb.typeName(Utils_II.IsVecXType(match.TypeInfo) ? match.TypeInfo.GetElementType().ToString() : match.TypeInfo.ToString());
                        // Use max value to start off with
                        pb.function("maxvalue", 1);
                        break;
                    case ParallelReductionType.Max:
                        pb.typeName(Utils_II.IsVecXType(match.TypeInfo) ? match.TypeInfo.GetElementType().ToString() : match.TypeInfo.ToString());
                        // Use min value to start off with
                        pb.function("minvalue", 1);
                        break;
                }

                // A non-scalar output becomes identity * ones(shape), with 1 in the reduced
                // dimension. Example: dims [m, n] reduced along 0 with output rank 2 gives
                // identity * ones(1, n).
                if (!this.HasScalarOutput) {
                    for (int i = 0; i < this.outputDimensionality; i++) {
                        if (i != reductionDimension) {
                            pb.val(dimExpr);
                            pb.constant(i);
                            pb.arrayIndexer(1, QTypeInfo.Int);
                        } else {
                            pb.constant(1);
                        }
                    }
                    pb.function("ones", this.outputDimensionality);
                    pb.mul();
                }
                pb.assign();

                // Have to optimize output initialization because of the ones call at the end
                var outInit = OptimizeConstantVectorIndices(pb, null);

                // The output initialization is placed at snippet.First.Next.
                snippet.InsertExpressionInstruction(snippet.First.Next, autoKernelLineNumber, outInit);
                // For mean, NORM_CONST is 1.0 divided by the product of all dims for a scalar
                // result, or by the size of the reduced dimension otherwise. Example: a 3x4 input
                // gives 1/12 to a scalar result, or 1/4 when reduced along dimension 1.
                if (parallelReductionType == ParallelReductionType.Mean) {
                    var targetType = HasScalarOutput ? match.TypeInfo : match.TypeInfo.GetElementType();
                    pb = new PostFixExpressionBuilder();
                    pb.variableRef(NORM_CONST, targetType);
                    pb.constant(1.0);
                    pb.val(dimExpr);
                    if (HasScalarOutput) {
                        pb.function("prod", 1, QTypeInfo.Int);
                    } else {
                        pb.constant(reductionDimension);
                        pb.arrayIndexer(1, QTypeInfo.Scalar);
                    }
                    pb.op(OperatorTypes.OP_DIVIDE, targetType);
                    pb.assign(targetType);
                    var normInit = OptimizeConstantVectorIndices(pb, null);
                    snippet.InsertExpressionInstruction(snippet.First.Next, autoKernelLineNumber, normInit);
                    this.normalizationConstant = ExpressionTreeNodeUtils.MakeVariableRef(NORM_CONST, targetType);
                    // The constant is added to the kernel's closure variables only when a kernel
                    // function definition exists, so the kernel body can read it.
                    if (kernelFuncDef != null) {
                        kernelFuncDef.descriptor.closureVars.AddField(new TypedFieldInfo(NORM_CONST, targetType));
                    }
                }
            }

            protected override void GenerateForLoop(CodeBlock snippet, ExpressionTreeNode root) {
                // The output is initialized before the loop, so the first accumulation starts from
                // the identity.
                AddOutputInitialization(snippet);
                base.GenerateForLoop(snippet, root);
            }

            /// <summary>
            /// Initializes the output, then emits the parallel_do call over the kernel. The call
            /// takes the extent, the output (when it is not returned), every matched variable and
            /// the kernel function itself.
            /// </summary>
            protected override void PlaceParallelDo(CodeBlock snippet, Quasar.Compiler.InstructionNodes.Function kernelFuncDef) {
                AddOutputInitialization(snippet);
                var pb = new PostFixExpressionBuilder();
                // When the kernel returns the output, the output is pushed first so that the final
                // assign stores the result of parallel_do in it.
                if (has_kernel_retval) {
                    pb.variableRef(OUTPUT_ARG_NAME);
                }
                pb.val(this.GetParallelDoDimExpr());
                if (!has_kernel_retval) {
                    pb.variableRef(OUTPUT_ARG_NAME);
                }
                foreach (String var in match.variables.Keys) {
                    pb.variableRef(var);
                }
                pb.variableRef(kernelFuncDef.descriptor.name);
                pb.function("parallel_do", 1 + kernelFuncDef.descriptor.inArgs.Length);
                if (has_kernel_retval) {
                    pb.assign();
                }
                var expr = new Quasar.Compiler.InstructionNodes.Expression(autoKernelLineNumber, pb);
                snippet.AppendInstruction(expr);
            }
        }

        private sealed partial class MatrixMultiplicationGenerator : GeneratorBase {

            /// <summary>
            /// Per-dimension expressions of the left and right operands, filled by ExpandExpression
            /// and used in the size assertions.
            /// </summary>
            private ExpressionTreeNode[] leftDims;
            private ExpressionTreeNode[] rightDims;
            /// <summary>
            /// Snapshots of dimExpr taken just after each operand is expanded, because each
            /// expansion overwrites dimExpr.
            /// </summary>
            private ExpressionTreeNode leftDimExpr;
            private ExpressionTreeNode rightDimExpr;
            private QTypeInfo leftTypeInfo;
            private QTypeInfo rightTypeInfo;

            /// <summary>
            /// Chosen in Initialize; it decides the output shape, the allocation, the parallel_do
            /// extent and the assertions.
            /// </summary>
            private MMAlgorithms mmAlgorithm;

            /// <summary>
            /// Built once in the static constructor and shared by all instances.
            /// </summary>
            private static readonly CodeBlock[] templates;

            public MatrixMultiplicationGenerator(Compiler compiler, ExpressionTreeNode match,
                                                 ExpressionTreeNode searchExpr, LineNumberRange line_number, InstructionNode insertionPoint,
                                                 bool addToGlobalContext, bool isHostFunction, bool performChecks, bool autoInlining, bool reportInfoAndWarnings,
                                                 GenerateReductionModes generateReduction, int simdWidth, string candidateName, IContextProvider contextProvider,
                                                 GeneratorTypes generatorType)
                : base(compiler, match,
                       searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction,
                       performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth,
                       candidateName, contextProvider, generatorType)
            {
            }

            static MatrixMultiplicationGenerator()
            {
                // Template 0 is an accumulator loop over $k with optional unrolling that stores
                // the result in $out[pos]; templates 1 to 3 are single-statement forms that write
                // or accumulate $expr into $out.
                templates = new CodeBlock[] {        
                // Template for matrix mult kernel function
                #region $t0
                new CodeBlock(
                    "$accum = $initval\n" +
                    "                      for $k=0..$dims-1\n" +
                    "                          if $unroll\n" +
                    "                          {!unroll}\n" +
                    "                          endif\n" +
                    "                          $accum += $expr\n" +
                    "                      end\n" +
                    "                      $out[pos] = $accum"),
                #endregion
                // Template for matrix transposed mult kernel function - dims=2
                #region $t1
                new CodeBlock(
                    @"$out[pos[0],pos[1]] += $expr"),
                #endregion
                // Template for matrix transposed mult kernel function - dims=1
                #region $t2
                new CodeBlock(
                    @"$out[pos] = $expr"),
                #endregion
                #region $t3
                new CodeBlock(
                    @"$out += $expr")
                #endregion                                                                           
                };
                templates[0].SubstituteVariables(new Dictionary<string, string>
            {
                {"@t0", "@mt0"}
            });
            }

            public override void Initialize() {
                base.Initialize();

                // The dimensionality starts as the rank of the product's result and may be
                // overridden by the algorithm choice below.
                this.dimensionality = match.TypeInfo.max_dims;
                // Scalar, vector-type and cube-type results without type parameters are returned
                // from the kernel; any other result is written to an output matrix.
                bool isScalarOut = (Utils_II.IsScalar(match.TypeInfo) || Utils_II.IsVecXType(match.TypeInfo) ||
                                    Utils_II.IsCubeXType(match.TypeInfo)) && match.TypeInfo.typeParameters.IsNullOrEmpty();

                this.has_output = !isScalarOut;
                this.has_kernel_retval = isScalarOut;

                // Reports a hint only when the output lives in kernel code and has no fixed size,
                // because that output needs dynamic kernel memory.
                if (this.reportInfoAndWarnings && this.has_output && !this.isHostFunction && !Utils_II.IsFixedSizedMatrixType(match.TypeInfo)) {
                    compiler.ShowPerformanceHint(this.line_number, null, PerformanceHints.KernelDynamicMemory,
                                                 "Automatically generated kernel function consumes dynamic kernel memory, " +
                                                 "which may negatively impact the performance");
                }

                this.leftTypeInfo = match.children[0].TypeInfo;
                this.rightTypeInfo = match.children[1].TypeInfo;


                // The cases are tested in order, so dotprod always takes the row-times-column path
                // whatever the operand types are. Column times row is an outer product. Row times
                // column gives a 1-D result. A 2-D product outside for-loop generation with a
                // small output and a long inner dimension uses the 3-D MatrixMatrixRed variant.
                if (match.IsFunction("dotprod", 2))
                {
                    mmAlgorithm = MMAlgorithms.RowVecColVec;
                    dimensionality = 1;
                } else if (Utils_II.IsNumericColumnVector(leftTypeInfo)
                    && Utils_II.IsNumericRowVector(rightTypeInfo))
                {
                    mmAlgorithm = MMAlgorithms.ColVecRowVec;
                } else if (Utils_II.IsNumericRowVector(leftTypeInfo)
                    && Utils_II.IsNumericColumnVector(rightTypeInfo))
                {
                    mmAlgorithm = MMAlgorithms.RowVecColVec;
                    dimensionality = 1;
                } else if (this.dimensionality == 2 && this.generatorType != GeneratorTypes.GenerateForLoop && HasSmallMatrixDimension()) {
                    mmAlgorithm = MMAlgorithms.MatrixMatrixRed;
                    this.dimensionality = 3;
                } else {
                    mmAlgorithm = MMAlgorithms.MatrixMatrix;
                }
            }

            /// <summary>
            /// Gets n from the left rows, k from the left columns (or from the right rows if the
            /// left columns are unknown) and m from the right columns. If any size cannot be
            /// inferred, it returns false.
            /// </summary>
            private bool HasSmallMatrixDimension()
            {
                int n, k, m;
                if (!leftTypeInfo.TryInferMatrixSizeAlongDim(0, out n)
                    || (!leftTypeInfo.TryInferMatrixSizeAlongDim(1, out k)
                    && !rightTypeInfo.TryInferMatrixSizeAlongDim(0, out k))
                    || !rightTypeInfo.TryInferMatrixSizeAlongDim(1, out m))
                {
                    return false;
                }

                // Example: 16x2048 times 2048x16 gives n*m = 256 and k = 2048, so the result is
                // true; 64x2048 times 2048x32 gives n*m = 2048, so the result is false. k = 1024
                // exactly also gives false.
                if (n * m < 1024 && k > 1024)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Follows the same rule as the reduction generator, but a returned output is only
            /// flagged as Captured.
            /// </summary>
            protected override void AppendCustomKernelFunctionArgs(FunctionDescriptor kfd, List<ArgumentDecl> inArgs, List<ArgumentDecl> outArgs) {
                var outType = match.TypeInfo.Copy();
                if (!has_kernel_retval)
                {
                    inArgs.Add(CreateArgumentDecl(OUTPUT_ARG_NAME, outType));
                    if (IsMatrixType(inArgs[0].type)) {
                        SetDefaultUncheckedModifier(ref inArgs[0].type.access_modifier);
                    }
                }
                else
                {
                    outArgs.Add(CreateArgumentDecl(OUTPUT_ARG_NAME, outType));
                    kfd.closureVars.AddField(new TypedFieldInfo(OUTPUT_ARG_NAME, outType)
                                                 {flags = TypedFieldFlags.Captured});
                }
            }

            /// <summary>
            /// Builds out[pos] = match; ExpandExpression later reads the product from this
            /// assignment's right child.
            /// </summary>
            protected override ExpressionTreeNode GetRootExpression() {
                var pb = new PostFixExpressionBuilder();
                pb.variableRef("pos");
                pb.arrayIndexer(OUTPUT_ARG_NAME, 1);
                pb.val(match);
                pb.assign();
                return pb;
            }

            /// <summary>
            /// MatrixMatrixRed runs over a 3-component extent: the two output dimensions followed
            /// by the inner dimension. Example: a 16x16 result from left dims [16, 2048] gives [16,
            /// 16, 2048]. Every other algorithm uses the base extent.
            /// </summary>
            public override ExpressionTreeNode GetParallelDoDimExpr() {

                if (mmAlgorithm == MMAlgorithms.MatrixMatrixRed)
                {
                    PostFixExpressionBuilder pb = new PostFixExpressionBuilder();
                    if (dimExpr.IsVectorExpr()) 
                    {
                        foreach (ExpressionTreeNode et in dimExpr.children) 
                        {
                            pb.val(et);
                        }
                    }
                    else
                    {
                        // A scalar size n stands for a 1 x n result, so the components are 1 and n; the
                        // inner dimension is appended as the third component.
                        pb.constant(1);
                        pb.val(dimExpr);
                    }
                    // The inner dimension is the left operand's column count, or the left size
                    // itself when that size is a scalar expression.
                    pb.val(leftDimExpr);
                    if (!Utils_II.IsScalar(leftDimExpr.TypeInfo))
                    {
                        pb.constant(1);
                        pb.arrayIndexer(1, QTypeInfo.Int);
                    }
                    pb.vectorCtor(3, TypeUtils.VectorType(3, true));
                    return OptimizeConstantVectorIndices(pb, null);
                }

                return base.GetParallelDoDimExpr();
            }

            /// <summary>
            /// For row-times-column products, after the base setup, the output is set to a complex
            /// or real zero that matches the result type.
            /// </summary>
            public override void BeginHostFunction(CodeBlock snippet, out Quasar.Compiler.InstructionNodes.Function hostFunctionDef) {
                base.BeginHostFunction(snippet, out hostFunctionDef);
                if (mmAlgorithm == MMAlgorithms.RowVecColVec) {
                    var pb = new PostFixExpressionBuilder();
                    pb.variableRef(OUTPUT_ARG_NAME);
                    if (Utils_II.IsComplexScalar(match.TypeInfo)) {
                        pb.constant(new Complex(0.0));
                    } else {
                        pb.constant(0.0);
                    }
                    pb.assign();
                    snippet.AppendExpressionInstruction(autoKernelLineNumber, pb);
                }                
            }

            /// <summary>
            /// Expands the two product operands separately and copies dimExpr after each expansion.
            /// It then rebuilds dimExpr as the result shape and returns it as the only dimension.
            /// Inside this method, dimensionality is the parameter, not the field.
            /// </summary>
            public override void ExpandExpression(CodeBlock snippet, ExpressionTreeNode root, int dimensionality, out ExpressionTreeNode[] _dimensions) {

                var mmChildren = root.children[1].children;

                base.ExpandExpression(snippet, mmChildren[0], mmChildren[0].TypeInfo.max_dims, out leftDims);
                leftDimExpr = dimExpr.DeepCopy();
                base.ExpandExpression(snippet, mmChildren[1], mmChildren[1].TypeInfo.max_dims, out rightDims);
                rightDimExpr = dimExpr.DeepCopy();

                if (mmAlgorithm != MMAlgorithms.RowVecColVec) {
                    var pb = new PostFixExpressionBuilder();
                    // Non-scalar right sizes give their column count. A scalar right size is used
                    // as it is for outer products and becomes 1 otherwise.
                    Action appendRightDim = () => {
                        if (!Utils_II.IsScalar(rightDimExpr.TypeInfo)) {
                            pb.val(rightDimExpr);
                            pb.constant(1);
                            pb.arrayIndexer(1, QTypeInfo.Int);
                        } else if (mmAlgorithm == MMAlgorithms.ColVecRowVec) {
                            pb.val(rightDimExpr);
                        } else {
                            pb.constant(1); 
                        }
                    };
                    // Non-scalar left sizes give their row count; a scalar left size is used as it
                    // is.
                    Action appendLeftDim = () => {
                        pb.val(leftDimExpr);
                        if (!Utils_II.IsScalar(leftDimExpr.TypeInfo)) 
                        {
                            pb.constant(0);
                            pb.arrayIndexer(1, QTypeInfo.Int);
                        }
                    };
                    // Example: for 1-D results, a row-vector left operand makes the size the right
                    // column count, while a column-vector right operand makes it [leftRows, 1].
                    if (dimensionality == 1) {
                        if (Utils_II.IsNumericRowVector(leftTypeInfo)) {
                            appendRightDim();
                        } else if (Utils_II.IsNumericColumnVector(rightTypeInfo)) {
                            appendLeftDim();
                            pb.constant(1);
                            pb.vectorCtor(2, TypeUtils.VectorType(2, true));
                        } else {
                            appendLeftDim();
                        }
                    } else {
                        // Example: 3x5 times 5x7 gives [3, 7].
                        appendLeftDim();
                        appendRightDim();
                        pb.vectorCtor(2, TypeUtils.VectorType(2, true));
                    }
                    dimExpr = OptimizeConstantVectorIndices(pb, null);
                } else {
                    // For row-times-column products, the right operand's size expression is used
                    // as the result size.
                    dimExpr = rightDimExpr.DeepCopy();
                }
                _dimensions = new [] {dimExpr};
            }

            /// <summary>
            /// The empty body means no SIMD processing attribute is emitted for matrix products.
            /// </summary>
            protected override void GenerateSIMDProcessingAttribute(CodeBlock snippet) {
            }

            /// <summary>
            /// Adds per-operand checks for multi-dimensional operands, then, for non-vector
            /// algorithms, adds leftCols == rightRows. Each term is joined to the earlier ones with
            /// a postfix and, and count tracks how many terms exist. Example: 3x5 times 5x7 adds 5
            /// == 5.
            /// </summary>
            protected override void GenerateSizeAssertions(PostFixExpressionBuilder assertionBuilder, ref int count) {
                if (leftDims.Length > 1) {
                    GenerateSizeAssertions(assertionBuilder, ref count, leftDims, leftDims[0]);
                }
                if (rightDims.Length > 1) {
                    GenerateSizeAssertions(assertionBuilder, ref count, rightDims, rightDims[0]);
                }
                // Dimension check for inner product if not vectors
                if (mmAlgorithm != MMAlgorithms.RowVecColVec && mmAlgorithm != MMAlgorithms.ColVecRowVec) {
                    assertionBuilder.val(leftDimExpr);
                    if (!Utils_II.IsScalar(leftDimExpr.TypeInfo)) {
                        assertionBuilder.constant(1);
                        assertionBuilder.arrayIndexer(1, QTypeInfo.Int);
                    }
                    assertionBuilder.val(rightDimExpr);
                    if (!Utils_II.IsScalar(rightDimExpr.TypeInfo)) {
                        assertionBuilder.constant(0);
                        assertionBuilder.arrayIndexer(1, QTypeInfo.Int);
                    }
                    assertionBuilder.op(OperatorTypes.OP_EQUAL, QTypeInfo.Int);
                    if (count > 0)
                    {
                        assertionBuilder.and();
                    }
                    ++count;
                }
            }

            protected override void GenerateOutputMatrix(CodeBlock snippet) {
                // Initialize output matrix
                var pb = new PostFixExpressionBuilder();
                // The output is allocated when it is not returned from the kernel, or when a plain
                // for loop is generated. Scalar result types need no allocation and return early,
                // before the local-variable registration below.
                if (!has_kernel_retval || this.generatorType == GeneratorTypes.GenerateForLoop) {
                    QTypeInfo type = match.TypeInfo;
                    switch (type.typeSpec) {
                        case QValue.Types.QVT_SCALAR:
                        case QValue.Types.QVT_COMPLEXSCALAR:
                            return;
                        case QValue.Types.QVT_MATRIX:
                            if (type.typeParameters.Length == 0) {
                                pb.variableRef(OUTPUT_ARG_NAME, type);
                                pb.val(this.dimExpr);
                                // Only MatrixMatrixRed gets zero-filled storage, since its kernel
                                // accumulates into the output; the other algorithms use
                                // uninitialised storage that the element assignments fill.
                                pb.function(mmAlgorithm != MMAlgorithms.MatrixMatrixRed ? "uninit" : "zeros", 1);
                                pb.op(OperatorTypes.OP_ASSIGN, type);
                            } else {
                                // using template matrices
                                QTypeInfo eType = type.typeParameters[0];
                                pb.variableRef(OUTPUT_ARG_NAME, type);
                                // Template matrix types are built by calling the type name itself
                                // with the size expression.
                                pb.typeName(match.type.ToString());
                                pb.val(this.dimExpr);
                                pb.function(1);
                                pb.op(OperatorTypes.OP_ASSIGN, type);
                            }                            
                            break;
                        case QValue.Types.QVT_COMPLEXMATRIX:
                            pb.variableRef(OUTPUT_ARG_NAME, type);
                            pb.val(this.dimExpr);
                            pb.function(mmAlgorithm != MMAlgorithms.MatrixMatrixRed ? "cuninit" : "czeros", 1);
                            pb.op(OperatorTypes.OP_ASSIGN, type);
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                    if (pb.Length > 0) {
                        snippet.AppendExpressionInstruction(autoKernelLineNumber, pb);
                    }
                }

                if (this.has_output && this.contextProvider != null) {
                    // Flag output matrix as local variable (thus "allocated")
                    contextProvider.AddLocalVariable(OUTPUT_ARG_NAME, match.TypeInfo);
                }
            }

            /// <summary>
            /// Helpers that build int-typed references to pos, to pos[index] and to the loop
            /// counter $k.
            /// </summary>
            private static ExpressionTreeNode MakePos() {
                return ExpressionTreeNodeUtils.MakeVariableRef("pos", QTypeInfo.Int);
            }
            private static ExpressionTreeNode MakePos(int index) {
                return ExpressionTreeNodeUtils.MakeArrayIndExpr("pos", QTypeInfo.Int, ExpressionTreeNodeUtils.MakeConstant(index));
            }
            private static ExpressionTreeNode MakeK() {
                return ExpressionTreeNodeUtils.MakeVariableRef("$k", QTypeInfo.Int);
            }
        }
        
        #endregion
    }
}
