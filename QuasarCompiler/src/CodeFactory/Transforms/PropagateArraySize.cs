/*
 * Records, for variables assigned from allocation calls, reshape calls or other arrays, an
 * expression for their size, and rewrites later size and numel expressions to use those recorded
 * sizes. Transform walks a code block's expressions in order and passes each one to
 * ProcessAllocationInstruction, which either records a size in the shared State map or substitutes
 * recorded sizes into the expression. A use is only rewritten if its variable's size was recorded
 * by an earlier expression in the same block. When any size was recorded and the flag allows it,
 * one "array_data" attribute per variable is inserted before the block's first line.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;
using Quasar.Computations;

namespace Quasar.Compiler.CodeFactory.Transforms {

	[CodeBlockTransform("Propagate array size", "PROPARRAYSZ")]
	public class PropagateArraySize : ICodeBlockTransform {
		/// <summary>
		/// When false, sizes are still propagated into expressions but no "array_data" attributes
		/// are inserted.
		/// </summary>
		bool generateArraySizeAttribute;
		public PropagateArraySize(bool generateArraySizeAttribute = true) {
			this.generateArraySizeAttribute = generateArraySizeAttribute;
		}

		public CodeBlockTransformFlags Flags { get { return CodeBlockTransformFlags.RetainsTypeInference; } }

		public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider) {
			return Validity.Satisfiable;
		}

		public bool Transform(CodeBlock cb, IContextProvider contextProvider) {
			// State is created per call, so sizes recorded in one block are never seen by another
			// block.
			var state = new State();

			bool changed = false;

			// Order matters: an expression can only use sizes recorded by expressions before it.
			foreach (var instr in cb.Range.Expressions) {
				var ast = instr.Expr;
				changed |= ProcessAllocationInstruction(state, ast, contextProvider);
			}

			// Inserting the attribute block counts as a change even when no expression was
			// rewritten.
			if (!state.IsEmpty && generateArraySizeAttribute) {
				// Prepend array size statements
				var arraySizeCodeBlock = new CodeBlock(initTerminator: true);
				foreach (var kv in state) {
					// Every attribute uses the first instruction's line number and holds the same
					// size node that State holds.
					arraySizeCodeBlock.AppendCodeAttribute(cb.First.LineNumber, new CodeAttribute("array_data", new CodeAttributeParameters { { "name", kv.Key }, { "size", kv.Value } }));
				}
				cb.InsertBlock(cb.First, arraySizeCodeBlock);

				changed = true;
			}

			return changed;
		}

		/// <summary>
		/// Maps a variable name to an expression for its size: a scalar or a vector of dimension
		/// sizes.
		/// </summary>
		public class State : ICloneable, IEnumerable<KeyValuePair<string, ExpressionTreeNode>> {
			private readonly Dictionary<string, ExpressionTreeNode> dict = new Dictionary<string, ExpressionTreeNode>();

			public State() {
			}

			public void Add(string name, ExpressionTreeNode sizeExpr) {
				// Dictionary.Add throws on a duplicate name, while the indexer setter overwrites.
				dict.Add(name, sizeExpr);
			}

			public object Clone() {
				var result = new State();
				foreach (var kv in dict) {
					// Values are deep-copied so later rewrites of the clone leave this State
					// untouched.
					result.dict.Add(kv.Key, kv.Value.DeepCopy());
				}
				return result;
			}

			public ExpressionTreeNode this[string varName] {
				get {
					ExpressionTreeNode v;
					if (dict.TryGetValue(varName, out v))
						return v;
					return null;
				}
				internal set {
					dict[varName] = value;
				}
			}

			public bool TryGetValue(string varName, out ExpressionTreeNode value) {
				return dict.TryGetValue(varName, out value);
			}

			public bool IsSizeEqual(string varNameA, string varNameB) {
				// An untracked variable is compared by its own reference. A tracked one uses its
				// whole recorded size.
				ExpressionTreeNode sizeA = this.dict.TryGetValue(varNameA, out sizeA) ? sizeA : ExpressionTreeNodeUtils.MakeVariableRef(varNameA);
				ExpressionTreeNode sizeB = this.dict.TryGetValue(varNameB, out sizeB) ? sizeB : ExpressionTreeNodeUtils.MakeVariableRef(varNameB);

				TypelessExpressionTreeNodeEqualityComparer eqComp = new TypelessExpressionTreeNodeEqualityComparer();

				if (eqComp.Equals(sizeA, sizeB))
					return true;

				// For example, if a is recorded with size(b) and b is untracked, sizeA is size(b),
				// sizeB is b, and this check returns true.
				if (sizeA.IsFunction("size", 1) && eqComp.Equals(sizeA.children[0], sizeB))
					return true;
				if (sizeB.IsFunction("size", 1) && eqComp.Equals(sizeB.children[0], sizeA))
					return true;

				return false;
			}

			public void Merge(State other, Dictionary<string, ExpressionTreeNode> mapping) {
				// Only names present in mapping are carried over, and only when their mapped
				// expression is a plain variable reference; the copied size has mapping
				// substituted into it.
				foreach (var kvOther in other.dict) {
					if (mapping.ContainsKey(kvOther.Key)) {
						var storage = mapping[kvOther.Key];
						var subst = kvOther.Value.DeepCopy();

						CodeBlock.SubstituteExpressions(mapping, subst, false, false);

						string varName;
						if (storage.IsVariableRef(out varName))
							this.dict[varName] = subst;
					}
				}
			}

			public bool IsEmpty { get { return dict.Count == 0; } }

			public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, ExpressionTreeNode>> GetEnumerator() {
				return dict.GetEnumerator();
			}

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
				return dict.GetEnumerator();
			}
		}

		// The case statement has to be a variable reference: v
		// Note, matrix initialization (x = y[1, :]) should have been eliminated in CodeBlock pre-processing
		public static bool ProcessAllocationInstruction(State state, ExpressionTreeNode expr, IContextProvider contextProvider) {
			// Returns true only when the expression tree itself was rewritten; recording a size in
			// state does not count.
			bool changed = false;

			// size propagation: v <!SET> function(...)
			string allocationFunctionName, storageName, outputVarName, dims;
			ExpressionTreeNode storageNode;
			if (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN)) {
				// The target may be a plain reference or a declaration; dims from the declaration
				// is not used.
				if (expr.children[0].IsVariableRef(out storageName) || expr.children[0].IsVariableDecl(out storageName, out dims)) {
					if (expr.children[1].IsFunction(out allocationFunctionName)) {
						var allocationFunctionCall = expr.children[1];
						// This returns even for non-allocation calls; the overload then
						// substitutes sizes inside the call instead.
						return ProcessAllocationInstruction(state, allocationFunctionName, storageName, allocationFunctionCall, contextProvider);
					}
				}
			}
			if (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN)) {
				if (expr.children[0].IsVariableRef(out storageName) || expr.children[0].IsVariableDecl(out storageName, out dims)) {
					if (expr.children[1].IsVariableRef(out outputVarName)) {
						// The copy shares the same size node as the source variable.
						if (state.TryGetValue(outputVarName, out storageNode)) {
							state[storageName] = storageNode;
						}
						else if (expr.children[1].TypeInfo.IsMatrixType()) { // scalars would already be handled in the if-branch above
							// var <!SET> matrix -> var = size(matrix)
							int dims_cnt = expr.children[1].TypeInfo.max_dims;
							var sizeExpr = new PostFixExpressionBuilder();
							sizeExpr.val(expr.children[1]);
							if (dims_cnt > 1) {
								sizeExpr.constant(0);
								sizeExpr.constant(dims_cnt - 1);
								sizeExpr.op(OperatorTypes.OP_DOTDOT, Quasar.Compiler.Expressions.TypeUtils.VectorType(dims_cnt, true));
								sizeExpr.function("size", 2, Quasar.Compiler.Expressions.TypeUtils.VectorType(dims_cnt, true));
							} else {
								sizeExpr.function("numel", 1, QTypeInfo.Int);
							}
							state[storageName] = sizeExpr;
						}
						return changed;
					}
				}
			}
			// Anything other than an assignment of a call or a variable only gets recorded sizes
			// substituted into it.
			changed |= SubstituteAllocationDimensions(state, expr, contextProvider);
			return changed;
		}

		public static bool ProcessAllocationInstruction(State state, string allocationFunctionName, string varName, ExpressionTreeNode node, IContextProvider contextProvider) {
			bool changed = false;

			ExpressionTreeNode sizeExpr;

			// The lookup uses both the name and the argument count.
			var descriptor = contextProvider.Compiler.LookupBuiltinFunction(allocationFunctionName, node.children.Length);
			if (descriptor != null && (descriptor.type & BuiltInFunctionFlags.IsAllocationFunction) > 0) {
				// Runs first so per-dimension size arguments of a single matrix are folded into
				// one size(matrix) argument.
				SimplifyAllocatorFunctionCall(node);
				// A single argument is used directly as the size, whether scalar or vector.
				if (node.children.Length == 1) {
					sizeExpr = node.children[0];
				}
				else {
					// For these two functions the first argument is left out of the size vector.
					if (allocationFunctionName == "shared_T" || allocationFunctionName == "uninit_T") {
						sizeExpr = ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(node.children.Length - 1, true), node.children.Subarray(1, node.children.Length - 1));
					} else {
						sizeExpr = ExpressionTreeNodeUtils.MakeVectorExpr(TypeUtils.VectorType(node.children.Length, true), node.children);
					}
				}

				// Working on a copy keeps the call unchanged unless it is rebuilt below.
				sizeExpr = sizeExpr.DeepCopy();

				bool substitutionChanged = SubstituteAllocationDimensions(state, sizeExpr, contextProvider);
				changed |= substitutionChanged;

				state[varName] = sizeExpr; // set variable to reflect UNINIT size before adjusting the allocation spec

				if (substitutionChanged) {
					// The call is rebuilt from the substituted size; for shared_T and uninit_T the
					// original first argument is placed in front of the elements that sizeExpr
					// enumerates.
					if (allocationFunctionName == "shared_T" || allocationFunctionName == "uninit_T") {
						node.CopyFrom(ExpressionTreeNodeUtils.MakeFunctionExpr(allocationFunctionName, node.TypeInfo, sizeExpr.Prepend(node.children[0]).ToArray()));
					} else {
						node.CopyFrom(ExpressionTreeNodeUtils.MakeFunctionExpr(allocationFunctionName, node.TypeInfo, new ExpressionTreeNode[] { sizeExpr }));
					}
				}
			}
			else if (descriptor != null && descriptor.name == "reshape" && node.children.Length == 2) {
				// reshape's second argument is the new size; it is substituted in place, so state
				// records the node inside the call.
				sizeExpr = node.children[1];
				bool substitutionChanged = SubstituteAllocationDimensions(state, sizeExpr, contextProvider);
				changed |= substitutionChanged;
				state[varName] = sizeExpr;

				if (substitutionChanged) {
					node.children[1].CopyFrom(sizeExpr);
				}
			}
			else {
				// Calls that neither allocate nor reshape only get recorded sizes substituted into
				// them.
				changed |= SubstituteAllocationDimensions(state, node, contextProvider);
			}

			return changed;
		}

		private static void SimplifyAllocatorFunctionCall(ExpressionTreeNode node) {
			string functionName;
			if (node.IsFunction(out functionName)) {
				// Every argument at position i must be size(M, i) with constant i, e.g.
				// zeros(size(a,0), size(a,1)).
				if (node.children.Select((child, index) => child.IsFunction("size", 2) && child.children[1].IsConstantScalarWithValue(index)).All(p => p)) {
					TypelessExpressionTreeNodeEqualityComparer teq = new TypelessExpressionTreeNodeEqualityComparer();
					var distinctMatrixArgs = node.children.Select(child => child.children[0]).Distinct(teq).ToArray();
					// All arguments must name the same matrix, and its max_dims must equal the
					// argument count; the call then becomes f(size(M)).
					if (distinctMatrixArgs.Length == 1 && distinctMatrixArgs[0].TypeInfo.IsMatrixType() && distinctMatrixArgs[0].TypeInfo.max_dims == node.children.Length) {
						var newSizeExpr = new PostFixExpressionBuilder();
						newSizeExpr.val(distinctMatrixArgs[0]);
						newSizeExpr.function("size", 1, Quasar.Compiler.Expressions.TypeUtils.VectorType(node.children.Length, true));
						newSizeExpr.function(functionName, 1, node.TypeInfo);

						node.CopyFrom(newSizeExpr);
					}
				}
			}
		}

		/// <summary>
		/// Passes each direct child of dimExpr to the private overload; dimExpr itself is not
		/// matched.
		/// </summary>
		public static bool SubstituteAllocationDimensions(State state, ExpressionTreeNode dimExpr, IContextProvider contextProvider) {
			// substitute descendants first
			bool changed = false;
			foreach (var child in dimExpr)
				changed |= SubstituteAllocationDimensions(state, child);

			// Constant folding and size reduction run only when some child was rewritten.
			if (changed) {
				CodeBlock.OptimizeConstantVectorIndices(dimExpr, contextProvider);
				CodeBlock.PrecalculateConstants(dimExpr);
				SizeAllocatorReduction.Process(dimExpr, contextProvider);
			}

			return changed;
		}

		private static bool SubstituteAllocationDimensions(State state, ExpressionTreeNode dimNode) {
			int varDim;
			string name;
			ExpressionTreeNode sizeExpr;

			bool changed = false;

			// size(v) of a tracked v is replaced by its recorded size.
			if (dimNode.IsFunction("size", 1) && dimNode.children[0].IsVariableRef(out name)) {
				if (state.TryGetValue(name, out sizeExpr)) {
					// size(v) -> <size(v)>
					dimNode.CopyFrom(sizeExpr);
					changed = true;
				}
				else {
					// matrix inference
					bool[] singletonDims;
					int[] dimSizes;
					bool wasInferred;
					// For an untracked v whose type fixes its dimensions, size(v) becomes a
					// constant vector such as [3,4]; this does not set changed.
					if (dimNode.children[0].TypeInfo.TryInferMatrixSize(out singletonDims, out dimSizes, out wasInferred)) {
						if (wasInferred) {
							dimNode.CopyFrom(ExpressionTreeNodeUtils.MakeConstantVectorExpr(Quasar.Compiler.Expressions.TypeUtils.VectorType(dimSizes.Length, false), dimSizes));
						}
					}
				}
			}
			else if (dimNode.IsFunction("size", 2) && dimNode.children[0].IsVariableRef(out name) && state.TryGetValue(name, out sizeExpr)) {
				// Applies when the recorded size is scalar, the dimension k is a constant, and bit
				// k is set in v's sizeFlags; size(v, k) then becomes the scalar.
				if (sizeExpr.TypeInfo.IsScalar() && dimNode.children[1].IsConstantInt(out varDim) && ((int)dimNode.children[0].TypeInfo.sizeFlags & (1 << varDim)) > 0) {
					// size(1-by-x, 2 | 3 | 5 | ... | x) -> 1
					dimNode.CopyFrom(sizeExpr);
					changed = true;
				}
				else if (!sizeExpr.TypeInfo.IsScalar()) {
					if (dimNode.children.Length == 2) {
						// A missing typeLength yields 0, which rules out the whole-vector case.
						int expected = sizeExpr.TypeInfo.typeLength ?? 0;
						int ss, se, si;
						// With a recorded size of length 3, an index of 0..2 step 1 selects the
						// whole vector, so it is used as is; size(v, 1) instead becomes
						// sizeExpr[1].
						if (expected > 0 && dimNode.children[1].IsConstantSequence(out ss, out se, out si) && (ss == 0 && se == expected - 1 && si == 1)) {
							// must encode the entire vector, otherwise <sizeExpr> currently sufficient
							dimNode.CopyFrom(sizeExpr);
						} else {
							dimNode.CopyFrom(ExpressionTreeNodeUtils.MakeArrayIndExpr(sizeExpr, dimNode.TypeInfo, dimNode.children[1]));
						}
					}
					else {
						dimNode.CopyFrom(ExpressionTreeNodeUtils.MakeArrayIndExpr(sizeExpr, dimNode.TypeInfo, dimNode.children[1]));
					}

					changed = true;
				}
			}
			else if (dimNode.IsFunction("numel") && dimNode.children[0].IsVariableRef(out name) && state.TryGetValue(name, out sizeExpr)) {
				// numel(v) -> <numel(v)>
				if (sizeExpr.TypeInfo.IsScalar()) {
					dimNode.CopyFrom(sizeExpr);
				}
				else {
					dimNode.CopyFrom(ExpressionTreeNodeUtils.MakeFunctionExpr("prod", QTypeInfo.Int, new ExpressionTreeNode[] { sizeExpr }));
				}

				changed = true;
			}
			else if (dimNode.IsFunction("size") && dimNode.children[0].IsArrayIndexer(out name) && dimNode.children[1].IsConstantInt(out varDim) && varDim >= 0 && varDim < dimNode.children[0].children.Length
				&& dimNode.children[0].children[varDim].IsVariableRefWithName(":"))
			{
				// size(v(:, k)) -> <size(v, k) >
				// size(v(i:j, k)) -> <size(v, k) >
				var szExpr = new PostFixExpressionBuilder();
				// size(v(..., :, ...), k), where index k is ":", becomes size(v, k) and is then
				// reprocessed so a tracked size of v can be substituted.
				szExpr.variableRef(name);
				szExpr.val(dimNode.children[1]);
				szExpr.function("size", 2, dimNode.TypeInfo);
				dimNode.CopyFrom(szExpr);
				changed = true;

				changed |= SubstituteAllocationDimensions(state, dimNode);
			}
			else if (dimNode.IsFunction("numel") && dimNode.children[0].IsArrayIndexer(out name)) {
				var szExpr = new PostFixExpressionBuilder();
				int dims = 0;
				// Each ":" or non-scalar index contributes size(v, i) to a product and scalar
				// indices contribute nothing, e.g. numel(v(:, 2, 1:3)) becomes
				// size(v,0)*size(v,2).
				for (int i = 0; i < dimNode.children[0].children.Length; i++) {
					var subIndexExpr = dimNode.children[0].children[i];
					if (subIndexExpr.IsVariableRefWithName(":") || !subIndexExpr.TypeInfo.IsScalar()) {
						szExpr.variableRef(name);
						szExpr.constant(i);
						szExpr.function("size", 2, QTypeInfo.Int);

						if (++dims >= 2) {
							szExpr.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
						}
					}
				} 
				// When every index is scalar, exactly one element is selected, so the result is 1.
				if (dims == 0) {
					szExpr.constant(1);
				}
				
				dimNode.CopyFrom(szExpr);
				changed = true;

				// Reprocessing the node itself only matches when the result is a single size(v, i)
				// call.
				changed |= SubstituteAllocationDimensions(state, dimNode);
			}

			return changed;
		}
	}
}
