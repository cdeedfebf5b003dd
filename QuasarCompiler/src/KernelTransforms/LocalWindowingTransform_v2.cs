/*
 * Rewrites a kernel so that matrix arguments read through local windows are first copied into
 * per-block shared/local matrices, and each later indexed read goes to that copy through a
 * per-argument offset. Transform runs IsEligable to narrow the argument set, then decides whether
 * to go ahead: either the transform is enabled explicitly, or a tuning parameter allows it. It
 * inserts a const blocking vector at the top of the kernel body and a copy-and-offset preamble
 * before each grid block. It then rebuilds each grid block with a recomputed position variable
 * and, where a blocking factor is above 1, nested loops over the extra work items.
 * GenerateSharedMemAccessors and AddOffset redirect the reads, parallel_do sizes are divided by
 * the blocking factors, and type inference and post-processing transforms run last. Every
 * PushRange on the shared code block is paired with a PopRange in a finally, so the range stack
 * stays balanced on early returns and exceptions.
 */
using System;
using System.Text;
using Quasar.Compiler;
using static Quasar.Compiler.Utils;
using Quasar.TypeSystem;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;

using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.FunctionTransforms;
using static Quasar.Compiler.FunctionTransforms.ParameterTuning;
using Quasar.Compiler.KernelTransforms.CodeAttributes;

using static Quasar.Computations.CoreUtils;

using FunctionType = Quasar.TypeSystem.FunctionTypes;
using QExpr = Quasar.Compiler.Expressions.ExpressionTreeNode;

namespace Quasar.Compiler.KernelTransforms
{
    [KernelTransform("Local window optimization pass")]
    [Requires(typeof(KernelDataAccessScout))]
    [System.ComponentModel.Description(@"The local windowing transform provides a performance optimization for functions
       that access matrix variables using local windows (such as filters, mathematical
       morphology operations). For GPU targets, the matrix variables will be cached in
       shared memory.")]
    public class LocalWindowingTransform_v2 : KernelTransformBase
    {
        /// <summary>
        /// Rewrite rules registered in the constructor; applied to each argument's windowSize
        /// before its constants are folded.
        /// </summary>
        readonly ExpressionOptimizer opt = new ExpressionOptimizer();

        /// <summary>
        /// Name of the const vector declared at the start of the kernel body; index expressions
        /// read its components through Indexer.
        /// </summary>
        private const string BLOCKING_NAME = "blocking";
        /// <summary>
        /// Prefix of each argument's shared/local copy; GenerateSharedMemAccessors renames every
        /// indexed read of an argument to this prefix plus its name.
        /// </summary>
        private const string SHARED_PREFIX = "sh$";
        /// <summary>
        /// Prefix of each argument's offset vector, which maps a global index to the matching index
        /// in the shared copy.
        /// </summary>
        private const string BLKOFFSET_PREFIX = "blkof$";

        public LocalWindowingTransform_v2()
        {
            // pentru a evita raporturi de forma a = [a_y, a_x]-[b_y, b_x]
            opt.Add("[a,b]-[c,d]", "a,b,c,d", ExpressionTreeNode.Flags.None, opt.ReplaceBy("[a-c,b-d]"), false);
            // The same per-component split for sums, and for 3- and 4-element vectors, e.g.
            // [y,x]+[1,-1] becomes [y+1,x-1]; vector literals of other lengths are left untouched.
            opt.Add("[a,b]+[c,d]", "a,b,c,d", ExpressionTreeNode.Flags.None, opt.ReplaceBy("[a+c,b+d]"), false);
            opt.Add("[a,b,c]-[d,e,f]", "a,b,c,d,e,f", ExpressionTreeNode.Flags.None, opt.ReplaceBy("[a-d,b-e,c-f]"), false);
            opt.Add("[a,b,c]+[d,e,f]", "a,b,c,d,e,f", ExpressionTreeNode.Flags.None, opt.ReplaceBy("[a+d,b+e,c+f]"), false);
            opt.Add("[a,b,c,d]-[e,f,g,h]", "a,b,c,d,e,f,g,h", ExpressionTreeNode.Flags.None, opt.ReplaceBy("[a-e,b-f,c-g,d-h]"), false);
            opt.Add("[a,b,c,d]+[e,f,g,h]", "a,b,c,d,e,f,g,h", ExpressionTreeNode.Flags.None, opt.ReplaceBy("[a+e,b+f,c+g,d+h]"), false);
        }


        /// <summary>
        /// Narrows args in place and reports whether the transform can run. Arguments whose
        /// dimensionality is above the kernel's are dropped, counting one less when a vector slice
        /// is taken (a 3-D argument with a slice counts as 2-D). If a "vars" vector is given, only
        /// arguments named in it are kept. Device functions, an empty result, and kernels of more
        /// than three dimensions whose window spans more than two, or non-adjacent, dimensions are
        /// rejected with a log message.
        /// </summary>
        bool IsEligable(KernelTransformData ktd, ref KernelArgCodeAttribute[] args, CodeAttributeParameters transformParams, out bool[] isWindowDimSingleton)
        {
            // Stays null unless the kernel has more than three dimensions, so callers may index it
            // only in that case.
            isWindowDimSingleton = null;

            if (ktd.function.descriptor.functionType == FunctionType.DeviceFunction)
            {
                ktd.log.Log("The local windowing transform cannot be applied to device functions!");
                return false;
            }

            // Check if dimensionality is higher than kernel function dimensionality
            var argsWithLargerDim = args.Where(
                arg => arg.typeInfo.max_dims + (arg.vectorSlice != null ? -1 : 0) > ktd.dims);

            if (argsWithLargerDim.Any())
            {
                ktd.log.Log(
                    "Local windowing could not be applied to the parameters `{0}` because the dimensionality of these parameters is higher than the dimensionality of the kernel function",
                    string.Join("`, `", argsWithLargerDim.Select(arg => arg.name)));

                // Dropping these arguments only narrows the set; the transform is rejected only if
                // nothing is left.
                args = args.Except(argsWithLargerDim).ToArray();
            }

            if (transformParams != null)
            {
                // "vars" attribute was specified
                QExpr varsExpr;
                // A "vars" value that is not a vector expression does no filtering; names in it
                // that match no argument are ignored.
                if ((varsExpr = (QExpr)transformParams["vars"]) != null
                    && varsExpr.IsVectorExpr())
                {
                    args = args.Where(
                        arg => varsExpr.children.Any(c => c.IsVariableRefWithName(arg.name))
                    ).ToArray();
                }
            }

            // if the "vars" attribute was set then maybe nothing was selected
            if (args.Length == 0)
            {
                ktd.log.Log(
                    "No function parameters were identified for local windowing. You may consider manually inserting {!kernel_arg} attributes.");
                return false;
            }

            // Example: in a 5-D kernel with windows spanning dims 1 and 2 the flags are
            // [T,F,F,T,T], so the count is 2, first 1, last 2, and 1+2-1 equals 2, which passes.
            // Dims 1 and 3 give last 3, which does not match, so that case is rejected. With no
            // non-singleton dimension both searches return -1 and -1+0-1 is not -1, so that case
            // is rejected here too.
            if (ktd.dims > 3)
            {
                isWindowDimSingleton = new bool[ktd.dims];
                for (int i = 0; i < isWindowDimSingleton.Length; ++i)
                {
                    // A dimension counts as singleton only when every remaining argument is
                    // singleton in it.
                    isWindowDimSingleton[i] = args.Aggregate(true, (a, arg) => a & arg.IsSingletonDimension(i));
                }

                int nonsingleton_dims = isWindowDimSingleton.Count(Utils_II.IsFalse);
                if (nonsingleton_dims > 2)
                {
                    ktd.log.Log("Local windowing operation is not supported due to the window having too many ({0}) non-singleton dimensions.", nonsingleton_dims);
                    return false;
                }

                int first_win_dim = Array.FindIndex(isWindowDimSingleton, Utils_II.IsFalse);
                int last_win_dim = Array.FindLastIndex(isWindowDimSingleton, Utils_II.IsFalse);

                if (first_win_dim + nonsingleton_dims - 1 != last_win_dim)
                {
                    ktd.log.Log("Local windowing operation is not supported because the non-singleton window dimensions are not consecutive.", nonsingleton_dims);
                    return false;
                }
            }


            return true;
        }

        /// <summary>
        /// Returns true only once the kernel has been rewritten. Each rejection path writes a
        /// reason to ktd.log and returns false.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            bool enableTransform;
            CodeAttributeParameters transformParams;
            LineNumberRange lineNumber;
            // Keeps only the arguments whose access type is Localwindow; transformParams is null
            // when no attribute parameters were given.
            var args = ReadTransformParameters(ktd, "localwindow", false,
                                               out enableTransform, out transformParams, out lineNumber).Where(
                                                    arg => arg.accessType == KernelArgAccessTypes.Localwindow
                ).ToArray();

            bool[] isWindowDimSingleton;

            // perform the checks
            if (!IsEligable(ktd, ref args, transformParams, out isWindowDimSingleton))
                return false;

            // Without an explicit enable, the transform goes ahead only when tuning suggestions
            // are on, at least one window is not degenerate, and the tuning step does not turn it
            // off.
            if (enableTransform == false)
            {
                ktd.log.Log("This transform requires the attribute {!kernel_transform enable=\"localwindow\"} to be set.");

                var sb = new StringBuilder();
                Array.ForEach(args,
                              (arg) =>
                              {
                                  CodeBlock.PrecalculateConstants(arg.windowMin);
                                  CodeBlock.PrecalculateConstants(arg.windowMax);
                                  sb.AppendFormat("{0} : [{1} - {2}]\n", arg.name, arg.windowMin.ToString(), arg.windowMax.ToString());
                              });

                bool applyTransform = false;
                if (ktd.compiler.Settings.EnableTuningSuggestions)
                {
                    // if the windows are not all degenerate, then we have a stencil operation + local memory caching could produce a speedup
                    if (!args.All(arg => arg.windowMin.Equals(arg.windowMax)))
                    {
                        // check if shared memory is being used
                        var tunedParamUseSharedMem = new TuningParam(
                            "localwnd",
                            null,
                            BooleanRange,
                            ExpressionTreeNodeUtils.MakeVariableRef("false"),
                            Types.Boolean,
                            ktd.lineNumber,
                            "Optimize stencil operations (e.g. convolutions, linear filters) using GPU shared memory");

                        try
                        {
                            // The tuning parameter is defined inside the kernel body range; the
                            // finally pops it even on the early return.
                            ktd.codeBlock.PushRange(ktd.kernelBody);

                            // The transform is stopped only when DefineParameter returns true and
                            // the parameter's value is false; a false return from DefineParameter
                            // falls through to applying the transform.
                            if (DefineParameter(ktd.codeBlock, ktd.kernelBody.First, tunedParamUseSharedMem)
                                && !GetBoolean(tunedParamUseSharedMem.value))
                            {
                                return false;
                            }
                        }
                        finally
                        {
                            ktd.codeBlock.PopRange();
                        }

                        applyTransform = true;
                    }
                }

                if (!applyTransform)
                    return false;
            }
            else if (ktd.flags.HasFlag(KernelFlags.KeepUniqueKernelFunction ))
            {
                // This check sits on the explicit-enable branch only; the tuning branch above does
                // not look at this flag.
                ktd.log.Log("The local windowing transform is disabled due to the kernel function being accessed outside a `parallel_do` or `serial_do` statement.");
                return false;
            }

            // Prepare the necessary expressions to insert into the kernel function
            foreach (KernelArgCodeAttribute arg in args)
            {
                // Splits vector-literal sums and differences per component first, so that constant
                // folding can reduce each component.
                opt.Process(arg.windowSize);
                CodeBlock.PrecalculateConstants(arg.windowSize);
            }

            CodeBlock insertBlk = new CodeBlock(true);


            int dims = ktd.dims;
            int argMaxDims = args.Max(arg => arg.GetWindowDimensionality());
            var longVec = TypeUtils.VectorType(dims, true); // dims valueType == long

            // Blocking factor per kernel dimension, 1 by default. It is replaced only when
            // blocking_factor is a constant vector whose length equals the kernel dimensionality.
            // Any other value is ignored, e.g. [2,1] in a 2-D kernel gives {2,1}.
            int[] blocking = new int[dims];
            blocking.InitVal(1);

            QExpr blockingExpr = transformParams != null ? (QExpr)transformParams["blocking_factor"] : null;
            QExpr blkConstExpr = blockingExpr;

            if (blkConstExpr != null && blkConstExpr.IsConstantVectorOfLength(dims))
                blocking = blkConstExpr.children.Map(c => ExpressionTreeNodeExt.GetConstantIntValue(c));

            // normalize the argument windows
            bool[] isSingletonDim = new bool[dims];
            for (int i = 0; i < dims; ++i) // looking for a specific dimension
            {
                int ii = i;
                // is that dimension singleton in all arguments
                isSingletonDim[i] = args.All(arg => arg.IsSingletonDimension(ii));
            }

            // define the "blocking" variable

            var blockingVecType = longVec.AddAccessModifier(AccessModifiers.@const);
            // Builds, in postfix order, the declaration const blocking = [b0,...]; a 1-D kernel
            // gets a scalar constant and no vector constructor.
            PostFixExpressionBuilder builder = new PostFixExpressionBuilder()
                .variableDecl(BLOCKING_NAME, blockingVecType);

            // create the vector slice
            if (dims == 1)
            {
                builder.constant(blocking[0]);
            }
            else
            {
                for (int i = 0; i < dims; ++i)
                    builder.constant(blocking[i]);
                builder.vectorCtor(dims, blockingVecType);
            }
            builder.assign(blockingVecType);

            insertBlk.AppendExpressionInstruction(lineNumber, builder);

            // The declaration is placed ahead of the old first instruction, and kernelBody.First
            // is moved back to it so later pushes of kernelBody include it.
            ktd.kernelBody.First = ktd.codeBlock.InsertBlock(ktd.kernelBody.First, insertBlk).First;

            // Each distinct grid block gets one preamble that serves all arguments read inside it.
            var gridBlocks = args.Select(arg => arg.gridBlock).Distinct().ToArray();
            foreach (InstructionRange gridBlock in gridBlocks)
            {
                CodeBlock block = new CodeBlock(true);
                GridGroupType gridGroupType;
                InstructionRange grpRange = AdjustGridGroupRange(gridBlock, out gridGroupType);

                bool wasDataTransferInjected = gridBlocks.Length > 1;
                if (wasDataTransferInjected)
                {
                    grpRange = SetupSharedMemAdjustGridBlock(ktd, block, grpRange, lineNumber, true);
                }

                foreach (var arg in args.Where(arg => arg.gridBlock == gridBlock))
                {
                    int gridBlockDims = arg.typeInfo.max_dims;

                    // The copy keeps the argument's element type and full dimensionality. With a
                    // vector slice, the last dimension is fixed to vectorLength and the others
                    // stay open.
                    var localMatType = QTypeInfo.NCubeOf(arg.typeInfo.GetElementType(), gridBlockDims);
                    var localMatRValType = localMatType.AddAccessModifier(AccessModifiers.shared | AccessModifiers.local);
                    if (arg.vectorSlice != null)
                    {
                        localMatRValType = new ConstrainedMatrixTypeInfo(
                            localMatRValType, null,
                            Enumerable.Repeat(ExpressionTreeNodeUtils.MakeVariableRef(":"), gridBlockDims - 1).Append(
                                ExpressionTreeNodeUtils.MakeConstant(arg.vectorLength)).ToArray());
                    }

                    // create the shared/local declaration
                    builder = new PostFixExpressionBuilder();
                    builder.variableDecl(SHARED_PREFIX + arg.name, localMatRValType);

                    ktd.AddLocalVariable(SHARED_PREFIX + arg.name, localMatRValType);

                    // create the index
                    for (int i = 0; i < Math.Min(gridBlockDims, dims); ++i)
                    {
                        Indexer(builder, "pos", i, gridBlockDims);
                        Indexer(builder, "blkpos", i, gridBlockDims);
                        builder.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                        Indexer(builder, BLOCKING_NAME, i, gridBlockDims);
                        builder.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);

                        double minIdx, maxIdx;
                        // Non-constant or unequal bounds take the windowed range min ..
                        // blkdim*blocking-1+max. Example: bounds -1 and 1, blkdim 16 and blocking
                        // 2 give origin*2 + (-1..32), i.e. 34 elements: 32 positions plus a halo
                        // of one on each side.
                        if (!arg.windowMin.children[i].IsConstantScalar(out minIdx) || !arg.windowMax.children[i].IsConstantScalarWithValue(minIdx))
                        {
                            builder.val(arg.windowMin.children[i]);
                            Indexer(builder, "blkdim", i, gridBlockDims);
                            Indexer(builder, BLOCKING_NAME, i, gridBlockDims);
                            builder.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                            builder.constant(1);
                            builder.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                            builder.val(arg.windowMax.children[i]);
                            builder.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                            builder.op(OperatorTypes.OP_DOTDOT, QTypeInfo.Vec); // kind of a hack here
                            builder.op(OperatorTypes.OP_ADD, QTypeInfo.Vec);
                        }
                        else // singleton dimension
                        {
                            // Equal constant bounds copy just the block's own extent, 0 ..
                            // blkdim*blocking-1, with no halo.
                            builder.constant(0);
                            Indexer(builder, "blkdim", i, gridBlockDims);
                            Indexer(builder, BLOCKING_NAME, i, gridBlockDims);

                            builder.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                            builder.constant(1);
                            builder.op(OperatorTypes.OP_SUB, QTypeInfo.Int);

                            builder.op(OperatorTypes.OP_DOTDOT, QTypeInfo.Vec); // kind of a hack here
                            builder.op(OperatorTypes.OP_ADD, QTypeInfo.Vec);
                        }
                    }
                    if (arg.vectorSlice != null)
                    {
                        // For a sliced argument, the slice's last index selects the vector
                        // component in the extra dimension.
                        builder.val(arg.vectorSlice.children.Last());
                    }

                    builder.arrayIndexer(arg.name, gridBlockDims, localMatType);
                    builder.assign(localMatType);

                    block.AppendExpressionInstruction(lineNumber, builder);

                    // add offset variable
                    string argId = BLKOFFSET_PREFIX + arg.name;

                    // Offset = -windowMin - (pos-blkpos)*blocking, so shared index 0 matches
                    // global index origin*blocking+windowMin. Example: windowMin [-1,-1], origin
                    // [4,8], blocking [2,1] give an offset of [1,1]-[8,8] = [-7,-7], and global
                    // [7,7] maps to [0,0].
                    ktd.AddLocalVariable(
                        BLKOFFSET_PREFIX + arg.name,
                        longVec.AddAccessModifier(AccessModifiers.@const)
                        );
                    builder = new PostFixExpressionBuilder();
                    builder.variableRef(BLKOFFSET_PREFIX + arg.name, longVec)
                           .val(arg.windowMin)
                           .op(OperatorTypes.OP_NEGATE, longVec)
                           .variableRef("pos", longVec)
                           .variableRef("blkpos", longVec)
                           .op(OperatorTypes.OP_SUB, longVec)
                           .variableRef(BLOCKING_NAME, longVec).op(OperatorTypes.OP_PW_MULTIPLY, longVec)
                           .op(OperatorTypes.OP_SUB, longVec)
                           .assign(longVec);

                    block.AppendExpressionInstruction(lineNumber, builder);

                    // When any blocking factor is above 1, an unroll attribute with recursive and
                    // interleave set to false is appended after the argument's offset assignment.
                    if (blocking.Any(b => b > 1))
                    {
                        block.AppendCodeAttribute(lineNumber,
                            new CodeAttribute("unroll",
                                new CodeAttributeParameters()
                                    {
                                        {"recursive", ExpressionTreeNodeUtils.MakeVariableRef("false")},
                                        {"interleave", ExpressionTreeNodeUtils.MakeVariableRef("false")}
                                    })
                            );
                    }
                }

                // Grid groups also get a kernel_tiling_predication attribute at the end of their
                // preamble.
                if (gridGroupType == GridGroupType.GridGroup)
                {
                    block.AppendCodeAttribute(lineNumber, new CodeAttribute("kernel_tiling_predication"));
                }

                // The preamble goes directly before the group range's first instruction, so it
                // runs before the grid block.
                ktd.codeBlock.InsertBlock(grpRange.First, block);
            }


            try
            {
                ktd.codeBlock.PushRange(ktd.kernelBody);

                // A fresh position variable is added; the rebuilt blocks read it in place of pos,
                // while pos itself is still used to compute it.
                string posVarName = IContextProviderUtils.AddUniqueLocalVariable(ktd, "pos", longVec, string.Empty);

                foreach (InstructionRange gridBlock in gridBlocks)
                {
                    var argsInThisGridBlock =
                        args.Where(arg => arg.gridBlock == gridBlock).ToArray();

                    GridGroupType gridGroupType;
                    InstructionRange grpRange = AdjustGridGroupRange(gridBlock, out gridGroupType);

                    // When the adjusted range differs from the grid block, its start moves forward
                    // by 2*args.Length-1 instructions (5 for three arguments). The count uses all
                    // arguments, not only those in this grid block.
                    if (!grpRange.Equals(gridBlock))
                    {
                        // adjust the end of the instruction range
                        for (int i = 0; i < args.Length; ++i)
                        {
                            grpRange = grpRange.WithoutFirst;
                            if (i < args.Length-1)
                                grpRange = grpRange.WithoutFirst;
                        }
                    }

                    CodeBlock newBlock = new CodeBlock(grpRange.Copy(), true,
                                                    // if this is a grid-block then do not copy the begin/end group instructions
                                                   true);

                    // point the position variable in the gridblock to the new position variable
                    newBlock.PushRange(newBlock.Range.WithoutFirst);
                    newBlock.SubstituteVariables(new Dictionary<string, string>
                                                 {
                                                     {"pos", posVarName}
                                                 });
                    newBlock.PopRange();

                    // New position = (pos-blkpos)*blocking + v, where v[i] is blkpos[i], or
                    // $wi*blkdim[i]+blkpos[i] when blocking[i] is above 1. Example: origin [4,8],
                    // blocking [2,1], blkpos [3,5], blkdim [16,16] and $w0=1 give [8,8]+[19,5] =
                    // [27,13].
                    builder = new PostFixExpressionBuilder()
                        .variableRef(posVarName, longVec) // define pos
                        .variableRef("pos", longVec)
                        .variableRef("blkpos", longVec)
                        .op(OperatorTypes.OP_SUB, longVec)
                        .variableRef(BLOCKING_NAME, longVec).op(OperatorTypes.OP_PW_MULTIPLY, longVec);
                    for (int i = 0; i < dims; ++i)
                    {
                        if (blocking[i] == 1)
                        {
                            Indexer(builder, "blkpos", i, dims);
                        }
                        else // recompute blkpos per block
                        {
                            builder.variableRef("$w" + i, QTypeInfo.Int);
                            Indexer(builder, "blkdim", i, dims);
                            builder.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                            Indexer(builder, "blkpos", i, dims);
                            builder.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                        }
                    }
                    builder.vectorCtor(dims, longVec).op(OperatorTypes.OP_ADD, longVec).assign(longVec);
                    newBlock.InsertExpressionInstruction(newBlock.First, lineNumber, builder);

                    // Each dimension with a blocking factor above 1 gets a loop of $wi from 0 to
                    // blocking[i]-1. Building from the last dimension down leaves dimension 0 as
                    // the outermost loop.
                    for (int i = dims - 1; i >= 0; i--)
                    {
                        if (blocking[i] > 1)
                        {
                            newBlock = CodeBlock.MakeFor(newBlock,
                                                         ExpressionTreeNodeUtils.MakeVariableRef("$w" + i, QTypeInfo.Int),
                                                         ExpressionTreeNodeUtils.MakeConstant(0),
                                                         null,
                                                         ExpressionTreeNodeUtils.MakeArrayIndExpr(BLOCKING_NAME, QTypeInfo.Int,
                                                            new[] { ExpressionTreeNodeUtils.MakeConstant(i) })
                                                            .Subtract(ExpressionTreeNodeUtils.MakeConstant(1)),
                                                         500,true);
                        }
                    }

                    InstructionRange argBlockRange = grpRange; // it might gets changed in ReplaceBlock
                    // ReplaceBlock updates argBlockRange to the inserted block, so the accessor
                    // rewrite starts at the new code rather than the removed range.
                    ReplaceBlock(ktd.codeBlock, ref argBlockRange, newBlock);

                    try
                    {
                        ktd.codeBlock.PushRange(argBlockRange);
                        // GenerateSharedMemAccessors widens this to run from the new block's start
                        // to the end of the kernel body.
                        GenerateSharedMemAccessors(ktd, argsInThisGridBlock, ktd.dims);
                    }
                    finally
                    {
                        ktd.codeBlock.PopRange();
                    }

                    // if there is only a single "engine_do" statement being executed by the function, then
                    // wrap the whole statement into a pair of BEGIN_GRID_GROUP and END_GRID_GROUP attributes 
                    // so that the kernel call will map to a single grid.
                    if (gridBlocks.Length == 1)
                    {
                        if (gridGroupType != GridGroupType.GridGroup)
                        {
                            ktd.codeBlock.InsertCodeAttribute(ktd.codeBlock.First, lineNumber, new CodeAttribute(BEGIN_GRID_GROUP));
                        }

                        ktd.codeBlock.InsertCodeAttribute(ktd.codeBlock.End, lineNumber, new CodeAttribute("kernel_tiling_predication"));

                        if (gridGroupType != GridGroupType.GridGroup)
                        {
                            ktd.codeBlock.InsertCodeAttribute(ktd.codeBlock.End, lineNumber, new CodeAttribute(END_GRID_GROUP));
                        }
                    }
                }

                // isWindowDimSingleton is non-null here because IsEligable fills it for kernels of
                // more than three dimensions. Its non-singleton count is 1 or 2, since zero was
                // rejected there.
                if (dims > 3) // request flattening of the window dimensions
                {
                    int n_nonsinglet = isWindowDimSingleton.Count(Utils_II.IsFalse);
                    int firstWindowDim = Array.FindIndex(isWindowDimSingleton, Utils_II.IsFalse);
                    int[] dims_to_flatten;
                    if (n_nonsinglet == 2)
                    {
                        // we are going to flatten the window dimensions
                        dims_to_flatten = new[] { firstWindowDim, firstWindowDim + 1 };
                    }
                    else // n_nonsinglet == 1
                    {
                        // One window dimension is paired with a neighbour. Dim 0 pairs with 1 and
                        // the last dim with the one before it. A dim above 1 pairs with the one
                        // before it, and dim 1 (when not last) pairs with dim 2; e.g. in a 5-D
                        // kernel, window dim 3 gives {2,3}.
                        if (firstWindowDim == 0)
                        {
                            dims_to_flatten = new int[] { 0, 1 };
                        }
                        else if (firstWindowDim == ktd.dims - 1)
                        {
                            dims_to_flatten = new int[] { firstWindowDim - 1, firstWindowDim };
                        }
                        else if (firstWindowDim > 1)
                        {
                            dims_to_flatten = new int[] { firstWindowDim - 1, firstWindowDim };
                        }
                        else
                        {
                            dims_to_flatten = new int[] { firstWindowDim, firstWindowDim + 1 };
                        }
                    }

                    // Requests the kernel_flattening transform on the chosen pair of dimensions
                    // through an attribute at the start of the kernel body.
                    ktd.codeBlock.InsertCodeAttribute(ktd.codeBlock.First, lineNumber,
                                                      new CodeAttribute(
                                                          "kernel_transform",
                                                          new CodeAttributeParameters()
                                                          {
                                                              {"enable", ExpressionTreeNodeUtils.MakeConstant("kernel_flattening")},
                                                              {
                                                                  "dims",
                                                                  ExpressionTreeNodeUtils.MakeVectorExpr(QTypeInfo.Vec,
                                                                      dims_to_flatten.Map<int, QExpr>(ExpressionTreeNodeUtils.MakeConstant))},
                                                              // axes to flatten
                                                          }
                                                          )
                        );
                }
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }


            // The inserted code reads blkpos and blkdim, so both are added as kernel function
            // arguments.
            ktd.AddSpecialArgsToKernelFunction(CodeBlock.AddSpecialArgsFlags.BlkPos | CodeBlock.AddSpecialArgsFlags.BlkDim);

            // With blocking, each work item covers several positions, so every parallel_do size is
            // divided by the blocking factors.
            if (blocking.Any(fact => fact > 1))
            {
                for (int i = 0; i < ktd.NumParallelDoExpr; ++i)
                {

                    builder = new PostFixExpressionBuilder();
                    builder.val(ktd.dataDimensions[i]);
                    if (dims == 1)
                    {
                        builder.constant(blocking[0]);
                    }
                    else
                    {
                        // The divisor is padded with 1 up to the size vector's length. Example:
                        // [101,64] with blocking [2,1] becomes ceil([50.5,64]) = [51,64].
                        int len = ktd.dataDimensions[i].TypeInfo.typeLength ?? dims;
                        var constType = TypeUtils.VectorType(len, true);
                        int k;
                        for (k = 0; k < dims; ++k)
                            builder.constant(blocking[k]);
                        for (; k < len; ++k)
                            builder.constant(1);
                        builder.vectorCtor(len, constType).op(OperatorTypes.OP_PW_DIVIDE, constType).function("ceil", 1, constType);

                        ktd.dataDimensions[i].CopyFrom(builder);

                        // now validate one more time the parallel_do expression arguments
                        QExpr parallel_do = ktd.GetParallelDoExpr(i);

                        // The parallel_do call is rebuilt around the new size, paired with the
                        // function's block dimensions as a 2-element matrix when they exist. All
                        // children after the first are carried over unchanged, so the argument
                        // count stays the same.
                        builder = new PostFixExpressionBuilder()
                            .val(ktd.dataDimensions[i]);
                        if (ktd.blockDimensions[i] != null)
                        {
                            // recover the blockdims from the function definition
                            builder.val(ktd.blockDimensions[i]).vectorCtor(2, QTypeInfo.Mat);
                        }

                        {
                            // 1.) remove the blocking factor from the arguments
                            // 2.) specify our custom blockheight/blockwidth optimization
                            int iArg;
                            for (iArg = 1; iArg < parallel_do.children.Length-1; ++iArg)
                            {
                                builder.val(parallel_do.children[iArg]);
                            }

                            builder.val(parallel_do.children.Last());
                        }

                        builder.function(parallel_do.GetVariableName(), parallel_do.children.Length, parallel_do.TypeInfo);
                        ktd.SetParallelDoExpr(i, builder);
                    }
                }


            }

            try
            {
                // Type inference runs over the whole function in its own context, because the
                // inserted variables and expressions have no types yet.
                ktd.codeBlock.PushRange(ktd.function.Content);
                ktd.compiler.PushContextFromFunction(ktd.function); // Do typeinference based on context
                ktd.codeBlock.PerformTypeInference(ktd.compiler);

                ktd.compiler.ApplyFunctionPostProcessingTransforms(new List<FunctionTransformBase>
                                                                   {
                                                                       new SharedMemPromotionTransform(),
                                                                       new FunctionOptimizationTransform(Phases.Postphase)
                                                                   });

                // The post-processing transforms can replace the function body, so kernelBody is
                // refreshed to the current one.
                ktd.kernelBody = ktd.function.Body; // Update ktd.kernelBody to point to the new kernel blockCode
            }
            finally
            {
                // Pops the function context and the code range pushed above, in reverse order,
                // even if inference or post-processing throws.
                ktd.compiler.Contexts.Pop(true);
                ktd.codeBlock.PopRange();
            }

            

            return true;
        }

        /// <summary>
        /// Scans from the start of the current range to the end of the kernel body for each
        /// argument's indexed reads outside code attributes. Each read is renamed to its shared
        /// copy and shifted by its offset vector. Scalar windowing offsets every index; otherwise
        /// the last index, which belongs to the element type, is left as is. Returns true in every
        /// case.
        /// </summary>
        bool GenerateSharedMemAccessors(KernelTransformData ktd, KernelArgCodeAttribute[] args, int dims)
        {
            var itnr = ktd.codeBlock.First;
            ktd.codeBlock.PushRange(new InstructionRange(itnr, ktd.kernelBody.Last));
            foreach (var arg in args)
            {
                foreach (var tuple in ktd.codeBlock.EnumVariableAccessesByInstruction(arg.name, false)
                    .Where(tuple => tuple.Expr.symbol.type == SymbolTypes.ArrayIndexer && !tuple.Ins.IsCodeAttribute()))
                {
                    string varName = SHARED_PREFIX + arg.name;
                    string argId = BLKOFFSET_PREFIX + arg.name;

                    var node = tuple.Expr;

                    node.Rename(varName);

                    // add the offset, which could be subject to optimization
                    // if it is an image, however, then the last dimension is part of the element type
                    AddOffset(node, argId, TypeUtils.VectorType(dims, true), arg.windowingType == WindowingTypes.Scalar? node.children.Length : node.children.Length-1);

                }
            }

            ktd.codeBlock.PopRange();
            return true;
        }

        /// <summary>
        /// A single-index access adds the whole offset vector to its index vector, e.g. a[p]
        /// becomes sh$a[p+blkof$a]. Otherwise component i is added to index i for the first dims
        /// indices only, e.g. a[y,x] becomes sh$a[y+blkof$a[0], x+blkof$a[1]].
        /// </summary>
        static void AddOffset(QExpr node, string offsetVarName, QTypeInfo offsetTypeInfo, int dims)
        {
            if (node.symbol.num_args == 1)
            {
                node.children[0].Add(ExpressionTreeNodeUtils.MakeVariableRef(offsetVarName, offsetTypeInfo), offsetTypeInfo);
            }
            else
            {
                for (int i = 0; i < dims; ++i)
                {
                    // modify a window dimension only
                    QExpr dim = node.children[i];
                    dim.Add(ExpressionTreeNodeUtils.MakeArrayIndExpr(offsetVarName, QTypeInfo.Int, new[] { ExpressionTreeNodeUtils.MakeConstant((double)i, true) }), offsetTypeInfo);
                }
            }
        }

        /// <summary>
        /// Pushes component index of varName as an Int. In the one-dimensional case the variable
        /// itself is pushed, since it is a scalar there.
        /// </summary>
        static void Indexer(PostFixExpressionBuilder builder, string varName, int index, int argDims)
        {
            if (argDims == 1)
            {
                builder.variableRef(varName, QTypeInfo.Int);
            }
            else
            {
                builder.constant(index).arrayIndexer(varName, 1, QTypeInfo.Int);
            }
        }

        /// <summary>
        /// Inserts body before the range, then removes the old instructions and hands back the
        /// inserted range through range. Inserting first keeps the old first instruction available
        /// as the anchor, which removing first would take away.
        /// </summary>
        static void ReplaceBlock(CodeBlock codeBlock, ref InstructionRange range, CodeBlock body)
        {
            var rangeCopy = range;
            range = codeBlock.InsertBlock(rangeCopy.First, body);
            codeBlock.RemoveRange(rangeCopy);
        }
    }
}
