/*
 * Keeps compiler instruction nodes in a doubly linked list, with first, last and count updated
 * together as nodes are appended, inserted, split off and removed, and retargets jumps so that
 * control flow survives those edits. Copying numbers nodes and basic blocks through their Marker
 * fields to rebuild jumps and block links in the copy, and it relies on every marker outside the
 * copied range being negative. Basic-block assignment scans jump, switch, function, try and catch
 * nodes to find where blocks start, then links predecessors. Serialization flattens the nodes into
 * an instruction array in two passes so that jump targets become array indices.
 * FromInstructionArray reverses this: it pushes compiler contexts while reading and resolves jump
 * offsets in a second pass.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Quasar.Computations;
using Quasar.TypeSystem;
using System.Diagnostics;

namespace Quasar.Compiler
{
    [DebuggerTypeProxy(typeof(InstructionList.DebugView))]
    [DebuggerDisplay("Count = {count}")]
    [Serializable]
    public class InstructionList : IEnumerable<InstructionNode>, ICloneable
    {
        /// <summary>
        /// Wraps either a whole list or any node sequence so the debugger can show it as a flat
        /// array; Items enumerates the source again on every access, so it always reflects the
        /// current links.
        /// </summary>
        public class DebugView
        {
            readonly IEnumerable<InstructionNode> enumerable;

            public DebugView(InstructionList list)
            {
                this.enumerable = list;
            }

            public DebugView(IEnumerable<InstructionNode> range)
            {
                this.enumerable = range;
            }

            /// <summary>
            /// RootHidden makes the debugger list the array elements directly under the object
            /// instead of under an Items entry.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
            public InstructionNode[] Items { get { return enumerable.ToArray(); } }
        }
        
        /// <summary>
        /// AddLast, InsertBefore, Remove and Split keep count, first and last consistent with each
        /// other; first and last are both null when the list is empty.
        /// </summary>
        int count;
        InstructionNode first;
        InstructionNode last;


        public InstructionList()
        {
        }


        /*
         * Properties
         * */

        /// <summary>
        /// Gets the first instruction node.
        /// </summary>
        public InstructionNode First { get { return first; } }

        /// <summary>
        /// Gets the last instruction node.
        /// </summary>
        public InstructionNode Last { get { return last; } }

        /// <summary>
        /// Returns the number of instructions in this list.
        /// </summary>
        public int Count { get { return count; } }

        /// <summary>
        /// Returns the instruction range containing all instructions of this list.
        /// </summary>
        public InstructionRange All { get { return new InstructionRange(first, last); } }


        /*
         * Instruction Insertion
         * */


        /// <summary>
        /// Adds/Appends an instruction node to the end of this instruction list.
        /// </summary>
        /// <param name="ins">The instruction node to add/append.</param>
        /// <returns>Same node</returns>
        public InstructionNode AddLast(InstructionNode ins)
        {
            // On an empty list the node becomes both first and last; otherwise it is linked behind
            // the current last. ins.Next is never cleared and ins is not unlinked from any other
            // list, so callers pass a node with clear links, such as a fresh node or one returned
            // by Remove.
            if (first == null)
                first = ins;
            else
            {
                last.Next = ins;
                ins.Previous = last;
            }

            last = ins;
            // The owning list is recorded on the node because InsertBefore(range) reaches the
            // source list through range.First.List and Distance compares owners.
            ins.List = this;
            count++;
            return ins;
        }

        /// <summary>
        /// Adds/Appends a Nop instruction to the end of this instruction list.
        /// </summary>
        /// <returns>The newly created Nop instruction.</returns>
        public InstructionNode AddNop(LineNumberRange lineNumber)
        {
            return AddLast(InstructionNodes.CreateNop(lineNumber));
        }

        /// <summary>
        /// Adds/Appends a terminator instruction to the end of this instruction list.
        /// </summary>
        /// <returns>The newly created terminator instruction.</returns>
        public InstructionNode AddTerminator(LineNumberRange lineNumber)
        {
            return AddLast(InstructionNodes.CreateTerminator(lineNumber));
        }

        /// <summary>
        /// Inserts the node 'ins' into this callGraph immediately before the node specified by 'before'.
        /// </summary>
        /// <param name="before">The insertion location.</param>
        /// <param name="ins">The instruction node to insert.</param>
        /// <returns>Same node as 'ins'</returns>
        public InstructionNode InsertBefore(InstructionNode before, InstructionNode ins)
        {
            // When before is the head, ins becomes the new first. ins.Previous is left as it was,
            // so a node with clear links is expected here as well.
            if (before.Previous == null)
            {
                first = ins;
                ins.Next = before;
                before.Previous = ins;
                ins.List = this;
                count++;
                return first;
            }

            // The old predecessor is relinked and copied into ins.Previous before before.Previous
            // is overwritten; swapping these steps would lose the predecessor.
            before.Previous.Next = ins;
            ins.Previous = before.Previous;
            before.Previous = ins;
            ins.Next = before;

            ins.List = this;
            count++;
            return ins;
        }

        /// <summary>
        /// Walks the list from the head each time, so the cost grows with the index; a negative
        /// index or one at or past Count returns null.
        /// </summary>
        public InstructionNode ElementAt(int index)
        {
            var nodeScanner = 0;
            foreach (var node in this)
                if (nodeScanner++ == index)
                    return node;
            return null;
        }

        public static InstructionRange Range(
            InstructionNode first, InstructionNode last)
        {
            return new InstructionRange(first, last);
        }

        /// <summary>
        /// Moves the nodes of insertedList, not copies, ahead of before and returns the first moved
        /// node. insertedList is expected to end with a terminator, which stays behind in
        /// insertedList. A list holding only a terminator has nothing to insert, so before is
        /// returned unchanged.
        /// </summary>
        public InstructionNode InsertBefore(InstructionNode before, InstructionList insertedList,
            bool keepJumpsToBefore = false)
        {
            var firstInserted = insertedList.First;
            if ((insertedList.Count == 1) && insertedList.First.IsTerminator())
                return before;

            // Unless the caller opts out, jumps that targeted before now target the first inserted
            // node, so every path into before runs the inserted code first. The scan runs from
            // FindScanStartPosition up to the containing function's exit jump, or to the end of
            // the list when no containing function is found.
            if (!keepJumpsToBefore)
            {
                var searchStartPosition = FindScanStartPosition(before);
                var targetFunction = GetContainingFunction(before, searchStartPosition);
                var searchEndPosition = targetFunction?.ExitJump;
                for (var searchSpaceElement = searchStartPosition;
                    searchSpaceElement != searchEndPosition; searchSpaceElement = searchSpaceElement.Next)
                    searchSpaceElement.RedirectJumps(before, firstInserted);
            }

            InstructionNode itmp;

            // A jump inside the inserted code to its own terminator means leaving that code, so it
            // is retargeted to before, which is what follows the inserted nodes after the splice.
            var terminator = insertedList.last;
            for (var ins = insertedList.First; ins != null; ins = itmp)
            {
                // Ignore the jumps in the node being inserted to this node.
                ins.RedirectJumps(terminator, before);

                // Inserted list is terminated by a terminator instruction
                // so we stop here copying.
                if (ins.IsTerminator()) break;

                // Next is captured before Remove because Remove clears the node's links.
                itmp = ins.Next;

                insertedList.Remove(ins);
                InsertBefore(before, ins);
            }

            return firstInserted;
        }

        /// <summary>
        /// Chooses where jump retargeting starts. The first pass records each function header whose
        /// exit jump is preceded by a Keyword, keyed by that Keyword, and stops at the first header
        /// without that shape. The second pass walks backwards from before; the first return
        /// keyword found among the recorded keys makes its function header the start, and otherwise
        /// the list head is used.
        /// </summary>
        InstructionNode FindScanStartPosition(InstructionNode before)
        {
            var functionExitJumpNodes = new Dictionary<InstructionNodes.Keyword, InstructionNodes.Function>();
            for (var node = first; node != null; node = node.Next)
            {
                if (node.IsFunction())
                {
                    var functionEntry = (InstructionNodes.Function)node;
                    if (functionEntry.ExitJump != null && functionEntry.ExitJump.Previous != null
                        && functionEntry.ExitJump.Previous is InstructionNodes.Keyword)
                        functionExitJumpNodes.Add((InstructionNodes.Keyword)functionEntry.ExitJump.Previous, functionEntry);
                    else break;
                    // Moving to the keyword before the exit jump lets the loop's Next step resume
                    // at the exit jump, so headers nested inside a function body are not recorded.
                    node = functionEntry.ExitJump.Previous;
                }
            }
            var searchStartPosition = first;
            // The node != node.Previous test stops the backward walk on a node linked to itself.
            for (var node = before.Previous; node != null && node != node.Previous;
                node = node.Previous)
            {
                InstructionNodes.Function enclosingFunction;
                if (!node.IsReturn()) continue;
                if (functionExitJumpNodes.TryGetValue((InstructionNodes.Keyword)node, out enclosingFunction))
                {
                    searchStartPosition = enclosingFunction;
                    break;
                }
            }
            return searchStartPosition;
        }

        /// <summary>
        /// Looks for the function header that encloses node, starting from startNode or the list
        /// head. Null is returned when the forward scan reaches node itself and when the backward
        /// scan ends without a result. A non-null result makes InsertBefore stop retargeting at
        /// that function's exit jump.
        /// </summary>
        InstructionNodes.Function GetContainingFunction(InstructionNode node,
            InstructionNode startNode = null)
        {
            var escapedReturnNodes = new HashSet<InstructionNode>();
            var unsafeFunctionNodes = new HashSet<InstructionNodes.Function>();
            // Ensure that the selected node isn't in a function header or
            // anywhere else unsafe (ie. inside a nop-pad).
            for (var escapedUnsafeSearch = startNode ?? first;
                escapedUnsafeSearch != null;
                escapedUnsafeSearch = escapedUnsafeSearch.Next)
            {
                // If we reached the function then there is no ambiguity
                // with jumps to the very beginning of the function.
                if (escapedUnsafeSearch == node)
                    return null;
                // Beginning of a function.
                if (node.IsFunction())
                {
                    var function = (InstructionNodes.Function)node;
                    if (function.ExitJump != null && function.ExitJump.Previous != null
                        && function.ExitJump.Previous is InstructionNodes.Keyword)
                        unsafeFunctionNodes.Add(function);
                    else break;
                    node = function.ExitJump.Previous;
                }
            }
            // If other jumps (return) occur between the function
            // start (function) and the node itself, then the function
            // doesn't contain the node (because it doesn't have to be
            // entered to reach the node, it is escaped before by a jump).
            // This mainly catches nodes in the function nop-padding.
            for (var scanNode = node.Previous;
                scanNode != null;
                scanNode = scanNode.Previous)
            {
                // Found the header of a function.
                // Check if RedirectJumps was called for an invalid 'node'
                // located right after a function header.
                if (node.IsFunction())
                {
                    var function = (InstructionNodes.Function)node;
                    if (function.ExitJump != null)
                    {
                        var exitJump = function.ExitJump.Previous as InstructionNodes.Keyword;
                        if (!escapedReturnNodes.Contains(exitJump))
                            return function;
                    }
                    if (unsafeFunctionNodes.Contains(function))
                        break;
                }
                if (node.IsReturn())
                    escapedReturnNodes.Add(node);
            }
            return null;
        }

        public InstructionNode InsertBefore(
            InstructionNode before, InstructionRange range)
        {
            // Inserts a copy of range and leaves the source nodes in place; the copy is made by
            // the list that owns range.First, so the range may belong to another list. The copy
            // ends in a terminator only when range.End is non-null, and that terminator is where
            // InsertBefore stops and where it sends jumps back to before.
            return InsertBefore(before, range.First.List.CopyRange(range));
        }

        /// <summary>
        /// Places node where before was without retargeting jumps elsewhere. Erase strips the
        /// original's jumps, then a clone of it is linked directly after it and given its basic
        /// block, data flow and control structure, and node is inserted between them. For X
        /// followed by Y, the result is X, node, clone of X, Y. The caller's before now refers to
        /// the clone, and node is returned.
        /// </summary>
        public InstructionNode FastInsertBefore(ref InstructionNode before, InstructionNode node)
        {
            // Since the first node will be removed and the instruction
            // appended at the end we clone the node. We can't completely remove
            // and reuse the before-node because we need to redirect jumps.
            
            var beforeClone = before.Clone();
            var bb = before.BasicBlock;
            var dfa = before.DataFlow;
            var cfg = before.ControlStructure;
            // Remove jumps.
            before.Erase();
            // Since we want to append it, first insert the clone
            // after the node and afterwords the node before the clone
            before = before.Next != null ? InsertBefore(before.Next, beforeClone) : AddLast(beforeClone);
            before.BasicBlock = bb;
            before.DataFlow = dfa;
            before.ControlStructure = cfg;
            // Insert the instrcution before the clone (which is as close as equal to the native node).
            return InsertBefore(before, node);
        }

        /// <summary>
        /// Erases the jumps of range.First but keeps that node in the list, then unlinks the nodes
        /// after it until range.End or range.Last is reached. Unlike RemoveRange, no jump elsewhere
        /// in the list is retargeted.
        /// </summary>
        public void FastRemoveRange(InstructionRange range)
        {
            range.First.Erase();

            for (var scanner = range.First.Next; scanner != range.End;)
            {
                var next = scanner.Next;
                Remove(scanner);
                if (scanner == range.Last) break;
                scanner = next;
            }
        }
        

        /// <summary>
        /// Linear scan from the head; -1 means the node is not in this list.
        /// </summary>
        public int IndexOf(InstructionNode searchFor)
        {
            var index = 0;
            for (var node = first; node != null; node = node.Next, index++)
                if (node == searchFor) return index;
            return -1;
        }




        /// <summary>
        /// Removes a given node from this callGraph.
        /// </summary>
        /// <param name="node">The node to remove.</param>
        public void Remove(InstructionNode node)
        {
            // Removing the head promotes its successor; removing the only node leaves both first
            // and last null.
            if (node == first)
            {
                first = node.Next;
                if (first != null)
                    first.Previous = null;

                if (node == last)
                    last = null;
            }
            else if (node == last)
            {
                last = node.Previous;
                if (last != null)
                    last.Next = null;
            }
            else
            {
                // A middle node is bypassed by linking its two neighbours to each other.
                node.Previous.Next = node.Next;
                node.Next.Previous = node.Previous;
            }

            // Clearing the links lets the node be passed to AddLast or InsertBefore again.
            node.List = null;
            node.Previous = null;
            node.Next = null;
            count--;
        }


        /// <summary>
        /// Splits off the instructions up to a given node into a new list.
        /// </summary>
        /// <param name="node">The split position.</param>
        /// <param name="includingSeparator">Whether the node itself goes into the new list.</param>
        public InstructionList Split(InstructionNode node, bool includingSeparator)
        {
            // The nodes up to the separator (node itself, or node.Previous when it is excluded)
            // move to a new list that is closed with a terminator, and this list keeps the rest.
            // For A,B,C,D split at C, including C gives A,B,C plus a terminator and leaves D;
            // excluding C gives A,B plus a terminator and leaves C,D. When node is first and
            // excluded, the new list holds only a terminator and this list is unchanged.
            var separator = includingSeparator ?
                node : node.Previous;
            first = separator != null ? separator.Next : first;
            // Remove weak link to first instruction.
            if (first != null)
                first.Previous = null;

            // Copy the part of the instruction after the separator
            // into the destination list.
            var destinationList = new InstructionList();
            var destinationListSize =
                0;
            // Project the links of the node at the
            // "left side of the cut" and the destination
            // list.
            if (separator != null)
            {
                // Terminate source.
                separator.Next = null;
                
                // Add first instruction to the destination list
                // and calculate the splitted list length.
                destinationList.last = separator;
                // Walks back from the separator to the old head, re-owning and counting each node,
                // so the destination's first ends at the old head.
                for (var leftNode = separator;
                    leftNode != null;
                    leftNode = leftNode.Previous)
                {
                    destinationList.first = leftNode;
                    leftNode.List = destinationList;
                    destinationListSize++;
                }
            }
            // Transfer the count.
            destinationList.count = destinationListSize;

            // Ensure that the destination list is terminated.
            destinationList.AddTerminator(0);

            // Update the current instruction count.
            count -= destinationListSize;

            return destinationList;
        }

        /// <summary>
        /// Before unlinking, every jump into a removed node is redirected to range.End, scanning
        /// from FindScanStartPosition to the end of the list. Each scanned node is checked against
        /// each removed node, so the cost is the product of the two lengths.
        /// </summary>
        public void RemoveRange(InstructionRange range)
        {
            // Redirect invalid jumps from nop-paddings.
            for (var searchSpaceElement = FindScanStartPosition(range.First);
                searchSpaceElement != null; searchSpaceElement = searchSpaceElement.Next)
                for (var removed = range.First; removed != range.End; removed = removed.Next)
                {
                    searchSpaceElement.RedirectJumps(removed, range.End);
                    // Stops the inner walk at range.Last even when range.End is not its direct
                    // successor.
                    if (removed == range.Last) break;
                }

            // Removal stops at whichever comes first, range.End or range.Last; next is captured
            // before Remove clears the links.
            for (var scan = range.First; scan != range.End; )
            {
                InstructionNode next = scan.Next;
                Remove(scan);
                if (scan == range.Last) break;
                scan = next;
            }
        }

        /// <summary>
        /// Removes the last instruction from this instruction list.
        /// </summary>
        public void RemoveLast()
        {
            Remove(last);
        }

        /// <summary>
        /// Removes the first instruction from this instruction list.
        /// </summary>
        public void RemoveFirst()
        {
            Remove(first);
        }

        /// <summary>
        /// Removes all instructions from this instruction list.
        /// </summary>
        public void Clear()
        {
            // Repeatedly removing the head unlinks every node and clears its List, so the nodes
            // can be reused in another list.
            while (first != null)
            {
                Remove(first);
            }
            count = 0;
        }



        /*
         * Utility 
         * */
        public static int Distance(InstructionNode a, InstructionNode b)
        {
            // Walks forward and backward from a one step at a time and returns on the first side
            // to reach b: a positive step count going forward, a negative one going backward. For
            // a→x→b the result is 2; for b→x→a it is -2. Nodes in different lists give
            // int.MaxValue, and a == b gives 0.
            var forward = a;
            var backward = a;

            var dist1 = 0;
            var dist2 = 0;

            if (a.List != b.List) return int.MaxValue;

            while (forward != null || backward != null)
            {
                if (forward != null)
                {
                    if (forward == b)
                        return dist1;
                    forward = forward.Next;
                    dist1++;
                }

                if (backward != null)
                {
                    if (backward == b)
                        return dist2;
                    backward = backward.Previous;
                    dist2 += -1;
                }
            }

            return -1;
        }

        /*
         * Enumeration
         * */

        /// <summary>
        /// Iterate through all nodes in this instruction list.
        /// </summary>
        /// <returns>An iterator</returns>
        public IEnumerator<InstructionNode> GetEnumerator()
        {
            // Next is read only after the yield, so removing the current node during a foreach
            // ends the enumeration early, because Remove clears Next; EliminateNops uses an
            // explicit loop for its removal pass for that reason.
            InstructionNode node = first;
            while (node != null)
            {
                yield return node;
                node = node.Next;
            }
        }

        #region IEnumerable Member

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion



        /// <summary>
        /// Extract the basic blocks of a give instruction list.
        /// </summary>
        public void ExtractBasicBlocks(Compiler compiler, BasicBlock previousBasicBlock = null)
        {
            // Assigns blocks over the whole list, from first to last.
            AssignBasicBlocks(compiler, All, previousBasicBlock);
        }
        
        /// <summary>
        /// Splits a range into basic blocks and links their predecessors. The first pass collects
        /// block starts, the second creates blocks and assigns them to nodes, and the third adds
        /// fall-through and jump predecessor edges.
        /// </summary>
        public static void AssignBasicBlocks(Compiler compiler, InstructionRange range, BasicBlock previousBasicBlock = null, bool preserveTVS = false)
        {
            // Mark these nodes.
            if (range.IsEmpty || (range.First.BasicBlock != null
                && range.All(ins => ins.BasicBlock != null))) return;

            var startNodes = new HashSet<InstructionNode>();
            var tailNodes = new HashSet<InstructionNode>();
            var functionTailJumps = new Dictionary<InstructionNode, InstructionNode>();
            BasicBlock bb = null;

            // Without a previous block the range's first node starts a block; otherwise nodes
            // before the first boundary join previousBasicBlock.
            if (previousBasicBlock == null)
                startNodes.Add(range.First);
            else bb = previousBasicBlock;

            // Detect block boundaries
            for (var scan = range.First; scan != range.End; scan = scan.Next)
            {
                // startNodes begin new blocks; tailNodes are starts that can also be entered by
                // falling through, and they receive a fall-through predecessor later.
                switch (scan.Type)
                {
                    // A conditional branch starts blocks at both its fall-through successor and
                    // its target.
                    case InstructionTypes.II_JUMP_FALSE:
                        var ibf = (InstructionNodes.JumpIfFalse)scan;
                        startNodes.Add(ibf.Next);
                        tailNodes.Add(ibf.Next);
                        startNodes.Add(ibf.JumpTarget);
                        tailNodes.Add(ibf.JumpTarget);
                        break;

                    case InstructionTypes.II_JUMP_LOCAL:
                        var ja = (InstructionNodes.JumpAlways)scan;
                        startNodes.Add(ja.JumpTarget);
                        tailNodes.Add(ja.JumpTarget);
                        break;

                    // Each case target starts a block but is not marked as a fall-through entry.
                    case InstructionTypes.II_SWITCH:
                        var @switch = (InstructionNodes.Switch)scan;
                        foreach (InstructionNodes.Switch.Case c in @switch.cases)
                            startNodes.Add(c.JumpTarget);
                        break;

                    case InstructionTypes.II_KEYWORD:
                        // The body of a function starts a new block, and the exit jump is mapped
                        // back to the header so that code after the body continues the header's
                        // block instead of opening a new one.
                        if (scan.IsFunction())
                        {
                            startNodes.Add(scan.Next);
                            functionTailJumps.Add(((InstructionNodes.Function)scan).ExitJump, scan);
                        }
                        else if (scan.IsKeyword(KeywordTypes.KW_CATCH))
                        {
                            var catch_ = (InstructionNodes.Catch)scan;
                            startNodes.Add(catch_.ExitJump);
                        }
                        break;

                    // The try's catch handler starts a block.
                    case InstructionTypes.II_TRY:
                        var try_ = (InstructionNodes.Try)scan;
                        startNodes.Add(try_.Catch);
                        break;
                }
            }

            var blockScanner = 0;
            var lblk = new List<BasicBlock>();

            for (var ins = range.First; ins != range.End; ins = ins.Next)
            {
                InstructionNode frameGuardExitNode;
                // Reaching a function's exit jump switches back to the block of that function's
                // header.
                if (functionTailJumps.TryGetValue(ins, out frameGuardExitNode))
                    bb = frameGuardExitNode.BasicBlock;
                else if (startNodes.Contains(ins))
                {
                    // The previous block ends at the node just before this start.
                    if (bb != null)
                        bb.Last = ins.Previous;
                    // The TVS is read from the node's old block before it is replaced, which is
                    // what preserveTVS carries into the new block.
                    var tvs = ins.BasicBlock?.TVS;
                    // Blocks are named and indexed BB1, BB2, … in order of their starts; the
                    // numbering restarts on each call.
                    lblk.Add(bb =
                        new BasicBlock(compiler, string.Format("BB{0}", ++blockScanner))
                        {
                            Index = blockScanner, First = ins,
                        });
                    if (preserveTVS && tvs != null)
                        bb.TVS.AssertTrue(bb, tvs.Expression);
                }

                ins.BasicBlock = bb;
                // The node just before range.End closes the current block.
                if (ins.Next == range.End && bb != null)
                    bb.Last = ins;
            }

            // Predecessor example: with a JumpIfFalse at n3 targeting n7, both n4 and n7 are tail
            // nodes. n4 gets n3's block as its fall-through predecessor. n7 gets n6's block unless
            // n6 is an unconditional jump, and it also gets n3's block through the jump edge.
            for (var scan = range.First; scan != range.End; scan = scan.Next)
            {
                if (tailNodes.Contains(scan) && scan.Previous != null
                    && scan.Previous.BasicBlock != scan.BasicBlock
                    && scan.Previous.Type != InstructionTypes.II_JUMP_LOCAL)
                    scan.BasicBlock.AddPredecessor(scan.Previous.BasicBlock);
                // Jumps.
                foreach (var target in scan.JumpTargets)
                    if (target.BasicBlock != null)
                        target.BasicBlock.AddPredecessor(scan.BasicBlock);
            }
        }

        /// <summary>
        /// Counts and then fills in two passes, adding one entry for each run of consecutive nodes
        /// that share a block; nodes without a block are skipped.
        /// </summary>
        static BasicBlock[] ExtractBasicBlocks(InstructionRange range)
        {
            var numberOfBlocks = 0;
            BasicBlock previousBasicBlock = null;
            foreach (var node in range)
            {
                if (node.BasicBlock == null) continue;
                if (node.BasicBlock != previousBasicBlock)
                {
                    previousBasicBlock = node.BasicBlock;
                    numberOfBlocks++;
                }
            }

            var blocks = new BasicBlock[numberOfBlocks];
            numberOfBlocks = 0;
            previousBasicBlock = null;
            foreach (var node in range)
            {
                if (node.BasicBlock == null)
                    continue;
                if (node.BasicBlock != previousBasicBlock)
                {
                    previousBasicBlock = node.BasicBlock;
                    blocks[numberOfBlocks++] = previousBasicBlock;
                }
            }
            return blocks;
        }

        /// <summary>
        /// Copies the range into a new list along with cloned basic blocks, and maps jumps and
        /// predecessors onto the copies through Marker indices. Nodes and blocks outside the range
        /// must carry negative markers for that mapping to hold, and the method resets the markers
        /// it sets to -1 before returning.
        /// </summary>
        public InstructionList CopyRange(InstructionRange range)
        {
            var copyList = new InstructionList();
            var basicBlocks = ExtractBasicBlocks(range);
            var basicBlockTable = new BasicBlock[basicBlocks.Length];

            // Create and assign index numbers to source and destination nodes.
            var markIndex = 0;
            InstructionNode sourceNode;
            // Nodes get markers 0 to n-1, and range.End later gets n, so the table has n+1 slots.
            // The loop also stops at null if the range runs off the end of the list.
            for (sourceNode = range.First;
                sourceNode != range.End && sourceNode != null;
                sourceNode = sourceNode.Next)
                sourceNode.Marker = markIndex++;

            var indexedNodeTable = new InstructionNode[markIndex + 1];

            // Copy basic blocks
            var ibb = 0;
            // Each old block's Marker becomes the index of its clone in basicBlockTable.
            foreach (var oldBasicBlock in basicBlocks)
            {
                basicBlockTable[ibb] = (BasicBlock)oldBasicBlock.Clone();
                oldBasicBlock.Marker = ibb++;
            }

            // Copy all instructions in 'range'
            for (sourceNode = range.First; sourceNode != range.End && sourceNode != null; sourceNode = sourceNode.Next)
            {
               var  newNode = copyList.AddLast(sourceNode.Clone());
                // Update the basic block mapping for the stub node.
                newNode.BasicBlock = sourceNode.BasicBlock != null ?
                    basicBlockTable[sourceNode.BasicBlock.Marker] : null;
                indexedNodeTable[sourceNode.Marker] = newNode;
            }



            // Add terminator section
            if (range.End != null)
            {
                range.End.Marker = markIndex;
                var terminatorNode = copyList.AddLast(
                      InstructionNodes.CreateTerminator(range.Last.LineNumber));
                indexedNodeTable[markIndex] = terminatorNode;
            }
            // Redirect jumps except for stubs.
            foreach (var newNode in copyList)
                foreach (var targetNode in newNode.JumpTargets.ToArray())
                    newNode.RedirectJumps(targetNode, targetNode.Marker < 0 ? null : indexedNodeTable[targetNode.Marker]); // jumps leaving the range are cleared

            foreach (var oldBasicBlock in basicBlocks)
            {
                var newBasicBlock = basicBlockTable[oldBasicBlock.Marker];
                // Blocks whose bounds are unset or lie outside the range are skipped and keep
                // whatever Clone gave them.
                if (oldBasicBlock.First == null || oldBasicBlock.Last == null) continue;
                var ffirst = oldBasicBlock.First.Marker;
                if (ffirst < 0) continue;
                var flast = oldBasicBlock.Last.Marker;
                if (flast < 0) continue;

                // If this basic block has predecessors, then we need
                // to redirect them too.
                BasicBlock predecessorTranslation(BasicBlock predecessor) =>
                    predecessor.Marker < 0 ? predecessor : basicBlockTable[predecessor.Marker];

                newBasicBlock.AddPredecessors(oldBasicBlock.Predecessors.Select(predecessorTranslation));

                newBasicBlock.First = indexedNodeTable[ffirst];
                newBasicBlock.Last = indexedNodeTable[flast];
            }



            // Clean up (reset markers)
            foreach (var oldBasicBlock in basicBlocks)
                oldBasicBlock.Marker = -1;

            for (sourceNode = range.First;
                sourceNode != (range.End?.Next) && sourceNode != null; sourceNode = sourceNode.Next)
                sourceNode.Marker = -1;

            return copyList;
        }


        /// <summary>
        /// First retargets every jump that lands on a run of nops to the first non-nop node after
        /// the run, then unlinks the nops, so no jump is left pointing at a removed node. For
        /// example, a jump to N1 where N1 and N2 are nops followed by X becomes a jump to X.
        /// </summary>
        public void EliminateNops()
        {
            foreach (var node in this)
            {
                foreach (var jumpTarget in node.JumpTargets)
                {
                    var nonNopTrg = jumpTarget;
                    while (nonNopTrg.IsNop()) nonNopTrg = nonNopTrg.Next;
                    node.RedirectJumps(jumpTarget, nonNopTrg);
                }
            }

            // Next is captured before Remove clears the node's links.
            for (var node = first; node != null;)
            {
                var next = node.Next;
                if (node.IsNop())
                    Remove(node);
                node = next;
            }
        }

        /// <summary>
        /// Lazily yields the non-nop nodes from range.First through range.Last, stepping over
        /// function bodies so that only the nodes at the range's own nesting level are visited.
        /// </summary>
        public static IEnumerable<InstructionNode> LocalWalker(InstructionRange range)
        {
            for (var ins = range.First; ins != null; ins = ins.Next)
            {
                if (ins.IsNop())
                {
                    if (ins == range.Last) break;
                    continue;
                }
                var t = ins.Type;
                if (t == InstructionTypes.II_KEYWORD && ins.IsFunction())
                {
                    // Moving to the keyword before the exit jump makes the loop's Next step resume
                    // at the exit jump, so neither the header nor the body is yielded.
                    ins = ((InstructionNodes.Function)ins).ExitJump.Previous;
                    continue;
                }
                yield return ins;
                if (ins == range.Last) break;
            }
        }


        #region ICloneable Member

        /// <summary>
        /// Produces a deep copy through CopyRange, with new nodes, cloned basic blocks and jumps
        /// retargeted into the copy.
        /// </summary>
        public object Clone()
        {
            return CopyRange(All);
        }

        #endregion

        /// <summary>
        /// Calls to this method are compiled only when the DEBUG symbol is defined.
        /// </summary>
        [Conditional("DEBUG")]
        public void Verify()
        {
            var containedNodes = new HashSet<InstructionNode>(this);

            for (var node = first; node != null; node = node.Next)
            {
                foreach (var jumpTarget in node.JumpTargets)
                {
                }

                if (node.IsFunction())
                {
                }

                if (node.IsTerminator() && node != last)
                {
                }
            }
        }

        /*
         * Debugger
         * */
        public void SetAutoGenerated()
        {
            foreach (var ins in this)
                ins.Flags |= DebuggingFlags.AutoGenerated;
        }

        /// <summary>
        /// Try to eliminate stubs impossed by VM architecture.
        /// </summary>
        public void TieStubs()
        {
            // lut maps each position in the list to its node; a stub's instructionIndex is read as
            // such a position, and jumps to the stub are redirected to the node there. An index at
            // or past Count throws IndexOutOfRangeException.
            var lut = new InstructionNode[Count];
            var kk = 0;
            foreach (var node in this) lut[kk++] = node;
            foreach (var o in this)
            {
                foreach (var target in o.JumpTargets)
                {
                    if (target is InstructionNodes.Stub stub)
                    {
                        var r = o.RedirectJumps(stub, lut[stub.instructionIndex]);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the list out as the program's instruction array in two passes. The first pass
        /// measures where each node's instructions begin, and the second emits the instructions
        /// with jump targets resolved to those indices.
        /// </summary>
        public void StoreInstructionArray(bool saveTypeInformation, CompiledProgram program)
        {
            var instructionList = new List<Instruction>();
            var unoptTypeInfoList =
                new List<Expressions.PostFixExpressionTypeInfo>();
            var optTypeInfoList =
                new List<Expressions.PostFixExpressionTypeInfo>();

            // Appends each emitted instruction and, only when type information is requested, its
            // two type-info entries, so the three lists stay index-aligned.
            var writer = new InstructionNode.InstructionWriterDelegate(
                (Instruction ins, Expressions.PostFixExpressionTypeInfo unoptTypeInfo,
                      Expressions.PostFixExpressionTypeInfo optTypeInfo) =>
                {
                    if (saveTypeInformation)
                    {
                        unoptTypeInfoList.Add(unoptTypeInfo);
                        optTypeInfoList.Add(optTypeInfo);
                    }
                    instructionList.Add(ins);
                });
            
            var mapping = new Dictionary<InstructionNode, int>();
            foreach (var node in this)
            {
                mapping[node] = instructionList.Count;
                // The first pass resolves every target to 0 and is used only for counting, so
                // mapping records the index of each node's first instruction. If A emits 2
                // instructions, B 1 and C 1, the mapping is A→0, B→2, C→3. Each node has to emit
                // the same number of instructions regardless of the resolver.
                node.WriteTo(writer, _ => 0);                
            }
            // The first pass's output is discarded; only mapping is kept.
            instructionList.Clear();
            unoptTypeInfoList.Clear();
            optTypeInfoList.Clear();

            foreach (var node in this)
            {
                // A null target writes index 0; a target that is not a node of this list throws
                // KeyNotFoundException from the dictionary.
                int indexer(InstructionNode ins)
                {
                    return ins == null ? 0 : mapping[ins];
                }
                node.WriteTo(writer, indexer);
            }
            
            // The type-info arrays on program are replaced only when type information is saved;
            // otherwise their previous contents remain.
            program.instructions = instructionList.ToArray();
            if (saveTypeInformation)
            {
                program.nonOptimizedInstructionTypeInfo = unoptTypeInfoList.ToArray();
                program.instructionTypeInfo = optTypeInfoList.ToArray();
            }
        }
        
        /// <summary>
        /// Rebuilds nodes from a flat instruction array over [start, end). The first pass creates
        /// nodes, sometimes from groups of several instructions, and pushes or pops compiler
        /// contexts for functions. The second pass resolves jump offsets through map once every
        /// node exists, so forward jumps work.
        /// </summary>
        public static InstructionList FromInstructionArray(Instruction[] instructions,
            string moduleName, Compiler compiler, int start = 0, int end = -1)
        {
            var instructionList = new InstructionList();
            // map is sized to the whole array so offsets stay absolute; a node is stored at the
            // index of its group's first instruction, and the other instructions of the group have
            // no entry.
            var map = new InstructionNode[instructions.Length];
            var typeResolver = new TypeResolverDelegate(compiler.TypeResolver);
            var typeCache = compiler.TypeCache;
            
            // The compiler's shared context stack is used: a root context is pushed here and
            // popped before returning, and type definitions are registered in whichever context is
            // on top.
            var contextStack = compiler.Contexts;
            // Add root context.
            var rootContext = new Compiler.Context(compiler);
            contextStack.Push(rootContext);

            Action<int, InstructionNode> pushNode = (index, ins) =>
            {
                map[index] = ins;
                instructionList.AddLast(ins);
            };

            Func<Instruction, Expressions.ExpressionTreeNode> translateExpression =
                ins => Expressions.ExpressionTree.Build(
                    (Expressions.PostFixExpression)ins.data, null,
                    typeResolver, typeCache);

             
            var lambdaCounter = 0;
            // A negative end means the whole array, up to instructions.Length.
            end = end < 0 ? instructions.Length : end;
            for (var k = start; k < end; k++)
            {
                var ins = instructions[k];
                var debuggerFlags = ins.flags;
                InstructionNode node = null;

                // Pops every function context whose ip equals the current index, so several nested
                // functions ending at the same index are all closed.
                while (contextStack.Count > 0)
                {
                    if (contextStack.LocalContext.First is InstructionNodes.Function frame
                        && frame.descriptor.ip == k)
                        contextStack.Pop();
                    else break;
                }

                switch (ins.type)
                {
                    case InstructionTypes.II_EXPRESSION:
                        node = new InstructionNodes.Expression(
                            ins.linenumber, translateExpression(ins));
                        pushNode(k, node);
                        break;
                    case InstructionTypes.II_JUMP_LOCAL:
                        node = new InstructionNodes.JumpAlways(ins.linenumber, null);
                        pushNode(k, node);
                        break;
                    // The condition lives in the next instruction; the node is stored at the
                    // jump's own index, k - 1, because jump offsets point there.
                    case InstructionTypes.II_JUMP_FALSE:
                        ins = instructions[++k];
                        node = new InstructionNodes.JumpIfFalse(ins.linenumber, null,
                            translateExpression(ins));
                        pushNode(k - 1, node);
                        break;
                    case InstructionTypes.II_KEYWORD:
                        // A function is a group of three instructions: the keyword, a declaration
                        // expression, and a jump. With the keyword at 10, the declaration is at 11
                        // and the jump at 12. The node goes into map[10], and k is left at 12.
                        if (ins.keyword == KeywordTypes.KW_FUNCTION)
                        {
                            var funDeclEx = (Expressions.PostFixExpression)ins.data;
                            ins = instructions[++k];
                            var funDesc = ExpressionCompiler.ParseFunctionDeclaration(
                                (Expressions.PostFixExpression)ins.data, moduleName, typeResolver, typeCache);
                            funDesc.contextName = compiler.GetContextName();
                            // ip is the offset of the jump that follows the declaration; the
                            // context pushed below is popped when the loop reaches that index.
                            funDesc.ip = instructions[k + 1].jump.offset;
                            funDesc.metadata = new Dictionary<string, object>();
                            // Closure names use a counter local to this call, so they are unique
                            // only within one conversion.
                            var closureName =
                                $"{moduleName}_clos${++lambdaCounter}";
                            ExpressionCompiler.ParseFunctionClosureArgs(funDesc, instructions[k - 1],
                                closureName, typeResolver, typeCache);

                            node = new InstructionNodes.Function(ins.linenumber, funDesc, translateExpression(ins));
                            contextStack.Push(new Compiler.Context(compiler, funDesc) { First = node });
                            ins = instructions[++k];
                            pushNode(k - 2, node);
                        }
                        else if (ins.keyword == KeywordTypes.KW_REDUCTION)
                        {
                            ins = instructions[++k];
                            node = new InstructionNodes.Reduction(ins.linenumber, translateExpression(ins));
                            pushNode(k - 1, node);
                        }
                        else if (ins.keyword == KeywordTypes.KW_OPERATOR)
                        {
                            ins = instructions[++k];
                            node = new InstructionNodes.Operator(ins.linenumber, translateExpression(ins));
                            pushNode(k - 1, node);
                        }
                        else if (ins.keyword == KeywordTypes.KW_TYPE)
                        {
                            ins = instructions[++k];
                            var typeDesc = ExpressionCompiler.ParseTypeDescriptor((Expressions.PostFixExpression)ins.data, typeResolver, typeCache);
                            node = new InstructionNodes.TypeDef(ins.linenumber, translateExpression(ins), typeDesc);
                            pushNode(k - 1, node);
                            // The type name is registered in the current top context with the
                            // TypeDef node.
                            contextStack.LocalContext.Add(typeDesc.name, QTypeInfo.TypeInfo, node);
                            // A non-alias type consumes one more instruction, a jump, whose offset
                            // becomes ExitJump in the second pass.
                            if (!typeDesc.isAlias)
                                ins = instructions[++k];
                        }
                        else if (ins.keyword == KeywordTypes.KW_SWITCH)
                        {
                            ins = instructions[++k];
                            node = new InstructionNodes.Switch(ins.linenumber, translateExpression(ins));
                            pushNode(k - 1, node);
                        }
                        else
                        {
                            node = new InstructionNodes.Keyword(ins.linenumber,
                                ins.keyword);
                            pushNode(k, node);
                            // A nonzero entry in keywordHasArgument means the next instruction
                            // holds the keyword's expression, and it is consumed here.
                            if (Compiler.keywordHasArgument[(int)ins.keyword] != 0)
                            {
                                ins = instructions[++k];
                                ((InstructionNodes.Keyword)node).Expr =
                                    Expressions.ExpressionTree.Build((Expressions.PostFixExpression)ins.data,
                                    null, typeResolver, typeCache);
                            }
                        }
                        break;
                    case InstructionTypes.II_METADATA:
                        node = new InstructionNodes.CommentMetadata(
                            ins.linenumber, ((InstructionNodes.CommentMetadata)ins.data).text);
                        pushNode(k, node);
                        break;
                    default:
                        // Any other instruction type throws NotImplementedException.
                        throw new NotImplementedException();
                }

                // The flags come from the group's first instruction, since they were read before k
                // advanced.
                if (node != null)
                    node.Flags = debuggerFlags;
            }

            // Instructions consumed by a group have no map entry, but their types (such as
            // expressions) match no case here, so they are passed over.
            for (var k = start; k < end; k++)
            {
                var ins = instructions[k];
                var node = map[k];
                switch (ins.type)
                {
                    case InstructionTypes.II_JUMP_LOCAL:
                        ((InstructionNodes.JumpAlways)node).JumpTarget = map[ins.jump.offset];
                        break;
                    case InstructionTypes.II_JUMP_FALSE:
                        ((InstructionNodes.JumpIfFalse)node).JumpTarget = map[ins.jump.offset];
                        break;
                    case InstructionTypes.II_KEYWORD:
                        if (ins.keyword == KeywordTypes.KW_FUNCTION)
                        {
                            // Skips to the jump at keyword index + 2, matching the layout the
                            // first pass consumed.
                            k += 2;
                            ((InstructionNodes.Function)node).ExitJump = map[instructions[k].jump.offset];
                        }
                        else if (ins.keyword == KeywordTypes.KW_TYPE)
                        {
                            var typeNode = ((InstructionNodes.TypeDef)node);
                            if (!typeNode.IsAlias)
                            {
                                // Only non-alias types have the trailing jump, again two
                                // instructions after the keyword.
                                k += 2;
                                typeNode.ExitJump = map[instructions[k].jump.offset];
                            }
                        }
                        else if (ins.keyword == KeywordTypes.KW_SWITCH)
                        {
                            var switchNode = (InstructionNodes.Switch)node;
                            // The switch's cases come from the keyword instruction's data, and
                            // each jump target is resolved through map.
                            foreach (Case c in (Case[])ins.data)
                                switchNode.cases.Add(
                                    new InstructionNodes.Switch.Case(
                                        c.value, map[c.jump.offset]));
                        }
                        break;
                }
            }


            // Pops the top of the shared stack; this is the root context pushed at the start when
            // the loop has already closed every function context.
            contextStack.Pop();
            return instructionList;
        }
    }
}
