/*
 * Decides, for each matrix or vector used in a kernel, whether its indexing can be proven in
 * bounds, then rewrites the kernel's argument types to match. Step 1 applies only to kernels with
 * a single parallel do. It marks input arguments sized like the parallel do's range as safe, and
 * asserts the `pos` range as facts in a kernel-level truth value system. Step 2 classifies every
 * remaining local matrix by testing each of its array indexers with `IsSafeArrayIndexer`. The
 * per-instruction truth value system is tried first, and the step-1 system is the fallback. Step 3
 * gives the safe arguments the `checked` modifier, adds `nocopy` when the first write is an
 * unconditional plain assignment, and reports whether any modifier changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.KernelTransforms.CodeAttributes;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.TypeSystem;
namespace Quasar.Compiler.KernelTransforms
{
    /// <summary>
    /// Registered as a transform that is hidden from the user, and ordered after
    /// `KernelDataAccessScout` through `DependsOn`.
    /// </summary>
    [KernelTransform("Boundary handling pass", userVisible = false)]
    [System.ComponentModel.Description("The boundary handling transform checks vector/matrix indexing operations at\n" +
                                       "           compile-time and improves the performance by converting to 'unchecked\n" +
                                       "           modifiers whenever possible. The transform may also introduce extra\n" +
                                       "           boundary checks")]
    [DependsOn(typeof(KernelDataAccessScout))]
    public class BoundaryHandlingTransform : KernelTransformBase
    {
        private const bool PromoteUncheckedToChecked = false;

        public override bool Transform(KernelTransformData ktd)
        {

            bool suppressInfo;
            // `args` holds per-argument access types read from the `boundary_handling` parameters;
            // the two lambdas below test against it.
            var args = ReadTransformParameters(ktd, "boundary_handling", out suppressInfo);

            bool changed = false;

            // enumerate safe, unsafe, unsure variables
            HashSet<string> safeVariables = new HashSet<string>();
            // Maps a variable name to the first access found out of bounds, or to a placeholder
            // result for variables flagged in step 1; step 2 never adds a key already present in
            // either collection.
            Dictionary<string, CodeBlock.EnumByInstructionResult?> unsureVariables = new Dictionary<string, CodeBlock.EnumByInstructionResult?>();

            TruthValueSystem tvs = null;

            // ==== step 1: check access to inputs/outputs
            if (ktd.parallelDos.Length == 1)
            {
                /* If there is only one parallel do, any input/output variables sized matching the parallel do expression
                 * are guaranteed to 'safe' as long as input/output access via threadIdx is limited */

                tvs = new TruthValueSystem(new DefaultValidityChecker(), null, null);
                var firstDo = ktd.GetParallelDoExpr(0);

                // True when no entry in `args` names this argument, or every entry that names it
                // is `Pointwise`; `argFunc2` is the same test for `Localwindow`.
                Func<Quasar.Computations.ArgumentDecl, bool> argFunc = (arg =>
                    args.All(c => c.name != arg.name || c.accessType == KernelArgAccessTypes.Pointwise));

                Func<Quasar.Computations.ArgumentDecl, bool> argFunc2 = (arg =>
                    args.All(c => c.name != arg.name || c.accessType == KernelArgAccessTypes.Localwindow));

                ExpressionTreeNode sizeExpr = null;
                // For `parallel_do(size(y), ...)` or `parallel_do(numel(y), ...)`, `sizeExpr`
                // becomes `y`; any other range leaves it null and skips the argument matching.
                if (firstDo.children[0].IsFunction("size", 1) ||
                    firstDo.children[0].IsFunction("numel", 1))
                {
                    sizeExpr = firstDo.children[0].children[0];
                }

                // is the size expression (for example `y` in `size(y, 3)`) specified as an input/output variable?
                string argName = null;
                if (sizeExpr != null)
                {
                    // Looks for `y` among the children between the first and the last, compared
                    // without types. The position found selects the same position among the
                    // non-special input arguments of the kernel function.
                    int index = firstDo.children.Subarray(1, firstDo.children.Length - 2).IndexOf(sizeExpr, default(TypelessExpressionTreeNodeEqualityComparer));

                    if (index >= 0)
                    {
                        var inArg = ktd.function.descriptor.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ElementAt(index);
                        argName = inArg.name;

                        // Pointwise (or unlisted) access makes the argument safe. A `Localwindow`
                        // argument that already carries `checked` or `unchecked` is only recorded
                        // as unsure, with no instruction attached.
                        if (argFunc(inArg))
                        {
                            safeVariables.Add(inArg.name);
                        }
                        else if (inArg.type.access_modifier.HasFlag(AccessModifiers.@checked) || inArg.type.access_modifier.HasFlag(AccessModifiers.@unchecked))
                        {
                            if (argFunc2(inArg))
                                unsureVariables[inArg.name] = new CodeBlock.EnumByInstructionResult(null, ktd.function);
                        }
                    }
                }

                // Uses the truth value system of the first statement of the function body to find
                // other arguments whose size is provably equal to the matched one.
                var TVS = ktd.function.Body.First.TVS;

                if (TVS != null && argName != null)
                {
                    foreach (var inArg in ktd.function.descriptor.inArgs)
                    {
                        if (TVS.IsSizeEqual(inArg.name, argName) == Validity.Valid && Utils_II.IsMatrixType(inArg.type))
                        {
                            // we are now guaranteed that `inArg` has the same size as the input or output matrix that has the same size as `size(firstDo.children[0].children[0])`

                            if (argFunc(inArg))
                            {
                                safeVariables.Add(inArg.name);
                            }
                            else if (inArg.type.access_modifier.HasFlag(AccessModifiers.@checked) || inArg.type.access_modifier.HasFlag(AccessModifiers.@unchecked))
                            {
                                if (argFunc2(inArg))
                                    unsureVariables[inArg.name] = new CodeBlock.EnumByInstructionResult(null, ktd.function);
                            }
                        }
                    }
                }

                // also consider array sizes of the parallel do
                int[] parallelDoWorkSize = new int[ktd.dims];
                // Fills `parallelDoWorkSize` with the constant extents of the parallel do; only
                // entries above zero are used below.
                StaticBlockSizeOptimizionTransform.ReadConstDims(ktd.dataDimensions[0], parallelDoWorkSize);

                // Builds a reference to the thread position: plain `pos` for one dimension,
                // `pos[index]` otherwise.
                Action<PostFixExpressionBuilder, int> arrayIndexerBuilder = (condition, index) =>
                {
                    if (ktd.dims == 1)
                    {
                        condition.variableRef("pos");
                    }
                    else
                    {
                        condition.constant(index);
                        condition.arrayIndexer("pos", 1);
                    }
                };

                for (int dim = 0; dim < parallelDoWorkSize.Length; dim++)
                {
                    if (parallelDoWorkSize[dim] > 0)
                    {
                        // Postfix form of `pos[dim] <= N-1 && pos[dim] >= 0`; with a constant
                        // extent of 64 this asserts 0 <= pos[dim] <= 63.
                        PostFixExpressionBuilder condition = new PostFixExpressionBuilder();
                        arrayIndexerBuilder(condition, dim);
                        condition.constant(parallelDoWorkSize[dim] - 1);
                        condition.op(OperatorTypes.OP_LESSOREQ);
                        arrayIndexerBuilder(condition, dim);
                        condition.constant(0);
                        condition.op(OperatorTypes.OP_GREATEROREQ);
                        condition.and();

                        // The fact is asserted at the first basic block of the kernel body, so
                        // `tvs` can later serve as the fallback in `IsSafeArrayIndexer`.
                        tvs.AssertTrue(ktd.kernelBody.First.BasicBlock, condition, null, true, true);
                    }
                }

            }

            // ==== step 2: check bases of the expressions which used as LHS of indexing/slicing operations

            foreach (var arg in ktd.EnumLocalVariables().Where(arg => !safeVariables.Contains(arg.name) && !unsureVariables.ContainsKey(arg.name)))
            {

                QTypeInfo arrayType = arg.typeInfo;

                // Kernel references and non-matrix types are not checked.
                if (arrayType.typeSpec != QValue.Types.QVT_KREF && Utils_II.IsMatrixType(arrayType))
                {
                    try
                    {
                        // The code range is pushed so that accesses are enumerated over the kernel
                        // body only; the `finally` pops it even when analysis throws.
                        ktd.codeBlock.PushRange(ktd.kernelBody);

                        bool allSafe = true;
                        bool isUnchecked = true;
                        CodeBlock.EnumByInstructionResult? boundsCheckFaultingExpr = null;

                        // Only array-indexing reads and writes count, and indexers inside code
                        // attributes are ignored.
                        foreach (var access in ktd.codeBlock.EnumVariableAccessesByInstruction(arg.name).Where(access => access.Expr.symbol.type == SymbolTypes.ArrayIndexer && !access.Ins.IsCodeAttribute()))
                        {
                            var scores = IsSafeArrayIndexer(access.Expr, arrayType, access.Ins.TVS, tvs);

                            // A single Unsure or OutOfBounds access makes the variable not safe. A
                            // variable with no qualifying accesses stays safe.
                            allSafe &= scores == ArrayIndexerClassification.Safe;

                            if (scores == ArrayIndexerClassification.OutOfBounds)
                            {
                                // A proven out-of-bounds index is only reported when the access
                                // flags are exactly `checked` or `unchecked`; the first such
                                // access is kept for the message.
                                if ((arrayType.access_modifier & AccessModifiers.access_flags) == AccessModifiers.@unchecked || (arrayType.access_modifier & AccessModifiers.access_flags) == AccessModifiers.@checked)
                                {
                                    isUnchecked = false;
                                    boundsCheckFaultingExpr = boundsCheckFaultingExpr ?? access;
                                }
                            }

                            // emit performance warning for local variables and constant vectors
                            if (arg.classification.HasFlag(LoopVariableClassification.New) ||
                                (arg.classification.HasFlag(LoopVariableClassification.GlobalConst) && arg.typeInfo.IsConst))
                            {
                                // The hint fires for fixed-size local or constant vectors indexed
                                // by anything other than constant scalars.
                                if (arg.typeInfo.typeLength.HasValue || arg.typeInfo.fixedMatrixSize != null)
                                {
                                    if (!access.Expr.children.All(ExpressionTreeNodeExt.IsConstantScalar))
                                    {
                                        ktd.compiler.ShowPerformanceHint(access.Ins.LineNumber, access.Expr.symbol, PerformanceHints.DynamicIndexing, "Dynamic vector indexing `{0}` may have degraded performance due to GPU local memory being used. Check if this can be avoided (e.g., by loop unrolling)", access.Expr.ToString());
                                    }
                                }
                            }
                        }

                        if (allSafe)
                        {
                            safeVariables.Add(arg.name);
                        }
                        else if (!isUnchecked)
                        {
                            unsureVariables.Add(arg.name, boundsCheckFaultingExpr);
                        }
                    }
                    finally
                    {
                        ktd.codeBlock.PopRange();
                    }
                }

            }

            if (unsureVariables.Count > 0)
            {
                foreach (var entry in unsureVariables)
                {
                    // One information message per variable, at the line of its first faulting
                    // access.
                    ktd.compiler.ShowInformation(entry.Value.Value.Ins.LineNumber, true, CompilerMessage.Types.Information, 1, String.Format("Index out of bounds detected for `{0}` in expression `{1}`", entry.Key, entry.Value.Value.Ins.Expr.ToString()));
                }
            }

            // ==== step 3: modify kernel arguments to use checked/unchecked whenver necessary
            ktd.codeBlock.PushRange(ktd.kernelBody);

            // Control flow analysis runs first because `CheckForUnconditionalAssignment` reads
            // each instruction's `ControlStructure`.
            ControlFlowAnalyzer.Analyze(ktd.codeBlock);

            // The lambda maps each input argument to its replacement; arguments not proven safe
            // are returned unchanged except for the `nocopy` drop.
            ktd.ModifyKernelFunctionArgs(null, inArg =>
            {

                // nocopy is dropped once the matrix size can be inferred. The change is made
                // on a clone of the argument.
                if (inArg.type.access_modifier.HasFlag(AccessModifiers.nocopy) && inArg.type.InferMatrixSize() != null)
                {
                    // Cloned so that the original declaration keeps `nocopy`.
                    inArg = (Quasar.Computations.ArgumentDecl)inArg.Clone();
                    inArg.type = inArg.type.RemoveAccessModifier(AccessModifiers.nocopy);
                }

                if (safeVariables.Contains(inArg.name))
                {
                    // An argument already carrying both `checked` and `nocopy` is returned as is
                    // and does not set `changed`.
                    if (inArg.type.access_modifier.HasFlag(AccessModifiers.@checked) && inArg.type.access_modifier.HasFlag(AccessModifiers.nocopy))
                    {
                        // already safe
                        return inArg;
                    }

                    var outArg = (Quasar.Computations.ArgumentDecl)inArg.Clone();
                    // The type is copied as well as the argument, so changing `access_modifier`
                    // leaves the source type untouched.
                    outArg.type = outArg.type.Copy();
                    var modifiers = outArg.type.access_modifier;
                    // Clears every access flag and then sets `checked` alone; for example,
                    // `unchecked` becomes `checked`.
                    modifiers = Utils_II.SetFlag<AccessModifiers>(Utils_II.SetFlag<AccessModifiers>(modifiers, AccessModifiers.access_flags, false), AccessModifiers.@checked, true);

                    // it's safe to set nocopy if there exists an unconditional assignment e.g., a(pos) = ... (this is really a conservative guess)
                    if (!modifiers.HasFlag(AccessModifiers.@const) && CheckForUnconditionalAssignment(ktd.codeBlock, inArg.name) && !ReadBeforeWrite(ktd.codeBlock, inArg.name))
                    {
                        modifiers = Utils_II.SetFlag<AccessModifiers>(modifiers, AccessModifiers.nocopy, true);
                    }

                    // `HasFlag` with the combined mask is true only when both `nocopy` and `const`
                    // are set.
                    if (modifiers.HasFlag(AccessModifiers.nocopy | AccessModifiers.@const))
                    {
                        // argument `inArg`. has modifiers `'nocopy` and `'const`, which is illegal!
                        ktd.compiler.ShowInformation(ktd.function.LineNumber, true, CompilerMessage.Types.Information, 2, String.Format("Argument `{0}` has modifiers `'nocopy` and `'const`, which is illegal!", outArg.name));
                    }

                    // Compares the modifiers before and after, so rewriting an argument to the
                    // flags it already had reports no change.
                    changed |= !(outArg.type.access_modifier == modifiers);
                    outArg.type.access_modifier = modifiers;

                    return outArg;
                }

                return inArg;

            }, new Quasar.Computations.ArgumentDecl[0]);

            ktd.codeBlock.PopRange();

            return changed;

        }

        /// <summary>
        /// Returns Safe when an index is proven in bounds, and OutOfBounds only for constant
        /// indices into arrays of known size. Every other case returns Unsure.
        /// </summary>
        private static ArrayIndexerClassification IsSafeArrayIndexer(ExpressionTreeNode indexerExpr, QTypeInfo arrayType, TruthValueSystem TVS, TruthValueSystem kernelTVS)
        {

            if (indexerExpr.symbol.type != SymbolTypes.ArrayIndexer)
            {
                return ArrayIndexerClassification.Unsure;
            }

            int indexerValue, totalElements;
            // Constant index into a 1-D array of known length: with numel 10, index 9 is Safe and
            // index 10 or -1 is OutOfBounds.
            if (arrayType.max_dims == 1 && arrayType.TryInferNumel(out totalElements) && indexerExpr.children.Length == 1 && indexerExpr.children[0].IsConstantInt(out indexerValue))
            {
                if (0 <= indexerValue && indexerValue < totalElements)
                {
                    return ArrayIndexerClassification.Safe;
                }
                else
                {
                    return ArrayIndexerClassification.OutOfBounds;
                }
            }

            // as well as the matrix dimensionality
            var listOfMatrixDims = arrayType.InferMatrixSize();
            int totalRows;
            var numElements = listOfMatrixDims;             
            // All-constant indices with one index per known dimension. `isOOB` stays true only if
            // every index lies in range: for sizes [4,5], (3,4) is Safe and (3,5) is OutOfBounds.
            if (listOfMatrixDims != null && indexerExpr.children.Length == numElements.Length && indexerExpr.children.All(ExpressionTreeNodeExt.IsConstantScalar))
            {
                var dims = indexerExpr.children.Map(ExpressionTreeNodeExt.GetConstantIntValue);

                bool isOOB = true;
                for (int c = 0; c < dims.Length; c++)
                {
                    isOOB &= 0 <= dims[c] && dims[c] < numElements[c];
                }

                if (isOOB)
                {
                    return ArrayIndexerClassification.Safe;
                }
                else
                {
                    return ArrayIndexerClassification.OutOfBounds;
                }
            }

            // Without facts for the instruction, nothing beyond constants can be proven.
            if (TVS == null)
            {
                return ArrayIndexerClassification.Unsure;
            }

            bool scalarIndexer = indexerExpr.children.Length == 1;
            PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
            // A single vector index into a multi-dimensional array: for each dimension it builds
            // `idx[dim] >= 0 && idx[dim] <= size(a, dim)-1`. From the second dimension on, an
            // extra `and` joins the result onto the previous ones.
            if (arrayType.max_dims > 1 && indexerExpr.children.Length == 1)
            {

                for (int dim = 0; dim < arrayType.max_dims; dim++)
                {
                    builder.val(indexerExpr.children[0]);
                    builder.constant(dim );
                    builder.arrayIndexer(1);
                    builder.constant(0);
                    builder.op(OperatorTypes.OP_GREATEROREQ);
                    builder.val(indexerExpr.children[0]);
                    builder.constant(dim);
                    builder.arrayIndexer(1);
                    builder.variableRef(indexerExpr.GetVariableName());
                    builder.constant(dim);
                    builder.function("size", 2);
                    builder.constant(1);
                    builder.subtract();
                    builder.op(OperatorTypes.OP_LESSOREQ);
                    builder.and();
                    if (dim > 0)
                    {
                        builder.and();
                    }
                }
            }
            else
            {
                // One index per child: each must satisfy `child >= 0` and `child <= bound`. The
                // bound is numel-1 for a single index, the inferred row count minus one, or
                // `size(a, c)-1` when the size is unknown.
                for (int c = 0; c < indexerExpr.children.Length; c++)
                {
                    builder.val(indexerExpr.children[c]);
                    builder.constant(0);
                    builder.op(OperatorTypes.OP_GREATEROREQ);
                    builder.val(indexerExpr.children[c]);
                    if (scalarIndexer)
                    {
                        if (arrayType.TryInferNumel(out totalElements))
                        {
                            builder.constant(totalElements - 1);
                        }
                        else
                        {
                            builder.variableRef(indexerExpr.GetVariableName());
                            builder.function("numel", 1);
                            builder.constant(1);
                            builder.subtract();
                        }
                    }
                    else if (arrayType.TryInferMatrixSizeAlongDim(c, out totalRows))
                    {
                        builder.constant(totalRows - 1);
                    }
                    else
                    {
                        builder.variableRef(indexerExpr.GetVariableName());
                        builder.constant(c);
                        builder.function("size", 2);
                        builder.constant(1);
                        builder.subtract();
                    }
                    builder.op(OperatorTypes.OP_LESSOREQ);
                    builder.and();
                    if (c > 0)
                    {
                        builder.and();
                    }
                }
            }

            // Valid means the bounds condition holds in every case allowed by the instruction's
            // facts.
            var outOfBounds = TVS.IsSatisfiable(builder);

            if (outOfBounds == Validity.Valid)
            {
                return ArrayIndexerClassification.Safe;
            }

            // ups, we try once more with the kernel bound truth value system...
            if (kernelTVS != null)
            {
                outOfBounds = kernelTVS.IsSatisfiable(builder);
            }

            // A failed proof gives Unsure, never OutOfBounds.
            return (outOfBounds == Validity.Valid) ? ArrayIndexerClassification.Safe : ArrayIndexerClassification.Unsure;
        }

        private static bool IsAssignmentLhs(ExpressionTreeNode expr)
        {
            var comparer = default(TypelessExpressionTreeNodeEqualityComparer);
            // True when `expr` is the left side of an assignment, either directly or as one child
            // of a referencer on the left side.
            return expr.parent != null && expr.parent.symbol.IsAssignmentOperator() && (comparer.Equals(expr.parent.children[0], expr) || (expr.parent.children[0].IsReferencer() && expr.parent.children[0].children.Any(c => comparer.Equals(c, expr))));
        }

        private static bool CheckForUnconditionalAssignment(CodeBlock cb, string varName)
        {
            // Looks only at the first indexed access that is an assignment target. It is true if
            // that instruction sits in no enclosing control structure and uses plain `=` rather
            // than a compound assignment; it is false when there is no such access.
            return cb.EnumVariableAccessesByInstruction(varName).Select(access => new { access, expr = access.Expr }).Where(a => a.expr.symbol.type == SymbolTypes.ArrayIndexer && IsAssignmentLhs(a.expr)).Select(a => new { ins = a.access.Ins, expr = a.expr }).Select(val => val.ins.ControlStructure.parent == null && val.expr.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN)).FirstOrDefault();
        }

        private static bool ReadBeforeWrite(CodeBlock cb, string varName)
        {
            // Takes the first indexed access outside code attributes. It counts as a read unless
            // it is an assignment target whose right side does not mention the variable, so
            // `a[pos] = a[pos] + 1` reads first. It is false when there are no accesses.
            return cb.EnumVariableAccessesByInstruction(varName).
                Where(result => result.Expr.symbol.type == SymbolTypes.ArrayIndexer && !result.Ins.IsCodeAttribute()).
                Select(result => !IsAssignmentLhs(result.Expr) || CodeBlock.EnumVariableAccesses(result.Expr.parent.children[1], varName).Any()).
                FirstOrDefault();
        }

        /// <summary>
        /// The three outcomes of `IsSafeArrayIndexer`.
        /// </summary>
        private enum ArrayIndexerClassification
        {
            Safe,
            OutOfBounds,
            Unsure
        }

    }
}
