using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;
using System;
using System.Runtime.CompilerServices;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Atomizing scalar operations", "UNATOMIZE")]
    /// <summary>
    /// Replaces atomic assignment operators with their binary equivalents.
    /// For instance, "z = x =+ y" becomes "z = x = x + y".
    /// </summary>
    /// <remarks>
    /// Order of application:
    /// 1. Before expression optimization as this is expected to decrease the size of
    /// common expression subsets, thus video memory requirements.
    /// </remarks>
    internal sealed class UnatomizeScalarOperations : ICodeBlockTransform
    {
        public UnatomizeScalarOperations()
        {
        }


        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.None; }
        }


        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }


        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool retVal = false;
            // Non-short-circuit | ensures every expression is processed even after one reports a
            // change.
            foreach (var expr in cb.Range.Expressions)
                retVal = retVal | UnatomizeScalarOperations.Process(expr.Expr);
            return retVal;
        }


        public static bool Process(ExpressionTreeNode expr)
        {
            bool retVal = false;
            // Children are visited first, so nested atomic operators in the operands are rewritten
            // before their enclosing node.
            foreach (var node in expr.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ChildrenFirst))
                if (node.symbol.IsAtomicAssignmentOperator())
                    retVal = retVal | ProcessRoot(node);
            return retVal;
        }


        /// <summary>
        /// Rewrites the atomic assignment operator at the given node
        /// into an assignment of the equivalent binary operation
        /// applied to the left hand side and the right hand side.
        /// </summary>
        public static bool ProcessRoot(ExpressionTreeNode node)
        {
            var atomOp = ((OperatorTypes)node.symbol.value).FromAtomic();
            var type = node.TypeInfo;
            // The left operand is pushed twice: once as the assignment target and once as the
            // first operand of the binary operation, giving x = x op y.
            var builder = new PostFixExpressionBuilder();
            builder.val(node.children[0]);
            builder.val(node.children[0]);
            builder.val(node.children[1]);
            // Atomic forms of logical operators and of min/max map to named two-argument functions
            // rather than operators, so they are built with function() instead of op().
            switch (atomOp)
            {
                case OperatorTypes.OP_LOG_AND:
                    builder.function("and", 2);
                    break;
                case OperatorTypes.OP_LOG_OR:
                    builder.function("or", 2);
                    break;
                case OperatorTypes.OP_LOG_XOR:
                    builder.function("xor", 2);
                    break;
                case OperatorTypes.OP_MIN:
                    builder.function("min", 2);
                    break;
                case OperatorTypes.OP_MAX:
                    builder.function("max", 2);
                    break;
                default:
                    builder.op(atomOp, type);
                    break;
            }
            // The assignment takes the node's original type, so the rewritten tree keeps the type
            // the atomic operator had.
            builder.op(OperatorTypes.OP_ASSIGN, type);
            // The node is overwritten in place, so parents holding a reference to it see the
            // rewritten tree without being relinked.
            node.CopyFrom(builder);
            return true;
        }
    }
}
