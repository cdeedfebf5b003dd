/*
 * Infers the result type of a call during compilation by popping the argument values from the
 * compiler's type stack and pushing one inferred result value in their place. A named call is
 * resolved in this order: the `$get`/`$put` indexing forms, then a variable found in the context
 * stack, then a built-in function, then overloads known to the expression optimizer; when none of
 * these resolves it, the call is recorded as unsure. Function values are then handled by kind:
 * user functions (through overload reductions), lambdas (either by re-inferring their body in a
 * temporary context or by checking their declared signature), and types used as constructors.
 * Built-in result types come from pointwise rules or from a `ReturnValueAttribute` on the
 * implementing method, and these are cached by name and argument count. Errors are reported
 * through `LocalContext.RaiseError`, and an `Unspecified` type is usually pushed so that inference
 * can continue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using static Quasar.Computations.CoreLibrary;
using Quasar.Computations.Runtime;
using Quasar.Computations.CPU;
using Quasar.TypeSystem;

namespace Quasar.Compiler
{
    #pragma warning disable 169
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        /// <summary>
        /// Handles a call by name with `num_args` argument values on top of the stack. On every
        /// path that completes normally, the arguments are consumed and a result value is pushed,
        /// which is usually `Unspecified` when the call cannot be resolved.
        /// </summary>
        private void TypeInferenceForFunctionCall(string function_name, int num_args, Symbol functionCallSymbol)
        {
            var stack = this.stack;
            var contexts = this.contexts;

            // Expanding variadic values can change `num_args`, so the argument array and the
            // availability check below must use the updated count.
            stack.ExpandVariadicValues(ref num_args);

            var args = new QValue[num_args];

            // When the stack holds too few values, nothing is popped and a placeholder result is
            // pushed, so the stack shape the caller expects stays consistent.
            if (!stack.CanPop(num_args))
            {
                LocalContext.RaiseError(functionCallSymbol, "Not enough arguments for function call of `{0}`!", function_name);
                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                return;
            }
            else if (function_name.StartsWith("$") && function_name != null)
            {
                switch (function_name)
                {
                    case "$getsafe":
                    case "$getunchk":
                        // The indexer is given one less than the stacked count; for example, three
                        // stacked values for `$getsafe` reach it as 2.
                        TypeInferenceForArray2ndLevelIndexer(num_args - 1, functionCallSymbol);
                        return;

                    case "$putsafe":
                    case "$putunchk":
                    case "$putchk":
                        {
                            // For the `$put` forms, the assigned value is on top of the stack. It
                            // is set aside so that the indexer sees only its own operands. With
                            // four stacked values, the indexer gets 2, and then the value is
                            // pushed back for the assignment inference.
                            var rval = stack.PopValue();

                            TypeInferenceForArray2ndLevelIndexer(num_args - 2, functionCallSymbol);
                            stack.PushValue(rval);

                            TypeInferenceForAssignment(OperatorTypes.OP_ASSIGN, functionCallSymbol);
                            return;
                        }
                }
            }

            // Values are popped in reverse, so `args[0]` holds the first argument that was pushed.
            for (int i = num_args - 1; i >= 0; i--)
            {
                args[i] = stack.PopValue();
                // A multi-variable reference is replaced by `Unspecified` after the error, so that
                // inference of the remaining call still proceeds.
                if (args[i].type == QValue.Types.QVT_MULTIVAR_REF)
                {
                    LocalContext.RaiseError(functionCallSymbol,
                        "Argument {0}: cannot pass a multi-variable reference to a function! Consider using cell arrays or the spread operator.", i + 1);
                    args[i] = ValueFromTypeInfo(QTypeInfo.Unspecified);
                }
            }

            // An empty name means the callee value itself sits below the arguments. Popping and
            // re-pushing it leaves that value on top as the call's result.
            if (function_name.Length == 0)
            {
                var funVar = stack.PopValue();
                stack.PushValue(funVar);

                return;
            }

            VariableInfo fvvi;

            // The contexts are searched in enumeration order, and the first context that defines
            // the name decides the call; built-ins are reached only if no context defines it.
            foreach (var c in contexts)
            {
                if (c.TryGetValue(function_name, out fvvi))
                {
                    var funVar = fvvi.type;
                    var varfd = funVar.value as FunctionDescriptor;

                    if (funVar.type == QValue.Types.QVT_FUNCTION ||
                        funVar.type == QValue.Types.QVT_LAMBDAEXPRESSION)
                    {
                        // Calling a function value that was not declared inside the current
                        // function's context (its context name does not start with the current
                        // one, or it has no descriptor) makes the current function use function
                        // pointers.
                        if (LocalContext.fd != null && LocalContext.fd.contextName != null)
                        {
                            if (varfd == null ||
                                !(varfd.contextName ?? string.Empty).StartsWith(LocalContext.fd.contextName))
                            {
                                LocalContext.fd.flags |= FunctionFlags.UseFunctionPointers;
                            }
                        }
                    }

                    // A non-imported function found outside the local context is tracked as a
                    // captured variable, unless it is a plain global function without closure
                    // variables.
                    if (c != LocalContext && (fvvi.flags & VariableInfo.Flags.IsImported) == 0)
                    {
                        if (varfd == null || Utils_II.HasClosureVariables(varfd) || !c.IsGlobalContext)
                        {
                            stack.TrackClosureVariable(ref fvvi, LocalContext.currentInstruction);
                        }
                    }

                    TypeInferenceForFunctionCall(function_name, funVar, args, functionCallSymbol);
                    // The variable is marked as read at the current instruction after inference,
                    // so the access is recorded against the call site.
                    fvvi.MarkAccess(false, LocalContext.currentInstruction);

                    return;
                }
            }

            // The built-in check comes only after all variables, so a variable with the same name
            // as a built-in takes precedence over it.
            if (TypeInferenceForBuiltInFunction(function_name, args))
            {
                return;
            }

            if (!IsOptimizedFunction(function_name))
            {
                IEnumerable<ExpressionTreeNode> overloads;

                if (expressionOptimizer.FunctionExists(function_name, num_args, out overloads))
                {
                    // Only overloads with a matching argument count are offered, and the first one
                    // whose parameter types accept the arguments gives the result type.
                    var cur = overloads.FirstOrDefault(overl =>
                        CheckFunctionArguments(GetFunctionTypeInfoForExpr(overl), args));

                    if (cur != null)
                    {
                        stack.PushValue(cur.type);

                        return;
                    }
                }

                // Unresolved calls keep a snapshot of the whole context stack together with the
                // argument types, so the call can be re-examined later with the same scope.
                unsureFunctionCalls.Add(new UnsureFunctionCallInformation
                {
                    context_stack = contexts.ToArray(),
                    function_name = function_name,
                    line_number = LocalContext.currentInstruction.LineNumber,
                    args = args,
                    targetSymbol = functionCallSymbol
                });

                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                return;
            }

            stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
        }

        /// <summary>
        /// Builds a function signature from an optimizer expression node: the children's types
        /// become the inputs, and the node's own type becomes the single output.
        /// </summary>
        private static FunctionTypeInfo GetFunctionTypeInfoForExpr(ExpressionTreeNode node)
        {
            string varName;
            QTypeInfo varType;

            var typeInfo = new FunctionTypeInfo();

            // The hyper-assembly flag is taken either from the node's own type, or from a last
            // child that is a variable reference whose recorded type carries the flag.
            typeInfo.functionFlags =
                (node.TypeInfo.flags & QTypeInfo.Flags.HyperAssemblyReference) != 0 ||
                (node.children.Length > 0 &&
                 Utils_II.Last(node.children).IsVariableRef(out varName) &&
                 node.variables.TryGetValue(varName, out varType) &&
                 (varType.flags & QTypeInfo.Flags.HyperAssemblyReference) != 0)
                    ? FunctionTypeFlags.HyperAssemblyReference
                    : 0;

            typeInfo.inArgTypes = CoreUtils.Map(node.children, arg => arg.TypeInfo);
            typeInfo.outArgTypes = new[] { node.TypeInfo };

            return typeInfo;
        }

        /// <summary>
        /// Handles a call on a computed function value, where the callee is stored below its
        /// arguments on the stack. It passes a null name, so errors that depend on a name are not
        /// raised.
        /// </summary>
        private void TypeInferenceForFunction2dLevelEval(int num_args, Symbol functionCallSymbol)
        {
            var stack = this.stack;

            stack.ExpandVariadicValues(ref num_args);

            var args = new QValue[num_args];

            for (int i = num_args - 1; i >= 0; i--)
            {
                args[i] = stack.PopValue();
                if (args[i].type == QValue.Types.QVT_MULTIVAR_REF)
                {
                    LocalContext.RaiseError(functionCallSymbol, "Argument {0}: cannot pass a multi-variable reference to a function! Consider using cell arrays.", i + 1);
                    args[i] = ValueFromTypeInfo(QTypeInfo.Unspecified);
                }
            }

            // The callee is popped only after all arguments, because it was pushed before them.
            var variable = stack.PopValue();

            TypeInferenceForFunctionCall(null, variable, args, functionCallSymbol);
        }

        /// <summary>
        /// Dispatches on the kind of callee value and pushes the inferred result. A null
        /// `function_name` marks an anonymous callee.
        /// </summary>
        private void TypeInferenceForFunctionCall(String function_name, QValue userFunction, QValue[] args, Symbol functionCallSymbol)
        {
            var stack = this.stack;

            switch (userFunction.type)
            {
            case QValue.Types.QVT_FUNCTION:
                var fd = userFunction.value as FunctionDescriptor;

                if (fd != null)
                {
                    // When the function has overloads, a reduction matching the argument types is
                    // searched for. Its replacement function is looked up by name, and inference
                    // continues on that function's descriptor.
                    if (overloadData.TryGetValue(fd, out var fsinfo) && fsinfo.numOverloads >= 1)
                    {
                        var overloadReduction = FindOverloadReductionForArgs(args, fsinfo);

                        if (overloadReduction == null)
                        {
                            stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                        }
                        else
                        {
                            VariableInfo vinfo;

                            if (LocateVariable(overloadReduction.replacementExpression.GetFunctionName(), out vinfo) &&
                                vinfo.type.value is FunctionDescriptor bfd)
                            {
                                TypeInferenceForUserFunctionCall(bfd, args, functionCallSymbol);
                            }
                        }
                    }
                    else
                    {
                        TypeInferenceForUserFunctionCall(fd, args, functionCallSymbol);
                    }
                }
                else
                {
                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                }
                break;

            case QValue.Types.QVT_LAMBDAEXPRESSION:
                fd = userFunction.value as FunctionDescriptor;

                // A lambda's body is re-inferred only when its name matches the current function
                // and it is not already being evaluated. The `IsEvaluating` flag stops recursive
                // lambdas from expanding without end.
                if (fd != null && (fd.flags & FunctionFlags.IsEvaluating) == 0 && fd.name == LocalContext.fd.name)
                {
                    fd.flags |= FunctionFlags.IsEvaluating;

                    // The temporary context is built on a reduced descriptor carrying only the
                    // name, inputs, type arguments and function type, so inference runs in a fresh
                    // scope for this call.
                    var blankFd = new FunctionDescriptor
                    {
                        name = fd.name, inArgs = fd.inArgs, typeArgs = fd.typeArgs, functionType = fd.functionType
                    };

                    var localContext = new Context(this, blankFd);
                    try
                    {
                        contexts.Push(localContext);

                        CheckFunctionArguments(fd, args, functionCallSymbol);

                        // Parameters are bound to argument types up to the shorter of the two
                        // lists; a count mismatch is left to `CheckFunctionArguments` above.
                        for (int i = 0; i < Math.Min(args.Length, fd.inArgs.Length); i++)
                        {
                            var fa = fd.inArgs[i];
                            localContext.Add(fa.name, TypeInfoFromValue(args[i]), LocalContext.currentInstruction);
                        }

                        // Captured variables are added with their recorded types, so the body can
                        // refer to them inside the temporary scope.
                        foreach (var k in fd.closureVars.fields.Keys)
                        {
                            localContext.Add(k, fd.closureVars[k].type, LocalContext.currentInstruction);
                        }

                        // A separate stack context keeps the body's intermediate values apart from
                        // the caller's stack. The return type is popped before that context is
                        // closed and is then pushed into the caller's context.
                        stack.PushContext();
                        {
                            var expr = fd.expression;
                            {
                                var pfi = new PostFixExpressionTypeInfo(expr);

                                TypeInferenceForExpression(expr, pfi);
                                ThrowErrors(true);

                                var retType = stack.PopValue();

                                stack.PopContext();
                                stack.PushValue(retType);
                            }
                        }
                    }
                    finally
                    {
                        // The `finally` block pops the temporary context and clears `IsEvaluating`
                        // even when `ThrowErrors` throws, so later calls can evaluate this lambda
                        // again.
                        contexts.Pop(true);

                        fd.flags &= ~FunctionFlags.IsEvaluating;
                    }
                }
                else
                {
                    FunctionTypeInfo ft = TypeInfoFromValue(userFunction) as FunctionTypeInfo;

                    if (ft != null)
                    {
                        // Hyper-assembly references and variadic functions skip the count and type
                        // checks, and only their declared outputs are used.
                        if ((ft.functionFlags & (FunctionTypeFlags.HyperAssemblyReference | FunctionTypeFlags.VariadicArguments)) == 0)
                        {
                            // A count mismatch stops inference here with an `Unspecified` result.
                            // Type mismatches only raise errors, and the declared output is still
                            // used.
                            if (args.Length != ft.inArgTypes.Length)
                            {
                                LocalContext.RaiseError(functionCallSymbol, "Invalid number of arguments for lambda expression: got {0}, expected {1}!", args.Length, ft.inArgTypes.Length);
                                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                                return;
                            }

                            for (int i = 0; i < args.Length; i++)
                            {
                                var expectedArg = ft.inArgTypes[i];
                                var argType = TypeInfoFromValue(args[i]);

                                // Arguments of unknown (void) type are not checked, and the check
                                // accepts mild mismatches.
                                if (argType.typeSpec != QValue.Types.QVT_VOID &&
                                    !CheckTypeWithMildComparison(argType.CompareToSpecification(expectedArg)))
                                {
                                    LocalContext.RaiseError(functionCallSymbol,
                                        "Lambda expression: argument {0} has type `{1}`, while expecting `{2}`!",
                                        i + 1, argType, expectedArg);
                                }
                            }
                        }

                        if (ft.outArgTypes.Length == 1)
                        {
                            stack.PushValue(ValueFromTypeInfo(ft.outArgTypes[0]));
                        }
                        else
                        {
                            // Several outputs are combined into a 1-by-N fixed cell of their
                            // types; for example, two outputs give dimensions {1, 2}.
                            stack.PushValue(ValueFromTypeInfo(FixedCellTypeInfo.Create(1, new [] { 1, ft.outArgTypes.Length }, ft.outArgTypes, true)));
                        }
                    }
                    else
                    {
                        stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    }
                }

                break;

            case QValue.Types.QVT_VOID:
                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                break;

            case QValue.Types.QVT_TYPEINFO:
                // A type value is treated as a constructor call. When
                // `TypeInferenceForConstructor` does not handle that kind of type, the result is
                // `Unspecified`.
                if (userFunction.value is QTypeInfo &&
                    TypeInferenceForConstructor(userFunction, args, functionCallSymbol))
                {
                    break;
                }

                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                break;

            case QValue.Types.QVT_MATRIX:
            case QValue.Types.QVT_COMPLEXMATRIX:
                // Calling a named matrix is reported as a probable bracket mistake, while an
                // anonymous matrix callee only yields `Unspecified`.
                if (function_name != null)
                {
                    LocalContext.RaiseError(functionCallSymbol, "Attempt to evaluate variable `{0}` of type `{1}` as a function. Did you intend to use brackets (`{0}[...]`)?", function_name, TypeInfoFromValue(userFunction));
                }
                else
                {
                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                }
                break;

            default:
                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                break;
            }
        }

        /// <summary>
        /// Returns the first reduction whose search expression is a function with the same arity,
        /// whose where-clause is a device clause when `deviceFunctionOnly` is set, and whose
        /// parameters all accept the argument types. Every argument type must be static for a
        /// match, and null is returned when no reduction qualifies.
        /// </summary>
        private ReductionDefinition FindOverloadReductionForArgs(QValue[] args, FunctionOverloadInformation overloadInfo, bool deviceFunctionOnly=false)
        {
            return overloadInfo.reductionDefs.FirstOrDefault(red =>
                red.searchExpression.symbol.type == SymbolTypes.Function &&
                    red.searchExpression.symbol.num_args == args.Length &&
                    (!deviceFunctionOnly || IsDeviceWhereClause(red.whereClause)) &&
                    args.Select(TypeInfoFromValue).Zip(red.searchExpression.children, (argType, param) => 
                        argType.IsStatic && CheckTypeWithMildComparison(argType.CompareToSpecification(param.TypeInfo))).All(a => a));
        }

        /// <summary>
        /// Infers the result of using a type as a constructor and pushes it. It returns false,
        /// pushing nothing, for type kinds it does not handle, so the caller can fall back.
        /// </summary>
        private bool TypeInferenceForConstructor(QValue typeVariable, QValue[] args, Symbol ctorSymbol)
        {
            var stack = this.stack;

            var typeFromConstructor = (QTypeInfo)typeVariable.value;

            switch (typeFromConstructor.typeSpec)
            {
            case QValue.Types.QVT_MATRIX:
            case QValue.Types.QVT_CELLMATRIX:
                // More than one argument is treated as per-dimension sizes and must match
                // `max_dims`; for example, a two-dimensional type given three sizes is an error. A
                // single argument is allowed and is examined below.
                if (args.Length > 1 && args.Length != typeFromConstructor.max_dims)
                {
                    LocalContext.RaiseError(ctorSymbol,
                        "`{0}` constructor expects {1} argument(s)!",
                        typeFromConstructor, typeFromConstructor.max_dims);
                }
                bool tooLong = false;

                int max_dims = typeFromConstructor.max_dims;
                // With a single argument, a scalar means a one-dimensional result, a matrix
                // argument (a size vector) sets the dimensions from its size flags, and an unknown
                // argument keeps the type's own dimensions.
                if (args.Length == 1)
                {
                    switch (args[0].type)
                    {
                        case QValue.Types.QVT_VOID: max_dims = typeFromConstructor.max_dims; break;
                        case QValue.Types.QVT_SCALAR: max_dims = 1; break;
                        case QValue.Types.QVT_MATRIX:
                            var argInfo = TypeInfoFromValue(args[0]);
                            // Matrix arguments longer than 16 elements, and any other kind of
                            // argument, are marked too long and reported below.
                            tooLong = argInfo.typeLength > 16;

                            if (argInfo.sizeFieldFlags == 0)
                                max_dims = typeFromConstructor.max_dims;
                            else max_dims = TypeInference.DimsFromSizeFieldFlags(argInfo.sizeFieldFlags, true);
                            break;

                        default : tooLong = true; break;
                    }

                    var fsorig = typeFromConstructor as FixedCellTypeInfo;

                    if (fsorig != null)
                    {
                        // For a fixed-size type, a constant scalar argument must equal its element
                        // count; for example, a type with `numel` 3 constructed with 4 is an
                        // error.
                        if (args[0].type == QValue.Types.QVT_SCALAR && TypeInfoFromValue(args[0]).constantValue != null)
                        {
                            var sourceLength = (int)TypeInfoFromValue(args[0]).constantValue.Value;
                            if (sourceLength != fsorig.numel)
                            {
                                LocalContext.RaiseError(ctorSymbol, "Invalid vector length for `{0}`: expected {1}!", typeFromConstructor, fsorig.numel);
                            }
                        }
                    }
                }
                if (tooLong)
                {
                    LocalContext.RaiseError(ctorSymbol,
                        "`{0}` constructor requires either a scalar or a vector argument!",
                        typeFromConstructor);
                }

                // The size speculator derives the shape from the arguments. The constructed type
                // then overrides the parameters and kind, and it overrides the dimension count
                // only where the speculator left it at zero.
                var m = TypeInference.matrix_alloc_speculator(this, args, TypeInference.Mode.Real, typeFromConstructor);

                m.typeParameters = typeFromConstructor.typeParameters;
                m.typeSpec = typeFromConstructor.typeSpec;
                m.max_dims = m.max_dims != 0 ? m.max_dims : max_dims;

                m = m.Normalize();

                // A length is kept only for scalar element types. Typed-object and other element
                // types clear `typeLength`, and the result is normalized again.
                if (m.typeParameters.Length > 0)
                {
                    var tp0 = m.typeParameters[0];
                    var valueType = tp0.typeSpec;

                    switch (valueType)
                    {
                        case QValue.Types.QVT_TYPEDOBJECT:
                            m.typeLength = null;
                            // Non-pointer object elements must be storable by value; otherwise the
                            // error suggests using a pointer element type.
                            if (!m.typeParameters[0].IsPointer && DoesNotSupportByvalEncapsulation(m.typeParameters[0].typedObjectDef, m.typeParameters[0].typeParameters))
                            {
                                LocalContext.RaiseError(ctorSymbol,
                                    "Vector constructor `{0}` is currently not supported. Try using pointers (`^{1}`).",
                                    typeVariable, m.typeParameters[0]);
                            }
                            break;

                        case QValue.Types.QVT_SCALAR:
                        case QValue.Types.QVT_COMPLEXSCALAR: break;

                        default:
                            m.typeLength = null;
                            break;
                    }

                    m = m.Normalize();
                }

                stack.PushValue(ValueFromTypeInfo(m));
                break;

            case QValue.Types.QVT_COMPLEXMATRIX:
                if (args.Length > 1 && args.Length != typeFromConstructor.max_dims)
                {
                    LocalContext.RaiseError(ctorSymbol,
                        "`{0}` constructor expects {1} arguments!",
                        typeFromConstructor, typeFromConstructor.max_dims);
                }
                // Complex matrix constructors always take their dimension count from the type
                // itself, and a missing type-parameter array is replaced with an empty one.
                var ma = TypeInference.matrix_alloc_speculator(this, args, TypeInference.Mode.Real);

                ma.typeSpec = typeFromConstructor.typeSpec;
                ma.typeParameters = ma.typeParameters ?? new QTypeInfo[0];
                ma.max_dims = typeFromConstructor.max_dims;

                stack.PushValue(ValueFromTypeInfo(ma.Normalize()));
                break;

            case QValue.Types.QVT_TYPEDOBJECT:
                var typeInfo = typeFromConstructor.GetTypedObjectInfo();
                // A generic class without a generic base must have every type parameter given; for
                // example, a class with two parameters written with one is rejected.
                if (Utils.IsNullOrEmpty(typeInfo.genericTypeParams) == false &&
                    typeInfo.genericBaseClass == null && typeFromConstructor.typeParameters.Length !=
                    typeInfo.genericTypeParams.Length)
                {
                    LocalContext.RaiseError(ctorSymbol,
                        "Constructor of `{0}`: it is not possible to directly construct an object of a generic type! Please specify all type parameters of `{0}`.",
                        typeInfo.name);
                }

                // Arguments must all be named field initializers. Each field may be set once, must
                // exist, and must match its declared type, allowing mild mismatches.
                if (args.Length > 0)
                {
                    HashSet<string> fieldsInitialized = new HashSet<string>();

                    foreach (var arg in args)
                    {
                        if (arg.type != QValue.Types.QVT_NAMED_PARAM)
                        {
                            LocalContext.RaiseError(ctorSymbol, "Constructor of `{0}`: named parameter expected!",
                                typeInfo.name);
                            // A positional argument turns the result into `Unspecified` and stops
                            // the loop, although the field-count check below still runs.
                            typeFromConstructor = QTypeInfo.Unspecified;
                            break;
                        }

                        var param = (QNamedParam)arg.value;
                        if (fieldsInitialized.Contains(param.paramName))
                        {
                            LocalContext.RaiseError(ctorSymbol, "Constructor of `{0}`: field `{1}` has already been initialized!",
                                typeInfo.name, param.paramName);
                        }

                        if (!typeInfo.fields.TryGetValue(param.paramName, out var field))
                        {
                            LocalContext.RaiseError(ctorSymbol,
                                "Constructor of `{0}`: field `{1}` is not defined!", typeInfo.name,
                                param.paramName);
                        }
                        else
                        {
                            var type = TypeInfoFromValue(param.value);
                            if (type.typeSpec != QValue.Types.QVT_VOID &&
                                !CheckTypeWithMildComparison(type.CompareToSpecification(field.type)))
                            {
                                LocalContext.RaiseError(ctorSymbol,
                                    "Constructor of `{0}`: field `{1}` should have type `{2}` (not `{3}`)!",
                                    typeInfo.name, param.paramName,
                                    field.type, type);
                            }

                            fieldsInitialized.Add(param.paramName);
                        }
                    }

                    // Only fields that were accepted are counted, so a misnamed or repeated field
                    // also causes the missing fields to be listed; for example, setting one of
                    // three fields lists the other two.
                    if (fieldsInitialized.Count != typeInfo.fields.Count)
                    {
                        LocalContext.RaiseError(ctorSymbol,
                            "Constructor of `{0}`: found uninitialized fields: `{1}`. All fields should be initialized!",
                            typeInfo.name,
                            string.Join("`, `", typeInfo.fields.Keys.Except(fieldsInitialized)));
                    }
                }
                else if ((typeInfo.flags & TypedObjectInfo.TypedObjectFlags.DefaultConstructor) == 0)
                {
                    LocalContext.RaiseError(ctorSymbol,
                        "Class `{0}` does not have a default constructor - the reason is that one of its fields cannot be initialized using a default value.",
                        typeInfo.name);
                }

                stack.PushValue(ValueFromTypeInfo(typeFromConstructor));
                break;

            case QValue.Types.QVT_SCALAR:
                // Scalar types act as conversion functions, resolved through the built-in function
                // with the type's printed name.
                if (!TypeInferenceForBuiltInFunction(typeFromConstructor.ToString(), args))
                {
                    stack.PushValue(QValue.Empty);
                }
                break;
            case QValue.Types.QVT_ENUMVALUE:
                // An enum type is first tried as a built-in conversion by name, and otherwise it
                // is checked as an object construction.
                if (TypeInferenceForBuiltInFunction(typeFromConstructor.ToString(), args))
                {
                    break;
                }
                goto case QValue.Types.QVT_TYPEDOBJECT;

            default:
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports whether a class cannot be stored by value. That is the case when any field,
        /// after generic parameters are substituted, is a matrix without a fixed length, a pointer
        /// or undefined object, a kind that is neither numeric nor an object, or a nested class
        /// that itself fails this check.
        /// </summary>
        private bool DoesNotSupportByvalEncapsulation(TypedObjectInfo cls, QTypeInfo[] typeParameters, HashSet<TypedObjectInfo> inspected=null)
        {
            if (inspected == null)
                inspected = new HashSet<TypedObjectInfo>();

            // The set of classes already inspected is shared across the recursion, so
            // self-referencing or mutually referencing classes are each examined only once.
            inspected.Add(cls);

            foreach (var field in cls.fields.Values)
            {
                var type = field.type;

                if (type.typeSpec == QValue.Types.QVT_VOID &&
                    type is TypeParameter)
                {
                    // A field typed by one of the class's own generic parameters is replaced by
                    // the matching supplied type argument, taken by position.
                    var i = Array.IndexOf(cls.genericTypeParams, (TypeParameter)type);
                    if (i >= 0)
                        type = typeParameters[i];
                }

                switch (type.typeSpec)
                {
                    case QValue.Types.QVT_MATRIX:
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        if (type.typeLength == null)
                            return true;
                        break;

                    case QValue.Types.QVT_SCALAR:
                    case QValue.Types.QVT_COMPLEXSCALAR: break;

                    case QValue.Types.QVT_TYPEDOBJECT:
                        if (type.typedObjectDef == null ||
                            type.IsPointer == true)
                            return true;

                        if (inspected.Contains(type.typedObjectDef))
                            break;

                        // An unsupported nested structure makes this class unsupported; otherwise
                        // the remaining fields of this class are still examined.
                        if (DoesNotSupportByvalEncapsulation(type.typedObjectDef, type.typeParameters, inspected))
                            return true;
                        break;

                    default: return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Pushes the result type of a built-in function chosen by name and argument count, and
        /// returns true; when no such built-in exists, it returns false and pushes nothing.
        /// </summary>
        private bool TypeInferenceForBuiltInFunction(String function_name, QValue[] args)
        {
            var stack = this.stack;
            CpuEngine cpu = expressionOptimizer.cpuEngine;
            var fd = cpu.LookupBuiltinFunction(function_name, args.Length);

            if (fd == null)
            {
                return false;
            }

            QTypeInfo typeInfo;
            switch (fd.type)
            {
                case BuiltInFunctionFlags.PassThrough:
                    // Pass-through built-ins return their first argument's value unchanged.
                    stack.Push(args[0]);
                    return true;

                case BuiltInFunctionFlags.GenericPointWise1arg:
                    typeInfo = TypeInferenceForBuiltInFunctionArg(args[0], fd);
                    break;

                case BuiltInFunctionFlags.GenericPointWise2arg:
                    // An unknown operand makes the result unknown. Two scalars give an integer
                    // result only when both are boolean-flagged and the function does not override
                    // inference; any other mix takes its type from the first non-scalar operand.
                    if (args[0].type == QValue.Types.QVT_VOID || args[1].type == QValue.Types.QVT_VOID)
                    {
                        typeInfo = QTypeInfo.Unspecified;
                    }
                    else if (args[0].type == QValue.Types.QVT_SCALAR && args[1].type == QValue.Types.QVT_SCALAR)
                    {
                        var isBoolean = (TypeInfoFromValue(args[0]).flags & TypeInfoFromValue(args[1]).flags & QTypeInfo.Flags.Bool) > 0 &&
                                        (fd.flags & BuiltInFunctionResultFlags.OverridesInferenceResult) == 0;

                        typeInfo = !isBoolean ? QTypeInfo.Scalar : QTypeInfo.Int;
                    }
                    else
                    {
                        typeInfo = !IsScalar(args[0])
                                ? TypeInferenceForBuiltInFunctionArg(args[0], fd)
                                : TypeInferenceForBuiltInFunctionArg(args[1], fd);
                    }
                    break;

                default:
                    var mkey = new QFunctionKey(function_name, args.Length);
                    BuiltinFunctionTypeInferenceDelegate lookupVariableInfo;

                    // Result types are cached by name and arity. Without a `ReturnValueAttribute`,
                    // nothing is cached, the attribute lookup repeats on every call, and the
                    // result is `Unspecified`.
                    if (!_builtinFunctionTypeInfCache.TryGetValue(mkey, out lookupVariableInfo))
                    {
                        var x = fd.functor.Method;
                        var customTypeInfInfo =
                            (ReturnValueAttribute)Attribute.GetCustomAttribute(x,
                                typeof(ReturnValueAttribute), false);

                        if (customTypeInfInfo != null)
                        {
                            // The attribute either names a static method that computes the type
                            // from the arguments, or carries a fixed result type that is returned
                            // for any arguments.
                            if (customTypeInfInfo.tgtType != null)
                            {
                                var m = customTypeInfInfo.tgtType.GetMethod(
                                    customTypeInfInfo.tgtMethodName,
                                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic |
                                    BindingFlags.InvokeMethod);

                                lookupVariableInfo = 
                                    (BuiltinFunctionTypeInferenceDelegate)Delegate
                                    .CreateDelegate(typeof(BuiltinFunctionTypeInferenceDelegate), m);
                            }
                            else
                            {
                                lookupVariableInfo =
                                    delegate(ITypeInferenceCallback typeResolver, QValue[] xx)
                                    {
                                        return customTypeInfInfo.type;
                                    };
                            }

                            _builtinFunctionTypeInfCache.Add(mkey, lookupVariableInfo);
                        }
                    }


                    // An exception from a type-inference method is reported as a compile error,
                    // and the result becomes `Unspecified`.
                    try
                    {
                        typeInfo = lookupVariableInfo == null ? QTypeInfo.Unspecified : lookupVariableInfo(this, args).Normalize();
                    }
                    catch (Exception e)
                    {
                        HandleInternalException(ref e);
                        LocalContext.RaiseError(e.Message);

                        typeInfo = QTypeInfo.Unspecified;
                    }
                    break;
            }

            stack.Push(ValueFromTypeInfo(typeInfo));
            return true;
        }

        /// <summary>
        /// Derives a pointwise built-in's result type from one argument, keeping its shape and
        /// recasting only its numeric kind and flags.
        /// </summary>
        private static QTypeInfo TypeInferenceForBuiltInFunctionArg(QValue arg, BuiltinFunctionDescriptor fd)
        {
            var typeinfo = TypeInfoFromValue(arg).Copy();

            // Cells, structures, enum values and null keep their type kind. Only numeric kinds
            // are recast to real or complex, scalar or matrix.
            if (typeinfo.typeSpec != QValue.Types.QVT_VOID &&
                typeinfo.typeSpec != QValue.Types.QVT_CELLMATRIX &&
                typeinfo.typeSpec != QValue.Types.QVT_ENUMVALUE &&
                typeinfo.typeSpec != QValue.Types.QVT_TYPEDOBJECT)
            {
                // The result is complex only when the function allows complex results and the
                // argument is complex; otherwise a complex argument gives a real result of the
                // same scalar or matrix shape.
                if ((fd.flags & BuiltInFunctionResultFlags.ComplexResult) > 0 &&
                   IsComplex(ValueFromTypeInfo(typeinfo)))
                {
                    typeinfo.typeSpec = IsScalar(ValueFromTypeInfo(typeinfo))
                        ? QValue.Types.QVT_COMPLEXSCALAR
                        : QValue.Types.QVT_COMPLEXMATRIX;
                }
                else
                {
                    typeinfo.typeSpec = IsScalar(ValueFromTypeInfo(typeinfo))
                        ? QValue.Types.QVT_SCALAR
                        : QValue.Types.QVT_MATRIX;
                }

                if ((fd.flags & BuiltInFunctionResultFlags.NoTemplate) > 0)
                {
                    typeinfo.typeParameters = new QTypeInfo[0];
                }

                // The `IntegerResult` flag sets the `Bool` flag on the result, and otherwise
                // `Bool` is cleared, so a boolean input does not make a non-integer function look
                // boolean.
                if ((fd.flags & BuiltInFunctionResultFlags.IntegerResult) > 0)
                {
                    typeinfo.flags |= QTypeInfo.Flags.Bool;
                }
                else
                {
                    typeinfo.flags &= ~QTypeInfo.Flags.Bool;
                }
            }

            // The result never carries the argument's constant value or its `const` access
            // modifier.
            typeinfo.constantValue = null;
            typeinfo.access_modifier =
                (AccessModifiers)((uint)typeinfo.access_modifier & ~(uint)AccessModifiers.@const);

            return typeinfo.Normalize();
        }
    }
    #pragma warning restore 169
}
