using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Interactivity;
using Quasar.Compiler.Logic;
using static Quasar.Compiler.InstructionNodes;

namespace Quasar.CompMath.CodeBlockTransforms
{
    /// <summary>
    /// Turns a backward sweep, which gives the derivative output weighted by a seed of ones (the
    /// sum of the rows of the Jacobian matrix), into the full Jacobian matrix: the differentiated
    /// body is repeated once per element k of the seeded output, with the seed set to the k-th unit
    /// vector, and each resulting derivative is stored as row k of the matrix that the function
    /// returns in place of the derivative output.
    /// </summary>
    [CodeBlockTransform("Jacobian matrix transform", "JACOBIAN")]
    public sealed class JacobianTransform : ICodeBlockTransform
    {
        /// <summary>
        /// The form of the derivative that the transform produces (option `mode` of the
        /// differentiation meta-functions).
        /// </summary>
        public enum Modes
        {
            /// <summary>No transform requested.</summary>
            none,
            /// <summary>Full Jacobian matrix, one row per output element.</summary>
            jacobian,
            /// <summary>Jacobian multiplied on the left and on the right.</summary>
            diff_lr_mul,
            /// <summary>Block-diagonal Jacobian of a batched operation (option dims).</summary>
            batched_mm,
            /// <summary>Convolution-structured Jacobian, zero outside the signal (dims, min, max).</summary>
            toeplitz_conv,
            /// <summary>Convolution-structured Jacobian with circular boundary (dims, min, max).</summary>
            circular_conv,
            /// <summary>Convolution-structured Jacobian with mirrored boundary (dims, min, max).</summary>
            mirror_conv,
            /// <summary>Convolution-structured Jacobian with clamped boundary (dims, min, max).</summary>
            clamp_conv
        }

        readonly List<ExpressionTreeNode> seedVariables;
        readonly ExpressionTreeNode[] retVals;
        readonly ExpressionTreeNode[] mulVars;
        readonly ExpressionTreeNode derivVar;
        readonly ITransformLogger logger;
        readonly AutoDiffProvider.DiffOptions diffOptions;

        /// <param name="seedVariables">The seeded output derivatives, filled by the backward sweep.</param>
        /// <param name="retVals">The return values of the function; the derivative output is the last.</param>
        /// <param name="mulVars">The multiplier variables of the differentiation.</param>
        /// <param name="derivVar">The variable the function is differentiated to.</param>
        /// <param name="logger">Transform logger.</param>
        /// <param name="diffOptions">Options of the differentiation (mode, dims, min, max).</param>
        public JacobianTransform(List<ExpressionTreeNode> seedVariables, ExpressionTreeNode[] retVals, ExpressionTreeNode[] mulVars,
            ExpressionTreeNode derivVar, ITransformLogger logger, AutoDiffProvider.DiffOptions diffOptions)
        {
            this.seedVariables = seedVariables;
            this.retVals = retVals;
            this.mulVars = mulVars;
            this.derivVar = derivVar;
            this.logger = logger;
            this.diffOptions = diffOptions;
        }

        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.RequiresControlFlow; }
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return seedVariables.Count == 1 && mulVars.Length == 0 ? Validity.Valid : Validity.Unsatisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            var mode = diffOptions == null || diffOptions.jacobianTransformMode == Modes.none ? Modes.jacobian : diffOptions.jacobianTransformMode;
            if (mode != Modes.jacobian)
                throw new AutoDiffException("Jacobian transform: mode `{0}` is not available for the derivative of `{1}`; use mode `jacobian`.", mode, derivVar);
            if (seedVariables.Count != 1 || mulVars.Length != 0)
                throw new AutoDiffException("Jacobian transform: the function must have exactly one matrix-valued output and no multiplier.");

            string seed = seedVariables[0].GetVariableName();
            string deriv = retVals[retVals.Length - 1].GetVariableName();

            // The statement that seeds the output derivative with ones.
            var seedInit = cb.Range.LocalStatements.FirstOrDefault(ins => ins.Expr != null &&
                ins.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && ins.Expr.children[0].GetVariableName() == seed);
            if (seedInit == null)
                return false;

            var usedNames = new HashSet<string>(cb.Range.LocalStatements.Where(ins => ins.Expr != null)
                .SelectMany(ins => CodeBlock.EnumVariableAccesses(ins.Expr)).Select(ExpressionTreeNodeExt.GetVariableName));
            string row = AutoDiffProvider.GetUniqueVariableName("jac_row", usedNames);
            usedNames.Add(row);
            string jacobian = AutoDiffProvider.GetUniqueVariableName("jacobian", usedNames);
            contextProvider.AddLocalVariable(row, TypeSystem.QTypeInfo.Int);
            contextProvider.AddLocalVariable(jacobian, TypeSystem.QTypeInfo.Unspecified);

            var lineNumber = seedInit.LineNumber;
            var bodyStart = cb.First;

            // row = 0, before the repeated body.
            cb.InsertExpressionInstruction(bodyStart, lineNumber, ExpressionTree.Parse(string.Format("{0} = 0", row)));

            // The seed becomes the unit vector of the current row, of the size of its value.
            var seedValue = seedInit.Expr.children[1];
            seedValue.CopyFrom(ExpressionTreeNodeUtils.MakeFunctionExpr("zeros", seedValue.TypeInfo,
                ExpressionTreeNodeUtils.MakeFunctionExpr("size", TypeSystem.QTypeInfo.Unspecified, seedValue.DeepCopy())));
            cb.InsertExpressionInstruction(seedInit.Next, lineNumber, ExpressionTree.Parse(string.Format("{0}[{1}] = 1", seed, row)));

            // After the body: allocate the matrix in the first round, store the row, repeat
            // until every output element has had its round.
            var store = new InstructionNodes.Expression(lineNumber, ExpressionTree.Parse(string.Format("{0}[{1}, :] = {2}", jacobian, row, deriv)));
            cb.AppendInstruction(new JumpIfFalse(lineNumber, store, ExpressionTree.Parse(string.Format("{0} == 0", row))));
            cb.AppendExpressionInstruction(lineNumber, ExpressionTree.Parse(string.Format("{0} = zeros(numel({1}), numel({2}))", jacobian, seed, deriv)));
            cb.AppendInstruction(store);
            cb.AppendExpressionInstruction(lineNumber, ExpressionTree.Parse(string.Format("{0} = {0} + 1", row)));
            cb.AppendInstruction(new JumpIfFalse(lineNumber, bodyStart, ExpressionTree.Parse(string.Format("{0} >= numel({1})", row, seed))));
            cb.AppendExpressionInstruction(lineNumber, ExpressionTree.Parse(string.Format("{0} = {1}", deriv, jacobian)));

            logger.Log("Jacobian transform: `{0}` holds the Jacobian matrix, one row per element of the seed `{1}`.", deriv, seed);
            return true;
        }
    }
}
