/*
 * Translates calls, cell constructors, member accesses, runtime attributes and lambdas into C++
 * source templates on a code block's expression stack. Each public Push method pops its operands
 * with ReadArgs. It builds a template whose numbered placeholders are filled later by the argument
 * expressions, and pushes a single result expression, often wrapped in an AutoCastExpression.
 * Calls to user functions, function values and builtins use separate paths, with PushFunctionCall
 * delegating to the others. The counter lazyExpressions is shared between PushLazyExpression,
 * EndLazyExpression and PushFunction2ndLevelCall. Lambda generation opens a nested context and
 * code block and closes them before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.Cpp
{
    partial class HLCppBackend
    {
        /// <summary>
        /// Chooses among four strategies in order: builtin call, call by name at run time,
        /// constructor call, and typed direct call or call through a function value.
        /// </summary>
        public void PushFunctionCall(CodeGenerator.CodeBlock _cb, string functionName, int num_args, QTypeInfo resultType)
        {
            var cb = (CodeBlock) _cb;
            // The arguments are popped here, so every branch that needs them on the stack again
            // pushes them back explicitly.
            var args = ReadArgs(cb, num_args);
            bool builtin;
            CodeGenerator.Context contextDecl;

            var functionVarInfo = cb.context.findVar(functionName, out contextDecl, false);

            // A name in the custom mapping is always treated as a builtin, while a compiler
            // builtin qualifies only when every argument is a scalar or a VecX type.
            if (customBuiltinFuncMapping.ContainsKey(functionName))
                builtin = true;
            else if (compiler.BuiltinFunctionExists(functionName, num_args))
                builtin = args.All(arg => arg.typeInfo.IsScalar() || IsVecX(arg.typeInfo, true));
            else
                builtin = false;

            if (builtin)
                PushBuiltinFunctionCall(cb, functionName, resultType, args);
            else if (functionVarInfo == null || functionVarInfo.type == CodeGenerator.VariableTypes.ExternalFunction)
            {
                var bindExpr = new StringBuilder();

                // call strategies
                if (resultType is FixedCellTypeInfo) // dynamic eval
                    bindExpr.AppendFormat("Function::DirectCall<{0}>(", ((FixedCellTypeInfo) resultType).elemTypes.Length);
                else
                    bindExpr.Append("Function::DirectCall(");         // unknown raw function type, evaluate dynamically
                    
                // The function name goes into the template as a literal, so the argument
                // placeholders start at {0} after it.
                bindExpr.AppendFormat("_T(\"{0}\")", functionName);
                bindExpr.Append(args.Length > 0 ? ", " : String.Empty);
                bindExpr.Append(MakeParameterList(args.Length, 0));
                bindExpr.Append(")");
                // Arguments are cast to the unspecified type because the callee's signature is not
                // known at this point.
                cb.stack.Push(new ParametrizedExpression(QTypeInfo.Unspecified, bindExpr.ToString(),
                    AutoCast(args, QTypeInfo.Unspecified)) {HasEffect = true});

                // The result is cast back only when a concrete scalar or VecX result type was
                // requested; otherwise it stays unspecified.
                if (!IsUnspecifiedType(resultType) && IsScalarOrVecX(resultType))
                    cb.stack.Push(new AutoCastExpression(this, cb.stack.Pop(), resultType, false) {HasEffect = true});

                return;
            }
            else
            {
                // check if this is a call to a function with inlined optional args and fill missing optional args
                if (functionVarInfo.type == CodeGenerator.VariableTypes.Function && num_args < functionVarInfo.fd.inArgs.Length)
                {
                    // push back args
                    for (int l = 0; l < args.Length; l++) cb.stack.Push(args[l]);
						
                    // push optional args
                    for (int l = args.Length; l < functionVarInfo.fd.inArgs.Length; l++)
                    {
                        // A missing argument with no default value cannot be filled, so the call
                        // is rejected.
                        if (functionVarInfo.fd.inArgs[l].defaultValue == null)
                            throw new ApplicationException(String.Format("Invalid number of arguments for function call to `{0}` (got `{1}`)!", functionVarInfo.fd.name, args.Length));

                        // Each missing argument is generated from its default value expression, in
                        // parameter order, after the supplied ones.
                        PushOptionalArg(cb, functionVarInfo.fd, l);
                    }

                    // Example: a function with three parameters called with one argument pushes
                    // that argument and two defaults, and then reads all three back.
                    num_args = functionVarInfo.fd.inArgs.Length;
                    args = ReadArgs(cb, num_args);
                }

                // For a variadic function, the last parameter receives all surplus arguments as a
                // single cell.
                var isVariadic = functionVarInfo.fd != null && functionVarInfo.fd.flags.HasFlag(FunctionFlags.VariadicArguments);
                // h counts the fixed arguments. With three parameters and five arguments, h is 2,
                // so three arguments are packed into the cell; with one argument, h is 1 and an
                // empty cell is appended.
                var h = !isVariadic ? num_args : Math.Min(num_args, functionVarInfo.fd.inArgs.Length - 1);

                if (isVariadic)
                {
                    var num_variadic_args = num_args - h;

                    // push back the args
                    for (int l = h; l < num_args; l++) cb.stack.Push(args[l]);

                    // push
                    var variadicType = functionVarInfo.fd.inArgs.Last().type;
                    // A variadic parameter declared void is treated as a vector of unspecified
                    // elements.
                    if (variadicType.typeSpec == QValue.Types.QVT_VOID)
                        variadicType = QTypeInfo.VectorOf(QTypeInfo.Unspecified);
					
                    // PushCellConstructor pops exactly the arguments pushed back above and leaves
                    // one cell expression.
                    PushCellConstructor(cb, num_variadic_args, variadicType);

                    // reduce the args
                    args = args.Subarray(0, h).Append(cb.stack.Pop());
                    // After packing, args holds the fixed arguments plus the cell, so its length
                    // never exceeds the number of parameters.
                    num_args = args.Length;
                }

                // push function var
                if ((functionVarInfo.type == CodeGenerator.VariableTypes.Function || functionVarInfo.type == CodeGenerator.VariableTypes.TypeName) &&
                    functionVarInfo.typeInfo != null && (functionVarInfo.typeInfo.typeSpec == QValue.Types.QVT_STRING || functionVarInfo.typeInfo.typeSpec == QValue.Types.QVT_CELLMATRIX || functionVarInfo.typeInfo.typeSpec == QValue.Types.QVT_MATRIX) &&
                    PushConstructorCall(cb, functionVarInfo.typeInfo, args, resultType)) { }
                else if (functionVarInfo.fd != null)
                {
                    // When the constructor branch above returns false, control comes here for any
                    // variable that has a function descriptor.
                    var lambdaCall = functionVarInfo.flags.HasFlag(CodeGenerator.VariableFlags.UseLambdaExpression);
                    var functionRef = new StringBuilder();

                    // The callee is named by its decorated name, which takes the declaring module
                    // into account.
                    functionRef.Append(DecorateFunctionName(functionName, functionVarInfo.fd.declaring_module));

                    // disguise direct function calls to lambda functions with multiple return values
                    if ((functionVarInfo.fd.outArgs.Length > 1) &&
                        (!functionVarInfo.IsGlobalFunction() || (functionVarInfo.flags & CodeGenerator.VariableFlags.IsClosureVariable) > 0 && (functionVarInfo.fd.flags.HasFlag(FunctionFlags.GenericFunction) || functionVarInfo.type != CodeGenerator.VariableTypes.Function))) // HINT: hacky! we probably should homogenize the VariableInfo & FunctionInfo class
                    {
                        // Multi-output calls on local or captured callables go through
                        // operator()<N>, where N is the output count. Clearing lambdaCall makes
                        // the default case below type the result as a fixed cell.
                        functionRef.AppendFormat(".operator()<{0}>", functionVarInfo.fd.outArgs.Length);
                        lambdaCall = false;
                    }

                    functionRef.Append("(");
                    functionRef.Append(MakeParameterList(args.Length, 0));
                    functionRef.Append(")");

                    // Each argument is cast to its declared parameter type. This relies on args
                    // being no longer than inArgs.
                    args = args.Map((arg, index) => AutoCastFunctionArg(arg, functionVarInfo.fd.inArgs[index].type));

                    switch (functionVarInfo.fd.outArgs.Length)
                    {
                        case 0:
                            // A call with no outputs is pushed untyped and is kept only for its
                            // effect.
                            cb.stack.Push(new ParametrizedExpression(QTypeInfo.Unspecified, functionRef.ToString(), args) { HasEffect = true });
                            break;

                        // For one output, the declared return type is used unless the callee is a
                        // lambda, and the result is then cast to the requested type.
                        case 1:
                        {
                            // if the result type is known, exploit this knowledge by AutoCasting the result - but only if the return typed is inlined
                            cb.stack.Push(new AutoCastExpression(this, new ParametrizedExpression(functionVarInfo.flags.HasFlag(CodeGenerator.VariableFlags.UseLambdaExpression) ? QTypeInfo.Unspecified : functionVarInfo.fd.outArgs[0].type, functionRef.ToString(), args) { HasEffect = true }, resultType, false));

                            break;
                        }

                        default:
                            // Several outputs become a fixed cell of length N holding the declared
                            // output types, unless the call is still a lambda call.
                            resultType = !lambdaCall ? FixedCellTypeInfo.Create(1, new int[] { functionVarInfo.fd.outArgs.Length }, functionVarInfo.fd.typeInfo.outArgTypes, true) : QTypeInfo.Unspecified;

                            cb.stack.Push(new ParametrizedExpression(resultType, functionRef.ToString(), args) { HasEffect = true});
                            break;
                    }
                }
                else
                {
                    // Without a descriptor the variable holds a function value, so the value and
                    // then the arguments are pushed back in the order that
                    // PushFunction2ndLevelCall pops them.
                    cb.stack.Push(ExprFromVariable(functionVarInfo));
                    WriteArgs(cb, args);

                    PushFunction2ndLevelCall(cb, args.Length, resultType);
                }
            }
        }

        /// <summary>
        /// Expects the callee expression directly below its num_args arguments on the stack.
        /// </summary>
        public void PushFunction2ndLevelCall(CodeGenerator.CodeBlock _cb, int num_args, QTypeInfo resultType)
        {
            var cb = (CodeBlock) _cb;
            var args = ReadArgs(cb, num_args);

            var function = cb.stack.Pop();
            // The function type is read from the uncast expression; it is null when the callee's
            // signature is not known.
            var funcExpr = function.Uncast.typeInfo as FunctionTypeInfo;
            var lambdaCall = new StringBuilder();

            // While a lazy expression is pending, one count is consumed and only the function
            // value is pushed back. The popped arguments are not pushed again.
            if (lazyExpressions > 0)
            {
                lazyExpressions--;
                cb.stack.Push(function);
                return;
            }

            // With zero or one output, or an unknown signature, the call result is converted to
            // QValue.
            if (funcExpr == null || funcExpr.outArgTypes.Length <= 1)
            {
                // Placeholder {0} is the function value, so the argument placeholders start at
                // {1}.
                lambdaCall.Append("(QValue)({0}(");                                     // note: implicit conversion from R -> QValue
                lambdaCall.Append(MakeParameterList(args.Length, 1));
                lambdaCall.Append("))");

                // For an unknown signature, a cell matrix callee gets plain casts, while other
                // callees get function argument casts to the unspecified type.
                if (funcExpr == null)
                    args = function.typeInfo.typeSpec == QValue.Types.QVT_CELLMATRIX ? AutoCast(args, QTypeInfo.Unspecified) : AutoCastFunctionArg(args, QTypeInfo.Unspecified);
                else
                {
                    // With a known signature, each argument is cast to its matching parameter
                    // type.
                    args = args.Map((arg, index) => AutoCastFunctionArg(arg, funcExpr.inArgTypes[index]));
                }

                // Prepending the function lines it up with {0} in the template.
                cb.stack.Push(new AutoCastExpression(this, new ParametrizedExpression(QTypeInfo.Unspecified, lambdaCall.ToString(), args.Prepend(function)) { HasEffect = true } , resultType, false));
            }
            else
            {
                // With several outputs the call goes through operator()<N>, and the result is
                // typed as a fixed cell of N elements.
                lambdaCall.Append("{0}");                                   // Function
                lambdaCall.AppendFormat(".operator()<{0}>(", funcExpr.outArgTypes.Length);
                lambdaCall.Append(MakeParameterList(args.Length, 1));
                lambdaCall.Append(")");

                args = args.Select((arg, index) => AutoCastFunctionArg(arg, funcExpr.inArgTypes[index])).ToArray();

                resultType = FixedCellTypeInfo.Create(1, new int[] { funcExpr.outArgTypes.Length }, funcExpr.outArgTypes, true);
                cb.stack.Push(new ParametrizedExpression(resultType, lambdaCall.ToString(), args.Prepend(function)) { HasEffect = true });
            }
        }

        /// <summary>
        /// Pushes the default value expression of parameter index, typed as that parameter.
        /// </summary>
        private void PushOptionalArg(CodeBlock cb, FunctionDescriptor fd, int index)
        {
            var postfixExpr = new PostFixExpressionTypeInfo(fd.inArgs[index].defaultValue);
            var argType = fd.inArgs[index].type;
            // Setting the last item of the type info to the parameter type makes the default
            // expression evaluate with the declared type.
            postfixExpr.items[postfixExpr.items.Length - 1] = argType;

            this.PushExpression(cb, fd.inArgs[index].defaultValue, postfixExpr);

            // A cast is added only for static parameter types whose generated type differs by more
            // than constness.
            if (argType.IsStatic && !ConstInvariantEqualType(cb.stack.Peek().typeInfo, argType))
                cb.stack.Push(new AutoCastExpression(this, cb.stack.Pop(), argType, false));
        }

        /// <summary>
        /// Pops num_args element expressions and pushes one cell built from them.
        /// </summary>
        public void PushCellConstructor(CodeGenerator.CodeBlock _cb, int num_args, QTypeInfo resultType)
        {
            var cb = (CodeBlock) _cb;
            var args = ReadArgs(cb, num_args);

            // optimize constructors with variable def expressiont at constant index = use constructor accepting an initializer list
            if (args.Length > 0)
            {
                // When every element is a variable definition assignment, an initializer-list
                // constructor of the instance type is used, with a vector of unspecified elements
                // as the fallback.
                if (args.All(arg => arg is VariableDefAssignExpression))
                {
                    var instanceTypeInfo = resultType.GetTypedObjectInfo();
                    PushConstructorCall(cb, (instanceTypeInfo != null ? instanceTypeInfo.GetInstanceType() : null) ?? QTypeInfo.VectorOf(QTypeInfo.Unspecified), args, resultType);
                    return;
                }
            }

            var parameters = MakeParameterList(args.Length, 0);
            // String.Format turns the quadrupled braces into doubled ones, giving
            // "QValue::CreateCellMatrix({{ {0}, {1} }})" for two elements. When the placeholders
            // are filled later, these collapse to single C++ braces.
            cb.stack.Push(new ParametrizedExpression(resultType, String.Format("QValue::CreateCellMatrix({{{{ {0} }}}})", parameters), args));
        }

        /// <summary>
        /// Pops the indices first and then the object expression beneath them.
        /// </summary>
        public void PushMemberReference(CodeGenerator.CodeBlock _cb, string memberName, int num_indices, bool isAssignment, Symbol s, QTypeInfo resultType)
        {
            var cb = (CodeBlock) _cb;

            var args = ReadArgs(cb, num_indices);
            args = AutoCast(args, QTypeInfo.Unspecified);
            var varRef = cb.stack.Pop();

            if (!isAssignment)
            {
                // A read is built as unspecified and then cast to the requested type. An
                // assignment target is typed directly with resultType.
                cb.stack.Push(AutoCast(new MemberReference(varRef, s, args, QTypeInfo.Unspecified, true), resultType));
            }
            else
            {
                cb.stack.Push(new MemberReference(varRef, s, args, resultType, false));
            }
        }

        public void PushMemberFunctionCall(CodeGenerator.CodeBlock _cb, string methodName, int num_args, QTypeInfo resultType)
        {
            var cb = (CodeBlock) _cb;
            var args = ReadArgs(cb, num_args);

            var varRef = cb.stack.Pop();

            // handle code attributes: $rt.tuning_param, $rt.tuning, $rt.meta
            if (varRef is Reference && ((Reference)varRef).varInfo?.name == "$rt")
            {
                if (FilterCodeAttribute(methodName, args))
                    PushCodeAttribute(cb, methodName, args, resultType);

                return;
            }

            // The object's type name expression becomes {0} and the object itself becomes {1}, so
            // method arguments start at {2}.
            PushTypeName(cb, varRef.typeInfo, null);
            var argsMaybePostfix = new List<Expression> { cb.stack.Pop(), varRef }; argsMaybePostfix.AddRange(args);

            var callExpression = new StringBuilder();

            callExpression.Append("Method({0}, _T(\"");
            callExpression.Append(methodName);
            callExpression.Append("(");
            // The method is looked up by a signature string built from the argument types. It is
            // escaped because it ends up both in the template and in a C++ string literal.
            callExpression.Append(EscapeBraces(EscapeTrigraphs(String.Join(", ", args.Select(arg => arg.typeInfo.ToString())))));
            callExpression.Append(")\"))");

            // HACK: we eliminated reference types if numel is known at compile time
            var fixedCellType = resultType as FixedCellTypeInfo;
            // A result length known at compile time selects operator()<numel>, matching the fixed
            // cell result.
            if (fixedCellType != null && fixedCellType.numel > 0)
            {
                callExpression.AppendFormat(".operator()<{0}>", fixedCellType.numel);
            }

            callExpression.Append("({1}");
            if (args.Length > 0)
                callExpression.Append(", ");
            callExpression.Append(MakeParameterList(args.Length, 2));
            callExpression.Append(")");

            cb.stack.Push(new ParametrizedExpression(QTypeInfo.Unspecified, callExpression.ToString(), argsMaybePostfix.ToArray()) { HasEffect = true });
        }

        // HACK: drop unknown attributes above all as current implementation is partially incomplete and breaks things
        private bool FilterCodeAttribute(string methodName, Expression[] args)
        {
            // The four listed attributes return false, so the caller pushes nothing for them.
            return methodName != "tuning" && methodName != "tuning_param" && methodName != "meta" && methodName != "require_specialization";
        }

        private void PushCodeAttribute(CodeBlock cb, string attributeName, Expression[] args, QTypeInfo resultType)
        {
            // Attributes in ignoredCodeAttributes also produce no expression.
            if (ignoredCodeAttributes.Contains(attributeName))
                return;

            var ctlInvocationExpression = new StringBuilder();

            // The attribute is forwarded by name to the runtime control object, with its arguments
            // starting at {0}.
            ctlInvocationExpression.AppendFormat("runtimeCtl->InvokeMethod(_T(\"{0}\")", attributeName);
            ctlInvocationExpression.Append(args.Length > 0 ? ", " : String.Empty);
            ctlInvocationExpression.Append(MakeParameterList(args.Length, 0));
            ctlInvocationExpression.Append(")");

            cb.stack.Push(new ParametrizedExpression(resultType, ctlInvocationExpression.ToString(), args) { HasEffect = true } );
        }

        /// <summary>
        /// Pushes an expression of type TypeInfo that names the type by string when the generated
        /// code runs.
        /// </summary>
        public void PushDynamicTypeName(CodeGenerator.CodeBlock cb, string typeName)
        {
            ((CodeBlock) cb).stack.Push(new Expression(QTypeInfo.TypeInfo, String.Format("Type(_T(\"{0}\"))", typeName)));
        }

        /// <summary>
        /// Generates the header and body of a C++ lambda into a nested code block and pushes the
        /// result as one block expression.
        /// </summary>
        public void PushLambdaExpression(CodeGenerator.CodeBlock _cb, FunctionDescriptor ld, PostFixExpression expression, PostFixExpressionTypeInfo expressionTypeInfo, QTypeInfo sType, IDictionary<string, string> closureNameBindings)
        {
            var cb = (CodeBlock) _cb;
            // A function type supplied by the caller takes precedence over the descriptor's own
            // type when grouping the outputs.
            var fti = sType as FunctionTypeInfo ?? ld.typeInfo;

            var lambdaExpression = new StringBuilder();

            lambdaExpression.Append("Function::CreateLambda(_T(\"");
            lambdaExpression.Append(FunctionTypeToString(ld.typeInfo, true));
            lambdaExpression.Append("\"), ");

            // build signature
            lambdaExpression.Append("[");

            // Closure variable names are mapped through closureNameBindings and resolved in the
            // current context. Globals are excluded, and the rest are captured by their aliases.
            var closureVars = EnumClosureVariables(cb.context, TryMap(ld.closureVars.fields.Keys, closureNameBindings)).Where(v => !v.flags.HasFlag(CodeGenerator.VariableFlags.IsGlobalVariable));
            var closureVarNames = closureVars.Select(v => v.alias);
            lambdaExpression.Append(String.Join(", ", closureVarNames));

            // add type annotations for all parameters
            lambdaExpression.Append("](");
            lambdaExpression.Append(String.Join(", ",
                ld.inArgs.Select(arg => GetCppTypeName(arg.type) + " " + DecorateVariableName(arg.name))));
            lambdaExpression.Append(")");

            // A lambda becomes mutable when any captured variable's type requires it.
            if (closureVars.Any(v => LambdaCaptureRequiresMutableLambda(v.typeInfo)))
                lambdaExpression.Append(" mutable");

            lambdaExpression.AppendLine();
            // The doubled brace becomes a single opening brace once the statement is formatted.
            lambdaExpression.Append("{{");

            // create new context for lamda expression body
            var lamdaContext = (Context) CreateContext(CodeGenerator.ContextTypes.LambdaExpression, cb.context.findVar, ld.name);
            // The lambda context sits one level deeper than the enclosing context, and PopContext
            // below must match this push.
            lamdaContext.depth = cb.context.depth + 1;
            codeGen.PushContext(lamdaContext);

            // declare function parameters in lambda expression context
            foreach (var arg in ld.inArgs)
                lamdaContext.Add(DefineVariable(CodeGenerator.VariableTypes.InputArgument, arg.name, arg.type));

            // generate code into lambda expression context block [with unknown terminate condition - code generator terminates]
            var preStackCount = cb.stack.Count();
            // The stack depth recorded here is used later to tell whether the body left a result
            // value.
            var lambdaBlock = (CodeBlock)BeginCodeBlock(lamdaContext, cb.ip);
            var lambdaBlockStackDepth = lambdaBlock.stack.Count;

            // The header is the first statement, which is why the local declarations are later
            // inserted at index 1.
            EmitStatement(lambdaBlock, lambdaExpression.ToString());
            // The body's type info is the slice of the enclosing info that ends at end_marker and
            // is as long as the body's symbol list.
            codeGen.PushExpression(lambdaBlock, ld.expression, new PostFixExpressionTypeInfo(expressionTypeInfo, ld.end_marker - ld.expression.symbols.Length, ld.expression.symbols.Length), preStackCount + 1, true);

            // A body that leaves no value returns the default unspecified value.
            var result = lambdaBlock.stack.Count <= lambdaBlockStackDepth
                ? DefaultValue(QTypeInfo.Unspecified, true)
                : lambdaBlock.stack.Pop();

            // Locals other than parameters, temporaries and closure variables are declared with
            // default values right after the header.
            var statements = lambdaBlock.statements;

            // declare all local variables at start of function scope & assign default values
            statements.InsertRange(1, GroupVariableAssignments(lamdaContext.Values.Cast<VariableInfo>()
                .Where(varInfo => varInfo.type != CodeGenerator.VariableTypes.InputArgument && varInfo.declared && !varInfo.temporary && !varInfo.flags.HasFlag(CodeGenerator.VariableFlags.IsClosureVariable))
                .Select(varInfo => new VariableAssignmentStatement(cb.ip, this, varInfo, DefaultValue(varInfo, true), true))));

            // if lambda expression returns multiple arguments (e.g. via expression list), group them into a cell
            if (fti.outArgTypes.Length > 1 && !(result.typeInfo is FixedCellTypeInfo))
            {
                // A multi-output body whose result is not already a fixed cell is unpacked into
                // the C++ types of the outputs. The doubled braces leave a {0} placeholder for the
                // result.
                result = new ParametrizedExpression(QTypeInfo.Unspecified, string.Format("((QValue){{0}}).Unpack<{0}>()", String.Join(",", fti.outArgTypes.Select(argType => GetCppTypeName(argType)))), result);
            }

            // The return statement and the closing "})" end the lambda text opened by the header.
            lambdaBlock.statements.Add(new ExpressionStatement(lambdaBlock.ip, QTypeInfo.Unspecified, "return {0};", result));
            lambdaBlock.statements.Add(new MiscStatement(lambdaBlock.ip, "})"));

            // Cleanup runs before the block is ended and its context is popped.
            codeGen.Cleanup(lambdaBlock);
            
            EndCodeBlock(lambdaBlock);
            codeGen.PopContext(lambdaBlock);

            // The finished statements are pushed as a single expression typed with the lambda's
            // function type.
            cb.stack.Push(new BlockExpression(ld.typeInfo, lamdaContext.statements.ToArray()));
        }

        /// <summary>
        /// Generates the expression and then marks it pending, so the next second-level call
        /// returns the function value instead of calling it.
        /// </summary>
        public void PushLazyExpression(CodeGenerator.CodeBlock cb, PostFixExpression expression, PostFixExpressionTypeInfo expressionTypeInfo, QTypeInfo sType)
        {
            codeGen.PushExpression(cb, expression, expressionTypeInfo, 1, true);
            lazyExpressions++;
        }

        public void EndLazyExpression(CodeGenerator.CodeBlock cb)
        {
            // Undoes the increment made by PushLazyExpression.
            lazyExpressions--;
        }

        /// <summary>
        /// Keeps the top value and discards the numElem - 1 values beneath it. For example, numElem
        /// 3 pops the result, drops two values and pushes the result again.
        /// </summary>
        public void PushBlockResult(CodeGenerator.CodeBlock _cb, int numElem, QTypeInfo sType)
        {
            var cb = (CodeBlock) _cb;
            var result = cb.stack.Pop();

            for (int i = 0; i < numElem - 1; i++)
                cb.stack.Pop();

            cb.stack.Push(result);
        }

        public void EmitCleanup(CodeGenerator.CodeBlock cb, Predicate<CodeGenerator.VariableInfo> filter)
        {
        }

        public void EmitRun(CodeGenerator.CodeBlock cb, CodeGenerator.ModuleInfo module)
        {
            // Only source and CUDA source modules are run, through the decorated module's run
            // entry point with the host, core library and runtime control objects.
            if (module.moduleType == ModuleTypes.SourceCodeModule || module.moduleType == ModuleTypes.CudaSourceCodeModule)
                EmitStatement(cb, String.Format("quasar_impl::{0}::{0}_run(host, coreLib, runtimeCtl);", DecorateModuleName(module.moduleName)));
        }

        public void EmitRun(CodeGenerator.CodeBlock cb, Type type) { }

        public void EmitSwitch(CodeGenerator.CodeBlock _cb, Case[] cases)
        {
            throw new NotSupportedException();
        }

        public void EmitBuiltinFunctionCall(CodeGenerator.CodeBlock _cb, string functionName)
        {
            var cb = (CodeBlock) _cb;
            // ALL_ARGS (-1) reads the whole stack.
            var args = ReadArgs(cb, ALL_ARGS);
            // No result type is requested, so the result stays unspecified.
            PushBuiltinFunctionCall(cb, functionName, QTypeInfo.Unspecified, args);
        }

        /// <summary>
        /// Tries four strategies in order: mapped math function, size, custom mapping, and core
        /// library member.
        /// </summary>
        private void PushBuiltinFunctionCall(CodeBlock cb, string functionName, QTypeInfo resultType, params Expression[] args)
        {
            var callExpression = new StringBuilder();
            string mappedName;
            var exprType = resultType;
            bool castUnspecified = true;
            bool isCoreLibCall = false;

            // The math mapping needs every argument to be scalar or VecX with a length that is
            // nonzero or unknown; the ?? -1 lets an unknown length pass.
            if (args.All(arg => IsScalarOrVecX(arg) && (arg.typeInfo.typeLength ?? -1) != 0) && customBuiltinMathFuncMapping.TryGetValue(functionName, out mappedName))
            {
                callExpression.Append(mappedName);
                args = AutoCastVecXOrScalarEqualType(args);

                // A single integer argument is cast to scalar before the math call.
                if (args.Length == 1 && IsInteger(args[0].typeInfo))
                    args = AutoCast(args, QTypeInfo.Scalar);

                castUnspecified = false;
            }
            else if (functionName == "size" && args.Length == 1)
            {
                // size with one argument is pushed untyped, with no result cast.
                exprType = QTypeInfo.Unspecified;
                resultType = QTypeInfo.Unspecified;
                callExpression.Append("size");
            }
            else if (customBuiltinFuncMapping.TryGetValue(functionName, out mappedName))
            {
                // A custom mapping keeps a fixed cell result type but leaves every other type
                // unspecified.
                exprType = resultType is FixedCellTypeInfo ? resultType : QTypeInfo.Unspecified;
                isCoreLibCall = true;
                callExpression.Append(mappedName);
            }
            else
            {
                castUnspecified = false;
                isCoreLibCall = true;
                exprType = QTypeInfo.Unspecified;
                // Any remaining name is called as a member of the core library.
                callExpression.Append("coreLib->" + functionName);
            }

            var fixedCellType = resultType as FixedCellTypeInfo;
            // Core library calls with a known result length use operator()<numel>.
            if (isCoreLibCall && fixedCellType != null && fixedCellType.numel > 0)
                callExpression.AppendFormat(".operator()<{0}>", fixedCellType.numel);

            callExpression.Append("(");
            callExpression.Append(MakeParameterList(args.Length, 0));
            callExpression.Append(")");

            // The castUnspecified setting decides whether each argument gets a function argument
            // cast to the unspecified type.
            cb.stack.Push(new ParametrizedExpression(exprType, callExpression.ToString(),
                args.Map(arg => castUnspecified ? AutoCastFunctionArg(arg, QTypeInfo.Unspecified) : arg)) { HasEffect = true, IsComplex = false });

            // The result is cast to resultType when it differs from the pushed type and is not
            // void. Core library calls whose result is a fixed cell are left uncast.
            if (!resultType.Equals(exprType) && resultType.typeSpec != QValue.Types.QVT_VOID)
            {
                if (!isCoreLibCall || fixedCellType == null)
                    cb.stack.Push(new AutoCastExpression(this, cb.stack.Pop(), resultType, false) { HasEffect = true });
            }
        }
    }
}
