/*
 * Rewrites expression trees in a code block so that lists of per-dimension operations collapse
 * into one operation on a whole variable. Transform walks every node of every expression. An
 * unnamed indexer that lists size(m, 0) through size(m, n-1) becomes size(m, 0..n-1). Named
 * indexers and member references whose indices are a[0] through a[n-1] take the variable a
 * directly. A rewrite happens only when the provider reports the named local as a matrix whose
 * rank or length equals the number of entries, and nodes are changed in place.
 */
using System;
using System.Collections.Generic;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;
using Quasar.Compiler.Logic;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Index packing", "IDXPACK")]
    public class PackIndices : ICodeBlockTransform
    {
        public CodeBlockTransformFlags Flags { get { return CodeBlockTransformFlags.None; } }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            // Reports the transform as applicable to any block; the real checks happen per node
            // inside PackIndicesInExpr.
            return Validity.Satisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool changed = false;
            foreach (var ei in cb.Range.Expressions)
                changed |= PackIndicesInExpr(ei.Expr, contextProvider);
            return changed;
        }

        private bool PackIndicesInExpr(IEnumerable<ExpressionTreeNode> expr, IContextProvider provider)
        {
            bool changed = false;
            foreach (ExpressionTreeNode sym in expr)
            {
                switch (sym.symbol.type)
                {
                    case SymbolTypes.ArrayIndexer:
                        // An indexer with no variable name is a literal list such as [size(m, 0),
                        // size(m, 1)], the only shape the size packing looks at.
                        if (sym.GetVariableName() == string.Empty)
                        {
                            string matrixName;
                            if (CanPackSizeFunction(sym.children, provider, out matrixName))
                            {
                                // convert [size(x, 0), size(x, 1), size(x, 2)]
                                // into size(x, 0..2)
                                var builder = new PostFixExpressionBuilder();
                                builder.variableRef(matrixName);
                                builder.constant(0);
                                // The upper bound is the last dimension index, so three children
                                // give 0..2.
                                builder.constant(sym.children.Length - 1);
                                builder.op(OperatorTypes.OP_DOTDOT);
                                builder.function("size", 2);
                                // Overwrites this node with the built size call, so the original
                                // children are dropped.
                                sym.CopyFrom((ExpressionTreeNode)builder);
                                changed = true;
                            }
                        }
                        else
                        {
                            string indexName;
                            if (CanPackIndexer(sym.children, provider, out indexName))
                            {
                                // convert x[a[0], a[1], a[2]] into x[a]
                                sym.children = new ExpressionTreeNode[] { new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, indexName)) };
                                // The new child must point back to this node like every other
                                // child in the tree.
                                sym.children[0].parent = sym;
                                sym.symbol = new Symbol(SymbolTypes.ArrayIndexer, sym.symbol.value, 1);
                                changed = true;
                            }
                        }
                        break;
                    case SymbolTypes.MemberReference:
                        string varName;
                        // The first child is the referenced object; only the children after it are
                        // checked as indices.
                        if (CanPackIndexer(sym.children.Subarray(1, sym.children.Length - 1), provider, out varName))
                        {
                            sym.children = new ExpressionTreeNode[] { sym.children[0], new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, varName)) };
                            sym.children[1].parent = sym;
                            sym.symbol = new Symbol(SymbolTypes.MemberReference, sym.symbol.value, 1);
                            changed = true;
                        }
                        break;
                }

            }
            return changed;
        }

        private static bool CanPackSizeFunction(ExpressionTreeNode[] children, IContextProvider provider, out string matrixName)
        {
            matrixName = string.Empty;
            for (int i = 0; i < children.Length; i++)
            {
                // Each entry must be a two-argument size call whose first argument is a plain
                // variable.
                if (!children[i].IsFunction("size", 2) || children[i].children[0].symbol.type != SymbolTypes.Variable)
                    return false;
                string name = children[i].children[0].GetVariableName();
                if (i == 0)
                    matrixName = name;
                else if (name != matrixName)
                    return false;
                // The dimension argument must be a scalar equal to its position, so [size(m, 1),
                // size(m, 0)] is rejected.
                if (children[i].children[1].symbol.type != SymbolTypes.Scalar || Convert.ToInt32(children[i].children[1].symbol.value) != i)
                    return false;
            }
            if (provider.LocalVariableExists(matrixName))
            {
                QTypeInfo type = provider.GetLocalVariableType(matrixName);
                // For three entries m must be a matrix with max_dims 3; a rank mismatch keeps the
                // explicit list.
                if (type.typeSpec == Computations.QValue.Types.QVT_MATRIX && type.max_dims == children.Length) // matrix of matching rank
                    return true;
            }
            return false;
        }

        private static bool CanPackIndexer(ExpressionTreeNode[] children, IContextProvider provider, out string indexName)
        {
            indexName = string.Empty;
            for (int i = 0; i < children.Length; i++)
            {
                if (children[i].symbol.type != SymbolTypes.ArrayIndexer)
                    return false;
                string name = children[i].GetVariableName();
                if (i == 0)
                    indexName = name;
                else if (indexName != name)
                    return false;
                // Each index must be a scalar equal to its position, so a[0], a[1] in that order
                // passes and a[1], a[0] fails.
                if (children[i].children[0].symbol.type != SymbolTypes.Scalar || Convert.ToInt32(children[i].children[0].symbol.value) != i)
                    return false;
            }
            if (provider.LocalVariableExists(indexName))
            {
                QTypeInfo type = provider.GetLocalVariableType(indexName);
                // The index variable's typeLength must equal the entry count, and a lone a[0] is
                // not packed because at least two entries are required.
                if (type.typeSpec == Computations.QValue.Types.QVT_MATRIX && type.typeLength == children.Length && children.Length > 1) // index variable of appropriate length
                    return true;
            }
            return false;
        }
    }
}
