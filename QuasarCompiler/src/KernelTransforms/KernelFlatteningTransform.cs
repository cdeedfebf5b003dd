/*
 * Rewrites a kernel of many dimensions into one with fewer dimensions. It merges a group of
 * position dimensions into a single linear index and rebuilds the original position inside the
 * kernel body. Transform reads the `kernel_flattening` attribute and the kernel's block arguments
 * through ReadFlatteningParams, then picks a mode; only the partial mode is carried out, by
 * PerformPartialFlattening. That method inserts a cloned, constant-folded copy of a cached
 * template that recomputes `f$pos` from the reduced `pos`. It also renames the position and block
 * variables, replaces the kernel arguments, rebuilds every `parallel_do` call through
 * AdjustWorkDimensions and FlattenSizeVector, and reshapes tiling attributes.
 * PerformAggressiveFlattening separately rewrites array accesses with constant offsets into single
 * linear indices.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.TypeSystem;
using Expr = Quasar.Compiler.Expressions.ExpressionTreeNode;

namespace Quasar.Compiler.KernelTransforms
{
    /// <summary>
    /// Kernel transform that lowers the dimensionality of a kernel, leaving a chosen subset of
    /// dimensions intact and merging the rest into one.
    /// </summary>
    [KernelTransformAttribute("Kernel flattening pass")]
    [Requires(typeof(OptimizationPassTransform)), Requires(typeof(StaticBlockSizeOptimizionTransform))]
    [Description(@"Flattens higher dimensional kernels to one dimensional kernels (whenever possible, i.e. when
          all operations are point-wise). This gives computational advantages when the kernels are
          univariate.")]
    internal sealed class KernelFlatteningTransform : KernelTransformBase
    {
        /// <summary>
        /// Name of the variable holding the data dimensions; it is referenced by the stride rewrite
        /// in PerformAggressiveFlattening.
        /// </summary>
        private const string DATADIMS_VAR = "$datadims";
        /// <summary>
        /// Template for the partial flattening prologue, parsed on first use and kept for all later
        /// calls; each use clones it so that the substitutions never alter the cached copy.
        /// </summary>
        private static CodeBlock partialFlatteningTemplate;

        /// <summary>
        /// How the pass decides what to merge: Automatic lets Transform choose, FullFlattening is
        /// set when a `dims` parameter yields no expression, and PartialFlattening keeps some
        /// dimensions unmerged.
        /// </summary>
        private enum FlatteningModes
        {
            Automatic,
            FullFlattening,
            PartialFlattening
        }

        private sealed class FlatteningParams
        {
            /// <summary>
            /// Zero is Automatic, which stays in effect when no valid `dims` parameter is given.
            /// </summary>
            public FlatteningModes flatteningMode = 0;
            /// <summary>
            /// Indices of the dimensions that remain unflattened, in increasing order; null means
            /// the default [0..numDims-2] chosen in PerformPartialFlattening.
            /// </summary>
            public int[] dims;
            /// <summary>
            /// Dimensionality of the kernel after flattening; equals the number of unflattened dims
            /// plus one slot for the merged group.
            /// </summary>
            public int numDims;
            /// <summary>
            /// Set when the kernel function declares a `blkpos` input argument, and likewise for
            /// the next three flags with `blkdim`, `blkidx` and `blkcnt`; each flag controls
            /// whether a reduced counterpart is emitted.
            /// </summary>
            public bool hasBlkPos;
            public bool hasBlkDim;
            public bool hasBlkIdx;
            public bool hasBlkCnt;
        }

        private bool autoPerformTiling = true;

        public KernelFlatteningTransform()
            : base()
        { }

        /// <summary>
        /// Builds one expression per dimension that reads the kernel position: a plain `pos`
        /// reference for a 1D kernel, otherwise `pos[0]`, `pos[1]`, and so on. These serve as the
        /// variables for polynomial matching in CheckIdentityOffsetAccessPattern.
        /// </summary>
        private static Expr[] GetPositionIndices(int dimensionality)
        {
            var result = new Expr[dimensionality];
            if (dimensionality == 1)
            {
                // if the positional variable is univariate, no indexing is required
                result[0] = ExpressionTreeNodeUtils.MakeVariableRef("pos", QTypeInfo.Int);
                return result;
            }
            for (int i = 0; i < dimensionality; ++i)
            {
                result[i] = ExpressionTreeNodeUtils.MakeArrayIndExpr(
                    "pos", QTypeInfo.Int,
                    ExpressionTreeNodeUtils.MakeConstant(i));
            }
            return result;
        }

        /// <summary>
        /// Matches an assignment of the form `pos = [c0*pos[0], pos[1], ...]`, where each component
        /// is either `pos[i]` (stride 1) or `pos[i]*constant` (that constant). For example, `pos =
        /// [pos[0]*2, pos[1]]` gives stride [2,1]. The vector length must equal the assignment's
        /// type length, and component i must index `pos` at exactly i. Any other shape returns
        /// false and leaves `stride` untouched.
        /// </summary>
        private static bool RecognizeStridedAccessSetup(Expr node, ref int[] stride)
        {
            if (node.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                node.children[0].IsVariableRefWithName("pos") &&
                node.children[1].IsVectorExpr() && node.children[1].children.Length == (node.TypeInfo.typeLength ?? 0))
            {
                var posExprs = node.children[1].children;
                string name; int val;
                var result = new int[posExprs.Length];
                for (int i = 0; i < posExprs.Length; ++i)
                {
                    if (posExprs[i].IsArrayIndexer(out name) &&
                        posExprs[i].children.Length == 1 && posExprs[i].children[0].IsConstantScalarWithValue(i) &&
                        name == "pos")
                    {
                        result[i] = 1;
                    }
                    else if (posExprs[i].symbol.IsOperator(OperatorTypes.OP_MULTIPLY) && posExprs[i].children.Length == 2 &&
                        posExprs[i].children[0].IsArrayIndexer(out name) &&
                        posExprs[i].children[0].children.Length == 1 && posExprs[i].children[0].children[0].IsConstantScalarWithValue(i) &&
                        posExprs[i].children[1].IsConstantInt(out val) &&
                        name == "pos")
                    {
                        result[i] = val;
                    }
                    else return false;
                }
                // The caller's array is only replaced after every component matched, so a partial
                // match never leaks out.
                stride = result;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Succeeds when each index expression i of the indexer is `pos[i] + k` for an integer
        /// constant k: its polynomial coefficient must be 1 on position i, 0 on every other
        /// position, and the offset must be a constant. For example, `a[pos[0]+1, pos[1]-2]` fills
        /// offsets with [1,-2]. On failure, entries already written to `offsets` are left as they
        /// are.
        /// </summary>
        private static bool CheckIdentityOffsetAccessPattern(Expr[] posInd, Expr arrayIndexer, int[] offsets)
        {
            for (int i = 0; i < posInd.Length; ++i)
            {
                var poly = SymMath.GetPolynomialCoefficients(arrayIndexer.children[i], posInd);
                for (int j = 0; j < posInd.Length; ++j)
                {
                    if (!poly.coeff[j].IsConstantScalarWithValue(j != i ? 0 : 1))
                        return false;
                }
                if (!poly.offset.IsConstantInt(out offsets[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Succeeds whenever at least one `parallel_do` statement was identified for the kernel,
        /// since PerformPartialFlattening must rewrite those calls; otherwise it logs the reason
        /// and refuses.
        /// </summary>
        private bool CanDoPartialFlattening(KernelTransformData ktd, int[] dims)
        {
            if (ktd.parallelDos.Length == 0)
            {
                ktd.log.Log("`parallel_do` statement could not be identified.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rewrites accesses in the kernel body into single linear indices. First, if a stride
        /// setup assignment is given, it is replaced by `pos = pos2ind($datadims.*stride,
        /// ind2pos($datadims,pos).*stride)`. Second, every array indexer whose indices are the
        /// position plus constant offsets is collapsed into a one-dimensional index relative to
        /// `pos`. The code block range is pushed for the kernel body and popped at the end.
        /// </summary>
        private void PerformAggressiveFlattening(KernelTransformData ktd, Expr strideSetup, Expr[] matrixVars)
        {
            var posInd = GetPositionIndices(ktd.dims);

            var offsets = new int[ktd.dims];
            int[] stride = null;

            ktd.codeBlock.PushRange(ktd.kernelBody);
            if (strideSetup != null)
            {
                // Fills `stride` from the setup expression; the vector is then used twice when
                // building the replacement assignment.
                RecognizeStridedAccessSetup(strideSetup, ref stride);
                foreach (var ins in ktd.codeBlock.Range)
                {
                    // Only the instruction holding this exact expression object is rewritten,
                    // found by reference rather than by structure.
                    if (object.ReferenceEquals(ins.Expr, strideSetup))
                    {
                        // pos[0..$n-1] = ind2pos($sz, pos[-2])*$stride;
                        var tinfo = TypeUtils.VectorType(ktd.dims, true);
                        var builder = new PostFixExpressionBuilder();
                        builder.variableRef("pos", QTypeInfo.Int);
                        builder.variableRef(DATADIMS_VAR, tinfo);
                        for (int i = 0; i < stride.Length; ++i) builder.constant(stride[i]);
                        builder.vectorCtor(stride.Length, tinfo);
                        builder.op(OperatorTypes.OP_PW_MULTIPLY, tinfo);
                        builder.variableRef(DATADIMS_VAR, tinfo);
                        builder.variableRef("pos", QTypeInfo.Int);
                        builder.function("ind2pos", 2, tinfo);
                        for (int i = 0; i < stride.Length; ++i) builder.constant(stride[i]);
                        builder.vectorCtor(stride.Length, tinfo);
                        builder.op(OperatorTypes.OP_PW_MULTIPLY, tinfo);
                        builder.function("pos2ind", 2, QTypeInfo.Int);
                        builder.op(OperatorTypes.OP_ASSIGN, QTypeInfo.Int);
                        // Overwrites the existing tree in place, so any instruction that refers to
                        // this node sees the new assignment.
                        ins.Expr.CopyFrom((Expr)builder);
                    }
                }
            }
            foreach (var node in ktd.codeBlock.EnumExpressions().Where(
                node => node.symbol.type == SymbolTypes.ArrayIndexer ||
                node.symbol.type == SymbolTypes.ArrayIndexer))
            {
                // Note: we assume that in every DataIndexation the position index and the indexer
                // are joint together by an indexer constructor
                if (node.symbol.type == SymbolTypes.ArrayIndexer)
                {
                    node.UnconvertToRNF();
                        // QType bindings will not be preserved, but the node should
                        // be used right away, so this shouldn't matter.
                }

                // Array indices that are not the position plus constants are left untouched.
                if (node.symbol.type == SymbolTypes.ArrayIndexer &&
                    CheckIdentityOffsetAccessPattern(posInd, node, offsets))
                {
                    // easy! only need to perform a flattening
                    PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                    // Built in Horner form: `pos + ((o0*r1 + o1)*r2 + ... + o[n-1])`, where r_k is
                    // the extent along dimension k. For a 2D access with offsets [1,-2] and a row
                    // extent of 10, this gives `pos + (1*10 - 2)`, which folds to `pos + 8`.
                    builder.variableRef("pos", QTypeInfo.Int);
                    // (x[0]+offsets[0])*sz[1]*sz[2]*...*sz[n-2] +
                    //   (x[1]+offsets[1])*sz[2]*...*sz[n-2] + ... + (x[n-1]+offsets[n-1])
                    for (int i = 0; i < ktd.dims; ++i)
                    {
                        builder.constant(offsets[i]);
                        if (i > 0) builder.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                        if (i < ktd.dims - 1)
                        {
                            // `First` throws InvalidOperationException if no entry in matrixVars
                            // refers to the indexed variable, so every indexed matrix must appear
                            // there.
                            var mvar = matrixVars.First(v => v.IsVariableRefWithName(node.GetVariableName()));
                            var rdim = mvar.TypeInfo;
                            int rdimsConst;
                            // Uses a compile-time extent when the type fixes it; otherwise it uses
                            // a companion variable named `<matrix>$rdim<k>`, which must then exist
                            // in scope.
                            if (rdim.TryInferMatrixSizeAlongDim(i + 1, out rdimsConst))
                            {
                                builder.constant(rdimsConst);
                            }
                            else
                            {
                                builder.variableRef(node.GetVariableName() + "$rdim" + (i + 1), QTypeInfo.Int);
                            }
                            builder.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                        }
                    }
                    // Adds the accumulated offset to `pos`, which was pushed first and so sits at
                    // the bottom of the postfix stack.
                    builder.op(OperatorTypes.OP_ADD, QTypeInfo.Int);

                    builder.arrayIndexer(node.GetVariableName(), 1, node.TypeInfo);
                    var expr = (Expr)builder;
                    // Folds constant products such as `1*10-2`, so that constant extents leave a
                    // single integer offset.
                    CodeBlock.PrecalculateConstants(expr);
                    node.CopyFrom(expr);
                }
            }
            ktd.codeBlock.PopRange();
        }

        /// <summary>
        /// Reduces the kernel from ktd.dims to params.numDims dimensions, merging every dimension
        /// not listed in unflattenedDims into one slot. It inserts code that rebuilds the full
        /// position `f$pos` (and block vectors) from the reduced arguments, swaps the kernel
        /// arguments, and rebuilds each `parallel_do` call. It also updates ktd.dims and the tiling
        /// and kernel_arg attributes.
        /// </summary>
        private static void PerformPartialFlattening(KernelTransformData ktd, int[] unflattenedDims, FlatteningParams @params)
        {
            var hasBlkPosVar = @params.hasBlkPos;
            var hasBlkDimVar = @params.hasBlkDim;
            var hasBlkCntVar = @params.hasBlkCnt;
            var hasBlkIdxVar = @params.hasBlkIdx;
            int nDims = @params.numDims;

            // Template branches by $m (count of unflattened dims), $n (first unflattened dim) and
            // $N (original dims). For example, N=5 with unflattened [0,1] takes the `$n==0`
            // branch: `f$pos = [pos[0], pos[1], ...ind2pos($sz,pos[2])]`.
            if (partialFlatteningTemplate == null)
            {
                partialFlatteningTemplate = new CodeBlock(@"{!kernel_partial_flattening dim=$N}
                      {!kfusion_pos pos=$Pos0}
                if $m==0
                    $Pos0 = ind2pos($sz,pos)
                elseif $n==0
                    $Pos0 = [...pos[0..$m-1], ...ind2pos($sz,pos[$m])]
                elseif $n+$m==$N
                    $Pos0 = [...ind2pos($sz,pos[0]), ...pos[1..$N-$m]]
                else
                    $Pos0i = ind2pos($sz,pos[0])
                    $Pos0 = [...$Pos0i[0..$n-1], ...pos[1..$m], ...$Pos0i[$n..$N-$m-1]]
                endif
                ");
            }

            // Default keeps the leading numDims-1 dimensions: with numDims 3 this is [0,1], which
            // is what Transform relies on in Automatic mode.
            unflattenedDims = unflattenedDims ?? Enumerable.Range(0, nDims - 1).ToArray();
            // The merged group is every original dimension not kept; its length is always ktd.dims
            // - numDims + 1, for example [2,3,4] for 5D to 3D.
            var flattenedDims = Enumerable.Range(0, ktd.dims).Except(unflattenedDims).ToArray();

            // Captured before any insertion, so inserted code goes ahead of the original first
            // statement of the body.
            var ins = ktd.kernelBody.First;
            try
            {
                // Balanced by the PopRange in the finally block, so the range is restored even if
                // a later step throws.
                ktd.codeBlock.PushRange(ktd.kernelBody);

                // rename $pos, $blkpos, $blkdim, ... to avoid name collisions
                ktd.codeBlock.SubstituteVariables(
                    new Dictionary<string, string>() { {"pos","f$pos"},{"blkpos","f$blkpos"},
                        {"blkdim","f$blkdim"},{"blkidx","f$blkidx"} });

                // Cloned so that substituting constants does not change the cached template.
                var subCode = (CodeBlock)partialFlatteningTemplate.Clone();
                // perform constant propagation...
                var tvs = new TruthValueSystem(new DefaultValidityChecker(), null, null);
                // With $n, $m and $N replaced by integers, the if/elseif conditions become
                // constant, and the following steps keep only the matching branch and fold the
                // slice bounds.
                subCode.SubstituteExpressions(
                    new Dictionary<string, Expr>() { {"$n",ExpressionTreeNodeUtils.MakeConstant(unflattenedDims[0])},
                        {"$m",ExpressionTreeNodeUtils.MakeConstant(unflattenedDims.Length)},
                        {"$N",ExpressionTreeNodeUtils.MakeConstant(ktd.dims)},
                        {"$Pos0",ExpressionTreeNodeUtils.MakeVariableRef(
                            "f$pos", TypeUtils.VectorType(ktd.dims,true))} },
                    true, true, false, false);
                subCode.SimplifyBranchConditions(tvs);
                subCode.EliminateDeadBranches(null);
                subCode.PrecalculateConstants();
                // Turns one-element index vectors left by folding, such as a single-element slice,
                // into plain scalar indices.
                EliminateSingletonVectorIndices(subCode);

                if (hasBlkPosVar || hasBlkDimVar)
                {
                    // Iteration 0 builds `f$blkpos`, iteration 1 builds `f$blkdim`, each only if
                    // the matching argument exists.
                    for (int iBlkDim = 0; iBlkDim < 2; ++iBlkDim)
                    {
                        if ((hasBlkPosVar && iBlkDim == 0) || (hasBlkDimVar && iBlkDim == 1))
                        {
                            // blkdim = [blkdim[0], 1];
                            var builderBlkDim = new PostFixExpressionBuilder();
                            var blkDimTp = TypeUtils.VectorType(ktd.dims, AccessModifiers.@const, true);
                            builderBlkDim.variableDecl(new[]{"f$blkpos", "f$blkdim"}[iBlkDim], blkDimTp);
                            int constIndex = -1;
                            // `free` walks the reduced vector; the first merged dimension consumes
                            // one slot, later merged ones consume none. For N=5 with unflattened
                            // [3,4], the result is `f$blkpos = [0,0,0,blkpos[1],blkpos[2]]` and
                            // `f$blkdim = [1,1,1,blkdim[1],blkdim[2]]`.
                            for (int dim = 0, free = 0; dim < ktd.dims; ++dim)
                            {
                                if (unflattenedDims.Contains(dim))
                                {
                                    builderBlkDim.constant(free++);
                                    builderBlkDim.arrayIndexer(new[]{"blkpos", "blkdim"}[iBlkDim], 1, QTypeInfo.Int);
                                }
                                else
                                {
                                    if (constIndex < 0) { constIndex = free++; }
                                    // Merged dimensions get block position 0 and block size 1.
                                    builderBlkDim.constant(iBlkDim == 0 ? 0 : 1);
                                }
                            }
                            builderBlkDim.vectorCtor(ktd.dims, blkDimTp);
                            builderBlkDim.assign(blkDimTp);
                            ktd.codeBlock.InsertExpressionInstruction(ins, default(LineNumberRange),
                                builderBlkDim);
                        }
                    }
                }
                // Merged dimensions take their index from `f$pos`, so this assignment is appended
                // to subCode, after `f$pos` has been computed.
                if (hasBlkIdxVar)
                {
                    // f$blkidx[i] = blkidx[j] or f$pos[i];
                    var indexBuilder = new PostFixExpressionBuilder();
                    indexBuilder.variableRef("f$blkidx", TypeUtils.VectorType(ktd.dims, true));
                    int constIndex = -1;
                    // Kept dimensions read `blkidx` at the next reduced slot, as in the block
                    // position loop above.
                    for (int iUnrold = 0, iFlat = 0; iUnrold < ktd.dims; ++iUnrold)
                    {
                        if (unflattenedDims.Contains(iUnrold))
                        {
                            indexBuilder.constant(iFlat++);
                            indexBuilder.arrayIndexer("blkidx", 1, QTypeInfo.Int);
                        }
                        else
                        {
                            if (constIndex < 0) { constIndex = iFlat++; }
                            indexBuilder.constant(iUnrold);
                            indexBuilder.arrayIndexer("f$pos", 1, QTypeInfo.Int);
                        }
                    }
                    indexBuilder.vectorCtor(ktd.dims, TypeUtils.VectorType(ktd.dims, true));
                    indexBuilder.assign(TypeUtils.VectorType(ktd.dims, true));
                    subCode.AppendExpressionInstruction(default(LineNumberRange), indexBuilder);
                }
                // Same construction as for `f$blkidx`, reading from `blkcnt` for kept dimensions.
                if (hasBlkCntVar)
                {
                    // f$blkcnt[i] = blkcnt[j] or f$pos[i];
                    var indexBuilder = new PostFixExpressionBuilder();
                    indexBuilder.variableRef("f$blkcnt", TypeUtils.VectorType(ktd.dims, true));
                    int constIndex = -1;
                    for (int iUnrold = 0, iFlat = 0; iUnrold < ktd.dims; ++iUnrold)
                    {
                        if (unflattenedDims.Contains(iUnrold))
                        {
                            indexBuilder.constant(iFlat++);
                            indexBuilder.arrayIndexer("blkcnt", 1, QTypeInfo.Int);
                        }
                        else
                        {
                            if (constIndex < 0) { constIndex = iFlat++; }
                            indexBuilder.constant(iUnrold);
                            indexBuilder.arrayIndexer("f$pos", 1, QTypeInfo.Int);
                        }
                    }
                    indexBuilder.vectorCtor(ktd.dims, TypeUtils.VectorType(ktd.dims, true));
                    indexBuilder.assign(TypeUtils.VectorType(ktd.dims, true));
                    subCode.AppendExpressionInstruction(default(LineNumberRange), indexBuilder);
                }

                // Finds every instruction that opens a grid group; the prologue must run at the
                // start of each group rather than once per kernel.
                var openGridGroupInstructions = ktd.codeBlock.EnumCodeAttributesByInstruction()
                    .Where(result => result.CodeAttribute.name == BEGIN_GRID_GROUP).ToArray();
                if (openGridGroupInstructions.Length == 0)
                {
                    // insert the code at the beginning of the kernel body
                    ktd.codeBlock.InsertBlock(ins, subCode);
                }
                else
                {
                    // NOTE: we assume that OpenGridGroupDo and CloseGroupDo always act on
                    // variables that are declared within the given block (so we do not have to
                    // worry about variable declarations etc.)
                    foreach (var openGridGroupInstruction in openGridGroupInstructions)
                    {
                        // The last group receives subCode itself and each earlier group a clone,
                        // so no expression tree is shared between two insertion points.
                        ktd.codeBlock.InsertBlock(openGridGroupInstruction.Ins.Next,
                            openGridGroupInstruction == Utils_II.Last(openGridGroupInstructions) ? subCode : (CodeBlock)subCode.Clone());
                        // after each grid group opening instruction, insert partial
                        // flattening code
                    }
                }
                // The inserted block vectors contain constants such as 0 and 1; propagating them
                // lets indexing with constant positions be simplified.
                if (hasBlkDimVar || hasBlkPosVar || hasBlkIdxVar)
                {
                    ktd.codeBlock.ConstantValuePropagation(ktd);
                    ktd.codeBlock.OptimizeConstantVectorIndices(ktd);
                    // CP might have replaced Mul(1,<expr>) to <expr>, so we check for possible
                    // singleton dimensions...
                    ktd.codeBlock.EliminateDeadBranches(null);
                }
                // ensure that all local variables are declared at the beginning of the
                // instruction range (so we can substitute variables without worry...)
                ktd.AddLocalVariable("$x", QTypeInfo.Int, LoopVariableClassification.Temp);
                ktd.AddLocalVariable("$i", QTypeInfo.Int, LoopVariableClassification.Temp);
                // Declares the reconstructed position and block vectors at full original length
                // ktd.dims.
                ktd.AddLocalVariable("f$pos", TypeUtils.VectorType(ktd.dims, true), LoopVariableClassification.Temp);
                if (hasBlkPosVar)
                    ktd.AddLocalVariable("f$blkpos", TypeUtils.VectorType(ktd.dims, true), LoopVariableClassification.Temp);
                if (hasBlkDimVar)
                    ktd.AddLocalVariable("f$blkdim", TypeUtils.VectorType(ktd.dims, true), LoopVariableClassification.Temp);
                if (hasBlkIdxVar)
                    ktd.AddLocalVariable("f$blkidx", TypeUtils.VectorType(ktd.dims, true), LoopVariableClassification.Temp);
                if (hasBlkCntVar)
                    ktd.AddLocalVariable("f$blkcnt", TypeUtils.VectorType(ktd.dims, true), LoopVariableClassification.Temp);

                // fix the parallel_do argument
                {
                    // fix the args
                    var extraArgs = new List<ArgumentDecl>{
                        new ArgumentDecl("$sz", TypeUtils.VectorType(ktd.dims - nDims + 1,AccessModifiers.@const,true)),
                        { new ArgumentDecl("pos", TypeUtils.VectorType(nDims, AccessModifiers.@const, true)) }
                    };
                    // `$sz` holds the extents of the merged group (ktd.dims - nDims + 1 entries,
                    // for example 3 when going from 5D to 3D). Reduced `pos` and block vectors
                    // have nDims entries.
                    if (hasBlkPosVar) extraArgs.Add(new ArgumentDecl("blkpos", TypeUtils.VectorType(nDims, AccessModifiers.@const, true)));
                    if (hasBlkDimVar) extraArgs.Add(new ArgumentDecl("blkdim", TypeUtils.VectorType(nDims, AccessModifiers.@const, true)));
                    if (hasBlkIdxVar) extraArgs.Add(new ArgumentDecl("blkidx", TypeUtils.VectorType(nDims, AccessModifiers.@const, true)));
                    if (hasBlkCntVar) extraArgs.Add(new ArgumentDecl("blkcnt", TypeUtils.VectorType(nDims, AccessModifiers.@const, true)));
                    // The old position and block arguments are dropped and the reduced versions
                    // are appended.
                    ktd.ModifyKernelFunctionArgs(
                        argDecl => argDecl.name != "pos" && argDecl.name != "blkdim" &&
                            argDecl.name != "blkpos" && argDecl.name != "blkidx" &&
                            argDecl.name != "blkcnt",
                        null, extraArgs);

                    // now we modify the parallel_do expressions...
                    for (int iParDo = 0; iParDo < ktd.NumParallelDoExpr; ++iParDo)
                    {
                        // Each call is rebuilt from scratch in postfix order: reduced work
                        // dimensions, copied middle arguments, indexing helper, work function.
                        var parallelDoExpr = ktd.GetParallelDoExpr(iParDo);
                        /*parallel_do(<dataDim>,[<blkdim>],[<blkidx>],
                            [<blkcnt>],<workFunction>,[<exceptionHandler>],[<idxHelper>])*/

                        // adjust dimensions ([0..n-2,[*]])
                        var builder = new PostFixExpressionBuilder();
                        // Pushes the reduced data dimensions, or a [data; block] matrix, and also
                        // records them in ktd.dataDimensions and ktd.blockDimensions.
                        AdjustWorkDimensions(ktd, builder, unflattenedDims, nDims, flattenedDims, parallelDoExpr);
                        var numArgs = 1;
                        // combine all the rest parallel arguments
                        for (int i = 1; i < parallelDoExpr.children.Length - 1; ++i)
                        {
                            // Copies the arguments between the first and the last unchanged.
                            builder.val(parallelDoExpr.children[i]);
                            ++numArgs;
                        }
                        // indexing helper
                        Expr dataDim, blkDim;
                        // The helper is the original data dimensions restricted to the merged
                        // group, with the same length as the `$sz` argument declared above. It is
                        // a slice when the merged dims are contiguous and increasing, and an
                        // explicit index vector otherwise.
                        ExtractDataDimBlkDimFromParallelDoExpr(parallelDoExpr, out dataDim, out blkDim);
                        builder.val(dataDim);
                        if (Utils_II.IsIncreasingSequence(flattenedDims))
                        {
                            builder.constant(flattenedDims.First()); builder.constant(flattenedDims.Last()); builder.op(
                                OperatorTypes.OP_SLICE, TypeUtils.VectorType(flattenedDims.Length, true));
                        }
                        else
                        {
                            foreach (var flatDim in flattenedDims) builder.constant(flatDim);
                            builder.vectorCtor(flattenedDims.Length, TypeUtils.VectorType(flattenedDims.Length, true));
                        }
                        builder.arrayIndexer(1, TypeUtils.VectorType(flattenedDims.Length, true));
                        ++numArgs;
                        // Work function
                        builder.val(parallelDoExpr.children.Last());
                        // The final child of the original call is treated as the work function and
                        // passed last.
                        ++numArgs;
                        // add function
                        builder.function((ktd.flags & KernelFlags.SerialOnly) != 0 ?
                            "serial_do" : "parallel_do",
                            numArgs, parallelDoExpr.TypeInfo);

                        // The builder converts to a tree; the original call expression is not
                        // modified.
                        parallelDoExpr = builder;
                        CodeBlock.OptimizeConstantVectorIndices(parallelDoExpr, ktd);
                        CodeBlock.PrecalculateConstants(parallelDoExpr);
                        ktd.SetParallelDoExpr(iParDo, parallelDoExpr);
                            // we have to do this, since SetParallelDoExpr expects the passed expresssion
                            // to be in NRF (not RNF!), the conversion to RNF is done during the
                            // conversion of the builder to a tree
                    }

                    // fix the attributes
                    var origDims = ktd.dims;
                    // The new dimensionality is set only after every `parallel_do` has been
                    // rebuilt; the attribute rewrite below still uses origDims.
                    ktd.dims = nDims;

                    ktd.codeBlock.PushRange(ktd.kernelBody);
                    // Attributes left unchanged return None. The tiling ones are reshaped from
                    // origDims to nDims entries by merging the trailing entries.
                    ktd.codeBlock.FilterCodeAttributes(attr =>
                    {
                        if (attr.name == "kernel_tiling")
                        {
                            var dims = (Expr)attr.@params["dims"];
                            if (dims.IsVectorExpr())
                            {
                                attr.@params["dims"] = PartiallyFlattenDimensionsVector(dims, origDims, nDims);
                                CodeBlock.PrecalculateConstants(dims);
                                return CodeAttributeAction.Update;
                            }
                        }
                        else if (attr.name == "kernel_tiling_datadims")
                        {
                            var dims = (Expr)attr.@params["dims"];
                            if (dims != null)
                            {
                                attr.@params["dims"] = PartiallyFlattenDimensionsVector(dims, origDims, nDims);
                                return CodeAttributeAction.Update;
                            }
                        }
                        else if (attr.name == "kernel_arg")
                        {
                            // A `kernel_arg` with local window access is switched to random access
                            // and rewritten.
                            if (ProcessKernelArg(attr))
                            {
                                return CodeAttributeAction.Update;
                            }
                        }
                        return CodeAttributeAction.None;
                    }, false);
                    ktd.codeBlock.PopRange();
                    // data_args will be handled by PTX++
                }
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }
        }

        /// <summary>
        /// A `parallel_do` first argument that is a two-row matrix holds data dimensions and block
        /// dimensions; anything else is taken as data dimensions only, with no block dimensions.
        /// </summary>
        private static void ExtractDataDimBlkDimFromParallelDoExpr(
            Expr parallelDoExpr, out Expr dataDim, out Expr blkdim)
        {
            var dataDimExpr = parallelDoExpr.children.First();
            if (dataDimExpr.TypeInfo.max_dims == 2)
            {
                dataDim = dataDimExpr.children[0];
                blkdim = dataDimExpr.children[1];
            }
            else
            {
                dataDim = dataDimExpr;
                blkdim = null;
            }
        }

        /// <summary>
        /// Builds the reduced size vector: the kept extents in order, plus one entry holding the
        /// product of the merged extents. The product goes first when dimension 0 is merged and
        /// last when it is kept. For sizes s of length 5: unflattened [0,1] gives `[s[0], s[1],
        /// prod(s[2..4])]`, and [3,4] gives `[prod(s[0..2]), s[3], s[4]]`.
        /// </summary>
        private static Expr FlattenSizeVector(Expr sizeExpr, int[] unflattenedDims, int nDims, int[] flattenedDims)
        {
            var builder = new PostFixExpressionBuilder();
            // The loop pushes every index from the first to the last kept dimension.
            if (unflattenedDims[0] == 0)
            {
                // the unflattened dimensions contain the highest dimension, so they
                // come before the flattened dimensions...
                for (int i = unflattenedDims.First(); i <= unflattenedDims.Last(); ++i)
                {
                    builder.val(sizeExpr);
                    builder.constant(i);
                    builder.arrayIndexer(1);
                }
            }
            builder.val(sizeExpr);
            if (Utils_II.IsIncreasingSequence(flattenedDims))
            {
                builder.constant(flattenedDims.First()); builder.constant(flattenedDims.Last());
                builder.op(OperatorTypes.OP_SLICE, TypeUtils.VectorType(flattenedDims.Length, true));
            }
            else
            {
                foreach (var i in flattenedDims)
                    builder.constant(i);
                builder.vectorCtor(flattenedDims.Length, TypeUtils.VectorType(flattenedDims.Length, true));
            }
            builder.arrayIndexer(1, TypeUtils.VectorType(flattenedDims.Length, true));
            builder.function("prod", 1);
            // When dimension 0 is merged, the product was pushed first, so the kept extents follow
            // it.
            if (unflattenedDims[0] > 0)
            {
                // the unflattened dimensions do not contain the highest dimension, create
                // a vector with the flattened highest dimension as the first element
                for (int i = unflattenedDims.First(); i <= unflattenedDims.Last(); ++i)
                {
                    builder.val(sizeExpr);
                    builder.constant(i);
                    builder.arrayIndexer(1);
                }
            }
            // Constant folding afterwards turns fully constant sizes into plain integers, for
            // example [4,8,2,2,2] with [0,1] into [4,8,8].
            builder.vectorCtor(nDims, TypeUtils.VectorType(nDims, true));

            var result = (Expr)builder;
            CodeBlock.OptimizeConstantVectorIndices(result, null);
            CodeBlock.PrecalculateConstants(result);
            return result;
        }

        /// <summary>
        /// Replaces the data dimensions, and the block dimensions if present, with their reduced
        /// size vectors. The results are pushed onto the caller's builder as the first
        /// `parallel_do` argument.
        /// </summary>
        private static void AdjustWorkDimensions(KernelTransformData ktd, PostFixExpressionBuilder builder,
            int[] unflattenedDims, int nDims, int[] flattenedDims, Expr parallelDoExpr)
        {
            Expr dataDim, blkdim;
            ExtractDataDimBlkDimFromParallelDoExpr(parallelDoExpr, out dataDim, out blkdim);

            var flattenedDataDimVec = FlattenSizeVector(dataDim, unflattenedDims, nDims, flattenedDims);
            builder.val(flattenedDataDimVec);
            // Kept in the transform data so that later steps see the reduced dimensions rather
            // than the originals.
            ktd.dataDimensions[0] = flattenedDataDimVec;
            if (blkdim != null)
            {
                var flattenedBlkDimVec = FlattenSizeVector(blkdim, unflattenedDims, nDims, flattenedDims);
                builder.val(flattenedBlkDimVec);
                ktd.blockDimensions[0] = flattenedBlkDimVec;
                // Packs the reduced data and block vectors back into a two-row matrix, matching
                // the shape ExtractDataDimBlkDimFromParallelDoExpr expects.
                builder.vectorCtor(2, QTypeInfo.Mat);
            }
        }

        /// <summary>
        /// Replaces each single-element vector used as an array index by its only element, so
        /// `x[[k]]` becomes `x[k]`. Returns whether any replacement was made.
        /// </summary>
        private static bool EliminateSingletonVectorIndices(CodeBlock cb)
        {
            bool success = false;
            foreach (var expr in cb.EnumExpressions())
            {
                expr.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, node => {
                        if (node.IsVectorExpr() && node.children.Length == 1 && node.parent != null &&
                            node.parent.IsArrayIndexer())
                        {
                            success = true;
                            node.CopyFrom(node.children[0]);
                            return false;
                        }
                        return true;
                    });
            }
            return success;
        }

		/// <summary>
		/// Returns true only when it switched a `localwindow` access to `randomaccess`, so the
		/// caller writes the attribute back; other access kinds are left alone.
		/// </summary>
		private static bool ProcessKernelArg(CodeAttribute attr)
		{
			if (attr.@params["@access"] == "localwindow")
			{
				attr.@params["@access"] = ExpressionTreeNodeUtils.MakeConstant("randomaccess");
				return true;
			}
			return false;
		}

        /// <summary>
        /// Reduces a dimensions vector from dimsFrom to dimsTo entries by keeping the first
        /// dimsTo-1 entries and multiplying all remaining ones into the last. For example,
        /// [8,8,4,2,2] to 3 gives [8,8,16].
        /// </summary>
        private static Expr PartiallyFlattenDimensionsVector(Expr node, int dimsFrom, int dimsTo)
        {
            var builder = new PostFixExpressionBuilder();
            // A literal vector is reshaped by taking its children directly.
            if (node.IsVectorExpr())
            {
                for (int i = 0; i < dimsTo - 1; ++i)
                {
                    builder.val(node.children[i]);
                }
                builder.val(ExpressionTreeNodeUtils.Multiply(
                    node.children.Skip(dimsTo - 1), QTypeInfo.Int));
                builder.vectorCtor(dimsTo, TypeUtils.VectorType(dimsTo, true));
            }
            else
            {
                // For any other expression, each entry is read by index: `[d[0], ..., d[dimsTo-2],
                // d[dimsTo-1]*...*d[dimsFrom-1]]`.
                for (int i = 0; i < dimsTo - 1; ++i)
                {
                    builder.val(node);
                    builder.constant(i);
                    builder.arrayIndexer(1, QTypeInfo.Int);
                }
                for (int i = dimsTo - 1; i < dimsFrom; ++i)
                {
                    builder.val(node);
                    builder.constant(i);
                    builder.arrayIndexer(1, QTypeInfo.Int);
                    // The first trailing entry is only pushed; each further one is multiplied into
                    // it.
                    if (i >= dimsTo)
                    {
                        builder.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                    }
                }
                builder.vectorCtor(dimsTo, TypeUtils.VectorType(dimsTo, true));
            }
            return builder;
        }

        /// <summary>
        /// Computes the one-dimensional type of a matrix type. Its length is the product of the
        /// fixed sizes, so a 4x4 type gets type length 16. When the sizes are not fixed, both
        /// products are null and no type length is set.
        /// </summary>
        public static QTypeInfo GetFlattenedType(QTypeInfo typeInfo)
        {
            var typelength = typeInfo.fixedMatrixSize == null ? null :
                 (int?)CoreUtils.Prod(typeInfo.fixedMatrixSize);
            var newType = typeInfo.GetWidenedType(QTypeInfo.WideningModes.Full).Copy();
            newType.max_dims = 1;
            // Up to 64 elements, the length becomes the type length; a larger product (for example
            // 256 for 16x16) is instead kept as a constrained dimension.
            newType.typeLength = typelength > 64 ? null : typelength;
            newType.fixedMatrixSize = null;
            if (typelength > 64)
            {
                newType = new ConstrainedMatrixTypeInfo(
                    newType, null, new[]{new ExpressionTreeNode(new Symbol(typelength.Value))});
            }
            var cmatrix = typeInfo as ConstrainedMatrixTypeInfo;
            // For a constrained matrix, the single dimension is the folded product of its
            // dimension expressions. If any of them is `:`, the dimension is left null.
            if (cmatrix != null && cmatrix.dimsExpr != null)
            {
                Expr[] dim = null;
                if (cmatrix.dimsExpr.All(d => !d.IsVariableRefWithName(":")))
                {
                    dim = new[]{ExpressionTreeNodeUtils.Multiply(cmatrix.dimsExpr, QTypeInfo.Int)};
                    CodeBlock.PrecalculateConstants(dim[0]);
                }
                newType = new ConstrainedMatrixTypeInfo(newType, null, dim);
            }
            return newType;
        }

        /// <summary>
        /// Entry point: reads the kernel_flattening attribute and the flattening parameters,
        /// rejects kernels with negative constant data dimensions, and settles the mode. It
        /// flattens only in partial mode with a `parallel_do` present. Returns true when the kernel
        /// was changed.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            var dims = ktd.dims;
            bool disable;
            CodeAttributeParameters attrParams;
            ReadTransformParameters(
                ktd, "kernel_flattening", true, out disable, out attrParams);
            // When the flag read from the attribute is false, the pass logs and stops without
            // touching the kernel.
            if (!disable)
            {
                ktd.log.Log("Kernel flattening transform disabled using code attribute.");
                return false;
            }

            int denominator;
            var flatteningParams = ReadFlatteningParams(ktd, attrParams);
            var dpad = ktd.dataDimensions;
            // Only constant components of literal dimension vectors can trigger this check;
            // symbolic extents pass.
            if (dpad.Where(d => d.IsVectorExpr()).SelectMany(d => d.children).Any(
                d => d.IsConstantInt(out denominator) && denominator < 0))
            {
                ktd.log.Log("Kernel flattening transform disabled due to a negative dimension!");
                return false;
            }
            // Without an explicit choice, kernels above 3D are reduced to 3D, keeping dimensions
            // [0,1] by the default in PerformPartialFlattening. Kernels of 3D or less stay
            // unchanged.
            if (flatteningParams.flatteningMode == FlatteningModes.Automatic && ktd.dims > 3)
            {
                flatteningParams.flatteningMode = FlatteningModes.PartialFlattening;
                flatteningParams.numDims = 3;
            }
            // Modes other than partial, including FullFlattening, reach the final return false and
            // leave the kernel unchanged.
            if (flatteningParams.flatteningMode == FlatteningModes.PartialFlattening && CanDoPartialFlattening(ktd, flatteningParams.dims))
            {
                PerformPartialFlattening(ktd, flatteningParams.dims, flatteningParams);
                ktd.log.Log("Successfully converted {0}D loop to {1}D loop (loop flattening).",
                    dims, ktd.dims);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Interprets the optional `dims` parameter and detects which block arguments the kernel
        /// function takes.
        /// </summary>
        private static FlatteningParams ReadFlatteningParams(KernelTransformData ktd, CodeAttributeParameters attrParams)
        {
            FlatteningParams flatteningParams = new FlatteningParams();

            var paramDims = attrParams?["dims"];
            // A `dims` entry that is present but yields no expression selects FullFlattening.
            if (paramDims != (string)null)
            {
                var paramExpr = (Expr)paramDims;
                if (paramExpr == null)
                {
                    flatteningParams.flatteningMode = FlatteningModes.FullFlattening;
                }
                else
                {
                    int dimensionality;
                    // An integer d in [2, ktd.dims) keeps the leading d-1 dimensions. For example,
                    // d=3 on a 5D kernel gives numDims 3 with kept dims [0,1].
                    if (paramExpr.IsConstantInt(out dimensionality) &&
                        dimensionality >= 2 && dimensionality < ktd.dims)
                    {
                        flatteningParams.flatteningMode = FlatteningModes.PartialFlattening;
                        flatteningParams.numDims = dimensionality;
                        flatteningParams.dims = Enumerable.Range(0, dimensionality - 1).ToArray();
                    }
                    else if (paramExpr.IsConstantVector() && paramExpr.children.Length >= 0 &&
                        paramExpr.children.Length + 1 < ktd.dims &&
                        paramExpr.children.All(c => c.GetConstantIntValue() >= 0 && c.GetConstantIntValue() < ktd.dims) &&
                        Utils_II.IsIncreasingSequence(CoreUtils.Map(paramExpr.children, c => c.GetConstantIntValue())))
                    {
                        // Reached for a constant vector of increasing, in-range dimension indices
                        // with fewer than ktd.dims-1 entries. For example, [1,2] on a 5D kernel
                        // keeps dims 1 and 2 and gives numDims 3.
                        flatteningParams.flatteningMode = FlatteningModes.PartialFlattening;
                        flatteningParams.dims = CoreUtils.Map(paramExpr.children, c => c.GetConstantIntValue());
                        flatteningParams.numDims = flatteningParams.dims.Length+1;
                    }
                    else
                    {
                        // Invalid input only logs; the mode stays Automatic, so Transform may
                        // still choose partial flattening.
                        ktd.log.Log("Invalid dimensions specified");
                    }
                }
            }
            // The block flags follow the declared input arguments of the kernel function.
            foreach (var argDecl in ktd.function.descriptor.inArgs)
            {
                if (argDecl.name == "blkpos") flatteningParams.hasBlkPos = true;
                if (argDecl.name == "blkdim") flatteningParams.hasBlkDim = true;
                if (argDecl.name == "blkidx") flatteningParams.hasBlkIdx = true;
                if (argDecl.name == "blkcnt") flatteningParams.hasBlkCnt = true;
            }
            return flatteningParams;
        }
    }
}
