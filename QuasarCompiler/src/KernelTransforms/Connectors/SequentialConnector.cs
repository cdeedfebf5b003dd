/*
 * Chains kernel transforms so that the outputs of one stage feed the next, tracking a list of
 * kernel data objects in flight. A stage that splits its input grows the list, and an ordinary
 * stage runs on each item separately with its outputs concatenated. A stage implementing
 * IMuxConnector instead receives the whole list and merges it into one item. Transform returns
 * whatever list is left after the last stage.
 */
namespace Quasar.Compiler.KernelTransforms.Connectors
{
    using System;
    using System.Linq;
    using System.Collections;
    using System.Collections.Generic;

    using FunctionTransforms;

    public class SequentialConnector : KernelTransformBase, IEnumerable<KernelTransformBase>, IDemuxConnector
    {
        protected List<KernelTransformBase> kernelTransforms;

        public SequentialConnector()
        {
            this.kernelTransforms = new List<KernelTransformBase>();
        }

        public void Add(KernelTransformBase tf)
        {
            kernelTransforms.Add(tf);
        }

        public override bool Transform(KernelTransformData ktd)
        {
            // Only the overload that returns an array is supported.
            throw new NotSupportedException();
        }

        public KernelTransformBase this[int index]
        {
            get { return kernelTransforms[index]; }
        }
        public int Count
        {
            get { return kernelTransforms.Count; }
        }
        /// <summary>
        /// Places a stage at the given position in the chain, shifting later stages back.
        /// </summary>
        public void InsertAt(int index, KernelTransformBase tf)
        {
            kernelTransforms.Insert(index, tf);
        }
        public bool Transform(KernelTransformData inKtd, out KernelTransformData[] outKtd)
        {
            bool success = false;

            // Starts with one item. For example, a stage that splits it in two, then an ordinary
            // stage run on each, then a mux stage leaves a single item at the end.
            var decomposedKtds = new List<KernelTransformData> { inKtd };
            foreach (var transform in this.kernelTransforms)
            {
                var newDecomposedKtds = new List<KernelTransformData>();
                
                if (transform is IMuxConnector)
                {
                    KernelTransformData ktd;
                    // The mux stage receives every current item at once, and its single merged
                    // result replaces the list.
                    success |= transform.ApplyTransform(decomposedKtds.ToArray(), out ktd, inKtd.log, inKtd.TargetPlatform);
                    newDecomposedKtds = new List<KernelTransformData> { ktd};
                }
                else
                {
                    // Log branches are opened only when there is more than one item to keep apart.
                    if (decomposedKtds.Count > 1)
                        inKtd.log.BeginBranch();

                    foreach (var subKtd in decomposedKtds)
                    {
                        KernelTransformData[] outKtds;
                        // Each item passes its own target platform, which an earlier split may
                        // have narrowed.
                        bool tfs = transform.ApplyTransform(subKtd, out outKtds, inKtd.log, subKtd.TargetPlatform);
                        newDecomposedKtds.AddRange(outKtds);
                        success |= tfs;

                        // NextBranch separates consecutive items and is skipped after the last
                        // one, compared by reference.
                        if (subKtd != decomposedKtds[decomposedKtds.Count - 1])
                            inKtd.log.NextBranch();
                    }

                    if (decomposedKtds.Count > 1)
                        inKtd.log.EndBranch();
                }

                decomposedKtds = newDecomposedKtds;
            }

            outKtd = decomposedKtds.ToArray();
            return success;
        }

        /// <summary>
        /// Each stage receives the descriptor by ref in chain order, so later stages see the
        /// changes made by earlier ones.
        /// </summary>
        public override void PreprocessFunctionDescriptor(ref Computations.FunctionDescriptor fd, Computations.PlatformTargets platformTarget)
        {
            foreach (var transform in this.kernelTransforms)
            {
                transform.PreprocessFunctionDescriptor(ref fd, platformTarget);
            }
        }

        public IEnumerator<KernelTransformBase> GetEnumerator()
        {
            return kernelTransforms.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
