/*
 * Removes branches that cannot change control flow and folds switches on constant integers in a
 * code block. A first walk over the range drops jumps that land on the next instruction, and turns
 * a jump-if-false followed by an unconditional jump into a single inverted jump. The same walk
 * deletes whichever side of a jump-if-false its condition rules out, judged by TruthValueSystem
 * after substituting a directly preceding assignment. A switch on a constant keeps only the
 * matching case's instructions. A second walk erases switches left with nothing before their exit
 * jump, and nops are swept only when the constructor asked for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransformAttribute("Eliminate dead branches", "EDB")]
    public class EliminateDeadBranches : ICodeBlockTransform
    {
        public CodeBlockTransformFlags Flags { get { return CodeBlockTransformFlags.None; } }

        /// <summary>
        /// A null warningDelegate silences the empty-branch warnings; eliminate_nops decides
        /// whether erased instructions are swept at the end of Transform.
        /// </summary>
        public EliminateDeadBranches(CodeBlock.ShowWarningDelegate warningDelegate = null, bool eliminate_nops = false)
        {
            showWarning = warningDelegate;
            this.eliminate_nops = eliminate_nops;
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Satisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            InstructionRange range = cb.Range;
            var did_elim = false;
            int intval;

            // The deleting helpers move node forward themselves, so the loop advances explicitly
            // only at its end or just before a continue; it also stops on null.
            for (var node = range.First; node != range.End && node != null; )
            {
                if (node.IsNop())
                {
                    node = node.Next;
                    continue;
                }

                switch (node.Type)
                {
                    case InstructionTypes.II_KEYWORD:
                        // When SkipLocalFunctions returns true it has already moved node through
                        // the ref, so the loop resumes there without advancing again.
                        if (range.SkipLocalFunctions(ref node))
                            continue;
                        break;
                    case InstructionTypes.II_JUMP_LOCAL:
                    case InstructionTypes.II_JUMP_FALSE:
                        {
                            InstructionNode jumpTarget = node.JumpTargets.First();
                            bool isElseAnIf = node.Previous != null && node.Previous.IsTypeDef();

                            // The jump is skipped and node moves on to the next instruction.
                            if (isElseAnIf)
                            {
                                node = node.Next;
                                continue;
                            }

                            // A jump whose target is the very next instruction leads there on both
                            // paths. After deletion, node already points at that next instruction,
                            // which the check below then examines.
                            if (jumpTarget == node.Next)
                            {
                                if (showWarning != null)
                                    showWarning(node.LineNumber, true, "Warning - branch body is empty. Removed the branch for optimization purposes.");
                                
                                cb.DeleteInstructionMoveNext(ref node);
                                did_elim = true;
                            }

                            // Pattern: jf c -> L1; jmp L2; L1: ...; L2: with L2 after the jmp.
                            // Inverting c and redirecting gives jf !c -> L2; L1: ..., which has
                            // the same outcomes: with c true, control falls to the jmp and reaches
                            // L2, and with c false it reaches L1.
                            if (node.Type == InstructionTypes.II_JUMP_FALSE &&
                                node.Next != null && node.Next.Type == InstructionTypes.II_JUMP_LOCAL &&
                                jumpTarget == node.Next.Next && InstructionList.Distance(node.Next, ((JumpAlways)node.Next).JumpTarget) > 0)
                            {
                                // the if is a special case in which we swap the jump targets to remove one uncoditional jump from the code
                                bool jumpStreching = false;
                                // The swap is skipped when any jump between node and L2 has all of
                                // its targets before node.
                                for (var n = node; n != ((JumpAlways)node.Next).JumpTarget; n = n.Next)
                                {
                                    if (n.Type == InstructionTypes.II_JUMP_LOCAL || n.Type == InstructionTypes.II_JUMP_FALSE)
                                        if (n.JumpTargets.All(t => InstructionList.Distance(node, t) < 0))
                                             jumpStreching = true;
                                }

                                if (!jumpStreching)
                                {
                                    node.Expr.UnaryOperation(OperatorTypes.OP_INVERT, node.Expr.TypeInfo);
                                    node.RedirectJumps(jumpTarget, ((JumpAlways)node.Next).JumpTarget);
                                    node.Next.Erase();
                                    // jumpTarget now holds L2. If L2 directly follows the erased
                                    // jmp, the branch body is empty, so node is erased and the
                                    // continue lets the nop check at the top step past it.
                                    jumpTarget = ((JumpAlways)node.Next).JumpTarget;

                                    if (jumpTarget == node.Next.Next)
                                    {
                                        if (showWarning != null)
                                            showWarning(node.LineNumber, true, "Warning - branch body is empty. Removed the branch for optimization purposes.");
                                        node.Erase();
                                        did_elim = true;
                                        continue;
                                    }
                                }
                            }
                        }
                        break;
                }

                if (node.Type == InstructionTypes.II_JUMP_FALSE)
                {
                    ExpressionTreeNode expr = node.Expr;
                    InstructionNode jumpTarget = node.JumpTargets.First();

                    InstructionNodes.Expression prev = node.Previous as InstructionNodes.Expression;
                    string prevName;
                    // A comparison on a variable assigned just before is evaluated on the assigned
                    // value, so t = 5; jf t > 3 is judged as 5 > 3. Only the local copy expr
                    // changes; the jump keeps its own expression.
                    if (prev != null && !node.Previous.IsNop() &&
                        prev.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                        prev.Expr.children[0].IsVariableRef(out prevName) &&
                        expr.symbol.IsComparisonOperator() &&
                        expr.children[0].IsVariableRefWithName(prevName))
                    {
                        PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                        builder.val(prev.Expr.children[1]);
                        builder.val(expr.children[1]);
                        builder.op((OperatorTypes)expr.symbol.value);
                        expr = tvs.SimplifyExpression(builder);
                    }

                    // An always-true condition means the jump is never taken. In the forward case,
                    // elseStart is the target of an unconditional jump just before jumpTarget. The
                    // fold happens when there is no such jump or when its target lies after node.
                    if (TruthValueSystem.IsTrue(expr) == Validity.Valid)
                    {
                        if (IsForwardJump(node))
                        {
                            InstructionNode elseStart = jumpTarget.Previous.Type != InstructionTypes.II_JUMP_LOCAL ? null : ((JumpAlways)jumpTarget.Previous).JumpTarget;
                            if (elseStart == null || InstructionList.Distance(node, elseStart) > 0)
                            {
                                // Deleting the jump makes the following instructions run
                                // unconditionally. Then the closing jump, and everything from it
                                // up to elseStart that it used to skip, are deleted as well.
                                cb.DeleteInstructionMoveNext(ref node);
                                if (elseStart != null && InstructionList.Distance(jumpTarget.Previous, elseStart) > 0)
                                {
                                    InstructionNode it = jumpTarget.Previous;
                                    while (it != elseStart)
                                    {
                                        cb.DeleteInstructionMoveNext(ref it);
                                    }
                                }

                                did_elim = true;
                                continue;
                            }
                        }
                        else
                        {
                            // If the condition is always true, a backward jump-if-false never
                            // fires, so the jump itself is deleted.
                            cb.DeleteInstructionMoveNext(ref node);
                            did_elim = true;
                            continue;
                        }
                    }
                    else if (TruthValueSystem.IsFalse(expr) == Validity.Valid)
                    {
                        // An always-false condition means a forward jump is always taken, so every
                        // instruction from the jump up to its target is deleted.
                        if (IsForwardJump(node))
                        {
                            while (node != jumpTarget)
                            {
                                cb.DeleteInstructionMoveNext(ref node);
                            }
                            did_elim = true;
                            continue;
                        }
                        else
                        {
                            cb.DeleteInstructionMoveNext(ref node);
                            did_elim = true;
                            continue;
                        }
                    }
                }
                else if (node.Type == InstructionTypes.II_SWITCH && node.Expr.IsConstantInt(out intval))
                {
                    // Example: if the constant is 2 and case 2 starts at B followed by jmp exit,
                    // toInsert collects B and that jmp. The switch and everything up to the exit
                    // are then deleted, and B plus a terminator on the jmp's line are inserted
                    // before the exit.
                    Switch switchNode = (Switch)node;
                    Switch.Case caseNode = switchNode.GetCase(new Symbol(intval));

                    if (caseNode != null)
                    {
                        var toInsert = new List<InstructionNode>();
                        var caseExit = switchNode.ExitJump;
                        toInsert.Add(caseNode.JumpTarget);

                        // Collection stops at an unconditional jump to the exit, at the exit
                        // itself, or at the end of the list. The last collected element is dropped
                        // and replaced by a terminator.
                        while (toInsert.Last().Next != null &&
                                (toInsert.Last().Type != InstructionTypes.II_JUMP_LOCAL ||
                                 ((JumpAlways)toInsert.Last()).JumpTarget != caseExit))
                        {
                            if (toInsert.Last().Next == caseExit)
                            {
                                toInsert.Add(caseExit);
                                break;
                            }

                            toInsert.Add(toInsert.Last().Next);
                        }

                        while (node != caseExit)
                        {
                            cb.DeleteInstructionMoveNext(ref node);
                        }

                        var blockToInsert = new InstructionList();
                        foreach (var instr in toInsert.Take(toInsert.Count - 1))
                            blockToInsert.AddLast(instr);
                        blockToInsert.AddTerminator(toInsert.Last().LineNumber);
                        node.List.InsertBefore(node, blockToInsert, true);
                    }
                }

                node = node.Next;
            }

            // Fix unneeded switch terinators
            for (var node = range.First; node != range.End && node != null; )
            {
                if (node.IsNop())
                {
                    node = node.Next;
                    continue;
                }

                switch (node.Type)
                {
                    case InstructionTypes.II_SWITCH:
                        var swtch = ((Switch)node);
                        // A switch whose exit jump follows it directly has no case code left.
                        if (ReferenceEquals(swtch.ExitJump.Previous, swtch))
                        {
                            swtch.Erase();
                        }
                        break;
                    default:
                        break;
                }

                node = node.Next;
            }

            // Erased instructions stay as nops unless eliminate_nops is set, and erasures from the
            // second walk do not affect the return value.
            if (did_elim && eliminate_nops)
                cb.EliminateNops();

            return did_elim;
        }

        /// <summary>
        /// True only for a local or conditional jump whose first target lies after it; every other
        /// instruction type gives false.
        /// </summary>
        private bool IsForwardJump(InstructionNode node)
        {
            if (node.Type != InstructionTypes.II_JUMP_LOCAL && node.Type != InstructionTypes.II_JUMP_FALSE)
            {
                return false;
            }
            InstructionNode jumpTarget = node.JumpTargets.First();
            return InstructionList.Distance(node, jumpTarget) > 0;
        }

        private CodeBlock.ShowWarningDelegate showWarning;

        private bool eliminate_nops;

        /// <summary>
        /// Used only to simplify the substituted comparison built in the first walk; the truth
        /// tests themselves are static calls.
        /// </summary>
        private TruthValueSystem tvs = new TruthValueSystem(new DefaultValidityChecker());
    }
}
