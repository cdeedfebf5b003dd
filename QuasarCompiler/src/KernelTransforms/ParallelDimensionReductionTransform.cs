/*
 * Rewrites a host-side parallel loop whose kernel accumulates into an array of fewer dimensions,
 * as marked by kernel_accumulator attributes, into a shared-memory reduction or prefix-sum kernel.
 * IsEligable scans each grid block's attributes, collects accumulators with bin offsets and
 * lengths, and derives the reduction dimensions. Transform then picks one of two
 * IDimensionReductionStrategy implementations and calls them in a fixed order: ExtractUserCode and
 * UpdateKernelFunctionArgs once, Process and InsertResult for each grid block that owns an
 * accumulator, then ModifyParallelDo and AddLocalVariables once. ThreadRedistributionStrategy
 * replaces the whole kernel body and the host parallel_do call with filled-in code templates.
 * GPUBlockBasedStrategy keeps the body and adds shared bins, a block reduction and a guarded
 * write-back beside the original assignments. The "$"-prefixed names are shared between the
 * templates, the substitution dictionaries and the generated local variables.
 */
namespace Quasar.Compiler.KernelTransforms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using Quasar.Compiler.Expressions;
    using Quasar.Compiler.CodeFactory;
    using Quasar.Compiler.CodeFactory.Transforms;
    using static Quasar.Compiler.Utils;
    using Quasar.Computations;
    using Quasar.TypeSystem;

    /// <summary>
    /// Transform that converts loops that derive dimensionality reduced data to the more efficient parallel reduction algorithm
    /// </summary>
    [KernelTransform("Parallel dimension reduction transform")]
    [Description(@"Converts loops that derive dimensionality reduced data to the more
                   efficient parallel reduction algorithm.")]
    [Requires(typeof(KernelDataAccessScout))]
    sealed class ParallelDimensionReductionTransform : ParallelReductionTransform
    {
        /// <summary>
        /// Steps of one rewriting strategy. Transform passes the same KernelTransformData to every
        /// step, so later steps see what earlier ones changed, such as the kernel argument list or
        /// ktd.dims.
        /// </summary>
        interface IDimensionReductionStrategy
        {
            /// <summary>
            /// Produces the code each generated thread runs per data element. A strategy that edits
            /// the body in place may return null.
            /// </summary>
            void ExtractUserCode(KernelTransformData ktd, out CodeBlock userCode);
            /// <summary>
            /// Runs before any branch is processed, so signature and flag changes are in place when
            /// Process generates code.
            /// </summary>
            void UpdateKernelFunctionArgs(KernelTransformData ktd, Dictionary<string, AccumulatorInfo> accumulators, bool isPrefixSum);
            /// <summary>
            /// Runs once, after every branch, and rewrites the host statement recorded in
            /// ktd.parallelDos[0].
            /// </summary>
            void ModifyParallelDo(KernelTransformData ktd, int[] reductionDimension, int nDims, LineNumberRange lineNumber);
            /// <summary>
            /// Declares the temporaries the generated code uses. It runs last, after all code has
            /// been generated.
            /// </summary>
            void AddLocalVariables(KernelTransformData ktd);
            /// <summary>
            /// Appends the generated code for one grid block to body. userCode is whatever
            /// ExtractUserCode produced, and nDims is the dimensionality from before
            /// UpdateKernelFunctionArgs ran.
            /// </summary>
            void Process(ParallelDimensionReductionTransform transformBase, KernelTransformData ktd, CodeBlock body, Dictionary<string, AccumulatorInfo> accumulators, CodeBlock userCode, LineNumberRange lineNumber, int numEntries, bool isPrefixSum, int nDims, InstructionRange gridBlock, int[] reductionDimension);
            /// <summary>
            /// Places cb into the kernel. originalInstructions are the accumulator assignments of
            /// the same grid block, collected before Process ran.
            /// </summary>
            void InsertResult(KernelTransformData ktd, CodeBlock cb, CodeBlock.EnumByInstructionResult[] originalInstructions);
        }

        /// <summary>
        /// Substitution name for the number of bin slots per thread row. It is replaced by the sum
        /// of all accumulator lengths.
        /// </summary>
        const string REF_NUM_ENTRIES = "$nentries";

        /// <summary>
        /// Layout values shared by the host template and the kernel. rows is the product of the
        /// data dimensions before the reduced span, cols is the product of the span itself, and
        /// stride is the product of the dimensions after it.
        /// </summary>
        const string REF_STRIDE = "$stride";
        const string REF_ROWS = "$rows";
        const string REF_COLS = "$cols";
        const string REF_DATADIMS = "$datadims";
        const string REF_DATADIMS_INIT = "$datadims_init";
        const string REF_DIM = "$dim";
        const string REF_NDIM = "$ndim";
        /// <summary>
        /// Name of the shared bins matrix. It is also stored in every AccumulatorInfo.binsName, so
        /// generated bin accesses refer to this array.
        /// </summary>
        const string REF_BINS = "$binsr";

        /// <summary>
        /// Two-element thread position (row, stride index) that the kernel templates compute from
        /// the flat index $m.
        /// </summary>
        const string REF_POS = "$pos";
        const string REF_KERNEL = "$kernel";
        /// <summary>
        /// Host variable that receives the launch dimensions computed by the host templates. It
        /// becomes the first argument of the rebuilt parallel_do.
        /// </summary>
        const string REF_PARALLELDO_DIMS = "$parallel_do_dims";

        /// <summary>
        /// Type name in shared_T(T, ...), replaced by the bins element type chosen in Process.
        /// </summary>
        const string REF_ELEM_TYPE = "T";

        /// <summary>
        /// Indices into ThreadRedistributionStrategy.templates. They must follow the order of the
        /// array initializer.
        /// </summary>
        const int TEMPLATE_PARALLELSUM_GPU = 0;
        const int TEMPLATE_PREFIXSUM_GPU = 1;
        const int TEMPLATE_HOSTCODE_GPU = 2;
        const int TEMPLATE_PARALLELSUM_CPU = 3;
        const int TEMPLATE_HOSTCODE_CPU = 4;

        /// <summary>
        /// Returns true only when every precondition holds, at least one accumulator was accepted,
        /// the reduction dimension is known and the shared-memory estimate fits. The out values
        /// hold whatever the scan reached, even when it returns false; gridBlocks stays null on the
        /// early rejections.
        /// </summary>
        bool IsEligable(KernelTransformData ktd, out Dictionary<string, AccumulatorInfo> _accumulators, out InstructionRange[] gridBlocks, out int[] _reductionDimension)
        {
            // Byte size of the native scalar, used for the per-thread shared-memory estimate
            // below.
            var scalarSize = Marshal.SizeOf(typeEnvironment.NativeScalarType);
            var sharedMemBytes = 0;
            // Running bin slot index. Each accepted attribute records the current value as its
            // accumulator's offset and then advances it by the accumulator length.
            var offset = 0;
            var accumulators = new Dictionary<string, AccumulatorInfo>();

            // The dictionary is handed out before it is filled, so the caller's reference sees
            // every accumulator added during the scan.
            _accumulators = accumulators;
            _reductionDimension = null;
            gridBlocks = null;

            if (IsDisabled(ktd, "parallel_dimension_reduction"))
            {
                ktd.log.Log("The parallel dimension reduction transform is disabled by {{!kernel_transform disable=\"parallel_dimension_reduction\"}}.");
                return false;
            }

            // A kernel flagged as serial only is rejected, since the generated code splits the
            // work over threads.
            if ((ktd.flags & KernelFlags.SerialOnly) > 0)
            {
                ktd.log.Log("The parallel dimension reduction transform is only applicable to parallel loops.");
                return false;
            }

            // Exactly one parallel_do is needed, because ModifyParallelDo rebuilds
            // ktd.parallelDos[0] and no other.
            if (ktd.parallelDos.Length != 1)
            {
                ktd.log.Log("`parallel_do` statement could not be uniquely identified.");
                return false;
            }

            // Only host functions qualify, which is where the rebuilt parallel_do call and the
            // host layout code are placed.
            if (ktd.outerFunctionType != FunctionTypes.HostFunction)
            {
                ktd.log.Log("Parallel dimension reduction transform is (currently) only supported for host functions!");
                return false;
            }

            if (ktd.flags.HasFlag(KernelFlags.KeepUniqueKernelFunction))
            {
                ktd.log.Log("The parallel dimension reduction transform is disabled due to the kernel function being accessed outside a 'parallel_do' or `serial_do` statement.");
                return false;
            }

            // Kernels with explicitly set block dimensions are rejected outright.
            if (ktd.HasBlockDimensionsSet)
            {
                ktd.log.Log("Cannot perform parallel dimension reduction because the block dimensions have explicitly been specified!");
                return false;
            }
     
            // Shared by all attributes in all grid blocks. Each attribute may set it, confirm it,
            // or reset it to null, so the final value depends on the order in which attributes are
            // visited.
            int[] reductionDimension = null;

            // The scan covers the kernel body without its last instruction. This range is popped
            // after the grid-block loop.
            ktd.codeBlock.PushRange(ktd.kernelBody.WithoutLast);

            // find kernel_accumulator attributes
            gridBlocks = ktd.codeBlock.EnumGridBlocks().ToArray();
            
            // Each grid block pushes its own range. The finally block pops it even if the filter
            // throws, so the range stack stays balanced.
            foreach (var gridBlock in gridBlocks)
            {
                try
                {
                    ktd.codeBlock.PushRange(gridBlock);
                    // Only grid blocks with at least one kernel_accumulator attribute are scanned
                    // further.
                    if (ktd.codeBlock.EnumCodeAttributes().Any(attr => attr.name == "kernel_accumulator"))
                    {
                        string _varName = null;

                        // Groups every assignment whose target is an array indexer by the indexed
                        // variable's name. _varName is set by the Where lambda and read by Select
                        // for the same element, since LINQ runs both per element in turn. Example:
                        // a[i] = … twice and b[j] = … once give a with two entries and b with one.
                        var assignmentLookup = ktd.codeBlock.EnumAssignmentsByInstruction()
                                .Where(assignment => assignment.Expr.children[0].IsArrayIndexer(out _varName))
                                .Select(assignment => new {varName = _varName, assignment})
                                .GroupBy(assignments => assignments.varName)
                                .Select(groupedAssignments => new KeyValuePair<string, CodeBlock.EnumByInstructionResult[]>(groupedAssignments.Key, groupedAssignments.Select(a => a.assignment).ToArray()))
                                .ToDictionary(val => val.Key, val => val.Value);

                        // Refreshes control flow before the filter, which reads each assignment's
                        // ControlStructure.
                        ktd.codeBlock.UpdateControlFlow();

                        // Used only to visit attributes: every path returns
                        // CodeAttributeAction.None, so no attribute is changed or removed.
                        ktd.codeBlock.FilterCodeAttributes
                        (
                            attr =>
                            {
                                if (attr.name == "kernel_accumulator")
                                {
                                    var name = (ExpressionTreeNode)attr.@params["name"];
                                    var type = (string)attr.@params["type"];
                                    // The operator text in type is looked up in the expression
                                    // compiler's operator list, and its index is cast to
                                    // OperatorTypes.
                                    var opType = (OperatorTypes)(byte)ExpressionCompiler.FindString(type, ExpressionCompiler.operatorList);
                                    var prefixDim = (ExpressionTreeNode)attr.@params["prefixdim"];
                                    var reductionDim = (ExpressionTreeNode)attr.@params["reductiondim"];
                                    var rhs = (ExpressionTreeNode)attr.@params["rhs"];
                                    
                                    // The type id is read from the attribute's node. name is then
                                    // deep-copied, so UnpackIndices rewrites the copy and not the
                                    // node stored in the attribute.
                                    var typeId = ExpressionCompiler.GetTypeId(name.TypeInfo, true);
                                    name = name.DeepCopy();

                                    CodeFactory.Transforms.UnpackIndices.Apply(name, ktd);
                                    string sname;

                                    // Without prefixdim the attribute is a plain reduction; with
                                    // prefixdim it is a prefix sum along one dimension.
                                    if (prefixDim == null)
                                    {
                                        // accumulation
                                        if (name.IsArrayIndexer())
                                        {
                                            // If every index is a constant scalar, this attribute
                                            // leaves reductionDimension unchanged.
                                            if (name.children.All(ExpressionTreeNodeExt.IsConstantScalar) == false)
                                            {
                                                // The reduction dimension comes from an explicit
                                                // reductiondim of the form pos[...]. It can be a
                                                // constant, a constant vector, or a one-dimensional
                                                // constant sequence. Example: a sequence from 1 to 3
                                                // gives {1, 2, 3}.
                                                if (reductionDim != null && reductionDim.IsArrayIndexer(out sname) && sname == "pos")
                                                {
                                                    double val;
                                                    if (reductionDim.children[0].IsConstantScalar(out val))
                                                    {
                                                        // Example: reductiondim pos[2] gives {2}.
                                                        reductionDimension = new[] { (int)val };
                                                    }
                                                    else if (reductionDim.children[0].IsConstantVector())
                                                    {
                                                        reductionDimension = CoreUtils.Map(reductionDim.children, ExpressionTreeNodeExt.GetConstantIntValue);
                                                    }
                                                    else
                                                    {
                                                        int numDims, start, end;

                                                        // Only a one-dimensional constant sequence is
                                                        // accepted. Any other form resets the dimension to
                                                        // null.
                                                        if (reductionDim.children[0].IsConstantSequence(out start, out end, out numDims) && numDims == 1)
                                                        {
                                                            reductionDimension = Utils_II.Seq(end - start + 1, start, 1);
                                                        }
                                                        else
                                                        {
                                                            reductionDimension = null;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    int[] tmpDims;
                                                    
                                                    // Derived from the accumulator's own indices. If
                                                    // this disagrees with a dimension already found for
                                                    // another accumulator, reductionDimension is reset
                                                    // to null, and the transform is rejected unless a
                                                    // later attribute sets it again.
                                                    if (GetReductionDimension(name, ktd.dims, out tmpDims) == false ||
                                                    (reductionDimension != null && reductionDimension.SequenceEqual(tmpDims) == false))
                                                    {
                                                        reductionDimension = null;
                                                    }
                                                    else
                                                    {
                                                        reductionDimension = tmpDims;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (name.IsArrayIndexer())
                                        {
                                            // idx is -1 when prefixDim is not among the
                                            // accumulator's indices. In that case the second test
                                            // accepts a constant pos[k] and writes k into idx.
                                            var idx = Array.IndexOf(name.children, prefixDim);
                                            // The prefix dimension is either one of the
                                            // accumulator's index expressions, taking its
                                            // position, or a constant pos[k]. All prefix
                                            // accumulators must agree on the first reduction
                                            // dimension, or the result becomes null.
                                            if (idx >= 0 || prefixDim.IsArrayIndexer(out sname) && sname == "pos" && prefixDim.children[0].IsConstantInt(out idx))
                                            {
                                                if (reductionDimension != null && idx != reductionDimension[0])
                                                {
                                                    reductionDimension = null;
                                                }
                                                else
                                                {
                                                    reductionDimension = new[] { idx };
                                                }
                                            }
                                        }
                                    }

                                    // ignore invalid/unsupported cases
                                    if ((reductionDimension == null && prefixDim == null) || name.IsArrayIndexer() == false)
                                    {
                                        // A reduction attribute is dropped while no reduction
                                        // dimension is known. A prefix attribute is kept even
                                        // then, and an accumulator that is not array-indexed is
                                        // always dropped.
                                        return CodeAttributeAction.None;
                                    }

                                    // The variable name keys both assignmentLookup and the
                                    // accumulators dictionary.
                                    var varName = name.GetVariableName();
                                    CodeBlock.EnumByInstructionResult[] assignments;

                                    // ignore accumulators with multiple or complex assignments
                                    if (assignmentLookup.TryGetValue(varName, out assignments))
                                    {
                                        // An accumulator is accepted only with exactly one
                                        // assignment in this block, at statement level and outside
                                        // any control structure. Transform later picks that single
                                        // assignment with Single().
                                        if (assignments.Length != 1)
                                        {
                                            ktd.log.Log("Parallel dimension reduction transform: accumulator `{0}` ignored due to multiple assignments", varName);
                                            return CodeAttributeAction.None;
                                        }
                                        else if (assignments[0].Expr.parent != null)
                                        {
                                            ktd.log.Log("Parallel dimension reduction transform: accumulator `{0}` ignored because `{1}` occurs inside an expression", varName, assignments[0].Expr);
                                            return CodeAttributeAction.None;
                                        }
                                        else if (assignments[0].Ins.ControlStructure.parent != null)
                                        {
                                            ktd.log.Log("Parallel dimension reduction transform: accumulator `{0}` ignored because `{1}` is found inside a control structure!", varName, assignments[0].Expr);
                                            return CodeAttributeAction.None;
                                        }
                                    }
                                    else
                                    {
                                        // An accumulator with no array-indexed assignment in this
                                        // grid block is not taken.
                                        return CodeAttributeAction.None;
                                    }

                                    // Only scalar, integer-scalar and matrix type ids are
                                    // accumulated. Any other type id adds neither an entry nor
                                    // bytes.
                                    switch (typeId)
                                    {
                                        // accumulation using addition/subtraction
                                        case KTypeId.scalar:
                                        case KTypeId.iscalar:
                                            {
                                                if (accumulators.ContainsKey(varName) == false)
                                                {
                                                    // The index argument is the current count, so
                                                    // accumulators are numbered in the order they are
                                                    // first accepted. The entry also records the grid
                                                    // block that owns it.
                                                    accumulators.Add(varName, new AccumulatorInfo(gridBlock, name, accumulators.Count, offset, typeId, name.TypeInfo, 1, opType, prefixDim, Algorithm.Default, AcceleratorType.Default, rhs) { binsName = REF_BINS });
                                                }

                                                // Bytes and offsets grow for every accepted
                                                // attribute, even when the variable is already in
                                                // the dictionary. A duplicate attribute therefore
                                                // takes up shared-memory budget and shifts later
                                                // offsets without adding an entry.
                                                sharedMemBytes += scalarSize;
                                                offset += 1;
                                            }
                                            break;

                                        // accumulation using matrix addition
                                        case KTypeId.mat:
                                            {
                                                // A matrix accumulator takes as many bin slots as it
                                                // has elements. Example: a 3x4 matrix gives len 12,
                                                // so the next accumulator's offset moves on by 12.
                                                var len = CoreUtils.Prod(name.TypeInfo.InferMatrixSize());

                                                if (accumulators.ContainsKey(varName) == false)
                                                {
                                                    accumulators.Add(varName, new AccumulatorInfo(gridBlock, name, accumulators.Count, offset, typeId, name.TypeInfo, len, opType, prefixDim, Algorithm.Default, AcceleratorType.Default, rhs) { binsName = REF_BINS });
                                                }

                                                // Example: a 3x4 matrix with an 8-byte scalar adds
                                                // 96 bytes here and 12 to the offset.
                                                sharedMemBytes += scalarSize * len;
                                                offset += len;
                                            }
                                            break;
                                    }
                                }

                                return CodeAttributeAction.None;
                            },
                            false
                        );
                    }
                }
                finally
                {
                    ktd.codeBlock.PopRange();
                }
            }
            
            // Pops the kernel-body range pushed before the scan.
            ktd.codeBlock.PopRange();

            _reductionDimension = reductionDimension;

            // Null covers both accumulators whose dimensions disagreed and kernels where no
            // attribute set a dimension.
            if (_reductionDimension == null)
            {
                ktd.log.Log("The parameters for this transform were not set correctly.");
                return false;
            }
            
            // make sure that all accumulators are either reduction or prefix sum
            if (accumulators.Any(a => a.Value.prefixDim != null))
            {
                // Counts the prefix accumulators. Any count other than the total means the
                // reductions and prefix sums are mixed, which is rejected.
                if (accumulators.Sum(a => (a.Value.prefixDim == null)? 0 : 1) != accumulators.Count)
                {
                    ktd.log.Log("The transform currently cannot handle mixed reduction and prefix variables.");
                    return false;
                }
            }

            // Because of the preceding check, any prefix accumulator here means all of them are
            // prefix sums.
            if (ktd.TargetPlatform == PlatformTargets.CPU)
            {
                // On CUDA_CPU, a kernel with only prefix-sum accumulators is rejected. This is
                // reached only after the mixed-case check, so All here means every accumulator is
                // a prefix sum.
                if (accumulators.All(a => a.Value.prefixDim != null))
                {
                    ktd.log.Log("The transform currently does not generate specialized prefix sum code on CPU.");
                    return false;
                }
            }

            // The shared-memory estimate only applies when at least one accumulator was accepted.
            if (accumulators.Count > 0)
            {
                // The per-thread byte count is multiplied by 256 and compared to a 32768-byte
                // limit. Example: two scalar accumulators with an 8-byte scalar give 16 * 256 =
                // 4096 bytes, which fits. A single 4x4 matrix with an 8-byte scalar gives 128 *
                // 256 = 32768, which is exactly at the limit and still accepted.
                sharedMemBytes *= 256;

                // make sure that we don't exceed the amount of available shared memory
                if (sharedMemBytes > 32768)
                {
                    // The warning reports the total scaled byte count and the fixed limit.
                    ktd.compiler.ShowWarning(ktd.lineNumber, true, WarningTypes.SharedMemOverflow, "Parallel reduction for {0} accumulators detected, but the amount of shared memory ({1} bytes) exceeds the available amount of shared memory ({2} bytes)!", accumulators.Count, sharedMemBytes, 32768);
                    return false;
                }
                return true;
            }

            // Reached only when the scan accepted no accumulator.
            ktd.log.Log("The kernel function did not exhibit the atomic-add accumulation pattern required for this transform.");
            return false;
        }

        /// <summary>
        /// Derives the reduction dimension from an accumulator's indices. Each index must be pos[k]
        /// with a constant k below numDims, or the constant 0, or the method returns false. After
        /// each pos index, dim is recomputed as the lowest dimension that no pos index seen so far
        /// occupies. Example: numDims 3 and indices pos[0], 0, pos[2] first give {1} and still {1}
        /// after pos[2]. pos[0], pos[1] with numDims 2 give {2}.
        /// </summary>
        static bool GetReductionDimension(ExpressionTreeNode node, int numDims, out int[] dim)
        {
            var value = new bool[numDims];
            dim = null;
            string sname;
            int intval;

            for (int i = 0; i < node.children.Length; ++i)
            {
                if (node.children[i].IsArrayIndexer(out sname) && sname == "pos" && node.children[i].children[0].IsConstantInt(out intval) && intval < numDims)
                {
                    value[intval] = true;
                    dim = new int[1];

                    // Walks upward from 0 past every marked dimension and stops at the first
                    // unmarked one, or at numDims.
                    while (dim[0] < numDims && value[dim[0]])
                    {
                        dim[0] += 1;
                    }
                }
                else if (node.children[i].IsConstantScalarWithValue(0d))
                {
                    // A constant zero index adds no dimension and does not reject the accumulator.
                    continue;
                }
                else
                {
                    return false;
                }
            }

            // If no pos index occurs at all, dim stays null even though the method returns true.
            return true;
        }

        /// <summary>
        /// Runs the eligibility scan, picks a strategy and drives its steps. Returns false without
        /// rewriting the kernel when the kernel is not eligible, or when a prefix sum cannot use
        /// thread redistribution.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            Dictionary<string, AccumulatorInfo> accumulators;

            // Must be set before IsEligable, which reads NativeScalarType from it.
            typeEnvironment = ktd.compiler.Settings.typeEnvironment;

            int[] reductionDimension;
            InstructionRange[] gridBlocks;

            if (IsEligable(ktd, out accumulators, out gridBlocks, out reductionDimension) == false)
            {
                return false;
            }

            var lineNumber = ktd.lineNumber;
            
            // continue transformation
            var numEntries = accumulators.Sum(node => node.Value.length);
            // Read before UpdateKernelFunctionArgs, which may set ktd.dims to 3, so Process and
            // ModifyParallelDo get the original dimensionality.
            var nDims = ktd.dims;
            // One prefix accumulator marks the whole kernel as a prefix sum, since eligibility has
            // already rejected mixed kernels.
            var isPrefixSum = accumulators.Any(node => node.Value.prefixDim != null);

            IDimensionReductionStrategy strategy;
            
            // Thread redistribution needs a single grid block, increasing reduction dimensions,
            // and a kernel that is not a specialized function. Otherwise only plain reductions
            // fall back to the block-based strategy, and prefix sums are not transformed.
            if (gridBlocks.Length == 1 && reductionDimension.IsIncreasingSequence() && (ktd.function.descriptor.flags & FunctionFlags.Specialized) == 0)
            {
                strategy = new ThreadRedistributionStrategy();
            }
            else if (isPrefixSum == false)
            {
                strategy = new GPUBlockBasedStrategy();
            }
            else
            {
                return false;
            }

            ktd.log.Log("Auto converted to parallel dimension reduction algorithm with accumulator(s) `{0}`.", string.Join("`, `", accumulators.Keys.Select(node => node.ToString())));
            // Tiling attributes are removed over the whole kernel body, including its last
            // instruction.
            ktd.codeBlock.PushRange(ktd.kernelBody);

            // remove tile attributes
            ktd.codeBlock.FilterCodeAttributes(attr => attr.name == "kernel_tiling" ? CodeAttributeAction.Delete : CodeAttributeAction.None, false);
            ktd.codeBlock.PopRange();
            
            CodeBlock userCode;
            // User code is taken before any branch is rewritten, so it holds the original kernel
            // instructions.
            strategy.ExtractUserCode(ktd, out userCode);
            strategy.UpdateKernelFunctionArgs(ktd, accumulators, isPrefixSum);
            
            // Only grid blocks that own at least one accumulator get code, in their original
            // order.
            var requiredBranches = gridBlocks.Where(gb => accumulators.Values.Any(accum => accum.gridBlock == gb)).ToArray();
            
            for (int idx = 0; idx < requiredBranches.Length; ++idx)
            {
                var gridBlock = requiredBranches[idx];
                // Each branch builds into its own new block, which InsertResult places afterwards.
                var cb = new CodeBlock(initTerminator: true);

                // When there are several grid blocks, shared memory is set up for each branch. For
                // a GridGroup, the first generated instruction is moved in front of the adjusted
                // block, outside it, and erased from cb.
                var adjustedGridBlock = AdjustGridGroupRange(gridBlock, out var groupType);

                if (gridBlocks.Count() > 1)
                {
                    adjustedGridBlock = SetupSharedMemAdjustGridBlock(ktd, cb, adjustedGridBlock, lineNumber, true);
                }

                // Assignments are enumerated within the adjusted range, which excludes any
                // shared-memory setup inserted just above.
                ktd.codeBlock.PushRange(adjustedGridBlock);

                // Collects the one original assignment per accumulator of this grid block.
                // Single() relies on eligibility having already limited each accumulator to one
                // assignment.
                var assignments = ktd.codeBlock.EnumAssignmentsByInstruction()
                    .Where(assignment =>
                    {
                        if (assignment.Expr.children[0].IsArrayIndexer(out var varName))
                        {
                            if (accumulators.TryGetValue(varName, out AccumulatorInfo accumulatorInfo))
                            {
                                if (accumulatorInfo.gridBlock == gridBlock)
                                    return true;
                            }
                        }
                        return false;
                    })
                    .GroupBy(assignment => assignment.Expr.children[0].GetVariableName())
                    .Select(assignment => assignment.Single())
                    .ToArray();

                try
                {
                    // Process runs while the adjusted grid block is the current range. The finally
                    // pops it even if Process throws.
                    strategy.Process(this, ktd, cb, accumulators, userCode, lineNumber, numEntries, isPrefixSum, nDims, gridBlock, reductionDimension);
                }
                finally
                {
                    ktd.codeBlock.PopRange();
                }

                // Moves the first instruction of cb so it is placed before the grid group instead
                // of being inserted by InsertResult.
                if(groupType == KernelTransformBase.GridGroupType.GridGroup)
                {
                    ktd.codeBlock.InsertInstruction(adjustedGridBlock.First.Previous, cb.First.Clone());
                    cb.First.Erase();
                }

                // The assignments were collected before Process ran, so they refer to the original
                // accumulator instructions that InsertResult may remove.
                strategy.InsertResult(ktd, cb, assignments);
            }

            // Rewriting the host call and adding locals happen after every branch is processed,
            // once per kernel.
            strategy.ModifyParallelDo(ktd, reductionDimension, nDims, lineNumber);
            strategy.AddLocalVariables(ktd);

            return true;
        }

        /// <summary>
        /// Swaps the instructions of range for body. Because range is passed by ref, the caller's
        /// field, such as kernelBody or parallelDos[0], afterwards covers the new instructions.
        /// </summary>
        static void ReplaceBlock(CodeBlock codeBlock, ref InstructionRange range, CodeBlock body)
        {
            // The range is kept before it is reassigned. The new block is inserted at the old
            // start first, and only then is the old range removed.
            var tmp = range;
            range = codeBlock.InsertBlock(tmp.First, body);
            codeBlock.RemoveRange(tmp);
        }

        /// <summary>
        /// Replaces the kernel with a template in which each y-thread row owns one output position,
        /// rows times stride in all. The x threads of a row split the cols reduced elements and
        /// combine partial results in a row of shared bins. Host code computes the launch grid and
        /// the layout values from the data dimensions.
        /// </summary>
        class ThreadRedistributionStrategy : IDimensionReductionStrategy
        {
            /// <summary>
            /// Template set shared by all instances and indexed by the TEMPLATE_ constants.
            /// </summary>
            static CodeBlock[] templates;

            public ThreadRedistributionStrategy()
            {
                InitTemplates();
            }

            /// <summary>
            /// The GPU host template splits the data dimensions into those before the reduced span
            /// (rows), the span (cols) and those after it (stride). It sizes x as the next power of
            /// two of cols per thread and fills y with rows times stride positions. It moves
            /// factors 2, 3 and 5 from y into z while y exceeds $max_grid_size, then doubles y
            /// until z times y reaches 128.
            /// </summary>
            static void InitTemplates()
            {
                // The templates are built once and shared across instances. Callers clone them
                // before substituting, so the shared copies stay unchanged.
                if (templates != null)
                {
                    return;
                }

                // Order must match the TEMPLATE_ constants: GPU sum, GPU prefix sum, GPU host, CPU
                // sum, CPU host. Names such as UserCode or LoadBins are filled by SubstituteBlock
                // in Process. Host example, with $max_threads 1024 and datadims [4, 1000, 6]
                // reduced over dimension 1: rows 4, cols 1000, stride 6, block_size_x 1, n_threads
                // 1024, block_size_y 1, blocks_y 24, doubled to 192. The launch is then
                // [[1,192,1024],[1,1,1024]].
                templates = new CodeBlock[]
                {
                    new CodeBlock(@"
                    $binsr = shared_T(T,$nentries,512)
		            $m = (blkidx[1]*blkdim[1]+blkpos[1]) + blkidx[0]*blkdim[1]*blkcnt[1]
		            $pos = ind2pos([$rows, $stride], $m)

		            if $pos[0] >= $rows || $pos[1] >= $stride
			            return
		            endif

		            % step 1 - parallel sum
		            InitAccumulators;
		            $offset : int64 = cast($pos[0], int64) * $cols * $stride + $pos[1]
		            for $n=blkpos[2] * $stride..blkdim[2]*$stride..$cols*$stride-1
			            pos = ind2pos($datadims, $offset + $n)
			            UserCode
		            end
		            $i = blkpos[1]*blkdim[2]+blkpos[2]
                    LoadBins;

		            % step 2 - reduction
		            syncthreads
		            $bit = 1
                    $i -= blkpos[2]
		            while $bit<blkdim[2]
                        $index = $i + 2*$bit*blkpos[2]
			            if $index-$i+$bit<blkdim[2]
                            SharedMemAccumulation;
			            endif
			            syncthreads
			            $bit *= 2
		            end
		            if blkpos[2]==0
                        WriteBins
		            endif
                    return
                    ", resetLineNumbers: true),

                    new CodeBlock(@"
                    $binsr = shared_T(T,$nentries,512)
                    $m = (blkidx[1]*blkdim[1] + blkpos[1]) + blkidx[0]*(blkdim[1]*blkcnt[1])
                    $pos = ind2pos([$rows, $stride], $m)
                    if $pos[0] >= $rows || $pos[1] >= $stride
                        return
                    endif

                    % first, compute the cumulative sum within each block
                    InitAccumulators;
                    %sum = z0
                    $offset = $pos[0] * $cols * $stride + $pos[1]
                    $blksz = int(($cols + blkdim[2] - 1) / blkdim[2])
                    $count = min($blksz, $cols - blkpos[2]*$blksz)
                    for $n=0..$count-1
			            pos = ind2pos($datadims, (blkpos[2]*$blksz+$n)*$stride+$offset)
                        %y[pos] = sum = aggregator(sum, x[pos])
                        UserCode;
                    end

                    $i = blkpos[1]*blkdim[2]+blkpos[2]
                    LoadBins;

                    syncthreads

                    % second, cumulate the block sums (there are blkdim[1] entries)
                    % up-sweep
                    $bit = 1
                    while $bit < blkdim[2]
                        if and(blkpos[2],$bit*2-1)==0 && blkpos[2]+$bit<blkdim[2]
                            %$binsr[i+$bit] = aggregator($binsr[$i], $binsr[$i+bit])
                            SharedMemAccumulation;
                        endif
                        syncthreads
                        $i += $bit
                        $bit *= 2
                    end
                    % down-sweep
                    if blkpos[2] == 0
                        ResetBins;
                    endif
                    syncthreads

                    $bit /= 2
                    while $bit >= 1
                        $i -= $bit
                        if and(blkpos[2],$bit*2-1)==0
                            %$sum = aggregator($binsr[$i], $binsr[$i+bit])
                            %$binsr[$i] = $binsr[$i+$bit]
                            %$binsr[$i+$bit] = $sum
                            SharedMemAccumulationDownsweep;
                        endif
                        syncthreads
                        $bit /= 2
                    end
                    % accumulate the block sums
                    %$sum = $binsr[blkpos[1]*blkdim[2]+blkpos[2]]
                    WriteAccumulators;

                    for $n=0..$count-1
			            pos = ind2pos($datadims, (blkpos[2]*$blksz+$n)*$stride+$offset)
                        WriteBins;
                        %$y[n] = aggregator(y[n], $sum)
                    end
                    return
                    ", resetLineNumbers: true),
                    
                    new CodeBlock(@"
                        $datadims = $datadims_init
                        if $ndim>1
                            $rec_dim = $datadims[0..$dim[0]-1]
                            $dominant_dim = prod($datadims[$dim])
                            $u = max($dim[numel($dim)-1],numel($datadims)-1)
                            $sup_dim = $datadims[$dim[numel($dim)-1]+1..$u]
                        else
                            $rec_dim = [1]
                            $dominant_dim = prod($datadims)
                            $sup_dim = []
                        endif
                        nextpow2 = x -> exp2(ceil(log2(x)))

                        $max_threads = prod(max_block_size($kernel,[64,64]))
                        $block_size_x = int(max(1, ($dominant_dim + $max_threads - 1) / $max_threads))
                        $n_threads = nextpow2($dominant_dim / $block_size_x)
                        $block_size_y = int($max_threads / $n_threads)
                        $blocks_y = int((prod($rec_dim) * prod($sup_dim) + $block_size_y - 1) / $block_size_y)
                        $blocks_z = 1
                        $max_grid_size = 65535

                        while $blocks_y > $max_grid_size && and($blocks_y, 1) == 0
                            $blocks_y /= 2
                            $blocks_z *= 2
                        end
                        while $blocks_y > $max_grid_size && mod($blocks_y, 3) == 0
                            $blocks_y /= 3
                            $blocks_z *= 3
                        end
                        while $blocks_y > $max_grid_size && mod($blocks_y, 5) == 0
                            $blocks_y /= 5
                            $blocks_z *= 5
                        end
                        while $blocks_z * $blocks_y < 128
                            $blocks_y *= 2
                        end

                        $parallel_do_dims = [[$blocks_z, $blocks_y*$block_size_y, $n_threads],[1, $block_size_y, $n_threads]]
                        [$rows, $cols, $stride] = [prod($rec_dim), $dominant_dim, prod($sup_dim)]
                    ", resetLineNumbers: true),

                    new CodeBlock(@"
	                    $pos = [blkidx[0]*blkdim[0]+blkpos[0], blkidx[1]*blkdim[1]+blkpos[1]]

	                    $offset = $pos[0] * $cols * $stride + $pos[1]
	                    for $n = 0..$cols-1
		                    pos = ind2pos($datadims, $n*$stride + $offset)
		                    UserCode
	                    end
                        return
                    ", resetLineNumbers: true),

                    new CodeBlock(@"
                        $datadims = $datadims_init
	                    $rec_dim = $datadims[0..$dim[0]-1]
	                    $dominant_dim = prod($datadims[$dim])
	                    $u = max($dim[numel($dim)-1],numel($datadims)-1)
	                    $sup_dim = $datadims[$dim[numel($dim)-1]+1..$u]

	                    [$rows, $cols, $stride] = [prod($rec_dim), $dominant_dim, prod($sup_dim)]
	                    $parallel_do_dims = [$rows, $stride]
                    ", resetLineNumbers: true),
                };
            }

            /// <summary>
            /// Copies the kernel body without its last instruction into a new block and unpacks
            /// indices in the copy. The original body stays in place until Process's block replaces
            /// it.
            /// </summary>
            public void ExtractUserCode(KernelTransformData ktd, out CodeBlock userCode)
            {
                userCode = new CodeBlock(true);
                userCode.AppendBlock(new CodeBlock(ktd.kernelBody.WithoutLast.Copy(), true, true));

                userCode.UnpackIndices(ktd);
            }

            /// <summary>
            /// The filter keeps every argument except pos and the block special arguments. The four
            /// layout arguments are appended, matching the four values ModifyParallelDo inserts
            /// before the kernel in the rebuilt call.
            /// </summary>
            public void UpdateKernelFunctionArgs(KernelTransformData ktd, Dictionary<string, AccumulatorInfo> accumulators, bool isPrefixSum)
            {
                ktd.ModifyKernelFunctionArgs
                (
                    arg => arg.name != "pos" && arg.name != "blkpos" && arg.name != "blkidx" && arg.name != "blkdim" && arg.name != "blkcnt",
                    null,
                    new ArgumentDecl(REF_DATADIMS, TypeUtils.VectorType(ktd.dims, AccessModifiers.@const | AccessModifiers.param)),
                    new ArgumentDecl(REF_ROWS, QTypeInfo.Int),
                    new ArgumentDecl(REF_COLS, QTypeInfo.Int),
                    new ArgumentDecl(REF_STRIDE, QTypeInfo.Int)
                );

                // The rewritten kernel always runs on a three-dimensional launch: the z dimension,
                // rows times stride in y, and threads per row in x. Host code builds
                // parallel_do_dims to match this layout.
                ktd.dims = 3;

                // The position and block arguments are added only after ktd.dims has been set to
                // 3.
                ktd.AddSpecialArgsToKernelFunction(CodeBlock.AddSpecialArgsFlags.Pos | CodeBlock.AddSpecialArgsFlags.BlkPos | CodeBlock.AddSpecialArgsFlags.BlkDim | CodeBlock.AddSpecialArgsFlags.BlkIdx | CodeBlock.AddSpecialArgsFlags.BlkCnt);

                // Only the GPU parallel-sum path reduces accumulator arguments to one dimension,
                // since it writes one value per output position. CPU and prefix-sum paths keep the
                // original shape.
                if (!isPrefixSum && ktd.TargetPlatform != PlatformTargets.CPU)
                {
                    ktd.ModifyKernelFunctionArgs
                    (
                        inArg =>
                        {
                            if (accumulators.ContainsKey(inArg.name))
                            {
                                // The type is widened SizeFree and its max_dims capped at 1,
                                // matching the flat pos[0]*stride+pos[1] index that WriteBins
                                // writes through.
                                var _outArg = inArg.type.GetWidenedType(QTypeInfo.WideningModes.SizeFree).Copy();
                                _outArg.max_dims = 1;
                                inArg.type = _outArg;
                            }
                            return true;
                        },
                        null
                    );
                }

                // Marks the kernel as using shared memory for the bins array.
                ktd.function.descriptor.flags |= FunctionFlags.UseSharedMemory | FunctionFlags.None;
            }

            /// <summary>
            /// Builds the replacement host code: the host template computes the launch dimensions
            /// and layout values, the rebuilt parallel_do call (assigned if the original was) is
            /// appended, and ReplaceBlock swaps the result in for the original statement.
            /// </summary>
            public void ModifyParallelDo(KernelTransformData ktd, int[] reductionDimension, int nDims, LineNumberRange lineNumber)
            {
                // substitute original invocation with kernel arguments set
                var parallel_do = ktd.GetParallelDoExpr(0);
                // The kernel is the last argument of parallel_do.
                var kernel = parallel_do.children.Last();

                var expb = new PostFixExpressionBuilder();

                // When the parallel_do result was assigned, the assignment target is pushed first
                // so the rebuilt call keeps that assignment.
                if (parallel_do.parent != null && parallel_do.parent.symbol.IsAssignmentOperator())
                {
                    expb.val(parallel_do.parent.children[0]);
                }

                // The launch-dimensions variable takes the place of the original first argument.
                expb.variableRef(REF_PARALLELDO_DIMS, TypeUtils.VectorType(3, true));

                // Extra call arguments are kept, while the first argument is replaced by
                // $parallel_do_dims. Four arguments are appended before the kernel, so the arity
                // is 4 + the original count.
                for (int i = 1; i < parallel_do.children.Length - 1; ++i) // visit all except the first argument and the kernel
                {
                    expb.val(parallel_do.children[i]);
                }

                expb.variableRef(REF_DATADIMS, QTypeInfo.Int);
                expb.variableRef(REF_ROWS, QTypeInfo.Int);
                expb.variableRef(REF_COLS, QTypeInfo.Int);
                expb.variableRef(REF_STRIDE, QTypeInfo.Int);
                expb.val(kernel);
                // Example: parallel_do(dims, k) has 2 children and becomes a 6-argument call:
                // $parallel_do_dims, $datadims, $rows, $cols, $stride and k.
                expb.function("parallel_do", 4 + parallel_do.children.Length);

                if (parallel_do.parent != null && parallel_do.parent.symbol.IsAssignmentOperator())
                {
                    expb.assign(parallel_do.parent.children[0].TypeInfo);
                }

                // build kernel retvals
                var tempcb = (CodeBlock)templates[(ktd.TargetPlatform != PlatformTargets.CPU) ? TEMPLATE_HOSTCODE_GPU : TEMPLATE_HOSTCODE_CPU].Clone();

                // $dim becomes a slice from the first reduction dimension to the last. This relies
                // on IsIncreasingSequence, checked before this strategy was chosen.
                tempcb.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>{
                    {REF_DIM, ExpressionTreeNodeUtils.MakeSlice(reductionDimension[0], reductionDimension.Last())},
                    {REF_DATADIMS_INIT, ktd.dataDimensions[0]},
                    {REF_NDIM, ExpressionTreeNodeUtils.MakeConstant(nDims) },
                    {REF_KERNEL, kernel}
                });
                // $ndim is now a constant, so folding and dead-branch elimination reduce the
                // template's if $ndim>1 to one of its branches.
                tempcb.PrecalculateConstants();
                tempcb.OptimizeConstantVectorIndices(ktd);
                tempcb.EliminateDeadBranches();
                // The call is appended after the layout code, so $parallel_do_dims and the layout
                // variables are assigned before it runs.
                tempcb.AppendExpressionInstruction(lineNumber, expb);
                // After this, parallelDos[0] covers the whole new host block.
                ReplaceBlock(ktd.codeBlock, ref ktd.parallelDos[0], tempcb);
            }

            /// <summary>
            /// Declares the templates' temporaries. These names must match the ones written in the
            /// template text.
            /// </summary>
            public void AddLocalVariables(KernelTransformData ktd)
            {
                ktd.AddLocalVariable(REF_BINS, QTypeInfo.Mat, LoopVariableClassification.Temp);
                ktd.AddLocalVariable("$i", QTypeInfo.Int, LoopVariableClassification.Temp);
                ktd.AddLocalVariable("$n", QTypeInfo.Int, LoopVariableClassification.Temp);
                ktd.AddLocalVariable("$count", QTypeInfo.Int, LoopVariableClassification.Temp);
                ktd.AddLocalVariable("$m", QTypeInfo.Int, LoopVariableClassification.Temp);
                ktd.AddLocalVariable(REF_POS, TypeUtils.VectorType(2, true), LoopVariableClassification.Temp);
                ktd.AddLocalVariable("$offset", QTypeInfo.Int, LoopVariableClassification.Temp);
                ktd.AddLocalVariable("$bit", QTypeInfo.Int, LoopVariableClassification.Temp);
                ktd.AddLocalVariable("$index", QTypeInfo.Int, LoopVariableClassification.Temp);
            }

            /// <summary>
            /// Fills the selected template's blocks with code generated for every accumulator,
            /// substitutes the bin count and element type, renames pos, and appends the result to
            /// cb.
            /// </summary>
            public void Process(ParallelDimensionReductionTransform transformBase, KernelTransformData ktd, CodeBlock cb, Dictionary<string, AccumulatorInfo> accumulators, CodeBlock userCode, LineNumberRange lineNumber, int numEntries, bool isPrefixSum, int nDims, InstructionRange gridBlock, int[] reductionDimension)
            {
                // On CPU the plain sum template is always used, because eligibility rejects CPU
                // kernels whose accumulators are all prefix sums.
                var tempcb = (CodeBlock)templates[
                    (ktd.TargetPlatform != PlatformTargets.CPU) ?
                    (isPrefixSum ? TEMPLATE_PREFIXSUM_GPU : TEMPLATE_PARALLELSUM_GPU)
                    : TEMPLATE_PARALLELSUM_CPU
                ].Clone();
                // Every block name in the templates gets a block, even an empty one. The
                // downsweep, reset and write-accumulator blocks stay empty for plain sums.
                var initAccumulators = new CodeBlock(initTerminator: true);
                var loadBins = new CodeBlock(initTerminator: true);
                var sharedMemAccumulation = new CodeBlock(initTerminator: true);
                var sharedMemAccumulationDownsweep = new CodeBlock(initTerminator: true);
                var resetBins = new CodeBlock(initTerminator: true);
                var writeBins = new CodeBlock(initTerminator: true);
                var writeAccumulators = new CodeBlock(initTerminator: true);
                
                // initialize bins
                foreach (var accumulator in accumulators)
                {
                    // Initialization starts each accumulator's private value. LoadBins then saves
                    // the values into the bins in batched form across the numEntries slots.
                    transformBase.GenerateCodeToInitializeAccumulator(accumulator.Value.lhs, accumulator.Value, initAccumulators, lineNumber);
                    GenerateCodeToSaveAccumulator(1, numEntries, accumulator.Value, loadBins, GeneratorTypes.Batched, lineNumber);
                }

                // The bins code is generated per block position and then retargeted to $i, the
                // flat thread index inside the block.
                loadBins.SubstituteVariables(new Dictionary<string, string>{{"blkpos", "$i"}});

                // shared memory accumulation
                GenerateSharedMemAccumulation(accumulators.Values, lineNumber, 1, numEntries, 0, sharedMemAccumulation, GeneratorTypes.Batched, (isPrefixSum? SharedMemAccumulationTypes.Upsweep : SharedMemAccumulationTypes.Reduction));
                // The same retargeting as LoadBins, so the reduction combines slots of the flat
                // thread index.
                sharedMemAccumulation.SubstituteVariables(new Dictionary<string, string>{{"blkpos", "$i"}});
                
                // shared memory downsweep
                if(isPrefixSum)
                {
                    // Only the prefix template has a down-sweep phase, after the up-sweep built
                    // the partial sums.
                    GenerateSharedMemAccumulation(accumulators.Values, lineNumber, 1, numEntries, 0, sharedMemAccumulationDownsweep, GeneratorTypes.Batched, SharedMemAccumulationTypes.Downsweep);
                    sharedMemAccumulationDownsweep.SubstituteVariables(new Dictionary<string, string>{{"blkpos", "$i"}});
                }


                if(isPrefixSum)
                {
                    // reset bins
                    foreach (var accumulator in accumulators)
                    {
                        var elemType = accumulator.Value.elemType;

                        // The reset writes 0 into the last slot of each row, at
                        // (blkpos[1]+1)*blkdim[2]-1, before the down-sweep. This makes the scan
                        // exclusive.
                        var post = new PostFixExpressionBuilder();
                        // Indexes bins[offset, (blkpos[1]+1)*blkdim[2]-1]. Example: blkpos[1] = 2
                        // and blkdim[2] = 8 clear column 23.
                        post.constant(accumulator.Value.offset);
                        post.constant(1);
                        post.arrayIndexer("blkpos", 1, QTypeInfo.Int);
                        post.constant(1);                        
                        post.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                        post.constant(2);
                        post.arrayIndexer("blkdim", 1, QTypeInfo.Int);
                        post.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                        post.constant(1);
                        post.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                        post.arrayIndexer(accumulator.Value.GetBinsName(GeneratorTypes.Batched), 2, elemType);
                        post.constant(0);

                        post.op(OperatorTypes.OP_ASSIGN, elemType);
                        resetBins.AppendExpressionInstruction(lineNumber, post);
                    }
                }

                // make sure that assignments to accumulated variables are replaced with usages of manually allocated local variable
                foreach (var expr in userCode.Range.Expressions.Select(ins => ins.Expr))
                {
                    // The visitor rewrites each assignment whose target is an accumulator in place
                    // with CopyFrom. It returns false for a rewritten assignment and true for
                    // every other node.
                    ExpressionTreeNode.VisitorDelegate func = null;
                    func = (node) =>
                    {
                        if (node.symbol.IsAssignmentOperator())
                        {
                            var lhs = node.children[0];
                            var rhs = node.children[1];
                            AccumulatorInfo accumInfo;

                            if (accumulators.TryGetValue(lhs.GetVariableName(), out accumInfo))
                            {
                                var type = accumInfo.lhs.TypeInfo;

                                if (ktd.TargetPlatform == PlatformTargets.CPU)
                                {
                                    // On CPU the assignment stays where it is, processed by
                                    // UnatomizeScalarOperations, since one thread walks all cols
                                    // elements of its position.
                                    UnatomizeScalarOperations.ProcessRoot(node);
                                }
                                else
                                {
                                    // On GPU reductions the accumulator target becomes a private
                                    // local. Prefix sums instead add into the local and write the
                                    // running value back into the original element, so each
                                    // position gets its partial sum.
                                    if (isPrefixSum == false)
                                    {
                                        lhs.CopyFrom(new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, accumInfo.NewName), type));
                                    }
                                    else
                                    {
                                        // Builds lhs = (local = local op rhs.children[1]). The
                                        // right operand of the original right-hand side is folded
                                        // into the local, and the running value is stored into the
                                        // element.
                                        var _post = new PostFixExpressionBuilder();
                                        _post.val(lhs);
                                        _post.variableRef(accumInfo.NewName, type);
                                        _post.variableRef(accumInfo.NewName, type);
                                        _post.val(rhs.children[1]);
                                        AddAtomicOperator(_post, accumInfo.opType);
                                        _post.assign(type);
                                        _post.assign(type);
                                        node.CopyFrom(_post);
                                    }
                                }

                                return false;
                            }
                        }
                        return true;
                    };
                    expr.Visit(default(ExpressionTreeNode.VisitingStrategy), func);
                }

                if(isPrefixSum)
                {
                    // flush workers to block sums
                    foreach (var accumulator in accumulators)
                    {
                        var elemType = accumulator.Value.elemType;

                        // Each thread adds its row's block-sum slot, at
                        // blkpos[1]*blkdim[2]+blkpos[2], into its local before the per-element
                        // write-back.
                        var post = new PostFixExpressionBuilder();
                        // Reads bins[offset, blkpos[1]*blkdim[2]+blkpos[2]] into the local.
                        // Example: blkpos[1] = 2, blkdim[2] = 8 and blkpos[2] = 3 read column 19.
                        post.variableRef(accumulator.Value.NewName, elemType);
                        post.constant(accumulator.Value.offset);
                        post.constant(1);
                        post.arrayIndexer("blkpos", 1, QTypeInfo.Int);
                        post.constant(2);
                        post.arrayIndexer("blkdim", 1, QTypeInfo.Int);
                        post.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                        post.constant(2);
                        post.arrayIndexer("blkpos", 1, QTypeInfo.Int);
                        post.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                        post.arrayIndexer(accumulator.Value.GetBinsName(GeneratorTypes.Batched), 2, elemType);

                        post.assign(elemType);
                        writeAccumulators.AppendExpressionInstruction(lineNumber, post);
                    }
                }

                // Shared bins use the common element type when all accumulators agree, and fall
                // back to Scalar when they are mixed.
                QTypeInfo elementType = (accumulators.Values.Select(acc => acc.elemType).Distinct().Count() == 1) ? accumulators.First().Value.elemType : QTypeInfo.Scalar;

                foreach (var accumulator in accumulators)
                {
                    var expb = new PostFixExpressionBuilder();

                    if (isPrefixSum == false)
                    {
                        // The result is read from the first slot of the thread's row,
                        // blkpos[1]*blkdim[2], after the tree reduction. An indexed accumulator is
                        // addressed at pos[0]*stride+pos[1].
                        if (accumulator.Value.lhs.symbol.type == SymbolTypes.Variable)
                        {
                            // A plain variable accumulator is written directly by name.
                            expb.val((QValue) accumulator.Key);
                        }
                        else
                        {
                            expb.constant(0);
                            expb.arrayIndexer(REF_POS, 1, QTypeInfo.Int);
                            expb.variableRef(REF_STRIDE, QTypeInfo.Int);
                            expb.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                            expb.constant(1);
                            expb.arrayIndexer(REF_POS, 1, QTypeInfo.Int);
                            expb.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                            // Example: pos = [1, 2] and stride 6 address element 8 of the
                            // accumulator.
                            expb.arrayIndexer(accumulator.Key, 1);
                        }
                        // The bins are read through a constant slice built from the accumulator's
                        // offset and length, at the first column of the thread's row. Example:
                        // blkpos[1] = 2 and blkdim[2] = 8 read column 16.
                        expb.constantSlice(accumulator.Value.offset, accumulator.Value.length);
                        expb.constant(1);
                        expb.arrayIndexer("blkpos", 1, QTypeInfo.Int);
                        expb.constant(2);
                        expb.arrayIndexer("blkdim", 1, QTypeInfo.Int);
                        expb.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                        expb.arrayIndexer(accumulator.Value.GetBinsName(GeneratorTypes.Batched), 2);

                        // Integer accumulators are stored as bins of the shared element type, so
                        // they are cast back to int on write.
                        if (accumulator.Value.typeId == KTypeId.iscalar || accumulator.Value.typeId == KTypeId.mat)
                        {
                            expb.function("int", 1);
                        }

                        expb.op(OperatorTypes.OP_ASSIGN);
                    }
                    else
                    {
                        var _accumulator = accumulator.Value;
                        var type = accumulator.Value.elemType;
                        var post = expb = new PostFixExpressionBuilder();
                        // The prefix write-back runs inside the template's per-element loop:
                        // acc[pos] = acc[pos] op local. The local already holds the block sum
                        // added by WriteAccumulators.
                        post.variableRef("pos", TypeUtils.VectorType(3, true));
                        post.arrayIndexer(accumulator.Key, 1, type);
                        post.variableRef("pos", TypeUtils.VectorType(3, true));
                        post.arrayIndexer(accumulator.Key, 1, type);
                        post.variableRef(_accumulator.NewName, type);
                        AddAtomicOperator(post, _accumulator.opType);
                        post.assign(type);
                    }

                    // One write instruction per accumulator, placed where the template names
                    // WriteBins.
                    writeBins.AppendExpressionInstruction(lineNumber, expb);
                }
                
                // substitute infix expressions
                tempcb.SubstituteExpressions
                (
                    new Dictionary<string, ExpressionTreeNode>
                    {
                        {REF_NUM_ENTRIES, ExpressionTreeNodeUtils.MakeConstant(numEntries)},
                        {"T", ExpressionTreeNodeUtils.MakeTypeNameRef(elementType)}
                    }
                );

                // substitute code blocks
                tempcb.SubstituteBlock
                ( 
                    new Dictionary<string, CodeBlock>
                    {
                        {"InitAccumulators", initAccumulators},
                        {"UserCode", userCode},
                        {"LoadBins", loadBins},
                        {"SharedMemAccumulation", sharedMemAccumulation},
                        {"SharedMemAccumulationDownsweep", sharedMemAccumulationDownsweep},
                        {"ResetBins", resetBins},
                        {"WriteBins", writeBins},
                        {"WriteAccumulators", writeAccumulators}
                    }
                );

                // A fresh name is used for pos so the template's pos does not clash with any other
                // pos in the kernel.
                var posName = ktd.AddUniqueLocalVariable
                    (
                    "pos",
                    TypeUtils.VectorType(nDims, true),
                    string.Empty
                );


                // Renaming runs after block substitution, so the pos inside UserCode and in the
                // generated write code also gets the fresh name.
                tempcb.SubstituteVariables
                (
                    new Dictionary<string, string>
                    {
                        {"pos", posName}
                    }
                );

                // cb now holds the complete kernel body that InsertResult puts in place.
                cb.AppendBlock(tempcb);
            }

            /// <summary>
            /// The generated block replaces the entire kernel body, and ReplaceBlock updates
            /// kernelBody to cover it.
            /// </summary>
            public void InsertResult(KernelTransformData ktd, CodeBlock cb, CodeBlock.EnumByInstructionResult[] originalInstructions)
            {
                ReplaceBlock(ktd.codeBlock, ref ktd.kernelBody, cb);
            }
        }
        
        /// <summary>
        /// Keeps the original kernel and launch. For each accumulator of a grid block it adds a
        /// shared array shaped like the thread block, stores the rhs per thread, reduces over the
        /// reduction dimensions, and lets guarded threads apply the attribute's operator to the
        /// lhs. ModifyParallelDo and AddLocalVariables are empty, and ExtractUserCode returns null.
        /// </summary>
        class GPUBlockBasedStrategy : IDimensionReductionStrategy
        {
            public GPUBlockBasedStrategy()
            {
                
            }

            public void UpdateKernelFunctionArgs(KernelTransformData ktd, Dictionary<string, AccumulatorInfo> accumulators, bool isPrefixSum)
            {                
                // Only the block special arguments are added. pos and the rest of the signature
                // stay as they were.
                ktd.AddSpecialArgsToKernelFunction(CodeBlock.AddSpecialArgsFlags.BlkPos | CodeBlock.AddSpecialArgsFlags.BlkDim | CodeBlock.AddSpecialArgsFlags.BlkIdx | CodeBlock.AddSpecialArgsFlags.BlkCnt);
                ktd.function.descriptor.flags |= FunctionFlags.UseSharedMemory | FunctionFlags.None;
            }

            public void ExtractUserCode(KernelTransformData ktd, out CodeBlock userCode)
            {
                userCode = null;
            }

            public void AddLocalVariables(KernelTransformData ktd)
            {                
                
            }

            public void ModifyParallelDo(KernelTransformData ktd, int[] reductionDimension, int nDims, LineNumberRange lineNumber)
            {
            }

            public void Process(ParallelDimensionReductionTransform transformBase, KernelTransformData ktd, CodeBlock body, Dictionary<string, AccumulatorInfo> accumulators, CodeBlock userCode, LineNumberRange lineNumber, int numEntries, bool isPrefixSum, int nDims, InstructionRange gridBlock, int[] reductionDimension)
            {
                // 1. generate shared memory array and load values
                // 2. reduce shared memory containing our accumulated variables
                // 3. write the reduced values to the accumulated variables

                var expb = new PostFixExpressionBuilder();
                const GeneratorTypes genType = GeneratorTypes.Batched;
                
                // Only the accumulators owned by this grid block get code here.
                foreach(var accumulator in accumulators.Values.Where(arg => arg.gridBlock == gridBlock))
                {
                    var binName = accumulator.GetBinsName(genType);
                    var varName = accumulator.rhs.GetVariableName();
                    // The bins are shaped like the rhs: the kernel's dimensions for a scalar rhs,
                    // otherwise the declared dimensions of the rhs variable.
                    var numDims = Utils_II.IsScalar(accumulator.rhs.TypeInfo) ? ktd.dims : ktd.LookupType(varName).max_dims;
                    var matType = QTypeInfo.NCubeOf(accumulator.elemType, numDims);
                    var sharedMat = matType.AddAccessModifier(AccessModifiers.shared);

                    body.AppendCodeAttribute(lineNumber, new CodeAttribute("kernel_tiling_predication"));

                    expb = new PostFixExpressionBuilder();
                    // Declares bins = shared(blkdim), one slot per thread of the block, and
                    // registers the array as a local.
                    expb.variableDecl(binName, sharedMat);
                    ktd.AddLocalVariable(binName, sharedMat);

                    expb.variableRef("blkdim", TypeUtils.VectorType(numDims, true));
                    expb.function("shared", 1, sharedMat);
                    expb.assign(sharedMat);

                    // Checked before the insertion, because inserting the shared declaration ahead
                    // of gridBlock.First changes which instruction starts the kernel body.
                    var mustadjustkernelblock = ktd.kernelBody.First == gridBlock.First;
                    // The declaration goes into the kernel ahead of the grid block, not into body.
                    var newkernelbodyroot = ktd.codeBlock.InsertExpressionInstruction(gridBlock.First, lineNumber, expb);

                    // since we have to insert an new declarative instruction, we have to determine the index of our actual kernel
                    // if the gridblock is the root block itself
                    if (mustadjustkernelblock)
                    {
                        ktd.kernelBody = new InstructionRange(newkernelbodyroot, ktd.kernelBody.Last);
                    }

                    expb = new PostFixExpressionBuilder();
                    // Each thread stores its rhs value at bins[blkpos].
                    expb.variableRef("blkpos", TypeUtils.VectorType(numDims, true));
                    expb.arrayIndexer(binName, 1, accumulator.elemType);
                    expb.val(accumulator.rhs);
                    expb.assign(accumulator.elemType);

                    body.AppendExpressionInstruction(lineNumber, expb);

                    // Bit i of negmask is set for each kept (non-reduced) block dimension,
                    // starting from all numDims bits and clearing each reduction dimension.
                    // Example: numDims = 3 and reductionDimension = {1} give 0b111 & ~0b010 =
                    // 0b101. The complement ~negmask selects the reduced dimensions passed to the
                    // reduction generator.
                    uint negmask = ((uint)1 << numDims) - 1;
                    // Each reduction dimension clears its bit. A dimension at or above numDims
                    // clears a bit outside the mask.
                    foreach(var maskpos in reductionDimension)
                    {
                        negmask &= ~((uint)1 << maskpos);
                    }

                    ParallelReductionTransform.GenerateParallelReductionBlocks(body, accumulators.Values, genType, lineNumber, numDims, -1, ~negmask);

                    expb = new PostFixExpressionBuilder();
                    // Builds the guard from the reduced dimensions only: blkpos[i] == 0 for each
                    // one, joined by logical or once a second term has been pushed. With a single
                    // reduced dimension, no or operator is emitted.
                    int count = 0;
                    // Example: with dimensions 0 and 2 reduced, the guard becomes blkpos[0] == 0
                    // || blkpos[2] == 0.
                    for(int i = 0; i < numDims; ++i)
                    {
                        if((negmask & ((uint)1<<i))==0)
                        {
                            expb.constant(i);
                            expb.arrayIndexer("blkpos", 1);
                            expb.constant(0);
                            expb.op(OperatorTypes.OP_EQUAL, QTypeInfo.Int);

                            if(++count>=2)
                            {
                                expb.op(OperatorTypes.OP_LOG_OR, QTypeInfo.Int);
                            }
                        }
                    }
                    // Jumps to the end of the body when the guard is false, so the final
                    // accumulation into the left-hand side only runs on threads that pass the
                    // test.
                    body.AppendInstruction<InstructionNodes.JumpIfFalse>(new InstructionNodes.JumpIfFalse(lineNumber, body.End, expb));

                    // Indexes the bins with blkpos on kept dimensions and 0 on reduced ones, which
                    // is the slot holding each reduced result. Example: negmask 0b101 gives
                    // bins[blkpos[0], 0, blkpos[2]].
                    expb = new PostFixExpressionBuilder();
                    // The lhs is pushed first and the bin value second, so opType combines the lhs
                    // with the reduced value.
                    expb.val(accumulator.lhs);
                    for (int i = 0; i < numDims; ++i)
                    {
                        if ((negmask & ((uint)1 << i)) > 0)
                        {
                            expb.constant(i);
                            expb.arrayIndexer("blkpos", 1, QTypeInfo.Int);
                        }
                        else
                        {
                            expb.constant(0);
                        }
                    }
                    expb.arrayIndexer(binName, numDims, accumulator.elemType);
                    // Applies the attribute's operator, with the accumulator's element type, to
                    // the lhs and the bin read.
                    expb.op(accumulator.opType, accumulator.elemType);

                    body.AppendExpressionInstruction(lineNumber, expb);
                }
            }

            /// <summary>
            /// Inserts cb before the first original accumulator assignment, erases all originals,
            /// and moves kernelBody's start when that first assignment began it.
            /// originalInstructions must hold at least one entry.
            /// </summary>
            public void InsertResult(KernelTransformData ktd, CodeBlock cb, CodeBlock.EnumByInstructionResult[] originalInstructions)
            {
                var refInst = originalInstructions[0].Ins;
                // Captured before the block is inserted and the originals are erased, since
                // erasing refInst would leave kernelBody starting at a removed instruction.
                bool adjustRootProperty = refInst == ktd.kernelBody.First;

                // insert statements before the statement that encompasses the first assignment to an accumulated variable
                var range = ktd.codeBlock.InsertBlock(refInst, cb);

                // Every original accumulator assignment is erased after the generated block takes
                // its place, so each value is accumulated once, not twice.
                foreach (var i in originalInstructions)
                {
                    i.Ins.Erase();
                }

                if (adjustRootProperty)
                {
                    // The body now starts at the first inserted instruction, which takes the place
                    // of the erased assignment.
                    ktd.kernelBody = new InstructionRange(range.First, ktd.kernelBody.Last);
                }
            }
        }
    }
}
