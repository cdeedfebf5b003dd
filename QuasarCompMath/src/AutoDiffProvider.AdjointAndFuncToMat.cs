using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.CompMath.CodeBlockTransforms;
using Quasar.Computations;
using static Quasar.Compiler.InstructionNodes;

namespace Quasar.CompMath
{
    public partial class AutoDiffProvider
    {
        #region Adjoint
        /// <summary>
        /// Replaces `$adjoint(f(..., x, ...), x)` by a call of the adjoint of f with respect to
        /// its argument x, generated from the code of f. Known adjoints (reductions such as
        /// `$adjoint(transpose(x),x)`) are applied by the optimizer before this rule.
        /// </summary>
        private bool Adjoint(MatchResult matchResult)
        {
            var a = matchResult.assignments["a"];
            var x = matchResult.assignments["x"];
            ExpressionTreeNode result = null;
            string funcName;
            if (a.IsFunction(out funcName))
                result = CodeTransform(a, x, null, matchResult.infoCallback, funcName, DiffFunction.Adjoint, AdjointCodeTransform,
                                       matchResult.contextProvider, DiffOptions.Parse(Utils_II.GetValueOrDefault(matchResult.assignments, "opt", null)));
            else if (x.IsVariableRef())
                result = ExpressionAdjoint(a, x, matchResult.infoCallback, matchResult.TVS, matchResult.contextProvider);

            if (result != null)
                CodeBlock.PrecalculateConstants(result);

            return Yield(matchResult, result);
        }

        /// <summary>
        /// The adjoint of an expression a that is linear in x, applied to x: the statement w = a
        /// is swept back to x = a'(w), and w is renamed x (as for `$adjoint(sum(x),x)`).
        /// </summary>
        private ExpressionTreeNode ExpressionAdjoint(ExpressionTreeNode a, ExpressionTreeNode x, ReductionInfoCallback infoCallback, TruthValueSystem tvs, IContextProvider contextProvider)
        {
            if (IsLinear(a, x, infoCallback, contextProvider, affine: false) == Validity.Unsatisfiable)
                throw new AutoDiffException("`$adjoint({0}, {1})`: the expression is not linear in `{1}`.", a, x);

            var w = ExpressionTreeNodeUtils.MakeVariableRef("$adjoint_" + x.GetVariableName(), a.TypeInfo);
            var classifiers = new Dictionary<ExpressionTreeNode, VariableClassifiers>(new TypelessExpressionTreeNodeEqualityComparer());
            classifiers[x] = VariableClassifiers.InputArg;
            classifiers[w] = VariableClassifiers.OutputArg;

            var statement = new PostFixExpressionBuilder();
            statement.val(w);
            statement.val(a.DeepCopy());
            statement.assign(a.TypeInfo);
            var update = AdjointExpression(statement, classifiers, infoCallback, tvs, contextProvider, true)
                .FirstOrDefault(u => u.children[0].IsVariableRefWithName(x.GetVariableName()));
            if (update == null)
                return null;

            var result = update.children[1];
            CodeBlock.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> { { w.GetVariableName(), x } }, result, false, false);
            return result;
        }

        /// <summary>
        /// Generates the adjoint of a function that is linear in derivVar: the output argument
        /// takes the place of derivVar among the inputs, derivVar becomes the only output, and the
        /// body is swept backwards by AdjointBackwardSweep.
        /// </summary>
        private CodeBlock AdjointCodeTransform(DiffFunction diffFunction, CodeBlock codeBlock, Function function, ExpressionTreeNode[] args,
            ExpressionTreeNode derivVar, ExpressionTreeNode mulVar, ReductionInfoCallback infoCallback, IContextProvider contextProvider, DiffOptions diffOptions)
        {
            var fd = function.descriptor;
            if (fd.outArgs.Length != 1)
                throw new AutoDiffException(function, "$adjoint requires a function with exactly one output parameter!");

            int argIndex = Utils_II.IndexOf(args, derivVar, new TypelessExpressionTreeNodeEqualityComparer());
            if (argIndex < 0)
                throw new AutoDiffException(function, "variable `{0}` is not an input argument!", derivVar);

            var inArg = fd.inArgs[argIndex];
            var outArg = fd.outArgs[0];
            var inRef = ExpressionTreeNodeUtils.MakeVariableRef(inArg.name, inArg.type);

            var classifiers = new Dictionary<ExpressionTreeNode, VariableClassifiers>(new TypelessExpressionTreeNodeEqualityComparer());
            classifiers[inRef] = VariableClassifiers.InputArg;
            classifiers[ExpressionTreeNodeUtils.MakeVariableRef(outArg.name, outArg.type)] = VariableClassifiers.OutputArg;

            // The adjoint maps the output space back onto the input space.
            fd.name = GetAdjointName(fd.name);
            var inArgs = fd.inArgs.ToArray();
            inArgs[argIndex] = new ArgumentDecl(outArg.name, outArg.type);
            fd.inArgs = inArgs;
            fd.outArgs = new[] { new ArgumentDecl(inArg.name, inArg.type) };
            // A host function holds its output in its closure; the output is an input now.
            fd.closureVars.fields.Remove(outArg.name);
            function.UpdateExpression();
            function.UpdateFunctionType();

            IContextProvider functionContextProvider = new FunctionContextProvider(function, contextProvider.Compiler);
            // AdjointBackwardSweep drops both ranges and rebuilds the function body itself, before the
            // body's end marker (the pushed range leaves it out, as in BackwardSweep).
            codeBlock.PushFunctionBody(function);
            codeBlock.PushRange(new InstructionRange(function.Body.First, function.Body.Last.Previous));
            codeBlock.ApplyTransform(new AdjointBackwardSweep(function, classifiers, inRef, this, infoCallback, inArg.type.IsScalar()), functionContextProvider);

            Log("Generated the adjoint `{0}` of argument `{1}`", fd.name, inArg.name);
            return codeBlock;
        }
        #endregion

        #region FuncToMat
        /// <summary>
        /// Replaces `$functomat(f(x), x)` by the matrix M of the linear function f, so that
        /// f(x) = M*x: the Jacobian matrix of f (mode `jacobian` unless opt gives another mode).
        /// </summary>
        private bool FuncToMat(MatchResult matchResult)
        {
            var a = matchResult.assignments["a"];
            var x = matchResult.assignments["x"];
            // Without a mode, $diff of a vector-valued function is its Jacobian already (and is
            // the same generated function as that of $diff(f(x), x)).
            var diffOptions = DiffOptions.Parse(Utils_II.GetValueOrDefault(matchResult.assignments, "opt", null));

            if (IsLinear(a, x, matchResult.infoCallback, matchResult.contextProvider, affine: false) == Validity.Unsatisfiable)
                throw new AutoDiffException("`$functomat({0}, {1})`: the expression is not linear in `{1}`.", a, x);

            var result = Diff(DiffFunction.Diff, a, x, matchResult.TVS, matchResult.infoCallback, matchResult.contextProvider, diffOptions);
            if (result != null)
                CodeBlock.PrecalculateConstants(result);

            return Yield(matchResult, result);
        }
        #endregion

        #region IsLinear
        /// <summary>
        /// Decides whether a is linear (affine: affine) in x: Valid if it is, Unsatisfiable if it
        /// is not, Satisfiable if it cannot be decided (x is passed to a function, or the constant
        /// offset of a linear test is not a constant).
        /// </summary>
        private Validity IsLinear(ExpressionTreeNode a, ExpressionTreeNode x, ReductionInfoCallback infoCallback, IContextProvider contextProvider, bool affine)
        {
            string name = x.GetVariableName();
            ExpressionTreeNode offset;
            ExpressionTreeNode[] coeffs;

            // A product of two factors that contain x (x*x, x*y with y = x) is not linear.
            if (!Quasar.Compiler.CodeFactory.Tools.SymMath.GetPolynomialCoefficients(a, new[] { x }, out offset, out coeffs))
                return Validity.Unsatisfiable;

            // x left inside a coefficient or the offset (x.^2, sin(x), f(x)).
            var remaining = coeffs.Concat(new[] { offset })
                .SelectMany(c => CodeBlock.EnumVariableAccesses(c, name)).ToArray();
            if (remaining.Length > 0)
            {
                bool insideFunctionCall = remaining.All(access =>
                {
                    for (var p = access.parent; p != null; p = p.parent)
                        if (p.symbol.type == SymbolTypes.Function)
                            return true;
                    return false;
                });
                return insideFunctionCall ? Validity.Satisfiable : Validity.Unsatisfiable;
            }

            if (affine || ExpressionTreeNodeUtils.IsZero(offset))
                return Validity.Valid;

            return offset.IsConstantScalar() ? Validity.Unsatisfiable : Validity.Satisfiable;
        }
        #endregion
    }
}
