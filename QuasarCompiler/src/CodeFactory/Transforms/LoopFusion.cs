/*
 * Fuses neighbouring for loops in a code block when their iteration spaces match and their data
 * dependencies allow it. Transform walks the control structure tree children first, and for each
 * pair of consecutive loop children it calls CheckFusionConditions. That check recognizes both
 * loop nests, builds a renaming from the second loop's iterators to the first's, and tests
 * iterator collisions, dependencies through the code between the loops, array access domains and
 * loop bounds. On success any code between the loops is moved above the first loop, FuseLoops
 * appends the renamed body of the second loop to the first and deletes the second, and control and
 * data flow are analysed again. The pass repeats until a sweep makes no fusion.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Compiler.Logic;
using Quasar.Compiler.Interactivity;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.DataFlow;
using CoreUtils = Quasar.Computations.CoreUtils;
using Polynomial = Quasar.Compiler.CodeFactory.Tools.SymMath.Polynomial;
using Quasar.Compiler.Expressions;


namespace Quasar.Compiler.CodeFactory.Transforms
{
	
	[CodeBlockTransform("Loop fusion", "FUSION")]
	public class LoopFusion : ICodeBlockTransform
	{
		/// <summary>
		/// When set, FuseLoops inserts a grid barrier between the two fused bodies, but only if the
		/// code between the loops was not found independent of the first loop.
		/// </summary>
		public bool enableGridBarrier = false;
		/// <summary>
		/// When false, loop nests of different depth are rejected; when true, only their common
		/// outer dimensions are fused.
		/// </summary>
		public bool allowDimensionalityMismatch = false;
		protected ITransformLogger log;

		/// <summary>
		/// Outcome of CheckFusionConditions, which is logged for each candidate pair; only Ok leads
		/// to fusion.
		/// </summary>
		enum FusionResults
		{
			Ok = 0,
			DimensionalityMismatch = 1,
			IntermediateConflict = 2,
			DependencyConflict = 3,
			InterloopDependencyConflict = 4,
			BackwardDependencyConflict = 5,
			InequalLoopBoundaries = 6,
			IteratorNamingMismatch = 7
		};
		
		public LoopFusion()
		{
		}
		
		/// <summary>
		/// The logger may be null, in which case Transform logs nothing.
		/// </summary>
		public LoopFusion(ITransformLogger log, bool allowDimensionalityMismatch = false)
		{
			this.log = log;
			this.allowDimensionalityMismatch = allowDimensionalityMismatch;
		}
		
		/// <summary>
		/// Transform reads DataFlow on loops and nodes, so control and data flow analysis must have
		/// run first.
		/// </summary>
		public CodeBlockTransformFlags Flags { get { return CodeBlockTransformFlags.RequiresControlDataFlow; } }
		
		public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider) {
			return Validity.Valid;
		}
		
		/// <summary>
		/// Returns true if at least one pair of loops was fused. The do-while restarts with a fresh
		/// control structure after any fusion, because fusing rewrites the structure being visited.
		/// </summary>
		public bool Transform(CodeBlock cb, IContextProvider contextProvider)
		{
			//apply loop fusion transformation as long as there are improvements
			bool finished;
			TruthValueSystem tvs = cb.First.BasicBlock.TVS;
			
			bool success = false;
			do {
				finished = true;
				ControlStructure cs = cb.GetControlStructure();
				cs.Visit(ControlStructure.VisitingStrategy.ChildrenFirst, delegate(ControlStructure fc)
				{
					//finds each maximal sequence of sequentially consecutive for loops, and performs loop fusion on it
					
					ForLoop[] forLoops;
					// Also attaches data flow to each instruction block child, which the
					// independence test on the intermediate code reads.
					var fcChildren = AnalyzeForLoops(fc, out forLoops);
					if (forLoops.Length < 2) { //we need at least two loops to do fusion
						return true; 
					}
					
					for (int i = 1; i < forLoops.Length; ++i) {
						ForLoop loopA = forLoops[i - 1];
						ForLoop loopB = forLoops[i];
						
						// Children strictly between loopA and loopB. For children [L0, I, L1],
						// loopA is at 0 and loopB at 2, giving start 1 and length 1, so the result
						// is [I]; adjacent loops give an empty array.
						var intermediate = Utils.Subarray(fcChildren, Array.IndexOf<ControlStructure>(fcChildren, loopA) + 1, Array.IndexOf<ControlStructure>(fcChildren, loopB) - Array.IndexOf<ControlStructure>(fcChildren, loopA) - 1);
						
						// Filled by CheckFusionConditions with B-iterator to A-iterator names,
						// then used by FuseLoops to rename B's body.
						Dictionary<String, String> mapping = new Dictionary<string,string>();
						
						// True when every intermediate child is found independent by
						// IsDataflowIndependent; this only decides whether a grid barrier may be
						// inserted.
						bool intermIndependent = intermediate.All(interm => IsDataflowIndependent(tvs, loopA.DataFlow, interm.DataFlow));

						
						int dims;
						FusionResults result = CheckFusionConditions(tvs, loopA, loopB, mapping, contextProvider, cb, out dims);
						if (log == null) {} else {
							log.Log("Loop fusion of loop {0} and {1}: fusionResult={2}", i, i+1, result);
						}
						
						if (result == FusionResults.Ok) {
							
							if (intermediate.Length > 0) {
								// The intermediate code has already passed the interloop check, so
								// it is hoisted above loopA, which leaves A and B adjacent for
								// fusion.
								MoveRangeBefore(loopA.first, GetRange(intermediate));
							}
							
							FuseLoops(loopA, loopB, mapping, enableGridBarrier && !intermIndependent, dims);
							
							// Children and loop list are rebuilt so the loop continues on the
							// post-fusion structure. The fused loop then takes index i-1 and is
							// compared with the next loop.
							fcChildren = AnalyzeForLoops(fc, out forLoops);
							ControlFlowAnalyzer.Analyze(cb);
							
							DataFlowAnalyzer.Analyze(cb, contextProvider);
							DataFlowAnalyzer.AddToControlStructures(cb);
							
							finished = false;
							success = true;
						}
					}
					
					return true;
				});
			} while(!finished);
			return success;
		}

		/// <summary>
		/// Works on the loop nests as recognized again here. Only the innermost fused dimension's
		/// body of B is moved, so B's loop headers are discarded together with the rest of its
		/// content.
		/// </summary>
		void FuseLoops(ForLoop loopA, ForLoop loopB, Dictionary<String, String> mapping, bool useGridBarrier, int fusedLoopDims)
		{
			//apply mapping to loop B's body
			var cb = loopA.first.List;
			
			var loopInfo_a = AffineLoopTransformation.RecognizeForMultidimLoop(loopA.first);
			var loopInfo_b = AffineLoopTransformation.RecognizeForMultidimLoop(loopB.first);
			
			// Renames B's iterators to A's in place, so the moved statements index by A's iterator
			// variables.
			var cb2 = new CodeBlock(loopInfo_b.Content);
			cb2.SubstituteVariables(mapping);

			// Instruction just after the end of A's body at the innermost fused level; inserting
			// before it appends to that body. With two fused dimensions this is the end of A's
			// second-level body.
			var outerinserpoint = loopInfo_a.elem[fusedLoopDims - 1].Body.Range.Last.Next;
			
			MoveRangeBefore(outerinserpoint, loopInfo_b.elem[fusedLoopDims - 1].Body.Range);
			
			if (useGridBarrier) {
				var loopCB = new CodeBlock(loopInfo_a.Body);
				loopCB.InsertInstruction(outerinserpoint, InstructionNodes.CreateGridBarrier());
			}
			
			// What remains of B after its body moved out is its loop scaffolding, and it is
			// removed here.
			cb.RemoveRange(loopInfo_b.Content);
		}

		static ControlStructure[] AnalyzeForLoops(ControlStructure cs, out ForLoop[] forLoops)
		{
			var fcChildren = cs.Children.ToArray();
			forLoops = fcChildren.OfType<ForLoop>().ToArray();
			foreach (var ib in fcChildren.OfType<InstructionBlock>())
			{
				DataFlowAnalyzer.AddToControlStructure(ib);
			}
			return fcChildren;
		}
		
		/// <summary>
		/// Copies the range before removing it so the instructions can be reinserted before ins. An
		/// empty range is a no-op.
		/// </summary>
		static void MoveRangeBefore(InstructionNode ins, InstructionRange instructionRange)
		{
			if (!instructionRange.IsEmpty) {
				var cb = ins.List;
				var range = instructionRange.Copy();
				cb.RemoveRange(instructionRange); 
				cb.InsertBefore(ins, range.All);
			}
		}
		
		/// <summary>
		/// Assumes a non-empty array; the caller checks Length &gt; 0 first.
		/// </summary>
		static InstructionRange GetRange(ControlStructure[] intermediate)
		{
			return new InstructionRange(intermediate[0].first,  intermediate.Last().last);
		}
			
		/// <summary>
		/// Checks run in a fixed order and the first failure is returned; fusedLoopDims and mapping
		/// are filled before any check, so both carry values even when the result is not Ok.
		/// </summary>
		FusionResults CheckFusionConditions(TruthValueSystem tvs, ForLoop loopA, ForLoop loopB, Dictionary<String, String> mapping, IContextProvider contextProvider, CodeBlock cb, out int fusedLoopDims)
		{
			var multiDimLoopA = AffineLoopTransformation.RecognizeForMultidimLoop(loopA.first);
			var multiDimLoopB = AffineLoopTransformation.RecognizeForMultidimLoop(loopB.first); 
			var outerIteratorsA = CoreUtils.Map(multiDimLoopA.elem, forLoop => forLoop.iteratorNode);
			var outerIteratorsB = CoreUtils.Map(multiDimLoopB.elem, forLoop => forLoop.iteratorNode);
			// For a 3-deep A and a 2-deep B this gives 2, used only when
			// allowDimensionalityMismatch is set.
			fusedLoopDims = Math.Min(outerIteratorsA.Length, outerIteratorsB.Length);
			if (!allowDimensionalityMismatch && outerIteratorsA.Length != outerIteratorsB.Length) {
				return FusionResults.DimensionalityMismatch;
			}
			
			if (outerIteratorsA.Length != outerIteratorsB.Length) {
				// Trims both nests to their common outer dimensions so later bound comparisons
				// line up per dimension.
				multiDimLoopA.elem = Utils.Subarray(multiDimLoopA.elem, 0, fusedLoopDims);
				multiDimLoopB.elem = Utils.Subarray(multiDimLoopB.elem, 0, fusedLoopDims);
			}
			
			for (int d = 0; d < fusedLoopDims; ++d) {
				//create a mapping from loop index of B to loop index of A
				if (outerIteratorsB[d].GetVariableName() != outerIteratorsA[d].GetVariableName()) {
					// For A over i and B over j at the same depth this adds j→i; iterators that
					// already share a name need no entry.
					mapping.Add(outerIteratorsB[d].GetVariableName(), outerIteratorsA[d].GetVariableName());
				}
			}
			
			var comparer = new TypelessExpressionTreeNodeEqualityComparer();
			
			// If a loop inside one body uses an outer iterator of the other nest, renaming B's
			// iterators would clash with that inner loop, so fusion is refused.
			if (multiDimLoopB.Body.Select(n => n.ControlStructure)
					.Any(node => node.Type == ControlStructureTypes.ForLoop && outerIteratorsA.Contains(((ForLoop)node).iteratorNode, comparer))
			    ||  multiDimLoopA.Body.Select(n => n.ControlStructure)
			    	.Any(node => node.Type == ControlStructureTypes.ForLoop && outerIteratorsB.Contains(((ForLoop)node).iteratorNode, comparer))
			   )
			{
				return FusionResults.IteratorNamingMismatch;
			}
			
			// Merges data flow of the nodes between the loops; that code must have no backward
			// conflict with A in either direction, otherwise hoisting it above A would change
			// results.
			var interDepNode = GetInterloopDataflowNode(loopA, loopB);
			if (interDepNode.IsBackwardConflict(tvs, loopA.DataFlow) != Validity.Valid
			    || loopA.DataFlow.IsBackwardConflict(tvs, interDepNode) != Validity.Valid)
			{
				return FusionResults.InterloopDependencyConflict;
			}
			
			// A conflict between the loops is not final. It is refined by scalar dependencies and
			// by comparing the array regions each loop touches.
			if (loopB.DataFlow.IsBackwardConflict(tvs, loopA.DataFlow) != Validity.Valid
				|| loopA.DataFlow.IsBackwardConflict(tvs, loopB.DataFlow) != Validity.Valid)
			{
				IEnumerable<ExpressionTreeNode> assignedVariables = GetAssignedVariables(cb, multiDimLoopA);
				// A scalar written by A and read by B cannot be fused, since B would read the
				// value from the current iteration instead of the final one.
				if (assignedVariables.Any(v => loopB.DataFlow.inputs.Contains(v, comparer))) {
					return FusionResults.DependencyConflict;
				}
				bool unionSuccess, intersectionSuccess;
				var a_inputs = loopA.DataFlow.GetInputDomains(Enumerable.Empty<ForLoop>(), contextProvider);
				var a_outputs = loopA.DataFlow.GetOutputDomains(Enumerable.Empty<ForLoop>(), contextProvider);
				// B's domains are renamed into A's iterators so they can be compared with A's
				// domains term by term.
				var b_inputs = MapSet(loopB.DataFlow.GetInputDomains(Enumerable.Empty<ForLoop>(), contextProvider), mapping);
				var b_outputs = MapSet(loopB.DataFlow.GetOutputDomains(Enumerable.Empty<ForLoop>(), contextProvider), mapping);
				ExpressionTreeNode[] union = null;
				bool disjointDomains = false;
								
				var domainUnion = CalculateDomainUnion(a_outputs, b_inputs, out unionSuccess);
				// The region test applies only when every merged A-output/B-input domain is an
				// array access indexed by each outer iterator in its own dimension without
				// scaling.
				if (!domainUnion.Any(p => p == null || !DependsOnAllIterators(p, multiDimLoopA.elem.Select(fl => fl.iteratorNode))))
				{
					var domainIntersection = CalculateDomainIntersection(b_outputs, a_inputs, out intersectionSuccess).ToArray();
					union = domainIntersection;
										
					// When both domain computations reported success and every intersection of B's
					// writes with A's reads is empty, the loops touch disjoint data and fusion may
					// proceed.
					if (unionSuccess && intersectionSuccess && !domainIntersection.Any(IsNonEmptyDomain))
					{
						disjointDomains = true;
					}
				}
				
				if (!disjointDomains) {
					if (union == null || union.Length <= 0) {
						return FusionResults.DependencyConflict;
					}
					
					// Targets of atomic assignments in either loop, minus array elements read on a
					// right-hand side.
					var usedVars = new HashSet<ExpressionTreeNode>(EnumAtomicLhs(cb, loopA.Range)
					                                                   .Concat(EnumAtomicLhs(cb, loopB.Range))
					                                                   .Distinct(comparer)
					                                                   .Except(EnumArrayIndexersInRhs(cb, loopA.Range)
					                                                           .Concat(EnumArrayIndexersInRhs(cb, loopB.Range)), comparer)
					                                                   , comparer);
					
					// Every overlapping domain must be such an atomically written, unread target;
					// anything else is a real dependency.
					if (union.Any(v => !usedVars.Contains(v))) {
						return FusionResults.DependencyConflict;
					}
				}
			}
			
			//check if they have the same iterator boundaries
			Polynomial[] boundaryAPoly_upper = multiDimLoopA.elem.Take(fusedLoopDims).Select(forLoop => forLoop.upperboundNode.GetPolynomialCoefficients(outerIteratorsA)).ToArray();
			Polynomial[] boundaryAPoly_lower = multiDimLoopA.elem.Take(fusedLoopDims).Select(forLoop => forLoop.lowerboundNode.GetPolynomialCoefficients(outerIteratorsA)).ToArray();
			int n = fusedLoopDims;
			Polynomial[] boundaryBPoly_upper = multiDimLoopB.elem.Take(fusedLoopDims).Select(forLoop => forLoop.upperboundNode.GetPolynomialCoefficients(Utils.Subarray(outerIteratorsB, 0, n))).ToArray();
			Polynomial[] boundaryBPoly_lower = multiDimLoopB.elem.Take(fusedLoopDims).Select(forLoop => forLoop.lowerboundNode.GetPolynomialCoefficients(Utils.Subarray(outerIteratorsB, 0, n))).ToArray();
			foreach (var p in boundaryBPoly_lower.Concat(boundaryBPoly_upper))
			{
				// B's bounds are rewritten in A's iterator names; without this, bounds referring
				// to j would never match those referring to i.
				p.SubstituteVariables(mapping);
			}
			
			Polynomial.Comparer epsCompare = new Polynomial.Comparer();
			if (!boundaryAPoly_upper.SequenceEqual(boundaryBPoly_upper, epsCompare)
			    || !boundaryAPoly_lower.SequenceEqual(boundaryBPoly_lower, epsCompare))
			{
				return FusionResults.InequalLoopBoundaries;
			}
			
			return FusionResults.Ok;
		}

		IEnumerable<ExpressionTreeNode> EnumArrayIndexersInRhs(CodeBlock cb, InstructionRange range)
		{
			// The range is popped in finally, so it is restored even when a caller stops
			// enumerating early and the iterator is disposed.
			cb.PushRange(range);
			try {
				foreach (var node in cb.EnumVariableAccesses(null).Where(varAccess => varAccess.IsArrayIndexer() && varAccess.IsInAssignmentRHS())) {
					yield return node;
				}
			} finally {
				cb.PopRange();
			}
		}

		/// <summary>
		/// Yields the left-hand target of each atomic assignment in the range, using the same
		/// push/pop discipline as above.
		/// </summary>
		IEnumerable<ExpressionTreeNode> EnumAtomicLhs(CodeBlock cb, InstructionRange range)
		{
			cb.PushRange(range);
			try {
				foreach (var node in cb.EnumAssignments().Where(assignment => assignment.symbol.IsAtomicAssignmentOperator())) {
					yield return node.children[0];
				}
				
			} finally {
				cb.PopRange();
			}
		}
		
		DataFlowAnalysisNode GetInterloopDataflowNode(ForLoop loopA, ForLoop loopB)
		{
			var df = new List<DataFlowAnalysisNode>();
			// Stops at loopB or at the end of the list. Nodes without data flow are skipped.
			for (var n = loopA.last.Next; n != loopB.first && n != null; n = n.Next) {
				if (n.DataFlow != null) {
					df.Add(n.DataFlow);
				}
			}
			return DataFlowAnalyzer.Merge(df);
		}

		/// <summary>
		/// Returns scalar variables output by the outermost loop of the nest, excluding iterators
		/// and aux variables of the nest and of loops inside its body, and the names of arrays it
		/// writes.
		/// </summary>
		IEnumerable<ExpressionTreeNode> GetAssignedVariables(CodeBlock cb, AffineLoopTransformation.MultiDimForLoop loop)
		{
			var comparer = new TypelessExpressionTreeNodeEqualityComparer();
			var assignedVars = new HashSet<ExpressionTreeNode>(comparer);
			var iteratorVars = new HashSet<ExpressionTreeNode>(comparer);
			
			foreach (var forLoop in loop.elem) {
				iteratorVars.Add(forLoop.iteratorNode);
				if (forLoop.auxVarName != null)
					iteratorVars.Add(forLoop.auxVarName);
			}
			
			cb.PushRange(loop.Body);
			foreach (var forLoop in cb.EnumForLoops()) {
				iteratorVars.Add(forLoop.iteratorNode);
				if (forLoop.auxVarName != null)
					iteratorVars.Add(forLoop.auxVarName);
			}
			cb.PopRange();
			
			foreach (var outVar in loop.elem[0].DataFlow.outputs)
			{
				if (outVar.IsArrayIndexer()) {
					iteratorVars.Add(ExpressionTreeNodeUtils.MakeVariableRef(outVar.GetVariableName()));
				} else if (outVar.IsVariableRef())
				{
					assignedVars.Add(outVar);
				}
			}
			return assignedVars.Except(iteratorVars, comparer);
		}

		/// <summary>
		/// Deep-copies each element before substitution so the data flow sets of loop B are not
		/// rewritten; an empty mapping returns the input set itself.
		/// </summary>
		HashSet<ExpressionTreeNode> MapSet(HashSet<ExpressionTreeNode> set, Dictionary<String, String> mapping)
		{
			//apply mapping onto all non array accessors
			if (mapping.Count == 0)
				return set;
			
			var result = new HashSet<ExpressionTreeNode>();
			foreach (var elem in set)
			{
				var copy = elem.DeepCopy();
				CodeBlock.SubstituteVariables(mapping, copy);
				result.Add(copy);
			}
			return result;
		}
		
		/// <summary>
		/// Returns true when InterferesWith reports anything other than Valid.
		/// </summary>
		bool IsDataflowIndependent(TruthValueSystem tvs, DataFlowAnalysisNode nodeA, DataFlowAnalysisNode nodeB)
		{
			return nodeA.InterferesWith(tvs, nodeB) != Validity.Valid;
		}
		
		/// <summary>
		/// True only if node is an array access where each outer iterator appears in exactly one
		/// dimension, no dimension holds two of them, and the dimensions used contain no
		/// multiplication or division. With iterators i, j: X[i, j+1] passes, X[i, i] fails, and
		/// X[2*i, j] fails.
		/// </summary>
		bool DependsOnAllIterators(ExpressionTreeNode node, IEnumerable<ExpressionTreeNode> outerIterators)
		{
			if (!node.IsArrayIndexer())
				return false;
			
			var outerIteratorsA = outerIterators.ToArray();
			//variables A are the outer iterators, now we check that each appears in at most one dimension
			//and is protected from scaling
			int[] indices = new int[outerIteratorsA.Length];
			for (int i = 0; i < node.children.Length; ++i) 
			{
				for (int j = 0; j < outerIteratorsA.Length; ++j) {
					if (node.children[i].Contains(outerIteratorsA[j])) {
						//outer variable A appears twice => no fusion
						if (indices[j] > 0)
							return false;
						// Stores the dimension as i+1 so that 0 can mean "not seen yet".
						indices[j] = i + 1;
					}
				}
			}
			
			// Every outer iterator must have appeared in some dimension.
			if (indices.Count(p => p > 0) != outerIteratorsA.Length)
				return false;
			
			//check for scaling
			if (indices.Select(index => node.children[index - 1]).SelectMany(p => p)
			    .Any(p => p.symbol.IsOperator(OperatorTypes.OP_MULTIPLY) || p.symbol.IsOperator(OperatorTypes.OP_DIVIDE)))
			{
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Pairs elements of the two sets that access the same array and groups them by array name.
		/// Only the first pair of each group is merged, so further accesses to the same array are
		/// not considered.
		/// </summary>
		IEnumerable<ExpressionTreeNode> CalculateDomainUnion(HashSet<ExpressionTreeNode> setA, HashSet<ExpressionTreeNode> setB, out bool success)
		{
			bool success_ = true;
			var result = setA.SelectMany(m => setB, (m, n) => new { m, n })
				.Where(a => a.n.IsArrayIndexer() && a.m.IsArrayIndexer() && a.m.GetVariableName() == a.n.GetVariableName()) //filter for two arrays referring to the same symbol
				.GroupBy(a => a.n.GetVariableName(), a => new Tuple<ExpressionTreeNode, ExpressionTreeNode>(a.m, a.n))
				.Select(g => UnionDomains(g.First().Item1, g.First().Item2, ref success_));
			success = success_;
			return result;
		
		}
		
		/// <summary>
		/// Merges each dimension's index sequences and builds an array access of the same name over
		/// the merged sequences. Accesses of different rank yield null and clear success.
		/// </summary>
		ExpressionTreeNode UnionDomains(ExpressionTreeNode m, ExpressionTreeNode n, ref bool success)
		{
			PostFixExpressionBuilder exprBuilder = new PostFixExpressionBuilder();
			if (m.children.Length != n.children.Length) {
				success = false;
				return null;
			}
			
			for (int i = 0; i < m.children.Length; ++i) {
				
				var domainA = SymSequence.FromExpr(m.children[i]);
				var domainB = SymSequence.FromExpr(n.children[i]);
				
				exprBuilder.val(SymSequence.Union(domainA, domainB));
			}
			
			exprBuilder.arrayIndexer(m.GetVariableName(), m.children.Length);
			
			
			return exprBuilder;
		}
		
		/// <summary>
		/// Same pairing as CalculateDomainUnion, but each dimension is intersected; ToArray
		/// evaluates the results before success is read.
		/// </summary>
		IEnumerable<ExpressionTreeNode> CalculateDomainIntersection(HashSet<ExpressionTreeNode> setA, HashSet<ExpressionTreeNode> setB, out bool success)
		{
			bool success_ = true;
			var result = setA.SelectMany(m => setB, (m, n) => new { m, n })
				.Where(a => a.n.IsArrayIndexer() && a.m.IsArrayIndexer() && a.m.GetVariableName() == a.n.GetVariableName()) //filter for two arrays referring to the same symbol
				.GroupBy(a => a.n.GetVariableName(), a => new Tuple<ExpressionTreeNode, ExpressionTreeNode>(a.m, a.n))
				.Select(g => IntersectDomains(g.First().Item1, g.First().Item2, ref success_)).ToArray();
			success = success_;
			return result;
		}
		
		/// <summary>
		/// A domain counts as empty when any dimension is a constant vector of length zero.
		/// </summary>
		bool IsNonEmptyDomain(ExpressionTreeNode g)
		{
			return !g.children.Any(c => c.IsConstantVectorOfLength(0));
		}
		
		/// <summary>
		/// Dimension-wise intersection of two accesses to one array. A rank mismatch returns null
		/// and clears success.
		/// </summary>
		ExpressionTreeNode IntersectDomains(ExpressionTreeNode m, ExpressionTreeNode n, ref bool success)
		{
			
			PostFixExpressionBuilder exprBuilder = new PostFixExpressionBuilder();
			if (m.children.Length != n.children.Length) {
				success = false;
				return null;
			}
			
			for (int i = 0; i < m.children.Length; ++i) {
				
				var domainA = SymSequence.FromExpr(m.children[i]);
				var domainB = SymSequence.FromExpr(n.children[i]);
				
				exprBuilder.val(SymSequence.Intersection(domainA, domainB));
			}
			
			exprBuilder.arrayIndexer(m.GetVariableName(), m.children.Length);
			
			return exprBuilder;
		}
	}
}
