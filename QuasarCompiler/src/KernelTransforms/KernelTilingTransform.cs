/*
 * Rewrites a flattened parallel kernel so that each thread handles a tile of the data instead of a
 * single element, and changes the launching parallel_do to match. Transform reads the
 * kernel_tiling attributes and splits the kernel body at grid barriers into regions. It hands each
 * region to CreateTile, which wraps a copy of the code in the loop template for the kernel
 * dimension and runs a fixed chain of simplification and vectorization passes. It can then rewrite
 * grid partitionings into a switch on a group index, add block-related kernel parameters, and
 * replace the first parallel_do argument with a new launch size, or with a block-count computation
 * at launch for auto tile size. Initialize must run before CreateTile or ExpandPositionVariable,
 * since they read the static templates and the optimizer it builds.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;

using Quasar.Computations;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;

namespace Quasar.Compiler.KernelTransforms
{
    using CodeFactory;
    using CodeFactory.Transforms;
    using TypeSystem;

    /// <summary>
    /// Tiles a one- to three-dimensional parallel kernel. The class also serves as the validity
    /// checker behind the TruthValueSystem used to simplify template branches. That checker reports
    /// every assertion as satisfiable and supplies no implicit assertions.
    /// </summary>
    [KernelTransform("kernel tiling pass")]
    [Description("Tiles the iterations of a loop, in order to re-use calculations or\n          enable instruction vectorization.")]
    [DependsOn(typeof(KernelFlatteningTransform))]
    public class KernelTilingTransform : KernelTransformBase, Logic.IValidityChecker
    {
        /// <summary>
        /// Loop templates indexed by kernel dimension minus one: index 0 for 1D, 2 for 3D. They are
        /// built on the first Initialize call and shared by all instances. CreateTile always works
        /// on a clone. Placeholders starting with $ are replaced by CreateTile, and loopBody is
        /// replaced by the tiled code.
        /// </summary>
        static CodeBlock[] templates;

        private enum BarrierTypes { None, SyncGrid, TemporalGridGroup, SpatialGridGroup }
        /// <summary>
        /// The numeric value is substituted for $mode in the templates. 1 (local) gives each thread
        /// a contiguous tile. 2 (nonlocal) makes each thread stride through the whole data range
        /// with the tile size as step. 3 (hybrid, only in the 1D template) strides over groups of
        /// simd-width elements with an inner vectorizable loop.
        /// </summary>
        private enum Modes { PreferDataLocality = 1, PreferDataNonlocality = 2, Hybrid = 3 };


        /// <summary>
        /// Values substituted for $bnds_correct. 1 rounds the template loop bound up to a multiple
        /// of blkdim, 2 does the rounding with the step added instead of blkdim-1, and 0 leaves the
        /// bound unchanged.
        /// </summary>
        private enum GridBoundCorrectionModes
        { 
            None = 0, 
            Block = 1, 
            Grid = 2 
        }

        public KernelTilingTransform()
        {
        }

        /// <summary>
        /// Decides whether the kernel can be tiled, logging the reason for the first failing check.
        /// A kernel needs at least one recognised parallel_do, must not be a reduction, and must
        /// not carry kernel_transform disable for kernel_tiling.
        /// </summary>
        bool IsEligable(KernelTransformData ktd)
        {
            if (ktd.parallelDos.Length == 0)
            {
                ktd.log.Log("The `parallel_do` statement could not be identified.");
                return false;
            }
            // Bit test on the flags mask: any kernel marked as a reduction is rejected.
            if ((ktd.flags & KernelFlags.IsReduction) > 0)
            {
                ktd.log.Log("This transform is only allowed for parallel loops.");
                return false;
            }
            if (IsDisabled(ktd, "kernel_tiling"))
            {
                ktd.log.Log("The kernel tiling transform is disabled by {{!kernel_transform disable=\"kernel_tiling\"}}.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rewrite rules used by ExpandPositionVariable. They are rebuilt on every Initialize call,
        /// so they exist only after Transform has started.
        /// </summary>
        ExpressionOptimizer opt;

        private void Initialize()
        {
            // The templates are static, so they are parsed once and reused by later calls.
            if (templates == null)
            {
                // 1D template. Mode 1 covers $blksz*pos+k for k below $blksz, optionally clipped
                // to the data end: tile 16, pos 3 and datadim 50 give min(16, 50-48) = 2, so
                // positions 48 and 49. Mode 2 visits pos, pos+$blksz, and so on below datadim.
                // Mode 3 loops over int(datadim/simd) groups with an inner lane loop, then a tail
                // loop: datadim 1002 and simd 4 give a tail from pos+1000, so threads 0 and 1
                // handle 1000 and 1001.
                templates = new CodeBlock[]{
                    new CodeBlock(
                    @"if $mode==1
                       $step = 1
                       if $boundchecks
                          $bnds1 = min($blksz,$datadim-$blksz*pos)
                       else
                          $bnds1 = $blksz
                       endif
                    elseif $mode==2
                       $bnds1 = $datadim
                       $step = $blksz
                    elseif $mode==3
                       $bnds1 = int($datadim/$simd_width)
                       $step = $blksz
                    endif
                    if $bnds_correct == 1
                        $bnds1 = ($bnds1+blkdim-1) - mod($bnds1+blkdim-1, blkdim)
                    elseif $bnds_correct == 2
                        $bnds1 = ($bnds1+$step-1) - mod($bnds1+$step-1, blkdim)
                    endif
                    if $mode==2
                        for $pos=pos..$step..$bnds1-1
                           if $use_blkidx
                              $blkidx = int($pos/blkdim)
                           endif
                           loopBody
                           if $has_syncthreads
                               syncthreads
                           endif
                        end
                    elseif $mode==3
                        for $l=pos..$step..$bnds1-1
                           for $k=0..$simd_width-1
                              {!auto_vectorize}
                              $pos=$l*$simd_width+$k
                              if $use_blkidx
                                  $blkidx = int($pos/blkdim)
                              endif
                              loopBody
                           end
                        end
                        for $l=pos+int($datadim/$simd_width)*$simd_width..$step..$datadim-1
                            $pos=$l 
	                        loopBody
                        end
                    else
                        for $k=0..$step..$bnds1-1
                           if $mode==1
                              {!auto_vectorize}
                              $pos = $blksz*pos + $k
                           else
                              $pos = $k+$pos_stride*pos
                           endif
                           if $use_blkidx
                              $blkidx = int($pos/blkdim)
                           endif
                           loopBody
                           if $has_syncthreads
                               syncthreads
                           endif
                        end
                    endif
                    return", true),
                    new CodeBlock(
                    @"if $mode==1
                       $step = [1,1]
                       if $boundchecks
                          $bnds2 = min($blksz,$datadim-$blksz.*pos)
                       else
                          $bnds2 = $blksz
                       endif
                    elseif $mode==2
                       $bnds2 = $datadim
                       $step = $blksz
                    endif
                    if $bnds_correct == 1
                        $bnds2 = ($bnds2+blkdim-1) - mod($bnds2+blkdim-1, blkdim)
                    elseif $bnds_correct == 2
                        $bnds2 = ($bnds2+$step-1) - mod($bnds2+$step-1, blkdim)
                    endif

                    if $mode==2
                        for $k=pos[0]..$step[0]..$bnds2[0]-1
                           for $l=pos[1]..$step[1]..$bnds2[1]-1
                              $pos = [$k,$l]
                              if $use_blkidx
                                 $blkidx = int($pos./blkdim)
                              endif
                              loopBody
                              if $has_syncthreads
                                 syncthreads
                              endif
                            end
                        end
                    else
                        for $k=0..$step[0]..$bnds2[0]-1
                           if $mode==1
                              if $target_gpu
                                 {!unroll interleave=true}
                              endif
                           endif
                           for $l=0..$step[1]..$bnds2[1]-1
                              if $mode==1
                                 {!auto_vectorize}
                                 $pos = [$blksz[0]*pos[0] + $k, $blksz[1]*pos[1] + $l]
                              else
                                 $pos = [$k,$l]+$pos_stride.*pos
                              endif
                              if $use_blkidx
                                 $blkidx = int($pos./blkdim)
                              endif
                              loopBody
                              if $has_syncthreads
                                 syncthreads
                              endif
                           end
                        end
                    endif
                    return", true),
                    new CodeBlock(
                    @"if $mode==1
                       $step = [1,1,1]
                       if $boundchecks
                          $bnds3 = min($blksz,$datadim-$blksz.*pos)
                       else
                          $bnds3 = $blksz
                       endif
                    elseif $mode==2
                       $bnds3 = $datadim
                       $step = $blksz
                    endif
                    if $bnds_correct == 1
                        $bnds3 = ($bnds3+blkdim-1) - mod($bnds3+blkdim-1, blkdim)
                    elseif $bnds_correct == 2
                        $bnds3 = ($bnds3+$step-1) - mod($bnds3+$step-1, blkdim)
                    endif
                    if $mode==2
                        for $k=pos[0]..$step[0]..$bnds3[0]-1
                           for $l=pos[1]..$step[1]..$bnds3[1]-1
                              for $m=pos[2]..$step[2]..$bnds3[2]-1
                                 $pos = [$k,$l,$m]
                                 if $use_blkidx
                                     $blkidx = int($pos/blkdim)
                                 endif
                                 loopBody
                                 if $has_syncthreads
                                    syncthreads
                                 endif
                              end
                           end
                        end
                    else
                        for $k=0..$step[0]..$bnds3[0]-1
                           for $l=0..$step[1]..$bnds3[1]-1
                              if $mode==1
                                 if $target_gpu
                                    {!unroll interleave=true}
                                 endif
                              endif
                              for $m=0..$step[2]..$bnds3[2]-1
                                 if $mode==1
                                    if $target_gpu
                                        {!unroll interleave=true}
                                    else
                                        {!auto_vectorize}
                                    endif
                                    $pos = [$blksz[0]*pos[0] + $k, $blksz[1]*pos[1] + $l, $blksz[2]*pos[2] + $m]
                                 else
                                    $pos = [$k,$l,$m]+$pos_stride.*pos
                                 endif
                                 if $use_blkidx
                                     $blkidx = int($pos/blkdim)
                                 endif
                                 loopBody
                                 if $has_syncthreads
                                    syncthreads
                                 endif
                              end
                           end
                        end
                    endif
                    return", true)
                };
            }
            // Componentwise rules for adding or subtracting two- and three-element vector
            // literals; for example, [a,b]+[c,d] becomes [a+c,b+d]. ExpandPositionVariable uses
            // them to fold the position expressions it substitutes.
            opt = new ExpressionOptimizer();
            opt.Add("[a,b]-[c,d]", "a,b,c,d", ExpressionTreeNode.Flags.None, opt.ReplaceBy("[a-c,b-d]"));
            opt.Add("[a,b]+[c,d]", "a,b,c,d", ExpressionTreeNode.Flags.None, opt.ReplaceBy("[a+c,b+d]"));
            opt.Add("[a,b,c]-[d,e,f]", "a,b,c,d,e,f", ExpressionTreeNode.Flags.None, opt.ReplaceBy("[a-d,b-e,c-f]"));
            opt.Add("[a,b,c]+[d,e,f]", "a,b,c,d,e,f", ExpressionTreeNode.Flags.None, opt.ReplaceBy("[a+d,b+e,c+f]"));
        }

        /// <summary>
        /// Tiles one kernel: it reads the parameters, tiles each region, rewrites grid
        /// partitionings, adds kernel parameters and rewrites the parallel_do launches. Returns
        /// false when the kernel is not eligible or ReadParameters rejects the attributes;
        /// ReadParameters may already have deleted the consumed attributes by then. Throws for grid
        /// barriers in nested kernel or device functions. On CPU targets it also throws for regions
        /// that read variables they do not define.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            if (!IsEligable(ktd))
            {
                return false;
            }

            // Must precede CreateTile, which clones the templates, and ExpandPositionVariable,
            // which uses opt.
            Initialize();

            int dims = ktd.dims;

            ExpressionTreeNode tileSize, simdWidth;
            Modes mode;
            bool boundChecks;
            bool auto_tileSize;
            bool usesBlkIdx = false, has_syncThreads = false, hasGridBarriers = false;

            // Fills the tile size, the simd width (1 unless hybrid), the auto-size flag, the mode
            // and the bound-check flag from the kernel_tiling attributes.
            if (!ReadParameters(ktd, out tileSize, out simdWidth, out auto_tileSize, out mode, out boundChecks))
            {
                return false;
            }

            // Templates exist only for one to three dimensions.
            if(dims > 3){
                ktd.log.Log("kernel tiling transform: unsupported dimension: {0}", dims);
                return false;
            }
            // Only the 1D template has a mode 3 branch, so multi-dimensional kernels fall back to
            // nonlocal mode.
            if (dims > 1 && mode == Modes.Hybrid)
            {
                mode = Modes.PreferDataNonlocality;
            }

            // Message sink passed to AutoVectorization. It formats the message with its arguments
            // and prefixes the line range.
            ReportingDelegate report = delegate(LineNumberRange lineNumber, string message, object[] args)
            {
                ktd.log.Log("Line {0}: {1}", lineNumber, string.Format(message, args));
                return;
            };
            // Branch simplifier backed by this class as validity checker, which treats every
            // assertion as satisfiable.
            var tvs = new TruthValueSystem(this);

            // Block-index handling is requested only when the kernel declares an input argument
            // named blkidx. CreateTile then renames it to a unique local that the template fills.
            usesBlkIdx = ktd.function.descriptor.inArgs.Any(arg => arg.name == "blkidx");
            // PushRange/PopRange scopes the following enumeration to the kernel body. The same
            // push, work, pop pattern is used throughout the class.
            ktd.codeBlock.PushRange(ktd.kernelBody);
            InstructionNode[] gridBarriers;
            bool hasGridPartitioning, hasBlockSynchronization;
            // One pass over the body finds grid barriers (keyword or grid_barrier attribute),
            // begin-grid-partitioning attributes and thread-block barriers.
            LocateGridBarriersAndPartionings(ktd.codeBlock, out gridBarriers, out hasGridPartitioning, out hasBlockSynchronization);
            if (gridBarriers.Length > 0)
            {
                // Runs only when grid barriers exist. The grouping below reads each barrier's
                // ControlStructure and that structure's parent, first and last links.
                Quasar.Compiler.CodeFactory.ControlFlow.ControlFlowAnalyzer.Analyze(ktd.codeBlock);
            }
           
            ktd.codeBlock.PopRange();

            // Without grid barriers, the whole kernel body except its last instruction is tiled as
            // a single region.
            if (gridBarriers.Length == 0)
            {
                var bodyRange = KernelTransformBase.AdjustGridGroupRange(ktd.kernelBody.WithoutLast);
                // Tiling works on a copy; the original instructions stay in place until
                // ReplaceBlock removes them.
                var body = ktd.codeBlock.CopyRange(bodyRange);

                // The sync flag is true when the region contains any thread-block barrier, which
                // turns on block bound correction and predication in CreateTile. No data-dimension
                // override applies here.
                var newCode = CreateTile(ktd, body, tileSize, simdWidth, mode, boundChecks, 
                    bodyRange.Any(InstructionNodes.Keyword.IsThreadBlockBarrier), 
                    false, usesBlkIdx, null, tvs, report);

                // If AdjustGridGroupRange kept the body unchanged, the kernel body itself is
                // replaced and its range is updated. Otherwise only the adjusted sub-range is
                // replaced, and an empty sub-range leaves the kernel untiled.
                if (bodyRange.Equals(ktd.kernelBody.WithoutLast))
                {
                    ReplaceBlock(ktd.codeBlock, ref ktd.kernelBody, newCode);
                }
                else if (!bodyRange.IsEmpty)
                {
                    // since the furthest parent is a subtask, we do not need
                    // to add setup/teardown blocks
                    newCode.PushRange(newCode.Range.WithoutLast.WithoutLast);
                    ReplaceBlock(ktd.codeBlock, ref bodyRange, newCode);
                }
            }
            else
            {
                // Splitting at grid barriers is supported only at the top kernel level.
                if (ktd.outerFunctionType != FunctionTypes.KernelFunction)
                {
                    throw new GenericCompilerException("`syncthreads grid` is not supported within nested kernel/device functions!");
                }

                // Barriers are grouped by the control structure that holds them. A barrier whose
                // structure is a SyncMarker counts under that marker's parent, so it shares a
                // group with barriers placed directly in the enclosing structure.
                var gridBarrierGroups = gridBarriers.GroupBy(
                    gridBarrier => gridBarrier.ControlStructure is SyncMarker 
                            ? gridBarrier.ControlStructure.parent : gridBarrier.ControlStructure);

                foreach (var gridBarrierGroup in gridBarrierGroups)
                {
                    var controlStructure = gridBarrierGroup.Key;
                    bool furthestParent = controlStructure.parent == null;
                    var gridBarriersSameCS = gridBarrierGroup.ToArray();

                    // n barriers in a group give n+1 regions, hence the inclusive bound. With
                    // barriers b0 and b1 the regions are first..b0.Previous, b0.Next..b1.Previous
                    // and b1.Next..end. The end is the structure's last instruction, or the one
                    // before it for the outermost structure, so that its final instruction is not
                    // tiled.
                    for (int i = 0; i <= gridBarriersSameCS.Length; i++)
                    {
                        var regionStart = i == 0 ? controlStructure.first : gridBarriersSameCS[i - 1].Next;
                        var regionEnd = i >= gridBarriersSameCS.Length
                            ? (furthestParent ? controlStructure.last.Previous : controlStructure.last)
                            : gridBarriersSameCS[i].Previous;
                        var range = new InstructionRange(regionStart, regionEnd);
                        var bodyRange = KernelTransformBase.AdjustGridGroupRange(range);
                        ExpressionTreeNode dataDims = null;
                        // On CPU targets this throws if the region reads a variable that is
                        // neither an argument, a closure variable, nor assigned earlier in the
                        // region. A kernel_tiling_datadims attribute in the region sets the data
                        // dimension used for its tile.
                        ktd.codeBlock.PushRange(range);
                        CheckIfAllVariablesDefined(ktd, ktd.function, ktd.codeBlock);

                        CheckIfDataDimsOverridden(ktd.codeBlock, ref dataDims, ktd.dims);
                        ktd.codeBlock.PopRange();

                        // A region is skipped when it is empty, when two barriers are adjacent
                        // (the end then lies just before the start), or when the adjusted range
                        // still contains a grid barrier keyword.
                        if (!bodyRange.IsEmpty && regionEnd != regionStart.Previous
                            && !RangeContainsGridBarrier(bodyRange))
                        {
                            var body = ktd.codeBlock.CopyRange(bodyRange);

                            var newCode = CreateTile(ktd, body, tileSize, simdWidth, mode, boundChecks,
                                bodyRange.Any(InstructionNodes.Keyword.IsThreadBlockBarrier), 
                                true, usesBlkIdx, dataDims, tvs, report);

                            // Drops the template's trailing return so that control continues past
                            // the tiled region to the next barrier.
                            newCode.RemoveRange(InstructionRange.Single(newCode.Last));

                            ReplaceBlock(ktd.codeBlock, ref bodyRange, newCode);
                        }
                    }

                    // The replacements changed the body's instructions, so the body range is
                    // refreshed from the function.
                    ktd.kernelBody = ktd.function.Body;
                }
            }

            // Grid partitionings are rewritten only with auto tile size in 1D. A successful
            // rewrite makes the kernel need blkidx, blkpos and blkcnt, which the three flags
            // request below.
            if (hasGridPartitioning)
            {
                if (auto_tileSize && ktd.dims == 1)
                {
                    ktd.codeBlock.PushRange(ktd.kernelBody);
                    bool apply_gridpart = ApplyGridPartitionings(ktd);
                    ktd.codeBlock.PopRange();
                    usesBlkIdx |= apply_gridpart;
                    has_syncThreads |= apply_gridpart;
                    hasGridBarriers |= apply_gridpart;
                }
            }

            // Removes no-op instructions and branches whose condition is already decided, both
            // left over from tiling.
            ktd.codeBlock.EliminateNops(); //remove unnecessary nops
            ktd.codeBlock.EliminateDeadBranches();

            {
                List<ArgumentDecl> newKernelArgs = new List<ArgumentDecl>();

                ktd.codeBlock.PushRange(ktd.kernelBody);
                // True when any read of $datadim survives in the tiled body, meaning no override
                // replaced it and it was not simplified away. It then becomes a constant vector
                // kernel parameter, and every parallel_do passes the data dimensions as an extra
                // argument to fill it.
                bool has_overrideDataDim = ktd.codeBlock.EnumVariableAccesses("$datadim").Any();
                ktd.codeBlock.PopRange();

                if (has_overrideDataDim)
                {
                    newKernelArgs.Add(new ArgumentDecl("$datadim",
                        TypeUtils.VectorType(dims, AccessModifiers.@const, true)));
                }
                // Each special parameter is added only if the kernel does not already declare it
                // as an input. blkcnt is needed both for auto tile size and for the grid barriers
                // introduced by partitioning.
                if (auto_tileSize || hasGridBarriers)
                {
                    AddKernelSpecialFunctionParameter(ktd, dims, newKernelArgs, "blkcnt");
                }
                if (auto_tileSize)
                {
                    AddKernelSpecialFunctionParameter(ktd, dims, newKernelArgs, "blkdim");
                }
                if (usesBlkIdx)
                {
                    AddKernelSpecialFunctionParameter(ktd, dims, newKernelArgs, "blkidx");
                }
                if (has_syncThreads)
                {
                    AddKernelSpecialFunctionParameter(ktd, dims, newKernelArgs, "blkpos");
                }

                // Hands the collected parameters to the kernel function's argument list.
                ktd.ModifyKernelFunctionArgs(null, null, newKernelArgs);

                // Rewrites every parallel_do recorded for this kernel, replacing its first
                // argument, the launch dimensions.
                for (int idpd = 0; idpd < ktd.NumParallelDoExpr; idpd++)
                {
                    InstructionRange range = ktd.parallelDos[idpd];

                    var parallelDoExpr = ktd.GetParallelDoExpr(idpd);
                    var dims_expr = ktd.dataDimensions[idpd];
                    var blkdim_expr = ktd.blockDimensions[idpd];

                    PostFixExpressionBuilder pseb = new PostFixExpressionBuilder();

                    // Counts the arguments of the rebuilt parallel_do, starting at 1 for the new
                    // launch-size argument pushed first.
                    int num_children = 1;
                    // For multi-dimensional kernels the data dimensions are cut to their first
                    // dims components: size(x) becomes size(x, 0..dims-1), and any other
                    // expression is indexed with that slice. In 1D, size(x) becomes numel(x) so
                    // the count covers every element.
                    if(ktd.dims > 1){
                        var slice = ExpressionTreeNodeUtils.MakeSlice(0, ktd.dims - 1, null, null);
                        if(dims_expr.IsFunction("size", 1)){
                          dims_expr = ExpressionTreeNodeUtils.MakeFunctionExpr("size",
                            TypeUtils.VectorType(ktd.dims), dims_expr.children[0], 
                            slice
                            );
                        }else{
                          dims_expr = ExpressionTreeNodeUtils.MakeArrayIndExpr(dims_expr,
                            TypeUtils.VectorType(ktd.dims),
                            slice
                            );
                        }
                        
                    }else if(dims_expr.IsFunction("size", 1)){
                        dims_expr = ExpressionTreeNodeUtils.MakeFunctionExpr("numel", QTypeInfo.Int, dims_expr.children[0]);
                    }

                    // Fixed tile size. Local mode launches ceil(data/tile) threads, each owning
                    // one tile: 1000 elements with tile 16 give ceil(62.5) = 63. Nonlocal and
                    // hybrid launch min(data, tile) threads that stride through the data: 1000
                    // elements with tile 256 give 256, and thread 3 handles 3, 259, 515 and 771.
                    if (!auto_tileSize)
                    {
                        switch (mode)
                        {
                            case Modes.PreferDataLocality:
                                pseb.val(dims_expr);
                                pseb.val(tileSize);
                                pseb.op(OperatorTypes.OP_DIVIDE);
                                pseb.function("ceil",1);
                                break;
                            case Modes.PreferDataNonlocality:
                            case Modes.Hybrid:
                                pseb.val(dims_expr);
                                pseb.val(tileSize);
                                pseb.function("min",2);
                                break;
                        }
                        // Copies the arguments between the first and the last unchanged. With a
                        // surviving $datadim, the data dimensions are inserted just before the
                        // last argument, which stays last.
                        for (int i = 1; i < parallelDoExpr.children.Length-1; i++)
                        {
                            pseb.val(parallelDoExpr.children[i]);
                            num_children++;
                        }
                        // append dataDims
                        if (has_overrideDataDim)
                        {
                            pseb.val(dims_expr);
                            num_children++;
                        }
                        pseb.val(parallelDoExpr.children.Last());
                        num_children++;
                        pseb.function("parallel_do", num_children, parallelDoExpr.TypeInfo);
                        ktd.SetParallelDoExpr(idpd, pseb);
                    }
                    else
                    {
                        // Auto tile size: statements computing the block size and count with
                        // opt_block_cnt at launch are collected here and later placed before the
                        // parallel_do.
                        var stmt = new CodeBlock(true);
                        // An explicit block dimension is widened to a three-component $blk_size. A
                        // scalar b becomes [1,b,1], and a constant vector such as [8,8] becomes
                        // [8,8,1]. A non-constant vector of length 3 or of unknown length is used
                        // as is, and a shorter one is indexed component by component and padded
                        // with 1.
                        if (blkdim_expr != null)
                        {
                            // resize blkdim
                            pseb.variableRef("$blk_size", TypeUtils.VectorType(3));
                            if (blkdim_expr.TypeInfo.IsScalar())
                            {
                                pseb.constant(1);
                                pseb.val(blkdim_expr);
                                pseb.constant(1);
                                pseb.vectorCtor(3, TypeUtils.VectorType(3));
                            }
                            else if (blkdim_expr.IsConstantVector())
                            {
                                int i = 0;
                                for (; i < blkdim_expr.children.Length; i++)
                                {
                                    pseb.val(blkdim_expr.children[i]);
                                }
                                for (; i < 3; i++)
                                {
                                    pseb.constant(1);
                                }
                                pseb.vectorCtor(3, TypeUtils.VectorType(3));
                            }
                            else
                            {
                                if (blkdim_expr.TypeInfo.typeLength.GetValueOrDefault(3) == 3)
                                {
                                    pseb.val(blkdim_expr);
                                }
                                else
                                {
                                    int i = 0;
                                    for (; i < blkdim_expr.TypeInfo.typeLength.Value; i++)
                                    {
                                        pseb.val(blkdim_expr);
                                        pseb.constant(i);
                                        pseb.arrayIndexer(1);
                                    }
                                    for (; i < 3; i++)
                                    {
                                        pseb.constant(1);
                                    }
                                    pseb.vectorCtor(3, TypeUtils.VectorType(3));
                                }
                            }
                            pseb.assign(TypeUtils.VectorType(dims));
                            stmt.AppendExpressionInstruction(range.First.LineNumber, pseb);

                            // block cnt, adapt to blkdim
                            pseb = new PostFixExpressionBuilder();
                            // $blk_cnt is derived from the parallel_do's last argument, the chosen
                            // $blk_size and the data dimensions.
                            pseb.variableRef("$blk_cnt", TypeUtils.VectorType(3));
                            pseb.val(parallelDoExpr.children.Last());
                            pseb.variableRef("$blk_size", TypeUtils.VectorType(3));
                            pseb.val(dims_expr);
                            pseb.function("opt_block_cnt", 3, TypeUtils.VectorType(3));
                            pseb.assign(TypeUtils.VectorType(dims));
                            stmt.AppendExpressionInstruction(range.First.LineNumber, pseb);
                        }
                        else
                        {
                            // block cnt
                            var tiEvalRes = FixedCellTypeInfo.Create(1, new int[]{1,2}, new QTypeInfo[]{
                                TypeUtils.VectorType(3), TypeUtils.VectorType(3)}, false);
                            
                            // Without a block dimension, opt_block_cnt receives 0 for the block
                            // size. A two-element referencer then assigns both $blk_cnt and
                            // $blk_size from its result.
                            pseb = new PostFixExpressionBuilder();
                            pseb.variableRef("$blk_cnt", TypeUtils.VectorType(3));
                            pseb.variableRef("$blk_size", TypeUtils.VectorType(3));
                            pseb.referencer(2, tiEvalRes);
                            pseb.val(parallelDoExpr.children.Last());
                            pseb.constant(0);
                            pseb.val(dims_expr);
                            pseb.function("opt_block_cnt", 3, TypeUtils.VectorType(3));
                            pseb.assign(tiEvalRes);
                            stmt.AppendExpressionInstruction(range.First.LineNumber, pseb);
                        }

                        // recompute data dims, block size
                        pseb = new PostFixExpressionBuilder();
                        // The new launch argument is a 2x3 matrix: the first row is
                        // $blk_size.*$blk_cnt, the total threads per dimension, and the second row
                        // is $blk_size.
                        pseb.variableRef("$blk_size", TypeUtils.VectorType(3));
                        pseb.variableRef("$blk_cnt", TypeUtils.VectorType(3));
                        pseb.op(OperatorTypes.OP_MULTIPLY, TypeUtils.VectorType(3));
                        pseb.variableRef("$blk_size", TypeUtils.VectorType(3));
                        pseb.vectorCtor(2, QTypeInfo.MatrixOfSize(QValue.Types.QVT_SCALAR, new int[]{2,3}, QTypeInfo.Flags.None));

                        for (int i = 1; i < parallelDoExpr.children.Length-1; i++)
                        {
                            pseb.val(parallelDoExpr.children[i]);
                            num_children++;
                        }
                        // append dataDims
                        if (has_overrideDataDim)
                        {
                            pseb.val(dims_expr);
                            num_children++;
                        }
                        pseb.val(parallelDoExpr.children.Last());
                        num_children++;
                        pseb.function("parallel_do", num_children, parallelDoExpr.TypeInfo);
                        // Unlike the fixed-size branch, the parallel_do expression is overwritten
                        // in place rather than set through SetParallelDoExpr.
                        parallelDoExpr.CopyFrom(pseb);

                        // The setup statements go just before the parallel_do, and the recorded
                        // range is widened to start at them.
                        var iter = ktd.codeBlock.InsertBlock(ktd.parallelDos[idpd].First, stmt);
                        ktd.parallelDos[idpd] = new InstructionRange(iter.First, ktd.parallelDos[idpd].Last);

                        ktd.AddLocalVariable("$blk_size", TypeUtils.VectorType(3), LoopVariableClassification.Temp);
                        ktd.AddLocalVariable("$blk_cnt", TypeUtils.VectorType(3), LoopVariableClassification.Temp);
                    }
                    
                    // The recorded data dimensions for this loop now hold the sliced or numel
                    // form.
                    ktd.dataDimensions[idpd] = dims_expr;
                } // for all parallel loops

                // Sets noprime=true on every kernel code attribute in the function body; all other
                // attributes are left alone.
                ktd.codeBlock.PushRange(ktd.function.Body);
                ktd.codeBlock.FilterCodeAttributes(codeAttr =>
                {
                    if (codeAttr.name == "kernel")
                    {
                        codeAttr.@params["noprime"] = ExpressionTreeNodeUtils.MakeVariableRef("true");
                        return CodeAttributeAction.Update;
                    }
                    return CodeAttributeAction.None;
                }, false);
                ktd.codeBlock.PopRange();
            }

            ktd.log.Log("Successfully tiled the parallel loop.");
            return true;
        }

        /// <summary>
        /// Only block synchronization selects a correction mode (Block). The grid synchronization
        /// argument does not influence the result, so this method never returns Grid.
        /// </summary>
        private static GridBoundCorrectionModes GetGridBoundCorrection(bool hasGridSynchronization, 
            bool hasBlockSynchronization)
        {
            if (hasBlockSynchronization)
            {
                return GridBoundCorrectionModes.Block;
            }
            return GridBoundCorrectionModes.None;
        }

        /// <summary>
        /// Scans every instruction of the current range once. Each instruction counts for at most
        /// one category, checked in the order: grid barrier, begin-grid-partitioning attribute,
        /// thread-block barrier.
        /// </summary>
        private void LocateGridBarriersAndPartionings(CodeBlock cb, out InstructionNode[] gridBarriers,
            out bool hasGridPartitioning, out bool hasBlockSynchronization)
        {
            var gridBarriersList = new List<InstructionNode>();
            hasGridPartitioning = false;
            hasBlockSynchronization = false;
            foreach (var ins in cb.EnumInstructions())
            {
                if (IsBarrier(ins))
                {
                    gridBarriersList.Add(ins);
                }
                else if (ins.IsCodeAttribute(BEGIN_GRID_PARTITIONING))
                {
                    hasGridPartitioning = true;
                }
                else if (InstructionNodes.Keyword.IsThreadBlockBarrier(ins))
                {
                    hasBlockSynchronization = true;
                }
            }
            gridBarriers = gridBarriersList.ToArray();
        }

        /// <summary>
        /// Rewrites each begin/end grid partitioning so the grid's blocks are split into numSubs
        /// groups, one per region between the partitioning's grid barriers, with each group running
        /// only its own region. Returns true if at least one partitioning was rewritten.
        /// </summary>
        private bool ApplyGridPartitionings(KernelTransformData ktd)
        {
            // find all grid partitionings within this transform
            var gridPartitionings =
                ktd.codeBlock.EnumCodeAttributesByInstruction().Where(
                    result => result.CodeAttribute.name == BEGIN_GRID_PARTITIONING).ToList();

            bool changedCode = false;
            string posVar = null, subroutVar = null;

            foreach (var gridPart in gridPartitionings)
            {
                var range = new InstructionRange(gridPart.Ins, 
                    GetGridPartitioningEnd(gridPart.Ins));
                ktd.codeBlock.PushRange(range);
                try
                {
                    InstructionNode[] gridBarriers;
                    bool hasGridPartitioning, hasSyncThreads;
                    LocateGridBarriersAndPartionings(ktd.codeBlock, out gridBarriers,
                        out hasGridPartitioning, out  hasSyncThreads);

                    var controlStructure = range.First.ControlStructure;
                    bool furthestParent = controlStructure.parent == null;
                    // Computes a position and a group index for each block. With numSubs 4, 32/4 =
                    // 8: blkidx 13 gives pos = mod(13,8)*512 + blkpos = 2560 + blkpos and group
                    // int(13/8) = 1, so that block runs the second region.
                    var posIns = new CodeBlock(
                        @"$pos = mod(blkidx, 32/$numsubs) * 512 + blkpos
                          $subrout = int(blkidx/(32/$numsubs))");

                    // Derived from the region count, one more than the barrier count.
                    // Partitionings whose result falls below 2 or above 32 are left unchanged.
                    int numSubs = Computations.Math.Math2.NextPow2(gridBarriers.Length + 1);

                    if (numSubs < 2 || numSubs > 32)
                    {
                        continue;
                    }
                    // The position and group variables are created once and shared by all
                    // partitionings of the kernel.
                    posVar = posVar ?? ktd.AddUniqueLocalVariable("$pos", QTypeInfo.Int);
                    subroutVar = subroutVar ?? ktd.AddUniqueLocalVariable("$subrout", QTypeInfo.Int);

                    posIns.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>
                    { 
                        { "$pos", ExpressionTreeNodeUtils.MakeVariableRef(posVar, QTypeInfo.Int)},
                        { "$numsubs", ExpressionTreeNodeUtils.MakeConstant(numSubs)},
                        { "$subrout", ExpressionTreeNodeUtils.MakeVariableRef(subroutVar, QTypeInfo.Int)},
                    }, true, true);

                    var swtch = new SwitchGroup(
                        ExpressionTreeNodeUtils.MakeVariableRef(subroutVar, QTypeInfo.Int));
                    // Same splitting as in Transform, except that the first region starts after
                    // the begin attribute and the last ends before the end attribute.
                    for (int i = 0; i <= gridBarriers.Length; i++)
                    {
                        var regionStart = i == 0 ? range.First.Next : gridBarriers[i - 1].Next;
                        var regionEnd = i >= gridBarriers.Length
                            ? range.Last.Previous : gridBarriers[i].Previous;
                        var rangeCase = new InstructionRange(regionStart, regionEnd);

                        var regionCode = new CodeBlock(rangeCase.Copy(), true, true);

                        // Inside each region, blkcnt is replaced by int(blkcnt/numSubs) and pos by
                        // the computed position; for example, 32 blocks and 4 groups give 8.
                        var exprPosDataDim = new PostFixExpressionBuilder();
                        exprPosDataDim.variableRef("blkcnt", QTypeInfo.Int);
                        exprPosDataDim.constant(numSubs);
                        exprPosDataDim.op(OperatorTypes.OP_DIVIDE, QTypeInfo.Scalar);
                        exprPosDataDim.function("int", 1, QTypeInfo.Int);

                        regionCode.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>
                        { 
                            { "pos", ExpressionTreeNodeUtils.MakeVariableRef(posVar, QTypeInfo.Int)},
                            { "blkcnt", exprPosDataDim},
                        }, false, true);

                        regionCode.PushRange(regionCode.Range.WithoutLast);

                        swtch.Add(new Symbol(i), regionCode);
                    }
                    // The switch on the group variable follows the position computation in posIns.
                    posIns.AppendBlock(CodeBlock.MakeSwitch(swtch));
                    posIns.PushRange(posIns.Range.WithoutLast);

                    // Only the interior is replaced; the begin and end attributes stay in place.
                    range = new InstructionRange(range.First.Next, range.Last.Previous);
                    ReplaceBlock(ktd.codeBlock, ref range, posIns);
                    changedCode = true;
                }
                finally
                {
                    // Popped even when an exception occurs, so the code block's range stack stays
                    // balanced for the caller.
                    ktd.codeBlock.PopRange();
                }
            }
            return changedCode;
        } //ApplyGridPartitioning


        /// <summary>
        /// Finds the matching end attribute by scanning forward within the same control structure,
        /// stopping at its last instruction. End attributes in nested structures are ignored.
        /// Throws when no match is found.
        /// </summary>
        private InstructionNode GetGridPartitioningEnd(InstructionNode ins)
        {
            var controlStructure = ins.ControlStructure;
            for(var iter = ins.Next; iter != controlStructure.last && iter != null; iter = iter.Next){
                if (object.ReferenceEquals(iter.ControlStructure, controlStructure) 
                    && iter.IsCodeAttribute(END_GRID_PARTITIONING))
                {
                    return iter;
                }
            }
            throw new GenericCompilerException(
                "{{!{0}}} without {{!{1}}}!", BEGIN_GRID_PARTITIONING, END_GRID_PARTITIONING);
        }

        /// <summary>
        /// Reports the dims of kernel_tiling_datadims attributes in the fragment; if several occur,
        /// the last one wins. For a 1D kernel the dims are collapsed to their product, so [64,32]
        /// becomes prod([64,32]) = 2048 elements.
        /// </summary>
        private void CheckIfDataDimsOverridden(CodeBlock codeFragment, 
            ref ExpressionTreeNode _dataDims, int kernelDims)
        {
            // Copied to a local because a C# lambda cannot capture a ref parameter; the result is
            // written back after the filter.
            var dataDims = _dataDims;
            codeFragment.FilterCodeAttributes(codeAttr => {
                if (codeAttr.name == "kernel_tiling_datadims") {
                    var dims = (ExpressionTreeNode)codeAttr.@params["dims"];
                    if (kernelDims == 1) {
                        dataDims = ExpressionTreeNodeUtils.MakeFunctionExpr("prod", QTypeInfo.Int, dims);
                    }
                    else {
                        dataDims = dims;
                    }
                }
                return CodeAttributeAction.None;
            }, false);
            _dataDims = dataDims;
        }

        /// <summary>
        /// Adds name as a constant vector kernel parameter and as an Input local, but only when the
        /// kernel does not already have an input with that name.
        /// </summary>
        private static void AddKernelSpecialFunctionParameter(KernelTransformData ktd, int dims,
            List<ArgumentDecl> newKernelArgs, string name)
        {
            if (!ktd.IsFunctionParameter(name, FunctionParameterTypes.In))
            {
                newKernelArgs.Add(new ArgumentDecl(name,
                    TypeUtils.VectorType(dims, AccessModifiers.@const, true)));
                ktd.AddLocalVariable(name, TypeUtils.VectorType(ktd.dims, true), LoopVariableClassification.Input);
            }
        }

        /// <summary>
        /// A grid barrier is either the keyword or a grid_barrier code attribute.
        /// </summary>
        private static bool IsBarrier(InstructionNode ins)
        {
            return InstructionNodes.Keyword.IsGridBarrier(ins) || ins.IsCodeAttribute("grid_barrier");
        }

        /// <summary>
        /// Builds one tiled copy of a code fragment. It renames pos (and blkidx) to fresh locals,
        /// clones the template for the kernel dimension and fills its placeholders. It then adds
        /// bound predication if needed, inserts the fragment as loopBody and runs the optimization
        /// chain. The returned block ends with the template's return, which callers strip or keep.
        /// </summary>
        private CodeBlock CreateTile(KernelTransformData ktd, CodeBlock codeFragment, ExpressionTreeNode tileSize, 
            ExpressionTreeNode simdWidth, Modes mode, bool boundChecks, bool hasSyncThreads,
            bool hasGridBarriers, bool useBlkIdx, ExpressionTreeNode overrideDataDim, TruthValueSystem tvs,
            ReportingDelegate report)
        {
            // A fresh name keeps the template's position variable from clashing with existing
            // ones; the fragment's pos is renamed to it.
            var posVarInternal = ktd.AddUniqueLocalVariable("$pos", TypeUtils.VectorType(ktd.dims, true));

            // we check if somewhere "pos" is assigned. if not, pos is expanded
            // into its defining expression afterwards.
            bool writesPosVar = codeFragment.EnumAssignmentsTo(ExpressionTreeNodeUtils.MakeVariableRef("pos")).Any();
            string blkIdx = "$blkidx";

            // $datadim stays a plain variable unless overrideDataDim replaces it. $step is
            // assigned by the template.
            ktd.AddLocalVariable("$datadim", TypeUtils.VectorType(ktd.dims, true));
            ktd.AddLocalVariable("$step", TypeUtils.VectorType(ktd.dims, true));

            Dictionary<string, string> subs;
            subs = new Dictionary<string, string>() {
                {"pos", posVarInternal},
            };

            if (useBlkIdx)
            {
                blkIdx = ktd.AddUniqueLocalVariable("$blkidx", TypeUtils.VectorType(ktd.dims, true));
                subs["blkidx"] = blkIdx;
            }
            // Renames pos (and blkidx) in the fragment before it is placed into the template loop
            // that assigns them.
            codeFragment.SubstituteVariables(subs);

            // Cloned so the shared static template is not modified.
            CodeBlock newBody = (CodeBlock)templates[ktd.dims - 1].Clone();

            // GPU means OpenCL or CUDA among the target bits. It enables the unroll attributes in
            // the 2D and 3D local-mode templates.
            bool target_gpu = ((uint)ktd.TargetPlatform & (uint)(
                PlatformTargets.OpenCL | PlatformTargets.NVidia_CUDA)) > 0;

            // With block synchronization, the loop bound is rounded up to a multiple of blkdim.
            // For datadim 1000 in nonlocal mode with blkdim 64, (1000+63) - mod(1063,64) = 1063 -
            // 39 = 1024, so positions 1000 to 1023 are run and must be skipped by the predicate
            // added below.
            var bndCorrectionMode = GetGridBoundCorrection(hasGridBarriers, hasSyncThreads);
            var substitutions = new Dictionary<string, ExpressionTreeNode>(){
                    {"$mode", ExpressionTreeNodeUtils.MakeConstant((int)mode)},
                    {"$target_gpu", ExpressionTreeNodeUtils.MakeConstant(target_gpu)},
                    {"$blksz", tileSize}, 
                    {"$boundchecks", ExpressionTreeNodeUtils.MakeConstant(boundChecks)},
                    {"$bnds_correct", ExpressionTreeNodeUtils.MakeConstant((int)bndCorrectionMode)},
                    {"$pos", ExpressionTreeNodeUtils.MakeVariableRef(posVarInternal)},
                    {"$blkidx", ExpressionTreeNodeUtils.MakeVariableRef(blkIdx)},
                    {"$simd_width", simdWidth},
                    {"$has_syncthreads", ExpressionTreeNodeUtils.MakeConstant(hasSyncThreads)},
                    {"$use_blkidx", ExpressionTreeNodeUtils.MakeConstant(useBlkIdx)},
                };

            // An override from kernel_tiling_datadims replaces $datadim directly. Otherwise
            // $datadim remains and can later become a kernel parameter.
            if (overrideDataDim != null)
            {
                substitutions["$datadim"] = overrideDataDim;
            }

            // Marks the start of the loop body with its position variable and data dimension.
            // ExpandPositionVariable deletes these markers unless the mode is nonlocal.
            codeFragment.InsertCodeAttribute(codeFragment.First, codeFragment.First.LineNumber,
                new CodeAttribute("kernel_tiling_loop_body", new CodeAttributeParameters() 
                { 
                    { "pos", ExpressionTreeNodeUtils.MakeVariableRef(posVarInternal) },
                    { "dims", overrideDataDim }
                }));
            codeFragment.PushRange(codeFragment.Range.WithoutLast);
            // Turns returns in the fragment, apart from its final instruction, into jumps to its
            // end. An early return then ends only the current iteration once the fragment sits
            // inside the template loops.
            codeFragment.ApplyTransform(new ReplaceReturnByJumpToEnd(), ktd);
            codeFragment.PopRange();

            // Predication is added only when block synchronization forced bound correction and the
            // mode is not local. If any thread block in the fragment carries a
            // kernel_tiling_predication attribute, only those blocks are guarded; otherwise all of
            // them are.
            if ((bndCorrectionMode == GridBoundCorrectionModes.Block) && (mode != Modes.PreferDataLocality))
            {
                codeFragment.PushRange(codeFragment.Range.WithoutLast);
                InstructionRange[] threadBlockRanges = codeFragment.EnumThreadBlocks().ToArray();
                bool[] hasKTAttr = threadBlockRanges.Map(block => block.Any(IsKernelTilingPredicationCodeAttribute));
                
                if(!hasKTAttr.Any(Utils_II.IsTrue))
                {
                    Utils_II.InitVal(hasKTAttr, true);
                }
                for (int i = 0; i < threadBlockRanges.Length; i++)
                {
                    if (hasKTAttr[i])
                    {
                        var tb = threadBlockRanges[i];
                        // pos < datadim
                        var predBndCheck = new PostFixExpressionBuilder();
                        predBndCheck.variableRef(posVarInternal, TypeUtils.VectorType(ktd.dims, true));
                        predBndCheck.variableRef("$datadim", TypeUtils.VectorType(ktd.dims, true));
                        predBndCheck.op(OperatorTypes.OP_LESS, TypeUtils.VectorType(ktd.dims, true));
                        // Vector comparison is reduced with min to one int, so in 2D the block is
                        // skipped when any component of pos is not below datadim.
                        predBndCheck.function("min", 1, QTypeInfo.Int);
                        predBndCheck.constant(1);
                        predBndCheck.op(OperatorTypes.OP_LOG_AND, QTypeInfo.Int);
                        // Jumps past the thread block when the position lies outside the data. The
                        // padded iterations skip the work but still reach the syncthreads the
                        // template places after the loop body.
                        codeFragment.InsertInstruction(tb.First, new InstructionNodes.JumpIfFalse(
                            default(LineNumberRange), tb.End, predBndCheck));
                    }
                }
                codeFragment.PopRange();
            }

            // Placeholders are filled first so that conditions such as $mode==2 become constants.
            // The two passes then remove the untaken branches, and only after that is the fragment
            // inserted for loopBody.
            newBody.SubstituteExpressions(substitutions, true, true);
            newBody.ApplyTransform(new SimplifyBranchConditions(tvs), ktd);
            newBody.ApplyTransform(new EliminateDeadBranches(), ktd);
            newBody.SubstituteBlock(new Dictionary<string, CodeBlock>(){
                    {"loopBody", codeFragment}
                });

            ITransformPipelineData tpdRepo;
            // All sub-passes share tpdRepo, and EndTransformPipeline runs in finally even if a
            // pass throws.
            newBody.BeginTransformPipeline(out tpdRepo, ktd, null);
            try
            {
                DoSubpassLogging(ktd, false, null, "Kernel tiling preprocessing", "Applies several kernel tiling preprocessing operations.");

                var modified = false;
                modified |= newBody.ApplyTransform(new OptimizeConstantVectorIndices(), tpdRepo);
                modified |= newBody.ApplyTransform(new SignFunctionReduction(ktd.function), tpdRepo);
                modified |= newBody.ApplyTransform(new SimpleAlgebraicSimplification(), tpdRepo);

                // Type inference between the pass groups gives the template's new locals types
                // before constant propagation runs.
                PerformTypeInference(ktd, newBody);

                modified |= newBody.ApplyTransform(new SimpleConstantValuePropagation(), tpdRepo);
                modified |= newBody.ApplyTransform(new OptimizeConstantVectorIndices(), tpdRepo);
                modified |= newBody.ApplyTransform(new SimpleAlgebraicSimplification(), tpdRepo);
                modified |= newBody.ApplyTransform(new OptimizeForLoops(false), tpdRepo);

                // If the fragment never assigns pos, the template's position assignment can be
                // inlined into its uses.
                if (!writesPosVar)
                {
                    ExpandPositionVariable(newBody, posVarInternal, tpdRepo, mode);
                }

                DoSubpassLogging(ktd, modified, newBody, "Kernel tiling vectorization", "Applies kernel tiling vectorization operations.");

                modified = false;
                // Ternary conversion and divergence reduction are applied only in local and hybrid
                // modes.
                if (mode == Modes.PreferDataLocality || mode == Modes.Hybrid)
                {
                    modified |= newBody.ApplyTransform(new ConvertTernaryCondIfToRegularIf(), tpdRepo);
                    modified |= newBody.ApplyTransform(new BranchDivergenceReducer(), tpdRepo);
                }

                DoSubpassLogging(ktd, modified, newBody, "Kernel loop unrolling", "Applies a loop unrolling operation.");

                modified = false;
                // Auto-vectorization runs with DeclaredOnly for both modes; the templates place
                // auto_vectorize attributes on their inner loops.
                if (newBody.ApplyTransform(
                    new AutoVectorization(
                        AutoVectorization.Modes.DeclaredOnly,
                        AutoVectorization.Modes.DeclaredOnly, report),
                    tpdRepo))
                {
                    // changed the code "behind the back"...
                    // fix up type system, otherwise we get random exceptions
                    //   because definitions of variables changed
                    PerformTypeInference(ktd, newBody);
                    modified = true;
                }

                DoSubpassLogging(ktd, modified, newBody, "Kernel tiling postprocessing", "Applies several kernel tiling preprocessing operations.");

                modified = false;
                modified |= newBody.ApplyTransform(new SimpleConstantValuePropagation(), tpdRepo);
                modified |= newBody.ApplyTransform(new OptimizeConstantVectorIndices(), tpdRepo);
                modified |= newBody.ApplyTransform(new SimpleAlgebraicSimplification(), tpdRepo);
                modified |= newBody.ApplyTransform(new EliminateRedundantSlicing(), tpdRepo);
                modified |= newBody.ApplyTransform(new OptimizeForLoops(false), tpdRepo);
                modified |= newBody.ApplyTransform(new SimpleConstantValuePropagation(), tpdRepo);
                modified |= newBody.ApplyTransform(new SimpleAlgebraicSimplification(), tpdRepo);

                DoSubpassLogging(ktd, modified, newBody, "Kernel tiling transform", string.Empty);
            }
            finally
            {
                newBody.EndTransformPipeline(tpdRepo);
            }
            return newBody;
        }

        bool IsKernelTilingPredicationCodeAttribute(InstructionNode ins)
        {
            return ins.IsCodeAttribute("kernel_tiling_predication");
        }

        /// <summary>
        /// With pass-and-subpass verbosity, closes the current log pass and opens a new one named
        /// passName. The code is attached only if the preceding sub-passes changed it. At other
        /// verbosity levels it does nothing.
        /// </summary>
        private void DoSubpassLogging(KernelTransformData ktd, bool result, CodeBlock mainBlock,
            string passName, string description)
        {
            var subpassLogging =
                (ktd.compiler.Settings.TransformLogVerbosityLevel == TransformLogVerbosityLevel.PassAndSubpass);
            if (subpassLogging)
            {
                ktd.log.EndPass(result, result ? mainBlock : null);
                ktd.log.BeginPass(passName, description, ktd.TargetPlatform);
            }
        }

        /// <summary>
        /// Runs type inference on mainBlock in a temporary context that holds all current locals.
        /// If a local pos exists, blkdim and blkcnt get its type when not already known. Variables
        /// found by inference that are not yet locals are added as Temp locals. The context is
        /// popped even on failure.
        /// </summary>
        private static void PerformTypeInference(KernelTransformData ktd, CodeBlock mainBlock)
        {
            try
            {
                ktd.compiler.Contexts.Push(new Compiler.Context(ktd.compiler, ktd.function));
                foreach (var v in ktd.function.localVariables.Values)
                {
                    ktd.compiler.LocalContext.Add(v.name, v.TypeInfo);
                }

                Compiler.VariableInfo vInfo;
                if (ktd.function.localVariables.TryGetValue("pos", out vInfo))
                {
                    if (!ktd.compiler.LocalContext.ContainsKey("blkdim"))
                    {
                        ktd.compiler.LocalContext.Add("blkdim", vInfo.TypeInfo);
                    }
                    if (!ktd.compiler.LocalContext.ContainsKey("blkcnt"))
                    {
                        ktd.compiler.LocalContext.Add("blkcnt", vInfo.TypeInfo);
                    }
                }

                var ctxt = mainBlock.PerformTypeInference(ktd.compiler);

                foreach (Compiler.VariableInfo v in ctxt.Values)
                {
                    if (!ktd.LocalVariableExists(v.name))
                    {
                        ktd.AddLocalVariable(v.name, v.TypeInfo, LoopVariableClassification.Temp);
                    }
                }
            }
            finally
            {
                ktd.compiler.Contexts.Pop(true);
            }
        }

        /// <summary>
        /// On CPU targets only, checks that a region reads no variable that is neither an argument,
        /// a closure variable, nor assigned earlier in the region. Expressions are walked in order,
        /// so a read before the first assignment counts as undefined. Throws with all such names
        /// listed.
        /// </summary>
        private void CheckIfAllVariablesDefined(KernelTransformData ktd, InstructionNodes.Function function, CodeBlock codeFragment)
        {
            if ((ktd.TargetPlatform & PlatformTargets.CPU) == 0)
            {
                return;
            }

            var compiler = ktd.compiler;

            // The current context is swapped for one that knows only the arguments and closure
            // variables, and it is restored in finally.
            var oldContext = compiler.Contexts.Pop(true);
            var newContext = new Compiler.Context(compiler, function.descriptor);

            foreach(var arg in function.descriptor.inArgs)
            {
                newContext.Add(arg.name, arg.type);
            }
            foreach (var arg in function.descriptor.closureVars.fields)
            {
                newContext.Add(arg.Key, arg.Value.type);
            }

            var undeclaredVars = new HashSet<string>();

            compiler.Contexts.Push(newContext);
            try
            {
                var exprList = codeFragment.Range.Expressions;
                // Code attribute expressions are not checked.
                foreach (var expression in from ins in exprList where !ins.Expr.IsCodeAttribute() select ins.Expr)
                {
                    foreach (var iter in CodeBlock.EnumVariableAccesses(expression))
                    {
                        string varName;
                        if (!iter.IsArrayIndexer(out varName) && !iter.IsVariableRef(out varName))
                        {
                            continue;
                        }
                        // The left side of an assignment defines the variable for all later reads.
                        if (iter.parent != null && iter.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN)
                            && object.ReferenceEquals(iter, iter.parent.children[0]))
                        {
                            if (!newContext.ContainsKey(varName))
                            {
                                newContext.Add(varName, QTypeInfo.Unspecified);
                            }
                            continue;
                        }else if (iter.parent != null && iter.parent.IsReferencer())
                        {
                            if (!newContext.ContainsKey(varName))
                            {
                                newContext.Add(varName, QTypeInfo.Unspecified);
                            }
                            continue;
                        }
                        else
                        {
                            Compiler.VariableInfo vInfo;
                            // Any other read must resolve through the compiler's contexts.
                            // Failures are collected so that all names are reported at once.
                            if (!compiler.LocateVariable(varName, out vInfo))
                            {
                                undeclaredVars.Add(varName);
                                continue;
                            }
                        }
                    }
                }
            }
            finally
            {
                compiler.Contexts.Pop(true);
                compiler.Contexts.Push(oldContext);
            }
            if (undeclaredVars.Count > 0)
            {
                throw new GenericCompilerException(
                    "syncthreads(grid): the following variables have not been initialized: `{0}`",
                    string.Join("`, `", undeclaredVars));
            }
        }

        /// <summary>
        /// Inlines the first assignment to the internal position variable when it is a compound
        /// assignment or its right side is more than a plain variable or index. The scope depends
        /// on the number of top-level for loops: none means the whole block, one means that loop,
        /// and two means pos is renamed with suffix $2 in the second loop. More loops leave the
        /// code alone.
        /// </summary>
        private void ExpandPositionVariable(CodeBlock mainBlock, string posName,
            ITransformPipelineData tpd, Modes mode)
        { 
            var assignments = mainBlock.EnumAssignmentsTo(ExpressionTreeNodeUtils.MakeVariableRef(posName));
            var assignment = assignments.FirstOrDefault();
            if (assignment != null)
            {
                if (!assignment.symbol.IsOperator(OperatorTypes.OP_ASSIGN)
                    || (!assignment.children[1].IsVariableRef()
                        && !assignment.children[1].IsArrayIndexer()))
                {
                    ExpressionTreeNode rhs = assignment.children[1].DeepCopy();
                    // Only loops without a parent loop are counted.
                    var loops = mainBlock.EnumForLoops().Where(loop => loop.ParentLoop == null).ToArray();
                    switch (loops.Length)
                    {
                        case 0:
                            mainBlock.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>() { { posName, rhs } }, true, true);
                            mainBlock.EliminationPass(CodeBlock.IsRedundantAssignment);
                            break;
                        case 1:
                            mainBlock.PushRange(loops[0].Range);

                            mainBlock.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>() { 
                                { posName, rhs } }, true, true);
                            mainBlock.EliminationPass(CodeBlock.IsRedundantAssignment);

                            mainBlock.PopRange();
                            break;
                        case 2:
                            mainBlock.PushRange(loops[1].Range);
                            mainBlock.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>() { 
                                { posName, ExpressionTreeNodeUtils.MakeVariableRef(posName+"$2") } }, true, true);
                            mainBlock.PopRange();
                            break;
                        default:
                            break;
                    }

                    // The loop-body markers are kept only in nonlocal mode.
                    if (mode != Modes.PreferDataNonlocality)
                    {
                        mainBlock.FilterCodeAttributes(attr => attr.name == "kernel_tiling_loop_body"
                            ? CodeAttributeAction.Delete : CodeAttributeAction.None, false);
                    }

                    // The block was edited outside the pipeline, so the shared pipeline data is
                    // invalidated before the folding passes run.
                    tpd.Invalidate();
                    mainBlock.ApplyTransform(new OptimizeExpressions(opt, null, null, null), tpd);
                    mainBlock.ApplyTransform(new SimpleAlgebraicSimplification(), tpd);
                    mainBlock.ApplyTransform(new OptimizeConstantVectorIndices(), tpd);
                    mainBlock.ApplyTransform(new UnpackIndices(), tpd);
                }
            }
        }

        /// <summary>
        /// Collects every kernel_tiling attribute in the kernel body. Attributes whose target
        /// excludes the current platform are kept and skipped; the rest are consumed and deleted.
        /// Local and nonlocal attributes, in either order, combine into hybrid, with the nonlocal
        /// dims as tile size and the local dims as simd width. No mode means local, and no simd
        /// width means 1.
        /// </summary>
        private bool ReadParameters(KernelTransformData ktd,
            out ExpressionTreeNode _tileSize, out ExpressionTreeNode _simdWidth, out bool _autoTileSize,
            out Modes _mode, out bool _boundChecks)
        {
            ExpressionTreeNode tileSize = null, simdWidth = null;
            Modes? mode = null;
            var invalidParams = false;
            var boundChecks = false;

            PlatformTargets? platformTarget = null;

            ktd.codeBlock.PushRange(ktd.kernelBody);
            ktd.codeBlock.FilterCodeAttributes(attr =>
            {
                if (attr.name == "kernel_tiling")
                {
                    var val_dims = (ExpressionTreeNode)attr.@params["dims"];
                    var val_mode = (string)attr.@params["mode"];
                    var val_target = (string)attr.@params["target"];

                    // Targets of every attribute, matching or not, are accumulated. An attribute
                    // without a target resets the accumulated value to Default.
                    if (val_target != null)
                    {
                        platformTarget = platformTarget.GetValueOrDefault(0) | Compiler.ParsePlatformTargets(val_target);
                        if ((Compiler.ParsePlatformTargets(val_target) & ktd.TargetPlatform) == 0)
                        {
                            return CodeAttributeAction.None;
                        }
                    }
                    else
                    {
                        platformTarget = PlatformTargets.Default;
                    }

                    if (val_mode != null)
                    {
                        switch (val_mode)
                        {
                            case "local":
                                if(mode == Modes.PreferDataNonlocality){
                                    simdWidth = val_dims;
                                    mode = Modes.Hybrid;
                                }else{
                                    mode = Modes.PreferDataLocality;
                                    tileSize = val_dims;
                                }
                                break;
                            case "nonlocal":
                            case "global":
                                if (mode == Modes.PreferDataLocality)
                                {
                                    simdWidth = tileSize;
                                    mode = Modes.Hybrid;
                                }
                                else
                                {
                                    mode = Modes.PreferDataNonlocality;
                                }
                                tileSize = val_dims;
                                break;
                            default:
                                ktd.log.Log("Invalid mode: `{0}`! Supported modes are `local` and `nonlocal`",
                                    val_mode);
                                invalidParams = true;
                                break;
                        }
                    }
                    var boundChecksRaw = (Expression)attr.@params["bound_checks"];
                    // Each consumed attribute overwrites the flag, and a missing or unparsable
                    // value gives false.
                    bool.TryParse(boundChecksRaw == null ? "false" : (string)boundChecksRaw, out boundChecks);
                    return CodeAttributeAction.Delete;
                }
                return CodeAttributeAction.None;
            }, false);

            _tileSize = tileSize;
            _autoTileSize = false;
            _mode = mode.HasValue ? mode.Value : Modes.PreferDataLocality;
            _boundChecks = boundChecks;
            _simdWidth = simdWidth ?? ExpressionTreeNodeUtils.MakeConstant(1);

            ktd.codeBlock.PopRange();

            // Without a matching kernel_tiling attribute carrying dims, no tiling happens.
            if (tileSize == null)
            {
                ktd.log.Log("The kernel tiling transform requires the attribute {!kernel_tiling} to be specified.");
                return false;
            }
            // Tiling is refused when none of the collected targets includes the current platform.
            if (platformTarget.HasValue
                && ((platformTarget.Value & ktd.TargetPlatform) == 0))
            {
                ktd.log.Log("The kernel tiling transform is disabled for the platform `{0}`", ktd.TargetPlatform.GetDescription());
                return false;
            }
            // Explicitly targeted tiling is refused for kernels flagged to keep a unique kernel
            // function.
            if (platformTarget.HasValue && 
                platformTarget.Value != PlatformTargets.Default 
                && ktd.flags.HasFlag(KernelFlags.KeepUniqueKernelFunction))
            {
                // this is only relevant for GPU..
                ktd.log.Log("The kernel tiling transform is disabled due to the kernel function being accessed outside a `parallel_do` or `serial_do` statement.");
                return false;
            }

            string str;
            // Tile size "auto" becomes blkdim.*blkcnt and selects the path that computes block
            // size and count at launch.
            if (tileSize.IsConstantString(out str) && str == "auto")
            {
                var pseb = new PostFixExpressionBuilder();
                pseb.variableRef("blkdim", TypeUtils.VectorType(ktd.dims, true));
                pseb.variableRef("blkcnt", TypeUtils.VectorType(ktd.dims, true));
                pseb.op(OperatorTypes.OP_MULTIPLY, TypeUtils.VectorType(ktd.dims, true));
                _autoTileSize = true;
                _tileSize = pseb;
            }
            else
            {
                // Fixed tile sizes must be constants: a scalar in 1D, and a vector literal of
                // length dims otherwise, such as [16,16] in 2D.
                if (ktd.dims == 1 && !tileSize.IsConstantScalar())
                {
                    throw new GenericCompilerException(
                        "kernel tiling transform with dimension {0}: tile size should be a constant scalar value (got: `{1}`)!",
                        ktd.dims, tileSize);
                }

                if (ktd.dims > 1)
                {
                    if (tileSize.symbol.type != SymbolTypes.Function || !tileSize.IsConstantVectorOfLength(ktd.dims))
                    {
                        throw new GenericCompilerException(
                            "kernel tiling transform with dimension {0}: tile size should be a vector of length {0} (got: `{1}`)!",
                            ktd.dims, tileSize);
                    }
                }
            }

            // A tile of 1 would reproduce the original kernel, so tiling stops.
            if (tileSize.IsConstantScalarWithValue(1))
            {
                ktd.log.Log("The kernel tiling transform is disabled because the block size is 1 (has no effect).");
                return false;
            }

            // An invalid mode name is reported only after all other checks have passed.
            if (invalidParams)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks only for the grid barrier keyword, not for the grid_barrier attribute that
        /// IsBarrier also accepts.
        /// </summary>
        private static bool RangeContainsGridBarrier(InstructionRange range)
        {
            return range.Any(InstructionNodes.Keyword.IsGridBarrier);
        }

        /// <summary>
        /// Inserts body before the range, removes the original instructions, and returns the
        /// inserted range through range so callers keep a valid handle.
        /// </summary>
        private static void ReplaceBlock(CodeBlock codeBlock, ref InstructionRange range, CodeBlock body)
        {
            var orig = range;
            range = codeBlock.InsertBlock(orig.First, body);
            codeBlock.RemoveRange(orig);
        }

        /// <summary>
        /// This transform supplies no facts: every assertion is satisfiable, there are no implicit
        /// assertions, and any evidence provided is ignored.
        /// </summary>
        Validity Logic.IValidityChecker.CheckValidity(BasicBlock bb, ExpressionTreeNode assertion)
        {
            // this transform won't do any validation
            return Validity.Satisfiable;
        }

        BooleanExpr Logic.IValidityChecker.GetImplicitAssertions(BasicBlock bb, IEnumerable<ExpressionTreeNode> variables)
        {
            return BooleanExpr.True;
        }

        void Logic.IValidityChecker.OnEvidenceProvided(BasicBlock bb, ExpressionTreeNode assertion, bool isTrue, bool lying, bool isUserDefined)
        {
        }
    }
}
