/*
 * Models a counted for loop as a control structure over linked instructions, either built from
 * bounds and an optional step or recovered from existing instructions by pattern matching. The
 * built layout is setup assignment(s), a JumpIfFalse exit test, the body, the iterator increment,
 * and a JumpAlways back to the test, followed by the terminator that the exit test targets. The
 * body is the first child container, and every Append inserts before the increment, so the
 * increment and back jump stay at the tail. IteratorIncrementInstruction and ComparisonInstruction
 * find those pieces at fixed offsets from End and first, so they depend on this layout.
 * ForLoopAttributes carries per-loop hints that travel with the loop when it is copied.
 */
using Quasar.Compiler.Expressions;
using Quasar.Computations;
using Quasar.TypeSystem;
using System;
using System.Collections.Generic;

namespace Quasar.Compiler.CodeFactory.ControlFlow
{
    public class ForLoop : ControlStructure
    {
        /// <summary>
        /// First instruction of the body, or null while the body is empty; it is set by the first
        /// Append and remapped in RedirectJumps.
        /// </summary>
        protected InstructionNode body;

        public ExpressionTreeNode iteratorNode;
        public ExpressionTreeNode lowerboundNode;
        public ExpressionTreeNode upperboundNode;
        /// <summary>
        /// Null selects the unit-step form in the constructor; loops recognized through the S1
        /// patterns also leave it null.
        /// </summary>
        public ExpressionTreeNode stepValue;
        public ExpressionTreeNode auxVarName;

        public ForLoopFlags flags;

        public ForLoopAttributes attributes = new ForLoopAttributes();

        /// <summary>
        /// Sets only the bounds and adds no child container; ShallowCopy uses it.
        /// </summary>
        protected ForLoop(InstructionNode first, InstructionNode last)
            : base(first, last)
        {
        }

        protected ForLoop()
            : base()
        {
        }

        /// <summary>
        /// Used by RecognizeForLoop over existing instructions; body is null for an empty loop, and
        /// the container then starts at null and ends at the instruction before the increment.
        /// </summary>
        internal ForLoop(InstructionNode first, InstructionNode body, InstructionNode last) : this(first, last)
        {
            this.body = body;
            children.Add(new ControlStructureContainer() { parent = this, first = body, last = IteratorIncrementInstruction.Previous });
        }

        public ForLoop(ExpressionTreeNode iteratorNode, ExpressionTreeNode lowerboundNode, ExpressionTreeNode upperboundNode, ExpressionTreeNode stepValue = null, int seed = 0, LineNumberRange lineNumber = default(LineNumberRange), bool assumePositiveStepValue = false)
        {
            this.iteratorNode = iteratorNode;
            this.lowerboundNode = lowerboundNode;
            this.upperboundNode = upperboundNode;
            this.stepValue = stepValue;

            InstructionList iset = new InstructionList();
            // The terminator is the exit target of the loop test; every other instruction is
            // inserted ahead of it.
            var ipost = iset.AddTerminator(lineNumber);
            // The body container starts empty and is filled through Append.
            children.Add(new ControlStructureContainer() { parent = this });

            string auxName = "@t" + seed;
            this.auxVarName = ExpressionTreeNodeUtils.MakeVariableRef(auxName, stepValue == null ? QTypeInfo.Scalar : QTypeInfo.VectorOfLength(QValue.Types.QVT_SCALAR, 3, QTypeInfo.Flags.None));

            // Unit-step form: [iterator, aux] = [lower, upper]. The loop test is iterator <= aux,
            // and the increment is iterator += 1.
            if (stepValue == null)
            {
                // One assignment sets both targets from a two-element vector, e.g. lower 1 and
                // upper 10 give iterator 1 and aux 10, so the upper bound is evaluated only once.
                var tmp = new PostFixExpressionBuilder();
                tmp.val(iteratorNode);
                tmp.val(auxVarName);
                tmp.referencer(2);
                tmp.val(lowerboundNode);
                tmp.val(upperboundNode);
                tmp.vectorCtor(2);
                tmp.assign();
                this.first = this.last = new InstructionNodes.Expression(lineNumber, tmp) { ControlStructure = this };
                // first and last are the same node here; each later InsertBefore(End, ...) adds
                // after it, in program order.
                iset.InsertBefore(ipost, first);

                tmp = new PostFixExpressionBuilder();
                tmp.val(iteratorNode);
                tmp.val(auxVarName);
                tmp.op(OperatorTypes.OP_LESSOREQ);
                // Leaves the loop by jumping to the terminator once iterator <= aux is false.
                this.InsertBefore(End, new InstructionNodes.JumpIfFalse(lineNumber, ipost, tmp), this);

                tmp = new PostFixExpressionBuilder();
                tmp.val(iteratorNode);
                tmp.constant(1);
                tmp.op(OperatorTypes.OP_ADD_ASSIGN);
                this.InsertBefore(End, new InstructionNodes.Expression(lineNumber, tmp), this);

                // first.Next is the test, so the jump back skips the setup assignment.
                this.InsertBefore(End, new InstructionNodes.JumpAlways(lineNumber, first.Next), this);

            }
            else
            {
                // Stores lower, step and upper in the aux vector, each evaluated once, e.g. for
                // lower 10, step -2, upper 0 aux becomes [10, -2, 0].
                var tmp = new PostFixExpressionBuilder();
                tmp.val(auxVarName);
                tmp.val(lowerboundNode);
                tmp.val(stepValue);
                tmp.val(upperboundNode);
                tmp.vectorCtor(3);
                tmp.assign(auxVarName.TypeInfo);
                this.first = this.last = new InstructionNodes.Expression(lineNumber, tmp) { ControlStructure = this };
                iset.InsertBefore(ipost, first);

                // Iterator = aux[0] is its own instruction, so in this form first.Next is this
                // init and first.Next.Next is the test.
                tmp = new PostFixExpressionBuilder();
                tmp.val(iteratorNode);
                tmp.constant(0);
                tmp.arrayIndexer(auxName, 1, iteratorNode.TypeInfo);
                tmp.assign(iteratorNode.TypeInfo);
                this.InsertBefore(End, new InstructionNodes.Expression(lineNumber, tmp), this);

                tmp = new PostFixExpressionBuilder();
                int val;
                // A positive constant integer step, or a caller's promise, lets the test drop the
                // sign factor and compare iterator <= aux[2].
                if (assumePositiveStepValue || (stepValue.IsConstantInt(out val) && val > 0))
                {
                    tmp.val(iteratorNode);
                    tmp.constant(2);
                    tmp.arrayIndexer(auxName, 1, iteratorNode.TypeInfo);
                    tmp.op(OperatorTypes.OP_LESSOREQ);
                }
                else
                {
                    // Builds sign(aux[1]) * iterator <= sign(aux[1]) * aux[2], which flips the
                    // comparison for a negative step. With aux [10, -2, 0], iterator 0 gives 0 <=
                    // 0 and the body runs, and -2 gives 2 <= 0 and the loop exits. With a zero
                    // step both sides are 0, so the test holds.
                    tmp.constant(1);
                    tmp.arrayIndexer(auxName, 1, iteratorNode.TypeInfo);
                    tmp.function("sign", 1, iteratorNode.TypeInfo);
                    tmp.val(iteratorNode);
                    tmp.op(OperatorTypes.OP_MULTIPLY, iteratorNode.TypeInfo);
                    tmp.constant(1);
                    tmp.arrayIndexer(auxName, 1, iteratorNode.TypeInfo);
                    tmp.function("sign", 1, iteratorNode.TypeInfo);
                    tmp.constant(2);
                    tmp.arrayIndexer(auxName, 1, iteratorNode.TypeInfo);
                    tmp.op(OperatorTypes.OP_MULTIPLY, iteratorNode.TypeInfo);
                    tmp.op(OperatorTypes.OP_LESSOREQ, iteratorNode.TypeInfo);
                }
                this.InsertBefore(End, new InstructionNodes.JumpIfFalse(lineNumber, ipost, tmp), this);

                // Advances the iterator by aux[1], the step held in the vector.
                tmp = new PostFixExpressionBuilder();
                tmp.val(iteratorNode);
                tmp.constant(1);
                tmp.arrayIndexer(auxName, 1, iteratorNode.TypeInfo);
                tmp.op(OperatorTypes.OP_ADD_ASSIGN, iteratorNode.TypeInfo);
                this.InsertBefore(End, new InstructionNodes.Expression(lineNumber, tmp), this);

                // first.Next.Next is the test, so the jump back skips both the aux setup and the
                // iterator init.
                this.InsertBefore(End, new InstructionNodes.JumpAlways(lineNumber, first.Next.Next), this);

            }
        }

        #region API For QCode Optimzation
        public InstructionNode IteratorIncrementInstruction
        {
            get
            {
                // End.Previous is the back jump and the node before it is the increment; body code
                // is always inserted before this node.
                return End.Previous.Previous;
            }
        }
        
        public InstructionNode ComparisonInstruction
        {
            get
            {
                // The test is one node after first in the unit-step form and two nodes after it in
                // the stepped form, so both positions are checked; the result is null if neither
                // is a JumpIfFalse whose top symbol is a comparison.
                var test = first.Next;
                if (test.Type == InstructionTypes.II_JUMP_FALSE && test.Expr.symbol.IsComparisonOperator())
                    return test;
                test = test.Next;
                if (test.Type == InstructionTypes.II_JUMP_FALSE && test.Expr.symbol.IsComparisonOperator())
                    return test;
                return null;
            }
        }

        public ControlStructureContainer Body
        {
            // The body container is always children[0], because each constructor that adds
            // children adds it first.
            get { return (ControlStructureContainer)(children[0]); }
        }

        public InstructionNode Append(InstructionNode node)
        {
            // Inserting before the increment keeps earlier appends ahead of new ones; body records
            // only the first appended node.
            InsertBefore(IteratorIncrementInstruction, node, Body);
            if (body == null)
                body = node;
            return node;
        }

        public void Append(InstructionRange range)
        {
            InsertBefore(IteratorIncrementInstruction, range, Body);
            if (body == null)
                body = range.First;
        }

        public ControlStructure Append(ControlStructure structure)
        {
            // When the body container still has null bounds, they are taken from the inserted
            // structure.
            var inserted = InsertBefore(IteratorIncrementInstruction, structure, false);
            if (body == null)
                body = inserted.first;
            if (children[0].first == null) // If Body Container is empty
            {
                children[0].first = inserted.first; // This can happen when a for loop gets removed
                children[0].last = inserted.last; // A recognized empty body still ends at the loop test
            }
            if (children[0].last == null) // If Body Container is empty
                children[0].last = inserted.last; // This can happen when a for loop gets removed
            return inserted;
        }

        /* In a for-loop IteratorIncrement is a marker & needs to be redirected */
        public ControlStructure InsertBefore(InstructionNode ins, ControlStructure structure)
        {
            ControlStructure inserted = InsertBefore(ins, structure, false);
            // If ins opened the body, the inserted structure now comes before it and becomes the
            // container's first node.
            if (children[0].first == ins)
                children[0].first = inserted.first;
            if (children[0].last == null) // If Body Container is empty
                children[0].last = inserted.last;

            return inserted;
        }

        protected override bool RedirectJumps(Dictionary<InstructionNode, InstructionNode> mapping)
        {
            // The base class remaps shared bounds first, and then the body field is remapped; the
            // result is true if either changed.
            bool res = base.RedirectJumps(mapping);
            InstructionNode mapTo;
            if (body != null && mapping.TryGetValue(body, out mapTo))
            {
                body = mapTo;
                res = true;
            }
            return res;
        }
        #endregion

        #region ControlStructure members

        public override ControlStructureTypes Type
        {
            get { return ControlStructureTypes.ForLoop; }
        }

        /// <summary>
        /// Shares the instruction nodes first, last and body with this loop, but gives the copy
        /// DeepCopy'd expression trees and its own attributes object.
        /// </summary>
        public override ControlStructure ShallowCopy()
        {
            var copy = new ForLoop(this.first, this.last);
            copy.body = this.body;
            copy.iteratorNode = this.iteratorNode.DeepCopy();
            copy.lowerboundNode = this.lowerboundNode.DeepCopy();
            copy.upperboundNode = this.upperboundNode.DeepCopy();
            copy.stepValue = this.stepValue == null ? null : this.stepValue.DeepCopy();
            copy.auxVarName = this.auxVarName == null ? null : this.auxVarName.DeepCopy();
            copy.flags = this.flags;
            copy.attributes = (ForLoopAttributes)this.attributes.Clone();
            return copy;
        }
        #endregion

        #region Pattern - Matcher
        /// <summary>
        /// S1 matches the unit-step shape that the constructor emits; single letters are match
        /// variables bound into the mapping dictionary.
        /// </summary>
        static readonly ExpressionTreeNode forloopS1Regex1 = ExpressionTree.Parse("[v,i]=[o,p]", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);
        static readonly ExpressionTreeNode forloopS1Regex2 = ExpressionTree.Parse("!(v>i)");
        static readonly ExpressionTreeNode forloopS1Regex2B = ExpressionTree.Parse("v<=i");
        static readonly ExpressionTreeNode forloopS1Regex3 = ExpressionTree.Parse("v+=s");
        static readonly ExpressionTreeNode forloopS1Regex3B = ExpressionTree.Parse("v=v+s", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);

        /// <summary>
        /// S2 matches the stepped shape: a vector assignment i=[o,s,p], a test in sign-weighted,
        /// $getsafe or plain positive-step form, and an increment by i[1].
        /// </summary>
        static readonly ExpressionTreeNode forloopS2Regex1 = ExpressionTree.Parse("i=[o,s,p]", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);
        static readonly ExpressionTreeNode forloopS2Regex2 = ExpressionTree.Parse("!(sign(i[1])*v>sign(i[1])*i[2])");
        static readonly ExpressionTreeNode forloopS2Regex2B = ExpressionTree.Parse("sign(i[1])*v<=sign(i[1])*i[2]");
        static readonly ExpressionTreeNode forloopS2Regex2C = ExpressionTree.Parse("sign($getsafe(i,1))*v<=sign($getsafe(i,1))*$getsafe(i,2)");
        static readonly ExpressionTreeNode forloopS2Regex2D = ExpressionTree.Parse("v<=i[2]");
        static readonly ExpressionTreeNode forloopS2Regex3 = ExpressionTree.Parse("v+=i[1]");
        static readonly ExpressionTreeNode forloopS2Regex3B = ExpressionTree.Parse("v=v+i[1]", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);

        /// <summary>
        /// S3 matches a plain iterator assignment with the upper bound p compared directly, with no
        /// temporary.
        /// </summary>
        static readonly ExpressionTreeNode forloopS3Regex1 = ExpressionTree.Parse("v=o", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);
        static readonly ExpressionTreeNode forloopS3Regex2 = ExpressionTree.Parse("!(v>p)");
        static readonly ExpressionTreeNode forloopS3Regex2B = ExpressionTree.Parse("v<=p");
        static readonly ExpressionTreeNode forloopS3Regex3 = ExpressionTree.Parse("v+=s");
        static readonly ExpressionTreeNode forloopS3Regex3B = ExpressionTree.Parse("v=v+s", ExpressionTreeNode.Flags.ALP_EnableAssignmentMatching);

        /// <summary>
        /// ins must be the expression just before the exit test. On any mismatch the result is
        /// false and info stays null; on success info wraps the existing instructions without
        /// changing them.
        /// </summary>
        public static bool RecognizeForLoop(InstructionNode ins, out ForLoop info)
        {
            info = null;
            // A start, a test and at least one more node are needed before any offsets are taken.
            if (ins.Next == null || ins.Next.Next == null)
                return false;
            var test = ins.Next;
            if (ins.Type != InstructionTypes.II_EXPRESSION || test.Type != InstructionTypes.II_JUMP_FALSE)
                return false;
            if (((InstructionNodes.JumpIfFalse)test).JumpTarget == null || ((InstructionNodes.JumpIfFalse)test).JumpTarget.Previous == null)
                return false;
            // The node before the exit target is the back jump, and the node before that is the
            // increment, which mirrors the built layout.
            var increment = ((InstructionNodes.JumpIfFalse)test).JumpTarget.Previous.Previous;
            if (increment == null || increment.Type != InstructionTypes.II_EXPRESSION)
                return false;

            // Instructions turned into no-ops cannot form a loop.
            if (ins.IsNop() || increment.IsNop() || test.IsNop())
                return false;

            // Variables are captured on all three expressions before any pattern is compared.
            ins.Expr.CaptureVariables();
            test.Expr.CaptureVariables();
            increment.Expr.CaptureVariables();

            Dictionary<string, ExpressionTreeNode> mapping;
            ExpressionTreeNode mStepName = null;

            // The dictionary created here, seeded with v, i, o, p and s, is reused by the later
            // branches as well.
            if (MatchRegex(ins, forloopS1Regex1, mapping = new Dictionary<string, ExpressionTreeNode> { { "v", null }, { "i", null }, { "o", null }, { "p", null }, { "s", null } }))
            {
                if (!MatchRegex(test, forloopS1Regex2, mapping) && !MatchRegex(test, forloopS1Regex2B, mapping))
                    return false;
                if (!MatchRegex(increment, forloopS1Regex3, mapping) && !MatchRegex(increment, forloopS1Regex3B, mapping))
                    return false;
            }
            else if (ins.Previous != null && MatchRegex(ins.Previous, forloopS2Regex1, mapping))
            {
                // In S2 the vector assignment is the instruction before ins, and any of four test
                // shapes is accepted.
                if (!MatchRegex(test, forloopS2Regex2, mapping) && !MatchRegex(test, forloopS2Regex2B, mapping) && !MatchRegex(test, forloopS2Regex2C, mapping) && !MatchRegex(test, forloopS2Regex2D, mapping))
                    return false;
                if (!MatchRegex(increment, forloopS2Regex3, mapping) && !MatchRegex(increment, forloopS2Regex3B, mapping))
                    return false;
                mStepName = mapping["s"];
                // The loop then starts at the vector assignment, so both setup instructions fall
                // inside it.
                ins = ins.Previous;
            }
            else if (MatchRegex(ins, forloopS3Regex1, mapping))
            {
                if (!MatchRegex(test, forloopS3Regex2, mapping) && !MatchRegex(test, forloopS3Regex2B, mapping))
                    return false;
                if (!MatchRegex(increment, forloopS3Regex3, mapping) && !MatchRegex(increment, forloopS3Regex3B, mapping))
                    return false;
                mStepName = mapping["s"];
            }
            else
                return false;

            // No instructions between the test and the increment means an empty body, passed as
            // null.
            bool empty = (test.Next == increment);

            // last is increment.Next, the back jump; S1 leaves stepValue null, so a recognized S1
            // loop reads as unit-step.
            info = new ForLoop(ins, empty ? null : test.Next, increment.Next)
            {
                iteratorNode = mapping["v"],
                lowerboundNode = mapping["o"],
                upperboundNode = mapping["p"],
                stepValue = mStepName,
                auxVarName = !mapping.ContainsKey("i") ? null : mapping["i"],
            };
            info.lowerboundNode.CaptureVariables();
            info.upperboundNode.CaptureVariables();
            if (info.stepValue != null)
                info.stepValue.CaptureVariables();

            return true;
        }

        /// <summary>
        /// Performs semantic comparision
        /// </summary>
        static bool MatchRegex(InstructionNode ins, ExpressionTreeNode regex, Dictionary<string, ExpressionTreeNode> variableMapping)
        {
            // A node with no expression never matches; TreatVecXAsVec is passed to every
            // comparison.
            return ins.Expr != null && ExpressionOptimizer.Compare(ins.Expr, regex, variableMapping, ExpressionOptimizer.ComparisonFlags.TreatVecXAsVec);
        }
        #endregion

        #region Utility
        public ForLoop ParentLoop
        {
            get
            {
                // Walks up past enclosing If or other structures and returns the nearest enclosing
                // ForLoop, or null at the top.
                for (var t = this.parent; t != null; t = t.parent)
                    if (t.Type == ControlStructureTypes.ForLoop)
                        return (ForLoop)t;
                return null;
            }
        }
        #endregion
    }

    public class ForLoopAttributes : ICloneable
    {
        public Flags flags;

        /// <summary>
        /// The values are separate bits that combine, e.g. Unroll | ManualSet is 0x1001.
        /// </summary>
        [Flags]
        public enum Flags
        {
            Unroll = 1,
            Vectorize = 2,
            ManualSet = 0x1000,
        }
        public int unrollFactor = 0;

        public bool generateMultiDeviceAttribute = false;
        public bool interleave = false;
        public bool recursive = false;

        public ForLoopAttributes()
        {

        }

        /// <summary>
        /// Returns a new instance with flags, unrollFactor and generateMultiDeviceAttribute taken
        /// from this one; ShallowCopy uses it so the copy gets its own object.
        /// </summary>
        public object Clone()
        {
            var r = new ForLoopAttributes();
            r.flags = this.flags;
            r.unrollFactor = this.unrollFactor;
            r.generateMultiDeviceAttribute = this.generateMultiDeviceAttribute;
            return r;
        }
    }
}
