/*
 * Infers result types for postfix expressions by replaying their symbols on a shared compile-time
 * stack whose entries are types or references instead of runtime values. Each symbol pops its
 * operands and pushes a result, either directly or through one of the TypeInference helpers, and
 * the type left on top after symbol i is recorded in the parallel type-info array. A second pass
 * then replaces the entries of variable symbols with the types the local context holds once the
 * whole expression has been seen. Lambdas are inferred in their own context and stack frame, which
 * is saved beforehand and restored if inference fails. Member calls and member references use the
 * typed-object metadata to check names, argument counts and argument types. Errors are mostly
 * reported through the local context rather than thrown, so inference can continue past them.
 */
using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;
using Quasar.Compiler.Logic;
using Quasar;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.TypeSystem;
using Quasar.Compiler.Expressions;
using static Quasar.Computations.CoreUtils;
using Quasar.Profiler;

namespace Quasar.Compiler
{
    /// <summary>
    /// Quasar Compiler
    /// \ingroup compiler
    /// </summary>
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        /// <summary>
        /// Performs a type inference and a validity check for a synthesized, compiled Postfix expression.
        /// This method is called by the syntax model tree during compilation, and it cannot be used by any other class directly.
        /// </summary>
        public void TypeInferenceForExpression(PostFixExpression expression, PostFixExpressionTypeInfo expressionTypeInfo)
        {
            // Declared outside the try so that the catch block can name the symbol being processed
            // when the exception was thrown.
            Symbol symbol = null;
            try
            {
                // now try and parse it
                LocalContext.ClearErrors();
                // The lambda handler takes i by reference and moves it to the lambda's end marker,
                // so this loop's ++i resumes after the lambda body instead of walking into it.
                for (int i = 0; i < expression.symbols.Length; ++i)
                {
                    symbol = expression.symbols[i];

                    switch (symbol.type)
                    {
                        case SymbolTypes.Scalar:
                            {
                                // A scalar literal becomes a type that also carries its constant
                                // value; an int literal such as 3 gets the Integer_int32 flag,
                                // while any other scalar payload gets no flag.
                                stack.PushValue(ValueFromTypeInfo(new QTypeInfo(QValue.Types.QVT_SCALAR, QValue.FromSymbol(symbol))
                                {
                                    flags = symbol.value is int ? QTypeInfo.Flags.Integer_int32 : QTypeInfo.Flags.None
                                }));
                                break;
                            }
                        case SymbolTypes.ComplexScalar:
                            {
                                stack.PushValue(ValueFromTypeInfo(new QTypeInfo(QValue.Types.QVT_COMPLEXSCALAR, QValue.FromSymbol(symbol))));
                                break;
                            }
                        case SymbolTypes.String:
                            {
                                stack.PushValue(ValueFromTypeInfo(new QTypeInfo(QValue.Types.QVT_STRING, QValue.FromSymbol(symbol))));
                                break;
                            }
                        case SymbolTypes.Variable:
                            {
                                // The variable is pushed as a reference, not as its type, so that
                                // an assignment operator that follows can use it as a target;
                                // consumers turn it into a type through stack.Evaluate.
                                stack.PushValue(new QValue(QValue.Types.QVT_VARIABLE_REF, symbol.value));

                                // attempt to locate variable in current or in some preceding local context, do type inference, set change point etc.
                                VariableInfo vi;
                                // A known variable is marked as read at the current instruction;
                                // an unknown name raises no error here unless it is one of the two
                                // special names checked next.
                                if (LocalContext.TryGetValue((string)symbol.value, out vi))
                                {
                                    vi.MarkAccess(false, LocalContext.currentInstruction);
                                }
                                else if ((string)symbol.value == "__kernel__" ||
                                    (string)symbol.value == "__device__")
                                {
                                    // These two names should only appear as function-definition
                                    // keywords, so seeing them as plain variables means the
                                    // argument list was written without parentheses.
                                    LocalContext.RaiseError(symbol,
                                        "Syntax error in {0} function definition: argument list should be surrounded by parentheses!",
                                        ((string)symbol.value));
                                }
                                break;
                            }
                        case SymbolTypes.VariableDecl:
                            {
                                VariableDeclaration varDecl = (VariableDeclaration)symbol.value;
                                string varName = varDecl.variableName;
                                VariableInfo vi;
                                var varType = QTypeInfo.Parse(
                                    ((VariableDeclaration)symbol.value).typeString,
                                    TypeResolver,
                                    contexts.typeCache);
                                // This branch is taken only when the name already exists with a
                                // different type; an equal type falls through to the else branch
                                // and re-registers the variable.
                                if (LocalContext.TryGetValue(varName, out vi) && !vi.TypeInfo.Equals(varType))
                                {
                                    // type re-declaration is only allowed in a loop block (need to be careful with this, though!)
                                    if (LocalContext.currentInstruction != vi.definingInstruction)
                                    {
                                        // The conflict is reported only when a different
                                        // instruction declares the name; either way the existing
                                        // VariableInfo is kept and a reference to it is pushed, so
                                        // the stack stays balanced.
                                        LocalContext.RaiseError(symbol,
                                            "Variable declaration `{0}`: conflicting type definitions (originally: `{1}`, now: `{2}`)!",
                                            varName, vi.TypeInfo.ToString(), varType.ToString());
                                    }

                                    stack.PushValue(new QValue(QValue.Types.QVT_VARIABLE_REF, varName));
                                }
                                else
                                {
                                    // Compound types in device functions only produce a warning,
                                    // and the declaration is registered as usual.
                                    if ((varType.flags & QTypeInfo.Flags.COMPOUND_TYPE_MASK) > 0
                                        && LocalContext.fd.functionType == FunctionTypes.DeviceFunction)
                                    {
                                        ShowWarning(linenumber, symbol, true, WarningTypes.Generic,
                                            "Variable declarations of type `{0}` are currently not supported by the interpreter! The variable will be represented by a scalar type which may lead to unexpected results.",
                                            varType.ToString());
                                    }

                                    // Registers the variable as declared with a known-good,
                                    // non-polymorphic type and this instruction as its defining
                                    // point; the REFERENCE flag is added only when the parsed type
                                    // has the ref access modifier bit set.
                                    LocalContext[varName] = new VariableInfo(varName, varType, LocalContext.currentInstruction, LocalContext,
                                        VariableInfo.Flags.ForceNonPolymorphic | VariableInfo.Flags.DeclaredOnly | VariableInfo.Flags.KnownGoodType |
                                        ((((uint)varType.access_modifier & (uint)(AccessModifiers.@ref)) > 0) ? VariableInfo.Flags.REFERENCE : VariableInfo.Flags.None));

                                    stack.PushValue(new QValue(QValue.Types.QVT_VARIABLE_REF, varName));
                                }
                                break;
                            }
                        case SymbolTypes.Operator:
                            {
                                OperatorTypes optype = (OperatorTypes)symbol.value;
                                switch (optype)
                                {
                                    // Every compound-assignment form, as well as plain assignment,
                                    // shares one handler, which receives the concrete operator.
                                    case OperatorTypes.OP_ADD_ASSIGN:
                                    case OperatorTypes.OP_ASSIGN:
                                    case OperatorTypes.OP_SUB_ASSIGN:
                                    case OperatorTypes.OP_MULTIPLY_ASSIGN:
                                    case OperatorTypes.OP_DIVIDE_ASSIGN:
                                    case OperatorTypes.OP_REMAINDER_ASSIGN:
                                    case OperatorTypes.OP_POW_ASSIGN:
                                    case OperatorTypes.OP_PW_MULTIPLY_ASSIGN:
                                    case OperatorTypes.OP_PW_DIVIDE_ASSIGN:
                                    case OperatorTypes.OP_PW_POW_ASSIGN:
                                    case OperatorTypes.OP_AND_ASSIGN:
                                    case OperatorTypes.OP_OR_ASSIGN:
                                    case OperatorTypes.OP_XOR_ASSIGN:
                                    case OperatorTypes.OP_MIN_ASSIGN:
                                    case OperatorTypes.OP_MAX_ASSIGN:
                                        TypeInferenceForAssignment(optype, symbol);
                                        break;

                                    case OperatorTypes.OP_LAMBDADEFSTART:
                                        // The lambda handler consumes every symbol up to the
                                        // lambda's end marker and pushes a single function value
                                        // for the whole lambda.
                                        TypeInferenceForLambdaExpression(expression, expressionTypeInfo, ref i);
                                        break;

                                    case OperatorTypes.OP_DEF_ASSIGN:
                                        // The named-parameter operator pairs a variable name with
                                        // a value instead of assigning to the variable.
                                        TypeInferenceForNamedParameter();
                                        break;

                                    default:
                                        // Every other operator, unary or binary, goes through the
                                        // general operation inference.
                                        TypeInferenceForOperation(optype, symbol);
                                        break;
                                }
                                break;
                            }
                        case SymbolTypes.ArrayIndexer:
                            {
                                string var_name = (string)symbol.value;
                                // An indexer without a variable name has nothing to index, so its
                                // num_args operands are treated as the elements of a matrix
                                // constructor.
                                if (var_name.Length == 0)
                                {
                                    TypeInferenceForMatrixConstructor(symbol.num_args, symbol);
                                }
                                else
                                {
                                    TypeInferenceForArrayIndexer(var_name, symbol.num_args, symbol);
                                }
                                break;
                            }
                        case SymbolTypes.Array2ndLevelIndexer:
                            {
                                TypeInferenceForArray2ndLevelIndexer(symbol.num_args, symbol);
                                break;
                            }
                        case SymbolTypes.Referencer:
                            {
                                TypeInferenceForReferencer(symbol.num_args);
                                break;
                            }
                        case SymbolTypes.Function:  // expressions separated by commas, values passed as their results, 
                            {
                                // A function symbol with an empty name is a comma-separated group
                                // whose value is its last item.
                                if ((string)symbol.value == string.Empty)
                                {
                                    TypeInferenceForBlock(symbol.num_args);
                                }
                                else
                                {
                                    TypeInferenceForFunctionCall(
                                        (string)symbol.value,
                                        symbol.num_args,
                                        symbol);
                                }

                                break;
                            }
                        case SymbolTypes.Function2ndLevelEval:
                            {
                                TypeInferenceForFunction2dLevelEval(symbol.num_args, symbol);
                                break;
                            }
                        case SymbolTypes.CellArrayConstructor:
                            {
                                // A named cell constructor means braces were used to index a
                                // value; the error is raised but the constructor is still inferred
                                // so the operands are popped and one result is pushed.
                                if ((string)symbol.value != string.Empty)
                                    LocalContext.RaiseError(symbol,
                                        "Please use brackets [] for cell matrix indexing!");

                                TypeInferenceForCellConstructor(symbol.num_args);
                                break;
                            }
                        case SymbolTypes.MemberReference:
                            {
                                TypeInferenceForMemberReference((string)symbol.value, symbol.num_args, symbol);
                                break;
                            }
                        case SymbolTypes.MemberFunction:
                            {
                                TypeInferenceForMemberFunctionCall((string)symbol.value, symbol.num_args, symbol);
                                break;
                            }
                        case SymbolTypes.TypeName:
                            {
                                // A type name is pushed as a type-info value, not as a value of
                                // that type; NoCaching marks it as a type that should not end up
                                // stored in a variable.
                                QTypeInfo type = QTypeInfo.Parse(((string)symbol.value), TypeResolver,
                                    contexts.typeCache);
                                type.flags |= QTypeInfo.Flags.NoCaching; // shouldn't store type in a variable

                                stack.PushValue(new QValue(QValue.Types.QVT_TYPEINFO, type));
                                break;
                            }
                        case SymbolTypes.TypeCheck:
                            {
                                QTypeInfo checkType = QTypeInfo.Parse(((TypeCheck)symbol.value).typeString,
                                    TypeResolver, contexts.typeCache);
                                // The checked operand is evaluated to its actual type before being
                                // compared against the specification with the mild comparison.
                                QTypeInfo realType = TypeInfoFromValue(stack.Evaluate(stack.Pop<QValue>()));
                                if (!CheckTypeWithMildComparison(realType.CompareToSpecification(checkType)))
                                    LocalContext.RaiseError(symbol,
                                        "Type check failed (`{0}` is not `{1}`)!", realType.ToString(), checkType.ToString());

                                // The asserted type is pushed even when the check fails, so later
                                // symbols are inferred against the type the code claims.
                                stack.Push(ValueFromTypeInfo(checkType));
                                break;
                            }
                        default:
                            // An unknown symbol kind throws NotImplementedException, which the
                            // InvalidOperationException handler below does not catch.
                            throw new NotImplementedException();
                    }

                    // Handle type info generation for any expression containing references to any variable.
                    if (stack.CanPeek)
                    {
                        // After each symbol, the top of the stack gives the type of the
                        // subexpression ending at i; an empty stack records Unspecified. This
                        // is a look, not a use: the top may be an assignment target, so it is no
                        // read of an outer (closure) variable; operands are tracked when popped.
                        var value = stack.Evaluate(stack.Peek(), false, false);
                        // The peek is evaluated without treating it as a use, so a variable
                        // reference on top yields its current type without changing access
                        // tracking.
                        expressionTypeInfo.items[i] = TypeInfoFromValue(value);
                    }
                    else
                    {
                        // An empty stack after a symbol, for example after a statement that leaves
                        // no value, is recorded as Unspecified.
                        expressionTypeInfo.items[i] = QTypeInfo.Unspecified;
                    }
                }

                // Second pass: the types recorded for variables during the first pass may predate
                // assignments made later in the same expression, so they are refreshed from the
                // context.
                for (int i = 0; i < expression.symbols.Length; ++i)
                {
                    symbol = expression.symbols[i];
                    // Only variable entries that received a type in the first pass are refreshed;
                    // a name the context does not know keeps its first-pass type.
                    if (symbol.type == SymbolTypes.Variable && expressionTypeInfo.items[i] != null)
                    {
                        VariableInfo vi;
                        if (LocalContext.TryGetValue((string)symbol.value, out vi))
                        {
                            // For example, a variable first recorded with the type it had before
                            // an assignment later in the same expression now gets the type the
                            // context holds after that assignment.
                            expressionTypeInfo.items[i] = vi.TypeInfo;
                        }
                    }
                    else if (symbol.type == SymbolTypes.Referencer)
                    {
                        // A referencer also refreshes every variable symbol that precedes it, so
                        // all targets of a multi-reference list carry their final types.
                        for (int j = 0; j < i; ++j)
                        {
                            symbol = expression.symbols[j];
                            if (symbol.type == SymbolTypes.Variable && expressionTypeInfo.items[j] != null)
                            {
                                VariableInfo vi;
                                if (LocalContext.TryGetValue((string)symbol.value, out vi))
                                {
                                    expressionTypeInfo.items[j] = vi.TypeInfo;
                                }
                            }
                        }
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // The InvalidOperationException is turned into a compile error attributed to the
                // last symbol read, with the whole expression quoted.
                LocalContext.RaiseError(symbol, "Parsing error for expression: `{0}`", expression.ToString());
            }
        }

        /// <summary>
        /// Performs a type inference and a validity check for an unsynthesized, parsed Postfix expression.
        /// The argument expression gets replaced by a type-checked, optimized expression tree var.
        /// </summary>
        public void TypeInferenceForExpression(ref ExpressionTreeNode expr)
        {
            // The cast requires the node to be a PostFixExpression; any other node type makes it
            // throw InvalidCastException.
            PostFixExpression expression = (PostFixExpression)expr;
            PostFixExpressionTypeInfo expressionTypeInfo = new PostFixExpressionTypeInfo(expression);
            TypeInferenceForExpression(expression, expressionTypeInfo);

            // The caller's node is replaced through the ref parameter by a tree built from the
            // postfix form and the per-symbol types gathered above.
            expr = ExpressionTree.Build(expression, expressionTypeInfo, TypeResolver, TypeCache);
        }

        /// <summary>
        /// Pops num_args operands in reverse so that args[0] is the first item, then pushes only
        /// the last one; for a group of three items the third item's value becomes the result, and
        /// an empty group yields Unspecified.
        /// </summary>
        private void TypeInferenceForBlock(int numArgs)
        {

            // pop all arguments
            QValue[] args = new QValue[numArgs];
            for (int i = numArgs - 1; i >= 0; --i)
                args[i] = stack.Pop<QValue>();

            // pass the last argument (I think this is the right way to go)
            stack.PushValue
                (numArgs <= 0 ? QTypeInfo.Unspecified : args[numArgs - 1]);
        }

        /// <summary>
        /// Always needs to be called before type inference for any reference of `TypeInferenceForLambdaExpression`.
        /// </summary>
        internal FunctionDescriptor TypeInferenceForLambdaExpression(PostFixExpression expression, PostFixExpressionTypeInfo expressionTypeInfo, ref int symbolIndex)
        {
            // parse lambda expression definition
            FunctionDescriptor fd = ExpressionCompiler.ParseLambdaExpression(
                expression, program.module_name, symbolIndex, TypeResolver, contexts.typeCache);

            // Closure variables, the context name and the defining instruction are captured from
            // the enclosing context before the lambda context is pushed.
            fd.closureVars = GenerateClosureVarDescriptor();
            fd.contextName = GetContextName(0);
            fd.flags |= FunctionFlags.Lambda;
            fd.SetDefiningInstruction(LocalContext.currentInstruction);

            // A lambda marked as a device function inside a non-device function is demoted to a
            // host function in both the descriptor and its type info, so the two stay consistent.
            if (LocalContext.fd.functionType != FunctionTypes.DeviceFunction && fd.functionType == FunctionTypes.DeviceFunction)
            {
                fd.functionType = FunctionTypes.HostFunction;
                fd.typeInfo.functionType = FunctionTypes.HostFunction;
            }

            // make a separate context for the lambda expression
            Context lambdaContext = new Context(this, fd);
            // The context state is saved before the lambda context is pushed so that a failure can
            // roll it back; on success the saved state is discarded.
            contexts.SaveState();

            contexts.Push(lambdaContext);

            bool success = true;
            try
            {
                // Each input argument is added to the lambda context with its declared type, so
                // the body can resolve it like a local variable.
                foreach (var inArg in fd.inArgs)
                {
                    var vName = inArg.name;
                    lambdaContext.Add(vName, inArg.type, LocalContext.currentInstruction);
                }

                // A separate stack frame keeps the body's operands apart from the enclosing
                // expression's partial results; it is popped again before the function value is
                // pushed.
                stack.PushContext();

                // now parse the expression
                InstructionNodes.Expression expr = new InstructionNodes.Expression(LocalContext.currentInstruction.LineNumber,
                    (ExpressionTreeNode)(PostFixExpression)fd.expression.Clone());
                expr.BasicBlock = new BasicBlock(this, "lambda_block");

                // Type inference runs as part of this optimization pass; the last argument is true
                // for every lambda that is not a device function.
                PerformReductionBasedExprOptimization(expr, true, fd.functionType != FunctionTypes.DeviceFunction);

                fd.expression = (PostFixExpression)expr.Expr; // replace expression with optimized expression tree
                // Errors collected while inferring the body are thrown here, before its type is
                // read; the catch below then restores the saved state and rethrows.
                ThrowErrors();

                // type inference
                QTypeInfo outType = expr.Expr.TypeInfo;
                {
                    FixedCellTypeInfo outTypeTuple;
                    // A void tuple result gives the lambda no outputs at all.
                    if ((outTypeTuple = outType as FixedCellTypeInfo) != null && outTypeTuple.IsVoid)
                    {
                        fd.outArgs = new ArgumentDecl[0];
                        fd.typeInfo.outArgTypes = new QTypeInfo[0];
                    }
                    else if (outTypeTuple != null && outTypeTuple.isReturnType)
                    {
                        // A return tuple gives one output per element, named by position; a
                        // two-element tuple, for example, produces outputs arg0 and arg1.
                        fd.outArgs = outTypeTuple.elemTypes.Select((elemType, index) => new ArgumentDecl("arg" + index, elemType)).ToArray();
                    }
                    else
                    {
                        // For a single output, a declared non-void type must comply with the
                        // inferred type; a void declaration skips this check.
                        if (fd.outArgs[0].type.typeSpec != QValue.Types.QVT_VOID &&
                            fd.outArgs[0].type.CompareToSpecification(outType) != TypeComparisonResult.Comply)
                            LocalContext.RaiseError("Lambda expression: inferred return value type `{0}` does not match the type specification `{1}`!",
                                outType, fd.outArgs[0].type);

                        // A dynamic declared output is replaced by the inferred type, with the ref
                        // modifier removed, so callers see a concrete return type.
                        if (fd.outArgs[0].type.IsDynamic)
                        {
                            outType.access_modifier &= ~AccessModifiers.@ref; // if the output type does not require any more inference, remove access modifier

                            fd.outArgs = new ArgumentDecl[] { new ArgumentDecl("out", outType) };
                            fd.typeInfo.outArgTypes[0] = outType;
                        }
                    }

                    stack.PopContext();
                    stack.PushValue(new QValue(QValue.Types.QVT_FUNCTION, fd));
                    // The descriptor is recorded under the lambda's start symbol, and symbolIndex
                    // is moved to the end marker for the caller's loop.
                    lambdaFunctionDescriptors[expression.symbols[symbolIndex]] = fd;
                    symbolIndex = fd.end_marker;

                    contexts.UndoSaveState(); // throw away temporary state
                }
            }
            catch (Exception)
            {
                // Marking the failure stops the finally block from post-processing a function
                // whose inference did not complete.
                success = false;

                // Restores the state saved before the lambda context was pushed, then rethrows so
                // that the caller sees the original exception.
                contexts.RestoreState(true);

                throw;
            }
            finally
            {
                if (success)
                {
                    // Post-processing runs only on the success path, after the stack frame has
                    // been popped and the saved state has been discarded.
                    PostProcessFunction(false);
                }
            }

            return fd;
        }

        private void TypeInferenceForNamedParameter()
        {
            // The value on the right is evaluated, while the left side is popped raw so that a
            // variable reference keeps its name.
            var rhs = stack.PopValue();
            QValue lhs = stack.Pop<QValue>();
            if (lhs.type != QValue.Types.QVT_VARIABLE_REF)
            {
                // A left side that is not a variable name raises an error and yields Unspecified,
                // keeping one result on the stack.
                LocalContext.RaiseError("Named parameter requires variable name.");
                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                return;
            }

            // The parameter name is taken from the reference and paired with the evaluated value,
            // which is then pushed as an ordinary stack value.
            var namedValue = new QNamedParam((string)lhs.value, rhs);
            var value = (QValue)namedValue;

            stack.PushValue(value);
        }


        internal static QTypeInfo TypeInfoFromValue(QValue value)
        {
            return ExpressionCompiler.TypeInfoFromValue(value);
        }

        /// <summary>
        /// The type's own typeSpec tags the value, and the type info itself becomes the payload, so
        /// a value carries its full type.
        /// </summary>
        internal static QValue ValueFromTypeInfo(QTypeInfo typeInfo)
        {
            return new QValue(typeInfo.typeSpec, typeInfo);
        }

        /// <summary>
        /// Pops the targets raw, without evaluating them, so that references stay references;
        /// anything that is not a variable, element or member reference or void becomes Unspecified
        /// and raises an LValue error.
        /// </summary>
        private void TypeInferenceForReferencer(int numArgs)
        {
            QValue[] args = new QValue[numArgs];
            for (int i = numArgs - 1; i >= 0; --i)
            {
                args[i] = stack.Pop<QValue>();
                if (args[i].type != QValue.Types.QVT_VARIABLE_REF
                    && args[i].type != QValue.Types.QVT_MATRIXEL_REF
                    && args[i].type != QValue.Types.QVT_MEMBER_REF
                    && args[i].type != QValue.Types.QVT_MATRIXELMEMBER_REF
                    && args[i].type != QValue.Types.QVT_MATRIXEL_REF
                    && args[i].type != QValue.Types.QVT_VOID)
                {
                    args[i] = ValueFromTypeInfo(QTypeInfo.Unspecified);
                    LocalContext.RaiseError("LValue expected for assignment!");
                }
            }
            // All targets, valid or replaced, are pushed together as one multi-reference, so the
            // stack always gains exactly one entry.
            stack.PushValue(new QMultiVarRef(args));
        }

        private void TypeInferenceForMemberFunctionCall(string functionName, int numArgs, Symbol memberCallSymbol)
        {
            // Arguments are popped in reverse so that argv keeps source order; the callee comes
            // next, and all of them are evaluated to types.
            QValue[] argv = new QValue[numArgs];
            for (int i = numArgs - 1; i >= 0; --i)
                argv[i] = stack.PopValue();
            QValue calleeValue = stack.PopValue();
            QTypeInfo objType = TypeInfoFromValue(calleeValue);

            switch (objType.typeSpec)
            {
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    TypedObjectInfo typedObjectInfo;
                    // The method branch applies only to objects whose definition has a container
                    // type and that define a method with this name; any other untyped object drops
                    // through to Unspecified without an error.
                    if (IsDotNetType(objType, out typedObjectInfo) // a user-defined object in class context X.Y.Z
                        && typedObjectInfo.methods.ContainsKey(functionName)) // is there a method with name functionName attached to that object?
                    {
                        var memberFunctionInfo = typedObjectInfo.methods[functionName];
                        if ((memberFunctionInfo.flags & TypedMethodFlags.VariadicArguments) == 0)
                        {
                            // Non-variadic methods check the argument count; the type loop below
                            // still checks the overlapping prefix, so three arguments given to a
                            // two-argument method report the count and check the first two.
                            if (numArgs != memberFunctionInfo.inArgs.Length)
                            {
                                LocalContext.RaiseError(memberCallSymbol,
                                    "Method `{0}.{1}`: invalid number of arguments ({2}), while expecting {3}!",
                                    typedObjectInfo.name, functionName, numArgs, memberFunctionInfo.inArgs.Length);
                            }

                            for (int i = 0; i < numArgs && i < memberFunctionInfo.inArgs.Length; ++i)
                            {
                                ArgumentDecl arg = memberFunctionInfo.inArgs[i];
                                QTypeInfo argType = TypeInfoFromValue(argv[i]);
                                // A missing or void declared parameter type accepts any argument.
                                if (arg.type != null && arg.type.typeSpec != QValue.Types.QVT_VOID &&
                                    !CheckType(argType, arg.type))
                                {
                                    LocalContext.RaiseError(memberCallSymbol,
                                        "Method `{3}.{4}`: argument `{0}` has type `{1}`, while expecting `{2}`!",
                                        arg.name, argType, arg.type, typedObjectInfo.name, functionName);
                                }
                            }
                        }

                        ReturnValueAttribute retValAttr;
                        BuiltinFunctionTypeInferenceDelegate typeInfer = null;
                        // A ReturnValueAttribute on the bound method names a static method that
                        // computes the result type from the argument types; when present, it takes
                        // precedence over the declared return type.
                        if (memberFunctionInfo.boundMethod != null
                            && (retValAttr = (ReturnValueAttribute)
                                Attribute.GetCustomAttribute(memberFunctionInfo.boundMethod, typeof(ReturnValueAttribute), false)) != null)
                        {
                            MethodInfo typeInferMethod = retValAttr.tgtType.GetMethod(retValAttr.tgtMethodName,
                                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod);
                            typeInfer = (BuiltinFunctionTypeInferenceDelegate)Delegate.CreateDelegate(typeof(BuiltinFunctionTypeInferenceDelegate), typeInferMethod);
                        }

                        if (typeInfer != null)
                            stack.PushValue(ValueFromTypeInfo(typeInfer(this, argv).Normalize()));
                        else
                            stack.PushValue(ValueFromTypeInfo(memberFunctionInfo.retType));

                        return;
                    }
                    break;

                case QValue.Types.QVT_TYPEDOBJECT:
                    // A synthetic call on a placeholder object, with arguments arg0, arg1 and so
                    // on typed from argv, serves as the pattern for the optimizer's method lookup.
                    var stringRepr = "obj";
                    var calleeType = objType;
                    var name = functionName;
                    var args = QTypeInfo.Unspecified;
                    var exprs = argv.Map((arg, index) => ExpressionTreeNodeUtils.MakeVariableRef("arg" + index, TypeInfoFromValue(arg)));
                    var methodCall = ExpressionTreeNodeUtils.MakeMethodCallExpr(stringRepr, calleeType, name, args, exprs);
                    
                    typedObjectInfo = objType.GetTypedObjectInfo();
                    TypedFieldInfo memberFuncHolderFieldInfo;
                    // A field with the called name takes priority over methods: a function-typed
                    // field is called through the normal function-call inference, and a void field
                    // yields Unspecified.
                    if (typedObjectInfo.fields.TryGetValue(functionName, out memberFuncHolderFieldInfo))
                    {
                        switch (memberFuncHolderFieldInfo.type.typeSpec)
                        {
                            case QValue.Types.QVT_FUNCTION:
                                TypeInferenceForFunctionCall(functionName, ValueFromTypeInfo(memberFuncHolderFieldInfo.type), argv, memberCallSymbol);
                                break;

                            case QValue.Types.QVT_VOID:
                                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                                break;

                            default:
                                LocalContext.RaiseError(memberCallSymbol,
                                    "Attempt to evaluate field `{0}` of type `{1}` as a function!",
                                    functionName, memberFuncHolderFieldInfo.type.ToString());
                                stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                                break;
                        }
                    }
                    else if (!expressionOptimizer.MethodExists(typedObjectInfo, functionName, methodCall, out var tree))
                    {
                        if (LocalContext.fd.functionType == FunctionTypes.HostFunction
                            || LocalContext.fd.functionType == FunctionTypes.HostFunction)
                        {
                            var sb = new StringBuilder();
                            sb.AppendFormat("Method `{0}.{1}({2})` not defined or not identifiable!",
                                objType,
                                functionName,
                                String.Join(", ", argv.Select(arg => arg.ToString())));

                            if (expressionOptimizer.MethodExists(objType.GetTypedObjectInfo(), functionName, argv.Length, out var overloads))
                            {
                                sb.AppendLine(" The following overloads have been defined:\n");
                                // Each overload's search expression lists the object as its first
                                // child, which is skipped so that only the parameters are printed
                                // as name:type.
                                foreach (var overload in overloads.Select(red => red.searchExpression))
                                {
                                    sb.AppendFormat("{0}.{1}({2})",
                                        objType,
                                        functionName,
                                        String.Join(", ", overload.children.Skip(1).Select(arg => $"{arg}:{arg.TypeInfo}"))
                                    );
                                    sb.AppendLine();
                                }
                            }

                            LocalContext.RaiseError(memberCallSymbol, sb.ToString());
                        }

                        // Unspecified is pushed after an unresolved method whether or not an error
                        // was raised, keeping the stack balanced.
                        stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    }
                    else
                    {
                        // On a match, the matched tree's type becomes the call's result type.
                        stack.PushValue(ValueFromTypeInfo(tree.TypeInfo));
                    }

                    return;

                default:
                    break;
            }

            stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
        }

        /// <summary>
        /// Reports whether the type's object definition has a container type; the out parameter
        /// receives the definition even when the result is false.
        /// </summary>
        private static bool IsDotNetType(QTypeInfo objType, out TypedObjectInfo typedObjectInfo)
        {
            return (typedObjectInfo = objType.typedObjectDef) != null 
                && objType.typedObjectDef.containerType != null;
        }

        private void TypeInferenceForMemberReference(string fieldName, int numArgs, Symbol memberCallSymbol)
        {
            // Index arguments are popped in reverse, followed by the object whose member is
            // referenced.
            QValue[] argv = new QValue[numArgs];
            for (int i = numArgs - 1; i >= 0; --i)
                argv[i] = stack.PopValue();
            QValue calleeValue = stack.PopValue();

            switch (calleeValue.type)
            {
                case QValue.Types.QVT_UNTYPEDOBJECT:
                case QValue.Types.QVT_TYPEDOBJECT:
                    {
                        // The error is raised only for a known, non-dynamic definition that lacks
                        // the field; dynamic or unknown definitions accept any member name.
                        var typedObjectInfo = ((QTypeInfo)calleeValue)?.typedObjectDef;
                        // The missing-member error applies only to instance types; when the type is
                        // dynamic, the reference is left to later resolution.
                        if (typedObjectInfo != null && ((typedObjectInfo.flags & TypedObjectInfo.TypedObjectFlags.Dynamic) == 0)
                            && !typedObjectInfo.fields.ContainsKey(fieldName))
                        {
                            LocalContext.RaiseError(memberCallSymbol,
                                "Class `{0}` has no member with name `{1}`!", typedObjectInfo.name, fieldName);
                        }

                        // A member reference rather than a type is pushed, so the member can still
                        // be assigned to or read later.
                        stack.PushValue(new QMemberRef(calleeValue, argv, fieldName));
                    }
                    break;

                case QValue.Types.QVT_TYPEINFO:
                    // Only enum types support member access; any other type value falls to the
                    // default error, which prints it as "type".
                    var enumTypeInfo = calleeValue.value as EnumTypeInfo;
                    
                    if (enumTypeInfo != null)
                    {
                        if (!enumTypeInfo.Contains(fieldName))
                        {
                            LocalContext.RaiseError(memberCallSymbol,
                                "Enumeration `{0}` has no member with name `{1}`!", enumTypeInfo.name, fieldName);
                            stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                        }
                        else
                        {
                            // A valid enum member yields the enum's instance type rather than the
                            // enum type itself.
                            stack.PushValue(ValueFromTypeInfo(enumTypeInfo.GetInstanceType()));
                        }

                        break;
                    }

                    goto default;
                
                case QValue.Types.QVT_VOID:
                    // A void object yields Unspecified without an error.
                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    break;

                default:
                    LocalContext.RaiseError(memberCallSymbol,
                        "A member reference is not allowed for values of type `{0}`!", calleeValue.type != QValue.Types.QVT_TYPEINFO ? TypeInfoFromValue(calleeValue).ToString() : "type");

                    stack.PushValue(ValueFromTypeInfo(QTypeInfo.Unspecified));
                    break;
            }
        }

    }
}
