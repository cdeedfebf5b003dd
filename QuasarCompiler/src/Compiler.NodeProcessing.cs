/*
 * Reorders, checks and rewrites the expression-tree nodes of function calls, indexers, variable
 * declarations and assignments around type inference and inlining.
 * PreProcessNode_NamedArgumentResolution turns a call's mix of positional, `:=` named and spread
 * arguments into a positional list, filling gaps from declared defaults. PostProcessNode walks a
 * tree children-first: it drops truth assertions on variables a call or indexer may change, fixes
 * declaration types and warnings, and routes integer assignments through integer conversion.
 * CheckInliningConditions decides whether a call may be inlined, and UndoHistory rolls the local
 * context's variables back to their recorded snapshots.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory.Transforms;
using System.Numerics;
using Quasar.Computations;
using Quasar.Computations.CPU;
using Quasar.TypeSystem;
using Quasar.Compiler.Logic;

namespace Quasar.Compiler
{
    public sealed partial class Compiler : IDisposable, Quasar.Computations.Runtime.IModuleImportInterface, IValidityChecker, ITypeInferenceCallback
    {
        /// <summary>
        /// Returns false after raising an error on the first bad argument; on success it replaces
        /// n.children with the ordered list and rebuilds n.symbol so its argument count matches.
        /// Named arguments are placed at the index of the declaration with the same name, and the
        /// list grows with null slots up to that index.
        /// </summary>
        internal bool PreProcessNode_NamedArgumentResolution(FunctionDescriptor fd, ExpressionTreeNode n)
        {
            // Handle argument assignments of the form :=
            var orderedArgs = new List<ExpressionTreeNode>();
            List<ArgumentDecl> argDecls = new List<ArgumentDecl>(fd.inArgs);
            bool hasNamedArgs = false;
            foreach (var childNode in n.children)
            {
                // This only warns; the same child still goes through the named-argument branch
                // below.
                if (childNode.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && childNode.children[0].IsVariableRef())
                {
                    this.ShowWarning(linenumber, childNode.symbol, true, WarningTypes.FunctionParameter,
                        "Assignment operator `=` used for optional parameter. Did you intend to use the definition assignment operator `:=`?");
                }
                if (childNode.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                {
                    // The left side must be a bare variable leaf, because its name is looked up
                    // among the declared argument names.
                    if (!childNode.children[0].IsLeaf || childNode.children[0].symbol.type != SymbolTypes.Variable)
                    {
                        this.LocalContext.RaiseError(childNode.symbol, "Named argument (`:=`): expected argument name as left handed side!");
                        return false;
                    }
                    string argName = (string)childNode.children[0].symbol.value;
                    int idx = argDecls.FindIndex(a => a.name == argName);
                    if (idx < 0)
                    {
                        this.LocalContext.RaiseError(childNode.symbol, "Function `{0}` has no argument with name `{1}`!", fd.name, argName);
                        return false;
                    }
                    // Pad with null placeholders so the named value can sit at its declared index;
                    // nulls mark arguments still unset.
                    while (orderedArgs.Count <= idx)
                    {
                        orderedArgs.Add(null);
                    }
                    // A non-null slot means a positional or earlier named argument already filled
                    // it, so duplicates are rejected.
                    if (orderedArgs[idx] != null)
                    {
                        this.LocalContext.RaiseError(childNode.symbol, "Function `{0}`: argument `{1}` was already set!", fd.name, argName);
                        return false;
                    }
                    orderedArgs[idx] = childNode.children[1];
                    hasNamedArgs = true;
                }
                else if ((childNode.symbol.IsOperator(OperatorTypes.OP_SPREAD)) && childNode.children[0].TypeInfo.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT)
                {
                    // Spread operator expression: ignore all the rest but process objects...
                    if (!object.ReferenceEquals(childNode, n.children.Last()))
                    {
                        this.LocalContext.RaiseError(childNode.symbol, "Function `{0}`: parameter spread operator `{1}` should appear as the last in the parameter list!",
                            fd.name, childNode.children[0].ToString());
                        return false;
                    }
                    // The unpack call fills the remaining parameters in order, so no gaps may be
                    // left before it.
                    if (orderedArgs.Any(a => a == null))
                    {
                        this.LocalContext.RaiseError(childNode.symbol, "Function `{0}`: mixed optional arguments and parameter spread operator `...` is only supported when the parameters are provided in order!",
                            fd.name);
                        return false;
                    }
                    // Create function call unpack_obj(key1, value1, key2, value2, ...)
                    orderedArgs.Add(ExpressionTreeNodeExt.UnaryOperation2(ExpressionTreeNodeUtils.MakeFunctionExpr("$unpack_obj", QTypeInfo.Unspecified,
                        fd.inArgs.Skip(orderedArgs.Count).SelectMany(a => new ExpressionTreeNode[] { ExpressionTreeNodeUtils.MakeConstant(a.name), (ExpressionTreeNode)a.defaultValue })
                        .Prepend(childNode.children[0].DeepCopy()).ToArray()), OperatorTypes.OP_SPREAD));
                    // The new subtree needs parent links set before it is stored in the call.
                    ExpressionTree.SetParent(orderedArgs.Last());
                    hasNamedArgs = true;
                }
                else
                {
                    // Once a named or spread argument has been seen, positional arguments can no
                    // longer be placed by position.
                    if (hasNamedArgs)
                    {
                        this.LocalContext.RaiseError(childNode.symbol, "Cannot place a non-optional argument after an optional argument.");
                        return false;
                    }
                    // Positional arguments beyond the declared count are rejected.
                    if (orderedArgs.Count >= fd.inArgs.Length)
                    {
                        this.LocalContext.RaiseError(childNode.symbol, "No optional argument expected.");
                        return false;
                    }
                    orderedArgs.Add(childNode);
                }
            }
            // Only slots up to the highest one filled are checked, so trailing parameters that
            // were never named are left out of the list here. Example: parameters x, y, z and f(z
            // := 5) give [null, null, 5], and x and y are then taken from their defaults.
            for (int i = 0; i < argDecls.Count && i < orderedArgs.Count; i++)
            {
                if (orderedArgs[i] == null)
                {
                    if (argDecls[i].defaultValue == null)
                    {
                        this.LocalContext.RaiseError(n.symbol, "Function `{0}`: argument `{1}` was not set (or no default value is available)!", fd.name, argDecls[i].name);
                        return false;
                    }
                    // The default is parsed into a fresh tree and given the declared parameter
                    // type rather than an inferred one.
                    orderedArgs[i] = ExpressionTree.Build(argDecls[i].defaultValue, null, this.TypeResolver, contexts.typeCache);
                    orderedArgs[i].TypeInfo = argDecls[i].type;
                }
            }
            n.children = orderedArgs.ToArray();
            // The symbol is rebuilt because the argument count it carries must match the new child
            // list.
            n.symbol = new Symbol(n.symbol.type, n.symbol.value, orderedArgs.Count);
            ExpressionTree.SetParent(n);

            return true;
        }

        /// <summary>
        /// Returns true only when a variable declaration's type was rewritten; the other cases
        /// change assertions or subtrees without setting the flag.
        /// </summary>
        private bool PostProcessNode(InstructionNode ins, ExpressionTreeNode node)
        {
            ExpressionTreeNode.VisitorDelegate visitor = null;
            bool modified = false;
            // Children are visited before their parents, so a declaration's parent assignment is
            // reached after the declaration itself.
            visitor = (n) =>
            {
                switch (n.symbol.type)
                {
                    case SymbolTypes.Function:
                        if (n.children != null && !string.IsNullOrEmpty(n.GetFunctionName()))
                        {
                            string fnName = (string)n.symbol.value;
                            // The function name is resolved through the value stack; a
                            // user-defined function yields a FunctionDescriptor.
                            QValue descr = stack.Evaluate(new QValue(QValue.Types.QVT_VARIABLE_REF, fnName), false, false);
                            FunctionDescriptor fd = descr.value as FunctionDescriptor;
                            if (fd == null)
                            {
                                CpuEngine dev = this.expressionOptimizer.cpuEngine;
                                BuiltinFunctionDescriptor builtin = dev.LookupBuiltinFunction(fnName, n.children.Length);
                                // With neither a user nor a builtin function of this arity,
                                // nothing is known about what the call does to its arguments, so
                                // assertions on all variable arguments are dropped.
                                if (builtin == null)
                                {
                                    this.RemoveAssertions(ins, n.children);
                                }
                                break;
                            }
                            for (int i = 0; i < fd.inArgs.Length && i < n.children.Length; i++)
                            {
                                // Void-typed and matrix parameters that are not const may be
                                // changed by the callee, so assertions about the passed variable
                                // are removed.
                                if (fd.inArgs[i].type.typeSpec == QValue.Types.QVT_VOID || Utils_II.IsMatrixType(fd.inArgs[i].type))
                                {
                                    if (!fd.inArgs[i].type.access_modifier.HasFlag(AccessModifiers.@const))
                                    {
                                        this.RemoveAssertions(ins, n.children[i].ToEnumerable());
                                    }
                                }
                            }
                        }
                        break;

                    case SymbolTypes.ArrayIndexer:
                        if (n.children != null)
                        {
                            // skip first node (this is the expression from which we index into)
                            this.RemoveAssertions(ins, n.children.Skip(1));
                        }
                        break;

                    case SymbolTypes.VariableDecl:
                        VariableDeclaration varDecl = (VariableDeclaration)n.symbol.value;
                        QTypeInfo typeInfo = QTypeInfo.Parse(varDecl.typeString, this.TypeResolver, this.TypeCache, true);
                        if (LocalContext.fd.functionType != FunctionTypes.KernelFunction)
                        {
                            string modifier;
                            // Each `(modifier = "...") != null` test always holds and only records
                            // the name, so the first matching flag supplies the name used in the
                            // error text.
                            if ((typeInfo.access_modifier.HasFlag(AccessModifiers.hwconst) && (modifier = "hwconst") != null) ||
                                (typeInfo.access_modifier.HasFlag(AccessModifiers.hwtex_linear) && (modifier = "hwtex_linear") != null) ||
                                (typeInfo.access_modifier.HasFlag(AccessModifiers.hwtex_nearest) && (modifier = "hwtex_nearest") != null))
                            {
                                this.LocalContext.RaiseError("The `'{0}` modifier cannot be used within the body of kernel/device functions. `'{0}` is typically used for annotating kernel function parameters!",
                                    modifier);
                            }
                        }
                        // A declaration typed as void with only modifiers, used as the target of
                        // an assignment, takes the right-hand side's full type with its own
                        // modifiers kept, and the declaration's type string is rewritten to match.
                        if (typeInfo.typeSpec == QValue.Types.QVT_VOID && typeInfo.access_modifier != AccessModifiers.none
                            && n.parent != null && n.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN)
                            && object.ReferenceEquals(n.parent.children[0], n))
                        {
                            // Update access modifiers to reflect the correct object access level in the assignment operator
                            QTypeInfo ownTypeInfo = n.parent.children[1].TypeInfo.Copy();
                            ownTypeInfo.access_modifier = typeInfo.access_modifier;
                            varDecl.typeString = ownTypeInfo.ToString();
                            n.symbol.value = varDecl;
                            n.TypeInfo = ownTypeInfo;
                            modified = true;
                        }
                        // Warns when a non-kernel function assigns a matrix of known size to a
                        // non-shared matrix variable of unknown size, unless the right side is a
                        // shared memory allocation call.
                        if (LocalContext.fd.functionType != FunctionTypes.KernelFunction && Utils_II.IsMatrixType(typeInfo) && typeInfo.InferMatrixSize() == null &&
                            n.parent != null && n.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && object.ReferenceEquals(n.parent.children[0], n) &&
                            n.parent.children[0].TypeInfo.access_modifier.HasFlag(AccessModifiers.shared) == false &&
                            Utils_II.IsMatrixType(n.parent.children[1].TypeInfo) && n.parent.children[1].TypeInfo.InferMatrixSize() != null &&
                            !this.IsSharedMemoryAllocationFunction(n.parent.children[1]))
                        {
                            ShowWarning(linenumber, true, WarningTypes.UnnecessaryDynamicMemory, "Check for unnecessary dynamic memory in assignment `A : {0} = B : {1}`", typeInfo.ToString(), n.parent.children[1].TypeInfo.ToString());
                        }
                        break;

                    case SymbolTypes.Operator:
                        // Applies when an atomic assignment operator targets an integer real
                        // scalar variable and either the right side is a non-integer real scalar
                        // or the operator is add or subtract.
                        if (n.symbol.IsAtomicAssignmentOperator() && n.children[0].IsVariableRef() && Utils_II.IsRealScalar(n.children[0].TypeInfo) && 
                            n.children[0].TypeInfo.flags.HasFlag(QTypeInfo.Flags.Integer) &&
                            ((Utils_II.IsRealScalar(n.children[1].TypeInfo) && !n.children[1].TypeInfo.flags.HasFlag(QTypeInfo.Flags.Integer)) ||
                            (n.symbol.IsOperator(OperatorTypes.OP_ADD) || n.symbol.IsOperator(OperatorTypes.OP_SUB))))
                        {
                            // This fixes atomic increments of integer variables. Even if the user writes expressions like a:int[1] = a:int[1] + 1.0,
                            // this class will decide the value should be incremented as an integer since we know a[0] is integer. This follows the
                            // rule that operations on two integers (except /) yield an integer type.
                            // Also handle case where the RHS is real (e.g. double) while the LHS is an integer but the operator is atomic...
                            UnatomizeScalarOperations.ProcessRoot(n);
                            ConvertRhsToInteger(n.children[1]);
                        }
                        else if (n.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && n.children[0].IsVariableRef() && Utils_II.IsRealScalar(n.children[0].TypeInfo) &&
                            n.children[0].TypeInfo.flags.HasFlag(QTypeInfo.Flags.Integer) && Utils_II.IsRealScalar(n.children[1].TypeInfo) &&
                            !n.children[1].TypeInfo.flags.HasFlag(QTypeInfo.Flags.Integer))
                        {
                            ConvertRhsToInteger(n);
                        }
                        break;
                }
                return true;
            };
            node.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, visitor);
            return modified;
        }


        /// <summary>
        /// Does nothing when the instruction has no assertion set. Only plain variable references
        /// and declarations are handled; other argument expressions are skipped.
        /// </summary>
        private void RemoveAssertions(InstructionNode ins, IEnumerable<ExpressionTreeNode> args)
        {
            if (ins.TVS == null)
            {
                return;
            }
            foreach (var arg in args)
            {
                if (arg.symbol.type == SymbolTypes.Variable)
                {
                    RemoveAssertionForVariable(ins, arg.GetVariableName());
                }
                else if (arg.symbol.type == SymbolTypes.VariableDecl)
                {
                    RemoveAssertionForVariable(ins, ((VariableDeclaration)arg.symbol.value).variableName);
                }
            }
        }

        private void RemoveAssertionForVariable(InstructionNode ins, string varName)
        {
            // Remove all TRUE assertions that are related to this variable: we don't own this value as we enter the function
            ins.TVS.UnassertTrue(ins.TVS.GetAllAssertions(this.CurrentInstruction.BasicBlock, new HashSet<ExpressionTreeNode>() { ExpressionTreeNodeUtils.MakeVariableRef(varName) }));
        }

        /// <summary>
        /// Non-function nodes are always rejected. Each check below returns false on the first
        /// failing condition.
        /// </summary>
        private bool CheckInliningConditions(FunctionDescriptor fd, ExpressionTreeNode n)
        {
            if (n.symbol.type == SymbolTypes.Function)
            {
                var args = n.children;
                Compiler.VariableInfo vi;
                if (LocateVariable(n.GetFunctionName(), out vi) && fd != null)
                {
                    if (fd.expression != null)
                    {
                        // Contains recursive call to function?
                        if (fd.expression.symbols.Any(s => s.type == SymbolTypes.Function &&
                            (string)s.value == fd.name))
                        {
                            return false;
                        }
                    }
                    // Functions with any complexity level above zero are rejected unless they are
                    // macros.
                    if (fd.complexity_level > 0 && fd.functionType != FunctionTypes.Macro)
                    {
                        return false;
                    }
                    if (fd.HasClosureVariables())
                    {
                        return false;
                    }
                    // A count mismatch is accepted only when some argument is a spread, because
                    // the spread can supply the missing parameters.
                    if (fd.inArgs.Length != args.Length)
                    {
                        if (!args.Any(a => a.symbol.IsOperator(OperatorTypes.OP_SPREAD)))
                        {
                            return false;
                        }
                    }
                    // Arguments are matched to fd.inArgs by position only as far as both lists go,
                    // since a spread call may pass more arguments than are declared.
                    for (int i = 0; i < args.Length && i < fd.inArgs.Length; i++)
                    {
                        // Each positional argument type must pass the mild comparison against the
                        // declared parameter type.
                        if (!CheckTypeWithMildComparison(args[i].TypeInfo.CompareToSpecification(fd.inArgs[i].type)))
                        {
                            return false;
                        }
                    }
                    // When the function variable is defined in the current context, the block of
                    // its last write must precede the current block, so the definition being
                    // inlined is the one in effect here.
                    if (vi.definingContext == LocalContext &&
                        !BasicBlock.IsPredecessor(vi.basicBlockLastWritten, LocalContext.currentInstruction.BasicBlock, true))
                    {
                        return false;
                    }
                    // More than one write access means the variable may hold different functions
                    // at different points.
                    if (vi.writeAccesses.Count(w => w == true) > 1)
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
            return n.children.Count() > 1 || true;
        }

        /// <summary>
        /// Pops history entries last-in first-out, so a variable recorded several times ends with
        /// its oldest recorded state. Entries for names no longer in the context are skipped.
        /// </summary>
        private void UndoHistory()
        {
            var context = this.LocalContext;
            while (context.variableHistory.Count > 0)
            {
                var vhi = context.variableHistory.Pop();
                if (context.ContainsKey(vhi.varName))
                {
                    var vi = context[vhi.varName];
                    // A variable that became a closure variable after the snapshot is removed
                    // outright instead of restored.
                    if (vi.isClosureVariable && !vhi.isClosureVariable)
                    {
                        // simply remove the variable
                        this.LocalContext.Remove(vi.name);
                        continue;
                    }
                    vi.type = vhi.varType;
                    vi.flags = vhi.flags;
                    vi.isClosureVariable = vhi.isClosureVariable;
                    // Access lists are cut back to the recorded length; the access and
                    // write-access lists are trimmed by the same range. Example: recorded count 3
                    // with 5 current accesses removes 2 entries starting at index 3. A recorded
                    // count above the current length leaves both lists untouched.
                    if (vhi.accessCount <= vi.accesses.Count)
                    {
                        int cnt = vi.accesses.Count - vhi.accessCount;
                        vi.accesses.RemoveRange(vhi.accessCount, cnt);
                        vi.writeAccesses.RemoveRange(vhi.accessCount, cnt);
                    }
                }
            }
        }
    }
}
