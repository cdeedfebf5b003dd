/*
 * Splits the body of a loop into several loops when consecutive parts of that body can run one
 * after another rather than interleaved per iteration. Transform walks the control-structure tree
 * parent-first and keeps a stack of the enclosing structures. For each body holding a nested
 * for-loop or a grid barrier, it compares the array domains each child reads and writes against
 * its predecessor's, and records a SplitInfo at every boundary where a cut is allowed. The splits
 * are then applied starting from the highest instruction index. Each piece is copied, rewrapped in
 * copies of its enclosing loops and ifs, inserted after the outermost copied structure, and erased
 * from its old place.
 */
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.DataFlow;
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using System.Runtime.CompilerServices;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransformAttribute("Loop fission", "FISSION")]
    public class LoopFission : ICodeBlockTransform
    {
        /// <summary>
        /// When true, every non-barrier cut rewraps the piece in all enclosing loops instead of
        /// only as many as the overlapping domains mention.
        /// </summary>
        private bool deepCut;

        public LoopFission(bool deepCut = false){
            this.deepCut = deepCut;
        }

        public CodeBlockTransformFlags Flags
        {
            get
            {
                return CodeBlockTransformFlags.RequiresControlDataFlow;
            }
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Valid;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            Stack<ControlStructure> csStack = new();
            bool result = false;
            // Each rebuilt loop takes the next ID from this counter, so every generated loop gets
            // a distinct one.
            int loopIDs = 2000;
            List<SplitInfo> splits = new List<SplitInfo>();

            // The three callbacks run on entry, in between, and on exit; entry pushes and exit
            // pops, so csStack always holds the current structure on top of its ancestors.
            cb.First.ControlStructure.Visit<ControlStructure>(
            ControlStructure.VisitingStrategy.ParentFirst,
            cs =>
            {
                csStack.Push(cs);
                var body = GetBody(cs);

                // A loop that reads or writes its own array at iterator-shifted subscripts is
                // rejected before any domain analysis.
                if ((cs.Type == ControlStructureTypes.ForLoop) && IsRecursiveLoop((ForLoop)cs))
                    return false;

                if (body != null && body.Children.Count() > 1)
                {
                    // candidate loop for fission
                    if (body.Children.Any(c => c.Type == ControlStructureTypes.ForLoop || 
                                          (c.Type == ControlStructureTypes.SyncMarker && ((SyncMarker)c).IsGridBarrier())))
                    {
                        // The stack includes the current structure itself, so a body is skipped
                        // both when it belongs to an If and when any enclosing structure is an If.
                        if (!csStack.Any(_cs => _cs.Type == ControlStructureTypes.If))
                        {
                            var children = body.Children.ToArray();

                            HashSet<ExpressionTreeNode>[] insets = new HashSet<ExpressionTreeNode>[children.Length];
                            HashSet<ExpressionTreeNode>[] outsets = new HashSet<ExpressionTreeNode>[children.Length];
                            // Stack enumeration is innermost-first, so this sequence lists the
                            // current loop's iterator (if any) and then its outer ones. It is
                            // lazy, so every enumeration makes fresh deep copies.
                            var outerIterators = csStack.OfType<ForLoop>().Select(x => x.iteratorNode.DeepCopy());
                            bool[] cut = new bool[children.Length];
                            int[] cutDimensions = new int[children.Length];

                            // Domains are computed over the loop nest rooted at each child, so a
                            // nested loop contributes the array ranges its whole nest touches.
                            children.ForEach((child, index) =>
                            {
                                if(child.DataFlow == null)
                                    DataFlowAnalyzer.AddToControlStructure(child);
                                insets[index] = child.DataFlow.GetInputDomains(EnumLoopNests(child), contextProvider);
                                outsets[index] = child.DataFlow.GetOutputDomains(EnumLoopNests(child), contextProvider);
                            });

                            // cut[i] marks a cut before child i; cut[0] stays false, so the first
                            // child never starts a piece on its own.
                            for (int i = 1; i < children.Length; i++)
                            {
                                var A_IN = insets[i - 1];
                                var A_OUT = outsets[i - 1];
                                var B_IN = insets[i];
                                var B_OUT = outsets[i];

                                // A barrier always forces a cut at full depth, whatever the data
                                // flow.
                                if (children[i].Type == ControlStructureTypes.SyncMarker)
                                {
                                    cut[i] = true;
                                    cutDimensions[i] = outerIterators.Count();
                                }
                                else
                                {
                                    // Assignments in A to scalars, or to arrays not indexed by
                                    // every outer iterator, carry values across iterations, so no
                                    // cut is made before B.
                                    if (ContainsUnprivatizedVariableAssignment(cb, children[i - 1].Range, outerIterators))
                                        continue;

                                    if (!OnlyContainsCodeAttributes(children[i - 1]))
                                    {
                                        // AB is the overlap of what A writes and B reads; AB_ is
                                        // the overlap of what both write. Each holds at most one
                                        // node per array name.
                                        var AB = Intersect(A_OUT, B_IN);
                                        var AB_ = Intersect(A_OUT, B_OUT);
                                        // A cut needs each read overlap to depend only on outer
                                        // iterators or constant arithmetic, and each write overlap
                                        // to be written atomically inside B.
                                        if (AB.All(x => EmptyOrDependsOn(x, outerIterators)) &&
                                            AB_.All(x => IsAtomicOperationInB(x, children[i])))
                                        {
                                            // The depth counts outer iterators mentioned in any
                                            // overlap. Example: overlap x(i,:) inside loops over i
                                            // and j gives depth 1. With no overlap, or when
                                            // deepCut is set, the depth is every outer loop.
                                            if (!deepCut && (AB.Union(AB_)).Any())                                            
                                                cutDimensions[i] = GetIteratorDepth(AB.Union(AB_), outerIterators);
                                            else
                                                cutDimensions[i] = outerIterators.Count();
                                            // A depth of zero leaves the boundary uncut.
                                            cut[i] = cutDimensions[i] > 0;
                                        }
                                    }
                                    else // accumulate the in-out sets of an immediately preceding code attribute block
                                    {
                                        // Merging the code-attribute block's sets into B lets the
                                        // next boundary compare against both together, so
                                        // attributes stay with the code that follows them.
                                        insets[i] = new HashSet<ExpressionTreeNode>(A_IN.Concat(B_IN));
                                        outsets[i] = new HashSet<ExpressionTreeNode>(A_OUT.Concat(B_OUT));
                                    }
                                }
                            }
                            for(int el =0; el< cut.Length;el++)
                            {
                                if (cut[el])
                                {
                                    // All SplitInfos from one body share the same cut array, which
                                    // later marks where each piece ends.
                                    splits.Add(new SplitInfo()
                                    {
                                        parentBody = body,
                                        cut = cut,
                                        cutIndex = el,
                                        cutDimensions = cutDimensions[el],
                                        controlStructures = csStack.ToArray(),
                                        index = children[el].first.Index
                                    });
                                }
                            }
                        }                        
                    }
                }
                return true;
            },
            cs =>
            {
            },
            cs =>
            {
                csStack.Pop();
            },false);

            // Descending instruction index handles pieces from the end of the code first.
            splits.Sort((a,b)=> {
                return -a.index.CompareTo(b.index);
            });

            foreach (var split in splits)
            {
                var children = split.parentBody.Children.ToArray();
                int firstCutIndex = split.cutIndex;
                int cutDimensions = split.cutDimensions;


                int k = firstCutIndex;
                // A barrier itself is erased. The piece then starts at the next child, and nothing
                // further is done if there is no next child or it is already a cut.
                if(children[k].Type == ControlStructureTypes.SyncMarker)
                {
                    EraseRange(children[k].Range);
                    result = true;
                    k += 1;
                    if (k >= children.Length || split.cut[k])
                        continue;
                }

                int m = k + 1;
                // The piece runs from child k up to the child before the next cut, or to the end
                // of the body.
                while (m < children.Length && !(split.cut[m]))
                    m += 1;

                InstructionRange range = new InstructionRange(children[k].Range.First, children[m - 1].Range.Last);
                // The new body is built from a copy of the instructions; the originals are erased
                // only after wrapping.
                CodeBlock newBody = new CodeBlock(range.Copy(), true, true);
                // controlStructures is innermost-first, so this takes every structure up to and
                // including the cutDimensions-th innermost for-loop. Example: depth 2 inside loops
                // k(outer), j, i(inner) keeps i and j.
                int index = GetIndexOfNthForLoop(split.controlStructures, cutDimensions) + 1;

                // Wrapping proceeds innermost-first, so each new loop or if encloses the
                // previously built one.
                foreach (ControlStructure cs in split.controlStructures.Take(index))
                {
                    switch (cs.Type)
                    {
                        case ControlStructureTypes.ForLoop:
                            ExpressionTreeNode newIterator;
                            ForLoop oldLoop = (ForLoop)cs;
                            newBody = CodeBlock.MakeFor(
                                newBody,
                                oldLoop.iteratorNode.DeepCopy(),
                                oldLoop.lowerboundNode.DeepCopy(),
                                oldLoop.stepValue?.DeepCopy(),
                                oldLoop.upperboundNode.DeepCopy(),
                                loopIDs++,
                                out newIterator,
                                false);
                            // Each copied loop's iterator is registered as a local variable so it
                            // is declared in the surrounding context.
                            contextProvider.AddLocalVariable(newIterator.GetVariableName(), newIterator.TypeInfo);
                            break;
                        case ControlStructureTypes.If:
                            If ifCs = (If)cs;
                            // Before wrapping in an If, the body's range is pushed whole, or
                            // without its last instruction when the range has no End.
                            if (newBody.Range.End != null)
                                newBody.PushRange(newBody.Range);
                            else
                                newBody.PushRange(newBody.Range.WithoutLast);
                            newBody = CodeBlock.MakeIf(ifCs.IfBlock.Condition, newBody, null);
                            break;
                    }                    
                }

                // The outermost wrapped structure is the insertion anchor, so the piece runs after
                // that entire structure completes.
                var firstCutPoint = split.controlStructures[index - 1];
                EraseRange(range);
                cb.InsertBlock(firstCutPoint.last.Next, newBody);
                result = true;
            }

            // Nop cleanup runs only when something was erased or inserted.
            if (result)
                cb.EliminateNops(false);
            return result;
        }

        /// <summary>
        /// Collects array accesses whose subscripts mention the loop iterator and merges their
        /// domains per array name. The loop counts as recursive when such an array is also written
        /// and either the domains cannot be merged, or the subscript holding the iterator is an
        /// addition or multiplication, such as x(i+1).
        /// </summary>
        private bool IsRecursiveLoop(ForLoop cs)
        {
            var v = cs.DataFlow.inputs.Concat(cs.DataFlow.outputs).Where((node) => node.IsArrayIndexer() && node.Contains(cs.iteratorNode, new TypelessExpressionTreeNodeEqualityComparer()));
            var data = v.GroupBy(node => node.GetVariableName(), node => node).Select(g => new { name = g.Key, intersection = UnionDomains(g) }).ToArray();

            return data.Any(node =>
            {
                if (!cs.DataFlow.outputs.Any(output => output.GetVariableName() == node.name))
                    return false;

                // The cast to object compares the reference with null directly instead of using
                // any equality operator the node type defines.
                if ((object)node.intersection == null)
                    return true;

                int position = Array.FindIndex(node.intersection.children, c => c.Contains(cs.iteratorNode));
                if (position < 0)
                    return false;

                return node.intersection.children[position].symbol.IsOperator(OperatorTypes.OP_ADD) ||
                       node.intersection.children[position].symbol.IsOperator(OperatorTypes.OP_MULTIPLY);
            });
        }

        /// <summary>
        /// Temporarily narrows cb to the range so only its assignments are enumerated; the finally
        /// block restores the range even if enumeration throws. Only instructions placed directly
        /// in a container or instruction block are examined.
        /// </summary>
        private static bool ContainsUnprivatizedVariableAssignment(CodeBlock cb, InstructionRange range, IEnumerable<ExpressionTreeNode> outerIterators) 
        {
            cb.PushRange(range);
            try
            {
                // allow only private variables (defined within a block) to be assigned within the range
                return cb.EnumAssignmentsByInstruction().Where(result => (result.Ins.ControlStructure.Type == ControlStructureTypes.Container) || (result.Ins.ControlStructure.Type == ControlStructureTypes.InstructionBlock))
                                                  .Any(assignment => assignment.Expr.children[0].IsVariableRef() || assignment.Expr.children[0].IsVariableDecl()
                                                  || (assignment.Expr.children[0].IsArrayIndexer() && !ContainsAllIteratorsAsIndices(assignment.Expr.children[0], outerIterators)));
            }finally
            {
                cb.PopRange();
            }
        }

        /// <summary>
        /// Each iterator must be a direct subscript. Example: with iterators i and j, y(i,j) passes
        /// but y(i+1,j) fails because i sits inside an expression.
        /// </summary>
        private static bool ContainsAllIteratorsAsIndices(ExpressionTreeNode node, IEnumerable<ExpressionTreeNode> iterators)
        {
            var comparer = new TypelessExpressionTreeNodeEqualityComparer();
            return iterators.All(it => node.children.IndexOf(it, comparer) >= 0);
        }

        private void EraseRange(InstructionRange range)
        {
            foreach (InstructionNode ins in range)
                ins.Erase();
        }
        /// <summary>
        /// Counts for-loops in array order and returns the position of the n-th. Any n of 1 or less
        /// returns the first loop, and -1 means there are fewer than n loops.
        /// </summary>
        private static int GetIndexOfNthForLoop(ControlStructure[] controlStructures, int n)
        {
            for (int k = 0; k < controlStructures.Length;k++)
            {
                var cs = controlStructures[k];
                if (cs.Type == ControlStructureTypes.ForLoop && --n <= 0)
                    return k;
            }

            return -1;
        }

        /// <summary>
        /// True only for a plain instruction block in which every instruction is a code attribute.
        /// </summary>
        private static bool OnlyContainsCodeAttributes(ControlStructure cs)
        {
            return (cs.Type == ControlStructureTypes.InstructionBlock && cs.Range.All(ins => ins.Expr.IsCodeAttribute()));
        }          
        
        /// <summary>
        /// Counts how many outer iterators occur anywhere inside any of the overlap nodes. Which
        /// iterators occur does not affect the result.
        /// </summary>
        private static int GetIteratorDepth(IEnumerable<ExpressionTreeNode> enumerable, IEnumerable<ExpressionTreeNode> outerIterators)
        {
            var comparer = new TypelessExpressionTreeNodeEqualityComparer();
            return outerIterators.Count(p => enumerable.Any(q => q.Contains(p, comparer)));
        }

        /// <summary>
        /// Every occurrence of node in B's expressions must be the direct operand of an atomic
        /// assignment. If node does not occur in B at all, the result is true.
        /// </summary>
        private static bool IsAtomicOperationInB(ExpressionTreeNode node, ControlStructure cs)
        {
            return cs.Range.Expressions.SelectMany(ins => ins.Expr, (ins, expr) => new { ins, expr }).Where(a=> ((object)a.expr).Equals(node)).Select(a=>a.expr).All(expr => ((object)expr.parent != null) && expr.parent.symbol.IsAtomicAssignmentOperator());
        }

        private static bool EmptyOrDependsOn(ExpressionTreeNode node, IEnumerable<ExpressionTreeNode> outerIterators)
        {
            // A null overlap arises when two accesses have different subscript counts, and it
            // blocks the cut.
            if ((object)node == null)
                return false;            

            foreach(ExpressionTreeNode child in node.children)
            {
                // Additions and multiplications are accepted only when all their operands are
                // constant. Any other subscript may reference only outer iterators or ':'.
                if (child.symbol.IsOperator(OperatorTypes.OP_ADD) || child.symbol.IsOperator(OperatorTypes.OP_MULTIPLY))
                {
                    if (!child.children.All(IsConstant))
                        return false;
                }
                else if (!EmptyOrDependsOnHelper(child, outerIterators))
                    return false;
            }

            return true;
        }

        private static bool EmptyOrDependsOnHelper(ExpressionTreeNode node, IEnumerable<ExpressionTreeNode> outerIterators)
        {
            // The node itself is excluded so that a bare iterator subscript is not tested against
            // itself.
            return !node.Where((n) => (object)n != (object)node && n.IsVariableRef(out var name) && name != ":" && !outerIterators.Contains(n)).Any();
        }

        /// <summary>
        /// Calls to numel and size count as constant regardless of their arguments. Any other
        /// function call is constant only if all its arguments are.
        /// </summary>
        private static bool IsConstant(ExpressionTreeNode arg)
        {

            if (arg.IsConstantScalar())
                return true;

            string fname;
            if(arg.IsFunction(out fname))
            {
                if (fname == "numel" || fname == "size")
                    return true;
            }

            if (arg.symbol.type == SymbolTypes.Function)
                return arg.children.All(IsConstant);

            return false;
        }

        /// <summary>
        /// Pairs every array access in setA with same-named accesses in setB. Only the first pair
        /// per array name is intersected. Example: setA {x(1:n), y(i)} and setB {x(i)} yield one
        /// node for x.
        /// </summary>
        private IEnumerable<ExpressionTreeNode> Intersect(HashSet<ExpressionTreeNode> setA, HashSet<ExpressionTreeNode> setB)
        {
            return (from m in setA
                    from n in setB
                    select new { m, n }).
                    Where(a =>a.n.IsArrayIndexer() && a.m.IsArrayIndexer() &&
                    a.m.GetVariableName() == a.n.GetVariableName()).
                    GroupBy(a => a.n.GetVariableName(), a => new Tuple<ExpressionTreeNode, ExpressionTreeNode>(a.m, a.n)).
                    Select(g => IntersectDomains(g.First().Item1, g.First().Item2));
        }

        /// <summary>
        /// Intersects each subscript's symbolic sequence position by position and rebuilds an
        /// indexer on m's array name. It returns null when the two accesses differ in subscript
        /// count.
        /// </summary>
        private static ExpressionTreeNode IntersectDomains(ExpressionTreeNode m, ExpressionTreeNode n)
        {
            var builder = new Expressions.PostFixExpressionBuilder();

            if (m.children.Length != n.children.Length)
                return null;

            for (int k = 0; k < m.children.Length; k++)
            {
                SymSequence domainM = SymSequence.FromExpr(m.children[k]);
                SymSequence domainN = SymSequence.FromExpr(n.children[k]);
                builder.val(SymSequence.Intersection(domainM, domainN));
            }

            builder.arrayIndexer(m.GetVariableName(), m.children.Length);
            return builder;
        }

        /// <summary>
        /// A single access is returned unchanged. Accesses with differing subscript counts give
        /// null, which IsRecursiveLoop treats as recursive.
        /// </summary>
        private static ExpressionTreeNode UnionDomains(IEnumerable<ExpressionTreeNode> _nodes)
        {
            var builder = new Expressions.PostFixExpressionBuilder();
            var nodes = _nodes.ToArray();

            if (nodes.Length == 1)
                return nodes[0];

            if (nodes.Select(n => n.children.Length).Distinct().Count() != 1)
                return null;

            for (int k = 0; k < nodes[0].children.Length; k++)
            {
                var domains = nodes.Map(n => SymSequence.FromExpr(n.children[k]));
                builder.val(SymSequence.Union(domains));
            }

            builder.arrayIndexer(nodes[0].GetVariableName(), nodes[0].children.Length);
            return builder;
        }        

        /// <summary>
        /// Data for one cut point: the body being split, its shared cut flags, the child index
        /// where the piece starts, the wrapping depth, the enclosing structures innermost-first,
        /// and the first instruction index used for ordering.
        /// </summary>
        private class SplitInfo
        {
            public ControlStructure parentBody;
            public bool[] cut;
            public int cutIndex;
            public int cutDimensions;
            public ControlStructure[] controlStructures;
            public int index;
        }

        /// <summary>
        /// Follows the chain of bodies inward from item, taking a body's sole child each time. It
        /// stops when a structure has no body or the lookup yields null.
        /// </summary>
        private IEnumerable<ControlStructure> EnumChildren(ControlStructure item)
        {
            ControlStructure cs = item;

            while (cs != null)
            {
                yield return cs;
                cs = GetBody(cs)?.Children.SingleOrDefaultNoException();
            }
        }
        private ControlStructure GetBody(ControlStructure cs)
        {
            switch (cs.Type)
            {
                case ControlStructureTypes.ForLoop:
                    return ((ForLoop)cs).Body;
                case ControlStructureTypes.If:
                    return ((If)cs).IfBlock.Container;
                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Yields the for-loops in that chain, i.e. the loop nest rooted at item.
        /// </summary>
        private IEnumerable<ForLoop> EnumLoopNests(ControlStructure item)
        {
            return EnumChildren(item).OfType<ForLoop>();
        }
    }
}
