/*
 * Hoists loop-invariant statements and control structures out of for loops, and replaces
 * accumulators such as x += c, or x += a polynomial in the loop iterators, with one closed-form
 * update placed outside the loop. Transform numbers every instruction, collects the outermost
 * loops and visits each loop nest while keeping a stack of the loops in that nest. For each loop
 * it runs Analyse to derive dependencies by tracking the last writer of each expression. It then
 * marks instructions whose dependencies are all marked and moves the marked ones to the position
 * GetInsertionPoint finds. All steps share one InstructionData table keyed by instruction, whose
 * indices and markers are renumbered and cleared after every round that moved something. The order
 * is always analysis, then marking, then moving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;

using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Compiler.Logic;

namespace Quasar.Compiler.CodeFactory.Transforms
{
	/// <summary>
	/// Moves loop invariant code pieces to better bookkeeping functions located outside the loop if possible
	/// </summary>
    [CodeBlockTransform("Advanced loop invariant code motion", "AICM")]
	public class AdvancedLoopInvariantCodeMotion : ICodeBlockTransform
	{
        /// <summary>
        /// Kind of accumulator an instruction was classified as: LoopCount is x += constant,
        /// IteratorPoly is x += a polynomial in the loop iterators. Both are rewritten by
        /// TransformRecursivePattern into a single closed-form assignment.
        /// </summary>
        public enum RecursivePattern : byte
        {
            None,
            LoopCount,
            IteratorPoly
        }

        /// <summary>
        /// Entry of a loop-nest stack. Transform pushes it with zero runs and never reads
        /// remainingRuns, while Analyse uses remainingRuns to count how many more times a loop body
        /// is replayed.
        /// </summary>
        private class ForLoopStackItem
        {
            public ForLoop forLoop;
            public int remainingRuns;

            public ForLoopStackItem(ForLoop forLoop, int remainingRuns)
            {
                this.forLoop = forLoop;
                this.remainingRuns = remainingRuns;
            }
        }

        /// <summary>
        /// Per-instruction state shared by analysis, marking and moving. UpdateIndicesAndMarkers
        /// creates one instance per instruction and reuses it across renumbering.
        /// </summary>
        [DebuggerDisplay("index={index} marker={marker} ({dependencies.Length} dependencies)")]
        private class InstructionData
        {
            /// <summary>
            /// Position in the code block as numbered by UpdateIndicesAndMarkers. A dependency with
            /// an index at or above this one is either the instruction itself or a write further
            /// down the body, so it reaches this instruction only through the loop's back edge.
            /// </summary>
            public int index;
            /// <summary>
            /// True while the instruction counts as loop invariant for the loop being processed;
            /// cleared by UpdateIndicesAndMarkers and by every failed check.
            /// </summary>
            public bool marker;
            /// <summary>
            /// Sticky flag raised by the masking check and inherited from any flagged dependency;
            /// an instruction sitting directly in the loop body with this flag is never moved on
            /// its own.
            /// </summary>
            public bool cycleVal;
            public RecursivePattern recursivePattern;

            /// <summary>
            /// Set by Analyse to the last writers of the inputs plus earlier writers of the
            /// outputs. It is null for instructions Analyse did not visit (nops, instructions
            /// without data flow, instructions outside the analysed range), and the marking loop
            /// leaves those untouched.
            /// </summary>
            public InstructionNode[] dependencies;

            public InstructionData()
            {
            }

            /// <summary>
            /// Sets the marker and, only on a false-to-true transition, ORs the cycle argument into
            /// cycleVal; nothing here ever clears cycleVal.
            /// </summary>
            public void Mark(bool newVal, bool cycle)
            {
                if (!marker && newVal)
                    cycleVal |= cycle;
                marker = newVal;
            }
        }

        /// <summary>
        /// Number of passes Analyse makes over each selected loop body, and the number of marking
        /// runs used when later-written dependencies exist. A second pass lets writes at the end of
        /// a body show up as dependencies of reads at its start.
        /// </summary>
        const int NUM_FORLOOP_RUNS = 2;

        /// <summary>
        /// Analyse and the move logic read each instruction's DataFlow and ControlStructure, so
        /// these must exist before the transform runs.
        /// </summary>
        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.RequiresControlDataFlow; }
        }

        /// <summary>
        /// No precondition is checked; every code block is accepted.
        /// </summary>
        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        /// <summary>
        /// Returns true when at least one instruction or structure was moved or rewritten; in that
        /// case nop instructions are eliminated before returning.
        /// </summary>
        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            // dictionary keyed with data expressions
            // the value represents the last instruction writing to that data
            TypelessExpressionTreeNodeEqualityComparer comparer = new TypelessExpressionTreeNodeEqualityComparer();
            // Analyse clears and refills this for every analysed loop range, so its entries only
            // ever name writers inside that range.
            Dictionary<ExpressionTreeNode, InstructionNode> dataWrites = 
                new Dictionary<ExpressionTreeNode, InstructionNode>(comparer);
            // instruction data
            Dictionary<InstructionNode, InstructionData> insData = new Dictionary<InstructionNode, InstructionData>(new ReferenceComparer<InstructionNode>());

            // get current block's first instruction
            InstructionNode firstIns = cb.First;

            // Tracks the loop nest during Visit through the push and pop callbacks, with the
            // innermost loop on top.
            Stack<ForLoopStackItem> forLoopStack = new Stack<ForLoopStackItem>();

            // get list of all root for loops
            List<ForLoop> forLoops = new List<ForLoop>();
            // Indices must exist before analysis, because marking compares dependency indices to
            // tell loop-carried dependencies from ordinary ones.
            UpdateIndicesAndMarkers(cb, insData);
            GetRootForLoops(cb.Range, forLoops);

            bool changed = false;
            // Each root loop's nest is processed separately. Visit gets the per-loop callback, a
            // callback that pushes forLoopStack and one that pops it, together with the
            // ChildrenFirst strategy.
            foreach (var rootLoop in forLoops)
            {
                rootLoop.Visit<ForLoop>(ControlStructure.VisitingStrategy.ChildrenFirst,
                    fl =>
                    {
                        bool res = false;
                        // Tries wider scopes one after another. Stack<T> enumerates from the top,
                        // so with i equal to the depth forLoops2 holds every stacked loop and
                        // forLoops2[0] is the innermost; each lower i drops the innermost
                        // remaining loop. For example, with outer and inner stacked, i=2 gives
                        // [inner, outer] and i=1 gives [outer]. The search ends once a structure
                        // has been moved as a block (res).
                        for (int i = forLoopStack.Count; i >= 1 && !res; i--)
                        {
                            var loops = forLoopStack.Skip(forLoopStack.Count - i);
                            var iterators = loops.Select(fl2 => fl2.forLoop.iteratorNode).ToArray();
                            var forLoops2 = forLoopStack.Skip(forLoopStack.Count - i).Select(f => f.forLoop).ToArray();

                            // A loop with an empty body has nothing to hoist at any scope.
                            if (fl.Body.first == null)
                                break;

                            // analyse the data flow
                            Analyse(dataWrites, insData, forLoops2[0].Range, 
                                new HashSet<ForLoop>(forLoopStack.Select(fl2 => fl2.forLoop)));

                            // Narrows cb.Range to the chosen loop's body for marking and moving;
                            // the finally block pops it again.
                            cb.PushRange(forLoops2[0].Body.Range);
                            try
                            {
                                var range = cb.Range;

                                // runs starts at 1 and is raised to NUM_FORLOOP_RUNS during run 1
                                // when some instruction depends on a later write. That second run
                                // rechecks those instructions using the markers left by run 1.
                                int run = 0;
                                int runs = 1;

                                bool newMarks;
                                do
                                {
                                    run++;
                                    newMarks = false;
                                    for (InstructionNode ins = range.First; ins != range.End; ins = ins.Next)
                                    {
                                        InstructionRange.SkipLocalDefinitions(ref ins);

                                        var data = insData[ins];
                                        // Instructions without data flow, metadata and code
                                        // attributes can never be hoisted.
                                        if (ins.DataFlow == null || ins.Type == InstructionTypes.II_METADATA || ins.IsCodeAttribute())
                                        {
                                            data.marker = false;
                                            continue;
                                        }

                                        // see if this instruction has data dependencies
                                        var dependencies = data.dependencies;
                                        // Only instructions that Analyse visited have
                                        // dependencies; all others keep whatever marker they
                                        // already had.
                                        if(dependencies != null)
                                        {
                                            // Clears the marker of every dependency classified as
                                            // an accumulator, so this instruction's AND over its
                                            // dependency markers fails for it.
                                            foreach (var d in dependencies)
                                            {
                                                if (insData[d].recursivePattern != RecursivePattern.None)
                                                    insData[d].marker = false;
                                            }

                                            // Loop-carried case: the instruction reads its own
                                            // earlier result (equal index) or a value written
                                            // further down (greater index). An accumulator is
                                            // accepted only at the innermost scope and directly in
                                            // fl's body. It also needs exactly one self
                                            // dependency, no later one, a DetectRecursivePattern
                                            // match, and no other instruction in fl touching the
                                            // variable; a lone s += 2 qualifies.
                                            if (dependencies.Any(d => insData[d].index >= data.index))
                                            {
                                                // check if the instruction has the form
                                                // x_0 = x_i + 1 (most common form?)
                                                if (i == forLoopStack.Count && ins.ControlStructure.parent == fl && 
                                                    dependencies.Count(d => insData[d].index == data.index) == 1  &&
                                                    !dependencies.Any(d => insData[d].index > data.index) && 
                                                    DetectRecursivePattern(ins.Expr, out data.recursivePattern, iterators, forLoops2) && 
                                                    CheckSingleVariableUsage(cb, ins.Expr.children[0], fl, ins))
                                                {
                                                    // x_0 is a recursive loop variable
                                                    data.Mark(true, false);
                                                    // Marked without the cycle flag; the move phase
                                                    // later emits the closed form in place of this
                                                    // statement.
                                                    newMarks = true;
                                                    continue;
                                                }

                                                // only mark non-recursive markers
                                                if(dependencies.All(d => insData[d].index != data.index) &&
                                                    !ins.DataFlow.inputs.Intersect(iterators, comparer).Any())
                                                {
                                                    // Reached for instructions with later-written
                                                    // dependencies but no self dependency and no
                                                    // iterator input; andLogic becomes the cycle flag
                                                    // passed to Mark.
                                                    bool andLogic = false;
                                                    // Run 1 ignores later-written dependencies and
                                                    // schedules a second run, which does not filter and
                                                    // so re-evaluates with their run-1 markers. The
                                                    // masking check raises the cycle flag when an output
                                                    // variable is assigned by more than one instruction
                                                    // in the range that does not also read it.
                                                    if (run == 1 && dependencies.Length > 0 &&
                                                        dependencies.Any(d2 => insData[d2].index > data.index))
                                                    {
                                                        dependencies = dependencies.Where(d2 => insData[d2].index <= data.index).ToArray();
                                                        runs = NUM_FORLOOP_RUNS;
                                                        andLogic = ins.DataFlow.outputs.Any(outp =>
                                                            {
                                                                // Masking pattern
                                                                return outp.IsVariableRef() &&
                                                                    cb.EnumAssignmentsToByInstruction(outp)
                                                                    .Where(result => !result.Ins.DataFlow.inputs.Contains(outp, comparer))
                                                                    .Count() > 1;
                                                            });
                                                    }

                                                    // Marked only if every remaining dependency lies
                                                    // inside the body range and is marked. A dependency
                                                    // placed before range.First, such as a loop header
                                                    // instruction, counts as unmarked. With no
                                                    // dependencies the seed true makes the result true.
                                                    data.Mark(dependencies.Select(ins2 => insData[ins2].index >= insData[range.First].index 
                                                        ? insData[ins2].marker : false).Aggregate(true, (a, b) => a && b),
                                                                    andLogic);

                                                    // cycleVal spreads forward: an instruction depending
                                                    // on any flagged instruction inherits the flag, and
                                                    // it is never reset here.
                                                    data.cycleVal = data.cycleVal || (dependencies.Length > 0 && dependencies.Select(ins2 =>
                                                        insData[ins2].cycleVal).Aggregate(false, (a, b) => a || b));

                                                    newMarks |= data.marker;
                                                    continue;
                                                }
                                                // Self-dependent instructions that are not accepted
                                                // accumulators, and any instruction reading an
                                                // iterator, stay in the loop.
                                                data.marker = false;
                                                continue;
                                            }

                                            // if any of its inputs is an iterator then don't try to move it!
                                            if (ins.DataFlow.inputs.Intersect(iterators, comparer).Any() ||
                                                ins.Expr.Any(expr => HasSideEffects(contextProvider, expr) != Validity.Unsatisfiable))
                                            {
                                                // An instruction stays eligible only if
                                                // HasSideEffects yields Unsatisfiable for every node
                                                // of ins.Expr; any other result, or any iterator
                                                // input, keeps it in place.
                                                data.marker = false;
                                                continue;
                                            }

                                            // Same all-dependencies-marked rule as above, without
                                            // a cycle flag of its own.
                                            data.Mark(dependencies.Select(ins2 => insData[ins2].index >= insData[range.First].index 
                                                ? insData[ins2].marker : false).Aggregate(true, (a, b) => a && b), false);
                                            data.cycleVal = data.cycleVal || (dependencies.Length > 0 && dependencies.Select(ins2 =>
                                                insData[ins2].cycleVal).Aggregate(false, (a, b) => a || b));

                                            // A nested instruction keeps its mark only if some
                                            // enclosing structure below fl is fully marked and can
                                            // be moved as a whole; loop head and tail instructions
                                            // are exempt. Dependents evaluated after it then see
                                            // the cleared marker.
                                            if(data.marker && ins.ControlStructure.parent != fl && 
                                                ins.ControlStructure.Type != ControlStructureTypes.ForLoop &&
                                                SelectControlStructure(fl, insData, ins) == null)
                                            {
                                                data.marker = false;
                                            }

                                            newMarks |= data.marker;
                                        }
                                    }
                                } while (run < runs);

                                // newMarks is reset at the start of every run, so moving is
                                // attempted only if the last marking run marked something. After
                                // the moves the whole block is renumbered.
                                if (newMarks)
                                {
                                    InstructionNode nextIns;
                                    InstructionData data;
                                    // nextIns is taken before any move so the walk can go on after
                                    // ins is removed. The block-moving branch overwrites it to
                                    // skip whole structures.
                                    for (var ins = cb.Range.First; ins != cb.Range.End && ins != null; ins = nextIns)
                                    {
                                        nextIns = ins.Next;
                                        InstructionRange.SkipLocalDefinitions(ref ins);
                                        if (ins.IsNop())
                                            continue;

                                        if (!insData.TryGetValue(ins, out data))
                                        {
                                            // Jump to outer for loop
                                            break;
                                        }

                                        // Both the instruction and all its dependencies must still
                                        // be marked at this point, since a dependency may have
                                        // been unmarked after this instruction was evaluated.
                                        if (data.marker && data.dependencies.All(d => insData[d].marker == true))
                                        {
                                            // An instruction nested in a structure below fl moves
                                            // together with the outermost fully marked structure
                                            // around it.
                                            if (ins.ControlStructure.parent != fl)
                                            {
                                                var cs = SelectControlStructure(fl, insData, ins);
                                                if (cs == null)
                                                {
                                                    // Skips the rest of the instruction's own structure,
                                                    // since no part of it can be moved as a unit.
                                                    nextIns = ins.ControlStructure.last.Next;
                                                    data.marker = false;
                                                    continue;
                                                }

                                                nextIns = cs.last.Next;

                                                // data.marker means the instruction is loop invariant but with the data dependencies might
                                                // not necessarily depend on the values declared inside the loop (cycle check)
                                                var insertionPoint = GetInsertionPoint(forLoopStack, ins, firstIns, cs.DataFlow,
                                                    data.recursivePattern, true);
                                                var range2 = cs.Range;
                                                // The block moves only when the insertion point is a
                                                // real list position outside the structure and
                                                // different from its first instruction, the
                                                // structure is neither If nor Try, and it holds
                                                // something other than nops.
                                                if (insertionPoint != cs.first && 
                                                    cs.Type != ControlStructureTypes.If && 
                                                    cs.Type != ControlStructureTypes.Try &&
                                                    insertionPoint.List != null &&
                                                    !range2.Contains(insertionPoint) && 
                                                    !range2.IsEmpty && 
                                                    !range2.All(rgnIns => rgnIns.IsNop()))
                                                {
                                                    changed = true;
                                                    res = true;

                                                    // The range is copied before removal and the copy is
                                                    // inserted at the insertion point; res ends the
                                                    // widening loop for this fl.
                                                    var rangeCopy = cb.CopyRange(range2);

                                                    cb.RemoveRange(range2);
                                                    var range3 = cb.InsertBlock(insertionPoint, rangeCopy);

                                                    // If the moved structure ended the body range,
                                                    // nothing is left to walk.
                                                    if (cs.last == cb.Range.Last)
                                                        break;

                                                    continue;
                                                }

                                                // Rejected blocks are unmarked, so instructions
                                                // examined later in this walk see them as not
                                                // invariant.
                                                data.marker = false;
                                                continue;
                                            }

                                            // can only move from the same loop level
                                            if (!data.cycleVal)
                                            {
                                                // Reached only by instructions without the cycle
                                                // flag. The result may be ins itself, which means no
                                                // move unless the instruction is an accumulator to
                                                // be rewritten.
                                                var insertionPoint = GetInsertionPoint(forLoopStack, ins, firstIns, ins.DataFlow, 
                                                    data.recursivePattern, false);
                                                if (insertionPoint != ins || data.recursivePattern != RecursivePattern.None)
                                                {
                                                    if (insertionPoint.List != null)
                                                    {
                                                        // An accumulator with no better position gets its
                                                        // closed form right where the original stood, before
                                                        // the original's successor.
                                                        if (insertionPoint == ins)
                                                            insertionPoint = insertionPoint.Next;

                                                        // Inserting before a loop's head puts the
                                                        // instruction outside that loop, so its new
                                                        // container takes the loop's grandparent as parent
                                                        // instead of the loop's own parent.
                                                        bool insertAtHead = false;
                                                        if (insertionPoint.ControlStructure.Type == ControlStructureTypes.ForLoop &&
                                                            insertionPoint == insertionPoint.ControlStructure.first)
                                                            insertAtHead = true;

                                                        // If ins opens its loop's body, Body.first moves to
                                                        // the next instruction before removal, so the loop
                                                        // does not keep pointing at an instruction that has
                                                        // left it.
                                                        if (ins.ControlStructure.parent != null &&
                                                            ins.ControlStructure.parent.Type == ControlStructureTypes.ForLoop &&
                                                            ins == ((ForLoop)ins.ControlStructure.parent).Body.first)
                                                        {
                                                            ((ForLoop)ins.ControlStructure.parent).Body.first = ins.Next;
                                                        }

                                                        cb.RemoveRange(InstructionRange.Single(ins));
                                                        // The moved instruction gets its own one-instruction
                                                        // container, so it no longer belongs to the loop
                                                        // body's structure.
                                                        ins.ControlStructure = new ControlStructureContainer
                                                        {
                                                            first = ins,
                                                            last = ins,
                                                            parent = insertAtHead 
                                                                ? insertionPoint.ControlStructure.parent.parent
                                                                : insertionPoint.ControlStructure.parent,
                                                            DataFlow = ins.DataFlow
                                                        };

                                                        // Plain invariants are reinserted unchanged.
                                                        // Accumulators are replaced by a new instruction
                                                        // holding the closed form, and the original is not
                                                        // reinserted; s += 2 becomes s = s + 2 * N, where N
                                                        // is the loop's iteration count.
                                                        switch (data.recursivePattern)
                                                        {
                                                            case RecursivePattern.None:
                                                                cb.PrependInstruction(ref insertionPoint, ins);
                                                                break;
                                                            case RecursivePattern.LoopCount:
                                                            case RecursivePattern.IteratorPoly:
                                                                var nins = cb.PrependExpressionInstruction(ref insertionPoint, ins.LineNumber,
                                                                    TransformRecursivePattern(ins.Expr, data.recursivePattern, forLoops2));
                                                                nins.ControlStructure = ins.ControlStructure;
                                                                break;
                                                        }

                                                        // The prepend calls take insertionPoint by
                                                        // reference, so this re-anchors the loop's head
                                                        // using the position they leave in it.
                                                        if (insertAtHead)
                                                            insertionPoint.ControlStructure.first = insertionPoint;

                                                        changed = true;
                                                        continue;
                                                    }
                                                }

                                                // Instructions that could not be placed are
                                                // unmarked.
                                                data.marker = false;
                                                continue;
                                            }
                                        }
                                    }

                                    // Renumbering must cover the enclosing range, so the body
                                    // range is popped for the call and pushed back for the finally
                                    // block to pop.
                                    var range4 = cb.PopRange();
                                    UpdateIndicesAndMarkers(cb, insData);
                                    cb.PushRange(range4);
                                }
                            }
                            finally
                            {
                                cb.PopRange();
                            }
                        }

                        return true;
                    },
                    fl2 =>
                    {
                        // Push and pop callbacks keep forLoopStack in step with the visit;
                        // Transform never replays loops, hence zero remaining runs.
                        forLoopStack.Push(new ForLoopStackItem(fl2, 0));
                    },
                    fl2 =>
                    {
                        forLoopStack.Pop();
                    },
                    false
                );
            }

            // Nops are eliminated once, after all loop nests have been processed, and only if
            // something moved.
            if (changed)
                cb.EliminateNops(false);

            return changed;
        }

        /// <summary>
        /// Classifies a node with three-valued Validity results. A call whose name resolves to a
        /// variable, an unknown function or a member function gives Satisfiable. A builtin gives
        /// Valid without the HasSideEffects flag and Unsatisfiable with it. Assignment operators
        /// and all other non-operator nodes give Unsatisfiable, and other operators combine their
        /// children's results with Kleene OR.
        /// </summary>
        static Validity HasSideEffects(IContextProvider contextProvider, ExpressionTreeNode node)
        {
            string name;
            if (node.IsFunction(out name))
            {
                Compiler.VariableInfo vi;
                // With no compiler attached only local variables are consulted; otherwise the
                // compiler's variable lookup decides.
                if ((contextProvider.Compiler == null && contextProvider.LocalVariableExists(node.GetFunctionName())) ||
                    (contextProvider.Compiler != null && contextProvider.Compiler.LocateVariable(node.GetFunctionName(), out vi)))
                {
                    return Validity.Satisfiable;
                }

                if (contextProvider.Compiler != null)
                {
                    var func = contextProvider.Compiler.LookupBuiltinFunction(node.GetFunctionName(), node.children.Length);
                    if (func != null)
                    {
                        if (!func.type.HasFlag(BuiltInFunctionFlags.HasSideEffects))
                            return Validity.Valid;
                        return Validity.Unsatisfiable;
                    }
                }

                return Validity.Satisfiable;
            }

            if (node.symbol.type == SymbolTypes.Operator)
            {
                if (node.symbol.IsOperator(OperatorTypes.OP_DIVIDE_ASSIGN) || node.symbol.IsOperator(OperatorTypes.OP_MULTIPLY_ASSIGN))
                    return Validity.Unsatisfiable;

                if(node.symbol.IsAssignmentOperator())
                    return Validity.Unsatisfiable;

                return node.children.Select(n => HasSideEffects(contextProvider, n)).Aggregate(TruthValueSystem.Or_Kleene);
            }

            if (node.IsMemberFunction())
            {
                return Validity.Satisfiable;
            }

            return Validity.Unsatisfiable;
        }

        /// <summary>
        /// Climbs from ins's structure toward fl while each structure is fully marked and its
        /// parent is neither If nor Try, and returns the last structure accepted. A direct child of
        /// fl is never returned: for fl &gt; C1 &gt; C2 &gt; C3 holding ins, all marked, C3 and C2
        /// are accepted, C1 is rejected because its parent is fl, and C2 is returned. Null means
        /// ins's own structure failed.
        /// </summary>
        static ControlStructure SelectControlStructure(ForLoop fl, Dictionary<InstructionNode, InstructionData> insData, InstructionNode ins)
        {
            var cs = ins.ControlStructure;
            ControlStructure lastCS = null;
            while (cs != null && cs.parent != fl && IsMarked(cs, insData) &&
                cs.parent.Type != ControlStructureTypes.If && cs.parent.Type != ControlStructureTypes.Try)
            {
                lastCS = cs;
                cs = cs.parent;
            }
            return lastCS;
        }

        /// <summary>
        /// Walks backward from the instruction to find where it can go. It first searches the
        /// innermost body up to its header, then each enclosing loop from its header to its
        /// parent's body start, and finally from the outermost loop's head to firstIns. A walk
        /// stops at a barrier, at interfering data flow, or at nesting it cannot match, and
        /// CorrectInsertionPoint turns the stopping instruction into a position after it.
        /// </summary>
        InstructionNode GetInsertionPoint(Stack<ForLoopStackItem> forLoopStack, InstructionNode insToMove, 
            InstructionNode firstIns, DataFlowAnalysisNode dataFlow, RecursivePattern recursivePattern, bool moveBlock)
        {
            // for-loop spezifische Optimierung
            if (forLoopStack.Count > 0)
            {
                // Sonderfall der eigenen for-Schleife
                if (!forLoopStack.Peek().forLoop.Range.Contains(insToMove))
                    return insToMove;

                // An instruction outside the top loop's range is returned as is, meaning no move.
                // loopIns is the instruction right before the body, that is, the loop's header.
                var loopIns = forLoopStack.Peek().forLoop.Body.first.Previous;
                if (InstructionList.Distance(loopIns, insToMove.Previous) <= 0)
                {
                    var nextIns = insToMove.Previous;
                    for (; nextIns != loopIns && nextIns != null; nextIns = nextIns.Previous)
                    {
                        if (nextIns == null || nextIns.IsNop())
                            continue;
                        // Within the instruction's own body only barriers stop the walk; data
                        // interference is not checked here.
                        if (!CanCrossInstruction(nextIns))
                        {
                            return CorrectInsertionPoint(dataFlow, recursivePattern, nextIns, forLoopStack.Peek());
                        }
                    }
                }
            }

            // Stack enumeration starts at the innermost loop, so each iteration widens the scope
            // outward.
            foreach (var parentForStack in forLoopStack)
            {
                var forLoopInsNodeRangeEnd = parentForStack.forLoop.Body.first.Previous;
                // The scan for a loop ends at the first instruction of the enclosing loop's body,
                // or at the block's first instruction when there is no parent loop.
                var forLoopInsNodeRangeStart = parentForStack.forLoop.ParentLoop?.Body.first ?? firstIns;

                var nextIns = forLoopInsNodeRangeEnd;

                ControlStructure currentControlStructure = nextIns?.ControlStructure;

                for (; nextIns != forLoopInsNodeRangeStart.Previous && nextIns != null; nextIns = nextIns.Previous)
                {
                    if (nextIns == null || nextIns.IsNop())
                        continue;

                    // Crossing an instruction that writes data the moved code reads or writes, or
                    // that reads what it writes, would change the values either one sees.
                    bool mCouldFix = nextIns.DataFlow != null && InterferesWith(nextIns.DataFlow, dataFlow);

                    if (mCouldFix || !CanCrossInstruction(nextIns))
                    {
                        return CorrectInsertionPoint(dataFlow, recursivePattern, nextIns, parentForStack);
                    }

                    // check for control structures and whether they can be ignored
                    if (currentControlStructure != nextIns.ControlStructure)
                    {
                        // On entering a different structure, climb from it until it shares the
                        // current structure's parent; if no ancestor does, the nesting cannot be
                        // crossed and the walk stops here.
                        if (nextIns.ControlStructure != null)
                        {
                            ControlStructure cs = nextIns.ControlStructure;

                            while (cs != null && cs.parent != currentControlStructure.parent)
                                cs = cs.parent;

                            if (cs == null)
                            {
                                return CorrectInsertionPoint(dataFlow, recursivePattern, nextIns, parentForStack);
                            }

                            currentControlStructure = cs;
                        }
                    }

                    // Check whether "nextControlStructure" declares input dependencies on
                    // "insToMove" outputs in such a way that it might not do allow the
                    // instruction to be moved above the control structure.
                    if (recursivePattern == RecursivePattern.None && !IsSiblingOf(insToMove.ControlStructure, currentControlStructure))
                    {
                        // Except for accumulators, a structure that does not enclose the moved
                        // code is crossed as a whole. It blocks the move if its combined data flow
                        // interferes; otherwise the walk jumps to its first instruction, so its
                        // contents are not inspected one by one.
                        if (currentControlStructure.Type != ControlStructureTypes.Container &&
                            currentControlStructure.DataFlow != null &&
                            InterferesWith(currentControlStructure.DataFlow, dataFlow))
                        {
                            return CorrectInsertionPoint(dataFlow, recursivePattern, nextIns, parentForStack);
                        }

                        // skip control structure contents
                        nextIns = currentControlStructure.first;
                    }
                }
            }

            // The final scan runs from the outermost stacked loop's head back to firstIns with the
            // same rules; no stack item is passed, so CorrectInsertionPoint's iterator case cannot
            // apply.
            var lastRange = forLoopStack.Last().forLoop.first;
            var rangeEnd = firstIns;

            var lastIns = lastRange;
            var entryControlStructure = lastIns?.ControlStructure;

            for (; lastIns != rangeEnd.Previous && lastIns != null; lastIns = lastIns.Previous)
            {
                if (lastIns == null || lastIns.IsNop())
                    continue;

                bool mCouldFix = lastIns.DataFlow != null && InterferesWith(lastIns.DataFlow, dataFlow);

                if (mCouldFix || !CanCrossInstruction(lastIns))
                {
                    return CorrectInsertionPoint(dataFlow, recursivePattern, lastIns, null);
                }

                // check for control structures and whether they can be ignored
                if (entryControlStructure != lastIns.ControlStructure)
                {
                    if (lastIns.ControlStructure != null)
                    {
                        ControlStructure cs = lastIns.ControlStructure;

                        while (cs != null && cs.parent != entryControlStructure.parent)
                            cs = cs.parent;

                        if (cs == null)
                        {
                            return CorrectInsertionPoint(dataFlow, recursivePattern, lastIns, null);
                        }

                        entryControlStructure = cs;
                    }
                }

                // Check whether "nextControlStructure" declares input dependencies on
                // "insToMove" outputs in such a way that it might not do allow the
                // instruction to be moved above the control structure.
                if (recursivePattern == RecursivePattern.None && !IsSiblingOf(insToMove.ControlStructure, entryControlStructure))
                {
                    if (entryControlStructure.Type != ControlStructureTypes.Container &&
                        entryControlStructure.DataFlow != null &&
                        InterferesWith(entryControlStructure.DataFlow, dataFlow))
                    {
                        return CorrectInsertionPoint(dataFlow, recursivePattern, lastIns, null);
                    }

                    // skip control structure contents
                    lastIns = entryControlStructure.first;
                }
            }



            // Nothing blocked the move, so the instruction goes to the top of the block.
            return firstIns;
        }

        /// <summary>
        /// Turns the instruction where a backward walk stopped into an insertion position. A loop
        /// head is returned itself, placing the code before the loop, except that a plain invariant
        /// reading that loop's iterator goes to the start of fl's body. Otherwise it steps over
        /// instructions owned directly by a for loop and returns the next instruction, or ins
        /// itself at the end of the list.
        /// </summary>
        static InstructionNode CorrectInsertionPoint(DataFlowAnalysisNode dataFlow, RecursivePattern recursivePattern, InstructionNode ins, ForLoopStackItem fl)
        {
            if (ins.ControlStructure.Type == ControlStructureTypes.ForLoop && ins == ins.ControlStructure.first)
            {
                if(fl != null && recursivePattern == RecursivePattern.None && dataFlow.inputs.Contains(((ForLoop)ins.ControlStructure).iteratorNode, new TypelessExpressionTreeNodeEqualityComparer()))
                    return fl.forLoop.Body.first;
                return ins;
            }

            while (ins.ControlStructure.Type == ControlStructureTypes.ForLoop && ins != ins.ControlStructure.first) ins = ins.Next;

            return (ins.Next == null) ? ins : ins.Next;
        }

        /// <summary>
        /// True when parent is sibling itself or any ancestor of it; a null sibling gives false.
        /// </summary>
        static bool IsSiblingOf(ControlStructure sibling, ControlStructure parent)
        {
            while (sibling != null)
            {
                if (object.ReferenceEquals(sibling, parent))
                    return true;
                sibling = sibling.parent;
            }

            return false;
        }

        /// <summary>
        /// True when either node writes something the other reads or writes, while shared reads
        /// alone do not count. Outputs {a} against inputs {a} interfere; inputs {a} against inputs
        /// {a} do not.
        /// </summary>
        static bool InterferesWith(DataFlowAnalysisNode dataFlow1, DataFlowAnalysisNode dataFlow2)
        {
            return 
                dataFlow1.outputs
                    .Intersect(dataFlow2.outputs.Concat(dataFlow2.inputs), new TypelessExpressionTreeNodeEqualityComparer())
                    .Any() ||
                dataFlow2.outputs
                    .Intersect(dataFlow1.outputs.Concat(dataFlow1.inputs), new TypelessExpressionTreeNodeEqualityComparer())
                    .Any();
        }

        /// <summary>
        /// Return, break, catch and continue keywords are barriers; code is never moved above them.
        /// </summary>
        static bool CanCrossInstruction(InstructionNode ins)
        {
            return !ins.IsKeyword(KeywordTypes.KW_RETURN) && !ins.IsKeyword(KeywordTypes.KW_BREAK) &&
                !ins.IsKeyword(KeywordTypes.KW_CATCH) && !ins.IsKeyword(KeywordTypes.KW_CONTINUE);
        }

        /// <summary>
        /// True when exactly one instruction inside fl's range accesses the variable, namely the
        /// accumulator itself. The range is pushed for the enumeration and popped in finally.
        /// </summary>
        bool CheckSingleVariableUsage(CodeBlock cb, ExpressionTreeNode node, ForLoop fl, InstructionNode ins)
        {
            try
            {
                cb.PushRange(fl.Range);

                return
                    cb
                    .EnumVariableAccessesByInstruction(node.GetVariableName(), false)
                    .GroupBy(g => g.Ins)
                    .Select(g => g.Key)
                    .Distinct()
                    .Count() == 1;
            }
            finally
            {
                cb.PopRange();
            }
        }

        bool DetectRecursivePattern(ExpressionTreeNode expr, out RecursivePattern recursivePattern, 
            ExpressionTreeNode[] iterators, ForLoop[] forLoops)
        {
            // Requires an assignment whose target involves no iterator variable. Plain = is first
            // rewritten on a deep copy by AtomizingScalarOperations, leaving the original
            // untouched. Then x += constant gives LoopCount, while x += a polynomial in the
            // iterators gives IteratorPoly if the offset is iterator-free, the right side does not
            // mention x and every loop's step is absent or 1.
            recursivePattern = RecursivePattern.None;

            // this must be an assignment operator
            if (!expr.symbol.IsAssignmentOperator())
                return false;

            TypelessExpressionTreeNodeEqualityComparer comparer = new TypelessExpressionTreeNodeEqualityComparer();
            var write = expr.children[0];
            if (write.Where(n => n.IsVariableRef()).Intersect(iterators, comparer).Any())
                return false;

            // Reduce common standalone assignment operators only.
            // assignment operations are not standalone operators
            if (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
            {
                expr = expr.DeepCopy();
                AtomizingScalarOperations.Process(expr, true, true, false);
            }

            double value;
            if (expr.symbol.IsOperator(OperatorTypes.OP_ADD_ASSIGN) &&
                expr.children[1].IsConstantScalar(out value))
            {
                recursivePattern = RecursivePattern.LoopCount;
                return true;
            }

            // polynomial
            if (expr.symbol.IsOperator(OperatorTypes.OP_ADD_ASSIGN))
            {
                // The closed form for IteratorPoly assumes each iterator takes every integer from
                // its lower to its upper bound.
                if (forLoops.All(fl => fl.stepValue == null || fl.stepValue.IsConstantScalarWithValue(1)))
                {
                    SymMath.Polynomial pol = SymMath.GetPolynomialCoefficients(expr.children[1], iterators);

                    if (pol != null &&
                        !pol.offset.Intersect(iterators, comparer).Any() &&
                        !expr.children[1].Contains(expr.children[0], comparer))
                    {
                        recursivePattern = RecursivePattern.IteratorPoly;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the replacement in postfix order and simplifies it. LoopCount gives x = x + step
        /// * N1 * N2 * ..., with each Ni from CalculateNumLoopIterations. IteratorPoly gives x = x
        /// + offset * product(U - L + 1) + sum of coeff_i * 0.5 * (L_i + U_i) * (U_i - L_i + 1),
        /// which is each coefficient times the sum of its iterator over an inclusive range.
        /// </summary>
        ExpressionTreeNode TransformRecursivePattern(ExpressionTreeNode expr, RecursivePattern recursivePattern, ForLoop[] forLoops)
        {
            if (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
            {
                expr = expr.DeepCopy();
                AtomizingScalarOperations.Process(expr, true, true, false);
            }

            var exprBuilder = new PostFixExpressionBuilder();
            // The code pairs coefficient i with forLoops[i], the loop whose iterator is
            // iterators[i].
            var iterators = forLoops.Map(fl => fl.iteratorNode);

            switch (recursivePattern)
            {
                case RecursivePattern.LoopCount:
                    {
                        double step = expr.children[1].GetConstantValue();

                        // x is pushed twice: once as the assignment target and once as the left
                        // operand of the addition.
                        exprBuilder.val(expr.children[0]);
                        exprBuilder.val(expr.children[0]);
                        exprBuilder.constant(step);

                        // From the second loop on, counts are multiplied together to give the
                        // total iteration count of the nest; 10 and 5 iterations give 50.
                        foreach (var fl2 in forLoops)
                        {
                            LoopUnrolling.CalculateNumLoopIterations(exprBuilder, fl2);

                            if(fl2 != forLoops[0])
                                exprBuilder.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                        }
                        
                        exprBuilder.op(OperatorTypes.OP_MULTIPLY, expr.TypeInfo);
                        exprBuilder.op(OperatorTypes.OP_ADD, expr.TypeInfo);

                        exprBuilder.op(OperatorTypes.OP_ASSIGN, expr.TypeInfo);

                        break;
                    }
                case RecursivePattern.IteratorPoly:
                    {
                        SymMath.Polynomial pol = SymMath.GetPolynomialCoefficients(expr.children[1], iterators);

                        exprBuilder.val(expr.children[0]);
                        exprBuilder.val(expr.children[0]);
                        
                        // The offset term is left out when it is the constant 0.
                        if (!pol.offset.IsConstantScalarWithValue(0))
                        {
                            exprBuilder.val(pol.offset);

                            foreach (var fl2 in forLoops)
                            {
                                exprBuilder.val(fl2.upperboundNode);
                                exprBuilder.val(fl2.lowerboundNode);
                                exprBuilder.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                                exprBuilder.constant(1);
                                exprBuilder.op(OperatorTypes.OP_ADD, QTypeInfo.Int);

                                if (fl2 != forLoops[0])
                                    exprBuilder.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                            }

                            exprBuilder.op(OperatorTypes.OP_MULTIPLY, expr.TypeInfo);
                            exprBuilder.op(OperatorTypes.OP_ADD, expr.TypeInfo);
                        }

                        for (int i = 0; i < pol.coeff.Length; i++)
                        {
                            // Example: x += 3 * i with i from 1 to 4 adds 3 * 0.5 * (1 + 4) * (4 -
                            // 1 + 1) = 30, which equals 3 * (1 + 2 + 3 + 4).
                            if (!pol.factors[i].IsConstantScalarWithValue(0))
                            {
                                // coeff * (L_i + U_i) / 2 * (U_i - L_i + 1)
                                var fl2 = forLoops[i];
                                exprBuilder.val(pol.coeff[i]);
                                exprBuilder.constant(0.5);
                                exprBuilder.op(OperatorTypes.OP_MULTIPLY, expr.TypeInfo);

                                exprBuilder.val(fl2.lowerboundNode);
                                exprBuilder.val(fl2.upperboundNode);
                                exprBuilder.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                                exprBuilder.op(OperatorTypes.OP_MULTIPLY, expr.TypeInfo);

                                exprBuilder.val(fl2.upperboundNode);
                                exprBuilder.val(fl2.lowerboundNode);
                                exprBuilder.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
                                exprBuilder.constant(1);
                                exprBuilder.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                                exprBuilder.op(OperatorTypes.OP_MULTIPLY, expr.TypeInfo);

                                exprBuilder.op(OperatorTypes.OP_ADD, expr.TypeInfo);
                            }
                        }

                        exprBuilder.op(OperatorTypes.OP_ASSIGN, expr.TypeInfo);
                    }
                    break;

            }

            // The builder is converted to an expression tree, which is simplified before it is
            // returned.
            var upd_expr = (ExpressionTreeNode)exprBuilder;

            SimpleAlgebraicSimplification.Process(upd_expr, true);

            return upd_expr;
        }

        /// <summary>
        /// True when every instruction in the structure that Analyse gave dependencies is marked.
        /// Instructions without data flow, without an insData entry or without dependencies are
        /// ignored, so a structure made only of those counts as marked.
        /// </summary>
        static bool IsMarked(ControlStructure cs, Dictionary<InstructionNode, InstructionData> insData)
        {
            foreach (var ins in cs.Range)
            {
                if(ins.DataFlow == null)
                    continue;

                if(!insData.ContainsKey(ins))
                    continue;

                if (insData[ins].dependencies == null)
                    continue;

                if (insData[ins].marker == false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Collects loops met at nesting depth one while walking the range. Depth is tracked with a
        /// stack pushed at each loop's first instruction and popped at its last, and the walk stops
        /// before range.Last.
        /// </summary>
        static void GetRootForLoops(InstructionRange range, List<ForLoop> rootForLoops)
        {
            Stack<ForLoopStackItem> forLoopStack = new Stack<ForLoopStackItem>();

            for (InstructionNode ins = range.First; ins != range.Last; ins = ins.Next)
            {
                if (ins.ControlStructure.Type == ControlStructureTypes.ForLoop && ins.ControlStructure.first == ins)
                {
                    var fl = (ForLoop)ins.ControlStructure;

                    forLoopStack.Push(new ForLoopStackItem(fl, NUM_FORLOOP_RUNS));
                    if (forLoopStack.Count == 1)
                        rootForLoops.Add(fl);
                }
                else if (ins.ControlStructure.Type == ControlStructureTypes.ForLoop && ins.ControlStructure.last == ins)
                {
                    forLoopStack.Pop();
                }
            }
        }

        /// <summary>
        /// Rebuilds dependencies for the range, including its last instruction. An instruction
        /// depends on the latest writers of its inputs and on any earlier writer of its outputs,
        /// and iterators of selectedLoops are ignored on both sides. Each selected loop is walked
        /// NUM_FORLOOP_RUNS times, so on the second pass s += 2 finds itself as the writer of its
        /// input s.
        /// </summary>
        static void Analyse(
            Dictionary<ExpressionTreeNode, InstructionNode> dataWrites,
            Dictionary<InstructionNode, InstructionData> insData,
            InstructionRange range, HashSet<ForLoop> selectedLoops)
        {
            Stack<ForLoopStackItem> forLoopStack = new Stack<ForLoopStackItem>();

            dataWrites.Clear();
            // Dependencies from an earlier analysis must not leak into this one, so all are reset
            // to null first.
            foreach (var value in insData.Values)
                value.dependencies = null;

            {
                var comparer = new TypelessExpressionTreeNodeEqualityComparer();
                var loopVariables = selectedLoops.Select(fl => fl.iteratorNode).ToArray();

                for (InstructionNode ins = range.First; ins != range.Last.Next; ins = ins.Next)
                {
                    if (ins.ControlStructure.Type == ControlStructureTypes.ForLoop &&
                        ins.ControlStructure.first == ins && selectedLoops.Contains((ForLoop)ins.ControlStructure))
                    {
                        var fl = (ForLoop)ins.ControlStructure;
                        forLoopStack.Push(new ForLoopStackItem(fl, NUM_FORLOOP_RUNS));
                    }
                    else if (ins.ControlStructure.Type == ControlStructureTypes.ForLoop &&
                        ins.ControlStructure.last == ins && selectedLoops.Contains((ForLoop)ins.ControlStructure))
                    {
                        // At a selected loop's last instruction its run count drops. If runs
                        // remain, the walk returns to the loop's head and the for step resumes
                        // after it, so the loop is not pushed again.
                        var fl = forLoopStack.Pop();
                        fl.remainingRuns--;
                        if (fl.remainingRuns > 0)
                        {
                            forLoopStack.Push(fl);
                            ins = fl.forLoop.first;
                            continue;
                        }
                    }

                    if (ins.IsNop())
                        continue;

                    if (ins.DataFlow != null)
                    {
                        HashSet<InstructionNode> dependencies = new HashSet<InstructionNode>(new ReferenceComparer<InstructionNode>());
                        
                        foreach (var expr in ins.DataFlow.inputs.Except(loopVariables, comparer))
                        {
                            InstructionNode input;
                            if (dataWrites.TryGetValue(expr, out input))
                                dependencies.Add(input);
                        }

                        var data = insData[ins];

                        foreach (var expr in ins.DataFlow.outputs.Except(loopVariables, comparer))
                        {
                            InstructionNode write;
                            if (dataWrites.TryGetValue(expr, out write))
                            {
                                // A previous write with the same index, which is this instruction
                                // on the earlier pass, is not recorded as an output dependency.
                                if (insData[write].index != data.index)
                                    dependencies.Add(write);
                            }
                            dataWrites[expr] = ins;
                        }

                        // Replaced on every visit, so for a replayed loop the set from the last
                        // pass is kept.
                        data.dependencies = dependencies.ToArray();
                    }

                    if (ins.IsFunction())
                        InstructionRange.SkipLocalDefinitions(ref ins);
                }
            }
        }

        /// <summary>
        /// Numbers every instruction of the current cb.Range from 0 in list order and clears its
        /// marker, adding entries for new instructions; dependencies, cycleVal and recursivePattern
        /// are kept.
        /// </summary>
        static void UpdateIndicesAndMarkers(CodeBlock cb, Dictionary<InstructionNode, InstructionData> insData)
        {
            int cnt = 0;
            foreach (var instruction in cb.Range)
            {
                InstructionData data;
                if (!insData.TryGetValue(instruction, out data))
                {
                    insData.Add(instruction, data = new InstructionData());
                }

                data.index = cnt++;
                data.marker = false;
            }
        }
    }
}
