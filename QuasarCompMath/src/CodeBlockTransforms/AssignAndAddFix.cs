/*
 * Within each basic block, merges a plain assignment followed by `+=` updates of the same variable
 * into one assignment of the summed right-hand sides, and erases pending assignments that are
 * overwritten before any read. Transform scans the block keeping, for each variable, a chain of
 * pending assignment nodes. A read of that variable, or a write to a variable the chain reads,
 * closes the chain, and chains of two or more nodes go to MergeAssignments. MergeAssignments
 * writes the sum into the chain's last node and erases the others. Transform returns whether
 * anything changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.Logic;
using Quasar.CompMath.ControlFlow_v1;
using Quasar.TypeSystem;

namespace Quasar.CompMath.CodeBlockTransforms
{
    [CodeBlockTransformAttribute("Assign and add fix", "+=FIX")]
    internal class AssignAndAddFix : ICodeBlockTransform
    {
        public CodeBlockTransformFlags Flags
        {
            // The scan works one basic block at a time, so a chain never crosses a branch or a
            // join.
            get { return CodeBlockTransformFlags.RequiresBasicBlocks; }
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            var apply = false;
            foreach (var bb in cb.EnumBasicBlocks())
            {
                // Name to pending chain: the first node is an `=`, the rest are `+=` to the same
                // name, with no read of it in between.
                var variables = new MultiDictionary<string, InstructionNode>();

                cb.PushRange(bb.Range);

                foreach (var n in bb.Range.Where(n => n.Expr != null))
                {
                    var expr = n.Expr;
                    if (IsVariableAssignment(expr))
                    {
                        var name = expr.children[0].GetVariableName();
                        // A write to a variable that another chain reads ends that chain: its sum
                        // is taken before the write.
                        foreach (var chain in variables.Where(kv => kv.Key != name && kv.Value.Any(v => CodeBlock.EnumVariableAccesses(v.Expr.children[1], name).Any())).ToList())
                        {
                            // Merging moves the right-hand sides into the chain's last node, which
                            // still lies before this write, so they keep reading the old value.
                            if (chain.Value.Count >= 2)
                            {
                                MergeAssignments(chain.Key, chain.Value);
                                apply = true;
                            }
                            variables.Remove(chain.Key);
                        }


                        // Chains of variables this statement reads are closed first, so in `x = a;
                        // x += b; y = x` the read sees `x = a + b`.
                        foreach (var var in CodeBlock.EnumVariableAccesses(expr.children[1]))
                        {
                            var nm = var.GetVariableName();
                            List<InstructionNode> varNodes;
                            if (variables.TryGetValue(nm, out varNodes) && varNodes.Count >= 2)
                            {
                                MergeAssignments(nm, varNodes);
                                apply = true;
                            }
                            variables.Remove(var.GetVariableName());
                        }
                        // Looked up after the reads, so a chain that this statement reads is not
                        // erased or extended by it.
                        List<InstructionNode> nodes;
                        var assigned = variables.TryGetValue(name, out nodes);

                        // A new plain assignment with no read in between makes the pending chain
                        // dead: `x = a; x += b; x = c` erases both earlier nodes and starts a new
                        // chain at `x = c`.
                        if (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                        {
                            // discard previous assignments
                            if (assigned)
                            {
                                nodes.ForEach(ass => ass.Erase());
                                apply = true;
                                nodes.Clear();
                            }
                            variables.Add(name, n);
                        }
                        else if (assigned && expr.symbol.IsOperator(OperatorTypes.OP_ADD_ASSIGN) &&
                                 nodes[0].Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                        {
                            nodes.Add(n);
                        }
                    }
                    else
                    {
                        // Any other statement that accesses a variable closes that variable's
                        // chain, merging it if it has at least two nodes.
                        foreach (var var in CodeBlock.EnumVariableAccesses(expr))
                        {
                            List<InstructionNode> varNodes;
                            var assigned = variables.TryGetValue(var.GetVariableName(), out varNodes);
                            if (assigned && varNodes.Count >= 2)
                            {
                                MergeAssignments(var.GetVariableName(), varNodes);
                                apply = true;
                            }

                            variables.Remove(var.GetVariableName());
                        }
                    }
                }

                // At the end of the block, single-node chains need no change; every remaining
                // chain is merged.
                variables.RemoveWhere((item, list) => list.Count < 2);

                foreach (var kv in variables)
                {
                    var name = kv.Key;
                    var nodes = kv.Value;

                    MergeAssignments(name, nodes);
                    apply = true;
                }

                cb.PopRange();
            }
            // EliminateNops runs only when something was erased or rewritten.
            if (apply) cb.EliminateNops();
            return apply;
        }

        /// <summary>
        /// Builds the postfix form `varName rhs0 rhs1 + rhs2 + ... assign`, so `x = a; x += b; x +=
        /// c` becomes `x = a + b + c` in the third node, with the first two erased. Callers pass
        /// the nodes in program order, with at least two of them.
        /// </summary>
        static void MergeAssignments(string varName, List<InstructionNode> nodes)
        {
            var tyInf = nodes[0].Expr.TypeInfo;
            var lhsIdx = 0;

            string funcName;
            var expr = new PostFixExpressionBuilder();

            expr.variableRef(varName, tyInf);
            for (var i = 0; i < nodes.Count; i++)
            {
                // A leading allocation call whose type matches the next node's target is dropped,
                // and the sum starts at the next node. Because lhsIdx advances with i, a run of
                // such leading allocations can be dropped, while the Count check keeps the last
                // node.
                if (i == lhsIdx && nodes[i].Expr.children[1].IsFunction(out funcName) && AutoDiffProvider.IsAllocationFunction(funcName) &&
                    nodes.Count > lhsIdx + 1 && nodes[i].Expr.children[1].TypeInfo.Equals(nodes[i + 1].Expr.children[0].TypeInfo))
                {
                    // remove function allocation:
                    nodes[i].Erase();
                    lhsIdx++;
                }
                else
                {
                    expr.val(nodes[i].Expr.children[1]);
                    // The first kept term gets no addition, so it becomes the starting operand of
                    // the sum.
                    if (i > lhsIdx) expr.op(OperatorTypes.OP_ADD);
                  

                    // The last node is kept, because it receives the merged expression.
                    if (i < nodes.Count - 1)
                        nodes[i].Erase();
                }
            }
            expr.assign(tyInf);

            ExpressionTreeNode reduced = expr;
            // Constants are folded before the result replaces the last node's expression.
            CodeBlock.PrecalculateConstants(reduced);
            nodes[nodes.Count - 1].Expr.CopyFrom(reduced);
        }

        static bool IsVariableAssignment(ExpressionTreeNode expr)
        {
            return (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) || expr.symbol.IsOperator(OperatorTypes.OP_ADD_ASSIGN)) && 
                (expr.children[0].IsVariableRef() || expr.children[0].IsVariableDecl());
        }
    }
}
