using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;

// propagate constant values when possible and clean up afterwards
using System.Diagnostics.Contracts;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    /// <summary>
    /// Propagate constant values when possible and cleanup afterwards.
    /// </summary>
    [CodeBlockTransform("Advanced constant value propagation", "ACVP")]
    internal sealed class AdvancedConstantValuePropagation : ICodeBlockTransform
    {
        public AdvancedConstantValuePropagation()
        {
            
        }

        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.RequiresDataFlow | CodeBlockTransformFlags.RequiresTypeInference; }
        }

        public Logic.Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Logic.Validity.Valid;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            List<InstructionNode> removals = new List<InstructionNode>();

            // Expand compound operations into v = v op n first, so their reads of v are visible to
            // the search below as plain accesses.
            Unatomize(cb);

            // search for constant assignments
            foreach (var bb in cb.EnumBasicBlocks())
            {
                foreach (var ins in bb.Range)
                {
                    if (ins.Expr == null)
                        continue;

                    var expr = ins.Expr;
                    
                    // check if this is an assignment of the form v = t where v is a variable and t is a constant
                    
                    if (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && CodeBlock.IsVariableAssignment(expr) && !contextProvider.IsFunctionParameter(expr.children[0].GetVariableName(), FunctionParameterTypes.InOut))
                    {
                        var simpleAssignment = IsSimpleAssignment(expr);
                        var left = expr.children[0];
                        var right = expr.children[1];

                        string varName = left.GetVariableName();
                        var acv = new Dictionary<string, ExpressionTreeNode>()
                        {
                            { varName, right }
                        };

                        // perform an additional check for multiple accesses in case it's not a simple assignment
                        if (!simpleAssignment && GetVariableAccesses(ins, left, false).Count() > 1)
                            continue;

                        // find any access of the variable
                        bool success = false;

                        // Passing true stops each path at the next redefinition of the variable,
                        // so only uses reached by this assignment are returned. Ordering by line
                        // start handles earlier uses first.
                        foreach (var access in GetVariableAccesses(ins, left, true).OrderBy(n => n.LineNumber.start))
                        {
                            if (access.BasicBlock != bb)
                            {
                                // ignore if is a write operation
                                if (CodeBlock.EnumVariableAccesses(access.Expr, varName).Any(p => p.parent != null && p.parent.symbol.IsAssignmentOperator() && object.ReferenceEquals(p, p.parent.children[0])))
                                {
                                    success = false;
                                    break;
                                }
                            }
                            
                            // try to perform constant substitution
                            if (CodeBlock.SubstituteExpressions(acv, access.Expr, false, false))
                            {
                                // Fold the expression again, since substitution can leave
                                // operations whose operands are all constants.
                                CodeBlock.PrecalculateConstants(access.Expr);
                                success = true;
                            }

                            // abort if this is a write operation now, otherwise produced expression might be invalid
                            if (CodeBlock.EnumVariableAccesses(access.Expr, varName).Any(p => p.parent != null && p.parent.symbol.IsAssignmentOperator() && object.ReferenceEquals(p, p.parent.children[0])))
                                break;

                            // abort if this is a back-assignment or something
                            if (CodeBlock.EnumVariableAccesses(access.Expr).Any(p => p.parent != null && p.parent.symbol.IsAssignmentOperator()))
                            {
                                // Any assignment inside the rewritten access cancels removal, so
                                // the original assignment stays in place.
                                success = false;
                                break;
                            }
                        }

                        // if variable accesses were replaced, remove the const assignment
                        if (success)
                        {
                            // Only reached when at least one substitution happened and no later
                            // check reset success.
                            removals.Add(ins);
                        }
                    }
                }
            }

            // Restore compound operations before removing anything, so the expanded forms never
            // remain in the output.
            Atomize(cb);

            // Removals are collected and applied after enumeration, so the block list is never
            // changed while being iterated.
            foreach (var ins in removals)
            {
                // remove and preserve control flow!
                cb.FastRemoveRange(InstructionRange.Single(ins));
            }

            // Removal can leave nops behind, and they are cleared here.
            cb.EliminateNops();
            return true;
        }

        private static void Unatomize(CodeBlock cb)
        {
            foreach (var expr in cb.EnumAssignments())
            {
                // Only scalar atomic operations whose target is a variable are expanded. Atomize
                // reverses exactly this shape.
                if (Utils_II.IsAtomicOperator((OperatorTypes)expr.symbol.value) && expr.children[0].IsVariableRef() && Utils_II.IsScalar(expr.TypeInfo))
                {
                    UnatomizeScalarOperations.ProcessRoot(expr);
                }
            }
        }

        private static void Atomize(CodeBlock cb)
        {
            // re-atomize above uncatomized expressions
            foreach (var expr in cb.EnumAssignments())
            {
                // Matches v = v op n, where op is in the atomizable range, the left operand is the
                // same variable as the target, and the type is scalar.
                if (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                    expr.children[0].IsVariableRef() &&
                    expr.children[1].symbol.type == SymbolTypes.Operator &&
                    IsAtomizableOperator((OperatorTypes)expr.children[1].symbol.value) &&
                    expr.children[1].children[0].IsVariableRef() &&
                    expr.children[1].children[0].GetVariableName() == expr.children[0].GetVariableName() &&
                    Utils_II.IsScalar(expr.TypeInfo)) // atomics not supported for vectors
                {
                    // this is a sloppy generated atomic operation (v = v op n)
                    var atomOp = Utils_II.ToAtomic((OperatorTypes)expr.children[1].symbol.value);
                    var type = expr.TypeInfo;

                    // Rebuilds the node as v atomOp n. For example, v = v + 3 becomes the atomic
                    // add of 3 to v.
                    var pb = new PostFixExpressionBuilder();
                    pb.val(expr.children[0]);
                    pb.val(expr.children[1].children[1]);
                    pb.op(atomOp, type);

                    expr.CopyFrom(pb);
                }
            }

        }

        private static bool IsAtomizableOperator(OperatorTypes op)
        {
            // Depends on the declaration order of OperatorTypes, so every operator from add
            // through notequal counts as atomizable.
            return op >= OperatorTypes.OP_ADD &&
                   op <= OperatorTypes.OP_NOTEQUAL;
        }

        /// <summary>
        /// Indicates if this expression can be safely substituted.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static bool IsSimpleAssignment(ExpressionTreeNode node)
        {
            if (CodeBlock.IsVariableAssignment(node) && node.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
            {
                var src = node.children[1];

                // simple constant assignment, or component-based (no function calls or variable refs)
                if (src.symbol.type == SymbolTypes.Scalar ||
                    src.symbol.type == SymbolTypes.MemberReference ||
                    src.symbol.type == SymbolTypes.TypeCheck)
                {
                    return true;
                }
                else if (src.symbol.type == SymbolTypes.CellArrayConstructor && src.children.All(s => s.symbol.type == SymbolTypes.Scalar) && ((string)src.symbol.value != string.Empty || src.children.All(s => s.symbol.type == SymbolTypes.Scalar)))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Enumerates all direct accesses to a given variable over all possible control flows.
        /// </summary>
        /// <param name="ins"></param>
        /// <param name="expr"></param>
        /// <returns></returns>
        public static IEnumerable<InstructionNode> GetVariableAccesses(InstructionNode ins, ExpressionTreeNode expr, bool stopAtDependency)
        {
            // enumerate variables following this node
            foreach (var i in new InstructionRange(ins.Next, ins.BasicBlock.Last))
            {
                var node = i.DataFlow;

                if (node == null)
                    continue;

                // The input check comes before the output check, so an instruction that both reads
                // and writes the variable is returned and also ends the path.
                if (node.inputs.Contains(expr))
                    yield return i;

                if (stopAtDependency && node.outputs.Contains(expr))
                    yield break;
            }

            // follow successors
            var bb = ins.BasicBlock;
            // A loop back to the start block rescans it only up to ins, so reads of the
            // variable before ins in that block are found as well.
            var checkedSuccessors = new HashSet<BasicBlock>();
            var queue = new Queue<BasicBlock>();
            foreach (var s in bb.Successors)
                if (!checkedSuccessors.Contains(s))
                    queue.Enqueue(s);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // A block is marked when it is dequeued, not when it is queued.
                checkedSuccessors.Add(current);
                bool stop = false;

                foreach (var i in current.Range)
                {
                    if (current == bb && object.ReferenceEquals(i, ins))
                    {
                        stop = true;
                        break;
                    }

                    var node = i.DataFlow;

                    if (node == null)
                        continue;

                    if (node.inputs.Contains(expr))
                        yield return i;

                    // A redefinition blocks only this path. Other queued blocks are still
                    // searched.
                    if (stopAtDependency && node.outputs.Contains(expr))
                    {
                        stop = true;
                        break;
                    }
                }

                // check any successors unless wer'e a blocking instruction
                if (!stop)
                {
                    foreach (var s in current.Successors)
                        if (!checkedSuccessors.Contains(s))
                            queue.Enqueue(s);
                }
            }
        }

    }
}
