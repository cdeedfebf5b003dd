/*
 * Builds reverse-mode (adjoint) update statements for one assignment of the form target op=
 * expression. AdjointExpression expands the right side into signed product terms and picks, in
 * each term, a factor that touches a target variable. It forms that term's contribution by
 * multiplying the remaining factors with the left side, and sends function factors to
 * FunctionAdjoint. FunctionAdjoint asks the expression optimizer to reduce a "$adjoint" call and
 * uses the adjointRecursiveCalls stack so that it does not re-enter the same function.
 * Contributions are grouped by variable occurrence and emitted as one compound assignment per
 * group; EnumVariables and FindVariables supply the variable lookups.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;

namespace Quasar.CompMath
{
    public partial class AutoDiffProvider
    {
        /// <summary>
        /// Reports whether a control structure reads (when inspectInputs) or writes (when
        /// inspectOutputs) any of dependentVars. A structure without data-flow information, or a
        /// call with both flags false, gives false.
        /// </summary>
        internal static bool IsActive(ControlFlow_v1.ControlStructure b, ICollection<ExpressionTreeNode> dependentVars, bool inspectInputs = true, bool inspectOutputs = true)
        {
            return b.dataFlow != null && ((inspectInputs && b.dataFlow.inputs.Any(v => dependentVars.Contains(v)))
                || (inspectOutputs && b.dataFlow.outputs.Any(v => dependentVars.Contains(v))));
        }

        /// <summary>
        /// Calculates the adjoint of a product operator with respect to
        /// a specific target variable.
        /// </summary>
        /// <param name="node">Operator node to be inspected.</param>
        /// <param name="varClassifiers">Set of symbols that are either treated as variables or parameters.</param>
        /// <returns>Corresponding adjoint arithmetic operation</returns>
        internal List<ExpressionTreeNode> AdjointExpression(ExpressionTreeNode node, 
            IDictionary<ExpressionTreeNode, VariableClassifiers> varClassifiers, ReductionInfoCallback infoCallback, TruthValueSystem tvs, IContextProvider contextProvider, bool callingFromAdjoint)
        {
            // Only plain, add and subtract assignments are accepted. Their operator value is
            // reused for every statement emitted below, so a += source yields += adjoint updates.
            if (!node.symbol.IsOperator(OperatorTypes.OP_ADD_ASSIGN)
                && !node.symbol.IsOperator(OperatorTypes.OP_SUB_ASSIGN)
                && !node.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                throw new AutoDiffException("Could not calculate the adjoint of `{0}`!", node.ToString(false, false, true));

            //
            // treat multiplication or division operator generically 
            //
            Quasar.Compiler.CodeFactory.Tools.SymMath.Expand(node);

            // Expand rewrites the node in place, so the children must be read after it runs.
            // children[0] is the assignment target, which acts as the incoming adjoint value, and
            // children[1] is the expanded right side.
            var leftSide = node.children[0];
            var expr = node.children[1];

            // Each term carries a sign, a list of multiplicative factors and a type, all of which
            // are used below.
            Quasar.Compiler.CodeFactory.Tools.SymMath.FactoredTerm[] factors = Quasar.Compiler.CodeFactory.Tools.SymMath.ExtractTermsAndFactors(expr).ToArray();

            // A member reference on the left is replaced by its variable node, which is later
            // multiplied into contributions and copied as an indexer.
            if(leftSide.symbol.type == SymbolTypes.MemberReference)
                leftSide = GetVariableName(leftSide);

            // Contributions are keyed by variable occurrence with this comparer, so occurrences
            // equal under it are summed into one output statement.
            var comparer = new TypelessExpressionTreeNodeEqualityComparer();
            var removedNodes = new MultiDictionary<ExpressionTreeNode, ExpressionTreeNode>(comparer); // dictionary of children to be removed from the (adjoint) subtree
            var args = new ExpressionTreeNode[0];

            // Only intermediate variables and input and output arguments receive adjoint
            // contributions; symbols with any other classification are treated as constants.
            var targetVars = varClassifiers.Where(v => v.Value == VariableClassifiers.IntermediateVar || v.Value == VariableClassifiers.OutputArg || v.Value == VariableClassifiers.InputArg)
                .Select(v => v.Key)
                .ToArray();

            List<ExpressionTreeNode> resultNodes = new List<ExpressionTreeNode>();

            foreach (var p in factors)
            {
                // A term with a zero factor contributes nothing to any adjoint and is dropped.
                if (p.factors.Any(ExpressionTreeNodeUtils.IsZero))
                    // expression can be eliminated, since one factor equals zero
                    continue;

                // factors are only unconverted!
                p.factors.ForEach(u => u.UnconvertToRNF());

                // Function arguments are searched too (visitFunctionCalls is true). A term with no
                // target variable is skipped; when several match, only the last one in intersec is
                // differentiated below.
                ExpressionTreeNode[] intersec = p.factors.SelectMany(f => EnumVariables(f, true)).Intersect(targetVars, comparer).ToArray();
                switch (intersec.Length)
                {
                    case 0: // the expression does not depend on variables and therefore is not involved 
                        continue;
                    case 1:
                        break;
                    default: // the expression depends on multiple target variables
                        break;
                }

                // The first access to this name among the factors, reduced to its array-indexer
                // root, becomes the key for grouping; the first factor containing the name becomes
                // varFactor.
                string varName = intersec.Last().GetVariableName();
                
                //
                // target variable must not have being used with multiple indices!
                //
                ExpressionTreeNode varOccurence = GetArrayIndexerRootNode(p.factors.SelectMany(u => CodeBlock.EnumVariableAccesses(u, varName)).First());

                // find the factor that contains the target variable
                ExpressionTreeNode varFactor = p.factors.First(u => CodeBlock.EnumVariableAccesses(u, varName).Any());

                // result might be vector or even matrix valued!
                ExpressionTreeNode yExpr = null;
                // Dispatches on the kind of factor that holds the variable. A vector-valued
                // indexer is handled element-wise as a cell array and any other indexer as a plain
                // variable. An operator whose children are a function call and a constant scalar
                // continues with the function call alone; other operators are treated as
                // variables.
                switch (varFactor.symbol.type)
                {
                    case SymbolTypes.ArrayIndexer:

                        if (varFactor.IsVectorExpr())
                            goto case SymbolTypes.CellArrayConstructor;
                        goto case SymbolTypes.Variable;

                    case SymbolTypes.Operator:

                        if (varFactor.children.Length == 2
                             && varFactor.children[0].IsFunction()
                             && varFactor.children[1].IsConstantScalar())
                        {
                            varFactor = varFactor.children[0];
                            goto case SymbolTypes.Function;
                        }

                        goto case SymbolTypes.Variable;
                    case SymbolTypes.Variable:
                    case SymbolTypes.Scalar:
                        {
                            // For a plain variable the contribution is the product of the factors
                            // that do not contain it, reversed, with the left side appended.
                            // Example: y = a*x*b with target x gives factors [a, x, b], then [a,
                            // b], reversed to [b, a], giving b*a*y. It is a pointwise product if
                            // any of these is a matrix.
                            var dfdx = leftSide;

                            var otherFactors = p.factors
                                .Where(u => !FindVariables(u, varName).Any())
                                .Reverse()
                                .Append(dfdx);

                            yExpr = otherFactors
                                .Any(f => f.TypeInfo.IsMatrixType()) ? ExpressionTreeNodeUtils.PointwiseMultiply(otherFactors, p.type) 
                                                                     : ExpressionTreeNodeUtils.Multiply(otherFactors, p.type);

                            // A matrix product L*x*R (no pointwise factor) has the adjoint L'*y*R'; a
                            // (row) vector x applied from the right, L*x, has the row adjoint y*L.
                            int at = p.factors.IndexOf(varFactor);
                            // Reverses a factor sequence and wraps each matrix factor in
                            // transpose, so the sequence A, B becomes transpose(B), transpose(A).
                            Func<IEnumerable<ExpressionTreeNode>, IEnumerable<ExpressionTreeNode>> transposed = fs => fs.Reverse()
                                .Select(f => f.TypeInfo.IsMatrixType() ? ExpressionTreeNodeUtils.MakeFunctionExpr("transpose", f.TypeInfo, f) : f);
                            // Replaces the product above when the variable is a matrix, more than
                            // one factor is a matrix and the expression has no pointwise multiply.
                            // For factors [A, X, B] with at = 1 this builds
                            // transpose(A)*y*transpose(B). For a vector last factor, as in [A, x],
                            // it builds y*A.
                            if (varFactor.TypeInfo.IsMatrixType() && p.factors.Count(f => f.TypeInfo.IsMatrixType()) > 1
                                && !expr.Any(n => n.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY)))
                                yExpr = ExpressionTreeNodeUtils.Multiply(varFactor.TypeInfo.IsVector() && at == p.factors.Count - 1 ? dfdx.ToEnumerable().Concat(p.factors.Take(at)) :
                                    transposed(p.factors.Take(at)).Append(dfdx).Concat(transposed(p.factors.Skip(at + 1))), varFactor.TypeInfo);
                        }                       
                        break;
                    case SymbolTypes.Function:
                        {
                            // ParametrizeFunctionCall returns the call rewritten over formal
                            // arguments (args). dfdx is the formal argument in the same position
                            // as the actual child that contains the variable occurrence.
                            ExpressionTreeNode funcCall = ParametrizeFunctionCall(varFactor, out args);
                            ExpressionTreeNode dfdx = args[Utilities.IndexOfFirst(varFactor.children, c => c.Contains(varOccurence))];
                            ExpressionTreeNode funcAdjoint = funcCall;
                            // The function's adjoint is resolved only when callingFromAdjoint is
                            // set; otherwise the parametrized call itself is used as the
                            // contribution factor.
                            if (callingFromAdjoint)
                                funcAdjoint = FunctionAdjoint(funcCall, dfdx, infoCallback, tvs, contextProvider);
                            else
                                funcAdjoint = funcCall;

                            // A top-level sum wrapper is dropped and only its argument is kept;
                            // any summation needed for a scalar target is added back further down.
                            if (funcAdjoint.IsFunction("sum"))
                                funcAdjoint = funcAdjoint.children[0];

                            // Maps each formal argument name to the actual argument at the same
                            // position. ToDictionary throws if two formal arguments share a name.
                            var parameterVals = Enumerable.Range(0, args.Length).ToDictionary(index => args[index].GetVariableName(), index => varFactor.children[index]);

                            // substitute (relevant) arguments with function expressions
                            CodeBlock.SubstituteExpressions(parameterVals, funcAdjoint, false, false);

                            // substitute indexers referring to the arguments with actual (possibly multi-dimensional) variable references
                            foreach (var child in funcAdjoint.ToArray())
                            {
                                string variableName;

                                // ToArray takes a snapshot of the nodes, so overwriting nodes in
                                // place does not disturb the loop. Every reference or indexer
                                // naming the target variable is replaced, at its root node, by a
                                // copy of the left side.
                                if (child.IsVariableRef(out variableName) || child.IsArrayIndexer(out variableName))
                                {
                                    if (varName == variableName)
                                    {
                                        // substitute it completely with the current value of the argument expression
                                        var indexer = GetArrayIndexerMemberRefRootNode(child);
                                        indexer.CopyFrom(leftSide.DeepCopy());
                                    }
                                }
                            }

                            // var is used inside indices of another var
                            if (varFactor.parent != null && varFactor.parent.IsArray2ndLevelIndexer())
                            {
                                var indexerParent = varFactor.parent;
                                // When the call is itself indexed by a second-level indexer with a
                                // single constant index, the same index is applied to the adjoint.
                                if (indexerParent.children.Length == 2 && indexerParent.children[1].IsConstantScalar())
                                {
                                    funcAdjoint = ExpressionTreeNodeUtils.MakeArrayIndExpr(funcAdjoint, QTypeInfo.Unspecified, indexerParent.children[1].DeepCopy());
                                }
                            }

                            var otherFactors = p.factors
                                .Where(u => !FindVariables(u, varName).Any())
                                .Reverse()
                                .Append(funcAdjoint);

                            // The criterion here is any vector factor, unlike the matrix check
                            // used for plain variables; the function adjoint is appended last, as
                            // the left side is there.
                            if (otherFactors.Any(f => f.TypeInfo.IsVector()))
                                yExpr = ExpressionTreeNodeUtils.PointwiseMultiply(otherFactors, p.type);
                            else
                                yExpr = ExpressionTreeNodeUtils.Multiply(otherFactors, p.type);
                        }
                        break;
                    case SymbolTypes.Referencer:
                        // If no inlining wrapper can be stripped, yExpr stays null and the
                        // exception below is raised.
                        if (Quasar.Compiler.Compiler.StripInliningMetaFunction(ref varFactor))
                            goto case SymbolTypes.Function;
                        break;
                    case SymbolTypes.CellArrayConstructor:

                        // Only a cell array standing alone in its term is expanded: for element i
                        // it builds leftSide indexed by i, op element i, and recurses. With
                        // several factors it falls through with yExpr null, so an exception
                        // follows.
                        if (p.factors.Count <= 1)
                        {
                            // program for each array entry an own adjoint expression
                            for (int i = 0; i < varFactor.children.Length; i++)
                            {
                                var expr2 = new PostFixExpressionBuilder();

                                // A second-level indexer over an indexer, nested indexer or
                                // variable, whose child count is not 1 plus the base's max_dims,
                                // has its children pushed and then the index i appended.
                                if (leftSide.IsArray2ndLevelIndexer()
                                    && (leftSide.children[0].IsArrayIndexer() || leftSide.children[0].IsArray2ndLevelIndexer() || leftSide.children[0].IsVariableRef())
                                    && leftSide.children.Length != 1 + leftSide.children[0].TypeInfo.max_dims)
                                {
                                    for (int j = 0; j < leftSide.children.Length; j++)
                                        expr2.val(leftSide.children[j]);
                                    expr2.constant(i);
                                    expr2.arrayIndexer(leftSide.children.Length, varFactor.children[i].TypeInfo);
                                }
                                else if (leftSide.IsArrayIndexer())
                                {
                                    for (int j = 0; j < leftSide.children.Length; j++)
                                        expr2.val(leftSide.children[j]);
                                    expr2.constant(i);
                                    expr2.arrayIndexer(leftSide.GetVariableName(), leftSide.children.Length + 1, varFactor.children[i].TypeInfo);
                                }
                                else
                                {
                                    // Any other left side is indexed as a whole by the single
                                    // index i.
                                    expr2.val(leftSide);
                                    expr2.constant(i);
                                    expr2.arrayIndexer(1, varFactor.children[i].TypeInfo);
                                }

                                expr2.val(varFactor.children[i]);
                                // The statement built for element i is passed straight to
                                // AdjointExpression; its results go into resultNodes, not into
                                // removedNodes.
                                expr2.op((OperatorTypes)node.symbol.value, varFactor.children[i].TypeInfo);

                                resultNodes.AddRange(AdjointExpression(expr2, varClassifiers, infoCallback, tvs, contextProvider, callingFromAdjoint));
                            }
                            // Continues with the remaining terms; groups collected in removedNodes
                            // are emitted after the factor loop.
                            continue;
                        }
                        break;
                }

                if (yExpr == null)
                    throw new AutoDiffException("(adjoint) Cannot calculate the adjoint of `{0}`!", varFactor);

                // Terms with a negative sign have their contribution negated.
                if (p.sign < 0)
                    yExpr = ExpressionTreeNodeUtils.Minus(yExpr, p.type);

                // When either the contribution or the assignment is matrix-valued while the
                // variable occurrence is scalar, the contribution is reduced with sum.
                if (yExpr.TypeInfo.IsMatrixType() || node.TypeInfo.IsMatrixType())
                {
                    // there are cases in which "sum()" needs to be invoked at this point
                    if (varOccurence.TypeInfo.IsScalar())
                        yExpr = ExpressionTreeNodeUtils.MakeFunctionExpr("sum", yExpr.TypeInfo.GetElementType(), yExpr);
                }
                // A complex contribution to a real scalar variable keeps only its real part.
                if(yExpr.TypeInfo.typeSpec == QValue.Types.QVT_COMPLEXSCALAR && varOccurence.TypeInfo.typeSpec == QValue.Types.QVT_SCALAR)
                    yExpr = ExpressionTreeNodeUtils.MakeFunctionExpr("real", QTypeInfo.Scalar, yExpr);

                // add to the set of adjoint expressions with respect to `varOccurence`
                removedNodes.Add(varOccurence, yExpr);
            }

            // Emits one statement per variable occurrence: a copy of the occurrence, the node's
            // original operator, and the sum of its contributions. Example: contributions b*a*y
            // and c*y to x under += give x += b*a*y + c*y.
            foreach (var grp in removedNodes)
            {
                // one parent for each target variable

                var node2 = grp.Key.DeepCopy();
                node2.BinaryOperation(ExpressionTreeNodeUtils.Add(grp.Value.ToArray(), grp.Key.TypeInfo), (OperatorTypes)node.symbol.value, node.TypeInfo);
                resultNodes.Add(node2);
            }

            return resultNodes;
        }

        /// <summary>
        /// Tries to reduce $adjoint(expr, arg) through the expression optimizer. Success requires
        /// Process to return true and the result to no longer be a "$adjoint" call. The name is
        /// popped in finally, so the stack stays balanced even if Process throws. On failure a
        /// warning (code 23) may be reported, prefixed with the enclosing function name outside the
        /// global context.
        /// </summary>
        private ExpressionTreeNode FunctionAdjoint(ExpressionTreeNode expr, ExpressionTreeNode arg, ReductionInfoCallback infoCallback, TruthValueSystem tvs, IContextProvider contextProvider)
        {
            ExpressionTreeNode adjointExpr = null;

            string functionName = expr.GetVariableName();

            // check if the reduction for "$adjoint<f_name>" is currently being resolved (to prevent an infinite loop)
            if(!adjointRecursiveCalls.Contains(functionName))
            {
                try
                {
                    adjointRecursiveCalls.Push(functionName);
                    adjointExpr = ExpressionTreeNodeUtils.MakeFunctionExpr("$adjoint", expr.TypeInfo, expr.DeepCopy(), arg.DeepCopy());
                    if (contextProvider.Compiler.ExpressionOptimizer.Process(adjointExpr, true, false, false, infoCallback, null, tvs, contextProvider) && !adjointExpr.IsFunction("$adjoint"))
                        // reduction to metafunction must have been successful
                        return adjointExpr;
                }
                finally
                {
                    adjointRecursiveCalls.Pop();
                }
            }

            var compiler = contextProvider.Compiler;

            // The warning is issued only when RequireSpecialization returns false.
            if (!compiler.RequireSpecialization(compiler.LocalContext.fd, string.Format("`$adjoint({0}, {1})` could not be determined", expr, arg), true, false))
                infoCallback?.Invoke(CompilerMessage.Types.Warning, 
                    23, 
                    string.Format("{3}Could not determine `{0}({1}, {2})`. Consider defining a reduction to specify this function.", 
                        "$adjoint", 
                        expr.ToString(), arg.ToString(),
                        ((compiler.LocalContext.IsGlobalContext) || string.IsNullOrEmpty(compiler.LocalContext.fd.name))? string.Empty : "`" + compiler.LocalContext.fd.name + "`: "));

            // When recursion was blocked, the unreduced "$adjoint" call is returned.
            return adjointExpr ?? ExpressionTreeNodeUtils.MakeFunctionExpr("$adjoint", expr.TypeInfo, expr.DeepCopy(), arg.DeepCopy());
        }

        /// <summary>
        /// Wraps op and var in a "$adjoint" call of unspecified type and returns it if the
        /// optimizer reports processing it; otherwise it throws. Unlike FunctionAdjoint, it has no
        /// recursion guard and does not check that the call was actually rewritten.
        /// </summary>
        private ExpressionTreeNode RecursiveAdjoint(ExpressionTreeNode op, ExpressionTreeNode var, ReductionInfoCallback infoCallback, TruthValueSystem tvs, IContextProvider contextProvider)
        {
            var node = ExpressionTreeNodeUtils.MakeFunctionExpr("$adjoint", QTypeInfo.Unspecified, op, var);
            if (!contextProvider.Compiler.ExpressionOptimizer.Process(node, true, false, false, infoCallback, null, tvs, contextProvider))
                node = null;
            if (node == null)
                throw new AutoDiffException("`$adjoint({0}, {1})` could not be calculated!", op, var);
            return node;
        }

        /// <summary>
        /// Walks the tree breadth-first and yields the variable node of every named variable,
        /// indexer and function symbol. A variable that is the first operand of a slice is skipped.
        /// </summary>
        private static IEnumerable<ExpressionTreeNode> EnumVariables(ExpressionTreeNode expr, bool visitFunctionCalls)
        {
            var q = new Queue<ExpressionTreeNode>(64);
            q.Enqueue(expr);

            while (q.Count > 0)
            {
                ExpressionTreeNode node = q.Dequeue();

                switch (node.symbol.type)
                {
                    case SymbolTypes.Variable:
                    case SymbolTypes.ArrayIndexer:
                    case SymbolTypes.Function:
                        {
                            if (node.symbol.type == SymbolTypes.Variable
                                    && (node.parent != null) && node.parent.symbol.IsOperator(OperatorTypes.OP_SLICE)
                                    && Object.ReferenceEquals(node.parent.children[0], node))
                                break;

                            string varName = (string)node.symbol.value;
                            if (!String.IsNullOrEmpty(varName))
                                yield return GetVariableName(node);
                            //else (variable has an empty name):
                            // this is the case if the expression contained the result of a metafunction, such as: numel($x)
                        }
                        break;
                }

                // Children of index operators are never queued, so names used only inside indices
                // are not reported. Function arguments are visited only when visitFunctionCalls is
                // set.
                if (!node.IsLeaf && !node.symbol.IsOperator(OperatorTypes.OP_INDEX))
                    if (visitFunctionCalls || (node.symbol.type != SymbolTypes.Function && node.symbol.type != SymbolTypes.Function))
                        foreach (var child in node.children)
                            q.Enqueue(child);
            }
        }

        /// <summary>
        /// Returns the variable nodes for every access to name. AdjointExpression uses it to split
        /// a term's factors into those containing the target and the rest.
        /// </summary>
        private static IEnumerable<ExpressionTreeNode> FindVariables(ExpressionTreeNode expr, string name)
        {
            return CodeBlock.EnumVariableAccesses(expr, name).Select(GetVariableName);
        }
    }
}
