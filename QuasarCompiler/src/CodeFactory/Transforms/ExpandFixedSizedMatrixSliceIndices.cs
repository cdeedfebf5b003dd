/*
 * Replaces ":" whole-dimension placeholders in array indexers with explicit index ranges when the
 * indexed variable's size along that dimension can be inferred. For example, m[:, 2] on a matrix
 * with 3 rows gets a slice from 0 to 2 as its first index. Transform skips code-attribute
 * expressions and passes every indexer, with its variable's local type, to ExpandSliceIndices.
 */
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Expand fixed matrix slice indices", "EXPANDSLICEIDX")]
    class ExpandFixedSizedMatrixSliceIndices : ICodeBlockTransform
    {
        public CodeBlockTransformFlags Flags
        {
            get
            {
                return CodeBlockTransformFlags.None;
            }
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Satisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool changed = false;
            foreach (var ins in cb.Range.Expressions)
            {
                if(ins.Expr.IsCodeAttribute())
                {
                    continue;
                }


                foreach (var atom in ins.Expr)
                {
                    if (atom.IsArrayIndexer(out var variableName))
                    {
                        changed |= ExpandSliceIndices(atom, contextProvider.GetLocalVariableType(variableName));
                        
                    }
                }              
            }
            return changed;
        }

        private bool ExpandSliceIndices(ExpressionTreeNode node, QTypeInfo arrayType)
        {
            bool changed = false;
            // With a single index, the dimension is taken from the highest set bit of the type's
            // size flags rather than from the index position.
            if (node.children.Length == 1)
            {               
                if (node.children[0].IsVariableRefWithName(":"))
                {
                    if (arrayType.TryInferMatrixSizeAlongDim(Quasar.Computations.Unsafe.GetMSB((uint)arrayType.sizeFlags), out int size))
                    {
                        node.children[0].CopyFrom(ExpressionTreeNodeUtils.MakeSlice(0, size-1, null, TypeUtils.VectorType(size, true)));
                        changed = true;
                    }
                }
            }
            else
            {
                // linearIndex tracks which dimension the current index addresses as the indices
                // are walked left to right.
                int i = 0;
                int linearIndex = 0;
                while (i < node.children.Length)
                {
                    if (node.children[i].symbol.IsOperator(OperatorTypes.OP_COMMA))
                    {
                        var indexType = node.children[i].children[0].TypeInfo;
                        if (indexType.typeLength.HasValue)
                        {
                            // A comma operand whose first child has length k spans k dimensions,
                            // so it adds k-1 here and the usual 1 below; an unknown length stops
                            // the scan, leaving later placeholders as they are.
                            linearIndex += indexType.typeLength.Value - 1;                            
                        }
                        else
                        {
                            break;
                        }
                    }
                    else if (node.children[i].IsVariableRefWithName(":"))
                    {                        
                        if (arrayType.TryInferMatrixSizeAlongDim(linearIndex, out int size))
                        {
                            // A dimension of size 1 becomes the one-element vector [0] instead of
                            // a slice from 0 to 0.
                            if (size == 1)
                            {
                                node.children[i].CopyFrom(ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(1, false), ExpressionTreeNodeUtils.MakeConstant(0)));
                            }
                            else
                            {
                                node.children[i].CopyFrom(ExpressionTreeNodeUtils.MakeSlice(0, size - 1, null,TypeUtils.VectorType(size, true)));
                            }
                            changed = true;
                        }
                    }
                    i++;
                    // For m[:, :] on a 2D matrix, index 0 is sized along dimension 0 and index 1
                    // along dimension 1; placeholders whose size cannot be inferred are left
                    // unchanged.
                    linearIndex += 1;
                }
            }
            return changed;
        }
    }
}
