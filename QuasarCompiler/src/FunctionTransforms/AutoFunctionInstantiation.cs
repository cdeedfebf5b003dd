using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.TypeSystem;
using EvalStack = Quasar.Compiler.Compiler.EvaluationStack;
using VariableInfo = Quasar.Compiler.Compiler.VariableInfo;
using Quasar.Compiler.CodeFactory.ControlFlow;

namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// Automatically instantiates generic functions based on the callinginformation (static types, constants, ...)
    /// </summary>
    [FunctionTransform("Automatic function instantiator")]
    [System.ComponentModel.Description("Automatically instantiates generic functions based on the callinginformation (static types, constants, ...)")]
    public class AutoFunctionInstantiation: FunctionTransformBase
    {
        /// <summary>
        /// This stack is there, so we don't apply auto instantiation on operations outside of a PostProcessing step
        /// </summary>
        private Stack<bool> postProcessingState = new Stack<bool>(new bool[]{ false });


        public AutoFunctionInstantiation()
        {

        }

        /// <summary>
        /// Returns true when any instruction, reduction or kernel call was rewritten. The result
        /// ORs the outcome of every sub-step, so a single successful rewrite anywhere makes the
        /// whole pass report a change.
        /// </summary>
        public override bool StreamProcess(FunctionTransformData ftd)
        {
            bool modified = false;

            //Automatic function instantiation
            InstructionNode[] instructions = ftd.codeBlock.Range.LocalStatements.ToArray();

            // The array was copied from the range before any rewriting, so the loop always visits
            // the statements that existed when the pass started.
            foreach (InstructionNode ins in instructions)
            {
                // Nop instructions are skipped before the compiler's current instruction is set,
                // so they never become the current instruction.
                if (ins.IsNop()) continue;

                // Set before each lookup so that variable resolution and any errors raised while
                // handling this node run with this instruction as the current one.
                ftd.compiler.SetCurrentInstruction(ins);


                // Only expression statements and keyword statements are inspected. Every other
                // instruction type passes through unchanged.
                switch (ins.Type)
                {
                        //Function call
                    case InstructionTypes.II_EXPRESSION:
                        {
                            ExpressionTreeNode expr = ins.Expr;

                            if (expr != null)
                            {
                                // Plain expression statements pass true for
                                // generateInstantiationErrors. A call to a function flagged
                                // RequiresSpecialization that cannot be specialized may therefore
                                // raise an error here.
                                modified |= AutomaticFunctionInstantiationForNode(ftd.compiler, ftd.FunctionDescriptor, expr, true);
                            }
                        }

                        break;
                    case InstructionTypes.II_KEYWORD:
                        {
                            // Reductions get two attempts: first a per-type-class-option pass on
                            // copies of the calls, then a direct pass over the replacement
                            // expression with errors suppressed.
                            if (ins.IsReduction())
                            {
                                InstructionNodes.Reduction redInstr = ins as InstructionNodes.Reduction;

                                // A reduction flagged FixedReplacement keeps its replacement
                                // expression as written, and neither attempt runs for it.
                                if ((redInstr.ReductionFlags & ExpressionTreeNode.Flags.FixedReplacement)==0)
                                {
                                    modified |= AutomaticFunctionInstantiationInReduction(ftd.compiler, ftd.FunctionDescriptor, redInstr);

                                    if (AutomaticFunctionInstantiationForNode(ftd.compiler, ftd.FunctionDescriptor, redInstr.ReplacementExpr, false))
                                    {
                                        // The replacement expression was changed in place, so
                                        // UpdateExpression is called to bring the reduction's own
                                        // derived form back in line with the new call names.
                                        redInstr.UpdateExpression();
                                        modified = true;
                                    }
                                }
                            }
                            else
                            {
                                var keywordInstr = ins as InstructionNodes.Keyword;
                                // Of all keywords, only return and throw are handled, because they
                                // are the ones whose Expr is searched for calls here.
                                if (keywordInstr.keyword == KeywordTypes.KW_RETURN
                                ||  keywordInstr.keyword == KeywordTypes.KW_THROW)
                                {
                                    ExpressionTreeNode expr = ins.Expr;

                                    if (expr != null)
                                    {
                                        modified |= AutomaticFunctionInstantiationForNode(ftd.compiler, ftd.FunctionDescriptor, expr, true);
                                    }
                                }
                            }
                            break;
                        }
                }
            }

            // The kernel-call expansion below runs only when the function being transformed is a
            // kernel function.
            if (ftd.FunctionDescriptor.functionType == FunctionTypes.KernelFunction)
            {
                // The body is taken from the parent context. If that context has no function body
                // and no global list, the range is null and the kernel step is skipped.
                InstructionRange functionBody = GetBodyRange(ftd.parentContext);

                if (functionBody != null)
                {
                    // PushRange limits the enumeration to the caller's body. PopRange must follow
                    // before any rewriting, because the rewrite pushes ranges of its own.
                    ftd.codeBlock.PushRange(functionBody);

                    // Calls to both names are gathered and materialized into an array first, so
                    // the insertions made by ManuallySpecializeKernelFunction do not disturb the
                    // enumeration.
                    var calls = ftd.codeBlock.EnumFunctionCallsByInstruction("parallel_do")
                        .Concat(ftd.codeBlock.EnumFunctionCallsByInstruction("serial_do"))
                        .ToArray();

                    ftd.codeBlock.PopRange();

                    foreach (var call in calls)
                    {
                        InstructionNodes.Function kernelFunction;
                        // A call is handled only when its last argument resolves to this very
                        // kernel function. Calls that launch other kernels are skipped.
                        if(!GetKernelFunction(ftd.compiler, call.Expr, out kernelFunction) || kernelFunction != ftd.function)
                            continue;

                        // The "specialize" attribute is looked up in the kernel's own body
                        // (ftd.Body), not in the caller's range where the launch call lives.
                        ftd.codeBlock.PushRange(ftd.Body);

                        CodeAttribute attr = ftd.codeBlock.EnumCodeAttributes().FirstOrDefault(c => c.name == "specialize");
                        ftd.codeBlock.PopRange();

                        // Expansion needs the attribute's "args" parameter. An attribute without
                        // args leaves the call unchanged.
                        if (attr != null && attr.@params["args"] != null)
                        {
                            ftd.codeBlock.PushRange(functionBody);
                            // The caller's body range is pushed again because the rewrite inserts
                            // the new if/else block next to the call instruction in that range.
                            modified |= ManuallySpecializeKernelFunction(ftd, kernelFunction, call.Expr, call.Ins,
                                (ExpressionTreeNode) attr.@params["args"]);

                            ftd.codeBlock.PopRange();

                            ftd.codeBlock.PushRange(ftd.Body);

                            // The "specialize" attributes are then filtered out of the kernel body
                            // with CodeAttributeAction.Delete once the call has been expanded.
                            ftd.codeBlock.FilterCodeAttributes(attr2 => 
                                attr2.name == "specialize" ? CodeAttributeAction.Delete : CodeAttributeAction.None, 
                                true);

                            ftd.codeBlock.PopRange();
                        }
                    }
                }
            }

            return modified;
        }

        /// <summary>
        /// Deletes every "auto_specialize" code attribute in the block, then runs the normal
        /// StreamProcess with the post-processing flag set.
        /// </summary>
        public override bool PostProcess(FunctionTransformData ftd)
        {
            try
            {
                // Pushing true marks post-processing. In that mode LocateFunctionImplementation no
                // longer fails a host call that has both host and device overload candidates.
                this.postProcessingState.Push(true);

                ftd.codeBlock.FilterCodeAttributes(
                    attr => attr.name == "auto_specialize" ? CodeAttributeAction.Delete : CodeAttributeAction.None, 
                    false);

                return StreamProcess(ftd);
            }
            finally
            {
                // The pop sits in finally, so the flag is restored even when StreamProcess throws.
                // The stack was created holding one false, so Peek outside PostProcess sees false.
                this.postProcessingState.Pop();
            }
        }

        /// <summary>
        /// Picks the instruction range to scan for kernel launches. A function context yields that
        /// function's body, and a global context yields its whole instruction list.
        /// </summary>
        private static InstructionRange GetBodyRange(Compiler.Context context)
        {
            var function = context.First as InstructionNodes.Function;

            if (function != null)
            {
                return function.Body;
            }
            if (context.IsGlobalContext && context.First.List != null)
            {
                return context.First.List.All;
            }

            // Returning null makes StreamProcess skip the kernel expansion entirely.
            return null;

        }

        /// <summary>
        /// Resolves the kernel passed to a launch call. The kernel is taken to be the last child of
        /// the call, and it must be a variable whose defining instruction is a function definition.
        /// </summary>
        private static bool GetKernelFunction(Compiler compiler, ExpressionTreeNode parallelDo, out InstructionNodes.Function function)
        {
            // A launch with fewer than two children cannot name a kernel, so the out value is null
            // and false is returned.
            if (parallelDo.children.Length < 2)
            {
                function = null;
                return false;
            }

            var child = parallelDo.children.Last().symbol;

            VariableInfo varInfo;
            // The last child must be a variable symbol the compiler can locate. A literal or
            // another expression in that position results in false.
            if (child.type == SymbolTypes.Variable && compiler.LocateVariable((string)child.value, out varInfo))
            {
                if ((function = varInfo.definingInstruction as InstructionNodes.Function) != null)
                {
                    return true;
                }
            }

            function = null;
            return false;
        }

        /// <summary>
        /// Rewrites every call inside one expression tree to a specialized instance where possible,
        /// and returns whether anything changed. The tree is visited children first, so inner calls
        /// are renamed and retyped before the calls that contain them.
        /// </summary>
        private bool AutomaticFunctionInstantiationForNode(Compiler compiler, FunctionDescriptor parentFd, ExpressionTreeNode node, bool generateInstantiationErrors)
        {
            var stack = compiler.Stack;
            bool modified = false;
            // Host callers and device callers select different overload sets in
            // LocateFunctionImplementation, so the caller's function type is captured once here.
            bool isHostFunction = (parentFd.functionType == FunctionTypes.HostFunction);

            node.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, n =>{

                string functionName;

                //Function symbol
                if (n.IsFunction(out functionName) && !string.IsNullOrEmpty(functionName))
                {
                    VariableInfo varInfo;

                    //Lookup function
                    if (LocateFunctionImplementation(compiler, functionName, n.children.Select(c=>c.TypeInfo).ToArray(), isHostFunction, out varInfo))
                    {
                        //Check specialization constraints
                        List<ExpressionTreeNode> arguments = new List<ExpressionTreeNode>(n.children); //children of n could be removed by 'DetermineSpecializationConstraints'
                        QTypeInfo returnType;

                        if (AutomaticFunctionSpecialization(compiler, parentFd, arguments, varInfo, ref functionName, 
                            out returnType, generateInstantiationErrors))
                        {
                            // The node takes the specialized return type, so the enclosing node
                            // sees the right argument type when it is visited next.
                            n.TypeInfo = returnType;

                            n.children = arguments.ToArray();
                            // The symbol is rebuilt with the new name and the new argument count.
                            // For example, f(x, lam) with lam inlined by a constraint becomes a
                            // one-argument call to the instance's name.
                            n.symbol.Set(new Symbol(SymbolTypes.Function, functionName, arguments.Count));

                            modified = true;
                        }
                    }
                }

                //Lambda expression symbol
                else if (n.symbol.type == SymbolTypes.Function2ndLevelEval && n.children[0].symbol.type == SymbolTypes.Variable)
                {
                    // A second-level evaluation node holds the callee in child 0 and the arguments
                    // after it. Only the form where child 0 is a plain variable is handled.
                    functionName = n.children[0].GetVariableName();

                    VariableInfo varInfo;
                    if (LocateFunctionImplementation(compiler, functionName, n.children.Skip(1)
                        .Select(c => c.TypeInfo).ToArray(), isHostFunction, out varInfo))
                    {
                        // The callee child is left out of the argument list. On success the node
                        // becomes an ordinary function call with just the remaining arguments as
                        // children.
                        var arguments = new List<ExpressionTreeNode>(n.children.Skip(1));
                        QTypeInfo returnType;

                        if (AutomaticFunctionSpecialization(compiler, parentFd, arguments, varInfo, ref functionName, 
                            out returnType, generateInstantiationErrors))
                        {
                            n.symbol.Set(new Symbol(SymbolTypes.Function, functionName, arguments.Count));
                            n.children = arguments.ToArray();
                            n.TypeInfo = returnType;

                            modified = true;
                        }
                    }
                }

                //Generic function instantiation with static type parameters
                else if ((n.symbol.type == SymbolTypes.ArrayIndexer) && 
                    ((n.type.type == QValue.Types.QVT_VOID) || (n.type.type == QValue.Types.QVT_FUNCTION) || (n.type.type == QValue.Types.QVT_FUNCTION)) && 
                    (n.children.All(c => c.TypeInfo.IsStatic)) && (n.children.Length > 0))
                {
                    // Handles an indexer node f[...] whose index children are all static, treating
                    // them as type parameters of a generic function. On success the node becomes a
                    // plain variable reference to the instance, with no children.
                    functionName = (string)n.symbol.value;

                    // The function's name is evaluated as a variable reference to obtain the
                    // function value whose descriptor lists the type arguments.
                    var varref = stack.Evaluate(new QValue(QValue.Types.QVT_VARIABLE_REF, functionName), false, false);
                    if (AutomaticFunctionInstantiation(compiler, varref, n.children.ToArray(), ref functionName))
                    {
                        modified = true;

                        n.symbol.Set(new Symbol(SymbolTypes.Variable, functionName));
                        n.children = null;
                    }
                }
                else if ((n.symbol.type == SymbolTypes.ArrayIndexer) && 
                    ((n.type.type == QValue.Types.QVT_VOID) || (n.type.type == QValue.Types.QVT_FUNCTION) || (n.type.type == QValue.Types.QVT_FUNCTION)) && 
                    (n.children[0].symbol.type == SymbolTypes.Variable) && 
                    ((n.children[0].type.type == QValue.Types.QVT_FUNCTION) || (n.children[0].type.type == QValue.Types.QVT_FUNCTION)) && 
                    (n.children.Length > 1) && (n.children.Skip(1).All(c => c.TypeInfo.IsStatic)))
                {
                    // Handles an indexer whose child 0 is a function-typed variable, with at least
                    // one further child and all further children static. Those further children
                    // are the type parameters; child 0 only supplies the function name.
                    functionName = n.children[0].GetFunctionName();
                    var func = stack.Evaluate(new QValue(QValue.Types.QVT_VARIABLE_REF, functionName), false, false);

                    if (AutomaticFunctionInstantiation(compiler, func, n.children.Skip(1).ToArray(), ref functionName))
                    {
                        modified = true;

                        n.symbol.Set(new Symbol(SymbolTypes.Variable, functionName));
                        n.children = null;
                    }
                }
                else if (n.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
                {
                    // The lambda definition end is the one node for which the visitor callback
                    // returns false; every other node returns true.
                    return false;
                }

                return true;
            });

            return modified;
        }

        /// <summary>
        /// Finds the function a call by name and argument types should resolve to. It first
        /// considers overload reductions that have a replacement; with none, it falls back to a
        /// plain variable lookup by the same name.
        /// </summary>
        private bool LocateFunctionImplementation(Compiler compiler, string functionName, 
            QTypeInfo[] argTypes, bool isHostFunction, out VariableInfo varInfo)
        {
            bool isPostProcessing = postProcessingState.Peek();

            var overloads = compiler.ExpressionOptimizer.FindFunction(functionName, argTypes.Length)
                .Where(overload => overload.replacementExpression != null)
                .ToArray();

            if (overloads.Length == 0)
            {
                //lookup variable context
                return compiler.LocateVariable(functionName, out varInfo);
            }

            // A candidate must be an overload reduction with matching name and arity, and its
            // where clause must be allowed in a device caller. Every argument type must comply
            // exactly with its parameter, and the replacement must be a call with the same arity.
            // For a zero-argument call the per-argument check is empty and passes.
            overloads = overloads.Where(red =>
                    red.searchExpression.IsFunction(functionName, argTypes.Length) &&
                    red.searchExpression.flags.HasFlag(ExpressionTreeNode.Flags.IsOverloadReduction)
                    && (isHostFunction || red.whereClause == null || Compiler.IsDeviceWhereClause(red.whereClause))
                    && argTypes.Zip(red.searchExpression.children, (argType, param)
                        => CheckType(argType.CompareToSpecification(param.TypeInfo)) &&
                           red.replacementExpression.symbol.type == SymbolTypes.Function &&
                           red.replacementExpression.children.Length == argTypes.Length).All(a => a)
            ).ToArray();

            if (overloads.Length == 0)
            {
                //lookup variable context
                return compiler.LocateVariable(functionName, out varInfo);
            }

            // Outside post-processing, a host caller that still sees both device and host
            // candidates gets false. Such a call stays unresolved until the PostProcess run.
            if (isHostFunction && !isPostProcessing)
            {
                bool anyDevice = overloads.Any(ov => Compiler.IsDeviceWhereClause(ov.whereClause));
                bool anyHost = overloads.Any(ov => !Compiler.IsDeviceWhereClause(ov.whereClause));

                if (anyDevice && anyHost)
                {
                    varInfo = null;
                    return false;
                }
            }

            // Keeps the candidates whose where clause matches the caller's side: device clauses
            // for device callers and non-device clauses for host callers.
            var semOverloads = overloads.Where(ov =>
                    (!isHostFunction && Compiler.IsDeviceWhereClause(ov.whereClause)) ||
                    (isHostFunction && !Compiler.IsDeviceWhereClause(ov.whereClause))
            ).ToArray();

            // Only a single remaining candidate is accepted. Its replacement call's function name
            // is then located as a variable. Zero or several candidates give false.
            if (semOverloads.Length == 1)
            {
                string innerFunc = semOverloads[0].replacementExpression.GetFunctionName();

                //lookup variable context
                return compiler.LocateVariable(innerFunc, out varInfo);
            }

            varInfo = null;
            return false;
        }

        /// <summary>
        /// Accepts exact matches only; any other result would widen or mismatch the argument,
        /// so it rejects the rule.
        /// </summary>
        private static bool CheckType(TypeComparisonResult result)
        {
            return result == TypeComparisonResult.Comply;
        }

        /// <summary>
        /// Tries to replace a call to the located function with a specialized one, and returns true
        /// with the new name and return type when that happens. The callee must carry a
        /// FunctionDescriptor as its value, otherwise nothing is done.
        /// </summary>
        private bool AutomaticFunctionSpecialization(Compiler compiler, FunctionDescriptor parentFd,
            List<ExpressionTreeNode> arguments, VariableInfo functionVariableInfo, ref string functionName, 
            out QTypeInfo returnType, bool generateInstantiationErrors)
        {
            FunctionDescriptor fd = functionVariableInfo.type.value as FunctionDescriptor;

            if (fd == null)
            {
                returnType = null;
                return false;
            }

            Compiler.Context definingContext = functionVariableInfo.definingContext;

            bool isDeviceContext = Compiler.IsSpecializableFunction(parentFd);
           
            // The callee's declared return type is the default. DetermineSpecializationConstraints
            // receives it by reference and replaces it whenever it renames the call.
            returnType = GetReturnType(fd.typeInfo);

            if (DetermineSpecializationConstraints(compiler, fd, parentFd, generateInstantiationErrors, 
                ref functionName, definingContext, functionVariableInfo, arguments, ref returnType))
            {
                return true;
            }

            IEnumerable<ReductionDefinition> overloads;
            // Covers a device function declared in another module that is neither specialized nor
            // marked as needing it, and has no matching reduction for these arguments. Such a
            // function is specialized with the constraint True, binding no parameter.
            if (fd.functionType == FunctionTypes.DeviceFunction
                && fd.declaring_module != compiler.Program.module_name
                && !fd.flags.HasFlag(FunctionFlags.Specialized)
                && !fd.flags.HasFlag(FunctionFlags.RequiresSpecialization)
                && !compiler.ExpressionOptimizer.FunctionExists(fd.name, 
                    ExpressionTreeNodeUtils.MakeFunctionExpr(
                        fd.name, QTypeInfo.Unspecified, 
                        arguments.ToArray()), out overloads))
            {
                var variable = ExpressionTreeNodeUtils.MakeVariableRef(fd.name);

                compiler.CoreMetaFunctions.Specialize(variable, BooleanExpr.True, true);

                // Specialize rewrote the variable reference, so the instance's name and type are
                // read back from it.
                functionName = variable.GetVariableName();
                returnType = GetReturnType(variable.TypeInfo);

                return true;
            }

            //Work around for now, still considered hideous
            if(isDeviceContext && (fd.flags & (FunctionFlags.RequiresSpecialization | FunctionFlags.RequiresSpecialization)) > 0
                && (parentFd.flags & FunctionFlags.AutoInline) == 0)
            {
                // When no rewrite happened in a specializable caller and the callee needs
                // specialization, the caller itself is marked as requiring specialization, unless
                // it is flagged AutoInline. The call is left as it is.
                compiler.RequireSpecialization(parentFd, 
                    $"call to function `{fd.name}` requires specialization", true, true);
            }

            return false;
        }

        /// <summary>
        /// Builds one constraint per argument and, if any result, specializes the callee with their
        /// conjunction. Function-valued arguments become equality constraints, so they are inlined
        /// and dropped from the call. Static arguments and suitable matrix arguments become type
        /// constraints. Returns true when functionName and returnType were changed.
        /// </summary>
        private bool DetermineSpecializationConstraints(Compiler compiler, FunctionDescriptor fd, 
            FunctionDescriptor parentFd, bool generateInstantiationErrors, ref string functionName, 
            Compiler.Context definingContext, VariableInfo functionVariableInfo, List<ExpressionTreeNode> arguments,
            ref QTypeInfo returnType)
        {
            bool modified = false;
            bool containsLambdaExpr = false;

            // The global context is recognised by the name "$global$". There, aggressive
            // specialization does not apply, and a failure returns quietly instead of raising
            // errors.
            bool isGlobalContext = parentFd.name == "$global$";
            bool isDeviceContext = Compiler.IsSpecializableFunction(parentFd);

            // Specialization is attempted under any of three conditions: aggressive specialization
            // outside the global context, a callee flagged RequiresSpecialization or
            // GenericFunction, or an argument that is a generic device function. A device function
            // argument also qualifies when the callee comes from another module.
            if ((compiler.Settings.EnableAggressiveSpecialization && !isGlobalContext) ||
                ((fd.flags & (FunctionFlags.RequiresSpecialization | FunctionFlags.GenericFunction | FunctionFlags.RequiresSpecialization)) > 0 ||
                arguments.Any(arg => IsGenericDeviceFunction(arg) ||
                (fd.declaring_module != compiler.Program.module_name && IsDeviceFunction(arg)))))
            {
                // A callee with no parameters has nothing to constrain.
                if (fd.inArgs.Length == 0) return false;

                if (fd.flags.HasFlag(FunctionFlags.NotSpecializable) || fd.flags.HasFlag(FunctionFlags.Specialized))
                    return false;

                List<BooleanExpr> newConstraints = new List<BooleanExpr>();
                int argsIdx = 0;

                // A count mismatch is allowed only through spread expansion or optional
                // parameters. For example, with four parameters of which one has a default, three
                // or four arguments pass, while two or five throw.
                if (arguments.Count != fd.inArgs.Length)
                {
                    int numOptional = fd.inArgs.Count(arg => arg.defaultValue != null);

                    if (arguments.Any(a => a.symbol.IsOperator(OperatorTypes.OP_SPREAD)))
                    {
                        if (!ExpandArguments(arguments, fd.typeInfo.inArgTypes))
                            return false;
                    }


                    if (arguments.Count < fd.inArgs.Length - numOptional
                        || arguments.Count > fd.inArgs.Length)
                        throw new GenericCompilerException(
                            "Invalid number of arguments for generic function specialization of `{0}` (got {1}, expected {2})!",
                            functionName, arguments.Count, fd.inArgs.Length);
                }

                // remaining mirrors arguments but loses the entries that are inlined. remainingIdx
                // is decremented on each removal, so remaining[remainingIdx] stays the same node
                // as arguments[argsIdx]. With [x, lam, y] and lam removed, the next step reads
                // remaining[1] = y while argsIdx is 2.
                List<ExpressionTreeNode> remaining = new List<ExpressionTreeNode>(arguments);
                List<string> errors = null;
                int remainingIdx = 0;

                for (; argsIdx < arguments.Count; remainingIdx++, argsIdx++)
                {
                    // The type is copied so that stripping const or changing flags for a
                    // constraint never alters the argument node's own TypeInfo.
                    var type = remaining[remainingIdx].TypeInfo.Copy();

                    var name = fd.inArgs[argsIdx].name;
                    bool wasConst = type.IsStatic;

                    if (fd.inArgs[argsIdx].type.typeSpec == QValue.Types.QVT_FUNCTION
                        || type.typeSpec == QValue.Types.QVT_FUNCTION)
                    {
                        // A function-valued argument is inlined through an equality constraint
                        // when inlining is enabled and the argument is visible from the callee's
                        // defining context. If not, it stays an argument and an error message is
                        // recorded.
                        if (compiler.autoInlining && compiler.Settings.LambdaExpressionInlining != LambdaExpressionInlining.Never
                            && IsVisibleFromContext(compiler, definingContext, arguments[argsIdx]))
                        {
                            //does not generate specialized function -> inline
                            //can result in scoping issues, but this should be checked
                            newConstraints.Add(Compiler.EqualityConstraint(name, arguments[argsIdx]));

                            remaining.RemoveAt(remainingIdx--);
                        }
                        else
                        {
                            containsLambdaExpr = true;
                            (errors = errors ?? new List<string>()).Add("Inlining is disabled");
                        } 
                    }
                    else if (fd.inArgs[argsIdx].type.typeSpec == QValue.Types.QVT_CELLMATRIX
                        && fd.inArgs[argsIdx].type.GetElementType().typeSpec == QValue.Types.QVT_FUNCTION
                        && type.typeSpec == QValue.Types.QVT_CELLMATRIX
                        && type.GetElementType().typeSpec == QValue.Types.QVT_FUNCTION)
                    {
                        // For a cell matrix of functions, visibility is checked for every argument
                        // of the call, not just this one. The visibility requirement is waived
                        // when the callee is flagged RequiresSpecialization.
                        if (compiler.autoInlining && compiler.Settings.LambdaExpressionInlining != LambdaExpressionInlining.Never
                            && (arguments.All(func=>IsVisibleFromContext(compiler, definingContext, func))
                                || fd.flags.HasFlag(FunctionFlags.RequiresSpecialization)))
                        {
                            newConstraints.Add(Compiler.EqualityConstraint(name, arguments[argsIdx]));

                            remaining.RemoveAt(remainingIdx--);
                        }
                        else
                        {
                            (errors = errors ?? new List<string>()).Add("Inlining is disabled");
                        }
                    }
                    else if (IsVectorMatrixSizeNarrowing(type, fd.inArgs[argsIdx].type) &&
                             functionVariableInfo.definingInstruction is InstructionNodes.Function &&
                             FunctionHasNoWriteAccessesForArg(
                                 ((InstructionNodes.Function) functionVariableInfo.definingInstruction).localVariables,
                                 name))
                    {
                        // Special case for turning a narrower vector/matrix into specialized size
                        switch (fd.inArgs[argsIdx].type.GetElementType().SpecificationMatches(type.GetElementType()))
                        {
                            // Reached when the argument has an inferred matrix size and the
                            // parameter has none, and the callee never writes that parameter. The
                            // element-type comparison decides the Shared flag: Comply sets it,
                            // ConstantMismatch clears it, a float precision mismatch leaves it
                            // alone, and any other result skips the argument.
                            case TypeComparisonResult.Comply:
                                type.flags |= QTypeInfo.Flags.Shared;
                                break;

                            case TypeComparisonResult.ConstantMismatch:
                                type.flags &= ~(QTypeInfo.Flags.Shared | QTypeInfo.Flags.Shared);
                                break;

                            case TypeComparisonResult.FloatPrecisionMismatch:
                                break; // no difference ("matrix<narrower_element_type>(N,M)" = "matrix<float>(N,M)")

                            default:
                                // continue still runs the loop increment, so both indices advance
                                // and this argument adds no constraint.
                                continue; // unknown case / types are not compatible

                        }

                        // const is removed so that the type constraint carries the argument's size
                        // but not its constness.
                        type.access_modifier &= ~AccessModifiers.@const;
                        newConstraints.Add(Compiler.TypeConstraint(name, type));
                    }
                    else if (fd.inArgs[argsIdx].type.IsStatic)
                        continue;
                    else if (wasConst)
                    {
                        // Parameters that are static themselves are skipped without a constraint.
                        // For a static argument, the constraint uses the argument's type with
                        // const removed, and AllowUnderspecified is taken from the parameter
                        // rather than from the argument.
                        type.access_modifier &= ~AccessModifiers.@const;
                        type.flags = (type.flags & ~QTypeInfo.Flags.AllowUnderspecified)
                                     | (fd.inArgs[argsIdx].type.flags & QTypeInfo.Flags.AllowUnderspecified);
                        newConstraints.Add(Compiler.TypeConstraint(name, type));
                    }
                    else if (generateInstantiationErrors
                             && fd.flags.HasFlag(FunctionFlags.RequiresSpecialization)
                             && !isDeviceContext)
                    {
                        // For a callee that requires specialization, called outside a device
                        // context with errors enabled: a constant argument is bound by value and
                        // removed from the call, and otherwise a specified type becomes a type
                        // constraint.
                        if (type.constantValue != null)
                        {
                            newConstraints.Add(Compiler.EqualityConstraint(name, arguments[argsIdx]));
                            remaining.RemoveAt(remainingIdx--);
                        }
                        else if (!type.Equals(QTypeInfo.Unspecified))
                        {
                            type.access_modifier &= ~AccessModifiers.@const;
                            type.flags = (type.flags & ~QTypeInfo.Flags.AllowUnderspecified)
                                         | (fd.inArgs[argsIdx].type.flags & QTypeInfo.Flags.AllowUnderspecified);
                            newConstraints.Add(Compiler.TypeConstraint(name, type));
                        }
                    }
                    else
                    {
                        // Any other argument cancels every constraint gathered so far. For
                        // example, a static first argument followed by an ordinary dynamic one
                        // leaves the call unspecialized.
                        newConstraints.Clear();
                        break;
                    }
                }


                if (newConstraints.Count > 0)
                {
                    //Synchronize the arguments list to the modified version. Needed for subsequent evaluation steps when
                    //Inlining new function to determine specialization constraints (s.a.)
                    if (arguments.Count != remaining.Count)
                    {
                        // The caller copies this list back into the node's children, so removed
                        // (inlined) arguments must disappear from it too.
                        arguments.Clear();
                        arguments.AddRange(remaining);
                    }

                    var functionRef = ExpressionTreeNodeUtils.MakeVariableRef(fd.name);

                    // Specialize takes the callee reference and the conjunction of all
                    // constraints, and rewrites the reference to name the resulting instance.
                    compiler.CoreMetaFunctions.Specialize(functionRef,
                        BooleanExpr.CreateAnd(newConstraints), true);

                    if (containsLambdaExpr)
                    {
                        // Lambda arguments that could not be inlined stay as arguments. Each
                        // dynamic one that is a variable is specialized to the matching parameter
                        // type of the new instance.
                        var ftype = functionRef.TypeInfo as FunctionTypeInfo;

                        for (argsIdx = 0; ftype != null && argsIdx < arguments.Count; argsIdx++)
                        {
                            if (fd.inArgs[argsIdx].type.typeSpec == QValue.Types.QVT_FUNCTION)
                            {
                                if (fd.inArgs[argsIdx].type.IsDynamic || arguments[argsIdx].TypeInfo.IsDynamic)
                                {
                                    if (arguments[argsIdx].symbol.type == SymbolTypes.Variable)
                                    {
                                        compiler.CoreMetaFunctions.Specialize(arguments[argsIdx], 
                                            (FunctionTypeInfo)ftype.inArgTypes[argsIdx], true);
                                    }
                                }
                            }
                        }
                    }

                    // A specialization result that is an inline lambda expression is rejected with
                    // an exception.
                    if (functionRef.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
                    {
                        throw new NotImplementedException(
                            "The result of the function specialization was an inline lambda expression. This is not yet supported.");
                    }

                    functionName = functionRef.GetVariableName();
                    returnType = GetReturnType(functionRef.TypeInfo);

                    modified = true;
                }
                else //Could not specialize, evaluate other cases here
                {
                    // In the global context an unsuccessful attempt simply reports no change.
                    if (isGlobalContext) return false;

                    //Error for user-defined specialize
                    if( !isDeviceContext && fd.flags.HasFlag(FunctionFlags.RequiresSpecialization)
                     && errors != null)
                    {
                        // The error lists each argument as name==value, using the parameter names
                        // in order, followed by the recorded reasons. ThrowErrors is then called.
                        compiler.LocalContext.RaiseError(
                            "Could not specialize function `{0}` with parameters `{1}` {2}", fd.name,
                            string.Join(" && ", arguments.Select((arg, index) => fd.inArgs[index].name + "==" + arg)),  
                            errors != null ? (": " + string.Join(", ", errors)) : string.Empty);

                        compiler.ThrowErrors(true);
                    }
                }
            }
            else if(functionName != functionVariableInfo.name)
            {
                // Return the non-specialized variable shadowing the (potentially) invalid builtin symbol
                functionName = functionVariableInfo.name;
                // When no specialization was attempted but the located variable's name differs
                // from the call's name, the call is renamed to that variable. This happens, for
                // example, when an overload reduction resolved the call to another function. The
                // unspecialized return type is used.
                returnType = GetReturnType(functionVariableInfo.TypeInfo);
                modified = true;
            }
            return modified;
        }


        /// <summary>
        /// Maps a function type to the type of a call's result. A non-function gives Unspecified,
        /// and a single output gives that output's type. Otherwise the result is a fixed 1×N cell
        /// of the outputs, for example 1×2 for two outputs and 1×0 for none.
        /// </summary>
        private static QTypeInfo GetReturnType(QTypeInfo typeInfo)
        {
            var ftype = typeInfo as FunctionTypeInfo;

            if (ftype == null)
                return QTypeInfo.Unspecified;

            if (ftype.outArgTypes.Length == 1) return ftype.outArgTypes[0];

            return FixedCellTypeInfo.Create(1, new[] { 1, ftype.outArgTypes.Length },
                ftype.outArgTypes, isReturnType: true);

        }

        /// <summary>
        /// True when the callee has no local entry for the parameter, or when none of the entry's
        /// recorded write accesses is set.
        /// </summary>
        private static bool FunctionHasNoWriteAccessesForArg(Dictionary<string, VariableInfo> localVariables, string argName)
        {
            VariableInfo argInfo;
            if (localVariables.TryGetValue(argName, out argInfo))
            {
                if (argInfo.writeAccesses.Any(w => w))
                    return false; // Not static arg, has write accesses
            }

            return true; // Static arg
        }

        /// <summary>
        /// True when both types have the same max_dims and are matrix types, the argument has an
        /// inferred size and the parameter has none. The element count must also exceed 1, and
        /// either the parameter is const or the count exceeds 64. For example, a 3×3 argument (9
        /// elements) qualifies only for a const parameter, while a 10×10 one (100) qualifies either
        /// way.
        /// </summary>
        private static bool IsVectorMatrixSizeNarrowing(QTypeInfo argType, QTypeInfo specType)
        {
            if (   argType.max_dims == specType.max_dims
                && argType.IsMatrixType()
                && specType.IsMatrixType()
                && argType.InferMatrixSize() != null
                && specType.InferMatrixSize() == null)
            {
                int numOfElements = argType.InferMatrixSize().Prod();

                return numOfElements > 1 && (((specType.access_modifier & AccessModifiers.@const) > 0)
                                             || numOfElements > 64);
            }

            return false;
        }

        /// <summary>
        /// Replaces each spread argument in place with the individual arguments it stands for,
        /// keeping the order. Non-spread arguments are copied through. Returns false for a spread
        /// it cannot expand, and the list is only cleared and refilled after every argument has
        /// been handled.
        /// </summary>
        private static bool ExpandArguments(List<ExpressionTreeNode> arguments, QTypeInfo[] inArgTypes)
        {
            var newArgs = new List<ExpressionTreeNode>();
            foreach (var arg in arguments)
            {
                if (arg.symbol.IsOperator(OperatorTypes.OP_SPREAD))
                {
                    var refNode = arg.children[0];
                    var typeInfo = refNode.TypeInfo;

                    // A spread of a matrix with a known typeLength becomes one indexer per
                    // element. For example, a spread of a length-3 vector v becomes v[0], v[1] and
                    // v[2], each typed with the element type.
                    if (typeInfo.typeSpec != QValue.Types.QVT_VOID
                     && typeInfo.IsMatrixType()
                     && typeInfo.typeLength != null)
                    {
                        var elementType = typeInfo.GetElementType();
                        for (int i = 0; i < typeInfo.typeLength.Value; i++)
                        {
                            var expr = new PostFixExpressionBuilder();
                            expr.val(refNode);
                            expr.constant(i);
                            expr.arrayIndexer(1, elementType);

                            newArgs.Add(expr);
                        }
                    }
                    else if (refNode.IsFunction("$unpack_obj"))
                    {
                        // A spread over $unpack_obj has child 0 followed by pairs of children, so
                        // 5 children give 2 fields. Each field becomes a three-argument
                        // $unpack_obj wrapped in its own spread, typed with the parameter type at
                        // the position it will occupy in the expanded list.
                        int numFields = (refNode.children.Length - 1) / 2;

                        for (int i = 0; i < numFields; i++)
                        {
                            var expr = new PostFixExpressionBuilder();
                            expr.val(refNode.children[0]);
                            expr.val(refNode.children[1 + 2 * i]);
                            expr.val(refNode.children[2 + 2 * i]);
                            expr.function("$unpack_obj", 3);
                            expr.op(OperatorTypes.OP_SPREAD, inArgTypes[newArgs.Count]);

                            newArgs.Add(expr);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    newArgs.Add(arg);
                }
            }
            arguments.Clear();
            arguments.AddRange(newArgs);

            return true;
        }

        /// <summary>
        /// Decides whether an argument can be inlined into a function defined in the given context.
        /// Non-variables always can, and unresolvable variables cannot. Lambda functions can
        /// whenever lambda inlining is enabled.
        /// </summary>
        private static bool IsVisibleFromContext(Compiler compiler, Compiler.Context functionDefiningContext,
            ExpressionTreeNode variable)
        {
            if (variable.symbol.type != SymbolTypes.Variable)
                return true;

            VariableInfo varInfo;
            if (!compiler.LocateVariable(variable.GetVariableName(), out varInfo))
                return false;

            var functionRef = varInfo.type.value as FunctionDescriptor;
            if (functionRef != null && ((functionRef.flags & FunctionFlags.Lambda) > 0)
             && compiler.autoInlining && compiler.Settings.LambdaExpressionInlining != LambdaExpressionInlining.Never)
            {
                return true;
            }

            var contexts = compiler.Contexts.ToArray();
            
            // Otherwise the positions of the two contexts in the compiler's context list are
            // compared. Array.IndexOf returns -1 for a missing context, so a function context
            // absent from the list makes any located variable visible.
            return Array.IndexOf(contexts, varInfo.definingContext) >= Array.IndexOf(contexts, 
                functionDefiningContext);
        }



        /// <summary>
        /// Instantiates a generic function from explicit type parameters given with indexer syntax.
        /// The parameter count must equal the descriptor's typeArgs count, and each parameter
        /// becomes an equality constraint on the matching type argument.
        /// </summary>
        private bool AutomaticFunctionInstantiation(Compiler compiler, QValue function, 
            ExpressionTreeNode[] typeParameters, ref string functionName)
        {
            var functionDescriptor = function.value as FunctionDescriptor;

            if (functionDescriptor == null || functionDescriptor.typeArgs.Length != typeParameters.Length)
                return false;

            List<BooleanExpr> constraints = new List<BooleanExpr>();

            for (int i = 0; i < typeParameters.Length; i++)
            {
                // A scalar constant is bound as a constant expression whose type is the
                // intersection of the argument type and the declared parameter type. For example,
                // f[3] for a scalar type argument N gives N == 3.
                if (typeParameters[i].TypeInfo.IsScalar() && typeParameters[i].TypeInfo.constantValue != null)
                {
                    constraints.Add(Compiler.EqualityConstraint(functionDescriptor.typeArgs[i].name,
                        Compiler.GetExpressionForConstant(typeParameters[i].TypeInfo.constantValue.Value,
                            QTypeInfo.IntersectTypes(typeParameters[i].TypeInfo,
                                functionDescriptor.typeArgs[i].paramType))));
                }
                else if (functionDescriptor.typeArgs[i].paramType.IsScalar())
                {
                    // A scalar type argument given a non-constant value raises an error. When the
                    // value is a variable reference, the message adds a hint about the const
                    // modifier.
                    compiler.LocalContext.RaiseError(
                        "Function instantiation of `{0}`: a constant value is expected for type parameter `{1}`.{2}",
                        functionName, functionDescriptor.typeArgs[i].name,
                        !typeParameters[i].IsVariableRef() ? string.Empty : " Hint: add the `: 'const` modifier to the variable definition."
                    );

                    compiler.ThrowErrors(true);
                }
                else
                {
                    // A non-scalar type argument is bound directly to the given expression.
                    constraints.Add(Compiler.EqualityConstraint(functionDescriptor.typeArgs[i].name, typeParameters[i]));
                }

            }

            // The reference uses the descriptor's refSymbol name when present, otherwise the
            // descriptor's name. Specialize then rewrites it, and its symbol value becomes the new
            // call name.
            var functionRef =
                ExpressionTreeNodeUtils.MakeVariableRef((string)functionDescriptor.refSymbol.value ??
                                                        functionDescriptor.name);

            compiler.CoreMetaFunctions.Specialize(functionRef, BooleanExpr.CreateAnd(constraints), true);

            functionName = (string)functionRef.symbol.value;

            return true;
        }

        /// <summary>
        /// Tries specialization inside a reduction's replacement by ranging over the single type
        /// class found in the reduction's context types. For each option of that class, every
        /// context variable gets its type with the class replaced by the option. Copies of the
        /// candidate calls are then type-inferred and instantiated.
        /// </summary>
        private bool AutomaticFunctionInstantiationInReduction(Compiler compiler, FunctionDescriptor parentFd,
            InstructionNodes.Reduction reduction)
        {
            var stack = compiler.Stack;
            bool autoSpecializationPossible = false;

            List<ExpressionTreeNode> nodes = new List<ExpressionTreeNode>();

            Dictionary<string, QTypeInfo> backup = new Dictionary<string, QTypeInfo>();
            Dictionary<QTypeInfo, QTypeInfo> backupList = new Dictionary<QTypeInfo, QTypeInfo>();
            TypeClass typeClass = null;
            Func<QTypeInfo, QTypeInfo> fixLambdaExpr = null;
            string[] keys = null;
            QTypeInfo[] values = null;

            // The reduction's context is pushed for the lookups below and popped in finally, so
            // the compiler's context stack is restored on every path.
            var context = reduction.PushContext(compiler);

            bool modified = false;

            try
            {
                reduction.ReplacementExpr.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, (n) => {

                    //Global function call
                    if (n.symbol.type == SymbolTypes.Function && n.children != null)
                    {
                        string functionName = (string)n.symbol.value;

                        var varref = stack.Evaluate(new QValue(QValue.Types.QVT_VARIABLE_REF, functionName), false, false);

                        var fd = varref.value as FunctionDescriptor;
                        if (fd != null)
                        {
                            // A call is a candidate when it is declared in the current module and
                            // either requires specialization or receives a generic device function
                            // that is not one of the search expression's variables. A call to a
                            // function with type arguments is a candidate wherever it is declared.
                            if (((fd.flags & FunctionFlags.RequiresSpecialization) > 0
                                || n.children.Any(c => IsGenericDeviceFunction(c)
                                            && (!c.IsVariableRef() ||
                                                     !reduction.SearchExpr.variables.ContainsKey(c.GetVariableName()))))
                                && fd.declaring_module == compiler.Program.module_name)
                            {
                                autoSpecializationPossible = true;
                                nodes.Add(n);
                            }
                            else if (fd.typeArgs.Length > 0)
                            {
                                autoSpecializationPossible = true;
                                nodes.Add(n);
                            }
                        }
                    }

                    return true;
                });

                // This first version of the substitution only searches types, recursing through
                // typeParameters, and records the first TypeClass it meets. Every further
                // TypeClass occurrence disables the attempt, even the same object met again.
                fixLambdaExpr = t =>
                {
                    var tc = t as TypeClass;
                    if (tc != null)
                    {
                        if (typeClass == null)
                        {
                            typeClass = tc;
                        }
                        else
                        {
                            autoSpecializationPossible = false;
                        }

                        return t;
                    }

                    if (t.typeParameters != null)
                    {
                        for (int i = 0; i < t.typeParameters.Length; i++)
                        {
                            t.typeParameters[i] = fixLambdaExpr(t.typeParameters[i]);
                        }
                    }

                    return t;
                };

                if (autoSpecializationPossible)
                {
                    // Keys and their current types are snapshotted, so each option starts from the
                    // same original types rather than from the previous option's substitution.
                    keys = context.Keys.ToArray();
                    values = keys.Select(k => context[k].TypeInfo).ToArray();

                    //Copy all lambda expressions in the context (if applicple)
                    foreach (var key in context.Keys)
                    {
                        var type = context[key].TypeInfo;
                        if (!backupList.ContainsKey(type))
                        {
                            backupList[type] = fixLambdaExpr(type.Copy());
                        }
                    }

                    //The outer typeclass determines what we range over
                    autoSpecializationPossible &= (typeClass != null);
                }

                if (autoSpecializationPossible)
                {
                    //Now select all possible types and check if we have a match
                    foreach (var option in typeClass.options)
                    {
                        // Per option, the substitution replaces every TypeClass with the option.
                        // It recurses through type parameters and through function input and
                        // output types, then normalizes the result.
                        fixLambdaExpr = t =>
                        {
                            var tc = t as TypeClass;
                            if (tc != null)
                            {
                                return option;
                            }

                            if (t.typeParameters != null)
                            {
                                for (int i = 0; i < t.typeParameters.Length; i++)
                                {
                                    t.typeParameters[i] = fixLambdaExpr(t.typeParameters[i]);
                                }
                            }

                            var ftype = t as FunctionTypeInfo;
                            if (ftype != null)
                            {
                                for (int i = 0; i < ftype.inArgTypes.Length; i++)
                                {
                                    ftype.inArgTypes[i] = fixLambdaExpr(ftype.inArgTypes[i]);
                                }
                                for (int i = 0; i < ftype.outArgTypes.Length; i++)
                                {
                                    ftype.outArgTypes[i] = fixLambdaExpr(ftype.outArgTypes[i]);
                                }
                            }

                            t = t.Normalize();

                            return t;
                        };

                        //Set all types to arg types
                        for (int i = 0; i < keys.Length; i++)
                        {
                            var key = keys[i];
                            var value = values[i];
                            // Each variable receives a fresh copy of its backed-up type with the
                            // option substituted, so no two variables share a mutated object.
                            value = fixLambdaExpr(backupList[value].Copy());

                            backup[key] = value;
                            context[key].TypeInfo = value;
                        }

                        foreach (var node in nodes)
                        {
                            var newNode = node.DeepCopy();
                            // Type inference is rerun on a deep copy under the substituted types
                            // before instantiation, with errors suppressed. The copies are
                            // discarded afterwards, so what persists is whatever the Specialize
                            // calls inside recorded in the compiler.
                            compiler.TypeInferenceForExpression(ref newNode);
                            modified |=
                                AutomaticFunctionInstantiationForNode(compiler, parentFd, newNode, false);
                        }
                    }
                }
            }
            finally
            {
                compiler.Contexts.Pop(true);
            }

            if (modified)
            {
                // UpdateExpression runs only when some option produced a change.
                reduction.UpdateExpression();
            }

            return modified;
        }

        /// <summary>
        /// True for a function-typed node whose type is a device function type that is also
        /// dynamic.
        /// </summary>
        private static bool IsGenericDeviceFunction(ExpressionTreeNode node)
        {
            if (node.type.type == QValue.Types.QVT_FUNCTION
                || node.type.type == QValue.Types.QVT_FUNCTION)
            {
                var fti = node.TypeInfo as FunctionTypeInfo;

                return fti != null
                       && fti.functionType == FunctionTypes.DeviceFunction
                       && fti.IsDynamic;
            }

            return false;
        }

        /// <summary>
        /// Like IsGenericDeviceFunction, but any device function type counts, dynamic or not.
        /// </summary>
        private static bool IsDeviceFunction(ExpressionTreeNode node)
        {
            if (node.type.type == QValue.Types.QVT_FUNCTION
                || node.type.type == QValue.Types.QVT_FUNCTION)
            {
                var fti = node.TypeInfo as FunctionTypeInfo;

                return fti != null
                       && fti.functionType == FunctionTypes.DeviceFunction;
            }

            return false;
        }

        /// <summary>
        /// Expands a kernel launch according to the kernel's "specialize" args expression. Each
        /// disjunction of that expression becomes one branch of an if/else-if chain holding a clone
        /// of the launch adjusted for that case. A final else keeps an unchanged clone, and the
        /// chain replaces the original instruction.
        /// </summary>
        private bool ManuallySpecializeKernelFunction(FunctionTransformData ftd, InstructionNodes.Function function, 
            ExpressionTreeNode parallelDo, InstructionNode ins, ExpressionTreeNode args)
        {
            // The attribute's expression is deep-copied and unlazified, so the kernel's stored
            // attribute is never changed by the substitutions below.
            args = args.DeepCopy();

            Compiler.Unlazify(args);

            var inArgs = ftd.FunctionDescriptor.inArgs;
            var argsArgs =
                inArgs.Where(KernelFunctionDefs.IsNotSpecialArg).ToArray();

            var parallelDoArgs = parallelDo.children;
            // The launch must have exactly one leading child, one child per non-special kernel
            // parameter in order, and the kernel as its last child. For example, with three such
            // parameters the call needs five children.
            if (parallelDoArgs.Length != 2 + argsArgs.Length)
                return false;

            var tvs = ins.TVS;
            TruthValueSystem.Proposition desiredProposition = tvs.ExpressionToPropositionSet(args, true);
            Dictionary<string, ExpressionTreeNode> replacementDict = 
                new Dictionary<string, ExpressionTreeNode>();

            Dictionary<string, int> lookup = new Dictionary<string, int>();
            foreach (var variable in desiredProposition.vars)
            {
                // Every variable in the proposition must name a non-special kernel parameter. If
                // even one does not, the whole expansion is abandoned.
                var paramIndex = Array.FindIndex(argsArgs, 
                    arg => arg.name == variable.GetVariableName());

                if (paramIndex < 0)
                    return false;

                // Parameter names map to the launch's actual argument expressions, so the
                // generated conditions test the caller's values. lookup records the child index of
                // each argument in the call.
                replacementDict[variable.GetVariableName()] = parallelDoArgs[1 + paramIndex];
                lookup[variable.GetVariableName()] = 1 + paramIndex;
            }

            // The path to the launch node lets the same node be found inside each cloned
            // instruction.
            var path = ins.Expr.GetPath(parallelDo);

            If ifElseBlock = null;
            foreach (var disj in BooleanExpr.GetDisjunctions(desiredProposition.expr))
            {
                CodeBlock.SubstituteExpressions(replacementDict, disj, false, false);

                var newIns = ins.Clone();
                var newExprNode = newIns.Expr.GetNodeByPath(path);

                var conj = new List<BooleanExpr>();
                foreach (ExpressionTreeNode lit in BooleanExpr.GetConjunctions(disj))
                {
                    string varName;
                    int index;

                    if (lit.symbol.IsOperator(OperatorTypes.OP_ASSIGN)
                     && lit.children[0].IsVariableRef(out varName)
                     && lookup.TryGetValue(varName, out index))
                    {
                        // A literal of the form name = value, for a mapped parameter, overwrites
                        // that argument in the clone with a copy of the value.
                        newExprNode.children[index].CopyFrom(
                            lit.children[1].DeepCopy()
                        );
                    }
                    else
                    {
                        conj.Add(new BooleanExpr(lit));
                    }
                }

                // The remaining literals are ANDed and applied to the kernel argument through a
                // $specialize call typed like that argument.
                if (conj.Count > 0)
                {
                    var specialize = new PostFixExpressionBuilder();
                    specialize.val(newExprNode.children.Last());
                    specialize.val(BooleanExpr.CreateAnd(conj));
                    specialize.function("$specialize", 2, 
                        newExprNode.children.Last().TypeInfo);

                    newExprNode.children.Last().CopyFrom(specialize);
                }

                // The first disjunction opens the if block and each later one adds an else-if, so
                // the branches are tested in the order GetDisjunctions returns them.
                if (ifElseBlock == null)
                {
                    ifElseBlock = new If(disj, ins.LineNumber);
                }
                else
                {
                    ifElseBlock.AppendElseIf(disj, ins.LineNumber);
                }

                ifElseBlock.Append(newIns);
            }

            // With no disjunctions nothing is inserted and the original launch stays.
            if (ifElseBlock == null)
                return false;

            // The final else keeps an unmodified clone, so values matching no case still run the
            // general kernel.
            ifElseBlock.AppendElse(ins.LineNumber);
            ifElseBlock.Append(ins.Clone());

            // The new block is inserted relative to the original instruction, which is then
            // removed, so the chain takes the launch's place.
            ftd.codeBlock.InsertBlock(ins, new CodeBlock(ifElseBlock.Range));
            ftd.codeBlock.RemoveRange(InstructionRange.Single(ins));

            return true;
        }
    }
}
