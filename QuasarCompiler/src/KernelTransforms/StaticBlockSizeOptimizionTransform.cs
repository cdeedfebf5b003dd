/*
 * Estimates the shared memory a kernel needs and, when no `parallel_do` gives a block size, picks
 * a power-of-two GPU block size. Transform walks the kernel's grid blocks and the sub-blocks
 * between `shared_init` calls. It turns each shared allocation into a byte expression via
 * CalculateSharedMemBytes and combines them as the maximum, over sub-blocks, of each sub-block's
 * sum. Unknown variables are bounded from the body's `assert` calls; CalculateBlockSize and
 * MinimizeCost evaluate the expression for candidate shapes, and UpdateBlockSize rewrites the
 * `parallel_do` statements. The result goes to the descriptor's sharedMemSize, with compiler
 * messages and `cuda_launch_bounds` attributes added along the way.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Interactivity;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.TypeSystem;
using Quasar.Utils;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Quasar.Compiler.KernelTransforms
{
    /// <summary>
    /// The block size optimization transform processes all kernels and:
    /// <list type="number">
    ///     <item><description>calculates the size of the required shared memory based on the shared memory allocations in each sub-block of code between `shared_init` barriers.</description></item>
    ///     <item><description>attempts to determine a constant block size based on the given resource usage and the aggregate memory access cost.</description></item>
    /// </list>
    /// </summary>
    [KernelTransform("Block size optimization", userVisible = false)]
	[Description("Statically optimizes the GPU block size under memory coalescing and shared memory constraints.")]
    [DependsOn(typeof(LocalWindowingTransform_v2))]
    public class StaticBlockSizeOptimizionTransform : KernelTransformBase
    {
        /// <summary>
        /// Fictitious variable used to indicate the number of threads per block.
        /// </summary>
        public const string ThreadsPerBlockVar = "$nthreads_per_block";

        public StaticBlockSizeOptimizionTransform()
        {
        }

        /// <summary>
        /// Returns false, after logging why, when the kernel function is also used outside
        /// `parallel_do`/`serial_do` or when no `parallel_do` was found. Transform then returns
        /// before its try block, so no range or context is pushed and its finally block does not
        /// run.
        /// </summary>
        private bool IsEligable(KernelTransformData ktd)
        {
            if (ktd.flags.HasFlag(KernelFlags.KeepUniqueKernelFunction))
            {
                ktd.log.Log("Block size optimization transform is disabled due to the kernel function being accessed outside a `parallel_do` or `serial_do` statement.");
                return false;
            }

            if (ktd.NumParallelDoExpr == 0)
            {
                ktd.log.Log("Block size optimization transform is disabled because the `parallel_do` statement could not be located.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the `parallel_do` block sizes were rewritten by UpdateBlockSize, or
        /// when a `cuda_launch_bounds` attribute was inserted from known block dimensions near the
        /// end. The launch-bounds attribute added for an optimized block below the thread limit
        /// does not set it. The descriptor's sharedMemSize and UseSharedMemory flag are updated
        /// whatever the return value.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            var modified = false;

            if (!IsEligable(ktd))
                return false;

            try
            {
                // Both pushes are undone in the outer finally, in reverse order. The kernel body
                // becomes the current range, so the attribute scan and grid-block enumeration only
                // see this kernel. The kernel function's context is made current for the compiler
                // lookups done while sizing allocations.
                ktd.codeBlock.PushRange(ktd.kernelBody);
                ktd.compiler.PushContextFromFunction(ktd.function);

                var codeAttributeData = new CodeAttributeData();
                // Reads the top-level `cuda_launch_bounds` and `kernel_transform` attributes of
                // the kernel body into codeAttributeData. The thread limit and non-flattened dims
                // it yields steer the block-size search further down.
                ProcessCodeAttributes(ktd.codeBlock, codeAttributeData);

                //
                // Calculate shared memory bytes for each sub-block of code between barriers
                // found in the kernel's body.
                //
                var codeBlockGridBlocks = ktd.codeBlock.EnumGridBlocks().ToArray();
                // sharedMemSizes and sharedMemAllocs are parallel lists: entry i of each describes
                // the same allocation, in body order. The reporting loop further down relies on
                // that pairing and on entries of one sub-block being consecutive.
                var sharedMemSizes      = new List<ExpressionTreeNode>();
                var sharedMemAllocs     = new List<Tuple<InstructionRange, CodeBlock.EnumByInstructionResult>>();
                // Builds the overall size in postfix form. Each sub-block pushes the sum of its
                // allocations, e.g. sizes a, b, c are emitted as a b + c +, so after the loops the
                // stack holds one sum per sub-block that has allocations.
                var sharedMemSizeBuilder = new PostFixExpressionBuilder();
                var numCodeBlocksWithSharedMemAllocations = 0;

                // Lazy, so the assertion scan over the kernel body only runs when an allocation is
                // actually sized or an unknown variable needs a bound; a kernel without shared
                // allocations never builds it.
                var TVS = new Lazy<TruthValueSystem>(() => UpdateTVS(ktd.codeBlock, ktd.kernelBody));

                foreach (var gridBlock in codeBlockGridBlocks)
                {
                    try
                    {
                        // Each PushRange narrows the current range. The nested finally blocks pop
                        // in reverse order, so the range stack stays balanced even when sizing an
                        // allocation throws (CalculateSharedMemBytes throws for unsupported
                        // allocation functions, LookupElementType for unresolved types).
                        ktd.codeBlock.PushRange(gridBlock);

                        // ToArray completes the sub-block enumeration before the inner PushRange
                        // changes the current range.
                        foreach (var subBlock in EnumSharedMemSubBlocks(ktd.codeBlock).ToArray())
                        {
                            try
                            {
                                ktd.codeBlock.PushRange(subBlock);

                                var allocations = EnumSharedMemAllocations(ktd.codeBlock).ToArray();

                                // Sub-blocks without allocations push nothing and are not counted,
                                // so they never become zero entries in the later `max`.
                                if (allocations.Length > 0)
                                {
                                    var first = true;

                                    foreach (var alloc in allocations)
                                    {
                                        // Each allocation's byte expression may still reference
                                        // the threads-per-block placeholder or unbounded
                                        // variables. These are resolved only once the combined
                                        // expression is complete.
                                        var sharedMemBytes  = CalculateSharedMemBytes(alloc, ktd.compiler, ktd, TVS.Value, ktd.dims);
                                        sharedMemSizes.Add(sharedMemBytes);

                                        sharedMemAllocs.Add(
                                            new Tuple<InstructionRange, CodeBlock.EnumByInstructionResult>(subBlock, alloc));

                                        sharedMemSizeBuilder.val(sharedMemBytes);

                                        // The add is emitted only from the second allocation on,
                                        // which leaves exactly one summed value per sub-block on
                                        // the postfix stack.
                                        if (!first)
                                            sharedMemSizeBuilder.op(OperatorTypes.OP_ADD, QTypeInfo.Int);

                                        first = false;
                                    }

                                    // Counts the values pushed above; this becomes the arity of
                                    // the vector handed to `max`.
                                    numCodeBlocksWithSharedMemAllocations++;
                                }
                            }
                            finally
                            {
                                ktd.codeBlock.PopRange();
                            }
                        }
                    }
                    finally
                    {
                        ktd.codeBlock.PopRange();
                    }
                }

                // With several sub-blocks, the pushed sums are packed into a vector and reduced
                // with `max`, so the kernel is charged only for its largest sub-block; e.g. sums
                // 256 and 1024 give max([256, 1024]) = 1024. With a single sub-block its sum is
                // used as it is.
                if (numCodeBlocksWithSharedMemAllocations > 1)
                {
                    sharedMemSizeBuilder.vectorCtor(numCodeBlocksWithSharedMemAllocations);
                    sharedMemSizeBuilder.function("max", 1);
                }

                var sharedMemSizeExpr = (ExpressionTreeNode)sharedMemSizeBuilder;

                //
                // Try to statically calculate the size of the shared memory allocated per kernel invocation.
                //
                ExpressionOptimizer optimizer = null;

                // Holds the byte limit returned by GetCUDATargetGPUMaxSharedMemoryPerBlock. It is
                // the threshold for the over-limit warning and the half-limit hint in the
                // reporting section.
                var maxThreadsPerBlock = ktd.compiler.Settings.GetCUDATargetGPUMaxSharedMemoryPerBlock();

                // IsConstantInt writes straight into the descriptor. When the combined expression
                // already folds to an integer, the size is recorded and the whole estimation block
                // is skipped. Otherwise the expression still depends on blkdim, the
                // threads-per-block placeholder or unknown variables.
                if (sharedMemSizeExpr != null && !sharedMemSizeExpr.IsConstantInt(out ktd.function.descriptor.sharedMemSize))
                {
                    //
                    // Calculate the threads per block limit based on the CUDA parameters set in the Compiler's configuration.
                    //
                    var threadsPerBlockLimit = CalculateMaxThreadsPerBlock(ktd.compiler, codeAttributeData);

                    // Flatten the tree to get the set of independent variable references.
                    sharedMemSizeExpr.ConvertToRNF(null, false);

                    // Each unknown component (a variable, an indexer, or a numel/size/ndims call)
                    // is replaced by the ceiling of an assertion-derived upper bound; e.g. a bound
                    // of 100.5 becomes the constant 101. Any component without a bound clears
                    // noUnknown, which disables the block-size work below.
                    var unknownVariables = GetUnknownVariables(sharedMemSizeExpr).ToArray();
                    var noUnknown = true;

                    foreach (var component in unknownVariables)
                    {
                        // The bound is looked up in the basic block of each allocation in turn,
                        // and the first allocation that yields a value wins. An assertion in
                        // effect at any allocation site is therefore enough.
                        var interval = sharedMemAllocs
                            .Select(alloc => TVS.Value.GetUpperBound(alloc.Item2.Ins.BasicBlock, component))
                            .Where(val => val.HasValue).FirstOrDefault();

                        if (interval.HasValue)
                        {
                            component.variables = new OrderedDictionary<string, QTypeInfo>();
                            // One optimizer gathers every substitution. It is created lazily, so
                            // it stays null when nothing was bounded. The reporting loop reuses it
                            // to rewrite each allocation's own size in the same way.
                            optimizer = optimizer ?? new ExpressionOptimizer();
                            optimizer.Add(component, ExpressionTreeNode.Flags.None,
                                optimizer.ReplaceBy(ExpressionTreeNodeUtils.MakeConstant((int)Math.Ceiling(interval.Value))));
                        }
                        else
                        {
                            noUnknown = false;
                        }
                    }

                    if (optimizer != null)
                    {
                        optimizer.Process(sharedMemSizeExpr);
                    }

                    // Folds the constants introduced by the substitutions. If the result is an
                    // integer, the IsConstantInt below records it and no block size is computed.
                    SimpleAlgebraicSimplification.Process(sharedMemSizeExpr, true);

                    if (!sharedMemSizeExpr.IsConstantInt(out ktd.function.descriptor.sharedMemSize))
                    {
                        // Block sizes are only handled when every remaining variable is blkdim or
                        // the threads-per-block placeholder. Otherwise the expression stays
                        // symbolic and the size falls back to int.MaxValue below.
                        if (noUnknown)
                        {

                            //
                            // Determine the constant const dims: D(i) for present at i and -1 for non-const dims.
                            //
                            int[] constDataDims, constBlockSize; bool blockSizeSpecified;
                            DetermineConstDataDimsAndBlockSize(ktd,
                                out constDataDims, out constBlockSize, out blockSizeSpecified);

                            // blockSizeSpecified is true as soon as any `parallel_do` carries
                            // block dimensions; only when none does is the optimizer run.
                            if (!blockSizeSpecified)
                            {
                                //
                                // No explicitly set block size was found. Needs a block size optimization pass.
                                //
                                var blkdim = CalculateBlockSize(ktd, sharedMemSizeExpr, threadsPerBlockLimit, constDataDims, codeAttributeData, out int optSharedMemBytes, out bool sharedMemBytesIsConst);

                                // Replace shared memory expression with its constant value.
                                sharedMemSizeExpr = ExpressionTreeNodeUtils.MakeConstant(optSharedMemBytes);

                                // CalculateBlockSize returns one size per kernel dimension plus
                                // the shared memory of the chosen shape, which replaces the
                                // expression. The `parallel_do` statements are rewritten when that
                                // size depends on blkdim, when non-flattened dims were requested,
                                // or for 1-D and more-than-3-D kernels. A 2-D or 3-D kernel whose
                                // shared memory is constant keeps its block size and at most gains
                                // a launch bound.
                                if (!sharedMemBytesIsConst || codeAttributeData.nonflattenDims != null || ktd.dims > 3 || ktd.dims == 1)
                                {
                                    // substitute the optimized block sizes for `blkdim`
                                    var blkDimExpr = ExpressionTreeNodeUtils.MakeVariableRef("blkdim");
                                    blkDimExpr.variables = new OrderedDictionary<string, QTypeInfo>();

                                    // Registers blkdim-to-constant-vector so that the reporting
                                    // loop below, which runs this optimizer over each allocation's
                                    // size, sees the same block size that UpdateBlockSize writes.
                                    optimizer = optimizer ?? new ExpressionOptimizer();
                                    optimizer.Add(blkDimExpr, ExpressionTreeNode.Flags.None,
                                        optimizer.ReplaceBy(
                                            ExpressionTreeNodeUtils.MakeVectorExpr(
                                                TypeUtils.VectorType(blkdim.Length, true), 
                                                blkdim.Map(ExpressionTreeNodeUtils.MakeConstant))));

                                    // The message is anchored at the first instruction of the
                                    // first `parallel_do`.
                                    ktd.compiler.ShowInformation(
                                        ktd.parallelDos[0].First().LineNumber, ktd.GetParallelDoExpr(0).symbol,
                                        true,
                                        CompilerMessage.Types.PerformanceHint, 7,
                                        "The block size for this kernel was optimized and set to `[{0}]`", string.Join(", ", blkdim));

                                    // Rewrites each `parallel_do` with the chosen sizes and
                                    // refreshes ktd.blockDimensions, which the launch-bounds step
                                    // near the end reads.
                                    UpdateBlockSize(ktd, blkdim);
                                    modified = true;
                                }
                                else if (blkdim.Prod() < threadsPerBlockLimit)
                                {
                                    // Using less than maximum threads per block. Need to tell the backend.
                                    ktd.codeBlock.InsertCodeAttribute(ktd.codeBlock.First, ktd.codeBlock.First.LineNumber,
                                        new CodeAttribute("cuda_launch_bounds",
                                            new CodeAttributeParameters
                                            {
                                                { "max_threads_per_block", blkdim.Prod() }
                                            }));
                                }
                            }
                            else
                            {
                                // Block size was explicitly set by the programmer.
                                var blkDimExpr = ExpressionTreeNodeUtils.MakeVariableRef("blkdim");
                                // Explicit sizes are applied by pattern substitution. blkdim, its
                                // product and its components, and the threads-per-block
                                // placeholder are replaced by whatever constants are known, and
                                // then the size expression is folded.
                                blkDimExpr.variables = new OrderedDictionary<string, QTypeInfo>();

                                var threadsPerBlockExpr = ExpressionTreeNodeUtils.MakeVariableRef(ThreadsPerBlockVar);
                                threadsPerBlockExpr.variables = new OrderedDictionary<string, QTypeInfo>();

                                optimizer = optimizer ?? new ExpressionOptimizer();

                                // All entries are known only when every `parallel_do` uses the
                                // same block size and each component of it is constant.
                                // DetermineConstDataDimsAndBlockSize leaves them all -1 when the
                                // statements disagree.
                                if (constBlockSize.All(cb => cb != -1))
                                {
                                    optimizer.Add(blkDimExpr, ExpressionTreeNode.Flags.None,
                                        optimizer.ReplaceBy(
                                            ExpressionTreeNodeUtils.MakeVectorExpr(
                                                TypeUtils.VectorType(constBlockSize.Length, true),
                                                constBlockSize.Map(ExpressionTreeNodeUtils.MakeConstant))));
                                }
                                else
                                {
                                    // For a 1-D kernel without a constant block size, blkdim is
                                    // taken to be the full thread limit, so the estimate is the
                                    // one for the largest allowed block.
                                    if (ktd.dims == 1)
                                    {
                                        // attempt to use the maximal block size that's allowed
                                        optimizer.Add(blkDimExpr, ExpressionTreeNode.Flags.None,
                                            optimizer.ReplaceBy(ExpressionTreeNodeUtils.MakeConstant(threadsPerBlockLimit)));
                                    }
                                    else
                                    {
                                        // Builds the pattern blkdim[0] * blkdim[1] * ... over all
                                        // kernel dims, left-nested, e.g. ((blkdim[0] * blkdim[1])
                                        // * blkdim[2]) for 3 dims, and maps that product to the
                                        // thread limit.
                                        var total = new PostFixExpressionBuilder();
                                        for (int k = 0; k < ktd.dims; ++k)
                                        {
                                            total.constant(k);
                                            total.arrayIndexer("blkdim", 1);

                                            if (k > 0)
                                                total.op(OperatorTypes.OP_MULTIPLY);
                                        }

                                        var totalExpr = (ExpressionTreeNode)total;
                                        totalExpr.variables = new OrderedDictionary<string, QTypeInfo>();
                                        optimizer.Add(totalExpr, ExpressionTreeNode.Flags.None,
                                            optimizer.ReplaceBy(ExpressionTreeNodeUtils.MakeConstant(threadsPerBlockLimit)));

                                        // Components that are individually constant are also
                                        // substituted, so expressions indexing a single known
                                        // component still fold.
                                        for (int i = 0; i < constBlockSize.Length; ++i)
                                        {
                                            if (constBlockSize[i] != -1)
                                            {
                                                var blkDimExpri = ExpressionTreeNodeUtils.MakeArrayIndExpr("blkdim", QTypeInfo.Int, ExpressionTreeNodeUtils.MakeConstant(i));
                                                blkDimExpri.variables = new OrderedDictionary<string, QTypeInfo>();

                                                optimizer.Add(blkDimExpri, ExpressionTreeNode.Flags.None,
                                                    optimizer.ReplaceBy(ExpressionTreeNodeUtils.MakeConstant(constBlockSize[i])));
                                            }
                                        }
                                    }
                                }

                                // The threads-per-block placeholder, which CalculateSharedMemBytes
                                // emits for blkdim-sized allocations, is replaced by the thread
                                // limit in all cases of this branch.
                                optimizer.Add(
                                    threadsPerBlockExpr, ExpressionTreeNode.Flags.None,
                                    optimizer.ReplaceBy(ExpressionTreeNodeUtils.MakeConstant(threadsPerBlockLimit)));

                                // Constants are pre-calculated only when Process reports success.
                                // The IsConstantInt check after this branch decides whether a size
                                // was obtained.
                                var canonicalizationPassOk = optimizer.Process(sharedMemSizeExpr);

                                if (canonicalizationPassOk)
                                {
                                    CodeBlock.PrecalculateConstants(sharedMemSizeExpr);
                                }
                            }
                        }

                        // Any expression still not constant here is recorded as int.MaxValue,
                        // which triggers the could-not-calculate warning further down.
                        if (!sharedMemSizeExpr.IsConstantInt(out ktd.function.descriptor.sharedMemSize))
                        {
                            ktd.function.descriptor.sharedMemSize = int.MaxValue;
                        }
                    }
                }

                // Display some useful information to the user:
                if (null != sharedMemSizeExpr)
                {
                    // Recomputes per-allocation sizes for messages. sharedMem is a running total
                    // within one sub-block and maxSharedMem is the largest total seen; e.g.
                    // sub-blocks of 128 + 256 and then 512 give totals 128, 384, 512 and a maximum
                    // of 512. warnings stays true only if no warning or hint was issued, and gates
                    // the summary hint.
                    var maxSharedMem = 0;
                    var sharedMem = 0;

                    var warnings = true;

                    for (var i = 0; i < sharedMemAllocs.Count; ++i)
                    {
                        // A new sub-block starts whenever the range differs from the previous
                        // entry's. This relies on the entries of one sub-block being added
                        // consecutively, as the loops above do.
                        var needsUpdate = (i == 0 || sharedMemAllocs[i].Item1 != sharedMemAllocs[i - 1].Item1);
                        var s = sharedMemAllocs[i].Item2.Expr;
                        var allocCallSite = sharedMemAllocs[i].Item2.Ins;

                        var totalSharedMem = sharedMemSizes[i];

                        if (needsUpdate)
                            sharedMem = 0;

                        // A non-constant size gets the same treatment as the combined expression:
                        // flattening, the bound and block-size substitutions held in optimizer,
                        // then folding.
                        if (!totalSharedMem.IsConstantInt(out int totalSharedMemValue))
                        {
                            totalSharedMem.ConvertToRNF(null, false);

                            if (null != optimizer)
                            {
                                optimizer.Process(totalSharedMem);
                            }

                            SimpleAlgebraicSimplification.Process(totalSharedMem, true);
                        }

                        if (totalSharedMem.IsConstantInt(out totalSharedMemValue))
                        {
                            // A negative constant is reported and left out of the running total.
                            if (totalSharedMemValue < 0)
                            {
                                ktd.compiler.ShowWarning(allocCallSite.LineNumber, s.symbol, true, WarningTypes.Generic,
                                    "The amount of shared memory ({0} bytes) is negative. Check constants.",
                                    totalSharedMemValue);

                                warnings = false;
                            }
                            else
                            {
                                sharedMem += totalSharedMemValue;
                                maxSharedMem = Math.Max(maxSharedMem, sharedMem);
                            }

                            // The check runs after every constant allocation. Because maxSharedMem
                            // never decreases, once the limit is passed the warning repeats for
                            // each later constant allocation.
                            if (maxSharedMem > maxThreadsPerBlock)
                            {
                                ktd.compiler.ShowInformation(allocCallSite.LineNumber, s.symbol,
                                    true,
                                    CompilerMessage.Types.Warning, 8,
                                    "You are exceeding the current maximum amount of shared memory: {0} bytes > {1} bytes.",
                                    maxSharedMem, maxThreadsPerBlock);

                                warnings = false;
                            }
                            
                        }
                        else
                        {
                            // A size that stays symbolic produces the hint only when it still
                            // contains unbounded variables. The message lists those variables, so
                            // the programmer knows which ones to assert on.
                            if (GetUnknownVariables(totalSharedMem).Any())
                            {
                                ktd.compiler.ShowPerformanceHint(allocCallSite.LineNumber, s.symbol,
                                    PerformanceHints.NoSharedMemoryUpperbound,
                                    "Could not determine an upper bound for the amount of " +
                                    "shared memory. Hint: use assertions on the variable(s) `{0}` " +
                                    "to let me calculate this bound. " +
                                    "Without this upper bound, the kernel will be " +
                                    "executed with the maximal amount of shared memory, " +
                                    "resulting in a low performance",
                                        string.Join("`, `", GetUnknownVariables(totalSharedMem)));

                                warnings = false;
                            }
                        }
                    }

                    // The summary appears only when a positive total was found and no warning was
                    // issued. It is flagged as a warning when the maximum exceeds half the
                    // per-block limit. It advises reducing memory when the per-SM capacity divided
                    // by the maximum is at most 1, e.g. 65536 / 40000 = 1.
                    if (maxSharedMem > 0)
                    {
                        if (warnings)
                        {
                            var warn = maxSharedMem > maxThreadsPerBlock / 2;

                            var allocCallSite = sharedMemAllocs.First().Item2.Ins;
                            var maxBtsPerMP = ktd.compiler.Settings.GetCUDATargetGPUMaxSharedMemoryPerSM();
                            // maxSharedMem is positive in this branch, so the integer division
                            // never divides by zero.
                            var maxConcurrentBlocksPerMP = maxBtsPerMP / maxSharedMem;

                            ktd.compiler.ShowInformation(allocCallSite.LineNumber, warn,
                                CompilerMessage.Types.PerformanceHint, 6,
                                "Calculated an upper bound for the amount of shared memory: {0} bytes.{1}",
                                maxSharedMem,
                                (maxConcurrentBlocksPerMP <= 1) ? " Reduce the amount of shared memory to allow more blocks to be processed concurrently." : string.Empty);
                        }
                    }
                }

                // Report that the function uses an unlimited amount of shared memory.
                if (ktd.function.descriptor.sharedMemSize == int.MaxValue)
                {
                    // int.MaxValue is the marker set above when the size could not be made
                    // constant.
                    ktd.compiler.ShowInformation(ktd.lineNumber, true, CompilerMessage.Types.Warning, 8,
                        "Could not calculate the amount of shared memory required for executing this kernel (expression: `{0}`)!",
                        sharedMemSizeExpr);
                }

                // On CUDA targets with block dimensions, the thread count of each `parallel_do` is
                // folded via prod. A non-constant product yields Int32.MaxValue, so the attribute
                // is inserted only when every product folds to a constant.
                if (ktd.HasBlockDimensionsSet && (ktd.TargetPlatform & PlatformTargets.NVidia_CUDA) > 0)
                {
                    //
                    // Report __launch_bounds__ attribute
                    //
                    if (ktd.blockDimensions.All(b => b != null))
                    {
                        var maxThreadsPerBlockViaBounds = ktd.blockDimensions.Select(ComputeCUDALaunchBounds).Max();

                        if (maxThreadsPerBlockViaBounds < Int32.MaxValue)
                        {
                            ktd.codeBlock.InsertCodeAttribute(ktd.codeBlock.First, ktd.codeBlock.First.LineNumber,
                                new CodeAttribute("cuda_launch_bounds",
                                    new CodeAttributeParameters {
                                        { "max_threads_per_block", maxThreadsPerBlockViaBounds }
                                    }));

                            modified = true;
                        }
                    }
                }

                // Toggle on FunctionFlags.MayUseSharedMemory
                if (sharedMemSizeExpr != null)
                {
                    // Report use of shared memory.
                    ktd.function.descriptor.flags |= FunctionFlags.UseSharedMemory;
                }
            }
            finally
            {
                // Pops the context and range pushed at the start of the try, in reverse order.
                ktd.compiler.Contexts.Pop(true);
                ktd.codeBlock.PopRange();
            }

            return modified;
        }

        /// <summary>
        /// Enumerates blocks of code (<see cref="InstructionRange"/>) found in this kernel's body.
        /// </summary>
        /// <remarks>Each block is separated from the next one by a `shared_init` barrier instruction.</remarks>
        /// <returns>one or more <see cref="InstructionRange"/> objects representing a sub-block of code in this kernel (as defined by barriers.)</returns>
        private IEnumerable<InstructionRange> EnumSharedMemSubBlocks(CodeBlock cb)
        {
            // Only expression instructions calling `shared_init` split the range; nop instructions
            // never count as barriers.
            Predicate<InstructionNode> isSyncthreads = ins =>
                !ins.IsNop() && ins.IsExpression() && ins.Expr.IsFunction("shared_init");

            return cb.EnumBlocksWithBarrier(isSyncthreads);
        }

        /// <summary>
        /// Builds a fresh truth value system by asserting as true the first argument of every
        /// `assert` call in the given range. Callers query it for upper bounds of size expressions
        /// per basic block.
        /// </summary>
        private TruthValueSystem UpdateTVS(CodeBlock codeBlock, InstructionRange range)
        {
            var TVS = new TruthValueSystem(new DefaultValidityChecker(), null, null);

            codeBlock.PushRange(range); // Push kernel body as TVS range.

            try
            {
                // Add assertions to TVS:
                foreach (var assert in codeBlock.EnumFunctionCallsByInstruction("assert"))
                {
                    TVS.AssertTrue(null, assert.Expr.children[0], null, true, false);
                }
            }
            finally
            {
                codeBlock.PopRange();
            }

            return TVS;
        }

        /// <summary>
        /// Determine the constant const dims: D(i) for present at i and -1 for non-const dims.
        /// </summary>
        private static void DetermineConstDataDimsAndBlockSize(KernelTransformData ktd, out int[] constDataDims, out int[] constBlockSize, out bool blockSizeSpecified)
        {
            // Both arrays have one entry per kernel dimension and start at -1, which means not
            // constant. ReadConstDims overwrites the entries it can show to be constant.
            constDataDims   = new int[ktd.dims];
            constBlockSize  = new int[ktd.dims];

            constDataDims.InitVal(-1);
            constBlockSize.InitVal(-1);

            // the `parallel_do` statements use different block sizes
            var differentBlockSizes = ktd.blockDimensions.Any(b => b != null) &&
                ktd.blockDimensions.Distinct(new TypelessExpressionTreeNodeEqualityComparer()).Count() > 1;

            // Uses the first `parallel_do` that has block dimensions, or index 0 when none has;
            // e.g. blockDimensions [null, B, null] picks 1. Data dims are read from that
            // statement, but block sizes only when all statements agree (compared ignoring types).
            // Differing sizes therefore leave constBlockSize all -1 while still reporting the size
            // as specified.
            int index = Math.Max(0, Array.FindIndex(ktd.blockDimensions, b => b != null));

            if (ktd.blockDimensions[index] != null)
            {
                // probe constants in KT-flattened sizes
                ReadConstDims(ktd.dataDimensions[index], constDataDims);

                if (!differentBlockSizes)
                    ReadConstDims(ktd.blockDimensions[index], constBlockSize);

                blockSizeSpecified = true;
            }
            else
            {
                // probe constants in KT-flattened sizes
                ReadConstDims(ktd.dataDimensions[index], constDataDims);
                blockSizeSpecified = false;
            }
        }

        /// <summary>
        /// Fills constSize with the integer constants of a size expression. A scalar fills only
        /// entry 0. A vector literal of matching length is read per component, falling back to a
        /// child's scalar constant type value. Otherwise a partially constant matrix value with
        /// enough entries marks its unset components -1. Entries it does not reach keep their
        /// values.
        /// </summary>
        internal static void ReadConstDims(ExpressionTreeNode node, int[] constSize)
        {
            var type = node.TypeInfo;

            // Handle full array indexers `arr[]` separately:
            if (type.IsScalar())
            {
                if (!node.IsConstantInt(out constSize[0]))
                    constSize[0] = -1;
                return;
            }

            if (node.IsVectorExpr() && node.children.Length == constSize.Length)
            {
                for (int i = 0; i < constSize.Length; ++i)
                {
                    if (!node.children[i].IsConstantInt(out constSize[i]))
                    {
                        var tInfoOfChild = node.children[i].TypeInfo;

                        if (tInfoOfChild.constantValue != null && tInfoOfChild.constantValue.Value.type == QValue.Types.QVT_SCALAR)
                        {
                            constSize[i] = node.children[i].TypeInfo.constantValue.Value.ToInt32();
                        }
                        else
                        {
                            constSize[i] = -1;
                        }
                    }
                }
            }
            else if (type.constantValue != null)
            {
                if (type.constantValue.Value.value is PartiallyConstantMatrix constMat && constMat.valueSet.Length >= constSize.Length)
                {
                    var vals = constMat.GetIntValues();

                    for (int i = 0; i < constSize.Length; ++i)
                    {
                        constSize[i] = (!constMat.valueSet[i]) ? -1 : vals[i];
                    }
                }
            }
        }

        /// <summary>
        /// For each `parallel_do` i, replaces its size expression with the pair [data dims, block
        /// sizes]; e.g. block size [16, 32] and 3-element integer data dd give [float(dd), [16, 32,
        /// 1]]. Extra data dims get block size 1. ktd.blockDimensions[i] becomes the new block-size
        /// vector, or blockSize[0] for a 1-D kernel.
        /// </summary>
        private void UpdateBlockSize(KernelTransformData ktd, int[] blockSize)
        {
            for (int i = 0; i < ktd.dataDimensions.Length; ++i)
            {
                var dd = ktd.dataDimensions[i];

                var postf = new PostFixExpressionBuilder();
                postf.val(dd);

                // Integer data dims are converted to float, as a scalar for 1-D kernels and a
                // vector otherwise, before being paired with the block sizes.
                if (dd.TypeInfo.IsIntegerMatrixType)
                {
                    postf.function("float", 1,
                        ktd.dims == 1
                            ? QTypeInfo.Scalar
                            : TypeUtils.VectorTypeFor(QTypeInfo.Scalar, ktd.dims, true));
                }

                // In a 1-D kernel the data size is wrapped in a one-element vector, matching the
                // vector form of the block-size part.
                if (ktd.dims == 1)
                    postf.vectorCtor(1, TypeUtils.VectorType(1, false));

                // When the element count cannot be inferred, the data is assumed to have as many
                // dims as the block size.
                if (!dd.TypeInfo.TryInferNumel(out int dataNumDims))
                    dataNumDims = blockSize.Length;

                var idx = 0;

                // use optimal block sizes for the first `blockSize.Length` dimensions
                for (; idx < Math.Min(blockSize.Length, dataNumDims); ++idx)
                    postf.constant(blockSize[idx]);

                // if the data has more dims than the block size range, use 1 for the block size corresponding to
                // the extra dims
                for (; idx < dataNumDims; ++idx)
                    postf.constant(1);

                postf.vectorCtor(dataNumDims, TypeUtils.VectorType(dataNumDims, false));
                postf.vectorCtor(2, QTypeInfo.Mat);

                var vectInitExpr = (ExpressionTreeNode)postf;

                // Replace the `dd` expression in parallel_do: [blockDim_i, gridDim_i] = dd_i
                ktd.GetParallelDoExpr(i).children[0].CopyFrom(vectInitExpr);

                // children[1] is the block-size vector, the second operand of the final
                // two-element constructor built above.
                ktd.blockDimensions[i] = ktd.dims <= 1
                    ? ExpressionTreeNodeUtils.MakeConstant(blockSize[0])
                    : vectInitExpr.children[1];
            }
        }

        /// <summary>
        /// Attribute values that change the search: an explicit thread limit from
        /// `cuda_launch_bounds`, and the constant dims to keep unflattened from a
        /// `kernel_flattening` transform attribute.
        /// </summary>
        class CodeAttributeData
        {
            public int? maxThreadsPerBlock;
            public int[] nonflattenDims;
        }

        /// <summary>
        /// Visits only top-level attributes of the current range and changes none of them, since
        /// every visit returns None. A later attribute of the same kind overwrites an earlier one's
        /// values.
        /// </summary>
        private void ProcessCodeAttributes(CodeBlock codeBlock, CodeAttributeData codeAttributeData)
        {
            codeBlock.FilterCodeAttributes(attr =>
            {
                switch (attr.name)
                {
                    case "cuda_launch_bounds":
                        codeAttributeData.maxThreadsPerBlock = (int?)attr.@params["max_threads_per_block"];
                        break;
                    case "kernel_transform":
                        // Only a constant dims vector is taken; its components become the kernel
                        // dimension indices that CalculateBlockSize searches.
                        if (attr.@params["enable"] == "kernel_flattening")
                        {
                            var dimsMask = (ExpressionTreeNode)attr.@params["dims"];

                            if (dimsMask != null && dimsMask.IsConstantVector())
                            {
                                codeAttributeData.nonflattenDims = dimsMask.children.Map(ExpressionTreeNodeExt.GetConstantIntValue);
                            }
                        }

                        break;
                }

                return CodeAttributeAction.None;
            }, false); // don't descend into nested blocks
        }

        /// <summary>
        /// Use a greedy-approximation algorithm to calculate the optimal block size.
        /// </summary>
        /// <param name="ktd">The kernel data.</param>
        /// <param name="sharedMemBytes">Number of shared memory bytes required thats a function of the block size.</param>
        /// <param name="maxThreadsPerBlock">The present limitation on threads per block on the compiler's target platform.</param>
        /// <param name="constDataDims">Data dims (after kernel flattening) corresponding to this kernel's <code>parallel_do</code> statements.</param>
        /// <param name="codeAttributeData">Recognized kernel transform attributes.</param>
        /// <param name="optSharedMemBytes">Number of shared memory bytes on exit.</param>
        /// <param name="sharedMemBytesIsConst">If true, the returned <paramref name="optSharedMemBytes"/> value is constant w.r.t <code>blkdim</code>.</param>
        private int[] CalculateBlockSize(KernelTransformData ktd, ExpressionTreeNode sharedMemBytes, int maxThreadsPerBlock, int[] constDataDims, CodeAttributeData codeAttributeData, out int optSharedMemBytes, out bool sharedMemBytesIsConst)
        {
            // nonflattenDims defaults to {0, 1} for kernels with more than three dims, so the
            // first branch handles those kernels and attributed kernels. Only 1- to 3-D kernels
            // without the attribute reach the direct search.
            int[] optimalBlockSize;
            int[] nonflattenDims = codeAttributeData.nonflattenDims;

            if (ktd.dims > 3 && nonflattenDims == null)
            {
                // default to this set of dims for n-dims where kernel flattening is disabled
                nonflattenDims = new[] { 0, 1 };
            }

            if (nonflattenDims != null)
            {
                //
                // use greedy approximation for block size as the size of shared memory is a function of the 2d block size.
                //
                var sharedMemBytes2d = sharedMemBytes.DeepCopy();
                // Maps blkdim to a full-length vector in which kept dims read the compact search
                // vector and the other dims are 1. E.g. 4 dims with nonflattenDims [0, 2] give
                // blkdim -> [blkdim[0], 1, blkdim[1], 1], so the inner search varies only the kept
                // dims.
                var pexpr = new ExpressionTreeNode[constDataDims.Length];

                for (int i = 0; i < pexpr.Length; ++i)
                {
                    var idx = Array.IndexOf(nonflattenDims, i);

                    if (idx < 0)
                        pexpr[i] = ExpressionTreeNodeUtils.MakeConstant(1);
                    else
                        pexpr[i] = ExpressionTreeNodeUtils.MakeArrayIndExpr("blkdim", QTypeInfo.Int, ExpressionTreeNodeUtils.MakeConstant(idx));
                }

                var assertingExprs = new Dictionary<string, ExpressionTreeNode>();
                assertingExprs.Add("blkdim",
                    ExpressionTreeNodeUtils.MakeVectorExpr(
                        TypeUtils.VectorType(pexpr.Length, true),
                        pexpr));

                // Works on a deep copy, so the caller's expression keeps its original blkdim
                // references.
                CodeBlock.SubstituteExpressions(assertingExprs, sharedMemBytes2d, false, false);
                SimpleAlgebraicSimplification.Process(sharedMemBytes2d, true);

                optimalBlockSize = new int[nonflattenDims.Length];

                for (int i = 0; i < optimalBlockSize.Length; ++i)
                {
                    // The cap is 64 for the first kept dim when that dim is 0, and 1024 for every
                    // other kept dim.
                    optimalBlockSize[i] = (i == 0 && nonflattenDims[0] == 0) ? 64 : 1024;
                }

                // The known data extents are narrowed to the kept dims. The result is then
                // scattered into a full-length array of 1s; e.g. kept [0, 2] with result [16, 32]
                // gives [16, 1, 32, 1] for 4 dims.
                var optBlkSz = CalculateBlockSize(ktd.compiler.CoreMetaFunctions, ktd.compiler.Settings,
                    sharedMemBytes2d, maxThreadsPerBlock, nonflattenDims.Map(dim => constDataDims[dim]), optimalBlockSize,
                    out optSharedMemBytes, out sharedMemBytesIsConst,
                    ktd.log);

                var blocks = new int[ktd.dims];
                blocks.InitVal(1);

                for (int i = 0; i < optBlkSz.Length; ++i)
                    blocks[nonflattenDims[i]] = optBlkSz[i];

                return blocks;
            }

            if (ktd.dims < 3)
            {
                // Per-dimension caps before data extents are considered. A 3-D kernel caps x at
                // 64, while 1- and 2-D kernels cap only the third slot, which the search never
                // reads because it uses only as many caps as there are kernel dims.
                optimalBlockSize = new int[] { 1024, 1024, 64 };
            }
            else
            {
                optimalBlockSize = new int[] { 64, 1024, 1024 };
            }

            for (int i = 0; i < constDataDims.Length; ++i)
            {
                if (constDataDims[i] == -1)
                    continue;

                int cap;

                // A known extent lowers the cap. Below 8, only the powers of two dividing the
                // extent remain, e.g. 6 = 2 * 3 gives 2 and 4 gives 4. From 8 up, the cap is
                // Math2.NextPow2 of the extent.
                if (constDataDims[i] < 8)
                {
                    // very aggressive!
                    cap = Factors(constDataDims[i]).Where(f => f == 2).Prod();
                }
                else
                {
                    cap = Math2.NextPow2(constDataDims[i]);
                }

                optimalBlockSize[i] = Math.Min(
                    optimalBlockSize[i], cap);

            }

            // With an unknown depth, a 3-D kernel fixes the z size at 1.
            if (ktd.dims == 3 && constDataDims[2] == -1)
            {
                // dynamic nz => dynamic block size in z, as we don't know whats the max block size in that dim
                optimalBlockSize[2] = 1;
            }

            return CalculateBlockSize(
                ktd.compiler.CoreMetaFunctions, ktd.compiler.Settings,
                sharedMemBytes, maxThreadsPerBlock, constDataDims, optimalBlockSize,
                out optSharedMemBytes, out sharedMemBytesIsConst,
                ktd.log);
        }

        /// <summary>
        /// Use a greedy-approximation algorithm to calculate the optimal block size.
        /// </summary>
        /// <param name="sharedMemBytes">Number of shared memory bytes required thats a function of the block size.</param>
        /// <param name="maxThreadsPerBlock">The present limitation on threads per block on the compiler's target platform.</param>
        /// <param name="constDataDims">Number of data dims that are constant.</param>
        /// <param name="blockSizeLimit">A bound on the block size in each dimension.</param>
        /// <param name="optSharedMemBytes">Number of shared memory bytes on exit.</param>
        /// <param name="sharedMemBytesIsConst">If true, the returned <paramref name="optSharedMemBytes"/> value is constant w.r.t <code>blkdim</code>.</param>
        private int[] CalculateBlockSize(
            CoreMetaFunctions coreMetaFunctions, 
            CompilerSettings compilationSettings,
            ExpressionTreeNode sharedMemBytes, 
            int maxThreadsPerBlock,
            int[] constDataDims, 
            int[] blockSizeLimit, 
            out int optSharedMemBytes, out bool sharedMemBytesIsConst, 
            ITransformLogger logger)
        {
            // Searches power-of-two shapes whose product equals the current thread budget. The
            // shared memory expression is evaluated against blkDims, the matrix the evaluation
            // context refers to. MinimizeCost writes each candidate into blkDims in place, so the
            // context sees every candidate without being rebuilt.
            var numDims             = constDataDims.Length;
            var optimalBlockSize    = new int[numDims];
            var blkDims             = new Matrix(new double[numDims], new[] { 1, numDims });

            double worstCost = 0.0;
            double bestCost = 0.0;

            int maxSharedMem = 0;
            int minSharedMem = 0;

            int warpSize            = compilationSettings.GetCUDAWarpSize();
            optSharedMemBytes       = 0;

            // For one dimension, plain blkdim references are rewritten to blkdim[0] so that they
            // read the single entry of the 1x1 blkDims matrix.
            if (numDims == 1)
            {
                var replacementExprs = new Dictionary<string, ExpressionTreeNode>();
                replacementExprs.Add("blkdim",
                    ExpressionTreeNodeUtils.MakeArrayIndExpr("blkdim", QTypeInfo.Int, ExpressionTreeNodeUtils.MakeConstant(0)));

                CodeBlock.SubstituteExpressions(replacementExprs, sharedMemBytes, false, false);
            }

            // Halve the number of threads per block until the block size is feasible, i.e. uses little enough shared memory.
            for (; maxThreadsPerBlock >= warpSize << 1; maxThreadsPerBlock >>= 1)
            {
                // The thread count is halved each round, from the limit down to twice the warp
                // size; e.g. 512 with warp 32 tries 512, 256, 128, 64. budget is its base-2
                // exponent (9 for 512), which MinimizeCost shares out among the dims. The loop
                // stops at the first count whose best shape passes IsUsingTooMuchSharedMemory;
                // otherwise the last tried shape is kept. A limit below twice the warp size
                // searches nothing and leaves all sizes 0.
                int budget = Math2.Log2((uint)maxThreadsPerBlock); // allowed maximum threads

                // Costs and shared memory extremes are reset each round, so they describe only the
                // current budget's candidates.
                worstCost = double.MinValue;
                bestCost = double.MaxValue;

                minSharedMem = int.MaxValue;
                maxSharedMem = 0;

                var sharedMemBytesPostFix = (PostFixExpression)sharedMemBytes;

                var evalContext = new Dictionary<string, QValue>() {
                    { ThreadsPerBlockVar, maxThreadsPerBlock },
                    { "blkdim",           blkDims }
                };

                optSharedMemBytes = 0;

                MinimizeCost(coreMetaFunctions, sharedMemBytesPostFix, blkDims, evalContext, 0, budget,
                    optimalBlockSize, 
                    blockSizeLimit,
                    ref worstCost, ref bestCost,
                    ref maxSharedMem, ref minSharedMem, ref optSharedMemBytes);

                if (!IsUsingTooMuchSharedMemory(compilationSettings, optSharedMemBytes, optimalBlockSize))
                    break;
            }

            // The size is treated as depending on blkdim when the candidates' shared memory varied
            // in the last round, or whenever every data dim is a known positive constant. Only
            // otherwise is sharedMemBytesIsConst set, which lets the caller keep a 2-D or 3-D
            // block size.
            if (maxSharedMem > minSharedMem || constDataDims.All(d => d > 0))
            {
                logger.Log("Block size optimization. " +
                           "Optimal block size=[{0}] (cost={1}). Worst cost={2}",
                                string.Join(", ", optimalBlockSize), bestCost, worstCost);

                sharedMemBytesIsConst = false;
            }
            else
            {
                logger.Log("Block size optimization: shared memory size ({0} bytes) was found to be independent of the block dimensions",
                    minSharedMem);

                sharedMemBytesIsConst = true;
            }

            // optimalBlockSize holds integer copies of the chosen values, so the matrix can be
            // released here after the last evaluation.
            blkDims.Dispose();

            return optimalBlockSize;
        }

        /// <summary>
        /// Rejects a shape whose shared memory is at least half the per-block limit, or which
        /// leaves room for fewer than two concurrent blocks per multiprocessor. E.g. with 65536
        /// bytes per SM, 20000 bytes allows 3 blocks and passes, while 40000 allows 1 and fails.
        /// Zero bytes is divided as 1.
        /// </summary>
        private static bool IsUsingTooMuchSharedMemory(CompilerSettings compilationSettings, int optSharedMemBytes, int[] blkdim)
        {
            var maxBtsPerBlock  = compilationSettings.GetCUDATargetGPUMaxSharedMemoryPerBlock();
            var maxBtsPerMP     = compilationSettings.GetCUDATargetGPUMaxSharedMemoryPerSM();

            // Is it using too much shared memory?
            bool tooMuchSharedMem = false;

            if (optSharedMemBytes >= maxBtsPerBlock / 2)
            {
                tooMuchSharedMem = true;
            }
            else
            {
                var minMaxConcurrentBlocksPerMP = 2;

                var maxConcurrentBlocksPerMP = maxBtsPerMP / Math.Max(1, optSharedMemBytes);

                if (maxConcurrentBlocksPerMP < minMaxConcurrentBlocksPerMP)
                {
                    tooMuchSharedMem = true;
                }
            }

            return tooMuchSharedMem;
        }

        /// <summary>
        /// Depth-first enumeration of power-of-two shapes. Each dim before the last takes 2^b for b
        /// from 0 up to the remaining budget and its cap, and the last dim takes all that is left,
        /// so every shape evaluated has exactly 2^budget threads; e.g. budget 9 in 2-D yields [1,
        /// 512], [2, 256], ... [512, 1]. Shapes whose last dim exceeds its cap are skipped, and the
        /// cheapest shape is copied into optBlkdim.
        /// </summary>
        private void MinimizeCost(CoreMetaFunctions coreMetaFunctions, PostFixExpression sharedMemBytesPostFix, Matrix blkdim,
            Dictionary<string, QValue> context, int index, int budget, int[] optBlkdim, int[] blockSizeLimit, ref double worstCost, ref double bestCost, ref int maxSharedMem, ref int minSharedMem, ref int optSharedMemBytes)
        {
            if (index >= blkdim.numel - 1)
            {
                blkdim[index] = 1 << budget;

                if (blkdim[index] <= blockSizeLimit[index])
                {
                    double cost;

                    // evaluate the cost function...
                    var sharedMemBytesPostFix_ = coreMetaFunctions.Evaluate(sharedMemBytesPostFix, context);
                    cost = sharedMemBytesPostFix_.ToDouble();
                    var sharedMemBytes = (int)cost;

                    // The cost is the shared memory bytes plus the sum of the sizes, plus 500 per
                    // unit by which the last dim (budget is now its exponent) falls below 32. E.g.
                    // [16, 32] costs bytes + 48 while [512, 1] costs bytes + 513 + 15500, so with
                    // equal memory a last dim of at least 32 wins.
                    cost += blkdim.Sum() + 500 * (32 - Math.Min(32, 1 << budget)); // <-- prefer more threads over fewer threads

                    // The minimum and maximum bytes over all shapes evaluated this round feed the
                    // sharedMemBytesIsConst decision in the caller.
                    maxSharedMem = Math.Max(maxSharedMem, sharedMemBytes);
                    minSharedMem = Math.Min(minSharedMem, sharedMemBytes);

                    // The strict comparison keeps the first of several equally cheap shapes, which
                    // in this enumeration order is the one with the smaller earlier dims.
                    if (bestCost > cost)
                    {
                        bestCost = cost;
                        optSharedMemBytes = sharedMemBytes;

                        var blkdim_ = blkdim.raw_ptr<double>();

                        for (int i = 0; i < optBlkdim.Length; ++i)
                        {
                            optBlkdim[i] = (int)blkdim_[i];
                        }
                    }

                    if (worstCost < cost)
                        worstCost = cost;
                }

                return;
            }

            for (int b = 0; b <= budget && (1 << b) <= blockSizeLimit[index]; ++b)
            {
                blkdim[index] = 1 << b;

                MinimizeCost(coreMetaFunctions, sharedMemBytesPostFix, blkdim, context,
                    index + 1, budget - b, optBlkdim, blockSizeLimit, 
                    ref worstCost, ref bestCost, ref maxSharedMem, ref minSharedMem, ref optSharedMemBytes);
            }
        }

        /// <summary>
        /// Trial division returning the prime factors with repeats, in ascending order. E.g. 12
        /// gives [2, 2, 3], and 7 gives [7], because no divisor up to ceil(sqrt 7) = 3 is found and
        /// the leftover 7 is added. Values of 1 or less give an empty list.
        /// </summary>
        private static List<int> Factors(int val)
        {
            // factor val into primes
            var factors = new List<int>();
            int maxfactor = (int)Math.Ceiling(Math.Sqrt(val));
            for (int j = 2; j <= maxfactor && val > 1; ++j)
            {
                for (; (val % j) == 0; val /= j)
                {
                    factors.Add(j);
                }
            }
            if (val > 1)
            {
                factors.Add(val);
            }
            return factors;
        }

        /// <summary>
        /// Attempts to find all scalar variable references or array indexers with unknown sizes
        /// (for the purposes of calculating shared memory sizes).
        /// </summary>
        /// <param name="sharedMemBytes">the expression for shared memory consumption.</param>
        /// <returns>a hash set of variable references or array indexers in <paramref name="sharedMemBytes"/>.</returns>
        private HashSet<ExpressionTreeNode> GetUnknownVariables(ExpressionTreeNode sharedMemBytes)
        {
            // Collects every variable reference or indexer other than blkdim and the
            // threads-per-block placeholder, plus every numel, size or ndims call, without
            // descending into them. A blkdim indexer is descended into, so a variable inside its
            // index is still collected.
            var result = new HashSet<ExpressionTreeNode>();

            sharedMemBytes.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, node =>
            {
                if (node.IsVariableRef(out string name) || node.IsArrayIndexer(out name))
                {
                    if (name != "blkdim" && name != ThreadsPerBlockVar)
                    {
                        result.Add(node);
                        return false; // no more descending
                    }
                }

                if (node.IsFunction(out name))
                {
                    if (name == "numel" || name == "size" || name == "ndims")
                    {
                        result.Add(node);
                        return false; // no more descending
                    }
                }

                return true;
            });

            return result;
        }

        /**
         * Calculate max threads per block based on optimization flags and device limit.
         */
        private int CalculateMaxThreadsPerBlock(Compiler compiler, CodeAttributeData codeAttributeData)
        {
            // The smaller of the `cuda_launch_bounds` value and half the device thread limit; e.g.
            // a device limit of 1024 gives 512 without the attribute, and an attribute of 256
            // gives 256.
            return Math.Min(codeAttributeData.maxThreadsPerBlock ?? Int32.MaxValue,
                            compiler.Settings.GetCUDATargetGPUMaxThreadsPerBlock() / 2);
        }

        /// <summary>
        /// Calculates the amount of shared memory required for a shared memory allocation site.
        /// </summary>
        /// <returns>the number of bytes allocated, possibly in terms of the block size.</returns>
        private ExpressionTreeNode CalculateSharedMemBytes(CodeBlock.EnumByInstructionResult sharedMemAlloc, Compiler compiler, IContextProvider contextProvider, TruthValueSystem TVS, int kernelDims)
        {
            // Builds a postfix byte count: an element size from the allocation function (scalar,
            // complex scalar, or the type given as first argument to the _T variants) times an
            // element count. The count comes from the inferred matrix size, constant size
            // arguments, blkdim as the threads-per-block placeholder, or an assertion-based upper
            // bound. Unbounded terms are left symbolic.
            var sharedMemBytesPostFix   = new PostFixExpressionBuilder();
            var alloc                   = sharedMemAlloc.Expr;

            QTypeInfo type;
            ExpressionTreeNode[] T;
            string getFName = alloc.GetFunctionName();

            if (null != getFName)
            {
                switch (getFName)
                {
                    case "shared":
                    case "shared_zeros":
                        type    = QTypeInfo.Scalar;
                        T       = alloc.children;
                        break;
                    case "cshared":
                    case "cshared_zeros":
                        type    = QTypeInfo.Cscalar;
                        T       = alloc.children;
                        break;
                    case "shared_T":
                    case "shared_zeros_T":
                        type    = LookupElementType(alloc.children[0], compiler, contextProvider);
                        T       = Utils.Subarray(alloc.children, 1, alloc.children.Length - 1);
                        break;
                    default:
                        // Only the allocation functions listed here are sized. Any other name, or
                        // an expression without a function name, throws NotSupportedException,
                        // which leaves Transform after its finally blocks run.
                        throw new NotSupportedException();
                }
            }
            else
            {
                throw new NotSupportedException();
            }

            var elementSize = type.GetMarshalledSize(compiler.Settings.typeEnvironment);

            // When the type system already knows the matrix size, the element count is its product
            // and the size arguments in T are not examined.
            var matrixSize = alloc.TypeInfo.InferMatrixSize();
            int? numShmemElements = matrixSize != null ? matrixSize.Prod() : (int?)null;

            if (numShmemElements.HasValue)
            {
                // Use pad value to avoid bank conflicts in shared memory.
                if (elementSize >= 16)
                {
                    //  Size is a multiple of the bank width
                    sharedMemBytesPostFix.constant(numShmemElements.Value * elementSize);

                }
                else
                {
                    // 16 byte aligned.
                    var SHARED_MEM_BLOCK_WIDTH = 16;
                    // Rounds up to a multiple of 16 bytes; e.g. 10 elements of 4 bytes are 40
                    // bytes, and (40 + 15) & ~15 = 48.
                    sharedMemBytesPostFix.constant(
                        (numShmemElements.Value * elementSize + SHARED_MEM_BLOCK_WIDTH - 1) &
                        ~(SHARED_MEM_BLOCK_WIDTH - 1));
                }
            }
            else if (T.Length == 1)
            {
                var node = T[0];

                // A single size argument is handled by its shape. A constant n gives n * size.
                // blkdim alone gives placeholder * size. blkdim times a constant c gives
                // placeholder * (size * c), e.g. `blkdim * 2` with 8-byte elements gives
                // placeholder * 16. Anything else is reduced to a count and bounded if needed.
                if (node.IsConstantInt(out int constant))
                {
                    sharedMemBytesPostFix.constant(constant * elementSize);
                }
                else if (node.IsVariableRefWithName("blkdim"))
                {
                    sharedMemBytesPostFix.variableRef(ThreadsPerBlockVar);
                    sharedMemBytesPostFix.constant(elementSize);
                    sharedMemBytesPostFix.mul();
                }
                else
                {
                    if (node.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) && node.children.Length == 2 &&
                        ((node.children[0].IsVariableRefWithName("blkdim") && node.children[1].IsConstantInt(out constant)) ||
                         (node.children[1].IsVariableRefWithName("blkdim") && node.children[0].IsConstantInt(out constant))))
                    {
                        sharedMemBytesPostFix.variableRef(ThreadsPerBlockVar);
                        sharedMemBytesPostFix.constant(elementSize * constant);
                        sharedMemBytesPostFix.mul();
                    }
                    else
                    {
                        var bb = sharedMemAlloc.Ins.BasicBlock;

                        var p = new PostFixExpressionBuilder();
                        p.val(node);

                        // A vector size such as [m, n] is reduced with prod, so the count is m *
                        // n; constant folding may then turn it into a plain scalar.
                        if (node.TypeInfo.IsVector())
                            p.function("prod", 1);

                        var subst = (ExpressionTreeNode)p;

                        CodeBlock.PrecalculateConstants(subst);

                        if (subst.IsConstantScalar())
                        {
                            sharedMemBytesPostFix.val(subst);
                            sharedMemBytesPostFix.constant(elementSize);
                            sharedMemBytesPostFix.mul();
                        }
                        else
                        {
                            // With an assertion-derived bound the whole count becomes its ceiling,
                            // e.g. a bound of 99.5 with 4-byte elements gives the constant 400.
                            // Without a bound the symbolic count stays, and is later reported as
                            // unknown.
                            var interval = TVS.GetUpperBound(bb, subst);

                            if (interval.HasValue)
                            {
                                sharedMemBytesPostFix.constant(elementSize * (int)Math.Ceiling(interval.Value));
                            }
                            else
                            {
                                sharedMemBytesPostFix.val(subst);
                                sharedMemBytesPostFix.constant(elementSize);
                                sharedMemBytesPostFix.mul();
                            }
                        }
                    }
                }
            }
            else
            {
                // extract constants from T:
                var bb              = sharedMemAlloc.Ins.BasicBlock;
                var subExprBuilder  = new PostFixExpressionBuilder();

                // Several size arguments are split into a constant factor and a symbolic product.
                // Literal scalars and bounded dims multiply into scalar, with bounds truncated to
                // int here. blkdim in a 1-D kernel counts one placeholder factor. The other dims
                // add their non-constant parts to subExprBuilder after ExtractConstantFactors
                // moves their constant factors into scalar.
                int productOfDimCtor    = 0;
                int scalar              = elementSize;
                int index               = 0;

                foreach (var dim in T)
                {
                    if (dim.symbol.type == SymbolTypes.Scalar)
                    {
                        scalar *= Convert.ToInt32(dim.symbol.value);
                        continue;
                    }

                    if (dim.IsVariableRefWithName("blkdim") && kernelDims == 1)
                    {
                        productOfDimCtor++;
                        continue;
                    }

                    if (bb != null)
                    {
                        var interval = TVS.GetUpperBound(bb, dim);

                        if (interval.HasValue)
                        {
                            scalar *= (int)interval.Value;
                            continue;
                        }
                    }

                    // The copy keeps the allocation's own argument unchanged when
                    // ExtractConstantFactors rewrites the node.
                    var dimExpr = dim.DeepCopy();

                    ExtractConstantFactors(dimExpr, ref scalar);

                    subExprBuilder.val(dimExpr);

                    if (index++ > 0)
                        subExprBuilder.mul();
                }

                // When every dim was absorbed, the count is scalar times one placeholder per 1-D
                // blkdim argument; e.g. 4-byte elements with arguments (2, blkdim) in a 1-D kernel
                // give 8 * placeholder.
                if (index == 0)
                {
                    sharedMemBytesPostFix.constant(scalar);

                    // apply remaining constants
                    while (productOfDimCtor-- > 0)
                    {
                        sharedMemBytesPostFix.variableRef(ThreadsPerBlockVar); // `mul` will enforce ToInt32
                        sharedMemBytesPostFix.mul();
                    }
                }
                else
                {
                    var subExpr = (ExpressionTreeNode)subExprBuilder;

                    // The combined symbolic product is bounded once more as a whole; e.g. scalar
                    // 16 and a product bound of 100 give the constant 1600.
                    var interval = TVS.GetUpperBound(bb, subExpr);

                    if (interval.HasValue)
                    {
                        sharedMemBytesPostFix.constant(scalar * (int)Math.Ceiling(interval.Value));
                    }
                    else
                    {
                        sharedMemBytesPostFix.constant(scalar);
                        sharedMemBytesPostFix.val(subExpr);
                        sharedMemBytesPostFix.mul();
                    }

                    // apply remaining constants
                    while (productOfDimCtor-- > 0)
                    {
                        sharedMemBytesPostFix.variableRef(ThreadsPerBlockVar); // `mul` will enforce ToInt32
                        sharedMemBytesPostFix.mul();
                    }
                }
            }

            // pad only if we don't have a constant for allocation size.
            if (numShmemElements == null && elementSize < 8)
            {
                // For counts not known from the type and elements under 8 bytes, the expression x
                // becomes ((x + 15) shr Math2.Log2(16)) * 16, rounding up to 16 bytes like the
                // constant case. E.g. x = 40 gives 55 >> 4 = 3, and 3 * 16 = 48.
                sharedMemBytesPostFix.constant(15);
                sharedMemBytesPostFix.add();
                sharedMemBytesPostFix.constant(Math2.Log2(16));
                sharedMemBytesPostFix.function("shr", 2);
                sharedMemBytesPostFix.constant(16);
                sharedMemBytesPostFix.mul();
            }

            return (ExpressionTreeNode)sharedMemBytesPostFix;
        }

        /// <summary>
        /// Tries to move down the sub-tree containing constants from variable references closer to the 
        /// tree's root so that some of the constants will be pre-evaluated in the block size optimization code.
        /// </summary>
        /// <remarks>Example: Assume scalars `x`, `y`. Changes: `(x * 3) * (y * 5)` to: `(x * y) * (3 * 5)`.</remarks>
        private bool ExtractConstantFactors(ExpressionTreeNode node, ref int prod)
        {
            // Only the direct operands of a top-level multiply are inspected. Integer constants
            // are multiplied into prod, and the node is rewritten to the product of the other
            // operands, or to 1 if none remain; e.g. `n * 4` with prod 16 leaves `n` and prod 64.
            // Returns false and leaves the node alone when it is not a multiply or has no constant
            // operand.
            if (node.symbol.IsOperator(OperatorTypes.OP_MULTIPLY))
            {
                var subExpr = new PostFixExpressionBuilder();

                int intVal;
                int newProduct = 1;
                int numNonConstantOperands = 0;

                foreach (var operand in node.children)
                {
                    if (operand.IsConstantInt(out intVal))
                    {
                        newProduct *= intVal;
                    }
                    else
                    {
                        subExpr.val(operand);
                        if (++numNonConstantOperands >= 2)
                            subExpr.mul();
                    }
                }

                if (numNonConstantOperands < node.children.Length)
                {
                    prod *= newProduct;

                    if (numNonConstantOperands == 0)
                        node.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
                    else
                        node.CopyFrom((ExpressionTreeNode)subExpr);

                    return true;
                }
            }

            return false;
        }

        private static QTypeInfo LookupElementType(ExpressionTreeNode T, Compiler compiler, IContextProvider contextProvider)
        {
            // Resolves the element type argument of the _T allocations, in this order: a type
            // value held as a constant, the type of a variable the compiler can locate, or a
            // parsed type name. Anything else throws GenericCompilerException, which aborts
            // Transform.
            QTypeInfo elementType;

            if (T.TypeInfo.constantValue != null)
            {
                // variable is a type id (e.g. int24, float, ..)
                elementType = (QTypeInfo)T.TypeInfo.constantValue.Value;
            }
            else if (T.IsVariableRef(out string variable) && compiler.LocateVariable(variable, out Compiler.VariableInfo sizeInfo))
            {
                // variable is a calculated at runtime.
                elementType = sizeInfo.TypeInfo;
            }
            else if (T.IsTypeNameRef())
            {
                elementType = contextProvider.ParseType((string)T.symbol.value, true);
            }
            else
            {
                throw new GenericCompilerException("Could not resolve type: `{0}`", T);
            }

            return elementType;
        }

        public IEnumerable<CodeBlock.EnumByInstructionResult> EnumSharedMemAllocations(CodeBlock cb)
        {
            // Scans all function calls in the current range and keeps those that
            // SharedMemPromotionTransform recognizes as shared allocations. Transform calls it
            // with the range narrowed to one sub-block.
            return cb.EnumFunctionCallsByInstruction(null)
                                .Where(result => FunctionTransforms.SharedMemPromotionTransform.IsSharedMemFunction(result.Expr.GetFunctionName()));
        }

        private static int ComputeCUDALaunchBounds(ExpressionTreeNode bounds)
        {
            // Compute max threads per block via launch bounds
            ExpressionTreeNode numThreadsPerBlock =
                ExpressionTreeNodeUtils.MakeFunctionExpr("prod", QTypeInfo.Int, bounds);

            // Returns the product of the bound components when it folds to an integer, e.g. [16,
            // 16] gives 256. Otherwise it returns Int32.MaxValue, the sentinel Transform tests to
            // skip the attribute.
            CodeBlock.PrecalculateConstants(numThreadsPerBlock);

            if (numThreadsPerBlock.IsConstantInt(out int intVal))
                return intVal;

            return Int32.MaxValue;
        }
    }
}
