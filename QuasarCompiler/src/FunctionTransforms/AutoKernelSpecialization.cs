/*
 * Rewrites each parallel_do and serial_do call in a function so that its kernel can be specialized
 * for that call site. PostProcess gathers Boolean constraints on the kernel's block size, block
 * position, parameter types, constant arguments and closure variables, and rebuilds the call's
 * argument list at the same time. It then passes the conjunction of these constraints to
 * CoreMetaFunctions.Specialize on the call's last child. SpecializationHeuristic adds
 * size-equality constraints when the launch dimensions come from size or numel of a passed
 * variable, using the truth values of the call's basic block. GetKernelFunction resolves the last
 * call child to a FunctionDescriptor and serves both methods. The result reports whether any
 * specialization changed the code.
 */
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.TypeSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// Performs automatic specialization of kernel functions.
    /// A kernel function is a function that is passed to the parallel_do or serial_do primitives.
    /// </summary>
    [FunctionTransform("Automatic kernel specialization")]
    [System.ComponentModel.Description(@"Performs automatic specialization of kernel functions")]
    public class AutoKernelSpecialization : FunctionTransformBase
    {

        /// <summary>
        /// Specializes the kernel functions in the specified function transform data.
        /// </summary>
        /// <param name="ftd">The function description.</param>
        /// <returns>
        ///   <c>true</c>, if kernel functions where specialized; otherwise <c>false</c>.
        /// </returns>
        public override bool PostProcess(FunctionTransformData ftd)
        {
            // When true, a kernel that cannot be specialized but still has parameters or closure
            // fields without static types is reported as an error further down. It is true in the
            // global context, when every input argument of the enclosing function has a static
            // type, or when the enclosing function is itself a kernel.
            var sizeMustMatch = ftd.context.IsGlobalContext 
                                || ftd.FunctionDescriptor.inArgs.All(arg => arg.type.IsStatic)
                                || ftd.FunctionDescriptor.functionType == FunctionTypes.KernelFunction;

            bool globalChanged = false;
            // All parallel_do calls are visited first, then all serial_do calls; both are handled
            // the same way apart from the name used when the call is rebuilt.
            foreach (var call in ftd.codeBlock.EnumFunctionCallsByInstruction("parallel_do").Concat(ftd.codeBlock.EnumFunctionCallsByInstruction("serial_do")))
            {
                bool isParallelDo = call.Expr.GetVariableName() == "parallel_do";
                var constraints = new List<BooleanExpr>();

                // The heuristic is only consulted when the basic block carries known facts; a
                // truth value system equal to True has nothing to prove sizes equal with.
                if (call.Ins.BasicBlock != null && call.Ins.BasicBlock.TVS.Expression != BooleanExpr.True)
                {
                    constraints.AddRange(SpecializationHeuristic(ftd.compiler, call.Expr, call.Ins.BasicBlock.TVS));
                }

                FunctionDescriptor kfd;
                // Calls whose last child does not resolve to a known function, or whose kernel is
                // flagged NotSpecializable, are left as they are.
                if (GetKernelFunction(ftd.compiler, call.Expr, out kfd)
                    && !kfd.flags.HasFlag(FunctionFlags.NotSpecializable))
                {
                    var invocationArgs = call.Expr.children;
                    var kernelFunction = kfd;

                    // Special kernel parameters are excluded here, so only the remaining ones are
                    // matched one by one against the explicit call arguments.
                    var filteredArgs = kernelFunction.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray();

                    // The call holds the launch dimensions first, the kernel last and one value
                    // per non-special parameter in between. For example, a kernel with three
                    // ordinary parameters needs five call children; any other count skips the
                    // call.
                    if (invocationArgs.Length == 2 + filteredArgs.Length)
                    {

                        // The dimension count comes from the launch argument's type, falling back
                        // to the kernel's ndims when that type gives no length.
                        int dims = GetVectorLength(invocationArgs[0].TypeInfo, kernelFunction.ndims);
                        // A launch argument of the form [size, blocksize] with a constant block
                        // vector takes its dimension count from the first element. The block
                        // vector then becomes constraints on blkdim and blkpos.
                        if (invocationArgs[0].IsVectorExpr() && invocationArgs[0].children.Length == 2 &&
                            invocationArgs[0].children[1].IsConstantVector())
                        {
                            dims = GetVectorLength(invocationArgs[0].children[0].TypeInfo, kernelFunction.ndims);
                            var blkSizeKernelArg =kernelFunction.inArgs.FirstOrDefault(arg => arg.name == 
                                "blkdim");
                            var blkPosKernelArg=kernelFunction.inArgs.FirstOrDefault(arg => arg.name ==
                                "blkpos");

                            // The declared vector length of blkdim takes precedence over dims when
                            // the kernel declares that parameter.
                            var dimsCount = blkSizeKernelArg?.type.typeLength ?? dims;
                            var one = ExpressionTreeNodeUtils.MakeConstant(1);
                            var vec = invocationArgs[0].children[1].children;
                            // The block vector is padded with ones and cut to dimsCount entries.
                            // For example, [16,16] with dimsCount 3 gives [16,16,1], and with
                            // dimsCount 1 gives [16].
                            var lambdaBlockSizeArg = ExpressionTreeNodeUtils.MakeVectorExpr(
                                TypeUtils.VectorType(dimsCount, true),
                                vec.Concat(Enumerable.Repeat(one, dimsCount)).Take(dimsCount).ToArray());
                            if (blkSizeKernelArg != null) {
                                // A deep copy is used so the constraint does not share nodes with
                                // lambdaBlockSizeArg, which is still read below.
                                constraints.Add(Compiler.EqualityConstraint(blkSizeKernelArg.name,
                                   lambdaBlockSizeArg.DeepCopy()));
                            }

                            if (blkPosKernelArg != null && lambdaBlockSizeArg.IsVectorExpr()) 
                            {
                                for (int i = 0; i < lambdaBlockSizeArg.children.Length; i++)
                                {
                                    // Where the block size along dimension i is the constant 1,
                                    // the block position along that dimension can only be 0. For
                                    // example, [16,16,1] yields the constraint blkpos[2] == 0.
                                    if (lambdaBlockSizeArg.children[i].IsConstantScalarWithValue(1)) 
                                    {
                                        // Postfix form: push the index i, index blkpos with that
                                        // one index, push 0, then compare for equality.
                                        var builder = new PostFixExpressionBuilder();
                                        builder.constant(i);
                                        builder.arrayIndexer(blkPosKernelArg.name, 1, QTypeInfo.Int);
                                        builder.constant(0);
                                        builder.op(OperatorTypes.OP_EQUAL, QTypeInfo.Int);
                                        constraints.Add(BooleanExpr.CreateBoolVar(builder));
                                    }
                                }
                            }
                        }
                        // Special parameters declared without a type (void) are fixed to a vector
                        // type with dims elements.
                        constraints.AddRange(
                            kernelFunction.inArgs.
                            Where(decl => KernelFunctionDefs.IsSpecialArg(decl) &&
                                decl.type.typeSpec == QValue.Types.QVT_VOID).
                            Select(
                                decl =>
                                Compiler.TypeConstraint(decl.name,
                                    TypeUtils.VectorType(dims, true))));
                        int specializedArgCount = 0;
                        bool specializationPossible = true;
                        // builder2 collects the children of the rewritten call. The launch
                        // argument comes first, followed by each argument that stays in the call.
                        var builder2 = new PostFixExpressionBuilder();
                        builder2.val(invocationArgs[0]);
                        // The loop stops as soon as one argument makes specialization impossible;
                        // the call is then not rewritten.
                        for (int i = 0; i < invocationArgs.Length - 2 && specializationPossible != false; i++)
                        {
                            var specType = invocationArgs[1 + i];
                            var specTypeInfo = specType.TypeInfo;
                            var argType = filteredArgs[i].type;
                            var isArgTypeStatic = specTypeInfo.IsStatic;
                            // Access flags and the checked modifier of the declared parameter are
                            // carried onto the argument's type, so the specialized kernel keeps
                            // the parameter's access behaviour.
                            specTypeInfo = Utils_II.AddAccessModifier(specTypeInfo,
                                argType.access_modifier & (AccessModifiers.access_flags | AccessModifiers.@checked) //preserve these traits
                                );
                            if ((specTypeInfo.access_modifier & (AccessModifiers.@checked)) == 0) //preserve range check modifier, if not specified in argument
                            {
                                specTypeInfo = Utils_II.AddAccessModifier(specTypeInfo,
                                    argType.access_modifier & (AccessModifiers.@checked));
                            }
                            // The first-element modifiers are inherited from the parameter only
                            // when the argument's type sets neither of them.
                            if ((specTypeInfo.access_modifier & (AccessModifiers.dont_use_first_element | AccessModifiers.use_first_element)) == 0)
                            {
                                specTypeInfo = Utils_II.AddAccessModifier(specTypeInfo,
                                    argType.access_modifier & (AccessModifiers.dont_use_first_element | AccessModifiers.use_first_element));
                            }
                            // An untyped parameter is fixed to the argument's type when that type
                            // was static before modifiers were added. A non-static type cannot
                            // supply one, so specialization is abandoned for the whole call.
                            if (argType.typeSpec == QValue.Types.QVT_VOID)
                            {
                                if (isArgTypeStatic)
                                {
                                    constraints.Add(Compiler.TypeConstraint(filteredArgs[i].name, specTypeInfo));
                                }
                                else
                                {
                                    specializationPossible = false;
                                }
                            }
                            // A constant argument is folded into the kernel only when the setting
                            // allows it and the parameter is local. The argument is then left out
                            // of the rebuilt call, because the constraint supplies its value.
                            bool doPropagateConstants = ftd.compiler.Settings.ConstantParamPropagationToFunctions
                                                        && ftd.compiler.IsConstExpr(invocationArgs[i + 1])
                                                        && (argType.access_modifier & AccessModifiers.local) > 0;
                            if (doPropagateConstants)
                            {
                                constraints.Add(Compiler.EqualityConstraint(filteredArgs[i].name, specType));
                            }
                            else if (IsVectorMatrixSizeNarrowing(specTypeInfo, argType)
                                && specTypeInfo.max_dims == argType.max_dims)
                            {
                                // The narrowed type specializes the parameter, which stays in the
                                // kernel: the value is still passed.
                                constraints.Add(Compiler.TypeConstraint(filteredArgs[i].name, specTypeInfo));
                                specializedArgCount++;
                                builder2.val(specType);
                            }
                            else if (ftd.compiler.Settings.UseFunctionPointers != UseFunctionPointers.SmartlyAvoid && specTypeInfo.typeSpec != QValue.Types.QVT_VOID && specTypeInfo.typeSpec == QValue.Types.QVT_FUNCTION && ftd.compiler.autoInlining && ftd.compiler.Settings.LambdaExpressionInlining != LambdaExpressionInlining.Never)
                            {
                                // Under the Error setting, an error is raised when the argument is
                                // not a variable, or when it is a located variable whose type
                                // value is not a FunctionDescriptor.
                                if (ftd.compiler.Settings.UseFunctionPointers == UseFunctionPointers.Error)
                                {

                                    Compiler.VariableInfo referencedSymbol;
                                    if ((specType.symbol.type == SymbolTypes.Variable && ftd.compiler.LocateVariable((string)specType.symbol.value, out referencedSymbol)
                                        && !(referencedSymbol.type.value is FunctionDescriptor))
                                        || specType.symbol.type != SymbolTypes.Variable)
                                    {
                                        ftd.compiler.LocalContext.RaiseError(call.Expr.symbol, @"Cannot avoid passing a function pointer to function `{0}`! This error is generated due to the compiler setting for 'Use function pointers'.",
                                            new object[] { kernelFunction.name });
                                        ftd.compiler.ThrowErrors(true);

                                        constraints.Add(Compiler.EqualityConstraint(filteredArgs[i].name, specType));
                                        // After the error, the argument reaches the kernel only
                                        // through the equality constraint; continue skips the
                                        // handling below.
                                        continue;
                                    }
                                }

                                Compiler.VariableInfo varInfo = null;
                                // A variable whose defining-context entry holds something other
                                // than a FunctionDescriptor stays in the call. Anything else is
                                // bound to the parameter by an equality constraint and removed
                                // from the call.
                                if (specType.symbol.type == SymbolTypes.Variable && ftd.compiler.LocateVariable((string)specType.symbol.value, out varInfo) && varInfo.definingContext.TryGetValue(varInfo.name, out varInfo)
                                    && !(varInfo.type.value is FunctionDescriptor))
                                {
                                    // inline everything because this is a variable referring to another lambda
                                    specializedArgCount++;
                                    builder2.val(specType);
                                }
                                else
                                {
                                    constraints.Add(Compiler.EqualityConstraint(filteredArgs[i].name, specType));
                                }
                            }
                            else // default
                            {
                                // By default, the argument is passed on unchanged and counted
                                // among the arguments of the rebuilt call.
                                specializedArgCount++;
                                builder2.val(specType);
                            }
                        }
                        if (specializationPossible)
                        {
                            // The kernel is appended last, so the rebuilt call keeps the layout
                            // launch argument, arguments, kernel, with 2 + specializedArgCount
                            // children. The original call node then takes this form.
                            builder2.val(invocationArgs.Last()); // meta function call

                            // add kernel function specialization arguments as a postfix argument
                            builder2.function(isParallelDo ? "parallel_do" : "serial_do", 2 + specializedArgCount, call.Expr.TypeInfo);

                            call.Expr.CopyFrom(builder2);

                            // propagate constants from closure vars (even when meta-function will not be specialized)
                            if (kernelFunction.HasClosureVariables())
                            {
                                // For each closure variable found at the call site, an untyped
                                // declaration is fixed to the variable's current type if that type
                                // is static. Local scalars with a known constant value are also
                                // fixed to that value, converted to double.
                                foreach (var closureVar in kernelFunction.closureVars.fields.Values)
                                {
                                    QTypeInfo varType;
                                    var declaredType = closureVar.type;
                                    if (ftd.compiler.GetVariableType(closureVar.name, out varType))
                                    {
                                        var isVarTypeStatic = varType.IsStatic;
                                        if (declaredType.typeSpec == QValue.Types.QVT_VOID)
                                        {
                                            if (isVarTypeStatic)
                                            {
                                                constraints.Add(Compiler.TypeConstraint(closureVar.name, varType));
                                            }
                                        }

                                        bool doPropagateConstants = ftd.compiler.Settings.ConstantParamPropagationToFunctions
                                                                    && varType.IsScalar()
                                                                    && varType.access_modifier.HasFlag(AccessModifiers.local)
                                                                    && declaredType.access_modifier.HasFlag(AccessModifiers.local)
                                                                    && varType.constantValue.HasValue; // constant value propagation
                                        if (doPropagateConstants)
                                        {
                                            constraints.Add(Compiler.EqualityConstraint(closureVar.name, ExpressionTreeNodeUtils.MakeConstant(varType.constantValue.Value.ToDouble(), false)));
                                        }
                                    }
                                }
                            }

                            // The current instruction is set to the call before Specialize runs on
                            // the kernel reference under the conjunction of all collected
                            // constraints.
                            if (constraints.Count > 0)
                            {
                                ftd.compiler.SetCurrentInstruction(call.Ins);
                                globalChanged |=
                                    ftd.compiler.CoreMetaFunctions.Specialize(call.Expr.children.Last(), // selecting meta function call
                                    BooleanExpr.CreateAnd(constraints), true);
                            }
                            else if (((kernelFunction.flags.HasFlag(FunctionFlags.NotSpecializable)) ||
                              (kernelFunction.flags.HasFlag(FunctionFlags.NotSpecializable))))
                            {
                                // The error lists every input parameter and closure field without
                                // a static type as name:type, joined into one message.
                                if (sizeMustMatch)
                                {
                                    // since the function cannot be specialized=>we do an error
                                    var wrongArgs = kernelFunction.inArgs.Where(arg => !arg.type.IsStatic)
                                        .Select(arg => arg.name + ":" + arg.type)
                                        .Concat(
                                            kernelFunction.closureVars.fields.Values.Where(field => !field.type.IsStatic)
                                                .Select(field => field.name + ":" + field.type));
                                    if (wrongArgs.Count() > 0)
                                    {
                                        ftd.compiler.LocalContext.RaiseError(call.Expr.symbol, @"The kernel function `{0}` has some argument/closure types being unknown (`{1}`), but cannot be specialized!",
                                            new object[] { kernelFunction.name, string.Join("`, `", wrongArgs) });
                                        ftd.compiler.ThrowErrors(true);
                                    }
                                }

                            }
                        }

                    }
                }
            }
            // This is true when at least one Specialize call reported a change.
            return globalChanged;
        }

        /// <summary>
        /// Applies the specialization heuristic in order to ensure that
        /// a kernel function can be specialized.
        /// </summary>
        /// <param name="compiler">The compiler.</param>
        /// <param name="parallelDo">The parallel do function call.</param>
        /// <param name="tvs">The tvs.</param>
        private static IEnumerable<BooleanExpr> SpecializationHeuristic(Compiler compiler, ExpressionTreeNode parallelDo, TruthValueSystem tvs)
        {
            // The heuristic yields nothing unless the call's kernel resolves to a
            // FunctionDescriptor.
            FunctionDescriptor kfd;
            if (!GetKernelFunction(compiler, parallelDo, out kfd))
                yield break;

            var kernelFunction = kfd;

            var filteredArgs = kernelFunction.inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray();

            // ensure that we handle statements such as parallel_do(size(g), @(i)x[i]==0);
            ExpressionTreeNode dimensionsArg = null;
            // A launch argument of size(x) or numel(x) yields x as the dimension source. For
            // example, parallel_do(size(g), g, f) gives g.
            if (parallelDo.children[0].IsFunction("size", 1) || parallelDo.children[0].IsFunction("numel", 1))
            {
                dimensionsArg = parallelDo.children[0].children[0];
            }
            else if (parallelDo.children[0].IsVectorExpr() && parallelDo.children[0].children.Length == 2)
            {
                if (parallelDo.children[0].IsFunction("size", 1) || parallelDo.children[0].IsFunction("numel", 1))
                {
                    dimensionsArg = parallelDo.children[0].children[0].children[0];
                }
            }
            var typeLessComparer = new TypelessExpressionTreeNodeEqualityComparer();
            // Only launch arguments built from size or numel produce constraints.
            if (dimensionsArg == null)
                yield break;

            // The dimension source is searched for, ignoring types, among the children between the
            // launch argument and the kernel. The resulting index lines up with filteredArgs.
            var dimensionsArgIndex = Utils_II.IndexOf(parallelDo.children.Subarray(1, parallelDo.children.Length - 2), dimensionsArg, typeLessComparer);
            if (dimensionsArgIndex < 0)
            {
                // find last reference to a variable that has the same size as the kernel function's launch argument
                string dimName;
                // When the dimension source is not passed to the kernel itself, the first passed
                // variable with a proven-equal size replaces it. The size or numel argument is
                // then rewritten to that variable, so the launch size refers to a kernel
                // parameter.
                if (dimensionsArg.IsVariableRef(out dimName))
                {
                    string kernelFunctionArgName;
                    for (int i = 1; i < parallelDo.children.Length - 1; i++)
                    {
                        if (parallelDo.children[i].IsVariableRef(out kernelFunctionArgName)
                            && tvs.IsSizeEqual(kernelFunctionArgName, dimName) == Validity.Valid)
                        {
                            dimensionsArgIndex = i - 1;
                            dimName = kernelFunctionArgName;
                            dimensionsArg = parallelDo.children[i];

                            // fix the `size(..)` call's argument
                            parallelDo.children[0].children[0].CopyFrom(dimensionsArg.DeepCopy());
                            break;
                        }
                    }
                }

                // Without such a variable there is no parameter to compare sizes against, so
                // nothing is yielded.
                if (dimensionsArgIndex < 0)
                    yield break;
            }

            // Each other passed variable whose size is proven equal to the dimension source yields
            // a constraint that its kernel parameter has the same size. It is skipped when the
            // parameter is marked dont_use_first_element and out-of-bound checks are off.
            for (int i = 1; i < parallelDo.children.Length - 1; i++)
            {
                if (parallelDo.children[i].IsVariableRef())
                {
                    // Call child i corresponds to filteredArgs[i - 1], because child 0 is the
                    // launch argument.
                    var inArg = filteredArgs[i - 1];
                    var argName = parallelDo.children[i].GetVariableName();
                    if (tvs.IsSizeEqual(argName, dimensionsArg.GetVariableName()) == Validity.Valid)
                    {
                        if (!inArg.type.access_modifier.HasFlag(AccessModifiers.dont_use_first_element)
                            || compiler.Settings.PerformOutOfBoundChecks)
                        {
                            if (filteredArgs[dimensionsArgIndex].name != inArg.name)
                            {
                                PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                                // If both parameters are one-dimensional, their numel values are
                                // compared. Otherwise size over a constant slice from 0 to the
                                // parameter's max_dims is compared.
                                if (inArg.type.max_dims == 1 && filteredArgs[dimensionsArgIndex].type.max_dims == 1)
                                {
                                    builder.variableRef(filteredArgs[dimensionsArgIndex].name);
                                    builder.function("numel", 1);

                                    builder.variableRef(inArg.name);
                                    builder.function("numel", 1);
                                    builder.equals();
                                }
                                else
                                {
                                    builder.variableRef(filteredArgs[dimensionsArgIndex].name);
                                    builder.constantSlice(0, inArg.type.max_dims);
                                    builder.function("size", 2);

                                    builder.variableRef(inArg.name);
                                    builder.constantSlice(0, inArg.type.max_dims);
                                    builder.function("size", 2);
                                    builder.equals();
                                }

                                yield return new BooleanExpr(builder);
                            }
                        }
                    }
                }
            }
        }

        private static bool GetKernelFunction(Compiler compiler, ExpressionTreeNode parallelDo, out FunctionDescriptor kfd)
        {
            // The call needs at least the launch argument and the kernel; the kernel is always the
            // last child.
            if (parallelDo.children.Length < 2)
            {
                kfd = null;
                return false;
            }

            var kernelFunctionExpr = parallelDo.children.Last().symbol;
            Compiler.VariableInfo varInfo;
            // Only a located variable whose type value is a FunctionDescriptor counts as a kernel;
            // literals and unknown names give false.
            if (kernelFunctionExpr.type == SymbolTypes.Variable && compiler.LocateVariable((string)kernelFunctionExpr.value, out varInfo))
            {
                if ((kfd = varInfo.type.value as FunctionDescriptor) != null)
                {
                    return true;
                }
            }
            kfd = null;
            return false;
        }

        /// <summary>
        /// True when both are matrix types, the first has an inferable size with more than one
        /// element, and the second has none. PostProcess passes the argument's type first and the
        /// declared parameter's type second. For example, an argument of inferred size [3,3]
        /// (product 9) against an unsized parameter counts as narrowing.
        /// </summary>
        private static bool IsVectorMatrixSizeNarrowing(QTypeInfo argType, QTypeInfo specType)
        {
            return argType.IsMatrixType()
                && specType.IsMatrixType()
                && argType.InferMatrixSize() != null
                && specType.InferMatrixSize() == null
                && argType.InferMatrixSize().Prod() > 1;
        }


        /// <summary>
        /// Scalars count as one dimension. Otherwise typeLength is used (or the default when it is
        /// unknown) if no size field flags are set; when flags are set, the dimension count is
        /// derived from them.
        /// </summary>
        private static int GetVectorLength(QTypeInfo sz, int @default = 3)
        {
            if (sz.typeSpec == QValue.Types.QVT_SCALAR)
                return 1; // scalar

            if (sz.sizeFieldFlags == 0)
                return sz.typeLength ?? @default;
            else
                return CoreLibrary.TypeInference.DimsFromSizeFieldFlags(sz.sizeFieldFlags, true);
        }

    }
}
