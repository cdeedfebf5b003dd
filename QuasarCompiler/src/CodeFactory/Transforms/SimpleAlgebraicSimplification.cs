/*
 * Simplifies the expression trees of a code block in place by folding constants and applying
 * algebraic identities. Transform passes each instruction's expression to Process. Process can
 * first merge nested sums through Flatten, then walks the tree children first and tests each
 * operator or call node against a long else-if chain of rewrite rules. A matched node is replaced
 * through CopyFrom, and some rules call Process again on the node they rewrote. A second,
 * parent-first pass then drops zero terms and cancelling x, -x pairs from sums of three or more
 * terms. The changed flag that rewrites set becomes Transform's result.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.TypeSystem;

namespace Quasar.Compiler.CodeFactory.Transforms
{
	/// <summary>
	/// Apart from flattenExpr the class holds no state, and every rewrite helper is static, so
	/// Process can also be called without an instance.
	/// </summary>
	[CodeBlockTransform("Simple algebraic simplification", "ALGSIMP")]
	public class SimpleAlgebraicSimplification : ICodeBlockTransform
	{
		/// <summary>
		/// Signature of a folding helper that takes one scalar-constant node and returns a new
		/// constant node.
		/// </summary>
		private delegate ExpressionTreeNode UnaryFuncDelegate(ExpressionTreeNode a);

		/// <summary>
		/// Maps a function name to its unary folding helper. Process uses it only for a
		/// one-argument call whose argument is a scalar constant and that no earlier rule matched.
		/// A name that is not in the table leaves the call unchanged.
		/// </summary>
		private static Dictionary<string, UnaryFuncDelegate> unaryFunctionHandler =
			new Dictionary<string, UnaryFuncDelegate> {
				{ "sign", Sign }, { "abs" , Abs }, { "log2", Log2 },
				{ "int", Int }, { "float", Float },
				{ "floor", Floor }, { "ceil", Ceiling }, { "round", Round} };

		/// <summary>
		/// Signature of a folding helper that takes two scalar-constant nodes and returns a new
		/// constant node.
		/// </summary>
		private delegate ExpressionTreeNode BinaryFuncDelegate(ExpressionTreeNode a, ExpressionTreeNode b);


		/// <summary>
		/// Same scheme for two-argument calls where both arguments are scalar constants. A mod with
		/// a nonzero divisor is folded by an earlier branch of Process, so mod reaches this table
		/// only when its divisor is zero.
		/// </summary>
		private static Dictionary<string, BinaryFuncDelegate> binaryFunctionHandler =
			new Dictionary<string, BinaryFuncDelegate> {
				{ "mod", Mod }, { "pow", Pow }, { "shl", Shl }, { "shr", Shr } };

		/// <summary>
		/// Transform passes this value to Process. When it is true, nested sums are merged first
		/// and several rules produce sums of negations. When it is false, those rules produce
		/// binary subtractions instead.
		/// </summary>
		public bool flattenExpr = true;
		public SimpleAlgebraicSimplification(bool flattenExpr = true)
		{
			this.flattenExpr = flattenExpr;
		}

		/// <summary>
		/// Math2.Sign computes the value in double. The result is marked int only when the input
		/// value is a boxed int.
		/// </summary>
		private static ExpressionTreeNode Sign(ExpressionTreeNode a)
		{
			bool isInt = a.symbol.value is int;
			return ExpressionTreeNodeUtils.MakeConstant(Math2.Sign(Convert.ToDouble(a.symbol.value)), isInt);
		}

		/// <summary>
		/// abs(-3) gives 3.0 marked int because the input was an int, while abs(-2.5) gives the
		/// double 2.5.
		/// </summary>
		private static ExpressionTreeNode Abs(ExpressionTreeNode a)
		{
			bool isInt = a.symbol.value is int;
			return ExpressionTreeNodeUtils.MakeConstant(Math.Abs(Convert.ToDouble(a.symbol.value)), isInt);
		}

		/// <summary>
		/// The result is always a double, even for an int input: log2(8) gives 3.0 as a double. An
		/// input of zero gives negative infinity and a negative input gives NaN, the values
		/// Math.Log returns.
		/// </summary>
		private static ExpressionTreeNode Log2(ExpressionTreeNode a)
		{
			return ExpressionTreeNodeUtils.MakeConstant(Math.Log(Convert.ToDouble(a.symbol.value), 2), false);
		}

		/// <summary>
		/// Truncates toward zero, so int(2.7) gives 2 and int(-2.7) gives -2. Convert.ToInt32
		/// throws OverflowException when the truncated value is NaN or outside the int range.
		/// </summary>
		private static ExpressionTreeNode Int(ExpressionTreeNode a)
		{
			return ExpressionTreeNodeUtils.MakeConstant(Convert.ToInt32(Math.Truncate(Convert.ToDouble(a.symbol.value))));
		}

		/// <summary>
		/// Only the marking changes, so float(3) becomes the double constant 3.0.
		/// </summary>
		private static ExpressionTreeNode Float(ExpressionTreeNode a)
		{
			return ExpressionTreeNodeUtils.MakeConstant(Convert.ToDouble(a.symbol.value), false);
		}

		/// <summary>
		/// floor(-2.5) gives -3.0. The result is marked double even when the input was an int.
		/// </summary>
		private static ExpressionTreeNode Floor(ExpressionTreeNode a)
		{
			return ExpressionTreeNodeUtils.MakeConstant(Math.Floor(Convert.ToDouble(a.symbol.value)), false);
		}

		/// <summary>
		/// ceil(-2.5) gives -2.0. The result is marked double even when the input was an int.
		/// </summary>
		private static ExpressionTreeNode Ceiling(ExpressionTreeNode a)
		{
			return ExpressionTreeNodeUtils.MakeConstant(Math.Ceiling(Convert.ToDouble(a.symbol.value)), false);
		}

		/// <summary>
		/// Math.Round without a mode rounds midpoints to even, so round(2.5) gives 2.0 and
		/// round(3.5) gives 4.0.
		/// </summary>
		private static ExpressionTreeNode Round(ExpressionTreeNode a)
		{
			return ExpressionTreeNodeUtils.MakeConstant(Math.Round(Convert.ToDouble(a.symbol.value)), false);
		}

		/// <summary>
		/// Math2.Fmod computes the remainder in double. The result is marked int only when both
		/// operands are ints.
		/// </summary>
		private static ExpressionTreeNode Mod(ExpressionTreeNode a, ExpressionTreeNode b)
		{
			bool isInt = a.symbol.value is int && b.symbol.value is int;
			return ExpressionTreeNodeUtils.MakeConstant(Math2.Fmod(Convert.ToDouble(a.symbol.value), Convert.ToDouble(b.symbol.value)), isInt);
		}

		/// <summary>
		/// pow(2, 3) gives 8.0 marked int. Only the operand types decide the marking, so pow(2, -1)
		/// gives 0.5 and is also marked int.
		/// </summary>
		private static ExpressionTreeNode Pow(ExpressionTreeNode a, ExpressionTreeNode b)
		{
			bool isInt = a.symbol.value is int && b.symbol.value is int;
			return ExpressionTreeNodeUtils.MakeConstant(Math.Pow(Convert.ToDouble(a.symbol.value), Convert.ToDouble(b.symbol.value)), isInt);
		}

		/// <summary>
		/// Convert.ToInt32 rounds a double operand to the nearest integer before the shift, so
		/// shl(1, 4) gives 16 and shl(2.6, 1) gives 6. C# uses only the low five bits of an int
		/// shift count.
		/// </summary>
		private static ExpressionTreeNode Shl(ExpressionTreeNode a, ExpressionTreeNode b)
		{
			bool isInt = a.symbol.value is int && b.symbol.value is int;
			return ExpressionTreeNodeUtils.MakeConstant(Convert.ToInt32(a.symbol.value) << Convert.ToInt32(b.symbol.value));
		}

		/// <summary>
		/// &gt;&gt; on an int is an arithmetic shift, so shr(-8, 1) gives -4.
		/// </summary>
		private static ExpressionTreeNode Shr(ExpressionTreeNode a, ExpressionTreeNode b)
		{
			bool isInt = a.symbol.value is int && b.symbol.value is int;
			return ExpressionTreeNodeUtils.MakeConstant(Convert.ToInt32(a.symbol.value) >> Convert.ToInt32(b.symbol.value));
		}
		#region ICodeBlockTransform implementation

		public CodeBlockTransformFlags Flags
		{
			get {
				return CodeBlockTransformFlags.None;
			}
		}

		/// <summary>
		/// Reports that the transform applies to any block. Every guard sits inside the rewrite
		/// rules of Process.
		/// </summary>
		public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
		{
			return Validity.Valid;
		}

		/// <summary>
		/// The per-expression results are ORed together. The method returns true when at least one
		/// expression reports a change, and false when the range holds no expressions.
		/// </summary>
		public bool Transform(CodeBlock cb, IContextProvider contextProvider)
		{
			bool changed = false;
			foreach (InstructionNode inode in cb.Range.Expressions)
			{
				// |= is used instead of ||, so Process still runs on every expression after one of
				// them has changed.
				changed |= Process(inode.Expr, flattenExpr);
			}
			return changed;
		}
		#endregion

		/// <summary>
		/// Rewrites expr and its subtree in place and returns whether any rule set changed. Flags
		/// returned by the recursive calls made inside the loop are ignored; the branch that makes
		/// such a call sets changed itself.
		/// </summary>
		public static bool Process(ExpressionTreeNode expr, bool flattenExpression = true)
		{
			bool changed = false;
			// Flattening first turns (2 + x) + 3 into the single sum 2 + x + 3, so the
			// constant-merging rule below sees every term and produces x + 5.
			if (flattenExpression)
				Flatten(expr, ref changed);
			// Rewrites are done in place through CopyFrom while this enumeration is running. A
			// rewritten node is not revisited by this loop, so several branches call Process again
			// on it.
			foreach (ExpressionTreeNode child in expr.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ChildrenFirst))
			{
				// Leaves, such as constants and variables, have nothing to fold. Children-first
				// order means each rule below sees operands that were already simplified.
				if (child.IsLeaf)
					continue;
				else if (child.symbol.IsOperator(OperatorTypes.OP_ADD) ||
					     child.symbol.IsOperator(OperatorTypes.OP_SUB) ||
				         child.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) ||
				         child.symbol.IsOperator(OperatorTypes.OP_DIVIDE) ||
				         child.symbol.IsOperator(OperatorTypes.OP_POW) ||
				         child.symbol.IsOperator(OperatorTypes.OP_NEGATE))
				{
					// Covers unary neg as well: the loop over children is skipped and the single
					// operand is negated after it. Folding is done in double. The result is marked
					// int only when every operand is int, so 7 / 2 folds to the double 3.5 and is
					// then marked int.
					if (child.children.All(c => c.symbol.type == SymbolTypes.Scalar))
					{
						// The first operand seeds the fold and the others are applied from left to
						// right, so 2 - 3 - 4 gives (2 - 3) - 4 = -5 and a power chain folds as (a
						// ^ b) ^ c.
						object lhs = child.children[0].symbol.value;
						double result = Convert.ToDouble(lhs);
						bool typeIsInt = lhs is int;
						OperatorTypes op = (OperatorTypes)child.symbol.value;
						for (int j = 1; j < child.children.Length; j++)
						{
							object rhs = child.children[j].symbol.value;
							double val = Convert.ToDouble(rhs);
							typeIsInt &= rhs is int;
							// An operator that is not in this switch, such as neg, leaves result
							// unchanged inside the loop.
							switch (op)
							{
								case OperatorTypes.OP_ADD: result += val; break;
								case OperatorTypes.OP_SUB: result -= val; break;
								case OperatorTypes.OP_MULTIPLY: result *= val; break;
								case OperatorTypes.OP_DIVIDE: result /= val; break;
								case OperatorTypes.OP_POW: result = Math.Pow(result, val); break;
							}
						}
						if (op == OperatorTypes.OP_NEGATE)
							result = -result;
						// CopyFrom overwrites this node with the new constant, so references held
						// by the parent stay valid.
						child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(result, typeIsInt));
						changed = true;
					}
					else
					{
						// Assigned only inside the sign-flip condition further down, through the
						// True helper.
						OperatorTypes opType;
						// Constants in a sum with two or more constants are merged into one term,
						// appended after the non-constant terms. Example: 2 + x + 3 + y becomes x
						// + y + 5. When the sum is 0 the constant is dropped, so 1 + x + (-1)
						// becomes x.
						if (child.symbol.IsOperator(OperatorTypes.OP_ADD) &&
						    child.children.Count(c => c.symbol.type == SymbolTypes.Scalar) >= 2)
						{
							// Merge all constants
							var result = new PostFixExpressionBuilder();
							double sum = 0;
							bool typeIsInt = true;
							// Counts the non-constant terms copied into the builder.
							int i = 0;
							foreach (ExpressionTreeNode operand in child.children)
							{
								if (operand.symbol.type == SymbolTypes.Scalar)
								{
									object rhs = operand.symbol.value;
									double val = Convert.ToDouble(rhs);
									typeIsInt &= rhs is int;
									sum += val;
								}
								else
								{
									result.val(operand);
									// add() is emitted only from the second non-constant term on,
									// so the builder never adds with a single value on its stack.
									if (++i > 1)
										result.add();
								}
							}
							if (sum != 0)
							{
								// For 2 + x + 3.5 the merged constant is 5.5 and typeIsInt is
								// false, so it stays a double.
								result.val(ExpressionTreeNodeUtils.MakeConstant(sum, typeIsInt));
								result.add();
							}
							// This branch runs only when some operand is not a constant, so the
							// builder always holds at least one term. BuildNode gives the rebuilt
							// sum the original node's type information.
							child.CopyFrom(result.BuildNode(child.TypeInfo));
							changed = true;
						}
						else if (child.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) && child.children.Length == 2 &&
						         child.children[0].IsConstantScalarWithValue(1))
						{
							// 1 * x becomes x. Only products with exactly two factors are matched.
							child.CopyFrom(child.children[1]);
							changed = true;
						}
						else if ((child.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) || child.symbol.IsOperator(OperatorTypes.OP_DIVIDE)) &&
						         child.children.Length == 2 && child.children[1].IsConstantScalarWithValue(1))
						{
							// x * 1 and x / 1 become x. Only the second operand is tested, so 1 /
							// x is left unchanged.
							child.CopyFrom(child.children[0]);
							changed = true;
						}
						else if ((child.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) || child.symbol.IsOperator(OperatorTypes.OP_DIVIDE)) &&
						         child.children.Length == 2 && child.children[1].IsConstantScalarWithValue(-1))
						{
							// arg * -1 => neg(arg)
							var neg = new PostFixExpressionBuilder();
							neg.val(child.children[0]);
							// The negation takes the operand's own type information.
							neg.op(OperatorTypes.OP_NEGATE, child.children[0].TypeInfo);
							child.CopyFrom(neg);
							changed = true;
						}
						else if (child.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) &&
						         child.children.Length == 2 && child.children[0].IsConstantScalarWithValue(-1))
						{
							// -1 * arg => neg(arg)
							var neg = new PostFixExpressionBuilder();
							neg.val(child.children[1]);
							neg.op(OperatorTypes.OP_NEGATE, child.children[1].TypeInfo);
							child.CopyFrom(neg);
							changed = true;
						}
						else if (child.symbol.IsOperator(OperatorTypes.OP_SUB) && child.children[0].IsConstantScalarWithValue(0))
						{
							// 0 - arg = -1 * arg => neg(arg)
							var neg = new PostFixExpressionBuilder();
							// This matches any subtraction whose first operand is the constant 0,
							// for example 0 - y becomes neg(y).
							neg.val(child.children[1]);
							neg.op(OperatorTypes.OP_NEGATE, child.children[1].TypeInfo);
							child.CopyFrom(neg);
							changed = true;
						}
						else if (child.symbol.IsOperator(OperatorTypes.OP_ADD) &&
						         child.children.Length == 2 && child.children[0].IsConstantScalarWithValue(0))
						{
							// 0 + arg = arg
							var result = new PostFixExpressionBuilder();
							// Only one value is pushed, so the node becomes a plain copy of the
							// second operand.
							result.val(child.children[1]);
							child.CopyFrom(result);
							changed = true;
						}
						else if ((child.symbol.IsOperator(OperatorTypes.OP_ADD) ||
						          child.symbol.IsOperator(OperatorTypes.OP_SUB)) &&
						         child.children.Length == 2 && child.children[1].IsConstantScalarWithValue(0))
						{
							// arg + 0 = arg - 0 = arg
							var result = new PostFixExpressionBuilder();
							// Only one value is pushed, so the node becomes a plain copy of the
							// first operand.
							result.val(child.children[0]);
							child.CopyFrom(result);
							changed = true;
						}
						else if (((child.symbol.IsOperator(OperatorTypes.OP_SUB) && True(opType = OperatorTypes.OP_ADD)) ||
						          (child.symbol.IsOperator(OperatorTypes.OP_ADD) && True(opType = OperatorTypes.OP_SUB) && !flattenExpression)) &&
						         child.children[1].symbol.type == SymbolTypes.Scalar && child.children.Length == 2 &&
						         Convert.ToDouble(child.children[1].symbol.value) < 0)
						{
							// arg - (-value) = arg + value, arg + (-value) = arg - value
							object value = child.children[1].symbol.value;
							// The True calls assign opType inside the condition. A subtraction
							// picks add, and an addition picks sub, but only when flattening is
							// off, because a flattened sum keeps negative constants as terms.
							// Example: x - (-3) becomes x + 3.
							var result = new PostFixExpressionBuilder();
							result.val(child.children[0]);
							// The negated constant stays marked int when the original value was an
							// int, so -3 becomes the int 3.
							result.val(ExpressionTreeNodeUtils.MakeConstant(-Convert.ToDouble(value), value is int));
							result.op(opType, child.children[1].TypeInfo);
							child.CopyFrom(result.BuildNode(child.TypeInfo));
							// The new constant may now be 0 or mergeable, so the rewritten node is
							// simplified again. This call uses the default flattenExpression.
							Process(child);
							changed = true;
						}
						else if (child.symbol.IsOperator(OperatorTypes.OP_POW) && child.children[1].IsConstantScalarWithValue(1))
						{
							// arg ^ 1 = arg
							var result = new PostFixExpressionBuilder();
							// x ^ 1 becomes x. A constant base never reaches this point, because
							// the all-constant fold above takes it first.
							result.val(child.children[0]);
							child.CopyFrom(result);
							changed = true;
						}
						else if (child.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) &&
						         child.children.Length == 2 &&
						         (child.children[0].IsConstantScalarWithValue(0) || child.children[1].IsConstantScalarWithValue(0)))
						{
							// A product with a literal zero factor. PrecalculateNullProduct builds
							// a zero of the right shape and element type, or leaves the node
							// unchanged.
							PrecalculateNullProduct(child, ref changed);
						}
						else if (!flattenExpression && child.symbol.IsOperator(OperatorTypes.OP_ADD) &&
						         child.children.Skip(1).Any(c => c.symbol.IsOperator(OperatorTypes.OP_NEGATE)))
						{
							// arg0 + (-arg1) = arg0 - arg1
							var result = new PostFixExpressionBuilder();
							// Each later term is pushed followed by add or sub, so a + (-b) + c
							// becomes the left-leaning chain (a - b) + c. A negated first term
							// stays as it is, because the check skips it.
							result.val(child.children[0]);
							for (int i = 1; i < child.children.Length; i++)
							{
								if (child.children[i].symbol.IsOperator(OperatorTypes.OP_NEGATE))
								{
									// The operand of the negation is pushed in place of the
									// negation itself.
									result.val(child.children[i].children[0]);
									result.op(OperatorTypes.OP_SUB, child.TypeInfo);
								}
								else
								{
									result.val(child.children[i]);
									result.op(OperatorTypes.OP_ADD, child.TypeInfo);
								}
							}
							child.CopyFrom(result);
						}
						else if (child.symbol.IsOperator(OperatorTypes.OP_SUB) && child.children.Length == 2 &&
						         child.children[1].symbol.IsOperator(OperatorTypes.OP_NEGATE))
						{
							// arg0 - -arg1 = arg0 + arg1
							var result = new PostFixExpressionBuilder();
							result.val(child.children[0]);
							result.val(child.children[1].children[0]);
							result.op(OperatorTypes.OP_ADD, child.TypeInfo);
							child.CopyFrom(result);
						}
						else if (child.symbol.IsOperator(OperatorTypes.OP_SUB) && flattenExpression &&
						         child.children[0].symbol.IsOperator(OperatorTypes.OP_ADD))
						{
							// (arg0 + arg1) - arg2 = (arg0 + arg1) + (-arg2)
							var result = new PostFixExpressionBuilder();
							// Runs only when flattening. (a + b) - c becomes (a + b) + (-c), and
							// the recursive Process call then flattens it into a + b + (-c).
							result.val(child.children[0]);
							result.val(child.children[1]);
							result.op(OperatorTypes.OP_NEGATE, child.children[1].TypeInfo);
							result.op(OperatorTypes.OP_ADD, child.TypeInfo);
							child.CopyFrom(result);
							Process(child);
							changed = true;
						}
						else if ((child.symbol.IsOperator(OperatorTypes.OP_ADD) ||
						          child.symbol.IsOperator(OperatorTypes.OP_SUB)) &&
						         flattenExpression &&
						         child.children.Any(c => c.symbol.IsOperator(OperatorTypes.OP_SUB)))
						{
							// arg0 + (arg1 - arg2) + arg3 => a0 + a1 - a2 + a3
							var result = new PostFixExpressionBuilder();
							// Set when at least one operand is a subtraction. If none is, the
							// builder output is discarded and the node is left unchanged.
							bool regrouped = false;
							// Tracks how many values the running sum holds, so add() is emitted
							// only once a left operand exists.
							int count = 0;
							foreach (ExpressionTreeNode node in child.children)
							{
								// When the outer node is a subtraction, its second operand is
								// subtracted, so that operand's parts are pushed with opposite
								// signs. Example: a - (b - c) becomes a + (-b) + c, while a + (b -
								// c) becomes a + b + (-c).
								bool negate = child.symbol.IsOperator(OperatorTypes.OP_SUB) &&
								              ReferenceEquals(node, child.children[1]);
								if (node.symbol.IsOperator(OperatorTypes.OP_SUB))
								{
									result.val(node.children[0]);
									if (negate)
										result.op(OperatorTypes.OP_NEGATE, node.children[0].TypeInfo);
									// count is also raised after the left half, so the right
									// half's add() always has two values on the stack.
									if (count > 0)
										result.add();
									count++;
									result.val(node.children[1]);
									if (!negate)
										result.op(OperatorTypes.OP_NEGATE, node.children[1].TypeInfo);
									result.add();
									regrouped = true;
								}
								else
								{
									result.val(node);
									if (negate)
										result.op(OperatorTypes.OP_NEGATE, node.TypeInfo);
									if (count >= 1)
										result.add();
								}
								count++;
							}
							if (regrouped)
							{
								// BuildNode keeps the original type information. The nested
								// Process call uses its default flattening, which agrees with this
								// branch because it runs only when flattening.
								child.CopyFrom(result.BuildNode(child.TypeInfo));
								Process(child);
								changed = true;
							}
						}
					}

					// These cases are checked after the arithmetic rewrites above, so a node that
					// was just rewritten to neg is handled in this same visit.
					if (child.symbol.IsOperator(OperatorTypes.OP_NEGATE) &&
					    child.children[0].symbol.IsOperator(OperatorTypes.OP_SUB))
					{
						// -(template - param) = param - template
						var result = new PostFixExpressionBuilder();
						// A flattened form keeps a sum, -a + b, so later passes see one addition.
						// The unflattened form is b - a.
						if (flattenExpression)
						{
							result.val(child.children[0].children[0]);
							result.op(OperatorTypes.OP_NEGATE, child.children[0].children[0].TypeInfo);
							result.val(child.children[0].children[1]);
							result.op(OperatorTypes.OP_ADD, child.TypeInfo);
						}
						else
						{
							// The second operand of the inner subtraction is pushed first, which
							// gives b - a.
							result.val(child.children[0].children[1]);
							result.val(child.children[0].children[0]);
							result.op(OperatorTypes.OP_SUB, child.TypeInfo);
						}
						child.CopyFrom(result);
						changed = true;
					}
					else if (child.symbol.IsOperator(OperatorTypes.OP_NEGATE) &&
					         child.children[0].symbol.IsOperator(OperatorTypes.OP_ADD))
					{
						// Handles a negated sum with any number of terms. The first term is always
						// negated on its own.
						ExpressionTreeNode first = child.children[0].children[0];
						var result = new PostFixExpressionBuilder();
						result.val(first);
						result.op(OperatorTypes.OP_NEGATE, first.TypeInfo);
						// -(a + b + c) becomes -a + -b + -c when flattening, and -a - b - c
						// otherwise.
						foreach (ExpressionTreeNode arg in child.children[0].children.Skip(1))
						{
							result.val(arg);
							if (flattenExpression)
							{
								result.op(OperatorTypes.OP_NEGATE, child.TypeInfo);
								result.op(OperatorTypes.OP_ADD, child.TypeInfo);
							}
							else
							{
								result.op(OperatorTypes.OP_SUB, child.TypeInfo);
							}
						}
						child.CopyFrom(result);
						// The rebuilt expression can contain new negated sums or double negations,
						// and this call resolves them with the same flattening choice.
						Process(child, flattenExpression);
						changed = true;
					}
					else if (child.symbol.IsOperator(OperatorTypes.OP_NEGATE) &&
					         child.children[0].symbol.IsOperator(OperatorTypes.OP_NEGATE))
					{
						// -(-value) = value
						child.CopyFrom(child.children[0].children[0]);
						changed = true;
					}
					else if (child.symbol.IsOperator(OperatorTypes.OP_DIVIDE) && child.children[0].symbol.IsOperator(OperatorTypes.OP_MULTIPLY))
					{
						int idx;
						// (x * y * z) / y drops the matching factor, using a comparison that
						// ignores types. times is emitted from the second kept factor on. The
						// expression i minus (1 when past idx) is the position among the kept
						// factors.
						if ((idx = child.children[0].children.IndexOf(child.children[1], new TypelessExpressionTreeNodeEqualityComparer())) >= 0)
						{
							var result = new PostFixExpressionBuilder();
							for (int i = 0; i < child.children[0].children.Length; i++)
							{
								if (i != idx)
								{
									result.val(child.children[0].children[i]);
									if (i - (i < idx ? 0 : 1) >= 1)
										result.op(OperatorTypes.OP_MULTIPLY, child.TypeInfo);
								}
							}
							// (x * y) / y becomes x, and (x * y * z) / y becomes x * z. The
							// matching factor is found with the comparer that ignores types.
							child.CopyFrom(result);
							changed = true;
							continue;
						}
					}
					else if (child.symbol.IsOperator(OperatorTypes.OP_SUB) &&
					         child.children[0].Equals(child.children[1]) && child.children[0].TypeInfo.IsScalar())
					{
						// x - x becomes the int 0 only for scalar types. A matrix minus itself
						// would need a zero matrix, not a scalar.
						child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(0));
						changed = true;
					}
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_NEGATE) && child.children[0].symbol.type == SymbolTypes.Scalar)
				{
					object arg = child.children[0].symbol.value;
					double val = Convert.ToDouble(arg);
					child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(-val, arg is int));
					changed = true;
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_NEGATE) && 
				         child.children[0].symbol.IsOperator(OperatorTypes.OP_NEGATE))
				{
					child.CopyFrom(child.children[0].children[0]);
					changed = true;
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_PW_POW) && child.children[1].IsConstantScalarWithValue(1))
				{
					// A pointwise power with exponent 1 is replaced by its base.
					var result = new PostFixExpressionBuilder();
					result.val(child.children[0]);
					child.CopyFrom(result);
					changed = true;
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY) &&
				         child.children.Length == 2 &&
				         (child.children[0].IsConstantScalarWithValue(0) || child.children[1].IsConstantScalarWithValue(0)))
				{
					// A pointwise product with a literal zero factor is handled the same way as
					// the ordinary product.
					PrecalculateNullProduct(child, ref changed);
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_EQUAL) &&
				         child.children[0].symbol.type == SymbolTypes.Scalar &&
				         child.children[1].symbol.type == SymbolTypes.Scalar &&
				         Convert.ToDouble(child.children[0].symbol.value) == Convert.ToDouble(child.children[1].symbol.value))
				{
					// Two equal scalar constants compare to the int 1. Unequal scalar constants go
					// on to the general comparison fold near the end of the chain, which produces
					// 0.
					child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
					changed = true;
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_NOTEQUAL) &&
				         child.children[0].symbol.type == SymbolTypes.Scalar &&
				         child.children[1].symbol.type == SymbolTypes.Scalar &&
				         Convert.ToDouble(child.children[0].symbol.value) != Convert.ToDouble(child.children[1].symbol.value))
				{
					// Two different scalar constants under != become the int 1.
					child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
					changed = true;
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_EQUAL) &&
				         child.children[0].IsConstantVector() && child.children[1].IsConstantVectorOfLength(child.children[0].children.Length) &&
				         AreConstantVectorExprsEqual(child.children[0], child.children[1]))
				{
					// Two constant vectors of the same length are equal when their element values
					// match in order when compared as doubles.
					child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
					changed = true;
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_NOTEQUAL) &&
				         child.children[0].IsConstantVector() && child.children[1].IsConstantVectorOfLength(child.children[0].children.Length) &&
				         !AreConstantVectorExprsEqual(child.children[0], child.children[1]))
				{
					// Constant vectors of the same length that differ in at least one element
					// become 1 under !=.
					child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
					changed = true;
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_LOG_AND) &&
				         child.children[1].symbol.type == SymbolTypes.Scalar &&
				         Convert.ToDouble(child.children[1].symbol.value) != 0)
				{
					// a && c with a nonzero constant c becomes a itself, not forced to 0 or 1. For
					// example x && 1 becomes x.
					child.CopyFrom(child.children[0]);
					changed = true;
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_LOG_OR) &&
				         child.children[1].IsConstantScalarWithValue(0))
				{
					// a || 0 becomes a.
					child.CopyFrom(child.children[0]);
					changed = true;
				}
				else if (child.symbol.type == SymbolTypes.Function)
				{
					// When both operands are ints, C#'s % keeps the dividend's sign, so mod(-7, 3)
					// folds to -1. Otherwise the double remainder is used, so mod(7.5, 2) gives
					// 1.5. A zero divisor skips this branch.
					if (child.IsFunction("mod", 2) &&
					    child.children[0].symbol.type == SymbolTypes.Scalar &&
					    child.children[1].symbol.type == SymbolTypes.Scalar &&
					    child.children[1].GetConstantValue() != 0)
					{
						bool isInt = child.children.All(c => c.symbol.value is int);
						if (isInt)
							child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(child.children[0].GetConstantIntValue() % child.children[1].GetConstantIntValue()));
						else
							child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(child.children[0].GetConstantValue() % child.children[1].GetConstantValue(), false));
						changed = true;
					}
					else if (child.IsFunction("min", 2) &&
					         child.children[0].symbol.type == SymbolTypes.Scalar &&
					         child.children[1].symbol.type == SymbolTypes.Scalar)
					{
						// min(3, 2.5) gives the double 2.5, because one operand is not an int.
						bool isInt = child.children.All(c => c.symbol.value is int);
						child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(Math.Min(child.children[0].GetConstantValue(),
						                                                             child.children[1].GetConstantValue()), isInt));
						changed = true;
					}
					else if (child.IsFunction("max", 2) &&
					         child.children[0].symbol.type == SymbolTypes.Scalar &&
					         child.children[1].symbol.type == SymbolTypes.Scalar)
					{
						bool isInt = child.children.All(c => c.symbol.value is int);
						// max(3, 4) gives the int 4, because both operands are ints.
						child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(Math.Max(child.children[0].GetConstantValue(),
						                                                             child.children[1].GetConstantValue()), isInt));
						changed = true;
					}
					else if ((child.IsFunction("max", 2) || child.IsFunction("min", 2)) &&
					         child.children[0].Equals(child.children[1]))
					{
						// min(x, x) and max(x, x) become x when the two arguments are Equal.
						child.CopyFrom(child.children[0]);
						changed = true;
					}
					else if (IsMeanMinProdMinMaxFunction(child, 1) && IsScalar(child.children[0]))
					{
						// A reduction over one scalar expression returns that expression, so
						// sum(x) with a scalar x becomes x. IsScalar rejects a scalar-typed tree
						// that contains operands which are not scalar.
						child.CopyFrom(child.children[0]);
						changed = true;
					}
					else if (IsMeanMinProdMinMaxFunction(child, 1) && child.children[0].IsConstantVector())
					{
						double[] values = child.children[0].children.Map(ExpressionTreeNodeExt.GetConstantValue);
						// An empty vector also counts as int, because All over no elements is
						// true.
						bool isInt = child.children[0].children.All(c => c.symbol.value is int);
						double res = 0.0;
						switch (child.GetFunctionName())
						{
							case "min": res = Math2.Min(values); break;
							case "max": res = Math2.Max(values); break;
							case "sum": res = values.Sum(); break;
							case "mean":
								// Averaging an empty sequence throws, so an empty constant vector
								// is given a mean of +infinity instead.
								if (values.Length > 0)
									res = values.Average();
								else
									res = double.PositiveInfinity;
								isInt = false;
								break;
							// prod of an empty vector folds to 1.0, the seed of Aggregate. For
							// example, prod([2, 3]) gives 6 marked int.
							case "prod": res = values.Aggregate(1.0, (a, b) => a * b); break;
						}
						child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(res, isInt));
						changed = true;
						continue;
					}
					else if (IsMeanMinProdMinMaxFunction(child, 1) && child.children[0].IsVectorExpr() &&
					         child.children[0].children.Length == 2 &&
					         !child.children.Any(c => c.symbol.IsOperator(OperatorTypes.OP_CONCAT)))
					{
						// A reduction over a two-element vector literal becomes its binary form:
						// sum([a, b]) becomes a + b, and mean([a, b]) becomes (a + b) / 2.
						// Concatenations are excluded.
						var result = new PostFixExpressionBuilder();
						result.val(child.children[0].children[0]);
						result.val(child.children[0].children[1]);
						switch (child.GetFunctionName())
						{
							case "min": result.function("min", 2, child.TypeInfo); break;
							case "max": result.function("max", 2, child.TypeInfo); break;
							case "sum": result.op(OperatorTypes.OP_ADD, child.TypeInfo); break;
							case "prod": result.op(OperatorTypes.OP_MULTIPLY, child.TypeInfo); break;
							case "mean":
								result.op(OperatorTypes.OP_ADD, child.TypeInfo);
								// The divisor is the int constant 2.
								result.constant(2);
								result.op(OperatorTypes.OP_DIVIDE, child.TypeInfo);
								break;
						}
						child.CopyFrom(result);
						changed = true;
						continue;
					}
					else if (IsMeanMinProdMinMaxFunction(child, 1) && IsMeanMinProdMinMaxFunction(child.children[0], 1))
					{
						// A reduction applied to another one-argument reduction is replaced by the
						// inner call, so max(sum(v)) becomes sum(v).
						child.CopyFrom(child.children[0]);
						changed = true;
					}
					else if (child.IsFunction("max", 2) &&
					         (child.children[0].IsFunction("max", 2) &&
					          child.children[0].children.All(c => c.TypeInfo.IsScalar()) ||
					          child.children[1].IsFunction("max", 2) && child.children[1].children.All(c => c.TypeInfo.IsScalar()) ||
					          child.children[0].IsFunction("max", 1) && child.children[0].children[0].IsVectorExpr() ||
					          child.children[1].IsFunction("max", 1) && child.children[1].children[0].IsVectorExpr()))
					{
						// Nested maxes are merged into one max over a vector literal, so
						// max(max(a, b), c) becomes max([a, b, c]). The set with the type-ignoring
						// comparer drops repeats, so max(max(a, b), a) becomes max([a, b]).
						// Elements appear in the set's enumeration order.
						var result = new PostFixExpressionBuilder();
						var vals = new HashSet<ExpressionTreeNode>(new TypelessExpressionTreeNodeEqualityComparer());
						foreach (ExpressionTreeNode arg in child.children)
						{
							if (arg.IsFunction("max", 1))
								vals.AddRange(arg.children[0].children);
							else if (arg.IsFunction("max", 2))
								vals.AddRange(arg.children);
							else
								vals.Add(arg);
						}
						foreach (ExpressionTreeNode val in vals)
							result.val(val);
						// The literal is typed as a scalar vector whose length is the number of
						// merged values.
						result.vectorCtor(vals.Count, 
						                  TypeUtils.VectorTypeFor(QTypeInfo.Scalar, 
						                                          vals.Count, true));
						result.function("max", 1, child.TypeInfo);
						child.CopyFrom(result);
						changed = true;
						continue;
					}
					else if (child.IsFunction(out string functionName) && child.children.Length == 1 &&
					         child.children[0].symbol.type == SymbolTypes.Scalar &&
					         unaryFunctionHandler.TryGetValue(functionName, out var func1))
					{
						// Any other one-argument call on a scalar constant is folded through the
						// unary table. Names missing from the table fall through unchanged.
						child.CopyFrom(func1(child.children[0]));
						changed = true;
					}
					else if (child.IsFunction(out functionName) && child.children.Length == 2 &&
					         child.children[0].symbol.type == SymbolTypes.Scalar &&
					         child.children[1].symbol.type == SymbolTypes.Scalar &&
					         binaryFunctionHandler.TryGetValue(functionName, out var func2))
					{
						// Two-argument calls on scalar constants are folded through the binary
						// table in the same way.
						child.CopyFrom(func2(child.children[0], child.children[1]));
						changed = true;
					}
					else if (child.IsFunction("transpose", 1))
					{
						// Only a scalar (constant or variable) is its own transpose.
						if ((child.children[0].symbol.type == SymbolTypes.Scalar ||
						    child.children[0].symbol.type == SymbolTypes.Variable) &&
						    child.children[0].TypeInfo.IsScalar())
						{
							child.CopyFrom(child.children[0]);
							changed = true;
						}
					}
					else if (child.IsFunction("numel", 1) &&
					         (child.children[0].IsVectorExpr() || child.children[0].IsCellVectorExpr()))
					{
						// numel of a vector or cell literal is its element count, so numel([a, b,
						// c]) gives the int 3.
						int len = child.children[0].children.Length;
						child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(len));
						changed = true;
						continue;
					}
					else if (child.IsFunction("numel", 1) && child.children[0].IsConstantSequence(out double start, out double step, out double stop))
					{
						// The element count of a constant start:step:stop sequence. It is folded
						// to an int constant.
						var cnt = Math2.CalcSequenceLength(start, step, stop);
						child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(cnt));
						changed = true;
					}
					else if (child.IsFunction("numel", 1) && (child.children[0].IsArrayIndexer()) && child.children[0].TypeInfo.IsScalar())
					{
						// numel of an indexing expression is the product of one count per index
						// position. A fixed-length vector index adds its length, a colon at
						// position i adds size(array, i), and any other index adds numel of that
						// index. Example: A[:, v] with v of fixed length 3 becomes size(A, 0) * 3.
						var result = new PostFixExpressionBuilder();
						var node = child.children[0];
						for (int i = 0; i < node.children.Length; i++)
						{
							if (node.children[i].TypeInfo.IsVecXType())
								result.constant(node.children[i].TypeInfo.typeLength.Value);
							else if (node.children[i].IsVariableRefWithName(":"))
							{
								result.variableRef(node.GetVariableName());
								result.constant(i);
								result.function("size", 2, QTypeInfo.Int);
							}
							else
							{
								result.val(node.children[i]);
								result.function("numel", 1, QTypeInfo.Int);
							}
							// The multiply is emitted from the second position on, so the factors
							// chain from left to right.
							if (i > 0)
								result.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
						}
						child.CopyFrom(result);
						// Runs again so the generated numel and size calls can fold as well.
						Process(child, flattenExpression);
						changed = true;
						continue;
					}
					else if (child.IsFunction("size", 1))
					{
						if (child.children[0].IsVectorExpr() || child.children[0].IsCellVectorExpr())
						{
							int len = child.children[0].children.Length;
							// A nested vector literal is treated as a matrix, giving size [rows,
							// cols]. A flat vector gives [1, len], so an empty literal gives [1,
							// 0].
							if (child.children[0].children.Length > 0)
							{
								if (child.children[0].children[0].IsVectorExpr() || child.children[0].children[0].IsCellVectorExpr())
								{
									int len2 = child.children[0].children[0].children.Length;
									// [[1, 2, 3], [4, 5, 6]] gives [2, 3]. The column count is
									// taken from the first row only.
									child.CopyFrom(ExpressionTreeNodeUtils.MakeConstantVectorExpr(TypeUtils.VectorType(2, true),
									                                                              new[] { len, len2}));
									changed = true;
									continue;
								}
							}
							child.CopyFrom(ExpressionTreeNodeUtils.MakeConstantVectorExpr(TypeUtils.VectorType(2, true), new[] { 1, len }));
							changed = true;
							continue;
						}
					}
					else if (child.IsFunction("size", 2) && (child.children[0].IsArrayIndexer()) &&
					         child.children[1].IsConstantInt(out int dim) && dim >= 0 && dim < child.children[0].children.Length &&
					         child.children[0].children[dim].IsVariableRefWithName(":"))
					{
						// The size of an indexing expression along a dimension indexed by a colon
						// equals the size of the indexed array in that dimension, so size(A[:, 2],
						// 0) becomes size(A, 0).
						var result = new PostFixExpressionBuilder();
						result.variableRef(child.children[0].GetVariableName());
						result.constant(dim);
						result.function("size", 2, child.TypeInfo);
						child.CopyFrom(result);
						changed = true;
					}
					else if (child.IsFunction("numel", 1) || child.IsFunction("size", 2))
					{
						// The type system already knows the count. It is folded here as a double
						// constant even though the known value is an int.
						if (child.TypeInfo.constantValue.HasValue)
						{
							var count = child.TypeInfo.constantValue.Value;
							if (count.type == QValue.Types.QVT_SCALAR)
							{
								child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(child.TypeInfo.constantValue.Value.ToDouble(), false));
								changed = true;
								continue;
							}
						}
					}
					else if (child.IsFunction("copy", 1) && child.children[0].IsFunction("copy", 1))
					{
						// copy(copy(x)) collapses to a single copy(x).
						while (child.IsFunction("copy", 1) && child.children[0].IsFunction("copy", 1))
							child.CopyFrom(child.children[0]);
						changed = true;
					}
					else if (child.IsFunction("reshape", 2))
					{
						if (child.children[0].IsFunction("zeros") || child.children[0].IsFunction("uninit") || child.children[0].IsFunction("ones"))
						{
							if (child.children[0].children[0].IsConstantVector() || child.children[0].children[0].IsConstantScalar())
							{
								// reshape(zeros(s), t) becomes zeros(t) only when both shapes have
								// the same constant element count. EvalConstantProd returns
								// int.MinValue when the count cannot be found.
								if (child.children[1].IsConstantVector() &&
									EvalConstantProd(child.children[0].children[0]) == EvalConstantProd(child.children[1]))
								{
									var result = new PostFixExpressionBuilder();
									result.val(child.children[1]);
									// The new call keeps the original function name, so
									// reshape(ones([2, 3]), [3, 2]) becomes ones([3, 2]), because
									// both counts are 6.
									result.function(child.children[0].GetFunctionName(), 1, child.TypeInfo);
									child.CopyFrom(result);
									changed = true;
								}
							}
						}
					}
				}
				else if (child.symbol.type == SymbolTypes.Array2ndLevelIndexer &&
				         child.children.Length == 2 &&
				         child.children[0].IsVectorExpr() &&
				         child.children[1].IsConstantInt(out int idx) &&
				         idx >= 0 && idx < child.children[0].children.Length)
				{
					// Indexing a vector literal with an in-range constant returns that element, so
					// [a, b, c][1] becomes b. Indices are zero-based here: 0 is accepted and
					// Length is not.
					child.CopyFrom(child.children[0].children[idx]);
					changed = true;
				}
				else if (child.symbol.type == SymbolTypes.Array2ndLevelIndexer &&
				         child.children[0].symbol.IsOperator(OperatorTypes.OP_DOTDOT) &&
				         child.children[0].children[0].IsConstantInt(out int start) &&
				         child.children[0].children[1].IsConstantInt(out int end) &&
				         child.children[1].IsConstantInt(out int i1) && i1 >= 0 && i1 <= end - start)
				{

					// An int range start..end indexed by i between 0 and end - start gives start +
					// i, so (3..7)[2] becomes 5.
					child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(start + i1));
					changed = true;
				}
				else if (child.symbol.type == SymbolTypes.Array2ndLevelIndexer &&
				         child.children[0].symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT) &&
				         child.children[0].children[0].IsConstantInt(out start) &&
				         child.children[0].children[1].IsConstantInt(out int stride) &&
				         child.children[0].children[2].IsConstantInt(out end) &&
				         child.children[1].IsConstantInt(out int i2) && i2 >= 0 && i2 < (end - start) / stride + 1)
				{
					// The stepped range's children are start, stride and end, and its element
					// count is (end - start) / stride + 1 in integer division. With start 0,
					// stride 2 and end 9 there are 5 elements, so index 3 gives 6 and index 5 is
					// rejected.
					child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(start + stride * i2));
					changed = true;
				}
				else if (child.symbol.type == SymbolTypes.Array2ndLevelIndexer &&
				         ((child.children[0].symbol.type == SymbolTypes.MemberReference && (child.children[0].children[0].IsTypeNameRef() || 
				                                                                    (child.children[0].children[0].TypeInfo.flags & QTypeInfo.Flags.TypeInfo) > 0)) && 
				         (child.children[0].TypeInfo.IsMatrixType() && child.children[0].children.Length == child.children.Length) ||
				          (child.children[0].IsFunction(out string functionName) && (functionName == "vec" || functionName == "mat" || functionName == "cube")) && 
				         child.children[0].children.Length == child.children.Length - 1))
				{
					// Indexing a matrix-typed member of a type reference, or a vec, mat or cube
					// call that has one fewer child than the indexer, folds to the int constant 0.
					child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(0));
					changed = true;
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_DOTDOT) &&
				         child.children[0].Equals(child.children[1]))
				{
					// a..a becomes the one-element vector literal [a].
					var result = new PostFixExpressionBuilder();
					result.val(child.children[0]);
					result.vectorCtor(1, TypeUtils.VectorTypeFor(child.children[0].TypeInfo, 1));
					child.CopyFrom(result);
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT) &&
				         child.children[1].IsConstantScalarWithValue(1))
				{
					// A stepped range whose stride is 1 becomes the plain range start..end.
					var result = new PostFixExpressionBuilder();
					result.val(child.children[0]);
					result.val(child.children[2]);
					result.op(OperatorTypes.OP_DOTDOT, child.TypeInfo);
					child.CopyFrom(result);
					changed = true;
				}
				else if (child.IsConstantVector() && child.children.Length > 2 && child.children[0].IsConstantScalar(out double val0) &&
				         child.children.Zip(Enumerable.Range(0, child.children.Length), (n, index) => n.IsConstantScalarWithValue(val0 + index) && 
				                                                                        n.symbol.value.GetType() == child.children[0].GetType())
				                               .All(n => n))
				{
					var result = new PostFixExpressionBuilder();
					result.val(child.children[0]);
					result.val(child.children.Last());
					result.op(OperatorTypes.OP_DOTDOT, child.TypeInfo);
					child.CopyFrom(result);
					changed = true;
				}
				else if (child.symbol.type == SymbolTypes.Array2ndLevelIndexer &&
				         child.children.Length == 2 &&
				         child.children[1].IsConstantInt(out int sIdx) &&
				         child.children[0].symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY) &&
				         child.children[0].children.Length == 2 &&
				         child.children[0].children[0].TypeInfo.IsVecXType() &&
				         child.children[0].children[1].symbol.IsOperator(OperatorTypes.OP_SUB) &&
				         child.children[0].children[1].children[0].IsFunction("size"))
				{
					// Indexing element s of v .* (size(...) - w) distributes the index, giving
					// v[s] * (size(A, s) - w[s]). w is indexed only when it is a fixed-length
					// vector. A one-argument size(A) uses s as the dimension, and a two-argument
					// size(A, d) uses d[s].
					if (child.children[0].children[1].children[1].TypeInfo.IsScalar() ||
					    child.children[0].children[1].children[1].TypeInfo.IsVecXType())
					{
						var result = new PostFixExpressionBuilder();
						result.val(child.children[0].children[0]);
						result.constant(sIdx);
						result.arrayIndexer(1, child.children[0].children[0].TypeInfo.GetElementType());
						result.val(child.GetNodeByPath(new[] { 0, 1, 0, 0 }));
						if (child.GetNodeByPath(new[] { 0, 1, 0 }).children.Length == 1)
						{
							result.constant(sIdx);
						}
						else
						{
							result.val(child.GetNodeByPath(new[] { 0, 1, 0, 1 }));
							result.constant(sIdx);
							result.arrayIndexer(1, QTypeInfo.Int);
						}
						result.function("size", 2, QTypeInfo.Int);
						result.val(child.GetNodeByPath(new[] { 0, 1, 1 }));
						if (child.GetNodeByPath(new[] { 0, 1, 1 }).TypeInfo.IsVecXType())
						{
							result.constant(sIdx);
							result.arrayIndexer(1, child.GetNodeByPath(new[] { 0, 1, 1 }).TypeInfo.GetElementType());
						}
						result.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
						result.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
						child.CopyFrom(result);
						// Runs again so the new indexings and size call can fold further.
						Process(child, flattenExpression);
						changed = true;
					}
				}
				else if (child.symbol.IsOperator(OperatorTypes.OP_EQUAL) ||
				         child.symbol.IsOperator(OperatorTypes.OP_NOTEQUAL) ||
				         child.symbol.IsOperator(OperatorTypes.OP_LESS) ||
				         child.symbol.IsOperator(OperatorTypes.OP_LESSOREQ) ||
				         child.symbol.IsOperator(OperatorTypes.OP_GREATER) ||
				         child.symbol.IsOperator(OperatorTypes.OP_GREATEROREQ))
				{
					if (child.children.All(c => c.symbol.type == SymbolTypes.Scalar))
					{
						object num0 = child.children[0].symbol.value;
						object num1 = child.children[1].symbol.value;
						double d0 = Convert.ToDouble(num0);
						double d1 = Convert.ToDouble(num1);
						bool typeIsInt = num0 is int && num1 is int;
						// The operator is stored as the symbol's value. Both operands are compared
						// as doubles, so 3 < 4.5 folds to 1 marked double.
						OperatorTypes op = (OperatorTypes)child.symbol.value;
						bool truth = false;
						switch (op)
						{
							case OperatorTypes.OP_EQUAL: truth = d0 == d1; break;
							case OperatorTypes.OP_NOTEQUAL: truth = d0 != d1; break;
							case OperatorTypes.OP_LESS: truth = d0 < d1; break;
							case OperatorTypes.OP_LESSOREQ: truth = d0 <= d1; break;
							case OperatorTypes.OP_GREATER: truth = d0 > d1; break;
							case OperatorTypes.OP_GREATEROREQ: truth = d0 >= d1; break;
						}
						// The truth value becomes 1 or 0. It is marked int only when both operands
						// were int.
						child.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(truth ? 1 : 0, typeIsInt));
						changed = true;
					}
				}

			}
			// Second pass, run after every rewrite above: in each sum of three or more terms, zero
			// constants and pairs x, -x are dropped. Example: a + b + (-a) + 0 becomes b. A sum
			// left with one term is replaced by that term. changed is set for every such sum, even
			// when nothing was removed.
			foreach (ExpressionTreeNode child in expr.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ParentFirst).Where(
				c => c.symbol.IsOperator(OperatorTypes.OP_ADD) && c.children.Length > 2))
			{
				// Marks terms that will be removed. The flags stay local to this sum.
				bool[] redundant = new bool[child.children.Length];
				for (int i = 0; i < child.children.Length; i++)
				{
					// Negated terms act only as partners and never as the starting term, so each
					// pair is found from its positive side. Only negations are flagged through
					// idx, so a starting term is never one that was already paired.
					if (!child.children[i].symbol.IsOperator(OperatorTypes.OP_NEGATE))
					{
						int index = 0;
						double constVal;
						// A zero constant of any numeric type is dropped.
						if (child.children[i].IsConstantScalar(out constVal) && constVal == 0)
						{
							redundant[i] = true;
							continue;
						}
						// index counts every element FindIndex visits, so redundant[index++]
						// checks the flag of the candidate n. Without that check, one -x could
						// cancel two copies of x.
						int idx = Array.FindIndex(child.children, n => !redundant[index++] && 
						                        n.symbol.IsOperator(OperatorTypes.OP_NEGATE) && n.children[0].Equals(child.children[i]));
						if (idx >= 0)
						{
							redundant[i] = true;
							redundant[idx] = true;
						}
					}
				}
				// The indexed Where keeps the remaining terms in their original order.
				child.children = child.children
					.Where((n, k) => !redundant[k]).ToArray();

				if (child.children.Length == 1)
					child.CopyFrom(child.children[0]);
				changed = true;
			}
			return changed;
		}

		/// <summary>
		/// Gives the product of a constant shape, either a scalar or a vector of ints. Any other
		/// shape gives int.MinValue, which acts as a marker value.
		/// </summary>
		private static int EvalConstantProd(ExpressionTreeNode node)
		{
			int val;
			if (node.IsConstantInt(out val))
				return val;
			// The elements are multiplied in int arithmetic starting from 1, so [2, 3, 4] gives 24
			// and the scalar 6 gives 6.
			if (node.IsConstantVector())
				return node.children.Aggregate(1, (prod, n) => prod * n.GetConstantIntValue());
			// undefined:
			return int.MinValue;
		}

		/// <summary>
		/// True when child is a min, max, mean, sum or prod call that IsFunction accepts with
		/// numArgs arguments.
		/// </summary>
		private static bool IsMeanMinProdMinMaxFunction(ExpressionTreeNode child, int numArgs)
		{
			return (child.IsFunction("min", numArgs) ||
			        child.IsFunction("max", numArgs) ||
			        child.IsFunction("mean", numArgs) ||
			        child.IsFunction("sum", numArgs) ||
			        child.IsFunction("prod", numArgs));
		}

		/// <summary>
		/// Checks whether a node really represents a scalar (and does not contain matrix operations).
		/// </summary>
		/// <returns><c>true</c>, if the node is a scalar, <c>false</c> otherwise.</returns>
		/// <param name="node">Node.</param>
		private static bool IsScalar(ExpressionTreeNode node)
		{
			// A scalar-typed +, -, * or .* node counts as scalar only when both of its first two
			// operands do. An indexing node counts only when every child does.
			if (!node.TypeInfo.IsScalar())
				return false;
			if (node.symbol.IsOperator(OperatorTypes.OP_ADD) ||
			    node.symbol.IsOperator(OperatorTypes.OP_SUB) ||
			    node.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) ||
			    node.symbol.IsOperator(OperatorTypes.OP_PW_MULTIPLY))
			{
				return IsScalar(node.children[0]) && IsScalar(node.children[1]);
			}
			else if (node.IsArrayIndexer())
				return node.children.All(IsScalar);
			else return true;
		}

		/// <summary>
		/// Merges nested sums into their parent, for example (a + b) + c into a + b + c.
		/// Breadth-first order visits a parent before its children. Each moved node has its parent
		/// link reset.
		/// </summary>
		private static void Flatten(ExpressionTreeNode expr, ref bool changed)
		{
			foreach (ExpressionTreeNode child in expr.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ParentFirst))
			{
				if (child.symbol.IsOperator(OperatorTypes.OP_ADD))
				{
					// Each child that is itself a sum is replaced by its operands, and other
					// children are kept. A length change means at least one nested sum was merged.
					ExpressionTreeNode[] flatten = child.children.SelectMany(c => c.symbol.IsOperator(OperatorTypes.OP_ADD) ?
					                                                         c.children : c.ToEnumerable()).ToArray();
					if (flatten.Length != child.children.Length)
					{
						child.children = flatten;
						foreach (ExpressionTreeNode n in flatten)
							n.parent = child;
						changed = true;
					}
				}
			}
		}
		/// <summary>
		/// Always returns true, so that an assignment can sit inside an &amp;&amp; condition, as
		/// Process does with opType.
		/// </summary>
		private static bool True<T>(T dummy) { return true; }

		/// <summary>
		/// Compares the element values as doubles and in order. SequenceEqual also returns false
		/// when the lengths differ.
		/// </summary>
		private static bool AreConstantVectorExprsEqual(ExpressionTreeNode lhs, ExpressionTreeNode rhs)
		{
			return lhs.children.Select(n => n.GetConstantValue()).SequenceEqual(rhs.children.Select(n => n.GetConstantValue()));
		}

		private static void PrecalculateNullProduct(ExpressionTreeNode child, ref bool changed)
		{
			// operand is the factor that is not the literal zero. It is null when both factors are
			// zero, and in that case only the scalar branch can apply. Dynamic result types are
			// left unchanged.
			bool singleCheck = !child.children[0].IsConstantScalarWithValue(0);
			bool anotherCheck = !child.children[1].IsConstantScalarWithValue(0);
			ExpressionTreeNode operand = singleCheck ? (anotherCheck ? null : child.children[1]) : child.children[0];
			var result = new PostFixExpressionBuilder();
			if (child.TypeInfo.IsDynamic)
			{
				return;
			}
			// A real matrix operand produces a zero matrix of its own shape.
			if (operand is object && operand.TypeInfo.typeSpec == QValue.Types.QVT_MATRIX)
			{
				// Shape is not known at compile time, so zeros is built with the operand's size.
				// For one-dimensional types numel is used instead.
				if (!operand.TypeInfo.typeLength.HasValue)
				{
					result.val(operand);
					result.function(operand.TypeInfo.max_dims != 1 ? "size" : "numel", 1);
					result.function("zeros", 1);
				}
				else
				{
					// Length is known, so a literal vector of int or double zeros is built to
					// match the operand's element type.
					for (int i = 0; i < operand.TypeInfo.typeLength; i++)
					{
						// An int operand of fixed length 3 gives the literal [0, 0, 0], and a
						// double operand gives [0.0, 0.0, 0.0].
						if (operand.TypeInfo.IsIntegerMatrixType)
							result.constant(0);
						else
							result.constant(0.0);
					}
					result.vectorCtor(operand.TypeInfo.typeLength.Value, operand.TypeInfo);
				}
				child.CopyFrom(result);
				changed = true;
			}
			else if (operand is object && operand.TypeInfo.IsComplexScalarMatrix())
			{
				// Complex matrices take the same two paths, using czeros or literal Complex.Zero
				// elements.
				if (!operand.TypeInfo.typeLength.HasValue)
				{
					result.val(operand);
					result.function(operand.TypeInfo.max_dims != 1 ? "size" : "numel", 1);
					result.function("czeros", 1);
				}
				else
				{
					for (int i = 0; i < operand.TypeInfo.typeLength; i++)
						result.constant(Complex.Zero);
					result.vectorCtor(operand.TypeInfo.typeLength.Value, operand.TypeInfo);
				}
				child.CopyFrom(result);
				changed = true;
			}
			else if (operand is object && operand.TypeInfo.IsComplexScalar())
			{
				// A complex scalar operand produces the complex zero.
				result.constant(new Complex());
				child.CopyFrom(result);
				changed = true;
			}
			else if (child.TypeInfo.IsScalar())
			{
				// Any other scalar product becomes 0 or 0.0 according to the product's Integer
				// flag. This path also handles a product of two zeros. Products of other types are
				// left unchanged, and changed stays false.
				if ((child.TypeInfo.flags & QTypeInfo.Flags.Integer) == 0)
					result.constant(0.0);
				else
					result.constant(0);
				child.CopyFrom(result);
				changed = true;
			}
		}
	}
}
