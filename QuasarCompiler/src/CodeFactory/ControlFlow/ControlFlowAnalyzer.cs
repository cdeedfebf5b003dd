/*
 * Builds a tree of control structures (repeat, while and for loops, if/else-if/else chains,
 * switch, try and sync markers) over a linear instruction range by matching jump patterns. The
 * public entry numbers every instruction in its Marker field and records backward conditional
 * jumps per target position. It then creates a root container over the whole range and walks it
 * recursively. Each recognised structure is added to its parent, tagged onto its instructions and
 * walked again for its own bodies. Markers are only meaningful during the analysis and are reset
 * to -1 at the end; DetectDuffsDevice later inspects a tree built this way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Formatters;
using static Quasar.Compiler.InstructionNodes;
using System.Diagnostics;

namespace Quasar.Compiler.CodeFactory.ControlFlow
{
    public static class ControlFlowAnalyzer
    {
        /// <summary>
        /// Analyzes the block's whole range and only returns the tree.
        /// </summary>
        public static ControlStructureContainer Analyze(CodeBlock cb)
        {
            return Analyze(cb.Range);
        }

        /// <summary>
        /// Analyzes function.Body, not the given block, and stores the tree on the function before
        /// returning it.
        /// </summary>
        public static ControlStructureContainer Analyze(CodeBlock cb, Function function)
        {
            var root = Analyze(function.Body);
            function.controlStructures = root;
            return root;
        }

        public static ControlStructureContainer Analyze(InstructionRange range)
        {
            // Maps each loop structure to the instruction where its range ends; the else detection
            // compares jump targets against it to tell a loop exit from an else jump.
            var rangeEnds = new Dictionary<ControlStructure, InstructionNode>();

            // Numbers instructions 0..n-1 in order so positions can be compared and used as array
            // indices, and clears any structure left from an earlier analysis.
            int numInstructions = 0;
            foreach (var instruction in range)
            {
                instruction.Marker = numInstructions++;
                instruction.ControlStructure = null;
            }

            // For each position, a queue holding the positions of later JUMP_FALSE instructions
            // that jump back to it, i.e. the ends of repeat-until loops.
            Queue<int>[] repeatMarker = new Queue<int>[numInstructions];

            // Walking in reverse fills each queue with the farthest back-jump first, so the widest
            // repeat loop starting at a position is dequeued first. Example: jumps at 10 and 7
            // both targeting 3 give queue [10, 7].
            foreach (var instruction in range.Reverse())
            {
                if (instruction.Type == InstructionTypes.II_JUMP_FALSE)
                {
                    int thisInstructionPos;
                    if ((thisInstructionPos = instruction.Marker) >= 0)
                    {
                        var repeatTargetInstruction = (instruction as JumpIfFalse).JumpTarget;
                        int repeatTargetPos = repeatTargetInstruction.Marker;
                        // Only backward jumps qualify; forward conditional jumps are left to the
                        // while and if detection.
                        if (repeatTargetPos >= 0 && repeatTargetPos < thisInstructionPos)
                        {
                            if (repeatMarker[repeatTargetPos] == null)
                                repeatMarker[repeatTargetPos] = new Queue<int>();
                            repeatMarker[repeatTargetPos].Enqueue(thisInstructionPos);
                        }
                    }
                }
            }

            // The root spans the whole range and is tagged onto its local statements before the
            // recursive walk assigns narrower structures.
            var controlStructureTree = new ControlStructureContainer() { first = range.First, last = range.Last };

            SetControlStructures(controlStructureTree);

            // The input range serves both as superRange, from which instructions are fetched by
            // marker position, and as the first range to walk.
            Analyze(controlStructureTree, range, range, rangeEnds, repeatMarker);

            // Reset instruction markers
            foreach (var instruction in range)
                instruction.Marker = -1;

            return controlStructureTree;
        }

        /// <summary>
        /// Walks range from its first instruction up to range.End, turning recognised patterns into
        /// children of parent and recursing into their bodies. After each structure, cur is set so
        /// that the loop's cur.Next lands on the first instruction the structure does not already
        /// cover.
        /// </summary>
        private static void Analyze(ControlStructureContainer parent, InstructionRange superRange, InstructionRange range, Dictionary<ControlStructure, InstructionNode> rangeEnds, Queue<int>[] repeatMarker)
        {
            for (InstructionNode cur = range.First; cur != range.End && cur != null; cur = cur.Next)
            {
                if (cur.IsNop())
                {
                    continue;
                }

                int thisInstructionPos;

                // Detect repeat-until loops
                if ((thisInstructionPos = cur.Marker) >= 0 && repeatMarker[thisInstructionPos]?.Count > 0)
                {
                    // Takes the farthest pending back-jump to this instruction as the loop end.
                    int loopEndInstructionPos = repeatMarker[thisInstructionPos].Dequeue();

                    // A loop end beyond this range cannot nest here; the queue entry is still
                    // consumed and cur gets no further handling in this pass.
                    if (loopEndInstructionPos <= range.Last.Marker)
                    {
                        // Marker positions equal indices in superRange because markers were
                        // assigned in its order.
                        var loopEnd = superRange.ElementAt(loopEndInstructionPos);

                        var repeatControl = new RepeatLoop(cur, loopEnd);
                        SetControlStructures(repeatControl);

                        if (parent != null)
                            parent.AddChild(repeatControl);

                        rangeEnds[repeatControl] = loopEnd;

                        Analyze(repeatControl.Body, superRange, repeatControl.Body.Range, rangeEnds, repeatMarker);

                        // The continue below then resumes the walk at the instruction after the
                        // loop end.
                        cur = loopEnd;
                    }

                    continue;
                }

                // Extract inner functions and types to separate control structures
                while (cur.IsFunction() || cur.IsTypeDef())
                {
                    Function fn;
                    TypeDef type;

                    // A function or type definition is skipped up to its exit jump, its
                    // instructions tagged with parent instead of being analysed; the while repeats
                    // if the instruction reached is another definition, and a TypeDef without an
                    // exit jump just advances one step.
                    if ((fn = cur as Function) != null)
                    {
                        for (; cur != fn.ExitJump; cur = cur.Next)
                            cur.ControlStructure = parent;
                    }
                    else if ((type = cur as TypeDef) != null && type.HasExitJump)
                    {
                        for (; cur != type.ExitJump; cur = cur.Next)
                            cur.ControlStructure = parent;
                    }
                    else
                        cur = cur.Next;
                }

                // Detect for loops
                ForLoop forControl;
                // The recognised loop's last instruction is recorded as its end and is revisited
                // by this walk, because cur stops just before it.
                if (ForLoop.RecognizeForLoop(cur, out forControl))
                {
                    SetControlStructures(forControl);

                    if (parent != null)
                        parent.AddChild(forControl);

                    rangeEnds[forControl] = forControl.last;

                    Analyze(forControl.Body, superRange, forControl.Body.Range, rangeEnds, repeatMarker);

                    cur = forControl.last.Previous;
                }
                else if (cur.IsKeyword(KeywordTypes.KW_SYNCTHREADS))
                {
                    // Barriers become SyncMarker leaves only when there is a parent to hold them.
                    if (parent != null)
                    {
                        ControlStructure curControl = cur.ControlStructure = new SyncMarker(cur);
                        parent.AddChild(curControl);
                    }
                }
                else switch (cur.Type)
                {
                    // These instructions stay with the enclosing structure and need no handling.
                    case InstructionTypes.II_NOP: case InstructionTypes.II_EXPRESSION: case InstructionTypes.II_KEYWORD: case InstructionTypes.II_STUB:
                        break;
                    case InstructionTypes.II_METADATA:
                        break;

                    case InstructionTypes.II_JUMP_FALSE:

                        //Detect while-loops

                        var jumpStart = (JumpIfFalse)cur;
                        var endInstruction = jumpStart.JumpTarget;

                        if ((thisInstructionPos = cur.Marker) >= 0)
                        {
                            int loopEndInstructionPos = endInstruction.Marker;
                            // A while loop is a forward JUMP_FALSE whose target lies at least two
                            // positions later and is preceded by an unconditional jump back to
                            // this condition. Example: condition at 5 jumping to 9 with a jump
                            // back to 5 at 8 gives WhileLoop(5, 8), and the walk resumes at 9.
                            if (loopEndInstructionPos >= 0 && loopEndInstructionPos >= thisInstructionPos + 2 && endInstruction.Previous.Type == InstructionTypes.II_JUMP_LOCAL &&
                                ReferenceEquals(((JumpAlways)endInstruction.Previous).JumpTarget, cur))
                            {
                                var whileControl = new WhileLoop(cur, endInstruction.Previous);
                                SetControlStructures(whileControl);

                                if (parent != null)
                                    parent.AddChild(whileControl);

                                // The recorded end is the instruction after the back jump, which
                                // the else check below compares against.
                                rangeEnds[whileControl] = endInstruction;

                                Analyze(whileControl.Body, superRange, whileControl.Body.Range, rangeEnds, repeatMarker);

                                cur = endInstruction.Previous;

                                break;
                            }
                        }

                        //Detect if and else-if

                        if ((thisInstructionPos = cur.Marker) >= 0)
                        {
                            int outerMost = endInstruction.Marker;
                            // Any other forward JUMP_FALSE opens an if; outerMost keeps the first
                            // branch's end position for the else test.
                            if (outerMost >= 0 && outerMost > thisInstructionPos)
                            {
                                // The first branch runs from the condition to the instruction
                                // before the jump target, which may be the jump over the remaining
                                // branches.
                                var ifControl = new If(cur, endInstruction.Previous);
                                SetControlStructures(ifControl);

                                if (parent != null)
                                    parent.AddChild(ifControl);

                                Analyze(ifControl.ElementAt(0).Container, superRange, ifControl.ElementAt(0).Container.Range, rangeEnds, repeatMarker);

                                cur = endInstruction;

                                InstructionNode elseTarget = null;

                                var jumpPrev = endInstruction.Previous as JumpAlways;
                                // An unconditional forward jump ending the first branch, whose
                                // target does not pass range.End, gives the candidate common exit
                                // of the whole if chain.
                                if (jumpPrev != null)
                                {
                                    // If the jump location isn't calculated yet we assume it has already been pointing to the correct location
                                    if (range.End == null || (InstructionList.Distance(jumpPrev.JumpTarget, range.End) >= 0 && InstructionList.Distance(jumpPrev, jumpPrev.JumpTarget) >= 0))
                                        elseTarget = jumpPrev.JumpTarget;
                                }

                                int elseTargetPos;
                                // Each further JUMP_FALSE at a branch end whose preceding jump
                                // also goes to elseTarget becomes an else-if branch reaching to
                                // that condition's own jump target; elseTarget must lie more than
                                // two positions past the current condition.
                                while (endInstruction.Type == InstructionTypes.II_JUMP_FALSE &&
                                       endInstruction.Previous.Type == InstructionTypes.II_JUMP_LOCAL &&
                                       ReferenceEquals(((JumpAlways)endInstruction.Previous).JumpTarget, elseTarget) &&
                                       !ReferenceEquals(elseTarget, endInstruction) &&
                                       (elseTargetPos = elseTarget.Marker) >= 0 &&
                                       elseTargetPos > thisInstructionPos + 2)
                                {
                                    cur = endInstruction;
                                    cur.ControlStructure = ifControl;

                                    thisInstructionPos = cur.Marker;

                                    endInstruction = endInstruction.JumpTargets.First();
                                    ControlStructureContainer elseContainer = ifControl.AddElseIf(cur, endInstruction);
                                    SetControlStructures(elseContainer);

                                    Analyze(elseContainer, superRange, elseContainer.Range, rangeEnds, repeatMarker);
                                }

                                // A trailing else exists when the last branch ends in a jump to
                                // elseTarget and elseTarget lies past the first branch's end.
                                if (endInstruction.Previous.Type == InstructionTypes.II_JUMP_LOCAL &&
                                    ReferenceEquals(((JumpAlways)endInstruction.Previous).JumpTarget, elseTarget) &&
                                    (thisInstructionPos = elseTarget.Marker) >= 0 &&
                                    thisInstructionPos > outerMost)
                                {
                                    // Recurse upwards to see if this block is restricted in a loop.

                                    bool existsRestrictingLoop = false;

                                    // If elseTarget is the recorded end of an enclosing for or
                                    // while loop, the jump is a break out of that loop and no else
                                    // is built.
                                    for (ControlStructure temp = parent; temp != null; temp = temp.parent)
                                    {
                                        if (temp.Type == ControlStructureTypes.ForLoop || temp.Type == ControlStructureTypes.WhileLoop)
                                        {
                                            if (ReferenceEquals(elseTarget, rangeEnds[temp]))
                                                existsRestrictingLoop = true;
                                        }
                                    }

                                    cur = endInstruction;
                                    // endInstruction starts the else part; it is tagged with the
                                    // if unless it is the exit itself.
                                    if (!existsRestrictingLoop && !ReferenceEquals(cur, elseTarget))
                                        cur.ControlStructure = ifControl;
                                    endInstruction = ((JumpAlways)endInstruction.Previous).JumpTarget;

                                    // With no restricting loop, the else part runs from
                                    // endInstruction to just before elseTarget and the walk
                                    // resumes at elseTarget; otherwise cur steps back so the next
                                    // advance revisits endInstruction.
                                    if (!existsRestrictingLoop)
                                    {
                                        var elseContainer = ifControl.AddElse(cur, endInstruction.Previous);
                                        SetControlStructures(elseContainer);

                                        Analyze(elseContainer, superRange, elseContainer.Range, rangeEnds, repeatMarker);
                                        cur = endInstruction.Previous;
                                    }
                                    else
                                        cur = cur.Previous;
                                }
                                else
                                    cur = cur.Previous;
                            }
                        }
                        break;

                    case InstructionTypes.II_JUMP_LOCAL:
                        {
                            // Handle break & continue statements in loops

                            for (ControlStructure s = parent; s != null; s = s.parent)
                            {
                                // Sets continue or break flags on every enclosing loop whose
                                // condition (or first instruction for repeat loops) or last
                                // instruction this jump targets, not only on the innermost loop.
                                switch (s.Type)
                                {
                                    case ControlStructureTypes.ForLoop:
                                        var fl = (ForLoop)s;
                                        if (cur.JumpTargets.Contains(fl.ComparisonInstruction))
                                            fl.flags |= ForLoopFlags.HasContinue;
                                        else if (cur.JumpTargets.Contains(fl.last))
                                            fl.flags |= ForLoopFlags.HasBreak;
                                        break;

                                    case ControlStructureTypes.WhileLoop:
                                        var wl = (WhileLoop)s;
                                        if (cur.JumpTargets.Contains(wl.ConditionInstruction))
                                            wl.flags |= WhileLoopFlags.HasContinue;
                                        else if (cur.JumpTargets.Contains(wl.last))
                                            wl.flags |= WhileLoopFlags.HasBreak;
                                        break;

                                    case ControlStructureTypes.RepeatLoop:
                                        var ul = (RepeatLoop)s;
                                        if (cur.JumpTargets.Contains(ul.first))
                                            ul.flags |= RepeatLoopFlags.HasContinue;
                                        else if (cur.JumpTargets.Contains(ul.last))
                                            ul.flags |= RepeatLoopFlags.HasBreak;
                                        break;
                                }
                            }
                        }
                        break;

                    case InstructionTypes.II_SWITCH:
                        {

                            var switchInstruction = (InstructionNodes.Switch)cur;
                            // The switch spans up to the instruction before its exit jump; the
                            // walk then resumes at the structure's last instruction.
                            var switchControl = new ControlFlow.Switch(cur, switchInstruction.ExitJump.Previous);
                            SetControlStructures(switchControl);

                            if (parent != null)
                                parent.AddChild(switchControl);

                            // When the switch instruction directly precedes its exit jump there
                            // are no sections to analyse.
                            if (ReferenceEquals(cur, switchInstruction.ExitJump.Previous))
                                break;

                            foreach (var sectionControl in switchControl)
                                Analyze(sectionControl.Container, superRange, sectionControl.Container.Range, rangeEnds, repeatMarker);

                            cur = switchControl.last.Previous;
                        }
                        break;

                    case InstructionTypes.II_TRY:
                        {
                            var tryInstruction = (InstructionNodes.Try)cur;
                            // The try structure covers up to tryInstruction.End; its body and then
                            // each catch block are analysed in turn.
                            var tryControl = new ControlFlow.Try(tryInstruction, tryInstruction.End);
                            SetControlStructures(tryControl);

                            if (parent != null)
                                parent.AddChild(tryControl);

                            Analyze(tryControl.Body, superRange, tryControl.Body.Range, rangeEnds, repeatMarker);

                            foreach (var catchBlockControl in tryControl)
                                Analyze(catchBlockControl.Container, superRange, catchBlockControl.Container.Range, rangeEnds, repeatMarker);

                            cur = tryControl.last.Previous;
                        }
                        break;

                    default:
                        // Any instruction type not handled above aborts the analysis.
                        throw new NotImplementedException();
                }
            }
        }

        private static void SetControlStructures(ControlStructure controlStructure)
        {
           // Visits the structure and its non-eliminated descendants parent-first, letting each
           // claim its local statements; because a child is visited after its parent, the
           // innermost structure's assignment is the one left on each instruction.
           controlStructure.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, node =>
            {
    			foreach (InstructionNode item in node.Range.LocalStatements)
    				item.ControlStructure = node;

                return true;
    		});
    	}

        static ControlStructure.VisitorDelegate<ControlStructure> bag;

        /// <summary>
        /// Detects code of the form
        ///     switch (x)
        ///     {
        ///         case 0:
        ///         case 1:
        ///             [CODE]
        ///         case 2:
        ///         default:
        ///     }
        /// </summary>
        public static bool DetectDuffsDevice(InstructionRange range)
        {
            // Becomes true at the first structure with a jump leaving its statements, or at a for
            // loop whose iterator is not a variable reference; the visitor then returns false,
            // which stops the traversal.
            bool result = false;
            bool hasSwitch = false;
            // Jumps to the range's last instruction are allowed as the return point.
            InstructionNode returnStatement = range.Last;
            // The range must already be analysed, because traversal starts from the structure
            // tagged on its first instruction.
            range.First.ControlStructure.Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, node =>
            {
                // Structures directly inside an If skip these checks, but their children are still
                // visited.
                if (node.parent?.Type == ControlStructureTypes.If)
                    return true;

                hasSwitch |= node.Type == ControlStructureTypes.Switch;

                // We can't jump into blocks
                // Ignore jumps outside group of statement
                // Make sure the statement returns
                var localStats = new HashSet<InstructionNode>(new InstructionRange(node.Range.First, node.Range.End).LocalStatements);

                // Any jump whose targets include one that is neither returnStatement nor in
                // localStats sets result.
                foreach (InstructionNode inst in node.Range.LocalStatements)
                {
                    if (inst.Type == InstructionTypes.II_JUMP_LOCAL || inst.Type == InstructionTypes.II_JUMP_FALSE)
                    {
                        bool match(InstructionNode t)
                        {
                            return !ReferenceEquals(returnStatement, t) && !localStats.Contains(t);
                        }

                        if(inst.JumpTargets.Any(match))
                            result = true;
                    }
                }

                if(node.Type == ControlStructureTypes.ForLoop && !((ForLoop)node).iteratorNode.IsVariableRef())
                {
                    result = true;
                }

                return !result;
            }, null, null, false);

            // Without a switch in the visited part of the tree the answer is false even when
            // result was set; a traversal stopped early may not have reached a switch.
            if (!hasSwitch)
                return false;

            return result;
        }
    }
}
