/*
 * Base type for nodes of the control-structure tree: each node covers an inclusive span from first
 * to last in a shared InstructionList, links to its parent and keeps its child structures in a
 * list. Visit and Children traverse the tree, optionally filling the gaps between children with
 * temporary InstructionBlock nodes. Clone copies both the instructions and the subtree, and the
 * InsertBefore helpers splice instructions into the list while growing first and last of the
 * affected structures. Instructions point back to their owning structure through
 * InstructionNode.ControlStructure, which traversal and cloning depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using System.Diagnostics;
using Quasar.Compiler.Formatters;
using Quasar.Compiler.CodeFactory.DataFlow;

namespace Quasar.Compiler.CodeFactory.ControlFlow
{
    public abstract class ControlStructure
    {
        /// <summary>
        /// Null for a root; set by ControlStructureContainer.AddChild, Clone and InsertBefore.
        /// </summary>
        public ControlStructure parent;
        /// <summary>
        /// Inclusive bounds of the span; End is the instruction after last.
        /// </summary>
        public InstructionNode first, last;
        /// <summary>
        /// An eliminated structure is neither passed to visitors nor descended into by Visit.
        /// </summary>
        public bool isEliminated;

        public DataFlowAnalysisNode DataFlow;

        public abstract ControlStructureTypes Type { get; }
        public abstract ControlStructure ShallowCopy();

        /// <summary>
        /// Kept in the order added; Visit and Children expect that order to follow instruction
        /// order.
        /// </summary>
        protected List<ControlStructure> children = new List<ControlStructure>();

        protected ControlStructure() { }

        protected ControlStructure(InstructionNode first, InstructionNode last)
        {
            this.first = first;
            this.last = last;
        }

        /// <summary>
        /// A new range object is built on every access.
        /// </summary>
        public InstructionRange Range => new InstructionRange(first, last);

        /// <summary>
        /// Redirects jumps pointing to blocks being mapped
        /// </summary>
        protected virtual bool RedirectJumps(Dictionary<InstructionNode, InstructionNode> mapping)
        {
            bool modified = false;

            InstructionNode node;

            // Only first and last are remapped here; overriding subclasses may update further
            // references.
            if (mapping.TryGetValue(first, out node))
            {
                first = node;
                modified = true;
            }
            if (mapping.TryGetValue(last, out node))
            {
                last = node;
                modified = true;
            }

            return modified;
        }

        /// <summary>
        /// Redirects jumps toward inJump to outJump
        /// </summary>
        public bool RedirectJumpsRecursively(InstructionNode inJump, InstructionNode outJump)
        {
            // Applies the single mapping to this structure and each ancestor, so spans that
            // started or ended at inJump move to outJump too; descendants are not touched.
            var mapping = new Dictionary<InstructionNode, InstructionNode> { { inJump, outJump } };
            bool modified = false;
            for (ControlStructure node = this; node != null; node = node.parent)
                modified |= node.RedirectJumps(mapping);
            return modified;
        }

        public enum VisitingStrategy
        {
            ParentFirst,
            ChildrenFirst
        }

        public delegate bool VisitorDelegate<in T>(T node) where T : ControlStructure;
        /// <summary>
        /// Visits the control flow graph.
        /// </summary>
        /// <typeparam name="T">Specify a type to visit only controls of that type.</typeparam>
        /// <param name="visitor">For each location in the control flow graph if the control flow node is of a generic type T this method is called. Return false to abort.</param>
        /// <param name="entry">Called once when the visitor enters a control structure node.</param>
        /// <param name="exit">Called once when the visitor leaves a control structure node.</param>
        /// <param name="visitInstructionBlocks">Specify this if you want to visit instruction blocks. Setting to false will result in visiting other nodes inside the current structure aswell.</param>
        public bool Visit<T>(VisitingStrategy strategy, VisitorDelegate<T> visitor, Action<T> entry = null, Action<T> exit = null, bool visitInstructionBlocks = false)
            where T : ControlStructure
        {
            // Eliminated structures never reach visitor, entry or exit.
            bool isOfInterest = this is T && !isEliminated;

            // A structure without a first instruction, or whose first instruction is no longer in
            // a list, is skipped without aborting the traversal.
            if(first == null || first.List == null)
            {
                return true;
            }

            // Parent-first order calls visitor before entry; children-first calls it after the
            // children and before exit.
            if (isOfInterest && strategy == VisitingStrategy.ParentFirst)
                if (!visitor((T)this))
                    return false;

            if (isOfInterest && entry != null)
                entry((T)this);

            if (!isEliminated)
            {
                // Block mode applies only when T can hold an InstructionBlock, such as
                // ControlStructure or InstructionBlock itself; otherwise the children are visited
                // directly.
                if (visitInstructionBlocks && typeof(T).IsAssignableFrom(typeof(InstructionBlock)))
                {
                    InstructionNode instructionBlockStart = first;
                    InstructionNode instructionBlockEnd = null;
                    int childIndex = 0;
                    ControlStructure nextChild = childIndex >= children.Count ? null : children[childIndex];

                    // Build temporary dictionary with instruction indices
                    Dictionary<InstructionNode, int> indices = new Dictionary<InstructionNode, int>();
                    // Positions of the span's instructions, so linked-list order can be compared
                    // by lookup when skipping children.
                    int index = 0;
                    for (InstructionNode cur = first; cur != last.Next && cur != null; cur = cur.Next)
                        indices[cur] = index++;

                    for (InstructionNode cur = first; cur != last.Next && cur != null; cur = cur.Next)
                    {
                        // Every instruction in the span needs a non-null ControlStructure here. A
                        // child is entered when the current instruction's structure starts where
                        // the child starts, and the pending gap before it is reported first as an
                        // InstructionBlock.
                        if (nextChild != null && cur.ControlStructure.first == nextChild.first)
                        {
                            if (instructionBlockEnd != null)
                                if (!visitor((T)(ControlStructure)new InstructionBlock(instructionBlockStart, instructionBlockEnd)))
                                    return false;

                            nextChild.Visit(strategy, visitor, entry, exit, visitInstructionBlocks);

                            cur = nextChild.last;
                            childIndex++;
                            nextChild = childIndex >= children.Count ? null : children[childIndex];
                            // Children starting before the resumed position, such as ones nested
                            // inside the child just visited, are skipped.
                            while (nextChild != null && indices[cur] > indices[nextChild.first]) { childIndex++; nextChild = childIndex >= children.Count ? null : children[childIndex]; }
                            instructionBlockStart = cur.Next;
                            instructionBlockEnd = null;
                        }
                        else
                            instructionBlockEnd = cur;
                    }

                    // The trailing gap is handed back as a block unless it exactly matches a
                    // structure with children, in which case that structure is visited instead.
                    if (instructionBlockEnd != null)
                    {
                        var endPoint = instructionBlockStart.ControlStructure;
                        if (endPoint.first == instructionBlockStart && endPoint.last == instructionBlockEnd && endPoint.children.Count > 0)
                        {
                            // subpart is a visitable node itself, visit their child nodes
                            endPoint.Visit(strategy, visitor, entry, exit, visitInstructionBlocks);
                        }
                        else
                        {
                            // subpart does not have any visitable structures, give back this part as instruction block to the caller instead and do not visit child nodes
                            if (!visitor((T)(ControlStructure)new InstructionBlock(instructionBlockStart, instructionBlockEnd)))
                                return false;
                        }
                    }

                }
                else
                {
                    foreach (var item in children)
                        if (!item.Visit(strategy, visitor, entry, exit, false))
                            return false;
                }
            }

            if (isOfInterest && strategy == VisitingStrategy.ChildrenFirst)
                if (!visitor((T)this))
                    return false;

            if (isOfInterest && exit != null)
                exit((T)this);

            // A visitor that detached this structure's first instruction from its list ends the
            // traversal.
            if (first.List == null)
                return false;

            return true;
        }

        protected InstructionList List { get { return first.List; } }

        /// <summary>
        /// Copies the span into a new instruction list, rebuilds this subtree over the copies and
        /// tags every copied instruction with the matching copied structure. Old and new
        /// instructions are paired by walking both sequences in step.
        /// </summary>
        public ControlStructure Clone()
        {
            var range = Range;
            var newList = List.CopyRange(range);

            // Mapping between old instructions and new cloned ones
            var mapping = new Dictionary<InstructionNode, InstructionNode>();

            var enumerator1 = range.GetEnumerator();
            var enumerator2 = newList.GetEnumerator();

            while(enumerator1.MoveNext() && enumerator2.MoveNext())
            {
                mapping[enumerator1.Current] = enumerator2.Current;
            }

            var mapping2 = new Dictionary<ControlStructure, ControlStructure>();
            // Breadth-first order guarantees a parent's copy is in mapping2 before any of its
            // children is copied.
            Queue<ControlStructure> queue = new Queue<ControlStructure>();

            queue.Enqueue(this);
            while(queue.Count > 0)
            {
                ControlStructure node = queue.Dequeue();
                ControlStructure p = node.ShallowCopy();

                p.RedirectJumps(mapping);
                // The copy of this structure keeps whatever parent ShallowCopy gives it; only
                // descendants are re-linked.
                if(node != this && node.parent != null)
                {
                    p.parent = mapping2[node.parent];
                    p.parent.children.Add(p);
                }
                foreach(ControlStructure child in node.children)
                {
                    queue.Enqueue(child);
                }

                mapping2[node] = p;
            }

            ControlStructure n = mapping2[this];

            // Update instruction's control structures
            enumerator1 = range.GetEnumerator();
            enumerator2 = newList.GetEnumerator();
            while (enumerator1.MoveNext() && enumerator2.MoveNext())
            {
                // Every instruction in the span must belong to this structure or a descendant,
                // otherwise the lookup throws KeyNotFoundException.
                enumerator2.Current.ControlStructure = mapping2[enumerator1.Current.ControlStructure];
            }

            return n;
        }


        /// <summary>
        /// Inserts node before the given instruction and grows first and last of parent and its
        /// ancestors as needed. Example: appending Y at End after last X makes Y.Previous equal X,
        /// so every ancestor whose last was X now ends at Y.
        /// </summary>
        protected InstructionNode InsertBefore(InstructionNode before, InstructionNode node, ControlStructure parent)
        {
            // Must be decided before the insertion changes End.
            bool modLast = before == End;

            List.InsertBefore(before, node);

            // A node already owned by another structure brings that structure along, re-parented
            // under parent.
            if (node.ControlStructure == null)
                node.ControlStructure = parent;
            else if (node.ControlStructure != parent)
                node.ControlStructure.parent = parent;

            if (parent.first == null || parent.first == before)
                parent.first = node;

            // Make sure last instruction is going to be updated if the structure is appended with instructions
            if (modLast)
                last = parent.last = node;

            for (ControlStructure s = parent; s != null; s = s.parent)
            {
                if (s.last == null || s.last == node.Previous)
                    s.last = node;
            }

            return node;
        }

        protected void InsertBefore(InstructionNode before, InstructionRange range, ControlStructure parent)
        {
            // Iterates a snapshot array so insertions cannot disturb the enumeration; copying
            // stops at the first terminator.
            foreach(var node in range.ToArray())
            {
                if(node.IsTerminator())
                    break;

                // Jumps that left the range through its End continue at the insertion point
                // instead.
                node.RedirectJumps(range.End, before);
                InsertBefore(before, node, parent);
            }
        }

        protected ControlStructure InsertBefore(InstructionNode before, ControlStructure structure, bool innerAdd)
        {
            // Ancestors ending right before the insertion point are extended first, since
            // before.Previous changes once the list is spliced.
            for (ControlStructure s = this; s != null; s = s.parent)
            {
                if (s.last == before.Previous)
                    s.last = structure.last;
            }

            List.InsertBefore(before, structure.List, innerAdd);

            return structure;
        }

        /// <summary>
        /// The instruction after the span.
        /// </summary>
        protected InstructionNode End => last.Next;

        /// <summary>
        /// Renders the span as formatted QIL text through a temporary CompiledProgram.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            var p = new CompiledProgram();
            Range.Copy().StoreInstructionArray(false, p);
            new NiceQILFormatter(new System.IO.StringWriter(sb), false, false).Process(p.instructions);

            return sb.ToString();
        }
        
        /// <summary>
        /// Converts the current control flow structure to human-readable QIL, tagged with comments, variable-flow etc and formats it into a StringBuilder
        /// </summary>
        /// <param name="sb">The StringBuilder to format to</param>
        [Conditional("DEBUG")]
        public static void DebugControlFlow(StringBuilder sb, InstructionRange range)
        {
            // Work out depthes
            Dictionary<ControlStructure, int> depth = new Dictionary<ControlStructure, int>();
            // Every structure owning an instruction starts at depth 0; visiting each parent-first
            // then sets a child's depth to its parent's plus one when the parent is known.
            foreach (InstructionNode node in range)
                depth[node.ControlStructure] = 0;
            VisitorDelegate<ControlStructure> bag = (node) =>
            {
                depth[node] = node.parent != null && depth.ContainsKey(node.parent) ? depth[node.parent] + 1 : 0;
                return true;
            };

            foreach(var i in depth.Keys.ToArray())
                i.Visit(VisitingStrategy.ParentFirst, bag);

            // The deepest level sets the tree column width to 16 + 3 characters per level.
            int maxDepth = depth.Values.Max();

            // Emit control flow tree next to instructions
            int visited = 0;
            foreach (InstructionNode node in range)
            {
                Stack<ControlStructure> ancestors = new Stack<ControlStructure>();
                ControlStructure curNode = node.ControlStructure;
                // When the depth changes, header lines are printed for intermediate ancestors; the
                // stack yields the last pushed, shallowest ancestor first, so headers run outer to
                // inner.
                if (visited != depth[node.ControlStructure])
                {
                    int d = visited + 1;
                    while (d < depth[node.ControlStructure])
                    {
                        ancestors.Push(curNode.parent);
                        d++;
                        curNode = curNode.parent;
                    }

                    foreach (ControlStructure cs in ancestors)
                    {
                        StringBuilder sb2 = new StringBuilder();
                        sb2.Append(cs == null
                            ? "[none]"
                            : $"{"|--" + new string('-', 3 * visited)}{cs.Type}({cs.first.Index}-{cs.last.Index})"
                                .PadRight(16 + maxDepth * 3));
                        sb.AppendLine(sb2.ToString());
                        visited++;
                    }
                    visited++;
                }
                StringBuilder sb1 = new StringBuilder();
                // Indentation is "|--" plus three dashes per level below the first, e.g. depth 2
                // gives "|-----"; depth 0 gets none.
                sb1.Append(node.ControlStructure != null
                    ? $"{(depth[node.ControlStructure] != 0 ? "|--" + new string('-', 3 * (depth[node.ControlStructure] - 1)) : string.Empty)}{node.ControlStructure.Type}({node.ControlStructure.first.Index}-{node.ControlStructure.last.Index})"
                        .PadRight(16 + maxDepth * 3)
                    : "[none]");

                sb1.Append(" : ");
                sb1.Append(node.ToString());

                if (node.ControlStructure.DataFlow != null)
                {
                    // Data-flow text is appended near column 80 once for each run of instructions
                    // sharing a structure.
                    if (node == range.First || node.ControlStructure != node.Previous.ControlStructure)
                    {
                        sb1.Append(new string(' ', Math.Max(1, 80 - sb1.Length)));
                        sb1.Append(node.ControlStructure.DataFlow);
                    }
                }

                sb.AppendLine(sb1.ToString());
            }
        }

        /// <summary>
        /// Lazily yields the children interleaved with InstructionBlocks for the runs of
        /// instructions between them, all parented to this. Example: a, b, child over c..d, e
        /// yields Block(a, b), the child, Block(e, e).
        /// </summary>
        public IEnumerable<ControlStructure> Children
        {
            get
            {
                InstructionNode _first = first;
                InstructionNode _last = null;

                // Store current child
                int _childIndex = 0;
                ControlStructure _nextChild = _childIndex >= children.Count ? null : children[_childIndex];

                for (InstructionNode node = first; node != last.Next && node != null; node = node.Next)
                {
                    // Instructions without a structure never start a child; the next child is
                    // matched by its first instruction.
                    if (_nextChild != null && node.ControlStructure != null && node.ControlStructure.first == _nextChild.first)
                    {
                        if (_last != null)
                        {
                            yield return new InstructionBlock(_first, _last) { parent = this };
                        }
                        yield return _nextChild;
                        node = _nextChild.last;
                        _childIndex++;
                        _nextChild = _childIndex >= children.Count ? null : children[_childIndex];
                        _first = node.Next;
                        _last = null;
                    }
                    else
                    {
                        _last = node;
                    }
                }

                if (_last != null)
                {
                    yield return new InstructionBlock(_first, _last) { parent = this };
                }
            }
        }

        public ControlStructure Root
        {
            get
            {
                ControlStructure n = this;
                // Follows parent links to the node that has none.
                while (n.parent != null)
                    n = n.parent;
                return n;
            }
        }

        public IEnumerable<ControlStructure> Ancestors
        {
            get
            {
                // Yields this structure first, then each parent up to the root.
                ControlStructure n = this;
                while (n != null)
                {
                    yield return n;
                    n = n.parent;
                }
            }
        }
    }
}
