using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    /// <summary>
    /// Converts expressions with assignment statements so that their parameters are only constants or simple variable references.
    /// (One level of nesting will remain valid.)
    /// </summary>
    [CodeBlockTransform("Simple assignment form", "SAF")]
    public class SimpleAssignmentForm : ICodeBlockTransform
    {
        /// <summary>
        /// If set, expressions containing function calls will be transformed so that
        /// the function-call expression is assigned to a local variable on a different
        /// line, and the original expression only refer to the local variable.
        /// By default, checkpointing is enabled.
        /// </summary>
        public bool EnableCheckpointing = true;

        /// <summary>
        /// Called for each function-call expression node inserted by the checkpointing transform.
        /// </summary>
        /// <param name="ins">Instruction containing the expression</param>
        /// <param name="node">Formerly nested function-call node</param>
        /// <param name="contextProvider">Context provider</param>
        /// <returns>False to break, true to continue</returns>
        public delegate bool CheckpointingCallbackDelegate(InstructionNode ins, ExpressionTreeNode node, IContextProvider contextProvider);

        /// <summary>
        /// Called for each function-call expression node inserted by the checkpointing transform.
        /// May be omitted.
        /// </summary>
        public CheckpointingCallbackDelegate checkpointingCallback = null;

        /// <summary>
        /// Default constructor for checkpointing transform.
        /// </summary>
        public SimpleAssignmentForm() { }

        /// <summary>
        /// Constructor for checkpointing transform registering the specified callback.
        /// </summary>
        /// <param name="callback">Checkpointing callback delegate</param>
        public SimpleAssignmentForm(CheckpointingCallbackDelegate callback)
        {
            checkpointingCallback = callback;
        }

        /// <summary>
        /// Transform flags.
        /// </summary>
        public CodeBlockTransformFlags Flags
        {
            get
            {
                return CodeBlockTransformFlags.RequiresControlDataFlow;
            }
        }

        /// <summary>
        /// <see cref="ICodeBlockTransform.CanBeApplied"/>
        /// </summary>
        public Validity CanBeApplied(CodeBlock/*!*/ cb, IContextProvider/*!*/ contextProvider)
        {
            return Validity.Valid;
        }

        /// <summary>
        /// <see cref="ICodeBlockTransform.Transform"/>
        /// </summary>
        public bool Transform(CodeBlock/*!*/ cb, IContextProvider/*!*/ contextProvider)
        {
            var comparer = new TypelessExpressionTreeNodeEqualityComparer();
            InstructionNodes.Function func = (InstructionNodes.Function)cb.First.Previous;
            bool changed = false;

            // Must run before any temporaries are inserted, so that forward jumps land on a NOP
            // rather than skipping over a new declaration.
            InsertNopsAtForwardJumpTargets(cb);

            foreach (InstructionNode ins in cb.Range.Expressions)
            {
                var expr = ins.Expr;
                // For-loop headers are skipped in both passes, because instructions inserted ahead
                // of them would sit outside the loop.
                if (ins.ControlStructure != null && ins.ControlStructure.Type == ControlStructureTypes.ForLoop)
                    continue;

                // The visit is bottom-up, so the innermost assignments and calls are hoisted first
                // and end up inserted earliest, before the statements that use them.
                expr.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, delegate(ExpressionTreeNode n)
                {
                    string functionName;
                    // An assignment that has a parent is nested inside another expression; a
                    // top-level assignment is left as it is.
                    if (n.symbol.IsAssignmentOperator() && n.parent != null)
                    {
                        // Insert nested assignment to a new variable:
                        PostFixExpressionBuilder peb = new PostFixExpressionBuilder();
                        string varName;
                        QTypeInfo type = n.children[1].TypeInfo;
                        // If the assigned value is already a variable, the assignment is hoisted
                        // unchanged and the node reuses that variable. Otherwise the value is
                        // assigned to a new saf$ temporary, with the original operator applied to
                        // it, and the original assignment is hoisted reading that temporary.
                        if (!n.children[1].IsVariableRef(out varName))
                        {
                            varName = contextProvider.AddUniqueLocalVariable("saf$", type);
                            peb.variableRef(varName, type);
                            peb.val(n.children[1]);
                            peb.op((OperatorTypes)n.symbol.value, type);
                            cb.InsertExpressionInstruction(ins, ins.LineNumber, peb);
                            n.children[1].CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(varName, type));
                            peb = new PostFixExpressionBuilder();
                            peb.val(n);
                        }
                        else
                            peb.val(n);
                        cb.InsertExpressionInstruction(ins, ins.LineNumber, peb);
                        // The hoisted node becomes a reference to the variable, so the enclosing
                        // expression keeps the value of the assignment.
                        n.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(varName, type));
                        changed = true;
                    }
                    else if (EnableCheckpointing && n.IsFunction(out functionName) &&
                        EnumParentNodes(n.parent).Any(ExpressionTreeNodeExt.IsFunction) &&
                        !IsBuiltinFunction(functionName, n.children.Length, contextProvider))
                    {
                        // If the callback returns false, only this node is skipped; the visit goes
                        // on.
                        if (checkpointingCallback != null && !checkpointingCallback(ins, n, contextProvider))
                            return true;

                        FunctionTypeInfo ft = contextProvider.GetLocalVariableType(functionName) as FunctionTypeInfo;
                        QTypeInfo type = n.TypeInfo;
                        string varName = contextProvider.AddUniqueLocalVariable("saf$", type);
                        PostFixExpressionBuilder assignmentAndFunctionCallBuilder = new PostFixExpressionBuilder();
                        assignmentAndFunctionCallBuilder.variableRef(varName, type);
                        assignmentAndFunctionCallBuilder.val(n);
                        assignmentAndFunctionCallBuilder.assign(type);
                        // Insert assignment before expression:
                        cb.InsertExpressionInstruction(ins, ins.LineNumber, assignmentAndFunctionCallBuilder);
                        n.CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(varName, type));
                        changed = true;
                    }
                    return true;
                });
            }

            foreach (InstructionNode ins in cb.Range.Expressions)
            {
                var expr = ins.Expr;
                if (ins.ControlStructure != null && ins.ControlStructure.Type == ControlStructureTypes.ForLoop)
                    continue;
                if (expr.symbol.IsAssignmentOperator())
                {
                    // Check for variables appearing twice on the left side (after optimization):
                    //     A(I) = A(I+1)     =>    A(I) assigned and appears as lvalue
                    //     A = A(I) + 1      =>    A appears as lvalue and rvalue
                    foreach (var targetExpr in EnumExpressionsInAssignment(expr))
                    {
                        // A target counts as self-referencing only if it appears on the right side
                        // somewhere other than as an argument to a dimensions function. With A =
                        // A(I) + 1, A is copied into a saf$ temporary first and the right side
                        // then reads the temporary.
                        if (expr.children[1].Find(n => comparer.Equals(n, targetExpr)).Any(n => !n.IsArgOfDimensionsFunction()))
                        {
                            QTypeInfo type = targetExpr.TypeInfo;
                            string varName = contextProvider.AddUniqueLocalVariable("saf$", type);
                            PostFixExpressionBuilder peb = new PostFixExpressionBuilder();
                            peb.variableRef(varName, type);
                            peb.val(targetExpr);
                            peb.assign(type);
                            ExpressionOptimizer eo = new ExpressionOptimizer();
                            ExpressionTreeNode tgt = targetExpr.DeepCopy();
                            tgt.variables = new OrderedDictionary<string, QTypeInfo>();
                            // The optimizer rule has no variables bound, so the copied target
                            // matches literally and is replaced by the temporary everywhere in the
                            // right side.
                            eo.Add(tgt, 0, eo.ReplaceBy(ExpressionTreeNodeUtils.MakeVariableRef(varName, tgt.TypeInfo)));
                            ExpressionTreeNode rhs = expr.children[1];
                            // The replacement runs on the RNF form of the right side, and the tree
                            // is converted back before the copy is inserted ahead of the
                            // instruction.
                            rhs.ConvertToRNF(null);
                            eo.Process(rhs);
                            rhs.UnconvertToRNF();
                            cb.InsertExpressionInstruction(ins, ins.LineNumber, peb);
                            changed = true;
                        }
                    }
                    // Unpack variable-sized tuple assignments:
                    if (expr.children[0].IsReferencer() && expr.children[1].IsVectorExpr() && expr.children[0].children.Length == expr.children[1].children.Length)
                    {
                        for (int i = 0; i < expr.children[0].children.Length; ++i)
                        {
                            PostFixExpressionBuilder peb = new PostFixExpressionBuilder();
                            peb.val(expr.children[0].children[i]);
                            peb.val(expr.children[1].children[i]);
                            peb.assign(expr.children[0].children[i].TypeInfo);
                            cb.InsertExpressionInstruction(ins, ins.LineNumber, peb);
                        }
                        ins.Erase();
                        changed = true;
                    }
                }
            }
            // The NOPs added above are removed only when something changed.
            if (changed)
                cb.EliminateNops(false);
            return changed;
        }

        /// <summary>
        /// NOPs are required to avoid backward jumps over variable declarations.
        /// </summary>
        private void InsertNopsAtForwardJumpTargets(CodeBlock cb)
        {
            // Find jump targets which appear later in the instruction seq:
            var insLookup = new Dictionary<InstructionNode, int>();
            var tgts = new HashSet<InstructionNode>();
            int index = 0;
            foreach (InstructionNode ins in cb.Range)
                insLookup[ins] = index++;
            index = 0;
            foreach (InstructionNode ins in cb.Range)
            {
                int pos;
                // Local function so the lambda sees the current index; only targets later in the
                // sequence than the jumping instruction are collected, and targets outside
                // cb.Range are ignored.
                bool f(InstructionNode tgt)
                {
                    return insLookup.TryGetValue(tgt, out pos) && pos > index;
                }
                Utils.AddRange(tgts, ins.JumpTargets.Where(f));
                ++index;
            }
            // Replace these jump targets by a NOP:
            foreach (InstructionNode ins in cb.Range)
                if (tgts.Contains(ins))
                {
                    // The jump target is replaced by a clone placed after it, and the erased
                    // original stays in place as the NOP that jumps land on. Erase is assumed to
                    // keep the node's Next link, since ins.Next is read after it.
                    InstructionNode nins = ins.Clone();
                    var bb = ins.BasicBlock;
                    var cs = ins.ControlStructure;
                    var df = ins.DataFlow;
                    ins.Erase();
                    cb.InsertInstruction(ins.Next, nins);
                    // If the clone became the last instruction, the range end is moved so that
                    // later passes still reach it.
                    if (ins.Next == cb.Range.End)
                        cb.Range.Last = cb.Range.End;
                    // The clone takes on the analysis data that was saved before Erase, so the
                    // transform's flag RequiresControlDataFlow still holds for it.
                    nins.BasicBlock = bb;
                    nins.ControlStructure = cs;
                    nins.DataFlow = df;
                }
        }

        /// <summary>
        /// Returns true if the given function is a compiler builtin.
        /// </summary>
        private static bool IsBuiltinFunction(string functionName, int numArgs, IContextProvider contextProvider)
        {
            // With no compiler available, no function counts as builtin, so every nested call may
            // be hoisted.
            if (contextProvider.Compiler == null)
                return false;
            var builtin = contextProvider.Compiler.LookupBuiltinFunction(functionName, numArgs);
            return builtin != null;
        }

        /// <summary>
        /// Enumerates the left-hand side of an assignment expression.
        /// </summary>
        private static IEnumerable<ExpressionTreeNode> EnumExpressionsInAssignment(ExpressionTreeNode expr)
        {
            ExpressionTreeNode left = expr.children[0];
            // A referencer on the left means a tuple target, and each element is returned;
            // otherwise the single target is returned.
            if (left.IsReferencer())
                return left.children;
            else
                return left.ToEnumerable();
        }

        /// <summary>
        /// Enumerates all parent nodes of expr.
        /// </summary>
        private static IEnumerable<ExpressionTreeNode> EnumParentNodes(ExpressionTreeNode expr)
        {
            // Includes expr itself, so the call site passes n.parent to leave out the call node.
            for (; expr != null; expr = expr.parent)
                yield return expr;
        }
    }
}
