#pragma warning disable 169
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.TypeSystem;
using Quasar.Utils;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.FunctionTransforms
{
    public partial class AutoKernelGeneratorTransform : FunctionTransformBase
    {
        /// <summary>
        /// Recursively marks which nodes of an expression tree can go into a generated kernel. Each
        /// visited node gets an entry in labels. A value of -1 means it is not extracted. A
        /// non-negative value is the number of the match the node belongs to. Every node that
        /// starts a new match is added to matches. Color 0 looks for the outermost extractable
        /// expressions, and color 1 is used below an accepted root to find sub-parts. The color is
        /// passed by value, so a change only affects this node's subtree.
        /// </summary>
        public static void AutoKernelGenerationScout(ICallback callback, AKGContext context, ExpressionTreeNode node, int color, ref int label, Dictionary<ExpressionTreeNode, int> labels, List<ExpressionTreeNode> matches, ScoutFlags flags = ScoutFlags.None)
        {
            bool accept = false;
            bool branch = false;

            QTypeInfo type = node.TypeInfo;
            bool ignoreType = flags.HasFlag(ScoutFlags.IgnoreType);
            bool isHostFunction = flags.HasFlag(ScoutFlags.IsHostFunction);
            bool enableVecX = flags.HasFlag(ScoutFlags.EnableVecX);

            AKGFilter filter;

            // A binary operator with a scalar result and a left operand that is a non-cell matrix
            // without a fixed length is not skipped by the container-type check below. This
            // allows, for example, a scalar assigned from a matrix reduction.
            bool specialHandlingInOpBinary = type.typeSpec != QValue.Types.QVT_VOID && IsScalar(type.typeSpec) && node.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && node.children[0].TypeInfo.typeSpec != QValue.Types.QVT_VOID && Utils_II.IsMatrixTypeButNoCell(node.children[0].TypeInfo) && !node.children[0].TypeInfo.typeLength.HasValue;
            // A filter that accepts only as root also bypasses the type check, because its own
            // result type need not be a container.
            bool onlyAcceptAsLeaf = GetFilterForNode(context, node, out filter) && filter.AcceptAsRootOnly;
            // A row vector times a column vector gives a scalar, so this product would otherwise
            // be rejected by the type check.
            bool acceptForSpecialMatrixPatchDotDot = node.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) && Utils_II.IsNumericRowVector(node.children[0].TypeInfo) &&
                                                     Utils_II.IsNumericColumnVector(node.children[1].TypeInfo);

            // ignore non 'kernelizable' matrices
            if(type.typeSpec == QValue.Types.QVT_VOID || !IsSupportedContainerType(type))
                if(!ignoreType && !specialHandlingInOpBinary && !acceptForSpecialMatrixPatchDotDot && !onlyAcceptAsLeaf)
                    goto postSwitch;

            // ignore 'root' itself ...
            if (node.parent == null && node.symbol.IsOperator(OperatorTypes.OP_ASSIGN)) 
            {
                // At the root, an assignment to a plain variable, declaration or referencer is not
                // extracted as a whole. The same holds for fixed-length results unless vecX is
                // enabled or this is a host function.
                if (node.children[0].IsVariableRef() || node.children[0].IsVariableDecl() || node.children[0].IsReferencer() || (type.typeLength.HasValue && !enableVecX && !isHostFunction))
                {
                    goto postSwitch;
                }
            }

            // for root operations, we do not extract an indexed cell matrix on the left-hand side
            if (node.parent == null && node.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
            {
                // Indexed cell matrices on the left side of a root assignment must be written on
                // the host.
                if (node.children[0].symbol.type == SymbolTypes.ArrayIndexer || node.children[0].symbol.type == SymbolTypes.Referencer)
                {
                    if (Utils_II.IsMatrixType(node.children[0].TypeInfo) && IsCellMatrixIndexer(node.children[0], callback))
                        goto postSwitch;
                }
            }

            // Arguments that a parent's filter marks as anything other than a regular argument are
            // handled by that filter and must not be extracted on their own.
            if (GetFilterForNode(context, node.parent, out filter))
                if(filter.GetArgType(Array.IndexOf(node.parent.children, node)) != FilterArgTypes.Default)
                    goto postSwitch;

            // never extract initialization statement of parallel_do/serial_do, nor extract the globals part (children.[0])
            if(node.parent != null)
                if((node.parent.IsFunction("parallel_do") || node.parent.IsFunction("serial_do")) && node.parent.children.Length > 1 && Object.ReferenceEquals(node.parent.children[0], node))
                    goto postSwitch;

            // process by node type
            switch (node.symbol.type)
            {
                case SymbolTypes.Operator:
                    // simply accept any binary operration containing scalars, matrices, and constants
                    OperatorTypes opType = (OperatorTypes)node.symbol.value;
                    if(callback.IsStdBinaryOperator(opType))
                    {
                        accept = node.children.All(n => !(n.type.type == QValue.Types.QVT_VOID || n.type.type == QValue.Types.QVT_FUNCTION || n.type.type == QValue.Types.QVT_CELLMATRIX));
                        // Every container operand must have the same max_dims, so a vector cannot
                        // be combined with a cube. Scalars are not part of this comparison.
                        accept = accept && node.children.Where(n => IsSupportedContainerType(n.TypeInfo)).Select(n => n.TypeInfo.max_dims).Distinct().Count() == 1;
                    }
                    else if(opType == OperatorTypes.OP_MULTIPLY) 
                    {
                        // don't explicitly consider branches with scalars unless the result is a scalar value, cannot be inlined. Therefore we accept such branches only on the 'color=0' run
                        if(node.children.Any(n => IsScalar(n.type)))
                        {
                            accept = true;
                        }
                        else if(opType == OperatorTypes.OP_MULTIPLY) // don't branch into the vector parts of a product yielding a scalar
                        {
                            // A vector branch is the right factor, as a vector along dim 0, or the
                            // left factor, as a vector along dim 1, of a product whose result is a
                            // scalar. Such a branch is kept whole in color 1 and not split
                            // further.
                            bool isVectorBranch = node.parent != null && node.parent.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) && Utils_II.IsScalar(node.parent.TypeInfo) && ((Object.ReferenceEquals(node, node.parent.children[1]) && Utils_II.IsNumericVectorAlongDim(node.TypeInfo, 0)) || (Object.ReferenceEquals(node, node.parent.children[0]) && Utils_II.IsNumericVectorAlongDim(node.TypeInfo, 1)));

                            // Color 0 always accepts the product. Color 1 accepts only the vector
                            // branches and branches into the others.
                            accept = color == 0 ? true : isVectorBranch;
                            branch = color == 1 ? !isVectorBranch : false;	
                        }
                    }
                    else if(opType == OperatorTypes.OP_DIVIDE && IsScalar(node.children[1].type))
                    {
                        accept = true;
                    }
                    else if(opType == OperatorTypes.OP_PW_MULTIPLY || opType == OperatorTypes.OP_PW_DIVIDE)
                    {
                        accept = true;
                    }
                    else if(opType == OperatorTypes.OP_DOTDOT || opType == OperatorTypes.OP_COND_IF)
                    {
                        accept = true;
                    }
                    else if(node.symbol.IsAssignmentOperator())
                    {
                        accept = true;

                        // check whether lhs is also part of rhs, i.e. x = (2 * x + 1)
                        ExpressionTreeNode lhs = node.children[0];
                        ExpressionTreeNode p = node.children[1];

                        if(lhs.symbol.type == SymbolTypes.Referencer)
                            lhs = lhs.children[0];

                        if(lhs.symbol.type == SymbolTypes.ArrayIndexer || lhs.symbol.type == SymbolTypes.Variable)
                        {
                            // check for cases of this pattern: 
                            // grad[:,i] = (2*grad[:,i-1] + 1)
                            // where no parallel_do is used. Most dependency analysis is done in parallel_do construct, but this case appears in Gaussian
                            if (!flags.HasFlag(ScoutFlags.IgnoreDataDependencies))
                            {
                                string name = lhs.GetVariableName();
                                // The breadth-first visit stops as soon as the callback returns
                                // false, so the first conflicting reference decides the outcome.
                                p.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, n =>
                                {
                                    string vName;

                                    // An indexed read of the assigned variable blocks extraction
                                    // unless its index domain cannot overlap the written one. For
                                    // example, grad[:,i] and grad[:,i-1] overlap in the variable,
                                    // and element order would matter.
                                    if (n.IsArrayIndexer(out vName) && vName == name && !n.Equals(lhs) && !HasEmptyDomainIntersection(lhs, n))
                                    {
                                        accept = false;
                                        return false;
                                    }
                                    else if (n.IsVariableRef(out vName) && vName == name && !ExpressionTreeNodeUtils.IsArgOfDimensionsFunction(n) && 
                                             (!IsFullMatrixSlice(lhs) || (n.parent.symbol.type == SymbolTypes.Referencer && !IsFullMatrixSlice(n.parent))))
                                    {
                                        // A whole-variable read of the assigned variable is only
                                        // allowed in color 1, and the node is then split further.
                                        // Reads inside dimension queries such as size(x) do not
                                        // count.
                                        accept = color == 1;
                                        branch = color == 1;
                                        return false;
                                    }

                                    return true;
                                });
                            }
                        }
                    }
                    else if(opType == OperatorTypes.OP_LAMBDADEFSTART)
                    {
                        // exclude __device__ and __kernel__ lambda definitions
                        ExpressionTreeNode tmp = node.children[node.children.Length - 2];

                        if(tmp.symbol.type == SymbolTypes.QValue) 
                        {
                            string tmpStr = tmp.GetFunctionName();
                            if(tmpStr == "__device__" || tmpStr == "__kernel__") 
                            {
                                // A __device__ or __kernel__ statement, together with its entire
                                // subtree, is excluded. The visit has already labelled every
                                // descendant, so the method returns without recursing.
                                node.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, n =>
                                {
                                    labels[n] = -1;
                                    return true;
                                });
                                return;
                            }
                        }
                    }
                    else if(opType == OperatorTypes.OP_POW)
                    {
                        accept = true;
                    }
                    break;

                case SymbolTypes.Scalar:
                    accept = true;
                    break;

                case SymbolTypes.Variable:
                    if(type.typeSpec != QValue.Types.QVT_VOID && (Utils_II.IsScalar(type) || IsSupportedContainerType(type)) 
                        && !callback.IsPolymorphic(node.GetVariableName())
                        && (type.typeSpec != QValue.Types.QVT_UNTYPEDOBJECT || SupportsMarshalling(type.GetTypedObjectInfo())))
                    {
                        accept = true;
                    }
                    break;

                case SymbolTypes.ArrayIndexer:
                    if(node.IsVectorExpr() && node.TypeInfo.max_dims <= 2 && !flags.HasFlag(ScoutFlags.ForLoopGenerator) && flags.HasFlag(ScoutFlags.EnableVecX) && !IsForLoopInitialization(node)) 
                    {
                        // special handling for vector[idx]
                        if (color == 0)
                        {
                            accept = true;
                        }
                        else
                        {
                            branch = true;
                        }
                    }
                    else if (type.typeSpec != QValue.Types.QVT_VOID && Utils_II.IsMatrixType(type) && node.ToString() != type.ToString() && !node.IsVectorExpr() && 
                        !callback.IsPolymorphic(node.GetVariableName()))
                    {
                        QTypeInfo baseRefType = callback.GetVariableType(node.GetVariableName());

                        // don't accept the lhs side of an assignment in the 'color=1' pass if it's a 'standard' slice expression 
                        if (node.parent != null && node.parent.symbol.IsAssignmentOperator() && Object.ReferenceEquals(node, node.parent.children[0]) && color == 0)
                        {
                            // This default can still be overridden by the slice test that follows.
                            accept = false;
                        }

                        // A valid slice of the declared variable type is accepted even on the left
                        // side of an assignment.
                        if (IsMatrixSlice(node.children, baseRefType, enableVecX))
                        {
                            accept = true;
                        }
                    }

                    break;

                case SymbolTypes.Referencer:
                    // we only check the left-hand side of a referencing sequence - we don't want to extract 
                    // a full expression like A[1,1].name on color=0 ...
                    if(type.typeSpec != QValue.Types.QVT_VOID && (Utils_II.IsMatrixTypeButNoCell(type) || (Utils_II.IsCellMatrixType(type) && node.ToString() != type.ToString())))
                    {
                        // Child 0 is the base being referenced, and the remaining children are its
                        // indices.
                        QTypeInfo baseRefType = node.children[0].TypeInfo;

                        if (baseRefType.typeSpec != QValue.Types.QVT_VOID)
                        {
                            if (node.children[0].symbol.type == SymbolTypes.Variable || node.children[0].symbol.type == SymbolTypes.WorkDistribution || node.children[0].symbol.type == SymbolTypes.QValue)
                            {
                                // Skip(1) leaves only the index expressions, whose count must
                                // match baseRefType.max_dims.
                                if (IsMatrixSlice(node.children.Skip(1), baseRefType, enableVecX))
                                {
                                    accept = true;
                                    break;
                                }
                            }
                        }

                        // also consider the case of chained referencing with a matrix [...].
                        if (node.children[0].symbol.type == SymbolTypes.ArrayIndexer && node.children[0].children != null && 
                            node.children[0].children.All(x => IsScalar(x.type)) && IsMatrixSlice(node.children.Skip(1), baseRefType, enableVecX))
                        {
                            accept = true;
                            break;
                        }

                        // also acccept if the lhs is an indexer into a nested data-structure (e.g. a.b(2,[1,2]).d[3,1])
                        if ((node.children[0].symbol.type == SymbolTypes.Referencer && IsNested2ndLevelArrayIndexer(node.children[0])) &&
                            IsMatrixSlice(node.children.Skip(1), baseRefType, enableVecX))
                        {
                            accept = true;
                        }
                    }
                    break;

                case SymbolTypes.WorkDistribution:
                    if(node.symbol.num_args > 0)
                    {
                        // The partitioned object must be a marshallable typed object, and the
                        // result must be an addressable container slice.
                        if (node.children[0].TypeInfo.typeSpec != QValue.Types.QVT_VOID && node.children[0].TypeInfo.typeSpec == QValue.Types.QVT_TYPEDOBJECT && SupportsMarshalling(node.children[0].TypeInfo.typedObjectDef) && type.typeSpec != QValue.Types.QVT_VOID && IsSupportedContainerType(type) && node.GetVariableName() != string.Empty /* type info is verified in partition analysis */ &&
                            !callback.IsPolymorphic(node.GetVariableName()) && IsMatrixSlice(node.children.Skip(1), type, enableVecX))
                        {
                            accept = true;
                        }
                    }
                    break;

                case SymbolTypes.QValue:
                    if (node.symbol.value != null && (node.parent == null || node.parent.symbol.type != SymbolTypes.Referencer) /* <- we don't check the lhs of a simple referenceing yet */ )
                    {
                        // enable calls to syscode->BuiltinFunction (those are special functions, i.e. vec, mat, ...)
                        // and for calls to epal defined special functions
                        string fname = node.GetFunctionName();
                        int nargs = node.symbol.num_args;

                        bool ut = callback.IsUserFunction(fname);

                        // test for builtin functions first
                        if (!ut)
                        {
                            // only allow syscode function on basic data-types
                            BuiltinFunctionDescriptor bfd = callback.LookupBuiltinFunction(fname, nargs);

                            // basically accept 'kernelizable' functions and generic vec,...,mat,..functions
                            if ((bfd != null && (bfd.type & BuiltInFunctionFlags.EnableAutokernelGenerator) > 0) || fname == "vec" || fname == "mat" || fname == "cube" || fname == "cvec" || fname == "cmat" || fname == "ccube")
                                accept = true;
                        }

                        // check if we have special transformations (elementwise with/without float3?) ...
                        if (GetFilterForNode(context, node, out filter))
                        {
                            // Filters that accept only as root take the whole call in color 0 and
                            // are split into their arguments in color 1.
                            if(filter.AcceptAsRootOnly) 
                            {
                                accept = color == 0;
                                branch = color == 1;
                            }

                            for(int i = 0; i < node.children.Length; i++)
                            {
                                // ConstantLeaf arguments must be literal scalars or vectors.
                                // Otherwise neither accept nor branch is set, so the call stays on
                                // the host.
                                if(filter.GetArgType(i) == AutoKernelGeneratorTransform.FilterArgTypes.ConstantLeaf)
                                {
                                    if(!node.children[i].IsConstantVector() && !node.children[i].IsConstantScalar())
                                        accept = branch = false;
                                }

                                // Any argument with an unknown type cancels both acceptance and
                                // branching.
                                if(node.children[i].TypeInfo.typeSpec == QValue.Types.QVT_VOID)
                                    accept = branch = false;
                            }
                        } 
                        else if (filter != null && (filter.Accept(context, node) == false))
                        {
                            accept = false;
                        }
                    }
                    break;
            }

            postSwitch:

            // special case for color=0 (in pre-order traversions we visit branches where _both_ childs are 'kernelizable'). 
            // The assumption for this branch is that _one_ of the childs is kernelizable, i.e.  in transpose(W)(:,i-1), we want to 
            // inline transpose(W) into the kernel, albeit the transpose funtion is not kernelizable on its own
            // this is a very special case (maybe should generalize this to easily support chained matrix transpositioning x = A'[:,1]' ...
            if(accept && node.parent != null && node.parent.IsVectorExpr())
                branch = true;

            // A non-leaf that is accepted in color 0, or that must be branched, becomes the root
            // of a new match. Its subtree is then scanned in color 1.
            if (branch || (accept && color == 0))
            {
                // the idea is to stop at color=0 to extract vector/matrix per row/col indexer syntax, while we continue in color=1 to extract
                // vector expressions. A good example is: sqrt(A[:,i]).*B[i,:], where we stop at the root (vector expression) for color=0 and 
                // extract A[:,i] specificially in the second run (color=1)
                if(!node.IsLeaf)
                {
                    color = 1;
                    // The label increments after assignment, so each new match root takes the
                    // current value and the next root gets the next number.
                    labels[node] = label++;
                    matches.Add(node);

                    goto recursiveDescent;
                }
            }

            if (!accept)
            {
                // no label for red colors
                if (color == 1 || color == 0) // we need the label=-1 set in the color=0 run in order to detect non-leaf nodes that are ignored...
                {
                    // Rejected nodes reset the color to 0, so that each child may start an
                    // independent match.
                    color = 0;
                    labels[node] = -1;

                    goto recursiveDescent;
                }
            }

            // give each node the same label as its parent if it contains a matrix and is also accepted
            // in color=1. This transforms e.g. A[...] * B[...].'
            // into AB[...]
            // use -1 if no parent label found
            if (accept && color == 1)
            {
                // An accepted node in color 1 joins its parent's match, merging for example A[...]
                // * B[...].' into a single kernel expression. An unlabelled parent yields -1.
                labels[node] = !labels.ContainsKey(node.parent) ? -1 : labels[node.parent];
            }

            recursiveDescent:

            if (node.IsLeaf)
                return;

            foreach (ExpressionTreeNode child in node.children)
            {
                AutoKernelGenerationScout(callback, context, child, color, ref label, labels, matches, flags);
            }
        }

        /// <summary>
        /// This is true for the right-hand side of an assignment whose target is a two-part
        /// referencer ending in a variable whose name starts with "@".
        /// </summary>
        private static bool IsForLoopInitialization(ExpressionTreeNode node)
        {
            string varName;
            return (node.parent != null && Object.ReferenceEquals(node, node.parent.children[1]) && node.parent.children[0].IsReferencer() && node.parent.children[0].children.Length == 2 && node.parent.children[0].children[1].IsVariableRef(out varName) && varName.StartsWith("@"));
        }

        private static bool IsNested2ndLevelArrayIndexer(ExpressionTreeNode node)
        {
            ExpressionTreeNode current;
            // The loop walks down the first-child chain from the outermost node to the base.
            for (current = node; current != null; current = current.children[0])
            {
                switch (current.symbol.type)
                {
                    case SymbolTypes.ArrayIndexer:
                        // The innermost array indexer must use only scalar indices.
                        if (current.children.Any(c => !IsScalar(c.type))) return false;
                        return true;
                    case SymbolTypes.WorkDistribution:
                    case SymbolTypes.Referencer:
                        // For referencers and work distributions, the indices after child 0 must
                        // be scalar.
                        if (current.children.Skip(1).Any(c => !IsScalar(c.type))) return false;
                        break;
                    case SymbolTypes.Variable:
                        return true;
                    default:
                        return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Optimizes indices to constant matrices with >= 2 rows or columns
        /// </summary>
        private static ExpressionTreeNode OptimizeConstantVectorIndices(ExpressionTreeNode expr, IContextProvider provider)
        {
            // The expression is optimized in place, and the same node is returned.
            Quasar.Compiler.CodeFactory.CodeBlock.OptimizeConstantVectorIndices(expr, provider);
            return expr;
        }

        private static bool IsCellMatrixIndexer(ExpressionTreeNode node, ICallback callback)
        {
            QTypeInfo type;

            if (node.symbol.type == SymbolTypes.ArrayIndexer)
            {
                type = callback.GetVariableType(node.GetVariableName());
            }
            else
            {
                type = node.children[0].TypeInfo;
            }

            // Plain indexers take the declared type of their variable, and referencers take the
            // type of their base.
            return (type.typeSpec != QValue.Types.QVT_VOID && type.typeSpec == QValue.Types.QVT_CELLMATRIX);
        }

        private static bool IsFullMatrixSlice(ExpressionTreeNode p)
        {
            switch (p.symbol.type)
            {
                case SymbolTypes.ArrayIndexer: return p.children.All(x => x.IsVariableRefWithName(":"));
                case SymbolTypes.Referencer: return p.children.Skip(1).All(x => x.IsVariableRefWithName(":"));
                default: return false;
            }
        }

        private static bool IsMatrixSlice(IEnumerable<ExpressionTreeNode> indices, QTypeInfo matrixType, bool enableVecX)
        {
            // The number of indices must equal the number of dimensions of the matrix.
            if (matrixType.max_dims != indices.Count()) return false;

            // All-scalar indices select a single element, not a slice.
            if (indices.All(x => IsScalar(x.type))) return false;

            // Fixed-length index vectors are allowed only with vecX or when the matrix has a fixed
            // size.
            bool fixedLengthException = enableVecX || matrixType.fixedMatrixSize != null;

            //...exceptions for idx['..', j], idx['..', j] and idx[j]
            if (indices.Count(x => !IsScalar(x.type)) > 1)
            {
                // With more than one non-scalar index, each must be a fixed-length vector, a leaf
                // or a range.
                return indices.All(x => IsScalar(x.type) || (Utils_II.IsFixedLengthVectorType(x.TypeInfo) || ((x.IsLeaf || IsDotDotExpr(x)))));
            }

            // With a single non-scalar index, that index must be a leaf or a range. A fixed-length
            // index is permitted only under the exception above.
            return indices.All(x => IsScalar(x.type) || ((x.IsLeaf || IsDotDotExpr(x)) && (fixedLengthException || !x.TypeInfo.typeLength.HasValue)));
        }

        private static bool IsSupportedContainerType(QTypeInfo typeInfo)
        {
            return Utils_II.IsMatrixType(typeInfo) || (typeInfo.typeSpec == QValue.Types.QVT_TYPEDOBJECT && IsExpandableTypedObject(typeInfo.typedObjectDef));
        }

        private static bool IsDotDotExpr(ExpressionTreeNode x)
        {
            if (x.symbol.IsOperator(OperatorTypes.OP_DOTDOT) || x.symbol.IsOperator(OperatorTypes.OP_COND_IF))
                return true;

            // A range shifted or scaled by scalars still counts as a range. For example,
            // (0..n-1)+1 qualifies, as does 2*(0..3) written element-wise.
            if ((x.symbol.IsOperator(OperatorTypes.OP_ADD) || x.symbol.IsOperator(OperatorTypes.OP_SUB) || x.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY)) && x.children.Any(IsDotDotExpr) && x.children.Where(c => !IsDotDotExpr(c)).All(c => Utils_II.IsScalar(c.TypeInfo)))
                return true;

            // An element-wise product whose left factor is a range also counts, whatever the right
            // factor is.
            if (x.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY) && IsDotDotExpr(x.children[0]))
                return true;

            return false;
        }
    }
}
