using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;

namespace Quasar.Compiler.KernelTransforms
{
    /// <summary>
    /// Registers the class as a kernel transform and declares KernelDataAccessScout as a
    /// requirement. The description string is what the attribute carries; the class itself is
    /// driven through Transform.
    /// </summary>
    [KernelTransform("Parallel reduction transform"), Description(@"Converts loops with the atomic accumulation pattern to the more
                   efficient parallel reduction algorithm."),
     Requires(typeof (KernelDataAccessScout))]
    internal class ParallelReductionTransform : KernelTransformBase
    {
        #region Private helper classes

        /// <summary>
        /// Chooses the shape of statement that GenerateSharedMemAccumulation emits. Within this
        /// class it is only called with the default Reduction value, which combines element
        /// `$index` with element `$index + $bit`. Upsweep also shifts the target by `$bit`, and
        /// Downsweep swaps partial values through the private accumulator copy.
        /// </summary>
        protected enum SharedMemAccumulationTypes
        {
            Reduction,
            Upsweep,
            Downsweep
        }

        /// <summary>
        /// Default and SharedMemory share the value 0, so any test against Default also matches
        /// SharedMemory, and Enum.TryParse of an unknown name falls back to it. WarpShuffle uses
        /// the cloned shuffle templates, and AtomicOp makes every thread combine its private copy
        /// directly into the accumulator without a shared-memory stage.
        /// </summary>
        protected enum Algorithm
        {
            Default = 0,
            SharedMemory = 0,
            WarpShuffle,
            AtomicOp,
        }

        /// <summary>
        /// PinnedHostMem marks an accumulator whose per-block partial results go to a host-memory
        /// buffer. Host code inserted around each `parallel_do` reduces that buffer after the call.
        /// </summary>
        protected enum AcceleratorType
        {
            Default,
            PinnedHostMem
        }

        /// <summary>
        /// Batched means all accumulators share one bins array named `$bins` and are told apart by
        /// their offset. Single gives each accumulator its own bins array, suffixed with its index,
        /// and always uses offset 0 inside it.
        /// </summary>
        protected enum GeneratorTypes
        {
            Batched,
            Single
        }

        /// <summary>
        /// Holds everything about one accumulated expression that the generators need: where it
        /// lives, how to combine values, how many elements it has and which algorithm reduces it.
        /// The readonly fields are fixed at discovery time, while binsName, algorithm and
        /// acceleratorType can still be changed afterwards, as IsEligable does for acceleratorType.
        /// </summary>
        protected sealed class AccumulatorInfo
        {
            /// <summary>
            /// Grid block in which the accumulator attribute was found; Transform uses it to hand
            /// each grid block only its own accumulators.
            /// </summary>
            public readonly InstructionRange gridBlock;
            /// <summary>
            /// The original accumulator expression, either a plain variable or an array element
            /// with constant indices; it is also the dictionary key in IsEligable.
            /// </summary>
            public readonly ExpressionTreeNode lhs;
            public readonly ExpressionTreeNode rhs;
            /// <summary>
            /// Position in discovery order, starting at 0; it names the private copy and, in Single
            /// mode, the bins array.
            /// </summary>
            public readonly int index;
            /// <summary>
            /// Start row of this accumulator inside a shared Batched bins array; IsEligable always
            /// passes 0.
            /// </summary>
            public readonly int offset;
            public readonly KTypeId typeId;
            /// <summary>
            /// 1 for scalar accumulators, otherwise the element count of the vector, for example 3
            /// for a three-element vector.
            /// </summary>
            public readonly int length;
            public readonly OperatorTypes opType;
            /// <summary>
            /// Always null as built by IsEligable, because accumulators with a `prefixdim`
            /// parameter are skipped there.
            /// </summary>
            public readonly ExpressionTreeNode prefixDim;
            /// <summary>
            /// Element type used for the bins array and for slices: the accumulator's own type for
            /// scalars and its element type for vectors.
            /// </summary>
            public readonly QTypeInfo elemType;

            /// <summary>
            /// Starts as the shared `$bins` name; GetBinsName adds the index in Single mode.
            /// </summary>
            public string binsName = BINS_NAME;
            public Algorithm algorithm;
            public AcceleratorType acceleratorType;

            public AccumulatorInfo(InstructionRange gridBlock, ExpressionTreeNode lhs, int index, int offset,
                                   KTypeId typeId, QTypeInfo elemType, int length, OperatorTypes opType,
                                   ExpressionTreeNode prefixDim = null,
                                   Algorithm algorithm = Algorithm.Default,
                                   AcceleratorType acceleratorType = AcceleratorType.Default,
                                   ExpressionTreeNode rhs = null)
            {
                this.gridBlock = gridBlock;
                this.lhs = lhs;
                this.index = index;
                this.offset = offset;
                this.typeId = typeId;
                this.elemType = elemType;
                this.length = length;
                this.opType = opType;
                this.prefixDim = prefixDim;
                this.algorithm = algorithm;
                this.acceleratorType = acceleratorType;
                this.rhs = rhs;
            }

            /// <summary>
            /// Name of the private per-thread copy that replaces the accumulator inside the loop;
            /// index 2 gives `$accum2`.
            /// </summary>
            public string NewName { get { return ACCUM_NAME + index; } }

            /// <summary>
            /// Batched mode returns the shared name unchanged; Single mode appends the index, so
            /// the accumulator with index 1 uses `$bins1`.
            /// </summary>
            public string GetBinsName(GeneratorTypes generatorType)
            {
                return generatorType == GeneratorTypes.Batched
                           ? binsName
                           : binsName + index;
            }

            /// <summary>
            /// A Single-mode bins array holds only this accumulator, so its rows start at 0
            /// whatever the stored offset is.
            /// </summary>
            public int GetOffset(GeneratorTypes generatorType)
            {
                return generatorType == GeneratorTypes.Single ? 0 : offset;
            }
        }
        #endregion

        /// <summary>
        /// Set at the start of Transform, before any initializer is built, because
        /// GenerateCodeToInitializeAccumulator reads the scalar min and max values from it.
        /// </summary>
        protected TypeEnvironment typeEnvironment;

        #region Transform-specific constants
        /// <summary>
        /// Names of the generated temporaries and shared arrays. They start with `$`, so they are
        /// kept apart from ordinary variable names of the kernel.
        /// </summary>
        private const string BINS_NAME = "$bins";
        private const string BIT_NAME = "$bit";
        private const string ACCUM_NAME = "$accum";
        private const string INDEX_NAME = "$index";
        private const string THREADIDX_NAME = "$thread_idx";
        private const string WARPIDX_NAME = "$warp_idx";
        #endregion

        /// <summary>
        /// Three code templates built once by InitTemplates and shared across all instances. They
        /// are only ever cloned before substitution, so the stored originals stay unchanged between
        /// uses.
        /// </summary>
        static CodeBlock[] templates;

        /// <summary>
        /// Runs the cheap rejections first, each of which logs a reason and returns false. It then
        /// scans every grid block of the kernel body for `kernel_accumulator` attributes. On an
        /// early return the out values are an empty dictionary, null grid blocks and Batched; the
        /// scanned generator type is only written after the scan completes. The result is true only
        /// when at least one accumulator was recorded.
        /// </summary>
        private bool IsEligable(KernelTransformData ktd,
                                out Dictionary<ExpressionTreeNode, AccumulatorInfo> _accumulators,
                                out InstructionRange[] gridBlocks,
                                out GeneratorTypes _generatorType)
        {
            // Every AccumulatorInfo built here gets this offset, so all rows in a shared bins
            // array start at 0.
            const int offset = 0;
            // The ContainsKey checks below rely on this comparer to recognise a repeated attribute
            // for the same accumulator expression, so that it is recorded only once.
            var accumulators = new Dictionary<ExpressionTreeNode, AccumulatorInfo>(new TypelessExpressionTreeNodeEqualityComparer());
            var generatorType = GeneratorTypes.Single;
            _accumulators = accumulators;
            _generatorType = GeneratorTypes.Batched;
            gridBlocks = null;

            if (IsDisabled(ktd, "parallel_reduction"))
            {
                ktd.log.Log("The parallel reduction transform is disabled by {{!kernel_transform disable=\"parallel_reduction\"}}.");
                return false;
            }

            // Kernels processed as parallel-do regions are rejected; the transform only handles
            // the parallel loop form.
            if ((ktd.flags & KernelFlags.ProcessParallelDoRegions) > 0)
            {
                ktd.log.Log("The parallel reduction transform is only applicable to parallel loops.");
                return false;
            }

            // Reduction code is later spliced around these statements, so at least one
            // `parallel_do` must be known.
            if (ktd.parallelDos.Length == 0)
            {
                ktd.log.Log("`parallel_do` statement could not be uniquely identified.");
                return false;
            }

            if (ktd.outerFunctionType != FunctionTypes.HostFunction)
            {
                ktd.log.Log("Parallel reduction transform is (currently) only supported for host functions!");
                return false;
            }

            // The kernel function gains extra arguments and a new body, which would break other
            // callers that use the same function directly.
            if (ktd.flags.HasFlag(KernelFlags.KeepUniqueKernelFunction))
            {
                ktd.log.Log("The parallel reduction transform is disabled due to the kernel function being accessed outside a `parallel_do` or `serial_do` statement.");
                return false;
            }

            // The pinned-host-memory path emits calls to `sum` on the host, and a local variable
            // with that name would interfere with them.
            if (ktd.variables.ContainsKey("sum"))
            {
                ktd.log.Log("`sum` is used as a variable, which interferes with the `sum` function when applying a parallel reduction transform. Please rename `sum`.");
                return false;
            }

            // The transform adds its own `coalesced_threads` argument and barriers, so kernels
            // that already take cooperative threading parameters are excluded.
            if (ktd.function.descriptor.inArgs.Any(KernelFunctionDefs.IsCooperativeThreadingParam))
            {
                ktd.log.Log("Parallel reduction is disabled for functions that use cooperative threading operations.");
                return false;
            }

            // The check only runs when the size is known at compile time. For example dimensions
            // [8, 16] give 128, which is below 256 and rejects the kernel, while a size known only
            // at run time lets the kernel pass this check.
            var dataDimensions = GetDataDimsExpr(ktd.dataDimensions);
            int dataDimensionsProduct;
            if (GetDataDimsProduct(dataDimensions, out dataDimensionsProduct))
            {
                if (dataDimensionsProduct < 256)
                {
                    ktd.log.Log("The data dimensions ({0}) are too small for the parallel reduction to have performance benefits", dataDimensions.ToString());
                    return false;
                }
            }

            // Restricts the search to the kernel body without its last instruction. This push is
            // matched by the pop after the grid-block loop, and each grid block pushes and pops
            // its own range inside it.
            ktd.codeBlock.PushRange(ktd.kernelBody.WithoutLast);
            // The array is materialized because it is returned to Transform, which walks the same
            // grid blocks again.
            gridBlocks = ktd.codeBlock.EnumGridBlocks().ToArray();
            var numGridBlocks = gridBlocks.Length;

            var enableWarpShuffling = ktd.compiler.Settings.CUDATargetEnableWarpShuffling;

            // Only the ordinary kernel arguments are kept here, because IsEligableForPinnedHostMem
            // matches the accumulator against them by name.
            var filteredArgs = ktd.function.descriptor.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray();

            foreach (var gridBlock in gridBlocks)
            {
                try
                {
                    // Narrows the attribute filter to one grid block; the matching pop in the
                    // finally block keeps the range stack balanced even if a cast below throws.
                    ktd.codeBlock.PushRange(gridBlock);
                    // The callback is only used to read `kernel_accumulator` attributes and record
                    // their parameters; every other attribute is left untouched.
                    ktd.codeBlock.FilterCodeAttributes(attr =>
                    {
                        var found = false;
                        if (attr.name == "kernel_accumulator")
                        {
                            var accumulator = (ExpressionTreeNode)attr.@params["name"];
                            var opType = (string)attr.@params["type"];
                            var algorithm = (string)attr.@params["algorithm"];

                            // The operator text is looked up by its position in the compiler's
                            // operator list, and that position is cast to OperatorTypes through a
                            // byte.
                            var operation = (OperatorTypes)(byte)ExpressionCompiler.FindString(opType, ExpressionCompiler.operatorList);
                            var accumulatorTypeId = ExpressionCompiler.GetTypeId(accumulator.TypeInfo);

                            var rhs = (ExpressionTreeNode)attr.@params["rhs"];
                            var reductionDim = (ExpressionTreeNode)attr.@params["reductiondim"];
                            var prefixDim = (ExpressionTreeNode)attr.@params["prefixdim"];

                            // The default is WarpShuffle only when warp shuffling is enabled and
                            // the target includes none of OpenCL, CPU or ARM OpenCL; otherwise it
                            // is SharedMemory.
                            var accumulatorAlgorithm = enableWarpShuffling && (ktd.TargetPlatform & (PlatformTargets.OpenCL | PlatformTargets.CPU | PlatformTargets.ARM_OpenCL)) == 0
                                                           ? Algorithm.WarpShuffle
                                                           : Algorithm.SharedMemory;

                            // Reductions over a chosen dimension or prefix sums are not handled by
                            // this transform, so such attributes are passed over.
                            if (reductionDim != null || prefixDim != null)
                                return CodeAttributeAction.None;

                            // An explicit `algorithm` parameter overrides the platform default. A
                            // name that fails to parse leaves the result as 0, which is
                            // SharedMemory.
                            if (algorithm != null)
                            {
                                Enum.TryParse(algorithm, ignoreCase: true, result: out accumulatorAlgorithm);
                            }

                            // An indexed accumulator needs constant indices so that one fixed
                            // element is reduced; an index such as `a[i]` makes the attribute be
                            // passed over.
                            if (accumulator.IsArrayIndexer())
                            {
                                if (accumulator.children.Any(child => !child.IsConstantScalar()))
                                {
                                    return CodeAttributeAction.None;
                                }
                            }

                            if (rhs != null && rhs.IsArrayIndexer() && rhs.children.Length == 1 && rhs.children[0].IsConstantScalarWithValue(0))
                            {
                                //'rhs' (the accumulator initializer) is a degenerate case because the sink accumulator cannot be determined
                                //on the host as the host does not invoke the kernel function.
                                return CodeAttributeAction.None;
                            }

                            // Only the scalar and vector type kinds listed here are recorded; any
                            // other kind falls through without an entry.
                            switch (accumulatorTypeId)
                            {
                                case KTypeId.iscalar:
                                case KTypeId.scalar:
                                case KTypeId.cscalar:
                                {
                                    // The first attribute for an expression wins. Later attributes
                                    // for the same expression keep the existing grid block,
                                    // algorithm and index.
                                    if (!accumulators.ContainsKey(accumulator))
                                    {
                                        // The index is the current count, so accumulators are
                                        // numbered 0, 1, 2 in the order they are found.
                                        accumulators.Add(accumulator,
                                            new AccumulatorInfo(
                                                gridBlock: gridBlock,
                                                lhs: accumulator,
                                                index: accumulators.Count,
                                                offset: offset,
                                                typeId: accumulatorTypeId,
                                                elemType: accumulator.TypeInfo,
                                                length: 1,
                                                opType: operation,
                                                algorithm: accumulatorAlgorithm
                                                ));

                                        // Pinned host memory is considered only when the kernel
                                        // has exactly one grid block, and only if the separate
                                        // eligibility test also passes.
                                        if (numGridBlocks == 1 && IsEligableForPinnedHostMem(ktd, accumulators[accumulator], filteredArgs))
                                            accumulators[accumulator].acceleratorType = AcceleratorType.PinnedHostMem;
                                    }
                                    break;
                                }
                                case KTypeId.vec:
                                case KTypeId.ivecX:
                                case KTypeId.cvec:
                                {
                                    // The element count is the product of the inferred matrix
                                    // size; for example a 1×3 vector gives 3.
                                    var numel = accumulator.TypeInfo.InferMatrixSize().Prod();

                                    if (!accumulators.ContainsKey(accumulator))
                                    {
                                        accumulators.Add(accumulator,
                                            new AccumulatorInfo(
                                                gridBlock: gridBlock,
                                                lhs: accumulator,
                                                index: accumulators.Count,
                                                offset: offset,
                                                typeId: accumulatorTypeId,
                                                elemType: accumulator.TypeInfo.GetElementType(),
                                                length: numel,
                                                opType: operation,
                                                algorithm: accumulatorAlgorithm
                                                ));

                                        if (numGridBlocks == 1 && IsEligableForPinnedHostMem(ktd, accumulators[accumulator], filteredArgs))
                                            accumulators[accumulator].acceleratorType = AcceleratorType.PinnedHostMem;
                                    }

                                    // A four-element vector accumulator switches the generator to
                                    // Single, so it gets its own bins array.
                                    if (numel == 4)
                                        generatorType = GeneratorTypes.Single;

                                    break;
                                }
                            }

                            if (accumulatorTypeId != KTypeId.scalar || accumulatorTypeId != KTypeId.vec)
                                generatorType = GeneratorTypes.Single;
                        }

                        return found ? CodeAttributeAction.Delete : CodeAttributeAction.None;
                    }, false);
                }
                finally
                {
                    // Pops this grid block's range whether or not the callback threw.
                    ktd.codeBlock.PopRange();
                }
            }
            ktd.codeBlock.PopRange();

            // The generator type is reported only once every grid block has been scanned.
            _generatorType = generatorType;

            if (accumulators.Count > 0)
                return true;

            ktd.log.Log("The kernel function did not exhibit the atomic-add accumulation pattern required for this transform.");
            return false;
        }

        /// <summary>
        /// Builds the warp-shuffle templates on first use. Template 0 computes a linear thread
        /// index and a warp index at 32 threads per warp. Template 1 reduces each warp by shuffling
        /// down 16, 8, 4, 2 and 1 lanes, and lane 0 stores the warp's result in `$bins[$bin_idx,
        /// $warp_idx]`. Template 2 makes the first warp load one warp result per lane, use 0 for
        /// lanes beyond the warp count, and reduce again.
        /// </summary>
        private static void InitTemplates()
        {
            // Building happens only once; the templates persist in the static field for every
            // later transform.
            if (templates != null)
                return;
            templates = new[]
            {
                new CodeBlock(@"
                    if dims==1
                        $thread_idx = blkpos
                    else
	                    $thread_idx = pos2ind(blkdim, blkpos)
                    endif
	                $warp_idx = int($thread_idx / 32)
                    ", true),

                new CodeBlock(@"
                    $accum0__=coalesced_threads.shfl_down($accum0,16) 
                    $accum0__=coalesced_threads.shfl_down($accum0,8) 
                    $accum0__=coalesced_threads.shfl_down($accum0,4) 
                    $accum0__=coalesced_threads.shfl_down($accum0,2) 
                    $accum0__=coalesced_threads.shfl_down($accum0,1) 
		
                    if coalesced_threads.thread_idx==0 
		                $bins[$bin_idx, $warp_idx] = $accum0
	                endif", true),

                new CodeBlock(@"	
	                if $thread_idx < 32
                        if $thread_idx < int(prod(blkdim)/32)
                            $accum0 = $bins[$bin_idx, $thread_idx]
                        else
			                $accum0 = 0
		                endif
		                for i = int(ceil(log2(float(prod(blkdim)/32))))-1..-1..0
			                {!unroll}
			                $accum0__=coalesced_threads.shfl_down($accum0,shl(1, i)) 			
		                endfor
	                endif", true)
            };
        }

        /// <summary>
        /// Accepts an accumulator for the pinned host buffer only when it names one of the ordinary
        /// kernel arguments and covers all of that variable. It must also use the shared-memory or
        /// warp algorithm, one of the four operators that GetAggregationFunctionForOperator can
        /// fold on the host, and a kernel of at most three dimensions.
        /// </summary>
        private bool IsEligableForPinnedHostMem(KernelTransformData ktd, AccumulatorInfo accumulator,
                                               ArgumentDecl[] filteredArgs)
        {
            var accArg = Array.FindIndex(filteredArgs, arg => arg.name == accumulator.lhs.GetVariableName());

            // A local accumulator has no host-side argument to redirect, so it is not eligible.
            if (accArg < 0)
                return false;

            // Both element counts must be known and equal. Accumulating into `a[0]` of a
            // three-element `a` gives 1 against 3 and is rejected, because the host-side fold
            // would overwrite the whole argument.
            if (accumulator.lhs.IsArrayIndexer())
            {
                
                int accNumel, lhsNumel;
                if (!accumulator.lhs.TypeInfo.TryInferNumel(out accNumel) ||
                    !ktd.GetLocalVariableType(accumulator.lhs.GetVariableName()).TryInferNumel(out lhsNumel) ||
                    accNumel != lhsNumel)
                    return false;
            }

            if (accumulator.algorithm != Algorithm.SharedMemory && accumulator.algorithm != Algorithm.WarpShuffle)
                return false;

            // These four operators are the only ones GetAggregationFunctionForOperator maps to a
            // host function; any other operator would throw there.
            if (accumulator.opType != OperatorTypes.OP_ADD && accumulator.opType != OperatorTypes.OP_MULTIPLY &&
                accumulator.opType != OperatorTypes.OP_MAX && accumulator.opType != OperatorTypes.OP_MIN)
                return false;

            if (ktd.dims >= 4)
                return false;

            return true;
        }

        /// <summary>
        /// Checks eligibility, then adds kernel arguments, calls ProcessGridBlock for each grid
        /// block and finally declares the temporaries. It returns false without changing anything
        /// when IsEligable fails, and true after the rewrite.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            // Must be set before ProcessGridBlock runs, because the initializers for min and max
            // read scalar limits from it.
            typeEnvironment = ktd.compiler.Settings.typeEnvironment;

            Dictionary<ExpressionTreeNode, AccumulatorInfo> accumulators;
            GeneratorTypes generatorType;
            InstructionRange[] gridBlocks;
            if (!IsEligable(ktd, out accumulators, out gridBlocks, out generatorType))
                return false;

            var lineNumber = ktd.lineNumber;
            var nDims = ktd.dims;

            ktd.log.Log("Auto converted to parallel reduction algorithm with accumulator(s) `{0}`.", string.Join("`, `", accumulators.Keys.Select(node => node.ToString())));

            // These flags are the union over all accumulators. They decide which arguments,
            // barriers and epilogue sections are generated for every grid block.
            var useWarpShuffle = accumulators.Any(acc => acc.Value.algorithm == Algorithm.WarpShuffle);
            // Default equals SharedMemory, so this is true whenever any accumulator uses
            // shared-memory bins.
            var useSharedMem = accumulators.Any(acc => acc.Value.algorithm == Algorithm.Default);
            var useAtomicAdd = accumulators.Any(acc => acc.Value.algorithm == Algorithm.AtomicOp);
            var usePinnedHostMem = accumulators.Any(acc => acc.Value.acceleratorType == AcceleratorType.PinnedHostMem) && !IsAutoGeneratedReductionKernel(ktd);

            InitTemplates();

            // Deletes every `kernel_tiling` attribute in the kernel body before it is rewritten.
            DisableKernelTilingTransform(ktd);

            var f = ktd.function;
            var kernelCall = f.ReturnNode;
            var newArgs = new Dictionary<string, ArgumentDecl>();
            // Every reduction needs the thread position and block size as const integer vectors
            // with one component per dimension.
            newArgs.Add("blkpos",
                        new ArgumentDecl("blkpos", TypeUtils.VectorType(nDims, AccessModifiers.@const, true)));
            newArgs.Add("blkdim",
                        new ArgumentDecl("blkdim", TypeUtils.VectorType(nDims, AccessModifiers.@const, true)));

            //Add 'coalesced_thread_group' as an argument (if necessary)
            if (useWarpShuffle)
            {
                // The warp templates call `coalesced_threads.shfl_down`, so the thread group must
                // be passed in. Single mode is forced because the templates refer to each
                // accumulator's own bins array through GetBinsName.
                newArgs["coalesced_threads"] = new ArgumentDecl("coalesced_threads", ktd.LookupType("thread_block"));
                generatorType = GeneratorTypes.Single;
            }

            if (usePinnedHostMem)
            {
                // The block index picks each block's row in the pinned buffer. In one dimension
                // `blkidx` is already that row; otherwise `blkcnt` is needed to linearize it with
                // pos2ind.
                newArgs["blkidx"] = new ArgumentDecl("blkidx", TypeUtils.VectorType(nDims, AccessModifiers.@const, true));
                if (ktd.dims > 1)
                    newArgs["blkcnt"] = new ArgumentDecl("blkcnt", TypeUtils.VectorType(nDims, AccessModifiers.@const, true));
            }

            // The predicate is false for an existing argument that has the same name as one in
            // newArgs, and the new declarations are passed in alongside it.
            ktd.ModifyKernelFunctionArgs(arg => !newArgs.ContainsKey(arg.name), newArgs: newArgs.Values.ToArray());
            // Both the shared-memory and the warp paths emit thread-block barriers, so the
            // function is flagged for synchronization; atomic-only kernels leave the flags
            // unchanged.
            ktd.function.descriptor.flags |= (useSharedMem || useWarpShuffle)
                                                 ? FunctionFlags.UseSynchronization
                                                 : 0;

            try
            {
                // The same body range that IsEligable scanned; it is popped in the finally block
                // below.
                ktd.codeBlock.PushRange(ktd.kernelBody.WithoutLast);

                foreach (var gridBlock in gridBlocks)
                {
                    // The range returned here is what ProcessGridBlock treats as the grid block
                    // when it inserts code before and after it.
                    var parallelReductionSnippet = SetupSharedMemAdjustGridBlock(ktd, ktd.codeBlock, gridBlock, lineNumber);

                    // Each grid block is given only the accumulators whose recorded grid block
                    // compares equal to this one with `==`.
                    var accumulatorsWithinThisGridBlock = accumulators.Where(acc => acc.Value.gridBlock == gridBlock)
                        .ToDictionary(acc => acc.Key, acc => acc.Value);

                    //== STEP 4 ==//
                    //Generate IR to setup parallel reduction across thread blocks

                    ProcessGridBlock(ktd, accumulatorsWithinThisGridBlock, generatorType, lineNumber, parallelReductionSnippet,
                                     nDims, useWarpShuffle, useSharedMem, useAtomicAdd, usePinnedHostMem);
                }

                // The pinned path changed argument types and rewrote assignments, so the
                // function's expression and type are refreshed afterwards.
                if (usePinnedHostMem)
                {
                    f.UpdateExpression();
                    f.UpdateFunctionType();
                }
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }

            //== STEP 5: ==//
            //Instantiate any new variables
            ktd.AddLocalVariable(BIT_NAME, QTypeInfo.Int, LoopVariableClassification.Temp);
            // `$bit` and `$index` drive the tree loops from GenerateParallelReductionBlocks, and
            // the private accumulator copies get the original accumulator types.
            ktd.AddLocalVariable(INDEX_NAME, QTypeInfo.Int, LoopVariableClassification.Temp);

            foreach (var node in accumulators)
                ktd.AddLocalVariable(node.Value.NewName, node.Key.TypeInfo, LoopVariableClassification.Temp);

            return true;
        }

        /// <summary>
        /// Rewrites one grid block. It puts a prologue before the block that initializes each
        /// private copy to the operator's identity value and opens a grid group. Inside the block
        /// it retargets accumulating assignments to the private copies. After the block it adds an
        /// epilogue that closes the group, allocates bins, reduces across the thread block and
        /// writes results back, directly or through the pinned host buffer.
        /// </summary>
        private void ProcessGridBlock(KernelTransformData ktd,
                                      Dictionary<ExpressionTreeNode, AccumulatorInfo> accumulators,
                                      GeneratorTypes generatorType, LineNumberRange lineNumber,
                                      InstructionRange gridBlock, int nDims,
                                      bool useWarpShuffle, bool useSharedMem,
                                      bool useAtomicAdd, bool usePinnedHostMem)
        {
            var parallelReductionSnippet = new CodeBlock(true);

            // A grid block without accumulators is left completely untouched.
            if (accumulators.Count == 0)
                return;

            parallelReductionSnippet.AppendInstruction(new InstructionNodes.CommentMetadata(lineNumber,
                                                                                            $"NOTE: the for-loop on line {ktd.kernelBody.First.LineNumber} was optimized using the parallel reduction loop transform."));

            // Total rows needed by a shared bins array; a scalar plus a three-element vector give
            // 4.
            var numEntries = accumulators.Sum(node => node.Value.length);

            //accumulator = 0
            foreach (var node in accumulators)
            {
                // Each private copy starts at the identity of its operator, so threads that never
                // touch it do not change the reduced result.
                GenerateCodeToInitializeAccumulator(node.Key, node.Value, parallelReductionSnippet, lineNumber);
            }

            // One iterator name per dimension; they are declared as temporaries at the end of this
            // method.
            var iteratorNames = Utils_II.GenerateIteratorNames(nDims).ToArray();

            // Adjust 'gridBlock' such that it will wrap around grid group
            GridGroupType ggType;
            // When the block sits inside a grid group, the existing start marker just before it is
            // erased, because the prologue opens its own group that encloses the whole rewrite.
            var ggAdjustedGridBlock = AdjustGridGroupRange(gridBlock, out ggType);
            if (ggType == GridGroupType.GridGroup)
            {
                // 1st position is _start_grid_group
                // Do not remove 'ggAdjustedGridBlock.Last.Next' instructions because that _end_grid_group pairs with _start_grid_group which is outside the grid block
                ggAdjustedGridBlock.First.Previous.Erase();

                if (ggAdjustedGridBlock.Last.Next != null && ggAdjustedGridBlock.Last.Next.IsCodeAttribute(END_GRID_GROUP))
                    ggAdjustedGridBlock.Last.Next.Erase();
            }

            // This start marker pairs with the end marker that opens the epilogue, so the
            // initialization, the loop and the final reduction are grouped together.
            parallelReductionSnippet.AppendCodeAttribute(lineNumber, new CodeAttribute(BEGIN_GRID_GROUP)); // _start_grid_group
            parallelReductionSnippet.AppendCodeAttribute(lineNumber, new CodeAttribute("kernel_tiling_predication")); // -kernel_tiling_predication

            //insert the setup code for shared mem prior to the for loop per grid block
            var gridBlockBegin = ktd.codeBlock.InsertBlock(ggAdjustedGridBlock.First, parallelReductionSnippet);

            // If the block began the kernel body, the body's start is moved to the inserted
            // prologue so that later steps still see the whole body.
            if (ReferenceEquals(ktd.kernelBody.First, ggAdjustedGridBlock.First))
                ktd.kernelBody = new InstructionRange(gridBlockBegin.First, ktd.kernelBody.Last);

            //replace accum with accum0, accum1, ...

            foreach (var i in ggAdjustedGridBlock)
            {
                if (i.Type == InstructionTypes.II_EXPRESSION)
                {
                    var expr = i.Expr;
                    if (expr != null)
                        expr.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, n =>
                        {
                            if (n.symbol.IsAssignmentOperator())
                            {
                                var ctx = n.children[0];
                                AccumulatorInfo acc;

                                if (accumulators.TryGetValue(ctx, out acc))
                                {
                                    ctx.CopyFrom(
                                        new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, acc.NewName)));
                                    return false;
                                }
                            }

                            return true;
                        });
                }
            }

            //insert code for the final reduction operation and a /grouped/ grid barrier (using e.g. __syncthreads and barrier depending on the platform)
            {
                // The epilogue is built separately and inserted at the end of the adjusted grid
                // block once it is complete.
                var codeBlock = new CodeBlock(true);
                codeBlock.AppendCodeAttribute(lineNumber, new CodeAttribute(END_GRID_GROUP)); // _end_grid_group

                // Batched mode allocates one Scalar bins array sized by the total row count and
                // the first accumulator's algorithm. Single mode allocates one array per
                // shared-memory or warp accumulator, sized by its own length and element type.
                if (generatorType == GeneratorTypes.Batched)
                {
                    GenerateCodeToAllocateSharedMem(BINS_NAME, nDims, numEntries,
                                                    QTypeInfo.Scalar,
                                                    accumulators.First().Value.algorithm,
                                                    codeBlock, ktd, lineNumber);
                }
                else
                {
                    foreach (var node in accumulators.Values.Where(n => n.algorithm == Algorithm.SharedMemory || n.algorithm == Algorithm.WarpShuffle))
                    {
                        GenerateCodeToAllocateSharedMem(node.GetBinsName(generatorType), nDims, node.length,
                                                        node.elemType, node.algorithm,
                                                        codeBlock, ktd, lineNumber);
                    }
                }

                //bins[:, blkpos[0], thread_idx] = accum0_0;

                foreach (var acc in accumulators.Values.Where(acc => acc.algorithm == Algorithm.Default))
                    GenerateCodeToSaveAccumulator(nDims, numEntries, acc, codeBlock, generatorType, lineNumber);

                // The all-ones mask reduces over every dimension of the block.
                if (useSharedMem)
                    GenerateParallelReductionBlocks(codeBlock, accumulators.Values, generatorType, lineNumber, nDims, numEntries, uint.MaxValue);

                // Builds the two-level warp reduction from clones of the templates: a per-warp
                // shuffle, a barrier, and a second shuffle over the warp results in warp 0.
                if (useWarpShuffle)
                {
                    var warpCodeBlock = (CodeBlock)templates[0].Clone();
                    var warpReduceCodeblock16 = (CodeBlock) templates[1].Clone();
                    var warpReduceCodeblock = (CodeBlock)templates[2].Clone();

                    ktd.AddLocalVariable(WARPIDX_NAME, QTypeInfo.Int);
                    ktd.AddLocalVariable(THREADIDX_NAME, QTypeInfo.Int);

                    //update 'dims'
                    var tvs = new TruthValueSystem(new DefaultValidityChecker());

                    var cb = (CodeBlock)warpCodeBlock.Clone();
                    cb.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>()
                        {
                            {"dims", ExpressionTreeNodeUtils.MakeConstant(ktd.dims)}
                        }, false, true, false, false);
                    cb.SimplifyBranchConditions(tvs);
                    cb.EliminateDeadBranches();
                    codeBlock.AppendBlock(cb);

                    // Maps the template placeholders to one accumulator. The private copy replaces
                    // `$accum0` and the bins name replaces `$bins`. The bin index is 0 for a
                    // scalar or the slice offset to offset+length-1 for a vector; length 3 at
                    // offset 0 gives 0..2.
                    Func<AccumulatorInfo, Dictionary<string, ExpressionTreeNode>> defBins =
                        accumulator =>
                        {
                            var offset = accumulator.offset;
                            ExpressionTreeNode arrayIdx;
                            if (accumulator.length == 1)
                            {
                                arrayIdx = ExpressionTreeNodeUtils.MakeConstant(0);
                            }
                            else
                            {
                                arrayIdx = ExpressionTreeNodeUtils.MakeSlice(
                                    ExpressionTreeNodeUtils.MakeConstant(offset),
                                    ExpressionTreeNodeUtils.MakeConstant(offset + accumulator.length - 1));
                            }
                            return new Dictionary<string, ExpressionTreeNode>()
                                {
                                    {
                                        "$accum0",
                                        ExpressionTreeNodeUtils.MakeVariableRef(accumulator.NewName,
                                                                                accumulator.lhs.TypeInfo)
                                    },
                                    {"$bin_idx", arrayIdx},
                                    {
                                        "$bins",
                                        ExpressionTreeNodeUtils.MakeVariableRef(accumulator.GetBinsName(generatorType))
                                    }
                                };
                        };

                    // Any assignment in the cloned template that uses the min operator gets the
                    // accumulator's own operator instead, so add or max reductions use the same
                    // template text. Min accumulators keep the template unchanged.
                    Action<AccumulatorInfo, CodeBlock> processCodeBlock =
                        (accumulator, cb2) =>
                        {
                            if (accumulator.opType != OperatorTypes.OP_MIN)
                            {
                                foreach (var assignment in cb2.EnumAssignments().Where(assignment => assignment.symbol.IsOperator(OperatorTypes.OP_MIN)))
                                {
                                    assignment.symbol.Set(new Symbol(SymbolTypes.Operator, accumulator.opType, 2));
                                }
                            }
                        };

                    // First level: each warp reduces its 32 lanes and lane 0 stores the warp's
                    // result.
                    foreach (var accumulator in accumulators.Values.Where(acc => acc.algorithm == Algorithm.WarpShuffle))
                    {
                        //32-way parallel reduction
                        var newSnippet16 = (CodeBlock)warpReduceCodeblock16.Clone();
                        newSnippet16.SubstituteExpressions(defBins(accumulator), true, true, false, false);

                        processCodeBlock(accumulator, newSnippet16);
                        codeBlock.AppendBlock(newSnippet16);
                    }

                    // The barrier makes every warp's stored result visible before warp 0 reads
                    // them back in the second level.
                    codeBlock.AppendInstruction(InstructionNodes.CreateNop(lineNumber));
                    codeBlock.AppendInstruction(new InstructionNodes.Keyword(lineNumber,
                                                                             KeywordTypes.KW_SYNCTHREADS));

                    // Second level: warp 0 loads one warp result per lane and shuffles them down.
                    // For a 256-thread block there are 8 warps, so shifts 4, 2 and 1 are applied,
                    // from `ceil(log2(8)) - 1 = 2` down to 0.
                    foreach (var accumulator in accumulators.Values.Where(acc => acc.algorithm == Algorithm.WarpShuffle))
                    {
                        //Parallel reduction within warp (0)
                        var newSnippet = (CodeBlock)warpReduceCodeblock.Clone();
                        newSnippet.SubstituteExpressions(defBins(accumulator), true, true, false, false);

                        processCodeBlock(accumulator, newSnippet);
                        codeBlock.AppendBlock(newSnippet);
                        codeBlock.AppendInstruction(InstructionNodes.CreateNop(lineNumber));
                    }
                }

                // Both shared-memory and warp write-backs need a linear thread index. In one
                // dimension `blkpos` is used as it is; otherwise a unique `thread_idx` local is
                // set to `pos2ind(blkdim, blkpos)`.
                if (useSharedMem || useWarpShuffle)
                {
                    var odims = "blkpos";
                    if (ktd.dims > 1)
                    {
                        odims = IContextProviderUtils.AddUniqueLocalVariable(ktd, "thread_idx", QTypeInfo.Int);
                        PostFixExpressionBuilder pfeb = new PostFixExpressionBuilder();
                        pfeb.variableRef(odims, QTypeInfo.Int);
                        pfeb.variableRef("blkdim", TypeUtils.VectorType(ktd.dims, true));
                        pfeb.variableRef("blkpos", TypeUtils.VectorType(ktd.dims, true));
                        pfeb.function("pos2ind", 2, QTypeInfo.Int);
                        pfeb.assign(QTypeInfo.Int);
                        codeBlock.AppendExpressionInstruction(lineNumber, pfeb);
                    }
                    // Builds one if/else-if chain with one branch per shared-memory accumulator,
                    // in which thread t handles one element. In Single mode with a scalar `a` and
                    // then a three-element vector `b`, thread 0 combines `$bins0[0, 0]` into `a`,
                    // and threads 1 to 3 combine `$bins1[t - 1, 0]` into `b[t - 1]`.
                    If @if = null;

                    var idx = 0;
                    foreach (var accumulator in accumulators.Values.Where(acc => acc.algorithm == Algorithm.SharedMemory))
                    {
                        //assign the first warp 'per array' in the block to fetch the data
                        var off = accumulator.GetOffset(generatorType);
                        PostFixExpressionBuilder pfeb = new PostFixExpressionBuilder();
                        pfeb.variableRef(odims, QTypeInfo.Int);
                        // The branch bound is the running start plus this accumulator's length, so
                        // each branch covers the threads left over by the previous branches.
                        pfeb.constant(idx + off + accumulator.length);
                        pfeb.op(OperatorTypes.OP_LESS, QTypeInfo.Int);
                        var condition = pfeb;

                        CodeBlock block1 = new CodeBlock(true);
                        //accum0 = bins[0, 0, 1];
                        pfeb = new PostFixExpressionBuilder();
                        // A scalar target is used as it is. A vector variable is indexed by the
                        // thread's row within this accumulator, and an indexed target keeps its
                        // own indices and indexes them by that row.
                        if (accumulator.length == 1)
                        {
                            pfeb.val(accumulator.lhs);
                        }
                        else
                        {
                            if (accumulator.lhs.IsVariableRef())
                            {
                                pfeb.variableRef(odims, QTypeInfo.Int);
                                pfeb.constant(off + idx);
                                pfeb.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                                pfeb.arrayIndexer(accumulator.lhs.GetVariableName(), 1, accumulator.elemType);
                            }
                            else
                            {
                                for (var j = 0; j < accumulator.lhs.children.Length; j++)
                                    pfeb.val(accumulator.lhs.children[j]);

                                pfeb.variableRef(odims, QTypeInfo.Int);
                                pfeb.constant(off + idx);
                                pfeb.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                                pfeb.arrayIndexer(1, QTypeInfo.Int);
                                pfeb.arrayIndexer(accumulator.lhs.GetVariableName(), accumulator.lhs.children.Length, accumulator.elemType);
                            }
                        }
                        pfeb.variableRef(odims, QTypeInfo.Int);
                        pfeb.constant(off + idx);
                        pfeb.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                        // Row 0 of every block dimension holds the fully reduced value after the
                        // tree reduction, so the bins are read there.
                        for (var j = 0; j < nDims; j++)
                            pfeb.constant(0);

                        pfeb.arrayIndexer(accumulator.GetBinsName(generatorType), nDims + 1, accumulator.elemType);

                        pfeb.op(accumulator.opType);

                        var expr = (ExpressionTreeNode)pfeb;

                        // Constant folding removes terms such as subtracting 0 and simplifies
                        // constant vector indices before the instruction is emitted.
                        OptimizeConstantVectorIndices.Process(expr, ktd);
                        SimpleAlgebraicSimplification.Process(expr, true);

                        block1.AppendExpressionInstruction(lineNumber, expr);

                        if (@if == null)
                            @if = new If(condition: condition);
                        else
                            @if.AppendElseIf(condition: condition, lineNumber: lineNumber);
                        @if.Append(block1.Range);

                        // In Single mode the next accumulator's threads start after this one's
                        // elements; in Batched mode idx stays 0 and the offset alone places each
                        // accumulator.
                        if (generatorType == GeneratorTypes.Single)
                            idx += accumulator.length;
                    }

                    if (@if != null)
                    {
                        codeBlock.AppendBlock(new CodeBlock(@if.Range));
                    }
                }

                // After the warp reduction thread 0 holds each fully reduced private copy and
                // combines it into the original. A whole vector variable is written through the
                // slice 0 to length-1.
                if (useWarpShuffle)
                {
                    var pfeb = new PostFixExpressionBuilder();
                    pfeb.variableRef(THREADIDX_NAME, QTypeInfo.Int);
                    pfeb.constant(0);
                    pfeb.op(OperatorTypes.OP_EQUAL, QTypeInfo.Int);
                    var condition = (ExpressionTreeNode)pfeb;

                    var newSnippet = new CodeBlock(true);

                    foreach (var accumulator in accumulators.Values.Where(acc => acc.algorithm == Algorithm.WarpShuffle))
                    {
                        pfeb = new PostFixExpressionBuilder();
                        if (accumulator.length == 1 || accumulator.lhs.IsArrayIndexer())
                            pfeb.val(accumulator.lhs);
                        else
                        {
                            pfeb.constant(0);
                            pfeb.constant(accumulator.length - 1);
                            pfeb.op(OperatorTypes.OP_SLICE, TypeUtils.VectorType(accumulator.length, true));
                            pfeb.arrayIndexer(accumulator.lhs.GetVariableName(), 1, accumulator.lhs.TypeInfo);
                        }
                        pfeb.variableRef(accumulator.NewName, accumulator.elemType);
                        pfeb.op(accumulator.opType);
                        newSnippet.AppendExpressionInstruction(lineNumber, pfeb);
                    }

                    codeBlock.AppendBlock(CodeBlock.MakeIf(condition, newSnippet, null));
                }

                // Atomic accumulators skip the shared stage: every thread combines its private
                // copy into the original with the accumulator's operator, and no barrier is added.
                if (useAtomicAdd)
                {
                    CodeBlock endWhile = new CodeBlock(true);

                    foreach (var accumulator in accumulators.Values.Where(acc => acc.algorithm == Algorithm.AtomicOp))
                    {
                        var pfeb = new PostFixExpressionBuilder();
                        pfeb.val(accumulator.lhs);
                        pfeb.variableRef(accumulator.NewName, accumulator.elemType);
                        pfeb.op(accumulator.opType);
                        endWhile.AppendExpressionInstruction(lineNumber, pfeb);
                    }

                    codeBlock.AppendBlock(endWhile);
                }
                
                // Redirects the write-back of qualifying accumulators into a per-block row of a
                // host-memory buffer, then adds host code around each `parallel_do` that allocates
                // the buffer and folds it.
                if (usePinnedHostMem)
                {
                    var filteredArgs = ktd.function.descriptor.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray();

                    // Each argument is marked as host memory and widened to one row per block, so
                    // blocks never combine into the same element.
                    foreach (var accumulator in accumulators.Values.Where(acc => acc.acceleratorType == AcceleratorType.PinnedHostMem && (acc.algorithm == Algorithm.SharedMemory || acc.algorithm == Algorithm.WarpShuffle)))
                    {
                        var argName = accumulator.lhs.GetVariableName();
                        var argIndex = Array.FindIndex(filteredArgs, arg => arg.name == argName);
                        var argType = filteredArgs[argIndex].type;

                        argType.access_modifier |= AccessModifiers.hostmem;

                        filteredArgs[argIndex].type = UpgradeTypeForPinnedHostMemAccumulator(accumulator, argType);

                        // The search is limited to the instructions after the last thread-block
                        // barrier in the epilogue, which is where the final write-back to the
                        // original accumulator sits.
                        codeBlock.PushRange(new InstructionRange(Enumerable.Last<InstructionNode>(codeBlock.Range, InstructionNodes.Keyword.IsThreadBlockBarrier), codeBlock.Range.Last));

                        var fwsName = null as string;
                        var fwsExpectedName = accumulator.lhs.GetVariableName();
                        foreach (var assignment in codeBlock.EnumAssignments())
                        {
                            // Only assignments whose target is the accumulator's argument, whether
                            // indexed or not, are rewritten; all others are skipped.
                            if (!assignment.children[0].IsArrayIndexer(out fwsName) && !assignment.children[0].IsVariableRef(out fwsName) || fwsName != fwsExpectedName)
                                continue;

                            var pfeb = new PostFixExpressionBuilder();

                            // The row is `blkidx` in one dimension, otherwise `pos2ind(blkcnt,
                            // blkidx)`, so every block gets a distinct row.
                            if (ktd.dims == 1)
                            {
                                pfeb.variableRef("blkidx", TypeUtils.VectorType(ktd.dims, true));
                            }
                            else
                            {
                                pfeb.variableRef("blkcnt", TypeUtils.VectorType(ktd.dims, true));
                                pfeb.variableRef("blkidx", TypeUtils.VectorType(ktd.dims, true));
                                pfeb.function("pos2ind", 2, QTypeInfo.Int);
                            }

                            // A vector accumulator also gets a column index: the full slice 0 to
                            // length-1 for a whole variable, or the original first index for an
                            // indexed target.
                            if (accumulator.length > 1)
                            {
                                if (assignment.children[0].IsVariableRef())
                                {
                                    pfeb.constant(0);
                                    pfeb.constant(accumulator.length - 1);
                                    pfeb.op(OperatorTypes.OP_SLICE);
                                }
                                else
                                {
                                    pfeb.val(assignment.children[0].children[0]);
                                }
                                pfeb.arrayIndexer(argName, 2, accumulator.elemType);
                            }
                            else
                            {
                                pfeb.arrayIndexer(argName, 1, accumulator.elemType);
                            }
                            // The combined value is kept but stored with a plain assignment into
                            // the block's row, replacing the original accumulating assignment.
                            pfeb.val(assignment.children[1]);
                            pfeb.op(OperatorTypes.OP_ASSIGN, accumulator.elemType);

                            assignment.CopyFrom(pfeb);
                        }

                        codeBlock.PopRange();
                    }

                    // One allocation block before and one fold-back block after each
                    // `parallel_do`. For a scalar add the host code is `buf =
                    // uninit(prod($blk_cnt))` before the call and `x[0] = sum(buf)` after it. For
                    // a three-element max it becomes `reshape(maxdim(buf, 0), size)`.
                    for (var idx = 0; idx < ktd.NumParallelDoExpr; ++idx)
                    {
                        var allocBlock = new CodeBlock(true);
                        var assignBackBlock = new CodeBlock(true);

                        foreach (var accumulator in accumulators.Values.Where(acc => acc.acceleratorType == AcceleratorType.PinnedHostMem))
                        {
                            var argName = accumulator.lhs.GetVariableName();
                            var argIndex = Array.FindIndex(filteredArgs, arg => arg.name == argName);
                            var argType = filteredArgs[argIndex].type.Copy();
                            // The buffer is one-dimensional for a scalar (one entry per block) and
                            // two-dimensional for a vector (blocks × length).
                            var dims = accumulator.length != 1 ? 2 : 1;

                            allocBlock.AppendCodeAttribute(lineNumber,
                                new CodeAttribute("alloc", new CodeAttributeParameters()
                                    {
                                        { "mode", ExpressionTreeNodeUtils.MakeConstant("gpu") },
                                        { "type", ExpressionTreeNodeUtils.MakeConstant("pinnedhostmem") }
                                    }));

                            // Scalar buffers use `uninit`; other element types use `uninit_T` with
                            // the type name as an extra first argument.
                            var isScalar = accumulator.elemType.Equals(QTypeInfo.Scalar) || accumulator.elemType.Equals(QTypeInfo.ConstScalar);
                            var uninitVarType = Utils_II.RemoveAccessModifier(argType, AccessModifiers.hostmem);

                            // Creates a fresh local whose name is derived from the argument name,
                            // so several accumulators or several `parallel_do` statements do not
                            // collide.
                            var accumVarName = IContextProviderUtils.AddUniqueLocalVariable(ktd, argName, argType, "$p");

                            var pfeb = new PostFixExpressionBuilder();
                            pfeb.variableRef(accumVarName, uninitVarType);
                            if (!isScalar)
                                pfeb.typeName(accumulator.elemType.ToString());
                            pfeb.variableRef("$blk_cnt", TypeUtils.VectorType(3, true));
                            pfeb.function("prod", 1, QTypeInfo.Scalar);
                            if (accumulator.length > 1)
                                pfeb.constant(accumulator.length);
                            if (isScalar)
                                pfeb.function("uninit", dims, uninitVarType);
                            else
                                pfeb.function("uninit_T", dims + 1, uninitVarType);
                            pfeb.assign(uninitVarType);
                            allocBlock.AppendExpressionInstruction(lineNumber, pfeb);

                            // The argument that the `parallel_do` passes for this kernel
                            // parameter; the offset of 1 skips the first child of the call
                            // expression.
                            var sharedVarNode = ktd.GetParallelDoExpr(idx).children[1 + argIndex];
                            pfeb = new PostFixExpressionBuilder();
                            pfeb.val(sharedVarNode);
                            if (accumulator.length == 1)
                            {
                                pfeb.constant(0);
                                pfeb.arrayIndexer(1);
                            }
                            else if (Utils_II.IsFixedSizedMatrixType(sharedVarNode.TypeInfo))
                            {
                                for (int i = 0; i < sharedVarNode.TypeInfo.max_dims; i++)
                                    pfeb.variableRef(":");
                                pfeb.arrayIndexer(sharedVarNode.TypeInfo.max_dims, sharedVarNode.TypeInfo);
                            }
                            pfeb.variableRef(accumVarName, uninitVarType);

                            if (accumulator.length > 1)
                                pfeb.constant(0);

                            // The host fold works along dimension 0 for vectors, so `maxdim` and
                            // `mindim` are chosen there, while scalars use `max` and `min`.
                            pfeb.function(GetAggregationFunctionForOperator(accumulator.opType, accumulator.length != 1 ? 2 : 1), num_args: dims,  typeInfo: accumulator.length != 1 ? QTypeInfo.Unspecified : accumulator.lhs.TypeInfo);

                            // The column-wise result is reshaped back to the accumulator's
                            // inferred size before it is assigned to the original argument.
                            if (accumulator.length > 1)
                            {
                                var sz = accumulator.lhs.TypeInfo.InferMatrixSize();
                                foreach (var si in sz)
                                    pfeb.constant(si);

                                pfeb.vectorCtor(sz.Length, TypeUtils.VectorType(sz.Length, true));
                                pfeb.function("reshape", 2, accumulator.lhs.TypeInfo.Copy());
                            }

                            pfeb.assign(sharedVarNode.TypeInfo);
                            assignBackBlock.AppendExpressionInstruction(lineNumber, pfeb);
                            // The `parallel_do` now passes the buffer instead of the original
                            // variable, so the kernel writes into the buffer.
                            sharedVarNode.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(accumVarName, uninitVarType));
                        }

                        var spliceBlock = ktd.parallelDos[idx];

                        var allocBlockBegin = ktd.codeBlock.InsertBlock(spliceBlock.First, allocBlock);
                        var assignBackBlockBegin = ktd.codeBlock.InsertBlock(spliceBlock.Last.Next, assignBackBlock);

                        // The stored range is widened to include the inserted blocks, so later
                        // code working on this `parallel_do` sees them.
                        ktd.parallelDos[idx] = new InstructionRange(allocBlockBegin.First, assignBackBlockBegin.Last);
                    }
                }

                // The epilogue runs after the block's last instruction, once every thread has
                // finished accumulating.
                ktd.codeBlock.InsertBlock(ggAdjustedGridBlock.End, codeBlock);

                for (var i = 0; i < nDims; ++i)
                    ktd.AddLocalVariable(iteratorNames[i], QTypeInfo.Int, LoopVariableClassification.Temp);
            }
        }

        /// <summary>
        /// Emits a tree reduction over the bins for every dimension selected in dimMask. Per
        /// dimension i it sets `$bit` to 1 and loops while `$bit &lt; blkdim[i]`, with a barrier
        /// after each combine step. Inside, `$index = 2 * $bit * blkpos[i]`, and if `$index + $bit
        /// &lt; blkdim[i]` element `$index` is combined with element `$index + $bit`. With
        /// `blkdim[i] = 8` and `$bit` at 1, 2 and 4 the pairs are (0,1), (2,3), (4,5), (6,7), then
        /// (0,2), (4,6), then (0,4), leaving the result at index 0.
        /// </summary>
        protected static void GenerateParallelReductionBlocks(CodeBlock cb, IEnumerable<AccumulatorInfo> accumulators,
                                                                     GeneratorTypes generatorType, LineNumberRange lineNumber,
                                                                     int nDims, int numEntries, uint dimMask)
        {
            var tt = QTypeInfo.Int;

            // The leading barrier ensures that every thread has stored its private copy in the
            // bins before any pair is combined.
            cb.AppendInstruction(new InstructionNodes.Keyword(lineNumber, KeywordTypes.KW_SYNCTHREADS));

            for (var i = 0; i < nDims; i++)
            {
                // Bit i of the mask selects dimension i; `uint.MaxValue` selects every dimension.
                if ((dimMask & (1L << i)) <= 0)
                    continue;

                PostFixExpressionBuilder pfeb;

                pfeb = new PostFixExpressionBuilder();
                pfeb.variableRef(BIT_NAME);
                pfeb.constant(1);
                pfeb.assign(tt);
                cb.AppendExpressionInstruction(lineNumber, pfeb);

                pfeb = new PostFixExpressionBuilder();
                pfeb.variableRef(BIT_NAME);
                pfeb.val(GetIndexer("blkdim", nDims, i));
                pfeb.op(OperatorTypes.OP_LESS, tt);
                var whileStatement = (ExpressionTreeNode)pfeb;

                CodeBlock whileBlock = new CodeBlock(true);

                pfeb = new PostFixExpressionBuilder();
                pfeb.variableRef(INDEX_NAME);
                pfeb.constant(2);
                pfeb.variableRef(BIT_NAME);
                pfeb.val(GetIndexer("blkpos", nDims, i));
                pfeb.op(OperatorTypes.OP_MULTIPLY, tt);
                pfeb.op(OperatorTypes.OP_MULTIPLY, tt);
                pfeb.assign(tt);
                whileBlock.AppendExpressionInstruction(lineNumber, pfeb);

                var subBlock = new CodeBlock(true);

                pfeb = new PostFixExpressionBuilder();
                pfeb.variableRef(INDEX_NAME);
                pfeb.variableRef(BIT_NAME);
                pfeb.op(OperatorTypes.OP_ADD, tt);
                pfeb.val(GetIndexer("blkdim", nDims, i));
                pfeb.op(OperatorTypes.OP_LESS);

                GenerateSharedMemAccumulation(accumulators, lineNumber, nDims, numEntries, i, subBlock,
                                              generatorType);

                // The bounds check stops threads whose partner element lies past the block edge,
                // for example `$index = 6` with `$bit = 2` when `blkdim[i]` is 8.
                whileBlock.AppendBlock(CodeBlock.MakeIf((ExpressionTreeNode)pfeb, subBlock, null));

                whileBlock.AppendInstruction(new InstructionNodes.Keyword(lineNumber, KeywordTypes.KW_SYNCTHREADS));

                pfeb = new PostFixExpressionBuilder();
                pfeb.variableRef(BIT_NAME);
                pfeb.constant(2);
                pfeb.op(OperatorTypes.OP_MULTIPLY);
                whileBlock.AppendExpressionInstruction(lineNumber, pfeb);

                cb.AppendBlock(CodeBlock.MakeWhile(whileStatement, whileBlock));
                cb.AppendInstruction(InstructionNodes.CreateNop(lineNumber));
            }
        }

        /// <summary>
        /// For a scalar the argument loses its fixed length, and an element type held only as a
        /// flag is moved into an explicit type parameter, which gives one entry per block. For a
        /// vector the argument becomes a matrix constrained to `[:, length]`, one row per block
        /// with one column per element.
        /// </summary>
        private static QTypeInfo UpgradeTypeForPinnedHostMemAccumulator(AccumulatorInfo node, QTypeInfo argType)
        {
            if (node.length == 1)
            {
                //we still could use matrix type a[1,1], since scalarcomplex = matrixcomplex[1,1]
                //but it has a different name in the code base and name mangling uses named qtypes
                
                argType.typeLength = null;

                if ((argType.flags & QTypeInfo.Flags.HasElementType) > 0 && argType.typeParameters.Length == 0)
                {
                    argType.typeParameters = new[]{new QTypeInfo(QValue.Types.QVT_SCALAR, 0, argType.flags & (QTypeInfo.Flags.HasElementType | QTypeInfo.Flags.HasElementType), null)}; //copy type descriptor attributes from scalar type
                    argType.flags &= ~(QTypeInfo.Flags.HasElementType | QTypeInfo.Flags.HasElementType);
                }
            }
            else
            {
                var cmt = new[]{ExpressionTreeNodeUtils.MakeVariableRef(":"), ExpressionTreeNodeUtils.MakeConstant(node.length)};
                argType = new ConstrainedMatrixTypeInfo(QTypeInfo.MatrixOf(argType.GetElementType()), null, cmt);
            }
            return argType;
        }

        /// <summary>
        /// Names the host function that folds the per-block rows. `nArgs` is 2 for vector
        /// accumulators, which selects the dimension-wise `maxdim` or `mindim`; add and multiply
        /// use `sum` and `prod` in both cases. Any other operator throws.
        /// </summary>
        static string GetAggregationFunctionForOperator(OperatorTypes opType, int nArgs)
        {
            switch (opType)
            {
                case OperatorTypes.OP_ADD:
                    return "sum";
                case OperatorTypes.OP_MULTIPLY:
                    return "prod";
                case OperatorTypes.OP_MAX:
                    return nArgs == 1 ? "max" : "maxdim";
                case OperatorTypes.OP_MIN:
                    return nArgs == 1 ? "min" : "mindim";
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Emits one combine step inside the tree loop. In the batched branch, used only when every
        /// accumulator has the same operator, rows are processed in chunks of at most 64, or of 1
        /// for three-dimensional kernels. Each statement reads `bins[rows, …, $index, …] op
        /// bins[rows, …, $index + $bit, …]` and assigns it back. Five rows in two dimensions give
        /// one statement; in three dimensions they give five.
        /// </summary>
        protected static void GenerateSharedMemAccumulation(IEnumerable<AccumulatorInfo> accumulators,
            LineNumberRange lineNumber, int nDims, int numEntries, int i, CodeBlock codeBlock, GeneratorTypes generatorType, SharedMemAccumulationTypes accType = SharedMemAccumulationTypes.Reduction)
        {
            PostFixExpressionBuilder pfeb;

            if (generatorType == GeneratorTypes.Batched && accType == SharedMemAccumulationTypes.Reduction &&
                accumulators.All(acc => acc.opType == accumulators.First().opType))
            {
                int maxVarArgs = nDims == 3 ? 1 : 64;
                int off = 0;

                while (off < numEntries)
                {
                    var numVarArgs = Math.Min(numEntries - off, maxVarArgs);

                    //bins[0:3, :, :, 0] += bins[4..7, :, :, 0];
                    pfeb = new PostFixExpressionBuilder();
                    // The three indexer operands are built in order: the target, the left element
                    // and the right element, where only the right one adds `$bit` along dimension
                    // i.
                    for (int j = 0; j < 3; j++)
                    {
                        pfeb.constantSlice(off, numVarArgs);

						for (int k = 0; k < nDims; ++k)
						{
							if (k != i)
							{
								pfeb.val(GetIndexer("blkpos", nDims, k));
							}
							else
							{
								pfeb.variableRef(INDEX_NAME);
								if (j == 2)
								{
									pfeb.variableRef(BIT_NAME);
									pfeb.add();
								}
							}
						}

                        pfeb.arrayIndexer(accumulators.First().GetBinsName(generatorType), 1 + nDims); //bins[0:3, :, :, 0]
                    }

                    AddAtomicOperator(pfeb, accumulators.First().opType);
                    pfeb.assign();

                    codeBlock.AppendExpressionInstruction(lineNumber, pfeb);
                    // The offset advances by the chunk size, so the last chunk covers the
                    // remainder, for example rows 64 to 69 of 70.
                    off += maxVarArgs;
                }
            }
            else
            {
                // The per-accumulator branch emits one statement per shared-memory accumulator,
                // indexing its own rows by offset and length.
                var j = 0;

                //bins[:, 0, 0] = bins[:, 0, 0] + bins[:, 0, 0 + 1];
                var subBlock = new CodeBlock(true);

                foreach (var accumulator in accumulators.Where(acc => acc.algorithm == Algorithm.SharedMemory))
                {
                    pfeb = new PostFixExpressionBuilder();

                    for (int i2 = 0; i2 <= 2; ++i2)
                    {
                        // A negative row count drops the leading row slice, and the bins are then
                        // indexed with nDims indices instead of nDims + 1.
                        if (numEntries >= 0)
                            pfeb.constantSlice(accumulator.GetOffset(generatorType), accumulator.length);

                        for (int k = 0; k < nDims; ++k)
                        {
                            // Only the Reduction shape replaces the block position of dimension i
                            // with `$index`; Upsweep and Downsweep index by `blkpos` in every
                            // dimension.
                            if (k != i || accType != SharedMemAccumulationTypes.Reduction)
                            {
                                pfeb.val(GetIndexer("blkpos", nDims, k));
                            }
                            else
                            {
                                pfeb.variableRef(INDEX_NAME);
                            }
                            
                            // The right operand is always shifted by `$bit` along dimension i;
                            // Upsweep also shifts the target operand, so the sum lands at the
                            // upper element.
                            if ((i2 == 0 && accType == SharedMemAccumulationTypes.Upsweep && k == i) || (i2 == 2 && k == i))
                            {
                                pfeb.variableRef(BIT_NAME);
                                pfeb.add();
                            }
                        }

                        pfeb.arrayIndexer(accumulator.GetBinsName(generatorType), (numEntries < 0 ? 0 : 1) + nDims);
                    }

                    AddAtomicOperator(pfeb, accumulator.opType);

                    pfeb.assign();

                    // Downsweep emits three statements. The combined value goes into the private
                    // copy, the lower element takes the upper element's old value, and the upper
                    // element then takes the combined value from the private copy.
                    if (accType == SharedMemAccumulationTypes.Downsweep)
                    {
                        var assignExpr = (ExpressionTreeNode)pfeb;

                        var upsweepTypeInfo = accumulator.lhs.TypeInfo;
                        var be = assignExpr.children[0].DeepCopy();

                        assignExpr.children[0].CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(accumulator.NewName, upsweepTypeInfo));
                        subBlock.AppendExpressionInstruction(lineNumber, assignExpr);

                        pfeb = new PostFixExpressionBuilder();
                        if (numEntries >= 0)
                            pfeb.constantSlice(j, accumulator.length);

                        for (int i2 = 0; i2 < nDims; ++i2)
                        {
                            pfeb.val(GetIndexer("blkpos", nDims, i2));

                            if (i2 == i)
                            {
                                pfeb.variableRef(BIT_NAME);
                                pfeb.add();
                            }
                        }

                        pfeb.arrayIndexer(accumulator.GetBinsName(generatorType), (numEntries < 0 ? 0 : 1) + nDims);
                        var assign0 = pfeb;

                        pfeb = new PostFixExpressionBuilder();
                        pfeb.val(be);
                        pfeb.val(assign0);
                        pfeb.assign();

                        subBlock.AppendExpressionInstruction(lineNumber, pfeb);

                        //Accumulate suffix element into the global accumulator
                        pfeb = new PostFixExpressionBuilder();
                        pfeb.val(assign0);
                        pfeb.variableRef(accumulator.NewName);
                        pfeb.assign();
                        subBlock.AppendExpressionInstruction(lineNumber, pfeb);
                    }
                    else
                    {
                        subBlock.AppendExpressionInstruction(lineNumber, pfeb);
                    }

                    // The running count gives the row slice used in the Downsweep statements, and
                    // it grows by each accumulator's length.
                    j += accumulator.length;
                }

                codeBlock.AppendBlock(subBlock);
            }
        }

        /// <summary>
        /// Deletes every `kernel_tiling` attribute in the kernel body; the range push and pop
        /// surround the filter.
        /// </summary>
        private static void DisableKernelTilingTransform(KernelTransformData ktd)
        {
            ktd.codeBlock.PushRange(ktd.kernelBody);
            ktd.codeBlock.FilterCodeAttributes(attr =>
            {
                if (attr.name == "kernel_tiling")
                    return CodeAttributeAction.Delete;
                return CodeAttributeAction.None;
            }, true);
            ktd.codeBlock.PopRange();
        }

        /// <summary>
        /// Appends the binary operation for an operator to the builder, with the two operands
        /// already pushed. Arithmetic operators become builder operations, and logical, min and max
        /// operators become two-argument function calls. Anything else throws
        /// NotImplementedException.
        /// </summary>
        protected static void AddAtomicOperator(PostFixExpressionBuilder builder, OperatorTypes opType)
        {
            switch (opType)
            {
                case OperatorTypes.OP_ADD:
                    builder.add();
                    break;
                case OperatorTypes.OP_MULTIPLY:
                    builder.mul();
                    break;
                case OperatorTypes.OP_SUB:
                    builder.subtract();
                    break;
                case OperatorTypes.OP_LOG_OR:
                    builder.function("or", 2);
                    break;
                case OperatorTypes.OP_LOG_AND:
                    builder.function("and", 2);
                    break;
                case OperatorTypes.OP_LOG_XOR:
                    builder.function("xor", 2);
                    break;
                case OperatorTypes.OP_MIN:
                    builder.function("min", 2);
                    break;
                case OperatorTypes.OP_MAX:
                    builder.function("max", 2);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Emits `bins[row(s), blkpos…] = $accumN`, which places each thread's partial result at
        /// its own position before the tree reduction. A scalar uses its offset as the row, and a
        /// vector uses the slice starting there with its length.
        /// </summary>
        protected static void GenerateCodeToSaveAccumulator(int nDims, int numEntries,
                                                                   AccumulatorInfo accumulator,
                                                                   CodeBlock newSnippet, GeneratorTypes generatorType,
                                                                   LineNumberRange lineNumber)
        {
            //bins[entry, blkpos[0], thread_idx] = accum0_0;
            var pfeb = new PostFixExpressionBuilder();
            switch (accumulator.typeId)
            {
                case KTypeId.iscalar:
                case KTypeId.scalar:
                case KTypeId.cscalar:
                    pfeb.constant(accumulator.GetOffset(generatorType));
                    break;
                case KTypeId.vec:
                case KTypeId.ivecX:
                case KTypeId.cvec:
                    pfeb.constantSlice(accumulator.GetOffset(generatorType), accumulator.length);
                    break;
            }

            for (int i = 0; i < nDims; ++i)
                pfeb.val(GetIndexer("blkpos", nDims, i));

            pfeb.arrayIndexer(accumulator.GetBinsName(generatorType), 1 + nDims);
            pfeb.variableRef(accumulator.NewName);
            pfeb.assign();

            newSnippet.AppendExpressionInstruction(lineNumber, pfeb, true);
        }

        /// <summary>
        /// Emits `$accumN = identity` for the accumulator's operator. Add, subtract, xor and or
        /// start at zero; multiply starts at one; min starts at the largest value and max at the
        /// smallest; logical and on integers starts at `int.MaxValue`. Combinations without a
        /// sensible identity throw NotSupportedException, and unknown operators throw
        /// GenericCompilerException.
        /// </summary>
        protected void GenerateCodeToInitializeAccumulator(ExpressionTreeNode accumulator,
                                                                  AccumulatorInfo accumulatorInfo,
                                                                  CodeBlock newSnippet, LineNumberRange lineNumber)
        {
            var pfeb = new PostFixExpressionBuilder();
            pfeb.variableRef(accumulatorInfo.NewName);

            var numElem = 0;
            // numElem stays 0 for scalars, which matters only for vec1_correction and the `zeros`
            // and `ones` sizes.
            if (accumulatorInfo.typeId == KTypeId.vec || accumulatorInfo.typeId == KTypeId.ivecX || accumulatorInfo.typeId == KTypeId.cvec)
                numElem = accumulator.TypeInfo.InferMatrixSize().Prod();

            switch (accumulatorInfo.opType)
            {
                case OperatorTypes.OP_ADD:
                case OperatorTypes.OP_SUB:
                case OperatorTypes.OP_LOG_XOR:
                case OperatorTypes.OP_LOG_OR:
                {
                    switch (vec1_correction(accumulatorInfo.typeId, numElem))
                    {
                        case KTypeId.iscalar:
                            pfeb.constant(0);
                            break;
                        case KTypeId.scalar:
                            pfeb.constant(0.0);
                            break;
                        case KTypeId.cscalar:
                            pfeb.constant(new Complex(0.0, 0.0));
                            break;
                        case KTypeId.vec:
                        // A three-element real vector for addition starts as `zeros(3)`.
                        case KTypeId.ivecX:
                            pfeb.constant(numElem);
                            pfeb.function("zeros", 1);
                            break;
                        case KTypeId.cvec:
                            pfeb.constant(numElem);
                            pfeb.function("czeros", 1);
                            break;
                    }
                } break;
                case OperatorTypes.OP_MULTIPLY:
                {
                    switch (vec1_correction(accumulatorInfo.typeId, numElem))
                    {
                        case KTypeId.iscalar:
                            pfeb.constant(1);
                            break;
                        case KTypeId.scalar:
                            pfeb.constant(1.0);
                            break;
                        case KTypeId.cscalar:
                            pfeb.constant(new Complex(1.0, 0.0));
                            break;
                        case KTypeId.vec:
                        case KTypeId.ivecX:
                            pfeb.constant(numElem);
                            pfeb.function("ones", 1);
                            break;
                        case KTypeId.cvec:
                            // A complex vector for multiplication is built as `complex(ones(n))`,
                            // a vector of 1 + 0i values.
                            pfeb.constant(numElem);
                            pfeb.function("ones", 1);
                            pfeb.function("complex", 1);
                            break;
                    }
                } break;
                case OperatorTypes.OP_LOG_AND:
                {
                    switch (vec1_correction(accumulatorInfo.typeId, numElem))
                    {
                        case KTypeId.iscalar:
                            pfeb.constant(int.MaxValue);
                            break;
                        case KTypeId.scalar:
                            throw new NotSupportedException();
                        // Integer vectors for logical and start as `ones(n) * int.MaxValue`.
                        case KTypeId.ivecX:
                            pfeb.constant(numElem);
                            pfeb.function("ones", 1);
                            pfeb.constant(int.MaxValue);
                            pfeb.mul();
                            break;
                        case KTypeId.vec:
                        case KTypeId.cscalar:
                        case KTypeId.cvec:
                            throw new NotSupportedException();
                    }
                } break;
                case OperatorTypes.OP_MIN:
                case OperatorTypes.OP_MAX:
                {
                    switch (vec1_correction(accumulatorInfo.typeId, numElem))
                    {
                        case KTypeId.iscalar:
                            if (accumulatorInfo.opType == OperatorTypes.OP_MIN)
                                pfeb.constant(int.MaxValue);
                            else
                                pfeb.constant(int.MinValue);
                            break;
                        case KTypeId.scalar:
                            if (accumulatorInfo.opType == OperatorTypes.OP_MIN)
                                pfeb.constant(typeEnvironment.ScalarMaxValue);
                            else
                                pfeb.constant(typeEnvironment.ScalarMinValue);
                            break;
                        // Real and integer vectors for min or max start as `ones(n)` times the
                        // scalar limit from the type environment.
                        case KTypeId.vec:
                        case KTypeId.ivecX:
                            pfeb.constant(numElem);
                            pfeb.function("ones", 1);
                            if (accumulatorInfo.opType == OperatorTypes.OP_MIN)
                                pfeb.constant(typeEnvironment.ScalarMaxValue);
                            else
                                pfeb.constant(typeEnvironment.ScalarMinValue);
                            pfeb.mul();
                            break;
                        case KTypeId.cscalar:
                        case KTypeId.cvec:
                            throw new NotSupportedException();
                    }
                } break;
                default:
                    if (accumulatorInfo.opType == OperatorTypes.OP_INVALID)
                        throw new GenericCompilerException("Invalid operator for parallel reduction: `{0}`", accumulator);
                    else
                        throw new GenericCompilerException("Accumulation {0}: the specified operator `{1}` has not been implemented yet", accumulator, Utils.ToCustomString(accumulatorInfo.opType));
            }
            pfeb.assign();

            newSnippet.AppendExpressionInstruction(lineNumber, pfeb);
        }

        /// <summary>
        /// Treats a one-element real or integer vector as a scalar, so its initializer is a plain
        /// constant such as `0.0` rather than `zeros(1)`. Complex vectors and every other count are
        /// returned unchanged.
        /// </summary>
        private static KTypeId vec1_correction(KTypeId typeId, int numel)
        {
            if (numel == 1)
            {
                switch (typeId)
                {
                    case KTypeId.vec: return KTypeId.scalar;
                    case KTypeId.ivecX: return KTypeId.iscalar;
                }
            }
            return typeId;
        }

        /// <summary>
        /// Declares a shared array and registers it as a local variable. For SharedMemory its size
        /// is `[numEntries, blkdim…]`, giving one slot per thread per row. For the warp algorithm
        /// it is `[numEntries, int(prod(blkdim) / 32)]`, giving one slot per warp; a 16×16 block
        /// gives 8 slots. Non-scalar element types use `shared_T` with the type name as an extra
        /// argument.
        /// </summary>
        private static void GenerateCodeToAllocateSharedMem(string binsName, int kernelDims, int numEntries,
                                                                     QTypeInfo elemType, Algorithm algorithm, CodeBlock newSnippet,
                                                                     IContextProvider contextProvider,
                                                                     LineNumberRange lineNumber)
        {
            //bins  : Number of parallel reduction variables + kernel dimension data_dimensions

            var numDims = algorithm == Algorithm.SharedMemory ? kernelDims : 1;

            var pfeb = new PostFixExpressionBuilder();

            // The array has one more dimension than the indexing space, for the row index of the
            // accumulated entries.
            var dtype = QTypeInfo.NCubeOf(elemType, numDims + 1);
            var isScalar = elemType.Equals(QTypeInfo.Scalar) || elemType.Equals(QTypeInfo.ConstScalar);

            dtype.access_modifier |= AccessModifiers.shared;

            pfeb.variableDecl(binsName, dtype);
            if (!isScalar)
                pfeb.typeName(elemType.ToString());
            pfeb.constant(numEntries);
            if (algorithm == Algorithm.SharedMemory)
            {
                // A one-dimensional kernel passes `blkdim` as a single size argument; otherwise
                // each component `blkdim[i]` is passed separately.
                if (numDims != 1)
                    for (int i = 0; i < numDims; ++i)
                    {
                        pfeb.constant(i);
                        pfeb.arrayIndexer("blkdim", 1);
                    }
                else
                {
                    pfeb.variableRef("blkdim");
                }
            }
            else
            {
                pfeb.variableRef("blkdim");
                pfeb.function("prod", 1);
                pfeb.constant(32);
                pfeb.op(OperatorTypes.OP_DIVIDE);
                pfeb.function("int", 1);
            }

            if (isScalar)
                pfeb.function("shared", numDims + 1);
            else
                pfeb.function("shared_T", numDims + 2);

            pfeb.op(OperatorTypes.OP_ASSIGN);

            newSnippet.AppendExpressionInstruction(lineNumber, pfeb);
            contextProvider.AddLocalVariable(binsName, dtype);
        }

        /// <summary>
        /// Returns the component expression for one dimension: the bare vector name when there is
        /// only one dimension, otherwise `name[index]`.
        /// </summary>
        private static ExpressionTreeNode GetIndexer(string name, int nDims, int index)
        {
            var pfeb = new PostFixExpressionBuilder();

            if (nDims == 1)
            {
                pfeb.variableRef(name);
            }
            else
            {
                pfeb.constant(index);
                pfeb.arrayIndexer(name, 1);
            }

            return (ExpressionTreeNode)pfeb;
        }

        /// <summary>
        /// Only the first data-dimension expression is used for the size check in IsEligable.
        /// </summary>
        protected static ExpressionTreeNode GetDataDimsExpr(ExpressionTreeNode[] dims)
        {
            return dims[0];
        }

        /// <summary>
        /// Determine the product of all the data dimensions that are known at compile time.
        /// </summary>
        /// <param name="dataDimensions">An expression tree node that evaluates to the data dimensions in a vector.</param>
        /// <param name="dataDimensionsProduct">Product of all data dimensions known at compile time.</param>
        /// <returns>True if the product of all the data dimensions is known at compile time, false otherwise.</returns>
        protected static bool GetDataDimsProduct(ExpressionTreeNode dataDimensions, out int dataDimensionsProduct)
        {
            if (dataDimensions.IsConstantInt(out dataDimensionsProduct))
            {
                return true;
            }
            return dataDimensions.IsConstantVector() && (dataDimensionsProduct = CoreUtils.Prod(dataDimensions.children.Select((Func<ExpressionTreeNode, int>)ExpressionTreeNodeExt.GetConstantIntValue))) > 0;
        }

        /// <summary>
        /// Recognizes a kernel whose name ends with `_autokernel` and whose body yields a single
        /// expression instruction, ignoring nops and code attributes, that is an atomic assignment
        /// into an array element. Such kernels are kept off the pinned-host-memory path.
        /// </summary>
        private bool IsAutoGeneratedReductionKernel(KernelTransformData ktd)
        {
            // The body range is pushed for the search helper and popped in the finally block on
            // every return path.
            ktd.codeBlock.PushRange(ktd.kernelBody);
            try
            {
                if (ktd.function.Name.EndsWith("_autokernel"))
                {
                    var assignInstr = Utils_II.SingleOrDefaultNoException(ktd.codeBlock.Range, node => !node.IsNop() && !node.IsCodeAttribute() && node.IsExpression());
                    if (assignInstr != null)
                    {
                        return assignInstr.Expr.symbol.IsAtomicAssignmentOperator() && assignInstr.Expr.children[0].IsArrayIndexer();
                    }
                }

                return false;
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }
        }
    }
}
