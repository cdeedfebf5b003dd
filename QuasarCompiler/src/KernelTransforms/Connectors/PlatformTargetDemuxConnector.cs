/*
 * Fans a kernel out over platform targets. Each registered transform carries a bit mask, and every
 * transform whose mask overlaps the incoming target platform runs on its own clone of the kernel
 * data. Before the transform runs, each clone is narrowed to the overlapping targets, tagged with
 * a kernel code attribute, and stripped of local kernel functions meant only for other targets.
 * The outputs of all branches are concatenated, and the log records one branch per transform that
 * ran.
 */
namespace Quasar.Compiler.KernelTransforms.Connectors
{
    using System;
    using System.Linq;
    using System.Collections;
    using System.Collections.Generic;

    using Quasar.Compiler.CodeFactory;
    using Quasar.Compiler.FunctionTransforms;
    using Quasar.Computations;
    using static Quasar.Compiler.InstructionNodes;
    using Quasar.Compiler.Expressions;

    public class PlatformTargetDemuxConnector : KernelTransformBase, IEnumerable<KernelTransformBase>, IDemuxConnector
    {
        /// <summary>
        /// Pairs each transform with the target bit mask it handles.
        /// </summary>
        protected List<Tuple<KernelTransformBase, int>> kernelTransforms;

        public PlatformTargetDemuxConnector()
        {
            this.kernelTransforms = new List<Tuple<KernelTransformBase, int>>();
        }

        /// <summary>
        /// Together with GetEnumerator, this two-argument Add lets the connector be filled with
        /// collection-initializer syntax such as { tf, mask }.
        /// </summary>
        public void Add(KernelTransformBase tf, int key)
        {
            kernelTransforms.Add(new Tuple<KernelTransformBase, int>(tf, key));
        }

        public override bool Transform(KernelTransformData ktd)
        {
            // The single-output overload is unsupported; this connector is driven only through the
            // overload that returns an array.
            throw new NotSupportedException();
        }

        public bool Transform(KernelTransformData inKtd, out KernelTransformData[] outKtd)
        {
            bool success = false;

            inKtd.log.BeginBranch();
            var retList = new List<KernelTransformData>();
            foreach (var kernelTransformTarg in kernelTransforms)
            {
                KernelTransformBase ktf = kernelTransformTarg.Item1;
                int ptarget = kernelTransformTarg.Item2;

                // For example, an incoming mask 0b011 with key 0b010 gives a clone targeting
                // 0b010. A key of 0b100 shares no bit, so that transform is skipped.
                if (((int)inKtd.TargetPlatform & ptarget) == 0)
                    continue;

                // Each transform gets its own clone, so changes made for one target do not reach
                // the others.
                var ktd = (KernelTransformData)inKtd.Clone();
                ktd.TargetPlatform = (PlatformTargets)((int)ktd.TargetPlatform & ptarget);

                // The attribute is placed at the start of the kernel body and records the function
                // name and the lowercased description of the narrowed target.
                ktd.codeBlock.InsertCodeAttribute(ktd.kernelBody.First, ktd.lineNumber, "kernel",
                    new CodeAttributeParameters
                    {
                        { "name", inKtd.function.Name },
                        { "target", Utils_II.GetDescription<PlatformTargets>(ktd.TargetPlatform).ToLower() }
                    }
                );

                EliminateKernelFunctionWithUnusedTargets(ktd.codeBlock, ktd.TargetPlatform, ref ktd.kernelBody);

                KernelTransformData[] nktd;
                // success becomes true if any branch succeeds. The logger and the incoming,
                // un-narrowed target are passed on.
                success |= ktf.ApplyTransform(ktd, out nktd, inKtd.log, inKtd.TargetPlatform);
                retList.AddRange(nktd);

                // The tuples are compared by reference, so NextBranch separates consecutive
                // branches that ran and is not called after the last registered entry.
                if (kernelTransformTarg != kernelTransforms.Last())
                    inKtd.log.NextBranch();
            }
            inKtd.log.EndBranch();

            outKtd = retList.ToArray();
            return success;
        }

        /// <summary>
        /// finds local kernel functions that are unused for the current compilation target and removes them.
        /// </summary>
        private void EliminateKernelFunctionWithUnusedTargets(CodeBlock codeBlock, PlatformTargets platformTargets, ref InstructionRange kernelBody)
        {
            // A local function is removed when its declared targets are set but share no bit with
            // the given ones, it is referenced at most once, and every reference is an argument of
            // parallel_do or serial_do. A function with no references at all also qualifies.
            // Functions with PlatformTargets.None are kept.
            var functionBody = codeBlock.First;
            codeBlock.PushRange(kernelBody);
            codeBlock.PushFunctionBody(functionBody);

            try
            {
                foreach (var childFunc in (from f in codeBlock.EnumLocalFunctions()
                                          where f.descriptor.platformTargets != PlatformTargets.None &&
                                          (f.descriptor.platformTargets & platformTargets) == 0 &&
                                          codeBlock.EnumVariableAccesses(f.Name, false).Count() <= 1 &&
                                          codeBlock.EnumVariableAccesses(f.Name, false).All(
                                            a => a.parent != null && (a.parent.IsFunction("parallel_do") || a.parent.IsFunction("serial_do")))
                                        select f))
                {
                        codeBlock.RemoveRange(childFunc.Content);
                }
            }
            finally
            {
                // The two pushes are undone in reverse order, even if a removal throws. The second
                // pop returns the kernel body range as it stands after the removals, and that
                // range is written back through ref.
                codeBlock.PopRange();
                kernelBody = codeBlock.PopRange();
            }
        }

        public IEnumerator<KernelTransformBase> GetEnumerator()
        {
            // Enumerates only the transforms, without their masks.
            return kernelTransforms.Select(t => t.Item1).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
