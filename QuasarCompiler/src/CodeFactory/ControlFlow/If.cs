/*
 * Models an if / else-if / else chain as a control structure with one child container per branch,
 * in the order if, else-ifs, else. A new chain starts with a single JumpIfFalse, and Append fills
 * whichever branch was opened last. AppendElseIf and AppendElse close that branch with a jump to
 * End, then re-point earlier tests that jumped to End at the new branch's start. AddElseIf and
 * AddElse record branches over existing instructions instead. ElementAt and enumeration turn a
 * branch index into a Block, which needs the children order to match elseIfNodes and elseNode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.CodeFactory.ControlFlow
{
    public class If : ControlStructure, IEnumerable<If.Block>
    {
        /// <summary>
        /// Start marker of the else branch, or null when there is none.
        /// </summary>
        private InstructionNode elseNode;
        /// <summary>
        /// Else-if tests in order; entry i belongs to children[i + 1].
        /// </summary>
        private List<InstructionNode> elseIfNodes = new List<InstructionNode>();

        protected If()
            : base()
        {
        }

        public If(InstructionNode first, InstructionNode last)
            : base(first, last)
        {
            // first is the test, so the if container runs from the node after it through last.
            children.Add(new ControlStructureContainer() { parent = this, first = first.Next, last = last });
        }

        public If(ExpressionTreeNode condition, LineNumberRange lineNumber = default(LineNumberRange))
        {
            InstructionList iset = new InstructionList();
            var ipost = iset.AddTerminator(lineNumber);
            // A false condition jumps straight to the terminator until an else-if or else
            // re-points it; this jump is both first and last.
            this.first = iset.InsertBefore(ipost, new InstructionNodes.JumpIfFalse(lineNumber, ipost, condition) { ControlStructure = this });
            this.last = first;
            children.Add(new ControlStructureContainer() { parent = this });
        }

        public bool HasElseIfNodes
        {
            get { return elseIfNodes.Count > 0; }
        }

        public bool HasElseNode
        {
            get { return elseNode != null; }
        }

        #region API For QCode Optimzation
        public InstructionNode Append(InstructionNode node)
        {
            // children.Last() is the most recently opened branch, so code goes into the if, the
            // latest else-if, or the else.
            return this.InsertBefore(this.End, node, children.Last());
        }

        public void Append(InstructionRange range)
        {
            this.InsertBefore(this.End, range, children.Last());
        }

        public ControlStructure Append(ControlStructure structure)
        {
            return InsertBefore(this.End, structure, true);
        }

        public InstructionNode AppendElseIf(ExpressionTreeNode condition, LineNumberRange lineNumber = default(LineNumberRange))
        {
            // Ends the current branch so that, once it has run, control skips the branches that
            // follow.
            Append(new InstructionNodes.JumpAlways(lineNumber, End));

            var elseif = new InstructionNodes.JumpIfFalse(lineNumber, End, condition);
            // Only jumps still aimed at End move, e.g. with one earlier else-if the if test
            // already targets it and stays put, while that else-if's test is redirected here.
            first.RedirectJumps(End, elseif);
            foreach (var node in elseIfNodes)
                node.RedirectJumps(End, elseif);
            elseIfNodes.Add(elseif);
            children.Add(new ControlStructureContainer() { parent = this });
            // The new test goes before End and its container opens empty, so later Append calls
            // fill this branch.
            return InsertBefore(End, elseif, this);
        }

        public InstructionNode AppendElse(LineNumberRange lineNumber = default(LineNumberRange))
        {
            if (elseNode != null)
            {
                throw new InvalidOperationException("If block already has an else block!");
            }

            Append(new InstructionNodes.JumpAlways(lineNumber, End));
            // The no-op marks the else start, giving failed tests a target and the else container
            // its bounds.
            elseNode = InstructionNodes.CreateNop(lineNumber);
            elseNode.ControlStructure = this;

            first.RedirectJumps(End, elseNode);
            foreach (var node in elseIfNodes)
                node.RedirectJumps(End, elseNode);

            children.Add(new ControlStructureContainer() { first = elseNode, last = elseNode, parent = this });
            return InsertBefore(End, elseNode, this);
        }

        internal ControlStructureContainer AddElseIf(InstructionNode first, InstructionNode last)
        {
            elseIfNodes.Add(first);
            // The container leaves out the test node itself and the given last node; this.last
            // grows to the branch end.
            var newChild = new ControlStructureContainer() { first = first.Next, last = last.Previous, parent = this };
            children.Add(newChild);
            this.last = newChild.last;
            return newChild;
        }

        internal ControlStructureContainer AddElse(InstructionNode first, InstructionNode last)
        {
            elseNode = first;
            // Unlike an else-if, the else container includes both given nodes.
            var newChild = new ControlStructureContainer() { first = first, last = last, parent = this };
            children.Add(newChild);
            this.last = newChild.last;
            return newChild;
        }


        public int Count
        {
            // One child per branch: 1 for the if, plus the else-ifs, plus 1 for an else.
            get { return children.Count; }
        }

        public If.Block ElementAt(int index)
        {
            // Index 0 is the if, indexes 1 to n are else-ifs, and n + 1 is the else; e.g. with one
            // else-if and an else, index 2 gives the else and children[2].
            if (index == 0)
                return new Block(first.Expr, first, (ControlStructureContainer)children[0], ControlStructures.If);
            if (index >= 1 && index <= elseIfNodes.Count)
            {
                index--;
                return new Block(elseIfNodes[index].Expr, elseIfNodes[index], (ControlStructureContainer)children[index + 1], ControlStructures.ElseIf);
            }
            if (index == elseIfNodes.Count + 1 && elseNode != null)
                return new Block(ExpressionTreeNodeUtils.MakeConstant(true), elseNode, (ControlStructureContainer)children[index], ControlStructures.Else);
            throw new IndexOutOfRangeException();
        }

        public If.Block IfBlock
        {
            get { return ElementAt(0); }
        }

        public If.Block ElseBlock
        {
            get { return elseNode != null ? ElementAt(elseIfNodes.Count + 1) : null; }
        }

        protected override bool RedirectJumps(Dictionary<InstructionNode, InstructionNode> mapping)
        {
            // Besides the shared bounds, the else marker and every else-if test are remapped; the
            // result is true if anything moved.
            bool res = base.RedirectJumps(mapping);
            InstructionNode mapTo;
            if (elseNode != null && mapping.TryGetValue(elseNode, out mapTo))
            {
                elseNode = mapTo;
                res = true;
            }
            for (int i = 0; i < elseIfNodes.Count; i++)
            {
                if (mapping.TryGetValue(elseIfNodes[i], out mapTo))
                {
                    elseIfNodes[i] = mapTo;
                    res = true;
                }
            }

            return res;
        }
        #endregion

        #region ControlStructure members

        public override ControlStructureTypes Type
        {
            get { return ControlStructureTypes.If; }
        }

        public override ControlStructure ShallowCopy()
        {
            var copy = new If();
            copy.first = this.first;
            copy.last = this.last;
            copy.elseNode = this.elseNode;
            // A new list, so adding an else-if to the copy leaves the original's list unchanged.
            copy.elseIfNodes = new List<InstructionNode>(this.elseIfNodes);
            return copy;
        }
        #endregion

        #region IEnumerable<If.Block>
        public IEnumerator<Block> GetEnumerator()
        {
            // Count is read once before the loop starts.
            var count = Count;
            for (int i = 0; i < count; i++)
                yield return ElementAt(i);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion

        #region block
        public class Block
        {
            public readonly ExpressionTreeNode Condition;
            /// <summary>
            /// For an else block this is the no-op start marker, not a test.
            /// </summary>
            public readonly InstructionNode TestInstruction;
            public readonly ControlStructureContainer Container;
            public readonly ControlStructures Type;
            public Block(ExpressionTreeNode condition, InstructionNode testInstruction, ControlStructureContainer container, ControlStructures type)
            {
                Condition = condition;
                TestInstruction = testInstruction;
                Container = container;
                Type = type;
            }
        }
        #endregion
    }
}
