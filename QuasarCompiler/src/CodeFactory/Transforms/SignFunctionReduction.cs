namespace Quasar.Compiler.CodeFactory.Transforms
{
    using System.Collections.Generic;
    using Quasar.Compiler.Expressions;
    using Quasar.Compiler.Logic;

    /// <summary>
    /// Due to the better performance of coalesced memory access, we wish all the threads
    /// in a warp to have the same pattern of computation. To achieve this, we sign-reduce
    /// all the iteration positions to +1.
    /// 
    /// This transformation is also useful because it can move "sign(pos)" out of a loop or conditional
    /// statement (since the resulting value does not depend on the loop variable).
    /// </summary>
    [CodeBlockTransform("Sign function reduction", "SIGNFUNCRED")]
    public class SignFunctionReduction : ICodeBlockTransform
    {
        private InstructionNodes.Function function;

        public SignFunctionReduction(InstructionNodes.Function function)
        {
            this.function = function;
        }

        public CodeBlockTransformFlags Flags { get { return CodeBlockTransformFlags.RequiresBasicBlocks; } }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Satisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool wasTransformed = false;
            bool hasPos = false, hasBlkPos = false, hasBlkDim = false, hasBlkIdx = false, hasBlkCnt = false;
            // Without a function, or for a function that is not a kernel function, all of these
            // flags stay false and only $step or the satisfiability check can reduce sign().
            if (function != null)
            {
                if (function.descriptor.functionType == TypeSystem.FunctionTypes.KernelFunction)
                {
                    foreach (var arg in function.descriptor.inArgs)
                    {
                        hasPos |= arg.name == "pos";
                        hasBlkPos |= arg.name == "blkpos";
                        hasBlkDim |= arg.name == "blkdim";
                        hasBlkIdx |= arg.name == "blkidx";
                        hasBlkCnt |= arg.name == "blkcnt";
                    }
                }
            }

            // Maps each control variable to its most recently assigned right-hand side, and a
            // later assignment overwrites the earlier one.
            Dictionary<string, ExpressionTreeNode> vars = new Dictionary<string, ExpressionTreeNode>();
            foreach (var i in cb.Range.Expressions)
            {
                var expr = i.Expr;

                string varName;
                var sigFunctions = cb.EnumFunctionCalls(expr, "sign", ExpressionTreeNode.VisitingStrategy.ParentFirst);
                
                foreach (var func in sigFunctions)
                {
                    if (func.children.Length == 1)
                    {
                        int index;
                        var arg1 = func.children[0];

                        ExpressionTreeNode vectorExpr;
                        // For example, with @t = [a, b], sign(@t[1]) is analysed as sign(b); an
                        // index outside the vector's range is left untouched.
                        if (arg1.IsArrayIndexer(out varName)
                            && IsControlVariable(varName)
                            && arg1.children[0].IsConstantInt(out index)
                            && vars.TryGetValue(varName, out vectorExpr)
                            && vectorExpr.IsVectorExpr()
                            && (index >= 0 && index < vectorExpr.children.Length))
                        {
                            // eliminate the indirection through the control variable by substitution
                            arg1 = vectorExpr.children[index];
                        }

                        // Only single-index accesses are reduced, and each name counts only when
                        // it is an input argument of the Apply function; otherwise control falls
                        // through to the general check.
                        if (arg1.IsArrayIndexer(out varName)
                            && arg1.children.Length == 1)
                        {
                            switch (varName)
                            {
                                case "pos":
                                    if (!hasPos) break;
                                    func.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
                                    wasTransformed = true;
                                    // This continue moves on to the next sign() call, while break
                                    // only leaves the switch and goes on to the positivity check.
                                    continue;
                                case "blkpos":
                                    if (!hasBlkPos) break;
                                    func.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
                                    wasTransformed = true;
                                    continue;
                                case "blkdim":
                                    if (!hasBlkDim) break;
                                    func.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
                                    wasTransformed = true;
                                    continue;
                                case "blkidx":
                                    if (!hasBlkIdx) break;
                                    func.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
                                    wasTransformed = true;
                                    continue;
                                case "blkcnt":
                                    if (!hasBlkCnt) break;
                                    func.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
                                    wasTransformed = true;
                                    continue;
                                // $step is reduced without checking any argument flag.
                                case "$step":
                                    func.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
                                    wasTransformed = true;
                                    continue;
                            }
                        }

                        // Builds the condition arg1 > 0 in postfix form: the operand first, then
                        // the constant, then the operator.
                        var builder = new PostFixExpressionBuilder();
                        builder.val(arg1);
                        builder.constant(0);
                        builder.op(OperatorTypes.OP_GREATER);

                        // sign() is replaced only when the condition is proved Valid, so it holds
                        // on every path; Satisfiable alone is not enough.
                        if (i.TVS.IsSatisfiable((ExpressionTreeNode)builder) == Validity.Valid)
                        {
                            func.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
                            wasTransformed = true;
                        }
                    }
                }

                if (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN)
                    && expr.children[0].IsVariableRef(out varName)
                    && IsControlVariable(varName))
                {
                    // This is recorded after the sign() calls of the same expression are scanned,
                    // so a sign() on the right-hand side reads the variable's previous value.
                    vars[varName] = expr.children[1];
                }
            }

            return wasTransformed;
        }

        /// <summary>
        /// Names starting with '@' are treated as control variables; this expects varName to be
        /// non-null.
        /// </summary>
        private static bool IsControlVariable(string varName)
        {
            return varName.StartsWith("@");
        }
    }
}
