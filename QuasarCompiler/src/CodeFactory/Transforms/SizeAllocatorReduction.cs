/*
 * Rewrites array-size expressions into simpler forms. It handles allocation calls whose argument
 * is a size or numel of another allocation, size of an allocation, numel of ranges, vector
 * literals and indexed arrays, and size of a fully sliced array. Transform passes each expression
 * instruction of the code block to Process. Process visits the tree bottom-up and rewrites a
 * matched node in place by copying a newly built postfix expression into it. Whether a call is an
 * allocation is decided by looking up the compiler's builtin function table by name and argument
 * count.
 */
using System;
using System.Linq;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.TypeSystem;
namespace Quasar.Compiler.CodeFactory.Transforms {
	[CodeBlockTransform("SizeAllocatorReduction", "SIZEALLOCRED")]
	public class SizeAllocatorReduction : ICodeBlockTransform {

		/// <summary>
		/// No data flow, control flow or basic blocks are requested, since every rewrite looks only
		/// at the shape and types of a single expression tree.
		/// </summary>
		public CodeBlockTransformFlags Flags {
			get {
				return CodeBlockTransformFlags.None;
			}
		}

		public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider) {
			return Validity.Satisfiable;
		}

		public bool Transform(CodeBlock cb, IContextProvider contextProvider) {
			bool changed = false;
			// Each instruction's tree is processed on its own, and the results are OR-ed, so one
			// changed instruction is enough to report a change.
			foreach (InstructionNode instruction in cb.Range.Expressions) {
				changed |= Process(instruction.Expr, contextProvider);
			}
			return changed;
		}

		/// <summary>
		/// Public and static so other transforms can call it directly on a detached tree, as this
		/// method does itself when it re-reduces a product it has just built.
		/// </summary>
		public static bool Process(ExpressionTreeNode expr, IContextProvider contextProvider) {
			ExpressionTreeNode alloc1;
			string alloc1Name;
			ExpressionTreeNode sz1;
			string sz1Name;
			ExpressionTreeNode alloc2;
			string alloc2Name;
			ExpressionTreeNode sz2;
			string sz2Name;
			int dim;
			ExpressionTreeNode array1;
			int startVal;
			int endVal;
			int stepVal;
			// Set from inside the visitor lambda, which captures this local, so every rewrite
			// anywhere in the tree shows up in the return value.
			bool changed = false;

			// Bottom-up order means children are rewritten before their parents, so nested size
			// and numel calls are already reduced when a parent is checked.
			expr.Visit(ExpressionTreeNode.VisitingStrategy.ChildrenFirst,
				node => {
					ExpressionTreeNode v;
					//unsize instructions propagate
					if ((alloc1 = v = node).IsFunction(out alloc1Name) && IsAllocationFunction(alloc1Name, node.children.Length, contextProvider)) {
						if (node.children.Length == 1) {
							if ((sz1 = v = node.children[0]).IsFunction(out sz1Name) && (sz1Name == "size" || sz1Name == "numel")) {
								if (sz1.children.Length == 1) {
									if ((alloc2 = v = sz1.children[0]).IsFunction(out alloc2Name) && IsAllocationFunction(alloc2Name, alloc2.children.Length, contextProvider)) {
										if (alloc2.children.Length > 0) {
											if ((sz2 = v = alloc2.children[0]).IsFunction(out sz2Name) && (sz2Name == "size" || sz2Name == "numel")) {
												bool altAlloc1IsSizeFunc = (sz1Name == "size");
												bool altAlloc2IsSizeFunc = (sz2Name == "size");
												// Example: zeros(numel(ones(size(x)))) becomes
												// zeros(prod(size(x))), because numel of a
												// size-shaped allocation is the product of its
												// dimensions.
												if (!altAlloc1IsSizeFunc && altAlloc2IsSizeFunc) {
													var b = new PostFixExpressionBuilder();
													foreach (var c in alloc2.children) {
														b.val(c);
													}
													// With a single argument the dimension list is used
													// as is; with several, the arguments are packed into
													// one vector first.
													if (alloc2.children.Length > 1) {
														b.vectorCtor(alloc2.children.Length);
													}
													// prod is added only when the packed size is not
													// scalar, so numel(ones(n)) with scalar n reduces to
													// n itself.
													if (Utils_II.IsScalar(sz2.TypeInfo) == false)
														b.function("prod", 1, QTypeInfo.Int);
													sz1.CopyFrom(b);
												}
												else if (altAlloc1IsSizeFunc == altAlloc2IsSizeFunc) {
													var b = new PostFixExpressionBuilder();
													foreach (var c in alloc2.children) {
														b.val(c);
													}
													b.function(node.GetFunctionName(), alloc2.children.Length, node.TypeInfo);
													node.CopyFrom(b);
												}
												// The remaining combination, size over a numel-based
												// allocation, matches neither branch above and
												// rewrites nothing, so changed is left as it was.
												if (!(altAlloc1IsSizeFunc && !altAlloc2IsSizeFunc))
													changed = true;
												// Jumping to changeAllocator skips the other pattern
												// groups for this node but still applies the final
												// argument rewrites below.
												goto changeAllocator;
											}
										}
									}
									// This is reached when the inner allocation's first argument
									// is not a size or numel call, for example
									// zeros(size(ones(n))).
									if ((alloc2 = v = sz1.children[0]).IsFunction(out alloc2Name) && IsAllocationFunction(alloc2Name, alloc2.children.Length, contextProvider)) {
										// numel of a single real count n allocates n elements;
										// size of it becomes the vector [1, n], matching a row
										// shape.
										if (alloc2.children.Length == 1 && alloc2.children[0].TypeInfo.typeSpec == QValue.Types.QVT_SCALAR) {
											bool sizeAlloc1 = sz1Name == "size";
											if (sizeAlloc1) {
												var b = new PostFixExpressionBuilder();
												b.constant(1);
												b.val(alloc2.children[0]);
												b.vectorCtor(2, TypeUtils.VectorType(2));
												alloc1.children[0].CopyFrom(b);
											}
											else {
												// For numel, the outer allocation's argument becomes
												// n directly, so zeros(numel(ones(n))) turns into
												// zeros(n).
												alloc1.children[0].CopyFrom(alloc2.children[0]);
											}
											goto changeAllocator;
										}
									}
								}
							}
						}
					}
					//size(zeros(...)) to the allocation dimensions
					if ((sz1 = v = node).IsFunction(out sz1Name) && sz1Name == "size") {
						// Example: size(zeros(3,4)) becomes [3,4]; size(zeros(3,4),1) becomes 4;
						// an out-of-range dimension yields 1.
						if ((alloc2 = v = sz1.children[0]).IsFunction(out alloc2Name) && IsAllocationFunction(alloc2Name, node.children.Length, contextProvider)) {
							if (sz1.children.Length == 1) {
								var b = new PostFixExpressionBuilder();
								foreach (var c in alloc2.children) {
									b.val(c);
								}
								if (alloc2.children.Length > 1) {
									b.vectorCtor(alloc2.children.Length, TypeUtils.VectorType(alloc2.children.Length));
								}
								sz1.CopyFrom(b);
								changed = true;
							}
							else if (sz1.children.Length == 2 && sz1.children[1].IsConstantInt(out dim)) {
								if (alloc2.children.Length == 1) {
									// A single-argument allocation has length only in dimension 1;
									// every other dimension yields 1.
									sz1.CopyFrom(dim != 1 ? ExpressionTreeNodeUtils.MakeConstant(1) : alloc2.children[0]);
								}
								else {
									// Here dim is used as a zero-based index into the allocation's
									// arguments. Any dim below 0 or at or past the argument count
									// yields the constant 1.
									sz1.CopyFrom(dim < 0 || dim >= alloc2.children.Length ? ExpressionTreeNodeUtils.MakeConstant(1) : alloc2.children[dim]);
								}
								changed = true;
							}
							// This jump is taken even when sz1 has another argument count or a
							// non-constant dim, in which case the node is left unchanged.
							goto changeAllocator;
						}
					}
					if ((alloc1 = v = node).IsFunction(out alloc1Name) && IsAllocationFunction(alloc1Name, node.children.Length, contextProvider)) {
						if (node.children.Length == 1) {
							// size(a[i,j]) becomes [numel(i), numel(j)], since each index
							// contributes its element count as one dimension.
							if ((sz1 = v = node.children[0]).IsFunction(out sz1Name) && sz1Name == "size" && sz1.children.Length == 1 && (array1 = v = sz1.children[0]).IsArrayIndexer()) {
								var b = new PostFixExpressionBuilder();
								for (int i = 0; i < array1.children.Length; i++) {
									b.val(array1.children[i]);
									b.function("numel", 1, QTypeInfo.Int);
								}
								b.vectorCtor(array1.children.Length, TypeUtils.VectorType(array1.children.Length));
								sz1.CopyFrom(b);
								changed = true;
								goto changeAllocator;
							}
						}
					}
					//s=numel(a) to s=1
					if ((alloc1 = v = node).IsFunction("numel", 1)) {
						// A range a..b has b-a+1 elements, e.g. 2..5 gives 4.
						if (alloc1.children[0].symbol.IsOperator(OperatorTypes.OP_DOTDOT)) {
							var b = new PostFixExpressionBuilder();
							b.val(alloc1.children[0].children[1]);
							b.val(alloc1.children[0].children[0]);
							b.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
							b.constant(1);
							b.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
							alloc1.CopyFrom(b);
							changed = true;
						}
						else if (alloc1.children[0].symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT)) {
							// A range a..s..b has int((b-a)/s)+1 elements, e.g. 0..2..7 gives
							// int(3.5)+1 = 4.
							var b = new PostFixExpressionBuilder();
							b.val(alloc1.children[0].children[2]);
							b.val(alloc1.children[0].children[0]);
							b.op(OperatorTypes.OP_SUB, QTypeInfo.Int);
							b.val(alloc1.children[0].children[1]);
							b.op(OperatorTypes.OP_DIVIDE, QTypeInfo.Int);
							// The int call truncates the quotient before one is added, so the step
							// count is rounded down.
							b.function("int", 1);
							b.constant(1);
							b.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
							alloc1.CopyFrom(b);
							changed = true;
						}
						else if (alloc1.children[0].symbol.type == SymbolTypes.CellArrayConstructor) {
							// numel of a vector literal is the sum of the element counts of its
							// entries, built as nested additions.
							var node2 = new PostFixExpressionBuilder();
							for (int i = 0; i < alloc1.children[0].children.Length; i++) {
								node2.val(alloc1.children[0].children[i]);
								node2.function("numel", 1, QTypeInfo.Int);
								// Only entries after the first add a plus, so [a, b, c] becomes
								// (numel(a)+numel(b))+numel(c).
								if (i > 0)
									node2.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
							}
							alloc1.CopyFrom(node2);
							changed = true;
						}
						else if (alloc1.children[0].TypeInfo.typeSpec == QValue.Types.QVT_SCALAR) {
							alloc1.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(1));
							changed = true;
						}
						else if (alloc1.children[0].IsArrayIndexer() && Utils_II.IsScalar(alloc1.children[0].TypeInfo)) {
							// Scalar indices add no dimension, so only range and non-scalar
							// indices contribute their element counts to the product.
							if (alloc1.children[0].children.All(c => c.symbol.IsOperator(OperatorTypes.OP_DOTDOT)
								|| c.symbol.IsOperator(OperatorTypes.OP_DOTDOTDOT)
								|| Utils_II.IsScalar(c.TypeInfo))) {
								// For example, numel(a[0..2, i, 1..4]) with scalar i becomes
								// numel(0..2)*numel(1..4), since the scalar index is filtered out.
								var node2 = ExpressionTreeNodeUtils.Multiply(alloc1.children[0].children
									.Where(c => !Utils_II.IsScalar(c.TypeInfo))
									.Select(c => ExpressionTreeNodeUtils.MakeFunctionExpr("numel", QTypeInfo.Int, c))
									, alloc1.TypeInfo);
								// The product is reduced again here so the new numel calls over
								// ranges become plain arithmetic.
								Process(node2, contextProvider);
								SimpleAlgebraicSimplification.Process(node2);
								alloc1.CopyFrom(node2);
								changed = true;
							}
						}
					}
				// Every node reaches this label, either by a goto after a pattern above or by
				// falling through, so the argument rewrites below run on every visited node.
				changeAllocator:
					if ((alloc1 = v = node).IsFunction(out alloc1Name) && IsAllocationFunction(alloc1Name, 1, contextProvider) && alloc1.children[0].IsVectorExpr()) {
						var array = alloc1.children[0].children;
						// When an element of the vector argument is itself a vector, the
						// fixed-length vector expansion runs first, so that the split below sees
						// separate elements.
						if (array.Any(t => t.IsVectorExpr())) {
							changed |= ExpandFixedLengthVectorArithmetic.ProcessExpression(alloc1, contextProvider);
						}
					}

					// alloc([a,b]) becomes alloc(a,b), giving the dimensions as separate
					// arguments.
					if ((alloc1 = v = node).IsFunction(out alloc1Name) && IsAllocationFunction(alloc1Name, 1, contextProvider) && alloc1.children[0].IsVectorExpr()) {
						var b = new PostFixExpressionBuilder();
						foreach (var c in alloc1.children[0].children) {
							b.val(c);
						}
						b.function(alloc1Name, alloc1.children[0].children.Length, alloc1.TypeInfo);
						node.CopyFrom(b);
						changed = true;
					}

					// IsConstantSequence must give start 0, step 1 and an end below the number of
					// indices. For example, size(x[:,:,i], 0..1) has end 1, which is less than 3
					// indices, so it qualifies.
					if ((alloc1 = v = node).IsFunction("size", 2) && (alloc1.children[0].IsArrayIndexer())
					&& alloc1.children[1].IsConstantSequence(out startVal, out endVal, out stepVal)
					&& startVal == 0 && stepVal == 1 && endVal < alloc1.children[0].children.Length) {
						// size(x[:,:,i],0..1) equals size(x,0..1) only when every requested
						// dimension is taken whole with ':'.
						if (alloc1.children[0].children.Take(endVal + 1).All(n => n.IsVariableRefWithName(":"))) {
							var newNode = new PostFixExpressionBuilder();
							// The new size call is built on the indexed variable's name alone,
							// dropping the indexing, and keeps the original dimension sequence.
							newNode.variableRef(alloc1.children[0].GetVariableName());
							newNode.val(alloc1.children[1]);
							newNode.function("size", 2, alloc1.TypeInfo);
							node.CopyFrom(newNode);
							changed = true;
						}
					}
					// Returning true keeps the visit going over the whole tree.
					return true;
				});
			return changed;
		}

		/// <summary>
		/// This returns false when no builtin with that name takes exactly numArgs arguments, so
		/// the same name can count as an allocation at one arity and not at another.
		/// </summary>
		private static bool IsAllocationFunction(string functionName, int numArgs, IContextProvider contextProvider) {
			var desc = contextProvider.Compiler.LookupBuiltinFunction(functionName, numArgs);
			// The allocation flag is tested as a bit within the descriptor's flags, so other flags
			// set alongside it do not matter.
			return desc != null && (desc.type & BuiltInFunctionFlags.IsAllocationFunction) > 0;
		}
	}
}
