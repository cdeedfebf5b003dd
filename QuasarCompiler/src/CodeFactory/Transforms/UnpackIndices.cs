using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.TypeSystem;
using System;
using System.Linq;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Index unpacking", "IDXUNPACK")]
    /// <summary>
    /// This transformation expands and applies index arithmetics and unrolls vector access operations.
    /// Application order:
    /// 1. Before any operation expansions as that would create non-trivial index expressions.
    /// 2. Before expression factoring as index arithmetics can have the same memory access
    /// patterns expressed with different algebraic expressions (e.g. i*(j+1) vs i*j + i).
    /// </summary>
    public class UnpackIndices : ICodeBlockTransform
    {
        public UnpackIndices()
        {
        }


        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.None; }
        }


        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Satisfiable;
        }


        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool retVal = false;
            foreach (var expr in cb.Range.Expressions)
                retVal = retVal | UnpackIndices.Apply(expr.Expr, contextProvider);
            return retVal;
        }


        /// <summary>
        /// This important trasformation does 2 things:
        /// 1. Unpack vector element access operators, e.g. (vec_v3f[1] -> 0.2f,)
        ///
        /// 2. Expand index arithmetics if the lhs index is or can be interpreted as a 1-tuple,
        /// and the rhs of the index operator has a positive integer constant coefficient.
        /// For example:
        /// u_v3f{ [0], [j*2], [0] } -> u_v3f{ [0], [j], [0] }{ [0], [*2], [0] }
        /// where [0] -> [1]{ [0].0, [0].1, [0].2 } and [j] -> [1]{ j.0, j.1, j.2 }.
        /// Here, u is a 3-tuple of 1-tuples (a vector of vectors).
        /// </summary>
        public static bool Apply(ExpressionTreeNode expr, IContextProvider contextProvider)
        {
            var retVal = false;
            foreach (var node in expr.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ChildrenFirst))
            {
                switch (node.symbol.type)
                {
                    case SymbolTypes.ArrayIndexer:
                        {
                            if (node.children.Length == 1)
                            {
                                var varType = contextProvider.GetLocalVariableType(node.GetVariableName());
                                // Variables already typed as vecX are left as they are; their
                                // subscripts are not unpacked.
                                if (varType != null && varType.IsVecXType())
                                    continue;
                                /// recurse for the subscript.
                                retVal = retVal | 
                                    UnpackIndices.UnpackIndicesHelper(node.children[0], contextProvider);
                                /// unpack the array of elements.
                                if (node.children[0].IsVectorExpr())
                                {
                                    // The vector subscript's elements become the direct
                                    // subscripts, e.g. a[[i,j]] becomes a[i,j]; the symbol is
                                    // rebuilt so its arity matches the new child count.
                                    node.children = node.children[0].children;
                                    node.symbol = new Symbol(node.symbol.type, node.symbol.value,
                                        node.children.Length);
                                    retVal = true;
                                }
                                // Only single-subscript indexed variables are unpacked;
                                // multi-subscript ones fall through unchanged.
                                break;
                            }
                            break;
                        }
                        if (node.children.Length == 2)
                        {
                            /// Unpack vector element indexing.
                            retVal = retVal | UnpackIndices.UnpackIndicesHelper(node.children[1], contextProvider);
                            if (node.children[1].IsVectorExpr())
                            {
                                // The indexed object stays first and the vector's elements follow
                                // it, so the symbol's arity is the child count minus one, the
                                // number of indices.
                                node.children = Computations.CoreUtils.Prepend(node.children[1].children, node.children[0]);
                                node.symbol = new Symbol(node.symbol.type, string.Empty, node.children.Length - 1);
                                retVal = true;
                            }
                        }
                        else if (node.children[0].IsFunction("size", 1))
                            {
                                /// Turn the expression into the variadic version
                                /// of the size() function.
                                var builder = new PostFixExpressionBuilder();
                                builder.val(node.children[0].children[0]);
                                for (int i = 1; i < node.children.Length; i++)
                                    builder.val(node.children[i]);
                                // The indices from the second child on are packed into one vector;
                                // for size(x)[0,1] that is a 2-element vector.
                                builder.vectorCtor(node.children.Length - 1);
                                builder.function("size", 2);
                                node.CopyFrom(builder);
                                retVal = true;
                            }
                        break;
                }
            }
            return retVal;
        }


        private static bool UnpackIndicesHelper
            (ExpressionTreeNode node, IContextProvider contextProvider)
        {
            bool retVal = false;
            foreach (var child in node.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ChildrenFirst))
                switch (child.symbol.type)
                {
                    case SymbolTypes.CellArrayConstructor:
                        // Only constructors built by concat, comma or spread are recursed into, so indices nested
                        // inside them are unpacked too.
                        if (child.symbol.IsOperator(OperatorTypes.OP_CONCAT) ||
                            child.symbol.IsOperator(OperatorTypes.OP_COMMA) ||
                            child.symbol.IsOperator(OperatorTypes.OP_SPREAD))
                            retVal = retVal | Apply(child, contextProvider);
                        break;
                    case SymbolTypes.Variable:
                        var type = child.TypeInfo;
                        // When the node carries no type, the local variable table is consulted; an
                        // unknown type is left as is and the node is not expanded.
                        if (type.typeSpec == QValue.Types.QVT_VOID)
                            if (contextProvider.LocalVariableExists(child.GetVariableName()))
                                type = contextProvider.GetLocalVariableType(child.GetVariableName());
                        // Only 1-D arrays of known length are expanded: a length-3 variable j
                        // becomes [j[0], j[1], j[2]], one index expression per element.
                        if (type.typeSpec != QValue.Types.QVT_VOID &&
                            type.typeSpec == QValue.Types.QVT_MATRIX &&
                            type.typeLength.HasValue)
                        {
                            var elemType = type.GetElementType();
                            child.CopyFrom(ExpressionTreeNodeUtils.MakeVectorExpr(type,
                                Enumerable.Range(0, type.typeLength.Value).Select((id) =>
                                    ExpressionTreeNodeUtils.MakeArrayIndExpr(child, elemType,
                                    ExpressionTreeNodeUtils.MakeConstant(id))).ToArray()
                                ));
                            retVal = true;
                        }
                        break;
                }
            return retVal;
        }
    }
}
