/*
 * Handles definitions in the compiler's function and type pass. After a function body or the
 * global scope is read, it checks output arguments and narrows their types, records captured
 * variables in the enclosing closures, warns about unused and polymorphic variables, and pops the
 * function's context. It also reads class and enum bodies from the instructions between a type
 * definition and its exit jump. For functions with trailing optional arguments it inserts
 * overload-reduction glue before the exit jump. All of these work through the current top context
 * (`LocalContext`), the `contexts` stack with its type cache, and the instruction list. The type
 * readers leave the cursor just before the exit jump so the caller's loop can advance past it.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Quasar.TypeSystem;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.Computations.Runtime;
using Quasar.Compiler.Logic;
using Quasar.HyperionEngine;

namespace Quasar.Compiler
{
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        /// <summary>
        /// Turns each variable name of the search expression into a type parameter and keeps only
        /// those that some variable value depends on. For example, with variables `T` and `x` where
        /// the value of `x` depends on a parameter named `T`, the result is `[T]`, and `x` is
        /// dropped unless some value depends on a parameter named `x`.
        /// </summary>
        private static Quasar.TypeSystem.TypeParameter[] DetermineReductionParameters(ExpressionTreeNode searchExpr)
        {
            var c = new Quasar.TypeSystem.TypeParameter.NameEqualityComparer();
            var typeParams = searchExpr.variables.Keys.Select((name) => new Quasar.TypeSystem.TypeParameter(name)).
                Where((typeParam) => searchExpr.variables.Values.Any((v) => TypeParameter.DependsOn(v, typeParam))).ToArray();
            // An empty result becomes null, so callers test for null rather than for length zero.
            return typeParams.Length > 0 ? typeParams : null;
        }

        /// <summary>
        /// Redefinition is allowed only for the main function, and only when its existing entry was
        /// defined in another context; a second definition inside the same context returns false.
        /// </summary>
        private bool AllowMainFunctionRedefinition(string functionName, VariableInfo originalFunctionDef)
        {
            return (IsMainFunction(functionName) && !object.ReferenceEquals(originalFunctionDef.definingContext, LocalContext));
        }

        /// <summary>
        /// Walks the tree children first and collapses every lazy-expression end node into its
        /// second child in place. Because children are handled first, lazy nodes nested inside the
        /// kept child are already collapsed before the outer node copies it.
        /// </summary>
        public static void Unlazify(ExpressionTreeNode node)
        {
            node.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, (n) =>
                {
                    if (n.symbol.IsOperator(OperatorTypes.OP_LAZYEXPR_END))
                    {
                        // The parent is saved before the copy and restored after it, so the
                        // rewritten node stays attached where it was in the tree.
                        var parent = n.parent;
                        n.CopyFrom(n.children[1]);
                        n.parent = parent;
                    }
                    // Returning true keeps the visit going over the whole tree.
                    return true;
                });
        }

        /// <summary>
        /// Finishes the current context after a function body or the global scope has been read,
        /// and returns the instruction the caller should continue from. With typeInferenceOnly set,
        /// closure registration, warnings and post-processing transforms are skipped. The function
        /// context is then left on the stack, and its locals are saved into the function node
        /// instead.
        /// </summary>
        private InstructionNode PostProcessFunction(bool typeInferenceOnly = false)
        {
            var function = LocalContext.First as InstructionNodes.Function;
            var lastInstruction = LocalContext.Last;

            int outArgumentIndex = 0;
            bool globalContext = LocalContext.IsGlobalContext;
            bool isExpression = (LocalContext.fd.expression != null);
            bool functionNarrowed = false;

            // Stub files skip every check; only a non-global context is popped.
            if (isStubFile)
            {
                if (!globalContext)
                    contexts.Pop();
                return lastInstruction;
            }

            if (function != null)
            {
                // A function that reaches ten statements, as counted with a limit of 10, is marked
                // complexity level 2; shorter functions keep their existing level.
                if (function.CountStatements(10) >= 10)
                    function.descriptor.complexity_level = 2;
            }

            //handle function output arguments
            if (!globalContext && !isExpression)
            {
                // An output argument counts as unset if it is missing from the context, or if it
                // is still defined by the function header itself with no recorded writes.
                foreach (var outArg in LocalContext.fd.outArgs)
                {
                    VariableInfo outArgInfo;
                    if (!LocalContext.TryGetValue(outArg.name, out outArgInfo) ||
                        (object.ReferenceEquals(outArgInfo.definingInstruction, LocalContext.First) && outArgInfo.writeAccesses.Count == 0))
                    {
                        LocalContext.RaiseError(string.Format("Function `{0}`: output argument `{1}` was not set!", LocalContext.fd.name, outArg.name));
                    }

                    // When the argument is missing, Unspecified is used so the later checks can
                    // still run after the error is raised.
                    var narrowedTypeInfo = outArgInfo?.TypeInfo ?? QTypeInfo.Unspecified;
                    // Device functions get a performance hint when the declared output type is
                    // wider than the type actually inferred for the variable.
                    if (LocalContext.fd.functionType == FunctionTypes.DeviceFunction && TypeCanBeNarrowed(outArg.type, narrowedTypeInfo))
                        ShowPerformanceHint(linenumber, null, PerformanceHints.ReturnValueTypeTooWide, "Function return type of `{0}` can be narrowed to `{1}`", outArg.name, narrowedTypeInfo);

                    // An output declared as void takes its inferred type unless the variable is
                    // polymorphic. Both the argument and the descriptor's outArgTypes entry at the
                    // same position are updated, which is why outArgumentIndex advances in step
                    // with the loop.
                    if (outArg.type.typeSpec == QValue.Types.QVT_VOID && narrowedTypeInfo.typeSpec != QValue.Types.QVT_VOID && (LocalContext[outArg.name].flags & VariableInfo.Flags.IsPolymorphic) == 0)
                    {
                        outArg.type = narrowedTypeInfo;
                        LocalContext.fd.typeInfo.outArgTypes[outArgumentIndex] = narrowedTypeInfo;
                        functionNarrowed = true;
                    }

                    // Records an access at the current instruction, so the output argument is not
                    // reported by the unused-variable check further down.
                    if(outArgInfo != null)
                        outArgInfo.MarkAccess(false, LocalContext.currentInstruction);

                    outArgumentIndex++;
                }
            }

            // After narrowing, the descriptor is reassigned and the function expression is
            // rebuilt. The reference symbol's value is saved and restored around UpdateExpression
            // so the function keeps its reference name.
            if (functionNarrowed)
            {
                //narrow function type info
                var nameRefSym = LocalContext.fd.refSymbol.value;
                function.descriptor = LocalContext.fd;
                function.UpdateExpression();
                LocalContext.fd.refSymbol.value = nameRefSym;

                // Existing overload reductions get the narrowed return type on both the search and
                // the replacement expression, so both sides stay in agreement.
                if (function.overloadReductions != null)
                {
                    function.overloadReductions.ForEach((red) => { red.searchExpression.TypeInfo = GetReturnTypeInfo(LocalContext.fd.outArgs); red.replacementExpression.TypeInfo = red.searchExpression.TypeInfo; });
                }
            }

            if (!typeInferenceOnly)
            {
                //handle captured variables
                foreach (var varInfo in LocalContext.Values)
                {
                    // Only variables captured from an enclosing function are handled here; each
                    // one becomes a field in the closure records of the contexts between this one
                    // and its definer.
                    if (varInfo.isClosureVariable)
                    {
                        var newClosureVarTypeInfo = varInfo.TypeInfo;
                        // For variables captured from a host function, a known length is dropped
                        // when the variable is written as a matrix or has length 1. The type info
                        // is copied first so the variable's own type info is left unchanged.
                        if (varInfo.definingContext.fd.functionType == FunctionTypes.HostFunction)
                        {
                            //captured scalars should not be live in a macro function (statically)
                            if (newClosureVarTypeInfo.typeLength.HasValue && (varInfo.AnyMatrixWriteAccess() || newClosureVarTypeInfo.typeLength.Value == 1))
                            {
                                newClosureVarTypeInfo = newClosureVarTypeInfo.Copy();
                                newClosureVarTypeInfo.typeLength = null;
                            }
                        }

                        // A captured type-info variable is stored as a type-info field whose
                        // constant value is the captured type itself.
                        if (varInfo.type.type == QValue.Types.QVT_TYPEINFO)
                        {
                            newClosureVarTypeInfo = new QTypeInfo(QValue.Types.QVT_TYPEINFO);
                            newClosureVarTypeInfo.constantValue = varInfo.type;
                        }

                        //register this variable in all contexts containing the closure
                        foreach (var context in contexts.ToArray())
                        {
                            //don't include the current context as you don't need it there (it's already present as a local)
                            if (object.ReferenceEquals(context, varInfo.definingContext))
                                break;

                            if (context.fd.closureVars == null)
                                break;

                            context.fd.closureVars.AddField(new TypedFieldInfo(varInfo.name, newClosureVarTypeInfo));
                        }
                    }
                }
            }
            
            if (!isExpression)
            {
                //only regular functions have closures
                if (LocalContext.fd.outArgs != null && LocalContext.fd.functionType == FunctionTypes.HostFunction)
                {
                    foreach (var outArg in LocalContext.fd.outArgs)
                    {
                        LocalContext.fd.closureVars.AddField(new TypedFieldInfo(outArg.name, outArg.type, TypedFieldFlags.VariableLengthArray));
                    }
                }

                if (!IsOptimizedFunction(LocalContext.fd.name) && !typeInferenceOnly)
                {
                    //give warnings about unused variables
                    foreach (var varInfo in LocalContext.Values)
                    {
                        // A variable is reported only when it has no accesses and was defined by
                        // an instruction that carries an expression, so a source location can be
                        // found for it.
                        if (varInfo.accesses.Count == 0 && varInfo.definingInstruction != null && varInfo.definingInstruction.Expr != null)
                        {
                            //find symbol
                            string varName, typeString;
                            // Finds the reference or declaration of this name in the defining
                            // expression, so the warning can point at that symbol; it stays null
                            // when no match is found.
                            var symbol = varInfo.definingInstruction.Expr.FirstOrDefault((p) => (p.IsVariableRef(out varName) || p.IsVariableDecl(out varName, out typeString)) && varName == varInfo.name);
                            var symbolRef = symbol != null ? symbol.symbol : null;

                            //if this is true, then the varInfo.type entry is just NOT for a type parameter
                            if (LocalContext[varInfo.name].type.value is Quasar.TypeSystem.TypeParameter)
                            {
                                if (!LocalContext[varInfo.name].TypeInfo.flags.HasFlag(QTypeInfo.Flags.IsImplicitTypeParameter))
                                    ShowWarning(varInfo.definingInstruction.LineNumber, symbolRef, false, WarningTypes.UnusedTypeParameter, "Warning: type parameter defined but never used: `{0}`", varInfo.name);
                            }
                            else if (!globalContext)
                                ShowWarning(varInfo.definingInstruction.LineNumber, symbolRef, false, WarningTypes.UnusedVariable, "Warning: {0} defined but never used: `{1}`", varInfo.TypeInfo.typeSpec != QValue.Types.QVT_FUNCTION ? "variable" : "function", varInfo.name);
                        }
                        else if (varInfo.flags.HasFlag(VariableInfo.Flags.IsPolymorphic))
                        {
                            //give verbose warnings about polymorphic variables
                            int lastWriteIndex = varInfo.writeAccesses.LastIndexOf(true);
                            // writeAccesses runs parallel to accesses, so the index of the last
                            // true entry selects the last write. For example, [false, true, false]
                            // gives index 1 and accesses[1]; with no writes the defining
                            // instruction is used.
                            var lastWriteOp = lastWriteIndex < 0 ? varInfo.definingInstruction : varInfo.accesses[lastWriteIndex];
                            // Format slots are `{0}` for the name, `{1}` for the type and `{2}`
                            // for the defining line, or "unknown" when there is no defining
                            // instruction.
                            ShowWarning(lastWriteOp.LineNumber, new Symbol(SymbolTypes.Variable, varInfo.name), false, WarningTypes.PolymorphicVariable,
                                        "Warning: variable `{0}`, defined on line {2} is polymorphic (type `{1}`). Avoid using polymorphic variables to improve performance and allow automatic loop parallelization.",
                                        varInfo.name, varInfo.TypeInfo, varInfo.definingInstruction == null ? "unknown" : varInfo.definingInstruction.LineNumber.ToString());
                        }
                    }
                }

                // The global context is never popped here; it only gets the transforms, skipped
                // again in type-inference mode.
                if (globalContext)
                {
                    if (!typeInferenceOnly)
                        ApplyFunctionPostProcessingTransforms();
                    return lastInstruction;
                }
                else if (!typeInferenceOnly)
                {
                    //pop the inner context
                    try
                    {
                        // The try/finally makes sure the function context is popped and the value
                        // stack cleared even if a transform throws. The returned instruction
                        // becomes the last instruction of the transformed body.
                        ApplyFunctionPostProcessingTransforms();
                        lastInstruction = function.Body.Last;
                    }
                    finally
                    {
                        contexts.Pop();
                        stack.Clear();
                    }
                }
                else
                {
                    //save local variables (they're preserved in context back for global context post-processing)
                    function.localVariables = LocalContext.Values.ToDictionary((f) => f.name);
                }
            }
            else
            {
                //pop the inner context
                contexts.Pop();
            }
            return lastInstruction;
        }

        /// <summary>
        /// Expects `ins` on a type-definition instruction and reads one field declaration per
        /// instruction up to the exit jump. Nested value types count toward the net-operations
        /// flag, and it returns the instance type. On return, `ins` points at the instruction just
        /// before the exit jump.
        /// </summary>
        private QTypeInfo ReadClassDefinition(ref InstructionNode ins)
        {
            var instr = (InstructionNodes.TypeDef)ins;
            var desc = instr.descriptor;
            var typeInfo = new TypedObjectInfo(program.module_name, desc.name);
            typeInfo.context_name = GetContextName();
            // Dynamic and immutability settings from the descriptor are copied into the object
            // flags before any fields are added.
            if (desc.isDynamic)
                typeInfo.flags |= TypedObjectInfo.TypedObjectFlags.Dynamic;
            if (!desc.isMutable)
                typeInfo.flags |= TypedObjectInfo.TypedObjectFlags.Immutable;

            var typedObjectTypeInfo = typeInfo.GetInstanceType();
            // The type name is registered as a protected type-info value before the fields are
            // read, so field types can name the class being defined.
            LocalContext.Add(desc.name, new QValue(QValue.Types.QVT_TYPEINFO, typedObjectTypeInfo), ins, VariableInfo.Flags.IsProtected);

            bool canGenerateNetOps = true;

            typeInfo.genericTypeParams = desc.genericTypeParams;

            //type is defined managed right away so that we can expose it recursively
            
            typedObjectTypeInfo.flags |= QTypeInfo.Flags.IsManagedObject;
            contexts.typeCache.Cache(typeInfo.name, typeInfo.GetInstanceType());
            //for dynamic definitions it's important that this is inside a context becaues we're pushdown back later
            var tmpContext = new Context(this);
            try
            {
                // Generic type parameters live in a temporary context so field types can resolve
                // them; that context is popped in the finally block.
                contexts.Push(tmpContext);
                //for dynamic definitions it's important that this is inside a context becaues we're pushdown back later
                if (typeInfo.genericTypeParams != null)
                {
                    foreach (var gtp in typeInfo.genericTypeParams)
                    {
                        tmpContext[gtp.name] = new VariableInfo(gtp.name, ValueFromTypeInfo(gtp), LocalContext.currentInstruction, tmpContext);
                    }
                }

                if (desc.parentClassName != null)
                {
                    // The parent name must resolve to a class; any other type raises an error
                    // before inheritance is applied.
                    var typeclassDef = QTypeInfo.Parse(desc.parentClassName, new TypeResolverDelegate(TypeResolver), contexts.typeCache, true).typedObjectDef;
                    if (typeclassDef == null)
                        throw new GenericCompilerException("Class expected for inheritance!");
                    typeInfo.InheritFrom(typeclassDef);
                }

                ins = ins.Next;
                // Every instruction up to the exit jump must be a single variable declaration;
                // anything else is a syntax error.
                while (!object.ReferenceEquals(ins, instr.ExitJump))
                {
                    var node = ins.Expr;
                    if (node == null || node.symbol.type != SymbolTypes.VariableDecl)
                        throw new GenericCompilerException("Syntax error: expected: \"var : type\"!");

                    VariableDeclaration expr = (VariableDeclaration)node.symbol.value;
                    var type = QTypeInfo.Parse(expr.typeString, new TypeResolverDelegate(TypeResolver), contexts.typeCache, true);
                    var field = new TypedFieldInfo(expr.variableName, type);
                    // Field names must be unique, and fields inherited from the parent class count
                    // as already defined.
                    if (typeInfo.fields.ContainsKey(expr.variableName))
                        throw new GenericCompilerException("A field with name `{0}` has already been defined!", expr.variableName);

                    //check the self-referencing conditions
                    if (object.ReferenceEquals(field.type.typedObjectDef, typeInfo) && (field.type.flags & QTypeInfo.Flags.PointerReference) == 0)
                        throw new GenericCompilerException("Field `{0}`: self-referencing value field types are not allowed. Maybe you wish to declare a pointer `{0} : ^{1}`.", field.name, typeInfo.name);

                    // Generated net operations stay enabled only if every field has one of the
                    // listed value kinds.
                    if (field.type.typeSpec != QValue.Types.QVT_VOID && field.type.typeSpec != QValue.Types.QVT_SCALAR && field.type.typeSpec != QValue.Types.QVT_COMPLEXSCALAR &&
                        field.type.typeSpec != QValue.Types.QVT_SCALAR && field.type.typeSpec != QValue.Types.QVT_STRING && field.type.typeSpec != QValue.Types.QVT_SCALAR &&
                        field.type.typeSpec != QValue.Types.QVT_TYPEDOBJECT && field.type.typeSpec != QValue.Types.QVT_SCALAR)
                        canGenerateNetOps = false;

                    // A typed-object field held by value also disables net operations unless its
                    // own type supports them; pointer fields do not affect the flag.
                    if (field.type.typeSpec == QValue.Types.QVT_TYPEDOBJECT && (field.type.flags & QTypeInfo.Flags.PointerReference) == 0 &&
                        (field.type.typedObjectDef.flags & TypedObjectInfo.TypedObjectFlags.CanGenerateNetOperations) == 0)
                        canGenerateNetOps = false;

                    typeInfo.AddField(field);
                    ins = ins.Next;
                }
            }
            finally
            {
                contexts.Pop();
                typedObjectTypeInfo.flags &= ~QTypeInfo.Flags.IsManagedObject;
            }
            // The flag is applied only after the loop, so a throw part-way through leaves it
            // unset.
            if (canGenerateNetOps)
                typeInfo.flags |= TypedObjectInfo.TypedObjectFlags.CanGenerateNetOperations;

            instr.TypeInfo = typedObjectTypeInfo;

            // Stepping back one instruction lets the caller's own advance land on the exit jump.
            ins = ins.Previous; //return and let PostProcessFunction decide on how to proceed

            return typedObjectTypeInfo;
        }

        /// <summary>
        /// Reads enum members up to the exit jump. A bare name takes the running counter, an
        /// assignment resets the counter, and each member then increments it; for example, `A`, `B
        /// = 5`, `C` gives A=0, B=5, C=6.
        /// </summary>
        private QTypeInfo ReadEnumDefinition(ref InstructionNode ins)
        {
            var instr = (InstructionNodes.TypeDef)ins;
            var desc = instr.descriptor;
            var typeInfo = new EnumTypeInfo(program.module_name, desc.name);
            int currentValue = 0; // default enum counter from 0
            // define enum type
            LocalContext.Add(desc.name, ValueFromTypeInfo(typeInfo), ins, VariableInfo.Flags.IsProtected);
            
            ins = ins.Next;
            while (!object.ReferenceEquals(ins, instr.ExitJump))
            {
                var expr = (PostFixExpression)ins.Expr;
                if (expr != null && expr.symbols.Length == 1 && expr.symbols[0].type == SymbolTypes.Variable)
                {
                    //register an enum member with default value
                    string name = (string)expr.symbols[0].value;
                    // Duplicate member names are rejected, including a repeat that uses the
                    // assignment form.
                    if (typeInfo.Contains(name))
                        throw new GenericCompilerException("Enum member `{0}` has already been defined!", name);
                    typeInfo.Add(name, currentValue++);
                }
                else if (expr != null && expr.symbols.Length == 3 && expr.symbols[0].type == SymbolTypes.Variable && expr.symbols[1].type == SymbolTypes.QValue && expr.symbols[2].IsOperator(OperatorTypes.OP_ASSIGN))
                {
                    //register an enum member with user-given value
                    string name = (string)expr.symbols[0].value;
                    if (typeInfo.Contains(name))
                        throw new GenericCompilerException("Enum member `{0}` has already been defined!", name);
                    // Convert.ToInt32 throws on values it cannot convert or that fall outside the
                    // 32-bit range, which aborts the whole definition.
                    currentValue = Convert.ToInt32(expr.symbols[1].value);
                    typeInfo.Add(name, currentValue++);
                }
                else
                {
                    throw new GenericCompilerException("Syntax error: expected: \"var = value\"!");
                }
                ins = ins.Next;
            }

            // Unlike classes, the enum type is cached only after all members have been read.
            contexts.typeCache.Cache(typeInfo.name, typeInfo.GetInstanceType());
            instr.TypeInfo = typeInfo;

            ins = ins.Previous; //return and let PostProcessFunction decide on how to proceed

            return typeInfo;
        }

        /// <summary>
        /// Declares a name with a copy of the given type info, so the caller's object is not
        /// shared. Redeclaring a name already present in the current context throws.
        /// </summary>
        private void DeclareSymbolicVariable(string varName, QTypeInfo typeInfo)
        {
            typeInfo = typeInfo.Copy();
            typeInfo.flags |= QTypeInfo.Flags.None;

            if (LocalContext.ContainsKey(varName))
                throw new GenericCompilerException("Variable already defined: `{0}`!", varName);

            LocalContext.Add(varName, typeInfo, LocalContext.currentInstruction);
        }

        //overloaded function reductions

        //Generates a glue function used for function call resolution in cases where some of the arguments are missing (all arguments must be optional starting from a given n-index).
        private void GenerateOverloadReduction(InstructionNodes.Function function, FunctionDescriptor fd, string origFunctionName, string newFunctionName, List<ReductionDefinition> reductionDefs)
        {
            // Builds one search/replacement pair for each possible number of supplied arguments
            // and registers `newFunctionName` for the function.
            var linenumber = function.LineNumber;

            var list = function.List;
            var firstBodyInstruction = function.Body.First;
            var symbolInfo = function.LineNumber;
            // A meta attribute describing the overload is inserted at the start of the function
            // body.
            list.InsertBefore(firstBodyInstruction, new InstructionNodes.Expression(symbolInfo, new CodeAttribute("meta", new CodeAttributeParameters { { "desc", string.Format("Overloaded function for `{0}` on line {1}.", origFunctionName, function.LineNumber) } }).ToExpression()));

            // Host functions get no reduction glue; they are only registered under the new name at
            // the end.
            if (fd.functionType != FunctionTypes.HostFunction) // goes over defaults
            {
                int defaultArgumentsCount = fd.inArgs.Count((arg) => arg.defaultValue != null);

                //we'll use a body and an exit jump optimization, which requires an exit jump at the end
                InstructionList il = new InstructionList();
                // `i` runs from the number of mandatory arguments to the full count. For example,
                // with three arguments of which the last two have defaults, `i` takes 1, 2 and 3:
                // a one-argument call maps to a full call with two defaults, and `i` = 3 maps the
                // full call to itself.
                for (int i = fd.inArgs.Length - defaultArgumentsCount; i <= fd.inArgs.Length; i++)
                {
                    var searchArgs = new ExpressionTreeNode[i];
                    var replacementArgs = new ExpressionTreeNode[fd.inArgs.Length];

                    //add initial mandatory arguments
                    for (int j = 0; j < i; j++)
                    {
                        searchArgs[j] = ExpressionTreeNodeUtils.MakeVariableRef(fd.inArgs[j].name, fd.inArgs[j].type);
                    }
                    //add initial mandatory replacement arguments
                    for (int j = 0; j < i; j++)
                    {
                        replacementArgs[j] = ExpressionTreeNodeUtils.MakeVariableRef(fd.inArgs[j].name, fd.inArgs[j].type);
                        
                        // A default inside the mandatory prefix means an optional argument comes
                        // before a mandatory one. For example, `(a = 1, b)` has one default, so
                        // the loop starts at 1; `j` = 0 has a default and 0 < 1, so it throws.
                        if (fd.inArgs[j].defaultValue != null)
                        {
                            if ((fd.flags & FunctionFlags.Concealed) > 0)
                                throw new GenericCompilerException("Concealing functions with optional arguments is currently not supported!");

                            if (j < fd.inArgs.Length - defaultArgumentsCount)
                                throw new GenericCompilerException("Overloaded function {0}: all arguments following an optional argument should be optional as well!", fd.name);
                        }
                    }
                    //add default replacement arguments
                    for (int j = i; j < fd.inArgs.Length; j++)
                    {
                        // Each default value is cloned before the tree is built, so every
                        // reduction gets its own replacement tree.
                        replacementArgs[j] = ExpressionTree.Build((PostFixExpression)fd.inArgs[j].defaultValue.Clone(), null, new TypeResolverDelegate(TypeResolver), contexts.typeCache);
                    }

                    var searchTypeParameters = fd.typeArgs.ToArray();

                    var def = GenerateFunctionReductionHelper(function, il, origFunctionName, newFunctionName, searchArgs, replacementArgs, searchTypeParameters, fd.refSymbol, fd.typeInfo, fd.outArgs, linenumber, true, fd.flags.HasFlag(FunctionFlags.Lambda), searchTypeParameters.Length > 0, false);

                    if (def != null)
                        reductionDefs.Add(def);

                    // For generic functions a second reduction is generated with the same
                    // arguments but with the type-parameter flag cleared.
                    if (searchTypeParameters.Length > 0)
                    {
                        def = GenerateFunctionReductionHelper(function, il, origFunctionName, newFunctionName, searchArgs, replacementArgs, searchTypeParameters, fd.refSymbol, fd.typeInfo, fd.outArgs, linenumber, true, fd.flags.HasFlag(FunctionFlags.Lambda), false, false);
                        if (def != null)
                            reductionDefs.Add(def);
                    }
                }
                // The terminator closes the glue list. The list is then inserted before the old
                // exit jump, and the node returned by the insert becomes the new exit jump.
                il.AddTerminator(linenumber);

                function.ExitJump = function.ExitJump.List.InsertBefore(function.ExitJump, il, false);
            }

            // delay call
            LocalContext.Add(newFunctionName, new QValue(QValue.Types.QVT_FUNCTION, fd), function);
        }
        
        /// <summary>
        /// Builds the same per-argument-count reductions for a member function, keyed by the member
        /// name and the instance name taken from the reference symbol.
        /// </summary>
        private void GenerateMemberFunctionReduction(InstructionNodes.Function function, string functionName, FunctionDescriptor fd)
        {
            var lineNumber = function.LineNumber;
            var oldDef = function.ExitJump;

            //we'll use a body and an exit jump optimization, which requires an exit jump at the end
            int defaultArgumentsCount = fd.inArgs.Count((arg) => arg.defaultValue != null);
            //custom reified generic parameters
            bool hasReifiedGenericParams = fd.typeArgs.Length > 0;

            InstructionList il = new InstructionList();
            il.AddLast(new InstructionNodes.CommentMetadata(linenumber, string.Format("Member function reduction for `{0}`", fd.name)));

            // The member name is the text after the last `$`; for example, `Vec$length` gives
            // `length`. A name without `$` gives LastIndexOf -1, so the whole name is kept.
            string memberName = functionName.Substring(functionName.LastIndexOf('$') + 1);
            string instanceName = (string)fd.refSymbol.value;

            for (int i = fd.inArgs.Length - defaultArgumentsCount; i <= fd.inArgs.Length; i++)
            {
                var searchArgs = new ExpressionTreeNode[i];
                var replacementArgs = new ExpressionTreeNode[fd.inArgs.Length];

                //add initial mandatory arguments
                for (int j = 0; j < i; j++)
                {
                    searchArgs[j] = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, fd.inArgs[j].name), fd.inArgs[j].type);
                }
                //add initial mandatory replacement arguments
                for (int j = 0; j < i; j++)
                {
                    replacementArgs[j] = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, fd.inArgs[j].name), fd.inArgs[j].type);

                    if (fd.inArgs[j].defaultValue != null)
                    {
                        if ((fd.flags & FunctionFlags.Concealed) > 0)
                            throw new GenericCompilerException("Concealing functions with optional arguments is currently not supported!");

                        if (j < fd.inArgs.Length - defaultArgumentsCount)
                            throw new GenericCompilerException("Overloaded function {0}: all arguments following an optional argument should be optional as well!", fd.name);
                    }
                }
                //add default replacement arguments
                for (int j = i; j < fd.inArgs.Length; j++)
                {
                    replacementArgs[j] = ExpressionTree.Build((PostFixExpression)fd.inArgs[j].defaultValue.Clone(), null, new TypeResolverDelegate(TypeResolver), contexts.typeCache);
                }

                var searchTypeParameters = fd.typeArgs.ToArray();

                var def = GenerateFunctionReductionHelper(function, il, memberName, instanceName, searchArgs, replacementArgs, searchTypeParameters, fd.refSymbol, fd.typeInfo, fd.outArgs, lineNumber, true, fd.flags.HasFlag(FunctionFlags.Lambda), hasReifiedGenericParams, true);
                // Concealed functions mark the search expression as an overload reduction, and the
                // generic variant copies that mark from the first definition.
                if (function.descriptor.flags.HasFlag(FunctionFlags.Concealed))
                    def.searchExpression.flags |= ExpressionTreeNode.Flags.IsOverloadReduction;
                if (hasReifiedGenericParams)
                {
                    var def2 = GenerateFunctionReductionHelper(function, il, memberName, instanceName, searchArgs, replacementArgs, searchTypeParameters, fd.refSymbol, fd.typeInfo, fd.outArgs, lineNumber, true, fd.flags.HasFlag(FunctionFlags.Lambda), false, true);
                    def2.searchExpression.flags |= def.searchExpression.flags & ExpressionTreeNode.Flags.IsOverloadReduction;
                }
            }
            il.AddTerminator(lineNumber);

            // The glue is inserted into the instruction list before the old exit jump, which the
            // function then treats as its new exit jump.
            function.ExitJump = instructions.InsertBefore(oldDef, il, false);

            // The reference name is registered only if the current context does not already have
            // it, so an existing entry is kept.
            if (!LocalContext.ContainsKey((string)fd.refSymbol.value))
                LocalContext.Add((string)fd.refSymbol.value, new QValue(QValue.Types.QVT_FUNCTION, fd), function);
        }
    }
}
