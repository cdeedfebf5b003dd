/*
 * Rebuilds structured control flow from a code block's flat instruction list. It turns patterns of
 * conditional and unconditional jumps into a tree of loops, if/elseif/else chains, switches and
 * plain-instruction blocks, rooted at the analyzer itself. The constructor numbers the
 * instructions and marks targets of backward conditional jumps as repeat-loop heads. Analyze then
 * walks a range and recurses into each recognized body with a narrower range, sharing the index
 * map, the repeat markers and the map from each structure to its end instruction. ToString prints
 * the finished tree as indented pseudo-code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.Compiler.Logic;
using Quasar.Compiler.CodeFactory.Transforms;

namespace Quasar.CompMath.ControlFlow_v1
{
    public class LegacyControlFlowAnalyzer
        : ControlStructureContainer
    {
        /// <summary>
        /// Example: for five instructions the map gives them 0 to 4 and range.End gets 5. A
        /// conditional at 4 targeting 1 then marks instruction 1 as a repeat-loop head before
        /// Analyze runs.
        /// </summary>
        public LegacyControlFlowAnalyzer(CodeBlock codeBlock)
        {
            // create index translator
            var indexTranslator = new Dictionary<InstructionNode, int>();
            var endInstructions = new Dictionary<ControlStructure, InstructionNode>();
            int index = 0;
            foreach (var ins in codeBlock.Range)
                indexTranslator[ins] = index++;
            // Giving End an index lets jumps to the end of the range be looked up. repeatMarker
            // has no slot for it, and the end < start test keeps it from being indexed.
            indexTranslator[codeBlock.Range.End] = index++;

            // analyze loops
            var repeatMarker = new int[codeBlock.Range.Count()];
            // Scanning bottom-up, the conditional furthest down claims a shared target first, so
            // earlier ones see a nonzero marker and are ignored. The value is the conditional's
            // index plus one, so zero means unmarked. For example, a conditional at 7 jumping back
            // to 2 sets repeatMarker[2] = 8.
            foreach (var ins in codeBlock.Range.Reverse())
                if (ins.Type == InstructionTypes.II_JUMP_FALSE)
                {
                    int start, end;
                    if (indexTranslator.TryGetValue(ins, out start)
                        && indexTranslator.TryGetValue(((JumpIfFalse)ins).JumpTarget, out end)
                        && end < start
                        && repeatMarker[end] == 0)
                        repeatMarker[end] = start + 1;
                }
            Analyze(this, codeBlock, codeBlock.Range, indexTranslator, endInstructions, repeatMarker);
        }

        /// <summary>
        /// Consecutive expression and keyword instructions collect in ib, which is flushed as one
        /// block whenever a structure begins and at the end. Each structure is added to parent and
        /// its body analyzed recursively. ins0 is then set so that the loop's Next step lands on
        /// the instruction after the structure.
        /// </summary>
        void Analyze(ControlStructure parent, CodeBlock codeBlock, InstructionRange range, Dictionary<InstructionNode, int> indexTranslator, Dictionary<ControlStructure,InstructionNode> endInstruction, int[] repeatMarker)
        {
            InstructionBlock ib = null;
            for (var ins0 = range.First;  ins0 != range.End && ins0 != null; ins0 =  ins0.Next)
            {
                if(ins0.IsNop())
                    continue;

                int index;
                if (indexTranslator.TryGetValue(ins0, out index) && repeatMarker[index] > 0)
                {
                    // repeat loop
                    var m = repeatMarker[index];
                    // The stored value is one more than the conditional's index, so ElementAt(m - 1)
                    // yields the conditional itself.
                    var repeatEnd = codeBlock.Range.ElementAt(m - 1);
                    AppendBlock(parent, ref ib);
                    var b3 = new WhileLoop();
                    b3.isRepeatLoop = true;
                    // The tree gets deep copies of the condition expressions rather than the
                    // instructions' own nodes.
                    b3.condition = repeatEnd.Expr.DeepCopy();
                    b3.conditionLineNumber = repeatEnd.LineNumber;
                    parent.Add(b3);
                    endInstruction[b3] = repeatEnd;
                    // The body starts at this same instruction, so its marker is cleared first.
                    repeatMarker[index] = 0;
                    // The body runs up to the instruction before repeatEnd; scanning then resumes
                    // after repeatEnd.
                    Analyze(b3, codeBlock, new InstructionRange(ins0, repeatEnd.Previous), indexTranslator, endInstruction, repeatMarker);
                    ins0 = repeatEnd;
                }
                else
                {
                    // Definitions are jumped over. A function goes to its exit jump; a type
                    // definition goes to its exit jump if it has one, and otherwise moves one
                    // step. The loop repeats while another definition follows, and the instruction
                    // reached is then handled normally.
                    while (ins0.IsFunction() || ins0.IsTypeDef())
                    {
                        var func =  ins0 as Compiler.InstructionNodes.Function;
                        if (func != null)
                        {
                            while (ins0 != func.ExitJump)
                                ins0 = ins0.Next;
                        }
                        else
                        {
                            var typeDef = ins0 as Compiler.InstructionNodes.TypeDef;
                            if (typeDef != null && typeDef.HasExitJump)
                            {
                                while (ins0 != typeDef.ExitJump)
                                    ins0 = ins0.Next;
                            }
                            else
                                ins0 = ins0.Next;
                        }
                    }
                    ForLoop forLoop;
                    if (ForLoop.RecognizeForLoop(ins0, out forLoop))
                    {
                        // If the loop's start is the previous instruction, it was already cloned
                        // into the pending block as a plain expression, so it is removed to avoid
                        // emitting it twice.
                        if (forLoop.start == ins0.Previous)
                            ib.Remove(ib.Last);
                        AppendBlock(parent, ref ib);
                        parent.Add(forLoop);
                        endInstruction[forLoop] = forLoop.end;
                        // The body leaves out the two instructions before end. Setting ins0 to
                        // end.Previous makes end the next instruction scanned.
                        Analyze(forLoop, codeBlock, new InstructionRange(forLoop.body, forLoop.end.Previous.Previous), indexTranslator, endInstruction, repeatMarker);
                        ins0 = forLoop.end.Previous;
                    }
                    else
                    {
                        switch (ins0.Type)
                        {
                            case InstructionTypes.II_EXPRESSION:
                            case InstructionTypes.II_KEYWORD:
                                if (ib == null) ib = new InstructionBlock();
                                ib.AddLast(ins0.Clone());
                                break;
                            case InstructionTypes.II_JUMP_FALSE:
                            {
                                var condnode = ins0.Expr;
                                var insIf = (JumpIfFalse)ins0;
                                var insElse = insIf.JumpTarget;
                                int insElseIndex;

                                // While pattern: the conditional jumps forward by more than two,
                                // and the instruction before its target jumps back to the
                                // conditional. Example: "10: jump if false to 15", body 11 to 13,
                                // "14: jump to 10" gives a WhileLoop over 11 to 13 with end
                                // instruction 15.
                                if (indexTranslator.TryGetValue(ins0, out index) && indexTranslator.TryGetValue(insElse, out insElseIndex) && insElseIndex > index + 2
                                    && insElse.Previous.Type == InstructionTypes.II_JUMP_LOCAL
                                    && object.ReferenceEquals(((JumpAlways)insElse.Previous).JumpTarget, ins0)
                                    )
                                {
                                    // while block
                                    AppendBlock(parent, ref ib);
                                    var whileNode = new WhileLoop();
                                    whileNode.condition = condnode.DeepCopy();
                                    whileNode.conditionLineNumber = ins0.LineNumber;
                                    parent.Add(whileNode);
                                    endInstruction[whileNode] = insElse;
                                    // The body stops before the back jump. ins0 is set to that
                                    // jump so that insElse is scanned next.
                                    Analyze(whileNode, codeBlock, new InstructionRange(ins0.Next, insElse.Previous.Previous), indexTranslator, endInstruction, repeatMarker);
                                    ins0 = insElse.Previous; // goto
                                }
                                else if (indexTranslator.TryGetValue(ins0, out index) && indexTranslator.TryGetValue(insElse, out insElseIndex) && insElseIndex > index)
                                {
                                    // ifblock
                                    AppendBlock(parent, ref ib);
                                    var ifNode = new IfBlock();
                                    parent.Add(ifNode);
                                    var ifBranch = new ControlStructureContainer();
                                    ifNode.AddBranch(condnode.DeepCopy(), ifBranch, ins0.LineNumber);
                                    // The range ends at insElse.Previous inclusive, so a jump to
                                    // the chain's exit falls inside the branch and emits nothing
                                    // there.
                                    Analyze(ifBranch, codeBlock, new InstructionRange(ins0.Next, insElse.Previous), indexTranslator, endInstruction, repeatMarker);
                                    ins0 = insElse;

                                    // elifs
                                    InstructionNode exitIns = null;
                                    var possibleExitJump= insElse.Previous as JumpAlways;
                                    // The jump before the else target counts as the chain's exit
                                    // when the range is unbounded. Otherwise it counts when both
                                    // Distance checks are non-negative: from its target to
                                    // range.End, and from the jump to its target.
                                    if (possibleExitJump != null && (
                                        (range.End == null) || (
                                        InstructionList.Distance(possibleExitJump.JumpTarget, range.End) >= 0
                                        && InstructionList.Distance(possibleExitJump, possibleExitJump.JumpTarget) >= 0)))
                                        exitIns = possibleExitJump.JumpTarget;

                                    int exitInsIndex;
                                    // Each further branch is a conditional at the current else
                                    // target, preceded by a jump to the same exit, with the exit
                                    // more than two past the previous conditional. Its body runs
                                    // to just before its own target.
                                    while (
                                        insElse.Type== InstructionTypes.II_JUMP_FALSE
                                        && insElse.Previous.Type == InstructionTypes.II_JUMP_LOCAL
                                        && object.ReferenceEquals(((JumpAlways)insElse.Previous).JumpTarget, exitIns)
                                        && indexTranslator.TryGetValue(exitIns, out exitInsIndex) && exitInsIndex > index + 2
                                        )
                                    {
                                        // next elseif
                                        ins0 = insElse;
                                        index = indexTranslator[ins0];
                                        condnode = ins0.Expr;
                                        insElse = insElse.JumpTargets.First();
                                        indexTranslator.TryGetValue(insElse, out insElseIndex);

                                        ifBranch = new ControlStructureContainer();
                                        ifNode.AddBranch(condnode.DeepCopy(), ifBranch, ins0.LineNumber);
                                        Analyze(ifBranch, codeBlock, new InstructionRange(ins0.Next, insElse.Previous), indexTranslator, endInstruction, repeatMarker);
                                    }
                                    // A final else exists when the last target is preceded by a
                                    // jump to the exit and the exit lies beyond that target. The
                                    // else body then runs from that target to just before the
                                    // exit.
                                    if (insElse.Previous.Type == InstructionTypes.II_JUMP_LOCAL
                                        && object.ReferenceEquals(((JumpAlways)insElse.Previous).JumpTarget, exitIns)
                                        && indexTranslator.TryGetValue(exitIns, out exitInsIndex) && exitInsIndex > insElseIndex)
                                    {
                                        // if... else...
                                        bool exitingLoop = false;
                                        // If the exit is the end instruction of an enclosing for
                                        // or while loop, the jump leaves that loop rather than
                                        // skipping an else. No else branch is built, and scanning
                                        // resumes at the last target.
                                        for (var cs = parent; cs != null; cs = cs.parent)
                                            if (cs.Type == ControlStructureTypes.ForLoop || cs.Type == ControlStructureTypes.WhileLoop)
                                                if (object.ReferenceEquals(exitIns, endInstruction[cs]))
                                                    exitingLoop = true;

                                        ins0 = insElse;
                                        insElse = ((JumpAlways)insElse.Previous).JumpTarget;

                                        if (!exitingLoop)
                                        {
                                            ifBranch = new ControlStructureContainer();
                                            ifNode.AddElseBranch(ifBranch, ins0.LineNumber);
                                            Analyze(ifBranch, codeBlock, new InstructionRange(ins0, insElse.Previous), indexTranslator, endInstruction, repeatMarker);
                                            // Resuming at the instruction before the exit makes
                                            // the exit the next one scanned.
                                            ins0 = insElse.Previous;
                                        }
                                        else
                                            ins0 = ins0.Previous;
                                    }
                                    else
                                    {
                                        // With no else, scanning resumes at the last branch's
                                        // target within this range.
                                        ins0 = ins0.Previous;
                                    }
                                    // ifblock end
                                }
                                else
                                {
                                    // unrecognized jump
                                    break;
                                }
                            }
                            break;
                            // Unconditional jumps add nothing, since loops and branches consume
                            // theirs through the patterns above. A conditional fitting no pattern
                            // is likewise skipped.
                            case InstructionTypes.II_JUMP_LOCAL:
                                break;
                            case InstructionTypes.II_SWITCH:
                            {
                                // The last entry of cases forms the final section, running to just
                                // before the exit jump. The other entries are grouped into runs
                                // that share a jump target.
                                var swNode = (Compiler.InstructionNodes.Switch)ins0;
                                var cSw = new Switch(swNode.Expr, swNode.LineNumber);
                                AppendBlock(parent, ref ib);
                                parent.Add(cSw);
                                endInstruction[cSw] = swNode.ExitJump;

                                int i = 0;
                                // Each run records only its first case's value. Its body runs from
                                // the run's target to just before the next run's target, minus a
                                // trailing unconditional jump. Example: A and B to L1, C to L2,
                                // last entry to L3 give values [A, C] and three children.
                                while (i < swNode.cases.Count - 1)
                                {
                                    int j = i;
                                    while (j < swNode.cases.Count - 1 && swNode.cases[i].JumpTarget == swNode.cases[j].JumpTarget)
                                        j++;
                                    cSw.caseValues.Add(swNode.cases[i].Value);
                                    var c2 = new ControlStructureContainer();
                                    cSw.children.Add(c2);
                                    Analyze(c2, codeBlock, new InstructionRange(swNode.cases[i].JumpTarget, swNode.cases[j].JumpTarget.Previous is JumpAlways ? swNode.cases[j].JumpTarget.Previous.Previous : swNode.cases[j].JumpTarget.Previous), indexTranslator, endInstruction, repeatMarker);
                                    i = j;
                                }
                                var c = new ControlStructureContainer();
                                cSw.children.Add(c);
                                Analyze(c, codeBlock, new InstructionRange(swNode.cases[swNode.cases.Count-1].JumpTarget, swNode.ExitJump.Previous), indexTranslator, endInstruction, repeatMarker);
                                // This makes the exit jump the next instruction scanned.
                                ins0 = swNode.ExitJump.Previous;
                            }
                            break;
                            default:
                                throw new NotImplementedException();
                        }
                    }
                }

            }
            AppendBlock(parent, ref ib);
        }
        /// <summary>
        /// A null block adds nothing. Otherwise the block is added and the reference cleared, so
        /// later plain instructions start a new block.
        /// </summary>
        static void AppendBlock(ControlStructure parent, ref InstructionBlock block)
        {
            if (block != null)
            {
                parent.Add(block);
                block = null;
            }
        }

        /// <summary>
        /// Prints one tab per nesting level: if/elseif/else/endif, for and while closed by end,
        /// repeat closed by until, switch, and each block's instructions.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            int indent = -1;


            ControlStructure.VisitorDelegate<ControlStructure> beforeSubs = null;
            beforeSubs = node =>
            {
                // Containers print nothing and return true so their children are still visited.
                if(node.Type == ControlStructureTypes.Container)
                    return true;

                sb.Append(new string('\t', indent));

                switch(node.Type)
                {
                    case ControlStructureTypes.IfBlock:
                        var ifb = (IfBlock)node;
                        for (int i = 0; i < ifb.conditions.Count; i++)
                        {
                            if (i > 0)
                            {
                                sb.Append(new string('\t', indent));
                                sb.Append("else");
                            }
                            sb.AppendLine($"if {ifb.conditions[i].ToString(false, false, true)}");
                            indent++;
                            // An if block prints and visits each branch itself, then returns false
                            // so that its children are not walked a second time.
                            ifb.children[i].Visit(ControlStructure.VisitingStrategy.ParentFirst, beforeSubs);
                            indent--;
                        }
                        if (ifb.hasElseBlock)
                        {
                            sb.Append(new string('\t', indent));
                            sb.AppendLine("else");
                            indent++;
                            ifb.children[ifb.children.Count-1].Visit(ControlStructure.VisitingStrategy.ParentFirst, beforeSubs);
                            indent--;
                        }
                        sb.Append(new string('\t', indent));
                        sb.AppendLine("endif");
                    return false;
                    case ControlStructureTypes.ForLoop:
                        var fl = (ForLoop)node;
                        // Prints "for i=lo..hi", or "for i=lo..step..hi" when a step exists.
                        if (fl.stepValue == null)
                            sb.AppendFormat("for {0}={1}..{2}", fl.iteratorNode, fl.lowerboundNode.ToString(false, false, true), fl.upperboundNode.ToString(false, false, true));
                        else
                            sb.AppendFormat("for {0}={1}..{2}..{3}", fl.iteratorNode, fl.lowerboundNode.ToString(false, false, true), fl.stepValue, fl.upperboundNode.ToString(false, false, true));
                        sb.AppendLine();
                        break;
                    case ControlStructureTypes.RepeatLoop:
                        sb.AppendLine("repeat");
                        break;
                    case ControlStructureTypes.WhileLoop:
                        sb.AppendFormat("while {0}", ((WhileLoop)node).condition.ToString(false, false, true));
                        sb.AppendLine();
                        break;
                    case ControlStructureTypes.Switch:
                        sb.AppendFormat("switch {0}", ((Switch)node).condition.ToString(false, false, true));
                        sb.AppendLine();
                        break;
                    case ControlStructureTypes.InstructionBlock:
                        var ib = (InstructionBlock)node;
                        bool firstrun = true;
                        // The first line follows the tabs written above; later lines write their
                        // own.
                        foreach (var ins in ib)
                        {
                            if (!firstrun)
                                sb.Append(new string('\t', indent));
                            firstrun = false;
                            sb.AppendLine(ins.ToString());
                        }
                        break;
                    default:
                        throw new NotImplementedException();
                }
                return true;
            };

            // The third callback only raises indent. The fourth lowers it and writes the closing
            // "until" for repeat loops and "end" for for and while loops.
            this.Visit(ControlStructure.VisitingStrategy.ParentFirst, beforeSubs, node=>indent++, node=>
            {
                indent--;
                switch(node.Type)
                {
                    case  ControlStructureTypes.RepeatLoop:
                        sb.Append(new string('\t', indent));
                        sb.AppendFormat("until {0}", ((WhileLoop)node).condition);
                        sb.AppendLine();
                        break;
                    case ControlStructureTypes.ForLoop:
                    case ControlStructureTypes.WhileLoop:
                        sb.Append(new string('\t', indent));
                        sb.AppendLine("end");
                        break;
                } 
            });

            return sb.ToString();
        }
        /// <summary>
        /// Calls to this method are compiled only when DEBUG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void DebugPrint()
        {
        }

    }
}
