/*
 * Lets automatic kernel generation handle calls that build or rearrange arrays (repmat, reshape,
 * squeeze, shuffledims, eye, linspace, constant fills and aggregations) by rewriting expressions
 * instead of materialising the result. Each filter decides whether it takes a call through Accept,
 * AcceptAsRootOnly and AcceptArguments, and GetArgType classes each argument by index. ProcessDims
 * rewrites the expression for the result's size, and ProcessArrayIndexer rewrites an element
 * access of the result into an expression over the input. New expressions are pushed in postfix
 * order into a PostFixExpressionBuilder and spliced in with CopyFrom, so the node passed in is
 * overwritten in place rather than replaced. The enums and ICallback at the end hold the options
 * and lookups used alongside these filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Compiler;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Compiler.CodeFactory;

namespace Quasar.Compiler.FunctionTransforms
{
    public partial class AutoKernelGeneratorTransform : FunctionTransformBase
    {

        public partial class Repmat : AKGFilter
        {
            /// <summary>
            /// Takes every call; the arity check happens in ProcessDims, which returns false for
            /// anything but the two-argument form.
            /// </summary>
            public override bool Accept(AKGContext context, ExpressionTreeNode node)
            {
                return true;
            }

            /// <summary>
            /// The array being tiled (index 0) is Default; every later argument, the replication
            /// counts, is Leaf.
            /// </summary>
            public override FilterArgTypes GetArgType(int index)
            {
                return (index == 0) ? FilterArgTypes.Default : FilterArgTypes.Leaf;
            }

            /// <summary>
            /// Overwrites dims, the input's size expression, with dims times the replication counts
            /// and returns true. It returns false and leaves dims alone unless node is repmat with
            /// two arguments. The branches differ only in how the two operands are shaped so that
            /// the final multiply works on matching vectors.
            /// </summary>
            public override bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims)
            {
                if (!node.IsFunction("repmat", 2)) return false;

                PostFixExpressionBuilder b = new PostFixExpressionBuilder();

                // ftype is the type given to the final multiply; the first two branches replace it
                // with the vector type they build.
                var sizes = node.children[1];
                var ftype = dims.TypeInfo;
                if (Utils_II.IsScalar(dims.TypeInfo) && Utils_II.IsVecXType(sizes.TypeInfo))
                {
                    // MATLAB's weird feature rule - a scalar passed to repmat as its size argument is actually a row vector
                    int len = sizes.TypeInfo.typeLength.Value;

                    // Example: len 2 with the input a vector along dim 1 only gives [1, dims]
                    // times sizes; each dimension the input does not extend along gets 1.
                    for (int i = 0; i < len; i++)
                    {
                        if (Utils_II.IsNumericVectorAlongDim(node.children[0].TypeInfo, i))
                            b.val(dims);
                        else b.constant(1);
                    }
                    ftype = TypeUtils.VectorType(len, true);
                    b.vectorCtor(len, ftype);

                    b.val(sizes);
                }
                else if (Utils_II.IsVecXType(dims.TypeInfo) && Utils_II.IsVecXType(sizes.TypeInfo) &&
                    (dims.TypeInfo.typeLength.Value != sizes.TypeInfo.typeLength.Value))
                // if the dimensionality of the input is different from the dimensionality of sizes => weird MATLAB rule
                {
                    // Both operands are padded with 1s to the longer length. Example: dims of
                    // length 2 and sizes of length 3 become [dims[0], dims[1], 1] and [sizes[0],
                    // sizes[1], sizes[2]].
                    int max_dims = Math.Max(dims.TypeInfo.typeLength.Value, sizes.TypeInfo.typeLength.Value);
                    int i;
                    for (i = 0; i < dims.TypeInfo.typeLength.Value; i++)
                    {
                        b.val(dims);
                        b.constant(i);
                        b.arrayIndexer(1, QTypeInfo.Int);
                    }
                    // i continues from where the copy loop stopped, so only the missing trailing
                    // entries get 1.
                    for (; i < max_dims; i++) b.constant(1);

                    ftype = TypeUtils.VectorType(max_dims, true);
                    b.vectorCtor(max_dims, ftype);

                    // The same ftype serves both vectors because both now have max_dims entries.
                    for (i = 0; i < sizes.TypeInfo.typeLength.Value; i++)
                    {
                        b.val(sizes);
                        b.constant(i);
                        b.arrayIndexer(1, QTypeInfo.Int);
                    }
                    for (; i < max_dims; i++) b.constant(1);

                    b.vectorCtor(max_dims, ftype);
                }
                else if (dims.IsFunction("size", 1))
                {   // due to bugs in an optimization prior to this step that could not detect the 
                    // dimensionality of size(X), we have to hack it like this
                    b.val(dims.children[0]);
                    b.constant(0);
                    // Builds size(X, 0..n-1), with n the length of the dims type, so the size call
                    // has an explicit range of dimensions; ftype stays the type of dims.
                    b.constant(dims.TypeInfo.typeLength.Value - 1);
                    b.op(OperatorTypes.OP_DOTDOT, dims.TypeInfo);
                    b.function("size", 2);
                    b.val(sizes);
                }
                else
                {
                    // In every other case dims and sizes are used as they are.
                    b.val(dims);
                    b.val(sizes);
                }
                
                // The multiply takes the two operands pushed by whichever branch ran; CopyFrom
                // then overwrites dims so the surrounding tree sees the new size.
                b.op(OperatorTypes.OP_MULTIPLY, ftype);
                dims.CopyFrom(b);
                return true;
            }

            /// <summary>
            /// Wraps each index in mod against the input's extent in that dimension, so any
            /// position in the tiled output folds back onto the input. Example: input size [2,3]
            /// and indices [5,4] become [mod(5,2), mod(4,3)] = [1,1]. It returns false and leaves
            /// the access unchanged if array is not an array access.
            /// </summary>
            public override bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality)
            {
                PostFixExpressionBuilder b = new PostFixExpressionBuilder();

                if (!array.IsArrayIndexer())
                    return false;

                for (int i = 0; i < array.children.Length; i++)
                {   // emit % or mod
                    b.val(array.children[i]);
                    b.variableRef(array.GetVariableName());
                    // A single index is a linear access, so the extent is numel of the whole
                    // variable; otherwise it is size(var, i) with zero-based i.
                    if (array.children.Length == 1)
                        b.function("numel", 1, QTypeInfo.Int);
                    else
                    {
                        b.constant(i);
                        b.function("size", 2, QTypeInfo.Int);
                    }
                    b.function("mod", 2, QTypeInfo.Int);
                }

                // Rebuilds the access on the same variable, with the same index count and type,
                // from the mod expressions in their original order.
                b.arrayIndexer(array.GetVariableName(), array.children.Length, array.TypeInfo);
                array.CopyFrom(b);
                return true;
            }
        }


        public class Reshape : AKGFilter
        {
            /// <summary>
            /// Matches a reshape call with any number of arguments.
            /// </summary>
            static Func<ExpressionTreeNode, bool> isReshape = n => n.IsFunction("reshape");

            public override bool AcceptAsRootOnly
            {
                get
                {
                    return false;
                }
            }

            public override bool Accept(AKGContext context, ExpressionTreeNode node)
            {
                // Any runs isReshape over the first argument's expression; finding a reshape there
                // refuses the outer one.
                return !node.children[0].Any(isReshape); // don't allow nested reshapes
            }

            public override FilterArgTypes GetArgType(int index)
            {
                // The reshaped array is Default and the target size must be a ConstantLeaf.
                return (index == 0) ? FilterArgTypes.Default : FilterArgTypes.ConstantLeaf;
            }

            /// <summary>
            /// The result's size is the target-size argument itself; only the two-argument form is
            /// handled.
            /// </summary>
            public override bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims)
            {
                if (node.IsFunction("reshape", 2))
                {
                    dims.CopyFrom(node.children[1]);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Maps an output position back to the input by building ind2pos(argSize,
            /// pos2ind(szRight, _pos)). Either conversion is left out when its side has a single
            /// dimension, and the linear index or _pos is then used directly. Example: a
            /// one-dimensional input reshaped to two dimensions gives pos2ind(szRight, _pos) alone.
            /// </summary>
            public override bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality)
            {
                // dims_left comes from the length of the input's size-vector type, and dims_right
                // from the max_dims of the reshape result's type.
                int dims_left = GetVectorLength(argSize.TypeInfo);    // dimensionality of the original array
                int dims_right = node.TypeInfo.max_dims;
                var szRight = node.children[1];

                PostFixExpressionBuilder b = new PostFixExpressionBuilder();
                if (dims_left > 1) b.val(argSize);
                if (dims_right > 1)
                    b.val(szRight);
                // The placeholder _pos is typed as a vector of dims_right entries, the rank of the
                // reshaped result.
                b.variableRef("_pos", TypeUtils.VectorType(dims_right, true));
                if (dims_right > 1) b.function("pos2ind", 2, QTypeInfo.Int);
                if (dims_left > 1) b.function("ind2pos", 2, TypeUtils.VectorType(dims_left, true));

                Dictionary<string, ExpressionTreeNode> d = new Dictionary<string, ExpressionTreeNode>();
                d.Add("pos", b);
                // Replaces each "pos" in the access with the conversion expression. Using the name
                // _pos inside that expression keeps the inserted references apart from the
                // occurrences being replaced.
                CodeBlock.SubstituteExpressions(d, array, false, false);

                Dictionary<string, string> d_var = new Dictionary<string, string>();
                d_var.Add("_pos", "pos");
                // Renaming _pos back to pos makes the inserted conversion read the real position
                // variable.
                CodeBlock.SubstituteVariables(d_var, array);
                return true;
            }
        }


        public class Squeeze : AKGFilter
        {

            public override bool AcceptAsRootOnly
            {
                get
                {
                    // Squeeze is taken only at the root of the expression.
                    return true;
                }
            }

            public override bool Accept(AKGContext context, ExpressionTreeNode node)
            {
                return true;
            }

            public override FilterArgTypes GetArgType(int index)
            {
                return FilterArgTypes.Default;
            }

            /// <summary>
            /// Drops entries that are the constant 1 from a size written as a vector expression, so
            /// [n,1,m] becomes [n,m]. Entries that are 1 only at run time are kept. Any other size
            /// expression is left as is and the call still returns true.
            /// </summary>
            public override bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims)
            {
                if (!dims.IsVectorExpr()) return true;

                int i = 0;
                PostFixExpressionBuilder b = new PostFixExpressionBuilder();
                foreach (var child in dims.children)
                    if (!child.IsConstantScalarWithValue(1))
                    {   // remove 1's
                        b.val(child);
                        i++;
                    }
                // i counts the kept entries and gives the new vector its length.
                b.vectorCtor(i, TypeUtils.VectorType(i, true));
                dims.CopyFrom(b);
                return true;
            }

            /// <summary>
            /// Sets each index that is itself an array access to 0 when its matching size entry is
            /// the constant 1. Example: argSize [1,n] and access [pos[0], pos[1]] become [0,
            /// pos[1]]. The number of indices stays the same. It returns true with no change when
            /// argSize is not a vector expression.
            /// </summary>
            public override bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality)
            {
                if (!argSize.IsVectorExpr()) return true;
                PostFixExpressionBuilder b = new PostFixExpressionBuilder();

                int j = 0, k = 0;
                for (int i = 0; i < array.children.Length; i++)
                {
                    string s;
                    if (array.children[i].IsArrayIndexer(out s))
                    {   // indexer?
                        // k moves on only for indexer children, so size entries pair in order with
                        // those children alone; other indices use no size entry.
                        if (argSize.children[k++].IsConstantScalarWithValue(1))
                        {
                            b.constant(0); // if the corresponding size is 1, emit nothing (0). It may look odd but it's correct
                            j++;
                        }
                        else
                        {   // we have to keep the indexer
                            b.val(array.children[i]);
                            j++;
                        }
                    }
                    else
                    {
                        b.val(array.children[i]);
                        j++;
                    }
                }
                // The new rank j counts every operand emitted above, including the constant 0s.
                b.arrayIndexer(array.GetVariableName(), j, array.TypeInfo);
                array.CopyFrom(b);
                return true;
            }
        }



        /// <summary>
        /// Transpose sizes and indexers
        /// </summary>
        public class ShuffleDims : AKGFilter
        {
            static Func<ExpressionTreeNode, bool> isShuffleDims = n => n.IsFunction("shuffledims", 2);
            static Func<ExpressionTreeNode, bool> isArrayIndexer = n => n.IsArrayIndexer();

            public override bool AcceptAsRootOnly
            {
                get
                {
                    return false;
                }
            }

            public override bool Accept(AKGContext context, ExpressionTreeNode node)
            {
                // Taken only when the context is a device or kernel function.
                return context.isDeviceOrKernelFunction;
            }

            public override FilterArgTypes GetArgType(int index)
            {
                return (index == 0) ? FilterArgTypes.Default : FilterArgTypes.ConstantLeaf;
            }

            /// <summary>
            /// Picks entries of the size vector in shuffle order. Example: dims [r,c,d] with
            /// shuffle [2,0,1] gives [d,r,c]. When v is itself an array access, the picked entries
            /// become the index list of a new access on v's variable instead of a vector. It
            /// returns false unless node is shuffledims with two arguments.
            /// </summary>
            public override bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims)
            {
                if (!node.IsFunction("shuffledims", 2)) return false;

                var v = dims;
                // The shuffle argument has one child per output dimension, each a ConstantLeaf as
                // GetArgType requires.
                var shuffle = node.children[1];

                PostFixExpressionBuilder b = new PostFixExpressionBuilder();
                foreach (var child in shuffle.children)
                {
                    b.val(v);                   // [2,3,1,4]
                    b.val(child);               // k
                    b.arrayIndexer(1, QTypeInfo.Int);
                }

                if (v.IsArrayIndexer())
                    b.arrayIndexer(v.GetVariableName(), shuffle.children.Length, v.TypeInfo);
                else b.vectorCtor(shuffle.children.Length, TypeUtils.VectorType(shuffle.children.Length, true));

                v.CopyFrom(b);
                return true;
            }

            /// <summary>
            /// Reorders the indices of an access to follow the shuffle. It returns false and leaves
            /// the access unchanged if array is not an array access.
            /// </summary>
            public override bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality)
            {
                var dims = node.children[1];
                var indexee = node.children[0];
                if (!array.IsArrayIndexer()) return false;

                int[] shuffle = new int[dims.children.Length], inv_shuffle = new int[dims.children.Length];
                int i;
                for (i = 0; i < shuffle.Length; i++)
                {
                    // Each entry must be a constant integer in 0..n-1, where n is the shuffle
                    // length; otherwise the write into inv_shuffle throws
                    // IndexOutOfRangeException.
                    shuffle[i] = dims.children[i].GetConstantIntValue();
                    inv_shuffle[shuffle[i]] = i;
                }

                // A single index means the access goes through the position variable "pos", so the
                // references to pos are rewritten instead of the index list.
                if (array.children.Length == 1)
                {
                    foreach (var v in CodeBlock.EnumVariableAccesses(array, "pos"))
                    {
                        if (v.IsArrayIndexer())
                        {
                            int idx;
                            // A read of one component at a constant, in-range index is redirected:
                            // with shuffle [1,0], pos[0] becomes pos[1]. Non-constant or
                            // out-of-range indices are left alone.
                            if (v.children[0].IsConstantInt(out idx) && idx >= 0 && idx < dims.children.Length)
                                v.children[0].CopyFrom(ExpressionTreeNodeUtils.MakeConstant(shuffle[idx]));
                        }
                        else if (Utils_II.IsVecXType(v.TypeInfo) || dimensionality > 1)
                        {
                            // When pos is used as a whole vector, it is replaced by an explicit
                            // vector of its components pos[0] to pos[n-1].
                            var b = new PostFixExpressionBuilder();
                            for (int j = 0; j < shuffle.Length; j++)
                            {
                                b.constant(j);
                                b.arrayIndexer("pos", 1, QTypeInfo.Int);
                            }
                            b.vectorCtor(shuffle.Length, TypeUtils.VectorType(shuffle.Length, true));
                            v.CopyFrom(b);
                        }
                    }
                    return true;
                }

                var b2 = new PostFixExpressionBuilder();
                for (int j = 0; j < array.children.Length; j++)
                {
                    // Output index j takes input index shuffle[j], and indices past the shuffle
                    // length stay where they are. Example: shuffle [1,0] turns A[i0,i1] into
                    // A[i1,i0]. The indices are read from array before CopyFrom overwrites it.
                    int idx = j >= shuffle.Length ? j : shuffle[j];
                    b2.val(array.children[idx]);
                }
                b2.arrayIndexer(array.GetVariableName(), array.children.Length, array.TypeInfo);
                array.CopyFrom(b2);

                return true;
            }
        }


        public class ConstantVal : AKGFilter
        {
            /// <summary>
            /// The expression that every element of the result takes; ProcessArrayIndexer copies
            /// this one node into each access.
            /// </summary>
            readonly ExpressionTreeNode constantVal;

            public ConstantVal(ExpressionTreeNode constantVal)
            {
                this.constantVal = constantVal;
            }

            public override bool AcceptAsRootOnly
            {
                get
                {
                    return false;
                }
            }

            public override bool AcceptAsVecX
            {
                get
                {
                    return false;
                }
            }

            /// <summary>
            /// Takes two or more arguments, one extent each, or a single argument whose type has a
            /// known length or is scalar; a call with no arguments is refused.
            /// </summary>
            public override bool Accept(AKGContext context, ExpressionTreeNode node)
            {
                return node.children.Length > 1 ||
                    node.children.Length == 1 && (node.children[0].TypeInfo.typeLength != null || Utils_II.IsScalar(node.children[0].TypeInfo));
            }

            public override FilterArgTypes GetArgType(int index)
            {
                return FilterArgTypes.Leaf;
            }

            /// <summary>
            /// Every argument counts as an allocation size.
            /// </summary>
            public override bool IsAllocationSizeArg(int index)
            {
                return true;
            }

            public override bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality)
            {
                // The indices are dropped and the whole access becomes the constant expression,
                // since every element is equal.
                array.CopyFrom(constantVal);
                return true;
            }

            /// <summary>
            /// One argument is used as the size directly; several become a vector, so (r,c) gives
            /// [r,c].
            /// </summary>
            public override bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims)
            {
                PostFixExpressionBuilder b = new PostFixExpressionBuilder();

                if (node.children.Length == 1) b.val(node.children[0]);
                // if this is already a size-argument, just use the argument
                else
                {
                    foreach (var n in node.children)
                        b.val(n); // otherwise, construct size description now
                    b.vectorCtor(node.children.Length, TypeUtils.VectorType(node.children.Length, true));
                }
                dims.CopyFrom(b);
                return true;
            }
        }


        public class Eye : AKGFilter
        {
            public override bool AcceptAsRootOnly
            {
                get
                {
                    return false;
                }
            }

            public override bool Accept(AKGContext context, ExpressionTreeNode node)
            {
                return true;
            }

            public override FilterArgTypes GetArgType(int index)
            {
                return FilterArgTypes.Leaf;
            }

            public override bool IsAllocationSizeArg(int index)
            {
                return true;
            }

            /// <summary>
            /// An element is the scalar result of comparing the first two indices, which is 1 on
            /// the diagonal. Example: access [2,2] becomes 2 == 2.
            /// </summary>
            public override bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality)
            {
                PostFixExpressionBuilder b = new PostFixExpressionBuilder();
                b.val(array.children[0]);
                b.val(array.children[1]);
                b.op(OperatorTypes.OP_EQUAL, QTypeInfo.Scalar);
                array.CopyFrom(b);
                return true;
            }

            /// <summary>
            /// eye(n) gives size [n,n]; calls with any other number of arguments return false.
            /// </summary>
            public override bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims)
            {
                if (!node.IsFunction("eye", 1)) return false;

                PostFixExpressionBuilder b = new PostFixExpressionBuilder();
                b.val(node.children[0]);
                b.val(node.children[0]);
                b.vectorCtor(2, TypeUtils.VectorType(2, true));
                dims.CopyFrom(b);
                return true;
            }
        }


        public class Linspace : AKGFilter
        {
            public override bool AcceptAsRootOnly
            {
                get
                {
                    return false;
                }
            }

            public override bool Accept(AKGContext context, ExpressionTreeNode node)
            {
                return true;
            }

            public override FilterArgTypes GetArgType(int index)
            {
                return FilterArgTypes.Leaf;
            }

            /// <summary>
            /// Builds a + (b - a) * k / (n - 1), where a, b and n are the three arguments and k is
            /// the access. The postfix order pushes a, then (b - a) * k, then n - 1, and ends with
            /// a divide and an add. Example: linspace(0,1,5) at k = 2 gives 0 + 1*2/4 = 0.5; k = 0
            /// gives a and k = n-1 gives b.
            /// </summary>
            public override bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality)
            {
                PostFixExpressionBuilder b = new PostFixExpressionBuilder();

                b.val(node.children[0]);
                b.val(node.children[1]);
                b.val(node.children[0]);
                b.op(OperatorTypes.OP_SUB, QTypeInfo.Scalar);
                b.val(array);
                b.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Scalar);
                b.val(node.children[2]);
                b.constant(1);
                b.op(OperatorTypes.OP_SUB, QTypeInfo.Scalar);
                b.op(OperatorTypes.OP_DIVIDE, QTypeInfo.Scalar);
                b.op(OperatorTypes.OP_ADD, QTypeInfo.Scalar);

                array.CopyFrom(b);
                return true;
            }

            /// <summary>
            /// The size is the scalar third argument n; only the three-argument form is handled.
            /// </summary>
            public override bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims)
            {
                if (!node.IsFunction("linspace", 3)) return false;

                PostFixExpressionBuilder b = new PostFixExpressionBuilder();
                b.val(node.children[2]);

                dims.CopyFrom(b);
                return true;
            }
        }


        public class Aggregator : AKGFilter
        {
            /// <summary>
            /// The allowed argument counts, which AcceptArguments checks with Range.Contains.
            /// </summary>
            readonly Range range;

            public Aggregator(int minArgs, int maxArgs)
            {
                this.range = new Range(minArgs, maxArgs);
            }

            public override bool AcceptAsRootOnly
            {
                get
                {
                    return true;
                }
            }

            public override bool AcceptArguments(int numArgs)
            {
                return this.range.Contains(numArgs);
            }

            public override bool Accept(AKGContext context, ExpressionTreeNode node)
            {
                return true;
            }

            public override FilterArgTypes GetArgType(int index)
            {
                return (index == 0) ? FilterArgTypes.Default : FilterArgTypes.ConstantLeaf;
            }

            /// <summary>
            /// Both processing methods leave the size and the access unchanged and return true.
            /// </summary>
            public override bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality)
            {
                return true;
            }

            public override bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims)
            {
                return true;
            }
        }


        public class MultiAggregator : AKGFilter
        {
            public override bool AcceptAsRootOnly
            {
                get
                {
                    return true;
                }
            }

            public override bool AcceptArguments(int numArgs)
            {
                return numArgs == 2;
            }

            /// <summary>
            /// Needs exactly two arguments, both vector-typed; AcceptArguments also limits the
            /// count to two.
            /// </summary>
            public override bool Accept(AKGContext context, ExpressionTreeNode node)
            {
                return (node.children.Length == 2 &&
                    Utils_II.IsVector(node.children[0].TypeInfo) && Utils_II.IsVector(node.children[1].TypeInfo));
            }

            public override FilterArgTypes GetArgType(int index)
            {
                return FilterArgTypes.Default;
            }

            /// <summary>
            /// Like Aggregator, both processing methods make no change and return true.
            /// </summary>
            public override bool ProcessArrayIndexer(ExpressionTreeNode node, ExpressionTreeNode array, ExpressionTreeNode argSize, int dimensionality)
            {
                return true;
            }

            public override bool ProcessDims(ExpressionTreeNode node, ExpressionTreeNode dims)
            {
                return true;
            }
        }


        public enum Algorithms
        {
            Default = 0,
            ParallelReduction = 1,
            MatrixMultiplication = 2,
            ParallelPrefix = 3,
            VectorMatrixVectorMultiplication = 4,
            TypedObjectArithmetic = 5,
            MatrixConstructor = 6,
        }


        /// <summary>
        /// The kind GetArgType returns for each argument index; the filters here use Default for
        /// the array operand and Leaf or ConstantLeaf for size and parameter arguments.
        /// </summary>
        public enum FilterArgTypes
        {
            Default = 0,
            Leaf = 1,
            ConstantLeaf = 2,
        }


        public enum GenerateReductionModes
        {
            Global = 0,
            Local = 1,
            None = 2,
        }


        public enum GeneratorTypes
        {
            Auto = 0,
            GenerateKernelFunction = 1,
            GenerateForLoop = 2,
        }


        public interface ICallback
        {
            bool IsStdBinaryOperator(OperatorTypes op);
            bool IsPolymorphic(string varName);
            bool IsUserFunction(string functionName);
            /// <summary>
            /// The lookup takes the argument count as well as the name, so a result depends on both
            /// name and arity.
            /// </summary>
            BuiltinFunctionDescriptor LookupBuiltinFunction(string function_name, int num_args);
            QTypeInfo GetVariableType(string varName);
        }


        public enum ParallelReductionType
        {
            Sum = 0,
            Prod = 1,
            Min = 2,
            Max = 3,
            Mean = 4,
        }


        /// <summary>
        /// Every value is a distinct power of two, so flags combine with bitwise OR, and None means
        /// no flag is set.
        /// </summary>
        [Flags]
        public enum ScoutFlags
        {
            None = 0,
            IgnoreType = 1,
            IsHostFunction = 2,
            IgnoreDataDependencies = 4,
            EnableVecX = 8,
            ForLoopGenerator = 16,
        }

    }
}
