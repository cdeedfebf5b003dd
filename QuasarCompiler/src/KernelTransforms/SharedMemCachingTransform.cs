/*
 * Rewrites a kernel body so that selected array arguments are staged in shared memory: each
 * block's threads first copy a slice into a per-block shared buffer, the body then runs against
 * that buffer, and afterwards the buffered results of output arguments are combined across lanes
 * and folded back into the original array. Transform filters the kernel arguments, sizes the
 * buffers, fills three code templates per argument, rewrites the indexed accesses in a copy of the
 * body and splices the result in place of the original body. The class also serves as the validity
 * checker for the truth value system it uses to prune template branches.
 */
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.KernelTransforms.CodeAttributes;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;
using Quasar.Computations;

using ExpressionTreeBuilder = Quasar.Compiler.Expressions.PostFixExpressionBuilder;

using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

using static Quasar.Compiler.Expressions.ExpressionTreeNodeUtils;

namespace Quasar.Compiler.KernelTransforms
{
    /// <summary>
    /// Registered as a kernel transform that declares KernelDataAccessScout as a requirement; it
    /// implements IValidityChecker so it can be handed to the TruthValueSystem built inside
    /// Transform.
    /// </summary>
    [KernelTransform("Shared memory caching")]
    [Requires(typeof(KernelDataAccessScout))]
    [Description(@"The shared memory caching transform temporarily stores frequently
          accessed variables in the shared memory. This is a useful transform
          for histogram calculation and adjoint convolution (backpropagation)")]
    public class SharedMemCachingTransform : KernelTransformBase,
        IValidityChecker
    {
        /// <summary>
        /// Lazily built code templates indexed by the CB_ND_* constants; each use works on a Clone,
        /// so substitutions are applied to the copy.
        /// </summary>
        static CodeBlock[] templates;
        /// <summary>
        /// The preamble computes the block's thread count and linear thread index, the forward copy
        /// fills the shared buffer, and the backward copy folds the buffered lanes back into the
        /// output argument.
        /// </summary>
        const int CB_ND_PREAMBLE = 0,
            CB_ND_FWCOPY = 1,
            CB_ND_BWCOPY = 2;

        /// <summary>
        /// Builds the templates once; later calls see a non-null array and return.
        /// </summary>
        static void Initialize()
        {
            if (templates == null)
            {
                // In both copy loops $Xsi starts at the thread's own index and strides by the
                // thread count, so with 256 threads thread 3 handles elements 3, 259, 515 and so
                // on. The forward copy writes $in_var into every lane of a slot; the backward copy
                // sums (op 0 and 1) or multiplies (op 2 and 3) a slot's lanes and applies the
                // result to $out_var with +=, -=, *= or /=. $shared_var_dim covers every dimension
                // but the last, which holds the lanes.
                templates = new CodeBlock[]
                    {
                        new CodeBlock(@"
                        $Xscnt = prod(blkdim);
                        $Xsind = pos2ind(blkdim, blkpos)", true),
                   
                        new CodeBlock(@"
                        if $shared_var_ndims==2
                            $shared_var_dim = size($shared_var, 0)
                        else
                            $shared_var_dim = size($shared_var, 0..$shared_var_ndims-2)
                        endif
                        $shared_var_lane = mod($Xsind,$nlanes)
                        for $Xsi = $Xsind..$Xscnt..prod($shared_var_dim)-1
                            $Xsp = ind2pos($shared_var_dim, $Xsi)
                            if $nlanes==1
                                $shared_var[...$Xsp,0] = $in_var
                            else
                                $shared_var[...$Xsp,0..$nlanes-1] = $in_var
                            endif
                        end", true),
                        
                        new CodeBlock(@"
                        for $Xsi = $Xsind..$Xscnt..prod($shared_var_dim)-1
                            $Xsp = ind2pos($shared_var_dim, $Xsi)
                            if $nlanes==1
                                if $op == 0
                                    $out_var += sum($shared_var[...$Xsp,0])
                                elseif $op == 1
                                    $out_var -= sum($shared_var[...$Xsp,0])
                                elseif $op == 2
                                    $out_var *= prod($shared_var[...$Xsp,0])
                                elseif $op == 3
                                    $out_var /= prod($shared_var[...$Xsp,0])
                                endif
                            else
                                if $op == 0
                                    $out_var += sum($shared_var[...$Xsp,0..$nlanes-1])
                                elseif $op == 1
                                    $out_var -= sum($shared_var[...$Xsp,0..$nlanes-1])
                                elseif $op == 2
                                    $out_var *= prod($shared_var[...$Xsp,0..$nlanes-1])
                                elseif $op == 3
                                    $out_var /= prod($shared_var[...$Xsp,0..$nlanes-1])
                                endif
                            endif
                        end", true)
                    };
            }
        }

        /// <summary>
        /// Returns false early when no argument qualifies, when the kernel function must stay
        /// unique, or when a buffer size cannot be found; otherwise replaces ktd.kernelBody with
        /// the staged version and returns true.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            Initialize();

            bool intendedCachingTrafo;

            // Keeps only arguments marked for shared access whose slice indexes the argument
            // itself with at least one ':' and whose operator is one of the accepted assignment
            // forms.
            var arguments = ReadTransformParameters(ktd, "sharedmemcaching", out intendedCachingTrafo).
                Where(arg =>
                    arg.accessType == KernelArgAccessTypes.Shared &&
                    IsValidVectorSlice(arg.vectorSlice, arg.name) &&
                    IsAcceptedOperator(arg.opType)).
                ToArray();

            if (arguments.Length == 0)
            {
                ktd.log.Log("No function parameters were identified for the shared mem caching transform. You may consider manually inserting {!kernel_arg} attributes.");
                return false;
            }

            if (ktd.flags.HasFlag(KernelFlags.KeepUniqueKernelFunction))
            {
                ktd.log.Log(@"The shared memory caching transform is disabled due to the kernel function being accessed outside a `parallel_do` or `serial_do` statement.");
                return false;
            }

            ktd.log.Log(@"The shared memory caching transform is deprecated and will be removed in a future version. Replace by shared memory access modifiers ('shared).");

            var cbPreamble = (CodeBlock)templates[CB_ND_PREAMBLE].Clone();
            // Collects the backward copies of all output arguments; it is appended after the body.
            var cbBwCopy = new CodeBlock(true);

            // make a copy of kernel body (will be modified later)
            var kernelBodyCopy = ktd.codeBlock.CopyRange(ktd.kernelBody.WithoutLast);
            // Line number attached to the inserted assertion and allocation instructions.
            var f = ktd.function.LineNumber;

            // calculate required shared memory space
            int outSharedMemInBytes = 0, inSharedMemInBytes = 0;
            foreach (var arg in arguments)
            {
                // find size of array
                int sz;
                // A constant numel attribute gives the size directly; otherwise the upper bound of
                // numel(arg) known at the function's first basic block is used, and with no bound
                // the transform gives up.
                if (arg.numel == null || !arg.numel.IsConstantInt(out sz))
                {
                    // determine array size at run-time
                    var def = ktd.function.Body.First.TVS.GetUpperBound(ktd.function.Body.First.BasicBlock                        
                        , ExpressionTreeNodeUtils.MakeFunctionExpr("numel", QTypeInfo.Int, ExpressionTreeNodeUtils.MakeVariableRef(arg.name)));

                    if (def != null)
                        sz = Convert.ToInt32(def.Value);
                    else
                    {
                        ktd.log.Log("Could not determine the storage size for argument `{0}`", arg.name);
                        return false;
                    }
                }
                else
                {
                    // check that the number of elements of the sliced data matches
                    var assertionExpr = new ExpressionTreeBuilder();
                    // Builds, in postfix order, the product of the sizes of the sliced dimensions
                    // and asserts at run time that it equals the declared numel; for A[:, j, :]
                    // this is size(A,0)*size(A,2) == sz, and a single-index slice uses numel(A).
                    int numel = 0;
                    for (int i = 0; i < arg.vectorSlice.children.Length; i++)
                        if(IsSlicer(arg.vectorSlice.children[i]))
                        {
                            assertionExpr.variableRef(arg.name);

                            if (arg.vectorSlice.children.Length == 1) assertionExpr.function("numel", 1);
                            else
                            {
                                assertionExpr.constant(i);
                                assertionExpr.function("size", 2);
                            }

                            // The multiply is emitted only from the second factor on, so the
                            // running product stays a single operand.
                            if (++numel > 1)
                                assertionExpr.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                        }

                    assertionExpr.constant(sz);
                    assertionExpr.op(OperatorTypes.OP_EQUAL);
                    // The text of the comparison becomes the assertion message.
                    assertionExpr.constant(assertionExpr.ToString());
                    assertionExpr.function("assert", 2);

                    cbPreamble.AppendExpressionInstruction(f, assertionExpr);
                }

                // get variable type
                var qtype = ktd.GetLocalVariableType(arg.name);

                // find size of kernel argument
                var marshalledArgSize = qtype.GetElementType().GetMarshalledSize(ktd.compiler.Settings.typeEnvironment);

                // determing required memory
                if (IsOutArg(arg))
                {
                    // Output arguments with an explicit lane count have a fixed footprint; those
                    // without one are counted per lane in inSharedMemInBytes because their lane
                    // count is chosen below, while input arguments always take one lane.
                    int lanes;
                    if (HasNumLanesSet(arg, out lanes))
                        outSharedMemInBytes += sz * lanes * marshalledArgSize;
                    else
                        inSharedMemInBytes += sz * marshalledArgSize;
                }
                else
                {
                    outSharedMemInBytes += sz * marshalledArgSize;
                }
            }

            // find out whether this loop is part of a grid group
            // -- this is used because we have to insert a group barrier
            // at the end of the loop
            bool groupedGrid;
            {
                // Searches only the kernel body's range for an existing grid-group start;
                // PushRange and PopRange must stay paired.
                ktd.codeBlock.PushRange(ktd.kernelBody);
                groupedGrid = ktd.codeBlock.EnumCodeAttributes().Any(
                                        (attr) => attr.name == BEGIN_GRID_GROUP);
                ktd.codeBlock.PopRange();
            }

            // Lane count for output arguments without an explicit one: as many copies as fit in
            // 16384 bytes beside the fixed footprint, clamped to 1..8. Example: fixed 4096 and
            // per-lane 3072 give 12288/3072 = 4; with no per-lane bytes it is 1.
            int numLanes = inSharedMemInBytes != 0 ? Math.Min(8, Math.Max(1, (16384 - outSharedMemInBytes) / inSharedMemInBytes)) : 1;
            // A power of two above 1 is reduced by one, so 2 becomes 1, 4 becomes 3 and 8 becomes
            // 7, while 5, 6 and 7 stay.
            if (numLanes > 1 && (numLanes & (numLanes - 1)) == 0) numLanes--;

            // Passing this makes the truth value system query the IValidityChecker members at the
            // end of this class when simplifying template branches.
            var tvs = new TruthValueSystem(this);

            // replace kernel_arg variable declarations
            cbPreamble.SubstituteExpressions(new Dictionary<string, ExpressionTreeNode> {
                { "$dims", ExpressionTreeNodeUtils.MakeConstant(ktd.dims) }
            });
            cbPreamble.SimplifyBranchConditions(tvs);
            cbPreamble.EliminateDeadBranches();

            foreach (var arg in arguments)
            {
                // infer type
                var argTypeInfo = ktd.GetLocalVariableType(arg.name);

                // build code block to load and write shared memory
                var cbFwCopy = (CodeBlock)templates[CB_ND_FWCOPY].Clone();
                var cbBwCopy_n = (CodeBlock)templates[CB_ND_BWCOPY].Clone();

                // For compound assignments the buffer starts at the operator's identity, 0 for +=
                // and -=, 1 for *= and /=, so the backward copy applies only what the body
                // accumulated; plain assignment loads the current array values instead, e.g. A[j,
                // $Xsp] for slice A[j, :].
                var inLoadExpr = arg.opType == OperatorTypes.OP_ADD_ASSIGN ? ExpressionTreeNodeUtils.MakeConstant(0.0) :
                  arg.opType == OperatorTypes.OP_SUB_ASSIGN ? ExpressionTreeNodeUtils.MakeConstant(0.0) :
                  arg.opType == OperatorTypes.OP_MULTIPLY_ASSIGN ? ExpressionTreeNodeUtils.MakeConstant(1.0) :
                  arg.opType == OperatorTypes.OP_DIVIDE_ASSIGN ? ExpressionTreeNodeUtils.MakeConstant(1.0) :
                  GenerateArrayIndexer(arg, "$Xsp", argTypeInfo);

                var outStoreExpr = GenerateArrayIndexer(arg, "$Xsp", argTypeInfo);

                // The lane variable is set by the forward copy to the thread's index modulo the
                // lane count, so neighbouring threads write different lanes of the same slot.
                var argSharedName = arg.name + "$sh";
                var argSharedLaneName = arg.name + "$lane";

                int argSharedDims;
                int lanes;
                // An explicit lane count wins; otherwise output arguments use numLanes and input
                // arguments a single lane.
                if (!HasNumLanesSet(arg, out lanes))
                    lanes = IsOutArg(arg) ? numLanes : 1;

                cbPreamble.AppendExpressionInstruction(f, GenerateSharedAllocExpr(
                     ktd, arg, argSharedName, argTypeInfo, lanes, out argSharedDims));

                var replacementDict = new Dictionary<string, ExpressionTreeNode>
                {   { "$nlanes", ExpressionTreeNodeUtils.MakeConstant(lanes) },
                    { "$shared_var", ExpressionTreeNodeUtils.MakeVariableRef(argSharedName) },
                    { "$shared_var_dim", ExpressionTreeNodeUtils.MakeVariableRef(arg.name+"$shdim") },
                    { "$shared_var_ndims", ExpressionTreeNodeUtils.MakeConstant(argSharedDims) },
                    { "$shared_var_lane", ExpressionTreeNodeUtils.MakeVariableRef(argSharedLaneName) },
                    { "$in_var", inLoadExpr },
                    { "$out_var", outStoreExpr },
                    { "$op", ExpressionTreeNodeUtils.MakeConstant((int)Utils_II.FromAtomic(arg.opType)) }
                };

                // substituteAssignLhs also replaces placeholders on the left of assignments such
                // as $shared_var_lane; constant folding then lets the $nlanes, $shared_var_ndims
                // and $op branches be decided so dead ones can be removed.
                cbFwCopy.SubstituteExpressions(replacementDict, substituteAssignLhs: true);
                cbFwCopy.PrecalculateConstants();
                cbFwCopy.SimplifyBranchConditions(tvs);
                cbFwCopy.EliminateDeadBranches();

                cbPreamble.AppendBlock(cbFwCopy);

                // Only non-input arguments get a backward copy, so input buffers are filled but
                // never written back.
                if (IsOutArg(arg))
                {
                    cbBwCopy_n.SubstituteExpressions(replacementDict, substituteAssignLhs: true);
                    cbBwCopy_n.PrecalculateConstants();
                    cbBwCopy_n.SimplifyBranchConditions(tvs);
                    cbBwCopy_n.EliminateDeadBranches();

                    cbBwCopy.AppendBlock(cbBwCopy_n);
                }

                // replace indexer for variable using shared memory
                kernelBodyCopy.EnumVariableAccesses(arg.name).ForEach(
                    expr => ConvertToSharedAccess(expr, arg, argSharedName, argSharedLaneName, argTypeInfo));
            }

            // build final loop
            cbPreamble.AppendInstruction(new Keyword(LineNumberRange.Empty, KeywordTypes.KW_SYNCTHREADS));
            // The body is wrapped in a grid group unless it already has one, and it sits between
            // two barriers so the buffers are filled before it runs and complete before the
            // backward copy reads them.
            if (!groupedGrid)
                cbPreamble.AppendCodeAttribute(LineNumberRange.Empty, new CodeAttribute(BEGIN_GRID_GROUP));
            cbPreamble.AppendBlock(kernelBodyCopy);
            if (!groupedGrid)
                cbPreamble.AppendCodeAttribute(LineNumberRange.Empty, new CodeAttribute(END_GRID_GROUP));
            cbPreamble.AppendInstruction(new Keyword(LineNumberRange.Empty, KeywordTypes.KW_SYNCTHREADS));
            cbPreamble.AppendBlock(cbBwCopy);
            cbPreamble.AppendInstruction(new Keyword(LineNumberRange.Empty, KeywordTypes.KW_END));

            // replace kernel body
            var replBlockRange = ktd.codeBlock.InsertBlock(ktd.kernelBody.First, cbPreamble);
            ktd.codeBlock.RemoveRange(ktd.kernelBody);
            ktd.codeBlock.EliminateNops();
            ktd.codeBlock.EliminateDeadBranches();
            ktd.kernelBody = replBlockRange;

            // add special args to function
            var funcDesc = ktd.AddSpecialArgsToKernelFunction(
                            CodeBlock.AddSpecialArgsFlags.Pos | CodeBlock.AddSpecialArgsFlags.BlkPos | CodeBlock.AddSpecialArgsFlags.BlkDim);

            // kernel is safe to parallelize
            funcDesc.flags |= FunctionFlags.Parallelizable | FunctionFlags.None;

            return true;
        }

        /// <summary>
        /// Any argument type other than In is treated as output.
        /// </summary>
        private static bool IsOutArg(KernelArgCodeAttribute arg)
        {
            return arg.type != KernelArgTypes.In;
        }

        /// <summary>
        /// Rewrites one access of the argument in place into an access of the shared buffer,
        /// keeping only the indices at the slice's ':' positions and appending the lane index.
        /// Example: slice A[:, j, :] and access A[x, y, z] become A$sh[x, z, A$lane].
        /// </summary>
        private static void ConvertToSharedAccess(ExpressionTreeNode expr, KernelArgCodeAttribute arg, string argSharedName, string laneId, QTypeInfo argTypeInfo)
        {
            if (expr.symbol.type == SymbolTypes.Variable)
            {
                // plain variable references (without indexing) are left unchanged
                return;
            }

            // A single matrix-typed index is taken as a position vector whose components are read
            // by slice position, so A[p] becomes A$sh[p[0], p[2], A$lane].
            bool useConstIndexers = expr.children.Length == 1 && expr.children[0].TypeInfo.typeSpec != QValue.Types.QVT_VOID && expr.children[0].TypeInfo.typeSpec == QValue.Types.QVT_MATRIX;

            var expr2 = new ExpressionTreeBuilder();
            int actualIndexers = arg.vectorSlice.Count(IsSlicer);

            for (int i = 0; i < arg.vectorSlice.children.Length; i++)
            {
                if (IsSlicer(arg.vectorSlice.children[i]))
                {
                    if (useConstIndexers)
                    {
                        expr2.constant(i);
                        expr2.val(expr.children[0]);
                        expr2.arrayIndexer(1, QTypeInfo.Int);
                    }
                    else
                    {
                        expr2.val(expr.children[i]);
                    }
                }
            }

            expr2.variableRef(laneId, QTypeInfo.Int);
            expr2.arrayIndexer(argSharedName, actualIndexers + 1, argTypeInfo.GetElementType());

            // CopyFrom overwrites the node inside kernelBodyCopy, so the enumerated access is
            // replaced where it stands.
            expr.CopyFrom(expr2);
        }

        /// <summary>
        /// Builds the original-array access used by the copy loops: fixed slice indices are kept
        /// and ':' positions take successive components of posVector, or posVector itself when
        /// there is only one. Example: A[:, j, :] gives A[$Xsp[0], j, $Xsp[1]].
        /// </summary>
        private static ExpressionTreeNode GenerateArrayIndexer(KernelArgCodeAttribute arg, string posVector, QTypeInfo argTypeInfo)
        {
            var expr = new ExpressionTreeBuilder();
            int k = arg.vectorSlice.children.Length;
            int numDims = arg.vectorSlice.Count(IsSlicer);
            int lok = 0;

            for (int i = 0; i < k; i++)
            {
                if (IsSlicer(arg.vectorSlice.children[i]))
                {
                    if (numDims == 1)
                        expr.variableRef(posVector, QTypeInfo.Int);
                    else
                    {
                        expr.constant(lok++);
                        expr.arrayIndexer(posVector, 1, QTypeInfo.Int);
                    }
                }
                else
                    expr.val(arg.vectorSlice.children[i]);
            }

            expr.arrayIndexer(arg.name, k, argTypeInfo.GetElementType());
            return expr;
        }

        /// <summary>
        /// Registers a local matrix with one dimension per ':' plus one for lanes and returns the
        /// statement A$sh = shared(size(A,i) for each ':' position, numLanes); a single-index slice
        /// uses numel(A) as its one size.
        /// </summary>
        private static ExpressionTreeNode GenerateSharedAllocExpr(KernelTransformData ktd, KernelArgCodeAttribute arg, string argSharedName, QTypeInfo argTypeInfo, int numLanes, out int argSharedDims)
        {
            argSharedDims = 1 + arg.vectorSlice.Count(IsSlicer);
            var expr = new ExpressionTreeBuilder();

            var sharedArgQType = new QTypeInfo(QValue.Types.QVT_MATRIX, argSharedDims, argTypeInfo.access_modifier);

            // add local variable declaration
            ktd.AddLocalVariable(argSharedName, sharedArgQType);

            // create function invocation statement
            expr.variableDecl(argSharedName, sharedArgQType);

            for (int i = 0; i < arg.vectorSlice.children.Length; i++)
            {
                if (IsSlicer(arg.vectorSlice.children[i]))
                {
                    expr.variableRef(arg.name);

                    if (arg.vectorSlice.children.Length == 1) expr.function("numel", 1);
                    else
                    {
                        expr.constant(i);
                        expr.function("size", 2);
                    }
                }
            }

            expr.constant(numLanes);
            expr.function("shared", argSharedDims, sharedArgQType);
            expr.assign(sharedArgQType);

            return expr;
        }

        /// <summary>
        /// Accepts plain assignment and the four compound arithmetic assignments.
        /// </summary>
        private static bool IsAcceptedOperator(OperatorTypes opType)
        {
            return opType == OperatorTypes.OP_ADD_ASSIGN || opType == OperatorTypes.OP_SUB_ASSIGN || opType == OperatorTypes.OP_MULTIPLY_ASSIGN
                || opType == OperatorTypes.OP_DIVIDE_ASSIGN || opType == OperatorTypes.OP_ASSIGN;
        }

        /// <summary>
        /// A slice qualifies only if it is non-null, indexes the argument itself and has at least
        /// one ':'.
        /// </summary>
        private static bool IsValidVectorSlice(ExpressionTreeNode vectorSlice, string argName)
        {
            return vectorSlice != null && vectorSlice.symbol.type == SymbolTypes.ArrayIndexer
               && (string)vectorSlice.symbol.value == argName && vectorSlice.children.Any(IsSlicer);
        }

        /// <summary>
        /// A ':' index appears as a variable node whose value is ":".
        /// </summary>
        private static bool IsSlicer(ExpressionTreeNode node)
        {
            return node.symbol.type == SymbolTypes.Variable && (string)node.symbol.value == ":";
        }

        /// <summary>
        /// Reads an explicit constant lane count; returns false with lanes set to 0 when none is
        /// set or it is not a constant int.
        /// </summary>
        private static bool HasNumLanesSet(KernelArgCodeAttribute arg, out int lanes)
        {
            if (arg.lanes != null && arg.lanes.IsConstantInt(out lanes))
                return true;
            lanes = 0;
            return false;
        }

        /// <summary>
        /// Validity checker for the TruthValueSystem in Transform: every assertion is reported
        /// satisfiable, no implicit assertions are added, and provided evidence is ignored.
        /// </summary>
        Validity IValidityChecker.CheckValidity(BasicBlock bb, ExpressionTreeNode assertion)
        {
            return Validity.Satisfiable;
        }

        BooleanExpr IValidityChecker.GetImplicitAssertions(BasicBlock bb, IEnumerable<ExpressionTreeNode> variables)
        {
            return BooleanExpr.True;
        }

        void IValidityChecker.OnEvidenceProvided(BasicBlock bb, ExpressionTreeNode assertion, bool isTrue, bool lying, bool isUserDefined)
        {
        }
    }
}
