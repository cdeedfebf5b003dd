/*
 * Rewrites warp, grid and multi-grid barrier keywords in a kernel into sync() calls on cooperative
 * group arguments, and declares those arguments when they are missing. The kernel's input
 * arguments are scanned first to see which group or position arguments already exist. The body is
 * then walked: each qualifying barrier keyword is replaced by a member call, with a new argument
 * declaration collected for it. Metadata nodes are checked for tiling and grid barrier attributes.
 * Afterwards a kernel_tiling attribute may be added at the top of the body, and the collected
 * arguments are appended to the kernel signature.
 */
using System;
using System.Collections.Generic;
using Quasar.Compiler;
using Quasar.Computations;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;

namespace Quasar.Compiler.KernelTransforms
{
    /// <summary>
    /// Kernel transform that performs additional steps to emulate cooperative groups on various platforms.
    /// </summary>
    [KernelTransform("Cooperative group transform"), System.ComponentModel.Description
    (@"Performs a number of processing steps to enable cooperative threading on GPU.")]
    internal sealed class CooperativeGroupTransform : KernelTransformBase
    {
        public CooperativeGroupTransform()
        {
        }

        public override bool Transform(KernelTransformData ktd)
        {
            var changed = false;
            string name;
            Compiler.SynchronizationBarriers barrier;
            var requiredDecls = new List<ArgumentDecl>();
            var hasGroupArguments = false;
            var hasGridArgument = false;
            var hasMultiGridArgument = false;
            var hasKernelTilingAttribute = false;
            var hasUserDefinedBarrier = false;
            var hasPosInputArgument = false;

            bool useCooperativeGroups = ktd.compiler.Settings.CUDATargetEnableCooperativeGroups;
            // Grid and multi-grid rewrites need both settings true; the warp case reads neither.
            bool useCooperativeGridGroups = useCooperativeGroups && ktd.compiler.Settings.CUDATargetEnableCooperativeGroupsTccDriver;


            foreach (var inArg in ktd.function.descriptor.inArgs)
            {
                hasGroupArguments |= inArg.name == "coalesced_threads";
                hasGridArgument |= inArg.name == "this_grid";
                hasMultiGridArgument |= inArg.name == "this_multi_grid";
                // Any one of these four position arguments stops every rewrite below, since each
                // update condition requires this flag to be false.
                hasPosInputArgument |= inArg.name == "blkpos" || inArg.name == "blkidx" || inArg.name == "blkdim" || inArg.name == "blkcnt";
            }

            // The body walk runs over the range pushed here; it is paired with the PopRange after
            // the loop.
            ktd.codeBlock.PushRange(ktd.kernelBody);
            foreach (var node in ktd.codeBlock.Range)
            {
                if (node.Type == InstructionTypes.II_KEYWORD)
                {
                    var kwNode = node as InstructionNodes.Keyword;
                    // Only a barrier keyword whose expression is a bare variable named after a
                    // SynchronizationBarriers member qualifies; for example, a variable named grid
                    // selects the grid case.
                    if (kwNode.keyword == KeywordTypes.KW_SYNCTHREADS
                        && kwNode.Expr != null
                        && kwNode.Expr.IsVariableRef(out name)
                        && Enum.TryParse(name, out barrier))
                    {
                        string barrierArgumentName;
                        bool update;
                        switch (barrier)
                        {
                            case Compiler.SynchronizationBarriers.warp:
                                barrierArgumentName = "coalesced_threads";
                                // Setting the flag after the first rewrite means later warp
                                // barriers keep update false. They stay as keywords and add no
                                // duplicate declaration.
                                update = !hasGroupArguments && !hasPosInputArgument;
                                hasGroupArguments |= update;
                                break;
                            case Compiler.SynchronizationBarriers.grid:
                                barrierArgumentName = "this_grid";
                                update = !hasGridArgument && !hasPosInputArgument && useCooperativeGridGroups;
                                // A grid barrier marks the kernel for tiling even when it is not
                                // rewritten.
                                hasUserDefinedBarrier = true;
                                hasGridArgument |= update;
                                break;
                            case Compiler.SynchronizationBarriers.multi_grid:
                                barrierArgumentName = "this_multi_grid";
                                update = !hasMultiGridArgument && !hasPosInputArgument && useCooperativeGridGroups;
                                hasMultiGridArgument |= update;
                                break;
                            default:
                                // Other barrier kinds are left untouched, and the loop moves to
                                // the next node.
                                continue;
                        }

                        if (update)
                        {
                            // Every added group argument is declared with the thread_block type,
                            // whatever the barrier scope.
                            requiredDecls.Add(new ArgumentDecl(barrierArgumentName, ktd.LookupType("thread_block")));

                            PostFixExpressionBuilder barrierFunc = new PostFixExpressionBuilder();
                            barrierFunc.variableRef(barrierArgumentName);
                            barrierFunc.memberFunc("sync", 0);
                            // The sync call takes the keyword's place, anchored on its Next node
                            // and keeping its line number. Only then is the keyword erased.
                            ktd.codeBlock.InsertExpressionInstruction(kwNode.Next, kwNode.LineNumber, barrierFunc);


                            kwNode.Erase();
                            changed = true;
                        }
                    }
                }
                else if (node.Type == InstructionTypes.II_METADATA)
                {
                    if (node.Expr.IsCodeAttribute("kernel_tiling"))
                        hasKernelTilingAttribute = true;
                    else if(node.Expr.IsCodeAttribute("grid_barrier")
                        || node.Expr.IsCodeAttribute(BEGIN_GRID_GROUP))
                    {
                        hasUserDefinedBarrier = true;
                    }
                }
            }
            ktd.codeBlock.PopRange();


            // A grid-scope barrier or attribute needs a tiling attribute, so one is added with
            // automatic dims and global mode unless the kernel already declares one.
            if (hasUserDefinedBarrier && !hasKernelTilingAttribute)
            {
                // Add a [kernel_tiling] attribute at the start of the kernel body when a user defined barrier appeared.
                ktd.kernelBody.First = ktd.AddTopLevelCodeAttribute("kernel_tiling", new CodeAttributeParameters { 
                    { "dims", ExpressionTreeNodeUtils.MakeConstant("auto") },
                    { "mode", "global" } });

                changed = true;
            }


            if (requiredDecls.Count > 0)
            {
                // The collected declarations are passed together in the order their barriers were
                // met.
                ktd.ModifyKernelFunctionArgs(null, null, requiredDecls.ToArray());
            }

            // Adding arguments never sets changed by itself, but each declaration comes from a
            // rewrite that already set it.
            return changed;
        }
    }
}
