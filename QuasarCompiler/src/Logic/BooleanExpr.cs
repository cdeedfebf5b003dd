/*
 * Models a boolean formula over expression-tree literals as a binary tree of AND, OR and NOT nodes
 * with LEAF nodes at the bottom, and rewrites it into normal forms. Formulas are built with the
 * Create factories. ToCNF or ToDNF push negations inward through DriveInNegation and then
 * distribute one connective over the other. The pruning passes (RemoveDeadClauseInCNF,
 * DetectFalseClauseInDNF, ExtractSubExprFromDNF) pass a literal-count dictionary down the
 * recursion and clear it at each clause boundary. They report constant clauses through the shared
 * True and False instances, which are recognised only by reference. GetConjunctions and
 * GetDisjunctions read clauses back out, and the implicit conversion rebuilds an
 * ExpressionTreeNode from a tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.Logic
{
    /// <summary>
    /// Represents an expression tree with and, or and not operations 
    /// used to represent and logically manipulate boolean formulas. 
    /// Mostly for Conjunctive/Disjunctive Normal Form, but general.
    /// </summary>
    public class BooleanExpr
    {
        /// <summary>
        /// Node kinds: a LEAF carries its literal in Lit and has no children, NOT uses only Left,
        /// and AND and OR use both Left and Right.
        /// </summary>
        public enum BOP
        {
            LEAF = 0,
            AND = 1,
            OR = 2,
            NOT = 3,
        }

        /// <summary>
        /// Defaults to LEAF, so the private parameterless constructor used by Copy starts out as a
        /// leaf until its fields are filled in.
        /// </summary>
        private BooleanExpr.BOP op = BOP.LEAF;

        public BooleanExpr.BOP Op
        {
            get { return op; }
            set { this.op = value; }
        }

        private BooleanExpr left;

        public BooleanExpr Left
        {
            get { return left; }
            set { left = value; }
        }

        private BooleanExpr right;

        public BooleanExpr Right
        {
            get { return right; }
            set { right = value; }
        }

        /// <summary>
        /// Only leaves set this; a negated literal keeps its literal in Left.lit, which is where
        /// IsAtomic, RemoveDeadClauseInCNF and DetectFalseClauseInDNF look for it.
        /// </summary>
        private ExpressionTreeNode lit = null;

        public ExpressionTreeNode Lit
        {
            get { return lit; }
            set { lit = value; }
        }

        /// <summary>
        /// Does not check that the children match the operator, for example that NOT gets a null
        /// Right; the rewriting methods dereference children according to the operator.
        /// </summary>
        public BooleanExpr(BOP op, BooleanExpr left, BooleanExpr right)
        {
            this.op = op;
            this.left = left;
            this.right = right;
            this.lit = null;
        }

        public BooleanExpr(ExpressionTreeNode literal)
        {
            this.op = BOP.LEAF;
            this.left = this.right = null;
            this.lit = literal;
        }

        private BooleanExpr() { }

        /// <summary>
        /// Deep-copies the node structure but shares the literal objects with the source, unlike
        /// Copy, which also deep-copies each literal. Copying True or False this way yields a new
        /// leaf that no reference check recognises as a constant.
        /// </summary>
        public BooleanExpr(BooleanExpr other)
        {
            this.op = other.op;
            this.left = (other.left != null) ? new BooleanExpr(other.left) : null;
            this.right = (other.right != null) ? new BooleanExpr(other.right) : null;
            this.lit = other.lit;
        }

        /// <summary>
        /// True and False are identical leaves with a null literal. The class defines no equality
        /// operator, so every `== True` and `== False` test below compares references, and only
        /// these exact instances count as constants.
        /// </summary>
        public static readonly BooleanExpr True = new BooleanExpr(BOP.LEAF, null, null);
        public static readonly BooleanExpr False = new BooleanExpr(BOP.LEAF, null, null);

        public static BooleanExpr CreateAnd(BooleanExpr left, BooleanExpr right)
        {
            return new BooleanExpr(BOP.AND, left, right);
        }

        /// <summary>
        /// Folds the two constants, so CreateNot(True) returns False. Any other child, including a
        /// NOT node, is wrapped without simplification, so !!x stays two levels deep.
        /// </summary>
        public static BooleanExpr CreateNot(BooleanExpr child)
        {
            if (child == False) return True;
            if (child == True) return False;
            return new BooleanExpr(BOP.NOT, child, null);
        }

        public static BooleanExpr CreateOr(BooleanExpr left, BooleanExpr right)
        {
            return new BooleanExpr(BOP.OR, left, right);
        }

        /// <summary>
        /// Builds a balanced OR tree from the list. An empty list yields True, the same result that
        /// CreateAnd gives for an empty list.
        /// </summary>
        public static BooleanExpr CreateOr(IList<BooleanExpr> assertions)
        {
            return CreateFromList(assertions, 0, assertions.Count - 1, BOP.OR);
        }

        public static BooleanExpr CreateBoolVar(ExpressionTreeNode str)
        {
            return new BooleanExpr(str);
        }

        /// <summary>
        /// Create a boolean expression as a conjunction of a list of expressions
        /// </summary>
        /// <param name="assertions">List of expressions the boolean expression will be a conjunction of</param>
        /// <returns>A boolean expression as a conjunction of a list of expressions given</returns>
        public static BooleanExpr CreateAnd(IList<BooleanExpr> assertions)
        {
            return CreateFromList(assertions, 0, assertions.Count - 1, BOP.AND);
        }

        /// <summary>
        /// Works on the inclusive range start..end and returns single elements as they are, without
        /// copying. For 5 items, mid is 2, so [0..2] and [3..4] are split again, and [0..2] becomes
        /// [0..1] and [2]. The resulting depth is about log2 of the count.
        /// </summary>
        private static BooleanExpr CreateFromList(IList<BooleanExpr> assertions, int start, int end, BOP bop)
        {
            //Splits the list in half and creates a binary tree of size log(n)

            int mid = (start + end) / 2;
            // Reached only when the range is empty, which is the top-level call on an empty list
            // where end is -1.
            if (start > end)
            {
                return BooleanExpr.True;
            }
            else if (start == end)
            {
                return assertions[start];
            }
            else
            {
                BooleanExpr left = CreateFromList(assertions, start, mid, bop);
                BooleanExpr right = CreateFromList(assertions, mid + 1, end, bop);
                return new BooleanExpr(bop, left, right);
            }
        }

        // ops
        private bool IsLeaf() { return this.op == BOP.LEAF; }
        /// <summary>
        /// Treats a literal or a negated literal as atomic. It dereferences Left for NOT nodes, so
        /// a NOT node must always have a child.
        /// </summary>
        private bool IsAtomic() { return this.IsLeaf() || (this.op == BOP.NOT && this.left.IsLeaf()); }

        /// <summary>
        /// Returns a new tree equal to the negation of this node, using De Morgan's laws. For
        /// example, (a &amp;&amp; b) becomes (!a || !b), and a leaf x becomes !x.
        /// </summary>
        private BooleanExpr DriveInNegation()
        {
            if (this.op == BOP.NOT)
            {
                if (this.left.op == BOP.NOT)
                {
                    // The negation of !!y is !y, which is obtained by negating y itself.
                    return this.left.left.DriveInNegation();
                }
                else
                {
                    // The negation of !x is x, so only a copy of the child is needed.
                    return new BooleanExpr(this.left);
                }
            }

            // not a not
            if (this.op == BOP.AND)
            {
                // The negation of (a && b) is (!a || !b), and each side is negated recursively.
                return new BooleanExpr(BOP.OR,
                                            this.left.DriveInNegation(),
                                            this.right.DriveInNegation());
            }

            if (this.op == BOP.OR)
            {
                return new BooleanExpr(BOP.AND,
                                            this.left.DriveInNegation(),
                                            this.right.DriveInNegation());
            }

            // A leaf becomes NOT of this very node. The node is shared, not copied.
            return new BooleanExpr(BOP.NOT, this, null);
        }

        /// <summary>
        /// Renders the tree using &amp;&amp; and || with as few parentheses as possible. For
        /// example, AND(a, OR(b, c)) prints "a &amp;&amp; (b || c)".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // The constants are tested before the generic leaf case because they are leaves too
            // and their null literal would print as empty text.
            if (this == True)
                sb.Append("true");
            else if (this == False)
                sb.Append("false");
            else if (this.op == BOP.LEAF)
                sb.Append(this.lit);
            else if (this.op == BOP.NOT)
            {
                // A leaf or nested NOT operand prints as !x or !!x. A compound operand is wrapped
                // in parentheses so that the negation covers all of it.
                if (this.left.op == BOP.LEAF || this.left.op == BOP.NOT)
                {
                    sb.Append("!");
                    sb.Append(left.ToString());
                }
                else
                {
                    sb.Append("!(");
                    sb.Append(left.ToString());
                    sb.Append(")");
                }
            }
            else
            {
                if (this.left != null)
                {
                    // A child that is a leaf, a negation, or the same connective as this node
                    // needs no parentheses, because && and || are each associative.
                    if (this.left.IsLeaf() || this.left.Op == this.op || this.left.Op == BOP.NOT)
                        sb.Append(this.left.ToString());
                    else
                        sb.Append("(" + this.left.ToString() + ")");
                }

                switch (this.op)
                {
                    case BOP.AND: sb.Append(" && "); break;
                    case BOP.OR: sb.Append(" || "); break;
                    default: sb.Append(" ? "); break;
                }

                if (this.right != null)
                {
                    if (this.right.IsLeaf() || this.right.Op == this.op || this.right.Op == BOP.NOT)
                        sb.Append(this.right.ToString());
                    else
                        sb.Append("(" + this.right.ToString() + ")");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns a represent of the expression that is converted into
        /// a conjunctive normal form. A ConjNF form implies the original expression
        /// (and the clauses inside are disjunctions) which is a Forall (conjunction) for _each_ disjuction
        /// clause inside. Therefore, proving the full expression and its consistency means 
        /// proving that _every_ clause is satisfiable.
        /// </summary>
        /// <returns>Free clause split up expression</returns>
        public BooleanExpr ToCNF()
        {
            // Leaves are returned as fresh copies, so the CNF result does not share top-level
            // nodes with the input.
            if (this.IsLeaf())
            {
                return new BooleanExpr(this);
            }

            if (this.op == BOP.NOT)
            {
                // A negated literal is already a CNF clause. Any other negation is first pushed
                // inward by DriveInNegation and the result is then converted.
                if (this.left.IsLeaf()) //base case: var or !var
                    return new BooleanExpr(this);

                var driver = this.left.DriveInNegation();

                return driver.ToCNF();
            }

            // Both children are converted first, so the distribution cases below only ever see AND
            // nodes, OR clauses or atomic literals.
            BooleanExpr l = null, r = null;
            if (this.left != null)
                l = this.left.ToCNF();
            if (this.right != null)
                r = this.right.ToCNF();

            if (this.op == BOP.AND)
            {
                // A conjunction of two CNF formulas is itself CNF.
                return new BooleanExpr(this.op, l, r);
            }
            else if (this.op == BOP.OR) // this is the critical part
            {
                // When neither side contains an AND, the OR of them is a single clause.
                if ((l == null || l.IsAtomic() || l.Op == BOP.OR) &&
                    (r == null || r.IsAtomic() || r.Op == BOP.OR))
                {
                    return new BooleanExpr(BOP.OR, l, r);
                }

                // Distributes over a left conjunction: (p && q) || r becomes (p || r) && (q || r).
                // Each new OR is converted again because p or q may themselves be conjunctions.
                if (l != null && l.Op == BOP.AND &&
                    (r == null || r.IsAtomic() || r.Op == BOP.OR))
                {
                    var or1 = new BooleanExpr(BOP.OR, l.Left, r);
                    var or2 = new BooleanExpr(BOP.OR, l.Right, r);
                    return new BooleanExpr(BOP.AND, or1.ToCNF(), or2.ToCNF());
                }

                if (r != null && r.Op == BOP.AND &&
                    (l == null || l.IsAtomic() || l.Op == BOP.OR))
                {
                    // This mirrors the left case: l || (p && q) becomes (l || q) && (l || p).
                    var or1 = new BooleanExpr(BOP.OR, l, r.Right);
                    var or2 = new BooleanExpr(BOP.OR, l, r.Left);
                    return new BooleanExpr(BOP.AND, or1.ToCNF(), or2.ToCNF());
                }

                if (l != null && l.Op == BOP.AND && r != null && r.Op == BOP.AND)
                {
                    // When both sides are conjunctions, four clauses result. For example, (a && b)
                    // || (c && d) becomes ((a || c) && (b || c)) && ((a || d) && (b || d)).
                    var or1 = new BooleanExpr(BOP.AND,
                                                   new BooleanExpr(BOP.OR, l.Left, r.Left),
                                                   new BooleanExpr(BOP.OR, l.Right, r.Left));
                    var or2 = new BooleanExpr(BOP.AND,
                                                   new BooleanExpr(BOP.OR, l.Left, r.Right),
                                                   new BooleanExpr(BOP.OR, l.Right, r.Right));
                    return new BooleanExpr(BOP.AND, or1.ToCNF(), or2.ToCNF());
                }
            }
            // Null is returned when none of the shapes above matches, and a null from a child
            // conversion then travels up into the parent node.
            return null;
        }

        public BooleanExpr ToDNF()
        {
            // Unlike ToCNF, leaves and negated literals are returned as the same instances, so a
            // DNF result shares nodes with its input.
            if (this.IsLeaf())
            {
                return this;
            }

            if (this.op == BOP.NOT)
            {
                if (this.left.IsLeaf()) //base case: var or !var
                    return this;

                var driver = this.left.DriveInNegation();
                return driver.ToDNF();
            }

            BooleanExpr l = null, r = null;
            if (this.left != null)
                l = this.left.ToDNF();
            if (this.right != null)
                r = this.right.ToDNF();

            if (this.op == BOP.OR)
            {
                // A disjunction of two DNF formulas is itself DNF.
                return new BooleanExpr(this.op, l, r);
            }
            else if (this.op == BOP.AND)
            {
                if ((l == null || l.IsAtomic() || l.Op == BOP.AND) &&
                    (r == null || r.IsAtomic() || r.Op == BOP.AND))
                {
                    return new BooleanExpr(BOP.AND, l, r);
                }

                if (l != null && l.Op == BOP.OR &&
                    (r == null || r.IsAtomic() || r.Op == BOP.AND))
                {
                    var and1 = new BooleanExpr(BOP.AND, l.Left, r);
                    var and2 = new BooleanExpr(BOP.AND, l.Right, r);
                    // Distributes AND over a left disjunction: (a || b) && c becomes (a && c) ||
                    // (b && c), and each term is converted again.
                    return new BooleanExpr(BOP.OR, and1.ToDNF(), and2.ToDNF());
                }

                if (r != null && r.Op == BOP.OR &&
                    (l == null || l.IsAtomic() || l.Op == BOP.AND))
                {
                    var and1 = new BooleanExpr(BOP.AND, l, r.Right);
                    var and2 = new BooleanExpr(BOP.AND, l, r.Left);
                    return new BooleanExpr(BOP.OR, and1.ToDNF(), and2.ToDNF());
                }

                if (l != null && l.Op == BOP.OR && r != null && r.Op == BOP.OR)
                {
                    // When both sides are disjunctions, four terms result, grouped into two ORs,
                    // and each group is converted again.
                    var and1 = new BooleanExpr(BOP.OR,
                                                   new BooleanExpr(BOP.AND, l.Left, r.Left),
                                                   new BooleanExpr(BOP.AND, l.Right, r.Left));
                    var and2 = new BooleanExpr(BOP.OR,
                                                   new BooleanExpr(BOP.AND, l.Left, r.Right),
                                                   new BooleanExpr(BOP.AND, l.Right, r.Right));
                    return new BooleanExpr(BOP.OR, and1.ToDNF(), and2.ToDNF());
                }
            }

            return null;
        }

        /// <summary>
        /// This will search for obviously contradicting clauses, e.g.,
        /// arises from using a CNF expression when the expression is DNF and vice versa
        /// </summary>
        public BooleanExpr RemoveDeadClauseInCNF(Dictionary<ExpressionTreeNode, sbyte> mapLit = null)
        {
            // Works on a CNF tree. Inside one clause each literal adds +1 and each negated literal
            // adds -1 to its count. When the count comes back to 0, both polarities are present,
            // that literal returns null, and the enclosing OR then drops the whole clause as
            // always true. For example, (x || !x) && y reduces to y.
            if(mapLit == null)
                mapLit = new Dictionary<ExpressionTreeNode, sbyte>();

            if (this.op == BOP.AND)
            {
                // Each conjunct is a clause of its own, so the counts start from a fresh map and
                // are cleared again before the right side. Literals from one clause must never
                // meet those of another.
                mapLit.Clear();
                // Both conjuncts use this fresh dictionary, so the map passed in by the caller is
                // left in its cleared state.
                mapLit = new Dictionary<ExpressionTreeNode, sbyte>();
                BooleanExpr ln = this.left.RemoveDeadClauseInCNF(mapLit);
                mapLit.Clear();
                BooleanExpr rn = this.right.RemoveDeadClauseInCNF(mapLit);
                // A null conjunct is dropped. If both conjuncts are null, the result is null,
                // meaning that nothing remains.
                if (ln == null)
                    return rn;
                else if (rn == null)
                    return ln;
                else
                    return new BooleanExpr(this.op, ln, rn);
            }
            else if (this.op == BOP.OR)
            {
                var ln = this.left.RemoveDeadClauseInCNF(mapLit);
                var rn = this.right.RemoveDeadClauseInCNF(mapLit);
                // One null literal marks the clause as containing both x and !x, so the whole OR
                // subtree is removed.
                if (ln == null || rn == null)
                    return null;
                else
                    return new BooleanExpr(this.op, ln, rn);
            }
            else if (this.op == BOP.LEAF)
            {
                // This dictionary uses the key type's default equality, whereas
                // DetectFalseClauseInDNF passes an explicit comparer.
                if(!mapLit.ContainsKey(this.lit))
                    mapLit[this.lit] = 0;

                // Repeated occurrences such as x || x count 1 and then 2, and both are kept. Only
                // a return to zero removes the literal.
                if (++mapLit[this.lit] == 0)
                    return null;
                else
                    return this;
            }
            else if (this.op == BOP.NOT)
            {
                // Assumes that the NOT wraps a leaf, as it does in CNF, and counts the negated
                // literal downward under the inner literal as key.
                if (!mapLit.ContainsKey(this.left.lit))
                    mapLit[this.left.lit] = 0;

                if (--mapLit[this.left.lit] == 0)
                    return null;
                else
                    return this;
            }

            // Never reaches here
            return null;
        }

        /// <summary>
        /// This will search for obviously contradicting clauses, e.g.,
        /// arises from using a CNF expression when the expression is DNF and vice versa
        /// </summary>
        public BooleanExpr DetectFalseClauseInDNF(BasicBlock bb, IValidityChecker validityChecker, 
                                                  Dictionary<ExpressionTreeNode, sbyte> mapLit = null)
        {
            // Works on a DNF tree and returns False for conjunctions it can show to be
            // contradictory. The default map uses the comparer supplied here, so literals that
            // this comparer considers equal share one count.
            if (mapLit == null)
                mapLit = new Dictionary<ExpressionTreeNode, sbyte>(new TypelessExpressionTreeNodeEqualityComparer());

            if (this.op == BOP.OR)
            {
                // Each disjunct is a separate conjunction, so its literal counts start empty and
                // do not see those of the other disjunct.
                mapLit.Clear();
                BooleanExpr ln = this.left.DetectFalseClauseInDNF(bb, validityChecker, mapLit);
                mapLit.Clear();
                BooleanExpr rn = this.right.DetectFalseClauseInDNF(bb, validityChecker, mapLit);

                // A disjunct that is always true makes the whole disjunction true. Disjuncts that
                // are false are dropped in favour of the other side.
                if (ln == True) return ln;
                else if (rn == True) return rn;
                else if (ln == False) return rn;
                else if (rn == False) return ln;
                else return new BooleanExpr(this.op, ln, rn);
            }
            else if (this.op == BOP.AND)
            {
                // Both conjuncts share mapLit. After these calls the map holds a signed count for
                // every literal seen in the current conjunction, positive when asserted and
                // negative when negated.
                BooleanExpr ln = this.left.DetectFalseClauseInDNF(bb, validityChecker, mapLit);
                BooleanExpr rn = this.right.DetectFalseClauseInDNF(bb, validityChecker, mapLit);

                // This loop here is doing all pairs reasoning with literals in a DnF clause
                // eg. A < 1 && A > 1, A > 5 && A > 7, A < 10 && A < 20, etc are identified
                // and gets assigned as False. SMT Solvers could do this as well, but this is
                // done for performance reasons (we avoid invoking too many SMT queries)
                var keys = mapLit.Keys.ToArray();
                // Every ordered pair of keys is tried, including a key paired with itself. Any
                // contradiction found returns False at once and discards ln and rn.
                foreach (var key1 in keys)
                {
                    foreach (var key2 in keys)
                    {
                        // key1 is asserted and key2 is negated, so the pair means V op1 a together
                        // with !(V op2 b).
                        if (mapLit[key1] > 0 && mapLit[key2] < 0)
                        {
                            // This means that this is true  given clauses                    RHS  >=  LHS
                            var l1 = key1; // left hand literal      e.g. LHS = ((< V1, 4), (V0, 0))
                            var l2 = key2; // right hand literal                                 RHS = ((< 10, 4), (V0, 0))

                            // We except both of them to be comparison operators and leaf literal
                            // as well as looking at literals like this V0 or 0 > V0 (this should be already canonicalized)
                            var c1 = l1.symbol;
                            var c2 = l2.symbol;
                            // Only comparison operators are examined. Literals that are not
                            // comparisons, such as calls or plain variables, are skipped.
                            if (!l1.symbol.IsComparisonOperator() || 
                                !l2.symbol.IsComparisonOperator())
                                continue;

                            // For now we simplify further by making sure they compare same variable and direct constants
                            // eg. A >== 1, A >= 2, etc. NOta  that this this is done for any Variable however. Provided
                            // That the variable types are the same. Is this sound?
                            if (l1.children[0].symbol.type != SymbolTypes.Variable ||
                                l2.children[0].symbol.type != SymbolTypes.Variable ||
                                l1.children[1].symbol.type != SymbolTypes.Scalar ||
                                l2.children[1].symbol.type != SymbolTypes.Scalar ||
                                (string)l1.children[0].symbol.value != (string)l2.children[0].symbol.value)
                                continue;

                            // The two literals that we want to compare
                            var a = Convert.ToDouble(l1.children[1].symbol.value);
                            var b = Convert.ToDouble(l2.children[1].symbol.value);

                            // We have two well defined cases: LHS = A > 2, RHS = 1 > A!!!!!
                            // We Should make sure NOT TO MIX THIS UP!!!!
                            if (c1.IsOperator(OperatorTypes.OP_EQUAL))
                            {
                                // V == a together with !(V > b), that is V <= b, is contradictory
                                // when b < a. For example, x == 5 and !(x > 3) gives 3 < 5, so the
                                // result is False. V == a with !(V == a) is contradictory as well.
                                if ((
                                        (c2.IsOperator(OperatorTypes.OP_GREATER) && b < a) ||
                                        (c2.IsOperator(OperatorTypes.OP_GREATEROREQ) && b < a) ||
                                        (c2.IsOperator(OperatorTypes.OP_EQUAL) && b == a)
                                    ))
                                {
                                    return BooleanExpr.False;
                                }
                            }
                            else if (c2.IsOperator(OperatorTypes.OP_EQUAL))
                            {
                                // Nothing to conclude when the negated literal is an equality
                            }
                            else if ((c1.IsOperator(OperatorTypes.OP_GREATER) && c2.IsOperator(OperatorTypes.OP_GREATER) && a >= b) ||
                                     (c1.IsOperator(OperatorTypes.OP_GREATEROREQ) && c2.IsOperator(OperatorTypes.OP_GREATER) && a > b) ||
                                     (c1.IsOperator(OperatorTypes.OP_GREATER) && c2.IsOperator(OperatorTypes.OP_GREATEROREQ) && a >= b) ||
                                     (c1.IsOperator(OperatorTypes.OP_GREATEROREQ) && c2.IsOperator(OperatorTypes.OP_GREATEROREQ) && a > b))
                            {
                                // Each row pairs V > a or V >= a with !(V > b) or !(V >= b). For
                                // example, x >= 8 with !(x > 5), that is x <= 5, matches the
                                // second row because 8 > 5.
                                return BooleanExpr.False;
                            }
                        }
                        else if (mapLit[key1] > 0 && mapLit[key2] > 0)
                        {
                            // This means that this is true  given clauses                    RHS  >=  LHS
                            var l1 = key1; // left hand literal      e.g. LHS = ((< V1, 4), (V0, 0))
                            // Here both literals are asserted. Only equalities combined with > or
                            // >= are checked, and any other operator pair is passed over.
                            var l2 = key2; // right hand literal                                 RHS = ((< -4, V1), (V0, 0))

                            // We except both of them to be comparison operators and leaf literal
                            // as well as looking at literals like this V0 or 0 > V0 (this should be already canonicalized)
			                var c1 = l1.symbol;
			                var c2 = l2.symbol;
			                if (!l1.symbol.IsComparisonOperator() || 
                                !l2.symbol.IsComparisonOperator())
				                continue; 

                            // For now we simplify further by making sure they compare same variable and direct constants
                            // eg. A >== 1, A >= 2, etc. NOta  that this this is done for any Variable however. Provided
                            // That the variable types are the same. Is this sound?
                            if (l1.children[0].symbol.type != SymbolTypes.Variable ||
                                l2.children[0].symbol.type != SymbolTypes.Variable ||
                                l1.children[1].symbol.type != SymbolTypes.Scalar ||
                                l2.children[1].symbol.type != SymbolTypes.Scalar ||
                                (string)l1.children[0].symbol.value != (string)l2.children[0].symbol.value)
                                continue;

                            // The two literals that we want to compare
                            var a = Convert.ToDouble(l1.children[1].symbol.value);
                            var b = Convert.ToDouble(l2.children[1].symbol.value);

                            // V == a together with V > b is contradictory when b >= a. For
                            // example, x == 3 and x > 3 returns False.
                            if (c1.IsOperator(OperatorTypes.OP_EQUAL))
                            {
                                if ((c2.IsOperator(OperatorTypes.OP_GREATER) && b >= a) ||
                                    (c2.IsOperator(OperatorTypes.OP_GREATEROREQ) && b > a))
                                {
                                    return BooleanExpr.False;
                                }
                            }
                            else if (c2.IsOperator(OperatorTypes.OP_EQUAL))
                            {
                                // This mirrors the case above with the equality in second place: V
                                // > a together with V == b is contradictory when a >= b.
                                if ((c1.IsOperator(OperatorTypes.OP_GREATER) && a >= b) ||
                                    (c1.IsOperator(OperatorTypes.OP_GREATEROREQ) && a > b))
                                {
                                    return BooleanExpr.False;
                                }
                            }
                        }
                    }
                }

                // One false conjunct makes the whole conjunction false, and true conjuncts are
                // dropped in favour of the other side.
                if (ln == BooleanExpr.False || rn == BooleanExpr.False)
                    return BooleanExpr.False;
                else if (ln == True)
                    return rn;
                else if (rn == True)
                    return ln;
                else
                    return new BooleanExpr(this.op, ln, rn);
            }
            else if (this.op == BOP.LEAF)
            {
                // The constants pass through unchanged so that enclosing nodes can fold them.
                if(this == True || this == False)
                    return this;

                // A bare scalar literal is false when it equals 0 and true for any other value.
                if (this.lit.symbol.type == SymbolTypes.Scalar)
                {
                    var val = Convert.ToDouble(this.lit.symbol.value);
                    if (val == 0)
                        return False;
                    else // could be one or non zero so true
                        return True;
                }

                // A comparison between two constants is evaluated directly. For example, 3 > 2
                // gives True and 2 >= 3 gives False.
                if (this.lit.symbol.IsComparisonOperator() &&
                    this.lit.children[0].symbol.type == SymbolTypes.Scalar &&
                    this.lit.children[1].symbol.type == SymbolTypes.Scalar)
                {
                    var c1 = Convert.ToDouble(this.lit.children[0].symbol.value);
                    var c2 = Convert.ToDouble(this.lit.children[1].symbol.value);
                    if ((this.lit.symbol.IsOperator(OperatorTypes.OP_EQUAL) && c1 == c2) ||
                         (this.lit.symbol.IsOperator(OperatorTypes.OP_GREATER) && c1 > c2) ||
                         (this.lit.symbol.IsOperator(OperatorTypes.OP_GREATEROREQ) && c1 >= c2))
                    {
                        return True;
                    }
                    else
                    {
                        return False;
                    }
                }

                // An equality between two VariableDecl nodes is decided by comparing their names
                // as strings.
                if (this.lit.symbol.IsOperator(OperatorTypes.OP_EQUAL) &&
                    this.lit.children[0].symbol.type == SymbolTypes.VariableDecl &&
                    this.lit.children[1].symbol.type == SymbolTypes.VariableDecl)
                {
                    if ((string)(this.lit.children[0].symbol.value) ==
                         (string)(this.lit.children[1].symbol.value))
                    {
                        return True;
                    }
                    else
                    {
                        return False;
                    }
                }

                // The validity checker is called only after the cheaper constant folds above.
                // Unsatisfiable becomes False and Valid becomes True, and any other answer keeps
                // the literal.
                var validity = validityChecker.CheckValidity(bb, this.lit);
                if (validity == Validity.Unsatisfiable)
                    return False;
                if(validity == Validity.Valid)
                    return True;
                if (!mapLit.ContainsKey(this.lit))
                    mapLit[this.lit] = 0;


                // This is kind of wrong thing to do here, what we though about
                // was to just remove dead clauses (i.e. no residual code), we do not aim for 
                // insufficient predicate propagation here (which is not needed)
                var c = ++mapLit[this.lit];
                // A count of 0 means the negation of this literal was seen earlier in the same
                // conjunction, so the conjunction is False. A count of 2 marks a repeated literal:
                // the count is reset to 1 and True is returned, so the enclosing AND drops the
                // duplicate. For example, x && x reduces to x.
                if (c == 0)
                {
                    return False;
                }
                else if (c == 2)
                {
                    mapLit[this.lit] = 1;
                    return True;
                }

                // Otherwise a copy of the literal is kept.
                return new BooleanExpr(this);
            }
            else if (this.op == BOP.NOT)
            {
                // Assumes that the negation wraps a leaf, as it does in DNF. Every test below uses
                // the inner literal and returns the inverted result of the leaf branch.
                ExpressionTreeNode node = this.left.lit;

                if (this == True)
                    return False;
                if (this == False)
                    return True;

                // A negated scalar is true when the scalar is 0 and false otherwise.
                if (node.symbol.type == SymbolTypes.Scalar)
                {
                    var val = Convert.ToDouble(node.symbol.value);
                    if (val == 0)
                        return True;
                    else // could be one or non zero so true
                        return False;
                }

                if (node.symbol.IsComparisonOperator() &&
                    node.children[0].symbol.type == SymbolTypes.Scalar &&
                    node.children[1].symbol.type == SymbolTypes.Scalar)
                {
                    var c1 = Convert.ToDouble(node.children[0].symbol.value);
                    var c2 = Convert.ToDouble(node.children[1].symbol.value);
                    if ((node.symbol.IsOperator(OperatorTypes.OP_EQUAL) && c1 == c2) ||
                         (node.symbol.IsOperator(OperatorTypes.OP_GREATER) && c1 > c2) ||
                         (node.symbol.IsOperator(OperatorTypes.OP_GREATEROREQ) && c1 >= c2))
                    {
                        return False;
                    }
                    else
                    {
                        return True;
                    }
                }

                if (node.symbol.IsOperator(OperatorTypes.OP_EQUAL) &&
                    node.children[0].symbol.type == SymbolTypes.VariableDecl &&
                    node.children[1].symbol.type == SymbolTypes.VariableDecl)
                {
                    if ((string)(node.children[0].symbol.value) ==
                        (string)(node.children[1].symbol.value))
                    {
                        return False;
                    }
                    else
                    {
                        return True;
                    }
                }

                // A valid inner literal makes its negation False, and an unsatisfiable inner
                // literal makes it True.
                var validity = validityChecker.CheckValidity(bb, node);
                if (validity == Validity.Valid)
                    return False;
                if(validity == Validity.Unsatisfiable)
                    return True;
                if (!mapLit.ContainsKey(node))
                    mapLit[node] = 0;

                // This is kind of wrong thing to do here, what we though about
                // was to just remove dead clauses (i.e. no residual code), we do not aim for 
                // insufficient predicate propagation here (which is not needed)
                var c = --mapLit[node];
                // A count of 0 means the positive literal was seen earlier, so the result is
                // False. A count of -2 is a repeated negation: the count is reset to -1 and the
                // duplicate is dropped by returning True.
                if (c == 0)
                {
                    return False;
                }
                else if (c == -2)
                {
                    mapLit[node] = -1;
                    return True;
                }
                return new BooleanExpr(this);
            }

            // Dead code
            return this;
        }
        
        /// <summary>
        /// Returns the simplification of the current expression by eliminating
        /// disjunctions that contain variables known to be true
        /// </summary>
        /// <param name="subset">Variables known to be true</param>
        public BooleanExpr ExtractSubExprFromDNF(HashSet<ExpressionTreeNode> subset)
        {
            // Keeps only the literals that mention a variable in subset. Every other leaf becomes
            // True and so vanishes from its conjunction, and the constants are folded as in
            // DetectFalseClauseInDNF. For example, with subset {x}, (x > 1 && y > 2) || z reduces
            // to True, because the z disjunct becomes True.
            if (this.op == BOP.OR)
            {
                BooleanExpr ln = this.left.ExtractSubExprFromDNF(subset);
                BooleanExpr rn = this.right.ExtractSubExprFromDNF(subset);
                if (ln == True) return ln;
                else if (rn == True) return rn;
                else if (ln == False) return rn;
                else if (rn == False) return ln;
                else return new BooleanExpr(this.op, ln, rn);
            }
            else if (this.op == BOP.AND)
            {
                // The same constant folding is applied to a conjunction: a False side makes it
                // False and a True side is dropped.
                BooleanExpr ln = this.left.ExtractSubExprFromDNF(subset);
                BooleanExpr rn = this.right.ExtractSubExprFromDNF(subset);

                if (ln == BooleanExpr.False || rn == BooleanExpr.False)
                    return BooleanExpr.False;
                else if (ln == BooleanExpr.True)
                    return rn;
                else if (rn == BooleanExpr.True)
                    return ln;
                else
                    return new BooleanExpr(this.op, ln, rn);
            }
            else if (this.op == BOP.LEAF)
            {
                // Variables are compared through the same comparer that DetectFalseClauseInDNF
                // uses. A literal with no variables at all also becomes True.
                if(GetVariables(this.lit).All(v => !subset.Contains(v, new TypelessExpressionTreeNodeEqualityComparer())))
                    return True;
                else 
                    return new BooleanExpr(this);
            }
            else if (this.op == BOP.NOT)
            {
                // A constant inner result gives True, which drops the negation from its
                // conjunction. Otherwise the rebuilt inner expression is negated again.
                var c = this.left.ExtractSubExprFromDNF(subset);
                if (c == False)
                    return True;
                else if (c == True)
                    return True;
                else
                    return new BooleanExpr(BOP.NOT, c, null);
            }

            return this;
        }

        /// <summary>
        /// Walks the literal depth-first using an explicit stack and lazily yields each distinct
        /// qualifying node. A node qualifies if it is a Variable, or a TypeName whose children all
        /// have constant values; a TypeName with no children counts as qualifying.
        /// </summary>
        internal static IEnumerable<ExpressionTreeNode> GetVariables(ExpressionTreeNode root)
        {
            Stack<ExpressionTreeNode> s = new Stack<ExpressionTreeNode>();
            HashSet<ExpressionTreeNode> ht = new HashSet<ExpressionTreeNode>();
            if (root != null)
            {
                s.Push(root);
            }
            while (s.Count > 0)
            {
                ExpressionTreeNode n = s.Pop();

                if (n.children != null)
                {
                    foreach (ExpressionTreeNode child in n.children)
                    {
                        // Children are pushed before the node itself is tested, so the traversal
                        // continues below a matched variable node as well.
                        s.Push(child);
                    }
                }
                
                if (n.symbol.type == SymbolTypes.Variable ||
                    (n.symbol.type == SymbolTypes.TypeName && (n.children ?? new ExpressionTreeNode[0]).All(c => c.TypeInfo.constantValue.HasValue)))
                {
                    // The HashSet uses the node type's default equality, so the same node reached
                    // twice is yielded once.
                    if (!ht.Contains(n))
                    {
                        ht.Add(n);
                        yield return n;
                    }
                }
            }
        }

       
        /// <summary>
        /// Yields the members of a top-level conjunction by descending through AND nodes only. A
        /// root that is an OR or the True constant yields nothing.
        /// </summary>
        public static IEnumerable<ExpressionTreeNode> GetConjunctions(BooleanExpr root)
        {
            if (root.op != BOP.OR && root != True)
            {
                Stack<BooleanExpr> s = new Stack<BooleanExpr>();
                s.Push(root);
                while (s.Count > 0)
                {
                    BooleanExpr n = s.Pop();

                    if (n.op == BooleanExpr.BOP.OR || n.op == BooleanExpr.BOP.NOT)
                    {
                        // OR and NOT subtrees are returned whole. Because the sequence holds
                        // ExpressionTreeNode, this line goes through the implicit conversion
                        // defined at the end of the class.
                        yield return n;
                        continue;
                    }
                    
                    if (n.left != null)
                    {
                        s.Push(n.left);
                    }
                    if (n.right != null)
                    {
                        // The right child is pushed last, so it is popped first and right subtrees
                        // are reached before left ones.
                        s.Push(n.right);
                    }

                    if(n.op == BooleanExpr.BOP.LEAF)
                        yield return n.lit;
                }
            }
        }

        /// <summary>
        /// Yields the members of a top-level disjunction by descending through OR nodes. An AND
        /// root is yielded whole as a single disjunct, and the False constant yields nothing.
        /// </summary>
        public static IEnumerable<BooleanExpr> GetDisjunctions(BooleanExpr root)
        {
            if (root.op == BooleanExpr.BOP.AND)
            {
                yield return root;
            }
            else if (root != BooleanExpr.False)
            {
                Stack<BooleanExpr> s = new Stack<BooleanExpr>();
                s.Push(root);
                while (s.Count > 0)
                {
                    BooleanExpr n = s.Pop();

                    if (n.op == BooleanExpr.BOP.NOT || n.op == BooleanExpr.BOP.AND)
                    {
                        yield return n;
                        continue;
                    }

                    if (n.left != null)
                    {
                        s.Push(n.left);
                    }
                    if (n.right != null)
                    {
                        s.Push(n.right);
                    }

                    if (n.op == BooleanExpr.BOP.LEAF)
                        yield return n;
                }
            }
        }


        /// <summary>
        /// Unlike the copy constructor, Copy keeps the True and False constants as the same
        /// instances and also deep-copies every literal.
        /// </summary>
        public BooleanExpr Copy()
        {
            if(this == True)
                return True;
            if(this == False)
                return False;

            BooleanExpr copy = new BooleanExpr();
            copy.op = this.op;
            copy.left = (this.left == null) ? null : this.left.Copy();
            copy.right = (this.right == null) ? null : this.right.Copy();
            copy.lit = (this.lit == null) ? null : this.lit.DeepCopy();

            return copy;
        }
        

        /// <summary>
        /// True becomes the scalar 1.0 and False the scalar 0.0, and a leaf becomes a deep copy of
        /// its literal. Any other node becomes an operator node whose children are converted
        /// recursively by this same conversion.
        /// </summary>
        public static implicit operator ExpressionTreeNode(BooleanExpr b)
        {
            if (b == True)
                return new ExpressionTreeNode(new Symbol(SymbolTypes.Scalar, 1.0));
            if (b == False)
                return new ExpressionTreeNode(new Symbol(SymbolTypes.Scalar, 0.0));            
            if (b.op == BooleanExpr.BOP.LEAF)
                return b.lit.DeepCopy();

            ExpressionTreeNode result = new ExpressionTreeNode(new Symbol(SymbolTypes.Operator,
                (b.op == BooleanExpr.BOP.AND) ? OperatorTypes.OP_LOG_AND :
                (b.op == BooleanExpr.BOP.OR) ? OperatorTypes.OP_LOG_OR : OperatorTypes.OP_INVERT), TypeSystem.QTypeInfo.Scalar);

            // NOT maps to OP_INVERT with a single child, converted from Left.
            if (b.op == BooleanExpr.BOP.NOT)
            {
                result.children = new ExpressionTreeNode[] { b.left };
                result.children[0].parent = result;
            }
            else
            {
                // AND and OR keep the converted left child as it is, while the right child is
                // passed through MakeLazyExpr. Both children then get their parent set to the new
                // node.
                result.children = new ExpressionTreeNode[] { b.left, 
                    ExpressionTreeNodeUtils.MakeLazyExpr(b.right) };
                result.children[0].parent = result;
                result.children[1].parent = result;
            }

            return result;
        }
    }
}
