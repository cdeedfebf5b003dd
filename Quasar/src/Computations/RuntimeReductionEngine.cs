/*
 * Keeps tables of reductions (replacement lambdas with optional where-clause guards) for named
 * functions, member functions, operators and array get/set indexers, and dispatches runtime calls
 * to them. The Add overloads turn a search pattern, a delegate or a method description into an
 * ExpressionTreeNode and file a Reduction under a key made from a name and arity, an operator, or
 * an indexer mask. FunctionCall, MemberFunctionCall, ApplyOperator and the slice accessors gather
 * candidates and try them from the end of each list backwards, so the order InternalAdd keeps
 * decides priority. Apart from the first indexer attempt in the slice accessors, a path that
 * invokes a candidate releases reference-counted arguments once the call ends. Reset drops script
 * reductions and Dispose drops all, releasing their lambdas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Computations.Math;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Profiler;
using Quasar.TypeSystem;

#pragma warning disable 1591

namespace Quasar.Computations
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another application domain use one engine
    /// instance by reference. All lookup state lives in the five tables below, and the per-call
    /// methods build only short-lived candidate lists.
    /// </summary>
    public sealed class RuntimeReductionEngine : MarshalByRefObject, IRuntimeReductionEngine, IDisposable
    {
        /// <summary>
        /// Raised by AddFunction(name, methodInfo, lambda) before registration. Because the lambda
        /// is passed by ref, a handler can swap in a different lambda, and that one is what gets
        /// stored.
        /// </summary>
        public delegate void OnAddExternalFunctionDelegate(
            string name, TypedMethodInfo methodInfo, ref QLambdaExpression lambda);
        /// <summary>
        /// Consulted in FunctionCall only after a non-built-in candidate has passed its type check
        /// and where clause. Returning true skips that candidate, and the loop goes on to earlier
        /// entries. anyBuiltinFunction is the descriptor of the last built-in seen among the
        /// candidates, or null if there was none.
        /// </summary>
        public delegate bool OnFunctionReductionCallback(QFunctionKey function, QLambdaExpression lambda, QValue[] qv_args, BuiltinFunctionDescriptor anyBuiltinFunction);

        /// <summary>
        /// Stored as the arity in function keys and symbols for variadic entries, so a variadic
        /// overload sits under one key whatever arity a call uses.
        /// </summary>
        const int VAR_ARGS = -1;       // -1: variable number of arguments
        /// <summary>
        /// Keyed by function name plus arity, or VAR_ARGS for variadic entries. The order inside
        /// each list comes from InternalAdd.
        /// </summary>
        readonly ReductionTable<QFunctionKey, List<Reduction>> functionTable;
        /// <summary>
        /// Keyed like functionTable. Add stores an entry under the child count, while Lookup
        /// queries with the symbol's num_args minus one.
        /// </summary>
        readonly ReductionTable<QFunctionKey, List<Reduction>> memberFunctionTable;
        /// <summary>
        /// Indexed by the numeric value of OperatorTypes and sized OP_COUNT. A slot stays null
        /// until the first reduction for that operator is added.
        /// </summary>
        private readonly List<Reduction>[] operatorTable;
        /// <summary>
        /// Keyed by the number of real index arguments and a bit mask of their positions (see
        /// GetArrayIndexerMask). ArrayGetSliceAt reads this table.
        /// </summary>
        readonly ReductionTable<QArrayIndexerKey, List<Reduction>> arrayGetIndexerTable;
        /// <summary>
        /// Filled only by assignment patterns of the form a[...] = v, and read by ArraySetSliceAt.
        /// </summary>
        readonly ReductionTable<QArrayIndexerKey, List<Reduction>> arraySetIndexerTable;
        /// <summary>
        /// Null when the parameterless constructor was used. In that case every non-built-in
        /// candidate that passes its checks is invoked without a veto.
        /// </summary>
        readonly OnFunctionReductionCallback onFunctionReductionCallback;
        int recursion;

        /// <summary>
        /// Creates the empty tables. No reduction callback is set, so FunctionCall never vetoes a
        /// candidate.
        /// </summary>
        public RuntimeReductionEngine()
        {
            functionTable = new ReductionTable<QFunctionKey, List<Reduction>>();
            memberFunctionTable = new ReductionTable<QFunctionKey, List<Reduction>>();
            arrayGetIndexerTable = new ReductionTable<QArrayIndexerKey, List<Reduction>>();
            arraySetIndexerTable = new ReductionTable<QArrayIndexerKey, List<Reduction>>();
            operatorTable = new List<Reduction>[(int)OperatorTypes.OP_COUNT];
        }

        /// <summary>
        /// Runs the parameterless constructor first, so the tables exist before the callback is
        /// stored.
        /// </summary>
        public RuntimeReductionEngine(OnFunctionReductionCallback onFunctionReductionCallback)
            : this()
        {
            this.onFunctionReductionCallback = onFunctionReductionCallback;
        }

        /// <summary>
        /// Only the AddFunction overload that takes a TypedMethodInfo raises this event.
        /// </summary>
        public event OnAddExternalFunctionDelegate OnAddExternalFunction;

        /// <summary>
        /// Optional. Every use goes through the null-conditional operator, so a null profiler just
        /// skips timing.
        /// </summary>
        public ProfilerBase Profiler { get; set; }

        /// <summary>
        /// Ordering rule: a built-in reduction is appended to the end, and a non-built-in one is
        /// inserted in front of the first non-built-in entry (or at the end if there is none). For
        /// example, with [S1, B1], adding S2 gives [S2, S1, B1], and adding B2 gives [S2, S1, B1,
        /// B2]. Because lookups scan backwards, B2 is tried first, then B1, then S1, then S2. A
        /// script reduction added over built-ins only is tried before them, as the Hyperion core
        /// library's linspace reduction needs.
        /// </summary>
        static void InternalAdd(List<Reduction> list, Reduction red)
        {
            // Tests the BuiltinFunction bit alone, so a built-in that also carries other flags,
            // such as VariadicArguments, is still appended.
            if ((red.FunctionDescriptor.flags & FunctionFlags.BuiltinFunction) > 0)
            {
                list.Add(red);
            }
            else
            {
                // Gets -1 when every entry is built-in or the list is empty. The next line then
                // inserts at the end.
                int ntaken = list.FindIndex(p => (p.FunctionDescriptor.flags & FunctionFlags.BuiltinFunction) == 0);
                list.Insert(ntaken < 0 ? list.Count : ntaken, red);
            }
        }

        /// <summary>
        /// Removes only unprotected entries. The return value is true whenever the list held
        /// anything before, even if all of it was protected and stayed.
        /// </summary>
        static bool InternalClear(List<Reduction> list)
        {
            bool modified = (list.Count > 0);
            list.RemoveAll(reduction => !reduction.IsProtected);
            return modified;
        }

        /// <summary>
        /// Routes the pattern by its root symbol type and stores a Reduction. Returns false when an
        /// existing list for the pattern holds a protected entry, or when the shape is not one of
        /// the forms handled below. For example, f(a,b) is stored under ("f",2), and a[i,:] = v is
        /// stored in the set-indexer table.
        /// </summary>
        public bool Add(ExpressionTreeNode searchExpr, QLambdaExpression function, QLambdaExpression whereClause)
        {
            List<Reduction> lambdaList;
            QFunctionKey functionKey;
            bool success = false;

            // Lookup returns null for patterns deeper than two levels and for unknown keys. The
            // protection check therefore only guards shallow patterns that already have a list.
            var node = Lookup(searchExpr);
            if (node != null)
            {
                if (node.Any(item => item.IsProtected))
                    return false;
            }

            switch (searchExpr.symbol.type)
            {
                case SymbolTypes.Function:
                    // Depth two or less means a name applied to leaf arguments, such as f(a,b).
                    // Nested call patterns are not stored, and the method returns false for them.
                    if (searchExpr.MaxDepth <= 2)
                    {
                        bool isVariadic = searchExpr.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic);
                        // The IsVariadic flag overrides the child count. For example, a variadic
                        // f(a) is keyed ("f",-1), and a plain f(a,b) is keyed ("f",2).
                        functionKey = new QFunctionKey((string)searchExpr.symbol.value, isVariadic? VAR_ARGS : searchExpr.children.Length);
                        // The hash is computed once and reused for both the probe and the insert,
                        // so the key is not hashed twice.
                        int hash = functionKey.GetHashCode();
                        if (!this.functionTable.TryGetValueByHash(hash, functionKey, out lambdaList))
                            this.functionTable.SetValueByHash(hash, functionKey, lambdaList = new List<Reduction>());
                        InternalAdd(lambdaList, new Reduction(searchExpr, function, whereClause));
                        success = true;
                    }
                    break;
                case SymbolTypes.Operator:
                    OperatorTypes op = (OperatorTypes)searchExpr.symbol.value;
                    int depth = searchExpr.MaxDepth;
                    // Matches an assignment whose target is an indexed array and whose value is a
                    // plain variable, such as a[i,j] = v. That tree has depth three, so it is
                    // checked before the general depth rule.
                    if (op == OperatorTypes.OP_ASSIGN
                        && searchExpr.children[0].symbol.type == SymbolTypes.ArrayIndexer
                        && depth == 3
                        && searchExpr.children[1].symbol.type == SymbolTypes.Variable)
                    {
                        int mask, numArgs;
                        // The mask is built from the indexer node, not from the assignment root.
                        // For example, a[i,:] = v gives mask 1 and numArgs 1.
                        GetArrayIndexerMask(searchExpr.children[0], out mask, out numArgs);
                        var key = new QArrayIndexerKey(numArgs, mask);
                        if (!arraySetIndexerTable.TryGetValue(key, out lambdaList))
                        {
                            lambdaList = new List<Reduction>();
                            arraySetIndexerTable[key] = lambdaList;
                        }
                        InternalAdd(lambdaList, new Reduction(searchExpr, function, whereClause));
                        success = true;
                    }
                    else if (depth <= 2)
                    {
                        if ((lambdaList = operatorTable[(int)op]) == null)
                            operatorTable[(int)op] = lambdaList = new List<Reduction>();
                        InternalAdd(lambdaList, new Reduction(searchExpr, function, whereClause));
                        success = true;
                    }
                    else if (depth == 3)
                    {
                        if (op == OperatorTypes.OP_LOG_AND || op == OperatorTypes.OP_LOG_OR)
                        {
                            if (searchExpr.children[1].symbol.IsOperator(OperatorTypes.OP_LAZYEXPR_END))
                            {
                                if ((lambdaList = operatorTable[(int)op]) == null)
                                    operatorTable[(int)op] = lambdaList = new List<Reduction>();
                                InternalAdd(lambdaList, new Reduction(searchExpr, function, whereClause));
                                success = true;
                            }
                        }
                    }
                    break;
                case SymbolTypes.MemberFunction:
                    if (searchExpr.MaxDepth <= 2)
                    {
                        bool isVariadic = searchExpr.flags.HasFlag(ExpressionTreeNode.Flags.IsVariadic);
                        // Member-function keys use the pattern's child count, with the same
                        // VAR_ARGS override as plain functions.
                        functionKey = new QFunctionKey((string)searchExpr.symbol.value, isVariadic ? VAR_ARGS : (searchExpr.children.Length));
                        if (!this.memberFunctionTable.TryGetValue(functionKey, out lambdaList))
                            this.memberFunctionTable[functionKey] = lambdaList = new List<Reduction>();
                        InternalAdd(lambdaList, new Reduction(searchExpr, function, whereClause));
                        success = true;
                    }
                    break;
                case SymbolTypes.ArrayIndexer:
                    if (searchExpr.MaxDepth <= 2)
                    {
                        int mask, numArgs;
                        GetArrayIndexerMask(searchExpr, out mask, out numArgs);
                        var key = new QArrayIndexerKey(numArgs, mask);
                        // A get procedure takes the array plus one input per real index. For
                        // example, a[i,j] gives numArgs 2, so the lambda must declare three
                        // inputs. Any other input count registers nothing, and the method returns
                        // false.
                        if (numArgs + 1 == function.TypeInfo.inArgTypes.Length) // Get proceedure
                        {
                            if (!arrayGetIndexerTable.TryGetValue(key, out lambdaList))
                            {
                                lambdaList = new List<Reduction>();
                                arrayGetIndexerTable[key] = lambdaList;
                            }
                            InternalAdd(lambdaList, new Reduction(searchExpr, function, whereClause));
                            success = true;
                        }
                        else
                        {
                            // set proceedure
                        }
                    }
                    break;
            }
            return success;
        }

        /// <summary>
        /// Registers a delegate-backed lambda. A delegate of type function_varargs is marked
        /// variadic, both on its descriptor and in the key it is stored under.
        /// </summary>
        public void Add(string name, QLambdaExpression lambda, FunctionAttribute functionAttribute)
        {
            bool isVarArgsLambda = (Delegate)lambda is function_varargs;
            if (isVarArgsLambda)
                lambda.functionDescriptor.flags |= FunctionFlags.VariadicArguments;
            // Without an attribute, or for a variadic delegate, one node is built. Its symbol's
            // arity is the delegate's parameter count, or VAR_ARGS. Because IsVariadic is set on
            // the node unconditionally, Add files it under the VAR_ARGS key either way.
            if (functionAttribute == null || isVarArgsLambda)
            {
                ExpressionTreeNode node = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, name, !isVarArgsLambda ? ((Delegate)lambda).Method.GetParameters().Length : VAR_ARGS));
                node.flags |= ExpressionTreeNode.Flags.IsVariadic;
                Add(node, lambda, null);
            }
            else
            {
                // One registration is made for each allowed arity, all sharing the same lambda.
                // For example, minArguments 1 and maxArguments 3 give keys ("name",1), ("name",2)
                // and ("name",3).
                for (int i = functionAttribute.minArguments; i <= functionAttribute.maxArguments; i++)
                {
                    ExpressionTreeNode node = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, name, i))
                    {
                        children = MakeParameterList(i)
                    };
                    Add(node, lambda, null);
                }
            }
        }

        /// <summary>
        /// Adds a method to the runtime reduction engine
        /// </summary>
        /// <param name="name">External function name used in scripts</param>
        /// <param name="function">Delagate containing the function implementation</param>
        /// <param name="override">Override already defined external function with the same name?</param>
        /// <param name="protected">Protect function from being overridden later?</param>
        public void AddFunction(string name, Delegate function, bool @override = true, bool @protected = false)
        {
            // A protected node makes every later Add that finds this key's list return false. A
            // protected entry also survives InternalClear, and so survives Remove and the override
            // path.
            ExpressionTreeNode.Flags flags = ExpressionTreeNode.Flags.None;
            if (@protected) flags |= ExpressionTreeNode.Flags.IsProtected;
            // A QLambdaDelegate receives the whole argument array. It is described as one variadic
            // input named args with unspecified type, and is stored only under the VAR_ARGS key.
            if (function is QLambdaDelegate) // variable argument list expected
            {
                flags |= ExpressionTreeNode.Flags.IsVariadic; // we want just the "function(args)" overload to be called
                var lambda = new QLambdaExpression(new FunctionDescriptor { name = name, inArgs = new[] { new ArgumentDecl("args", QTypeInfo.Unspecified) }, outArgs = new[] { new ArgumentDecl("out", QTypeInfo.Unspecified) }, flags = FunctionFlags.VariadicArguments }, function, null);
                // Derives the function type info from the descriptor. CheckArguments and
                // MatchOverloadAndCall read inArgTypes from it, so this must run before the lambda
                // is added.
                lambda.functionDescriptor.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(lambda.functionDescriptor, true);
                ExpressionTreeNode node = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, name, VAR_ARGS)) { flags = flags };
                // Remove clears unprotected entries under the VAR_ARGS key and, because that key
                // is variadic, also under arities 0 through 3.
                if (@override) Remove(node);
                Add(node, lambda, null);
            }
            else
            {
                // Arity comes from the reflected parameter count of the delegate's target method.
                // The inputs are named A0, A1, and so on, all with unspecified type.
                int numargs = function.Method.GetParameters().Length;
                var lambda = new QLambdaExpression(new FunctionDescriptor
                {
                    name = name,
                    inArgs = Enumerable.Range(0, numargs).Select(i => new ArgumentDecl("A" + i, QTypeInfo.Unspecified)).ToArray(),
                    outArgs = new[] { new ArgumentDecl("out", QTypeInfo.Unspecified) }
                }, function, null);
                lambda.functionDescriptor.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(lambda.functionDescriptor, true);

                // The children from MakeParameterList give Add a depth-two pattern whose arity
                // equals numargs, so the key is ("name", numargs).
                ExpressionTreeNode node = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, name, numargs)) { children = MakeParameterList(numargs) };
                if (@override) Remove(node);
                Add(node, lambda, null);
            }
        }

        public void AddFunction(string name, TypedMethodInfo methodInfo, QLambdaExpression lambda)
        {
            if (OnAddExternalFunction != null)
                OnAddExternalFunction(name, methodInfo, ref lambda);

            // A variadic method is marked on both the lambda descriptor and the node, so it lands
            // under the VAR_ARGS key.
            if (methodInfo.flags.HasFlag(TypedMethodFlags.VariadicArguments))
            {
                lambda.functionDescriptor.flags |= FunctionFlags.VariadicArguments;
                ExpressionTreeNode node = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, name, VAR_ARGS)) { flags = ExpressionTreeNode.Flags.IsVariadic };
                Add(node, lambda, null);
            }
            else
            {
                // Each child keeps the declared parameter name and type, falling back to
                // Unspecified when the type is null. The child count becomes the arity in the key.
                ExpressionTreeNode node = new ExpressionTreeNode(new Symbol(SymbolTypes.Function, name, methodInfo.inArgs.Length));
                node.children = new ExpressionTreeNode[methodInfo.inArgs.Length];
                for (int i = 0; i < methodInfo.inArgs.Length; i++)
                    node.children[i] = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, methodInfo.inArgs[i].name), methodInfo.inArgs[i].type ?? QTypeInfo.Unspecified);
                Add(node, lambda, null);
            }
        }

        /// <summary>
        /// Sets bit i for every child that is a real index and counts those children. Children that
        /// are the variable ":" are skipped. For example, a[i,:,k] gives mask 0b101 = 5 and numArgs
        /// 2.
        /// </summary>
        private static void GetArrayIndexerMask(ExpressionTreeNode searchExpr, out int mask, out int numArgs)
        {
            mask = 0; numArgs = 0;
            for (int i = 0; i < searchExpr.children.Length; i++)
            {
                if (searchExpr.children[i].symbol.type == SymbolTypes.Variable && (string)searchExpr.children[i].symbol.value == ":")
                    continue; // just a slicing indicator, no real indexer argument
                mask |= (1 << i);
                numArgs++;
            }
        }

        /// <summary>
        /// Finds the list an Add of the same pattern would have used, for protection checks and
        /// Remove. Returns null for deep patterns, unknown keys and empty function lists.
        /// </summary>
        List<Reduction> Lookup(ExpressionTreeNode searchExpr)
        {
            List<Reduction> lambdaList;

            if (searchExpr.MaxDepth > 2)
                return null;

            switch (searchExpr.symbol.type)
            {
                case SymbolTypes.Function:
                    // The exact arity is tried first, then the VAR_ARGS key. A fixed-arity query
                    // can therefore return a variadic list when no exact list has entries.
                    QFunctionKey key = new QFunctionKey((string)searchExpr.symbol.value, searchExpr.symbol.num_args);
                    if (functionTable.TryGetValue(key, out lambdaList) && lambdaList.Count > 0)
                        return lambdaList;
                    if (searchExpr.symbol.num_args != VAR_ARGS)
                    {
                        key = new QFunctionKey((string)searchExpr.symbol.value, VAR_ARGS);
                        if (functionTable.TryGetValue(key, out lambdaList) && lambdaList.Count > 0)
                            return lambdaList;
                    }
                    break;
                case SymbolTypes.Operator:
                    // Unlike the function branches, this returns the operator list even when it is
                    // empty, as long as the slot was ever created.
                    if ((lambdaList = operatorTable[(int)(OperatorTypes)searchExpr.symbol.value]) != null)
                        return lambdaList;
                    break;
                case SymbolTypes.MemberFunction:
                    // The query uses one less than the symbol's num_args. For example, a symbol
                    // with num_args 3 is looked up as ("name",2).
                    key = new QFunctionKey((string)searchExpr.symbol.value, searchExpr.symbol.num_args - 1);
                    if (memberFunctionTable.TryGetValue(key, out lambdaList) && lambdaList.Count > 0)
                        return lambdaList;
                    if (searchExpr.symbol.num_args != VAR_ARGS)
                    {
                        key = new QFunctionKey((string)searchExpr.symbol.value, VAR_ARGS);
                        if (memberFunctionTable.TryGetValue(key, out lambdaList) && lambdaList.Count > 0)
                            return lambdaList;
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Returns true when any list that was found was non-empty, even if only protected entries
        /// remained in it. The AddFunction override path ignores the result.
        /// </summary>
        public bool Remove(ExpressionTreeNode searchExpr)
        {
            List<Reduction> lambdaList = Lookup(searchExpr);
            bool reset = false;
            if (lambdaList != null)
            {
                reset |= InternalClear(lambdaList);
            }
            if (searchExpr.symbol.type == SymbolTypes.Function || searchExpr.symbol.type == SymbolTypes.MemberFunction)
            {
                if (searchExpr.symbol.num_args == VAR_ARGS)
                {
                    // A variadic removal also clears fixed arities 0 through 3 of the same name.
                    // Arities above 3 are not visited.
                    for (int i = 0; i < 4; i++)
                    {
                        ExpressionTreeNode node = new ExpressionTreeNode(new Symbol(searchExpr.symbol.type, searchExpr.symbol.value, i));
                        lambdaList = Lookup(node);
                        if (lambdaList == null) continue;
                        reset |= InternalClear(lambdaList);
                    }
                }
            }
            return reset;
        }

        /// <summary>
        /// Builds a reduction from source text. The text is compiled, parsed as a lambda, and
        /// turned into a search tree, and then the replacement's type info is rewritten to match
        /// the pattern's parameters.
        /// </summary>
        public void Add(string text, QLambdaExpression replacementExpr, QLambdaExpression whereClause, TypeResolverDelegate typeResolver)
        {
            if (replacementExpr == null)
                throw new InvalidOperationException("Reduction: replacement expression is 'null'");

            var x = ExpressionCompiler.CompileExpression(text);
            var typeCache = CoreLibrary.TypeCache;
            // Parses the compiled text as a lambda whose parameters become the pattern variables,
            // with types resolved through typeResolver and the shared type cache.
            var fd = ExpressionCompiler.ParseLambdaExpression(x, "_RRE", 0, typeResolver, typeCache);
            var searchExpr = ExpressionTree.Build(fd.expression, null, typeResolver, typeCache);

            var inArgTypes = new List<QTypeInfo>();
            for (int i = 0; i < fd.inArgs.Length; i++)
            {
                var arg = fd.inArgs[i];
                // Parameters whose type is itself a type info are left out of the replacement's
                // input types. The replacement therefore receives only value arguments.
                if (arg.type.typeSpec != QValue.Types.QVT_TYPEINFO)
                {
                    // For matrix parameters, the replacement keeps its own declared type at the
                    // same position i, if it declares any inputs. Otherwise the pattern's type is
                    // used.
                    if (arg.type.typeSpec == QValue.Types.QVT_MATRIX || arg.type.typeSpec == QValue.Types.QVT_COMPLEXMATRIX)
                    {
                        if (replacementExpr.TypeInfo.inArgTypes.Length > 0)
                        {
                            inArgTypes.Add(replacementExpr.TypeInfo.inArgTypes[i]);
                            continue;
                        }
                    }
                    inArgTypes.Add(arg.type);
                }
            }
            // Overwrites the replacement's declared inputs. CheckArguments later tests call
            // arguments against exactly this array.
            replacementExpr.TypeInfo.inArgTypes = inArgTypes.ToArray();

            // Records every pattern parameter, including type-info ones, as a typed variable of
            // the search tree.
            foreach (var fi in fd.inArgs)
                searchExpr.variables[fi.name] = fi.type;
            // A single output slot takes the lambda's parsed return type. With zero or several
            // outputs, the slots are left as they were.
            if (replacementExpr.TypeInfo.outArgTypes.Length == 1)
                replacementExpr.TypeInfo.outArgTypes[0] = fd.retType;

            // A variadic pattern flags both the tree, which selects the VAR_ARGS key in Add, and
            // the replacement's type info, which selects the variadic branch of CheckArguments.
            if (fd.flags.HasFlag(FunctionFlags.VariadicArguments))
            {
                searchExpr.flags |= ExpressionTreeNode.Flags.IsVariadic;
                replacementExpr.TypeInfo.functionFlags |= TypeSystem.FunctionTypeFlags.VariadicArguments;
            }

            Add(searchExpr, replacementExpr, whereClause);
        }

        /// <summary>
        /// Appends every entry under the key to result, without clearing it first.
        /// anyBuiltinFunction ends up as the descriptor of the last built-in appended, so later
        /// calls overwrite earlier finds.
        /// </summary>
        static void FindAll(List<Reduction> result, ReductionTable<QFunctionKey, List<Reduction>> table, QFunctionKey functionKey, int functionKeyHash, ref BuiltinFunctionDescriptor anyBuiltinFunction)
        {
            List<Reduction> lambda;
            if (table.TryGetValueByHash(functionKeyHash, functionKey, out lambda))
            {
                for (int i = 0; i < lambda.Count; i++)
                {
                    result.Add(lambda[i]);
                    if ((lambda[i].function.functionDescriptor.flags & FunctionFlags.BuiltinFunction) > 0)
                        anyBuiltinFunction = lambda[i].function.functionDescriptor.builtinFunction;
                }
            }
        }

        /// <summary>
        /// Collects variadic candidates first and exact-arity candidates second, then walks the
        /// combined list from the end. Exact-arity reductions are therefore tried before variadic
        /// ones, and within each list InternalAdd's order applies. Returns true once one candidate
        /// runs; arguments are released only on that path.
        /// </summary>
        public bool FunctionCall(QFunctionKey function, IEvaluationStack stack, params QValue[] qv_args)
        {
            List<Reduction> lambda = new List<Reduction>(8);
            int fkeyHash = function.GetHashCode();
            int id = 0;
            BuiltinFunctionDescriptor anyBuiltinFunction = null;

            // The hash for the variadic key is derived from the exact key's hash by XOR instead of
            // by calling GetHashCode on the new key. It only finds entries whose stored hash
            // equals that value.
            FindAll(lambda, functionTable, new QFunctionKey(function.name, VAR_ARGS), fkeyHash ^ function.args ^ VAR_ARGS, ref anyBuiltinFunction);
            FindAll(lambda, functionTable, function, fkeyHash, ref anyBuiltinFunction);
            for (int i = lambda.Count - 1; i >= 0; --i)
            {
                var func = lambda[i];
                var currentLambda = func.function;
                // Switches on the exact flag value. A built-in with any other flag combination is
                // not caught here and goes through the checks below like a script lambda.
                switch (func.function.functionDescriptor.flags)
                {
                    case FunctionFlags.BuiltinFunction:
                        Profiler?.CpuProfilingStart(out id);
                        try
                        {
                            QValue res;
                            // Picks the typed delegate by the actual argument count. For example,
                            // two arguments use function_2args. A built-in called with more than
                            // three arguments throws.
                            switch (qv_args.Length)
                            {
                                case 0:
                                    res = ((function_0args)(Delegate)currentLambda).Invoke();
                                    break;
                                case 1:
                                    res = ((function_1arg)(Delegate)currentLambda).Invoke(qv_args[0]);
                                    break;
                                case 2:
                                    res = ((function_2args)(Delegate)currentLambda).Invoke(qv_args[0], qv_args[1]);
                                    break;
                                case 3:
                                    res = ((function_3args)(Delegate)currentLambda).Invoke(qv_args[0], qv_args[1], qv_args[2]);
                                    break;
                                default:
                                    throw new InvalidOperationException();
                            }
                            stack.Push(res);
                        }
                        finally
                        {
                            Profiler?.CpuProfilingEndCallOperation(id,
                                CPUCommandTypes.LibraryMethodCall,
                                func.function.functionDescriptor.declaring_module,
                                function.name);

                            // In finally, so arguments are released even when the built-in throws.
                            foreach (var t in qv_args)
                                Release(t);
                        }
                        return true;
                    case FunctionFlags.VariadicArguments | FunctionFlags.BuiltinFunction:
                        Profiler?.CpuProfilingStart(out id);
                        try
                        {
                            var res = ((function_varargs)(Delegate)currentLambda).Invoke(qv_args);
                            stack.Push(res);
                        }
                        finally
                        {
                            Profiler?.CpuProfilingEndCallOperation(id,
                                CPUCommandTypes.LibraryMethodCall,
                                func.function.functionDescriptor.declaring_module,
                                function.name);

                            foreach (var t in qv_args)
                                Release(t);
                        }
                        return true;
                }

                var whereClause = lambda[i].whereClause;
                // The where clause is evaluated only when the type check passes. It leaves its
                // result on the shared evaluation stack, and that result is popped as a boolean.
                var invokeLambda = CheckArguments(currentLambda, qv_args);
                if (invokeLambda && whereClause != null)
                {
                    whereClause.Invoke(qv_args);
                    invokeLambda &= CoreLibrary.ComputationEngine.EvaluationStack.PopValue().ToBoolean();
                }
                if (invokeLambda)
                {
                    // A veto keeps the arguments unreleased and moves on to earlier candidates.
                    if (onFunctionReductionCallback != null && onFunctionReductionCallback(function, currentLambda, qv_args, anyBuiltinFunction))
                        continue;
                    Profiler?.CpuProfilingStart(out id);
                    try
                    {
                        currentLambda.Invoke(qv_args);
                    }
                    finally
                    {
                        Profiler?.CpuProfilingEndCallOperation(id, CPUCommandTypes.LibraryFunctionCall, func.function.functionDescriptor.declaring_module, function.name);

                        foreach (var t in qv_args)
                            Release(t);
                    }
                    return true;
                }
            }
            // Nothing was invoked, so the arguments were not released here and still belong to the
            // caller.
            return false;
        }

        /// <summary>
        /// For a non-variadic lambda, every declared input type is tested against the argument at
        /// the same index, so qv_args needs at least that many entries. For a variadic lambda, the
        /// leading types are tested directly and the argument at the last declared position is
        /// tested against the last type's element type. A variadic lambda with no declared types,
        /// or with fewer arguments than declared types, returns true.
        /// </summary>
        private static bool CheckArguments(QLambdaExpression lambda, QValue[] qv_args)
        {
            bool retVal = true;
            if (!lambda.TypeInfo.functionFlags.HasFlag(FunctionTypeFlags.VariadicArguments))
            {
                for (int j = 0; j < lambda.TypeInfo.inArgTypes.Length && retVal; retVal &= qv_args[j].CompliesWithTypeSpec(lambda.TypeInfo.inArgTypes[j]), ++j)
                { }
            }
            else if (lambda.TypeInfo.inArgTypes.Length > 0 && qv_args.Length >= lambda.TypeInfo.inArgTypes.Length)
            {
                for (int j = 0; j < lambda.TypeInfo.inArgTypes.Length - 1 && retVal; retVal &= qv_args[j].CompliesWithTypeSpec(lambda.TypeInfo.inArgTypes[j]), ++j)
                { }
                var elementType = lambda.TypeInfo.inArgTypes.Last().GetElementType();
                for (int j = lambda.TypeInfo.inArgTypes.Length - 1; j < lambda.TypeInfo.inArgTypes.Length && retVal; ++j)
                {
                    retVal &= qv_args[j].CompliesWithTypeSpec(elementType);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Mirrors FunctionCall over memberFunctionTable. Only the variadic built-in is dispatched
        /// directly, and no reduction callback is consulted. The where clause runs even when the
        /// type check has failed.
        /// </summary>
        public bool MemberFunctionCall(QFunctionKey function, IEvaluationStack stack, QValue[] qv_args)
        {
            List<Reduction> lambda = new List<Reduction>(8);
            int fkeyHash = function.GetHashCode();
            int id = 0;
            BuiltinFunctionDescriptor anyBuiltinFunction = null;

            FindAll(lambda, memberFunctionTable, new QFunctionKey(function.name, VAR_ARGS), fkeyHash ^ VAR_ARGS ^ function.args, ref anyBuiltinFunction);
            FindAll(lambda, memberFunctionTable, function, fkeyHash, ref anyBuiltinFunction);
            for (int i = lambda.Count - 1; i >= 0; --i)
            {
                var currentLambda = lambda[i].function;
                FunctionFlags flags = lambda[i].function.functionDescriptor.flags;
                switch (flags)
                {
                    case FunctionFlags.VariadicArguments | FunctionFlags.BuiltinFunction:
                        Profiler?.CpuProfilingStart(out id);
                        try
                        {
                            var res = ((function_varargs)(Delegate)currentLambda).Invoke(qv_args);
                            stack.Push(res);
                        }
                        finally
                        {
                            Profiler?.CpuProfilingEndCallOperation(id,
                                CPUCommandTypes.LibraryMethodCall,
                                lambda[i].function.functionDescriptor.declaring_module,
                                function.name);

                            foreach (var t in qv_args)
                                Release(t);
                        }
                        return true;
                }

                var whereClause = lambda[i].whereClause;
                var invokeLambda = CheckArguments(currentLambda, qv_args);
                if (whereClause != null)
                {
                    // Each argument gets an extra reference before the where clause receives the
                    // array.
                    foreach (var arg in qv_args)
                        Addref(arg);
                    whereClause.Invoke(qv_args);
                    invokeLambda &= CoreLibrary.ComputationEngine.EvaluationStack.PopValue().ToBoolean();
                }
                if (invokeLambda)
                {
                    Profiler?.CpuProfilingStart(out id);
                    try
                    {
                        currentLambda.Invoke(qv_args);
                    }
                    finally
                    {
                        Profiler?.CpuProfilingEndCallOperation(id, CPUCommandTypes.LibraryMethodCall, lambda[i].function.functionDescriptor.declaring_module, function.name);

                        foreach (var t in qv_args)
                            Release(t);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Splits a signature such as "f(...)" at its first '(' into a name and a parameter part.
        /// The parameter part is wrapped as "[(...)-&gt;()]" and parsed as a function type. The
        /// signature must contain '(', or Substring throws.
        /// </summary>
        public QLambdaDelegate DynamicBind(string functionSignature)
        {
            int r = functionSignature.IndexOf('(');
            var functionName = functionSignature.Substring(0, r);
            var ftype = functionSignature.Substring(r, functionSignature.Length - r);
            string t = String.Format("[{0}->()]", ftype);
            var typeInfo = (FunctionTypeInfo)QTypeInfo.Parse(t);
            bool isVarArgs = (typeInfo.functionFlags & FunctionTypeFlags.VariadicArguments) > 0;
            QFunctionKey function = new QFunctionKey(functionName, isVarArgs ? VAR_ARGS : typeInfo.inArgTypes.Length);
            var stack = CoreLibrary.ComputationEngine.EvaluationStack;
            List<Reduction> currentLambdas;
            // Direct binding is attempted only when exactly one reduction is registered under the
            // key, so the loop below runs once.
            if (functionTable.TryGetValue(function, out currentLambdas) && currentLambdas.Count == 1)
            {
                for (int i = currentLambdas.Count - 1; i >= 0; --i)
                {
                    var currentFunction = currentLambdas[i];
                    var currentLambda = currentFunction.function;
                    var whereClause = currentLambdas[i].whereClause;
                    // A reduction with a where clause is never bound directly, because its guard
                    // must run per call.
                    var invokeLambda = whereClause == null;
                    if (currentLambda.TypeInfo != null)
                    {
                        // Each declared input type of the reduction is compared with the requested
                        // type at the same position. Any result at or beyond DoesnotComply falls
                        // back to late binding.
                        for (int j = 0; j < currentLambda.TypeInfo.inArgTypes.Length && invokeLambda; j++)
                            if (typeInfo.inArgTypes[j].CompareToSpecification(currentLambda.TypeInfo.inArgTypes[j]) >= TypeComparisonResult.DoesnotComply)
                                invokeLambda = false;
                    }
                    if (invokeLambda)
                    {
                        return CreateAdapter(currentFunction, function, stack);
                    }
                }
            }
            // The fallback resolves by the actual argument count at each call. It adds a reference
            // to every argument first, because FunctionCall releases them after a successful
            // invocation.
            return (QValue[] args) =>
            {
                foreach (var arg in args)
                    Addref(arg);
                // Throws when no candidate accepted the call, naming the requested signature.
                if (!FunctionCall(new QFunctionKey(functionName, args.Length), stack, args))
                    throw new InvalidOperationException(String.Format("The function with signature '{0}' has not been defined or is unknown in the current context!", functionSignature));
            };
        }

        /// <summary>
        /// Wraps a reduction as a QLambdaDelegate that pushes its result onto the given stack.
        /// Built-ins get typed adapters, and other lambdas are cast directly.
        /// </summary>
        private static QLambdaDelegate CreateAdapter(Reduction red, QFunctionKey function, IEvaluationStack stack)
        {
            QLambdaDelegate res;
            var currentLambda = red.function;
            FunctionFlags flags = red.function.functionDescriptor.flags;
            switch (flags)
            {
                case FunctionFlags.BuiltinFunction:
                    // Chooses by the key's arity, not by the length of the array at call time. A
                    // key with more than three arguments throws NotSupportedException.
                    switch (function.args)
                    {
                        case 0:
                            var f0 = (function_0args)(Delegate)currentLambda;
                            res = args => stack.Push(f0());
                            break;
                        case 1:
                            var f1 = (function_1arg)(Delegate)currentLambda;
                            res = args => stack.Push(f1(args[0]));
                            break;
                        case 2:
                            var f2 = (function_2args)(Delegate)currentLambda;
                            res = args => stack.Push(f2(args[0], args[1]));
                            break;
                        case 3:
                            var f3 = (function_3args)(Delegate)currentLambda;
                            res = args => stack.Push(f3(args[0], args[1], args[2]));
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                    break;
                case FunctionFlags.VariadicArguments | FunctionFlags.BuiltinFunction:
                    var fv = (function_varargs)(Delegate)currentLambda;
                    res = args => stack.Push(fv(args));
                    break;
                default:
                    // A non-built-in lambda is returned as is, so it handles its own stack
                    // effects.
                    res = (QLambdaDelegate)currentLambda;
                    break;
            }
            return res;
        }

        /// <summary>
        /// Tries the exact key, then the VAR_ARGS key. Returns an empty array when neither has
        /// entries.
        /// </summary>
        public QLambdaExpression[] LookupFunction(QFunctionKey function)
        {
            List<Reduction> red;
            if (!functionTable.TryGetValue(function, out red) || red.Count == 0)
            {
                if (!functionTable.TryGetValue(new QFunctionKey(function.name, VAR_ARGS), out red) || red.Count < 1)
                    return new QLambdaExpression[] { };
            }
            return CoreUtils.Map(red, (red1 => red1.function));
        }

        /// <summary>
        /// Checks only the exact key. Variadic overloads are not considered.
        /// </summary>
        public bool AnyOverloadHasWhereClause(QFunctionKey function)
        {
            List<Reduction> reductions;
            return functionTable.TryGetValue(function, out reductions) && reductions.Any(red => red.whereClause != null);
        }

        /// <summary>
        /// Visits every function reduction grouped by key and stops as soon as the callback returns
        /// false. Missing type info is filled with Unspecified inputs, one per key arity (none for
        /// VAR_ARGS, since the count is clamped at zero), and a single Unspecified output.
        /// </summary>
        public void EnumFunctions(EnumFunctionsDelegate callback, object userData)
        {
            foreach (var funcKey in functionTable)
            {
                foreach (var reduction in functionTable[funcKey])
                {
                    var typeInfo = reduction.FunctionDescriptor.typeInfo as FunctionTypeInfo;
                    var fLambda = new QValue(reduction.function);
                    var inArgTypes = typeInfo?.inArgTypes;
                    if (inArgTypes == null)
                        inArgTypes = Enumerable.Repeat(QTypeInfo.Unspecified, System.Math.Max(0, funcKey.args)).ToArray();
                    var outArgTypes = typeInfo?.outArgTypes;
                    if (outArgTypes == null)
                        outArgTypes = new QTypeInfo[] { QTypeInfo.Unspecified };
                    if (!callback(funcKey.name, inArgTypes, outArgTypes, reduction.FunctionDescriptor.flags, fLambda, 0, userData))
                        return;
                }
            }
        }

        /// <summary>
        /// Returns false when the operator has never had a reduction. Arguments are released only
        /// when an overload runs.
        /// </summary>
        public bool ApplyOperator(OperatorTypes op, params QValue[] args)
        {
            List<Reduction> overloads = operatorTable[(int)op];
            if (overloads == null) return false;
            return MatchOverloadAndCall(overloads, args, true);
        }

        /// <summary>
        /// Requires the argument count to equal the declared input count, then checks types and the
        /// where clause, trying the last overload first. When releaseArgs is true, every argument
        /// is released after the invoked call, even if it throws. Returns false, without releasing
        /// anything, when no overload matches.
        /// </summary>
        private static bool MatchOverloadAndCall(List<Reduction> overloads, QValue[] args, bool releaseArgs = false)
        {
            for (int i = overloads.Count - 1; i >= 0; --i)
            {
                var currentLambda = overloads[i].function;
                var whereClause = overloads[i].whereClause;
                bool matches = true;
                if (currentLambda.TypeInfo.inArgTypes.Length != args.Length)
                    continue;
                for (int j = 0; j < currentLambda.TypeInfo.inArgTypes.Length && matches; j++)
                {
                    if (!args[j].CompliesWithTypeSpec(currentLambda.TypeInfo.inArgTypes[j]))
                        matches = false;
                }
                if (matches && whereClause != null)
                {
                    whereClause.Invoke(args);
                    matches &= CoreLibrary.ComputationEngine.EvaluationStack.PopValue().ToBoolean();
                }
                if (matches)
                {
                    try
                    {
                        currentLambda.Invoke(args);
                    }
                    finally
                    { 
                        if (releaseArgs)
                            foreach (var arg in args)
                                Release(arg);
                    }
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Tries an indexer registered for exactly the supplied index positions first. Otherwise it
        /// falls back to a general accessor that receives all indices packed into one matrix.
        /// </summary>
        public bool ArrayGetSliceAt(QValue x, QValue[] indices, BoundaryAccessMode boundsMode)
        {
            var largs = new List<QValue>();
            int flags = 0, i = 0;
            largs.Add(x);
            // sets the flag for arguments actually passed to the function
            for (; i < indices.Length; i++)
            {
                // Empty entries mark omitted positions. For example, indices (i, Empty, k) give
                // flags 0b101 = 5 and largs [x, i, k], so the key is (2, 5).
                if (indices[i] != QValue.Empty)
                {
                    flags |= (1 << i);
                    largs.Add(indices[i]);
                }
            }
            var key = new QArrayIndexerKey(largs.Count - 1, flags);
            List<Reduction> overloads;
            // Needs at least one real index. This attempt does not release its arguments.
            if (largs.Count > 1 && arrayGetIndexerTable.TryGetValue(key, out overloads) && overloads.Count > 0 && MatchOverloadAndCall(overloads, largs.ToArray()))
            {
                return true;
            }
            // try generalized accessor.
            key = new QArrayIndexerKey(1, 1); // mem.elem[:]
            if (arrayGetIndexerTable.TryGetValue(key, out overloads) && overloads.Count > 0)
            {
                largs.Clear();
                largs.Add(x);
                var comp = CoreLibrary.ComputationEngine;
                var stack = comp.EvaluationStack;
                var matType = comp.MatrixFactory.MatrixType;
                // Allocates a 1-by-n matrix on the CPU target, with one element for each index
                // position.
                Matrix m = CoreLibrary.Factory.New(AllocationFlags.ForceCPUTarget, GenericTypes.NewArray(matType, indices.Length), new ElemMaxDims(1), new[] { 1, indices.Length });
                // x gets an extra reference because the call below passes releaseArgs true, which
                // releases every element of largs, x included.
                x.Retain();
                largs.Add(m);
                for (i = 0; i < indices.Length; i++)
                {
                    if (indices[i].Equals(QValue.SliceIndexAll)) // replace any defined index (':') with a concrete range value (0..{dim_max-1})
                    {
                        // Pushes 0, the size of dimension i, and -1. OP_ADD combines the top two
                        // values into size-1, and OP_DOTDOT then builds 0..size-1. For a dimension
                        // of size 4, that gives 0..3.
                        stack.Push(0.0);
                        stack.Push(CoreLibrary.size(x, i));
                        stack.Push(-1.0);
                        stack.Process(OperatorTypes.OP_ADD);
                        stack.Process(OperatorTypes.OP_DOTDOT);
                        var range = stack.Pop();
                        m.SetAt(i, range);
                        // The range is disposed once SetAt has stored it.
                        range.Dispose();
                    }
                    else
                    {
                        m.SetAt(i, indices[i]);
                    }
                }
                if (MatchOverloadAndCall(overloads, largs.ToArray(), true))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same two-stage lookup as ArraySetSliceAt's getter counterpart, with the assigned value
        /// appended last. The key's argument count excludes both x and val.
        /// </summary>
        public bool ArraySetSliceAt(QValue x, QValue[] indices, QValue val, BoundaryAccessMode boundsMode)
        {
            var largs = new List<QValue>();
            int flags = 0, i = 0;
            largs.Add(x);
            // sets the flag for arguments actually passed to the function
            for (; i < indices.Length; i++)
            {
                if (indices[i] != QValue.Empty)
                {
                    flags |= (1 << i);
                    largs.Add(indices[i]);
                }
            }
            largs.Add(val);
            var key = new QArrayIndexerKey(largs.Count - 2, flags);
            List<Reduction> overloads;
            // Needs at least one real index besides x and val.
            if (largs.Count > 2 && arraySetIndexerTable.TryGetValue(key, out overloads) && overloads.Count > 0)
            {
                if (MatchOverloadAndCall(overloads, largs.ToArray()))
                    return true;
            }
            // try generalized accessor.
            key = new QArrayIndexerKey(1, 1); // mem.elem[:] = val
            if (arraySetIndexerTable.TryGetValue(key, out overloads) && overloads.Count > 0)
            {
                largs.Clear();
                var comp = CoreLibrary.ComputationEngine;
                var stack = comp.EvaluationStack;
                var matType = comp.MatrixFactory.MatrixType;
                largs.Add(x);
                Matrix m = CoreLibrary.Factory.New(AllocationFlags.ForceCPUTarget, GenericTypes.NewArray(matType, indices.Length), new ElemMaxDims(1), new[] { 1, indices.Length });
                // Both x and val get an extra reference because the general call below releases
                // every element of largs.
                x.Retain();
                val.Retain();
                largs.Add(m);
                for (i = 0; i < indices.Length; i++)
                {
                    if (indices[i].Equals(QValue.SliceIndexAll)) // replace any defined index (':') with a concrete range value (0..{dim_max-1})
                    {
                        stack.Push(0.0);
                        stack.Push(CoreLibrary.size(x, i));
                        stack.Push(-1.0);
                        stack.Process(OperatorTypes.OP_ADD);
                        stack.Process(OperatorTypes.OP_DOTDOT);
                        var range = stack.Pop();
                        m.SetAt(i, range);
                        range.Dispose();
                    }
                    else
                    {
                        m.SetAt(i, indices[i]);
                    }
                }
                largs.Add(val);
                if (MatchOverloadAndCall(overloads, largs.ToArray(), true))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Releases every reduction in every list, then empties the bins.
        /// </summary>
        private static void ClearTable<T, R>(ReductionTable<T, List<R>> table)
            where T : struct
            where R : IRefCountable
        {
            foreach (var key in table)
            {
                foreach (var item in table[key])
                    item.Release();
            }
            table.Clear();
        }

        /// <summary>
        /// Releases the reductions in each operator slot and resets the slot to null, so the next
        /// Add recreates it.
        /// </summary>
        private static void ClearTable<R>(List<R>[] table) where R : IRefCountable
        {
            for (int i = 0; i < table.Length; i++)
            {
                if (table[i] != null)
                {
                    foreach (var item in table[i])
                        item.Release();
                    table[i] = null;
                }
            }
        }

        /// <summary>
        /// Removes and releases every non-built-in reduction, and deletes keys whose list becomes
        /// empty. The keys are copied first because table.Remove changes the bin lists that the
        /// enumerator walks.
        /// </summary>
        private static void FilterTable<T>(ReductionTable<T, List<Reduction>> table)
            where T : struct
        {
            var keys = table.ToArray();
            foreach (var key in keys)
            {
                var lambdaList = table[key];
                for (int i = 0; i < lambdaList.Count; i++)
                {
                    var lambda = lambdaList[i];
                    if ((lambda.FunctionDescriptor.flags & FunctionFlags.BuiltinFunction) == 0)
                    {
                        // The index steps back so the entry that shifts into position i is not
                        // skipped.
                        lambdaList.RemoveAt(i--);
                        lambda.Release();
                    }
                }
                if (lambdaList.Count == 0)
                    table.Remove(key);
            }
        }

        /// <summary>
        /// The operator overload clears whole slots, so built-in operator reductions are released
        /// too.
        /// </summary>
        void FilterTable(List<Reduction>[] table)
        {
            ClearTable(table);
        }


        /// <summary>
        /// Only values that implement IRefCountable are affected. Anything else is ignored.
        /// </summary>
        static void Addref(QValue x)
        {
            IRefCountable obj = x.value as IRefCountable;
            if (obj != null) obj.Addref();
        }

        static void Release(QValue x)
        {
            IRefCountable obj = x.value as IRefCountable;
            if (obj != null) obj.Release();
        }

        /// <summary>
        /// Builds placeholder variable children. For example, 2 gives [A0, A1], and 0 gives an
        /// empty array.
        /// </summary>
        static ExpressionTreeNode[] MakeParameterList(int num_args)
        {
            return Enumerable.Range(0, num_args).Select(i => new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, "A" + i))).ToArray();
        }

        /// <summary>
        /// Leaves built-in function, member and indexer reductions in place, and drops everything
        /// else together with all operator reductions.
        /// </summary>
        public void Reset()
        {
            FilterTable(functionTable);
            FilterTable(operatorTable);
            FilterTable(memberFunctionTable);
            FilterTable(arrayGetIndexerTable);
            FilterTable(arraySetIndexerTable);
        }

        /// <summary>
        /// Releases every reduction in every table, built-in or not.
        /// </summary>
        public void Dispose()
        {
            ClearTable(functionTable);
            ClearTable(operatorTable);
            ClearTable(memberFunctionTable);
            ClearTable(arrayGetIndexerTable);
            ClearTable(arraySetIndexerTable);
        }

        /// <summary>
        /// The hash is mask XOR args. For example, the general accessor key (1,1) hashes to 0, and
        /// (2,5) hashes to 7.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{mask}´{args}")]
        public struct QArrayIndexerKey
        {
            public int args, mask;
            public QArrayIndexerKey(int args, int mask)
            {
                this.args = args; this.mask = mask;
            }
            public override int GetHashCode()
            {
                return mask ^ args;
            }
            public override bool Equals(object obj)
            {
                var k = (QArrayIndexerKey)obj;
                return k.mask == mask && k.args == args;
            }
        }

        /// <summary>
        /// One registered rule: the pattern it was added with, the lambda to run, and an optional
        /// guard lambda. Reference counting is forwarded to both lambdas.
        /// </summary>
        sealed class Reduction : IRefCountable
        {
            public readonly ExpressionTreeNode searchExpr;
            public readonly QLambdaExpression function;
            public readonly QLambdaExpression whereClause;
            public Reduction(ExpressionTreeNode searchExpr, QLambdaExpression function, QLambdaExpression whereClause)
            {
                this.searchExpr = searchExpr;
                this.function = function;
                this.whereClause = whereClause;
            }

            public FunctionDescriptor FunctionDescriptor { get { return function.functionDescriptor; } }

            /// <summary>
            /// Read from the pattern node's flags, so protection is fixed when the node is built in
            /// AddFunction.
            /// </summary>
            public bool IsProtected
            {
                get { return searchExpr.flags.HasFlag(ExpressionTreeNode.Flags.IsProtected); }
            }

            public void Release()
            {
                function.Release();
                whereClause?.Release();
            }

            public void Addref()
            {
                function.Addref();
                whereClause?.Addref();
            }
        }

        /// <summary>
        /// Implements a custom hashtable supporting fast lookup and enumeration.
        /// </summary>
        sealed class ReductionTable<K, V> : IEnumerable<K>
            where K : struct
            where V : class
        {
            /// <summary>
            /// Each entry stores its hash, so lookups compare the integer before calling Equals on
            /// the key.
            /// </summary>
            struct Entry
            {
                public K name;
                public int hash;
                public V value;
                public Entry(K name, int hash, V value)
                {
                    this.name = name; this.hash = hash; this.value = value;
                }
            }
            /// <summary>
            /// 128 bins. A hash picks bin hash &amp; 127, which also maps negative hashes into
            /// range. For example, hash 300 goes to bin 44.
            /// </summary>
            const int BIN_MASK = 128 - 1;
            List<Entry>[] items;
            /// <summary>
            /// Counts entries added and removed.
            /// </summary>
            int count;

            public ReductionTable()
            {
                this.items = new List<Entry>[BIN_MASK + 1];
            }

            public static int CalcHash(K name)
            {
                return name.GetHashCode();
            }

            /// <summary>
            /// The caller supplies the hash, so it must equal the hash stored with the entry. The
            /// key's own GetHashCode is not consulted here.
            /// </summary>
            public bool TryGetValueByHash(int hash, K name, out V value)
            {
                var bin = items[hash & BIN_MASK];
                if (bin == null)
                {
                    value = null;
                    return false;
                }
                for (int i = 0; i < bin.Count; ++i)
                {
                    var item = bin[i];
                    if (item.hash == hash && item.name.Equals(name))
                    {
                        value = item.value;
                        return true;
                    }
                }
                value = default(V);
                return false;
            }

            public bool TryGetValue(K name, out V value)
            {
                int hash = CalcHash(name);
                return TryGetValueByHash(hash, name, out value);
            }

            public V GetValue(K name)
            {
                V v;
                int hash = CalcHash(name);
                if (!TryGetValueByHash(hash, name, out v))
                    throw new KeyNotFoundException();
                return v;
            }

            /// <summary>
            /// Replaces the entry whose hash and key both match. Otherwise it appends a new entry
            /// and increments count.
            /// </summary>
            public void SetValueByHash(int hash, K name, V value)
            {
                var bin = items[hash & BIN_MASK];
                var newEntry = new Entry(name, hash, value);
                if (bin == null)
                    bin = items[hash & BIN_MASK] = new List<Entry>();
                else
                {
                    for (int i = 0; i < bin.Count; ++i)
                    {
                        if (bin[i].hash == hash)
                        {
                            var item = bin[i];
                            if (item.name.Equals(name))
                            {
                                bin[i] = newEntry;
                                return; // just override the ref
                            }
                        }
                    }
                }
                bin.Add(newEntry);
                count++;
            }

            public void SetValue(K name, V value)
            {
                int hash = CalcHash(name);
                SetValueByHash(hash, name, value);
            }

            /// <summary>
            /// Removes the first entry matching both hash and key. Does nothing if there is none.
            /// </summary>
            public void Remove(K name)
            {
                int hash = CalcHash(name);
                var bin = items[hash & BIN_MASK];
                if (bin == null) return;
                for (int i = 0; i < bin.Count; ++i)
                {
                    if (bin[i].hash == hash)
                    {
                        var item = bin[i];
                        if (item.name.Equals(name))
                        {
                            bin.RemoveAt(i);
                            count--;
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Drops all bins at once.
            /// </summary>
            public void Clear()
            {
                for (int i = 0; i < items.Length; i++)
                {
                    items[i] = null;
                }
            }

            /// <summary>
            /// Yields keys bin by bin, so the order follows hash buckets rather than insertion
            /// order.
            /// </summary>
            public IEnumerator<K> GetEnumerator()
            {
                for (int i = 0; i < items.Length; ++i)
                {
                    if (items[i] != null)
                        foreach (var item in items[i])
                            yield return item.name;
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// The getter throws KeyNotFoundException for a missing key. The setter inserts or
            /// replaces.
            /// </summary>
            public V this[K name] { get { return GetValue(name); } set { SetValue(name, value); } }
        }
    }
}
