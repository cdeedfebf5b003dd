/*
 * Rewrites assignments whose right side applies an operation to the assigned target into a single
 * compound operator node, so `X = X + Y` or `X = max(X, Y)` becomes one node that takes `X` and
 * `Y`. `Transform` passes each expression in a code block's range to `Process`, using the
 * instance's three option fields. `Process` walks the tree children first and overwrites each
 * matching node in place. `Filter` decides which assignment targets qualify, and the `changed`
 * flags from all nodes are OR-ed into the result.
 */
using System;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransformAttribute("Atomizing scalar operations", "ATOMIZE")]
    public sealed class AtomizingScalarOperations : ICodeBlockTransform
    {
        /// <summary>
        /// When true, assignments whose target is a plain variable are candidates for rewriting.
        /// </summary>
        public bool variables = true;
        /// <summary>
        /// When true, targets that are array indexers or member references are also candidates.
        /// </summary>
        public bool arrayIndexers = false;
        /// <summary>
        /// When true, the scalar type check on the target is skipped.
        /// </summary>
        public bool ignoreType = false;

        #region ICodeBlockTransform Members

        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.None; }
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            // No precondition is checked, so the transform may be offered for any block.
            return Validity.Valid;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool changes = false;
            foreach (var instruction in cb.Range.Expressions)
            {
                // The compound `|=` still calls `Process` for every instruction after the first
                // change, so every expression gets rewritten.
                changes |= Process(instruction.Expr, ignoreType, variables, arrayIndexers);
            }
            return changes;
        }

        public static bool Process(ExpressionTreeNode expr, bool ignoreType = false, bool variables = true, bool arrayIndexers = false)
        {
            bool changes = false;
            var comparer = new TypelessExpressionTreeNodeEqualityComparer();
            // Children-first order rewrites nested assignments before the assignments that contain
            // them.
            foreach (var node in expr.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ChildrenFirst))
            {
                // Check for operators of the form =(X; ?(X; Y))
                if (node.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && Filter(node.children[0], variables, arrayIndexers)) // additionally || VARIABLE(_) || ARRAY_INDEXER(_)
                {
                    // Unless `ignoreType` is set, only targets whose type reports itself as scalar
                    // are rewritten.
                    if (ignoreType || node.children[0].TypeInfo.IsScalar()) // |_| = 1
                    {
                        // Only the target as the first argument matches: `a = max(a, 5)` becomes a
                        // max-assign of `a` and 5, but `a = max(5, a)` is left alone.
                        if (node.children[1].IsFunction("max", 2))
                        {
                            if (comparer.Equals(node.children[0], node.children[1].children[0]))
                            {
                                // In postfix order, the builder pushes the target, then the second
                                // argument, then applies the compound operator with the
                                // assignment's type. `CopyFrom` overwrites this node, so the
                                // parent keeps its reference.
                                var builder = new PostFixExpressionBuilder();
                                builder.val(node.children[0]);
                                builder.val(node.children[1].children[1]);
                                builder.op(OperatorTypes.OP_MAX_ASSIGN, node.TypeInfo);
                                node.CopyFrom(builder.BuildNode());
                                changes = true;
                                // Skips the arithmetic check below; the node is no longer a plain
                                // assignment anyway.
                                continue;
                            }
                        }
                        // Same pattern as max, producing a min-assign.
                        if (node.children[1].IsFunction("min", 2))
                        {
                            if (comparer.Equals(node.children[0], node.children[1].children[0]))
                            {
                                var builder = new PostFixExpressionBuilder();
                                builder.val(node.children[0]);
                                builder.val(node.children[1].children[1]);
                                builder.op(OperatorTypes.OP_MIN_ASSIGN, node.TypeInfo);
                                node.CopyFrom(builder.BuildNode());
                                changes = true;
                                continue;
                            }
                        }
                        // Same pattern for a two-argument `and` call.
                        if (node.children[1].IsFunction("and", 2))
                        {
                            if (comparer.Equals(node.children[0], node.children[1].children[0]))
                            {
                                var builder = new PostFixExpressionBuilder();
                                builder.val(node.children[0]);
                                builder.val(node.children[1].children[1]);
                                builder.op(OperatorTypes.OP_AND_ASSIGN, node.TypeInfo);
                                node.CopyFrom(builder.BuildNode());
                                changes = true;
                                continue;
                            }
                        }
                        // Same pattern for a two-argument `or` call.
                        if (node.children[1].IsFunction("or", 2))
                        {
                            if (comparer.Equals(node.children[0], node.children[1].children[0]))
                            {
                                var builder = new PostFixExpressionBuilder();
                                builder.val(node.children[0]);
                                builder.val(node.children[1].children[1]);
                                builder.op(OperatorTypes.OP_OR_ASSIGN, node.TypeInfo);
                                node.CopyFrom(builder.BuildNode());
                                changes = true;
                                continue;
                            }
                        }
                        // Same pattern for a two-argument `xor` call.
                        if (node.children[1].IsFunction("xor", 2))
                        {
                            if (comparer.Equals(node.children[0], node.children[1].children[0]))
                            {
                                var builder = new PostFixExpressionBuilder();
                                builder.val(node.children[0]);
                                builder.val(node.children[1].children[1]);
                                builder.op(OperatorTypes.OP_XOR_ASSIGN, node.TypeInfo);
                                node.CopyFrom(builder.BuildNode());
                                changes = true;
                                continue;
                            }
                        }
                    }
                }
                // Reached only when none of the function rewrites above applied to this node.
                if (node.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && Filter(node.children[0], variables, arrayIndexers)) // additionally || VARIABLE(_) || ARRAY_INDEXER(_)
                {
                    if (ignoreType || node.children[0].TypeInfo.IsScalar()) // |_| = 1
                    {
                        // Covers five binary arithmetic operators; the operator itself is
                        // converted below rather than handled case by case.
                        if (node.children[1].symbol.IsOperator(OperatorTypes.OP_ADD)
                     || node.children[1].symbol.IsOperator(OperatorTypes.OP_SUB)
                     || node.children[1].symbol.IsOperator(OperatorTypes.OP_MULTIPLY)
                     || node.children[1].symbol.IsOperator(OperatorTypes.OP_DIVIDE)
                     || node.children[1].symbol.IsOperator(OperatorTypes.OP_REMAINDER))
                        {
                            // Again only the left operand is compared: `a = a - b` is rewritten,
                            // while `a = b + a` stays as it is, even though addition is
                            // commutative.
                            if (comparer.Equals(node.children[0], node.children[1].children[0]))
                            {
                                var builder = new PostFixExpressionBuilder();
                                builder.val(node.children[0]);
                                builder.val(node.children[1].children[1]);
                                // The right side's operator value is cast back to `OperatorTypes`
                                // and mapped by `ToAtomic`. For example, `a = a * 3` becomes that
                                // mapped operator applied to `a` and 3.
                                builder.op(((OperatorTypes)node.children[1].symbol.value).ToAtomic(), node.TypeInfo);
                                node.CopyFrom(builder.BuildNode());
                                changes = true;
                            }
                        }
                    }
                }
            }
            // Reports whether any node in this tree was rewritten.
            return changes;
        }
        private static bool Filter(ExpressionTreeNode node, bool variables, bool arrayIndexers)
        {
            // `&&` binds tighter than `||`, so the test reads (`variables` and a variable) or
            // (`arrayIndexers` and an indexer or member reference). With the defaults, `x`
            // qualifies but `x[i]` does not.
            return (variables && node.symbol.type == SymbolTypes.Variable || (arrayIndexers && (node.symbol.type == SymbolTypes.ArrayIndexer || node.symbol.type == SymbolTypes.MemberReference)));
        }
        static bool True<T>(T dummy) { return true; }

        #endregion
    }
}
