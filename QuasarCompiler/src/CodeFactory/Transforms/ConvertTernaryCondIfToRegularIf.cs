/*
 * Rewrites conditional (ternary) expressions into If/else instruction blocks. For each non-nop
 * expression instruction, the outermost ternary is taken. Equal arms with a side-effect-free
 * condition collapse to one arm. Otherwise an If is built whose two branches assign the arms
 * either to the assignment target the ternary already feeds or to a new local that then replaces
 * the ternary. The block is inserted and the code block narrowed to it, so a recursive Transform
 * call lowers ternaries nested in the arms. CanBeApplied reports Satisfiable only when some
 * expression contains a ternary.
 */
namespace Quasar.Compiler.CodeFactory.Transforms
{
    using Quasar.Compiler;
    using Quasar.Compiler.CodeFactory.ControlFlow;
    using Quasar.Compiler.Expressions;
    using Quasar.Compiler.Logic;
    using static Quasar.Compiler.InstructionNodes;
    using Expression = Quasar.Compiler.InstructionNodes.Expression;
    using System;
    using System.Linq;

    [CodeBlockTransformAttribute("Convert Ternary Condition If to regular If", "CVTIF")]
    public class ConvertTernaryCondIfToRegularIf : ICodeBlockTransform
    {
        public CodeBlockTransformFlags Flags { get { return CodeBlockTransformFlags.None; } }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return (cb.EnumExpressions().Any(expr => expr.symbol.IsOperator(OperatorTypes.OP_COND_IF)) ? Validity.Satisfiable : Validity.Unsatisfiable);
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            var res = false;
            bool eliminateNops = false;

            TypelessExpressionTreeNodeEqualityComparer comparer = new TypelessExpressionTreeNodeEqualityComparer();

            foreach (InstructionNode node in cb.Range)
            {
                if (node.Type == InstructionTypes.II_EXPRESSION && !node.IsNop())
                {
                    // Parent-first order yields the outermost ternary. In x = c1 ? (c2 ? a : b) :
                    // d the outer one is found here, and the inner one, moved into a branch, is
                    // left to the recursive call. Only this first ternary is handled per visit of
                    // an instruction.
                    ExpressionTreeNode tern = node.Expr.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ParentFirst)
                                               .FirstOrDefault(n => n.symbol.IsOperator(OperatorTypes.OP_COND_IF));
                    if (tern != null)
                    {
                        Compiler.Unlazify(tern);
                        // When both arms are equal, whatever the types, the ternary is replaced by
                        // that arm and no branch is emitted, unless the condition calls a function
                        // or assigns, since it is then never evaluated.
                        if (comparer.Equals(tern.children[1], tern.children[2]) &&
                            !tern.children[0].Any(n => n.symbol.type == SymbolTypes.Function || n.symbol.type == SymbolTypes.MemberFunction || n.symbol.IsAssignmentOperator() || n.symbol.IsOperator(OperatorTypes.OP_INCREMENT) || n.symbol.IsOperator(OperatorTypes.OP_DECREMENT)))
                        {
                            tern.CopyFrom(tern.children[1]);
                            continue;
                        }

                        // For y = c ? a : b, the branches become y = a and y = b and the original
                        // instruction is erased. In f(c ? a : b), the branches assign a fresh
                        // local whose name is based on tern, and the call becomes f of that local.
                        bool addedTemporaryVariable = !tern.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN);
                        string resultVariable = null;
                        ExpressionTreeNode resultVariableRef;
                        if (addedTemporaryVariable)
                        {
                            resultVariable = contextProvider.AddUniqueLocalVariable("tern", tern.TypeInfo);
                            resultVariableRef = ExpressionTreeNodeUtils.MakeVariableRef(resultVariable, tern.TypeInfo);
                        }
                        else
                        {
                            resultVariableRef = tern.parent.children[0];
                        }

                        var condIf = new If(tern.children[0], node.LineNumber);
                        condIf.Append(new Expression(node.LineNumber,
                            new PostFixExpressionBuilder()
                                .val(resultVariableRef)
                                .val(tern.children[1])
                                .op(addedTemporaryVariable ? OperatorTypes.OP_ASSIGN : (OperatorTypes)tern.parent.symbol.value, tern.TypeInfo)));
                        condIf.AppendElse(node.LineNumber);
                        condIf.Append(new Expression(node.LineNumber,
                            new PostFixExpressionBuilder()
                                .val(resultVariableRef)
                                .val(tern.children[2])
                                .op(addedTemporaryVariable ? OperatorTypes.OP_ASSIGN : (OperatorTypes)tern.parent.symbol.value, tern.TypeInfo)));

                        // PushRange confines the recursive Transform to the inserted If block, and
                        // the finally restores the range even if the recursion throws.
                        cb.PushRange(cb.InsertBlock(node, new CodeBlock(condIf.Range)));
                        try
                        {
                            if (addedTemporaryVariable)
                            {
                                tern.CopyFrom(resultVariableRef);
                            }
                            else
                            {
                                node.Erase();
                                eliminateNops = true;
                            }

                            res |= Transform(cb, contextProvider);
                        }
                        finally
                        {
                            cb.PopRange();
                        }

                        // Any ternary lowered here counts as a change, whatever the recursive call
                        // returned.
                        res = true;
                    }
                }
            }

            // get rid of the eliminated nodes
            if (eliminateNops)
            {
                // The sweep is deferred until the loop over cb.Range is finished, and is only
                // needed when an assignment instruction was erased.
                cb.EliminateNops();
            }

            return res;
        }
    }
}
