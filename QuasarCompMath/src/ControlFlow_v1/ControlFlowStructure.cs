/*
 * Models a program as a tree of control structures: plain containers, recognised for loops, if
 * chains and leaf blocks that each own a private instruction list. InsertBefore walks the tree in
 * child order and emits clones of every leaf in front of a given node. On the way it rebuilds
 * loops through CodeBlock.MakeFor and re-links if chains with conditional and unconditional jumps.
 * RecognizeForLoop matches instruction patterns to extract a loop's iterator, bounds and step.
 * Visit drives traversals. SplitInstructionBlocks reshapes leaves into single instructions or
 * "sched"-separated groups, and AnalyzeDataFlow then fills each node's dataFlow bottom-up from its
 * leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Computations;
using T = Quasar.Compiler.InstructionTypes;

namespace  Quasar.CompMath.ControlFlow_v1
{
    // abstract data flow functionality so we don't clutter up domain-specific code


    /// <summary>
    /// Hierarchical code format, each node is a coherent block (e.g. loop)
    /// </summary>
	public abstract class ControlStructure : ICloneable, IEnumerable<ControlStructure>
	{
        /// <summary>
        /// Kept in sync by Add, AddRange and InsertAt; assigning the children list directly, as the
        /// Clone methods do, leaves the new children's parent untouched.
        /// </summary>
        public ControlStructure parent;
        /// <summary>
        /// List order is emission order for InsertBefore; an IfBlock also relies on index i
        /// matching conditions[i], with the else branch at index conditions.Count.
        /// </summary>
        public List<ControlStructure> children = new List<ControlStructure>();
        /// <summary>
        /// Null until AnalyzeDataFlow runs; clones start with no data flow and must be analyzed
        /// again.
        /// </summary>
        public DataFlowAnalysisNode dataFlow;
        public abstract ControlStructureTypes Type { get; }
        
        protected ControlStructure() { }

        public void Add(ControlStructure child)
        {
            child.parent = this;
            children.Add(child);
        }

        public void AddRange(IEnumerable<ControlStructure> list)
        {
            foreach (var child in list)
            {
                child.parent = this;
                children.Add(child);    
            }
        }

        public void InsertAt(int index, ControlStructure child)
        {
            child.parent = this;
            children.Insert(index, child);
        }

        /// <summary>
        /// Each child emits in front of the same node, one after another, so the emitted code keeps
        /// the children list order.
        /// </summary>
        public virtual void InsertBefore(CodeBlock codeBlock, InstructionNode node)
        {
            // Do not insert self, because we might have insertted multiple copies of body
            foreach (var child in children) child.InsertBefore(codeBlock, node);
        }

        public enum VisitingStrategy { ParentFirst, ChildrenFirst }

        public delegate bool VisitorDelegate<in T>(T node) where T : ControlStructure;
        /// <summary>
        /// With ParentFirst the visitor runs first, and returning false skips this node's entry,
        /// exit and whole subtree. With ChildrenFirst it runs after exit, and its result only ends
        /// this call. Nodes that are not T get no callbacks but their children are still walked.
        /// The children list is read after a parent-first visitor returns, so a visitor that
        /// replaces it has the new list traversed.
        /// </summary>
        public void Visit<T>(VisitingStrategy strategy, VisitorDelegate<T> visitor, Action<T> entry = null, Action<T> exit = null)
            where T : ControlStructure
        {
            var typed = (this is T);
            if (typed && strategy == VisitingStrategy.ParentFirst && !visitor((T)this)) return;
            if (typed && entry != null) entry((T)this);
            foreach (var child in children) child.Visit<T>(strategy, visitor, entry, exit);
            if (typed && exit != null) exit((T)this);
            if (typed && strategy == VisitingStrategy.ChildrenFirst && !visitor((T)this)) return;
        }


        /// <summary>
        /// An instruction carrying the "sched" code attribute starts a new scheduling group.
        /// </summary>
        static bool IsGroupSeparator (InstructionNode node)
        {
            return node.IsCodeAttribute("sched");
        }

        /// <summary>
        /// Rebuilds this node's children: non-leaf children are kept, and each leaf block is
        /// replaced either by grouped containers or by one block per instruction.
        /// </summary>
        bool SplitInstructionBlocksHelper()
        {
            var newChildren = new List<ControlStructure>();
            foreach (var child in children)
            {
                InstructionBlock childBlock = child as InstructionBlock;
                if (childBlock != null)
                {
                    // Empty block, check its contents
                    if (childBlock.children.Count == 0 && ((IEnumerable<InstructionNode>)childBlock).Skip(1).Any(IsGroupSeparator))
                    {
                        // Have group separators - created nested blocks

                        InstructionBlock currentBlock = new InstructionBlock();
                        // The collection initializer calls Add, so the new block's parent is the
                        // container; only the container's parent has to be set by hand.
                        var currentContainer = new ControlStructureContainer { currentBlock };
                        foreach (var instr in childBlock)
                        {
                            // A separator opens a new group only when the current one already
                            // holds instructions, and the separator becomes the first instruction
                            // of that group. For example A, S1, B, S2, C yields containers holding
                            // [A], [S1,B] and [S2,C]; a separator in first position opens no empty
                            // group.
                            if (IsGroupSeparator(instr) && currentBlock.Count > 0)
                            {
                                currentContainer.parent = this;
                                newChildren.Add(currentContainer);

                                currentBlock = new InstructionBlock();
                                currentContainer = new ControlStructureContainer { currentBlock };
                            }
                            // Instructions are cloned, so the new blocks never share nodes with
                            // the old list.
                            currentBlock.AddLast(instr.Clone());
                        }
                        if (currentBlock.Count > 0)
                        {
                            currentContainer.parent = this;
                            newChildren.Add(currentContainer);
                        }
                        // A grouped block is fully handled here and must not also be split per
                        // instruction below.
                        continue;
                    }

                    // Without separators after the first instruction, every instruction gets its
                    // own single-instruction block, e.g. a block of three becomes three siblings.
                    foreach (var instr in childBlock)
                    {
                        var block = new InstructionBlock();
                        block.AddLast(instr.Clone());
                        block.parent = this;
                        newChildren.Add(block);
                    }
                }
                else
                {
                    newChildren.Add(child);
                }
            }
            // Replaced only after the loop, because the old list is being enumerated above.
            this.children = newChildren;

            // Returning true lets a parent-first Visit descend into the freshly built children.
            return true;
        }

        /// <summary>
        /// Makes sure there are no InstructionBlocks that have multiple instructions
        /// </summary>
        public void SplitInstructionBlocks(bool recursively = true)
        {
            // The recursive form uses a parent-first visit, so a node is split before its new
            // children are visited.
            if (recursively) Visit<ControlStructure>(VisitingStrategy.ParentFirst, (n) => n.SplitInstructionBlocksHelper());
            else SplitInstructionBlocksHelper();
        }

        /// <summary>
        /// sizeAsConstant is passed unchanged to every DataFlowAnalysisNode.ForExpression call.
        /// </summary>
        public void AnalyzeDataFlow(bool sizeAsConstant=false)
        {
            var eqComparer = new TypelessExpressionTreeNodeEqualityComparer();
            // Children-first order guarantees every child's dataFlow is already set when its
            // parent unions them.
            Visit<ControlStructure>(VisitingStrategy.ChildrenFirst, node => {
                var ctx = node as InstructionBlock;
                if (ctx != null)
                {
                    if (ctx.Count == 1)
                    {
                        // A single instruction's result is used as-is, so it can be null when
                        // ForExpression yields nothing.
                        node.dataFlow = DataFlowAnalysisNode.ForExpression(ctx.First.Expr, sizeAsConstant);
                    }
                    else
                    {
                        // The typeless comparer merges expressions that differ only in type
                        // information, so a variable read by two instructions appears once.
                        var inp = new HashSet<ExpressionTreeNode>(eqComparer);
                        var outp = new HashSet<ExpressionTreeNode>(eqComparer);

                        foreach (var instr in ctx)
                        {
                            var df = DataFlowAnalysisNode.ForExpression(instr.Expr, sizeAsConstant);
                            // Instructions that produce no data flow are skipped and contribute
                            // nothing to the union.
                            if (df != null)
                            {

                                inp.AddRange(df.inputs);
                                outp.AddRange(df.outputs);
                            }
                        }
                        node.dataFlow = new DataFlowAnalysisNode(inp.ToArray(), outp.ToArray());
                    }
                    return true;
                }

                // Non-leaf nodes take the union of their children's inputs and outputs; children
                // with a null dataFlow are ignored.
                var inp2 = new HashSet<ExpressionTreeNode>(eqComparer);
                var outp2 = new HashSet<ExpressionTreeNode>(eqComparer);

                foreach (var child in node.children)
                {
                    if (child.dataFlow != null)
                    {
                        inp2.AddRange(child.dataFlow.inputs);
                        outp2.AddRange(child.dataFlow.outputs);
                    }
                }

                node.dataFlow = new DataFlowAnalysisNode(inp2.ToArray(), outp2.ToArray());
                return true;
            });
        }

        #region Enumerate children
        /// <summary>
        /// Breadth-first walk that yields this node first, then every descendant level by level.
        /// </summary>
        public IEnumerator<ControlStructure> GetEnumerator()
        {
            Queue<ControlStructure> queue = new Queue<ControlStructure>();
            queue.Enqueue(this);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                yield return node;
                foreach (var child in node.children) queue.Enqueue(child);
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Cloning the children is extremely important, otherwise if we have two copies of the same branch
        /// we get an exception because we try to modify a node elswhere. The only node that we do not clone
        /// is the "parent" pointer.
        /// </summary>
        public abstract object Clone();
	}




    /// <summary>
    /// Nodes without any code
    /// </summary>
    public class ControlStructureContainer : ControlStructure
    {
        public override ControlStructureTypes Type { get { return ControlStructureTypes.Container; } }
        public ControlStructureContainer()
            : base()
        {
        }

        /// <summary>
        /// dataFlow is cleared because a clone may be modified before it is analyzed again.
        /// </summary>
        public override object Clone()
        {
            return new ControlStructureContainer
            {
                parent = this.parent,
                children = children.Select(c => (ControlStructure) c.Clone()).ToList(),
                dataFlow = null // will be recalculated 
            };

        }
    }


    /// <summary>
    /// Container that holds a for loop (it's quite clumsy to put the range object into InstructionBlock, so we
    /// use additional container as a layer between two InstructionBlocks)
    /// </summary>
    public class ForLoop : ControlStructure
    {
        /// <summary>
        /// Anchors into the source instruction list set by RecognizeForLoop: the init instruction,
        /// the first body instruction, and the instruction after the step.
        /// </summary>
        public InstructionNode start;
        public InstructionNode body;
        public InstructionNode end;

        /// <summary>
        /// Symbolic loop description used when the loop is re-emitted; stepValue stays null when
        /// the step pattern did not bind it.
        /// </summary>
        public ExpressionTreeNode iteratorNode;
        public ExpressionTreeNode lowerboundNode;
        public ExpressionTreeNode upperboundNode;
        public ExpressionTreeNode stepValue;
        public ForLoopAttributes attributes = new ForLoopAttributes();

        #region Datastructure stuff
        /// <summary>
        /// Spans from the init instruction through the anchor after the step.
        /// </summary>
        public InstructionRange Range { get { return new InstructionRange(start, end); } }
        /// <summary>
        /// Cast throws InvalidCastException if the parent is another kind of structure; a null
        /// parent is returned as null.
        /// </summary>
        public ForLoop parentLoop { get { return (ForLoop) parent; } set { parent = value; } }
        public override ControlStructureTypes Type { get { return ControlStructureTypes.ForLoop; } }
        #endregion

        #region Body

        /// <summary>
        /// Return a range of instructions that are inside the loop body (skiping prolog and epilog due to iterator counting)
        /// </summary>
        public InstructionRange Body { get { return new InstructionRange(body, end.Previous.Previous); } }

        #endregion

        /// <summary>
        /// Incremented before each MakeFor call so every emitted loop receives a distinct value.
        /// </summary>
        internal static int seed;
        /// <summary>
        /// The children are emitted into a fresh block first, so the loop body can be wrapped by
        /// MakeFor before it reaches the target block.
        /// </summary>
        public override void InsertBefore(CodeBlock codeBlock, InstructionNode node)
        {
            var body = new CodeBlock(true);
            base.InsertBefore(body, body.End);

            // Copy loop body to be used while unrolling
            // We cut the Jb at the end. Will be added by block.MakeFor.
            body.PushRange(body.Range.WithoutLast);

            // Rebuilds the loop around the body from the stored iterator, lower bound, step and
            // upper bound, then the whole block is inserted before node.
            var cb = CodeBlock.MakeFor(body, iteratorNode, lowerboundNode, stepValue, upperboundNode, ++seed, false);

            codeBlock.InsertBlock(node, cb);
        }

        /// <summary>
        /// Only the symbolic description, attributes and children are copied; start, body, end and
        /// dataFlow are not set on the clone, so Range and Body need a recognized loop.
        /// </summary>
        public override object Clone()
        {
            return new ForLoop
            {
                parent = parent,
                iteratorNode = iteratorNode.DeepCopy(),
                lowerboundNode = lowerboundNode.DeepCopy(),
                upperboundNode = upperboundNode.DeepCopy(),
                stepValue = stepValue == null ? null : stepValue.DeepCopy(),
                attributes = (ForLoopAttributes)attributes.Clone(),
                children = children.Select(c => (ControlStructure) c.Clone()).ToList()
            };
        }


        /// <summary>
        /// Check if i.start = "for(v=o; !(v>p); v+=s)" or i.start = "for(i=[o,p]; !(i[1]*v>i[2]*i[2]); v+=i[1])
        /// </summary>
        public static bool RecognizeForLoop(InstructionNode ins, out ForLoop info)
        {
            // Expected layout: ins is the init expression, ins.Next a JumpIfFalse out of the loop,
            // and the step expression sits two nodes before the jump target.
            info = null;

            // At least two following nodes are needed before the jump and its target can be
            // examined.
            if (ins.Next == null || ins.Next.Next == null) return false;
            var b = ins.Next;
            if (ins.Type != T.II_EXPRESSION || b.Type != T.II_JUMP_FALSE)
                return false;
            if (((Quasar.Compiler.InstructionNodes.JumpIfFalse)b).JumpTarget == null ||
                ((Quasar.Compiler.InstructionNodes.JumpIfFalse)b).JumpTarget.Previous == null)
                return false;
            // e is the step instruction; the node between it and the jump target is the back jump,
            // which later becomes end.
            var e = ((Quasar.Compiler.InstructionNodes.JumpIfFalse)b).JumpTarget.Previous.Previous;
            if (e == null || e.Type != T.II_EXPRESSION)
                return false;

            // One dictionary is shared by the init, condition and step matches, so names bound by
            // the first match are available to the later ones.
            var vars = new Dictionary<string, ExpressionTreeNode> { { "v", null }, { "i", null }, { "o", null }, { "p", null }, { "s", null } };

            ExpressionTreeNode s = null;
            // Shape 1 binds iterator and limit together, e.g. "[k,n]=[1,10]" gives v=k, i=n, o=1,
            // p=10.
            if (MatchRegex(ins, forloopS1Regex1, vars)) // Test for for(v=[o,p]; !(v>i); v+=s)
            {
                // Both v and i must be scalar or untyped (void) for shape 1 to count as a loop.
                if (!IsScalarOrUnspecified(vars["v"].type) || !IsScalarOrUnspecified(vars["i"].type))
                    return false;

                if (!MatchRegex(b, forloopS1Regex2, vars) &&
                    !MatchRegex(b, forloopS1Regex2B, vars))
                    return false;

                if (!MatchRegex(e, forloopS1Regex3, vars) &&
                    !MatchRegex(e, forloopS1Regex3B, vars))
                    return false;
            }
            else if (ins.Previous != null && MatchRegex(ins.Previous, forloopS2Regex1, vars))
            {
                // Shape 2 has a range vector built one instruction earlier, "i=[o,s,p]". The
                // condition may test the sign-adjusted bound or the plain upper bound i[2], and
                // the step adds i[1].
                if (!MatchRegex(b, forloopS2Regex2, vars) &&
                    !MatchRegex(b, forloopS2Regex2B, vars) &&
                    !MatchRegex(b, forloopS2Regex2C, vars) &&
                    !MatchRegex(b, forloopS2Regex3, vars) &&
                    !MatchRegex(b, forloopS2Regex3B, vars))
                    return false;

                if (!MatchRegex(e, forloopS2Regex4, vars) &&
                    !MatchRegex(e, forloopS2Regex4B, vars))
                    return false;

                // The step is read from the range vector, and start moves back to the range
                // assignment so that it is part of the loop.
                s = vars["s"];
                ins = ins.Previous;
            }
            else if (MatchRegex(ins, forloopS3Regex1, vars))
            {
                // Shape 3 is the plain form, e.g. "k=1", "!(k>n)", "k+=2" gives v=k, o=1, p=n,
                // s=2.
                if (!MatchRegex(b, forloopS3Regex2, vars) &&
                    !MatchRegex(b, forloopS3Regex2B, vars))
                    return false;

                if (!MatchRegex(e, forloopS3Regex3, vars) &&
                    !MatchRegex(e, forloopS3Regex3B, vars))
                    return false;

                s = vars["s"];
            }
            else return false;

            // body is the first instruction after the conditional jump, end the node after the
            // step instruction.
            info = new ForLoop
            {
                start = ins,
                body = b.Next,
                end = e.Next,
                iteratorNode = vars["v"],
                lowerboundNode = vars["o"],
                upperboundNode = vars["p"],
                stepValue = s
            };

            // Capturing is applied to the bounds and step, but not to the iterator node.
            info.lowerboundNode.CaptureVariables();
            info.upperboundNode.CaptureVariables();
            if (info.stepValue != null)
                info.stepValue.CaptureVariables();
            return true;
        }

        static bool IsScalar(QValue b)
        {
            return b.type == QValue.Types.QVT_SCALAR || b.type == QValue.Types.QVT_SCALAR;
        }

        static bool IsScalarOrUnspecified(QValue b)
        {
            return b.type == QValue.Types.QVT_VOID || IsScalar(b);
        }

        /// <summary>
        /// The instruction's expression is made typeless before comparison, so type annotations do
        /// not prevent a match; instructions without an expression never match.
        /// </summary>
        static bool MatchRegex(InstructionNode ins, ExpressionTreeNode regex, Dictionary<string, ExpressionTreeNode> variableMapping)
        {
            return ins.Expr != null &&
                   ExpressionOptimizer.Compare(ins.Expr.MakeTypeless(), regex, variableMapping, ExpressionOptimizer.ComparisonFlags.None);
        }

        /// <summary>
        /// Patterns are parsed once; single-letter names in them act as bindable variables in the
        /// shared dictionary.
        /// </summary>
        static readonly ExpressionTreeNode forloopS1Regex1 = ExpressionTree.Parse("[v,i]=[o,p]", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);
        
        static readonly ExpressionTreeNode forloopS1Regex2 = ExpressionTree.Parse("!(v>i)");
        static readonly ExpressionTreeNode forloopS1Regex2B = ExpressionTree.Parse("v<=i");

        static readonly ExpressionTreeNode forloopS1Regex3 = ExpressionTree.Parse("v+=s");
        static readonly ExpressionTreeNode forloopS1Regex3B = ExpressionTree.Parse("v=v+s", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);

        /// <summary>
        /// The range vector order is start, step, limit, so i[1] is the step and i[2] the limit.
        /// </summary>
        static readonly ExpressionTreeNode forloopS2Regex1 = ExpressionTree.Parse("i=[o,s,p]", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);
        static readonly ExpressionTreeNode forloopS2Regex2 = ExpressionTree.Parse("!(sign(i[1])*v>sign(i[1])*i[2])");
        static readonly ExpressionTreeNode forloopS2Regex2B = ExpressionTree.Parse("sign(i[1])*v<=sign(i[1])*i[2]");
        static readonly ExpressionTreeNode forloopS2Regex2C = ExpressionTree.Parse("sign($getsafe(i,1))*v<=sign($getsafe(i,1))*$getsafe(i,2)"); // Support for marshal v2.0 value indexing
        static readonly ExpressionTreeNode forloopS2Regex4 = ExpressionTree.Parse("v+=i[1]");
        static readonly ExpressionTreeNode forloopS2Regex4B = ExpressionTree.Parse("v=v+i[1]", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);
        static readonly ExpressionTreeNode forloopS2Regex3 = ExpressionTree.Parse("!(v>i[2])");
        static readonly ExpressionTreeNode forloopS2Regex3B = ExpressionTree.Parse("v<=i[2]");

        static readonly ExpressionTreeNode forloopS3Regex1 = ExpressionTree.Parse("v=o", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);
        static readonly ExpressionTreeNode forloopS3Regex2 = ExpressionTree.Parse("!(v>p)");
        static readonly ExpressionTreeNode forloopS3Regex2B = ExpressionTree.Parse("v<=p");
        static readonly ExpressionTreeNode forloopS3Regex3 = ExpressionTree.Parse("v+=s");
        static readonly ExpressionTreeNode forloopS3Regex3B = ExpressionTree.Parse("v=v+s", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);
    }

    /// <summary>
    /// Additional attributes used to describe, transform and schedule a for-loop
    /// </summary>
    public class ForLoopAttributes : ICloneable
    {
        [Flags]
        public enum Flags
        {
            /// <summary>
            /// Bit flags; Unroll and Vectorize can be combined.
            /// </summary>
            Unroll = 1,
            Vectorize = 2
        }

        public Flags flags;

        /// <summary>
        /// How often should the loop be unrolled
        /// </summary>
        public int unrollFactor;

        /// <summary>
        /// Should multidevice.generate attribute be added to ClusterExecutor
        /// </summary>
        public bool generateMultiDeviceAttribute;

        /// <summary>
        /// All fields are value types, so a member-wise copy gives an independent clone.
        /// </summary>
        public object Clone()
        {
            return new ForLoopAttributes
            {
                flags = flags,
                unrollFactor = unrollFactor,
                generateMultiDeviceAttribute = generateMultiDeviceAttribute
            };
        }
    }



    /// <summary>
    /// Container that holds a if block. Cloning if block is extremely important.
    /// </summary>
    public class IfBlock : ControlStructure
    {
        /// <summary>
        /// When true, the last child is the else branch and has no matching entry in conditions.
        /// </summary>
        public bool hasElseBlock = false;
        /// <summary>
        /// Parallel to lineNumbers and to the first conditions.Count children; lineNumbers gets one
        /// extra entry for an else branch.
        /// </summary>
        public List<ExpressionTreeNode> conditions = new List<ExpressionTreeNode>();
        public List<LineNumberRange> lineNumbers = new List<LineNumberRange>();

        public IfBlock() : base() { }

        /// <summary>
        /// All conditional branches must be added before AddElseBranch, otherwise children indices
        /// no longer line up with conditions.
        /// </summary>
        public void AddBranch(ExpressionTreeNode condition, ControlStructure block, LineNumberRange lineNumber)
        {
            this.conditions.Add(condition);
            this.lineNumbers.Add(lineNumber);
            Add(block);
        }

        /// <summary>
        /// Does not add a condition, so conditions.Count stays equal to the number of conditional
        /// branches.
        /// </summary>
        public void AddElseBranch(ControlStructure block, LineNumberRange lineNumber)
        {
            this.hasElseBlock = true;
            this.lineNumbers.Add(lineNumber);
            Add(block);
        }

        public override ControlStructureTypes Type { get { return ControlStructureTypes.IfBlock; } }

        /// <summary>
        /// Emits jf0, body0, ja0, jf1, body1, ja1, else, nop for two conditions with an else. Each
        /// jf jumps to the next jf, or for the last to the else start, and each ja jumps to the
        /// closing nop. Without an else the final ja is omitted and the last jf targets nop.
        /// </summary>
        public override void InsertBefore(CodeBlock codeBlock, InstructionNode node)
        {
            var cb = (InstructionList)codeBlock;
            var jmpcond = new Quasar.Compiler.InstructionNodes.JumpIfFalse[conditions.Count];
            var jmptgt = new InstructionNode[conditions.Count];

            // We will put this nop node after each conditional block (except the last one)
            var nop = cb.InsertBefore(node, Quasar.Compiler.InstructionNodes.CreateNop(this.lineNumbers[lineNumbers.Count - 1]));

            // Create all instructions needed for control flow, but wait with updating jump targets

            for (int i = 0; i < conditions.Count; i++)
            {
                // Jumps are created up front because their targets refer to nodes that are not yet
                // inserted.
                jmpcond[i] = new Quasar.Compiler.InstructionNodes.JumpIfFalse(this.lineNumbers[i], null, this.conditions[i]);
                jmptgt[i] = new Quasar.Compiler.InstructionNodes.JumpAlways(this.lineNumbers[i], nop);
            }

            // Without an else block the last condition needs no jump to the end, it falls through to the 'nop'
            if (!hasElseBlock)
            {
                // Marking the slot with nop itself tells the insertion loop not to emit a jump for
                // the last branch.
                jmptgt[conditions.Count - 1] = nop;
            }
            for (int i = 0; i < conditions.Count; i++)
            {
                jmpcond[i].JumpTarget = (i + 1 < conditions.Count) ? jmpcond[i + 1] : nop;
            }

            // Insert all instructions created in previous stage
            for (int i = 0; i < conditions.Count; i++)
            {
                // The body is inserted before its skip jump, so the jump sits after the body and
                // is reached only when the branch ran.
                cb.InsertBefore(nop, jmpcond[i]);
                // For all but last condition we add an additional jump that
                // allows skipping to the end of the if statement
                if (jmptgt[i] != nop)
                    cb.InsertBefore(nop, jmptgt[i]);

                // When the skip jump was omitted, jmptgt[i] is nop and the last body lands
                // directly before the closing nop.
                children[i].InsertBefore(codeBlock, jmptgt[i]);
            }

            // Update jump targets. We cannot do that in previous step, because we
            // have creates all jump targets at once and jmptgt[0] does not exist
            // yet at the time we populate jmpcond[0].Target.

            for (int i = 0; i < conditions.Count; i++)
            {
                jmpcond[i].JumpTarget = (i + 1 < conditions.Count) ? jmpcond[i + 1] : nop;
                if (jmptgt[i] != nop)
                    ((Quasar.Compiler.InstructionNodes.JumpAlways)jmptgt[i]).JumpTarget = nop;
            }

            // Generate code for else block. We cannot do that earlier because we use them as 'skip-to-end' jump target
            if (hasElseBlock)
            {
                // Remembering the node before the else code lets the last condition jump to the
                // else block's first instruction, which is nop itself when the else block is
                // empty.
                var posBeforeElse = nop.Previous;
                var elseBlock = children[conditions.Count];
                elseBlock.InsertBefore(codeBlock, nop);

                // The last failed condition must enter the else block instead of skipping to the
                // end.
                jmpcond[conditions.Count - 1].JumpTarget = posBeforeElse.Next;
                ((Quasar.Compiler.InstructionNodes.JumpAlways)jmptgt[conditions.Count - 1]).JumpTarget = nop;
            }
        }

        /// <summary>
        /// Conditions are deep-copied and the line number list is copied, so the clone can be
        /// emitted without sharing these lists with the original.
        /// </summary>
        public override object Clone()
        {
            return new IfBlock
            {
                parent = this.parent,
                conditions = conditions.Select(c => c.DeepCopy()).ToList(),
                hasElseBlock = hasElseBlock,
                lineNumbers = new List<LineNumberRange>(this.lineNumbers),
                children = children.Select(c => (ControlStructure)c.Clone()).ToList()
            };

        }
    }


    /// <summary>
    /// Leaf node holding straight-line instructions; its ControlStructure children list is normally
    /// empty.
    /// </summary>
    public class InstructionBlock : ControlStructure, IEnumerable<InstructionNode>
    {
        /// <summary>
        /// Always ends with a terminator node, which is why Count subtracts one and Last is the
        /// node before it.
        /// </summary>
        protected readonly InstructionList list;
        public InstructionBlock()
            : base()
        {
            list = new InstructionList();
            // The terminator gives AddLast a fixed node to insert in front of.
            list.AddTerminator(new LineNumberRange());
        }

        /// <summary>
        /// The block gets its own copy of the code block's instruction range.
        /// </summary>
        public InstructionBlock(CodeBlock cb)
        {
            this.list = cb.Range.List.CopyRange(cb.Range);
        }

        /// <summary>
        /// Clones the list so the new block never shares nodes with the given list.
        /// </summary>
        protected InstructionBlock(InstructionList list)
        {
            this.list = (InstructionList)list.Clone();
        }

        /// <summary>
        /// Inserting before the terminator appends after the current last instruction.
        /// </summary>
        public InstructionNode AddLast(InstructionNode node)
        {
            return InsertInstruction(list.Last, node);
        }

        public InstructionNode AddFirst(InstructionNode node)
        {
            return InsertInstruction(list.First, node);
        }

        public InstructionNode InsertInstruction(InstructionNode before, InstructionNode instruction)
        {
            return list.InsertBefore(before, instruction);
        }

        public InstructionNode InsertExpressionInstruction(InstructionNode before, LineNumberRange lineNumber, ExpressionTreeNode expr)
        {
            var node = InsertInstruction(before, new Quasar.Compiler.InstructionNodes.Expression(lineNumber, expr));
            // The expression is also set on the created node so that Expr is populated for
            // matching and data flow analysis.
            node.Expr = expr;
            return node;
        }

        /// <summary>
        /// Builds in postfix form a member call named tag on $rt with one argument per parameter. A
        /// parameter with a value becomes an assignment key=value, one without becomes the constant
        /// key. For example a=1 and b with a null value give two arguments, so count is 2.
        /// </summary>
        public InstructionNode InsertCodeAttribute(InstructionNode before, LineNumberRange lineNumber, string tag, CodeAttributeParameters @params)
        {
            var outexpr = new PostFixExpressionBuilder();
            outexpr.variableRef("$rt");

            int count = 0;
            foreach (var par in @params)
            {
                if (par.Value != null)
                {
                    outexpr.variableRef(par.Key);
                    outexpr.val(par.Value);
                    outexpr.op(OperatorTypes.OP_ASSIGN);
                }
                else
                {
                    outexpr.constant(par.Key);
                }

                count++;
            }

            outexpr.memberFunc(tag, count);

            return InsertExpressionInstruction(before, lineNumber, outexpr);
        }
        #region Exporse direct instructions


        public InstructionNode First { get { return list.First; } }
        /// <summary>
        /// Last is the instruction before the terminator, while End is the terminator itself.
        /// </summary>
        public InstructionNode Last { get { return list.Last.Previous; } }
        public InstructionNode End { get { return list.Last; } }
        public int Count { get { return list.Count - 1; } }

        public void Remove(InstructionNode node) { list.Remove(node); }
        #endregion
        #region Substructure data
        public override void InsertBefore(CodeBlock codeBlock, InstructionNode node)
        {
            var cblist = (InstructionList)codeBlock;
            // Inserts a clone of the list, so the same block can be emitted several times without
            // moving its own nodes.
            cblist.InsertBefore(node, (InstructionList)list.Clone(), false);
        }

        public override ControlStructureTypes Type { get { return ControlStructureTypes.InstructionBlock; } }

        /// <summary>
        /// A list holding only the terminator has no instructions.
        /// </summary>
        public bool IsEmpty { get { return list.Count <= 1; } }

        public IEnumerator<InstructionNode> GetEnumerator() { return Range.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Range.GetEnumerator();
        }

        /// <summary>
        /// Runs from the first instruction to the one before the terminator, so enumeration never
        /// yields the terminator.
        /// </summary>
        public InstructionRange Range
        {
            get { return new InstructionRange(First, Last); }
        }
        #endregion

        /// <summary>
        /// Stores the instructions into a throwaway CompiledProgram and formats that program as
        /// text for display.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            var writer = new System.IO.StringWriter(builder);
            var formatter = new Compiler.Formatters.NiceQILFormatter(writer, false, false);
            var program = new CompiledProgram();
            this.list.StoreInstructionArray(false, program);
            formatter.Process(program.instructions);
            return builder.ToString();
        }

        /// <summary>
        /// The protected constructor clones the list, so the copy owns independent instruction
        /// nodes.
        /// </summary>
        public override object Clone()
        {
            return new InstructionBlock(this.list);
        }


    }
}
