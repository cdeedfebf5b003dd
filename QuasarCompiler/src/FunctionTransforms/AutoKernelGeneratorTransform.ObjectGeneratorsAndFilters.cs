/*
 * Builds the code of automatically generated kernels in two ways, and defines filters that rewrite
 * dimension and indexing expressions. The typed-object generator flattens every scalar or matrix
 * leaf of a typed object, including elements of nested cell matrices, into a field list. It then
 * emits one statement per field, separated by grid barriers, and allocates the output from a
 * prototype object with uninit_proto. The matrix-constructor generator fills an output matrix
 * through a switch on the thread position, with one case per constructor child. Initialize sets
 * the flags that the other overrides read, so it must run before them. Transpose and Copy
 * implement the filter contract, each filter answering whether it can rewrite a node's dimensions
 * and array indexing.
 */
namespace Quasar.Compiler.FunctionTransforms
{
    using CodeFactory;
    using CodeFactory.Transforms;
    using Computations;
    using static Computations.CoreUtils;
    using Expressions;
    using static Quasar.Compiler.InstructionNodes;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using TypeSystem;

    public partial class AutoKernelGeneratorTransform : FunctionTransformBase
    {
        private partial class TypedObjectArithmeticGenerator : GeneratorBase
        {
            /// <summary>
            /// Describes one leaf element of a flattened typed object, and carries the expressions
            /// needed to size and address it from a kernel thread.
            /// </summary>
            [DebuggerDisplay("{refExpr} dims={dimsNode} type={type}")]
            protected struct FieldInfo
            {
                /// <summary>
                /// Constant 1 for scalars and size(...) of the element for matrices; stays null for
                /// any other type kind, because the default switch branches leave it unset.
                /// </summary>
                public ExpressionTreeNode dimsNode;
                /// <summary>
                /// Reference expression rooted at the placeholder variable "$a". For matrices it is
                /// already indexed by posVar, so it addresses one element.
                /// </summary>
                public ExpressionTreeNode refExpr;
                /// <summary>
                /// Variable named "$pos" plus the element's max_dims, so all fields with the same
                /// dimensionality share one position variable.
                /// </summary>
                public ExpressionTreeNode posVar;
                public bool isScalar;
                public QTypeInfo type;

                public FieldInfo(ExpressionTreeNode dimsNode, ExpressionTreeNode refExpr, ExpressionTreeNode posVar, QTypeInfo typeInfo, bool isScalar)
                {
                    this.dimsNode = dimsNode;
                    this.refExpr = refExpr;
                    this.posVar = posVar;
                    this.type = typeInfo;
                    this.isScalar = isScalar;
                }
            }

            /// <summary>
            /// True only when the kernel writes a separate output and is not an atomic assignment.
            /// In that case the output is both a kernel input argument and a parallel_do argument.
            /// </summary>
            private bool HasOutputVariablePassedAsArgument { get { return has_output && !is_atomic_assignment; } }

            public TypedObjectArithmeticGenerator(Compiler compiler, ExpressionTreeNode match, ExpressionTreeNode searchExpr, LineNumberRange line_number, InstructionNode insertionPoint, bool addToGlobalContext, bool isHostFunction, bool performChecks, bool autoInlining, bool reportInfoAndWarnings, GenerateReductionModes generateReduction, int simdWidth, string candidateName, IContextProvider contextProvider, GeneratorTypes generatorType)
                : base(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType)
            {
            }

            public override void Initialize()
            {
                base.Initialize();
                // The AKG_HasOutput flag on the matched node decides whether the kernel produces
                // an output variable.
                bool isScalarOut = match.flags.HasFlag(ExpressionTreeNode.Flags.AKG_HasOutput);
                bool isAtomicAssignment = match.symbol.IsAtomicAssignmentOperator();

                this.is_atomic_assignment = isAtomicAssignment;
                this.has_output = isScalarOut;
                // Fixed to 1 because PlaceExpression walks each field through the single linear
                // index "pos".
                this.dimensionality = 1;

                // The dynamic-memory hint is shown only for device code that has an output, and
                // only when reporting is enabled.
                if (reportInfoAndWarnings && has_output && !isHostFunction)
                {
                    compiler.ShowPerformanceHint(this.line_number, null, PerformanceHints.KernelDynamicMemory, "Automatically generated kernel function consumes dynamic kernel memory, which may negatively impact the performance");
                }
            }

            protected override void AppendCustomKernelFunctionArgs(FunctionDescriptor kfd, List<ArgumentDecl> inArgs, List<ArgumentDecl> outArgs)
            {
                // An atomic assignment does not receive the output as an argument, so nothing is
                // added for it.
                if (has_output)
                {
                    if (!is_atomic_assignment)
                        inArgs.Add(CreateArgumentDecl(OUTPUT_ARG_NAME, match.TypeInfo.Copy()));
                }
            }

            protected override ExpressionTreeNode GetRootExpression()
            {
                ExpressionTreeNode rootExpr;

                // Builds the postfix form of "output = match", which assigns the whole matched
                // expression to the output argument.
                if (this.HasOutputVariablePassedAsArgument)
                {
                    var bld = new PostFixExpressionBuilder();
                    bld.variableRef(OUTPUT_ARG_NAME, match.TypeInfo);
                    bld.val(match);
                    bld.op(OperatorTypes.OP_ASSIGN, match.TypeInfo);
                    rootExpr = bld;
                }
                else if (is_atomic_assignment)
                {
                    // A deep copy keeps the later in-place substitutions in PlaceExpression from
                    // altering the matched tree.
                    rootExpr = match.DeepCopy();

                    if (isHostFunction)
                    {
                        // On the host, the copied root is processed in place by
                        // UnatomizeScalarOperations.ProcessRoot.
                        UnatomizeScalarOperations.ProcessRoot(rootExpr);
                    }
                }
                else
                {
                    rootExpr = match.DeepCopy();
                }

                return rootExpr;
            }

            protected override void GenerateOutputMatrix(CodeBlock snippet)
            {
                if (has_output)
                {
                    var bld = new PostFixExpressionBuilder();
                    var outType = match.TypeInfo;
                    bld.variableRef(OUTPUT_ARG_NAME, outType);
                    // The output is allocated with uninit_proto, using the prototype typed object
                    // found in the match, so it takes that object's layout.
                    GenerateUninitMemAlloc(bld, outType);
                    bld.op(OperatorTypes.OP_ASSIGN, outType);
                    // The instruction is appended only when the builder holds something.
                    if (bld.Length > 0)
                        snippet.AppendExpressionInstruction(autoKernelLineNumber, bld);
                }

                // For an atomic assignment, the output is also assigned the value of the match's
                // first child.
                if (has_output && is_atomic_assignment)
                {
                    var bld = new PostFixExpressionBuilder();
                    bld.variableRef(OUTPUT_ARG_NAME, match.TypeInfo);
                    bld.val(match.children[0]);
                    bld.assign(match.TypeInfo);
                    snippet.AppendExpressionInstruction(autoKernelLineNumber, bld);
                }

                // The output is registered as a local in the surrounding context when the
                // generator has an output or a kernel return value, and only if a context provider
                // exists.
                if (has_output || has_kernel_retval)
                {
                    if (contextProvider != null)
                        contextProvider.AddLocalVariable(OUTPUT_ARG_NAME, match.TypeInfo);
                }
            }

            /// <summary>
            /// Appends one FieldInfo for each element of a cell matrix, recursing into nested cell
            /// matrices. Example: inferred size [2,3] gives 6 elements, visited by linear index 0
            /// to 5.
            /// </summary>
            protected void EnumerateMatrixElem(List<FieldInfo> fields, ExpressionTreeNode root, QTypeInfo rootObjTypeInfo)
            {
                var dims = rootObjTypeInfo.InferMatrixSize();
                var numElem = dims.Prod();

                for (int i = 0; i < numElem; ++i)
                {
                    int[] elementPos;
                    ExpressionTreeNode dimsNode = null;
                    ExpressionTreeNode refExpr;
                    bool isScalar = false;

                    // One-dimensional cells use the linear index directly as the position; others
                    // convert it with Utils_II.ind2pos over dims.
                    elementPos = rootObjTypeInfo.max_dims == 1 ? new[] { i } : Utils_II.ind2pos(dims, i);

                    var type = rootObjTypeInfo.GetElementTypeAtPosition(elementPos);

                    var parent = root;
                    var parentType = type;
                    var index = elementPos;

                    // Indexes the parent cell with constant subscripts, so each element gets a
                    // fixed reference such as root[1,2].
                    refExpr = ExpressionTreeNodeUtils.MakeArrayIndExpr(parent, parentType, index.Map(ExpressionTreeNodeUtils.MakeConstant));

                    switch (type.typeSpec)
                    {
                        case QValue.Types.QVT_SCALAR:
                            dimsNode = ExpressionTreeNodeUtils.MakeConstant(1);
                            isScalar = true;
                            break;
                        case QValue.Types.QVT_MATRIX:
                            dimsNode = ExpressionTreeNodeUtils.MakeFunctionExpr("size", TypeUtils.VectorType(type.max_dims, true), refExpr);
                            break;
                        case QValue.Types.QVT_CELLMATRIX:      // needs recursive treatment
                            // A nested cell adds no field of its own; only its leaves are
                            // appended, addressed through refExpr.
                            EnumerateMatrixElem(fields, refExpr, type);
                            continue;
                        default:
                            break;
                    }

                    // For example, a 2-D matrix element gets "$pos2", typed as a 2-element vector.
                    var posVar = ExpressionTreeNodeUtils.MakeVariableRef("$pos" + type.max_dims, TypeUtils.VectorType(type.max_dims, true));

                    // Matrix elements are further indexed by the position variable, so every
                    // thread touches one value; scalars stay unindexed.
                    if (!isScalar)
                        refExpr = ExpressionTreeNodeUtils.MakeArrayIndExpr(refExpr, type.GetElementType(), posVar);

                    fields.Add(new FieldInfo(dimsNode, refExpr, posVar, type, isScalar));
                }
            }

            /// <summary>
            /// Flattens the fields of the typed object at root into FieldInfo entries, handing
            /// cell-matrix fields to EnumerateMatrixElem. Field references are built on root, which
            /// PlaceExpression passes as the "$a" placeholder.
            /// </summary>
            protected void EnumerateFields(List<FieldInfo> fields, ExpressionTreeNode root, QTypeInfo rootObjTypeInfo)
            {
                var to = rootObjTypeInfo.GetTypedObjectInfo();

                foreach (var f in to.fields.Values)
                {
                    ExpressionTreeNode dimsNode = null;
                    ExpressionTreeNode refExpr;
                    bool isScalar = false;

                    switch (f.type.typeSpec)
                    {
                        case QValue.Types.QVT_SCALAR:
                            dimsNode = ExpressionTreeNodeUtils.MakeConstant(1);
                            isScalar = true;
                            break;
                        case QValue.Types.QVT_MATRIX:
                            // The size is taken from the field itself, through a field reference
                            // on root.
                            dimsNode = ExpressionTreeNodeUtils.MakeFunctionExpr("size", TypeUtils.VectorType(f.type.max_dims, true), ExpressionTreeNodeUtils.MakeFieldRefExpr(root, f.name, f.type));
                            break;
                        case QValue.Types.QVT_CELLMATRIX:      // needs recursive treatment
                            // Cell-matrix fields are expanded element by element and get no entry
                            // of their own.
                            refExpr = ExpressionTreeNodeUtils.MakeFieldRefExpr(root, f.name, f.type);
                            EnumerateMatrixElem(fields, refExpr, f.type);
                            continue;
                        default:
                            break;
                    }

                    var posVar = ExpressionTreeNodeUtils.MakeVariableRef("$pos" + f.type.max_dims, TypeUtils.VectorType(f.type.max_dims, true));

                    // Scalars are referenced by field name alone; matrices are referenced with
                    // posVar as the subscript.
                    if (isScalar)
                        refExpr = ExpressionTreeNodeUtils.MakeFieldRefExpr(root, f.name, f.type);
                    else
                        refExpr = ExpressionTreeNodeUtils.MakeFieldRefExpr(root, f.name, f.type, posVar);

                    fields.Add(new FieldInfo(dimsNode, refExpr, posVar, f.type, isScalar));
                }
            }

            /// <summary>
            /// Emits one statement per flattened field. Each statement is the root expression with
            /// every typed-object variable replaced by that field's reference, preceded by the
            /// field's tiling size and position computation, and followed by a kfusion_pos
            /// attribute and a grid barrier.
            /// </summary>
            protected override void PlaceExpression(CodeBlock snippet, ExpressionTreeNode root)
            {
                var fields = new List<FieldInfo>();
                // May be null when the match holds no expandable typed-object variable.
                var proto = GetPrototypeObject();

                // The fields are built against the placeholder "$a", so each one can later be
                // bound to the prototype or to any typed-object variable in the expression.
                EnumerateFields(fields, ExpressionTreeNodeUtils.MakeVariableRef("$a"), root.TypeInfo);
                var subs = new Dictionary<string, ExpressionTreeNode> { { "$a", proto } };

                foreach (var fieldInfo in fields)
                {
                    // The size expression is resolved in place against the prototype object, so
                    // every variable is sized by the prototype's dimensions.
                    CodeBlock.SubstituteExpressions(subs, fieldInfo.dimsNode, false);
                    snippet.AppendCodeAttribute(line_number, new CodeAttribute("kernel_tiling_datadims", new CodeAttributeParameters { { "dims", fieldInfo.dimsNode } }));
                    var bld = new PostFixExpressionBuilder();
                    // Emits posVar = ind2pos(dims, pos), which turns the thread's linear index
                    // into a position inside this field.
                    bld.val(fieldInfo.posVar);
                    bld.val(fieldInfo.dimsNode);
                    bld.variableRef("pos", QTypeInfo.Int);
                    bld.function("ind2pos", 2, fieldInfo.posVar.TypeInfo);
                    bld.assign(fieldInfo.posVar.TypeInfo);
                    snippet.AppendExpressionInstruction(line_number, bld);

                    // Each field works on a fresh copy of the root. The matching variables are
                    // collected with ToArray before they are rewritten, so the in-place edits do
                    // not disturb the enumeration.
                    ExpressionTreeNode fieldInfoRoot = root.DeepCopy();
                    // replace TypedObject variables with field references
                    foreach (var v in fieldInfoRoot.Where(child => child.IsVariableRef() && child.TypeInfo.typeSpec == QValue.Types.QVT_TYPEDOBJECT).ToArray())
                    {
                        var variable = v;
                        // The field reference is copied for each variable, so substituting "$a"
                        // does not alter the shared FieldInfo.
                        var fieldRef = fieldInfo.refExpr.DeepCopy();
                        CodeBlock.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> { { "$a", variable } }, fieldRef, false);

                        // Overwrites the variable node in place, turning, for example, a.x into
                        // b.x when the variable is b.
                        variable.CopyFrom(fieldRef);
                    }

                    snippet.AppendExpressionInstruction(this.line_number, fieldInfoRoot);
                    snippet.AppendCodeAttribute(line_number, new CodeAttribute("kfusion_pos", new CodeAttributeParameters { { "pos", fieldInfo.posVar } }));
                    snippet.AppendCodeAttribute(line_number, new CodeAttribute("grid_barrier"));
                }

                // Removes the trailing grid_barrier, so barriers only separate consecutive fields.
                snippet.Last.Erase();
            }

            /// <summary>
            /// Emits parallel_do(grid, [output], variables..., kernel). Example: three captured
            /// variables with an output argument gives an argument count of 2 + 3 + 1 = 6.
            /// </summary>
            protected override void PlaceParallelDo(CodeBlock snippet, Function kernelFuncDef)
            {
                var bld = new PostFixExpressionBuilder();
                bld.constant(65536);                                // blocks
                bld.vectorCtor(1, TypeUtils.VectorType(1, false));
                bld.constant(512);                                  // threads
                bld.vectorCtor(1, TypeUtils.VectorType(1, false));
                // Packs the one-element block and thread vectors into one 2-element launch
                // argument.
                bld.vectorCtor(2, new QTypeInfo(QValue.Types.QVT_MATRIX, 1, QTypeInfo.Flags.None, 2) { sizeFlags = QTypeInfo.SizeFlags.NonSingletonDim1_2 });

                if (HasOutputVariablePassedAsArgument)
                    bld.variableRef(OUTPUT_ARG_NAME);

                foreach (var arg in match.variables.Keys)
                {
                    bld.variableRef(arg);
                }

                bld.variableRef(kernelFuncDef.descriptor.name);
                // The count covers the launch argument, the kernel name, every captured variable
                // and the optional output.
                bld.function("parallel_do", 2 + match.variables.Count + (HasOutputVariablePassedAsArgument ? 1 : 0));
                snippet.AppendExpressionInstruction(autoKernelLineNumber, bld);
            }

            /// <summary>
            /// Pushes uninit_proto(prototype) with the result typed as type. The caller supplies
            /// the assignment target and operator.
            /// </summary>
            protected void GenerateUninitMemAlloc(PostFixExpressionBuilder builder, QTypeInfo type)
            {
                builder.val(GetPrototypeObject());
                builder.function("uninit_proto", 1, type);
            }

            /// <summary>
            /// Returns the first typed-object variable in the match whose definition passes
            /// IsExpandableTypedObject, or null if no variable qualifies.
            /// </summary>
            private ExpressionTreeNode GetPrototypeObject()
            {
                var proto = match.FirstOrDefault(expr => expr.IsVariableRef() && expr.TypeInfo.typeSpec == QValue.Types.QVT_TYPEDOBJECT && IsExpandableTypedObject(expr.TypeInfo.typedObjectDef));
                return proto;
            }
        }

        /// <summary>
        /// Generates a kernel for a matrix constructor. Each thread writes one element of the
        /// output, choosing the source child by a switch on its position.
        /// </summary>
        private class MatrixConstructorGenerator : DefaultGenerator
        {
            public MatrixConstructorGenerator(Compiler compiler, ExpressionTreeNode match, ExpressionTreeNode searchExpr, LineNumberRange line_number, InstructionNode insertionPoint, bool addToGlobalContext, bool isHostFunction, bool performChecks, bool autoInlining, bool reportInfoAndWarnings, GenerateReductionModes generateReduction, int simdWidth, string candidateName, IContextProvider contextProvider, GeneratorTypes generatorType)
                : base(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType)
            {
            }

            public override void Initialize()
            {
                base.Initialize();
                // The output dimensionality follows the constructed matrix's type, and the output
                // is always produced.
                dimensionality = match.TypeInfo.max_dims;
                this.has_kernel_retval = false;
                this.has_output = true;

                if (dimensionality == 1)
                {
                    // Example: a 1-D constructor with 4 children launches over 4 positions. In the
                    // else branch, 3 children of 5 elements each gives [3,5].
                    dimExpr = ExpressionTreeNodeUtils.MakeConstant(match.children.Length);
                }
                else
                {
                    dimExpr = ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(2, true), ExpressionTreeNodeUtils.MakeConstant(match.children.Length), ExpressionTreeNodeUtils.MakeFunctionExpr("numel", QTypeInfo.Int, match.children[0]));
                }
            }

            protected override void AppendCustomKernelFunctionArgs(FunctionDescriptor kfd, List<ArgumentDecl> inArgs, List<ArgumentDecl> outArgs)
            {
                base.AppendCustomKernelFunctionArgs(kfd, inArgs, outArgs);
            }

            /// <summary>
            /// Unlike the typed-object generator, the output is always allocated here, because
            /// Initialize always sets has_output.
            /// </summary>
            protected override void GenerateOutputMatrix(CodeBlock snippet)
            {
                var bld = new PostFixExpressionBuilder();
                var outType = match.TypeInfo;
                bld.variableRef(OUTPUT_ARG_NAME, outType);
                GenerateUninitMemAlloc(bld, outType);
                bld.op(OperatorTypes.OP_ASSIGN, outType);
                snippet.AppendExpressionInstruction(autoKernelLineNumber, bld);

                if (contextProvider != null)
                    contextProvider.AddLocalVariable(OUTPUT_ARG_NAME, match.TypeInfo);
            }

            /// <summary>
            /// Builds a switch on pos (1-D) or pos[0] (otherwise). Case i writes output[i] = child
            /// i, or output[i, pos[1]] = child i[pos[1]]. It reports the dimensions as [1, child
            /// count].
            /// </summary>
            public override void ExpandExpression(CodeBlock snippet, ExpressionTreeNode root, int dimensionality, out ExpressionTreeNode[] _dimensions)
            {
                // Builds the index used for subscripting: plain "pos" in one dimension, and
                // pos[index] otherwise.
                Func<int, ExpressionTreeNode> makeIndex = index => dimensionality == 1 ? ExpressionTreeNodeUtils.MakeVariableRef("pos", QTypeInfo.Int) : ExpressionTreeNodeUtils.MakeArrayIndExpr("pos", QTypeInfo.Int, ExpressionTreeNodeUtils.MakeConstant(index));

                var sw = new SwitchGroup(makeIndex(0));
                var elemType = match.TypeInfo.GetElementType();
                
                for (int i = 0; i < root.children.Length; ++i)
                {
                    var bld = new PostFixExpressionBuilder();
                    bld.constant(i);

                    if (dimensionality > 1)
                        bld.val(makeIndex(1));

                    bld.arrayIndexer(OUTPUT_ARG_NAME, dimensionality, elemType);
                    bld.val(root.children[i]);

                    if (dimensionality > 1)
                    {
                        // pos[1] is pushed again here, because it is consumed once by the output
                        // indexer and once by the child indexer.
                        bld.val(makeIndex(1));      // duplicate expression
                        bld.arrayIndexer(1, elemType);
                    }

                    bld.assign(elemType);
                    var cb = new CodeBlock(true);
                    cb.AppendExpressionInstruction(line_number, bld);

                    sw.Add(new Symbol(i), cb);
                }

                var cb1 = new CodeBlock(true);
                cb1.AppendBlock(CodeBlock.MakeSwitch(sw));
                // The trailing nop serves as the block's exit. Jumps aimed at the block end are
                // redirected to it, so switch cases leave into this block.
                cb1.AppendInstruction(InstructionNodes.CreateNop(line_number));

                cb1.Range.ForEach(ip => { ip.RedirectJumps(cb1.End, cb1.Last); });
                snippet.AppendBlock(cb1);

                // Reported as [1, number of children] whatever the dimensionality is.
                _dimensions = new ExpressionTreeNode[] { ExpressionTreeNodeUtils.MakeConstant(1), ExpressionTreeNodeUtils.MakeConstant(root.children.Length) };
            }

            public override ExpressionTreeNode GetParallelDoDimExpr() { return dimExpr; }
            /// <summary>
            /// Returns the match itself without copying it.
            /// </summary>
            protected override ExpressionTreeNode GetRootExpression() { return match; }
            /// <summary>
            /// Does nothing, because ExpandExpression already emits the element assignments.
            /// </summary>
            protected override void PlaceExpression(CodeBlock snippet, ExpressionTreeNode root) { /* nop */ }

            /// <summary>
            /// Emits parallel_do(dimExpr, output, variables..., kernel). The output is always
            /// passed, so the argument count is 3 plus the number of captured variables.
            /// </summary>
            protected override void PlaceParallelDo(CodeBlock snippet, Function kernelFuncDef)
            {
                var bld = new PostFixExpressionBuilder();
                bld.val(GetParallelDoDimExpr());

                bld.variableRef(OUTPUT_ARG_NAME, match.TypeInfo);
                foreach (var arg in match.variables.Keys)
                {
                    bld.variableRef(arg);
                }

                bld.variableRef(kernelFuncDef.descriptor.name);
                bld.function("parallel_do", 3 + match.variables.Count);
                snippet.AppendExpressionInstruction(autoKernelLineNumber, bld);
            }
        }

        #region Generator filters

        /// <summary>
        /// Carries caller context to AKGFilter.Accept.
        /// </summary>
        public class AKGContext
        {
            public bool isDeviceOrKernelFunction;
        }

        public abstract class AKGFilter
        {
            /// <summary>
            /// By default, no argument is treated as an allocation size.
            /// </summary>
            public virtual bool IsAllocationSizeArg(int index) { return false; }
            /// <summary>
            /// ProcessDims
            /// </summary>
            /// <param name="dims">Dimension expression that is directly derived from a matrix array's symbol. It should be replaced with a new dimension expression</param>
            public abstract bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims);
            /// <summary>
            /// Rewrites how an element of array is addressed for this node. argSize and
            /// dimensionality describe the indexed access.
            /// </summary>
            public abstract bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality);
            public abstract FilterArgTypes GetArgType(int index);
            /// <summary>
            /// By default, any argument count is accepted.
            /// </summary>
            public virtual bool AcceptArguments(int numArgs) { return true; }
            public virtual bool AcceptAsVecX { get { return true; } }

            /// <summary>
            /// Determines whether the given AKG filter requires a full node (e.g. "transpose") to be present as a root node. If TRUE, partial detection of expression, such as "A'", "max(A')" would not constitute a root-node-only filter.
            /// </summary>
            public abstract bool AcceptAsRootOnly { get; }
            /// <summary>
            /// Decides whether this filter applies to the given node in the given context.
            /// </summary>
            public abstract bool Accept(AKGContext context, ExpressionTreeNode parent);
        }

        /// <summary>
        /// Filter for transpose(x). It swaps the dimension expression and maps indexing onto
        /// shuffledims with the order [1,0].
        /// </summary>
        public class Transpose : AKGFilter
        {
            protected ShuffleDims shuffleDims = new ShuffleDims();

            public override bool AcceptAsRootOnly { get { return false; } }
            public override bool Accept(AKGContext context, ExpressionTreeNode node) { return true; }
            public override FilterArgTypes GetArgType(int index) { return FilterArgTypes.Default; }

            /// <summary>
            /// Rewrites dims in place into the transposed size. It applies only to a one-argument
            /// call to transpose.
            /// </summary>
            public override bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims)
            {
                if (!node.IsFunction("transpose", 1)) return false;

                var bld = new PostFixExpressionBuilder();

                // For a vector result, the size is rebuilt from prod(dims): [1, n] for a numeric
                // row vector and [n, 1] otherwise. Example: dims [4,1] with a row-vector result
                // gives [1,4].
                if (node.TypeInfo.max_dims == 1)
                {
                    if (node.TypeInfo.IsNumericRowVector())
                    {
                        bld.constant(1);
                        bld.val(dims);
                        bld.function("prod", 1, QTypeInfo.Int);
                    }
                    else
                    {
                        bld.val(dims);
                        bld.function("prod", 1, QTypeInfo.Int);
                        bld.constant(1);
                    }

                    bld.vectorCtor(2, TypeUtils.VectorType(2, true));
                     dims.CopyFrom(bld);
                    return true;
                }

                // For a 2-D result, the old dimensions are swapped. Example: [3,5] becomes [5,3]
                // as the vector [dims[1], dims[0]].
                bld.val(dims);
                bld.constant(1);
                bld.arrayIndexer(1, QTypeInfo.Int);
                bld.val(dims);
                bld.constant(0);
                bld.arrayIndexer(1, QTypeInfo.Int);
                bld.vectorCtor(2, TypeUtils.VectorType(2, true));

                dims.CopyFrom(bld);
                return true;
            }

            public override bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality)
            {
                // Indexer rewriting applies only when the operand has more than one dimension.
                if (node.children[0].TypeInfo.max_dims == 1) return false;

                var bld = new PostFixExpressionBuilder();
                // Expresses the transpose as shuffledims(x, [1,0]), so the ShuffleDims filter can
                // handle the indexing.
                bld.val(node.children[0]);
                bld.constant(1);
                bld.constant(0);
                bld.vectorCtor(2, TypeUtils.VectorType(2, true));
                bld.function("shuffledims", 2, node.TypeInfo);

                return shuffleDims.ProcessArrayIndexer(bld, array, argSize, dimensionality);
            }
        }

        /// <summary>
        /// Identity filter: it leaves both the dimensions and the indexers unchanged and reports
        /// success. It is the only filter shown that refuses the AcceptAsVecX case.
        /// </summary>
        public class Copy : AKGFilter
        {
            public override bool AcceptAsRootOnly { get { return false; } }
            public override bool Accept(AKGContext context, ExpressionTreeNode node) { return true; }
            public override bool AcceptAsVecX { get { return false; } }
            public override FilterArgTypes GetArgType(int index) { return FilterArgTypes.Default; }
            public override bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims) { return true; }
            public override bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality) { return true; }
        }
        
        public partial class Repmat : AKGFilter
        {
            /// <summary>
            /// Repmat does not require its full node to appear as a root node.
            /// </summary>
            public override bool AcceptAsRootOnly { get { return false; } }
        }
        #endregion
    }
}
