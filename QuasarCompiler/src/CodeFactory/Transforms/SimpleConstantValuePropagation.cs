/*
 * Substitutes variables whose values stay fixed within a code block into their uses, then removes
 * or flags the assignments that set them. Transform first asks GetLocallyConstantVariables for the
 * set of locally constant variables. It narrows that set, and EnumAssignments and
 * IsSubstitutionCandidate pick assignments whose right-hand side is cheap and free of side
 * effects. Those assignments become a name-to-expression map that the block substitutes
 * everywhere. The elimination pass then drops the defining assignments or flags them, depending on
 * optimization level. Equality of variable references throughout uses a comparer that ignores
 * types, so a reference rebuilt from a name matches one found in the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.Compiler.Expressions;


namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Simple constant value propagation", "SCVP")]
    public class SimpleConstantValuePropagation : ICodeBlockTransform
    {
        /// <summary>
        /// Control flow is required because GetLocallyConstantVariables reads each instruction's
        /// ControlStructure to detect the first instruction of a for loop and code nested in
        /// branches or loops.
        /// </summary>
        public CodeBlockTransformFlags Flags => CodeBlockTransformFlags.RequiresControlFlow;

        /// <summary>
        /// The transform sets no precondition of its own; every block is accepted.
        /// </summary>
        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool anyChanges = false;

            Expressions.ExpressionTreeNode[] functionParams;
            // functionParams receives the in/out parameters so that they can be subtracted below.
            // constantVariables still contains the parameters that are never reassigned, which
            // lets right-hand sides that read them pass IsPresumablyConstant.
            var constantVariables = GetLocallyConstantVariables(cb, contextProvider, new TypelessExpressionTreeNodeEqualityComparer(), out functionParams);

            // Maps each closure variable name across all local functions to whether every local
            // function that captures it declares it const. A name captured const by one function
            // and non-const by another maps to false.
            var innerFuncClosureArgs = (from f in cb.EnumLocalFunctions().SelectMany(f => f.descriptor.closureVars.fields.Values)
                                        group f by f.name).ToDictionary(g => Expressions.ExpressionTreeNodeUtils.MakeVariableRef(g.Key),
                                                                            g => g.All(f => f.type.access_modifier.HasFlag(TypeSystem.AccessModifiers.@const)), new TypelessExpressionTreeNodeEqualityComparer());
           
            // Parameters are removed so that they can never become substitution targets, even when
            // they count as constant for reading.
            var restrictedConstantVariables = new HashSet<Expressions.ExpressionTreeNode>(constantVariables.Except(functionParams, new TypelessExpressionTreeNodeEqualityComparer()), new TypelessExpressionTreeNodeEqualityComparer());
            
            // ToDictionary throws on a repeated key, so this relies on each accepted variable name
            // being produced by one assignment only. Keys are plain names, so a declaration and a
            // reference to the same variable map to one entry.
            var substitutionCandidates = (from v in EnumAssignments(cb)
                                          where IsSubstitutionCandidate(contextProvider, v, constantVariables, restrictedConstantVariables, innerFuncClosureArgs)
                                          select v).ToDictionary(GetAssignmentVariableName, SelectRHS);
            if(substitutionCandidates.Count > 0)
            {
                // The elimination pass runs only when substitution reports a change. Candidates
                // that were found still set anyChanges even when nothing was substituted.
                if(cb.SubstituteExpressions(substitutionCandidates, false, true, false, true))
                {
                    // Returning true selects the instruction for elimination, and false keeps it.
                    // Only an assignment whose target is a candidate and whose right-hand side
                    // still equals the substituted expression is selected.
                    cb.EliminationPass(ins => {
                        var expression = ins.Expr;
                        string variableName;
                        string type;
                        if(expression != null && expression.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                            (expression.children[0].IsVariableRef(out variableName) || expression.children[0].IsVariableDecl(out variableName, out type)))
                        {
                            Expressions.ExpressionTreeNode rhs;
                            // The Equals check keeps assignments whose right-hand side differs
                            // from the recorded one. For example, a multi-target assignment split
                            // by EnumAssignments leaves an original instruction that will not
                            // match.
                            if(substitutionCandidates.TryGetValue(variableName, out rhs)
                                && expression.children[1].Equals(rhs))
                            {
                                // At optimization level 0 or 1, an unconditional defining
                                // assignment is kept and flagged Optimized instead of being
                                // removed. Conditional instructions, and every instruction at
                                // higher levels, are removed.
                                if((int)contextProvider.Compiler.Settings.OptimizationLevel <= 1 && !ins.Flags.HasFlag(DebuggingFlags.Conditional))
                                {
                                    ins.Flags |= DebuggingFlags.Optimized;
                                    return false;
                                }
                                else
                                    return true;
                            }    
                        }
                        
                        return false;
                    }, CodeBlock.EliminationPassFlags.SkipLocalFunctions);
                }
                anyChanges = true;
            }
            return anyChanges;
        }
        /// <summary>
        /// Yields each plain assignment of the block. A multi-target assignment is split into one
        /// synthetic assignment per target when its right-hand side is an array indexer with the
        /// same number of children.
        /// </summary>
        private IEnumerable<Expressions.ExpressionTreeNode> EnumAssignments(CodeBlock cb)
        {
            foreach (var node in cb.EnumAssignments().Where(n => n.symbol.IsOperator(OperatorTypes.OP_ASSIGN)))
            {
                // A referencer left side whose right side is not a matching indexer yields
                // nothing, so such assignments are never candidates.
                if(node.children[0].IsReferencer())
                {
                    // For two targets and an indexer with two children, this builds target0 =
                    // child0 and target1 = child1, each typed after its target.
                    if (node.children[1].IsArrayIndexer() && node.children[0].children.Length == node.children[1].children.Length)
                    {
                        for (int i = 0; i < node.children[0].children.Length; ++i)
                        {
                            var builder = new Expressions.PostFixExpressionBuilder();
                            builder.val(node.children[0].children[i]);
                            builder.val(node.children[1].children[i]);
                            builder.assign(node.children[0].children[i].TypeInfo);
                            yield return builder;
                        }
                    }
                }
                else
                {
                    // Non-referencer assignments pass through unchanged. Compound assignment
                    // operators were already filtered out above.
                    yield return node;
                }
            }
        }
        /// <summary>
        /// Runs a chain of checks, and the assignment qualifies only if every one passes. The
        /// target must be a restricted constant with a type matching the right-hand side apart from
        /// const, and that type must be substitutable. Its name must not begin with "@". The
        /// right-hand side must be simple by ExpressionStats and either constant or built only from
        /// constant variables.
        /// </summary>
        private bool IsSubstitutionCandidate(IContextProvider contextProvider, Expressions.ExpressionTreeNode node, HashSet<Expressions.ExpressionTreeNode> constantVariables, HashSet<Expressions.ExpressionTreeNode> restrictedConstantVariables, Dictionary<Expressions.ExpressionTreeNode, bool> innerFuncClosureArgs)
        {
            if (!node.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                return false;
            ExpressionStats stats;
            var var = node.children[0];
            var rhs = node.children[1];

            // Declarations are converted to references by name before lookup, so "x" declared in
            // the assignment matches a reference to x in the set.
            if (!SetContainsReference(restrictedConstantVariables, var))
                return false;
            if (!TypeEqualsIgnoreConst(var.TypeInfo, rhs.TypeInfo))
                return false;
            if (!AllowSubstitutionByType(var.TypeInfo))
                return false;
            if (IsLoopIndex(var))
                return false;
            
            // GetExpressionStats always returns true, so rejection here comes only from
            // IsComplexExpression.
            if (!GetExpressionStats(rhs, contextProvider, out stats)|| IsComplexExpression(ref stats))
                return false;

            // A lambda-typed variable may take a right-hand side that holds one variable
            // reference. Any other type needs zero references for the value to count as a
            // constant.
            var isConstant = stats.numVariableRefs == 0 || (stats.numVariableRefs == 1 && var.TypeInfo.typeSpec == QValue.Types.QVT_LAMBDAEXPRESSION);

            // For example, with x scalar and x = k + 1, the single reference to k is allowed only
            // if k itself is in constantVariables.
            if(!isConstant && !IsPresumablyConstant(rhs, constantVariables))
                return false;            
            bool innerFuncArgIsConstTyped;
            // A variable captured by a local function qualifies only if its value is a
            // literal-like constant with no calls and every capturing function declares it const.
            if(SetContainsReference(innerFuncClosureArgs, var, out innerFuncArgIsConstTyped))
                if (!isConstant || stats.numFunctionCalls > 0  || !innerFuncArgIsConstTyped)
                    return false;
            return true;

        }
        /// <summary>
        /// Strips const from both sides before comparing, so a const scalar target accepts a
        /// non-const scalar right-hand side of the same type.
        /// </summary>
        private static bool TypeEqualsIgnoreConst(TypeSystem.QTypeInfo typeA, TypeSystem.QTypeInfo typeB)
        {
            return typeA.RemoveAccessModifier(TypeSystem.AccessModifiers.@const).Equals(typeB.RemoveAccessModifier(TypeSystem.AccessModifiers.@const));
        }
        /// <summary>
        /// Only references and declarations can match; any other node, such as an indexer, returns
        /// false.
        /// </summary>
        private static bool SetContainsReference(HashSet<Expressions.ExpressionTreeNode> set, Expressions.ExpressionTreeNode node)
        {
            return (node.IsVariableRef() && set.Contains(node))
                || (node.IsVariableDecl() && set.Contains(GetVariableRef(node)));
        }
        /// <summary>
        /// isConstantType is false whenever no entry is found, so callers may read it
        /// unconditionally.
        /// </summary>
        private static bool SetContainsReference(Dictionary<Expressions.ExpressionTreeNode, bool> set, Expressions.ExpressionTreeNode node, out bool isConstantType)
        {
            isConstantType = false;
            return (node.IsVariableRef() && set.TryGetValue(node, out isConstantType))
                || (node.IsVariableDecl() && set.TryGetValue(GetVariableRef(node), out isConstantType));
        }
        /// <summary>
        /// The access-modifier test runs before the type test. A modifier in the mask rejects even
        /// an otherwise allowed type.
        /// </summary>
        private bool AllowSubstitutionByType(TypeSystem.QTypeInfo typeInfo)
        {
            if (((int)typeInfo.access_modifier & 23) != 0)
                return false;
            // Substitution is allowed only for scalar, complex scalar, matrix, complex matrix and
            // lambda types. Certain access modifiers rule it out regardless of type.
            return typeInfo.typeSpec == QValue.Types.QVT_SCALAR || typeInfo.typeSpec == QValue.Types.QVT_COMPLEXSCALAR || typeInfo.typeSpec == QValue.Types.QVT_MATRIX || typeInfo.typeSpec == QValue.Types.QVT_COMPLEXMATRIX || typeInfo.typeSpec == QValue.Types.QVT_LAMBDAEXPRESSION;
        }
        /// <summary>
        /// Turns a declaration into a plain reference by name, so declarations and references hash
        /// alike. Any other node is returned as is.
        /// </summary>
        private static Expressions.ExpressionTreeNode GetVariableRef(Expressions.ExpressionTreeNode node)
        {
            if (node.IsVariableDecl())
                return Expressions.ExpressionTreeNodeUtils.MakeVariableRef(node.GetVariableName());
            else
                return node;
        }
        /// <summary>
        /// Returns the variables of the block whose value is fixed once assigned, and outputs the
        /// block's in/out parameters as references. Names assigned more than once are excluded,
        /// with parameters counting their incoming value as one assignment, and so are names
        /// assigned partly through indexing. Assignments nested in branches or loops are excluded
        /// too, as are variables passed by reference to calls that may have side effects and
        /// anything bound to a local function. The result uses the given comparer throughout.
        /// </summary>
        public static HashSet<Expressions.ExpressionTreeNode> GetLocallyConstantVariables(CodeBlock cb, IContextProvider contextProvider, IEqualityComparer<Expressions.ExpressionTreeNode> comparer, out Expressions.ExpressionTreeNode[] functionParams)
        {
            HashSet<Expressions.ExpressionTreeNode> constantVariables = new HashSet<Expressions.ExpressionTreeNode>(comparer);
            HashSet<Expressions.ExpressionTreeNode> nonConstVarReferences = new HashSet<Expressions.ExpressionTreeNode>(comparer);

            // In/out parameters arrive with a value, which is why they are added to the assignment
            // counts below.
            functionParams = (from varName in contextProvider.EnumLocalVariableNames()
                              where contextProvider.IsFunctionParameter(varName, FunctionParameterTypes.InOut)
                              select Expressions.ExpressionTreeNodeUtils.MakeVariableRef(varName)).ToArray();

            // Groups every written variable plus each parameter by name. A parameter assigned once
            // in the block counts twice and becomes a multi-assignment, as does a local written in
            // two places.
            var assignedVariables = from v in cb.EnumAssignments().SelectMany(EnumVariablesInAssignment).Concat(functionParams)
                                    group v by v.GetVariableName() into g
                                    where g.Count() > 1
                                    select g;
            var multiAssignments = new HashSet<Expressions.ExpressionTreeNode>(from g in assignedVariables
                                                                               select GetVariableRef(g.First()), comparer);

            // Collects variables written through an indexer or similar partial access on an
            // assignment's left side, that is, any left-side access that is not itself the plain
            // assigned variable.
            var indexedVariables = from v in cb.EnumVariableAccesses(null, false)
                                   where v.parent != null && v.IsInAssignmentLHS() && !CodeBlock.IsVariableAssignment(v.parent, v)
                                   group v by v.GetVariableName() into g
                                   select g;
            var indexedAssignments = new HashSet<Expressions.ExpressionTreeNode>(from g in indexedVariables
                                                                               select Expressions.ExpressionTreeNodeUtils.MakeVariableRef(g.First().GetVariableName()), comparer);

            // A parameter remains constant only if the block never writes it at all.
            constantVariables.AddRange(functionParams.Where(v => !multiAssignments.Contains(v) && !indexedAssignments.Contains(v)));


            
            // Declared-constant locals and locals whose type carries a constant value are accepted
            // when written at most once. Indexed writes are not checked here.
            constantVariables.AddRange((from v in contextProvider.EnumLocalVariableNames()
                                        where (contextProvider.IsLocalVariableConstant(v) || VariableHasConstantValue(v, contextProvider)) && !multiAssignments.Contains(Expressions.ExpressionTreeNodeUtils.MakeVariableRef(v))
                                        select Expressions.ExpressionTreeNodeUtils.MakeVariableRef(v)));
            // Local function names are added so that right-hand sides naming them pass
            // IsConstantExpression during the walk below. They are removed again through
            // nonConstVarReferences before returning.
            constantVariables.AddRange(from v in cb.EnumLocalFunctions()
                                       select Expressions.ExpressionTreeNodeUtils.MakeVariableRef(v.Name));
            
            // Instructions are walked in block order, and each constant check sees only the
            // variables accepted so far. With a = 1; b = a + 2, both become constant. With the
            // lines reversed, b does not.
            foreach (var ins in from ins in cb.Range
                                where ins.IsNop() == false && (ins.Type == InstructionTypes.II_EXPRESSION || ins.Type == InstructionTypes.II_EXPRESSION || ins.Type == InstructionTypes.II_EXPRESSION)
                                select ins)
            {
                if(ins.Expr.symbol.IsAssignmentOperator())
                {
                    var var = GetVariableRef(ins.Expr.children[0]);
                    var rhs = ins.Expr.children[1];

                    bool isCandidate = true;
                    // The first instruction of a for loop is accepted without further checks.
                    // Because the variable is then already in the set, the candidate test below
                    // skips it.
                    if (ins.ControlStructure is ControlFlow.ForLoop && Object.ReferenceEquals(ins, ins.ControlStructure.first))
                        constantVariables.Add(var);
                    else if (InsideBranchOrLoop(ins.ControlStructure))
                        isCandidate = false;

                    // All conditions must hold. A variable already in the set is not added twice,
                    // and the right-hand side is judged against the set built so far.
                    if (isCandidate
                        && !constantVariables.Contains(var)
                        && IsConstantExpression(constantVariables, multiAssignments, rhs, contextProvider)
                        && !multiAssignments.Contains(var)
                        && !indexedAssignments.Contains(var))
                    {
                        switch(var.symbol.type)
                        {
                            // For an indexed target with a constant-vector value, each variable
                            // accessed in the target is added unless it is already constant or is
                            // written more than once or by indexing.
                            case Expressions.SymbolTypes.ArrayIndexer:
                                if(rhs.IsConstantVector())
                                {
                                    Func<Expressions.ExpressionTreeNode, bool> f = p => !multiAssignments.Contains(p) && !indexedAssignments.Contains(p) && !constantVariables.Contains(p);

                                    constantVariables.AddRange(CodeBlock.EnumVariableAccesses(var, null).Where(f));
                                }
                                break;
                            default:
                                // Other targets are normalized to a plain reference before being
                                // added.
                                constantVariables.Add(var.ToVariableRef());
                                break;

                        }
                    }

                    
                }
                    
                // Every instruction is scanned for calls, whether or not it is an assignment.
                foreach (var callNode in from call in ins.Expr
                                          where call.symbol.type == Expressions.SymbolTypes.Function
                                          select call)
                {
                    // Only calls proven free of side effects are skipped. Unknown results count as
                    // possible side effects, so matrix and pointer arguments of such calls lose
                    // their constant status.
                    if(HasSideEffects(contextProvider, callNode) != Validity.Unsatisfiable)
                    {
                        foreach (var reference in from child in callNode.children
                                 where child.IsVariableRef() && IsPassedByRef(child.TypeInfo)
                                 select child)
                            nonConstVarReferences.Add(reference);
                    }
                }

                
            }
            // Local functions may read or change captured variables at any call, so closure
            // variables and the function names themselves are excluded from the result.
            foreach(var f in cb.EnumLocalFunctions())
            {
                nonConstVarReferences.Add(Expressions.ExpressionTreeNodeUtils.MakeVariableRef(f.Name));
                if(f.HasClosureVars())
                {
                    foreach(var reference in f.descriptor.closureVars.fields)
                        nonConstVarReferences.Add(Expressions.ExpressionTreeNodeUtils.MakeVariableRef(reference.Key));
                }
            }

            // When nothing was excluded, the working set itself is returned instead of a filtered
            // copy.
            return nonConstVarReferences.Count != 0?   
                       new HashSet<Expressions.ExpressionTreeNode>(constantVariables.Except(nonConstVarReferences, comparer), comparer)
                        : constantVariables;
        }

        /// <summary>
        /// True when the declared type of the local records a constant value, whatever the number
        /// of assignments.
        /// </summary>
        private static bool VariableHasConstantValue(string name, IContextProvider contextProvider)
        {
            var typeInfo = contextProvider.GetLocalVariableType(name);
            return typeInfo.constantValue.HasValue;
        }

        /// <summary>
        /// Walks from the given structure up through its parents and reports whether any of them is
        /// an if, for, repeat or while. A null structure means top level and gives false.
        /// </summary>
        private static bool InsideBranchOrLoop(ControlFlow.ControlStructure cs)
        {
            while (cs != null)
            {
                if (cs.Type == ControlFlow.ControlStructureTypes.If ||
                    cs.Type == ControlFlow.ControlStructureTypes.ForLoop ||
                    cs.Type == ControlFlow.ControlStructureTypes.RepeatLoop ||
                    cs.Type == ControlFlow.ControlStructureTypes.WhileLoop)
                    return true;
                
                cs = cs.parent;
            }
            return false;
        }
        /// <summary>
        /// Yields the variables an assignment writes: the variable of a plain assignment and the
        /// variable references among multiple targets. For the indexer forms it yields the indexed
        /// variable itself. A non-assignment yields nothing.
        /// </summary>
        private static IEnumerable<Expressions.ExpressionTreeNode> EnumVariablesInAssignment(Expressions.ExpressionTreeNode p)
        {
            if (p.symbol.IsAssignmentOperator())
            {
                if (CodeBlock.IsVariableAssignment(p))
                    return p.children[0].Single();
                if (CodeBlock.IsMultiVariableAssignment(p))
                    return p.children[0].children.Where(Expressions.ExpressionTreeNodeExt.IsVariableRef);
                if (p.children[0].IsArray2ndLevelIndexer() && p.children[0].children[0].IsVariableRef())
                    return p.children[0].children[0].Single();
                if (p.children[0].IsArrayIndexer())
                    return Expressions.ExpressionTreeNodeUtils.MakeVariableRef(p.children[0].GetVariableName()).Single();
            }
            return Enumerable.Empty<Expressions.ExpressionTreeNode>();
        }
        /// <summary>
        /// Visits every node, and the expression counts as constant only if each variable reference
        /// or declaration in it is in constantVariables. An expression with no variables gives
        /// true.
        /// </summary>
        private bool IsPresumablyConstant(Expressions.ExpressionTreeNode node, HashSet<Expressions.ExpressionTreeNode> constantVariables)
        {
            bool constant = true;
            node.Visit(Expressions.ExpressionTreeNode.VisitingStrategy.ChildrenFirst, child =>  {
                if(child.IsVariableRef() || child.IsVariableDecl())
                {
                    constant &= constantVariables.Contains(GetVariableRef(child));
                }
                return true; } );
            return constant;
        }
        /// <summary>
        /// Fills ExpressionStats with counts of strings, operators by kind, variable references,
        /// calls, vector constructors, member accesses and non-scalar operands. These counts feed
        /// IsComplexExpression and the isConstant test. Visitor callbacks return false to stop
        /// descent into a subtree so that its contents are not counted.
        /// </summary>
        private static bool GetExpressionStats(Expressions.ExpressionTreeNode node, IContextProvider provider, out ExpressionStats _stats)
        {
            var stats = default(ExpressionStats);
            // String-typed variables are found by looking up each non-function access as a local,
            // so one string variable makes the expression complex.
            foreach(var access in from access in CodeBlock.EnumVariableAccesses(node, null)
                                  where !access.IsFunction()
                                  select access)
            {
                var type = provider.GetLocalVariableType(access.GetVariableName());
                if (type.typeSpec == QValue.Types.QVT_STRING)
                    stats.numStrings++;
            }
            var value = 0;
            node.Visit(Expressions.ExpressionTreeNode.VisitingStrategy.ChildrenFirst, child => {
                if (child.symbol.type == Expressions.SymbolTypes.Operator)
                {
                    // Assignments count as side effects, and power, transpose, multiply, remainder
                    // and divide count as complex arithmetic. Ranges and commas count as
                    // sequences, and every other operator counts as simple arithmetic.
                    if (child.symbol.IsAssignmentOperator())
                        stats.numSideEffects++;
                    else if (child.symbol.IsOperator(OperatorTypes.OP_PW_POW) || child.symbol.IsOperator(OperatorTypes.OP_TRANSPOSE) || child.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) || child.symbol.IsOperator(OperatorTypes.OP_REMAINDER) ||child.symbol.IsOperator(OperatorTypes.OP_DIVIDE))
                        stats.numComplexArithmetics++;
                    else if (child.symbol.IsOperator(OperatorTypes.OP_DOTDOT) || child.symbol.IsOperator(OperatorTypes.OP_COMMA))
                        stats.numSequences++;
                    else
                        stats.numArithmetics++;
                }
                else
                {
                    // Calls to ndims, numel, size and type are handled in their own branch, and
                    // the outer visit does not descend into them.
                    if (child.IsFunction("ndims") || child.IsFunction("numel") || child.IsFunction("size") || child.IsFunction("type"))
                    {
                        child.Visit(Expressions.ExpressionTreeNode.VisitingStrategy.ChildrenFirst, n => {
                                if (child.IsVariableRef() || child.IsVariableDecl() || child.IsArrayIndexer())
                                {
                                    stats.numVariableRefs++;
                                    return false;
                                }
                                if (child.symbol.type == Expressions.SymbolTypes.Function || child.symbol.type == Expressions.SymbolTypes.MemberFunction)
                                {
                                    stats.numFunctionCalls++;
                                    return false;
                                }
                                return true; });
                        return false;
                    }
                    // A plain reference counts once, and its subtree is not visited further.
                    if(child.IsVariableRef() || child.IsVariableDecl())
                    {
                        stats.numVariableRefs++;
                        return false;
                    }
                    else if (child.IsArrayIndexer())
                    {
                        // An indexer counts as one reference, and the visit continues into it so
                        // that references inside the indexer are counted as well.
                        stats.numVariableRefs++;
                    }
                    else if(child.symbol.type == Expressions.SymbolTypes.Function || child.symbol.type == Expressions.SymbolTypes.MemberFunction)
                    {
                        stats.numFunctionCalls++;
                        return false;
                    }
                    else if(child.IsVectorExpr() && !child.children.All(func => func.IsConstantInt(out value)))
                    {
                        stats.numVectorConstructors++;
                    }
                    else if(child.symbol.type == Expressions.SymbolTypes.MemberReference)
                    {
                        stats.numMemberFieldRefs++;
                        return false;
                    }
                    else  if(child.symbol.type != Expressions.SymbolTypes.Scalar && child.symbol.type != Expressions.SymbolTypes.TypeName)
                        stats.numNonScalarConstOperands++;
                    else if(child.symbol.type == Expressions.SymbolTypes.MemberFunction)
                    {
                        stats.numMemberFunctionCalls++;
                        return false;
                    }
                      

                }
                return true; } );

            _stats = stats;
            return true;
        }
        

        /// <summary>
        /// Rejects any multiplication-like operator, call, string, member access, sequence or
        /// assignment, and any second vector constructor or non-scalar operand. Simple arithmetic
        /// is limited to fewer than eight operators, so 1 + 2 + 3 passes with two.
        /// </summary>
        private static bool IsComplexExpression(ref ExpressionStats stats)
        {
            return stats.numArithmetics >= 8 || stats.numComplexArithmetics > 0 || stats.numNonScalarConstOperands > 1 ||  stats.numVectorConstructors > 1 ||stats.numFunctionCalls > 0 || stats.numStrings > 0 || stats.numMemberFieldRefs > 0 || stats.numMemberFunctionCalls > 0 || stats.numSequences > 0 || stats.numSideEffects > 0;
        }
        /// <summary>
        /// Decides whether an assignment's right-hand side is fixed, given the constants found so
        /// far. It checks the node and each node enumerated from it.
        /// </summary>
        private static bool IsConstantExpression(HashSet<Expressions.ExpressionTreeNode> constantVariables, HashSet<Expressions.ExpressionTreeNode> multiAssignments, Expressions.ExpressionTreeNode expr, IContextProvider contextProvider)
        {
            // Literal scalars and vectors made only of literal scalars are accepted at once, even
            // when their type would fail the checks below.
            if (expr.IsConstantScalar() || (expr.IsVectorExpr() && expr.children.All(Expressions.ExpressionTreeNodeExt.IsConstantScalar)))
                return true;
           
            // Void values and matrices of unknown length are rejected before any variable is
            // inspected.
            if (expr.TypeInfo.typeSpec == QValue.Types.QVT_VOID || (expr.TypeInfo.IsMatrixType() && !expr.TypeInfo.typeLength.HasValue))
                return false;

            foreach(var node in expr)
            {
                if(node.IsVariableRef() && !constantVariables.Contains(node))
                {
                    return false;
                }
                // Any call not proven free of side effects rejects the expression. That covers
                // unknown functions and functions shadowed by a local variable.
                if(node.symbol.type== Expressions.SymbolTypes.Function && HasSideEffects(contextProvider, node) != Validity.Unsatisfiable)
                {
                    return false;
                }
                if(node.symbol.IsAssignmentOperator())
                {

                    return false;
                }
                if(node.symbol.type == Expressions.SymbolTypes.Variable)
                {
                    if(!string.IsNullOrEmpty(node.GetVariableName()) && !constantVariables.Contains(Expressions.ExpressionTreeNodeUtils.MakeVariableRef(node.GetVariableName())))
                        return false;
                }
                if(node.symbol.type ==Expressions.SymbolTypes.MemberReference || node.symbol.type == Expressions.SymbolTypes.MemberFunction)
                    return false;

            }

            return true;
        }
        /// <summary>
        /// Names beginning with "@" are never substituted.
        /// </summary>
        private static bool IsLoopIndex(Expressions.ExpressionTreeNode var)
        {
            return var.GetVariableName().StartsWith("@");
        }
        /// <summary>
        /// Used as the dictionary key: the bare name of the assignment's left side, for a reference
        /// or a declaration alike.
        /// </summary>
        private static string GetAssignmentVariableName(Expressions.ExpressionTreeNode node)
        {
            return node.children[0].GetVariableName();
        }
        private static Expressions.ExpressionTreeNode SelectRHS(Expressions.ExpressionTreeNode node)
        {
            return node.children[1];
        }
        /// <summary>
        /// Matrices, complex matrices and untyped pointer objects are treated as passed by
        /// reference, so a call may change them.
        /// </summary>
        private static bool IsPassedByRef(TypeSystem.QTypeInfo typeInfo)
        {
            return typeInfo.typeSpec == QValue.Types.QVT_MATRIX || typeInfo.typeSpec == QValue.Types.QVT_COMPLEXMATRIX || typeInfo.typeSpec == QValue.Types.QVT_MATRIX || (typeInfo.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT && typeInfo.IsPointer);
        }
        /// <summary>
        /// This uses three-valued logic. Satisfiable means unknown, for example when a local
        /// variable shadows the function name or the lookup fails. Valid means the built-in has
        /// side effects. Unsatisfiable is treated by callers as free of side effects.
        /// </summary>
        private static Validity HasSideEffects(IContextProvider contextProvider, Expressions.ExpressionTreeNode node)
        {
            // Functions are looked up as built-ins by name and argument count. A missing compiler
            // or an unknown built-in falls through to Satisfiable.
            string name;
            if(node.IsFunction(out name))
            {
                // A local variable with the function's name means the node may be an indexing of
                // that variable, so the result is unknown.
                if (contextProvider.LocalVariableExists(node.GetFunctionName()))
                    return Validity.Satisfiable;
                if (contextProvider.Compiler != null)
                {
                    var descriptor = contextProvider.Compiler.LookupBuiltinFunction(node.GetFunctionName(), node.children.Length);
                    if (descriptor != null)
                    {
                        if (descriptor.type.HasFlag(Computations.BuiltInFunctionFlags.HasSideEffects))
                            return Validity.Valid;
                        else
                            return Validity.Unsatisfiable;
                    }
                }
            }
            else if(node.symbol.type == Expressions.SymbolTypes.Operator)
            {
                // Concatenation, spread and assignment operators report Unsatisfiable here.
                // IsConstantExpression rejects assignments on its own.
                if (node.symbol.IsOperator(OperatorTypes.OP_CONCAT) || node.symbol.IsOperator(OperatorTypes.OP_SPREAD))
                    return Validity.Unsatisfiable;
                if (node.symbol.IsAssignmentOperator())
                    return Validity.Unsatisfiable;
                
                // Combines the children with Kleene OR. Any Valid child gives Valid; Unsatisfiable
                // with Satisfiable gives Satisfiable; all Unsatisfiable gives Unsatisfiable.
                // Aggregate without a seed needs at least one child.
                return node.children.Select(n => HasSideEffects(contextProvider, n)).Aggregate(TruthValueSystem.Or_Kleene);
            }
            // Literals, variables and other non-call nodes give Satisfiable, meaning unknown.
            return Validity.Satisfiable;
        }
        /// <summary>
        /// Zero-initialized counters filled by GetExpressionStats. Each field counts one kind of
        /// node, and IsComplexExpression compares them with fixed limits.
        /// </summary>
        struct ExpressionStats
        {
            public int numArithmetics;
            public int numComplexArithmetics;
            public int numNonScalarConstOperands;
            public int numVectorConstructors;
            public int numFunctionCalls;
            public int numStrings;
            public int numVariableRefs;
            public int numMemberFunctionCalls;
            public int numMemberFieldRefs;
            public int numSideEffects;
            public int numSequences;
        }
    }
}
