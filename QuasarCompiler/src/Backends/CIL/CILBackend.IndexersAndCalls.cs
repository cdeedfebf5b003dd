/*
 * Turns indexing, function calls and builtin calls into C# source text for the CIL backend,
 * working on the code block's compile-time expression stack. Most methods pop their operands with
 * ReadArgs, then either push a ParametrizedExpression whose {n} placeholders refer to an argument
 * array, or emit a statement that leaves a value on the runtime stack and call PushResult to stand
 * for it. PushFunctionCall looks the name up in the context chain and dispatches on the variable
 * kind. Names it cannot resolve go to PushBuiltinFunctionCall, which tries the handlers registered
 * in InitializeBuiltinHandlers, then a single overload linked by alias, then a dynamic
 * ce.FunctionCall. PushOptionalArg fills missing trailing arguments from their declared defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

using Quasar.Runtime;
using Quasar.Profiler;

using Quasar.TypeSystem;

using Quasar.Compiler;
using Quasar.Compiler.Expressions;

using Quasar.Computations;


namespace Quasar.Compiler.Backends.CIL
{
	public partial class CILBackend: ICodeGeneratorBackend
	{
        /// <summary>
        /// Pops num_indices index expressions, then pushes either an assignable element reference
        /// or a read expression whose form is chosen by the indexed variable's static type spec.
        /// </summary>
        public void PushArrayIndexer(CodeGenerator.CodeBlock _cb, string arrayName, int num_indices, bool isAssignment, Symbol s, QTypeInfo resultType)
        {
            CodeBlock cb = (CodeBlock)_cb;
            Expression[] args = ReadArgs(cb, num_indices);

            if (isAssignment)
            {
                // For assignment the variable's reference is pushed and popped straight back, so
                // that it can be wrapped with the indices and a reference, not a value, is left on
                // the stack.
                this.PushReference(cb, s);

                cb.stack.Push(new MatrixElemReference((Reference)cb.stack.Pop(), args));
                return;
            }

            CodeGenerator.Context outC;
            // info is dereferenced below without a null check, so arrayName must resolve in the
            // context chain.
            var info = cb.context.findVar(arrayName, out outC, true);

            switch (info.typeInfo.typeSpec)
            {
                case QValue.Types.QVT_SCALAR:
                {
                    // String.GetSliceAt()
                    var sb = new StringBuilder();
                    // Slot 0 holds the string and slots 1..n hold the indices; with two indices
                    // the template reads "aux.StringGetSliceAt({0}, BoundaryAccessMode.Default,
                    // {1}, {2})".
                    var _args = new Expression[num_indices + 1];

                    _args[0] = ExprFromVariable(info);
                    
                    sb.Append("aux.StringGetSliceAt({0}, BoundaryAccessMode.Default");
                    for (int i_index = 0; i_index < num_indices; ++i_index)
                    {
                        _args[1 + i_index] = args[i_index];
                        // The doubled braces make AppendFormat write a literal placeholder such as
                        // "{1}", which is filled from _args later rather than here.
                        sb.AppendFormat(", {{{0}}}", 1 + i_index);
                    }
                    sb.Append(")");

                    // The slice call is typed Unspecified, and AutoCastExpression converts it to
                    // the result type the caller expects.
                    cb.stack.Push(new AutoCastExpression(this, new ParametrizedExpression(QTypeInfo.Unspecified, sb.ToString(), _args), resultType));
                    break;
                }

                case QValue.Types.QVT_TYPEINFO:
                {
                    var sb = new StringBuilder();
                    var _args = new Expression[num_indices + 1];

                    _args[0] = ExprFromVariable(info);

                    // Indexing a type value instantiates a generic type; it uses the same
                    // placeholder layout as the string case, but the template is typed with
                    // resultType directly and gets no cast.
                    sb.Append("aux.InstantiateGenericType({0}");
                    for (int i_index = 0; i_index < num_indices; ++i_index)
                    {
                        _args[1 + i_index] = args[i_index];
                        sb.AppendFormat(", {{{0}}}", 1 + i_index);
                    }
                    sb.Append(")");

                    cb.stack.Push(new ParametrizedExpression(resultType, sb.ToString(), _args));
                    break;
                }

                case QValue.Types.QVT_FUNCTION:
                // For function and untyped object variables the variable itself is pushed through
                // ExprFromSymbol.
                case QValue.Types.QVT_UNTYPEDOBJECT: { 
                    cb.stack.Push(this.ExprFromSymbol(cb, new Symbol(SymbolTypes.Variable, arrayName)));
                    break;
                }

                default:
                {
                    QTypeInfo matrixType;
                    // The raw-pointer path needs a plain, non-parametric matrix, indices that are
                    // all scalar, and neither the out nor the unchecked access modifier; every
                    // other case reads through ce.ArrayGetAt.
                    if (info.typeInfo.typeSpec == QValue.Types.QVT_MATRIX && !info.typeInfo.IsParametricMatrixType(out matrixType) &&
                            args.All(IsScalar) && (info.typeInfo.access_modifier & (AccessModifiers.@out | AccessModifiers.@unchecked)) == AccessModifiers.none)
                    {
                        // Each pattern below is formatted with the native scalar type at {0},
                        // while {{n}} turns into a {n} placeholder; offsets are row-major, so with
                        // dim2 = 4 the indices (2, 3) give 2 * 4 + 3 = 11.
                        string native_type = this.typeEnvironment.NativeScalarType.FullName;

                        // direct raw pointer access
                        string[] indexerFormatStrings = {
                            "{{0}}.raw_ptr<{0}>()[{{1}}]",
                            "{{0}}.raw_ptr<{0}>()[{{1}} * {{0}}.dim2 + {{2}}]",
                            "{{0}}.raw_ptr<{0}>()[({{1}} * {{0}}.dim2 + {{2}}) * {{0}}.dim3 + {{3}}]"
                        };

                        // The pattern is picked by args.Length - 1, so this path covers one to
                        // three indices.
                        var _args = new Expression[args.Length + 1];

                        _args[0] = ExprFromVariable(info);
                        for (int i_index = 0; i_index < args.Length; ++i_index)
                            _args[1 + i_index] = new AutoCastExpression(this, args[i_index], QTypeInfo.Int);

                        // BeginRead is emitted as its own statement before the expression that
                        // dereferences the raw pointer.
                        EmitStatement(cb, "{0}.BeginRead();", ExprFromVariable(info));
                        cb.stack.Push(new AutoCastExpression(this, new ParametrizedExpression(QTypeInfo.Unspecified,
                            String.Format(indexerFormatStrings[args.Length - 1], native_type), _args), resultType));
                    }
                    else
                    {
                        // get the value of the variable as the top of the stack
                        EmitStackPush(cb, args);

                        // The indices are already on the runtime stack; "{{0}}" survives this
                        // String.Format as the {0} placeholder for the variable, and
                        // ReadVariadicArgs supplies the index count.
                        this.EmitStatement(cb, String.Format("ce.ArrayGetAt({{0}}, {0}, BoundaryAccessMode.Default);", ReadVariadicArgs(args)), ExprFromVariable(info));
                        this.PushResult(cb, resultType);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Indexes the value of an earlier expression rather than a named variable; that value lies
        /// on the expression stack under the indices.
        /// </summary>
        public void PushArray2ndLevelIndexer(CodeGenerator.CodeBlock _cb, int num_indices, bool isAssignment, Symbol s, QTypeInfo resultType)
        {
            CodeBlock cb = (CodeBlock)_cb;
            Expression[] args = ReadArgs(cb, num_indices);
            Expression potential_matrix = cb.stack.Pop();

            if (isAssignment)
            {
                cb.stack.Push(new MatrixElemReference((Reference)potential_matrix, args));
            }
            else
            {
                this.EmitStackPush(cb, potential_matrix, preserveIdentity: true);
                EmitStackPush(cb, args);
                // QValue.Empty is passed where a variable would go, because the indexed value was
                // pushed onto the runtime stack just before the indices.
                this.EmitStatement(cb, String.Format("ce.ArrayGetAt(QValue.Empty, {0}, BoundaryAccessMode.Default);", ReadVariadicArgs(args)));
                this.PushResult(cb, resultType);
            }
        }

        /// <summary>
        /// Pushes each expression onto the runtime stack in array order, preserving identity, so
        /// that later runtime calls find them in call order.
        /// </summary>
        private void EmitStackPush(CodeGenerator.CodeBlock cb, Expression[] args, bool popArg = false)
        {
            foreach (var e in args)
                EmitStackPush(cb, e, preserveIdentity: true, popArg: popArg);
        }

        /// <summary>
        /// Resolves the callee by name, pads default arguments, packs variadic tails into a cell,
        /// and emits one of several call forms depending on what kind of variable the name is bound
        /// to.
        /// </summary>
        public void PushFunctionCall(CodeGenerator.CodeBlock _cb, string functionName, int num_args, QTypeInfo resultType)
        {
            CodeBlock cb = (CodeBlock)_cb;
            Expression[] args = this.ReadArgs(cb, num_args);

            // "int" and "object" always take the builtin path, even when a variable with that name
            // is in scope.
            bool forceBuiltin = functionName == "int" || functionName == "object";

            // find function in current context
            CodeGenerator.Context outContext;
            CodeGenerator.VariableInfo var = cb.context.findVar(functionName, out outContext, false);
            if (var == null || forceBuiltin)
            {
                this.PushBuiltinFunctionCall(cb, functionName, resultType, args);
                return;
            }

            // A global host function not flagged for lambda use counts as inline; it skips the
            // padding below and is called directly in the Function branch.
            bool inlineLambda = outContext.type == CodeGenerator.ContextTypes.Global && var.fd != null
                            && var.fd.functionType == FunctionTypes.HostFunction
                            && !var.flags.HasFlag(CodeGenerator.VariableFlags.UseLambdaExpression);
            bool takesVariadicArgs = (var.fd != null && (var.fd.flags & FunctionFlags.VariadicArguments) > 0);

            // For f(a, b = 1, c = 2) called with one argument, a is pushed back, the defaults of b
            // and c are pushed and also emitted to the runtime stack, and all three are read
            // again, so num_args becomes 3.
            if (var.type == CodeGenerator.VariableTypes.Function && num_args < var.fd.inArgs.Length && !inlineLambda)
            {
                for (int i__arg = 0; i__arg < num_args; ++i__arg)
                    cb.stack.Push(args[i__arg]);

                for (int i__arg = num_args; i__arg < var.fd.inArgs.Length; ++i__arg)
                {
                    // A missing argument with no default value cannot be filled, so the call is
                    // rejected at compile time.
                    if (var.fd.inArgs[i__arg].defaultValue == null)
                        throw new GenericCompilerException(String.Format("Invalid number of arguments for function call to `{0}`!", var.fd.name));
                    
                    PushOptionalArg(cb, var.fd, i__arg);
                    EmitStackPush(cb, cb.stack.Peek(), preserveIdentity: true);
                }

                num_args = var.fd.inArgs.Length;
                args = ReadArgs(cb, num_args);
            }

            // For a variadic function the last declared parameter collects the tail; with three
            // declared parameters and five arguments, two are explicit and three are packed.
            int num_explicit_args = !takesVariadicArgs ? num_args : Math.Min(num_args, var.fd.inArgs.Length - 1);

            if (takesVariadicArgs)
            {
                // combine the args into its own cell array
                int num_args_tail = num_args - num_explicit_args;
                for (int i = num_explicit_args; i < num_args; ++i)
                    cb.stack.Push(args[i]);

                // PushCellConstructor consumes the tail arguments pushed just above and leaves one
                // cell, which replaces them as the final argument.
                this.PushCellConstructor(cb, num_args_tail, var.fd.inArgs.Last().type); 
                args = args.Subarray(0, num_explicit_args).Append(cb.stack.Pop());
                num_args = args.Length;
            }

            // A variable holding a constant type info that is not a function type is called as a
            // constructor of that type.
            if ((var.type == CodeGenerator.VariableTypes.Variable || var.type == CodeGenerator.VariableTypes.TypeName)
                && var.typeInfo != null && var.typeInfo.typeSpec == QValue.Types.QVT_TYPEINFO && var.typeInfo.constantValue != null)
            {
                if (!(var.typeInfo.constantValue.Value.value is FunctionTypeInfo))
                {
                    this.PushConstructorCall(cb, TypeInfoFromValue(var.typeInfo.constantValue), args, resultType);
                    return;
                }
            }

            // Variables, device functions, input arguments, non-inline functions and any call with
            // variadic arguments go through delegate invocation or aux.CallValue.
            if (var.type == CodeGenerator.VariableTypes.Variable || var.type == CodeGenerator.VariableTypes.DeviceFunction
                || var.type == CodeGenerator.VariableTypes.InputArgument
                || var.type == CodeGenerator.VariableTypes.Function && !inlineLambda
                || HasVariadicArgs(args))
            {
                if (var.fd == null || HasVariadicArgs(args))
                {
                    // user provided function (we can't be sure if user has provided proper number of arguments)
                    string argument_string = var.efd != null ? "function_varargs" : var.fd != null ? this.GetCSharpDelegateType(var.fd.inArgs) : null;

                    if (argument_string != null)
                    {
                        EmitStackPush(cb, new ParametrizedExpression(var.typeInfo, String.Format("new QLambdaExpression(({0}){{0}})", argument_string), ExprFromVariable(var)), preserveIdentity: true);
                    }
                    else
                    {
                        EmitStackPush(cb, ExprFromVariable(var), preserveIdentity: true);
                    }
                    
                    EmitStackPush(cb, args);
                    
                    // aux.CallValue finds the callee and its arguments on the runtime stack, the
                    // callee pushed first.
                    this.EmitStatement(cb, String.Format("aux.CallValue({0});", this.ReadVariadicArgs(args)));
                    this.PushResult(cb, resultType);
                    return;
                }
                else
                {
                    var sb = new StringBuilder();
                    var _args = new Expression[var.fd.inArgs.Length + 1];

                    // Device functions are invoked through QLambdaExpression.Invoke; other values
                    // are cast to their delegate type, with void-typed values cast through
                    // QLambdaExpression first.
                    if (var.type == CodeGenerator.VariableTypes.DeviceFunction)
                        sb.AppendFormat("((QLambdaExpression){{0}}).Invoke(", new object[0]);
                    else if (var.typeInfo.typeSpec != QValue.Types.QVT_VOID)
                        sb.AppendFormat("(({0}){{0}})(", GetCSharpDelegateType(var.fd.typeInfo.inArgTypes));
                    else
                        sb.AppendFormat("(({0})(QLambdaExpression){{0}})(", GetCSharpDelegateType(var.fd.typeInfo.inArgTypes));

                    // Past CSHARP_ACTION_MAXARGS the arguments go into one QValue array; the
                    // braces are doubled so they come out single once the placeholders are filled.
                    if (var.fd.inArgs.Length > CSHARP_ACTION_MAXARGS)
                        sb.Append("new QValue[] {{");

                    _args[0] = ExprFromVariable(var);

                    // supplied arguments
                    for (int i__arg = 0; i__arg < num_args; ++i__arg)
                    {
                        if (i__arg > 0)
                            sb.Append(", ");

                        // When an argument's static type differs from the declared parameter type,
                        // a C# cast to the parameter type is put around its placeholder.
                        if (!(args[i__arg].typeInfo).Equals(var.fd.inArgs[i__arg].type))
                            sb.AppendFormat("({0})({{{1}}})", this.GetCSharpVariableTypeName(var.fd.inArgs[i__arg].type), i__arg + 1);
                        else
                        {
                            sb.AppendFormat("{{{0}}}", i__arg + 1);
                        }
                        _args[i__arg + 1] = args[i__arg];
                    }

                    // default arguments
                    for (int i__arg = num_args; i__arg < var.fd.inArgs.Length; ++i__arg)
                    {
                        if (var.fd.inArgs[i__arg].defaultValue == null)
                            throw new GenericCompilerException("Invalid number of arguments for function call to `{0}`!", var.fd.name);

                        if(i__arg > 0)
                            sb.Append(", ");

                        sb.AppendFormat("{{{0}}}", i__arg + 1);
                        // The default is built on the expression stack and popped at once into the
                        // template arguments; nothing reaches the runtime stack here.
                        PushOptionalArg(cb, var.fd, i__arg);
                        _args[i__arg + 1] = cb.stack.Pop();
                    }

                    if (var.fd.inArgs.Length > CSHARP_ACTION_MAXARGS)
                        sb.Append("}}");

                    sb.Append(");");

                    this.EmitStatement(cb, sb.ToString(), _args);
                }
            }
            else if(var.type == CodeGenerator.VariableTypes.Function)
            {
                // Calls the function's expression directly, with the explicit arguments in slots
                // 1..n of the template.
                var sb = new StringBuilder();
                var _args = new Expression[var.fd.inArgs.Length + 1];

                sb.Append("{0}(");

                _args[0] = ExprFromVariable(var);

                // supplied arguments
                for (int i__arg = 0; i__arg < num_explicit_args; ++i__arg)
                {
                    if (i__arg > 0)
                        sb.Append(", ");

                    if (!(args[i__arg].typeInfo).Equals(var.fd.inArgs[i__arg].type))
                        sb.AppendFormat("({0})({{{1}}})", this.GetCSharpVariableTypeName(var.fd.inArgs[i__arg].type), i__arg + 1);
                    else
                    {
                        sb.AppendFormat("{{{0}}}", i__arg + 1);
                    }
                    _args[i__arg + 1] = args[i__arg];
                }

                // For variadic functions the loop stops one short, leaving the last declared slot
                // for the packed cell.
                for (int i__arg = num_explicit_args; i__arg < (!takesVariadicArgs ? var.fd.inArgs.Length : var.fd.inArgs.Length - 1); ++i__arg)
                {
                    if (var.fd.inArgs[i__arg].defaultValue == null)
                        throw new GenericCompilerException(String.Format("Invalid number of arguments for function call to `{0}`!", var.fd.name));

                    if (i__arg > 0)
                        sb.Append(", ");

                    sb.AppendFormat("{{{0}}}", i__arg + 1);
                    PushOptionalArg(cb, var.fd, i__arg);
                    _args[i__arg + 1] = cb.stack.Pop();
                }

                // The packed cell is the last element of args and fills the last template slot.
                if (takesVariadicArgs)
                {
                    int iArg = args.Length - 1;
                    if (iArg > 0)
                        sb.Append(", ");

                    if (!(args[iArg].typeInfo).Equals(var.fd.inArgs.Last().type))
                        sb.AppendFormat("({0})({{{1}}})", this.GetCSharpVariableTypeName(var.fd.inArgs.Last().type), iArg + 1);
                    else
                    {
                        sb.AppendFormat("{{{0}}}", _args.Length - 1);
                    }
                    _args[_args.Length - 1] = args[iArg];
                }

                sb.Append(");");

                this.EmitStatement(cb, sb.ToString(), _args);
            }
            else if (var.type == CodeGenerator.VariableTypes.ExternalFunction)
            {
                // External functions are looked up by name and arity in the runtime reduction
                // engine to learn whether they are overloaded.
                var overloads = codeGen.Compiler.ExpressionOptimizer.cpuEngine.RuntimeReductionEngine.LookupFunction(new QFunctionKey(functionName, args.Length));
                // A direct static method call is emitted only for at most one overload, no
                // overload with a where clause, and a name outside the listed set.
                if (overloads.Length <= 1 && !codeGen.Compiler.ExpressionOptimizer.cpuEngine.RuntimeReductionEngine.AnyOverloadHasWhereClause(new QFunctionKey(functionName, args.Length))
                    && functionName != "imshow" && functionName != "scatter" && functionName != "plot"
                    && functionName != "disp" && functionName != "legend")
                {
                    var sb = new StringBuilder();
                    sb.AppendFormat("{0}.{1}(", var.efd.boundMethod.DeclaringType.FullName, var.efd.name);
                    var parameters = var.efd.boundMethod.GetParameters();
                    // A single QValue[] parameter, or a parameter count that differs from the
                    // argument count, means the arguments are passed without per-parameter casts.
                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(QValue[]))
                        parameters = null;

                    if (parameters != null && parameters.Length != num_args)
                        parameters = null;

                    for (int i__arg = 0; i__arg < num_args; ++i__arg)
                    {
                        if (i__arg > 0)
                            sb.Append(", ");

                        if (parameters != null)
                            sb.AppendFormat("({0})({{{1}}})",
                                parameters[i__arg].ParameterType.FullName, i__arg);
                        else
                            sb.AppendFormat("{{{0}}}", i__arg);
                    }

                    sb.Append(")");

                    // Without the VoidReturn flag a void method still reaches the PushResult at
                    // the end of this method.
                    if (var.efd.boundMethod.ReturnType == typeof(void))
                    {
                        sb.Append(";");
                        this.EmitStatement(cb, sb.ToString(), args);
                        // A function that returns nothing (not one that leaves its result on the
                        // stack) leaves a VoidExpression as a void class method does: PushResult
                        // below would pop a value that is not there.
                        if (var.efd.flags.HasFlag(TypedMethodFlags.VoidReturn))
                        {
                            cb.stack.Push(new VoidExpression());
                            return;
                        }
                    }
                    else
                    {
                        // The call's value is pushed onto the runtime stack, and PushResult then
                        // stands for it.
                        this.EmitStackPush(cb, new ParametrizedExpression(resultType, sb.ToString(), args), preserveIdentity: false);
                        this.PushResult(cb, resultType);
                        return;
                    }
                }
                else
                {
                    // With overloads, the runtime picks one by name and count; otherwise the block
                    // pops the arguments into a, offers them to the reduction engine, and falls
                    // back to the bound method with a[0]..a[n-1]. Its quadruple braces become
                    // single after this format and the statement's own.
                    this.EmitStackPush(cb, args);
                    // disp, neither overloaded nor variadic, is not in the reduction table (the
                    // runtime binds it by name): as in the interpreter, a replacement put there
                    // (silent mode, the debugger) is called, else the method, and the values released
                    this.EmitStatement(cb, String.Format(overloads.Length > 0 ? "ce.FunctionCall(\"{0}\", {1});"
                        : "{{{{ var a = es.PopValue({1}); if (!ce.RuntimeReductionEngine.FunctionCall(new QFunctionKey(\"{0}\", {1}), es, a)) try {{{{ es.Push({2}.{0}({3})); }}}} finally {{{{ foreach (var v in a) CoreLibrary.Release(v); }}}} }}}}",
                            functionName, args.Length, var.efd.boundMethod.DeclaringType.FullName, string.Join(", ", args.Select((arg, k) => "a[" + k + "]"))));
                }
            }
            else if (var.type == CodeGenerator.VariableTypes.KernelFunction)
            {
                throw new InvalidOperationException("Attempt to call a kernel function!");
            }
            else
                throw new InvalidOperationException("Invalid function call!");

            // Shared by the branches that emitted a call statement rather than returning early.
            this.PushResult(cb, resultType);
        }

        /// <summary>
        /// Keeps only the top expression of the block's numElem results; with numElem = 3 the top
        /// is kept and the two below are dropped, and with 0 or 1 the top is popped and pushed back
        /// unchanged.
        /// </summary>
        public void PushBlockResult(CodeGenerator.CodeBlock _cb, int numElem, QTypeInfo sType)
        {
            CodeBlock cb = (CodeBlock)_cb;
            var expr = cb.stack.Pop();

            for (int i_elem = 0; i_elem < numElem - 1; ++i_elem)
                cb.stack.Pop();

            cb.stack.Push(expr);
        }
        #region built in functions
        /// <summary>
        /// Handlers are keyed by name and arity; each returns false to send the call on to the
        /// general builtin path.
        /// </summary>
        private void InitializeBuiltinHandlers()
        {
            builtinFunctionHandlers = new Dictionary<QFunctionKey, BuiltInFunctionHandler>();
            builtinFunctionHandlers.Add(new QFunctionKey("numel", 1),
                (cb, resultType, args) =>
                {
                    var argType = args[0].typeInfo;

                    // A dynamic type gives no static layout to read, so the call is left to the
                    // runtime.
                    if (argType.IsDynamic)
                        return false;
                    
                    switch (argType.typeSpec)
                    {
                        case QValue.Types.QVT_MATRIX: 
                        case QValue.Types.QVT_COMPLEXMATRIX: 
                        case QValue.Types.QVT_STRING:
                            // Element count is read from the value's numel property and cast to
                            // int, with no runtime call.
                            cb.stack.Push(new ParametrizedExpression(resultType, "(int) ({0}).numel", args));
                            return true;

                        default: break;
                    }
                    return false;
                });

            builtinFunctionHandlers.Add(new QFunctionKey("size", 2),
                (cb, resultType, args) =>
                {
                    var argType = args[0].typeInfo;

                    var dimType = args[1].typeInfo.constantValue;

                    if (argType.IsDynamic)
                        return false;

                        // Only a constant scalar dimension is inlined: 0 reads dim1, 1 reads dim2,
                        // and any other value falls back.
                        if (dimType != null && dimType.Value.type == QValue.Types.QVT_SCALAR)
                        {
                            int iDim = dimType.Value.ToInt();
                            if (iDim < 0 || iDim >= 2)
                                return false;

                            switch (argType.typeSpec)
                            {
                                case QValue.Types.QVT_MATRIX:
                                case QValue.Types.QVT_COMPLEXMATRIX:
                                case QValue.Types.QVT_STRING:
                                    cb.stack.Push(new ParametrizedExpression(resultType, String.Format("({{0}}).dim{0}", iDim + 1), args[0]));
                                    return true;
                            }
                        }
                    return false;
                });
            builtinFunctionHandlers.Add(new QFunctionKey("new", 1),
                (cb, resultType, args) =>
                {
                    var fExpr = args[0].typeInfo;
                    TypedObjectInfo csObj;

                    // new on a constant type that maps to a C# object emits a parameterless
                    // constructor call of its container type.
                    if (fExpr.typeSpec == QValue.Types.QVT_TYPEINFO && fExpr.constantValue != null && IsCSharpType(TypeInfoFromValue(fExpr.constantValue.Value), out csObj))
                    {
                        this.EmitStackPush(cb, new Expression(resultType, String.Format("new {0}()", csObj.containerType.FullName)), preserveIdentity: false);
                        this.PushResult(cb, resultType);
                        return true;
                    }
                    return false;
                });
        }

        /// <summary>
        /// Uses the whole expression stack as the argument list and pushes no result afterwards.
        /// </summary>
        public void EmitBuiltinFunctionCall(CodeGenerator.CodeBlock _cb, string functionName)
        {
            var cb = ((CodeBlock)_cb);
            var args = ReadArgs(cb, cb.stack.Count);
            this.PushBuiltinFunctionCall(cb, functionName, QTypeInfo.Unspecified, args, pushResult: false);
        }

        /// <summary>
        /// Tries the registered handler first, then a linked alias when exactly one overload
        /// exists, and otherwise runtime dispatch by name.
        /// </summary>
        private void PushBuiltinFunctionCall(CodeBlock cb, string functionName, QTypeInfo resultType, Expression[] args, bool pushResult = true)
        {
            var key = new QFunctionKey(functionName, args.Length);

            BuiltInFunctionHandler func;
            if (builtinFunctionHandlers.TryGetValue(key, out func) && func(cb, resultType, args))
            {
                return;
            }

            if (!HasVariadicArgs(args))
            {
                var builtinOverloads = codeGen.Compiler.ExpressionOptimizer.cpuEngine.RuntimeReductionEngine.LookupFunction(key);
                if (builtinOverloads.Length == 1)
                {
                    var sb = new StringBuilder();
                    sb.Append(functionName);
                    sb.Append("(");
                    // Each argument appears as "??", so all calls with the same name and arity
                    // share one signature; two arguments to foo give "foo(??,??)".
                    sb.Append(String.Join(",", args.Map(arg => "??")));
                    sb.Append(")");

                    var signature = sb.ToString();

                    LinkedKernelFunction fun;
                    if (!linkedBuiltinFunctions.TryGetValue(signature, out fun))
                    {
                        // The alias joins the name, with '$' replaced by '_', to the arity; foo
                        // with two arguments becomes "fooʼ2". Entries are cached in
                        // linkedBuiltinFunctions and reused.
                        string falias = String.Format("{0}ʼ{1}", functionName.Replace('$', '_'), args.Length);

                        linkedBuiltinFunctions[signature] = fun = new LinkedKernelFunction()
                        {
                            alias = falias
                        };
                    }

                    sb = new StringBuilder();
                    sb.AppendFormat("{0}(", fun.alias);
                    for (int index = 0; index < args.Length; ++index)
                    {
                        if (index > 0) sb.Append(", ");

                        sb.AppendFormat("{{{0}}}", index);
                    }
                    sb.Append(");");
                    
                    this.EmitStatement(cb, sb.ToString(), args);
                    if(pushResult) this.PushResult(cb, resultType);
                    return;
                }
            }
            
            // Variadic arguments or zero or several overloads fall back to runtime dispatch, with
            // the arguments on the runtime stack.
            EmitStackPush(cb, args);
            this.EmitStatement(cb, String.Format("ce.FunctionCall(\"{0}\", {1});",
                            functionName, ReadVariadicArgs(args)));
            if (pushResult) this.PushResult(cb, resultType);
        }
        #endregion

        /// <summary>
        /// Leaves the typed default for parameter index on the expression stack; callers either pop
        /// it or peek at it.
        /// </summary>
        private void PushOptionalArg(CodeBlock cb, FunctionDescriptor fd, int index)
        {
            var ppExpr = new Quasar.Compiler.Expressions.PostFixExpressionTypeInfo(fd.inArgs[index].defaultValue);
            var expectedType = fd.inArgs[index].type;
            // The last type slot is overwritten with the declared parameter type, so the default
            // expression is typed as the parameter.
            ppExpr.items[ppExpr.items.Length - 1] = expectedType;
            pushExpressionHandlers(cb, fd.inArgs[index].defaultValue, ppExpr);

            // A statically typed parameter whose default comes out with another type gets an
            // explicit cast.
            if (expectedType.IsStatic && !cb.stack.Peek().typeInfo.Equals(expectedType))
                cb.stack.Push(new AutoCastExpression(this, cb.stack.Pop(), expectedType));
        }
    }
}
