/*
 * Rewrites a kernel so that its position vector components are permuted as given by a
 * `kernel_shuffle` attribute. Transform reads the permutation from the kernel body and works on a
 * copy of that body. In the copy, the position and block variables are replaced by versions
 * indexed by the permutation, and the copy replaces the old body. The location selector of every
 * `parallel_do` expression is then permuted the same way. The transform fails and logs a message
 * when there is no `parallel_do` or no `kernel_shuffle` attribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.KernelTransforms
{
    [KernelTransform("Kernel interchange transform")]
    [Description("Changes the order of the components of the position vector of a kernel.\n" +
        "          This transform is effective to improve memory coalescing for kernel functions with\n         " +
        " lack of memory coalescing.")]
    public class KernelInterchangeTransform : KernelTransformBase
    {
        public KernelInterchangeTransform()
        {
        }

        /// <summary>
        /// Returns true only after the body and all parallel_do selectors have been rewritten; on
        /// either failure path nothing in ktd.codeBlock has been changed yet.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            if (ktd.parallelDos.Length == 0)
            {
                ktd.log.Log("The `parallel_do` statement could not be identified.");
                return false;
            }
            ExpressionTreeNode shuffle = null;

            // The attribute scan is limited to the kernel body by pushing its range; PopRange
            // below restores the previous range so later operations see the whole block.
            ktd.codeBlock.PushRange(ktd.kernelBody);
            ktd.codeBlock.FilterCodeAttributes((attr) =>
                {
                    // The callback returns None for every attribute, so attributes are only read;
                    // if several `kernel_shuffle` attributes are present, the last one visited
                    // sets shuffle.
                    if (attr.name == "kernel_shuffle")
                        shuffle = (ExpressionTreeNode)attr.@params["dims"];
                    return CodeAttributeAction.None;
                },
                false);
            ktd.codeBlock.PopRange();
            if (shuffle == null)
            {
                ktd.log.Log("The loop interchange transform requires the attribute `{!kernel_shuffle}` to be specified.");
                return false;
            }

            // The shuffled body is built on a copy, so the original stays intact until the copy
            // has been inserted.
            CodeBlock kernelBody = ktd.codeBlock.CopyRange(ktd.kernelBody);

            // Change names
            string posVar = IContextProviderUtils.GetUniqueLocalVariableName(ktd, "$pos", string.Empty),
                blkcntVar = IContextProviderUtils.GetUniqueLocalVariableName(ktd, "$blkcnt", string.Empty),
                blkdimVar = IContextProviderUtils.GetUniqueLocalVariableName(ktd, "$blkdim", string.Empty),
                blkidxVar = IContextProviderUtils.GetUniqueLocalVariableName(ktd, "$blkidx", string.Empty),
                blkposVar = IContextProviderUtils.GetUniqueLocalVariableName(ktd, "$blkpos", string.Empty);
            // The names are first moved to unique temporaries so that the replacement expressions
            // below, which still refer to the original names such as `pos`, are kept apart from
            // the occurrences being replaced.
            kernelBody.SubstituteVariables(new Dictionary<string, string>
                {
                    { "pos", posVar },
                    { "blkcnt", blkcntVar },
                    { "blkdim", blkdimVar},
                    { "blkidx", blkidxVar },
                    { "blkpos", blkposVar },
                });

            // Apply shuffle
            kernelBody.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode>
            {
                { posVar, ShuffleVector("pos", ktd, shuffle) },
                { blkcntVar, ShuffleVector("blkcnt", ktd, shuffle) },
                { blkdimVar, ShuffleVector("blkdim", ktd, shuffle) },
                { blkidxVar, ShuffleVector("blkidx", ktd, shuffle) },
                { blkposVar, ShuffleVector("blkpos", ktd, shuffle) },
            }, false, true, false, false);

            // Index packing
            kernelBody.OptimizeConstantVectorIndices(ktd);
            // After substitution, an access like pos[0] becomes pos[shuffle][0]; with a constant
            // shuffle of [1,0] this is expected to fold to pos[1] before the indices are packed.
            kernelBody.PackIndices(ktd);

            // Insert shuffled body of the kernel
            var newKernelBody = ktd.codeBlock.InsertBlock(ktd.kernelBody.First, kernelBody);

            ktd.AddLocalVariable("$bnds", TypeUtils.VectorType(ktd.dims, true), LoopVariableClassification.Temp);

            // Remove the old kernel code
            ktd.codeBlock.RemoveRange(ktd.kernelBody);
            // Removing the old range can leave no-ops and unreachable branches, so both are
            // cleaned up here.
            ktd.codeBlock.EliminateNops(false);
            ktd.codeBlock.EliminateDeadBranches(null);

            // Fix kernel body
            ktd.kernelBody = newKernelBody;

            // Shuffle location selectors
            for (int i = 0; i < ktd.NumParallelDoExpr; ++i)
            {
                var parallelDoExpr = ktd.GetParallelDoExpr(i);
                // The first child (the location selector) is rebuilt as a vector of its own
                // elements taken in shuffle order; for shuffle [1,0] and selector s, it becomes
                // (s[1], s[0]).
                parallelDoExpr.children[0].CopyFrom(
                    ExpressionTreeNodeUtils.MakeVectorExpr(
                        TypeUtils.VectorType(ktd.dims, true),
                        CoreUtils.Map<ExpressionTreeNode, ExpressionTreeNode>(shuffle.children, p => ExpressionTreeNodeUtils.MakeArrayIndExpr(parallelDoExpr.children[0], QTypeInfo.Int, p))));
                CodeBlock.OptimizeConstantVectorIndices(parallelDoExpr.children[0], ktd);
                // The indices are unpacked here, whereas the body had its indices packed.
                UnpackIndices.Apply(parallelDoExpr.children[0], ktd);
                ktd.SetParallelDoExpr(i, parallelDoExpr);
            }

            ktd.log.Log("Loop interchange transform has been applied successfully.");
            return true;
        }

        /// <summary>
        /// Builds varName[shuffle] as a vector of the kernel's dimension count, folding constant
        /// indices where possible.
        /// </summary>
        static ExpressionTreeNode ShuffleVector(string varName, KernelTransformData ktd, ExpressionTreeNode shuffle)
        {
            var shuffleExpr = ExpressionTreeNodeUtils.MakeArrayIndExpr(varName, TypeUtils.VectorType(ktd.dims, true), shuffle);
            CodeBlock.OptimizeConstantVectorIndices(shuffleExpr, ktd);
            return shuffleExpr;
        }
    }
}
