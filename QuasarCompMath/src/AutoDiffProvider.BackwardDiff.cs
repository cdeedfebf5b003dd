using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.Interactivity;
using Quasar.CompMath.CodeBlockTransforms;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.TypeSystem;


namespace Quasar.CompMath
{
    public partial class AutoDiffProvider
    {
        /// <summary>
        ///     Splits a multidimensional derivative variable into several Jacobian constituents to enable efficient
        ///     vectorization with GPUs or SIMD units.
        /// </summary>
        private Quasar.Compiler.CodeFactory.CodeBlock BackwardDiff(DiffFunction diffFunction, Quasar.Compiler.CodeFactory.CodeBlock codeBlock,
            Quasar.Compiler.InstructionNodes.Function function, Quasar.Compiler.Expressions.ExpressionTreeNode[] args,
            Quasar.Compiler.Expressions.ExpressionTreeNode derivVar, Quasar.Compiler.Expressions.ExpressionTreeNode mulVar, ReductionInfoCallback infoCallback, IContextProvider contextProvider,
            DiffOptions parentDiffOptions)
        {
            var typelessComparer = new Quasar.Compiler.CodeFactory.TypelessExpressionTreeNodeEqualityComparer();
            var diffOptions = new DiffOptions(parentDiffOptions);

            // setup the backward sweep arguments.
            var mode = BackwardSweep.BackwardSweepModes.ScalarDeriv;
            var sweepNodes = new List<ExpressionTreeNode>();
            // The descriptor is cloned because the live descriptor below is renamed, gains the
            // multiplier argument and has its outputs renamed in place. fd keeps the original
            // name, input and output names for the output-assignment check, the tape drive and the
            // logging.
            var fd = (FunctionDescriptor)function.descriptor.Clone();

            // assert output argument list.
            if (fd.outArgs.Length != 1)
                throw new AutoDiffException(function,
                                                     "{0}: backward mode requires a function with exactly one output parameter!",
                                                     GetMetaFunctionName(diffFunction));

            // extract multiplier variables.
            ExpressionTreeNode[] mulVars;
            // Without a multiplier, mulVars stays empty and the mode stays ScalarDeriv unless the
            // derivative section below changes it.
            if (mulVar == null)
            {
                mulVars = new ExpressionTreeNode[0];
            }
            else switch (mulVar.symbol.type)
            {
                case SymbolTypes.Variable:
                    mulVars = new[] {mulVar};
                    // With a single multiplier variable, DiffMul and DiffMulEval sweep as scalar
                    // derivatives with a (left) multiplier. Every other meta function treats the
                    // variable as a right multiplier of a vector derivative.
                    mode = diffFunction == DiffFunction.DiffMul || diffFunction == DiffFunction.DiffMulEval
                        ? BackwardSweep.BackwardSweepModes.ScalarDerivMultiplier
                        : BackwardSweep.BackwardSweepModes.VectorDerivRightSingleMultiplier;
                    break;
                case SymbolTypes.ArrayIndexer:
                    {
                        // An array multiplier is accepted only if every element is a plain
                        // variable reference. Otherwise it falls through to the error case.
                        if (mulVar.children.Any(@var => !@var.IsVariableRef()))
                            goto default;

                        mulVars = mulVar.children;
                        break;
                    }
                default:
                    throw new AutoDiffException(function,
                                                         "{0}: multiplier variable expected!",
                                                         GetMetaFunctionName(diffFunction));
            }

            // extract target variables.
            ExpressionTreeNode[] derivVars;
            switch (derivVar.symbol.type)
            {
                case SymbolTypes.Variable:
                    derivVars = new[] {derivVar};

                    // The Jacobian mode is chosen only for a single derivative variable with no
                    // multiplier and a matrix-typed output. Otherwise the mode set in the
                    // multiplier section stays.
                    if (mulVar == null && fd.outArgs[0].type.IsMatrixType())
                        mode = BackwardSweep.BackwardSweepModes.Jacobian;
                    break;

                case SymbolTypes.ArrayIndexer:
                    {
                        // As with multipliers, any element that is not a variable reference is
                        // rejected through the default case.
                        if (derivVar.children.Any(@var => !@var.IsVariableRef()))
                            goto default;

                        derivVars = derivVar.children;

                        // An array of derivative variables overrides any mode chosen from the
                        // multiplier. For example, under DiffMul two derivative variables with one
                        // multiplier give VectorDerivSingleMultiplier. Under Diff with no multiplier,
                        // mulVars is empty, so Length is 0 and the mode is VectorDerivRightMultiMultipliers.
                        if (diffFunction == DiffFunction.DiffMul || diffFunction == DiffFunction.DiffMulEval)
                            mode = mulVars.Length == 1
                                ? BackwardSweep.BackwardSweepModes.VectorDerivSingleMultiplier
                                : BackwardSweep.BackwardSweepModes.VectorDerivMultiMultipliers;
                        else
                            mode = mulVars.Length == 1
                                ? BackwardSweep.BackwardSweepModes.VectorDerivRightSingleMultiplier
                                : BackwardSweep.BackwardSweepModes.VectorDerivRightMultiMultipliers;
                        break;
                    }
                default:
                    throw new AutoDiffException(function,
                                                         "{0}: derivative variable expected!",
                                                         GetMetaFunctionName(diffFunction));
            }

            // assert that derivative variables are input arguments.
            if (derivVars.Except(args, typelessComparer).Any())
            {
                // The comparison ignores types, so `x` matches an argument `x` whatever type
                // either side carries.
                if (derivVars.Length == 1)
                    throw new AutoDiffException(function,
                                                         "variable `{0}` is not an input argument!", derivVars[0]);
                else
                    throw new AutoDiffException(function,
                                                         "variables `{0}` are not input arguments!",
                                                         string.Join("`, `", derivVars.Except(args, typelessComparer)));
            }

            // create local context provider with pulled down function context.
            IContextProvider functionContextProvider = new FunctionContextProvider(function, contextProvider.Compiler);

            // derivative variables: pull down dependent declarations.
            derivVars = derivVars.Map(_derivVar => fd.inArgs[Utils_II.IndexOf(args, _derivVar, typelessComparer)]).Map(
                                                                                                                       _derivArg =>
                                                                                                                           Compiler.Expressions.ExpressionTreeNodeUtils.MakeVariableRef(_derivArg.name, _derivArg.type));

            // assert that there are no nested functions.
            codeBlock.PushFunctionBody(codeBlock.First);
            // The range is popped before throwing so that the pushed function body does not stay
            // on the range stack.
            if (codeBlock.EnumLocalFunctions().Any())
            {
                codeBlock.PopRange();
                throw new AutoDiffException(function, "nested functions are currently not supported!");
            }

            codeBlock.PopRange();

            // format message string to be posted to function attribute and console.
            var derivVarNames = (from newDerivVar in derivVars
                                 select newDerivVar.ToString()).ToArray();

            // output logging message.
            Log("Started auto-differentiation of function `{0}` w.r.t. `{1}`", fd.name, string.Join(",", derivVarNames));

            // transformed function descriptor.
            var newFd = function.descriptor;

            // construct derivative function name based on positional derivative variables.
            newFd.name = AutoDiffProvider.GetDerivativeFunctionName(newFd.name, string.Join("_", derivVarNames));

            // decorate function name and input arguments according to the meta function.
            switch (diffFunction)
            {
                case DiffFunction.DiffMul:
                case DiffFunction.DiffMulEval:
                    // use variable reference of correct dimensionality.
                    mulVar = Compiler.Expressions.ExpressionTreeNodeUtils.MakeVariableRef(mulVar.GetVariableName(), newFd.outArgs[0].type);
                    mulVars = new[] {mulVar};

                    // The suffix follows the positional derivative name. For example, the name
                    // from GetDerivativeFunctionName for `f` and `x` becomes that name plus
                    // "_mul".
                    newFd.name += (diffFunction == DiffFunction.DiffMul ? "_mul" : "_muleval");
                    newFd.inArgs = newFd.inArgs.Append(new ArgumentDecl(mulVar.GetVariableName(), mulVar.TypeInfo)).ToArray();
                    break;

                case DiffFunction.DiffEval:
                    newFd.name += "_eval";
                    break;
            }

            // reference all variables used by the original function - this must be done a priori because the number of
            // variable names would change during the backward sweep, so that the generated variable names would be ambiguous.
            HashSet<string> usedVarNames;
            try
            {
                codeBlock.PushFunctionBody(codeBlock.First);
                // Names are collected before any output is renamed, so the generated derivative
                // names below cannot collide with variables of the original body.
                usedVarNames = new HashSet<string>(codeBlock.EnumVariableAccesses().Select(node => node.GetVariableName()).Distinct());
            }
            finally
            {
                codeBlock.PopRange();
            }

            // construct return argument type signature and number of return values.
            var retVals = new List<ArgumentDecl>();

            // For the eval variants, clones of the original outputs come first, so the function
            // returns the values and then the derivatives. The clones are needed because the loop
            // below renames and retypes the same objects.
            if (diffFunction == DiffFunction.DiffEval || diffFunction == DiffFunction.DiffMulEval)
                retVals.AddRange((from dv in newFd.outArgs
                                  select (ArgumentDecl)dv.Clone()).ToArray());

            // setup return values for backward sweep.
            foreach (var dv in newFd.outArgs)
            {
                // update return value type signature.
                retVals.Add(dv);

                // rename the output argument to a unique derivative variable name; the original
                // output (held in the closure of a host function) is a local variable now.
                newFd.closureVars.fields.Remove(dv.name);
                dv.name = AutoDiffProvider.GetUniqueVariableName(GetDerivativeName(derivVarNames.Length == 1 ? derivVarNames[0] : "$grad"), usedVarNames);
                // The derivative output starts untyped so that inference gives it its type. With
                // several derivative variables the base name is "$grad" rather than a variable
                // name.
                dv.type = QTypeInfo.Unspecified;

                functionContextProvider.AddLocalVariable(dv.name, dv.type);
            }

            // outArgs now hold any eval outputs followed by the renamed derivative outputs.
            newFd.outArgs = retVals.ToArray();

            // The descriptor was changed in place, so the function expression and type are
            // refreshed to match the new name and signature.
            function.UpdateExpression();
            function.UpdateFunctionType();

            // start logging: create initial report block to summarize the target function and derivative variables.
            var logger = functionContextProvider.Compiler.TransformLogger;
            logger.BeginFunction(
                functionName: newFd.name,
                contextName: newFd.contextName,
                description: string.Format("Algorithmically differentiated function for `{0}`.",
                                                FormatMetaFunction(diffFunction,
                                                                   Compiler.Expressions.ExpressionTreeNodeUtils.MakeVariableRef(fd.name),
                                                                   derivVar,
                                                                   mulVar)),
                reference: fd.contextName + "::" + fd.name,
                lineNumber: function.LineNumber);

            AutoDiffProvider.BeginLog(logger, "<init>");
            AutoDiffProvider.EndLog(logger, codeBlock, function, true);

            // the first access to each output argument must be an assignment.
            // Unless a check fails, this range stays pushed: the backward sweep pops it.
            codeBlock.PushFunctionBody(codeBlock.First);
            // The original output names are checked because the body still refers to them. An
            // output that is never accessed passes. An output whose first access is not the target
            // of an assignment is rejected.
            foreach (var outArg in fd.outArgs)
            {
                var firstAccess = codeBlock.EnumVariableAccesses(outArg.name).FirstOrDefault();
                if (firstAccess != null &&
                    (firstAccess.parent == null || !firstAccess.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN)))
                {
                    codeBlock.PopRange();
                    throw new AutoDiffException(function, "Output argument `{0}` must be assigned to.", outArg.name);
                }
            }

            // pre-transform code block.
            codeBlock.PushRange(function.Body);
            // The transform pipeline is always closed in the finally block, even when a transform
            // throws.
            codeBlock.BeginTransformPipeline(out var cs, functionContextProvider, logger);

            try
            {
                var prepareForKernelFusion = false;
                // The Jacobian decision is fixed from the sweep mode before any transform runs.
                var needsJacobianTransform = NeedsJacobianTransform(mode, out JacobianTransform.Modes jacobianMode);
                // This scan only records whether a kernel_fusion attribute exists. Returning None
                // leaves every attribute in place.
                codeBlock.FilterCodeAttributes(c =>
                {
                    if (c.name == "kernel_fusion")
                    {
                        prepareForKernelFusion = true;
                    }
                    return CodeAttributeAction.None;
                }, false);

                // transform ast to simple assignment form (ssa form) with special handling of deterministic terms
                // that are computed as functions of the loop iteration indices.
                codeBlock.ApplyTransform(new LoopPerfection(), cs); // ensures that pull-in of check-pointed variables is performed also for loop induction variables.
                // CheckpointingCallback excludes the direct arguments of nested differentiation
                // meta calls.
                codeBlock.ApplyTransform(new SimpleAssignmentForm(CheckpointingCallback), cs);
                codeBlock.ApplyTransform(new EliminateDeadBranches(null), cs); // removes dead branches caused by check-point annotations.

                // transform higher dimensional operations to fixed-length vector form (enables autovectorization.)
                codeBlock.ApplyTransform(new AutoVectorization(AutoVectorization.Modes.DeclaredOnly, AutoVectorization.Modes.DeclaredOnly, (l, f, a) => { }), cs);

                // transform memory model of higher-level types from value semantics to a(n eliding) tape-drive like behavior:
                // representes an optimized but otherwise behaviorally equivalent stack model.
                codeBlock.ApplyTransform(new TapeDriveTransform(fd.inArgs.Map<ArgumentDecl, string>(ArgumentDecl.Name), fd.outArgs.Map<ArgumentDecl, string>(ArgumentDecl.Name)), cs);
                codeBlock.ApplyTransform(new ConvertTernaryCondIfToRegularIf(), cs);
                codeBlock.ApplyTransform(new UninitToZeros(), cs);

                // perform the backward sweep.
                codeBlock.ApplyTransform(
                    new BackwardSweep(this, function, derivVars, mulVars, infoCallback,
                                            fd, logger, mode, diffFunction, diffOptions, sweepNodes), cs);

                // post-transform code block.
                codeBlock.PopRange();
                // The backward sweep rewrites the body, so the range is re-pushed on the new
                // function body before the post transforms.
                codeBlock.PushRange(function.Body);

                // optimize constant indexing vector adressing to enable constant propagation.
                codeBlock.ApplyTransform(new OptimizeConstantVectorIndices(), cs);

                // expand static vector expressions.
                codeBlock.ApplyTransform(new ExpandFixedLengthVectorArithmetic(), cs);
                codeBlock.ApplyTransform(new EliminateAddZero(), cs);
                codeBlock.ApplyTransform(new SizeAllocatorReduction(), cs);

                // enable algebraic simplification of indices introduced by index range reductions.
                codeBlock.ApplyTransform(new SimpleAlgebraicSimplification(true), cs);

                // tag each variable with its maximum size with respect to the maximum size of propagated by the backward sweep.
                codeBlock.ApplyTransform(new PropagateArraySize(false), cs);

                // post-transform code block.
                codeBlock.PopRange();
                // Each re-push re-targets the range after the preceding transforms have changed
                // the body.
                codeBlock.PushRange(function.Body);

                // remove temporary accumulation variables: e.g. var += 1 => var = var_temp + 1; var += 2 => var = (var + 1) + 2 => var = var_temp + (1 + 2).
                codeBlock.ApplyTransform(new RemoveTempAccumulationVariables(), cs);
                codeBlock.ApplyTransform(new ReduceFunctionSlices(), cs);

                // When a Jacobian transform follows, the size reduction is deferred until after
                // it.
                if(!needsJacobianTransform)
                {
                    // reduce temporary memory usage: e.g. reduce full-sized temporary vectors to single elements, if possible.
                    codeBlock.ApplyTransform(new SizeAllocatorReduction(), cs);
                }

                codeBlock.ApplyTransform(new OptimizeForLoops(false, true, true), cs);
                if (needsJacobianTransform)
                {
                    // Only a single derivative variable is supported here. derivVars.Single()
                    // below depends on this check.
                    if(derivVars.Length > 1)
                        throw new AutoDiffException(function, "Jacobian matrix transform is currently only supported for single derivatives.");

                    // sweepNodes is filled by the backward sweep. retVals include the eval outputs
                    // as well as the derivative outputs.
                    codeBlock.ApplyTransform(new JacobianTransform(sweepNodes, retVals.Map(arg => Compiler.Expressions.ExpressionTreeNodeUtils.MakeVariableRef(arg.name, arg.type)), mulVars, derivVars.Single(), logger, parentDiffOptions), cs);
                    // The size reduction skipped above runs here, after the Jacobian rewrite.
                    codeBlock.ApplyTransform(new SizeAllocatorReduction(), cs);

                    // convert row-wise writing back to Jacobian matrix into full-sized matrix accesses.
                    codeBlock.ApplyTransform(new ConvertMatrixSlicingToLoops{removeKernels = true, removeReductions = true, expandVecXLoops = false, atomizeFullRange = true}, cs);
                    codeBlock.ApplyTransform(new SimplifyBranchConditions(function.Body.First.TVS), cs);
                    codeBlock.ApplyTransform(new EliminateDeadBranches(null), cs);
                }

                codeBlock.ApplyTransform(new EliminateDeadCode(null), cs);
                codeBlock.ApplyTransform(new EliminateDeadBranches(null, eliminate_nops: true), cs);
                codeBlock.ApplyTransform(new OptimizeForLoops(false, true, true), cs);
                codeBlock.ApplyTransform(new LoopFission(true), cs);

                // post-transform code block.
                codeBlock.PopRange();
                // The fusion passes below run on a range taken after loop fission.
                codeBlock.PushRange(function.Body);

                codeBlock.ApplyTransform(new LoopFusion(logger, true), cs);
                codeBlock.ApplyTransform(new ReduceInRegisters(true), cs);
                codeBlock.ApplyTransform(new AssignAndAddInTheLoopFix(), cs);
                codeBlock.ApplyTransform(new AssignAndAddFix(), cs);

                // The extra slicing-to-loops pass runs only if the kernel_fusion attribute was
                // seen.
                if(prepareForKernelFusion)
                {
                    codeBlock.ApplyTransform(new ConvertMatrixSlicingToLoops(), cs);
                }
            }
            finally
            {
                // flush the logging buffer.
                codeBlock.EndTransformPipeline(cs);
                // The range is popped after the pipeline has ended, then the logger's function
                // block is closed.
                codeBlock.PopRange();
                logger.EndFunction();
            }

            // return a function skeleton. the code block will be removed during post-processing afterwards.
            return codeBlock;
        }

        private bool CheckpointingCallback(InstructionNode ins, ExpressionTreeNode node, IContextProvider contextProvider)
        {
            // Returns false only when the node is a direct argument of a call whose name is a key
            // of diffMetaFunctionLookup. Every other node returns true.
            return (node.parent == null ||
                    !node.parent.IsFunction(out var name) ||
                    !diffMetaFunctionLookup.ContainsKey(name));
        }

        private Quasar.Compiler.CodeFactory.CodeBlock FunctionProvider(IContextProvider contextProvider, string functionName)
        {
            // Only functions that are never written to are resolved. Anything else, or a
            // descriptor without a defining Function instruction, yields null.
            if (contextProvider.Compiler.LocateVariable(functionName, out Compiler.Compiler.VariableInfo info) &&
                !info.writeAccesses.Any(access => access))
            {
                if (info.type.value is FunctionDescriptor descriptor &&
                    Quasar.Compiler.Utils_II.GetDefiningInstruction(descriptor) is Quasar.Compiler.InstructionNodes.Function definingFunction)
                {
                    return new Quasar.Compiler.CodeFactory.CodeBlock(definingFunction.Content);
                }
            }

            return null;
        }

        internal static void ConstructSeedMatrix(PostFixExpressionBuilder builder, ExpressionTreeNode node, double value)
        {
            // For untyped, cell-valued or object-typed nodes with a definition, the seed is built
            // as value * node. Other nodes get a seed array shaped like the node.
            if (node.TypeInfo.typeSpec == QValue.Types.QVT_VOID || IsCellValued(node.TypeInfo) ||
                ((node.TypeInfo.typeSpec == QValue.Types.QVT_TYPEDOBJECT ||
                  node.TypeInfo.typeSpec == QValue.Types.QVT_TYPEDOBJECT) &&
                 node.TypeInfo.typedObjectDef != null)
            )
            {
                builder.constant(value);
                builder.val(node);
                builder.mul();
            }
            else
            {
                builder.val(node);
                // The postfix order is node, then numel for one-dimensional nodes or size
                // otherwise. For example, a vector with value 1 gives ones(numel(x)) * 1.
                builder.function(node.TypeInfo.max_dims == 1 ? "numel" : "size", 1);
                // An exact zero seed uses zeros or czeros with the node's type, so no
                // multiplication is emitted.
                if (value == 0.0)
                {
                    builder.function(IsComplexValued(node.TypeInfo) ? "czeros" : "zeros", 1, node.TypeInfo);
                }
                else
                {
                    builder.function("ones", 1);
                    // Complex nodes are multiplied by a complex constant, so the product keeps
                    // complex type.
                    if(IsComplexValued(node.TypeInfo))
                    {
                        builder.constant(new Complex(value));
                    } else
                    {
                        builder.constant(value);
                    }
                    builder.op(OperatorTypes.OP_MULTIPLY, node.TypeInfo);
                }
            }
        }

        // helper functions

        internal static ExpressionTreeNode GetArrayIndexerLeafNode(ExpressionTreeNode expr)
        {
            // The search starts at the first child, so expr must have one. It descends through
            // nested ArrayIndex nodes to the indexed variable.
            var v = expr.children[0];
            while (v.symbol.type == SymbolTypes.ArrayIndexer)
            {
                v = v.children[0];
            }
            return v;
        }

        internal static ExpressionTreeNode GetArrayIndexerRootNode(ExpressionTreeNode v)
        {
            var n = v;
            // The climb runs while the parent is a second-level indexer. With no such parent, v
            // itself is returned.
            while (n.parent != null && n.parent.IsArray2ndLevelIndexer())
                n = n.parent;
            return n;
        }

        internal static ExpressionTreeNode GetArrayIndexerMemberRefRootNode(ExpressionTreeNode v)
        {
            var n = v;
            // Member references are also climbed, so the root covers indexing mixed with member
            // access.
            while (n.parent != null &&
                   (n.parent.IsArray2ndLevelIndexer() || n.parent.IsMemberReference()))
                n = n.parent;
            return n;
        }


        internal static bool IsDerivationSuccessful(ExpressionTreeNode result)
        {
            // A null result, or a result that is still an unresolved differentiation or adjoint
            // call, counts as a failure.
            return result != null && !(result.IsFunction(out string name) &&
                                       (name == "$diff" || name == "$diffmul" ||
                                        name == "$diffrmul" || name == "$diffeval" ||
                                        name == "$diffmuleval" || name == "$adjoint"));
        }

        internal static bool CheckBranchConditions(Quasar.CompMath.ControlFlow_v1.ControlStructure cs,
                                                               HashSet<ExpressionTreeNode> dependentVariables,
                                                               HashSet<string> derivVarNames)
        {
            switch (cs.Type)
            {
                case Quasar.CompMath.ControlFlow_v1.ControlStructureTypes.IfBlock:
                    var branch = (Quasar.CompMath.ControlFlow_v1.IfBlock)cs;
                    break;
                case Quasar.CompMath.ControlFlow_v1.ControlStructureTypes.WhileLoop:
                case Quasar.CompMath.ControlFlow_v1.ControlStructureTypes.RepeatLoop:
                    var loop = (Quasar.CompMath.ControlFlow_v1.WhileLoop)cs;
                    // Only while and repeat loop conditions are checked here.
                    CheckBranchCondition(loop.condition, loop.conditionLineNumber, dependentVariables, derivVarNames);
                    break;
            }
            return true;
        }

        internal static void CheckBranchCondition(ExpressionTreeNode condition, Quasar.Compiler.LineNumberRange lineNumber, HashSet<ExpressionTreeNode> dependentVariables, HashSet<string> derivVarNames)
        {
            // conditions must not have any active variables and be completely composed of constant expressions.
            if (IsInactiveExpression(condition, dependentVariables, derivVarNames) == false)
            {
                throw new AutoDiffException(
                    "Line {0}: condition `{1}` has active variables and currently cannot be handled by the backward differentiation. Consider converting the branch into a differentiable expression.",
                    lineNumber.ToString(), condition.ToString());
            }
        }

        internal static bool EraseMemoryAllocationInstructions(Quasar.CompMath.ControlFlow_v1.ControlStructure cs,
            Dictionary<ExpressionTreeNode, VariableClassifiers> varClassifiers)
        {
            // erase all variable initialization statements.
            foreach (var block in cs.children.OfType<ControlFlow_v1.InstructionBlock>())
            {
                InstructionNode next;
                // next is read before a removal so that iteration can continue. block.End is an
                // exclusive end marker.
                for (var instr = block.First; instr != block.End; instr = next)
                {
                    next = instr.Next;
                    if (IsVariableInitialization(instr, false))
                    {
                        block.Remove(instr);
                    }
                }
            }

            return false;
        }

        internal static bool EraseInactiveInstructions(Quasar.CompMath.ControlFlow_v1.ControlStructure cs,
                                                                    HashSet<ExpressionTreeNode> dependentVariables, HashSet<string> derivVarNames)
        {
            // erase inactive instructions.
            foreach (var block in cs.children.OfType<ControlFlow_v1.InstructionBlock>())
            {
                InstructionNode next;
                for (var instr = block.First; instr != block.End; instr = next)
                {
                    next = instr.Next;

                    // no dependence on derivative variables /or/ no output variables => delete statement.
                    if (instr.Type == InstructionTypes.II_EXPRESSION &&
                        IsInactiveExpression(instr.Expr, dependentVariables, derivVarNames))
                    {
                        block.Remove(instr);
                    }
                }
            }

            return true;
        }
    }
}
