namespace Quasar.Compiler.FunctionTransforms
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using Quasar.Compiler.CodeFactory;
    using Quasar.Compiler.CodeFactory.Transforms;
    using Quasar.Compiler.Expressions;
    using Quasar.TypeSystem;
    using Quasar.Computations;

    partial class AutoKernelGeneratorTransform
    {
        private class DefaultGenerator : GeneratorBase
        {
            /// <summary>
            /// Set only in Initialize; together with the inherited has_output and has_kernel_retval
            /// they choose between the code paths below.
            /// </summary>
            bool has_scalar_retval, is_atomic_assignment;

            public DefaultGenerator(Compiler compiler, ExpressionTreeNode match, ExpressionTreeNode searchExpr, LineNumberRange line_number, InstructionNode insertionPoint, bool addToGlobalContext, bool isHostFunction, bool performChecks, bool autoInlining, bool reportInfoAndWarnings, GenerateReductionModes generateReduction, int simdWidth, string candidateName, IContextProvider contextProvider, GeneratorTypes generatorType)
                : base(compiler, match, searchExpr, line_number, insertionPoint, addToGlobalContext, isHostFunction, performChecks, autoInlining, reportInfoAndWarnings, generateReduction, simdWidth, candidateName, contextProvider, generatorType)
            {

            }

            /// <summary>
            /// True only when the match yields a value that is not a scalar, not a kernel return
            /// value and not an atomic assignment, so the output is handed to the kernel and
            /// written element by element.
            /// </summary>
            bool HasOutputVariablePassedAsArgument { get { return has_output && !has_scalar_retval && !has_kernel_retval && !is_atomic_assignment; } }

            public override void Initialize()
            {
                base.Initialize();
                
                // if match is a complex expr that obviously returns some value that should be stored
                bool nonVoidNonInplace = match.TypeInfo.typeSpec != QValue.Types.QVT_VOID && !match.symbol.IsAssignmentOperator();

                // A type counts as passed by reference only if it is scalar, vecX or cubeX and has
                // no type parameters; a type-parameterised matrix never qualifies.
                bool isPassedByReference = (Utils_II.IsScalar(match.TypeInfo) || Utils_II.IsVecXType(match.TypeInfo) ||
                    Utils_II.IsCubeXType(match.TypeInfo)) && Utils.IsNullOrEmpty(match.TypeInfo.typeParameters);

                has_scalar_retval = nonVoidNonInplace && Utils_II.IsScalar(match.TypeInfo);
                // Scalars also count as passed by reference, but has_scalar_retval is checked
                // first, so has_kernel_retval excludes them; a vecX result of a non-assignment
                // ends up here.
                has_kernel_retval = nonVoidNonInplace && isPassedByReference && !has_scalar_retval;
                // Only an atomic assignment whose first operand is a matrix takes this path.
                is_atomic_assignment = match.symbol.IsAtomicAssignmentOperator() && Utils_II.IsMatrixType(match.children[0].TypeInfo);
                has_output = nonVoidNonInplace;

                dimensionality = match.TypeInfo.max_dims;

                // For example, an assignment whose own type has max_dims 0 takes the max_dims of
                // its left-hand side instead.
                if (dimensionality == 0 && match.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                    dimensionality = match.children[0].TypeInfo.max_dims;

                // The hint is limited to device kernels whose output is not a fixed-size matrix.
                if (reportInfoAndWarnings && has_output && !isHostFunction && !Utils_II.IsFixedSizedMatrixType(match.TypeInfo))
                    compiler.ShowPerformanceHint(line_number, null, PerformanceHints.KernelDynamicMemory, "Automatically generated kernel function consumes dynamic kernel memory, which may negatively impact the performance");
            }
            
            /// <summary>
            /// In the argument case the output becomes an extra input using the size-free form of
            /// the match type; in the kernel-return case it becomes an output argument typed as the
            /// match; other cases add nothing.
            /// </summary>
            protected override void AppendCustomKernelFunctionArgs(FunctionDescriptor kfd, List<ArgumentDecl> inArgs, List<ArgumentDecl> outArgs)
            {
                if (has_output && !has_scalar_retval && !has_kernel_retval && !is_atomic_assignment)
                {
                    inArgs.Add(CreateArgumentDecl(OUTPUT_ARG_NAME, AutoMakeReturnTypeSizeFree(match.TypeInfo).Copy()));
                    if (IsMatrixType(inArgs[0].type))
                        SetDefaultUncheckedModifier(ref inArgs[0].type.access_modifier);
                }
                else if (has_kernel_retval)
                {
                    var qTypeInfo = match.TypeInfo.Copy();

                    if (IsMatrixType(qTypeInfo))
                        SetDefaultUncheckedModifier(ref qTypeInfo.access_modifier);
                    outArgs.Add(CreateArgumentDecl(OUTPUT_ARG_NAME, qTypeInfo));
                }
            }

            /// <summary>
            /// Builds the kernel body from a deep copy of the match, so changes to the body leave
            /// the original tree alone; in the argument case the copy is wrapped as output[pos] =
            /// copy.
            /// </summary>
            protected override ExpressionTreeNode GetRootExpression()
            {
                ExpressionTreeNode expr;

                if (HasOutputVariablePassedAsArgument)
                {
                    expr = new ExpressionTreeNode(new Symbol(SymbolTypes.Operator, OperatorTypes.OP_ASSIGN));
                    PostFixExpressionBuilder mref = new PostFixExpressionBuilder();
                    // In postfix order, pos is pushed first, then arrayIndexer with one index
                    // consumes it, giving output[pos].
                    mref.variableRef("pos");
                    mref.arrayIndexer(OUTPUT_ARG_NAME, 1);
                    expr.children = new ExpressionTreeNode[] { mref, match.DeepCopy() };
                }
                else if (is_atomic_assignment)
                {
                    expr = match.DeepCopy();
                    if (isHostFunction)
                    {
                        // Host functions pass the copied atomic assignment through
                        // UnatomizeScalarOperations.ProcessRoot before it is returned.
                        UnatomizeScalarOperations.ProcessRoot(expr);
                    }
                }
                else
                {
                    expr = match.DeepCopy();
                }

                return expr;
            }

            /// <summary>
            /// Adds at most one size check, and only in the argument case when the dimension
            /// expression is a size(...) call; count tracks how many checks are already on the
            /// builder.
            /// </summary>
            protected override void GenerateSizeAssertions(PostFixExpressionBuilder assertionBuilder, ref int count)
            {
                base.GenerateSizeAssertions(assertionBuilder, ref count);

                // size control
                ExpressionTreeNode size_expr = dimExpr;

                if (HasOutputVariablePassedAsArgument && size_expr.IsFunction("size"))
                {
                    assertionBuilder.variableRef(OUTPUT_ARG_NAME);
                    // For 1-D results the element counts are compared: dimExpr size(A) gives
                    // numel(output) == numel(A), any other size call gives numel(output) ==
                    // prod(dimExpr).
                    if (dimensionality == 1)
                    {
                        assertionBuilder.function("numel", 1);
                        if (size_expr.IsFunction("size", 1))
                        {
                            assertionBuilder.val(size_expr.children[0]);
                            assertionBuilder.function("numel", 1);
                        }
                        else
                        {
                            assertionBuilder.val(size_expr);
                            assertionBuilder.function("prod", 1);
                        }
                        assertionBuilder.equals();
                    }
                    else if (isHostFunction)
                    {
                        assertionBuilder.val(size_expr.children[0]);
                        // Host code delegates the comparison to $compatsize(output, x), where x is
                        // the first argument of the size call.
                        assertionBuilder.function("$compatsize", 2);
                    }
                    else
                    {
                        // Device code compares size(output) and size(x) over the slice from 0 to
                        // dimensionality, then takes min of the comparison vector as an int; with
                        // dimensionality 2 the check passes only if both compared sizes match.
                        assertionBuilder.constantSlice(0, dimensionality);
                        assertionBuilder.function("size", 2);
                        assertionBuilder.val(size_expr.children[0]);
                        assertionBuilder.constantSlice(0, dimensionality);
                        assertionBuilder.function("size", 2);
                        assertionBuilder.equals();
                        assertionBuilder.function("min", 1, QTypeInfo.Int);
                    }

                    // The first check stands alone, and each later one is combined with the
                    // earlier result by and, which needs both operands already on the postfix
                    // stack.
                    if (count > 0)
                        assertionBuilder.@and();
                    ++count;
                }
            }

            protected override void GenerateOutputMatrix(CodeBlock snippet)
            {
                // A kernel return value is allocated here only when generating a for loop;
                // otherwise parallel_do's result is assigned to it instead.
                if (has_output)
                {
                    // instructions to pre-allocate output matrix
                    if (!has_kernel_retval || generatorType == GeneratorTypes.GenerateForLoop)
                    {
                        PostFixExpressionBuilder expr = new PostFixExpressionBuilder();
                        QTypeInfo info = match.TypeInfo;
                        expr.variableRef(OUTPUT_ARG_NAME, info);
                        GenerateUninitMemAlloc(expr, info);
                        expr.op(OperatorTypes.OP_ASSIGN, info);
                        // The builder is appended only if it holds anything, so an allocation that
                        // pushes nothing adds no instruction.
                        if (expr.Length > 0)
                            snippet.AppendExpressionInstruction(autoKernelLineNumber, expr);
                    }
                }

                // for scalar-matrix operations such as  x^=Y[k], reference type can be more general then the input matrix type (can even be a scalar value )
                if (has_kernel_retval && is_atomic_assignment)
                {
                    // The output starts as the right-hand operand (match.children[1]), which may
                    // even be a scalar, as the comment above notes.
                    PostFixExpressionBuilder expr = new PostFixExpressionBuilder();
                    expr.variableRef(OUTPUT_ARG_NAME, match.TypeInfo);
                    expr.val(match.children[1]);
                    expr.assign(match.TypeInfo);
                    snippet.AppendExpressionInstruction(autoKernelLineNumber, expr);
                }
                else if (has_output && is_atomic_assignment)
                {
                    // Without a kernel return value, the output is first assigned the assignment's
                    // target, match.children[0].
                    PostFixExpressionBuilder expr = new PostFixExpressionBuilder();
                    expr.variableRef(OUTPUT_ARG_NAME, match.TypeInfo);
                    expr.val(match.children[0]);
                    expr.assign(match.TypeInfo);
                    snippet.AppendExpressionInstruction(autoKernelLineNumber, expr);
                }

                // Registers the output name with the context provider, if there is one, so later
                // code can see it as a local of the match type.
                if (has_output || has_kernel_retval)
                    if (contextProvider != null)
                        contextProvider.AddLocalVariable(OUTPUT_ARG_NAME, match.TypeInfo);
            }

            /// <summary>
            /// Emits [output =] parallel_do(dim, [output,] variables..., kernel) with 2 + variable
            /// count + 1 arguments in the argument case; for example, 3 variables plus an output
            /// argument gives 6.
            /// </summary>
            protected override void PlaceParallelDo(CodeBlock snippet, InstructionNodes.Function kernelFuncDef)
            {
                // parallel execute
                PostFixExpressionBuilder dpExpr = new PostFixExpressionBuilder();
                
                // The target is pushed before the call so that the trailing assign stores the
                // call's result in it.
                if (has_kernel_retval)
                    dpExpr.variableRef(OUTPUT_ARG_NAME);

                dpExpr.val(GetParallelDoDimExpr());
                if (HasOutputVariablePassedAsArgument)
                    dpExpr.variableRef(OUTPUT_ARG_NAME);

                // Variables are pushed in match.variables key order, which the kernel's parameter
                // list has to follow.
                foreach (var v in match.variables.Keys)
                    dpExpr.variableRef(v);

                dpExpr.variableRef(kernelFuncDef.descriptor.name);

                dpExpr.function("parallel_do", 2 + match.variables.Count + (HasOutputVariablePassedAsArgument ? 1 : 0));
                if (has_kernel_retval)
                    dpExpr.assign();

                snippet.AppendExpressionInstruction(autoKernelLineNumber, dpExpr);
            }

            /// <summary>
            /// Pushes onto expr the initial value of the output for the given type.
            /// </summary>
            protected void GenerateUninitMemAlloc(PostFixExpressionBuilder expr, QTypeInfo type)
            {
                ExpressionTreeNode size_expr = dimExpr;

                // A numeric non-row vector with a scalar length n is turned into a size vector,
                // where dims is one more than Unsafe.GetMSB of sizeFlags: dims 1 gives [n, 1],
                // dims 3 gives [1, 1, n].
                if (Utils_II.IsNumericVector(match.TypeInfo) && !Utils_II.IsNumericRowVector(match.TypeInfo) && Utils_II.IsScalar(size_expr.TypeInfo))
                {
                    // get the dimensionality based on the sizeFlags
                    int dims = 1 + Unsafe.GetMSB((uint)match.TypeInfo.sizeFlags);

                    if (dims == 1)
                        size_expr = ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(2, true), size_expr, ExpressionTreeNodeUtils.MakeConstant(1));
                    else
                        size_expr = ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(dims, true), Enumerable.Repeat(ExpressionTreeNodeUtils.MakeConstant(1), dims - 1).Append(size_expr).ToArray());
                }

                // Plain matrices use uninit(size), type-parameterised matrices call the match
                // type's name with the size, and complex matrices use cuninit(size).
                switch (type.typeSpec)
                {
                    case QValue.Types.QVT_MATRIX:
                        if (type.typeParameters.Length == 0)
                        {
                            expr.val(size_expr);
                            expr.function("uninit", 1);
                        }
                        else
                        {
                            QTypeInfo ti = type.typeParameters[0];
                            expr.typeName(match.type.ToString());
                            expr.val(size_expr);
                            expr.function(1);
                        }
                        break;
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        expr.val(size_expr);
                        expr.function("cuninit", 1);
                        break;
                        expr.typeName(type.typeParameters[0].ToString());
                        expr.val(size_expr);
                        expr.function("uninit_T", 2);
                        break;
                    case QValue.Types.QVT_SCALAR:
                        // A scalar output starts as the match's second child, so a scalar match
                        // here needs at least two children.
                        expr.val(match.children[1]);    // rhs
                        break;
                    default:
                        // Any other type spec throws NotImplementedException, and no output code
                        // is produced for it.
                        throw new NotImplementedException();
                }
            }
        }
    }
}
