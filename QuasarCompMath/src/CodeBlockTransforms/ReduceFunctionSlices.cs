/*
 * Rewrites expression trees inside a code block through three registered transforms.
 * ReduceFunctionSlices finds function calls used as the left operand of a binary operator whose
 * right operand is a constant integer. It stores each such call in a local variable and makes the
 * operator read that variable, reusing an earlier identical assignment when FindSliceExpr finds
 * one still valid. RemoveTempAccumulationVariables makes no change. UninitToZeros rewrites
 * uninit-style calls on assignment right-hand sides into zero-filling or named allocation calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.Logic;
using Quasar.CompMath.ControlFlow_v1;
using Quasar.CompMath;

namespace Quasar.CompMath.CodeBlockTransforms
{
    [CodeBlockTransform("Reduce Function Slices", "REDUCE_FUN_SLICE")]
    public class ReduceFunctionSlices : ICodeBlockTransform
    {
        #region CodeBlockTransform
        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.None; }
        }
        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        /// <summary>
        /// Example: for op(f(x), 2), a unique local named from "$redslice" is declared with f(x)'s
        /// type info, "$redslice = f(x)" is inserted with ins's line number, and the operand
        /// becomes a reference to that local. Returns true if any operand was replaced.
        /// </summary>
        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {

            var modified = false;
            foreach(var ins in cb.Range.Expressions)
            {
                int index;
                string funcName = null;

                var node = ins.Expr;
                foreach(var subexpr in
                    node.Where(n
                    => n.symbol.type == SymbolTypes.Operator
                    && n.children.Length == 2
                    && n.children[1].IsConstantInt(out index)
                    && n.children[0].IsFunction(out funcName)
                    ))
                {

                    string tempVarName;
                    // Only when no reusable earlier assignment is found is a new local declared
                    // and assigned the call.
                    if (!FindSliceExpr(ins, funcName, subexpr, out tempVarName))
                    {
                        var funcInfo = subexpr.children[0].TypeInfo;
                        var bld = new PostFixExpressionBuilder();
                        bld.variableRef(tempVarName = contextProvider.AddUniqueLocalVariable("$redslice", funcInfo), funcInfo);
                        bld.val(subexpr.children[0]);
                        bld.op(OperatorTypes.OP_ASSIGN, subexpr.children[0].TypeInfo);
                        cb.InsertExpressionInstruction(ins, ins.LineNumber, bld);
                    }
                    // CopyFrom overwrites the call node in place, so the tree held by ins now
                    // reads the local instead of making the call.
                    subexpr.children[0].CopyFrom(ExpressionTreeNodeUtils.MakeVariableRef(tempVarName));
                    modified = true;
                }
            }
            return modified;
        }

        /// <summary>
        /// Walks backward from ins, skipping no-ops, looking for "v = call" where the call equals
        /// node's left operand with types ignored. The search stops at the first instruction that
        /// is not an expression. On success tempVarName is v; otherwise it is null.
        /// </summary>
        bool FindSliceExpr(InstructionNode ins, string funcName, ExpressionTreeNode node, out string tempVarName)
        {
            var cmp = new TypelessExpressionTreeNodeEqualityComparer();
            var written = new HashSet<string>();
            for (var start = ins; ins != null; ins = ins.Previous)
            {
                if (ins.IsNop())
                    continue;
                if (ins.Type != InstructionTypes.II_EXPRESSION)
                    break;
                var expr = ins.Expr;
                // The variables written before the given instruction: a write to one that the call
                // reads ends the search, and a temporary written after "temp = call" is not reused,
                // as either would hold a stale result.
                var writes = ins != start && expr.symbol.IsAssignmentOperator() ?
                    CodeBlock.EnumVariableAccesses(expr.children[0]).Select(ExpressionTreeNodeExt.GetVariableName).ToList() : new List<string>();
                // Example: for "t = f(t)", the written t is read by f(t), so the search ends there
                // instead of matching.
                if (writes.Any(name => CodeBlock.EnumVariableAccesses(node.children[0], name).Any()))
                    break;
                // written holds only names assigned by instructions between this one and ins, so a
                // v reassigned there is rejected.
                if (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN)
                    && expr.children[0].IsVariableRef(out tempVarName)
                    && expr.children[1].IsFunction()
                    && cmp.Equals(expr.children[1], node.children[0])
                    && !written.Contains(tempVarName)
                    )
                    return true;
                written.UnionWith(writes);
            }
            tempVarName = null;
            return false;
        }
        #endregion
    }
    [CodeBlockTransform("Remove temp accumulation variables", "RMTMPACCUM")]
    internal class RemoveTempAccumulationVariables
       : ICodeBlockTransform
    {

        #region CodeBlockTransform Members

        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.None; }
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool modified = false;

            return modified;
        }
        #endregion
    }
    /// <summary>
    /// replaces all uninit() with zeros(), czeros()
    /// </summary>
    [CodeBlockTransform("InitializeMemAllocations", "UNINIT-0")]
    public class UninitToZeros : ICodeBlockTransform
    {
        #region Implementation of ICodeBlockTransform

        /// <summary>
        /// Auto-property with no setter or initializer, so it yields the enum's default value.
        /// </summary>
        public CodeBlockTransformFlags Flags { get; }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            var modified = false;
            // Only the top node of each right-hand side is tested, so nested calls are left alone.
            // Each rewrite keeps the original type info and argument nodes.
            foreach(var assignment in cb.EnumAssignments())
            {
                var rhs = assignment.children[1];
                if(rhs.IsFunction("uninit"))
                {
                    rhs.CopyFrom(ExpressionTreeNodeUtils.MakeFunctionExpr("zeros", rhs.TypeInfo, rhs.children));
                    modified = true;
                }
                else if(rhs.IsFunction("cuninit"))
                {
                    rhs.CopyFrom(ExpressionTreeNodeUtils.MakeFunctionExpr("czeros", rhs.TypeInfo, rhs.children));
                    modified = true;
                }
                else if(rhs.IsFunction("uninit_T"))
                {
                    // The first argument node becomes the called function and the remaining nodes
                    // its arguments, so uninit_T(g, a, b) becomes g(a, b).
                    rhs.CopyFrom(ExpressionTreeNodeUtils.MakeFunctionExpr(rhs.children[0], rhs.TypeInfo, rhs.children.Subarray(1, rhs.children.Length - 1)));
                    modified = true;
                }
            }
            return modified;
        }

        #endregion
    }
}
