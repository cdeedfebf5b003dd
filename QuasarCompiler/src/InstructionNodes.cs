/*
 * Defines the node kinds of the compiler's linked instruction list: jumps, keywords, expression
 * statements, switches, definitions of functions, macros, types, reductions and operators,
 * try/catch clauses, comment metadata and placeholders, plus small factories for special keyword
 * nodes. Most nodes are serialized by WriteTo, which emits one or more Instruction records through
 * the writer delegate and turns referenced nodes into indices through the indexing delegate. Nodes
 * that reference other nodes report them through JumpTargets and replace them in RedirectJumps, so
 * a pass that removes or merges a node can retarget everything pointing at it. Keyword-based nodes
 * keep an unoptimized expression from parsing and an optimized one set later; Expr reads the
 * optimized one first and writes only the optimized one. A Nop node hides its expression, and in
 * most types its Clone returns a fresh KW_NOP keyword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler
{
    /// <summary>
    /// Holds the node types as nested classes, so callers refer to them as
    /// InstructionNodes.JumpAlways, InstructionNodes.Switch and so on; the static factory methods
    /// at the end build keyword-based special nodes.
    /// </summary>
    public static class InstructionNodes
    {
        /// <summary>
        /// Unconditional jump, written as a single II_JUMP_LOCAL instruction whose operand is the
        /// index the indexing delegate gives for JumpTarget; IsBreakOrContinue reads the loop
        /// structure to tell whether the jump acts as a break or a continue.
        /// </summary>
        public class JumpAlways : InstructionNode
        {
            /// <summary>
            /// The target is held by node identity, not by index, so moving nodes in the list keeps
            /// the jump valid; RedirectJumps replaces it when the target node is removed or merged.
            /// It is null for a jump built with the single-argument constructor until the enclosing
            /// block sets it.
            /// </summary>
            public InstructionNode JumpTarget;

            public JumpAlways(LineNumberRange lineNumber, InstructionNode jumpTarget)
                : base(lineNumber)
            {
                JumpTarget = jumpTarget;
            }

            /// <summary>
            /// A jump whose target is set later (when the enclosing block is closed).
            /// </summary>
            public JumpAlways(LineNumberRange lineNumber)
                : this(lineNumber, null)
            {
            }

            /// <summary>
            /// Tells whether this jump (inside a loop body, after control flow analysis) is a
            /// `break` (to the node after a loop) or a `continue` (to the increment of a for loop,
            /// the test of a while loop, or the start or test of a repeat loop). levels counts the
            /// loops that the jump leaves or continues (1 = the innermost one).
            /// </summary>
            public bool IsBreakOrContinue(out KeywordTypes keyword, out int levels)
            {
                // depth is computed anyway but discarded; only keyword and levels reach the
                // caller.
                int depth;
                return IsBreakOrContinue(out keyword, out levels, out depth);
            }

            /// <summary>
            /// As IsBreakOrContinue(out keyword, out levels); depth is the number of loops that
            /// enclose the jump.
            /// </summary>
            public bool IsBreakOrContinue(out KeywordTypes keyword, out int levels, out int depth)
            {
                // Every out parameter gets a value up front, so each early false return leaves
                // keyword as KW_NOP and both counts at zero.
                keyword = KeywordTypes.KW_NOP;
                levels = depth = 0;
                // Classification needs both the control structure attached by the analysis and a
                // resolved target; a jump outside any analysed structure or still waiting for its
                // target is reported as neither.
                if (ControlStructure == null || JumpTarget == null)
                    return false;

                // Only ancestors whose Type has at least one loop bit (for, while or repeat) are
                // kept; if-blocks and other structures between the jump and a loop are skipped and
                // never count toward levels or depth. The list keeps the order Ancestors yields,
                // and a match at position i gives levels i + 1.
                var loops = ControlStructure.Ancestors.Where(c => (c.Type & (CodeFactory.ControlFlow.ControlStructureTypes.ForLoop |
                    CodeFactory.ControlFlow.ControlStructureTypes.WhileLoop | CodeFactory.ControlFlow.ControlStructureTypes.RepeatLoop)) != 0).ToList();
                // depth is set before matching, so it reports the number of enclosing loops even
                // when the method returns false.
                depth = loops.Count;
                for (int i = 0; i < loops.Count; i++)
                {
                    var loop = loops[i];
                    // The break test runs first: a target equal to the node right after a loop's
                    // last node means the jump leaves that loop. If one node passed both tests for
                    // the same loop, the jump would be classified as a break.
                    if (JumpTarget == loop.last.Next)
                        keyword = KeywordTypes.KW_BREAK;
                    else if (loop is CodeFactory.ControlFlow.ForLoop ? JumpTarget == ((CodeFactory.ControlFlow.ForLoop)loop).IteratorIncrementInstruction :
                        loop is CodeFactory.ControlFlow.WhileLoop ? JumpTarget == loop.first : JumpTarget == loop.first || JumpTarget == loop.last)
                        keyword = KeywordTypes.KW_CONTINUE;
                    else
                        continue;
                    // levels is one-based: a match in the first listed loop gives 1, a match in
                    // the second gives 2, meaning the jump crosses one loop to break or continue
                    // the next.
                    levels = i + 1;
                    return true;
                }
                // No enclosing loop owns the target, for example a jump to the end of an if
                // branch; keyword stays KW_NOP and levels 0 while depth keeps the loop count.
                return false;
            }

            public override InstructionTypes Type { get { return InstructionTypes.II_JUMP_LOCAL; } }

            /// <summary>
            /// The target node becomes a position only at write time through indexingFunction, so
            /// the index reflects the list as it stands when writing; the writer's two extra
            /// arguments are null because a jump carries no expression type information.
            /// </summary>
            public override void WriteTo(InstructionWriterDelegate write, InstructionIndexingDelegate indexingFunction)
            {
                write(new Instruction(InstructionTypes.II_JUMP_LOCAL, LineNumber, indexingFunction(JumpTarget)) { flags = this.Flags }, null, null);
            }


            /// <summary>
            /// The base implementation runs first and may retarget references it handles; then this
            /// jump's own target is checked. The result is true if either step changed anything, so
            /// the caller learns whether any reference to inJump was replaced.
            /// </summary>
            public override bool RedirectJumps(InstructionNode inJump, InstructionNode outJump)
            {
                bool jumped = base.RedirectJumps(inJump, outJump);

                // A Nop jump keeps its old target; only a live jump whose target is exactly the
                // inJump node, compared by reference, is moved to outJump.
                if (!this.Nop && this.JumpTarget == inJump && !this.Nop)
                {
                    this.JumpTarget = outJump;
                    jumped = true;
                }

                return jumped;
            }


            /// <summary>
            /// Prints the base description followed by "Jump -&gt; " and the target's index, e.g.
            /// the prefix then "Jump -&gt; 12"; a Nop node prints only the base description.
            /// </summary>
            public override string ToString()
            {
                if (Nop)
                    return base.ToString();
                else
                {
                    StringBuilder sb = new StringBuilder(base.ToString());

                    sb.Append("Jump -> ");
                    // Reads Index from the target, so printing needs JumpTarget to be set.
                    sb.Append(JumpTarget.Index);

                    return sb.ToString();
                }
            }


            /// <summary>
            /// A fresh array is returned on every call; a Nop jump reports no targets.
            /// </summary>
            public override InstructionNode[] JumpTargets
            {
                get
                {
                    if (Nop)
                        return new InstructionNode[0];
                    else
                        return new InstructionNode[] { JumpTarget };
                }
            }


            /// <summary>
            /// A Nop clone is a new KW_NOP keyword with the same line number rather than a
            /// JumpAlways. A live clone points at the same target node, which is not copied, and
            /// keeps the same flags.
            /// </summary>
            public override InstructionNode Clone()
            {
                if (Nop)
                    return InstructionNodes.CreateNop(this.LineNumber);

                return new JumpAlways(this.LineNumber, this.JumpTarget) { Flags = this.Flags };
            }


            /// <summary>
            /// Two jumps are equal when the base comparison holds and both reference the very same
            /// target node; a jump to a cloned copy of the target does not compare equal.
            /// </summary>
            public override bool Equals(InstructionNode b)
            {
                return base.Equals(b) && b is JumpAlways && (((JumpAlways)b).JumpTarget == this.JumpTarget);
            }
        }


        /// <summary>
        /// A keyword instruction with an optional argument expression. WriteTo emits an II_KEYWORD
        /// instruction and, for keywords that Compiler.keywordHasArgument marks as taking an
        /// argument, an II_EXPRESSION after it; the expression pair and its accessors are shared by
        /// the definition nodes derived from this class.
        /// </summary>
        public class Keyword : InstructionNode
        {
            /// <summary>
            /// Its integer value indexes Compiler.keywordHasArgument during writing, and it is the
            /// value IsKeyword and Equals compare.
            /// </summary>
            public KeywordTypes keyword;

            /// <summary>
            /// The expression as parsed; it stays in place when a replacement is supplied, so both
            /// forms can be handed to the writer side by side.
            /// </summary>
            public ExpressionTreeNode unoptimizedExpr;
            /// <summary>
            /// Set through the Expr or OptimizedExpr setters; when present it takes precedence over
            /// unoptimizedExpr in Expr and in WriteTo.
            /// </summary>
            public ExpressionTreeNode optimizedExpr;

            /// <summary>
            /// Lets derived classes, such as Function with its private constructor, create an
            /// instance without going through the line-number constructor.
            /// </summary>
            protected Keyword() { }

            public Keyword(LineNumberRange lineNumber, KeywordTypes keyword)
                : base(lineNumber)
            {
                this.keyword = keyword;
            }

            /// <summary>
            /// Mirrors the IS_SET bit of the unoptimized expression's flags; reading gives false
            /// when no unoptimized expression exists, while writing dereferences it and so needs
            /// one.
            /// </summary>
            public override bool UnoptimizedExprSet
            {
                get
                {
                    return this.unoptimizedExpr != null ?
                        (this.unoptimizedExpr.flags & ExpressionTreeNode.Flags.IS_SET) > 0 :
                        false;
                }
                set
                {
                    if (value)
                    {
                        // Only the IS_SET bit is turned on here or cleared below; the expression's
                        // other flag bits are preserved.
                        this.unoptimizedExpr.flags |= ExpressionTreeNode.Flags.IS_SET;
                    }
                    else
                    {
                        this.unoptimizedExpr.flags &= ~ExpressionTreeNode.Flags.IS_SET;
                    }
                }
            }

            /// <summary>
            /// Example: after parsing, unoptimizedExpr is E1 and optimizedExpr null, so Expr
            /// returns E1; assigning Expr = E2 stores E2 as the optimized form, Expr now returns E2
            /// and UnoptimizedExpr still returns E1. A Nop node reports no expression, and
            /// assigning one throws NotSupportedException.
            /// </summary>
            public override ExpressionTreeNode Expr
            {
                get { return Nop ? null : (optimizedExpr ?? unoptimizedExpr); }
                set
                {
                    if (Nop)
                        throw new NotSupportedException();
                    else
                        optimizedExpr = value;
                }
            }

            /// <summary>
            /// Unlike Expr, the getter ignores Nop and returns the stored expression even for a Nop
            /// node.
            /// </summary>
            public override ExpressionTreeNode UnoptimizedExpr
            {
                get { return unoptimizedExpr; }
                set
                {
                    if (Nop)
                        throw new NotSupportedException();
                    else
                        unoptimizedExpr = value;
                }
            }

            public override ExpressionTreeNode OptimizedExpr
            {
                get { return optimizedExpr; }
                set
                {
                    if (Nop)
                        throw new NotSupportedException();
                    else
                        optimizedExpr = value;
                }
            }

            public override InstructionTypes Type
            {
                get { return InstructionTypes.II_KEYWORD; }
            }

            /// <summary>
            /// Writes nothing for a Nop node. Otherwise the keyword instruction comes first and the
            /// argument expression second, each carrying the node's flags.
            /// </summary>
            public override void WriteTo(InstructionWriterDelegate write, InstructionIndexingDelegate indexingFunction)
            {
                if (!this.Nop)
                {
                    write(new Instruction(InstructionTypes.II_KEYWORD, this.keyword, this.LineNumber, null) { flags = this.Flags }, null, null);

                    // The table lookup decides whether an expression instruction follows; any
                    // value other than KeywordHasArgument.No writes one.
                    if (Compiler.keywordHasArgument[(int)this.keyword] != KeywordHasArgument.No)
                    {
                        // Both stored expressions are cast to PostFixExpressionTypeInfo and passed
                        // to the writer alongside the instruction, so the writer receives the
                        // unoptimized and optimized forms even though the instruction itself holds
                        // only one expression.
                        PostFixExpressionTypeInfo unoptimizedExpr = this.unoptimizedExpr == null ? null : (PostFixExpressionTypeInfo)this.unoptimizedExpr;
                        PostFixExpressionTypeInfo optimizedExpr = this.optimizedExpr == null ? null : (PostFixExpressionTypeInfo)this.optimizedExpr;

                        // The written expression is the optimized one if present, else the
                        // unoptimized one, else an empty PostFixExpression with no symbols, so a
                        // keyword that takes an argument always emits its II_EXPRESSION
                        // instruction even when none was parsed.
                        write(new Instruction(InstructionTypes.II_EXPRESSION,
                            this.LineNumber,
                                (optimizedExpr != null ? optimizedExpr.expression : null) ??
                                (unoptimizedExpr != null ? unoptimizedExpr.expression : null) ??
                                new PostFixExpression(new Symbol[0])) { flags = this.Flags },
                                unoptimizedExpr,
                                optimizedExpr);
                    }
                }
            }

            /// <summary>
            /// Prints the base description, the keyword's enum name and, when Expr is non-null, a
            /// space and the expression.
            /// </summary>
            public override string ToString()
            {
                if (Nop)
                    return base.ToString();
                else
                {
                    StringBuilder sb = new StringBuilder(base.ToString());

                    sb.Append(keyword.ToString());
                    if (this.Expr != null)
                    {
                        sb.Append(" ");
                        sb.Append(this.Expr.ToString(false, false, true));
                    }
                    return sb.ToString();
                }
            }

            /// <summary>
            /// A Nop node matches no keyword, so a test on a removed node gives false.
            /// </summary>
            public override bool IsKeyword(KeywordTypes kw)
            {
                return !Nop && this.keyword == kw;
            }

            /// <summary>
            /// Only the effective expression is copied: Expr reads the optimized form or else the
            /// unoptimized one, and the deep copy goes through the clone's Expr setter, so it lands
            /// in the clone's optimizedExpr while the clone's unoptimizedExpr stays null.
            /// </summary>
            public override InstructionNode Clone()
            {
                if (Nop)
                    return InstructionNodes.CreateNop(this.LineNumber);

                return new Keyword(this.LineNumber, this.keyword)
                {
                    Flags = this.Flags,
                    Expr = this.Expr != null ? this.Expr.DeepCopy() : null,
                };
            }

            /// <summary>
            /// Beyond the base comparison only the keyword is compared; derived classes add
            /// expression checks of their own.
            /// </summary>
            public override bool Equals(InstructionNode b)
            {
                return base.Equals(b) && b is Keyword && ((Keyword)b).keyword == this.keyword;
            }


            /// <summary>
            /// A grid barrier is a KW_SYNCTHREADS keyword whose argument is a reference to the
            /// variable named "grid"; CreateGridBarrier builds exactly this shape.
            /// </summary>
            public static bool IsGridBarrier(InstructionNode kw)
            {
                return kw.IsKeyword(KeywordTypes.KW_SYNCTHREADS) && kw.Expr != null && kw.Expr.IsVariableRefWithName("grid");
            }

            /// <summary>
            /// A thread-block barrier is KW_SYNCTHREADS with no argument or with a reference to
            /// "block", so a bare sync counts as block-level.
            /// </summary>
            public static bool IsThreadBlockBarrier(InstructionNode kw)
            {
                return kw.IsKeyword(KeywordTypes.KW_SYNCTHREADS) && (kw.Expr == null || kw.Expr.IsVariableRefWithName("block"));
            }
        }


        /// <summary>
        /// An expression statement. Its two expression fields are protected so JumpIfFalse and
        /// Switch, which reuse this class for their condition or selector, can fill both directly
        /// in Clone.
        /// </summary>
        public class Expression : InstructionNode
        {
            protected ExpressionTreeNode unoptimizedExpr;
            protected ExpressionTreeNode optimizedExpr;

            /// <summary>
            /// The given expression becomes the unoptimized form; the optimized form starts empty.
            /// </summary>
            public Expression(LineNumberRange lineNumber, ExpressionTreeNode expr)
                : base(lineNumber)
            {
                this.unoptimizedExpr = expr;
            }

            public override InstructionTypes Type
            {
                get { return InstructionTypes.II_EXPRESSION; }
            }

            public override bool UnoptimizedExprSet
            {
                get
                {
                    return this.unoptimizedExpr != null ?
                        (this.unoptimizedExpr.flags & ExpressionTreeNode.Flags.IS_SET) > 0 :
                        false;
                }
                set
                {
                    if (value)
                    {
                        this.unoptimizedExpr.flags |= ExpressionTreeNode.Flags.IS_SET;
                    }
                    else
                    {
                        this.unoptimizedExpr.flags &= ~ExpressionTreeNode.Flags.IS_SET;
                    }
                }
            }

            public override ExpressionTreeNode Expr
            {
                get { return Nop ? null : (optimizedExpr ?? unoptimizedExpr); }
                set
                {
                    if (Nop)
                        throw new NotSupportedException();
                    else
                        optimizedExpr = value;
                }
            }

            public override ExpressionTreeNode UnoptimizedExpr
            {
                get { return unoptimizedExpr; }
                set
                {
                    if (Nop)
                        throw new NotSupportedException();
                    else
                        unoptimizedExpr = value;
                }
            }

            public override ExpressionTreeNode OptimizedExpr
            {
                get { return optimizedExpr; }
                set
                {
                    if (Nop)
                        throw new NotSupportedException();
                    else
                        optimizedExpr = value;
                }
            }

            /// <summary>
            /// Writes one II_EXPRESSION instruction holding the optimized expression, or the
            /// unoptimized one when there is no optimized form; unlike Keyword there is no
            /// empty-expression fallback, and both stored forms go to the writer as type info.
            /// </summary>
            public override void WriteTo(InstructionWriterDelegate write, InstructionIndexingDelegate indexingFunction)
            {
                if (!Nop)
                {
                    PostFixExpressionTypeInfo unoptimizedExpr = this.unoptimizedExpr == null ? null : (PostFixExpressionTypeInfo)this.unoptimizedExpr;
                    PostFixExpressionTypeInfo optimizedExpr = this.optimizedExpr == null ? null : (PostFixExpressionTypeInfo)this.optimizedExpr;

                    write(new Instruction(InstructionTypes.II_EXPRESSION,
                        this.LineNumber,
                            (optimizedExpr != null ? optimizedExpr.expression : null) ??
                            (unoptimizedExpr != null ? unoptimizedExpr.expression : null)) { flags = this.Flags },
                            unoptimizedExpr,
                            optimizedExpr);
                }
            }

            /// <summary>
            /// Prints the base description followed by Expr, so a live expression node needs at
            /// least one expression set.
            /// </summary>
            public override string ToString()
            {
                if (Nop)
                    return base.ToString();
                else
                {
                    StringBuilder sb = new StringBuilder(base.ToString());
                    sb.Append(this.Expr.ToString(false, false, true));
                    return sb.ToString();
                }
            }

            /// <summary>
            /// Unlike the Expr-setter path in Keyword.Clone, both forms are deep-copied separately,
            /// so the clone keeps the unoptimized/optimized split. The BasicBlock reference is
            /// carried over as it is.
            /// </summary>
            public override InstructionNode Clone()
            {
                if (Nop)
                    return InstructionNodes.CreateNop(this.LineNumber);

                Expression expr = new Expression(this.LineNumber, null);
                expr.unoptimizedExpr = this.unoptimizedExpr != null ? this.unoptimizedExpr.DeepCopy() : null;
                expr.optimizedExpr = this.optimizedExpr != null ? this.optimizedExpr.DeepCopy() : null;
                expr.Flags = this.Flags;
                expr.BasicBlock = this.BasicBlock;
                return expr;
            }

            /// <summary>
            /// Equality calls Equals on the other node's Expr, so that node needs a non-null
            /// effective expression.
            /// </summary>
            public override bool Equals(InstructionNode b)
            {
                return base.Equals(b) && b is Expression && ((Expression)b).Expr.Equals(this.Expr);
            }
        }


        /// <summary>
        /// Conditional jump: the inherited expression is the condition and JumpTarget is where
        /// control goes when it is false. Two instructions are written, the II_JUMP_FALSE holding
        /// the target index and then the condition as II_EXPRESSION.
        /// </summary>
        public class JumpIfFalse : Expression
        {
            /// <summary>
            /// Same identity-based reference as JumpAlways.JumpTarget, retargeted by RedirectJumps.
            /// </summary>
            public InstructionNode JumpTarget;

            public JumpIfFalse(LineNumberRange lineNumber, InstructionNode jumpTarget, ExpressionTreeNode expr)
                : base(lineNumber, expr)
            {
                JumpTarget = jumpTarget;
            }

            /// <summary>
            /// A conditional jump whose condition (Expr) and, without jumpTarget, target are set
            /// later by the line parser.
            /// </summary>
            public JumpIfFalse(LineNumberRange lineNumber, InstructionNode jumpTarget = null)
                : this(lineNumber, jumpTarget, null)
            {
            }

            public override InstructionTypes Type
            {
                get { return InstructionTypes.II_JUMP_FALSE; }
            }

            public override void WriteTo(InstructionWriterDelegate write, InstructionIndexingDelegate indexingFunction)
            {
                if (!this.Nop)
                {
                    // The jump instruction is written before the condition, and base.WriteTo
                    // appends the condition, so the pair always appears in this order.
                    write(new Instruction(InstructionTypes.II_JUMP_FALSE, this.LineNumber, indexingFunction(JumpTarget)) { flags = this.Flags }, null, null);

                    base.WriteTo(write, indexingFunction);
                }
            }

            /// <summary>
            /// Same pattern as JumpAlways: base redirection first, then the node's own target if it
            /// is exactly inJump and the node is live.
            /// </summary>
            public override bool RedirectJumps(InstructionNode inJump, InstructionNode outJump)
            {
                bool jumped = base.RedirectJumps(inJump, outJump);

                if (this.JumpTarget == inJump && !this.Nop)
                {
                    this.JumpTarget = outJump;
                    jumped = true;
                }

                return jumped;
            }


            /// <summary>
            /// Expression.ToString supplies the prefix and the condition, to which " IfFalse -&gt;
            /// " and the target's index are appended, e.g. "x &lt; 3 IfFalse -&gt; 7" after the
            /// prefix.
            /// </summary>
            public override string ToString()
            {
                if (Nop)
                    return base.ToString();
                else
                {
                    StringBuilder sb = new StringBuilder(base.ToString());

                    sb.Append(" IfFalse -> ");
                    // Requires a set JumpTarget.
                    sb.Append(JumpTarget.Index);

                    return sb.ToString();
                }
            }


            /// <summary>
            /// Only the branch taken on false is listed; the following node is reached by falling
            /// through.
            /// </summary>
            public override InstructionNode[] JumpTargets
            {
                get
                {
                    if (Nop)
                        return new InstructionNode[0];
                    else
                        return new InstructionNode[] { JumpTarget };
                }
            }


            /// <summary>
            /// The condition is deep-copied in both forms while the target node is shared with the
            /// original.
            /// </summary>
            public override InstructionNode Clone()
            {
                if (Nop)
                    return InstructionNodes.CreateNop(this.LineNumber);

                JumpIfFalse node = new JumpIfFalse(this.LineNumber, this.JumpTarget, null);
                node.unoptimizedExpr = this.unoptimizedExpr != null ? this.unoptimizedExpr.DeepCopy() : null;
                node.optimizedExpr = this.optimizedExpr != null ? this.optimizedExpr.DeepCopy() : null;
                node.Flags = this.Flags;
                return node;
            }


            /// <summary>
            /// Expression.Equals compares the conditions, and the targets must be the same node.
            /// </summary>
            public override bool Equals(InstructionNode b)
            {
                return base.Equals(b) && b is JumpIfFalse && ((JumpIfFalse)b).JumpTarget == this.JumpTarget;
            }
        }


        /// <summary>
        /// Multi-way branch: the inherited expression is the selector and each Case maps a value to
        /// a target node. It is written as an II_KEYWORD KW_SWITCH instruction carrying the case
        /// table, followed by the selector expression.
        /// </summary>
        public class Switch : Expression
        {
            /// <summary>
            /// A value/target pair; the value is a Symbol compared by Equals and the target a node
            /// compared by identity.
            /// </summary>
            public class Case
            {
                public Symbol Value;
                public InstructionNode JumpTarget;

                public Case(Symbol value, InstructionNode jumpTarget)
                {
                    this.Value = value;
                    this.JumpTarget = jumpTarget;
                }

                /// <summary>
                /// The value symbol is cloned but the target stays the same node, so a cloned
                /// Switch still branches into the original list until its jumps are redirected.
                /// </summary>
                public Case Clone()
                {
                    return new Case((Symbol)this.Value.Clone(), this.JumpTarget);
                }

                /// <summary>
                /// Combines both parts so cases with the same value and the same target node hash
                /// alike, matching Equals.
                /// </summary>
                public override int GetHashCode()
                {
                    return this.Value.GetHashCode() ^ JumpTarget.GetHashCode();
                }

                /// <summary>
                /// obj must be null or a Case, since it is cast directly; a non-null object of
                /// another type makes the cast throw.
                /// </summary>
                public override bool Equals(object obj)
                {
                    return obj != null &&
                        ((Case)obj).Value.Equals(this.Value) &&
                        ((Case)obj).JumpTarget == this.JumpTarget;
                }
            }

            /// <summary>
            /// Order matters: WriteTo emits cases in this order, Equals compares lists with
            /// SequenceEqual, ExitJump inspects the first and last entries, and GetCase returns the
            /// first match.
            /// </summary>
            public List<Case> cases = new List<Case>();

            public Switch(LineNumberRange lineNumber, ExpressionTreeNode expr)
                : base(lineNumber, expr)
            {
            }

            public override InstructionTypes Type
            {
                get { return InstructionTypes.II_SWITCH; }
            }


            /// <summary>
            /// One entry per case in list order; cases sharing a target yield the same node more
            /// than once.
            /// </summary>
            public override InstructionNode[] JumpTargets
            {
                get
                {
                    if (this.Nop)
                        return new InstructionNode[0];

                    InstructionNode[] targets = new InstructionNode[cases.Count];
                    for (int i = 0; i < cases.Count; i++)
                    {
                        targets[i] = cases[i].JumpTarget;
                    }
                    return targets;
                }
            }

            /// <summary>
            /// Finds where control leaves the switch. Example: with cases [A, B, C], if A follows
            /// the switch directly but B does not, the scan stops at 1; C is then examined, and if
            /// the node before C is a JumpAlways j whose InstructionList.Distance to its own target
            /// is positive, j's target is returned, otherwise C itself. The indexing of cases[0]
            /// needs at least one case.
            /// </summary>
            public InstructionNode ExitJump
            {
                get
                {
                    if (cases.Count == 1)
                    {
                        return cases[0].JumpTarget; // Just skip if there's only 1 case.
                    }

                    int i = 0;
                    // Counts the leading cases whose target node comes directly after the switch,
                    // that is, whose Previous is this node; the scan stops at the first that
                    // doesn't.
                    for (; i < cases.Count && cases[i].JumpTarget.Previous == this; i++) { }
                    if (i == cases.Count)
                    {
                        return cases[0].JumpTarget; // All the cases fallthrough - just skip.
                    }

                    i = cases.Count - 1;
                    // A JumpAlways right before the last case's target, jumping a positive
                    // distance, supplies the exit; otherwise the last case's target is returned.
                    JumpAlways j = cases[i].JumpTarget.Previous as JumpAlways;
                    return j != null && InstructionList.Distance(j, j.JumpTarget) > 0 ? j.JumpTarget : cases[i].JumpTarget;
                }
            }

            /// <summary>
            /// A Nop switch redirects nothing, not even through the base. For a live one every case
            /// whose target is inJump is moved, so several cases sharing a target are all updated
            /// in one call.
            /// </summary>
            public override bool RedirectJumps(InstructionNode inJump, InstructionNode outJump)
            {
                if (this.Nop)
                    return false;

                bool jumped = base.RedirectJumps(inJump, outJump);

                foreach (Case cas in this.cases)
                {
                    if (cas.JumpTarget == inJump)
                    {
                        cas.JumpTarget = outJump;
                        jumped = true;
                    }
                }

                return jumped;
            }

            /// <summary>
            /// The switch is written as a KW_SWITCH keyword instruction rather than under its
            /// II_SWITCH node type; its payload is an array of Quasar.Compiler.Case records, each
            /// holding the case value and the target index from indexingFunction. base.WriteTo then
            /// writes the selector expression.
            /// </summary>
            public override void WriteTo(InstructionWriterDelegate write, InstructionIndexingDelegate indexingFunction)
            {
                if (!this.Nop)
                {
                    write(new Instruction(InstructionTypes.II_KEYWORD, KeywordTypes.KW_SWITCH, this.LineNumber, this.cases.Select(@case =>
                    {
                        // Fully qualified because the nested Switch.Case type shadows the
                        // compiler's instruction-level Case here.
                        Quasar.Compiler.Case instrCase = new Quasar.Compiler.Case();
                        instrCase.value = @case.Value;
                        instrCase.jump.offset = indexingFunction(@case.JumpTarget);
                        return instrCase;
                    }).ToArray()) { flags = this.Flags }, null, null);

                    base.WriteTo(write, indexingFunction);
                }
            }

            /// <summary>
            /// Lists the cases as "[value: index, ...]"; the separator is added before every case
            /// that isn't the same object as cases[0].
            /// </summary>
            public override string ToString()
            {
                if (this.Nop)
                    return base.ToString();
                else
                {
                    StringBuilder sb = new StringBuilder(base.ToString());

                    sb.Append(" KW_SWITCH -> [");
                    foreach (var sw in cases)
                    {
                        if (!ReferenceEquals(sw, cases[0]))
                            sb.Append(", ");
                        sb.AppendFormat("{0}: {1}", sw.Value, sw.JumpTarget.Index);
                    }
                    sb.Append("]");

                    return sb.ToString();
                }
            }

            /// <summary>
            /// Expressions and each Case are cloned, so the clone owns its case list; the targets
            /// remain the original nodes.
            /// </summary>
            public override InstructionNode Clone()
            {
                if (Nop)
                    return InstructionNodes.CreateNop(this.LineNumber);

                Switch node = new Switch(this.LineNumber, null);
                node.unoptimizedExpr = this.unoptimizedExpr != null ? this.unoptimizedExpr.DeepCopy() : null;
                node.optimizedExpr = this.optimizedExpr != null ? this.optimizedExpr.DeepCopy() : null;
                node.cases = this.cases.Select(@case => @case.Clone()).ToList();
                node.Flags = this.Flags;
                return node;
            }

            /// <summary>
            /// Cases must match pairwise in the same order; the same cases in a different order are
            /// unequal.
            /// </summary>
            public override bool Equals(InstructionNode b)
            {
                return base.Equals(b) && b is Switch && ((Switch)b).cases.SequenceEqual(this.cases);
            }

            /// <summary>
            /// Looks for an exact value match with SymbolEqualityComparer first; when none matches,
            /// the case whose value is a Variable symbol named "_" serves as the fallback, and null
            /// results when neither exists. Example: with cases [1 -&gt; A, _ -&gt; B], GetCase(1)
            /// gives the case to A and GetCase(5) the case to B.
            /// </summary>
            public Case GetCase(Symbol symbol) 
            {
                SymbolEqualityComparer comparer = new SymbolEqualityComparer();

                return cases.FirstOrDefault(@case => comparer.Equals(@case.Value, symbol)) ??
                    cases.FirstOrDefault(@case => comparer.Equals(@case.Value, new Symbol(SymbolTypes.Variable, "_")));
            }
        }


        /// <summary>
        /// A function definition keyword (KW_FUNCTION). Its expression is built from the
        /// FunctionDescriptor, and exitJump is the node that follows the function's last
        /// instruction, so the body spans from the node after this header to the node before
        /// exitJump.
        /// </summary>
        public class Function : Keyword
        {
            /// <summary>
            /// Source of the generated definition expression; Name and UpdateExpression write back
            /// into it.
            /// </summary>
            public FunctionDescriptor descriptor;
            public ControlStructureContainer controlStructures;
            /// <summary>
            /// Exposed through ExitJump; ReturnNode, Body, Content and JumpTargets derive from it,
            /// so ReturnNode, Body and Content need it set.
            /// </summary>
            private InstructionNode exitJump;

            /// <summary>
            /// Each new Function starts with an empty dictionary; Clone replaces it with a DeepCopy
            /// of the original's.
            /// </summary>
            public Dictionary<string, Compiler.VariableInfo> localVariables;

            public List<ReductionDefinition> overloadReductions;

            private Function() { }

            /// <summary>
            /// Takes an already built expression and leaves exitJump unset.
            /// </summary>
            public Function(LineNumberRange lineNumber, FunctionDescriptor descriptor, ExpressionTreeNode expr)
                : this(lineNumber, descriptor, expr, null) { }

            /// <summary>
            /// Builds the expression from the descriptor right away, which also updates
            /// descriptor.refSymbol; the descriptor must not be null.
            /// </summary>
            public Function(LineNumberRange lineNumber, FunctionDescriptor descriptor)
                : base(lineNumber, KeywordTypes.KW_FUNCTION)
            {
                this.descriptor = descriptor;
                this.localVariables = new Dictionary<string, Compiler.VariableInfo>();

                this.UpdateExpression();
            }

            /// <summary>
            /// The given expression is stored as the unoptimized form without rebuilding, so
            /// descriptor.refSymbol is left as it was.
            /// </summary>
            public Function(LineNumberRange lineNumber, FunctionDescriptor descriptor, ExpressionTreeNode expr, InstructionNode exitJump)
                : base(lineNumber, KeywordTypes.KW_FUNCTION)
            {
                this.unoptimizedExpr = expr;
                this.descriptor = descriptor;
                this.localVariables = new Dictionary<string, Compiler.VariableInfo>();
                this.exitJump = exitJump;
            }

            /// <summary>
            /// The expression is rebuilt only when a descriptor exists; without one the node has no
            /// expression until one is assigned.
            /// </summary>
            public Function(LineNumberRange lineNumber, FunctionDescriptor descriptor, InstructionNode exitJump)
                : base(lineNumber, KeywordTypes.KW_FUNCTION)
            {
                this.descriptor = descriptor;
                this.exitJump = exitJump;
                this.localVariables = new Dictionary<string, Compiler.VariableInfo>();

                if (descriptor != null)
                    UpdateExpression();
            }

            [System.Diagnostics.Conditional("DEBUG")]
            private void VerifyExitJump()
            {
            }

            /// <summary>
            /// With a descriptor the clone rebuilds its expression from a cloned descriptor through
            /// the constructor rather than copying Expr; without one the current Expr is
            /// deep-copied instead. The exit jump is the same node as the original's.
            /// </summary>
            public override InstructionNode Clone()
            {
                if (Nop)
                    return InstructionNodes.CreateNop(this.LineNumber);

                Function function = new Function(LineNumber,
                    this.descriptor != null ? (FunctionDescriptor)this.descriptor.Clone() : null,
                    exitJump);

                function.Flags = this.Flags;

                if (this.descriptor == null)
                    function.Expr = this.Expr.DeepCopy();
                function.localVariables = this.localVariables != null ? this.localVariables.DeepCopy() : null;

                return function;
            }

            /// <summary>
            /// The node immediately before exitJump; reading it needs exitJump set.
            /// </summary>
            public InstructionNode ReturnNode
            {
                get
                {
                    return exitJump.Previous;
                }
            }

            /// <summary>
            /// Excludes the function header itself, which Content below includes; both end at
            /// ReturnNode.
            /// </summary>
            public InstructionRange Body
            {
                get
                {
                    return new InstructionRange(Next, ReturnNode);
                }
            }

            public InstructionRange Content
            {
                get
                {
                    return new InstructionRange(this, ReturnNode);
                }
            }

            /// <summary>
            /// Scans the body in order and reads the "desc" parameter of the first "meta" code
            /// attribute found, cast to string; a body without one yields an empty string.
            /// </summary>
            public string MetaDescription
            {
                get
                {
                    foreach (InstructionNode instr in Body)
                    {
                        if (instr.IsCodeAttribute("meta"))
                            return (string)new CodeFactory.CodeAttribute(instr.Expr).@params["desc"];
                    }
                    return string.Empty;
                }
            }

            /// <summary>
            /// Same scan as MetaDescription, reading the "ref" parameter instead.
            /// </summary>
            public string MetaReference
            {
                get
                {
                    foreach (InstructionNode instr in Body)
                    {
                        if (instr.IsCodeAttribute("meta"))
                            return (string)new CodeFactory.CodeAttribute(instr.Expr).@params["ref"];
                    }
                    return string.Empty;
                }
            }

            /// <summary>
            /// The exit jump is the only target; a Nop function or one without an exit jump reports
            /// none.
            /// </summary>
            public override InstructionNode[] JumpTargets
            {
                get
                {
                    if (this.Nop || this.exitJump == null)
                        return new InstructionNode[0];
                    else
                        return new InstructionNode[] { exitJump };
                }
            }

            /// <summary>
            /// Keyword's redirection runs first, then the exit jump is moved if it was inJump.
            /// </summary>
            public override bool RedirectJumps(InstructionNode inJump, InstructionNode outJump)
            {
                bool jumped = base.RedirectJumps(inJump, outJump);

                if (!this.Nop && this.exitJump == inJump)
                {
                    this.exitJump = outJump;
                    jumped = true;
                }

                return jumped;
            }


            /// <summary>
            /// Keyword.Equals checks the keyword, and the effective expressions must be equal.
            /// </summary>
            public override bool Equals(InstructionNode b)
            {
                return base.Equals(b) && b is Function && ((Function)b).Expr.Equals(this.Expr);
            }

            /// <summary>
            /// Regenerates the definition expression from the descriptor and stores it as the
            /// optimized form through Expr, which throws NotSupportedException on a Nop node; the
            /// out argument refreshes descriptor.refSymbol to the new function symbol.
            /// </summary>
            public void UpdateExpression()
            {
                this.Expr = (ExpressionTreeNode)BuildFunctionDefinitionExpression(descriptor, out descriptor.refSymbol, false);
            }

            /// <summary>
            /// Emits the signature in postfix order: outputs, the optional output bracket, a kernel
            /// or device marker, the generic name indexer, the inputs with defaults, the conceal
            /// operator, the function symbol, the static and concealed markers and a final
            /// assignment. Example: outputs [r:int], inputs [a:int, b untyped], no type arguments,
            /// host function, no flags give variableDecl r, variableDecl a, variableRef b,
            /// function(name, 2), OP_ASSIGN.
            /// </summary>
            public static PostFixExpression BuildFunctionDefinitionExpression(FunctionDescriptor fd, out Symbol refSymbol, bool placeOutputBrackets = false)
            {
                PostFixExpressionBuilder builder = new PostFixExpressionBuilder();

                // Typed outputs become declarations and untyped ones plain references, the same
                // rule used for the inputs below.
                foreach (ArgumentDecl arg in fd.outArgs)
                {
                    string name = arg.name;
                    QTypeInfo type = arg.type;

                    if (!type.Equals(QTypeInfo.Unspecified))
                    {
                        builder.variableDecl(name, type);
                    }
                    else
                        builder.variableRef(name);
                }
                // A single output stands alone unless placeOutputBrackets asks otherwise; any
                // other count, zero included, is grouped with referencer(count). Example: outputs
                // x and y give x, y, referencer(2).
                if (fd.outArgs.Length != 1 || placeOutputBrackets)
                {
                    builder.referencer(fd.outArgs.Length);
                }

                // Host functions and any other function type add no marker.
                switch (fd.functionType)
                {
                    case FunctionTypes.KernelFunction:
                        builder.variableRef("__kernel__");
                        break;
                    case FunctionTypes.DeviceFunction:
                        builder.variableRef("__device__");
                        break;
                }

                // A generic function's name is written as an indexer: the text of each type
                // parameter, then arrayIndexer over the name with the parameter count; the
                // function symbol below then carries no name.
                if (fd.typeArgs.Length > 0)
                {
                    foreach (TypeParameter typeArg in fd.typeArgs)
                    {
                        builder.variableRef(typeArg.ToString());
                    }
                    builder.arrayIndexer(fd.name, fd.typeArgs.Length);
                }

                foreach (ArgumentDecl arg in fd.inArgs)
                {
                    string name = arg.name;
                    QTypeInfo type = arg.type;

                    if (!type.Equals(QTypeInfo.Unspecified))
                        builder.variableDecl(name, type);
                    else
                        builder.variableRef(name);

                    // A default value is pushed after its argument and joined by OP_ASSIGN, so in
                    // postfix it reads as arg = default.
                    if (arg.defaultValue != null)
                    {
                        builder.val(arg.defaultValue, null);
                        builder.op(OperatorTypes.OP_ASSIGN);
                    }
                }
                // The Concealed flag places CONCEAL after all inputs and before the function
                // symbol.
                if ((fd.flags & FunctionFlags.Concealed) != 0)
                {
                    builder.op(OperatorTypes.CONCEAL);
                }

                // Non-generic functions put the name on the function symbol itself; generic ones
                // use the nameless form because the name is already in the indexer.
                if (fd.typeArgs.Length == 0)
                    builder.function(fd.name, fd.inArgs.Length);
                else
                    builder.function(fd.inArgs.Length);

                // The last symbol at this point is the function symbol; it is captured before the
                // markers and the final assignment are appended.
                refSymbol = builder[builder.Length - 1];

                // IS_STATIC and AutoInline add the "static" and "concealed" markers after the
                // function symbol and before the assignment.
                if ((fd.flags & FunctionFlags.IS_STATIC) > 0)
                    builder.variableRef("static");

                if ((fd.flags & FunctionFlags.AutoInline) > 0)
                    builder.variableRef("concealed");

                // The closing assignment joins the outputs pushed first to the signature built
                // after them.
                builder.op(OperatorTypes.OP_ASSIGN);

                return builder;
            }

            public InstructionNode ExitJump { get { return exitJump; } set { exitJump = value; } }

            /// <summary>
            /// A Function without a descriptor reports no closure variables; the null-coalescing
            /// fallback yields false.
            /// </summary>
            public bool HasClosureVars()
            {
                return descriptor != null ? descriptor.HasClosureVariables() : (bool?)null ?? false;
            }

            /// <summary>
            /// typeInfo is recomputed by ExpressionCompiler from the descriptor's current contents,
            /// replacing the stored value.
            /// </summary>
            public void UpdateFunctionType()
            {
                descriptor.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(descriptor, true);
            }


            /// <summary>
            /// Writes three instructions for a live function: the KW_FUNCTION keyword, the
            /// definition expression and a jump to exitJump. The keyword's payload lists closure
            /// variables as declarations when the descriptor has any, and is null otherwise.
            /// </summary>
            public override void WriteTo(InstructionWriterDelegate write, InstructionIndexingDelegate indexingFunction)
            {
                if (!this.Nop)
                {
                    PostFixExpression descPrefix = null;

                    if (this.HasClosureVars())
                    {
                        // Only closure fields whose initializer bits, masked with
                        // INITIALIZER_MASK, differ from KNOWN_VALUE are listed; each becomes a
                        // VariableDecl of its name and the text of its type, in the order of
                        // fields.Values.
                        descPrefix = new PostFixExpression(descriptor.closureVars.fields.Values
                            .Where(f => (f.flags & TypedFieldFlags.INITIALIZER_MASK) != TypedFieldFlags.KNOWN_VALUE)
                            .Select(c => new Symbol(SymbolTypes.VariableDecl, new VariableDeclaration(c.name, c.type.ToString()))).ToArray());
                    }

                    write(new Instruction(InstructionTypes.II_KEYWORD, this.keyword, this.LineNumber, descPrefix) { flags = this.Flags }, null, null);

                    // The expression is cast to PostFixExpression, so it must be one.
                    PostFixExpression content = (PostFixExpression)this.Expr;

                    // A trailing Function symbol with an empty name is cut off before writing; an
                    // expression from BuildFunctionDefinitionExpression ends in OP_ASSIGN and
                    // passes unchanged.
                    if (content.symbols.Last().type == SymbolTypes.Function && (string)content.symbols.Last().value == string.Empty)
                    {
                        content = new PostFixExpression(Utils.Subarray(content.symbols, 0, content.symbols.Length - 1));
                    }

                    write(new Instruction(InstructionTypes.II_EXPRESSION,
                        this.LineNumber,
                        content) { flags = this.Flags }, null, null);
                    // The last instruction holds the index of exitJump, the node following the
                    // function's last instruction.
                    write(new Instruction(InstructionTypes.II_JUMP_LOCAL, this.LineNumber, indexingFunction(exitJump)) { flags = this.Flags }, null, null);
                }
            }


            /// <summary>
            /// Renaming also updates descriptor.refSymbol's value, keeping the function symbol
            /// recorded by the last expression build in step with the descriptor; it needs a
            /// descriptor and a refSymbol.
            /// </summary>
            public string Name { get { return this.descriptor.name; } set { this.descriptor.name = value; this.descriptor.refSymbol.value = value; } }


            /// <summary>
            /// Counts nodes from Body.First up to, but not including, Body.Last, stopping once
            /// count reaches threshold. Example: a span N1, N2, N3 with Last N3 gives 2; with
            /// threshold 1 it gives 1; a span whose First equals Last gives 0.
            /// </summary>
            public int CountStatements(int threshold = int.MaxValue)
            {
                InstructionRange range = this.Body;
                int count = 0;
                for (InstructionNode i = range.First; i != range.Last && count < threshold; count++, i = i.Next) { }
                return count;
            }
        }


        /// <summary>
        /// A macro definition keyword (KW_MACRO), written like a Function as keyword, expression
        /// and exit jump, but without a descriptor-built expression or a closure prefix.
        /// </summary>
        public class Macro : Keyword
        {
            private InstructionNode exitJump;

            public MacroDescriptor descriptor;

            /// <summary>
            /// The expression goes through the Expr setter, so it is stored as the optimized form
            /// and unoptimizedExpr stays null.
            /// </summary>
            public Macro(LineNumberRange lineNumber, ExpressionTreeNode expr)
                : base(lineNumber, KeywordTypes.KW_MACRO)
            {
                this.Expr = expr;
            }

            /// <summary>
            /// Needs ExitJump set; the range runs from the node after this header to the node
            /// before the exit jump.
            /// </summary>
            public InstructionRange Body
            {
                get
                {
                    return new InstructionRange(Next, ExitJump.Previous);
                }
            }

            public InstructionNode ExitJump { get { return exitJump; } set { exitJump = value; } }

            /// <summary>
            /// Same single exit target as Function.JumpTargets.
            /// </summary>
            public override InstructionNode[] JumpTargets
            {
                get
                {
                    if (this.Nop || this.exitJump == null)
                        return new InstructionNode[0];
                    else
                        return new InstructionNode[] { exitJump };
                }
            }

            public override bool RedirectJumps(InstructionNode inJump, InstructionNode outJump)
            {
                bool jumped = base.RedirectJumps(inJump, outJump);

                if (!this.Nop && this.exitJump == inJump)
                {
                    this.exitJump = outJump;
                    jumped = true;
                }

                return jumped;
            }

            /// <summary>
            /// Three instructions are emitted in order: the KW_MACRO keyword with no payload, the
            /// expression, and a jump holding exitJump's index; the writer gets no type info for
            /// any of them.
            /// </summary>
            public override void WriteTo(InstructionWriterDelegate write, InstructionIndexingDelegate indexingFunction)
            {
                // Like the other nodes, a Macro writes nothing when it is a Nop; its expression
                // must be a postfix expression.
                if (this.Nop)
                    return;

                write(new Instruction(InstructionTypes.II_KEYWORD, this.keyword, this.LineNumber, null) { flags = this.Flags }, null, null);

                PostFixExpression content = (PostFixExpression)this.Expr;

                write(new Instruction(InstructionTypes.II_EXPRESSION,
                    this.LineNumber,
                    content) { flags = this.Flags }, null, null);
                write(new Instruction(InstructionTypes.II_JUMP_LOCAL, this.LineNumber, indexingFunction(exitJump)) { flags = this.Flags }, null, null);
            }
        }


        /// <summary>
        /// A reduction keyword (KW_REDUCTION). It keeps the definition split into search pattern,
        /// replacement and optional where clause, and its expression is either the parsed source or
        /// rebuilt from those parts by UpdateExpression.
        /// </summary>
        public class Reduction : Keyword
        {
            /// <summary>
            /// The parsing constructor merges the search expression's flags into these.
            /// </summary>
            public ExpressionTreeNode.Flags ReductionFlags;

            /// <summary>
            /// Its variables dictionary supplies the lambda parameters in BuildReductionExpression
            /// and the context variables in PushContext.
            /// </summary>
            public ExpressionTreeNode SearchExpr;
            public ExpressionTreeNode ReplacementExpr;
            public ExpressionTreeNode WhereClause;

            /// <summary>
            /// Named and positional parameters from ParseParameters; set only by the parsing
            /// constructor, and only when the source has parameters.
            /// </summary>
            public CodeFactory.CodeAttributeParameters Parameters;
            public TypeParameter[] TypeParameters;

            /// <summary>
            /// Stores the expression as parsed without splitting it, so SearchExpr, ReplacementExpr
            /// and WhereClause stay null.
            /// </summary>
            public Reduction(LineNumberRange lineNumber, ExpressionTreeNode expr, ExpressionTreeNode.Flags reductionFlags)
                : base(lineNumber, KeywordTypes.KW_REDUCTION)
            {
                this.unoptimizedExpr = expr;
                this.ReductionFlags = reductionFlags;
            }

            /// <summary>
            /// A reduction with the flags of its (not yet parsed) expression.
            /// </summary>
            public Reduction(LineNumberRange lineNumber, ExpressionTreeNode expr)
                : this(lineNumber, expr, expr.flags)
            {
            }

            /// <summary>
            /// Splits the source through ExpressionCompiler.ParseReductionExpression using the
            /// compiler's type resolver and cache, then parses parameters only when the source has
            /// them. The flags combine the given ones with the search expression's, so parsing must
            /// produce a SearchExpr.
            /// </summary>
            public Reduction(LineNumberRange lineNumber, ExpressionTreeNode expr, ExpressionTreeNode.Flags reductionFlags, Compiler compiler)
                : base(lineNumber, KeywordTypes.KW_REDUCTION)
            {
                ExpressionTreeNode paremters;
                ExpressionCompiler.ParseReductionExpression(expr, out paremters, out SearchExpr, out ReplacementExpr, out WhereClause, compiler.TypeResolver, compiler.TypeCache);
                Parameters = paremters != null ? ParseParameters(paremters) : null;

                this.unoptimizedExpr = expr;
                this.ReductionFlags = reductionFlags | SearchExpr.flags;
            }

            /// <summary>
            /// Builds from parts; the expression is generated at once by UpdateExpression and
            /// stored as the optimized form.
            /// </summary>
            public Reduction(LineNumberRange lineNumber, ExpressionTreeNode searchExpr, ExpressionTreeNode replacementExpr, ExpressionTreeNode whereClause, ExpressionTreeNode.Flags reductionFlags)
                : base(lineNumber, KeywordTypes.KW_REDUCTION)
            {
                this.SearchExpr = searchExpr;
                this.ReplacementExpr = replacementExpr;
                this.WhereClause = whereClause;
                this.ReductionFlags = reductionFlags;

                this.UpdateExpression();
            }

            /// <summary>
            /// The clone is built from a deep copy of the effective expression, stored as its
            /// unoptimized form, and the three parts are deep-copied separately.
            /// </summary>
            public override InstructionNode Clone()
            {
                if (Nop)
                    return InstructionNodes.CreateNop(this.LineNumber);

                Reduction node = new Reduction(this.LineNumber, this.Expr.DeepCopy(), this.ReductionFlags);

                node.Flags = this.Flags;
                node.SearchExpr = this.SearchExpr == null ? null : this.SearchExpr.DeepCopy();
                node.ReplacementExpr = this.ReplacementExpr == null ? null : this.ReplacementExpr.DeepCopy();
                node.WhereClause = this.WhereClause == null ? null : this.WhereClause.DeepCopy();

                return node;
            }

            /// <summary>
            /// Keyword equality plus equal effective expressions; the parts are not compared
            /// directly.
            /// </summary>
            public override bool Equals(InstructionNode b)
            {
                return base.Equals(b) && b is Reduction && ((Reduction)b).Expr.Equals(this.Expr);
            }

            /// <summary>
            /// Requires SearchExpr and ReplacementExpr; the result replaces the optimized form
            /// through Expr.
            /// </summary>
            public void UpdateExpression()
            {
                this.Expr = BuildReductionExpression(this.SearchExpr, this.ReplacementExpr, this.WhereClause);
            }

            /// <summary>
            /// Produces the postfix form of a lambda definition whose body assigns the replacement
            /// to the search pattern, with the where clause applied after the lambda. Example:
            /// search variables {x:int, y untyped}, no const flags, no where clause:
            /// OP_LAMBDADEFSTART, variableDecl x, variableRef y, function("", 2), search,
            /// replacement, OP_ASSIGN, OP_LAMBDADEFEND.
            /// </summary>
            private static ExpressionTreeNode BuildReductionExpression(ExpressionTreeNode searchExpr, ExpressionTreeNode replacementExpr, ExpressionTreeNode whereClause)
            {
                PostFixExpressionBuilder builder = new PostFixExpressionBuilder();

                builder.op(OperatorTypes.OP_LAMBDADEFSTART);

                // Parameters appear in the enumeration order of the variables dictionary, and
                // "last" in the const test below refers to that same order.
                foreach (string var in searchExpr.variables.Select(v => v.Key))
                {
                    QTypeInfo ti = searchExpr.variables[var];

                    if (!ti.Equals(QTypeInfo.Unspecified))
                    {
                        builder.variableDecl(var, ti);
                    }
                    else
                    {
                        builder.variableRef(var);
                    }

                    // CONCEAL follows any variable whose type carries the Const flag, and also the
                    // final variable when the search expression has VAR_IS_CONST set. Example:
                    // variables a and b with VAR_IS_CONST and no const types: only b gets CONCEAL.
                    if ((ti.flags & QTypeInfo.Flags.Const) > 0 || ((searchExpr.flags & ExpressionTreeNode.Flags.VAR_IS_CONST) > 0 && var == searchExpr.variables.Last().Key))
                    {
                        builder.op(OperatorTypes.CONCEAL);
                    }
                }

                // One variable stands alone; zero or several are grouped by a nameless function
                // symbol with the variable count.
                if (searchExpr.variables.Count != 1)
                {
                    builder.function(string.Empty, searchExpr.variables.Count); // Vector element
                }

                builder.val(searchExpr);
                builder.val(replacementExpr);
                builder.op(OperatorTypes.OP_ASSIGN);
                builder.op(OperatorTypes.OP_LAMBDADEFEND);
                // The where clause, if any, comes after OP_LAMBDADEFEND and is joined by OP_WHERE.
                if (whereClause != null)
                {
                    builder.val(whereClause);
                    builder.op(OperatorTypes.OP_WHERE);
                }

                return builder;
            }

            /// <summary>
            /// Pushes a new compiler context for a synthetic host function with no arguments and an
            /// empty closure, registers each search variable with its type and the current
            /// instruction of compiler.LocalContext, and returns the context. The context stays on
            /// compiler.Contexts after return, so popping it is up to the caller; SearchExpr must
            /// be set.
            /// </summary>
            public Compiler.Context PushContext(Compiler compiler)
            {
                Compiler.Context context = new Compiler.Context(compiler, new FunctionDescriptor()
                {
                    name = "opt__" + "reduction",
                    functionType = FunctionTypes.HostFunction,
                    closureVars = new TypedObjectInfo(),
                    inArgs = new ArgumentDecl[0],
                    outArgs = new ArgumentDecl[0],
                });
                compiler.Contexts.Push(context);
                foreach (string var in this.SearchExpr.variables.Keys)
                {
                    context[var] = new Compiler.VariableInfo(var, this.SearchExpr.variables[var], compiler.LocalContext.currentInstruction, context);
                }
                return context;
            }

            /// <summary>
            /// Each child that is an assignment with a variable on the left becomes a named entry;
            /// anything else becomes a positional entry with a null name. Example: children (n = 4)
            /// and 7 give ("n", 4) and (null, 7), in child order.
            /// </summary>
            public static CodeFactory.CodeAttributeParameters ParseParameters(ExpressionTreeNode parameters)
            {
                CodeFactory.CodeAttributeParameters rtn = new CodeFactory.CodeAttributeParameters();

                foreach (ExpressionTreeNode child in parameters.children)
                {
                    if (child.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && child.children[0].symbol.type == SymbolTypes.Variable)
                    {
                        string ident = (string)child.children[0].symbol.value;

                        rtn.Add(ident, child.children[1]);
                    }
                    else
                    {
                        rtn.Add(null, child);
                    }
                }

                return rtn;
            }
        }


        /// <summary>
        /// A type definition keyword (KW_TYPE) built around a TypeDescriptor. Non-alias types have
        /// a body closed by exitJump; aliases have none, and HasExitJump, Body, Content and
        /// JumpTargets follow the descriptor's isAlias flag.
        /// </summary>
        public class TypeDef : Keyword
        {
            public TypeDescriptor descriptor;
            /// <summary>
            /// The node following the type's body; WriteTo emits a jump to it only when it is
            /// non-null.
            /// </summary>
            protected InstructionNode exitJump;

            /// <summary>
            /// The descriptor stays null until supplied or built by UpdateDescriptor, and IsAlias,
            /// IsEnum and HasExitJump need one.
            /// </summary>
            public TypeDef(LineNumberRange lineNumber, ExpressionTreeNode expr)
                : base(lineNumber, KeywordTypes.KW_TYPE)
            {
                this.unoptimizedExpr = expr;
            }

            public TypeDef(LineNumberRange lineNumber, ExpressionTreeNode expr, TypeDescriptor typeDescriptor)
                : this(lineNumber, expr)
            {
                this.descriptor = typeDescriptor;
            }
            
            /// <summary>
            /// Driven by the descriptor: an alias reports no targets even if exitJump is set.
            /// </summary>
            public override InstructionNode[] JumpTargets
            {
                get
                {
                    if (this.Nop || !this.HasExitJump)
                        return new InstructionNode[0];
                    else
                        return new InstructionNode[] { exitJump };
                }
            }

            /// <summary>
            /// Only exitJump is examined here; the result is true exactly when it was moved.
            /// </summary>
            public override bool RedirectJumps(InstructionNode inJump, InstructionNode outJump)
            {
                if (!this.Nop && this.exitJump == inJump)
                {
                    this.exitJump = outJump;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Aliases give InstructionRange.Empty; otherwise the range spans from the node after
            /// this header to the node before exitJump, and Content below starts at the header
            /// itself.
            /// </summary>
            public InstructionRange Body
            {
                get
                {
                    return !HasExitJump ? InstructionRange.Empty : new InstructionRange(Next, exitJump.Previous);
                }
            }

            public InstructionRange Content
            {
                get
                {
                    return !HasExitJump ? InstructionRange.Empty : new InstructionRange(this, exitJump.Previous);
                }
            }

            /// <summary>
            /// Keyword.WriteTo emits KW_TYPE and its expression if the keyword takes one; a jump to
            /// exitJump follows whenever the field is set, independent of HasExitJump.
            /// </summary>
            public override void WriteTo(InstructionWriterDelegate write, InstructionIndexingDelegate indexingFunction)
            {
                if (!this.Nop)
                {
                    base.WriteTo(write, indexingFunction);
                    if (this.exitJump != null)
                        write(new Instruction(InstructionTypes.II_JUMP_LOCAL, this.LineNumber, indexingFunction(this.exitJump)), null, null);
                }
            }

            /// <summary>
            /// Appends " -&gt; " and the exit node's index for non-alias types, which needs
            /// ExitJump set.
            /// </summary>
            public override string ToString()
            {
                if (Nop)
                    return base.ToString();
                else
                {
                    StringBuilder sb = new StringBuilder(base.ToString());
                    if (this.HasExitJump)
                        sb.AppendFormat(" -> {0}", this.ExitJump.Index);
                    return sb.ToString();
                }
            }

            /// <summary>
            /// Replaces the descriptor with one parsed from the current effective expression, which
            /// must be a PostFixExpression.
            /// </summary>
            public void UpdateDescriptor(TypeResolverDelegate typeResolver, TypeCache typeCache)
            {
                descriptor = ExpressionCompiler.ParseTypeDescriptor((PostFixExpression)this.Expr, typeResolver, typeCache);
            }

            /// <summary>
            /// The effective expression is deep-copied into the clone's unoptimized form and the
            /// descriptor is cloned, so a descriptor must exist; exitJump is shared with the
            /// original.
            /// </summary>
            public override InstructionNode Clone()
            {
                if (Nop)
                    return InstructionNodes.CreateNop(this.LineNumber);

                TypeDef instr = new TypeDef(this.LineNumber, this.Expr.DeepCopy());
                instr.Flags = this.Flags;
                instr.exitJump = exitJump;
                instr.descriptor = (TypeDescriptor)this.descriptor.Clone();
                return instr;
            }

            /// <summary>
            /// Equal when the keywords match, the descriptors are equal and the effective
            /// expressions are equal.
            /// </summary>
            public override bool Equals(InstructionNode b)
            {
                TypeDef n = b as TypeDef;
                return base.Equals(b) && n != null && descriptor.Equals(n.descriptor) && n.Expr.Equals(this.Expr);
            }

            public bool IsAlias { get { return descriptor.isAlias; } }
            public bool IsEnum { get { return descriptor.isEnum; } }
            /// <summary>
            /// Derived from the descriptor alone: every non-alias type counts as having a body,
            /// whether or not exitJump has been assigned yet.
            /// </summary>
            public bool HasExitJump { get { return !descriptor.isAlias; } }


            public InstructionNode ExitJump
            {
                get
                {
                    return exitJump;
                }
                set
                {
                    exitJump = value;
                }
            }


            public QTypeInfo TypeInfo
            {
                get;
                set;
            }
        }


        /// <summary>
        /// An operator definition keyword (KW_OPERATOR). The source expression is stored as parsed;
        /// SearchExpr and ReplacementExpr are assigned from outside and read by PushContext and
        /// Clone.
        /// </summary>
        public class Operator : Keyword
        {
            public ExpressionTreeNode SearchExpr;
            public ExpressionTreeNode ReplacementExpr;

            public Operator(LineNumberRange lineNumber, ExpressionTreeNode expr)
                : base(lineNumber, KeywordTypes.KW_OPERATOR)
            {
                this.unoptimizedExpr = expr;
            }

            /// <summary>
            /// Same as Reduction.PushContext except that the synthetic descriptor's argument arrays
            /// are not assigned here. The pushed context stays on compiler.Contexts after return,
            /// and SearchExpr must be set.
            /// </summary>
            public Compiler.Context PushContext(Compiler compiler)
            {
                Compiler.Context context = new Compiler.Context(compiler, new FunctionDescriptor()
                {
                    name = "opt__" + "operator",
                    functionType = FunctionTypes.HostFunction,
                    closureVars = new TypedObjectInfo()
                });
                compiler.Contexts.Push(context);
                foreach (string var in this.SearchExpr.variables.Keys)
                {
                    context[var] = new Compiler.VariableInfo(var, this.SearchExpr.variables[var], compiler.LocalContext.currentInstruction, context);
                }
                return context;
            }

            /// <summary>
            /// Deep copies of the effective expression, stored as the clone's unoptimized form, and
            /// of both parts.
            /// </summary>
            public override InstructionNode Clone()
            {
                if (Nop)
                    return InstructionNodes.CreateNop(this.LineNumber);

                Operator node = new Operator(this.LineNumber, this.Expr.DeepCopy());

                node.Flags = this.Flags;
                node.SearchExpr = this.SearchExpr == null ? null : this.SearchExpr.DeepCopy();
                node.ReplacementExpr = this.ReplacementExpr == null ? null : this.ReplacementExpr.DeepCopy();

                return node;
            }

            public override bool Equals(InstructionNode b)
            {
                return base.Equals(b) && b is Operator && ((Operator)b).Expr.Equals(this.Expr);
            }
        }


        /// <summary>
        /// Opens a try block. Catch points to the first catch clause; each Catch links to the next
        /// through ExitJump until a node that isn't a KW_CATCH keyword, and End returns the node
        /// just before that one.
        /// </summary>
        public class Try : InstructionNode
        {
            public InstructionNode Catch;

            public Try(LineNumberRange lineNumber, InstructionNode @catch)
                : base(lineNumber)
            {
                this.Catch = @catch;
            }

            public override InstructionNode Clone()
            {
                // The clone refers to the same first catch node as the original.
                return new Try(LineNumber, Catch);
            }

            /// <summary>
            /// Lazily walks the catch chain. Example: Catch = C1, C1.ExitJump = C2, C2.ExitJump = X
            /// where X is not a catch: yields C1, C2, X. Nodes are recognized through
            /// IsKeyword(KW_CATCH) and then cast to Catch, so every KW_CATCH keyword in the chain
            /// must be a Catch instance.
            /// </summary>
            public IEnumerable<InstructionNode> EnumJumpTargets()
            {
                yield return Catch;
                InstructionNode catchNode = Catch;
                while (catchNode.IsKeyword(KeywordTypes.KW_CATCH))
                {
                    catchNode = ((Catch)catchNode).ExitJump;
                    yield return catchNode;
                }
            }

            /// <summary>
            /// Materialized from EnumJumpTargets, so the first catch, every following catch and the
            /// node after the last catch are all reported.
            /// </summary>
            public override InstructionNode[] JumpTargets
            {
                get { return EnumJumpTargets().ToArray(); }
            }

            /// <summary>
            /// Follows the same chain to the first non-catch node and returns the node before it;
            /// with the chain above this is X.Previous.
            /// </summary>
            public InstructionNode End
            {
                get
                {
                    InstructionNode end = Catch;
                    for (; end.IsKeyword(KeywordTypes.KW_CATCH); end = ((Catch)end).ExitJump) { }
                    return end.Previous;
                }
            }

            /// <summary>
            /// Only the head of the chain is held here; later links belong to each Catch and are
            /// redirected there.
            /// </summary>
            public override bool RedirectJumps(InstructionNode inJump, InstructionNode outJump)
            {
                bool jumped = base.RedirectJumps(inJump, outJump);

                if (!Nop && Catch == inJump)
                {
                    Catch = outJump;
                    jumped = true;
                }

                return jumped;
            }

            public override InstructionTypes Type
            {
                get
                {
                    return InstructionTypes.II_TRY;
                }
            }

            /// <summary>
            /// The operand is one past the index indexingFunction gives for the first catch node;
            /// Catch.WriteTo writes its exit jump before its KW_CATCH keyword.
            /// </summary>
            public override void WriteTo(InstructionWriterDelegate writer, InstructionIndexingDelegate indexingFunction)
            {
                if (!Nop)
                    writer(new Instruction(this.Type, this.LineNumber, indexingFunction(Catch) + 1) { flags = this.Flags }, null, null);
            }

            public override string ToString()
            {
                if (Nop)
                    return base.ToString();
                else
                    return "try";
            }
        }


        /// <summary>
        /// A catch clause whose expression declares the caught argument. ExitJump leads to the next
        /// catch clause or, for the last one, to the node after the whole try construct.
        /// </summary>
        public class Catch : Keyword
        {
            public InstructionNode ExitJump;

            public Catch(LineNumberRange lineNumber, InstructionNode exitJump, ExpressionTreeNode expr)
                : base(lineNumber, KeywordTypes.KW_CATCH)
            {
                this.ExitJump = exitJump;
                this.unoptimizedExpr = expr;
            }

            public override InstructionNode Clone()
            {
                // Shares ExitJump, and the original's effective expression object becomes the
                // clone's unoptimized form rather than being copied.
                return new Catch(LineNumber, ExitJump, Expr);
            }

            /// <summary>
            /// Reports only the end of the chain: it skips over any following catch clauses and
            /// yields the first node that isn't one.
            /// </summary>
            public IEnumerable<InstructionNode> EnumJumpTargets()
            {
                InstructionNode end = ExitJump;
                while (end.IsKeyword(KeywordTypes.KW_CATCH))
                    end = ((Catch)end).ExitJump;
                yield return end;
            }

            public override InstructionNode[] JumpTargets
            {
                get { return EnumJumpTargets().ToArray(); }
            }

            /// <summary>
            /// Only ExitJump is held here; it is moved when it is exactly inJump and the node is
            /// live.
            /// </summary>
            public override bool RedirectJumps(InstructionNode inJump, InstructionNode outJump)
            {
                bool jumped = base.RedirectJumps(inJump, outJump);

                if (!Nop && ExitJump == inJump)
                {
                    ExitJump = outJump;
                    jumped = true;
                }

                return jumped;
            }

            /// <summary>
            /// Writes three instructions: a local jump to ExitJump, then the KW_CATCH keyword, then
            /// the argument expression with both stored forms as type info. Try.WriteTo adds one to
            /// this node's index, past the leading jump.
            /// </summary>
            public override void WriteTo(InstructionWriterDelegate writer, InstructionIndexingDelegate indexingFunction)
            {
                if (!this.Nop)
                {
                    PostFixExpressionTypeInfo unoptimizedExpr = this.unoptimizedExpr == null ? null : (PostFixExpressionTypeInfo)this.unoptimizedExpr;
                    PostFixExpressionTypeInfo optimizedExpr = this.optimizedExpr == null ? null : (PostFixExpressionTypeInfo)this.optimizedExpr;

                    writer(new Instruction(InstructionTypes.II_JUMP_LOCAL, this.LineNumber, indexingFunction(this.ExitJump)), null, null);
                    writer(new Instruction(InstructionTypes.II_KEYWORD, KeywordTypes.KW_CATCH, this.LineNumber, null) { flags = this.Flags }, null, null);
                    writer(new Instruction(InstructionTypes.II_EXPRESSION, this.LineNumber, (PostFixExpression)this.Expr), unoptimizedExpr, optimizedExpr);
                }
            }

            /// <summary>
            /// Parses the declaration from the unoptimized expression's root symbol, resolves the
            /// type named "qexception" through typeResolver and gives it to an argument declared
            /// without a type. exceptionBaseType is always set, whether or not it was used.
            /// </summary>
            public ArgumentDecl GetArgument(TypeResolverDelegate typeResolver, TypeCache typeCache, out QTypeInfo exceptionBaseType)
            {
                var arg = ExpressionCompiler.ParseArgumentDeclaration(unoptimizedExpr.symbol, typeResolver, typeCache);
                // The resolver's extra out result is not needed.
                bool _;
                exceptionBaseType = typeResolver("qexception", TypeResolverFlags.None, out _);

                if (arg.type.Equals(QTypeInfo.Unspecified))
                    arg.type = exceptionBaseType;
                return arg;
            }
        }


        /// <summary>
        /// A throw keyword (KW_THROW); any argument is handled entirely by Keyword.
        /// </summary>
        public class Throw : Keyword
        {
            public Throw(LineNumberRange lineNumber)
                : base(lineNumber, KeywordTypes.KW_THROW)
            { }
        }


        /// <summary>
        /// Carries comment text through the instruction stream as an II_METADATA instruction with
        /// keyword KW_NOP.
        /// </summary>
        public class CommentMetadata : InstructionNode
        {
            public string text;

            public CommentMetadata(LineNumberRange lineNumber, string text)
                : base(lineNumber)
            {
                this.text = text;
            }

            public override InstructionTypes Type
            {
                get { return InstructionTypes.II_METADATA; }
            }

            public override void WriteTo(InstructionWriterDelegate writer, InstructionIndexingDelegate indexingFunction)
            {
                // The payload is a new CommentMetadata with the same line and text rather than
                // this node, and only live nodes write it.
                if (!Nop)
                    writer(new Instruction(this.Type, KeywordTypes.KW_NOP, this.LineNumber, new CommentMetadata(this.LineNumber, text)) { flags = this.Flags }, null, null);
            }

            public override string ToString()
            {
                if (Nop)
                    return base.ToString();
                else
                {
                    StringBuilder sb = new StringBuilder(base.ToString());
                    sb.Append(text);
                    return sb.ToString();
                }
            }

            public override InstructionNode Clone()
            {
                // The clone is a CommentMetadata even for a Nop node, with the same line, text and
                // flags.
                return new CommentMetadata(this.LineNumber, text) { Flags = this.Flags };
            }

            public override bool Equals(InstructionNode b)
            {
                // Compares the text with string equality after the base check.
                return base.Equals(b) && b is CommentMetadata && ((CommentMetadata)b).text.Equals(text);
            }
        }


        /// <summary>
        /// A placeholder recording only an instruction index, with an empty line range. WriteTo
        /// throws NotSupportedException, so every stub has to be removed or replaced before the
        /// list is written.
        /// </summary>
        internal sealed class Stub : InstructionNode
        {
            public int instructionIndex;

            public Stub(int instructionIndex)
                : base(LineNumberRange.Empty)
            {
                this.instructionIndex = instructionIndex;
            }

            public override InstructionNode Clone()
            {
                return new Stub(instructionIndex);
            }

            public override InstructionTypes Type { get { return InstructionTypes.II_STUB; } }

            public override void WriteTo(InstructionWriterDelegate writer, InstructionIndexingDelegate indexingFunction)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// KW_NOP keyword, used by the Clone methods above as the copy of a Nop node.
        /// </summary>
        public static InstructionNode CreateNop(LineNumberRange lineNumber)
        {
            return new Keyword(lineNumber, KeywordTypes.KW_NOP);
        }

        /// <summary>
        /// A KW_END keyword.
        /// </summary>
        public static InstructionNode CreateTerminator(LineNumberRange lineNumber)
        {
            return new Keyword(lineNumber, KeywordTypes.KW_END);
        }

        /// <summary>
        /// Wraps the index in a Stub.
        /// </summary>
        public static InstructionNode CreateStub(int index)
        {
            return new Stub(index);
        }

        /// <summary>
        /// Builds a KW_SYNCTHREADS keyword whose argument is a reference to "grid", stored as the
        /// optimized form through Expr, so IsGridBarrier recognizes it. The default line range is
        /// the default value of LineNumberRange.
        /// </summary>
        public static InstructionNode CreateGridBarrier(LineNumberRange lineNumber = new LineNumberRange())
        {
            Keyword kw = new Keyword(lineNumber, KeywordTypes.KW_SYNCTHREADS);
            kw.Expr = ExpressionTreeNodeUtils.MakeVariableRef("grid");
            return kw;
        }
    }
}
