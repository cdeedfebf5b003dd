/*
 * Classifies each variable-sized matrix input of a kernel by how it is indexed relative to the
 * position variable (point-wise, a bounded local window around the position, or random access) and
 * records the result as kernel_arg code attributes. It then finds accumulation assignments
 * (compound assignments, prefix sums along one dimension and reductions over a run of dimensions)
 * and records the survivors as kernel_accumulator attributes. Transform pushes the kernel body and
 * then each grid block onto the code block's range stack, and ProcessBlock runs both analyses for
 * that block. Loop bounds are gathered per iterator name and combined into symbolic min/max window
 * bounds. The ktd field is set only while Transform runs, because the instance IsConstantExpr
 * overload reads its variable table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Compiler.KernelTransforms.CodeAttributes;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.FunctionTransforms;
using System.ComponentModel;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.TypeSystem;

namespace Quasar.Compiler.KernelTransforms
{
    /// <summary>
    /// Inspects the local variables and classifies the variables into three classes:
    ///           1) variables with point-wise access, 2) variables with a local window and
    ///           3) variables with random access.
    /// </summary>
    [KernelTransform("Data access scout pass")]
    [Requires(typeof(OptimizationPassTransform))]
    [Description("Inspects the local variables and classifies the variables into three classes:\n           1) variables with point-wise access, 2) variables with a local window and\n           3) variables with random access.")]
    public class KernelDataAccessScout : KernelTransformBase
    {
        /// <summary>
        /// Set at the start of Transform and cleared in its finally block. The two-argument
        /// IsConstantExpr overload, and DetermineReductionDimension through it, read ktd.variables
        /// from here, so they only work during a Transform call.
        /// </summary>
        KernelTransformData ktd;

        /// <summary>
        /// Returns true when at least one grid block received a new code attribute. The set of
        /// arguments to analyse is fixed once, before any block is visited, and is shared by all
        /// blocks.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            // Accumulated with |= over all grid blocks, so one block that made a change is enough
            // for a true result.
            bool madechange = false;

            //get the names of all variables that are affected by the transform parameters added by this transform
            HashSet<string> argsToSkip = new HashSet<string>();
            // Collects arguments that already carry a kernel_arg attribute with localwindow
            // access. The following query drops them and keeps only input arguments whose matrix
            // type has no fixed length, so a rerun of this pass does not classify those arguments
            // again.
            ReadTransformParameters(ktd, argsToSkip);

            //get the names of the arguments 
            var matrixArgs = ktd.function.descriptor.inArgs.Where(
                arg => IsVarSizedMatrixType(arg.type) && !argsToSkip.Contains(arg.name)).Select(arg => arg.name).ToArray();

            try
            {
                // Assigned inside the try, so the outer finally clears it even if the analysis
                // throws.
                this.ktd = ktd;

                // This push is paired with the PopRange in the outer finally. Each grid block is
                // pushed on top of it, so the body range stays on the stack beneath every block.
                ktd.codeBlock.PushRange(ktd.kernelBody);
                //Note: assuming uniform loop structure for all dimensions
                //Important: this transform cannot deal with increments inside grid blocks (because the analysis is scope-free)
                foreach (var block in ktd.codeBlock.EnumGridBlocks())
                    try
                    {
                        // From here on, ktd.codeBlock.First, the enumerators and
                        // FilterCodeAttributes are used on the current grid block's range.
                        ktd.codeBlock.PushRange(block);    //push the block onto the control flow stack

                        // Each block is analysed separately, so an argument gets one kernel_arg
                        // attribute per grid block it is processed in.
                        madechange |= ProcessBlock(ktd, matrixArgs);
                    }
                    finally
                    {
                        // Popping in finally keeps the stack balanced if ProcessBlock throws.
                        // Otherwise the outer PopRange would remove the block range and leave the
                        // body range on the stack.
                        ktd.codeBlock.PopRange();    //pop the range of the current block
                    }
            }
            finally
            {
                // Removes the kernel body range pushed at the start, after all grid blocks have
                // been popped.
                ktd.codeBlock.PopRange();
                // Cleared so that a later call to the instance IsConstantExpr outside Transform
                // cannot reach stale data.
                this.ktd = null;
            }

            return madechange;
        }

        /// <summary>
        /// Runs two independent analyses on the current block: part 1 classifies each argument in
        /// matrixArgs and inserts a kernel_arg attribute for each one, and part 2 detects
        /// accumulators. It returns true if any attribute was inserted. Any matrix argument counts
        /// as a change, so the result is true whenever matrixArgs is not empty.
        /// </summary>
        private bool ProcessBlock(KernelTransformData ktd, string[] matrixArgs)
        {
            // Because check is true, "flag &= check" leaves a flag unchanged. The flags below can
            // therefore only be cleared by the other branches.
            const bool check = true;
            
            // These are the defaults: the position variable is named pos and the kernel's own
            // dimension count is used. A kfusion_pos attribute in the block overrides both.
            var positionArg = "pos";
            var dims = ktd.dims;
            bool madechange = false;

            var bounds = new Dictionary<string, Bounds>();
            var arginfos = new Dictionary<string, InArgInfo>();

            //determine the name and the dimensions of the position argument
            ktd.codeBlock.FilterCodeAttributes(attr =>
                {
                    // If several kfusion_pos attributes are visited, the last one visited decides
                    // the name and the dimension count.
                    if (attr.name == "kfusion_pos")
                    {
                        var pos = (ExpressionTreeNode)attr.@params["pos"];
                        positionArg = pos.GetVariableName();
                        // A position vector type without a fixed length counts as one dimension.
                        dims = pos.TypeInfo.typeLength ?? 1;
                    }

                    // None leaves the attribute in place. The filter is used here only to read
                    // attributes.
                    return CodeAttributeAction.None;
                });

            //calculate upper/lower bounds for loop variables (using brute force evaluation)
            foreach (var forloop in ktd.codeBlock.EnumForLoops())
            {
                // Bounds are keyed by iterator name, so all loops that reuse one iterator name
                // contribute to a single Bounds entry.
                var key = (string)forloop.iteratorNode.symbol.value;

                // The loop's bound nodes are replaced by copies before constant folding. Folding
                // therefore rewrites only the copies, and any other holder of the original nodes
                // keeps them unchanged.
                forloop.lowerboundNode = forloop.lowerboundNode.DeepCopy();
                forloop.upperboundNode = forloop.upperboundNode.DeepCopy();

                {
                    // Bounds are folded first, so that CalculateEffectiveBounds can later spot
                    // constant bounds and reduce them numerically.
                    CodeBlock.PrecalculateConstants(forloop.lowerboundNode);
                    CodeBlock.PrecalculateConstants(forloop.upperboundNode);

                    Bounds b;
                    // The first loop for a name creates the entry, and later loops append their
                    // bounds. For example, loops i = 1..4 and i = 0..n give lower {1, 0} and upper
                    // {4, n}. The lists hold the loops' own nodes, which is why
                    // CalculateEffectiveBounds works on bounds.Copy().
                    if (!bounds.TryGetValue(key, out b))
                        bounds[key] = new Bounds(forloop.lowerboundNode, forloop.upperboundNode);
                    else
                    {
                        b.lower.Add(forloop.lowerboundNode);
                        b.upper.Add(forloop.upperboundNode);
                    }
                }
            }

            //add the bounds for all constant loop variables
            foreach (var key in ktd.variables.Where(p => Utils_II.IsScalar(p.Value.typeInfo)).Select(p => p.Key).Where(ktd.codeBlock.IsVariableLocallyConstant))
                bounds[key] = new Bounds(ExpressionTreeNodeUtils.MakeVariableRef(key),
                                                        ExpressionTreeNodeUtils.MakeVariableRef(key));

            // Before this loop, every scalar that stays constant in the block was given the bound
            // pair [v, v], which replaces any loop bounds stored under the same name. An offset
            // such as k therefore stays symbolic in the window bounds. Each matrix argument is
            // then analysed on its own.
            foreach (var matrixArg in matrixArgs)
            {
                // When the argument is not in ktd.variables, loopVar is null and the
                // classification defaults to InOut. The null loopVar also skips the coalescing
                // check below.
                var arginfo = new InArgInfo
                {
                    name = matrixArg,
                    typeInfo = ktd.GetLocalVariableType(matrixArg),
                    lbounds = new ExpressionTreeNode[dims],
                    ubounds = new ExpressionTreeNode[dims],
                    classification = ktd.variables.TryGetValue(matrixArg, out LoopVariable loopVar) ? loopVar.classification : LoopVariableClassification.InOut
                };

                // Filled in place in the steps that follow. The dictionary entry and the local
                // variable refer to the same object.
                arginfos[matrixArg] = arginfo;

                //Attempt to detect an uncoalesced access (> 1.0 CC only)
                if (loopVar != null &&
                    (loopVar.typeInfo.access_modifier & AccessModifiers.@out) == 0 &&
                    (loopVar.typeInfo.access_modifier & AccessModifiers.shared) == 0 &&
                    (loopVar.typeInfo.access_modifier & AccessModifiers.@const) == 0)
                {
                    // Only indexer accesses are passed, and only for arguments whose type is not
                    // out, shared or const. The classifier reports whether the pattern is
                    // uncoalesced, a possible dimension permutation, and the instructions where
                    // the access occurs.
                    var badAccessPattern = MemoryCoalescingTransform.ClassifyUncoalescedAccess(ktd.codeBlock.EnumVariableAccessesByInstruction(matrixArg).Where(node => node.Expr.symbol.type == SymbolTypes.ArrayIndexer), ktd.dims, out _, out int minCC, out int[] dimPermute, out IEnumerable<CodeBlock.EnumByInstructionResult> locations);

                    if (badAccessPattern)
                    {
                        // A non-null dimPermute means the analysis found a dimension order that
                        // coalesces. The hint then says so, and a tuning parameter is exposed to
                        // turn that reordering on.
                        if (dimPermute != null)
                        {
                            Utils_II.ForEach(locations, tuple =>
                            {
                                // One hint is issued for each offending access location, at that
                                // instruction's line number.
                                ktd.compiler.ShowPerformanceHint(tuple.Ins.LineNumber, tuple.Expr.symbol, PerformanceHints.CoalescedAccess,
                                                                     "Warning: uncoalesced access to variable `{0}` while a preliminary analysis shows that a coalesced access is possible.", matrixArg);
                            });

                            //Expose tuning parameter
                            var tuningParamMC = new ParameterTuning.TuningParam("memcoalescing", null, ParameterTuning.BooleanRange,
                                ExpressionTreeNodeUtils.MakeVariableRef("false"), ParameterTuning.Types.Boolean, ktd.lineNumber,
                                "Applies a dimension shuffling operation to this kernel to enhance memory coalescing");

                            // The boolean parameter memcoalescing defaults to false and is defined
                            // at the first instruction of the kernel body, not of the current
                            // block. It is defined once for each argument with a permutable
                            // pattern.
                            ParameterTuning.DefineParameter(ktd.codeBlock, ktd.kernelBody.First, tuningParamMC);
                        }
                        else
                        {
                            // No permutation was found, so the hint points the user to a different
                            // data layout instead.
                            Utils_II.ForEach(locations, tuple =>
                            {
                                ktd.compiler.ShowPerformanceHint(tuple.Ins.LineNumber, tuple.Expr.symbol, PerformanceHints.CoalescedAccess,
                                                                     "Warning: uncoalesced access to variable `{0}`. Consider changing the data representation (for example by shuffling the dimensions of the array).", matrixArg);
                            });
                        }
                    }
                }

                //1. Step: determine the access-mode
                bool pointwiseAccess = true, localWindowAccess = true;
                // Holds one entry for each offset access such as A(pos(0)+1, ...). The entry holds
                // the per-dimension offset expressions returned by AnalyzePositionOffset.
                var listofIndexerExpressions = new List<ExpressionTreeNode[]>();

                // Both flags start true and are lowered by evidence. Pointwise survives only if
                // every indexer is exactly A(pos), and every other use of the argument is a plain
                // variable or member reference.
                foreach (var matrixUsage in ktd.codeBlock.EnumVariableAccesses(matrixArg))
                {
                    //pointwise access occurs only if we see a shallow access (var(pos) expression) while all the other uses are shallow accesses
                    //or the dims of a meta-variable
                    if (matrixUsage.symbol.type == SymbolTypes.ArrayIndexer)
                        if (matrixUsage.children.Length == 1 && matrixUsage.children[0].IsVariableRefWithName(positionArg))
                            pointwiseAccess &= check;
                        else
                            pointwiseAccess = false;
                    else if (matrixUsage.symbol.type != SymbolTypes.Variable && matrixUsage.symbol.type != SymbolTypes.MemberReference)
                        pointwiseAccess = false;

                    // For the window test, A(pos) is accepted as is. Any other indexer must have
                    // the shape pos(k)+offset in each dimension. AnalyzePositionOffset also
                    // rewrites such a node in place into A(pos + [offsets]).
                    if (matrixUsage.symbol.type == SymbolTypes.ArrayIndexer)
                        if (matrixUsage.children.Length == 1 &&
                            matrixUsage.children[0].IsVariableRefWithName(positionArg))
                            localWindowAccess &= check;
                        else if (AnalyzePositionOffset(matrixUsage, positionArg, dims, out ExpressionTreeNode[] offsetsPerDim))
                            listofIndexerExpressions.Add(offsetsPerDim);
                        else
                            localWindowAccess = false;

                    // A write to the argument anywhere in the block rules out a local window.
                    // Pointwise classification does not look at writes.
                    if (matrixUsage.IsInAssignmentLHS())
                        localWindowAccess = false;
                }

                // A window needs at least one offset access. An argument read only as A(pos) ends
                // here without window status, and is classified as pointwise if nothing else
                // cleared that flag. A null entry, which AnalyzePositionOffset can return with
                // true for zero dimensions, also disqualifies.
                if (listofIndexerExpressions.Count == 0 || listofIndexerExpressions.Any(offset => offset == null))
                    localWindowAccess = false;

                //calculate the iteration domain
                if (localWindowAccess)
                {
                    // Bounds from all accesses are merged dimension by dimension. For example,
                    // offsets -1 and +1 in dimension 0 from two accesses give lbounds[0] = min(-1,
                    // 1) and ubounds[0] = max(-1, 1). An offset i, where i loops over 0..2,
                    // contributes [0, 2].
                    foreach (var term in listofIndexerExpressions)
                    {
                        //for each dimension
                        for (int dim = 0; dim < term.Length && dim < dims; dim++)
                        {
                            // A failed bound computation clears the flag but does not stop the
                            // loop. Lower and upper are then null, which the null checks below
                            // also treat as a failure.
                            localWindowAccess &= CalculateEffectiveBounds(bounds, term[dim], out var lower, out var upper);

                            // The first access sets the bounds, even when they are null. Later
                            // accesses are combined with symbolic min/max, and a null on only one
                            // side of the stored or new bounds disqualifies the window.
                            if (arginfo.lbounds[dim] == null && arginfo.ubounds[dim] == null)
                            {
                                arginfo.lbounds[dim] = lower;
                                arginfo.ubounds[dim] = upper;
                            }
                            else if (arginfo.lbounds[dim] != null && lower != null &&
                                     arginfo.ubounds[dim] != null && upper != null)
                            {
                                arginfo.lbounds[dim] = SymbolicMin(arginfo.lbounds[dim], lower);
                                arginfo.ubounds[dim] = SymbolicMax(arginfo.ubounds[dim], upper);
                            }
                            else
                                localWindowAccess = false;
                        }

                        //if we have 2 or 3 dimensions, check whether we could form a slice
                        if ((dims == 2 || dims == 3) && term.Length == dims + 1 &&
                             term[dims].symbol.IsOperator(OperatorTypes.OP_DOTDOT))
                        {
                            // A slice is an extra constant-sequence index after the position
                            // dimensions, from the second form in AnalyzePositionOffset. Every
                            // access must use a slice equal to the first one seen, otherwise the
                            // window is dropped.
                            var slice = term[dims];
                            localWindowAccess &= arginfo.vectorSlice == null || arginfo.vectorSlice.Equals(slice);
                            arginfo.vectorSlice = slice.DeepCopy();
                        }
                    }

                    // Folds the merged bound expressions, so that constant bounds appear as scalar
                    // constants in the zero check below and in the attribute.
                    for (int dim = 0; dim < dims; dim++)
                    {
                        if (arginfo.lbounds[dim] != null)
                            CodeBlock.PrecalculateConstants(arginfo.lbounds[dim]);
                        if (arginfo.ubounds[dim] != null)
                            CodeBlock.PrecalculateConstants(arginfo.ubounds[dim]);
                    }

                    //special case optimization for in-arguments only accessed via symbolic indices  ArgName(pos(1))
                    if (arginfo.lbounds.All(bound => bound == null || bound.IsConstantScalarWithValue(0)))
                    {
                        // If every bound is null or 0, the window is just the position itself,
                        // such as A(pos(0), pos(1)) rewritten to A(pos + [0, 0]). Window status is
                        // then withdrawn, and the argument becomes random access unless pointwise
                        // still holds.
                        if (arginfo.ubounds.All(bound => bound == null || bound.IsConstantScalarWithValue(0)))
                        {
                            localWindowAccess = false;
                        }
                    }
                }

                // Pointwise takes precedence over local window. Random access is the fallback when
                // neither flag survived.
                if (pointwiseAccess)
                    arginfo.dataAccess = KernelArgAccessTypes.Pointwise;
                else if (localWindowAccess)
                    arginfo.dataAccess = KernelArgAccessTypes.Localwindow;
                else
                    arginfo.dataAccess = KernelArgAccessTypes.Randomaccess;

                //Attach code attribute
                KernelArgCodeAttribute codeAttr;
                // A local window attribute carries the lower-bound vector, the upper-bound vector
                // and their difference as the window extent. When a slice was found, it also
                // carries a vector of two ':' entries followed by the slice. Other access types
                // only record the name, the type, the in/out kind and the access type.
                if (arginfo.dataAccess == KernelArgAccessTypes.Localwindow)
                    codeAttr = new KernelArgCodeAttribute(arginfo.name, ktd.codeBlock.Range, arginfo.typeInfo,
                                                                    ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(dims, true), arginfo.lbounds), 
                                                                    ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(dims, true), arginfo.ubounds), 
                                                                    ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(dims, true), arginfo.ubounds).Subtract(ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(dims, true), arginfo.lbounds), TypeUtils.VectorType(dims, true)),
                                                                    arginfo.vectorSlice != null ? ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(dims + 1, true), new[] { ExpressionTreeNodeUtils.MakeVariableRef(":"), ExpressionTreeNodeUtils.MakeVariableRef(":"), arginfo.vectorSlice }) : null,
                                                                    WindowingTypes.Scalar, KernelArgAccessTypes.Localwindow,
                                                                    ConvertClassificationType(arginfo.classification), 1, OperatorTypes.OP_ASSIGN);
                else
                    codeAttr = new KernelArgCodeAttribute(arginfo.name, ktd.codeBlock.Range, arginfo.typeInfo,
                                                                    ConvertClassificationType(arginfo.classification), arginfo.dataAccess);

                // Inserted at the first instruction of the current block range, using that
                // instruction's line number.
                ktd.codeBlock.InsertCodeAttribute(ktd.codeBlock.First, ktd.codeBlock.First.LineNumber, codeAttr.Create());

                // Set for every analysed argument, random access included, so part 1 reports a
                // change whenever matrixArgs is not empty.
                madechange = true;
            }

            if (madechange)
                ktd.log.Log("Successfully detected the variable access mode for variables `{0}`", string.Join("`, `", matrixArgs));

            #region Part 2: detect accumulators

            // The typeless comparer matches expressions that differ only in type info, so the same
            // target written in several places maps to one entry.
            var accumulators = new Dictionary<ExpressionTreeNode, AccumulatorInfo>(new TypelessExpressionTreeNodeEqualityComparer());    //expr |-> accumulator info object

            //Find assignments
            //  There are several cases which can be considered.
            //  First, consider node is a variable or an array indexer which is NOT dependent of the position specified by kfusion_pos (in the codeattribute)
            //  Next, consider node is an array indexer which is dependent of the position specified by kfusion_pos (in the codeattribute)

            var variableRefsNotToBeUpgraded = new HashSet<ExpressionTreeNode>(new TypelessExpressionTreeNodeEqualityComparer());
            // These values are shared by all assignments in the block. The first reduction fixes
            // the reduced dimensions and the operator, and the first prefix sum fixes its
            // dimension and operator through the ref arguments. Later candidates that differ are
            // rejected.
            var reductionDims = (int[])null;
            var currReductionOp = OperatorTypes.OP_INVALID;
            int prefixDim = -1;
            var prefixOp = OperatorTypes.OP_INVALID;

            // Only compound arithmetic assignments and plain assignments are examined. Other
            // assignment operators are never accumulator candidates.
            foreach (var node in ktd.codeBlock.EnumAssignments().Where(n =>
                n.symbol.IsOperator(OperatorTypes.OP_ADD_ASSIGN) || n.symbol.IsOperator(OperatorTypes.OP_SUB_ASSIGN) ||
                n.symbol.IsOperator(OperatorTypes.OP_MULTIPLY_ASSIGN) || n.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY_ASSIGN) ||
                n.symbol.IsOperator(OperatorTypes.OP_DIVIDE_ASSIGN) || n.symbol.IsOperator(OperatorTypes.OP_PW_DIVIDE_ASSIGN) ||
                n.symbol.IsOperator(OperatorTypes.OP_POW_ASSIGN) || n.symbol.IsOperator(OperatorTypes.OP_PW_POW_ASSIGN) ||
                n.symbol.IsOperator(OperatorTypes.OP_ASSIGN)))
            {
                var lhs = node.children[0];
                var rhs = node.children[1];
                // The type id chooses the branch in AddAccumulator. Targets that are neither
                // scalar, iscalar nor mat are not recorded there.
                var lhsType = ExpressionCompiler.GetTypeId(lhs.TypeInfo, false);

                // A plain assignment is accepted only as a prefix sum, such as x(pos) = x(pos +
                // [0, -1]) + y(pos). Otherwise the target is added to the exclusion set. For an
                // indexer or other referencer, its index sub-expressions are excluded; for
                // anything else, the target itself.
                if (node.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                {
                    //plain assignment: x(pos) = x(pos - ...) op ...

                    if (RecognizePrefixSum(node, ktd.dims, ktd, ktd.variables, positionArg, ref prefixDim, ref prefixOp))
                    {
                        //Prefix-sum or prefix-product
                        AddAccumulator(accumulators, Utils_II.ToAtomic((OperatorTypes)rhs.symbol.value), lhs, lhsType, rhs, prefixDim);
                    }
                    else if (lhs.IsReferencer())
                    {
                        //not handled accumulator forms. remove sub-expressions from the set of accumulators
                        Utils.AddRange(variableRefsNotToBeUpgraded, lhs.children);
                    }
                    else
                    {
                        //not handled accumulator forms. remove sub-expressions from the set of accumulators
                        variableRefsNotToBeUpgraded.Add(lhs);
                    }
                }
                else if (IsConstantExpr(lhs, positionArg) ||
                         (lhs.IsVariableRef() && ktd.variables.TryGetValue(lhs.GetVariableName(), out var _lv) && _lv.classification.HasFlag(LoopVariableClassification.Output)))
                {
                    // A non-null parent means the assignment sits inside a larger expression. The
                    // target is then excluded, because only an atomic add is available for
                    // embedded forms.
                    if (node.parent != null)
                    {
                        //stmt is an embedded assignment. We're limited to atomicAdd here. That means we cannot handle prefix operations here s(++i) etc.
                        //Translation of e.g. s(++i) by atomicAdd would give a wrong result.

                        //not handled accumulator forms. remove sub-expressions from the set of accumulators
                        variableRefsNotToBeUpgraded.Add(lhs);
                    }
                    else
                    {
                        //Case A: lhs is a variable and is not dependent from matrix position
                                
                        //multiplicative or dividing forms are not turned into atomic accumulators
                        if (lhs.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY_ASSIGN) ||
                            lhs.symbol.IsOperator(OperatorTypes.OP_PW_DIVIDE_ASSIGN) || lhs.symbol.IsOperator(OperatorTypes.OP_DIVIDE_ASSIGN))
                        {
                            if (lhsType != KTypeId.scalar || lhsType != KTypeId.mat)
                            {
                                variableRefsNotToBeUpgraded.Add(lhs);
                                continue;
                            }
                        }

                        // Case A accumulators use the compound operator itself, with no prefix
                        // dimension and no reduction dimensions.
                        AddAccumulator(accumulators, (OperatorTypes)node.symbol.value, lhs, lhsType, rhs, null);
                    }                        
                }
                else if (lhs.IsArrayIndexer())
                {
                    //Case B: lhs is an array-indexer which is dependent of matrix-position locations
                    //          Note: we assume that an accumulator is of form aggrOp( lhs =| lhs oper rhs ) or
                    //                that the first stmt assumes an accumulator init pattern

                    var rdims = DetermineReductionDimension(lhs, positionArg, ktd.dims, out var rdim);
                    // A reduction target indexes some dimensions with pos(k) and leaves a
                    // contiguous run of the others to constant indices. That run becomes rdim.
                    if (rdims)
                    {
                        // The first accepted reduction fixes reductionDims and the operator. For
                        // example, after A(pos(0), 1) += ... a later A(pos(1), 1) *= ... is
                        // excluded, because its dimensions and its operator both differ.
                        if ((reductionDims == null || reductionDims.SequenceEqual(rdim)) &&        //dim does not change
                            (currReductionOp == OperatorTypes.OP_INVALID || currReductionOp == (OperatorTypes)node.symbol.value))
                        {
                            reductionDims = rdim;                            
                            currReductionOp = (OperatorTypes)node.symbol.value;
                            AddAccumulator(accumulators, (OperatorTypes)node.symbol.value, lhs, lhsType, rhs, null, rdim);
                        }
                        else
                            variableRefsNotToBeUpgraded.Add(lhs);
                    }
                    else
                        variableRefsNotToBeUpgraded.Add(lhs);
                }
            }

            //remove the accumulators that cannot be upgraded, together with the other accumulators of the same variable
            Utils_II.ForEach(variableRefsNotToBeUpgraded, v =>
            {
                // Excluding a target also drops every accumulator on the same variable name. If
                // A(i) is excluded, accumulators on A(j) and on plain A are removed as well.
                accumulators.Remove(v);
                if (v.IsVariableRef(out string varName) || v.IsArrayIndexer(out varName))
                    Utils_II.RemoveWhere(accumulators, (w, _) => (w.IsArrayIndexer(out string otherName) || w.IsVariableRef(out otherName)) && otherName == varName);
            });

            // Takes a snapshot of the values with ToArray, because removing from the dictionary
            // while enumerating its live Values collection would throw.
            foreach (var accum_info in accumulators.Values.ToArray())
            {
                bool remove = false;

                // For scalar or constant-index targets, a plain assignment to the expression, or
                // any read of it on an assignment's right-hand side, means it is used as an
                // ordinary value. The accumulator is then dropped.
                if (accum_info.expr.IsVariableRef() || IsConstantExpr(accum_info.expr, positionArg))
                {
                    //examine uses of the accumulator expression
                    foreach (var v in ktd.codeBlock.EnumExpressions(accum_info.expr))
                    {
                        if (v.parent != null && v.parent.children[0] == v && v.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                            remove = true;
                        else if (v.IsInAssignmentRHS())
                            remove = true;
                    }
                }
                else
                {
                    // For position-dependent targets, every access to the variable is inspected,
                    // not only accesses to the exact expression.
                    var varName = accum_info.expr.GetVariableName();

                    foreach (var v in ktd.codeBlock.EnumVariableAccesses(varName))
                    {
                        if (v.parent != null && v.parent.children[0] == v && v.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                        {
                            remove = true;
                            continue;
                        }                        

                        // A read on a right-hand side removes the accumulator only when its
                        // prefixDim is -1. Accumulators with a null prefix dimension, as in cases
                        // A and B, or with a valid dimension are kept.
                        if (v.IsInAssignmentRHS())      //variable is written somewhere else
                        {
                            if (accum_info.prefixDim == -1 && accum_info.prefixDim != null)
                            { 
                                remove = true;
                                continue;
                            }
                        }

                        // A write to a different element of the same variable removes it. For
                        // example, accumulator A(pos) together with a write to A(pos + 1).
                        if (v.IsInAssignmentLHS() && !v.Equals(accum_info.expr))
                            remove = true;
                    }
                }

                if (remove)
                    accumulators.Remove(accum_info.expr);
            }
            
            //Remove the removed accumulators from the code-attribute
            ktd.codeBlock.FilterCodeAttributes(codeAttr =>
            {
                // An existing kernel_accumulator attribute for a surviving accumulator is deleted,
                // and its extra parameters are copied into the new info. Only the generated keys
                // name, type, prefixdim and reductiondim are left out, so the re-inserted
                // attribute keeps the other settings. Attributes for names that did not survive
                // are left untouched.
                if (codeAttr.name == "kernel_accumulator")
                    if (accumulators.TryGetValue((ExpressionTreeNode)codeAttr.@params["name"], out AccumulatorInfo info))
                    {
                        foreach (var kvp in codeAttr.@params)
                            if (kvp.Key != "name" && kvp.Key != "type" && kvp.Key != "prefixdim" && kvp.Key != "reductiondim")
                                info[kvp.Key] = kvp.Value;

                        return CodeAttributeAction.Delete;
                    }
                return CodeAttributeAction.None;
            });

            //Attach the accumulators
            foreach (var accum_info in accumulators.Values)
            {
                // One attribute is inserted per surviving accumulator, at the first instruction of
                // the block.
                ktd.codeBlock.InsertCodeAttribute(ktd.codeBlock.First, ktd.codeBlock.First.LineNumber,
                    "kernel_accumulator", accum_info.GetCodeAttrParams());

                madechange = true;
            }

            // When any reduction along dimensions was recorded, the kernel_flattening transform is
            // disabled through a kernel_transform attribute on this block.
            if (reductionDims != null)
            {
                ktd.codeBlock.InsertCodeAttribute(ktd.codeBlock.First, ktd.codeBlock.First.LineNumber,
                    "kernel_transform", new CodeAttributeParameters { { "disable", ExpressionTreeNodeUtils.MakeConstant("kernel_flattening") } });

                madechange = true;
            }

            return madechange;

            #endregion
        }

        /// <summary>
        /// Accepts x(pos) = op(..., x(pos - e_d), ...). The left side must use the full position,
        /// op must be atomizable, and exactly one direct operand on the right must index the same
        /// variable. The ref arguments carry state across calls: the first success fixes the
        /// dimension and operator, and later calls succeed only if they match. Example with 2
        /// dimensions: x(pos) = x(pos + [-1, 0]) + y(pos) gives dimension 0.
        /// </summary>
        internal static bool RecognizePrefixSum(ExpressionTreeNode node, int num_dims, IContextProvider contextProvider, Dictionary<string, LoopVariable> loopVariables, string positionArg, ref int prefixRedDimension, ref OperatorTypes prefixRedOperator)
        {
            if (node.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
            {
                var lhs = node.children[0];     //we assume that the LHS doesn't contain prefix sums itself

                var rhs = node.children[1];

                if (lhs.symbol.type == SymbolTypes.ArrayIndexer &&
                    UsesFullPosition(lhs, num_dims, positionArg, loopVariables) &&
                    rhs.symbol.type == SymbolTypes.Operator && Utils_II.IsAtomizableOperator((OperatorTypes)rhs.symbol.value) &&

                    //RHS must contain exactly one reference to the LHS variable
                    rhs.children.Count(el => el.symbol.type == SymbolTypes.ArrayIndexer && el.GetVariableName() == lhs.GetVariableName()) == 1)
                {
                    // Because exactly one operand matches the variable, at most one candidate
                    // reaches DeterminePrefixDimension, and the method returns on the first
                    // success.
                    for (int i = 0; i < rhs.children.Length; i++)
                        if (rhs.children[i].symbol.type == SymbolTypes.ArrayIndexer &&
                           rhs.children[i].GetVariableName() == lhs.GetVariableName() &&
                            DeterminePrefixDimension(lhs, rhs.children[i], positionArg, num_dims, contextProvider, loopVariables, out var dim))
                        {
                            // A match in a different dimension than one fixed earlier fails the
                            // whole recognition. No new value is stored in that case.
                            if (prefixRedDimension == -1 || prefixRedDimension == dim)
                            {
                                if (prefixRedOperator == OperatorTypes.OP_INVALID || prefixRedOperator == (OperatorTypes)node.symbol.value)
                                {
                                    prefixRedDimension = dim;
                                    prefixRedOperator = (OperatorTypes)node.symbol.value;
                                    return true;
                                }
                            }
                        }
                }
            }

            return false; //not a prefix sum
        }

        /// <summary>
        /// Examines whether the operand for a reduction/accumulation part, such as  A(:,1) does uniformly specify a matrix column or row
        /// </summary>
        private bool DetermineReductionDimension(ExpressionTreeNode lhs, string positionArg, int dims, out int[] dim)
        {
            var seqDecl = new bool[dims];

            dim = null;

            foreach (var idxExpr in lhs.children)
                if (idxExpr.IsArrayIndexer(out var varName) && varName == positionArg && 
                    idxExpr.children.Length == 1 && idxExpr.children[0].IsConstantInt(out var intValue) && intValue >= 0 && intValue < dims && !seqDecl[intValue])
                {
                    seqDecl[intValue] = true;
                }
                else if (!IsConstantExpr(idxExpr, positionArg))
                {
                    return false;
                }

            // Counts the dimensions not indexed by pos. If none or all are free, there is nothing
            // to reduce, or nothing ties the target to the position.
            var num_def = seqDecl.Count(u => !u);
            if (num_def == 0 || num_def == dims)
                return false;
            else
            {
                var start = Array.FindIndex(seqDecl, u => !u);
                var end = Array.FindLastIndex(seqDecl, u => !u);

                // A gap in the run makes end - start + 1 larger than the count. For example, free
                // dims {0, 2} give 2 - 0 + 1 = 3, which differs from 2.
                if (end - start + 1 != num_def)
                    return false;

                // The run is passed on as its length and start index. For free dims {1, 2} that is
                // Seq(2, 1, 1).
                dim = Utils_II.Seq(num_def, start, 1);

                return true;
            }
        }

        /// <summary>
        /// Recognizes two forms of the neighbour reference. The first is x(pos) against x(pos + v),
        /// where v is a constant vector with exactly one -1 and dims-1 zeros; dim is the position
        /// of the -1. With 2 dims, v = [0, -1] gives dim 1. The second compares per-dimension
        /// indices after unpacking, and exactly one of them must be pos(k) - 1.
        /// </summary>
        private static bool DeterminePrefixDimension(ExpressionTreeNode lhs, ExpressionTreeNode rhs, string positionArg, int dims, IContextProvider contextProvider, Dictionary<string, LoopVariable> loopVariables, out int dim)
        {
            dim = -1;

            // Folds constants in the caller's right-hand-side operand itself, not in a copy, so
            // the operand stays folded even when the result is false.
            CodeBlock.PrecalculateConstants(rhs);

            if (lhs.children.Length == 1 && lhs.children[0].IsVariableRef(out var varName) && varName == positionArg &&
                 //lhs expr uses full-position expression
                 rhs.children.Length == 1 && rhs.children[0].symbol.IsOperator(OperatorTypes.OP_ADD) &&  //rhs expr == pos + (index_vector .<= pos)
                 rhs.children[0].children.Length == 2 && rhs.children[0].children[0].IsVariableRef(out varName) && varName == positionArg &&
                 rhs.children[0].children[1].IsVectorExpr() && IsConstantExpr(rhs.children[0].children[1], loopVariables, positionArg))
            {
                var vectorExpr = rhs.children[0].children[1];

                var numElements = CoreUtils.Map<ExpressionTreeNode, double>(vectorExpr.children, ExpressionTreeNodeExt.GetConstantValue);

                if (numElements.Count(ind => ind == -1) != 1 || numElements.Count(ind => ind == 0) != dims - 1)
                    return false;

                dim = Array.FindIndex(numElements, ind => ind == -1);

                //check whether we have the correct dimension pair
                return dim >= 0;
            }

            //check for sub-expressions:   pos, pos-1, pos+(-1, 0).'

            if (lhs.children.Length == 1)
            {
                // Copies are unpacked so that x(pos) is compared index by index, without rewriting
                // the caller's tree.
                lhs = lhs.DeepCopy();
                UnpackIndices.Apply(lhs, contextProvider);
                lhs.UnconvertToRNF();
            }

            if (rhs.children.Length == 1)
            {
                rhs = rhs.DeepCopy();
                UnpackIndices.Apply(rhs, contextProvider);
                rhs.UnconvertToRNF();
            }

            // After unpacking, both sides must have the same number of indices to be compared one
            // by one.
            if (rhs.children.Length != lhs.children.Length)
                return false;

            for (int k = 0; k < rhs.children.Length; k++)
                if (!lhs.children[k].Equals(rhs.children[k], false))
                {
                    // Example: left side x(pos(0), pos(1)) and right side x(pos(0), pos(1) - 1).
                    // Index 0 matches and index 1 is pos(1) - 1, so dim becomes 1.
                    if (rhs.children[k].symbol.IsOperator(OperatorTypes.OP_SUB) &&
                        rhs.children[k].children[1].IsConstantScalarWithValue(1) &&
                        rhs.children[k].children[0].Equals(lhs.children[k], false) &&      //lhs == pos[#dim], rhs == pos[#dim] - 1
                        lhs.children[k].IsArrayIndexer(out varName)                && varName == positionArg &&
                        lhs.children[k].children.Length == 1 &&
                        lhs.children[k].children[0].IsConstantInt(out var intValue) && intValue >= 0 && intValue < dims)
                    {
                        // A second differing dimension is not a one-dimensional prefix operation,
                        // so the method fails.
                        if (dim >= 0)
                            return false;

                        dim = intValue;
                    }
                    else
                        return false;
                }

            return dim >= 0;
        }

        //Checks if the expression uses all existing dimensions. For example, pos == [pos(1) pos(2)] uses all dimensions
        private static bool UsesFullPosition(ExpressionTreeNode lhs, int dims, string positionArg, Dictionary<string, LoopVariable> loopVariables)
        {
            // Each index must be a distinct pos(k) with k in [0, dims) or a constant expression,
            // and every dimension must be covered. With 2 dims, [pos(1), pos(0)] passes and
            // [pos(0), 3] fails. A single index that is pos itself also passes.
            var seqDecl = new bool[dims];

            if (lhs.children.Length == 1 && lhs.children[0].IsVariableRef(out var varName) && varName == positionArg)
                return true;        //using full position expression

            foreach (var idxExpr in lhs.children)
                if (idxExpr.IsArrayIndexer(out varName) && varName == positionArg &&
                    idxExpr.children.Length == 1 && idxExpr.children[0].IsConstantInt(out var intValue) && intValue >= 0 && intValue < dims && !seqDecl[intValue])
                {
                    seqDecl[intValue] = true;
                }
                else if (!IsConstantExpr(idxExpr, loopVariables, positionArg))
                {
                    return false;
                }

            return seqDecl.All(u => u);
        }

        /// <summary>
        /// Looks up the operator's text by the operator's numeric value. Only scalar, iscalar and
        /// mat targets are recorded. The first entry for a target wins, because later calls with an
        /// equal key under the typeless comparer are ignored.
        /// </summary>
        private static void AddAccumulator(Dictionary<ExpressionTreeNode, AccumulatorInfo> accumulators, OperatorTypes opType, ExpressionTreeNode lhs, KTypeId lhsType, ExpressionTreeNode rhs, int? prefixDim, int[] reductionDims = null)
        {
            var op = ExpressionCompiler.operatorList[(byte)opType];

            switch (lhsType)
            {
                case KTypeId.scalar: case KTypeId.iscalar:
                    //scalar atomics

                    if (!accumulators.ContainsKey(lhs))
                        accumulators.Add(lhs, new AccumulatorInfo(lhs, op, prefixDim, reductionDims, rhs));

                    break;

                case KTypeId.mat: 
                    //vector/tensor/matrix atomics

                    if (!accumulators.ContainsKey(lhs))
                        accumulators.Add(lhs, new AccumulatorInfo(lhs, op, prefixDim, reductionDims, rhs));

                    break;
            }
        }

        /// <summary>
        /// Builds a max call typed with the first operand's type. No folding is done here;
        /// ProcessBlock folds the merged bounds afterwards.
        /// </summary>
        private static ExpressionTreeNode SymbolicMax(ExpressionTreeNode a, ExpressionTreeNode b)
        {
            return ExpressionTreeNodeUtils.MakeFunctionExpr("max", a.TypeInfo, a, b);
        }

        private static ExpressionTreeNode SymbolicMin(ExpressionTreeNode a, ExpressionTreeNode b)
        {
            return ExpressionTreeNodeUtils.MakeFunctionExpr("min", a.TypeInfo, a, b);
        }

        /// <summary>
        /// Only the bits of InOut survive the mask. Exactly Input maps to In and exactly Output
        /// maps to Out. Every other combination, including no bits at all, maps to InOut.
        /// </summary>
        private static KernelArgTypes ConvertClassificationType(LoopVariableClassification c)
        {
            c &= LoopVariableClassification.InOut;                        //Masks out the flags that are not needed for this method

            if (c == LoopVariableClassification.Input)
                return KernelArgTypes.In;
            else if (c == LoopVariableClassification.Output)
                return KernelArgTypes.Out;
            else if (c == LoopVariableClassification.InOut)
                return KernelArgTypes.InOut;

            return KernelArgTypes.InOut;
        }

        /// <summary>
        /// Accepts two indexer shapes. The first has exactly dims indices, each of the form pos(i)
        /// + c_i with slope 1. That node is rewritten in place to A(pos + [c_0, ...]), and the
        /// offsets are returned. Example: A(pos(0)+1, pos(1)-2) gives [1, -2]. The second has one
        /// more index that is a constant sequence. The offsets plus a copy of that sequence are
        /// returned, and the node is not changed.
        /// </summary>
        private bool AnalyzePositionOffset(ExpressionTreeNode node, string positionArg, int dims, out ExpressionTreeNode[] offsetsPerDim)
        {
            //Try to determine offsetsPerDim

            offsetsPerDim = null;

            if (node.IsArrayIndexer() && node.children.Length == dims)
            {
                //there are no constant sequences in the array indexer: A(pos(1) + 1, pos(2) + 1)   

                int numDims = node.children.Length;
                var offsetsExpr = new ExpressionTreeNode[numDims];

                //we assume the children are index expressions
                for (int i = 0; i < numDims; i++)
                {
                    // The index is treated as a polynomial in pos(i). Only a constant leading
                    // coefficient of 1 is accepted, so pos(0)*2 or a different position component
                    // fails.
                    var poly = SymMath.GetPolynomialCoefficients(node.children[i], new[] { ExpressionTreeNodeUtils.MakeArrayIndExpr(positionArg, QTypeInfo.Int, ExpressionTreeNodeUtils.MakeConstant(i)) });
                    if (poly != null && poly.coeff[0].IsConstantScalarWithValue(1))      //only supports polynomials of degree <= 1 with slope 1 e.g.   pos(k)+c
                    {
                        offsetsExpr[i] = AutoConvertToInteger(poly.offset);

                        // A non-scalar offset, such as a vector-valued expression, cannot be a
                        // per-dimension shift.
                        if (!Utils_II.IsScalar(offsetsExpr[i].TypeInfo))
                            return false;
                    }
                    else
                        return false;
                }

                var indexingVector = ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(numDims, true), offsetsExpr);
                // The postfix sequence pushes pos, pushes the offset vector, adds them, and
                // indexes the variable with that one sum. The result is A(pos + v).
                var positionIndexExpr = new PostFixExpressionBuilder();

                //pos == pos + indexingVector'    post fix expression
                positionIndexExpr.variableRef(positionArg, TypeUtils.VectorType(dims, true));
                positionIndexExpr.val(indexingVector);
                positionIndexExpr.op(OperatorTypes.OP_ADD, TypeUtils.VectorType(dims, true));
                positionIndexExpr.arrayIndexer(node.GetVariableName(), 1, node.TypeInfo);

                // The node is overwritten in place, so later passes see the single-index form
                // A(pos + v) in place of the per-dimension form.
                node.CopyFrom((ExpressionTreeNode)positionIndexExpr);       //change representation of the array indexer expression

                // With one dimension, the caller gets the whole offset vector as its only entry,
                // not the bare offset.
                if (dims == 1)
                    offsetsPerDim = new[] { indexingVector };
                else if (dims > 1)
                    offsetsPerDim = indexingVector.children;
                return true;
            }
            else if (node.IsArrayIndexer() && node.children.Length == dims + 1 && node.children[dims].IsConstantSequence())
            {
                int numDims = node.children.Length;
                var offsetsExpr = new ExpressionTreeNode[numDims];

                //we assume the children are index expressions
                for (int i = 0; i < dims; i++)
                {
                    var poly = SymMath.GetPolynomialCoefficients(node.children[i], new[] { ExpressionTreeNodeUtils.MakeArrayIndExpr(positionArg, QTypeInfo.Int, ExpressionTreeNodeUtils.MakeConstant(i)) });
                    if (poly != null && poly.coeff[0].IsConstantScalarWithValue(1))      //only supports polynomials of degree <= 1 with slope 1 e.g.   pos(k)+c
                    {
                        offsetsExpr[i] = AutoConvertToInteger(poly.offset);

                        if (!Utils_II.IsScalar(offsetsExpr[i].TypeInfo))
                            return false;
                    }
                    else
                        return false;
                }

                // The sequence is copied so the returned offsets do not share nodes with the tree.
                offsetsExpr[dims] = node.children[dims].DeepCopy();

                var indexingVector = ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(numDims, true), offsetsExpr);

                if (dims == 1)
                    offsetsPerDim = new[] { indexingVector };
                else if (dims > 1)
                    offsetsPerDim = indexingVector.children;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Non-constant or fractional offsets are returned unchanged, as the same node.
        /// </summary>
        private ExpressionTreeNode AutoConvertToInteger(ExpressionTreeNode node)
        {
            //1.) Constant load conversion
            //load conversion for constant scalar-typed expressions  eg. 15.0 -> 15, 18.0 -> 18 ...    this is to stay compatible with  "just-in-time" compiled functions which use double type
            if (node.IsConstantScalar(out double scalarValue) && Utils_II.IsInteger(scalarValue))
            {
                return ExpressionTreeNodeUtils.MakeConstant((int)scalarValue);
            }
            return node;
        }

        private static bool IsVarSizedMatrixType(QTypeInfo typeInfo)
        {
            // Matrix types with a typeLength are fixed-size and are not analysed.
            return Utils_II.IsMatrixTypeButNoCell(typeInfo) && typeInfo.typeLength == null;
        }

        #region Calculate bounds of symbolically defined for loops

        /// <summary>
        /// With all bounds constant, the result is a numeric constant: lower {1, 0} gives 0 and
        /// upper {4, 10} gives 10. Otherwise the bounds are chained left to right, for example
        /// min(min(a, b), c). The chain reuses the list's nodes as children, which is why the
        /// caller passes a copy.
        /// </summary>
        private static void CalculateEffectiveBounds(Bounds bounds, out ExpressionTreeNode lower, out ExpressionTreeNode upper)
        {
            if (bounds.lower.All(ExpressionTreeNodeExt.IsConstantScalar))
            {
                var a = bounds.lower.Min(ExpressionTreeNodeExt.GetConstantValue);
                lower = ExpressionTreeNodeUtils.MakeConstant(a, isInteger: true);
            }
            else
            {
                lower = bounds.lower[0];
                for (int i = 1; i < bounds.lower.Count; i++)
                    lower = ExpressionTreeNodeUtils.MakeFunctionExpr("min",
                       QTypeInfo.Int, lower, bounds.lower[i]);
            }

            if (bounds.upper.All(ExpressionTreeNodeExt.IsConstantScalar))
            {
                var a = bounds.upper.Max(ExpressionTreeNodeExt.GetConstantValue);
                upper = ExpressionTreeNodeUtils.MakeConstant(a, isInteger: true);
            }
            else
            {
                upper = bounds.upper[0];
                for (int i = 1; i < bounds.upper.Count; i++)
                    upper = ExpressionTreeNodeUtils.MakeFunctionExpr("max",
                       QTypeInfo.Int, upper, bounds.upper[i]);
            }
        }

        /// <summary>
        /// Computes a lower and an upper bound for an index term by recursion. Variables take their
        /// loop or constant bounds, or themselves when none are known. Constant scalars and
        /// indexers with constant indices stay fixed, and sums, differences and negations are
        /// combined per bound. Any other form, such as a product, returns false, and the caller
        /// then drops the local window.
        /// </summary>
        private bool CalculateEffectiveBounds(Dictionary<string, Bounds> dict, ExpressionTreeNode term, out ExpressionTreeNode lower, out ExpressionTreeNode upper)
        {
            lower = upper = null;

            if (term.symbol.type == SymbolTypes.Variable)
            {
                var v = (string)term.symbol.value;
                if (dict.TryGetValue(v, out Bounds bounds))
                {
                    // Works on a copy, so the loop bound nodes are not built into the attribute
                    // expression or changed by the folding.
                    CalculateEffectiveBounds(bounds.Copy(), out lower, out upper);
                }
                else
                {
                    lower = term.DeepCopy();
                    upper = term.DeepCopy();
                }
                // A variable with no recorded bounds, such as a kernel input, still succeeds, with
                // itself as both bounds.
                return true;
            }
            else if (term.symbol.type == SymbolTypes.ArrayIndexer && term.children.All(ExpressionTreeNodeExt.IsConstantScalar))
            {
                lower = term.DeepCopy();
                upper = term.DeepCopy();
                return true;
            }

            if (term.IsConstantScalar())
            {
                lower = term.DeepCopy();
                upper = term.DeepCopy();
            }
            else if (term.symbol.IsOperator(OperatorTypes.OP_ADD))
            {
                // Example: i + 1 with i in [0, 2] gives lower 0 + 1 and upper 2 + 1, which fold to
                // 1 and 3.
                if (!CalculateEffectiveBounds(dict, term.children[0], out lower, out upper))
                    return false;

                for (int k = 1; k < term.children.Length; k++)
                {
                    if (!CalculateEffectiveBounds(dict, term.children[k], out var lk, out var uk))
                        return false;

                    lower.Add(lk, QTypeInfo.Int);
                    upper.Add(uk, QTypeInfo.Int);
                }

                CodeBlock.PrecalculateConstants(lower);
                CodeBlock.PrecalculateConstants(upper);
            }
            else if (term.symbol.IsOperator(OperatorTypes.OP_SUB))
            {
                // Mirrors the addition branch: each child's lower bound is subtracted from the
                // running lower bound, and its upper bound from the running upper bound.
                if (!CalculateEffectiveBounds(dict, term.children[0], out lower, out upper))
                    return false;

                for (int k = 1; k < term.children.Length; k++)
                {
                    if (!CalculateEffectiveBounds(dict, term.children[k], out var lk, out var uk))
                        return false;

                    lower.Subtract(lk, QTypeInfo.Int);
                    upper.Subtract(uk, QTypeInfo.Int);
                }

                CodeBlock.PrecalculateConstants(lower);
                CodeBlock.PrecalculateConstants(upper);
            }
            else if (term.symbol.IsOperator(OperatorTypes.OP_NEGATE))
            {
                // Example: -i with i in [0, 2] first gives [-0, -2]. After the swap it is [-2, 0].
                if (!CalculateEffectiveBounds(dict, term.children[0], out lower, out upper))
                    return false;

                //-a + -b + ...
                lower = ExpressionTreeNodeUtils.Minus(lower, lower.TypeInfo);
                upper = ExpressionTreeNodeUtils.Minus(upper, upper.TypeInfo);

                //negation exchanges the lower and the upper bound
                CoreUtils.Swap(ref lower, ref upper);

                CodeBlock.PrecalculateConstants(lower);
                CodeBlock.PrecalculateConstants(upper);
            }
            else
                return false;
            return true;
        }

        #endregion

        /// <summary>
        /// Scalars and strings are constant, and operators are constant when all operands are.
        /// Function calls and other symbol types are not. A named indexer needs constant indices
        /// and a variable with all InOut bits. A plain variable or member reference needs the Input
        /// bits and no New bit. The position argument, special kernel arguments and variables
        /// missing from the table are never constant.
        /// </summary>
        internal static bool IsConstantExpr(ExpressionTreeNode expr, Dictionary<string, LoopVariable> loopVariables, string positionArg)
        {
            bool isConstant = true;

            switch (expr.symbol.type)
            {
                case SymbolTypes.Scalar:
                case SymbolTypes.String:
                    return true;

                case SymbolTypes.Operator:
                    return expr.children.All(c => IsConstantExpr(c, loopVariables, positionArg));

                case SymbolTypes.ArrayIndexer:
                    isConstant &= expr.children.All(c => IsConstantExpr(c, loopVariables, positionArg));
                    // An indexer without a variable name depends only on its indices.
                    if (string.IsNullOrEmpty((string)expr.symbol.value))
                        return isConstant;
                    break;

                case SymbolTypes.Variable:
                case SymbolTypes.MemberReference:
                    break;

                default:
                    return false;
            }

            //the referenced variable must be a constant input of the kernel
            var varName = expr.GetVariableName();
            if (KernelFunctionDefs.IsSpecialArg(varName) || varName == positionArg)
                return false;

            LoopVariable loopVar;
            if (!loopVariables.TryGetValue(varName, out loopVar))
                return false;

            if (expr.symbol.type == SymbolTypes.ArrayIndexer)
                isConstant &= (loopVar.classification & LoopVariableClassification.InOut) == LoopVariableClassification.InOut;
            else
            {
                isConstant &= (loopVar.classification & LoopVariableClassification.Input) == LoopVariableClassification.Input;
                isConstant &= (loopVar.classification & LoopVariableClassification.New) == 0;
            }

            return isConstant;
        }

        /// <summary>
        /// Reads the variable table through the ktd field, so this overload is only valid while
        /// Transform is running.
        /// </summary>
        private bool IsConstantExpr(ExpressionTreeNode expr, string positionArg)
        {
            return IsConstantExpr(expr, ktd.variables, positionArg);
        }

        /// <summary>
        /// Pushes the kernel body range so the filter sees the whole body's attributes, and pops it
        /// in finally even if the filter throws. Names that are not plain variable references are
        /// not added to argsToSkip.
        /// </summary>
        private void ReadTransformParameters(KernelTransformData ktd, HashSet<string> argsToSkip)
        {
            try
            {
                ktd.codeBlock.PushRange(ktd.kernelBody);

                //arguments that already have a local window access are skipped
                ktd.codeBlock.FilterCodeAttributes(attr =>
                {
                    if (attr.name == "kernel_arg" && attr.@params["access"] == "localwindow")
                    {
                        var nameExpr = (ExpressionTreeNode)attr.@params["name"];
                        if (nameExpr.IsVariableRef(out string argName))
                            argsToSkip.Add(argName);
                    }

                    return CodeAttributeAction.None;
                });
            }
            finally
            {
                ktd.codeBlock.PopRange();
            }
        }

        /// <summary>
        /// Per-argument analysis state for one block. lbounds and ubounds have one slot per
        /// position dimension, and null means no bound has been recorded yet. vectorSlice is the
        /// slice shared by all offset accesses.
        /// </summary>
        private sealed class InArgInfo
        {
            public string name;
            public QTypeInfo typeInfo;
            public KernelArgAccessTypes dataAccess;
            public LoopVariableClassification classification;
            public ExpressionTreeNode[] lbounds, ubounds;
            public ExpressionTreeNode vectorSlice;
        }

        /// <summary>
        /// Candidate lower and upper bound expressions from every loop over one iterator. The
        /// effective bound is the minimum of the lowers and the maximum of the uppers.
        /// </summary>
        private sealed class Bounds
        {
            public Bounds(ExpressionTreeNode lower, ExpressionTreeNode upper)
            {
                this.lower = new List<ExpressionTreeNode> { lower };
                this.upper = new List<ExpressionTreeNode> { upper };
            }

            public Bounds(List<ExpressionTreeNode> lower, List<ExpressionTreeNode> upper)
            {
                this.lower = lower;
                this.upper = upper;
            }

            public Bounds Copy()
            {
                // A deep copy, so that building min/max expressions from it does not move or
                // change the stored nodes.
                return new Bounds(lower.Select(m => m.DeepCopy()).ToList(), upper.Select(m => m.DeepCopy()).ToList());
            }

            public readonly List<ExpressionTreeNode> upper, lower;
        }

        private sealed class AccumulatorInfo
        {
            /// <summary>
            /// rhs is deep-copied, so later in-place rewrites of the assignment, such as those made
            /// by AnalyzePositionOffset, do not change the stored value.
            /// </summary>
            public AccumulatorInfo(ExpressionTreeNode expr, string op, int? prefixDim, int[] reductionDims, ExpressionTreeNode rhs)
            {
                this.expr = expr;
                this.@operator = op;
                this.prefixDim = prefixDim;
                this.reductionDims = reductionDims;
                this.rhs = rhs?.DeepCopy();
            }

            /// <summary>
            /// Puts name and type first, then any carried-over properties, which may overwrite
            /// earlier keys. It then adds the rhs and the optional position-indexed dimension
            /// information. Example: prefixDim 1 becomes the expression pos(1), and reductionDims
            /// [1, 2] becomes a pos index built with constantSlice(1, 2).
            /// </summary>
            public CodeAttributeParameters GetCodeAttrParams()
            {
                var codeAttrParams = new CodeAttributeParameters
                {
                    { "name", expr },
                    { "type", @operator }
                };

                if (properties != null)
                    foreach (var kvp in properties)
                        codeAttrParams[kvp.Key] = kvp.Value;

                if (rhs != null)
                    codeAttrParams.Add("rhs", rhs);

                if (prefixDim.HasValue)
                {
                    var posIdx = new PostFixExpressionBuilder();
                    posIdx.constant(prefixDim.Value);
                    posIdx.arrayIndexer("pos", 1, QTypeInfo.Int);
                    codeAttrParams.Add("prefixdim", (ExpressionTreeNode)posIdx);
                }

                if (reductionDims != null)
                {
                    var posIdx = new PostFixExpressionBuilder();
                    posIdx.constantSlice(reductionDims[0], reductionDims.Length);
                    posIdx.arrayIndexer("pos", 1, QTypeInfo.Int);
                    codeAttrParams.Add("reductiondim", (ExpressionTreeNode)posIdx);
                }

                return codeAttrParams;
            }

            /// <summary>
            /// By default a string constant expression
            /// </summary>
            public ExpressionTreeNode this[string key]
            {
                get
                {
                    // Returns null only when no property was ever set. When some properties exist,
                    // a missing key throws KeyNotFoundException.
                    return properties != null ? properties[key] : null;
                }
                set
                {
                    // The dictionary is created on the first write, so accumulators without
                    // carried-over settings allocate none.
                    if (properties == null)
                        properties = new Dictionary<string, ExpressionTreeNode>();

                    properties[key] = value;
                }
            }

            public readonly ExpressionTreeNode expr;
            public readonly string @operator;
            public readonly int? prefixDim;
            public readonly int[] reductionDims;
            public readonly ExpressionTreeNode rhs;
            /// <summary>
            /// Filled only from parameters of an older kernel_accumulator attribute, and written
            /// back into the new attribute by GetCodeAttrParams.
            /// </summary>
            public Dictionary<string, ExpressionTreeNode> properties;
        }
    }
}
