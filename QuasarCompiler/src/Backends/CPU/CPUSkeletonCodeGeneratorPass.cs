/*
 * Lowers a kernel function for CPU targets by wrapping its body in a loop skeleton that visits
 * every grid position and sets the kernel's special variables such as pos, blkpos and blkcnt.
 * Transform inspects the kernel's arguments, its this_thread_block and this_grid uses, its
 * barriers and its shared-memory flag to pick a template. It then specialises a clone of the
 * cached template by substituting constants and folding branches, and it collects parameters for
 * the parallel code attribute. Kernels without block-level variables, block barriers or shared
 * memory get a flat loop nest, with reductions for scalar accumulators in the parallel case. All
 * other kernels get a per-position state machine: locals live in a thread_data struct, and the
 * pieces between barriers run as switch cases until every position is done. Grid barriers split
 * the kernel into sections, each with its own skeleton, and the special arguments are finally
 * removed from the function signature.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quasar.Utils;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.HyperionEngine;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.KernelTransforms;

using static Quasar.Compiler.ExpressionCompiler;
using static Quasar.Compiler.InstructionNodes;
using Expression = Quasar.Compiler.InstructionNodes.Expression;
using static Quasar.Compiler.CodeFactory.CodeBlock;
using static Quasar.Compiler.CodeFactory.ControlFlow.ControlFlowAnalyzer;

using TargetPlatforms = Quasar.Computations.PlatformTargets;

namespace Quasar.Compiler.Backends.CPU
{
    /// <summary>
    /// Transform does all the work and the other members are helpers. The templates below are
    /// source text with $-prefixed placeholders and named placeholder statements (parallelFor,
    /// loopBody, threadDataStruct, initThreadData), which are replaced by generated blocks.
    /// </summary>
    [KernelTransform("CPU skeleton code generator pass"),
     Description(
        @"Generates skeleton code for the CPU so that the kernel function can run efficiently
           on x86/x64 and ARM architectures. The pass may take information generated during
           previous passes into account (e.g. to enable vectorization of instructions).")]
    public class CPUSkeletonCodeGeneratorPass : KernelTransformBase
    {
        /// <summary>
        /// Flat parallel template: $nMax is the total number of positions per dimension (grid size
        /// times block size). The three nested loops visit every position, with the outer loop over
        /// $nMax[1], the middle over $nMax[0] and the inner over $nMax[2], so in 2-D pos=[$p1,$p2]
        /// takes pos[0] from the outer loop. parallelFor becomes a parallel code attribute in front
        /// of the outer loop, and loopBody becomes the kernel body.
        /// </summary>
        private const string simpleLoopTemplate_Parallel2 =
@"$nMax = $cpu_gridDim() .* $cpu_blockDim()
            if $ndims==1
                blkcnt = $nMax[0]
            elseif $ndims == 2
                blkcnt = [$nMax[0],$nMax[1]]
            else
                blkcnt = $nMax
            endif
            if $use_warpsize
                warpsize = 32
            endif
            parallelFor
            for $p1 = 0..$nMax[1]-1
             for $p2 = 0..$nMax[0]-1
              for $p3 = 0..$nMax[2]-1
                if $use_pos
                    if $ndims==1
                        pos=$p2
                    elseif $ndims==2
                        pos=[$p1,$p2]
                    else
                        pos=[$p1,$p2,$p3]
                    endif
                endif
                loopBody
              end
             end
            end
            return";

        /// <summary>
        /// Same loop nest as the flat parallel template but with no parallelFor placeholder, so
        /// positions are visited one after another. It is chosen for kernels flagged SerialOnly
        /// that need no block-level features.
        /// </summary>
        private const string simpleLoopTemplate_Serial =
@"$nMax = $cpu_gridDim() .* $cpu_blockDim()
            if $ndims==1
                blkcnt = $nMax[0]
            elseif $ndims == 2
                blkcnt = [$nMax[0],$nMax[1]]
            else
                blkcnt = $nMax
            endif
            if $use_warpsize
                warpsize = 32
            endif
            for $p1=0..$nMax[1]-1
            for $p2=0..$nMax[0]-1
            for $p3=0..$nMax[2]-1
                if $use_pos
                    if $ndims==1
                        pos=$p2
                    elseif $ndims==2
                        pos=[$p1,$p2]
                    else
                        pos=[$p1,$p2,$p3]
                    endif
                endif
                loopBody
            end
            end
            end
            return";

        /// <summary>
        /// Block-structured template: here $nMax is only the grid size, so the outer loops walk
        /// blocks and the inner loops cover one block's positions in contiguous chunks of $nStep
        /// per CPU thread. Example with 10 positions and 4 threads: $nStep = int(13/4) = 3, so the
        /// threads get 0..2, 3..5, 6..8 and 9..9, with min clamping the last chunk to $nCnt. In 2-D
        /// and 3-D, blkdim lists the first two block dimensions in swapped order.
        /// </summary>
        private const string complexLoopTemplate_Parallel =
@"$nMax = $cpu_gridDim()
            if $ndims==1
                blkcnt = $nMax[0]
            elseif $ndims == 2
                blkcnt = [$nMax[0],$nMax[1]]
            else
                blkcnt = $nMax
            endif
            if $ndims==1
                blkdim=$cpu_blockDim()[0]
            elseif $ndims==2
                blkdim=[$cpu_blockDim()[1], $cpu_blockDim()[0]]
            else
                blkdim=[$cpu_blockDim()[1], $cpu_blockDim()[0], $cpu_blockDim()[2]]
            endif
            if $use_warpsize
                warpsize = 32
            endif
            $nCnt = prod(blkdim)
            $nStep = int(($nCnt+$cpu_nThreads()-1) / $cpu_nThreads())
            for $m=0..$nMax[1]-1
            for $n=0..$nMax[0]-1
            for $k=0..$nMax[2]-1
                if $ndims==1
                    blkidx=$n
                elseif $ndims==2
                    blkidx=[$m,$n]
                else
                    blkidx=[$m,$n,$k]
                endif
                if $is_parallel
                    parallelFor
                endif
                for $tid = 0..$cpu_nThreads()-1
                    for $p=$tid*$nStep..min($nCnt,($tid+1)*$nStep)-1
                        if $ndims==1
                            blkpos=$p
                        else
                            blkpos=ind2pos(blkdim,$p)
                        endif
                        if $use_pos
                            pos = blkidx.*blkdim+blkpos
                        endif
                        loopBody
                    end
                end
            end
            end
            end
            return";

        /// <summary>
        /// State-machine template: $cpu_stackalloc creates $nCnt thread_data objects once, one per
        /// block position, holding the kernel locals and a $state counter, and initThreadData
        /// resets them at the start of every block. The repeat loop runs every position's loopBody
        /// (a switch on $state that executes one barrier-delimited piece) and repeats until a pass
        /// leaves $block_finished at 1. Every position therefore finishes piece k before any
        /// position starts piece k+1, which gives the block barrier its meaning.
        /// </summary>
        private const string advancedLoopTemplate_Parallel =
@"$nMax = $cpu_gridDim()
            if $ndims==1
                blkcnt = $nMax[0]
            elseif $ndims == 2
                blkcnt = [$nMax[0],$nMax[1]]
            else
                blkcnt = $nMax
            endif
            if $ndims==1
                blkdim=$cpu_blockDim()[0]
            elseif $ndims==2
                blkdim=[$cpu_blockDim()[1], $cpu_blockDim()[0]]
            else
                blkdim=[$cpu_blockDim()[1], $cpu_blockDim()[0], $cpu_blockDim()[2]]
            endif
            if $use_warpsize
                warpsize = 32
            endif
            type thread_data : mutable class
                threadDataStruct
            end
            $nCnt = prod(blkdim)
            $nStep = int(($nCnt+$cpu_nThreads()-1) / $cpu_nThreads())
            $td=$cpu_stackalloc(thread_data, $nCnt)
            for $m=0..$nMax[1]-1
            for $n=0..$nMax[0]-1
            for $k=0..$nMax[2]-1
                if $ndims==1
                    blkidx=$n
                elseif $ndims==2
                    blkidx=[$m,$n]
                else
                    blkidx=[$m,$n,$k]
                endif
                parallelFor
                for $tid = 0..$cpu_nThreads()-1
                    for $p=$tid..$cpu_nThreads()..$nCnt-1
                        initThreadData
                    end
                end
                repeat
                    $block_finished = 1
                    if $is_parallel
                        parallelFor
                    endif

                    for $tid = 0..$cpu_nThreads()-1
                        for $p=$tid*$nStep..min($nCnt,($tid+1)*$nStep)-1
                            if $ndims==1
                                blkpos=$p
                            else
                                blkpos=ind2pos(blkdim,$p)
                            endif
                            if $use_pos
                                pos = blkidx.*blkdim+blkpos
                            endif
                            loopBody
                        end
                    end
                until $block_finished
            end
            end
            end
            return";

        /// <summary>
        /// Indices into templates and cachedTemplates; they must follow the order of the templates
        /// array.
        /// </summary>
        const int TEMPLATE_SIMPLELOOP_PARALLEL = 0;
        const int TEMPLATE_SIMPLELOOP_SERIAL = 1;
        const int TEMPLATE_COMPLEXLOOP_PARALLEL = 2;
        const int TEMPLATE_ADVANCEDLOOP_PARALLEL = 3;

        /// <summary>
        /// Template sources, parsed on first use by GetTemplate.
        /// </summary>
        readonly string[] templates =
        {
            simpleLoopTemplate_Parallel2, simpleLoopTemplate_Serial, complexLoopTemplate_Parallel, advancedLoopTemplate_Parallel
        };
        /// <summary>
        /// Parsed templates, one slot per entry of templates, filled lazily and shared by every
        /// kernel this pass instance transforms.
        /// </summary>
        CodeBlock[] cachedTemplates;

        public CPUSkeletonCodeGeneratorPass()
        {
        }

        /// <summary>
        /// A kernel is handled only when the CPU bit is set in its target-platform mask and the
        /// function is a kernel function; otherwise Transform returns false.
        /// </summary>
        static bool IsEligable(KernelTransformData ktd)
        {
            return (ktd.TargetPlatform & TargetPlatforms.CPU) > 0 && ktd.function.descriptor.functionType == FunctionTypes.KernelFunction;
        }

        /// <summary>
        /// Returns the cached parsed template, parsing it on the first request for that id. The
        /// block returned is the shared instance, so Transform clones it before substituting;
        /// editing it directly would change the template for every later kernel.
        /// </summary>
        CodeBlock GetTemplate(int id)
        {
            if (cachedTemplates == null)
            {
                cachedTemplates = new CodeBlock[templates.Length];
            }
            if (cachedTemplates[id] == null)
            {
                cachedTemplates[id] = new CodeBlock(templates[id], resetLineNumbers: true);
            }
            return cachedTemplates[id];
        }

        /// <summary>
        /// Collects, in declaration order, the accumulators declared by kernel_accumulator
        /// attributes in the kernel body. An attribute is skipped when its target refers to pos,
        /// has a prefix or reduction dimension, has a typeLength, or uses an operator outside the
        /// six listed below. If any kernel_partial_flattening attribute is present, the result is
        /// empty and no reduction is generated.
        /// </summary>
        IEnumerable<AccumulatorInfo> ReadAccumulators(KernelTransformData ktd)
        {
            var accumulators = new List<AccumulatorInfo>();
            bool hasPartialFlattening = false;
            // Limits the attribute scan to the kernel body; the PopRange after the scan must pair
            // with this call.
            ktd.codeBlock.PushRange(ktd.kernelBody);
            ktd.codeBlock.FilterCodeAttributes(attr =>
            {
                if (attr.name == "kernel_accumulator")
                {
                    // Works on a copy, so the attribute's own tree stays untouched when the
                    // expression is later used as a pattern and an operand.
                    var expr = ((ExpressionTreeNode)attr.@params["name"]).DeepCopy();
                    var sym = (string)attr.@params["type"];
                    // The operator arrives as a symbol string and is mapped to OperatorTypes
                    // through its index in operatorList.
                    var opType = (OperatorTypes)(byte)FindString(sym, operatorList);
                    var prefixdim = (ExpressionTreeNode)attr.@params["prefixdim"];
                    var reductiondim = (ExpressionTreeNode)attr.@params["reductiondim"];

                    // An accumulator that depends on pos is not a single value shared by all
                    // positions, so it is not collected.
                    if (CodeBlock.EnumVariableAccesses(expr, "pos").Any())
                        return CodeAttributeAction.None;

                    if (prefixdim != null || reductiondim != null)
                        return CodeAttributeAction.None;

                    expr.variables = new OrderedDictionary<string, QTypeInfo>();

                    // Only accumulators whose type has no typeLength are kept.
                    if (expr.TypeInfo.typeLength != null)
                        return CodeAttributeAction.None;

                    // Any other operator, including the min and max assignments, is not collected
                    // here.
                    switch (opType)
                    {
                        case OperatorTypes.OP_MULTIPLY_ASSIGN:
                        case OperatorTypes.OP_ADD_ASSIGN:
                        case OperatorTypes.OP_SUB_ASSIGN:
                        case OperatorTypes.OP_INCREMENT:
                        case OperatorTypes.OP_DECREMENT:
                        case OperatorTypes.OP_AND_ASSIGN:
                            // The running count gives consecutive indices, so the kept
                            // accumulators become $accum0, $accum1, and so on.
                            accumulators.Add(new AccumulatorInfo(accumulators.Count, expr, opType));
                            break;
                    }
                }
                else if (attr.name == "kernel_partial_flattening")
                {
                    hasPartialFlattening = true;
                }
                return CodeAttributeAction.None;
            }, false);
            ktd.codeBlock.PopRange();
            // Partial flattening cancels reduction generation entirely, including accumulators
            // found before the flag.
            return hasPartialFlattening ? Enumerable.Empty<AccumulatorInfo>() : accumulators;
        }

        /// <summary>
        /// Rewrites one kernel for the CPU and returns false without changes when it is not
        /// eligible or has no real body. It detects special variables and barriers, picks and
        /// specialises a template, and prepares the parallel-attribute parameters. It then applies
        /// scalar rewrites, splices in one skeleton (or one per grid-barrier section), and removes
        /// special arguments from the signature. Unsupported cooperative-group members throw.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            bool usesBlkIdx = false, usesBlkDim = false, usesBlkPos = false, usesBlockCnt = false, usesPos = false, usesWarpSize = false, usesThisThreadBlock = false, usesThisGrid = false, usesThisMultiGrid = false, usesThisCoalescedThreads = false;
            // SerialOnly selects the serial flat template and, through $is_parallel, drops the
            // parallelFor in the state-machine template.
            var isSerial = (ktd.flags & KernelFlags.SerialOnly) > 0;

            // find special variables that need to be set in the code generator
            foreach (var arg in ktd.function.descriptor.inArgs)
            {
                // Only names that arrive as in-arguments count; each flag decides which template
                // features are kept below.
                switch (arg.name)
                {
                    case "blkidx": usesBlkIdx = true; break;
                    case "blkdim": usesBlkDim = true; break;
                    case "blkpos": usesBlkPos = true; break;
                    case "blkcnt": usesBlockCnt = true; break;
                    case "pos": usesPos = true; break;
                    case "warpsize": usesWarpSize = true; break;
                    case "this_thread_block": usesThisThreadBlock = true; break;
                    case "this_grid": usesThisGrid = true; break;
                    case "this_multi_grid": usesThisMultiGrid = true; break;
                    case "coalesced_threads": usesThisCoalescedThreads = true; break;

                    default:
                        break;
                }
            }
            // Nothing has been modified yet, so returning here leaves the kernel as it was.
            if (!IsEligable(ktd))
                return false;
            bool usesSpecialArgs;
            bool usesBarriers;
            bool usesSharedMem;
            List<InstructionNode> gridBarriersToEliminate = null;
            // try/finally keeps the PushRange/PopRange pair balanced when an unsupported member
            // throws.
            try
            {
                ktd.codeBlock.PushRange(ktd.kernelBody);

                // "this_thread_block" values can be compiled for the CPU
                if (usesThisThreadBlock)
                {
                    foreach (var thisThreadBlock in ktd.codeBlock.EnumVariableAccesses("this_thread_block"))
                    {
                        // Only thread_idx, size and sync on this_thread_block are supported on the
                        // CPU. Any other member throws. GenerateAdvancedSkeleton lowers sync to a
                        // barrier.
                        if (thisThreadBlock.parent != null && (thisThreadBlock.parent.symbol.type == SymbolTypes.MemberFunction || thisThreadBlock.parent.symbol.type == SymbolTypes.MemberReference))
                        {
                            switch ((string)thisThreadBlock.parent.symbol.value)
                            {
                                // thread_idx needs the per-position index, so it counts as a use
                                // of blkpos, which also marks blkpos private in the parallel loop;
                                // size counts as a use of blkdim.
                                case "thread_idx": usesBlkPos = true; break;
                                case "size": usesBlkDim = true; break;
                                case "sync": break;
                                default: throw Unsupported($"{thisThreadBlock.parent}");
                            }
                        }
                    }
                }
                // this_grid.sync() is a special case that is supported by the CPU code generator since it can compile this
                if (usesThisGrid)
                {
                    foreach (var thisGrid in ktd.codeBlock.EnumVariableAccesses("this_grid"))
                    {
                        if (thisGrid.parent != null && (thisGrid.parent.symbol.type == SymbolTypes.MemberFunction || thisGrid.parent.symbol.type == SymbolTypes.MemberReference))
                        {
                            switch ((string)thisGrid.parent.symbol.value)
                            {
                                case "sync":
                                    // A grandparent node means the sync call sits inside a larger
                                    // expression, which is rejected.
                                    if (thisGrid.parent.parent != null)
                                    {
                                        throw new GenericCompilerException(
                                            "CPU backend: '{0}' cannot be used within an expression", thisGrid.parent.ToString());
                                    }
                                    break;
                                default: throw Unsupported($"{thisGrid.parent}");
                            }
                        }
                    }
                }

                // pos and warpsize do not count here: every template can set them through $use_pos
                // and $use_warpsize, so they never force the state-machine template.
                usesSpecialArgs = usesBlkIdx || usesBlkDim || usesBlkPos || usesBlockCnt || usesThisThreadBlock;
                usesBarriers = false;
                usesSharedMem = (ktd.function.descriptor.flags & FunctionFlags.UseSharedMemory) > 0;

                // Barriers are only searched for when the descriptor has the synchronization flag
                // or this_grid appears; otherwise usesBarriers stays false and no grid barriers
                // are recorded.
                if ((ktd.function.descriptor.flags & FunctionFlags.UseSynchronization) > 0 || usesThisGrid)
                {
                    // Check if current function uses barriers or grid group barriers then the code generator will split the function into multiple parts
                    foreach (var it in ktd.codeBlock.EnumInstructions())
                    {
                        // Grid barriers are collected in order of appearance; the first one later
                        // locates the control structure where section splitting starts.
                        if (IsGridBarrier(it))
                        {
                            gridBarriersToEliminate = gridBarriersToEliminate ?? new List<InstructionNode>();
                            gridBarriersToEliminate.Add(it);
                        }

                        // A block barrier only switches the choice to the state-machine template;
                        // SplitBlocks cuts the body at it later.
                        if (IsBlockBarrier(it))
                        {
                            usesBarriers = true;
                        }
                    }
                }
            } finally
            {
                ktd.codeBlock.PopRange();
            }

            // A body whose instructions before the last are all code-attribute expressions, or
            // that has nothing before its last instruction, has no work to wrap, so the pass
            // reports no change.
            if (ktd.kernelBody.WithoutLast.All(x => x.Type == InstructionTypes.II_EXPRESSION && x.Expr.IsCodeAttribute()))
                return false;
            int templateId;
            // this_multi_grid and coalesced_threads are rejected outright; when both are used, the
            // message names coalesced_threads.
            if (usesThisMultiGrid || usesThisCoalescedThreads)
            {
                throw new GenericCompilerException(
                    "CPU backend: `{0}` is currently not supported by the code generator. You may add {{!kernel target=\"nvidia_cuda\"}} to ensure that the kernel is only compiled for the GPU.",
                    !usesThisCoalescedThreads ? "this_multi_grid" : "coalesced_threads");
            }
            else if (!usesSpecialArgs && !usesBarriers && !usesSharedMem)
                templateId = isSerial ? TEMPLATE_SIMPLELOOP_SERIAL : TEMPLATE_SIMPLELOOP_PARALLEL;
            else if (!usesBarriers && !usesSharedMem)
                templateId = TEMPLATE_ADVANCEDLOOP_PARALLEL;
            else
                templateId = TEMPLATE_ADVANCEDLOOP_PARALLEL;

            // Cloned so the substitutions below leave the cached template intact.
            var functionBody = (CodeBlock)GetTemplate(templateId).Clone();

            // Replaces the template switches with constants. For a 2-D kernel that reads pos,
            // $ndims=2 and $use_pos=1, so branch simplification later keeps only the pos=[$p1,$p2]
            // branch.
            functionBody.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> {
                ["$ndims"] = ExpressionTreeNodeUtils.MakeConstant(ktd.dims),
                ["$use_pos"] = ExpressionTreeNodeUtils.MakeConstant(usesPos ? 1 : 0),
                ["$use_warpsize"] = ExpressionTreeNodeUtils.MakeConstant(usesWarpSize ? 1 : 0),
                ["$is_parallel"] = ExpressionTreeNodeUtils.MakeConstant(isSerial ? 0 : 1) });

            // In 1-D the loop variable $p2 is renamed to pos, including where it is assigned, so
            // the loop counter itself is the kernel's pos.
            if (ktd.dims == 1)
            {
                if (usesPos)
                    functionBody.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> {
                        ["$p2"] = ExpressionTreeNodeUtils.MakeVariableRef("pos")}, substituteAssignLhs: true);
            }

            // Validity checker that SimplifyBranchConditions uses to decide conditions such as
            // $ndims==1 once they hold constants.
            var constantMatrixChecker = new TruthValueSystem(new DefaultValidityChecker(), null, null);

            var reducer = new ExpressionOptimizer();
            // Unused extents are forced to 1; for example, a 2-D kernel's innermost loop becomes
            // for $p3=0..0, which OptimizeForLoops can then simplify.
            if (ktd.dims <2)
                reducer.Add("$nMax[1]", "", ExpressionTreeNode.Flags.None, reducer.ReplaceBy("1"));
            if (ktd.dims < 3)
                reducer.Add("$nMax[2]", "", ExpressionTreeNode.Flags.None, reducer.ReplaceBy("1"));

            if (ktd.dims < 3)
                functionBody.OptimizeExpressions(reducer);

            // Order matters: constants are folded before branch conditions can be decided, and
            // dead branches are gone before loops and leftover nops are cleaned up.
            functionBody.PrecalculateConstants();
            functionBody.SimplifyBranchConditions(constantMatrixChecker);
            functionBody.EliminateDeadBranches();
            functionBody.OptimizeForLoops(ktd, false);
            functionBody.EliminateNops();
            // Extra dead-code rule: drop pos= in 1-D for the flat templates, since their loop
            // variable already is pos, and
            // drop blkcnt= when the kernel never reads blkcnt.
            functionBody.EliminateDeadCode(ktd, (cb, ins) =>
            {
                if (ins.Expr != null && ins.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                {
                    string varname;
                    if (ins.Expr.children[0].IsVariableRef(out varname))
                    {
                        if (varname == "pos" && ktd.dims == 1 && (templateId == TEMPLATE_SIMPLELOOP_PARALLEL || templateId == TEMPLATE_SIMPLELOOP_SERIAL))
                            return true;
                        else if (varname == "blkcnt" && !usesBlockCnt)
                            return true;
                    }
                }
                return false;
            });
            // Parameters for the parallel code attribute; the for entry has no value.
            var parallelForParams = new CodeAttributeParameters { { "for", (ExpressionTreeNode)null } };
            // Every template except the flat parallel one gets $p marked private, since the
            // per-block position loop of the state-machine template counts with $p inside the
            // parallel region.
            if (templateId != TEMPLATE_SIMPLELOOP_PARALLEL)
                parallelForParams.Add("private", ExpressionTreeNodeUtils.MakeVariableRef("$p"));

            // pos and blkpos are assigned once per position inside the parallel loop, so each
            // thread needs its own copy.
            if (usesPos)
                parallelForParams.Add("private", ExpressionTreeNodeUtils.MakeVariableRef("pos"));
            if (usesBlkPos)
                parallelForParams.Add("private", ExpressionTreeNodeUtils.MakeVariableRef("blkpos"));
            ktd.codeBlock.PushRange(ktd.kernelBody);
            // Every parameter of the kernel's own kernel attribute is forwarded to the generated
            // parallel attribute.
            ktd.codeBlock.FilterCodeAttributes(attr =>
            {
                if (attr.name == "kernel")
                {
                    foreach (var kv in attr.@params)
                    {
                        parallelForParams.Add(kv.Key, kv.Value);
                    }
                }
                return CodeAttributeAction.None;
            }, false);

            // Apply scope fix
            foreach (var pair in ktd.variables.Values)
            {
                // Appends a $cpu_release call to the body for each ref-countable variable that is
                // not an input argument and is accessed in the kernel body. The state-machine
                // template is excluded because its locals move into the thread_data struct.
                if (pair.typeInfo.IsRefCountable(ImplementationLayer.Backend) && ktd.function.descriptor.inArgs.All(arg => arg.name != pair.name) && ktd.codeBlock.EnumVariableAccesses(pair.name).Any() && templateId != TEMPLATE_ADVANCEDLOOP_PARALLEL)
                {
                    var builder = new PostFixExpressionBuilder();
                    builder.variableRef(pair.name);
                    builder.function("$cpu_release", 1);
                    ktd.codeBlock.AppendExpressionInstruction(ktd.lineNumber, builder);
                }
            }

            // When an accumulator declares a prefix dimension, every expression listed by
            // GetParallelDoExpr is rewritten as a serial_do call with the same argument count.
            if (IsParallelPrefixSum(ktd))
            {
                for (var index = 0; index < ktd.NumParallelDoExpr; index++)
                {
                    var expr = ktd.GetParallelDoExpr(index);
                    expr.symbol = new Symbol(SymbolTypes.Function, "serial_do", expr.symbol.num_args);
                    ktd.SetParallelDoExpr(index, expr);
                }
            }

            // Runs while the kernel body range is still pushed, so only the kernel's own
            // assignments are affected.
            UnatomizeScalarOperationsOnVariables(ktd, ktd.codeBlock);

            ktd.codeBlock.PopRange();
            // With grid barriers, each section gets a complete skeleton of its own, so all
            // positions finish one section before any starts the next.
            if (gridBarriersToEliminate != null)
            {
                ktd.codeBlock.PushRange(ktd.kernelBody);
                // Control-flow analysis builds the structures that GetGridBarrierControlStructure
                // queries.
                ControlFlowAnalyzer.Analyze(ktd.codeBlock);
                ktd.codeBlock.PopRange();

                var gridBarrierSet = new HashSet<InstructionNode>(gridBarriersToEliminate);
                // The visit starts at the structure enclosing the first barrier and goes parent
                // first; structures with no barriers of their own are left unchanged.
                var cs = GetGridBarrierControlStructure(gridBarriersToEliminate[0]);
                cs.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, structure =>
                {
                    var parentIsRoot = structure.parent == null;
                    var splitPoints = gridBarriersToEliminate.Where(barrier => GetGridBarrierControlStructure(barrier) == structure).ToArray();
                    if (splitPoints.Length == 0)
                        return true;
                    // n barriers in a structure give n+1 candidate sections. With barriers B1 and
                    // B2, index 0 covers first..B1.Previous, index 1 covers B1.Next..B2.Previous,
                    // and index 2 covers B2.Next to the end; the barriers fall in no section.
                    for (int index = 0; index <= splitPoints.Length; index++)
                    {
                        var start = index == 0 ? structure.first : splitPoints[index - 1].Next;
                        // The last section runs to the structure's last instruction, except at the
                        // root, where the final instruction stays outside the section.
                        var end = index >= splitPoints.Length ? (!parentIsRoot) ? structure.last : structure.last.Previous : splitPoints[index].Previous;
                        var range = new InstructionRange(start, end);
                        // A barrier at the start or two adjacent barriers give end ==
                        // start.Previous, an empty section that is skipped.
                        if (range.IsEmpty || end == start.Previous)
                            continue;
                        // Each section gets its own copy of the specialised template and of the
                        // parallel parameters.
                        var sectionBody = (CodeBlock) functionBody.Clone();
                        GenerateSkeleton(ktd, isSerial, usesThisThreadBlock, usesSharedMem, templateId, sectionBody,
                            CopyParams(parallelForParams), range, index);
                        // Every section except the one after the last barrier loses its final
                        // instruction, which in the template is the closing return, so execution
                        // continues into the next section.
                        if (index < splitPoints.Length)
                            sectionBody.RemoveRange(InstructionRange.Single(sectionBody.Last));
                        // The section is replaced by its skeleton and range is moved to the
                        // inserted block; kernelBody is then taken afresh from the function body.
                        ReplaceBlock(ktd.codeBlock, ref range, sectionBody);
                        ktd.kernelBody = ktd.function.Body;
                    }
                    return true;
                });

                // Barriers are erased only after the visit, because GetGridBarrierControlStructure
                // and the split points still refer to them while sections are built.
                foreach (var barrier in gridBarriersToEliminate)
                {
                    barrier.Erase();
                }
            }
            else
            {
                // Without grid barriers, the whole body becomes one skeleton: it is inserted in
                // front of the old body, the old body is removed, and dead branches are eliminated
                // only inside the new range.
                var range = ktd.kernelBody;
                GenerateSkeleton(ktd, isSerial, usesThisThreadBlock, usesSharedMem, templateId, functionBody, parallelForParams, range);
                var newRange = ktd.codeBlock.InsertBlock(range.First, functionBody);
                ktd.codeBlock.RemoveRange(range);
                ktd.codeBlock.PushRange(newRange);
                ktd.codeBlock.EliminateDeadBranches();
                ktd.codeBlock.PopRange();
                ktd.kernelBody = newRange;
            }

            var f = ktd.function;
            // The skeleton now sets the special variables itself, so
            // KernelFunctionDefs.IsNotSpecialArg decides which arguments remain in the signature.
            ModifyFunctionArgs(f, KernelFunctionDefs.IsNotSpecialArg);

            return true;
        }

        /// <summary>
        /// Builds the error for unsupported this_thread_block or this_grid members; the message
        /// suggests restricting the kernel to a GPU target.
        /// </summary>
        static GenericCompilerException Unsupported(string text)
        {
            return new GenericCompilerException(
                "CPU backend currently does not support '{0}'" +
                "You may add {{!kernel target=\"nvidia_cuda\"}} to ensure that the kernel is only compiled for the GPU.", text);
        }

        /// <summary>
        /// Shallow copy: keys and value nodes are shared, but entries one section adds (private
        /// variables, reductions) do not reach the others.
        /// </summary>
        private static CodeAttributeParameters CopyParams(CodeAttributeParameters source)
        {
            var copy = new CodeAttributeParameters();
            foreach (var kv in source)
                copy.Add(kv.Key, kv.Value);
            return copy;
        }

        /// <summary>
        /// Dispatches to the flat or state-machine builder. For the flat parallel template, the
        /// reduction is set up first because it rewrites accumulator uses inside range before
        /// GenerateSimpleSkeleton copies range into the loop.
        /// </summary>
        void GenerateSkeleton(KernelTransformData ktd, bool isSerial, bool usesThisThreadBlock,
            bool usesSharedMem, int templateId, CodeBlock functionBody, CodeAttributeParameters parallelForParams,
            InstructionRange range, int sectionIndex = 0)
        {
            if (templateId != TEMPLATE_ADVANCEDLOOP_PARALLEL)
            {
                if (templateId == TEMPLATE_SIMPLELOOP_PARALLEL)
                {
                    GenerateParallelReduction(ktd, range, functionBody, parallelForParams);
                }

                GenerateSimpleSkeleton(ktd, range, functionBody, parallelForParams, isSerial);
            }
            else
            {
                GenerateAdvancedSkeleton(ktd, range, usesSharedMem, usesThisThreadBlock, functionBody,
                    parallelForParams, sectionIndex);
            }
        }

        /// <summary>
        /// A thread-block barrier is either the barrier keyword or a this_thread_block.sync()
        /// statement.
        /// </summary>
        static bool IsBlockBarrier(InstructionNode ins)
        {
            if (Keyword.IsThreadBlockBarrier(ins))
            {
                return true;
            }

            if (ins.Type == InstructionTypes.II_EXPRESSION)
            {
                if (ins.Expr?.IsMemberFunction("sync") == true && ins.Expr.children[0].IsVariableRefWithName("this_thread_block"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The same test for grid barriers: the keyword form or a this_grid.sync() statement.
        /// </summary>
        static bool IsGridBarrier(InstructionNode ins)
        {
            if (Keyword.IsGridBarrier(ins))
            {
                return true;
            }

            if (ins.Type == InstructionTypes.II_EXPRESSION)
            {
                if (ins.Expr?.IsMemberFunction("sync") == true && ins.Expr.children[0].IsVariableRefWithName("this_grid"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Inserts body before the first instruction of range, removes the old instructions, and
        /// hands back the inserted block's range through the ref parameter.
        /// </summary>
        static void ReplaceBlock(CodeBlock codeBlock, ref InstructionRange range, CodeBlock body)
        {
            var oldRange = range;
            range = codeBlock.InsertBlock(oldRange.First, body);
            codeBlock.RemoveRange(oldRange);
        }

        /// <summary>
        /// Picks assignments whose target is a plain variable, whose operator is atomic but not
        /// exchange or compare-exchange, and whose type passes HasUnatomizableType, and hands each
        /// one to UnatomizeScalarOperations.ProcessRoot.
        /// </summary>
        private void UnatomizeScalarOperationsOnVariables(KernelTransformData ktd, CodeBlock cb)
        {
            foreach (var a in cb.EnumAssignments().Where(a => a.children[0].IsVariableRef() && a.symbol.IsAtomicAssignmentOperator() && HasUnatomizableType(ktd, a.children[0])         && (OperatorTypes) (byte) a.symbol.value != OperatorTypes.OP_EXCHANGE &&
                                                              (OperatorTypes) (byte) a.symbol.value != OperatorTypes.OP_COMPAREEXCHANGE   ))
            {
                UnatomizeScalarOperations.ProcessRoot(a);
            }
        }

        /// <summary>
        /// True for scalars, and for values with an inferable matrix size unless IsByRefVecXType
        /// holds; &amp;&amp; binds tighter than ||, so that exception applies only to the matrix
        /// case.
        /// </summary>
        private static bool HasUnatomizableType(KernelTransformData ktd, ExpressionTreeNode node)
        {
            return node.TypeInfo.IsScalar() || node.TypeInfo.InferMatrixSize() != null && !IsByRefVecXType(ktd, node);
        }

        /// <summary>
        /// True when the node is a variable that is either an in-parameter without the ref modifier
        /// or a closure parameter.
        /// </summary>
        private static bool IsByRefVecXType(KernelTransformData ktd, ExpressionTreeNode node)
        {
            string name;
            return node.IsVariableRef(out name) && (ktd.IsFunctionParameter(name, FunctionParameterTypes.In) && (ktd.GetLocalVariableType(name).access_modifier & AccessModifiers.@ref) == 0x0 || ktd.IsFunctionParameter(name, FunctionParameterTypes.Closure));
        }

        /// <summary>
        /// Scans whatever range is currently pushed for a kernel_accumulator attribute with a
        /// prefixdim; Transform calls it while the kernel body range is pushed.
        /// </summary>
        bool IsParallelPrefixSum(KernelTransformData ktd)
        {
            bool isPrefixSum = false;
            ktd.codeBlock.FilterCodeAttributes(attr =>
            {
                if (attr.name == "kernel_accumulator" && attr.@params["prefixdim"] != null)
                {
                    isPrefixSum = true;
                }
                return CodeAttributeAction.None;
            }, false);
            return isPrefixSum;
        }

        /// <summary>
        /// Builds the flat-loop skeleton: the kernel body becomes the loop body, its returns stop
        /// being returns of the whole skeleton, and the parallel attribute is completed with every
        /// variable each thread must keep private.
        /// </summary>
        static void GenerateSimpleSkeleton(KernelTransformData ktd, InstructionRange range, CodeBlock functionBody,
            CodeAttributeParameters parallelForParams, bool isSerial)
        {
            // remove return at the end of the range (if any)
            if (range.Last.IsReturn())
            {
                // The trailing return stays outside the copied body; the template supplies its own
                // return.
                range = new InstructionRange(range.First, range.Last.Previous);
            }

            ktd.codeBlock.PushRange(range);
            // Returns inside the body are rewritten by ReplaceReturnByJumpToEnd before copying,
            // because a return in the loop body would leave the whole skeleton after a single
            // position.
            ktd.codeBlock.ApplyTransform(new ReplaceReturnByJumpToEnd(), ktd);
            ktd.codeBlock.PopRange();

            // The copy is taken after the reduction and return rewrites, so the loop body contains
            // both.
            functionBody.SubstituteBlock(new Dictionary<string, CodeBlock>
            {
                ["loopBody"] = ktd.codeBlock.CopyRange(range)
            });

            // Candidate private variables: kernel locals that do not start with @, are not special
            // arguments, and are not in, out or closure variables.
            var varsToPublish =
                from p in ktd.variables.Values where !p.name.StartsWith("@") && !KernelFunctionDefs.IsSpecialArg(p.name) && ktd.function.descriptor.outArgs.All(arg => arg.name != p.name) && ktd.function.descriptor.inArgs.All(arg => arg.name != p.name) && (ktd.function.descriptor.closureVars == null || ktd.function.descriptor.closureVars.fields.All(arg => arg.Key != p.name)) select p.name;

            // Only names actually referenced in the assembled skeleton are kept; function symbols
            // are ignored.
            var varsUsed = new HashSet<string>(functionBody.EnumVariableAccesses().Where(p => p.symbol.type != SymbolTypes.Function).Select(p => p.GetVariableName()));

            varsToPublish = varsToPublish.Where(varsUsed.Contains);

            // Inner loop counters must be private too: $p2 in 2-D, and $p2 and $p3 in 3-D. In 1-D,
            // $p2 was renamed to pos, and $p1 is the loop right after the parallel attribute.
            if (ktd.dims == 3)
                varsToPublish = varsToPublish.Concat(new string[] { "$p2", "$p3" });
            else if (ktd.dims == 2)
                varsToPublish = varsToPublish.Concat(new string[] { "$p2" });

            // The attribute is built in a block of its own and then put in place of the
            // parallelFor placeholder.
            var parallelFor = new CodeBlock(true);
            foreach (var varName in varsToPublish)
                parallelForParams.Add("private", ExpressionTreeNodeUtils.MakeVariableRef(varName));

            parallelFor.InsertCodeAttribute(parallelFor.End, ktd.lineNumber, "parallel", parallelForParams);
            functionBody.SubstituteBlock(new Dictionary<string, CodeBlock>
            {
                ["parallelFor"] = parallelFor
            });

            // Only the serial flat skeleton has its return statements redirected; the parallel one
            // keeps them.
            if (isSerial)
            {
                // replace return statements with jumps to the end of a function
                foreach (var ins in functionBody.EnumInstructions())
                {
                    if (ins.IsKeyword(KeywordTypes.KW_RETURN))
                    {
                        ins.ReplaceBy(new JumpAlways(ins.LineNumber, functionBody.Last));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the state-machine skeleton: kernel locals become fields of a per-position
        /// thread_data struct reached through $cpu_tls($p, $td). The body is rewritten to use those
        /// fields, cut at block barriers, and each piece becomes a case of a switch on the
        /// position's $state. sectionIndex gives each grid-barrier section its own struct type and
        /// $td variable.
        /// </summary>
        static void GenerateAdvancedSkeleton(KernelTransformData ktd, InstructionRange range, bool usesSharedMem,
            bool usesThisThreadBlock, CodeBlock functionBody,
            CodeAttributeParameters parallelForParams, int sectionIndex)
        {
            var lineNr = ktd.lineNumber;
            var desc = ktd.function.descriptor;
            // Locals moved into thread_data: everything except special arguments and in, out and
            // closure variables. Their values must survive between pieces, because one position
            // runs its pieces in separate passes of the repeat loop.
            var localVars = new HashSet<string>(from p in ktd.variables.Values
                where
                    !KernelFunctionDefs.IsSpecialArg(p.name) &&
                    ktd.function.descriptor.inArgs.All(arg => arg.name != p.name) &&
                    ktd.function.descriptor.outArgs.All(arg => arg.name != p.name) &&
                    (ktd.function.descriptor.closureVars == null || !ktd.function.descriptor.closureVars.fields.ContainsKey(p.name))
                select p.name);

            var parallelFor = new CodeBlock(true);
            parallelFor.InsertCodeAttribute(parallelFor.End, ktd.lineNumber, "parallel", parallelForParams);
            // Field declarations spliced into the template's type definition; both these and
            // structObj's fields are filled from the same set in the same order.
            var threadDataStruct = new CodeBlock(true);
            threadDataStruct.InsertExpressionInstruction(threadDataStruct.End, lineNr,
                ExpressionTreeNodeUtils.MakeVariableDecl("$state", QTypeInfo.Int));

            if (usesSharedMem)
                threadDataStruct.InsertExpressionInstruction(threadDataStruct.End, lineNr,
                    ExpressionTreeNodeUtils.MakeVariableDecl("$shared_mem_offset", QTypeInfo.Int));

            foreach (var var in localVars)
            {
                var type = ktd.variables[var].typeInfo;
                threadDataStruct.InsertExpressionInstruction(threadDataStruct.End, lineNr, ExpressionTreeNodeUtils.MakeVariableDecl(var, type));
            }
            // Section 0 keeps the name thread_data and section n uses thread_data{n}, for example
            // thread_data2, so several sections can coexist in one function.
            var structObj = new TypedObjectInfo(ktd.moduleName, (sectionIndex != 0 ? $"thread_data{sectionIndex}" : $"thread_data"));
            structObj.context_name = ktd.compiler.GetContextName(0);
            structObj.AddField(new TypedFieldInfo("$state", QTypeInfo.Int));

            if (usesSharedMem)
                structObj.AddField(new TypedFieldInfo("$shared_mem_offset", QTypeInfo.Int));

            foreach (var var in localVars)
            {
                var type = ktd.variables[var].typeInfo;
                structObj.AddField(new TypedFieldInfo(var, type));
            }

            // The struct is registered with the kernel so that the $cpu_tls member accesses built
            // below have a defined type.
            ktd.DefineLocalStruct(structObj.GetInstanceType());
            var structType = structObj.GetInstanceType();

            var threadDataVarName = "$td";
            // For sections after the first, the template's thread_data and $td names are renamed,
            // and its type definitions are resolved again against the renamed struct.
            if (sectionIndex > 0)
            {
                threadDataVarName += sectionIndex;
                functionBody.SubstituteVariables(new Dictionary<string, string>
                {
                    ["thread_data"] = structObj.name,
                    ["$td"] = threadDataVarName
                });
                foreach (var ins in functionBody.EnumKeywordInstructions().OfType<TypeDef>())
                {
                    ins.UpdateDescriptor(((IContextProvider)ktd).TypeResolver, ((IContextProvider)ktd).TypeCache);
                }
            }

            // initThreadData sets each position's $state (and shared-memory offset) to 0 before a
            // block starts, so every block begins at piece 0.
            var initThreadData = new CodeBlock(true);
            var builder = new PostFixExpressionBuilder();
            builder.variableRef("$p");
            builder.variableRef(threadDataVarName);
            builder.function("$cpu_tls", 2, structType);
            builder.memberRef("$state");
            builder.constant(0);
            builder.assign();
            initThreadData.AppendExpressionInstruction(lineNr, builder);

            if (usesSharedMem)
            {
                builder = new PostFixExpressionBuilder();
                builder.variableRef("$p");
                builder.variableRef(threadDataVarName);
                builder.function("$cpu_tls", 2, structType);
                builder.memberRef("$shared_mem_offset");
                builder.constant(0);
                builder.assign();
                initThreadData.AppendExpressionInstruction(lineNr, builder);
            }
            foreach (var arg in desc.inArgs)
            {
                if (localVars.Contains(arg.name))
                {
                    builder = new PostFixExpressionBuilder();
                    builder.variableRef("$p");
                    builder.variableRef(threadDataVarName);
                    builder.function("$cpu_tls", 2, structType);
                    builder.memberRef(arg.name);
                    builder.variableRef(arg.name);
                    builder.assign();
                    initThreadData.AppendExpressionInstruction(lineNr, builder);
                }
            }

            // With shared memory, $cpu_setupsharedmem is called for the position in front of the
            // switch on every pass.
            var initSwitch = new CodeBlock(true);
            if (usesSharedMem)
            {
                builder = new PostFixExpressionBuilder();
                builder.variableRef("$p");
                builder.variableRef(threadDataVarName);
                builder.function("$cpu_tls", 2, structType);
                builder.constant(1);
                builder.function("$cpu_setupsharedmem", 2);
                initSwitch.AppendExpressionInstruction(lineNr, builder);
            }

            // Compile switch statement
            builder = new PostFixExpressionBuilder();
            builder.variableRef("$p");
            builder.variableRef(threadDataVarName);
            builder.function("$cpu_tls", 2, structType);
            builder.memberRef("$state");
            // The switch selects on $cpu_tls($p, $td).$state of the current position.
            var switchBlock = new SwitchGroup(builder);

            var typeCache = ktd.compiler.TypeCache;

            // Works on a copy of range, leaving the original for the caller to replace; the loop
            // stops before body.Last, which is not visited.
            var body = ktd.codeBlock.CopyRange(range);
            var replaceList = new HashSet<InstructionNode>();
            for (InstructionNode ins = body.First; ins != body.Last; ins = ins.Next)
            {
                // Assignments this loop inserted after nested functions are skipped, so their
                // right-hand side keeps the plain function variable.
                if (replaceList.Contains(ins))
                    continue;

                if (!ins.IsFunction() && ins.Expr != null)
                {
                    var expr = ins.Expr;
                    bool modified = false;
                    // Every reference to or declaration of a local becomes a field access
                    // $cpu_tls($p, $td).name with the node's type, so x = x + 1 updates the
                    // current position's struct; returning false stops the visit below the
                    // replaced node.
                    expr.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, n =>
                    {
                        if (n.IsVariableRef(out var varName) || n.IsVariableDecl(out varName, out _))
                        {
                            if (localVars.Contains(varName))
                            {
                                builder = new PostFixExpressionBuilder();
                                builder.variableRef("$p");
                                builder.variableRef(threadDataVarName);
                                builder.function("$cpu_tls", 2, structType);
                                builder.memberRef(varName, n.TypeInfo);
                                n.CopyFrom(builder.BuildNode(null, typeCache));
                                modified = true;
                                return false;
                            }
                        }
                        // An indexed local such as a[i] becomes an indexed member access on the
                        // struct; returning true lets the visitor continue below the rewritten
                        // node.
                        if (n.IsArrayIndexer(out varName) && localVars.Contains(varName))
                        {
                            builder = new PostFixExpressionBuilder();
                            builder.variableRef("$p");
                            builder.variableRef(threadDataVarName);
                            builder.function("$cpu_tls", 2, structType);
                            foreach (var child in n.children)
                                builder.val(child);
                            builder.memberRef(varName, n.TypeInfo, n.children.Length);
                            n.CopyFrom(builder.BuildNode(null, typeCache));
                            modified = true;
                            return true;
                        }

                        return true;
                    });

                    // The rewritten tree becomes the unoptimized expression and the optimized one
                    // is cleared, so no older optimized form remains attached.
                    if (modified)
                    {
                        ins.UnoptimizedExpr = expr;
                        ins.OptimizedExpr = null;
                    }
                }
                else if (ins.IsReturn())
                {
                    // A return ends the position's work: $state becomes 9999, which no case
                    // matches, so on later passes the position runs only the empty default case
                    // and no longer clears $block_finished.
                    builder = new PostFixExpressionBuilder();
                    builder.variableRef("$p");
                    builder.variableRef(threadDataVarName);
                    builder.function("$cpu_tls", 2, structType);
                    builder.memberRef("$state");
                    builder.constant(9999);
                    builder.assign();
                    ins = ins.ReplaceBy(new Expression(ins.LineNumber, builder));
                }
                else if (ins.IsFunction())
                {
                    // For a nested function, closure variables are first loaded from the struct
                    // into plain variables in front of it; after its definition, just before its
                    // exit jump, the function value is stored into the struct field of the same
                    // name.
                    var fi = (Function) ins;
                    if (fi.HasClosureVars())
                    {
                        foreach (var closureVar in fi.descriptor.closureVars.fields.Keys)
                        {
                            builder = new PostFixExpressionBuilder();
                            builder.variableRef(closureVar);
                            builder.variableRef("$p");
                            builder.variableRef(threadDataVarName);
                            builder.function("$cpu_tls", 2, structType);
                            builder.memberRef(closureVar);
                            builder.assign();
                            body.InsertExpressionInstruction(ins, ins.LineNumber, builder);
                        }
                    }
                    builder = new PostFixExpressionBuilder();
                    builder.variableRef("$p");
                    builder.variableRef(threadDataVarName);
                    builder.function("$cpu_tls", 2, structType);
                    builder.memberRef(fi.Name);
                    builder.variableRef(fi.Name);
                    builder.assign();
                    InstructionNode exitJump = fi.ExitJump;
                    // The inserted store is recorded in replaceList so that the loop does not
                    // rewrite it when it reaches it.
                    replaceList.Add(body.PrependExpressionInstruction(ref exitJump, ins.LineNumber, builder));
                }
            }

            // A trailing return is dropped; finishing the last piece already moves $state past
            // every case.
            if (body.Last.IsReturn())
                body.Last.Erase();

            // this_thread_block members are lowered: size to $cpu_nThreads(), thread_idx to $p,
            // and sync() to a KW_SYNCTHREADS keyword placed before the statement, which is then
            // erased. ToArray is taken first because the loop changes the instructions it
            // enumerates.
            if (usesThisThreadBlock)
            {
                foreach (var it in body.EnumVariableAccessesByInstruction("this_thread_block").ToArray())
                {
                    var expr = it.Expr;
                    var ins = it.Ins;
                    if (expr.parent != null && expr.parent.IsMemberReference(out string name))
                    {
                        switch (name)
                        {
                            case "size":
                                expr.parent.CopyFrom(
                                    ExpressionTreeNodeUtils.MakeFunctionExpr("$cpu_nThreads",
                                        QTypeInfo.Int));
                                break;
                            case "thread_idx":
                                expr.parent.CopyFrom(
                                    ExpressionTreeNodeUtils.MakeVariableRef("$p",
                                        QTypeInfo.Int));
                                break;
                            default:
                                throw new GenericCompilerException(
                                    "`{0}` is currently not supported by the CPU code generator backend! You may add {{!kernel target=\"nvidia_cuda\"}} to ensure that the kernel is only compiled for the GPU.",
                                    expr.parent.ToString());
                        }
                    }
                    else if (expr.parent != null && expr.parent.IsMemberFunction(out string memberFunction))
                    {
                        switch (memberFunction)
                        {
                            case "sync":
                                body.PrependInstruction(ref ins, new Keyword(ins.LineNumber, KeywordTypes.KW_SYNCTHREADS));
                                ins.Erase();
                                break;
                            default:
                                throw new GenericCompilerException("Use of `{0}` is currently not supported by the CPU code generator backend! You may add {{!kernel target=\"nvidia_cuda\"}} to ensure that the kernel is only compiled for the GPU.",
                                    expr.parent.ToString());
                        }
                    }
                }
            }

            // Cuts the body into pieces at block barriers; piece k becomes case k of the switch.
            var statesBodyBlocks = SplitBlocks((InstructionList)body);
            

            // Each piece starts by clearing $block_finished and ends by moving $state to the next
            // piece. With two barriers there are pieces 0, 1 and 2: passes one to three run them
            // for every position, and piece 2 sets $state to 3. Pass four reaches only the default
            // case, leaves $block_finished at 1, and ends the repeat loop.
            for (int stateIndex=0; stateIndex < statesBodyBlocks.Length; stateIndex++)
            {
                var statesBodyBlock = statesBodyBlocks[stateIndex];

                var ins = statesBodyBlock.First;
                builder = new PostFixExpressionBuilder();
                builder.variableRef("$block_finished");
                builder.constant(0);
                builder.assign();
                statesBodyBlock.PrependExpressionInstruction(ref ins, lineNr, builder);

                builder = new PostFixExpressionBuilder();
                builder.variableRef("$p");
                builder.variableRef(threadDataVarName);
                builder.function("$cpu_tls", 2);
                builder.memberRef("$state");
                builder.constant(stateIndex + 1);
                builder.assign();
                // The state update goes in front of End, after the piece's last instruction.
                ins = statesBodyBlock.End;
                statesBodyBlock.PrependExpressionInstruction(ref ins, lineNr, builder);

                switchBlock.Add(new Symbol(stateIndex), statesBodyBlock);
            }
            // The empty default covers finished positions, whose $state equals the number of
            // pieces or is 9999 after a return.
            switchBlock.AddEmptyDefaultCase();

            var switchBlockCodeBlock = MakeSwitch(switchBlock);

            // The switch follows the shared-memory setup, and the combined block replaces loopBody
            // together with the other placeholders.
            initSwitch.AppendBlock(switchBlockCodeBlock);

            functionBody.SubstituteBlock(new Dictionary<string, CodeBlock>
            {
                ["threadDataStruct"] = threadDataStruct,
                ["initThreadData"] = initThreadData,
                ["loopBody"] = initSwitch,
                ["parallelFor"] = parallelFor
            });
        }

        /// <summary>
        /// Splits an instruction list at each block barrier into code blocks, keeping their order.
        /// The list's last instruction is first replaced by a terminator. At each barrier,
        /// list.Split yields a part whose second-to-last instruction is erased before the part
        /// becomes a block; what remains after the last barrier becomes the final block if the list
        /// still has instructions.
        /// </summary>
        static CodeBlock[] SplitBlocks(InstructionList list)
        {
            var arrayOfBlocks = new List<CodeBlock>();
            list.Last.Erase();
            list.AddTerminator(0);

            for (InstructionNode node = list.First, nextNode; node != null; node = nextNode)
            {
                nextNode = node.Next;
                if (IsBlockBarrier(node))
                {
                    var part1 = list.Split(node, true);
                    part1.Last.Previous.Erase();

                    arrayOfBlocks.Add(new CodeBlock(part1));
                }
            }

            if (list.Count > 0)
                arrayOfBlocks.Add(new CodeBlock(list));

            return arrayOfBlocks.ToArray();
        }

        /// <summary>
        /// Turns real scalar accumulators into reductions of the parallel loop: uses inside range
        /// are renamed to $accumN, and the skeleton first sets $accumN to the operator's identity
        /// and at the end combines it into the original target. For example, a sum accumulator
        /// total becomes $accum0, starts at 0, and total is increased by $accum0 after the loop,
        /// with a matching reduction entry on the parallel attribute.
        /// </summary>
        void GenerateParallelReduction(KernelTransformData ktd, InstructionRange range, CodeBlock functionBody,
            CodeAttributeParameters parallelForParams)
        {
            // Only real scalar accumulators are handled; with none, the skeleton is left
            // unchanged.
            var accums = ReadAccumulators(ktd).Where(acc => acc.expr.TypeInfo.IsRealScalar());

            if (!accums.Any())
                return;

            // The accumulator's own expression serves as the pattern, so every matching occurrence
            // in range is replaced.
            var optimizer = new ExpressionOptimizer();
            foreach (var acc in accums)
            {
                optimizer.Add(acc.expr, ExpressionTreeNode.Flags.None, optimizer.ReplaceBy(ExpressionTreeNodeUtils.MakeVariableRef(acc.NewName)));
            }

            ktd.codeBlock.PushRange(range);
            ktd.codeBlock.OptimizeExpressions(optimizer);
            ktd.codeBlock.PopRange();

            CodeBlock initBlock = new CodeBlock(true);
            CodeBlock reductBlock = new CodeBlock(true);
            foreach (AccumulatorInfo acc in accums)
            {
                PostFixExpressionBuilder builder;

                builder = new PostFixExpressionBuilder();
                builder.variableRef(acc.NewName);
                builder.constant(GetDefaultValueForAccumulator(acc.opType, ktd.compiler.Settings.typeEnvironment.ScalarType));
                builder.assign(acc.expr.TypeInfo);
                initBlock.AppendExpressionInstruction(ktd.lineNumber, builder);

                builder = new PostFixExpressionBuilder();
                builder.val(acc.expr);
                builder.variableRef(acc.NewName);
                builder.op(acc.opType, acc.expr.TypeInfo);
                reductBlock.AppendExpressionInstruction(ktd.lineNumber, builder);
            }
            // Initialisation goes in front of the first template instruction and the combining
            // step before the last one, which in the template is the return.
            functionBody.InsertBlock(functionBody.First, initBlock);
            functionBody.InsertBlock(functionBody.Last, reductBlock);

            foreach (var acc in accums)
            {
                // Each accumulator contributes a reduction entry pairing its $accumN variable with
                // its operator's symbol from operatorList.
                parallelForParams.AddIfNotExists("reduction", ExpressionTreeNodeUtils.MakeCellArrayExpr(QTypeInfo.Unspecified, new ExpressionTreeNode[] { ExpressionTreeNodeUtils.MakeVariableRef(acc.NewName), ExpressionTreeNodeUtils.MakeConstant(operatorList[(byte)acc.opType]) }));
            }
        }

        /// <summary>
        /// One collected accumulator: its copied target expression, its operator, and its position
        /// in collection order, which fixes its generated name (index 1 gives $accum1).
        /// </summary>
        private sealed class AccumulatorInfo
        {
            public AccumulatorInfo(int index, ExpressionTreeNode expr, OperatorTypes opType)
            {
                this.index = index;
                this.expr = expr;
                this.opType = opType;
            }
            public string NewName => $"$accum{index}";
            public readonly ExpressionTreeNode expr;
            public readonly OperatorTypes opType;
            public readonly int index;
        }

        /// <summary>
        /// Gets the default value to be used for a reduction buffer of a given type.
        /// </summary>
        public static double GetDefaultValueForAccumulator(OperatorTypes opType, ScalarTypes scalarType)
        {
            // Returns the operator's identity: 0 for sums and increments, 1 for products, and -1
            // for and, whose two's-complement integer form has every bit set. Max starts at the
            // most negative finite value and min at the largest, using the double limits for
            // double scalars and the single limits otherwise; any other operator gives 0.
            double v = 0.0f;
            switch (opType)
            {
                case OperatorTypes.OP_INCREMENT:
                case OperatorTypes.OP_DECREMENT:
                case OperatorTypes.OP_ADD_ASSIGN:
                    v = 0;
                    break;
                case OperatorTypes.OP_MULTIPLY_ASSIGN:
                    v = 1;
                    break;
                case OperatorTypes.OP_AND_ASSIGN:
                    v = -1;
                    break;
                case OperatorTypes.OP_MAX_ASSIGN:
                    v = (scalarType == ScalarTypes.Double ? Double.MinValue : Single.MinValue);
                    break;
                case OperatorTypes.OP_MIN_ASSIGN:
                    v = (scalarType == ScalarTypes.Double ? Double.MaxValue : Single.MaxValue);
                    break;
            }
            return v;
        }
    }
}
