namespace Quasar.Compiler
{
    using System;
    using System.Reflection;
    using System.Text;
    using System.Collections.Generic;
    using System.Linq;

    using Quasar;
    using Quasar.Compiler;
    using Quasar.TypeSystem;
    using Quasar.Compiler.Expressions;
    using Quasar.Compiler.Logic;
    using Quasar.Compiler.CodeFactory;
    using Quasar.Computations;
    using Quasar.Computations.Runtime;

    /// <summary>
    /// Quasar compiler - can generate machine code or bytecode.
    /// </summary>
    public sealed partial class Compiler : IDisposable, IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        #region Pragma Information

        /// <summary>
        /// Handles an assertion bound to pattern variable x, with an optional message in y, and
        /// returns true on every path. Unless the function is in CheckError mode or has no basic
        /// block, the assertion is recorded as true in the block's truth value system. Then either
        /// the node is replaced by the constant 1, or it is rewritten with a note message, or it is
        /// only marked so the optimizer leaves it alone.
        /// </summary>
        bool AssertionHandler(MatchResult matchResult)
        {
            ExpressionTreeNode node = matchResult.node;
            ExpressionTreeNode assertion = matchResult.assignments["x"];
            ExpressionTreeNode message;
            // TryGetValue leaves message null when the pattern had no y binding, and that null is
            // what selects the note-message rewrite below.
            matchResult.assignments.TryGetValue("y", out message);

            BasicBlock currentBlock = CurrentInstruction.BasicBlock;

            // In CheckError mode, or for an instruction outside any basic block, no proposition is
            // recorded. The node is only protected from optimization.
            if (LocalContext.fd.flags.HasFlag(FunctionFlags.CheckError) || currentBlock == null)
            {
                node.flags |= ExpressionTreeNode.Flags.BlockOptimization;
                return true;
            }

            StringBuilder sb = new StringBuilder();
            // AssertTrue registers the assertion as holding in this block, with sb passed along as
            // a text buffer. The returned proposition's vars set is the list of variables the
            // assertion refers to.
            TruthValueSystem.Proposition proposition = currentBlock.TVS.AssertTrue(currentBlock, assertion, sb);

            HashSet<ExpressionTreeNode> referencedVars = proposition.vars;

            // If any referenced variable has a volatile type, the assertion expression is replaced
            // by the constant 1. The proposition added above stays recorded in the block's truth
            // value system.
            if (referencedVars.Any(v => (v.TypeInfo.flags & QTypeInfo.Flags.Volatile) > 0))
            {
                PragmaExpand(matchResult, "1");
            }
            else
            {
                // Host functions with no user message get the assertion rewritten to a
                // two-argument assert carrying a fixed note text. The replacement reuses the
                // pattern variable name x.
                if (LocalContext.fd.functionType == FunctionTypes.HostFunction && message == null)
                {
                    PragmaExpand(matchResult, "assert(x, \"Note: passed compiler check.\")");
                    node.flags |= ExpressionTreeNode.Flags.BlockOptimization;
                }
                else
                {
                    node.flags |= ExpressionTreeNode.Flags.BlockOptimization;
                }
            }

            return true;
        }

        /// <summary>
        /// Reverses AssertionHandler by removing the assertion from the current block's truth value
        /// system and replacing the node with the constant 1. Unlike AssertionHandler, it does not
        /// check for a null block, so the current instruction must belong to a basic block.
        /// </summary>
        bool AssertionUndoHandler(MatchResult matchResult)
        {
            ExpressionTreeNode assertion = matchResult.assignments["x"];

            CurrentInstruction.BasicBlock.TVS.UnassertTrue(assertion);

            return PragmaExpand(matchResult, "1");
        }

        /// <summary>
        /// Checks where shared memory may be used, sets UseSharedMemory on the function descriptor
        /// and folds each dimension expression in place. It returns false on every path.
        /// SharedMemHandler passes that value on, GenericSharedMemHandler ignores it and
        /// GenericSharedMemHandler2 returns false itself.
        /// </summary>
        bool SharedMemHandlerHelper(Symbol targetSymbol, ExpressionTreeNode[] dims, int elemSize, QTypeInfo typeInfo)
        {
            BasicBlock currentBlock = CurrentInstruction.BasicBlock;

            LineNumberRange curLineNumber = LocalContext.compiler.linenumber;
            // This is an equality test against the combined Device|Host value, so it matches only
            // a function whose type is exactly that combination, not either flag alone.
            if (LocalContext.fd.functionType == (FunctionTypes.DeviceFunction | FunctionTypes.HostFunction))
                LocalContext.RaiseError("Shared memory can only be used within kernel functions. Consider using shared() inside a kernel function and passing it to the device function");

            // A plain host function is allowed only when the current instruction is a type keyword
            // statement. Otherwise an error is raised.
            if (LocalContext.fd.functionType == FunctionTypes.HostFunction && 
                !LocalContext.currentInstruction.IsKeyword(KeywordTypes.KW_TYPE))
            {
                LocalContext.RaiseError("Shared memory can only be used within kernel functions.");
            }

            LocalContext.fd.flags |= FunctionFlags.UseSharedMemory;
           
            #region Check that vector size expressions can be evaluated at compile-time

            // Each dimension node is rewritten in place: constant vector indices are optimized
            // first, then constants are precalculated. The sizes therefore appear as simplified
            // expressions to anything that reads the dims afterwards.
            dims.ForEach(dim =>
            {
                CodeBlock.OptimizeConstantVectorIndices(dim, new CompilerContextProvider(this));
                CodeBlock.PrecalculateConstants(dim);
            });

            #endregion Check that vector size expressions can be evaluated at compile-time

            return false;
        }

        /// <summary>
        /// Handles shared and cshared allocations. The node is marked so the optimizer leaves it
        /// alone, and the element size is derived from the float size. For example, if GetFloatSize
        /// returns 4, a name starting with cshared gives 2 * 4 = 8 and any other name gives 4.
        /// </summary>
        bool SharedMemHandler(MatchResult matchResult)
        {
            ExpressionTreeNode node = matchResult.node;
            node.flags |= ExpressionTreeNode.Flags.BlockOptimization;

            ExpressionTreeNode[] dims = matchResult.assignments["dims"].children;          
            Symbol targetSymbol = node.symbol;

            // Only the prefix is tested, so every function name beginning with cshared counts as
            // complex.
            bool isComplexSharedMemory = node.GetFunctionName().StartsWith("cshared");
            int elemSize = (isComplexSharedMemory ? 2 : 1) * GetFloatSize();

            return SharedMemHandlerHelper(targetSymbol, dims, elemSize, matchResult.node.TypeInfo);
        }

        /// <summary>
        /// Uses the constant value already attached to T's type info when there is one. Otherwise
        /// it parses T's symbol value as a type name through TypeResolver and TypeCache. The
        /// constant must be castable to QTypeInfo.
        /// </summary>
        QTypeInfo GetTypeFromTypeName(ExpressionTreeNode T)
        {
            return (QTypeInfo)(T.TypeInfo.constantValue ??
                (QValue)QTypeInfo.Parse((string)T.symbol.value, TypeResolver, TypeCache, true));
        }

        /// <summary>
        /// Rewrites a generic shared-memory call into its `_T` form with T as the first argument,
        /// then validates the dimensions through SharedMemHandlerHelper when T resolves to a
        /// concrete type. It returns true whether or not that validation runs.
        /// </summary>
        bool GenericSharedMemHandler(MatchResult matchResult)
        {
            ExpressionTreeNode T = matchResult.assignments["T"];
            IEnumerable<ExpressionTreeNode> dims = matchResult.assignments["dims"].children;

            LocalContext.fd.flags |= FunctionFlags.UseSharedMemory;

            VariableInfo @var;
            // A variable whose type is still unknown (typeSpec 0) takes the located variable's
            // type info, so GetTypeFromTypeName below sees the resolved type.
            if (T.symbol.type == SymbolTypes.Variable && (int)T.TypeInfo.typeSpec == 0 &&
                LocateVariable(T.GetVariableName(), out @var))
            {
                T.TypeInfo = @var.TypeInfo;
            }

            // The new name is the symbol under children[0].children[0] with `_T` appended, so a
            // name n becomes n_T. The arity is the child count read here, before the children are
            // replaced at the next step.
            matchResult.node.symbol.Set(new Symbol(SymbolTypes.Function, 
                $"{matchResult.node.children[0].children[0].symbol.value}_T", 
                matchResult.node.children.Length));
            // The new children are T followed by the dims, so two dims give a three-element array
            // [T, d1, d2].
            matchResult.node.children = dims.Prepend(T).ToArray();

            // dims enumerates the children of the assignments node, not node.children, so the
            // reassignment above does not change what r contains.
            ExpressionTreeNode[] r = dims.ToArray();
            
            if (T.symbol.type == SymbolTypes.Variable || T.symbol.type == SymbolTypes.TypeName)
            {
                QTypeInfo typeInfo = GetTypeFromTypeName(T);

                // A type that is still unknown or still a TypeParameter has no marshalled size
                // yet, so validation is skipped. The element size comes from GetMarshalledSize
                // under the settings' type environment.
                if ((int)typeInfo.typeSpec != 0 && !(typeInfo is TypeParameter))
                {
                    int elemSize = typeInfo.GetMarshalledSize(settings.typeEnvironment);
                    SharedMemHandlerHelper(matchResult.node.symbol, r, elemSize, matchResult.node.TypeInfo);
                }
            }

            return true;
        }

        /// <summary>
        /// Same type resolution and validation as GenericSharedMemHandler, but the call is neither
        /// renamed nor reordered. The node is also marked so the optimizer leaves it alone, and the
        /// handler returns false.
        /// </summary>
        bool GenericSharedMemHandler2(MatchResult matchResult)
        {
            LocalContext.fd.flags |= FunctionFlags.UseSharedMemory;
            matchResult.node.flags |= ExpressionTreeNode.Flags.BlockOptimization;

            ExpressionTreeNode[] dims = matchResult.assignments["dims"].children;
            ExpressionTreeNode T = matchResult.assignments["T"];

            if (T.symbol.type == SymbolTypes.Variable || T.symbol.type == SymbolTypes.TypeName)
            {
                QTypeInfo typeInfo = GetTypeFromTypeName(T);

                if ((int)typeInfo.typeSpec != 0 && !(typeInfo is TypeParameter))
                {
                    int elemSize = typeInfo.GetMarshalledSize(settings.typeEnvironment);
                    SharedMemHandlerHelper(matchResult.node.symbol, dims, elemSize, matchResult.node.TypeInfo);
                }
            }

            return false;
        }

        /// <summary>
        /// Performs only the `_T` renaming and the T-first reordering used by
        /// GenericSharedMemHandler. There is no validation, no flag change, and it returns true.
        /// </summary>
        bool GenericUninitHandler(MatchResult matchResult)
        {
            ExpressionTreeNode T = matchResult.assignments["T"];
            ExpressionTreeNode[] dims = matchResult.assignments["dims"].children;

            matchResult.node.symbol.Set(new Symbol(SymbolTypes.Function, 
                $"{matchResult.node.children[0].children[0].symbol.value}_T", 
                matchResult.node.children.Length));
            matchResult.node.children = dims.Prepend(T).ToArray();

            return true;
        }

        /// <summary>
        /// Checks size(a, b) when a has a known matrix type that is not a cell type and b is a
        /// scalar literal. The node is marked so the optimizer leaves it alone, and the handler
        /// returns false in all cases.
        /// </summary>
        bool SizeHandler(MatchResult matchResult)
        {
            ExpressionTreeNode node = matchResult.assignments["a"];
            ExpressionTreeNode dimNode = matchResult.assignments["b"];

            QTypeInfo matrixInfo = node.TypeInfo;
            if ((int)matrixInfo.typeSpec != 0 && matrixInfo.IsMatrixTypeButNoCell() &&
                dimNode.symbol.type == SymbolTypes.Scalar)
            {
                // Dimension b selects bit 1 << b of sizeFlags, so b = 2 tests mask 4. A vector
                // type always warns. A non-vector warns only when that bit is clear, and the
                // message then says the call always returns 1.
                if (((int)matrixInfo.sizeFlags & (1 << Convert.ToInt32(dimNode.symbol.value))) == 0 || matrixInfo.IsVector())
                {
                    if (matrixInfo.IsVector())
                    {
                        ShowWarning(linenumber, matchResult.node.symbol, false, WarningTypes.Generic, "Warning: `{0}` may return `1` in case the vector has another non-singleton dimension. Check if the size() function is called as intended.", matchResult.node);
                    }
                    else
                    {
                        ShowWarning(linenumber, matchResult.node.symbol, false, WarningTypes.Generic, "Warning: `{0}` will always return `1`. Check if the size() function is called as intended.", matchResult.node);
                    }
                }
            }

            matchResult.node.flags |= ExpressionTreeNode.Flags.BlockOptimization;
            return false;
        }

        #endregion Pragma Information

        #region IValidityChecker Members

        /// <summary>
        /// Gives a three-valued verdict for an assertion. Valid and Unsatisfiable are returned only
        /// when constants, types or the function kind decide it; every other case ends as
        /// Satisfiable. With no evaluation stack, nothing is decided.
        /// </summary>
        Validity IValidityChecker.CheckValidity(BasicBlock bb, ExpressionTreeNode assertion)
        {
            if (stack == null) return Validity.Satisfiable;

            // Handles a comparison between a variable and a scalar literal. It is decided only
            // when the variable holds a constant scalar, the block has exactly one predecessor,
            // and the variable's last writing block is a predecessor of bb.
            if (assertion.symbol.IsComparisonOperator() && assertion.children[0].symbol.type == SymbolTypes.Variable &&
                assertion.children[1].symbol.type == SymbolTypes.Scalar)
            {
                string varname = (string)assertion.children[0].symbol.value;
                double comparisonValue = Convert.ToDouble(assertion.children[1].symbol.value);

                VariableInfo @var; QTypeInfo typeinfo;
                if (LocateVariable(varname, out @var) && (typeinfo = @var.TypeInfo).constantValue != null &&
                    ((QValue)typeinfo.constantValue).type == QValue.Types.QVT_SCALAR &&
                    bb.Predecessors.Count == 1 && BasicBlock.IsPredecessor(@var.basicBlockLastWritten, bb))
                {
                    double value = ((QValue)typeinfo.constantValue).ToDouble();

                    if (((QValue)typeinfo.constantValue).type != QValue.Types.QVT_SCALAR)
                        return Validity.Unsatisfiable;

                    // OP_ASSIGN is treated as equality here. Only it, OP_GREATER and
                    // OP_GREATEROREQ can yield Valid, and any other comparison operator gives
                    // Unsatisfiable. For example, a constant 3 makes x >= 2 Valid and x > 5
                    // Unsatisfiable.
                    if ((assertion.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && value == comparisonValue) ||
                        (assertion.symbol.IsOperator(OperatorTypes.OP_GREATER) && value > comparisonValue) ||
                        (assertion.symbol.IsOperator(OperatorTypes.OP_GREATEROREQ) && value >= comparisonValue))
                        return Validity.Valid;
                    else
                        return Validity.Unsatisfiable;
                }
                else
                    return Validity.Satisfiable;
            }
            else if (assertion.symbol.type == SymbolTypes.Variable)
            {
                // A non-constant result skips the inner test and ends at the final Satisfiable
                // return.
                string fname = (string)assertion.symbol.value;
                // A bare name is evaluated as a variable reference; a constant result decides
                // validity by its truth value.
                QValue res = stack.Evaluate(new QValue(QValue.Types.QVT_VARIABLE_REF, fname), true, true);

                QTypeInfo info = TypeInfoFromValue(res);
                if (info.constantValue != null)
                {
                    if (info.constantValue.Value.ToBoolean())
                        return Validity.Valid;
                    else
                        return Validity.Unsatisfiable;
                }
            }
            else if (assertion.IsFunction("type", 2))
            {
                 // type(var, T) is decided by CheckTypeValidity only when the second argument is a
                 // type name.
                 var var = assertion.children[0];
                 var type = assertion.children[1];
                  if (type.symbol.type == SymbolTypes.TypeName)
                  {                       
                      QTypeInfo typeinfo = GetTypeFromTypeName(type);

                      return CheckTypeValidity(bb, var, typeinfo);
                  }
            }
            else if (assertion.IsFunction("$ftype", 1))
            {
                // `__kernel__` and `__device__` map to a mask of all three function kinds, and any
                // other string maps to HostFunction. The result is Valid when the current function
                // type shares a bit with that mask.
                if (assertion.children[0].symbol.type == SymbolTypes.String)
                {
                    string funcType = (string)assertion.children[0].symbol.value;
                    FunctionTypes ftype = (funcType == "__kernel__" || funcType == "__device__" ? FunctionTypes.KernelFunction | FunctionTypes.DeviceFunction | FunctionTypes.HostFunction : FunctionTypes.HostFunction);

                    bool ret = (LocalContext.fd.functionType & ftype) > 0;
                    return ret ? Validity.Valid : Validity.Unsatisfiable;
                }
            }
            // Every assertion shape not decided above is reported as possibly true.
            return Validity.Satisfiable;
        }

        /// <summary>
        /// Prefers the type recorded in the local variable table over the node's own type. The
        /// checks run in order: unknown type gives Satisfiable, an equal type gives Valid, and a
        /// constrained type with type-parameter bindings gives Satisfiable. After that, a mild
        /// match of the new type against the current one gives Valid.
        /// </summary>
        Validity CheckTypeValidity(BasicBlock bb, ExpressionTreeNode var, QTypeInfo newType)
        {
            QTypeInfo currentType = var.TypeInfo;
            string varname; VariableInfo varinfo;
            if (var.IsVariableRef(out varname) && LocalContext.TryGetValue(varname, out varinfo))
            {
                currentType = varinfo.TypeInfo;
            }

            if ((int)currentType.typeSpec == 0)
                return Validity.Satisfiable;

            if (newType.Equals(currentType))
                return Validity.Valid;
            if (currentType is ConstrainedMatrixTypeInfo && ((ConstrainedMatrixTypeInfo)currentType).HasTypeParameterBindings)
                return Validity.Satisfiable;

            if (CheckTypeWithMildComparison(newType.SpecificationMatches(currentType)))
            {
                return Validity.Valid;
            }
            else
            {
                // Matching is tried in reverse as well. The comparison relies on
                // TypeComparisonResult being ordered, so any result below DoesnotComply counts as
                // Satisfiable.
                TypeComparisonResult result = currentType.SpecificationMatches(newType);

                if ((int)result < (int)TypeComparisonResult.DoesnotComply)
                    return Validity.Satisfiable;
                else
                    return Validity.Unsatisfiable;
            }
        }

        /// <summary>
        /// Learns from evidence the truth value system supplies, ignoring anything marked lying or
        /// false. Evidence of type(var, T) narrows the variable's type and binds type parameters.
        /// Evidence that a variable equals a scalar constant stores that constant and records bb as
        /// the place it was written.
        /// </summary>
        void IValidityChecker.OnEvidenceProvided(BasicBlock bb, ExpressionTreeNode assertion, bool isTrue, bool lying, bool isUserDefined)
        {
            if (lying || !isTrue)
                return;

            if (assertion.IsFunction("type", 2))
            {
                var var = assertion.children[0];
                var type = assertion.children[1];
                if (type.symbol.type == SymbolTypes.TypeName)
                {
                    QTypeInfo info = GetTypeFromTypeName(type);
                    if (var.symbol.type == SymbolTypes.Variable && (int)info.typeSpec != 0)
                    {
                        string varname = (string)var.symbol.value;
                        VariableInfo varinfo;
                        if (LocalContext.TryGetValue(varname, out varinfo))
                        {
                            QTypeInfo oldType = varinfo.TypeInfo;

                            // Narrowing happens only when the old type is unknown, when a dynamic
                            // type meets a static one, or when IsNarrowedTypeOf holds. Otherwise
                            // the evidence leaves the variable unchanged.
                            if ((int)oldType.typeSpec == 0 || (oldType.IsDynamic && info.IsStatic) || Utils_II.IsNarrowedTypeOf(info, oldType))
                            {                               
                                // narrow type of var
                                info = info.Copy();


                                // For a cell matrix whose first type parameter is a TypeParameter,
                                // that parameter is bound to the new type's element type. The
                                // Dynamic flag is dropped from the binding when the parameter
                                // itself was dynamic.
                                if (oldType.IsCellMatrixType() && info.IsMatrixType())
                                {
                                    TypeParameter tp = oldType.typeParameters[0] as TypeParameter;
                                    if (tp != null)
                                    {
                                        QTypeInfo elem = info.GetElementType().Copy();
                                        if ((tp.flags & QTypeInfo.Flags.Dynamic) > 0)
                                            elem.flags &= ~QTypeInfo.Flags.Dynamic;

                                        SetTypeParameterValue(tp.name, elem);
                                        if (isUserDefined)
                                            ShowInformation(LocalContext.currentInstruction.LineNumber, true, CompilerMessage.Types.Information, 3, "[info] `{0}` is now assumed to be `{1}`.", tp.name, elem);
                                    }
                                }
                                else if (oldType.typeSpec == QValue.Types.QVT_TYPEDOBJECT && info.typeSpec == QValue.Types.QVT_TYPEDOBJECT && 
                                    info.typeParameters.Length == oldType.typedObjectDef.GenericTypeParamCount && info.typeParameters.Length > 0)
                                {
                                    // Typed objects whose generic parameter counts match are bound
                                    // position by position, and only positions holding a
                                    // TypeParameter are bound.
                                    for (int i = 0; i < oldType.typeParameters.Length; i++)
                                    {
                                        TypeParameter tp = oldType.typeParameters[i] as TypeParameter;
                                        if (tp != null)
                                        {
                                            QTypeInfo other = info.typeParameters[i].Copy();
                                            if ((tp.flags & QTypeInfo.Flags.Dynamic) > 0)
                                                other.flags &= ~QTypeInfo.Flags.Dynamic;

                                            SetTypeParameterValue(tp.name, other);
                                            if (isUserDefined)
                                                ShowInformation(LocalContext.currentInstruction.LineNumber, true, CompilerMessage.Types.Information, 3, "[info] `{0}` is now assumed to be `{1}`.", tp.name, other);
                                        }
                                    }
                                }
                                else if (oldType is TypeParameter)
                                {
                                    // An old type that is itself a type parameter is bound
                                    // directly to the whole new type.
                                    TypeParameter tp = oldType as TypeParameter;
                                    SetTypeParameterValue(tp.name, info);
                                    if (isUserDefined)
                                        ShowInformation(LocalContext.currentInstruction.LineNumber, true, CompilerMessage.Types.Information, 3, "[info] `{0}` is now assumed to be `{1}`.", tp.name, info.GetElementType());
                                }

                                ConstrainedMatrixTypeInfo constrMatrixType = oldType as ConstrainedMatrixTypeInfo;

                                // Dimension expressions that name variables, other than ":",
                                // become const int parameters holding the inferred size. For
                                // example, if the new type infers sizes 3 and 4 along dims 0 and
                                // 1, then [M, N] binds M=3 and N=4. A one-dimensional type uses
                                // the most significant bit of sizeFlags as the dimension index.
                                if (constrMatrixType?.dimsExpr != null)
                                {
                                    string varName;
                                    for (int i = 0; i < constrMatrixType.dimsExpr.Length; i++)
                                    {
                                        if (constrMatrixType.dimsExpr[i].IsVariableRef(out varName) && varName != ":")
                                        {
                                            int dim;
                                            if (info.TryInferMatrixSizeAlongDim(info.max_dims != 1 ? i : Unsafe.GetMSB((uint)info.sizeFlags), out dim))
                                            {
                                                QTypeInfo typeInfo = QTypeInfo.Int;
                                                typeInfo.access_modifier |= AccessModifiers.@const;
                                                typeInfo.constantValue = new QValue((double)dim);
                                                SetTypeParameterValue(varName, typeInfo);
                                            }
                                        }
                                    }
                                }

                                // A named maxDims variable becomes an immutable const int holding
                                // the larger of the new max_dims and its current constant, or 0 if
                                // it has none. For example, a current 2 and a new 3 give 3.
                                // Otherwise max_dims is clamped to the old bound and dimsExpr is
                                // trimmed to match.
                                if (oldType.max_dims > 0)
                                {
                                    string tpname = null;

                                    if (constrMatrixType?.maxDimsExpr?.IsVariableRef(out tpname) == true)
                                    {
                                        VariableInfo tpInfo = LocalContext[tpname];

                                        QTypeInfo tmp = QTypeInfo.Int;
                                        tmp.access_modifier |= AccessModifiers.@const;
                                        tmp.constantValue = new QValue((double)Math.Max(info.max_dims, TypeInfoFromValue(tpInfo.type).constantValue?.ToInt() ?? 0));
                                        tpInfo.type = ValueFromTypeInfo(tmp);
                                        tpInfo.flags |= VariableInfo.Flags.IsImmutable;
                                    }
                                    else
                                    {
                                        info.max_dims = Math.Min(info.max_dims, oldType.max_dims);
                                        if (info is ConstrainedMatrixTypeInfo && (((ConstrainedMatrixTypeInfo)info).dimsExpr?.Length != info.max_dims || ((ConstrainedMatrixTypeInfo)info).dimsExpr?.Length == null))
                                        {
                                            ((ConstrainedMatrixTypeInfo)info).dimsExpr = ((ConstrainedMatrixTypeInfo)info).dimsExpr.Subarray(0, info.max_dims);
                                        }
                                    }
                                }
                                   
                                // Types with at most one dimension carry no fixed matrix size.
                                if (info.max_dims <= 1)
                                    info.fixedMatrixSize = null;

                                 // Access flags are inherited from the old type only when the new
                                 // type has none of its own.
                                 if ((info.access_modifier & Quasar.TypeSystem.AccessModifiers.access_flags) == 0 && (oldType.access_modifier & Quasar.TypeSystem.AccessModifiers.access_flags) > 0)
                                     info.access_modifier |= oldType.access_modifier & Quasar.TypeSystem.AccessModifiers.access_flags;

                                varinfo.type = new QValue(info.typeSpec, info);

                                if (isUserDefined)
                                    ShowInformation(LocalContext.currentInstruction.LineNumber, true, CompilerMessage.Types.Information, 3, "[info] `{0}` is now assumed to be of type `{1}`.", varname, info);
                            }
                        }
                    }
                }
            }
            else if (assertion.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
            {
                // Records a constant scalar assignment. Setting basicBlockLastWritten to bb is
                // what lets CheckValidity and GetImplicitAssertions later accept the constant in
                // blocks that follow bb.
                var lvalue = assertion.children[0];
                var rvalue = assertion.children[1];

                VariableInfo varinfo;
                if (lvalue.symbol.type == SymbolTypes.Variable && IsScalar(rvalue.type) &&
                    TypeInfoFromValue(rvalue.type).constantValue != null && LocalContext.TryGetValue((string)lvalue.symbol.value, out varinfo))
                {
                    QTypeInfo typeInfo = varinfo.TypeInfo.Copy();
                    typeInfo.constantValue = (TypeInfoFromValue(rvalue.type)).constantValue ?? default(QValue);
                    varinfo.TypeInfo = typeInfo;
                    varinfo.basicBlockLastWritten = bb;
                }
            }
        }

        /// <summary>
        /// Binds a named type parameter, doing nothing when the name is not in LocalContext. For
        /// entries flagged as type names, it raises an error if the new value fails a mild match or
        /// carries a different constant. It then marks the entry immutable and stores the new
        /// value.
        /// </summary>
        private void SetTypeParameterValue(string typeParamName, QTypeInfo newValue)
        {
            VariableInfo tpInfo;
            if (LocalContext.TryGetValue(typeParamName, out tpInfo))
            {
                QTypeInfo tpTypeInfo = TypeInfoFromValue(tpInfo.type);
                if ((tpInfo.flags & VariableInfo.Flags.TypeName) > 0)
                {
                    if (!CheckTypeWithMildComparison(tpTypeInfo.SpecificationMatches(newValue)))
                    {
                        LocalContext.RaiseError("Inconsistency in type parameter `{0}` value deduction (value could be either {1} or {2})!", typeParamName, tpTypeInfo, newValue);
                    }
                    if (tpTypeInfo.constantValue != null && newValue.constantValue != null &&
                        !tpTypeInfo.constantValue.Equals(newValue.constantValue))
                        LocalContext.RaiseError("Inconsistency in type parameter `{0}` value deduction (value could be either {1} or {2})!", typeParamName, tpTypeInfo.constantValue.Value, newValue.constantValue.Value);
                }
                tpInfo.flags |= VariableInfo.Flags.IsImmutable;
                tpInfo.type = ValueFromTypeInfo(newValue);
            }
        }

        /// <summary>
        /// Collects known facts about the given variables and joins them with AND. A constant
        /// written in a predecessor block yields a var = constant term, built with the same
        /// OP_ASSIGN node CheckValidity reads as equality. A known type yields a type(var, T) term.
        /// </summary>
        BooleanExpr IValidityChecker.GetImplicitAssertions(BasicBlock bb, IEnumerable<ExpressionTreeNode> vars)
        {
            List<BooleanExpr> ret = new List<BooleanExpr>();

            string varname;
            VariableInfo info;
            foreach (ExpressionTreeNode var in vars)
            {
                if (var.IsVariableRef(out varname) && LocateVariable(varname, out info))
                {
                    QTypeInfo typeInfo = info.TypeInfo;
                    if (typeInfo.constantValue != null && BasicBlock.IsPredecessor(info.basicBlockLastWritten, bb))
                    {
                        ret.Add(BooleanExpr.CreateBoolVar(
                            new ExpressionTreeNode(new Symbol(SymbolTypes.Operator, OperatorTypes.OP_ASSIGN, 2)) { 
                            children = new [] { var, GetExpressionForConstant(typeInfo.constantValue.Value, typeInfo) }}));
                    }
                    if ((int)typeInfo.typeSpec != 0)
                    {
                        ret.Add(BooleanExpr.CreateBoolVar(
                            new ExpressionTreeNode(new Symbol(SymbolTypes.Function, "type", 2)) { 
                            children = new [] { var, ExpressionTreeNodeUtils.MakeTypeNameRef(typeInfo) } }));
                    }
                }
            }

            return BooleanExpr.CreateAnd(ret);
        }

        #endregion IValidityChecker Members

        #region Pragma Handler Implementations

        /// <summary>
        /// Replaces the matched subexpression with the parsed replacement and returns Replace's
        /// result.
        /// </summary>
        private bool PragmaExpand(MatchResult matchResult, string replacement)
        {
            // if replacement is 0, we can safely kill all instructions involved
            if (replacement == "0" && matchResult.node.Equals(CurrentInstruction.Expr))
                CurrentInstruction.Erase();

            return ExpressionOptimizer.Replace(matchResult.node, matchResult.reduction.searchExpression, ExpressionTree.Parse(replacement), contexts.typeCache, coreMetaFunctions.ContextProvider);
        }

        /// <summary>
        /// Always throws, so a handler that calls it stops there.
        /// </summary>
        private void PragmaSyntaxError()
        {
            throw new GenericCompilerException("Syntax error in pragma expression!");
        }

        bool PragmaLoopParallelizer(MatchResult result)
        {
            if (result.assignments["x"].symbol.type != SymbolTypes.Variable)
                PragmaSyntaxError();

            ShowWarning(linenumber, false, WarningTypes.Deprecated, "`#pragma loop_parallelizer` is deprecated. Use `{!function_transform enable=\"loop_parallelizer\"}` or `{!function_transform disable=\"loop_parallelizer\"}` instead.");

            switch ((string)result.assignments["x"].symbol.value)
            {
                case "on":
                    autoForLoopParallelization = true;
                    break;
                case "off":
                    autoForLoopParallelization = false;
                    break;
                default:
                    PragmaSyntaxError();
                    break;
            }

            return PragmaExpand(result, "0");
        }

        #endregion Pragma Handler Implementations
    }
}
