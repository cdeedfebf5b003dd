/*
 * Keeps what is known to hold in one basic block as a single boolean formula of comparison
 * literals and answers three-valued questions against it. Incoming conditions are rewritten so
 * that only ==, > and >= appear, some under a NOT, then turned into a BooleanExpr, put into DNF
 * and pruned with the validity checker. Asserting ANDs a new proposition into the stored one,
 * rejects contradictions and reports each literal to the checker as evidence. Queries judge a
 * literal against the stored facts, and simplification swaps decided literals for constants before
 * turning <, <= and != back into their usual form. All of this works through the shared prop,
 * validityChecker and BasicBlock fields, so facts must be asserted before queries can see them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Quasar.Compiler;
using System.Diagnostics;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.Logic
{
	[DebuggerDisplay("{prop.expr}")]
	public class TruthValueSystem
	{
		/// <summary>
		/// The facts start as BooleanExpr.True, meaning nothing is known yet. basicBlock may be
		/// null, and AssertTrue(string) passes a null block to the calls it makes.
		/// </summary>
		public TruthValueSystem(IValidityChecker vc, BasicBlock basicBlock = null, BooleanExpr expr = null)
		{
			this.validityChecker = vc;
			this.prop.expr = expr ?? BooleanExpr.True;
			this.BasicBlock = basicBlock;
		}

		/// <summary>
		/// Only these three operators are connectives; every other node, comparisons included, is
		/// either a literal or lies inside one.
		/// </summary>
		private static bool IsLogical(ExpressionTreeNode n)
		{
			return n.symbol.IsOperator(OperatorTypes.OP_LOG_AND) ||
				n.symbol.IsOperator(OperatorTypes.OP_LOG_OR) ||
				n.symbol.IsOperator(OperatorTypes.OP_INVERT);
		}

		public BooleanExpr Expression
		{
			get
			{
				return this.prop.expr;
			}
		}

		/// <summary>
		/// Rewrites &lt;, &lt;= and != into NOT over &gt;=, &gt; and ==, so later code only has to
		/// handle three comparison shapes. For example a &lt; 3 becomes NOT(a &gt;= 3). Nodes that
		/// are not rewritten get their children replaced in place, so the caller's tree is changed.
		/// </summary>
		private static ExpressionTreeNode NormalizeCondition(ExpressionTreeNode expr)
		{
			bool negate = false;
			if (expr.symbol.IsOperator(OperatorTypes.OP_LESS))
			{
				// The copy keeps the caller's comparison node as it was; the operands under the
				// new operator are not visited further.
				expr = expr.DeepCopy();
				expr.symbol = new Symbol(expr.symbol.type, OperatorTypes.OP_GREATEROREQ);
				negate = true;
			}
			else if (expr.symbol.IsOperator(OperatorTypes.OP_LESSOREQ))
			{
				expr = expr.DeepCopy();
				expr.symbol = new Symbol(expr.symbol.type, OperatorTypes.OP_GREATER);
				negate = true;
			}
			else if (expr.symbol.IsOperator(OperatorTypes.OP_NOTEQUAL))
			{
				expr = expr.DeepCopy();
				expr.symbol = new Symbol(expr.symbol.type, OperatorTypes.OP_EQUAL);
				negate = true;
			}
			else if (expr.symbol.IsOperator(OperatorTypes.OP_LAMBDADEFEND))
			{
				// Only the body (second child) is kept, and its variable lists and its direct
				// children's variable lists are emptied.
				expr = NormalizeCondition(expr.children[1]);
				if (expr.variables != null)
				{
					expr.variables.Clear();
				}
				if (expr.children != null)
				{
					for (int i = 0; i < expr.children.Length; i++)
					{
						if (expr.children[i].variables != null)
						{
							expr.children[i].variables.Clear();
						}
					}
				}
			}
			else if (!expr.IsLeaf)
			{
				for (int i = 0; i < expr.children.Length; i++)
				{
					// parent is reset because the recursive call may return a new NOT node in
					// place of the old child.
					expr.children[i] = NormalizeCondition(expr.children[i]);
					expr.children[i].parent = expr;
				}
			}

			if (negate)
			{
				// The NOT takes the comparison's type and becomes the parent of the rewritten
				// node.
				var notExpr = new ExpressionTreeNode(new Symbol(SymbolTypes.Operator, OperatorTypes.OP_INVERT), expr.type) { children = new ExpressionTreeNode[] { expr } };
				expr.parent = notExpr;
				return notExpr;
			}

			return expr;
		}

		/// <summary>
		/// Undoes NormalizeCondition for output: a NOT directly over a comparison is replaced by
		/// the opposite comparison, so NOT(a &gt;= 3) becomes a &lt; 3 and NOT(a == b) becomes a !=
		/// b. Any NOT that is not over a comparison is kept, and the walk goes on into its
		/// children.
		/// </summary>
		private static ExpressionTreeNode DenormalizeCondition(ExpressionTreeNode expr)
		{
			if (expr.symbol.IsOperator(OperatorTypes.OP_INVERT) && expr.children [0].symbol.IsComparisonOperator()) {
				var op = (OperatorTypes)expr.children[0].symbol.value;
				OperatorTypes newOp;
				switch (op) {
				case OperatorTypes.OP_NOTEQUAL:
					newOp = OperatorTypes.OP_EQUAL;
					break;
				case OperatorTypes.OP_EQUAL:
					newOp = OperatorTypes.OP_NOTEQUAL;
					break;
				case OperatorTypes.OP_LESSOREQ:
					newOp = OperatorTypes.OP_GREATER;
					break;
				case OperatorTypes.OP_LESS:
					newOp = OperatorTypes.OP_GREATEROREQ;
					break;
				case OperatorTypes.OP_GREATER:
					newOp = OperatorTypes.OP_LESSOREQ;
					break;
				case OperatorTypes.OP_GREATEROREQ:
					newOp = OperatorTypes.OP_LESS;
					break;
				default:
					// Any comparison operator outside these six pairs cannot be flipped and
					// throws.
					throw new InvalidOperationException ();
				}
				var pexpr = expr.parent;
				// The replacement is a copy with the old NOT's parent, so the tree under the NOT
				// is left as it was.
				expr = expr.children [0].DeepCopy ();
				expr.parent = pexpr;
				expr.symbol = new Symbol (SymbolTypes.Operator, newOp);
				// The flipped node is passed through again, which now takes the child loop below
				// and denormalizes its operands.
				return DenormalizeCondition (expr);
			}
			if (expr.children != null)
			{
				for (int i = 0; i < expr.children.Length; i++)
				{
					expr.children[i] = DenormalizeCondition(expr.children[i]);
					expr.children[i].parent = expr;
				}
			}
			return expr;
		}

		/// <summary>
		/// Pairs a boolean formula with the variable nodes met while building it, so a
		/// contradiction message can pull up only the facts about those variables.
		/// </summary>
		[DebuggerDisplay("{expr}")]
		public class Proposition
		{
		    public BooleanExpr expr;
			public HashSet<ExpressionTreeNode> vars = new HashSet<ExpressionTreeNode>();
			
			/// <summary>
			/// Goes through the BooleanExpr explicit cast, so a Proposition can be passed wherever
			/// a tree node is expected.
			/// </summary>
			public static implicit operator ExpressionTreeNode(Proposition p)
			{ 
				return (ExpressionTreeNode)p.expr;
			}
		}	

		/// <summary>
		/// Turns a condition tree into a Proposition: it normalizes the tree, maps each connective
		/// to a BooleanExpr node and each maximal non-logical subtree to one literal, puts the
		/// result into DNF and, when removeTrueClauses is set, prunes it with the checker for this
		/// block. Operands inside a literal (the a and 3 of a &gt;= 3) get no map entry.
		/// </summary>
		public Proposition ExpressionToPropositionSet(ExpressionTreeNode expr, bool removeTrueClauses = true)
		{
			bool isLegal = true;
			var vars = new HashSet<ExpressionTreeNode>();
			var boolExpr = new Dictionary<ExpressionTreeNode, BooleanExpr>(new ReferenceExpressionTreeNodeEqualityComparer());
			expr = NormalizeCondition(expr);
			// Children first: AND, OR and NOT look up their children's entries.
			expr.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst, n =>
			{
				if (IsLogical(n))
				{
					if (!ReferenceEquals(n, expr) && !IsLogical(n.parent))
					{
						// For example f(a && b): the && sits under a call, so the whole condition
						// cannot be split into literals.
						isLegal = false; // -- Not legal if a logical tree node has a non-logical parent
					}

					switch ((OperatorTypes)n.symbol.value)
					{
					case OperatorTypes.OP_LOG_AND:
						if (n.children.Length == 2)
						{
							boolExpr[n] = BooleanExpr.CreateAnd(boolExpr[n.children[0]], boolExpr[n.children[1]]);
						}
						else
						{
							boolExpr[n] = BooleanExpr.CreateAnd(n.children.Select(c => boolExpr[c]).ToList());
						}
						break;
					case OperatorTypes.OP_LOG_OR:
						if (n.children.Length == 2)
						{
							boolExpr[n] = BooleanExpr.CreateOr(boolExpr[n.children[0]], boolExpr[n.children[1]]);
						}
						else
						{
							boolExpr[n] = BooleanExpr.CreateOr(n.children.Select(c => boolExpr[c]).ToList());
						}
						break;
					case OperatorTypes.OP_INVERT:
						boolExpr[n] = BooleanExpr.CreateNot(boolExpr[n.children[0]]);
						break;
					}
				}
				else if (ReferenceEquals(n, expr) || IsLogical(n.parent))
				{
					// letter / first logical ancestor -> it's a literal
					if (n.symbol.type == SymbolTypes.Variable && (string)n.symbol.value == "true")
					{
						// A variable named true or false becomes the constant, not a literal.
						boolExpr[n] = BooleanExpr.True;
					}
					else if (n.symbol.type == SymbolTypes.Variable && (string)n.symbol.value == "false")
					{
						boolExpr[n] = BooleanExpr.False;
					}
					else
					{
						// Any other literal, such as a >= 3, a call or a plain variable, becomes
						// one boolean variable holding the whole subtree.
						boolExpr[n] = BooleanExpr.CreateBoolVar(n);
					}
				}

				if (n.symbol.type == SymbolTypes.Variable)
				{
					// Variables are collected at every depth, including operands inside literals.
					vars.Add(n);
				}

				return true;
			});

			if (!isLegal) 
			{
				// An illegal shape is wrapped whole as a single opaque BooleanExpr, with no DNF
				// and no pruning.
				return new Proposition { 
					expr = new BooleanExpr(expr), 
					vars = vars
				};
			}

			var dnf = boolExpr[expr].ToDNF();

			if (removeTrueClauses)
			{
				// UnassertTrue turns this off, so the literals it removes are matched against the
				// raw DNF.
				dnf = dnf.DetectFalseClauseInDNF(this.BasicBlock, this.validityChecker);
			}

			return new Proposition 
			{
				expr = dnf, 
				vars = vars
			};
		}				

		/// <summary>
		/// ANDs p into the stored facts and returns false if p is False or the combination is
		/// False. A True p returns true at once, and its variables are not recorded.
		/// </summary>
		public bool MergeProposition(Proposition p)
		{
			if (p.expr == BooleanExpr.True)
			{
				return true;
			}
			else if (p.expr == BooleanExpr.False)
			{
				return false;
			}

			BooleanExpr all;
			if (this.prop.expr == BooleanExpr.True)
			{
				// With no prior facts the new formula is taken as it is, skipping DNF and pruning.
				all = p.expr;
			}
			else
			{
				all = BooleanExpr.CreateAnd(this.prop.expr, p.expr).ToDNF().DetectFalseClauseInDNF(this.BasicBlock, this.validityChecker);
			}

			if (all == BooleanExpr.False)
			{
				// On a contradiction the stored facts are left unchanged.
				return false;
			}
			
			// The stored formula is replaced only after the contradiction check has passed.
			this.prop.expr = all;

			foreach (var v in p.vars)
			{
				if (!this.prop.vars.Contains(v))
				{
					this.prop.vars.Add(v);
				}
			}

			return true;
		}

		/// <summary>
		/// Callback for SimplifyExpression: gets a literal, or the operand of a NOT with invert
		/// set, and returns its replacement; when invert is true the callback itself must apply the
		/// negation.
		/// </summary>
		public delegate BooleanExpr LeafEvaluationDelegate(BooleanExpr a, bool invert);

		/// <summary>
		/// Rebuilds a formula bottom-up, sending literals through leafEvaluation and folding
		/// constants: an OR with a True side becomes True, an AND with a False side becomes False,
		/// and a True AND side or a False OR side drops out. For example AND(x, True) gives back x.
		/// </summary>
		public BooleanExpr SimplifyExpression(BooleanExpr a, LeafEvaluationDelegate leafEvaluation)
		{
			if (a.Op == BooleanExpr.BOP.OR)
			{
				var left = SimplifyExpression(a.Left, leafEvaluation);
				var right = SimplifyExpression(a.Right, leafEvaluation);

				if (left == BooleanExpr.True)
				{
					return left;
				}
				else if (right == BooleanExpr.True)
				{
					return right;
				}
				else if (left == BooleanExpr.False)
				{
					return right;
				}
				else if (right == BooleanExpr.False)
				{
					return left;
				}
				else
				{
					return new BooleanExpr(a.Op, left, right);
				}
			}
			else if (a.Op == BooleanExpr.BOP.AND)
			{
				var left = SimplifyExpression(a.Left, leafEvaluation);
				var right = SimplifyExpression(a.Right, leafEvaluation);
				
				if (left == BooleanExpr.False || right == BooleanExpr.False)
				{
					return BooleanExpr.False;
				}
				else if (left == BooleanExpr.True)
				{
					return right;
				}
				else if (right == BooleanExpr.True)
				{
					return left;
				}
				else
				{
					return new BooleanExpr(a.Op, left, right);
				}
			}
			else if (a.Op == BooleanExpr.BOP.NOT)
			{
				// The NOT itself is not rebuilt here; its operand is handed over whole with invert
				// set.
				return leafEvaluation(a.Left, true);
			}
			else if (a == BooleanExpr.True || a == BooleanExpr.False)
			{
				return a;
			}
			else // LIT
			{
				return leafEvaluation(a, false);
			}
		}

		/// <summary>
		/// Decides one literal against the stored facts: Unsatisfiable becomes False and Valid
		/// becomes True, while an undecided literal is kept. With invert set the result is wrapped
		/// in NOT.
		/// </summary>
		public BooleanExpr LeafOptimizer(BooleanExpr a, bool invert)
		{
			BooleanExpr newa;
			// a.Lit is a tree, so this calls the public IsSatisfiable, which first converts it
			// back into a Proposition.
			switch (IsSatisfiable(a.Lit)) {
			case Validity.Unsatisfiable:
				newa = BooleanExpr.False;
				break;
			case Validity.Valid:
				newa = BooleanExpr.True;
				break;
			default:
				newa = a;
				break;
			}

			if (invert)
			{
				newa = BooleanExpr.CreateNot(newa);
			}

			return newa;
		}

		public ExpressionTreeNode SimplifyExpression(ExpressionTreeNode expr, LeafEvaluationDelegate leafEvaluation)
		{
		    // The condition is normalized, put into DNF and pruned first; after simplification,
		    // casting back to a tree and DenormalizeCondition restore <, <= and !=.
		    Proposition p = ExpressionToPropositionSet(expr);
			return DenormalizeCondition((ExpressionTreeNode)SimplifyExpression(p.expr, leafEvaluation));
		}

		public ExpressionTreeNode SimplifyExpression(ExpressionTreeNode expr)
		{
		    // Example, with the fact x > 5 and assuming pruning leaves the query as it is: for x >
		    // 3 && y == 1, x > 3 is judged Valid (3 < 5) and becomes True, while y == 1 is on
		    // another variable and stays. AND(True, y == 1) then folds to y == 1.
		    Proposition p = ExpressionToPropositionSet(expr);
			return DenormalizeCondition((ExpressionTreeNode)SimplifyExpression(p.expr, LeafOptimizer));
		}

		public ExpressionTreeNode SimplifyExpression(string exprString)
		{
			// Parses the text and simplifies it against the current facts with LeafOptimizer.
			return SimplifyExpression(ExpressionTree.Parse(exprString), LeafOptimizer);
		}

		public Proposition AssertTrue(BasicBlock bb, ExpressionTreeNode expr, StringBuilder exclamation, bool isUserDefined = true, bool throwException = true)
		{
			// Converts the tree with pruning on, then hands it to the Proposition overload.
			var p = ExpressionToPropositionSet(expr);
			return // Add the proposition set to the current state
				AssertTrue(bb, p, exclamation, isUserDefined, throwException);
		}

		/// <summary>
		/// Adds the facts of a boolean expression (e.g. the Expression of another truth value
		/// system, carried into a new block) to the facts.
		/// </summary>
		public Proposition AssertTrue(BasicBlock bb, BooleanExpr expr)
		{
			// The cast turns the formula into a tree, which is normalized and converted again; on
			// a contradiction it throws, because throwException keeps its default.
			return AssertTrue(bb, (ExpressionTreeNode)expr, new StringBuilder());
		}

		public Proposition AssertTrue(BasicBlock bb, Proposition ps, StringBuilder exclamation, bool isUserDefined = true, bool throwException = true)
		{
			// bb is only used for the contradiction message; pruning and evidence use the block
			// held in BasicBlock.
			bool ret = MergeProposition(ps);
			if (!ret) // -- Checks if this produced a contradiction for the truth value system
			{	
				// The message lists only the stored facts about the proposition's variables plus
				// the checker's implicit assertions for them.
				BooleanExpr oldExpr = GetAllAssertions(bb, ps.vars);
				exclamation.AppendFormat("NO NO NO I don't believe this, can't be true! Assertion '{0}' is contradictory with ", ps.expr.ToString());
				exclamation.AppendFormat("'{0}'", oldExpr.ToString());

				if (throwException)
				{				
					throw new	GenericCompilerException(exclamation.ToString());
				}

				// With throwException false a contradiction returns null, so callers must check
				// for it.
				return null;
			}
			else
			{
				// Evidence is reported only after the merge has succeeded, so a rejected assertion
				// leaves the checker untouched.
				ProvideEvidence(ps, isUserDefined);
				return ps;
			}
		}

		// Can only unassert a conjunctive or a single assertion
		public Proposition UnassertTrue(ExpressionTreeNode expr)
		{
			// Removes facts by turning each stored positive literal that matches a conjunct of
			// expr into True and folding the result. Pruning is off so that the literals stay as
			// they are written. For example, facts a > 0 AND b == 1, when b == 1 is unasserted,
			// fold to a > 0 if the literals match.
			var p = ExpressionToPropositionSet(expr, false);

			if (p.expr.Op == BooleanExpr.BOP.OR)
			{
				// A disjunction cannot be split into single facts, so it is returned and the
				// stored facts are not touched.
				return p;
			}

			var hs = new HashSet<ExpressionTreeNode>(BooleanExpr.GetConjunctions(p.expr));

			prop.expr = SimplifyExpression(prop.expr, (BooleanExpr b, bool invert) => 
			{
				if (hs.Contains(b.Lit) && !invert)
				{
					return BooleanExpr.True;
				}				
				else
				{
					// A stored fact under NOT is kept and wrapped again, even when its literal is
					// in the set.
					if (invert)
					{
						b = BooleanExpr.CreateNot(b);
					}						
					return b;				
				}
			});
			// prop.vars is not reduced, so it may still list variables whose facts are gone.
			return p;
		}

		public IEnumerable<ExpressionTreeNode> GetConjunctions()
		{
			return BooleanExpr.GetConjunctions(prop.expr);
		}

		/// <summary>
		/// Looks for an upper bound on var among the stored facts about its variables and the
		/// checker's implicit assertions, and returns the first right-hand side found, or null.
		/// Only facts with var on the left are matched, so 5 &gt; a is not seen as a bound on a.
		/// </summary>
		public ExpressionTreeNode GetUpperBoundExpr(BasicBlock bb, ExpressionTreeNode var)
		{
			var args = new HashSet<ExpressionTreeNode>(BooleanExpr.GetVariables(var));
			var expr = prop.expr.ExtractSubExprFromDNF(args);
			var implicitAssertions = this.validityChecker.GetImplicitAssertions(bb, args);
			var conjuctions = BooleanExpr.GetConjunctions(expr).Union(BooleanExpr.GetConjunctions(implicitAssertions));
			foreach (var c in conjuctions)
			{
				if (c.symbol.IsOperator(OperatorTypes.OP_INVERT))
				{
					// After normalization a <= 10 is stored as NOT(a > 10) and a < 10 as NOT(a >=
					// 10); both return 10, so the caller cannot tell an inclusive bound from an
					// exclusive one.
					if (c.children[0].symbol.IsOperator(OperatorTypes.OP_GREATER) || c.children[0].symbol.IsOperator(OperatorTypes.OP_GREATEROREQ))
					{
						if (TruthValueSystem.IsAlgebraicallyEqual(c.children[0].children[0], var) == Validity.Valid)
						{
							return c.children[0].children[1];
						}
					}
				}
				if (c.symbol.IsOperator(OperatorTypes.OP_EQUAL))
				{
					// An equality bounds the variable from both sides, so it also serves
					// GetLowerBoundExpr.
					if (TruthValueSystem.IsAlgebraicallyEqual(c.children[0], var) == Validity.Valid)
					{
						return c.children[1];
					}
				}
			}
			return null;
		}	

		public double? GetUpperBound(BasicBlock bb, ExpressionTreeNode var)
		{
			double val;
			var t = GetUpperBoundExpr(bb, var);
			// Only a constant scalar bound is returned as a number; a symbolic bound gives null.
			if (t != null && t.IsConstantScalar(out val))
			{
				return val;
			}

			return null;
		}

		/// <summary>
		/// Same search as GetUpperBoundExpr for var &gt; x, var &gt;= x and var == x, returning x
		/// from the first match, or null.
		/// </summary>
		public ExpressionTreeNode GetLowerBoundExpr(BasicBlock bb, ExpressionTreeNode var)
		{
			var args = new HashSet<ExpressionTreeNode>(BooleanExpr.GetVariables(var));
			var expr = prop.expr.ExtractSubExprFromDNF(args);	
			var implicitAssertions = this.validityChecker.GetImplicitAssertions(bb, args);
			var conjuctions = BooleanExpr.GetConjunctions(expr).Union(BooleanExpr.GetConjunctions(implicitAssertions));
			foreach (var c in conjuctions)
			{
				if (c.symbol.IsOperator(OperatorTypes.OP_GREATER) || c.symbol.IsOperator(OperatorTypes.OP_GREATEROREQ))
				{
					if (TruthValueSystem.IsAlgebraicallyEqual(c.children[0], var) == Validity.Valid)
					{
						return c.children[1];
					}
				}
				if (c.symbol.IsOperator(OperatorTypes.OP_EQUAL))
				{
					if (TruthValueSystem.IsAlgebraicallyEqual(c.children[0], var) == Validity.Valid)
					{
						return c.children[1];
					}
				}
			}
			return null;
		}	

		/// <summary>
		/// Only equality under TypelessExpressionTreeNodeEqualityComparer gives Valid. Anything
		/// else gives Satisfiable, never Unsatisfiable, so a mismatch means "cannot tell".
		/// </summary>
		private static Validity IsAlgebraicallyEqual(ExpressionTreeNode a, ExpressionTreeNode b)
		{
			var comp = new TypelessExpressionTreeNodeEqualityComparer();
			if (comp.Equals(a, b))
			{
				return Validity.Valid;
			}
			return Validity.Satisfiable;
		}

        /// <summary>
        /// Walks the conjuncts of an asserted formula and tells the checker about each one: a
        /// positive literal as true and the operand of a NOT as false. A formula whose top is OR
        /// says nothing definite about any single literal and is skipped, and an OR nested in an
        /// AND is not reported.
        /// </summary>
        private void ProvideEvidence(Proposition ps, bool isUserDefined = true)
        {
			if (ps.expr.Op != BooleanExpr.BOP.OR)
			{
				var s = new Stack<BooleanExpr>();
				if (ps.expr != BooleanExpr.True)
				{
					s.Push(ps.expr);
				}
				// -- Provide the evidence of this assertion
				while (s.Count > 0)
				{
					var e = s.Pop();
					if (e.Op == BooleanExpr.BOP.AND)
					{
						// Right is pushed first so that the left conjunct is popped and reported
						// first.
						s.Push(e.Right);
						s.Push(e.Left);
					} 
					else if (e.Op == BooleanExpr.BOP.LEAF)
					{
						// Each positive literal is checked against the block on its own; one the
						// checker finds unsatisfiable throws before it is reported.
						if (this.validityChecker.CheckValidity(this.BasicBlock, (ExpressionTreeNode)e) == Validity.Unsatisfiable)
						{
							throw new GenericCompilerException("Contradictory assertion: '{0}', it seems not right!", e.ToString());
						}	

						this.validityChecker.OnEvidenceProvided(this.BasicBlock, e.Lit, true, false, isUserDefined);
					}
					else if (e.Op == BooleanExpr.BOP.NOT)
					{
						// The negated operand is reported with false and is not checked first.
						this.validityChecker.OnEvidenceProvided(this.BasicBlock, (ExpressionTreeNode)e.Left, false, false, isUserDefined);
					}
				}
			}
		}

		/// <summary>
		/// Block used for pruning, validity checks and evidence; it may be null.
		/// </summary>
		protected readonly BasicBlock BasicBlock;
		protected IValidityChecker validityChecker;
		/// <summary>
		/// The facts gathered so far; the constructor sets its formula to True, and its variable
		/// set grows with each merge.
		/// </summary>
		protected Proposition prop = new Proposition();

		/// <summary>
		/// Gives the stored facts about vars ANDed with the checker's implicit assertions, leaving
		/// out whichever side is True, so for no facts and no implicit assertions it returns True.
		/// </summary>
		public BooleanExpr GetAllAssertions(BasicBlock bb, HashSet<ExpressionTreeNode> vars)
		{
			var ret = this.prop.expr.ExtractSubExprFromDNF(vars);

			var implicitAssertions = this.validityChecker.GetImplicitAssertions(bb, vars);
			if (implicitAssertions != BooleanExpr.True) // Add the types of the arguments as an implicit precondition
			{
				if (ret != BooleanExpr.True)
				{
					ret = BooleanExpr.CreateAnd(ret, implicitAssertions);
				}
				else
				{
					ret = implicitAssertions;
				}
			}

			return ret;
		}

		public Proposition AssertTrue(string expr)
		{
			var exclamation = new System.Text.StringBuilder();	
			// Parses the text and asserts it with no block; a contradiction throws.
			return AssertTrue(null, ExpressionTree.Parse(expr), exclamation);
		}

		// Some ops for Kleene Logic semantics
		public static Validity Or(Validity a, Validity b)
		{
			// Valid only if both sides are Valid and Unsatisfiable only if both are, so Or(Valid,
			// Unsatisfiable) gives Satisfiable. IsSatisfiable uses it to require that the query be
			// implied under every disjunct of the facts.
			if (a == Validity.Valid && b == Validity.Valid)
			{
				return Validity.Valid;
			}

			if (a == Validity.Unsatisfiable && b == Validity.Unsatisfiable)
			{
				return Validity.Unsatisfiable;
			}

			return Validity.Satisfiable;
		}		

		/// <summary>
		/// Kleene disjunction: one Valid side is enough for Valid; both sides must be Unsatisfiable
		/// for Unsatisfiable.
		/// </summary>
		public static Validity Or_Kleene(Validity a, Validity b)
		{			
			if (a == Validity.Valid || b == Validity.Valid)
			{
				return Validity.Valid;					
			}

			if (a == Validity.Unsatisfiable && b == Validity.Unsatisfiable)
			{
				return Validity.Unsatisfiable;
			}

			return Validity.Satisfiable;
		}

		/// <summary>
		/// One Unsatisfiable side gives Unsatisfiable; otherwise one Valid side is enough for
		/// Valid. IsSatisfiable uses it over the conjuncts of the facts, where one conjunct that
		/// implies the query settles it unless another contradicts it.
		/// </summary>
		public static Validity And(Validity a, Validity b)
		{
			if (a == Validity.Unsatisfiable || b == Validity.Unsatisfiable)
			{
				return Validity.Unsatisfiable;
			}

			if (a == Validity.Valid || b == Validity.Valid)
			{
				return Validity.Valid;
			}

			return Validity.Satisfiable;
		}

		/// <summary>
		/// Kleene conjunction: Unsatisfiable wins, and Valid needs both sides Valid.
		/// </summary>
		public static Validity And_Kleene(Validity a, Validity b)
		{			
			if (a == Validity.Unsatisfiable || b == Validity.Unsatisfiable)
			{
				return Validity.Unsatisfiable;
			}				

			if (a == Validity.Valid && b == Validity.Valid)
			{
				return Validity.Valid;
			}

			return Validity.Satisfiable;
		}

		/// <summary>
		/// Computes 2 minus the enum's integer value: values 0 and 2 swap and 1 maps to itself.
		/// </summary>
		public static Validity Not(Validity a)
		{
			return (Validity)(2 - (int)(a));
		}

		/// <summary>
		/// Judges formula a against the facts in root: Valid if root implies a, Unsatisfiable if
		/// root contradicts a, Satisfiable if it cannot tell. It first splits a by its connective,
		/// then splits root, and compares single literals in the three IsSatisfiable_ helpers. With
		/// invert set, the result is flipped with Not at the end.
		/// </summary>
		private Validity IsSatisfiable(BooleanExpr root, BooleanExpr a, bool invert = false)
		{
			var s = new Stack<BooleanExpr>();
			Validity ret;

			if (a.Op == BooleanExpr.BOP.OR)
			{
				// A nested OR tree is flattened with the stack, so each non-OR disjunct is judged
				// on its own.
				s.Push(a.Left);
				s.Push(a.Right);

				// Or-clause is unsatisfiable by default
				ret = Validity.Unsatisfiable;
				while (s.Count > 0)
				{
					var t = s.Pop();
					if (t.Op == BooleanExpr.BOP.OR)
					{
						if (t.Left != null)
						{
							s.Push(t.Left);
						}
						if (t.Right != null)
						{
							s.Push(t.Right);
						}
						// -- Note the special cases 'true' (valid) and 'false' (unsatisfiable) does not make this other than unknown
					}
					else
					{
						// Starting from Unsatisfiable, one Valid disjunct makes the result Valid,
						// and it stays Unsatisfiable only if every disjunct is.
						ret = Or_Kleene(ret, IsSatisfiable(root, t));
					}
				}
			} 
			else if (a.Op == BooleanExpr.BOP.AND)
			{
				s.Push(a.Left);
				s.Push(a.Right);

				// And-clause is valid by default
				ret = Validity.Valid;
				while (s.Count > 0)
				{
					var t = s.Pop();
					if (t.Op == BooleanExpr.BOP.AND) {
						if (t.Left != null) {
							s.Push (t.Left);
						}
						if (t.Right != null) {
							s.Push (t.Right);
						}
					}
					else {
						// Starting from Valid, every conjunct must be Valid for Valid, and any
						// Unsatisfiable conjunct decides the result.
						ret = And_Kleene (ret, IsSatisfiable (root, t));
					} 
				}
			} 
			else if (a.Op == BooleanExpr.BOP.NOT)
			{
				if (root == BooleanExpr.True)
				{
					// With no facts, the operand is judged with invert set and Not is applied on
					// top; for a literal operand both steps give Satisfiable.
					ret = Not(IsSatisfiable(root, a.Left, true));
				} else if (a.Left.Op == BooleanExpr.BOP.LEAF && root.Op == BooleanExpr.BOP.LEAF)
				{
					// Example: the fact x > 5 and the query x <= 3, normalized to NOT(x > 3), go
					// here and give Unsatisfiable.
					ret = IsSatisfiable_R_NotA(root, a.Left);
				} else
				{
					// The negation is applied through the invert flag at the end of the recursive
					// call.
					ret = IsSatisfiable (root, a.Left, true);
				}
			}
			else if (a == BooleanExpr.True)
			{
				ret = Validity.Valid;
			}
			else if (a == BooleanExpr.False)
			{
				ret = Validity.Unsatisfiable;
			}
			else if (root == BooleanExpr.True)
			{
                // -- Otherwise we don't have any knowledge about this, assume the worst case
				ret = Validity.Satisfiable;
			}
			else if (root == BooleanExpr.False)
			{
				// False facts make every query Unsatisfiable.
				ret = Validity.Unsatisfiable;
			}
			else
			{
				// From here a is a single literal judged against compound or literal facts.
				if (root.Op == BooleanExpr.BOP.OR)
				{
					s.Push(root.Left);
					s.Push(root.Right);

					// Or-clause is valid by default
					ret = Validity.Valid;
					while (s.Count > 0)
					{
						var t = s.Pop();
						if (t.Op == BooleanExpr.BOP.OR)
						{
							if (t.Left != null) {
								s.Push(t.Left);
							}
							if (t.Right != null) {
								s.Push(t.Right);
							}
						}
						else
						{
							if (invert)
							{
								// With invert set the disjunct results are combined with
								// And_Kleene, and the final flip is applied afterwards.
								ret = And_Kleene (ret, IsSatisfiable (t, a));
							}
							else
							{
								// Example: the facts x > 5 OR x == 7 and the query x > 2: each
								// disjunct gives Valid, so Or keeps Valid.
								ret = Or (ret, IsSatisfiable (t, a));
							}
						} 
					}
				}
				else if (root.Op == BooleanExpr.BOP.AND)
				{
					s.Push(root.Left);
					s.Push(root.Right);

					// And-clause is satisfiable by default
					ret = Validity.Satisfiable;
					while (s.Count > 0)
					{
						var t = s.Pop();
						if (t.Op == BooleanExpr.BOP.AND)
						{
							if (t.Left != null)
							{
								s.Push(t.Left);
							}
							if (t.Right != null)
							{
								s.Push(t.Right);
							}
						}
						else
						{
							// Example: the facts x > 5 AND y == 1 and the query x >= 3: the first
							// conjunct gives Valid, the second Satisfiable, and And yields Valid.
							ret = And(ret, IsSatisfiable(t, a));
						}
					}
				}
				else if (root.Op == BooleanExpr.BOP.NOT)
				{
					if (root.Left.Op == BooleanExpr.BOP.LEAF && a.Op == BooleanExpr.BOP.LEAF) {
						var r_expr = root.Left.Lit;
						var a_expr = a.Lit;
						// Only a negated literal against a literal is compared directly.
						ret = IsSatisfiable_NotR_A(r_expr, a_expr);
					}
					else
					{
						ret = IsSatisfiable(root.Left, a);
					}
				} else
				{
					// Both sides are literals here.
					ret = IsSatisfiable_R_A(root, a);
				}
			}

			if (invert)
			{
				ret = Not (ret);
			}

			return ret;
		}

		/// <summary>
		/// Compares the fact literal R with the query literal A. Identical literals give Valid. If
		/// both are comparisons of the same variable with a scalar, the constants decide, with c0
		/// from the fact and c1 from the query; any other pair gives Satisfiable.
		/// </summary>
		private static Validity IsSatisfiable_R_A(BooleanExpr root, BooleanExpr a)
		{
			Validity ret;
			var a_expr = a.Lit;
			var r_expr = root.Lit;
			var comp = new TypelessExpressionTreeNodeEqualityComparer();
			if (comp.Equals(r_expr, a_expr))
			{
				ret = Validity.Valid;
			}
			else if (IsInequality(r_expr) && IsInequality(a_expr) && comp.Equals(r_expr.children[0], a_expr.children[0]))
			{ // -- It might at least be an inequality, meaning we could get e.g: a >= k -> isSatisfiable = a > k => Satisfiable because a > k => a >= k -> a > k is false for a = k; 
				// The right-hand scalars are read as doubles, so integer and fractional constants
				// compare alike.
				var c0 = Convert.ToDouble(r_expr.children[1].symbol.value);
				var c1 = Convert.ToDouble(a_expr.children[1].symbol.value);
				// Fact x == c0: the query is either surely true or surely false. For example x ==
				// 4 with x >= 4 gives Valid and x == 4 with x > 5 gives Unsatisfiable.
				if (r_expr.symbol.IsOperator(OperatorTypes.OP_EQUAL))
				{
					switch ((OperatorTypes)a_expr.symbol.value)
					{
					case OperatorTypes.OP_EQUAL:
						ret = c0 == c1 ? Validity.Valid : Validity.Unsatisfiable;
						break;
					case OperatorTypes.OP_GREATER:
						ret = c0 > c1 ? Validity.Valid : Validity.Unsatisfiable;
						break;
					case OperatorTypes.OP_GREATEROREQ:
						ret = c0 >= c1 ? Validity.Valid : Validity.Unsatisfiable;
						break;
					default:
						throw new InvalidOperationException();
					}
				} else if (r_expr.symbol.IsOperator (OperatorTypes.OP_GREATER)) {
					switch ((OperatorTypes)a_expr.symbol.value)
					{
					case OperatorTypes.OP_EQUAL:
						ret = c1 > c0 ? Validity.Satisfiable : Validity.Unsatisfiable;
						break;
					case OperatorTypes.OP_GREATER:
						ret = c1 < c0 ? Validity.Valid : Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATEROREQ:
						ret = c1 <= c0 ? Validity.Valid : Validity.Satisfiable;
						break;
					default:
						throw new InvalidOperationException();
					}					
				} else if (r_expr.symbol.IsOperator (OperatorTypes.OP_GREATEROREQ)) {
					switch ((OperatorTypes)a_expr.symbol.value)
					{
					case OperatorTypes.OP_EQUAL:
						ret = c1 >= c0 ? Validity.Satisfiable : Validity.Unsatisfiable;
						break;
					case OperatorTypes.OP_GREATER:
						ret = c1 < c0 ? Validity.Valid : Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATEROREQ:
						ret = c1 <= c0 ? Validity.Valid : Validity.Satisfiable;
						break;
					default:
						throw new InvalidOperationException();
					}
				} else
				{
					throw new InvalidOperationException();
				}
			}
			else
			{
				ret = Validity.Satisfiable;
			}
			return ret;
		}

		/// <summary>
		/// Compares the fact literal R with the query NOT A, using the same shapes and constants as
		/// IsSatisfiable_R_A. For example, the fact x == 4 with NOT(x &gt; 6) gives Valid, and the
		/// fact x &gt; 5 with NOT(x &gt; 3) gives Unsatisfiable.
		/// </summary>
		private static Validity IsSatisfiable_R_NotA(BooleanExpr root, BooleanExpr a)
		{
			Validity ret;
			var a_expr = a.Lit;
			var r_expr = root.Lit;
			var comp = new TypelessExpressionTreeNodeEqualityComparer();
			if (comp.Equals(r_expr, a_expr))
			{
				ret = Validity.Unsatisfiable; // R, but not R => unsat
			}
			else if (IsInequality(r_expr) && IsInequality(a_expr) 
				&& comp.Equals(r_expr.children[0], a_expr.children[0]))
			{ // -- It might at least be an inequality, meaning we could get e.g: a >= k -> isSatisfiable = a >= k => Unsatisfiable 
				var c0 = Convert.ToDouble(r_expr.children [1].symbol.value);
				var c1 = Convert.ToDouble (a_expr.children [1].symbol.value);
				if (r_expr.symbol.IsOperator (OperatorTypes.OP_EQUAL)) {
					switch ((OperatorTypes)a_expr.symbol.value) {
					case OperatorTypes.OP_EQUAL:
						ret = c0 == c1 ? Validity.Unsatisfiable : Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATER:
						ret = c0 < c1 ? Validity.Valid : Validity.Unsatisfiable;
						break;
					case OperatorTypes.OP_GREATEROREQ:
						ret = c0 <= c1 ? Validity.Valid : Validity.Unsatisfiable;
						break;
					default:
						throw new InvalidOperationException ();
					}
				} else if (r_expr.symbol.IsOperator (OperatorTypes.OP_GREATER)) {
					// Fact x > c0: a negated equality at or below c0 holds, so x > 5 with NOT(x ==
					// 3) gives Valid.
					switch ((OperatorTypes)a_expr.symbol.value) {
					case OperatorTypes.OP_EQUAL:
						ret = c1 <= c0 ? Validity.Valid : Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATER:
						ret = c1 <= c0 ? Validity.Unsatisfiable : Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATEROREQ:
						ret = c1 <= c0 ? Validity.Unsatisfiable : Validity.Satisfiable;
						break;
					default:
						throw new InvalidOperationException ();
					}					
				} else if (r_expr.symbol.IsOperator (OperatorTypes.OP_GREATEROREQ)) {
					switch ((OperatorTypes)a_expr.symbol.value) {
					case OperatorTypes.OP_EQUAL:
						ret = c1 < c0 ? Validity.Valid : Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATER:
						ret = c1 <= c0 ? Validity.Unsatisfiable : Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATEROREQ:
						ret = c1 <= c0 ? Validity.Unsatisfiable : Validity.Satisfiable;
						break;
					default:
						throw new InvalidOperationException ();
					}
				} else {
					throw new InvalidOperationException ();
				}
			}
			else
			{
				ret = Validity.Satisfiable;
			}
			return ret;
		}

		/// <summary>
		/// Compares the negated fact NOT R with the query literal A, taking the two literal trees
		/// directly. For example, the fact NOT(x &gt; 5) with x &gt; 7 gives Unsatisfiable and with
		/// x == 5 gives Satisfiable.
		/// </summary>
		private static Validity IsSatisfiable_NotR_A(ExpressionTreeNode r_expr, ExpressionTreeNode a_expr)
		{
			Validity ret;
			var comp = new TypelessExpressionTreeNodeEqualityComparer();
			if (comp.Equals(r_expr, a_expr))
			{
				ret = Validity.Unsatisfiable; // not R and R => unsat
			}
			else if (IsInequality(r_expr) && IsInequality(a_expr) 
				&& comp.Equals(r_expr.children[0], a_expr.children[0]))
			{ // -- It might at least be an inequality, meaning we could get e.g: a >= k -> isSatisfiable = a >= k => Unsatisfiable 
				var c0 = Convert.ToDouble(r_expr.children [1].symbol.value);
				var c1 = Convert.ToDouble (a_expr.children [1].symbol.value);
				// A negated equality rules out only its own value, so every other query on that
				// variable stays Satisfiable.
				if (r_expr.symbol.IsOperator (OperatorTypes.OP_EQUAL)) {
					switch ((OperatorTypes)a_expr.symbol.value) {
					case OperatorTypes.OP_EQUAL:
						ret = c0 == c1 ? Validity.Unsatisfiable : Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATER:
						ret = Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATEROREQ:
						ret = Validity.Satisfiable;
						break;
					default:
						throw new InvalidOperationException ();
					}
				} else if (r_expr.symbol.IsOperator (OperatorTypes.OP_GREATER)) {
					switch ((OperatorTypes)a_expr.symbol.value) {
					case OperatorTypes.OP_EQUAL:
						ret = c1 > c0 ? Validity.Unsatisfiable : Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATER:
						ret = c1 >= c0 ? Validity.Unsatisfiable : Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATEROREQ:
						ret = c1 > c0 ? Validity.Unsatisfiable : Validity.Satisfiable;
						break;
					default:
						throw new InvalidOperationException ();
					}					
				} else if (r_expr.symbol.IsOperator (OperatorTypes.OP_GREATEROREQ)) {
					switch ((OperatorTypes)a_expr.symbol.value) {
					case OperatorTypes.OP_EQUAL:
						ret = c1 < c0 ? Validity.Satisfiable : Validity.Unsatisfiable;
						break;
					case OperatorTypes.OP_GREATER:
						ret = c1 >= c0 ? Validity.Unsatisfiable : Validity.Satisfiable;
						break;
					case OperatorTypes.OP_GREATEROREQ:
						ret = c1 > c0 ? Validity.Unsatisfiable : Validity.Satisfiable;
						break;
					default:
						throw new InvalidOperationException ();
					}
				} else {
					throw new InvalidOperationException ();
				}
			}
			else
			{
				ret = Validity.Satisfiable;
			}
			return ret;
		}

		/// <summary>
		/// Despite its name this also accepts ==; it needs a plain variable on the left and a
		/// scalar on the right, so a form such as 3 &lt; x or a + 1 &gt; 2 falls through to
		/// Satisfiable in the helpers.
		/// </summary>
		private static bool IsInequality(ExpressionTreeNode a)
		{
			return (a.symbol.IsOperator (OperatorTypes.OP_EQUAL) || a.symbol.IsOperator (OperatorTypes.OP_GREATER) || a.symbol.IsOperator (OperatorTypes.OP_GREATEROREQ)) &&
				a.children [0].symbol.type == SymbolTypes.Variable && a.children [1].symbol.type == SymbolTypes.Scalar;
		}

		public Validity IsSatisfiable(ExpressionTreeNode expr) 
		{
			// The query is normalized, put into DNF and pruned before being judged against the
			// stored facts.
			var p = ExpressionToPropositionSet(expr);	
			return IsSatisfiable(prop.expr, p.expr);
		}

		public Validity IsSatisfiable(string expr)
		{
			var exprTree = ExpressionTree.Parse(expr);
			return IsSatisfiable(exprTree);
		}

		public static Validity IsFalse(ExpressionTreeNode expr)
		{
			Validity ret;
			// Only scalar constants are decided; a variable named false is not a scalar and gives
			// Satisfiable. For a numeric value, Convert.ToBoolean gives false only for zero.
			if (expr.symbol.type == SymbolTypes.Scalar)
			{
				if (Convert.ToBoolean(expr.symbol.value))
				{
					ret = Validity.Unsatisfiable;
				}
				else
				{
					ret = Validity.Valid;
				}
			}
			else
			{
				ret = Validity.Satisfiable;
			}
			return ret;
		}

		public static Validity IsTrue(ExpressionTreeNode expr)
		{
			Validity ret;
			// The mirror of IsFalse: a scalar that converts to true is Valid, one that converts to
			// false is Unsatisfiable, and anything else is Satisfiable.
			if (expr.symbol.type == SymbolTypes.Scalar)
			{
				if (Convert.ToBoolean(expr.symbol.value))
				{
					ret = Validity.Valid;
				}
				else
				{
					ret = Validity.Unsatisfiable;
				}
			}
			else
			{
				ret = Validity.Satisfiable;
			}
			return ret;
		}

		/// <summary>
		/// Decides whether two variables have equal size by chaining stored facts of the form
		/// size(a) == size(b) or numel(a) == numel(b), grouping names by set ids in uf. It returns
		/// Valid when both names end in the same group and Satisfiable otherwise, never
		/// Unsatisfiable.
		/// </summary>
		public Validity IsSizeEqual(string varName1, string varName2)
		{
			if (varName1 == varName2) 
			{
				return Validity.Valid;
			}
			var c = this.GetConjunctions().ToArray();
			int varSetId1 = -1;
			int varSetId2 = -1;
			var uf = new Dictionary<string, int>();
			foreach (var e in c)
			{
				if (e.symbol.IsOperator(OperatorTypes.OP_EQUAL))
				{
					if ((e.children[0].IsFunction("size", 1) && e.children[1].IsFunction("size", 1)) ||
						(e.children[0].IsFunction("numel", 1) && e.children[1].IsFunction("numel", 1)))
					{
						// Only plain variable arguments count; size(a + b) == size(c) is ignored.
						if (e.children[0].children[0].symbol.type == SymbolTypes.Variable && e.children[1].children[0].symbol.type == SymbolTypes.Variable)
						{
							var s0 = e.children[0].children[0].GetVariableName();
							var s1 = e.children[1].children[0].GetVariableName();

							int id;
							if (!uf.TryGetValue(s0, out id))
							{
								// uf.Count is read before either name is inserted, so two new
								// names in one fact both get the same id.
								id = uf.Count;
							}
							int id2;
							if (!uf.TryGetValue(s1, out id2))
							{
								id2 = uf.Count;
							}
							// Both names move to the larger id; other names already in uf keep
							// their old ids, so only the two tracked set ids follow a merge.
							int newId = Math.Max(id, id2);
							uf[s0] = newId;
							uf[s1] = newId;
							// find
							if (varName1 == s0 || varName1 == s1)
							{
								varSetId1 = Math.Max(varSetId1, newId);
							}
							if (varName2 == s0 || varName2 == s1)
							{
								varSetId2 = Math.Max(varSetId2, newId);
							}
							// merge
							id2 = Math.Min(id, id2);
							// Trace for the facts size(A)==size(B), size(B)==size(C) and the query
							// A, C: the first fact gives A and B id 0 and varSetId1 0. The second
							// gives C id 2, so newId is 2 and varSetId2 is 2, and varSetId1 (0,
							// the smaller id) moves to 2.
							if (varSetId1 == id2)
							{
								varSetId1 = newId;
							}
							if (varSetId2 == id2)
							{
								varSetId2 = newId;
							}
						}	
					}
				}
			}

			// Both names must have been seen in some size fact; -1 on both sides does not count as
			// equal.
			if (varSetId1 == varSetId2 && varSetId1 >= 0)
			{
				return Validity.Valid;
			}
			return Validity.Satisfiable;
		}
	}
}
