/*
 * Holds the building steps of the automatic kernel generator. They rewrite expression trees, build
 * size expressions and dimension-compatibility assertions, emit nested for loops and SIMD
 * attributes, and register a reduction that replaces the matched expression with a call to the
 * generated function. The static helpers take all their input as arguments and mostly rewrite
 * nodes in place through CopyFrom. The instance members read generator state such as match,
 * dimensionality, dimExpr, dimensions, simdWidth and the compiler. Compile then type-checks or
 * compiles the generated function body, with the compiler's context stack saved before and
 * restored after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.TypeSystem;
using CoreUtils = Quasar.Computations.CoreUtils;

namespace Quasar.Compiler.FunctionTransforms
{
    public partial class AutoKernelGeneratorTransform : FunctionTransformBase
    {
        protected abstract partial class GeneratorBase
        {
            /// <summary>
            /// Serves two roles in GenerateSIMDProcessingAttribute: it is the seed value meaning no
            /// element type has been seen yet, and the mask that keeps only these bits of an
            /// element type's flags.
            /// </summary>
            private const QTypeInfo.Flags PrimitiveTypeMask = (QTypeInfo.Flags)0x7F000;

            /// <summary>
            /// Folds dimension queries to constants when the argument's type fixes its size, and
            /// otherwise returns the node unchanged; example: an argument inferred as 3x4 turns
            /// numel(x) into 12 and size(x) into the constant vector [3,4].
            /// </summary>
            private static ExpressionTreeNode SimplifyDimensions(ExpressionTreeNode node)
            {
                if (node.IsFunction("numel", 1))
                {
                    int[] size;
                    QTypeInfo inputType = node.children[0].TypeInfo;

                    // A known typeLength takes precedence over the inferred matrix size; when
                    // neither is known, control falls through and the original numel node is kept.
                    if (inputType.typeLength.HasValue)
                        return ExpressionTreeNodeUtils.MakeConstant(inputType.typeLength.Value);

                    if ((size = inputType.InferMatrixSize()) != null)
                        return ExpressionTreeNodeUtils.MakeConstant(CoreUtils.Prod(size));
                }

                else if (node.IsFunction("size", 1))
                {
                    int[] size;

                    // Builds an integer vector type with one component per inferred dimension, and
                    // each component is a constant node mapped from the size array.
                    if ((size = node.children[0].TypeInfo.InferMatrixSize()) != null)
                        return ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(size.Length), CoreUtils.Map(size, ExpressionTreeNodeUtils.MakeConstant));
                }

                return node;
            }

            /// <summary>
            /// Attaches a simdprocessing kernel_transform attribute to the snippet: with an
            /// explicit width above 1 it also passes simd_width, and otherwise it enables the
            /// attribute only when all matrix variables share one scalar element type.
            /// </summary>
            protected virtual void GenerateSIMDProcessingAttribute(CodeBlock snippet)
            {
                if (this.simdWidth > 1)
                {
                    snippet.AppendCodeAttribute(autoKernelLineNumber, new CodeAttribute("kernel_transform", new CodeAttributeParameters
                    {
                        { "enable", ExpressionTreeNodeUtils.MakeConstant("simdprocessing") },
                        { "simd_width", ExpressionTreeNodeUtils.MakeConstant(this.simdWidth) }
                    }));
                }
                else
                {
                    // Folds the element types of the matrix variables. The seed (the mask) takes
                    // the first type's masked flags. Each later type keeps the accumulator only
                    // when its flags equal it and it is scalar; any mismatch yields 0. No matrix
                    // variables leaves the mask itself.
                    QTypeInfo.Flags elemTypeFlags = match.variables.Values.Where(Utils_II.IsMatrixType).Select((v) => new { v, elemType = v.GetElementType() }).
                        Select((a) => a.elemType).
                        Aggregate(PrimitiveTypeMask, (accum, _elemType) => accum == PrimitiveTypeMask || (accum == _elemType.flags && Utils_II.IsScalar(_elemType)) ? _elemType.flags & PrimitiveTypeMask : 0);
                    // Both sentinel results are excluded: 0 means mixed or non-scalar element
                    // types, and the unchanged mask means no matrix variable was found.
                    if (elemTypeFlags != 0 && elemTypeFlags != PrimitiveTypeMask)
                        snippet.AppendCodeAttribute(line_number, new CodeAttribute("kernel_transform", new CodeAttributeParameters
                        {
                            { "enable", ExpressionTreeNodeUtils.MakeConstant("simdprocessing") }
                        }));
                }
            }

            /// <summary>
            /// Returns true when any ancestor, not counting the node itself, is a two-argument
            /// reshape call; the walk ends at the root, whose parent is null.
            /// </summary>
            private static bool IsDimensionChange(ExpressionTreeNode node)
            {
                for (ExpressionTreeNode p = node.parent; p != null; p = p.parent)
                    if (p.IsFunction("reshape", 2))
                        return true;
                return false;
            }

            /// <summary>
            /// Same ancestor walk as IsDimensionChange, but looks for a two-argument repmat call.
            /// </summary>
            private static bool IsRepmat(ExpressionTreeNode node)
            {
                for (ExpressionTreeNode p = node.parent; p != null; p = p.parent)
                    if (p.IsFunction("repmat", 2))
                        return true;
                return false;
            }

            /// <summary>
            /// Rewrites a slice index node in place so that it maps a zero-based position to a
            /// source index, and appends the slice's length to dims only for the first slice seen
            /// (dimsSet guards this across calls); other operator kinds leave the node untouched.
            /// </summary>
            private static void ExpandSliceExpression(PostFixExpressionBuilder dims, ExpressionTreeNode index, PostFixExpressionBuilder posExpr, ref bool dimsSet)
            {
                PostFixExpressionBuilder expr;
                switch ((OperatorTypes)index.symbol.value)
                {
                    // Children are from and to, both inclusive; example: slice 2..5 maps pos 0 to
                    // index 2 and adds length 5+1-2 = 4 to dims.
                    case OperatorTypes.OP_SLICE:
                        expr = new PostFixExpressionBuilder();

                        // expr: (from + pos)
                        expr.val(index.children[0]);
                        // posExpr is the caller's builder, cast so that it is pushed as one
                        // finished subtree rather than as further postfix operations.
                        expr.val((ExpressionTreeNode)posExpr);
                        expr.op(OperatorTypes.OP_ADD, QTypeInfo.Int);

                        // add dimension expr (len)
                        if (!dimsSet)
                        {
                            dims.val(index.children[1]);
                            dims.constant(1);
                            dims.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                            dims.val(index.children[0]);
                            dims.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                            dimsSet = true;
                        }

                        index.CopyFrom(expr);
                        break;

                    // Children are from, stride and end; example: from=1, stride=3, end=10 maps
                    // pos 2 to 1+3*2 = 7, and the length is int((10-1)/3)+1 = 4, which covers 1,
                    // 4, 7 and 10.
                    case OperatorTypes.OP_DOTDOTDOT:
                        expr = new PostFixExpressionBuilder();
                        
                        // expr: (from + pos*stride)
                        expr.val(index.children[0]);
                        expr.val(index.children[1]);
                        expr.val((ExpressionTreeNode)posExpr);
                        // In postfix order stride and pos are multiplied first, then added to
                        // from, which gives from + stride*pos.
                        expr.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                        expr.op(OperatorTypes.OP_ADD, QTypeInfo.Int);

                        // add dimension expr -> floor($end-$from)/$stride)+1
                        if(!dimsSet)
                        {
                            dims.val(index.children[2]);
                            dims.val(index.children[0]);
                            dims.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                            dims.val(index.children[1]);
                            dims.op(OperatorTypes.OP_DIVIDE, QTypeInfo.Int);
                            dims.function("int", 1);
                            dims.constant(1);
                            dims.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                            dimsSet = true;
                        }

                        // Overwrites the original index node, so any caller holding a reference to
                        // it sees the rewritten expression.
                        index.CopyFrom(expr);
                        break;
                }
            }

            internal sealed partial class ExpressionExpander
            {
                /// <summary>
                /// Internal fields with no logic of their own; generator holds a reference to a
                /// GeneratorBase.
                /// </summary>
                internal ExpressionTreeNode dimsExpr;
                internal List<ExpressionTreeNode> dimensions;
                internal Dictionary<string, ExpressionTreeNode> mapping;
                internal int dimensionality;
                internal PostFixExpressionBuilder expr;
                internal GeneratorBase generator;
            }

            /// <summary>
            /// True when each of the first length filter arguments has a non-default type; with
            /// length 0 the All call is vacuously true.
            /// </summary>
            private static bool IsLeaf(AKGFilter filter, int length)
            {
                return Enumerable.Range(0, length).All(i => filter.GetArgType(i) != FilterArgTypes.Default);
            }

            /// <summary>
            /// Rewrites a node so that it is addressed through the element position pos, and then
            /// lets every filter on the path to the root adjust the array indexing and the running
            /// size expression argSize.
            /// </summary>
            private void FilterPosChain(AKGContext context, ExpressionTreeNode node, int dimensionality, ExpressionTreeNode argSize, QTypeInfo nodeType)
            {
                bool true_val = true;
                AKGFilter filter;
                bool anyChange = false;
                string funcName;
                bool found = false;

                // First pass: stops at once if the node or an ancestor sits in a filter argument
                // slot of non-default type, and records whether any node on the path is a function
                // with a registered filter.
                for (ExpressionTreeNode n = node; n != null; n = n.parent)
                {
                    if (GetFilterForNode(context, n.parent, out filter) && filter.GetArgType(Array.IndexOf(n.parent.children, n)) != FilterArgTypes.Default)
                        return;

                    if (n.IsFunction(out funcName) && filters.ContainsKey(funcName))
                        found = true;
                }
                // Without a filtered function anywhere up the chain, no rewriting is done.
                if (!found)
                    return;

                if (node.IsFunction(out funcName))
                {
                    // A filtered function whose arguments are all filter-typed is replaced by pos
                    // itself in one dimension, or by funcName(pos[0], ..., pos[ndims-1]). The
                    // filter then receives the pre-rewrite copy together with the rewritten node.
                    if (GetFilterForNode(context, node, out filter) && IsLeaf(filter, node.children.Length))
                    {
                        ExpressionTreeNode copiedNode = node.DeepCopy();
                        PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                        int ndims = node.TypeInfo.max_dims;
                        if (ndims == 1)
                            builder.variableRef("pos", QTypeInfo.Int);
                        else
                        {
                            for (int i = 0; i < ndims; i++)
                            {
                                builder.constant(i);
                                builder.arrayIndexer("pos", 1, QTypeInfo.Int);
                            }
                            builder.function(funcName, ndims, node.TypeInfo);
                        }
                        node.CopyFrom(builder);

                        if(filter.ProcessArrayIndexer(copiedNode, node, argSize, dimensionality))
                            anyChange |= true_val;

                        filter.ProcessDims(copiedNode, argSize);
                    }
                }
                else if (node.IsArrayIndexer() && node.children.Length == 1 && dimensionality > 1)
                {
                    PostFixExpressionBuilder builder = new PostFixExpressionBuilder();

                    // A single index into a one-dimensional type in a multi-dimensional kernel is
                    // turned into y[i[major_dim]]; major_dim is the highest dimension below 5
                    // along which the type is a numeric vector, and it stays 1 if there is none.
                    if (nodeType.max_dims == 1)
                    {
                        // y[i] -> y[i][1]
                        builder.val(node.children[0]);
                        int major_dim = 1;
                        for(int dim=0;dim<5;dim++)
                            if (Utils_II.IsNumericVectorAlongDim(nodeType, dim))
                                major_dim = dim;
                        builder.constant(major_dim);
                        builder.arrayIndexer(1, QTypeInfo.Int);
                        builder.arrayIndexer(node.GetVariableName(), 1, node.TypeInfo);
                        anyChange = true;
                    }
                    else
                    {
                        // For a multi-dimensional type, a single index i is spread into y[i[0],
                        // i[1], ..., i[max_dims-1]], one component per dimension.
                        for (int i = 0; i < nodeType.max_dims; i++)
                        {
                            builder.val(node.children[0]);
                            builder.constant(i);
                            builder.arrayIndexer(1, QTypeInfo.Int);
                        }

                        // make y[i][1], y[i][2], y[i][k]
                        builder.arrayIndexer(node.GetVariableName(), nodeType.max_dims, node.TypeInfo);
                        anyChange = true;
                    }

                    // Both branches above set anyChange, so in this branch the rewrite is always
                    // applied and the node is taken out of the form that UnconvertToRNF reverses.
                    if (anyChange)
                    {
                        node.CopyFrom(builder);
                        node.UnconvertToRNF();
                    }
                }

                // Second pass from the node upward: each filter receives its own copy of the
                // current size, and that transformed copy becomes argSize for the next filter
                // higher up, so the transformations stack in leaf-to-root order.
                for (ExpressionTreeNode n = node; n != null; n = n.parent)
                {
                    if (GetFilterForNode(context, n, out filter))
                    {
                        ExpressionTreeNode newDimsExpr = argSize.DeepCopy();
                        filter.ProcessDims(n, newDimsExpr);

                        if (filter.ProcessArrayIndexer(n, node, argSize, dimensionality))
                            anyChange |= true_val;

                        argSize = newDimsExpr;
                    }
                }
            }

            /// <summary>
            /// Builds an expression for an argument's size: numel for one-dimensional types, a size
            /// call over the constant slice from 0 with max_dims when no size data exists, or else
            /// a vector mixing known constants with per-dimension size calls.
            /// </summary>
            private static ExpressionTreeNode BuildSizeForArg(ExpressionTreeNode node)
            {
                int max_dims = node.TypeInfo.max_dims;
                PostFixExpressionBuilder builder = new PostFixExpressionBuilder();

                if (max_dims == 1)
                {
                    builder.val(node);
                    builder.function("numel", 1, QTypeInfo.Int);
                }
                else
                {
                    QTypeInfo nodeType = node.TypeInfo;
                    if (!nodeType.HasSizeData)
                    {
                        builder.val(node);
                        builder.constantSlice(0, max_dims);
                        builder.function("size", 2, TypeUtils.VectorType(max_dims, true));
                    }
                    else
                    {
                        // Example: a 3-D type whose sizes along dims 0 and 2 are inferred as 4 and
                        // 2 yields the vector [4, size(x,1), 2].
                        for (int i = 0; i < max_dims; i++)
                        {
                            int m;
                            if (!nodeType.TryInferMatrixSizeAlongDim(i, out m))
                            {
                                builder.val(node);
                                builder.constant(i);
                                builder.function("size", 2, QTypeInfo.Int);
                            }
                            else
                                builder.constant(m);
                        }
                        builder.vectorCtor(max_dims, TypeUtils.VectorType(max_dims, true));
                    }
                }

                return builder;
            }

            /// <summary>
            /// Applies every filter from the node up to the root to the size expression dims in
            /// place; the constant-index optimization runs only if at least one filter reported a
            /// change.
            /// </summary>
            private static void FilterDimsChain(AKGContext context, ExpressionTreeNode node, ExpressionTreeNode dims)
            {
                AKGFilter filter;
                bool change = false;
                for (; node != null; node = node.parent)
                {
                    if (GetFilterForNode(context, node, out filter))
                        change |= filter.ProcessDims(node, dims);
                }
                if (change)
                    CodeBlock.OptimizeConstantVectorIndices(dims, null);
            }

            /// <summary>
            /// Appends to a postfix builder one compatibility check for each dimension other than
            /// the reference, when both are size calls or vector expressions. count tracks the
            /// appended terms so they can be chained with and: three checks become a b and c and.
            /// </summary>
            protected void GenerateSizeAssertions(PostFixExpressionBuilder assertionBuilder, ref int count, ExpressionTreeNode[] dimensions, ExpressionTreeNode reference)
            {
                foreach (ExpressionTreeNode dim in dimensions.Where((n) => n != reference))
                {
                    if (!dim.IsFunction("size") && !dim.IsVectorExpr())
                        continue;
                    if (!reference.IsFunction("size") && !reference.IsVectorExpr())
                        continue;

                    if (isHostFunction) // perform this check only for host functions as we cannot update $ExecSpan inside kernels
                    {
                        // When both sides are one-argument size calls, the check is given the
                        // underlying arguments instead of the size expressions.
                        if (dim.IsFunction("size",1) && reference.IsFunction("size", 1))
                        {
                            assertionBuilder.val(dim.children[0]);
                            assertionBuilder.val(reference.children[0]);
                            assertionBuilder.function("$compatsize", 2);
                        }
                        else
                        {
                            assertionBuilder.val(dim);
                            assertionBuilder.val(reference);
                            assertionBuilder.function("$compatsizevec", 2);
                        }
                    }
                    else // make inner check only for repmatted dims
                    {
                        // Inside kernels the two sizes are compared with equals; when
                        // dimensionality is above 1 the result is collapsed to one value with min.
                        AddSize(assertionBuilder, dim);
                        AddSize(assertionBuilder, reference);
                        assertionBuilder.equals();

                        if (dimensionality > 1)
                            assertionBuilder.function("min", 1, QTypeInfo.Int);
                    }

                    if(count>0)
                        assertionBuilder.and();
                    count++;
                }
            }

            /// <summary>
            /// Pushes the size that is compared for dimNode: for size(x) this is numel(x) in one
            /// dimension, or a size call over the constant slice from 0 with dimensionality; any
            /// other node is pushed as it is.
            /// </summary>
            private void AddSize(PostFixExpressionBuilder assertionBuilder, ExpressionTreeNode dimNode)
            {
                if (dimNode.IsFunction("size", 1))
                {
                    assertionBuilder.val(dimNode.children[0]);
                    if (dimensionality == 1)
                        assertionBuilder.function("numel", 1);
                    else
                    {
                        assertionBuilder.constantSlice(0, dimensionality);
                        assertionBuilder.function("size", 2);
                    }
                }
                else
                    assertionBuilder.val(dimNode);
            }

            /// <summary>
            /// Uses the generator's own dimensions, with dimExpr as the reference that every other
            /// dimension is checked against.
            /// </summary>
            protected virtual void GenerateSizeAssertions(PostFixExpressionBuilder assertionBuilder, ref int count)
            {
                GenerateSizeAssertions(assertionBuilder, ref count, dimensions, dimExpr);
            }

            /// <summary>
            /// Appends assert(assertion, message) to the snippet, but only when checks are enabled
            /// and at least one check was built; the assertion tree is optimized in place first.
            /// </summary>
            protected virtual void PlaceSizeAssertion(CodeBlock snippet, ExpressionTreeNode assertion, int numAssertions)
            {
                if (!performChecks || numAssertions <= 0)
                    return;

                CodeBlock.OptimizeConstantVectorIndices(assertion, null);
                PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                builder.val(assertion);
                builder.constant("Input matrices have incompatible dimensions for this operation!");
                builder.function("assert", 2);
                snippet.AppendExpressionInstruction(autoKernelLineNumber, builder);
            }

            protected virtual void PlaceExpression(CodeBlock snippet, ExpressionTreeNode root)
            {
                // Sets the instruction's optimized expression to the same tree as its expression.
                InstructionNode insn = snippet.AppendExpressionInstruction(autoKernelLineNumber, root);
                insn.OptimizedExpr = insn.Expr;
            }

            /// <summary>
            /// Empty hook in the base generator; subclasses override it to emit the output matrix.
            /// </summary>
            protected virtual void GenerateOutputMatrix(CodeBlock snippet)
            {
                // do nothing
            }

            /// <summary>
            /// Registers a reduction that maps the matched pattern to a call of the generated
            /// function, emits the Reduction instruction unless reductions are disabled, and sets
            /// the function's exit jump to match.
            /// </summary>
            protected virtual void GenerateReduction(CodeBlock snippet, InstructionNodes.Function hostFuncDef)
            {
                ExpressionTreeNode reducedNode = (searchExpr ?? match).DeepCopy();
                // Clears the priority bits on the copied root before it is used as the reduced
                // pattern.
                reducedNode.flags = reducedNode.flags & (~ExpressionTreeNode.Flags.PriorityMask);

                PostFixExpressionBuilder funcCallBuilder = new PostFixExpressionBuilder();
                // Without inlining the call is hostFunc(v1..vN) in variable-key order; with
                // inlining the function name is wrapped in $inline, and a call over the same N
                // variables follows it.
                if (!autoInlining)
                {
                    foreach (string varName in match.variables.Keys)
                        funcCallBuilder.variableRef(varName);
                    funcCallBuilder.function(hostFuncDef.Name, match.variables.Count, match.TypeInfo);
                }
                else
                {
                    funcCallBuilder.variableRef(hostFuncDef.Name);
                    funcCallBuilder.function("$inline", 1);
                    foreach (string varName in match.variables.Keys)
                        funcCallBuilder.variableRef(varName);
                    funcCallBuilder.function(match.variables.Count, match.TypeInfo);
                }

                ExpressionTreeNode funcCallExpr = funcCallBuilder;
                {
                    // $.ftype('__device__')
                    PostFixExpressionBuilder ftypeExprBuilder = new PostFixExpressionBuilder();
                    // Host functions are tagged __host__ and every other function type __device__.
                    ftypeExprBuilder.constant((hostFuncDef.descriptor.functionType == FunctionTypes.HostFunction ? "__host__" : "__device__"));
                    ftypeExprBuilder.function("$ftype", 1);
                    ExpressionTreeNode ftypeExpr = ftypeExprBuilder;

                    // With no reduction mode the exit jump is the end of the snippet; otherwise it
                    // is the instruction just before the appended Reduction instruction, which is
                    // what ReadjustFunctionExitJump returns.
                    hostFuncDef.ExitJump = (this.generateReduction == GenerateReductionModes.None)
                        ? snippet.End
                        : ReadjustFunctionExitJump(snippet.AppendInstruction(new InstructionNodes.Reduction(line_number, reducedNode.DeepCopy(), funcCallExpr.DeepCopy(), ftypeExpr.DeepCopy(), reducedNode.flags)));

                    // Marks every node of the pattern as having output and as processed. The
                    // Reduction instruction received its copies above, before this marking, so
                    // only the pattern handed to DefineReduction carries these flags.
                    reducedNode.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, node =>
                    {
                        node.flags |= ExpressionTreeNode.Flags.AKG_HasOutput | ExpressionTreeNode.Flags.AKG_Processed;
                        return true;
                    });
                    ReductionDefinition redDef;
                    compiler.DefineReduction(line_number, null, reducedNode, funcCallExpr, ftypeExpr, compiler.LocalContext, out redDef);
                    // Replaces any overload information stored for this descriptor with one that
                    // lists only the new reduction.
                    if (addToGlobalContext)
                        compiler.overloadData[hostFuncDef.descriptor] = new Compiler.FunctionOverloadInformation(hostFuncDef, new ReductionDefinition[] { redDef });
                }
            }

            private InstructionNode ReadjustFunctionExitJump(InstructionNode node)
            {
                return node.Previous;
            }


            /// <summary>
            /// Wraps the expression in one counting loop per dimension, using index variables
            /// $k0..$k{n-1} and substituting pos with the vector of them. Loops are built from k =
            /// n-1 outward, so $k0 ends up as the outermost loop.
            /// </summary>
            protected virtual void GenerateForLoop(CodeBlock snippet, ExpressionTreeNode root)
            {
                string[] indexVarNames = Enumerable.Range(0, this.dimensionality).Select(index => String.Format("$k{0}", index)).ToArray();
                ExpressionTreeNode posExpr = ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(this.dimensionality, true), CoreUtils.Map<string, ExpressionTreeNode>(indexVarNames, (i) => ExpressionTreeNodeUtils.MakeVariableRef(i, QTypeInfo.Int)));
                CodeBlock tmpCode = new CodeBlock(true);

                // inform compiler that this loop can be auto-vectorized
                if (this.simdWidth > 1)
                {
                    tmpCode.AppendCodeAttribute(autoKernelLineNumber, new CodeAttribute("auto_vectorize", new CodeAttributeParameters()
                    {
                        { "simd_width", ExpressionTreeNodeUtils.MakeConstant(simdWidth) }
                    }));
                }

                PlaceExpression(tmpCode, root);
                tmpCode.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>() 
                {
                    { "pos", posExpr }
                }, false, true, false, false);
                
                // Restricts the range to all instructions but the last, so the loops wrap the
                // placed expression while that final instruction stays outside them.
                tmpCode.PushRange(tmpCode.Range.WithoutLast);
                for (int k = this.dimensionality-1; k >= 0; k--)
                {
                    // The bound for dimension k is the parallel-do dimension in the 1-D case,
                    // dimExpr[k] when dimExpr has that component, or 1 otherwise; example: a
                    // length-2 dimExpr with dimensionality 3 gives $k2 the bound 1.
                    var dimExpr = (this.dimensionality == 1)
                        ? GetParallelDoDimExpr().DeepCopy()
                        : (k >= this.dimExpr.TypeInfo.typeLength.Value)
                            ? ExpressionTreeNodeUtils.MakeConstant(1)
                            : ExpressionTreeNodeUtils.MakeArrayIndExpr(this.dimExpr.DeepCopy(), QTypeInfo.Int, new ExpressionTreeNode[] { ExpressionTreeNodeUtils.MakeConstant(k) });

                    int dim_size;
                    // A constant trip count of at most 4 gets an unroll attribute inserted at the
                    // block's first instruction before the block is wrapped in the next loop.
                    if (dimExpr.IsConstantInt(out dim_size) && dim_size <= 4)
                        tmpCode.InsertCodeAttribute(tmpCode.First, tmpCode.First.LineNumber, new CodeAttribute("unroll"));

                    // Each loop runs its index from 0 in steps of 1 up to bound-1.
                    tmpCode = CodeBlock.MakeFor(tmpCode, ExpressionTreeNodeUtils.MakeVariableRef(indexVarNames[k]), ExpressionTreeNodeUtils.MakeConstant(0), ExpressionTreeNodeUtils.MakeConstant(1), dimExpr.Subtract(ExpressionTreeNodeUtils.MakeConstant(1), QTypeInfo.Int), k, true);
                }

                tmpCode.PopRange();

                // insert sink node (like a NOP)
                InstructionNode sinkNode = tmpCode.AppendInstruction(InstructionNodes.CreateNop(this.autoKernelLineNumber));
                // Jumps that target the block's end are redirected to the sink, so loop exits land
                // on an instruction inside the block before it is appended to the snippet.
                foreach (var node in tmpCode.Range)
                    node.RedirectJumps(tmpCode.End, sinkNode);

                snippet.AppendBlock(tmpCode);
            }

            /// <summary>
            /// Compiles the generated function body, or runs only type inference on it, under a
            /// pushed context: the local context for reductions and the first global context
            /// otherwise.
            /// </summary>
            public virtual void Compile(bool typeInferenceOnly)
            {
                compiler.Contexts.SaveState();
                if (this.generateReduction != GenerateReductionModes.None)
                    compiler.Contexts.Push(compiler.LocalContext);
                else
                    compiler.Contexts.Push(compiler.GetFirstGlobalContext());
                try
                {
                    if (typeInferenceOnly)
                        compiler.TypeInferenceForBlock(this.hostFuncDef.Content, true, false);
                    else
                        compiler.PhaseII_CompileRange(this.hostFuncDef.Content, true);
                }
                catch (Exception ex)
                {
                    // Builds a message that names the matched expression, dumps the generated code
                    // (a failure while dumping is swallowed), and appends the original message. It
                    // then rethrows as a CompilerException that keeps the original line text when
                    // there is one.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("--- Error during automatic kernel generation for `{0}`", match.ToString(true, false, true));
                    sb.AppendLine();
                    try
                    {
                        sb.Append("[`");
                        sb.AppendLine(new CodeBlock(this.hostFuncDef.Content).ToString());
                        sb.AppendLine("']");
                    }
                    catch (Exception)
                    { }
                    sb.AppendLine();
                    sb.AppendLine(ex.Message);
                    CompilerException cex = ex as CompilerException;
                    throw new CompilerException(compiler.Program.module_name, this.line_number, sb.ToString(), cex != null ? cex.line_text : null);
                }
                finally
                {
                    // Runs on success and on failure, so the context pushed above never stays on
                    // the stack.
                    compiler.Contexts.RestoreState(false);
                }
            }
        }
    }
}
