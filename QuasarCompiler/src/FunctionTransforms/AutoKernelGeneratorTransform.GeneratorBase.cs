/*
 * Rewrites the leaves of a matched expression so that each kernel thread evaluates one element at
 * position pos, and gathers the size expression that each leaf implies for the launch grid.
 * ExpandLeaf is a ParentFirst visitor callback. It first skips non-data arguments of filter calls.
 * It then handles three kinds of leaf: plain member references (whole matrices, possibly replaced
 * from mapping), indexed Scalar or TypeName nodes, and bare ranges. Each result is appended to
 * dimensions after passing through FilterDimsChain and FilterPosChain. For indexed nodes it counts
 * the non-scalar indices to get the input dimensionality, then runs one IndexVisitor per index
 * child; NodeScope, DimensionScope and ChildIndexScope hold the state those visitors share and
 * advance. CollapseFilterCall reduces a non-leaf filter call to its data argument, and
 * ReferenceExcluder is a predicate that matches every node but one.
 */
namespace Quasar.Compiler.FunctionTransforms
{
    using System;
    using System.Reflection;
    using System.Linq;

    using Quasar.Compiler.CodeFactory;
    using Quasar.Compiler.Expressions;
    using Quasar.TypeSystem;
    using Quasar.Computations;

    partial class AutoKernelGeneratorTransform
    {
        protected abstract partial class GeneratorBase
        {
            internal sealed partial class ExpressionExpander
            {
                /// <summary>
                /// Top-down visitor that rewrites each leaf of the match into its per-thread form
                /// (indexed by pos) and records the size expression that the leaf contributes to
                /// the grid; it returns false to stop descent once a node has been rewritten.
                /// </summary>
                internal bool ExpandLeaf(ExpressionTreeNode node)
                {
                    // NodeScope bundles the node being expanded with the dims builder, variable
                    // name and type that the index visitors read and write.
                    NodeScope scope = new NodeScope();
                    scope.owner = this;
                    scope.node = node;
                    // The filter is looked up on the parent, because whether this node is expanded
                    // depends on which argument slot of an enclosing filter call it fills.
                    if (AutoKernelGeneratorTransform.GetFilterForNode(this.generator.context, scope.node.parent, out AKGFilter filter))
                    {
                        // A child in a non-default argument slot of a filter call (for example a
                        // parameter rather than data) is left untouched.
                        int argIndex = Array.IndexOf<ExpressionTreeNode>(scope.node.parent.children, scope.node);
                        if (filter.GetArgType(argIndex) != FilterArgTypes.Default)
                        {
                            return false;
                        }
                    }
                    SymbolTypes type = scope.node.symbol.type;
                    // One DimensionScope is shared by every IndexVisitor of this node, so dimIndex
                    // advances across the index children instead of restarting for each one.
                    DimensionScope dimScope = new DimensionScope();
                    dimScope.owner = this;
                    switch (type)
                    {
                        // A plain variable reference: a matrix contributes its whole size to the
                        // grid, and a variable with an entry in mapping is replaced by the mapped
                        // expression.
                        case SymbolTypes.MemberReference:
                            {
                                scope.varName = scope.node.GetVariableName();
                                scope.typeInfo = scope.node.TypeInfo;
                                // Only matrix-typed references add a size to dimensions; other
                                // references can still be substituted from mapping below.
                                if (IsMatrixType(scope.typeInfo))
                                {
                                    // size_speculator runs for its effect on the type system here;
                                    // its result is not used further.
                                    QTypeInfo size = CoreLibrary.TypeInference.size_speculator(null, new QValue[]
                                    {
                                            new QValue(scope.typeInfo.typeSpec, scope.typeInfo)
                                    });
                                    // BuildSizeForArg gives the size of the whole variable, which
                                    // is passed through the enclosing filters before being
                                    // recorded as one candidate grid size.
                                    this.dimsExpr = AutoKernelGeneratorTransform.GeneratorBase.BuildSizeForArg(scope.node);
                                    AutoKernelGeneratorTransform.GeneratorBase.FilterDimsChain(this.generator.context, scope.node, this.dimsExpr);
                                    this.dimensions.Add(this.dimsExpr);
                                }
                                // mapping holds replacement expressions keyed by variable name;
                                // variables without an entry are left as they are.
                                if (this.mapping.TryGetValue(scope.varName, out ExpressionTreeNode mappedExpr))
                                {
                                    ExpressionTreeNode sizeExpr = AutoKernelGeneratorTransform.GeneratorBase.BuildSizeForArg(scope.node);
                                    // A reshape above this reference changes how many components
                                    // pos has for it, so the reshaped size length replaces the
                                    // grid dimensionality.
                                    int posDimensionality = this.dimensionality;
                                    // The walk starts at the node itself and goes up towards the
                                    // root, so the nearest enclosing Reshape is the one used and
                                    // any further out are ignored.
                                    for (ExpressionTreeNode parent = scope.node; parent != null; parent = parent.parent)
                                    {
                                        if (AutoKernelGeneratorTransform.GetFilterForNode(this.generator.context, parent, out filter) && filter is Reshape)
                                        {
                                            ExpressionTreeNode reshapedSize = sizeExpr.DeepCopy();
                                            // ProcessDims works on a deep copy, which keeps
                                            // sizeExpr, handed to FilterPosChain below, apart from
                                            // whatever it does to the reshaped size.
                                            filter.ProcessDims(scope.node, reshapedSize);
                                            // For example, a reshape to a 3-element size vector
                                            // gives pos three components for this reference,
                                            // whatever the grid dimensionality is.
                                            posDimensionality = AutoKernelGeneratorTransform.GetVectorLength(reshapedSize.TypeInfo);
                                            break;
                                        }
                                    }
                                    // The type is captured before CopyFrom overwrites the node
                                    // with the mapped expression.
                                    QTypeInfo originalType = scope.node.TypeInfo;
                                    scope.node.CopyFrom(mappedExpr);
                                    // FilterPosChain gets the size and type the reference had
                                    // before substitution, together with the possibly reshaped
                                    // dimensionality.
                                    this.generator.FilterPosChain(this.generator.context, scope.node, posDimensionality, sizeExpr, originalType);
                                }
                                // Returning false keeps the visitor out of the rewritten node's
                                // children, which now belong to the mapped expression.
                                return false;
                            }
                        // Scalar symbols with arguments and TypeName nodes are treated as indexed
                        // accesses, whose index children are rewritten in terms of pos.
                        case SymbolTypes.Scalar:
                        case SymbolTypes.TypeName:
                            {
                                // Constants with no indexing are identical across threads and need
                                // no rewrite.
                                if (scope.node.symbol.type == SymbolTypes.Scalar && scope.node.symbol.num_args <= 0)
                                {
                                    // Returning true leaves the constant unchanged and lets the
                                    // visit go on.
                                    return true;
                                }
                                scope.varName = scope.node.GetVariableName();
                                // The output, pos itself and unnamed nodes were already produced
                                // by this transform and must not be rewritten again.
                                if (scope.varName == this.generator.OUTPUT_ARG_NAME || scope.varName == "pos" || scope.varName == string.Empty)
                                {
                                    return false;
                                }
                                // dims collects one extent per dimension of the indexed result,
                                // pushed in order by the IndexVisitors below.
                                scope.dims = new PostFixExpressionBuilder();
                                dimScope.dimIndex = 0;
                                dimScope.inputDimensionality = 0;
                                // With a dimension change the input dimensionality is the count of
                                // non-scalar indices, e.g. A[:, k] counts 1 and A[:, :] counts 2.
                                if (AutoKernelGeneratorTransform.GeneratorBase.IsDimensionChange(scope.node))
                                {
                                    // Children of a Type node are all indices; for a Literal the
                                    // first child is the indexed object, so scanning starts at 1.
                                    int i = (scope.node.symbol.type == SymbolTypes.TypeName) ? 0 : 1;
                                    while (i < scope.node.children.Length)
                                    {
                                        bool incrementDimIndex = false;
                                        // Counts the non-scalar indices (a colon, a vector, a
                                        // slice or a range); each adds one dimension to the
                                        // indexed result.
                                        scope.node.children[i].Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, delegate (ExpressionTreeNode index)
                                        {
                                            if (index.symbol.type == SymbolTypes.MemberReference)
                                            {
                                                if (index.GetVariableName() == ":")
                                                {
                                                    incrementDimIndex = true;
                                                }
                                                else if (!Utils_II.IsScalar(index.TypeInfo))
                                                {
                                                    incrementDimIndex = true;
                                                }
                                            }
                                            else if (index.symbol.type == SymbolTypes.Operator && ((OperatorTypes)index.symbol.value == OperatorTypes.OP_SLICE || (OperatorTypes)index.symbol.value == OperatorTypes.OP_DOTDOT))
                                            {
                                                incrementDimIndex = true;
                                                // Nothing inside a slice adds further dimensions, so
                                                // descent stops.
                                                return false;
                                            }
                                            return true;
                                        });
                                        if (incrementDimIndex)
                                        {
                                            dimScope.inputDimensionality++;
                                        }
                                        i++;
                                    }
                                }
                                else
                                {
                                    // Without a dimension change, every index is taken to address
                                    // one grid dimension, so pos is split according to the grid
                                    // dimensionality.
                                    dimScope.inputDimensionality = this.dimensionality;
                                }
                                // The child position is kept in an object rather than a local, so
                                // each IndexVisitor reads the current value when it builds
                                // size(var, i).
                                ChildIndexScope childIndex = new ChildIndexScope();
                                childIndex.i = (scope.node.symbol.type == SymbolTypes.TypeName) ? 0 : 1;
                                while (childIndex.i < scope.node.children.Length)
                                {
                                    // A fresh IndexVisitor per child resets incrementDimIndex and
                                    // dimsSet, so each child records its extent at most once,
                                    // while dimIndex carries on through dimScope.
                                    IndexVisitor visitor = new IndexVisitor();
                                    visitor.outer = this;
                                    visitor.nodeScope = scope;
                                    visitor.dimensionScope = dimScope;
                                    visitor.childIndex = childIndex;
                                    visitor.incrementDimIndex = false;
                                    visitor.dimsSet = false;
                                    scope.node.children[childIndex.i].Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, new ExpressionTreeNode.VisitorDelegate(visitor.VisitIndex));
                                    if (visitor.incrementDimIndex)
                                    {
                                        // dimIndex moves on only for children that consumed a pos
                                        // component; a scalar index leaves it in place, so the
                                        // next non-scalar index takes that same component.
                                        dimScope.dimIndex++;
                                    }
                                    childIndex.i++;
                                }
                                // Trailing missing dimensions are padded with 1, e.g. A[:, k] with
                                // two input dims becomes [size(A,1), 1].
                                if (dimScope.inputDimensionality > 1)
                                {
                                    while (dimScope.dimIndex < dimScope.inputDimensionality)
                                    {
                                        scope.dims.constant(1);
                                        dimScope.dimIndex++;
                                    }
                                    // The extents are packed into a vector of dimIndex elements;
                                    // with one input dimension this step is skipped and dims stays
                                    // a single scalar extent.
                                    scope.dims.vectorCtor(dimScope.dimIndex, TypeUtils.VectorType(dimScope.dimIndex, true));
                                }
                                // dimsExpr and scope.dims are the same builder, so one object goes
                                // to FilterDimsChain, FilterPosChain and the dimensions list.
                                this.dimsExpr = scope.dims;
                                AutoKernelGeneratorTransform.GeneratorBase.FilterDimsChain(this.generator.context, scope.node, this.dimsExpr);
                                this.generator.FilterPosChain(this.generator.context, scope.node, this.dimensionality, scope.dims, scope.node.TypeInfo);
                                this.dimensions.Add(this.dimsExpr);
                                // Descent stops here because the index children have already been
                                // rewritten by the visitors.
                                return false;
                            }
                        case SymbolTypes.Operator:
                            {
                                // A bare range such as 0..n-1 becomes a function of pos; in
                                // multi-dimensional grids it is laid out as a [1, n] row.
                                if (scope.node.symbol.IsOperator(OperatorTypes.OP_SLICE) || scope.node.symbol.IsOperator(OperatorTypes.OP_DOTDOT))
                                {
                                    // ExpandSliceExpression gets pos as the position within the
                                    // range and the dims builder to fill, with dimsSet tracking
                                    // whether an extent has been recorded.
                                    PostFixExpressionBuilder posExpr = new PostFixExpressionBuilder();
                                    posExpr.variableRef("pos");
                                    scope.dims = new PostFixExpressionBuilder();
                                    bool dimsSet = false;
                                    if (this.dimensionality == 1)
                                    {
                                        GeneratorBase.ExpandSliceExpression(scope.dims, scope.node, posExpr, ref dimsSet);
                                    }
                                    else
                                    {
                                        scope.dims.constant(1);
                                        GeneratorBase.ExpandSliceExpression(scope.dims, scope.node, posExpr, ref dimsSet);
                                        // The vector constructor takes the two values pushed
                                        // before it, the constant 1 and what ExpandSliceExpression
                                        // pushed, as one size vector.
                                        scope.dims.vectorCtor(2, TypeUtils.VectorType(2, true));
                                    }
                                    this.dimsExpr = scope.dims;
                                    GeneratorBase.FilterDimsChain(this.generator.context, scope.node, this.dimsExpr);
                                    // A range is always one-dimensional, so its position chain is
                                    // built with 1 dimension and a vector type.
                                    this.generator.FilterPosChain(this.generator.context, scope.node, 1, BuildSizeForArg(scope.node), QTypeInfo.Vec);
                                    this.dimensions.Add(this.dimsExpr);
                                    return false;
                                }
                                break;
                            }
                            if (GetFilterForNode(this.generator.context, scope.node, out filter) && GeneratorBase.IsLeaf(filter, scope.node.children.Length))
                            {
                                // Leaf filters such as repmat contribute no size of their own; 0
                                // is a placeholder that the dims chain fills in.
                                this.dimsExpr = ExpressionTreeNodeUtils.MakeConstant(0);
                                GeneratorBase.FilterDimsChain(this.generator.context, scope.node, this.dimsExpr);
                                // repmat is skipped here because its positions are rewritten
                                // separately.
                                if (!scope.node.IsFunction("repmat"))
                                {
                                    this.generator.FilterPosChain(this.generator.context, scope.node, this.dimensionality, BuildSizeForArg(scope.node), scope.node.TypeInfo);
                                }
                                this.dimensions.Add(this.dimsExpr);
                            }
                            break;
                    }
                    return true;
                }

                /// <summary>
                /// Collapses a non-leaf filter call to its single data argument; Single throws if
                /// the filter has zero or several default-type arguments.
                /// </summary>
                internal bool CollapseFilterCall(ExpressionTreeNode node)
                {
                    if (AutoKernelGeneratorTransform.GetFilterForNode(generator.context, node,
                            out AKGFilter filter) && !GeneratorBase.IsLeaf(filter, node.children.Length))
                    {
                        // For example, a filter whose arguments are (data, parameter), with only
                        // argument 0 of Default type, collapses to its child 0.
                        int index = Enumerable.Range(0, node.children.Length)
                            .Single(i => filter.GetArgType(i) == FilterArgTypes.Default);
                        // CopyFrom overwrites this node in place, so the parent's children array
                        // keeps pointing at the same node object.
                        node.CopyFrom(node.children[index]);
                    }
                    // Returning true in every case lets the traversal continue below this node.
                    return true;
                }

                /// <summary>
                /// State for one indexed node, shared by the visitors of all its index children:
                /// dims is appended to and typeInfo is overwritten by the indices they visit.
                /// </summary>
                internal sealed class NodeScope
                {
                    internal ExpressionTreeNode node;
                    internal PostFixExpressionBuilder dims;
                    internal string varName;
                    internal QTypeInfo typeInfo;

                    internal ExpressionExpander owner;

                    public NodeScope()
                    {
                    }
                }
                /// <summary>
                /// inputDimensionality decides whether pos is used whole or as pos[dimIndex];
                /// dimIndex is the next component of pos to hand out.
                /// </summary>
                internal sealed class DimensionScope
                {
                    internal int inputDimensionality;
                    internal int dimIndex;

                    internal ExpressionExpander owner;

                    public DimensionScope()
                    {
                    }
                }

                /// <summary>
                /// Applies the same rule as the counting delegate in ExpandLeaf: a colon, a
                /// non-scalar variable, or a slice or range marks one dimension.
                /// </summary>
                internal sealed class DimensionCounter
                {
                    internal bool incrementDimIndex;

                    public DimensionCounter()
                    {
                    }

                    internal bool Visit(ExpressionTreeNode index)
                    {
                        if (index.symbol.type == SymbolTypes.MemberReference)
                        {
                            string variableName = index.GetVariableName();
                            if (variableName == ":")
                            {
                                incrementDimIndex = true;
                            }
                            else if (!Utils_II.IsScalar(index.TypeInfo))
                            {
                                incrementDimIndex = true;
                            }
                        }
                        else if (index.symbol.type == SymbolTypes.Operator && (
                            ((OperatorTypes)index.symbol.value == OperatorTypes.OP_SLICE || (OperatorTypes)index.symbol.value == OperatorTypes.OP_DOTDOT)))
                        {
                            incrementDimIndex = true;
                            // Descent stops at a slice, so ranges nested inside it are not counted
                            // again.
                            return false;
                        }
                        return true;
                    }
                }

                /// <summary>
                /// Wraps the child position in an object, so visitors created inside the loop see
                /// the loop's current value.
                /// </summary>
                internal sealed class ChildIndexScope
                {
                    internal int i;

                    public ChildIndexScope()
                    {
                    }
                }

                internal sealed class IndexVisitor
                {
                    /// <summary>
                    /// incrementDimIndex tells ExpandLeaf whether this child consumed a pos
                    /// component; dimsSet stops the extent from being pushed twice when one child
                    /// holds several indices.
                    /// </summary>
                    internal bool incrementDimIndex;
                    internal bool dimsSet;

                    internal ExpressionExpander outer;

                    internal NodeScope nodeScope;

                    internal DimensionScope dimensionScope;

                    internal ChildIndexScope childIndex;

                    public IndexVisitor()
                    {
                    }

                    /// <summary>
                    /// Rewrites one index expression into pos, or pos[dimIndex] when there are
                    /// several input dims, and records that dimension's extent into dims only once
                    /// per child.
                    /// </summary>
                    internal bool VisitIndex(ExpressionTreeNode index)
                    {
                        PostFixExpressionBuilder postFixExpressionBuilder;
                        PostFixExpressionBuilder expr;
                        if (index.symbol.type == SymbolTypes.MemberReference)
                        {
                            postFixExpressionBuilder = new PostFixExpressionBuilder();
                            // With one input dimension pos is a scalar; otherwise component
                            // dimIndex of pos is used, e.g. the second non-scalar index of A[:, :]
                            // reads pos[1].
                            if (dimensionScope.inputDimensionality == 1)
                            {
                                postFixExpressionBuilder.variableRef("pos");
                            }
                            else
                            {
                                postFixExpressionBuilder.constant(dimensionScope.dimIndex);
                                postFixExpressionBuilder.arrayIndexer("pos", 1);
                                incrementDimIndex = true;
                            }
                            string variableName = index.GetVariableName();
                            // A colon indexes the full extent, so its size comes from numel of a
                            // 1-D variable or size(var, i) along this child's position.
                            if (variableName == ":")
                            {
                                // A colon is replaced by the pos expression alone, so with one
                                // input dimension A[:, k] becomes A[pos, k].
                                outer.expr = new PostFixExpressionBuilder();
                                outer.expr.val(postFixExpressionBuilder);
                                index.CopyFrom(outer.expr);
                                if (!dimsSet)
                                {
                                    // For a TypeName node the variable is referenced directly;
                                    // otherwise child 0 is pushed and memberRef with varName is
                                    // applied to it.
                                    if (nodeScope.node.symbol.type == SymbolTypes.TypeName)
                                    {
                                        nodeScope.dims.variableRef(nodeScope.varName);
                                    }
                                    else
                                    {
                                        nodeScope.dims.val(nodeScope.node.children[0]);
                                        nodeScope.dims.memberRef(nodeScope.varName, 0);
                                    }
                                    // The variable's dimensionality, as recorded by the context
                                    // provider, selects numel or size for the extent.
                                    if (outer.generator.contextProvider.GetLocalVariableType(nodeScope.varName).max_dims == 1)
                                    {
                                        nodeScope.dims.function("numel", 1, QTypeInfo.Int);
                                    }
                                    else
                                    {
                                        // The dimension argument is the child position, less one
                                        // for a Scalar node whose child 0 is the indexed object,
                                        // so the first index gives dimension 0 in both cases.
                                        nodeScope.dims.constant(nodeScope.node.symbol.type == SymbolTypes.TypeName ? childIndex.i : childIndex.i - 1);
                                        nodeScope.dims.function("size", 2, QTypeInfo.Int);
                                        dimsSet = true;
                                    }
                                }
                                return false;
                            }
                            // The shared typeInfo is overwritten with this index's type, so after
                            // the loop it holds the type of the last variable index, other than a
                            // colon, that was visited.
                            nodeScope.typeInfo = index.TypeInfo;
                            // A scalar index fixes a dimension and adds none, except under repmat,
                            // where it stands for an extent of 1.
                            if (nodeScope.typeInfo.typeSpec == QValue.Types.QVT_SCALAR)
                            {
                                // Under IsRepmat a scalar index keeps its dimension slot: it
                                // consumes a pos component and pushes an extent of 1.
                                if (AutoKernelGeneratorTransform.GeneratorBase.IsRepmat(nodeScope.node))
                                {
                                    incrementDimIndex = true;
                                    nodeScope.dims.constant(1);
                                    dimsSet = true;
                                }
                                else
                                {
                                    incrementDimIndex = false;
                                }
                                return false;
                            }
                            outer.expr = new PostFixExpressionBuilder();
                            outer.expr.val(postFixExpressionBuilder);
                            // A vector index v is gathered as v[pos], so the dimension's extent is
                            // numel(v).
                            outer.expr.arrayIndexer(variableName, 1);
                            index.CopyFrom(outer.expr);
                            if (!dimsSet)
                            {
                                // The extent is numel of the index vector, e.g. a 5-element index
                                // vector gives extent 5.
                                nodeScope.dims.variableRef(variableName);
                                nodeScope.dims.function("numel", 1, QTypeInfo.Int);
                                dimsSet = true;
                            }
                            return false;
                        }
                        else if (
                            index.symbol.type == SymbolTypes.Operator &&
                            ((OperatorTypes)index.symbol.value == OperatorTypes.OP_SLICE
                                ||
                            (OperatorTypes)index.symbol.value == OperatorTypes.OP_DOTDOT))
                        {
                            // A slice index is evaluated at pos, or at pos[dimIndex] when there
                            // are several input dims, and ExpandSliceExpression rewrites it and
                            // fills dims.
                            expr = new PostFixExpressionBuilder();
                            if (dimensionScope.inputDimensionality == 1)
                            {
                                expr.variableRef("pos");
                            }
                            else
                            {
                                expr.constant(dimensionScope.dimIndex);
                                expr.arrayIndexer("pos", 1);
                            }
                            // Unlike a variable index, a slice consumes a pos component even when
                            // there is only one input dimension.
                            incrementDimIndex = true;
                            ExpandSliceExpression(nodeScope.dims, index, expr, ref dimsSet);
                            return false;
                        }
                        // True lets the visitor descend into other node kinds, such as operators
                        // that combine indices, to reach the variables and slices inside them.
                        return true;
                    }
                }
            }

            internal sealed class ReferenceExcluder
            {
                /// <summary>
                /// The one node that IsNotReference rejects; it stays null until assigned.
                /// </summary>
                internal ExpressionTreeNode reference;

                public ReferenceExcluder()
                {
                }

                /// <summary>
                /// Matches every node except the held reference, comparing by identity rather than
                /// equality.
                /// </summary>
                internal bool IsNotReference(ExpressionTreeNode s)
                {
                    return !ReferenceEquals(s, reference);
                }
            }
        }
    }
}
