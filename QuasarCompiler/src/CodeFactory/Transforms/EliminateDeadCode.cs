/*
 * Removes assignments whose results nothing needs and merges runs of adjacent grid barriers in one
 * code block, using each instruction's data flow. Transform first lists the block's non-nop
 * instructions, stepping over nested function bodies. It then seeds a set of live variables from
 * parameters and branch conditions and grows that set by walking the list backwards twice. A
 * forward walk then erases assignments whose outputs are all dead, self-assignments, and code
 * attributes that read erased variables. Finally, leftover nops are removed, and the method
 * reports whether anything changed.
 */
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Computations;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    /// <summary>
    /// Configured only through the constructor; the callback, the side-effect assumption and the
    /// mode are read on every Transform call.
    /// </summary>
    [CodeBlockTransform("Eliminate dead code", "EDC")]
    public class EliminateDeadCode : ICodeBlockTransform
    {
        public enum Modes
        {
            /// <summary>
            /// Default mode treats any Referencer node as a use and keeps assignments through
            /// references.
            /// </summary>
            Default = 0,
            /// <summary>
            /// Aggressive mode may erase assignments whose outputs are Referencer nodes, and it
            /// keeps a side-effecting assignment's outputs only when the call check returns Valid.
            /// </summary>
            Aggressive = 1
        }

        /// <summary>
        /// Return true to let ins be erased; on false the instruction stays, but Transform still
        /// reports a change.
        /// </summary>
        public delegate bool Callback(CodeBlock cb, InstructionNode ins);

        protected Callback eliminationCallback;
        /// <summary>
        /// When true, FunctionCallHasSideEffects returns Unsatisfiable for every call, so no call
        /// keeps variables alive.
        /// </summary>
        protected bool assumeNoSideEffects;
        protected Modes mode;

        public EliminateDeadCode(Callback callback, bool assumeNoSideEffects = false, Modes mode = Modes.Default)
        {
            this.eliminationCallback = callback;
            this.mode = mode;
            this.assumeNoSideEffects = assumeNoSideEffects;
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            // No precondition is checked, so the transform is offered for any block.
            return Validity.Valid;
        }

        public CodeBlockTransformFlags Flags
        {
            // Transform reads instruction.DataFlow and skips instructions without it, so these
            // analyses must run first.
            get { return CodeBlockTransformFlags.RequiresDataFlow | CodeBlockTransformFlags.RequiresControlFlow | CodeBlockTransformFlags.RequiresBasicBlocks; }
        }

        /// <summary>
        /// Builds one variable reference per local name that the context marks as a parameter of
        /// the given kind, in the order EnumLocalVariableNames yields them.
        /// </summary>
        ExpressionTreeNode[] GetArgs(IContextProvider contextProvider, FunctionParameterTypes paramType)
        {
            return (from localVar in contextProvider.EnumLocalVariableNames() where contextProvider.IsFunctionParameter(localVar, paramType) select ExpressionTreeNodeUtils.MakeVariableRef(localVar)).ToArray();
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            var generalChange = false;

            // Collects plain variables whose defining assignments were judged dead in the forward
            // walk, so code attributes reading them can be dropped later in the same walk.
            var deadVars = new HashSet<ExpressionTreeNode>(new TypelessExpressionTreeNodeEqualityComparer());
            // All parameters start alive, so the dead-output rule never erases an assignment to
            // one.
            var aliveVariables = new HashSet<ExpressionTreeNode>(
                GetArgs(contextProvider, FunctionParameterTypes.Out).Concat(
                GetArgs(contextProvider, FunctionParameterTypes.In)).Concat(
                GetArgs(contextProvider, FunctionParameterTypes.Closure)).ToArray(),
                new TypelessExpressionTreeNodeEqualityComparer());
            var aliveClosures = new HashSet<ExpressionTreeNode>(GetArgs(contextProvider, FunctionParameterTypes.Out), new TypelessExpressionTreeNodeEqualityComparer());
            var iterationList = new List<InstructionNode>();

            // Collection stops at the range end; a nested Function contributes only its own node,
            // because the walk jumps to its ExitJump, and it ends early when that exit is not
            // before End by InstructionList.Distance.
            var node = cb.Range.First;
            while (node != cb.Range.End)
            {
                if (!node.IsNop())
                    iterationList.Add(node);
                if (node.IsFunction())
                {
                    node = ((InstructionNodes.Function)node).ExitJump;
                    if (cb.Range.End != null && InstructionList.Distance(cb.Range.End, node) >= 0)
                        break;
                }
                else
                    node = node.Next;
            }

            // Prepare initial alive variables (available at conditional jump instructions)
            foreach (var instruction in iterationList)
            {
                var dataFlow = instruction.DataFlow;
                if (dataFlow == null) continue;

                // Branch and switch conditions decide control flow, so their inputs and their base
                // variables (a[i] gives a) start alive.
                if ((instruction is InstructionNodes.JumpIfFalse) || (instruction is InstructionNodes.Switch))
                {
                    aliveVariables.AddRange(dataFlow.inputs);
                    aliveVariables.AddRange(dataFlow.inputs.Where(IsVariableRef).Select(GetVariableRef));

                    aliveClosures.AddRange(dataFlow.inputs);
                    aliveClosures.AddRange(dataFlow.inputs.Where(IsVariableRef).Select(GetVariableRef));
                }
            }

            // Propagate alive variables
            for (var pass = 0; pass < 2; pass++)
            foreach (var instruction in Enumerable.Reverse(iterationList))
            {
                // Two reverse passes let a use that precedes its definition in list order, as in a
                // loop, mark that definition on the second pass. A nested function's closure
                // variables are kept alive because its body may read them.
                if (instruction.IsFunction())
                {
                    var funcNode = (InstructionNodes.Function)instruction;
                    aliveVariables.AddRange(funcNode.descriptor.closureVars.fields.Keys.Select(ExpressionTreeNodeUtils.MakeVariableRef));
                    continue;
                }

                if (instruction.IsCodeAttribute())
                    continue;

                var dataFlow = instruction.DataFlow;
                if (dataFlow == null) continue;

                if (instruction.Expr.Any(v => v.symbol.IsAssignmentOperator()))
                {
                    // An assignment counts as alive when the base variable of any output is
                    // already alive.
                    var isAlive = dataFlow.outputs.Where(IsVariableRef).Select(GetVariableRef).Any(aliveVariables.Contains);

                    foreach (var sibling in instruction.Expr.Where(n => n.symbol.IsAssignmentOperator()))
                    {
                        string variableName;
                        // A write through an indexer or a field changes the indexed object
                        // (which other names may share), so the base variable and the whole
                        // statement stay alive.
                        if (sibling.children[0].IsArrayIndexer(out variableName) ||
                            (sibling.children[0].symbol.type == SymbolTypes.Array2ndLevelIndexer || sibling.children[0].IsMemberReference()) &&
                            sibling.children[0].children[0].IsVariableRef(out variableName))
                        {
                            aliveVariables.Add(ExpressionTreeNodeUtils.MakeVariableRef(variableName));
                            isAlive = true;
                        }
                    }

                    if (isAlive)
                    {
                        // Liveness flows backwards: for x = y + z with x alive, y and z become
                        // alive.
                        aliveVariables.AddRange(dataFlow.inputs);
                        aliveVariables.AddRange(dataFlow.inputs.Where(IsVariableRef).Select(GetVariableRef));
                    }
                }

                // Only calls whose check is not Unsatisfiable qualify; every variable such a call
                // touches is kept alive.
                foreach (var sibling in instruction.Expr.Where(n => (n.symbol.type == SymbolTypes.MemberFunction 
                    || n.symbol.type == SymbolTypes.Function
                    || n.symbol.type == SymbolTypes.MemberFunction) && FunctionCallHasSideEffects(n, cb, contextProvider) != Validity.Unsatisfiable)
                    ) //if sibling has side-effect
                {
                    aliveVariables.AddRange(CodeBlock.EnumVariableAccesses(sibling).Select(GetVariableRef));
                    if (instruction.Expr.symbol.IsAssignmentOperator())
                    {
                        // Default mode keeps the statement's outputs for any qualifying call,
                        // while Aggressive mode requires a definite Valid.
                        if (mode == Modes.Default || FunctionCallHasSideEffects(sibling, cb, contextProvider) == Validity.Valid)
                        {
                            aliveVariables.AddRange(dataFlow.outputs);
                            aliveVariables.AddRange(dataFlow.outputs.Where(IsVariableRef).Select(GetVariableRef));
                        }
                    }
                }

                // A Referencer node marks the variables under it as used; when it is the
                // assignment target, the outputs stay alive too.
                if (mode == Modes.Default)
                {
                    foreach (var sibling in
                        instruction.Expr.Where(n => n.symbol.type == SymbolTypes.Referencer || n.symbol.type == SymbolTypes.Referencer))
                    {
                        aliveVariables.AddRange(CodeBlock.EnumVariableAccesses(sibling).Select(GetVariableRef));

                        if (sibling.parent != null &&
                            sibling.parent.symbol.IsAssignmentOperator() && 
                            ReferenceEquals(sibling, sibling.parent.children[0]))
                        {
                            aliveVariables.AddRange(dataFlow.outputs);
                            aliveVariables.AddRange(dataFlow.outputs.Where(IsVariableRef).Select(GetVariableRef));
                        }
                    }
                }

                var keyword = instruction as InstructionNodes.Keyword;
                if (keyword != null)
                {
                    switch (keyword.keyword)
                    {
                        // A switch selector and printed or error values are used by the keyword
                        // itself, so its inputs are always alive.
                        case KeywordTypes.KW_SWITCH:
                        case KeywordTypes.KW_PRINT:
                        case KeywordTypes.KW_ERROR:
                            aliveVariables.AddRange(dataFlow.inputs);
                            aliveVariables.AddRange(dataFlow.inputs.Where(IsVariableRef).Select(GetVariableRef));
                            break;
                    }
                }
            }

            // Neutralize global memory barriers
            InstructionNode prevInstr = null;
            foreach (var instruction in iterationList)
            {
                if (instruction.IsFunction())
                    continue;

                // For two adjacent grid barriers, the earlier one is erased; for three in a row,
                // only the last survives.
                if (prevInstr != null && InstructionNodes.Keyword.IsGridBarrier(instruction) && InstructionNodes.Keyword.IsGridBarrier(prevInstr))
                {
                    prevInstr.Erase();
                    prevInstr = instruction;
                    generalChange = true;
                    continue;
                }

                var dataFlow = instruction.DataFlow;
                if (dataFlow != null)
                {
                    // Erases an assignment when every output is a plain variable (or, in
                    // Aggressive mode, a Referencer) and none of their base variables is alive.
                    if (instruction.Expr.symbol.IsAssignmentOperator() &&
                        dataFlow.outputs.All(n => n.symbol.type == SymbolTypes.Variable || (n.symbol.type == SymbolTypes.Referencer && mode == Modes.Aggressive)) &&
                        !dataFlow.outputs.Select(GetVariableRef).Any(aliveVariables.Contains))
                    {
                        // Only plain, non-alive output variables are recorded as dead.
                        Func<ExpressionTreeNode, bool> isJunk = n => n.symbol.type == SymbolTypes.Variable && !aliveVariables.Contains(n);

                        deadVars.AddRange(dataFlow.outputs.Where(isJunk));
                        // A change is reported even when the callback refuses erasure.
                        if (eliminationCallback == null || eliminationCallback(cb, instruction))
                            instruction.Erase();
                        generalChange = true;
                    }
                    else if (instruction.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                        (instruction.Expr.children[0].symbol.type == SymbolTypes.Variable || 
                         instruction.Expr.children[0].symbol.type == SymbolTypes.Variable) && 
                        instruction.Expr.children[1].symbol.type == SymbolTypes.Variable &&
                        instruction.Expr.children[0].GetVariableName() == instruction.Expr.children[1].GetVariableName())
                    {
                        if (eliminationCallback == null || eliminationCallback(cb, instruction))
                            instruction.Erase();
                        generalChange = true;
                    }
                    else if (instruction.Expr.IsCodeAttribute() && dataFlow.inputs.Any(n => deadVars.Contains(n)))
                    {
                        instruction.Erase();
                        generalChange = true;
                    }
                }

                // Nop instructions are not tracked, so barriers separated only by nops still count
                // as adjacent.
                if (!instruction.IsNop())
                    prevInstr = instruction;
            }

            // Removes the nops left in the block and folds that result into the return value.
            generalChange |= cb.EliminateNops(true);

            return generalChange;
        }


        /// <summary>
        /// For any node IsVariableRef accepts, returns a fresh reference built from its variable
        /// name. A member reference recurses into its object, so p.x gives p. Any other node gives
        /// null.
        /// </summary>
        static ExpressionTreeNode GetVariableRef(ExpressionTreeNode x)
        {
            if (IsVariableRef(x)) return ExpressionTreeNodeUtils.MakeVariableRef(x.GetVariableName());
            if (x.IsMemberReference() || x.IsMemberFunction()) return GetVariableRef(x.children[0]);
            if (x.symbol.type == SymbolTypes.Referencer && IsVariableRef(x.children[0])) 
                return GetVariableRef(x.children[0]);

            return null;
        }

        /// <summary>
        /// Accepts Variable, ArrayIndexer, MemberFunction and Referencer nodes.
        /// </summary>
        static bool IsVariableRef(ExpressionTreeNode x)
        {
            return x.symbol.type == SymbolTypes.Variable || 
                x.symbol.type == SymbolTypes.ArrayIndexer ||
                (x.symbol.type == SymbolTypes.MemberFunction || x.symbol.type == SymbolTypes.Referencer);
        }

        /// <summary>
        /// Three-valued answer, where the first matching check wins. Unsatisfiable means the call
        /// is treated as free of side effects, Satisfiable means it may have them, and Valid means
        /// it does.
        /// </summary>
        Validity FunctionCallHasSideEffects(ExpressionTreeNode call, CodeBlock cb, IContextProvider contextProvider)
        {
            if (assumeNoSideEffects)
                return Validity.Unsatisfiable;
            // Function and MemberFunction calls stop here, before any of the argument checks
            // below.
            if (call.symbol.type == SymbolTypes.Function || call.symbol.type == SymbolTypes.MemberFunction)
                return Validity.Satisfiable;
            // Any assignment inside the call's subtree makes it report Valid.
            if (call.Any(arg => arg.symbol.IsAssignmentOperator()))
                return Validity.Valid;
            if (String.IsNullOrEmpty(call.GetFunctionName()))
                return Validity.Unsatisfiable;
            // A call whose arguments are all scalars reports Unsatisfiable.
            if (call.children.All(arg => arg.TypeInfo.IsScalar()))
                return Validity.Unsatisfiable;
            // A name that is also a local variable reports Satisfiable.
            if (contextProvider.LocalVariableExists(call.GetFunctionName()))
                return Validity.Satisfiable;
            
            if (contextProvider.Compiler != null)
            {
                // Built-ins are looked up by name and argument count, and the HasSideEffects flag
                // chooses between Valid and Unsatisfiable.
                var bif = contextProvider.Compiler.LookupBuiltinFunction(call.GetFunctionName(), call.children.Length);
                if (bif != null)
                {
                    if (!bif.type.HasFlag(BuiltInFunctionFlags.HasSideEffects))
                        return Validity.Valid;
                    else return Validity.Unsatisfiable;
                }
            }
            // Unknown functions fall back to Satisfiable.
            return Validity.Satisfiable;
        }
    }
}
