using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.DataFlow;


namespace Quasar.Compiler
{
    /// <summary>
    /// Represents a basic-block, i.e. a sequence of instructions without branch instructions, with a single entry and
    /// an exit point.
    /// </summary>
    public class BasicBlock : ICloneable 
    {
        /// <summary>
        /// Gets the three-value logic expression context for this basic block.
        /// </summary>
        [NonSerialized]
        public readonly TruthValueSystem TVS;

        /// <summary>
        /// Held weakly so a block does not keep its compiler alive; Clone fails once it has been
        /// collected.
        /// </summary>
        [NonSerialized]
        private readonly WeakReference compiler;

        [NonSerialized]
        public DataFlowAnalysisNode DataFlowNode;

        [NonSerialized]
        internal int Marker;

        /// <summary>
        /// Both lists are changed only through AddPredecessor, which keeps each edge on both sides.
        /// </summary>
        readonly List<BasicBlock> predecessors = new List<BasicBlock>();
        readonly List<BasicBlock> successors = new List<BasicBlock>();

        /// <summary>
        /// Initializes this basic-block instance.
        /// </summary>
        /// <param name="compiler">Associated compiler.</param>
        /// <param name="name">Basic block label.</param>
        public BasicBlock(Compiler compiler, string name)
        {
            this.compiler = new WeakReference(compiler);
            Name = name;
            TVS = new TruthValueSystem(new Compiler.WeakValidityChecker(compiler), this, null);
        }

        private BasicBlock(Compiler compiler, BooleanExpr tvsExpr, string name)
        {
            this.compiler = new WeakReference(compiler);
            Name = name;
            TVS = new TruthValueSystem(new Compiler.WeakValidityChecker(compiler), this, tvsExpr);
        }


        /// <summary>
        /// Gets or sets the label for this basic-block.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the index of this basic block.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets or sets the first intruction associated with this basic block.
        /// </summary>
        public InstructionNode First { get; set; }

        /// <summary>
        /// Gets or sets the last instruction associated with this basic block.
        /// </summary>
        public InstructionNode Last { get; set; }

        /// <summary>
        /// Gets the predecessors of this basic block.
        /// </summary>
        public IReadOnlyCollection<BasicBlock> Predecessors { get { return predecessors; } }

        /// <summary>
        /// Gets the sucessors of this basic block.
        /// </summary>
        public IReadOnlyCollection<BasicBlock> Successors { get { return successors; } }

        /// <summary>
        /// Adds a given basic block as a predecessor to this basic block.
        /// </summary>
        /// <param name="bb">The basic block to add.</param>
        public void AddPredecessor(BasicBlock bb)
        {
            // Duplicates are skipped, so adding the same edge again changes nothing.
            if (!predecessors.Contains(bb))
                predecessors.Add(bb);

            // The reverse edge is added here too, so a.Successors contains b exactly when
            // b.Predecessors contains a.
            if (!bb.successors.Contains(this))
                bb.successors.Add(this);
        }

        /// <summary>
        /// Adds given predecessors to the current basic block.
        /// </summary>
        /// <param name="blocks">The blocks to add.</param>
        public void AddPredecessors(IEnumerable<BasicBlock> blocks)
        {
            foreach (var block in blocks)
                AddPredecessor(block);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Name);

            if (Predecessors.Count > 0)
            {
                sb.Append(" Predecessors: ");
                foreach (var pred in Predecessors)
                {
                    sb.Append(pred.Name);
                    sb.Append(' ');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Constructs an enumeration of all predecessor basic blocks, starting from this block.
        /// The enumeration follows the block graph from nearest to farthest.
        /// </summary>
        /// <remarks>
        /// The enemeration is expanded lazily and can therefore handle graph modification during enumeration.
        /// </remarks>
        /// <returns>Enumeration of all predecessors.</returns>
        /// <param name="followLoops">If set to <c>true</c>, follows loop edges back.</param>
        public IEnumerable<BasicBlock> GetAllPredecessors(bool followLoops = true)
        {
            // Breadth-first, so nearer predecessors are returned before farther ones; the start
            // block is only returned if a cycle leads back to it.
            HashSet<BasicBlock> checkedPredecessors = new HashSet<BasicBlock>();
            Queue<BasicBlock> queue = new Queue<BasicBlock>();
            foreach (var pred in predecessors)
            {
                queue.Enqueue(pred);
            }
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // A block is marked when it is dequeued, not when it is enqueued, so it may be
                // queued and returned more than once.
                checkedPredecessors.Add(current);
                foreach (var pred in current.predecessors)
                {
                    if (!checkedPredecessors.Contains(pred))
                    {
                        // don't follow loop edges when searching
                        // for predecessors
                        if (followLoops || pred.Index < current.Index)
                            queue.Enqueue(pred);
                    }
                }
                yield return current;
            }
        }

        /// <summary>
        /// Constructs an enumeration of all basic blocks that succeed this one.
        /// The enumeration follows the flow control graph from nearest to farthest.
        /// </summary>
        /// <remarks>
        /// The enemeration is expanded lazily and can therefore handle graph modification during enumeration.
        /// </remarks>
        /// <returns>Enumeration of all successors.</returns>
        /// <param name="followLoops">If set to <c>true</c>, follows loop edges back.</param>
        public IEnumerable<BasicBlock> GetAllSuccessors(bool followLoops = true)
        {
            HashSet<BasicBlock> checkedSuccessors = new HashSet<BasicBlock>();
            Queue<BasicBlock> queue = new Queue<BasicBlock>();
            // The same breadth-first walk as GetAllPredecessors, going the other way; a loop edge
            // here leads to a block with a lower or equal Index.
            foreach (var pred in successors)
            {
                queue.Enqueue(pred);
            }
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                checkedSuccessors.Add(current);
                foreach (var pred in current.successors)
                {
                    if (!checkedSuccessors.Contains(pred))
                    {
                        // don't follow loop edges
                        if (followLoops || pred.Index > current.Index)
                            queue.Enqueue(pred);
                    }
                }
                yield return current;
            }
        }

        /// <summary>
        /// Gets the instruction range for this node.
        /// </summary>
        public InstructionRange Range { get { return new InstructionRange(First, Last); } }

        /// <summary>
        /// Determines whether `first` node is an ancestor of `second` node.
        /// </summary>
        /// <returns><c>true</c> if this instance is ancestor the specified first second; otherwise, <c>false</c>.</returns>
        /// <param name="first">First node.</param>
        /// <param name="second">Second node.</param>
        /// <param name="followLoops">If set to <c>true</c>, loop edges are also processed.</param>
        public static bool IsPredecessor(BasicBlock first, BasicBlock second, bool followLoops = true)
        {
            // A null block on either side is treated as an ancestor, so the check passes.
            if (first == null || second == null)
            {
                return true;
            }
            // The direct-edge test is checked first so the full graph walk is avoided in the
            // common case.
            if (first == second || second.Predecessors.Contains(first) && (followLoops || first.Index < second.Index))
                return true;

            return second.GetAllPredecessors(followLoops).Any(
                ancestor => (ancestor == first)
                );
        }

        /// <summary>
        /// Determines whether `first` node is a successor of `second` node.
        /// </summary>
        /// <returns><c>true</c> if this instance is successor the specified first second; otherwise, <c>false</c>.</returns>
        /// <param name="first">First node.</param>
        /// <param name="second">Second node.</param>
        /// <param name="followLoops">If set to <c>true</c>, loop edges are also processed.</param>
        public static bool IsSuccessor(BasicBlock second, BasicBlock first, bool followLoops = true)
        {
            // The order of the parameters is swapped on purpose: first is a successor of second
            // when second is a predecessor of first.
            return IsPredecessor(first, second, followLoops);
        }

        /// <summary>
        /// Gets the first predecessor of this basic-block, if any.
        /// </summary>
        public BasicBlock GetMainPredecessor()
        {
            if (Predecessors.Count == 0)
            {
                return null;
            }
            // Predecessors keep insertion order, so this is the first one added.
            return Predecessors.First();
        }

        public object Clone()
        {
            if (compiler.IsAlive == false)
                throw new InvalidOperationException();

            // The clone gets a copy of the truth expression but no edges, instructions, Index or
            // data-flow node.
            return new BasicBlock((Compiler)compiler.Target, TVS == null ? null : TVS.Expression.Copy(), Name + "_clone");
        }
    }
}
