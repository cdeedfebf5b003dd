/*
 * Handles each keyword instruction met while walking a program's instruction list, using the
 * shared compiler state: the context stack (`contexts`/`LocalContext`), the overload table
 * `overloadData`, the value `stack` and the reduction machinery. A function declaration parses or
 * reuses its descriptor and resolves name clashes by turning same-named functions into numbered
 * overloads, each with a dispatching reduction. It then pushes a new context holding the type,
 * input and output arguments. A `return` that is the last instruction of the current context hands
 * off to `PostProcessFunction`, so each function keyword is expected to be followed later by its
 * closing return. Reductions are parsed, type-inferred inside a throw-away context, checked for
 * self-matching and unbound variables, then registered. Other keywords declare macros, operators,
 * symbolic variables, type aliases, enums, classes and catch variables, import modules, or
 * validate GPU barrier and fence parameters.
 */
#define USE_NAME_MANGLING

using System;
using System.Linq;
using System.Dynamic;
using System.Reflection;
using System.Diagnostics;

using System.Collections.Generic;

using Quasar.Utils;
using Quasar.Compiler;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;

using Quasar.Computations;
using Quasar.Computations.Runtime;
using static Quasar.Compiler.Expressions.ExpressionTreeNodeExt;

using CT=Quasar.TypeSystem;

namespace Quasar.Compiler
{

    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        /// <summary>
        /// `ins` is passed by reference so a handler can move the walk's cursor, for example past a
        /// macro or type body, or to whatever node `PostProcessFunction` returns. With
        /// `typeInferenceOnly` set, most side effects on descriptors, overload names and reductions
        /// are skipped, but contexts are still pushed and names still declared.
        /// </summary>
        void ProcessKeyword(ref InstructionNode ins, bool typeInferenceOnly=false)
        {
            // Every case casts `ins` to the node subclass that matches its keyword, so a keyword
            // value and its node type must agree or the cast throws.
            switch((((InstructionNodes.Keyword)ins).keyword))
            {
                case KeywordTypes.KW_FUNCTION:
                {
                    // The function node carries both the declaration expression and, once parsed,
                    // its cached descriptor.
                    var fn_node = ((InstructionNodes.Function)ins);
                    var fn_expr = ((Quasar.Compiler.Expressions.PostFixExpression)fn_node.Expr);

                    // The `??` caches the parsed descriptor on the node, so a second pass over the
                    // same instruction (for example type inference first, full compilation later)
                    // reuses and mutates the same descriptor instead of parsing it again.
                    FunctionDescriptor fn_info = (fn_node.descriptor = (fn_node.descriptor ?? ExpressionCompiler.ParseFunctionDeclaration(fn_expr, program.module_name,
                                                                                                                             TypeResolver, contexts.typeCache, true)));

                    if(!typeInferenceOnly)
                    {
                        // An existing closure descriptor is kept, so only the first full pass
                        // creates one; context name and defining instruction are refreshed on
                        // every full pass.
                        if(!fn_info.HasClosureVariables())
                            fn_info.closureVars = GenerateClosureVarDescriptor();
                        fn_info.contextName = GetContextName();
                        fn_info.SetDefiningInstruction(fn_node);
                    }

                    // Functions read from a stub file are marked, and the flag is only ever added
                    // here, never cleared.
                    if(isStubFile)
                        fn_info.flags |= FunctionFlags.StubOnly;

                    // A function with no explicit kind, declared inside a function whose kind is
                    // specified (e.g. nested inside a kernel), becomes a device function. The
                    // descriptor and its type info are both updated so the two stay consistent.
                    if(LocalContext.fd.functionType != FunctionTypes.Unspecified && !LocalContext.IsGlobalContext && fn_info.functionType == FunctionTypes.Unspecified)
                        fn_info.functionType = fn_info.typeInfo.functionType = FunctionTypes.DeviceFunction;

                    // These two names are what the descriptor holds when only the
                    // `__kernel__`/`__device__` specifier was written with no function name after
                    // it.
                    if(fn_info.name == "__kernel__" || fn_info.name == "__device__")
                        throw new GenericCompilerException("Did you forget to specify a name for this function? The correct syntax is \"{0} functionname\".", fn_info.name);

                    if(IsReservedName(fn_info.name))
                        throw new GenericCompilerException("Function name `{0}` is reserved! Please choose another name.", fn_info.name);
                    
                    VariableInfo oldDecl;
                    FunctionOverloadInformation oinfo;
                    // Called with `false`, so the result only answers whether the walk is at the
                    // top level; that answer decides member-function legality, overloading and
                    // where a clash is looked up.
                    bool topLevelContext=CheckTopContext(false);
                    bool isMemberFunction=false;
                    // `renamed_fn` is the key under which the function is finally stored in
                    // `LocalContext`; it starts as the source name and changes for member
                    // functions and during overload renaming.
                    string renamed_fn = fn_info.name;

                    if(!topLevelContext && !typeInferenceOnly)
                        LocalContext.fd.flags |= FunctionFlags.None;

                    if(fn_info.name == "main")
                        LocalContext.fd.flags |= FunctionFlags.None;

                    // The blueprint is a copy of the body's instruction range. A full pass always
                    // replaces it; an inference-only pass only creates it when none exists yet, so
                    // it never overwrites a blueprint from a full pass.
                    if(!typeInferenceOnly || fn_info.GetMetaData<CodeFactory.CodeBlock>("blueprint")==null)
                        fn_info.SetMetaData("blueprint", new CodeFactory.CodeBlock(ins.List.CopyRange(fn_node.Content), true, true));

                    // A first input argument named `self` with a non-void type makes the function
                    // a member function of that type. This check only runs in full mode, so during
                    // inference no member decoration happens.
                    if(fn_info.inArgs.Length >= 1 && fn_info.inArgs[0].name=="self" && fn_info.inArgs[0].type.typeSpec != QValue.Types.QVT_VOID && !typeInferenceOnly)
                    {
                        // Names containing `$` bypass both this scope rule and the decoration
                        // below.
                        if(!topLevelContext && !fn_info.name.Contains("$") && !typeInferenceOnly)
                            throw new GenericCompilerException("Member functions can only be defined at the global scope (not within functions)!");
                        if(fn_info.inArgs[0].defaultValue != null)
                            throw new GenericCompilerException("Member functions: first argument cannot have a default value!");

                        if(!fn_info.name.Contains("$"))
                        {
                            isMemberFunction=true;
                            // The node's name gets the decorated member name, and `renamed_fn`
                            // follows it, so the context entry uses the decorated name while the
                            // clash lookup below still uses the plain source name.
                            fn_node.Name = DecorateMemberFunctionName(fn_info.inArgs[0].type, fn_info.name);
                            renamed_fn = fn_node.Name;
                        }
                    }

                    // Because `&&` binds tighter than `||`, this reads as two alternatives: at the
                    // top level, any visible declaration clashes unless it is an allowed
                    // redefinition of `main`; inside a function, only a name already in the
                    // current local context clashes, so outer names may be shadowed.
                    if(topLevelContext && LocateVariable(fn_info.name, out oldDecl) && !AllowMainFunctionRedefinition(fn_info.name, oldDecl) ||
                      !topLevelContext && LocalContext.TryGetValue(fn_info.name, out oldDecl))
                    {
                        // The overloaded flag is cleared first and restored after the checks
                        // below. It is also set on the path that converts the earlier definition
                        // into overload index 0.
                        var wasOverloaded = oldDecl.flags & VariableInfo.Flags.IsOverloaded;
                        oldDecl.flags &= ~VariableInfo.Flags.IsOverloaded;

                        // What happens next depends on what the earlier name holds: a function
                        // (overloading), a type (functions sharing a class name), or anything else
                        // (an error).
                        switch(oldDecl.type.type)
                        {
                            case QValue.Types.QVT_FUNCTION:
                                // `fn_2` is the earlier definition's descriptor, which is also the
                                // key of its overload record.
                                var fn_2 = ((Quasar.Computations.FunctionDescriptor) oldDecl.type.value);

                                // there is not really a point on re-defining a function, but we can allow it if the signature is different from the 
                                // previous definition
                                if(!typeInferenceOnly && !fn_info.flags.HasFlag(FunctionFlags.IGNORE_REDEFINITION))
                                {
                                    // Identical function kind and identical input types form a
                                    // true duplicate. For example, `f(x:scalar)` defined twice is
                                    // rejected, while `f(x:scalar)` followed by `f(x:mat)` goes on
                                    // to become an overload.
                                    if(fn_info.typeInfo.functionType == fn_2.typeInfo.functionType && fn_info.typeInfo.inArgTypes.SequenceEqual(fn_2.typeInfo.inArgTypes))
                                        throw new GenericCompilerException("Function `{0}` already defined in module `{1}`!", fn_2.name, fn_2.declaring_module);

                                    if(!topLevelContext)
                                        throw new GenericCompilerException("Function overloading is currently only allowed at the global scope (not within functions)!");
                                    
                                    // Overloads must come from a single module, so an import
                                    // cannot add overloads to a function of another module.
                                    if(fn_2.declaring_module != fn_info.declaring_module)
                                        throw new GenericCompilerException("Function overloading is only allowed for functions defined inside the same module!");
                                    
                                    if(fn_2.functionType == FunctionTypes.KernelFunction || fn_info.functionType == FunctionTypes.KernelFunction)
                                        throw new GenericCompilerException("Function is already defined in '{0}.q'. Moreover, function overloading is currently not supported for kernel functions!", fn_2.declaring_module);
                                    
                                    if(topLevelContext && IsMainFunction(fn_info.name) && !AllowMainFunctionRedefinition(fn_info.name, oldDecl))
                                        throw new GenericCompilerException("The function `main` cannot be overloaded, a Quasar program can only have one entry point!");
                                }

                                // Creating the record here with a count of 1 means the earlier
                                // definition is treated as already numbered, so the zero-count
                                // rename below is skipped for it.
                                if(!overloadData.TryGetValue(fn_2, out oinfo))
                                    overloadData[fn_2] = oinfo = new FunctionOverloadInformation(fn_node) { numOverloads=1 };

                                if(!typeInferenceOnly)
                                {
                                    // A stored count of zero means the earlier definition still
                                    // has its plain name. It is renamed to overload index 0,
                                    // receives its own dispatch reduction (unless this is a member
                                    // function) and its declaration is marked overloaded. The new
                                    // definition then takes index 1. With a count of 1 the new
                                    // definition simply takes index 2.
                                    if(oinfo.numOverloads == 0)
                                    {
                                        // `renamed_fn` briefly holds the earlier function's source
                                        // name, so its reduction maps that name to the new index-0
                                        // name.
                                        renamed_fn = oinfo.function.Name;
                                        oinfo.function.Name = GenerateUniqueOverloadName(oinfo.function.Name, 0);

                                        if(!isMemberFunction)
                                            GenerateOverloadReduction(oinfo.function, fn_2, renamed_fn, oinfo.function.Name, oinfo.reductionDefs);

                                        oldDecl.flags |= VariableInfo.Flags.IsOverloaded;
                                    }

                                    // Reset to the new function's source name, so its reduction
                                    // maps the shared name onto this overload's unique name.
                                    renamed_fn = fn_info.name;
                                    fn_node.Name = GenerateUniqueOverloadName(fn_info.name, ++oinfo.numOverloads);

                                    if(!isMemberFunction)
                                        GenerateOverloadReduction(fn_node, fn_info, renamed_fn, fn_node.Name, oinfo.reductionDefs);

                                    // The earlier node's name may have just changed, so its
                                    // expression is rebuilt to match.
                                    oinfo.function.UpdateExpression();
                                }

                            break;

                            break;

                            case QValue.Types.QVT_TYPEINFO:

                                TypedObjectInfo typedef;

                                // Only a type carrying a typed-object definition may share its
                                // name with a function; any other type name is rejected like an
                                // ordinary variable.
                                if((typedef=((QTypeInfo) oldDecl.type.value).typedObjectDef) == null)
                                    throw new GenericCompilerException("Function definition: a variable with the same name `{0}` already exists!", fn_info.name);

                                // The first function under a type name shares one record with the
                                // type, keyed by both; later functions get their own record, but
                                // numbering continues on the shared record, so every function
                                // under that type name receives a distinct index.
                                if(!overloadData.TryGetValue(typedef, out oinfo))
                                {
                                    oinfo = new FunctionOverloadInformation(fn_node);
                                    overloadData.Add(typedef, oinfo);
                                    overloadData.Add(fn_info, oinfo);
                                }
                                else
                                    overloadData.Add(fn_info, new FunctionOverloadInformation(fn_node));

                                renamed_fn = fn_info.name;
                                // Functions sharing a type's name always get an overload name and
                                // reduction here, even in inference-only mode, unlike the function
                                // case above.
                                fn_node.Name = GenerateUniqueOverloadName(fn_info.name, ++oinfo.numOverloads);
                                GenerateOverloadReduction(fn_node, fn_info, renamed_fn, fn_node.Name, oinfo.reductionDefs);

                            break;
                                

                                FunctionDescriptor fd;

                                if((fd=(oldDecl.type.value as FunctionDescriptor)) != null && (fd.functionType == FunctionTypes.KernelFunction || fd.functionType == FunctionTypes.DeviceFunction))
                                    throw new GenericCompilerException("Not possible to overload kernel/device function `{0}`!", fn_info.name);

                            break;

                            default:
                                throw new GenericCompilerException("Function definition: a variable with the same name `{0}` already exists!", fn_info.name);
                        }

                        // Puts back the overloaded flag cleared before the switch; combined with
                        // `|=`, a flag newly set during overload conversion is kept as well.
                        oldDecl.flags |= wasOverloaded;
                        // The earlier declaration is recorded as accessed by this function
                        // instruction.
                        oldDecl.MarkAccess(true, ins);
                    }
                    else
                    {
                        // store a copy of the function declaration information in the local context (this is used to handle return types of function calls)

                        if(!typeInferenceOnly)
                        {
                            // A fresh name gets a fresh overload record, replacing any record
                            // stored under the same descriptor by an earlier pass.
                            oinfo = new FunctionOverloadInformation(fn_node);
                            overloadData[fn_info] = oinfo;

                            // Kernels and functions nested inside other functions lose the
                            // overloadable flag, so they keep their plain names and no dispatch
                            // reduction is generated for them.
                            if(fn_info.functionType == FunctionTypes.KernelFunction || !topLevelContext)
                                fn_info.flags &= ~FunctionFlags.OVERLOADABLE;

                            // Overloadable functions and member functions get a numbered unique
                            // name even when defined only once, so later overloads can be added
                            // without renaming this one.
                            if((fn_info.flags & FunctionFlags.OVERLOADABLE) > 0 || isMemberFunction)
                            {
                                fn_node.Name = GenerateUniqueOverloadName(fn_info.name, ++oinfo.numOverloads);

                                if(!isMemberFunction && !typeInferenceOnly)
                                {
                                    GenerateOverloadReduction(fn_node, fn_info, renamed_fn, fn_node.Name, oinfo.reductionDefs);
                                    // The reductions just generated for this first definition are
                                    // tagged as overload reductions on their search expressions.
                                    foreach(var red in oinfo.reductionDefs)
                                        red.searchExpression.flags |= Quasar.Compiler.Expressions.ExpressionTreeNode.Flags.IsOverloadReduction;
                                }
                            }
                        }

                        // The declaration is stored under `renamed_fn` (the decorated name for
                        // member functions), with this instruction's basic block as the last place
                        // the variable was written.
                        LocalContext[renamed_fn] = new VariableInfo(renamed_fn, new QValue(QValue.Types.QVT_FUNCTION, fn_info), ins, LocalContext) { basicBlockLastWritten = ins.BasicBlock };
                    }

                    // in the case that the function is a member function, generate a separate reduction to handle implicit argument promotions (e.g. usage of function overloading
                    // would be very complicated in many cases without implicit type conversions)

                    if(isMemberFunction && !typeInferenceOnly)
                        GenerateMemberFunctionReduction(fn_node, renamed_fn, fn_info);

                    // create new context and update local variable definitions

                    var newContext = new Context(this, fn_node);
                    // From here until the matching return, instructions resolve names in this new
                    // context, so the order of push and later pop must stay paired.
                    contexts.Push(newContext);


                    // Type arguments are declared as immutable, non-polymorphic names inside the
                    // function's context.
                    foreach(var targ in fn_info.typeArgs)
                        newContext.Add(targ.name, (QTypeInfo)targ, ins, VariableInfo.Flags.ForceNonPolymorphic | VariableInfo.Flags.IsImmutable);

                    foreach(var arg in fn_info.inArgs)
                    {
                        // A default value is type-inferred and compared to the argument's declared
                        // type; a mismatch raises a context error instead of throwing, so
                        // processing of the declaration continues.
                        if(arg.defaultValue != null)
                        {
                            var typeInfo=new Expressions.PostFixExpressionTypeInfo(arg.defaultValue);
                            TypeInferenceForExpression(arg.defaultValue, typeInfo);

                            if(!(CheckTypeWithMildComparison(typeInfo.items.Last().CompareToSpecification(arg.type))))
                                newContext.RaiseError("{0}: type of optional value `{2}` does not match its specification `{1}`!", arg.name, arg.type.ToString(), arg.defaultValue.ToString());
                        }

                        // Input arguments are immutable; void-typed ones are not forced
                        // non-polymorphic, so their type can still be determined from use.
                        newContext[arg.name] = new VariableInfo(arg.name, arg.type, ins, newContext, (arg.type.typeSpec == QValue.Types.QVT_VOID ? 0 : VariableInfo.Flags.ForceNonPolymorphic) | VariableInfo.Flags.IsImmutable);
                    }

                    foreach(var arg in fn_info.outArgs)
                    {
                        // Output arguments with void type are skipped unless the type is a type
                        // parameter, which is declared even though its spec compares as void.
                        if(arg.type.typeSpec != QValue.Types.QVT_VOID || arg.type is Quasar.TypeSystem.TypeParameter)
                        {
                            var argVar = new VariableInfo(arg.name, arg.type, ins, newContext, VariableInfo.Flags.ForceNonPolymorphic | VariableInfo.Flags.IsReturnValue);

                            // Output arguments that also appear among the closure fields are
                            // marked as closure variables.
                            if(fn_info.HasClosureVariables() && fn_info.closureVars.fields.ContainsKey(arg.name))
                            {
                                // Note: we can't directly initialize the return value in arguments as we don't know yet whether the argument is a closure variable.
                                argVar.isClosureVariable = true;
                            }

                            newContext[argVar.name] = argVar;
                        }
                    }

                    // Values pushed while processing the declaration expression are discarded so
                    // they cannot leak into the function body.
                    stack.Clear();

                    // Stream transforms for the body are started only in full mode, after the
                    // context holds all arguments.
                    if(!typeInferenceOnly)
                        BeginFunctionStreamTransforms(fn_node);
                }
                break;

                ////////////////////////////////////////////////////////////////////
                case KeywordTypes.KW_RETURN:
                    // we reached a function return statement

                    if(ins == LocalContext.Last)
                        ins = PostProcessFunction(typeInferenceOnly);
                break;

                ////////////////////////////////////////////////////////////////////
                case KeywordTypes.KW_MACRO:
                {
                    // The macro declaration is parsed into a descriptor that is cached on the
                    // node.
                    var macro_ins = (InstructionNodes.Macro)ins;
                    var macro_info = ExpressionCompiler.ParseMacroDeclaration((Expressions.PostFixExpression)macro_ins.Expr, TypeResolver, contexts.typeCache);
                    macro_ins.descriptor = macro_info;

                    InstructionNodes.Macro definedMacro;

                    // Duplicates are only detected within the current context's macro table; a
                    // second definition raises an error naming the line of the first and is not
                    // registered.
                    if(!LocalContext.macros.TryGetValue(macro_info.name, out definedMacro))
                        LocalContext.macros.Add(macro_info.name, macro_ins);
                    else
                        LocalContext.RaiseError("The macro `{0}` has already been defined on line {1}!", macro_info.name, definedMacro.LineNumber);

                    // The cursor moves to the node just before the macro's exit jump, so the macro
                    // body is not processed as ordinary instructions here.
                    ins = macro_ins.ExitJump.Previous;
                }
                break;

                ////////////////////////////////////////////////////////////////////
                /// CUDA-specific language constructs ///

                case KeywordTypes.KW_REDUCTION:
                {
                    // This preprocessing handler is applied to the search expression after type
                    // inference below.
                    var fph = new Quasar.Compiler.Preprocessing.ExpressionPreProcessorHandler(this);
                    var ins_red = ((InstructionNodes.Reduction)ins);
                    var ins_expr = ins_red.Expr;
                    Expressions.ExpressionTreeNode configList, searchExpr, replaceExpr, whereClause;

                    // A reduction splits into an optional configuration list, a search pattern, a
                    // replacement and an optional where clause.
                    ExpressionCompiler.ParseReductionExpression(ins_expr, out configList, out searchExpr, out replaceExpr, out whereClause, TypeResolver, contexts.typeCache);

                    ins_red.Parameters = configList==null ? null : InstructionNodes.Reduction.ParseParameters(configList);
                    // The node stores deep copies; the local `searchExpr`, `replaceExpr` and
                    // `whereClause` are the ones rewritten and registered further on.
                    ins_red.SearchExpr = searchExpr.DeepCopy();
                    ins_red.ReplacementExpr = replaceExpr.DeepCopy();
                    ins_red.WhereClause = whereClause==null ? null : whereClause.DeepCopy();
                    // Flags parsed onto the search pattern seed the node's reduction flags, which
                    // the priority setting then adjusts.
                    ins_red.ReductionFlags |= searchExpr.flags;

                    // Type parameters are taken from the stored search copy; they later count as
                    // bindable names in the safety check.
                    ins_red.TypeParameters = DetermineReductionParameters(ins_red.SearchExpr);

                    if(ins_red.Parameters != null)
                    {
                        foreach(var param in ins_red.Parameters)
                        {
                            // A null key means the list failed to parse, so one error is raised
                            // and the remaining entries are not examined.
                            if(param.Key == null)
                            {
                                LocalContext.RaiseError("Syntax error in reduction configuration list!");
                                break;
                            }

                            switch(param.Key)
                            {
                                // `name` is accepted here without changing any flags.
                                case "name":
                                break;

                                // The three priority bits are cleared first so exactly one is set:
                                // `high` gives Priority1, `default` Priority2, `low` Priority4.
                                // Any other value, e.g. `priority=medium`, falls through to an
                                // error naming the key.
                                case "priority":

                                    ins_red.ReductionFlags &= ~(Expressions.ExpressionTreeNode.Flags.Priority4 | Expressions.ExpressionTreeNode.Flags.Priority2 |
                                                                Expressions.ExpressionTreeNode.Flags.Priority1);

                                    if(param.Value.IsVariableRefWithName("high"))
                                    {
                                        ins_red.ReductionFlags |= Expressions.ExpressionTreeNode.Flags.Priority1;
                                        continue;
                                    }
                                    else if(param.Value.IsVariableRefWithName("default"))
                                    {
                                        ins_red.ReductionFlags |= Expressions.ExpressionTreeNode.Flags.Priority2;
                                        continue;
                                    }
                                    else if(param.Value.IsVariableRefWithName("low"))
                                    {
                                        ins_red.ReductionFlags |= Expressions.ExpressionTreeNode.Flags.Priority4;
                                        continue;
                                    }

                                    LocalContext.RaiseError("Invalid reduction configuration setting: `{0}`!", param.Key);
                                break;

                                default:
                                    LocalContext.RaiseError("Invalid reduction configuration setting: `{0}`!", param.Key);
                                break;
                            }
                        }
                    }

                    // handle potential side-effects of the expression by creating a separate context and discarding all type information gathered while parsing the replacement expression

                    var currentContext=ins_red.PushContext(this); // create context to ensure that side-effects are visible, make sure to pop@finally

                    // The `finally` guarantees the context pushed for the replacement is popped
                    // even if inference throws.
                    try
                    {
                        PushUnsureFunctionCallStack();
                        // Inference may declare variables and may rewrite the expression, which is
                        // why the node's replacement is reassigned right after.
                        TypeInferenceForExpression(ref replaceExpr);    // used for context type info propagation (generates side-effects by declaring variables)
                        ins_red.ReplacementExpr = replaceExpr;          // context type info propagation might change the expression
                        bool exprChanged = PreProcessNode(replaceExpr, true); // basic semantic error checking
                        // Errors produced while inferring the replacement are discarded; its
                        // variables are pattern placeholders, not real declarations.
                        currentContext.ClearErrors();
                        PopUnsureFunctionCallStack();

                        // The replacement is converted to RNF before optimization.
                        replaceExpr.ConvertToRNF((ILocalVariableTypeProvider)coreMetaFunctions.ContextProvider);

                        // Existing reductions may already be applied to the replacement here; any
                        // change is accumulated into `exprChanged`.
                        exprChanged |= expressionOptimizer.Process(replaceExpr, enableReductions, false, false, ReductionInfoCallback, ReductionCallback, ins.TVS, coreMetaFunctions.ContextProvider);

                        searchExpr.Visit(Expressions.ExpressionTreeNode.VisitingStrategy.ParentFirst, fph.fph);

                        // With no priority given, the default priority bit (Priority2) is set.
                        if((ins_red.ReductionFlags & (Expressions.ExpressionTreeNode.Flags.Priority4 | Expressions.ExpressionTreeNode.Flags.Priority2 |
                                                      Expressions.ExpressionTreeNode.Flags.Priority1)) == 0)
                        {
                            ins_red.ReductionFlags |= Expressions.ExpressionTreeNode.Flags.Priority2;
                        }

                        // The node's expression is rebuilt only if preprocessing or optimization
                        // changed the replacement.
                        if(exprChanged)
                            ins_red.UpdateExpression();
                    }
                    finally
                    {
                        // Popping with `true` discards the type information gathered in the
                        // temporary context, as the comment above the push explains.
                        contexts.Pop(true);
                    }

                    // Values pushed while handling the reduction are discarded.
                    stack.Clear();

                    // detect circular reduction dependencies

                    var exprToMatch = replaceExpr;
                    var flags = ExpressionOptimizer.TreatVecXAsVec ? Expressions.ExpressionOptimizer.ComparisonFlags.TreatVecXAsVec : 0;
                    Expressions.MatchResult[] match;

                    // A replacement that matches its own search pattern would be rewritten again
                    // forever. For example, replacing `f(x)` with `f(2*x)` matches `f(x)` with `x`
                    // bound to `2*x`. Such a reduction raises an error and `break` leaves without
                    // defining it.
                    if(Expressions.ExpressionOptimizer.IsMatch(exprToMatch, new ReductionDefinition() { searchExpression=searchExpr }, out match, flags, coreMetaFunctions.ContextProvider))
                    {
                        LocalContext.RaiseError("Circular references between reductions are not allowed!");
                        break;
                    }

                    // The safety checks only run when the safety level is not Off and reductions
                    // are being shown.
                    if(reductionSafetyLevel != ReductionSafetyLevels.Off)
                    {
                        if(showReductions)
                        {
                            var newVariables = new HashSet<string>();
                            var undefinedVariables = new HashSet<string>();

                            // Collects every variable in the replacement that the search pattern
                            // does not bind; such a name resolves at the use site, which is why
                            // the reduction is reported as potentially unsafe.
                            replaceExpr.Visit(Expressions.ExpressionTreeNode.VisitingStrategy.ParentFirst, (e)=>
                            {
                                if(e.symbol.type==Expressions.SymbolTypes.Variable)
                                {
                                    string vname;

                                    if((vname=e.GetVariableName()) != null && !searchExpr.variables.ContainsKey(vname))
                                        newVariables.Add(vname);
                                }
                                return true;
                            });

                            if(newVariables.Count > 0)
                            {
                                string msg = string.Format("reduction `{0}` is potentially unsafe due to undefined variable{1} `{2}`!",
                                                            searchExpr, newVariables.Count==1 ? "" : "s", string.Join("`, `", newVariables));

                                // Level Safe reports a warning and continues; any other active
                                // level raises an error.
                                if(reductionSafetyLevel == ReductionSafetyLevels.Safe)
                                    ShowWarning(ins.LineNumber, true, WarningTypes.UnsafeReduction, "Warning: {0}", msg);
                                else
                                    LocalContext.RaiseError("{0}", msg);
                            }

                            if(whereClause != null)
                            {
                                // Unlike the replacement, a where clause may only use names bound
                                // by the search pattern, and any other name is always an error.
                                whereClause.Visit(Expressions.ExpressionTreeNode.VisitingStrategy.ParentFirst, (e)=>
                                {
                                    if(e.symbol.type==Expressions.SymbolTypes.Variable && !searchExpr.variables.ContainsKey(e.GetVariableName()))
                                        undefinedVariables.Add(e.GetVariableName());
                                    return true;
                                });
                            }

                            if(undefinedVariables.Count > 0)
                                LocalContext.RaiseError("Undefined variable{0} in reduction where clause: `{1}`!", undefinedVariables.Count==1 ? "" : "s", string.Join("`, `", undefinedVariables));

                            // Names are bindable if they occur in the search pattern as a
                            // variable, kernel argument or referencer, or if they are type
                            // parameters. A name recorded in the pattern's variable table but in
                            // none of these positions can never receive a value.
                            var indets = searchExpr.Where(arg => arg.symbol.type == Expressions.SymbolTypes.Variable || arg.symbol.type == Expressions.SymbolTypes.FUNCTION_KERNEL_ARG ||
                                                                 arg.symbol.type == Expressions.SymbolTypes.Referencer).Select(Expressions.ExpressionTreeNodeExt.GetVariableName);
                            var hashset = new HashSet<string>(indets);

                            if(ins_red.TypeParameters != null)
                                hashset.AddRange(ins_red.TypeParameters.Select(t => t.name));

                            var contained = searchExpr.variables.Keys.Except(hashset).ToArray();

                            if(contained.Length > 0)
                                LocalContext.RaiseError("Variable{1} `{2}` do{3} not appear in the lhs of the reduction and can not be bound!", searchExpr, contained.Length == 1 ? "" : "s",
                                                        string.Join("`, `", contained), contained.Length == 1 ? "es" : "");
                        }
                    }

                    if(ins_red != null)
                        searchExpr.flags = ins_red.ReductionFlags;

                    // The reduction is registered with the final search flags; when the returned
                    // definition comes from a file, its file and line are what the redefinition
                    // checks below report as the original.
                    var reduc = DefineReduction(ins.LineNumber, ins_red.Parameters, searchExpr, replaceExpr, whereClause, LocalContext, out var prevDef);
                    
                    // Redefinition rules apply only to global reductions: inside a local scope it
                    // is an error, from another module it is an error, and in the same module it
                    // is a warning unless the start lines agree, so reprocessing the same
                    // definition is silent.
                    if(reduc != null && reduc.moduleFileName != null && searchExpr.flags.HasFlag(Expressions.ExpressionTreeNode.Flags.REDUCTION_GLOBAL))
                    {
                        if(!LocalContext.IsGlobalContext)
                            LocalContext.RaiseError("Cannot redefine reduction `{0}` within a local scope!", searchExpr);
                        else if(reduc.moduleFileName != program.source_filename)
                            LocalContext.RaiseError("Cannot redefine reduction `{0}` defined in another module (see original definition in {1} line {2}).", searchExpr,
                                                        RuntimeSystem.GetFileName(reduc.moduleFileName, settings.OSAgnosticPathHandling), reduc.lineNumber);
                        else if(reduc.lineNumber.start != ins.LineNumber.start)
                            ShowWarning(ins.LineNumber, true, WarningTypes.RedefinedReduction, "Warning: reduction `{0}` has been redefined (see original definition in {1} line {2}).", searchExpr,
                                            RuntimeSystem.GetFileName(reduc.moduleFileName, settings.OSAgnosticPathHandling), reduc.lineNumber);
                    }
                }
                break;

                ////////////////////////////////////////////////////////////////////

                case KeywordTypes.KW_OPERATOR:
                {
                    // Operators must be defined at the top level.
                    CheckTopContext(true);

                    var ins_op = (InstructionNodes.Operator)ins;

                    // Operators use the reduction syntax but allow only a search and a
                    // replacement, stored directly on the node without copies.
                    ExpressionCompiler.ParseReductionExpression(ins.Expr, out var configList, out var searchExpr, out var replaceExpr, out var whereClause, TypeResolver, contexts.typeCache);
                    ins_op.SearchExpr = searchExpr;
                    ins_op.ReplacementExpr = replaceExpr;

                    if(configList != null)
                        throw new GenericCompilerException("Operators cannot have a configuration list!");

                    if(whereClause != null)
                        throw new GenericCompilerException("Operators cannot have a where clause!");

                    // The replacement is unlazified right after parsing.
                    Unlazify(replaceExpr);
                }
                break;

                ////////////////////////////////////////////////////////////////////
                // this can be done at compile time
                case KeywordTypes.KW_IMPORT:
                {
                    CheckTopContext(true);

                    var import_expr = (Expressions.PostFixExpression)ins.Expr;

                    // Module names are resolved to their files (as the interpreter does). Importing may insert
                    // instructions, so the global context bounds are reset to the whole
                    // instruction list afterwards.
                    var flags = ExpressionCompiler.ModuleImportParseFlags.ResolveModule | ExpressionCompiler.ModuleImportParseFlags.ThrowExceptionIfNotFound;
                    // Missing modules throw instead of being skipped, because
                    // `ThrowExceptionIfNotFound` is set.
                    ExpressionCompiler.ParseImportExpression(import_expr, flags, program, ImportModule);
                    LocalContext.First = instructions.First;
                    LocalContext.Body = instructions.First;
                    LocalContext.Last = instructions.Last;

                    // The expression optimizer is reinitialised after the import has been applied.
                    ReinitExpressionOptimizer();
                }
                break;

                ////////////////////////////////////////////////////////////////////

                case KeywordTypes.KW_SYMBOLIC:
                {
                    var decl_expr = (Expressions.PostFixExpression)ins.Expr;

                    // Each symbol is either a bare name, declared with an unspecified type, or a
                    // typed declaration whose type string is parsed; anything else is a syntax
                    // error.
                    foreach(var c in decl_expr.symbols)
                    {
                        switch(c.type)
                        {
                            case Expressions.SymbolTypes.Variable:
                                var variableName=(string)c.value;
                                DeclareSymbolicVariable(variableName, QTypeInfo.Unspecified);
                            break;

                            case Expressions.SymbolTypes.VariableDecl:
                                var decl=(VariableDeclaration)c.value;
                                DeclareSymbolicVariable(decl.variableName, QTypeInfo.Parse(decl.typeString, TypeResolver, contexts.typeCache));
                            break;

                            default:
                                throw new GenericCompilerException("symbolic: syntax error `{0}`!", c);
                        }
                    }
                }
                break;

                ////////////////////////////////////////////////////////////////////

                case KeywordTypes.KW_NOP:
                break;

                ////////////////////////////////////////////////////////////////////

                case KeywordTypes.KW_TYPE:
                {
                    var typedef_node=((InstructionNodes.TypeDef)ins);
                    var typedef_expr=(Expressions.PostFixExpression)typedef_node.Expr;

                    // The descriptor decides between three paths: alias, enum or class.
                    typedef_node.descriptor=ExpressionCompiler.ParseTypeDescriptor(typedef_expr, TypeResolver, contexts.typeCache);

                    if(typedef_node.descriptor.isAlias)
                    {
                        QTypeInfo alias;

                        // A temporary context holds generic type parameters only while the alias
                        // is parsed; the `finally` pops it, so the parameters never leak into the
                        // enclosing scope.
                        contexts.Push(new Context(this));

                        try
                        {
                            if(typedef_node.descriptor.genericTypeParams == null)
                                alias = QTypeInfo.Parse(typedef_node.descriptor.aliasName, TypeResolver, contexts.typeCache);
                            else
                            {
                                foreach(var param in typedef_node.descriptor.genericTypeParams)
                                    LocalContext[param.name] = new VariableInfo(param.name, ValueFromTypeInfo(param), LocalContext.currentInstruction, LocalContext);

                                // With generic parameters the parsed aliased type is wrapped
                                // together with those parameters in a generic alias.
                                alias = new Quasar.TypeSystem.GenericTypeAlias(QTypeInfo.Parse(typedef_node.descriptor.aliasName, TypeResolver), typedef_node.descriptor.genericTypeParams);
                            }
                        }
                        finally
                        {
                            contexts.Pop(true);
                        }
                        
                        // The name check runs after the temporary context is popped, so it tests
                        // the enclosing scope.
                        if(LocalContext.ContainsKey(typedef_node.descriptor.name))
                            throw new GenericCompilerException("Cannot define a type alias with name `{0}`: the identifier already exists!", typedef_node.descriptor.name);

                        // The alias name is stored as protected type info.
                        LocalContext.Add(typedef_node.descriptor.name, new QValue(QValue.Types.QVT_TYPEINFO, alias), ins, VariableInfo.Flags.IsProtected);
                    }
                    else if(typedef_node.descriptor.isEnum)
                    {
                        if(LocalContext.ContainsKey(typedef_node.descriptor.name))
                            throw new GenericCompilerException("Cannot define an enum with name `{0}`: the identifier already exists!", typedef_node.descriptor.name);

                        try
                        {
                            // Enum reading receives the cursor by reference and can move it
                            // through the definition body.
                            ReadEnumDefinition(ref ins);
                        }
                        #pragma warning disable 0168
                        catch(Exception x)
                        {
                            // Failures become a context error rather than aborting compilation,
                            // and the cursor jumps to just before the definition's exit jump so
                            // the rest of the body is skipped.
                            HandleInternalException(ref x);
                            LocalContext.RaiseError(x.Message);
                            ins = typedef_node.ExitJump.Previous;
                        }
                        #pragma warning restore 0168
                    }
                    else
                    {
                        if(LocalContext.ContainsKey(typedef_node.descriptor.name))
                            throw new GenericCompilerException("Cannot define a class with name `{0}`: the identifier already exists!", typedef_node.descriptor.name);

                        try
                        {
                            // Class reading follows the same pattern as enums: the cursor moves
                            // with the body and failures are turned into errors that skip the rest
                            // of the definition.
                            ReadClassDefinition(ref ins);
                        }
                        #pragma warning disable 0168
                        catch(Exception x)
                        {
                            HandleInternalException(ref x);
                            LocalContext.RaiseError(x.Message);
                            ins = typedef_node.ExitJump.Previous;
                        }
                        #pragma warning restore 0168
                    }
                }
                break;

                ////////////////////////////////////////////////////////////////////

                case KeywordTypes.KW_PRINT:
                case KeywordTypes.KW_ERROR:
                {
                    var keyword_node = ((InstructionNodes.Keyword)ins);
                    var keyword_expr = (Expressions.PostFixExpression)ins.Expr;

                    // Reductions are applied to the printed expression. Any pushed value is
                    // discarded, and pending errors are raised at once.
                    PerformReductionBasedExprOptimization(ins, false);

                    stack.ClearWithPopValue();
                    ThrowErrors(true);
                }
                break;

                ////////////////////////////////////////////////////////////////////

                case KeywordTypes.KW_CATCH:
                {
                    QTypeInfo exceptionType;

                    var catchNode=(InstructionNodes.Catch)ins;
                    // Returns the caught variable's declaration and, through `exceptionType`, the
                    // base type every caught variable must comply with.
                    var decl=catchNode.GetArgument(TypeResolver, TypeCache, out exceptionType);

                    // declaration is automatically converted to something like: catch qexception e => [...]

                    if(decl.type.CompareToSpecification(exceptionType) != TypeComparisonResult.Comply)
                        LocalContext.RaiseError("catch: the type of variable `{0}` should inherit from `qexception`!", decl.name);

                    VariableInfo variableInfo;
                    // An existing variable of the same name is only allowed when it was declared
                    // by another catch, so sibling catch blocks can reuse one name.
                    if(LocalContext.TryGetValue(decl.name, out variableInfo) && !variableInfo.definingInstruction.IsKeyword(KeywordTypes.KW_CATCH))
                        LocalContext.RaiseError("catch: a variable with name `{0}` already exists!", decl.name);

                    // The catch variable is always (re)declared with the newly given type.
                    LocalContext[decl.name] = new VariableInfo(decl.name, decl.type, ins, LocalContext);
                }
                break;

                ////////////////////////////////////////////////////////////////////
                // these can be skipped since they have no relevance to the compile-time CPU/meta code execution

                break;

                case KeywordTypes.KW_SYNCTHREADS:
                {
                    string barrierName;
                    SynchronizationBarriers barrierType;
                    Expressions.ExpressionTreeNode parms=ins.Expr;

                    // The parameter is optional: without one nothing is checked. A name must parse
                    // as a `SynchronizationBarriers` member (case-sensitive with this
                    // `Enum.TryParse` overload); any non-name expression is rejected.
                    if(parms != null && parms.IsVariableRef(out barrierName) && !Enum.TryParse(barrierName, out barrierType))
                        LocalContext.RaiseError("syncthreads: invalid parameter: `{0}`!", barrierName);
                    else if(parms != null && !parms.IsVariableRef())
                        LocalContext.RaiseError("syncthreads: invalid parameters!");
                }
                break;

                case KeywordTypes.KW_MEMFENCE:
                {
                    string fence;
                    MemoryFences fenceType;
                    Expressions.ExpressionTreeNode parms=ins.Expr;

                    // Same rules as `syncthreads`, checked against `MemoryFences`: no parameter
                    // passes, an unknown name or a non-name expression raises an error.
                    if(parms != null && parms.IsVariableRef(out fence) && !Enum.TryParse(fence, out fenceType))
                        LocalContext.RaiseError("memfence: invalid parameter: `{0}`!", fence);
                    else if(parms != null && !parms.IsVariableRef())
                        LocalContext.RaiseError("memfence: invalid parameters!");
                }
                break;
            }
        }
    }
}
