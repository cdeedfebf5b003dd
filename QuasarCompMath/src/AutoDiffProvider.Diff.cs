/*
 * Builds the symbolic derivative of an expression tree towards a target variable by dispatching on
 * the kind of the root node. Constants, variables, operators, vectors, cells and member references
 * are handled here, recursing through RecursiveDiff or Diff for sub-expressions. Function calls
 * are rewritten with placeholder parameters, derived per argument through FunctionDeriv or
 * CodeTransform, and joined by the chain rule. An optional DiffProvider delegate is consulted for
 * several node kinds. On the main exit path the compiler's current instruction is restored, and an
 * unresolved result is wrapped by CheckResult into an unoptimizable `$diff` node.
 */
namespace Quasar.CompMath
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using Quasar.TypeSystem;
    using Quasar.Computations;
    using Quasar.Compiler;
    using Quasar.Compiler.Expressions;
    using Quasar.Compiler.CodeFactory;
    using Quasar.Compiler.Logic;

    /// <summary>
    /// Symbolic auto-diff provider.
    /// </summary>
    public partial class AutoDiffProvider
    {
        /// <summary>
        /// Derives a given expression `op` towards a given variable expression `var`.
        /// </summary>
        /// <param name="diffFunction">The reduction function that instigated this derivation.</param>
        /// <param name="op">The expression to derive.</param>
        /// <param name="var">The derivation target.</param>
        /// <param name="tvs">The truth value system.</param>
        /// <param name="contextProvider">A Quasar compiler context provider.</param>
        /// <param name="infoCallback">Error reporting callback delegate.</param>
        /// <param name="diffOptions">Options to influence the differentiation process.</param>
        /// <returns>An expression `d`.</returns>
        public ExpressionTreeNode Diff(DiffFunction diffFunction, ExpressionTreeNode op, ExpressionTreeNode var, TruthValueSystem tvs, ReductionInfoCallback infoCallback, IContextProvider contextProvider, DiffOptions diffOptions)
        {
            // Filled by IsConstantScalar through out while the chain rule runs. The starting
            // values are never read as results.
            double zeroValue = 0, unitValue = 0;
            // Stays null unless a case finds a derivative; a null result reaching CheckResult
            // becomes the unresolved `$diff(op, var)` call.
            var result = default(ExpressionTreeNode);
            var compiler = contextProvider.Compiler;
            // Saved so that it can be put back before the main return, leaving the value callers
            // see equal to the one on entry.
            var ci = compiler.LocalContext.currentInstruction;

            // convert function references into variable refs
            if (var.symbol.type == SymbolTypes.Referencer) {
                // UnconvertToRNF changes the node in place, so it works on a copy and the caller's
                // tree stays unchanged.
                var = var.DeepCopy();
                var.UnconvertToRNF();
            }

            // convert a reference to a lifted operator into a reference to presumably the unlifted operator
            if (op.symbol.type == SymbolTypes.Referencer) {
                // Copied for the same reason as the target above: the in-place conversion must not
                // reach the caller's expression.
                op = op.DeepCopy();
                op.UnconvertToRNF();
            }

            // if derivation target is a meta function, convert to a variable ref
            if (var.symbol.type == SymbolTypes.Referencer) {
                // A target that is still a referencer after unconversion is replaced by a plain
                // variable reference with the same name and type.
                var = ExpressionTreeNodeUtils.MakeVariableRef(var.GetVariableName(), var.TypeInfo);
            }

            // replace each meta variable that references a lifted operator by a function reference for that variable
            if (var.symbol.type == SymbolTypes.Function)
            {
                // Each node of the copied expression that equals the function target is
                // overwritten in place with a variable reference built from the function name, and
                // the target itself then becomes a variable reference.
                op = op.DeepCopy();
                op.ForEach(node => {
                    if (node.Equals(var)) {
                        node.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(var.GetFunctionName(), var.TypeInfo));
                    }
                });
                var = ExpressionTreeNodeUtils.MakeVariableRef(var.GetVariableName(), var.TypeInfo);
            }

            // check derivation target
            if (var.symbol.type != SymbolTypes.Variable &&
                var.symbol.type != SymbolTypes.Function &&
                var.symbol.type != SymbolTypes.CellArrayConstructor) {
                // After the normalization above only variables, functions and cell constructors
                // remain valid targets; for example `$diff(x, 2)` ends here.
                throw new AutoDiffException("`$diff({0}, {1})`: second argument must be a variable!", op, var);
            }
            
            switch (op.symbol.type)
            {
                case SymbolTypes.Scalar:
                case SymbolTypes.String:
                    // Constants and strings never depend on the target, so their derivative is the
                    // literal 0.
                    result = ExpressionTreeNodeUtils.MakeConstant(0.0);
                    break;

                case SymbolTypes.Variable:
                    var name = op.GetVariableName();
                    var topType = op.TypeInfo;
                    // An untyped reference is looked up in the compiler; a name whose type is a
                    // function was written without its argument list, which is reported as an
                    // error.
                    if (topType == null || topType.typeSpec == QValue.Types.QVT_VOID) {
                        if (compiler.GetVariableType(name, out topType) &&
                            topType.typeSpec != QValue.Types.QVT_VOID &&
                            topType.typeSpec == QValue.Types.QVT_FUNCTION) {
                            throw new AutoDiffException("`$diff({0}, {1})`: function argument list is missing.", op, var);
                        }
                    }
                    // A VARIABLE_REF with a null TypeInfo that the compiler cannot type reaches
                    // this line with topType still null, and is reported like an untyped one.
                    if (topType == null || topType.typeSpec == QValue.Types.QVT_VOID) {
                        throw new AutoDiffException("`$diff`: the type of `{0}` could not be derived from the context!", op);
                    }

                    // Only the listed type specs produce a result; any other spec leaves it null,
                    // so the node comes back as an unresolved `$diff`.
                    switch (topType.typeSpec)
                    {
                        case QValue.Types.QVT_SCALAR:
                        case QValue.Types.QVT_MATRIX:
                        case QValue.Types.QVT_COMPLEXMATRIX:
                        case QValue.Types.QVT_CELLMATRIX:
                        case QValue.Types.QVT_TYPEDOBJECT:
                            // The identical variable yields 1, as in `$diff(x, x)`; a cell target
                            // is split by MultiDiff; otherwise the provider decides, and without
                            // one a different variable is treated as independent and yields 0.
                            if (op.Equals(var)) {
                                result = ExpressionTreeNodeUtils.MakeConstant(1.0);
                            } else if (var.IsCellVectorExpr()) {
                                result = this.MultiDiff(diffFunction, op, var, tvs, infoCallback, contextProvider, diffOptions);
                            } else if (this.DiffProvider != null) {
                                result = this.DiffProvider(op, var, tvs, diffOptions);
                            } else
                                result = ExpressionTreeNodeUtils.MakeConstant(0.0);
                            break;
                    }
                    break;
                case SymbolTypes.ArrayIndexer when !op.IsVectorExpr(): // an element x[i], derived by the sweep's provider
                case SymbolTypes.Function2ndLevelEval:
                case SymbolTypes.Referencer:
                case SymbolTypes.Nop:
                    // These node kinds are derived only by the provider; without one the result
                    // stays null and is wrapped unresolved.
                    if (this.DiffProvider != null) {
                        result = this.DiffProvider(op, var, tvs, diffOptions);
                    }
                    break;
                case SymbolTypes.Function:
                    var funcName = op.GetFunctionName();
                    string[] varNames;
                    // Collects the target names to search for in the arguments: target `x` gives
                    // ["x"], and the cell `{x, y}` gives ["x", "y"]. Any other target form throws.
                    if (var.IsVariableRef(out name)) {
                        varNames = new[] { name };
                    } else if (var.IsCellVectorExpr() && var.children.All(ExpressionTreeNodeExt.IsVariableRef)) {
                        varNames = var.children.Map(ExpressionTreeNodeExt.GetVariableName);
                    } else {
                        throw new AutoDiffException("{0}: derivative `{0}({1},{2})` not supported", GetMetaFunctionName(diffFunction), op, var);
                    }

                    if (this.DiffProvider != null) {
                        // A non-null provider answer is returned at once, which also skips
                        // restoring the current instruction and CheckResult.
                        result = this.DiffProvider(op, var, tvs, diffOptions);
                        if (result != null)
                            return result;
                    }

                    // One flag per argument telling whether it must be derived; arguments left
                    // false get no term in the final sum.
                    var dependsOnDerivVar = new bool[op.children.Length];
                    for (var i = 0; i < op.children.Length; ++i)
                    {
                        // With a provider present every argument is marked dependent; otherwise an
                        // argument counts only if a target name is accessed inside it, so `f(2,
                        // x)` towards x gives [false, true].
                        dependsOnDerivVar[i] = op.symbol.type != SymbolTypes.Scalar && (this.DiffProvider != null || varNames.Any(v =>
                            CodeBlock.EnumVariableAccesses(op.children[i], v).Any()));
                    }

                    // When no argument depends on the target, an allocation function whose name is
                    // not a known variable keeps the call itself as its result.
                    if (dependsOnDerivVar.All(b => !b))
                    {
                        if (!compiler.GetVariableType(funcName, out topType)
                            && IsAllocationFunction(funcName))
                        {
                            result = op.DeepCopy();
                            break;
                        }
                        else if (result != null)
                            break;
                    }

                    ExpressionTreeNode[] paramList;
                    // Turns `f(e0, e1)` into `f(a0, a1)` so that the outer derivative is taken
                    // towards plain placeholder variables.
                    var newExpr = ParametrizeFunctionCall(op, out paramList);
                    var derivatives = new ExpressionTreeNode[paramList.Length];
                    // Maps each placeholder name to a copy of the argument it stands for, e.g.
                    // "a0" to e0, so the placeholders can be substituted back into each
                    // derivative.
                    var rollbackInfo = new Dictionary<string, ExpressionTreeNode>();
                    
                    for (var i = 0; i < paramList.Length; ++i) {
                        rollbackInfo[paramList[i].GetVariableName()] = op.children[i].DeepCopy();
                    }

                    for (var i = 0; i < derivatives.Length; ++i)
                    {
                        // Independent arguments keep a null slot, which is removed before the
                        // terms are summed.
                        if (!dependsOnDerivVar[i])
                            continue;

                        // apply the chain rule
                        derivatives[i] = FunctionDeriv(diffFunction, newExpr, paramList[i], op.TypeInfo, tvs, infoCallback, contextProvider, diffOptions);
                        // A missing outer derivative is only tolerated when the function name
                        // locates a variable holding a FunctionDescriptor; any other failure goes
                        // to the default report.
                        if (derivatives[i] == null)
                        {
                            Compiler.VariableInfo Fi;
                            if (!compiler.LocateVariable(funcName, out Fi) || !(Fi.type.value is FunctionDescriptor))
                                goto default;
                        }

                        // For a scalar argument whose inner derivative is the constant 0 the whole
                        // term is 0, so the outer derivative is replaced by that zero and the
                        // remaining steps are skipped.
                        if (op.children[i].TypeInfo.IsScalar())
                        {
                            // only the node's partial derivative towards the parameter var is required
                            var upper = Diff(DiffFunction.Diff, op.children[i], var, tvs, infoCallback, contextProvider, diffOptions);
                            if (upper.IsConstantScalar(out zeroValue) && zeroValue == 0) {
                                derivatives[i] = upper;
                                continue;
                            }
                        }

                        if (derivatives[i] == null)
                        {
                            // Second attempt at the outer derivative through CodeTransform with
                            // the AutoDiff callback; if this also fails the call is reported as
                            // underivable.
                            derivatives[i] = this.CodeTransform(newExpr, paramList[i], null, infoCallback, funcName, diffFunction, this.AutoDiff, contextProvider, diffOptions, false);
                            if (derivatives[i] == null)
                                goto default;
                        }

                        if (op.children[i].TypeInfo.IsScalar())
                        {
                            // Scalar chain rule: the inner derivative is transposed and multiplied
                            // on the left of the outer one. For `f(x)` towards x the inner
                            // derivative is 1, so df/da0 is kept unchanged.
                            var subOp = Diff(diffFunction, op.children[i], var, tvs, infoCallback, contextProvider, diffOptions);
                            if (!subOp.IsConstantScalar(out unitValue) || unitValue != 1.0) {
                                // Transpose returns a scalar-typed node unchanged, so this only
                                // changes matrix-typed inner derivatives.
                                subOp = Transpose(subOp);
                                derivatives[i] = subOp.Multiply(derivatives[i], derivatives[i].TypeInfo);
                            }
                        }
                        else
                        {
                            // apply the second chain rule
                            // in matrix case, we have df/dx1 * dx1/dx
                            //
                            // in this example, x1 = M1*M2, and x1 depends on x.
                            // thus, in matrix case, we have
                            //          dx1/dx = M2^T *dM1/dx + dM2/dx^T *M1    (*)
                            //
                            // we must now determine whether x1 is left or right multiplied by df/dx1:
                            //          df/dx = df/dx1 * dx1/dx
                            //
                            // since df/dx1 could also be a matrix & left- or right multiplications 
                            // are not commutative, it is necesary but not sufficient to establish 
                            // whether we must left or right multiply df/dx1 by dx1/dx.
                            //
                            // this is determined by resolving the $diff macro at the point where
                            // the multiplication occurrs.

                            derivatives[i] = DiffMul(DiffFunction.DiffMul, op.children[i], var, derivatives[i], tvs, infoCallback, contextProvider, diffOptions);
                        }

                        // Puts the original arguments back in place of the placeholders, so df/da0
                        // for `f(x+1)` becomes an expression in x+1.
                        if (derivatives[i] != null) {
                            CodeBlock.SubstituteExpressions(rollbackInfo, derivatives[i], false, false);
                        }
                    }

                    // The select lambda's first parameter is the element and the second is its
                    // position, so `derivVal` holds the derivative and `index` the position; any
                    // parameter that depends on the target and whose derivative did not succeed
                    // sends the whole call to the default case.
                    if (derivatives.Select((derivVal, index) => new { index, derivVal }).Any(d => dependsOnDerivVar[d.index] && !IsDerivationSuccessful(d.derivVal)))
                        goto default;

                    // Dropping null slots leaves one term per dependent argument, and their sum
                    // gives the total derivative, e.g. df(u, v) = f_u du + f_v dv.
                    derivatives = derivatives.Where(d => d != null).ToArray();
                    // The sum takes the type of its first term, or no type when there are no
                    // terms.
                    result = ExpressionTreeNodeUtils.Add(derivatives, derivatives.Length > 0 ? derivatives[0].TypeInfo : null);
                    break;

                case SymbolTypes.MemberReference: {
                    // The first child is the object being accessed. An `$inline(name)` object is
                    // rewritten as the call `name(rest)`, derived, and wrapped back by
                    // PreserveInline; this path returns directly without CheckResult.
                    var matrix = op.children[0];
                    if (matrix.IsFunction("$inline") && matrix.children[0].IsVariableRef(out name))
                    {
                        op = ExpressionTreeNodeUtils.MakeFunctionExpr(name, op.TypeInfo, op.children.Skip(1).ToArray());
                        result = this.RecursiveDiff(op, var, tvs, infoCallback, contextProvider, diffOptions);
                        PreserveInline(result, name);
                        return result;

                    } else if (matrix.TypeInfo.IsMatrixType()) {
                        // A member of a matrix-typed object is kept as a copy of the node itself.
                        result = op.DeepCopy();
                    }
                    break;
                }

                case SymbolTypes.ArrayIndexer when op.IsVectorExpr():
                case SymbolTypes.CellArrayConstructor: {
                        // Derived element by element in the same order, so the result has the same
                        // number of children as the original.
                        var derivDims = new ExpressionTreeNode[op.children.Length];
                        for (var i = 0; i < derivDims.Length; ++i) {
                            derivDims[i] = this.RecursiveDiff(op.children[i], var, tvs, infoCallback, contextProvider, diffOptions);
                        }
                        // A vector [a, b] has the derivative [da, db], a cell {a, b} the cell {da, db}.
                        result = op.IsVectorExpr() ? ExpressionTreeNodeUtils.MakeVectorExpr(op.TypeInfo, derivDims) : ExpressionTreeNodeUtils.MakeCellArrayExpr(op.TypeInfo, derivDims);
                        break;
                    }

                case SymbolTypes.Operator:
                    var opType = (OperatorTypes)op.symbol.value;
                    switch (opType)
                    {
                        case OperatorTypes.OP_ADD:
                            // Sum rule: each summand is derived separately and the derivatives are
                            // added with the operator's type.
                            var addTree = new ExpressionTreeNode[op.children.Length];
                            for (var i = 0; i < addTree.Length; ++i)
                            {
                                addTree[i] = this.RecursiveDiff(op.children[i], var, tvs, infoCallback, contextProvider, diffOptions);
                            }
                            result = ExpressionTreeNodeUtils.Add(addTree, op.TypeInfo);
                            break;

                        case OperatorTypes.OP_SUB:
                            var e1 = op.children[0];
                            var e2 = op.children[1];
                            // Difference rule: d(e1 - e2) = de1 - de2.
                            var sf1 = this.RecursiveDiff(e1, var, tvs, infoCallback, contextProvider, diffOptions);
                            var sf2 = this.RecursiveDiff(e2, var, tvs, infoCallback, contextProvider, diffOptions);
                            result = sf1.Subtract(sf2, op.TypeInfo);
                            break;

                        case OperatorTypes.OP_MULTIPLY:
                        case OperatorTypes.OP_PW_MULTIPLY:
                            // Product rule over n factors: term i copies all factors but
                            // differentiates factor i, so a*b*c gives da*b*c + a*db*c + a*b*dc.
                            var multTree = new List<ExpressionTreeNode>();
                            for (var i = 0; i < op.children.Length; ++i)
                            {
                                var cd = new ExpressionTreeNode[op.children.Length];
                                for (var j = 0; j < cd.Length; ++j)
                                    if (j == i)
                                        cd[j] = this.RecursiveDiff(op.children[j], var, tvs, infoCallback, contextProvider, diffOptions);
                                    else
                                        cd[j] = op.children[j].DeepCopy();
                                // A matrix product a*b differentiated in a gives b^T * da: Jacobians
                                // multiply on the right of the transposed factor.
                                if (opType == OperatorTypes.OP_MULTIPLY && i == 0 && cd.Length == 2 &&
                                    op.children.All(c => !c.TypeInfo.IsScalar() && !c.IsConstantScalar()))
                                    cd = new[] { cd[1].IsFunction("transpose") ? cd[1].children[0] : Transpose(cd[1]), cd[0] };
                                // A term with a factor that IsZero recognizes is dropped; for
                                // `2*x` towards x the term with d(2) = 0 disappears and only 2*1
                                // remains.
                                if (cd.All(c => !ExpressionTreeNodeUtils.IsZero(c)))
                                    multTree.Add(ExpressionTreeNodeUtils.MultiOperation(cd, op.TypeInfo, 1.0, opType));
                            }
                            result = ExpressionTreeNodeUtils.Add(multTree.ToArray(), op.TypeInfo);
                            break;

                        case OperatorTypes.OP_DIVIDE:
                        case OperatorTypes.OP_RDIVIDE:
                            // Quotient rule written as (y*dx - x*dy) * (1/y.^2); for x/y towards x
                            // with y independent this gives (y*1 - x*0) * (1/y.^2).
                            var x = op.children[0];
                            var y = op.children[1];
                            var d1 = this.RecursiveDiff(x, var, tvs, infoCallback, contextProvider, diffOptions);
                            var d2 = this.RecursiveDiff(y, var, tvs, infoCallback, contextProvider, diffOptions);
                            result = y.DeepCopy().Multiply(d1, op.TypeInfo);
                            result = result.Subtract(x.DeepCopy().Multiply(d2, op.TypeInfo), op.TypeInfo);
                            result = result.Multiply(ExpressionTreeNodeUtils.MakeConstant(1.0).Divide(y.DeepCopy().PointwisePow(ExpressionTreeNodeUtils.MakeConstant(2.0), op.TypeInfo), op.TypeInfo), op.TypeInfo);
                            break;

                        case OperatorTypes.OP_POW:
                        case OperatorTypes.OP_PW_POW:
                            // Only constant exponents are handled; any other exponent breaks with
                            // a null result, which is wrapped as unresolved without the
                            // information message of the default case.
                            if (!op.children[1].IsConstantScalar())
                                break;

                            // Power rule d(u^n) = du * n * u.^(n-1); for x^3 towards x this builds
                            // 1 * 3 * x.^(3-1). The inner derivative is transposed when it is void
                            // or matrix typed.
                            result = this.RecursiveDiff(op.children[0], var, tvs, infoCallback, contextProvider, diffOptions);
                            if (result.TypeInfo.typeSpec == QValue.Types.QVT_VOID ||
                                result.TypeInfo.typeSpec == QValue.Types.QVT_MATRIX ||
                                result.TypeInfo.typeSpec == QValue.Types.QVT_COMPLEXMATRIX)
                            {
                                result = Transpose(result);
                            }

                            result = ExpressionTreeNodeUtils.Multiply(new[] {
                                result,
                                op.children[1].DeepCopy(),
                                op.children[0].DeepCopy().PointwisePow(op.children[1].DeepCopy().Subtract(ExpressionTreeNodeUtils.MakeConstant(1), op.children[1].TypeInfo), op.children[0].TypeInfo)
                            }, op.TypeInfo);

                            break;

                        case OperatorTypes.OP_NEGATE:
                            result = this.RecursiveDiff(op.children[0], var, tvs, infoCallback, contextProvider, diffOptions);
                            // d(-u) = -du.
                            result = ExpressionTreeNodeUtils.Minus(result, op.TypeInfo);
                            break;

                        case OperatorTypes.OP_COND_IF:
                            // The conditional operator always throws, so it never yields an
                            // unresolved node.
                            throw new AutoDiffException(
                                "Ternary conditional if `{0}` can currently not be handled by the differentiation framework." +
                                " Consider converting it into a branch.", op);
                    }
                    break;

                default:
                    // Reached for unknown node kinds and by jumps from the function case. The
                    // information message 23 is sent only when RequireSpecialization returns
                    // false, prefixed with the function name when outside the global context and
                    // the name is non-empty.
                    if (!compiler.RequireSpecialization(compiler.LocalContext.fd, $"`$diff({op}, {var})` could not be determined"))
                        infoCallback?.Invoke(
                            CompilerMessage.Types.Information, 23,
                            $"{(compiler.LocalContext.IsGlobalContext || string.IsNullOrEmpty(compiler.LocalContext.fd.name) ? string.Empty : $"`{compiler.LocalContext.fd.name}`: ")}Could not determine `{GetMetaFunctionName(diffFunction)}({op}, {var})`. Consider defining a reduction to specify this function.");
                    break;
            }

            // Puts back the instruction saved on entry.
            compiler.LocalContext.currentInstruction = ci;
            // Always uses "$diff" as the name of the unresolved call, whatever diffFunction is.
            return CheckResult("$diff", op, var, infoCallback, contextProvider, result);
        }

        /// <summary>
        /// Derives op towards each target in a cell separately, so `{x, y}` gives the cell
        /// `{dop/dx, dop/dy}` typed as a cell vector, passing on the same diffFunction.
        /// </summary>
        private ExpressionTreeNode MultiDiff(DiffFunction diffFunction, ExpressionTreeNode op, ExpressionTreeNode var, TruthValueSystem tvs, ReductionInfoCallback infoCallback, IContextProvider contextProvider, DiffOptions diffOptions)
        {
            var children = new ExpressionTreeNode[var.children.Length];
            for (var i = 0; i < children.Length; ++i) {
                children[i] = Diff(diffFunction, op, var.children[i], tvs, infoCallback, contextProvider, diffOptions);
            }
            return ExpressionTreeNodeUtils.MakeCellArrayExpr(QTypeInfo.CellVec, children);
        }

        /// <summary>
        /// When the result is a call `fn(args)` and the original name does not start with "$", the
        /// result is rebuilt in place as `$inline(fn)(args)`; otherwise it is left unchanged.
        /// </summary>
        private static void PreserveInline(ExpressionTreeNode result, string funcName)
        {
            string fn;
            if (result.IsFunction(out fn) && !funcName.StartsWith("$")) {
                // Postfix order: push the reference fn, apply `$inline` to that one value, push
                // each argument, then apply the call over that many arguments with the result's
                // type.
                var builder = new PostFixExpressionBuilder();
                builder.variableRef(fn);
                builder.function("$inline", 1);
                foreach (var child in result.children) {
                    builder.val(child);
                }
                builder.function(result.children.Length, result.TypeInfo);
                result.CopyFrom(builder);
            }
        }

        /// <summary>
        /// Builds `f(a0, ..., an-1)` from `f(e0, ..., en-1)`, each placeholder `ai` taking the type
        /// of argument ei; args receives the placeholders in argument order.
        /// </summary>
        private static ExpressionTreeNode ParametrizeFunctionCall(ExpressionTreeNode op, out ExpressionTreeNode[] args)
        {
            var name = op.GetFunctionName();
            args = Enumerable.Range(0, op.children.Length).Select(index => ExpressionTreeNodeUtils.MakeVariableRef("a" + index, op.children[index].TypeInfo)).ToArray();
            return ExpressionTreeNodeUtils.MakeFunctionExpr(name, op.TypeInfo, args);
        }

        /// <summary>
        /// Scalars are returned as they are, real matrices get `transpose`, complex matrices the
        /// conjugating `herm_transpose`, and any other type gets `transpose` with an unspecified
        /// result type.
        /// </summary>
        private static ExpressionTreeNode Transpose(ExpressionTreeNode matrix)
        {
            switch (matrix.TypeInfo.typeSpec) {
                case QValue.Types.QVT_SCALAR:
                    return matrix;

                case QValue.Types.QVT_MATRIX:
                    return ExpressionTreeNodeUtils.MakeFunctionExpr("transpose", matrix.TypeInfo, matrix);

                case QValue.Types.QVT_COMPLEXMATRIX:
                    return ExpressionTreeNodeUtils.MakeFunctionExpr("herm_transpose", matrix.TypeInfo, matrix);

                default:
                    return ExpressionTreeNodeUtils.MakeFunctionExpr("transpose", QTypeInfo.Unspecified, matrix);
            }
        }

        /// <summary>
        /// A non-null result passes through; null becomes `functionName(op, var)` flagged with
        /// BlockOptimization, so later optimization keeps the unresolved call intact.
        /// </summary>
        private ExpressionTreeNode CheckResult(string functionName, ExpressionTreeNode op, ExpressionTreeNode var, ReductionInfoCallback infoCallback, IContextProvider contextProvider, ExpressionTreeNode result)
        {
            if (result == null) {
                result = ExpressionTreeNodeUtils.MakeFunctionExpr(functionName, QTypeInfo.Unspecified, op, var);
                result.flags |= ExpressionTreeNode.Flags.BlockOptimization;
            }
            return result;
        }

        /// <summary>
        /// Same as the two-argument variant, with mulVar added as the third argument of the
        /// unresolved call.
        /// </summary>
        private ExpressionTreeNode CheckResult(string functionName, ExpressionTreeNode op, ExpressionTreeNode var, ExpressionTreeNode mulVar, ReductionInfoCallback infoCallback, IContextProvider contextProvider, ExpressionTreeNode result)
        {
            if (result == null) {
                result = ExpressionTreeNodeUtils.MakeFunctionExpr(functionName, QTypeInfo.Unspecified, op, var, mulVar);
                result.flags |= ExpressionTreeNode.Flags.BlockOptimization;
            }
            return result;
        }

        /// <summary>
        /// Renders the call text with the meta function name, using three placeholders without
        /// mulVar and four with it.
        /// </summary>
        private static string FormatMetaFunction(DiffFunction diffFunction, ExpressionTreeNode op, ExpressionTreeNode var, ExpressionTreeNode mulVar) =>
            string.Format(mulVar == null ? "{0}({1}, {2})" : "{0}({1}, {2}, {3})", GetMetaFunctionName(diffFunction), op, var, mulVar);
    }
}
