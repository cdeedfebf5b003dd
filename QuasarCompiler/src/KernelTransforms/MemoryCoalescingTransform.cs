/*
 * Finds input parameters that are matrix-typed with no fixed length and checks how the thread
 * position indexes them. When most accesses feed thread positions into the array indices in a
 * consistent non-natural order, it inserts a kernel_shuffle attribute that permutes the thread
 * dimensions. Transform checks a tuning switch, then calls ClassifyUncoalescedAccess for each
 * argument's indexers. That method calls IsUncoalescedAccess on each indexer, which relies on
 * IsPosIndexer. The code block range is pushed before any reading and popped in a finally, so
 * every return restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Tools;
using Quasar.Compiler;
using static Quasar.Compiler.FunctionTransforms.ParameterTuning;
using static Quasar.Computations.CoreUtils;
using Quasar.Compiler.KernelTransforms;
using static Quasar.Compiler.CodeFactory.CodeBlock;
using static Quasar.Compiler.CodeFactory.Tools.SymMath;
using Quasar.Compiler.CodeFactory;

namespace Quasar.Compiler.KernelTransforms
{
    [KernelTransform("Memory coalescing transform")]
    [System.ComponentModel.Description(
        @"Improves the performance of a CUDA/OpenCL kernel by ensuring that
                   the memory access patterns are coalesced.")]
    public class MemoryCoalescingTransform : KernelTransformBase
    {
        public MemoryCoalescingTransform()
        {
        }

        /// <summary>
        /// Returns true only when the kernel_shuffle attribute was inserted; otherwise it logs why
        /// and returns false.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            const string paramName = "memcoalescing";

            // The switch defaults to false, so without explicit enabling the transform only logs
            // and does nothing.
            TuningParam memCoalParam = new TuningParam(paramName, null, BooleanRange, ExpressionTreeNodeUtils.MakeVariableRef("false"), Types.Boolean, ktd.lineNumber, "Coalesce the memory accesses of unannotated vec/mat/cube parameters");
            // Only input arguments of a non-cell matrix type with no known typeLength are
            // candidates.
            string[] varSizedMatrixArgs = (from arg in ktd.function.descriptor.inArgs where IsVarSizedMatrixType(arg.type) select arg.name).ToArray();
            
            if (!varSizedMatrixArgs.Any())
            {
                ktd.log.Log("No unannotated vec/mat/cube parameters were identified.");
                return false;
            }

            try
            {
                // Restricts the code block to the kernel body, so parameter reads and access
                // enumeration see only that range.
                ktd.codeBlock.PushRange(ktd.kernelBody);
                bool transformParamsRead;
                var transformParams = ReadTransformParameters(ktd, paramName, out transformParamsRead);
                
                ExpressionTreeNode memCoalParamValue = null;
                // Because of short-circuiting, ReadParameter is skipped when transform parameters
                // were already read, and memCoalParamValue then stays null.
                if (transformParamsRead || ReadParameter(ktd.codeBlock, memCoalParam, out memCoalParamValue) && GetBoolean(memCoalParamValue))
                {
                    int numCoalesced, numUncoalesced;
                    IEnumerable<EnumByInstructionResult> uncoalescedAccesses;
                    int[] kernelShuffling = null;
                    // Any stops at the first argument that has uncoalesced accesses, and
                    // kernelShuffling holds that argument's result; if it is null, later arguments
                    // are not tried.
                    if (varSizedMatrixArgs.Any(argName =>
                            ClassifyUncoalescedAccess(
                                ktd.codeBlock.EnumVariableAccessesByInstruction(argName, false).Where(
                                    node => node.Expr.symbol.type == SymbolTypes.ArrayIndexer),
                                ktd.dims, out numCoalesced, out numUncoalesced,
                                out kernelShuffling, out uncoalescedAccesses))
                        && kernelShuffling != null)
                    {
                        // The permutation is attached to the first statement of the kernel body as
                        // a constant vector of length dims.
                        ktd.codeBlock.InsertCodeAttribute(ktd.kernelBody.First, ktd.kernelBody.First.LineNumber,
                        new CodeAttribute("kernel_shuffle", new CodeAttributeParameters {{"dims", ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(ktd.dims, true), kernelShuffling.Map(ExpressionTreeNodeUtils.MakeConstant))}}));
                        return true;
                    }
                    ktd.log.Log("Could not find a transform that enhances the access patterns.");
                    return false;
                }

                ktd.log.Log("Memory coalescing transform has currently not been enabled. Use {!kernel_transform enable=\"memcoalescing\"} to enable this transform.");
                return false;
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }
        }

        /// <summary>
        /// posDim[i] is the thread dimension driving array index i, or -1. That dimension is a
        /// constant pos/blkpos index, used bare, transposed, or as the only such term of a sum.
        /// Example: dims 2 and A[pos[1], pos[0]] give {1,0}. The last entry, 0, is not dims-1 and
        /// both dims occur, so the access is uncoalesced.
        /// </summary>
        static bool IsUncoalescedAccess(ExpressionTreeNode node, int dims, out int[] posDim)
        {
            posDim = new int[node.children.Length];
            int index = 0;
            var dimAccessed = new bool[dims];
            for (int i = 0; i < node.children.Length; ++i)
            {
                if (IsPosIndexer(node.children[i], ref index))
                {
                    posDim[i] = index;
                }
                else if (node.children[i].symbol.IsOperator(OperatorTypes.OP_ADD)
                    && ExtractTerms(node.children[i], true).Count(c => IsPosIndexer(c.node, ref index)) == 1)
                {
                    posDim[i] = index;
                }
                else if (node.children[i].symbol.IsOperator(OperatorTypes.OP_TRANSPOSE) && IsPosIndexer(node.children[i].children[0], ref index))
                {
                    posDim[i] = index;
                }
                else
                {
                    posDim[i] = -1;
                }
                // Dimensions outside 0..dims-1 stay in posDim but are not counted as accessed.
                if (posDim[i] >= 0 && posDim[i] < dims)
                {
                    dimAccessed[posDim[i]] = true;
                }
            }

            // An indexer with no children is never uncoalesced, and every thread dimension must
            // appear somewhere in it.
            return posDim.Length > 0 && posDim.Last() != dims - 1 && dimAccessed.All(p => p);
        }

        /// <summary>
        /// A permutation is produced only when every uncoalesced access has an identical posDim and
        /// uncoalesced accesses outnumber coalesced ones. The return value just reports whether any
        /// access was uncoalesced.
        /// </summary>
        public static bool ClassifyUncoalescedAccess(IEnumerable<EnumByInstructionResult> nodes, int dims, out int numCoalesced, out int numUncoalesced, out int[] kernelShuffling, out IEnumerable<EnumByInstructionResult> _uncoalescedAccesses)
        {
            int[] common = null;
            bool should = true;
            List<EnumByInstructionResult> uncoalescedAccesses = new List<EnumByInstructionResult>();
            _uncoalescedAccesses = uncoalescedAccesses;

            numCoalesced = 0;
            numUncoalesced = 0;
            kernelShuffling = null;

            foreach (EnumByInstructionResult node in nodes)
            {
                int[] curr_accessed;
                if (IsUncoalescedAccess(node.Expr, dims, out curr_accessed))
                {
                    if (common == null)
                    {
                        common = curr_accessed;
                    }
                    else if (!common.SequenceEqual(curr_accessed))
                    {
                        should = false;
                    }
                    ++numUncoalesced;
                    uncoalescedAccesses.Add(node);
                }
                else
                {
                    ++numCoalesced;
                }
            }

            if (should && numUncoalesced > numCoalesced)
            {
                // common is non-null here, since numUncoalesced exceeds numCoalesced, which is at
                // least zero.
                if (common.Length > 0 && common.Last() == -1)
                {
                    //Last dim is not accessed, can't fix it because data will not be contiguous
                    kernelShuffling = null;
                }
                else
                {
                    // kernelShuffling[d] gives the rank, among the thread-driven array indices, of
                    // the index fed by thread dimension d. Example: with dims 2 and common {1,0}
                    // (or {-1,1,0}), the result is {1,0}, a swap of the two thread dimensions.
                    kernelShuffling = new int[dims];
                    kernelShuffling.InitVal(-1);
                    bool shuffle = true;
                    // k counts only thread-driven indices. A dimension that drives two indices
                    // breaks the permutation. Example: dims 2 and {0,1,0} revisit dimension 0, so
                    // shuffle becomes false.
                    for (int i = 0, k = 0; i < common.Length; ++i)
                    {
                        if (common[i] == -1) continue;
                        if (kernelShuffling[common[i]] == -1)
                        {
                            kernelShuffling[common[i]] = k++;
                        }
                        else
                        {

                            shuffle = false;
                        }
                    }
                    if (!shuffle)
                    {
                        kernelShuffling = null;
                    }
                }
            }

            // This can be true while kernelShuffling is null, which is why the caller also tests
            // kernelShuffling.
            return numUncoalesced > 0;
        }

        /// <summary>
        /// Matches pos[c] or blkpos[c] with a single constant integer argument and writes c into
        /// index.
        /// </summary>
        private static bool IsPosIndexer(ExpressionTreeNode node, ref int index)
        {
            string dim;
            return node.IsArrayIndexer(out dim) && (dim == "pos" || dim == "blkpos") && node.children.Length == 1
                && node.children[0].IsConstantInt(out index);
        }

        /// <summary>
        /// Cell types and types with a fixed length are excluded.
        /// </summary>
        private static bool IsVarSizedMatrixType(QTypeInfo typeInfo)
        {
            return typeInfo.IsMatrixTypeButNoCell() && !typeInfo.typeLength.HasValue;
        }
    }
}
