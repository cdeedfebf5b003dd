/*
 * Rewrites perfectly nested for loops through an integer affine change of iteration variables, so
 * that written buffers end up indexed by the new loop iterators and offset directions shared by
 * read-and-written buffers are grouped apart. TransformHelper gathers loop nests at one nesting
 * level, RecognizeForMultidimLoop turns each into a MultiDimForLoop, and IsLoopEligable rejects
 * nests containing break or continue jumps. TransformForLoop then derives one homogeneous
 * (loops+1)-square matrix per buffer access from its index expressions and chooses a transform.
 * ApplyAffineTransform rebuilds the loops from transformed bounds, substitutes the old iterators
 * and guards the body with the original ranges when needed. CanBeApplied runs the same path with
 * testOnly set, which never reaches ApplyAffineTransform.
 */
#define DEBUG
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.CodeFactory.Tools;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.CodeFactory.Transforms
{
	/// <summary>
	/// Applies unimodular affine transformation to code to maximize the usage of parallel reads and synchrounous writes
	/// </summary>
    [CodeBlockTransform("Affine loop transformation", "AFFLT")]
	public class AffineLoopTransformation : ICodeBlockTransform
    {
        /// <summary>
        /// Declares that both data flow and control flow analyses are required before this
        /// transform runs.
        /// </summary>
        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.RequiresDataFlow | CodeBlockTransformFlags.RequiresControlFlow; }
        }

		/// <summary>
		/// Shared by CanBeApplied and Transform; testOnly makes TransformForLoop only report
		/// whether a nest would be transformed.
		/// </summary>
		private bool
		TransformHelper (
			CodeBlock cb,
			IContextProvider contextProvider,
			bool testOnly)
		{
			// State captured by the Where lambda below; it is set while Aggregate enumerates the
			// lazy query, once and in order.
			ForLoop containingLoop = null;
			bool isFirstLoop = true;
			// Running id passed by ref to every ApplyAffineTransform call, which consumes one
			// value per loop it builds, so loops made for different nests get distinct ids.
			int seed = 9000;
			// find a perfect nested loops
			var loops = cb.EnumForLoops ().ToArray ();
			// Filter outer most for loop of all for loops
			var multi_dimensional_loops = loops
				.Where (l =>
				{
					// The first enumerated loop fixes the parent, and every later loop is kept
					// only if it shares that parent, so only loops at the first loop's nesting
					// level become nest starts; a null parent also matches.
					if (containingLoop == null && isFirstLoop)
					{
						containingLoop = l.ParentLoop;
						isFirstLoop = false;
						return true;
					}
					return l.ParentLoop == containingLoop;
				})
				.Select (l => RecognizeForMultidimLoop (l.first));

            // The non-short-circuit | sends every eligible nest through TransformForLoop even
            // after an earlier one succeeded; the result is true if any did.
            var result = multi_dimensional_loops.Where (IsLoopEligable)
				.Aggregate (false, (current, multiDimForLoop) => current | TransformForLoop (cb, multiDimForLoop, contextProvider, testOnly, ref seed));

			return result;
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return TransformHelper(cb, contextProvider, true) ? Validity.Valid : Validity.Unsatisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            return TransformHelper(cb, contextProvider, false);
        }

        /// <summary>
        /// Wraps a perfect loop nest; elem runs from the outermost loop at index 0 to the
        /// innermost, in the order RecognizeForMultidimLoop adds them.
        /// </summary>
        public class MultiDimForLoop
        {
            public ForLoop[] elem;

            public MultiDimForLoop(ForLoop[] elem)
            {
                this.elem = elem;
            }

            /// <summary>
            /// Body is the innermost loop's body while Content is the outermost loop's whole range;
            /// with a single loop both come from the same loop.
            /// </summary>
            public InstructionRange Body
            {
                get
                {
                    return elem[elem.Length - 1].Body.Range;
                }
            }

            public InstructionRange Content
            {
                get
                {
                    return elem[0].Range;
                }
            }

            public int Dims
            {
                get
                {
                    return elem.Length;
                }
            }
        }

        /// <summary>
        /// Only non-nop conditional and local jumps in the innermost body are checked, and the
        /// first one that ClassifyBreakContinue recognizes as a break or continue of any loop in
        /// the nest makes the nest ineligible, since such a jump targets instructions of the loops
        /// that get replaced.
        /// </summary>
        public static bool IsLoopEligable(MultiDimForLoop multiDimForLoop)
        {

			BreakContinueTypes Break;
			// look for break and continue statements inside the loop body
			foreach (var ins in multiDimForLoop.Body)
			{
				if (ins.Type == InstructionTypes.II_JUMP_FALSE || ins.Type == InstructionTypes.II_JUMP_LOCAL)
				{
					if (!ins.IsNop())
					{
						var containsBreak = ClassifyBreakContinue(multiDimForLoop, ins, out Break);
						if (containsBreak)
							return false;
					}
				}
			}

			return true;
        }

		enum BreakContinueTypes
		{
			None = 0,
			OuterloopBreak = 1,
			InnerloopBreak = 2,
			OuterloopContinue = 3,
			InnerloopContinue = 4, 
		}


		/// <summary>
		/// Determines if a jump instruction is a break or continue statement of one of the loops.
		/// </summary>
		/// <returns><c>true</c> if the jump is a break or continue statement of one of the loops, <c>false</c> otherwise.</returns>
		/// <param name="ins">Instruction Statements</param>
		/// <param name="result"> Result will contain the result of the type of the continue/break is a part from some particular loop </param>
		private static bool ClassifyBreakContinue(MultiDimForLoop forLoop, InstructionNode ins, out BreakContinueTypes result)
		{
			// Only the first jump target is classified, and the tests run in order, so a target
			// right after the outermost loop's last instruction is an outer break before the
			// per-loop checks are tried.
			var branchTarget = ins.JumpTargets.First ();

			var outerContinueInstruction = forLoop.elem[0].last;

			result = BreakContinueTypes.None;

			// A jump to just past a loop's last instruction leaves it (break); a jump to just
			// after a loop's first instruction re-enters it (continue). The outer continue test
			// excludes the outer loop's own last instruction so it is not counted.
			if (branchTarget == outerContinueInstruction.Next) // if its continouing to the end of the loop 
				result = BreakContinueTypes.OuterloopBreak;
			else if (forLoop.elem.Any (loop => branchTarget == loop.last.Next))  // end of the loop but not the last isntruction in our total length
				result = BreakContinueTypes.InnerloopBreak;
			else if (branchTarget == forLoop.Content.First.Next && ins != outerContinueInstruction) // or branches directly when breaking down the cascade 
				result = BreakContinueTypes.OuterloopContinue;
			else if (forLoop.elem.Any (loop => branchTarget == loop.first.Next))
				result = BreakContinueTypes.InnerloopContinue;

			return result != BreakContinueTypes.None;
		}



		/// <summary>
		/// Picks among three cases by the shape of the write transforms: all permuted identities
		/// (with or without buffers that are both read and written), or one shared invertible
		/// transform; anything else, or any non-affine write index, returns false. With testOnly it
		/// only reports whether it would transform.
		/// </summary>
		private bool TransformForLoop(CodeBlock cb, MultiDimForLoop forLoop, IContextProvider contextProvider, bool testOnly, ref int seed)
        {
            if (forLoop.Body.IsEmpty) return false;

            var iterators = forLoop.elem.Map(_fl => _fl.iteratorNode);
            // Nests for which LoopPerfection reports dependencies between the iterators are left
            // alone.
            if (LoopPerfection.HasIteratorDependencies(forLoop, iterators)) return false;
    
            // Accesses are collected with the body range pushed, and ToArray runs before PopRange
            // so both lists are gathered while that range is active.
            cb.PushRange(forLoop.Body);
            var varAccesses = cb.EnumVariableAccesses(null, false);
            var matrixReads = varAccesses.Where(IsMatrixRead).ToArray();
            var matrixWrites = varAccesses.Where(IsMatrixWrite).ToArray();
            var iteratorAccesses = forLoop.elem.Map(fl => fl.iteratorNode);
            cb.PopRange();

            var writeAffineTfs = new List<SymMatrix>();
            foreach (var matrixWrite in matrixWrites)
            {
                // Each write's index expressions become a homogeneous matrix; e.g. A[i+1, j] over
                // loops (i, j) gives rows [1 0 1], [0 1 0], [0 0 1]. A single write that is not
                // affine in the iterators cancels the whole nest.
                var writeAffineTf = GetAffineTransform(matrixWrite.children, iteratorAccesses);
                if (writeAffineTf != null) writeAffineTfs.Add(writeAffineTf);
                else return false;
            }
            
            // When every write already indexes by the iterators in order, reordering only helps if
            // some buffer is both read and written. A body with no writes also lands here, since
            // All is true on an empty list, and returns false.
            if (writeAffineTfs.All(tf => tf.IsIdentity))
            {
                var matrixReadVars = from a in matrixReads select a.GetVariableName();
                var matrixWriteVars = from a in matrixWrites select a.GetVariableName();
                if (!matrixReadVars.Intersect(matrixWriteVars).Any()) return false;
            }
            
            // Permuted identities, e.g. A[j, i] giving rows [0 1 0], [1 0 0], [0 0 1], mean each
            // write index is a single iterator plus a constant.
            if (writeAffineTfs.All(tf => tf.IsPermutedIdentity))
            {
                // Verify that subaccesses written to are loop invariant
                var inOutBuffers = new HashSet<string>((from a in matrixReads select a.GetVariableName())
                                                       .Intersect(from a in matrixWrites select a.GetVariableName()));
                // Gathers every read and every write of buffers that are both read and written, so
                // their index patterns can be compared.
                var inOutAccesses = matrixReads.Where(a => inOutBuffers.Contains(a.GetVariableName())).Concat
                    (matrixWrites.Where(a => inOutBuffers.Contains(a.GetVariableName()))).ToArray();

                List<SymMatrix> inOutAffineTfs = new List<SymMatrix>();
                foreach (var inOutAccess in inOutAccesses)
                {
                    var inOutAffineTf = GetAffineTransform(inOutAccess.children, iteratorAccesses);
                    if (inOutAffineTf != null) inOutAffineTfs.Add(inOutAffineTf);
                    else return false;
                }
                // No in-out buffers: when all writes share one transform, its inverse becomes the
                // iterator transform, so W times W⁻¹ makes every write index exactly the new
                // iterators in order.
                if (inOutAffineTfs.Count == 0)
                {
                    if (writeAffineTfs.All(tf => tf.Equals(writeAffineTfs[0])))
                    {
                        // Do the transformation
                        if (!testOnly)
                            return ApplyAffineTransform(cb, ref forLoop, writeAffineTfs[0].GetInverse(),
                                writeAffineTfs[0], contextProvider, ref seed);
                        return true;
                    }
                    return false;
                }
                // in_sub is the top-left linear block with offsets and the homogeneous row
                // dropped; the next branch requires every in-out access to share it, so accesses
                // differ only in their constant offsets.
                var in_sub = inOutAffineTfs[0].GetSubMatrix(0, 0, inOutAffineTfs[0].cols - 1, inOutAffineTfs[0].rows - 1);
                if (inOutAffineTfs.All(tf => 
                    tf.GetSubMatrix(0, 0, tf.cols - 1, tf.rows - 1).Equals(in_sub)))
                {
                    // Generate transformation that maximizes in-loop parallelism
                    var vecs = Computations.CoreUtils.Map(inOutAffineTfs, tf => tf.GetSubMatrix(0, tf.cols-1, tf.rows, 1));
                    int numDims;
                    // vecs holds each access's offset column. GetPrincipalDirections places the
                    // independent directions of their differences first and completes a basis.
                    // numDims of 0 means all accesses use the same offset, so there is no
                    // direction to separate and the nest is left alone.
                    var trans = GetPrincipalDirections(vecs, out numDims);
                    if (numDims == 0) return false;

                    if (testOnly) return true;

                    // Reverses the direction columns so the offset directions found first move to
                    // the back; e.g. with three loops columns 0 and 2 swap and column 1 stays.
                    ReverseBasisVectors (trans);
                    
                    if (!ApplyAffineTransform(cb, ref forLoop, trans, trans.GetInverse(), contextProvider, ref seed))
                        return false;

                    // Annotate locally parallelizable loop dimensionss
                    if (forLoop.Dims > numDims)
                    {
                        // dim counts the loop dimensions not taken by offset directions, e.g. 3
                        // loops with numDims 1 give dim 2. The attribute goes before the new
                        // outermost loop, because forLoop was replaced through ref, and the
                        // compiler marker is added only when a compiler is present.
                        var attrib = new CodeAttribute("parallel",
                            new CodeAttributeParameters { { "for", (ExpressionTreeNode)null }, { "dim", ExpressionTreeNodeUtils.MakeConstant(forLoop.Dims - numDims) } });
                        var start = forLoop.Content.First;
                        var exprIns = cb.PrependExpressionInstruction(ref start, forLoop.elem[0].first.LineNumber, attrib.ToExpression());
                        if (contextProvider.Compiler != null)
                            contextProvider.Compiler.AnnotateLoopMarker(exprIns, Quasar.Compiler.Compiler.MarkerTypes.ForceParallel, attrib);
                    }
                    return true;
                }
                return false;
            }
            
            // General case: all writes share one invertible transform, and substituting its
            // inverse for the iterators makes each write index exactly the new iterators.
            if (writeAffineTfs.All(tf => tf.Equals(writeAffineTfs[0])) && writeAffineTfs[0].IsInvertible)
            {
                // Do the transformation
                if (!testOnly)
                    return ApplyAffineTransform(cb, ref forLoop, writeAffineTfs[0].GetInverse(), 
                        writeAffineTfs[0], contextProvider, ref seed);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Swaps column i with column n-1-i for i below n/2 over the first n rows, n being the loop
        /// count; the homogeneous last row and column stay put. With n = 4, columns 0 and 3 swap
        /// and so do 1 and 2.
        /// </summary>
        private static void ReverseBasisVectors(SymMatrix A)
        {
            int n = A.rows - 1;
            for (int i = 0; i < n / 2; i++)
                for (int j = 0; j < n; j++)
                {
                    var temp = A.GetCell(j, i);
                    A.SetCell(j, i, A.GetCell(j, n - 1 - i));
                    A.SetCell(j, n - 1 - i, temp);
                }
        }

        // Finds transform to separate out directions in a normalized matrix, grouping
        // directions together into two sets, front set, and back set
        // First numDims vectors of return matrix are the basis for the space containing the vectors in vecs
        // Remaining vectors are the linearly dependent directions (single direction) extracted from vecs
        private static SymMatrix GetPrincipalDirections(SymMatrix[] vecs, out int numDims)
        {
            // basis starts with last row [0 … 0 1]; differences of offset columns have 0 in that
            // row, so adding them as columns keeps it intact.
            int N = vecs[0].rows - 1;
            var basis = new RationalMatrix(N + 1, N + 1);
            basis.SetCell(N, N, ExpressionTreeNodeUtils.MakeConstant(1));
            for (int i = 0; i < N; i++) basis.SetCell(N, i, ExpressionTreeNodeUtils.MakeConstant(0));

            numDims = 0;
            // Each difference vecs[i] - vecs[0] is scaled by NormalizeVector and kept only if
            // independent of the columns chosen so far; e.g. offsets (0,0), (1,0), (2,0) give
            // differences (1,0) and (2,0), which normalize to the same direction, so numDims ends
            // at 1.
            for (int i = 1; i < vecs.Length; i++)
            {
                var vec = vecs[i] - vecs[0];
                if (IsZero(vec)) continue;
                NormalizeVector(vec);
                if (!IsLinearCombination(basis, vec, numDims))
                    basis.SetSubMatrix(0, numDims++, vec.rows, 1, vec);
            }
            // Fills the remaining columns with unit vectors and moves the homogeneous unit column
            // to the last position.
            ComplementBasis(basis, numDims);
            return basis;
        }

        /// <summary>
        /// Any cell that is not the constant 0, including symbolic cells, makes the result false.
        /// </summary>
        private static bool IsZero(SymMatrix A)
        {
            bool isZero = true;
            for (int i = 0; i < A.rows; i++)
                for (int j = 0; j < A.cols; j++)
                    isZero &= A.GetCell(i, j).IsConstantScalarWithValue(0);
            return isZero;
        }

        /// <summary>
        /// Extends the first numDims columns to a full basis: unit vectors are tried from the
        /// homogeneous direction e_N down to e_0, and each one independent of the current columns
        /// fills the next free column until N+1 are set. Then the first column equal to e_N is
        /// swapped into column N. Example: N = 2 with column (1,1,0) given: e_2 and e_1 are added,
        /// and e_2 then moves last.
        /// </summary>
        private static void ComplementBasis(SymMatrix tf, int numDims)
        {
            int N = tf.rows - 1;
            for (int i = 0; i <= N && numDims <= N; i++)
            {
                var vec = new RationalMatrix(N + 1, 1);
                for (int j = 0; j <= N; j++)
                    vec.elems[j, 0] = j == N - i ? 1 : 0;
                if (!IsLinearCombination(tf, vec, numDims))
                    tf.SetSubMatrix(0, numDims++, vec.rows, 1, vec);
            }
            for (int i = 0; i <= N; i++)
            {
                bool match = true;
                for (int j = 0; j <= N; j++) match &= tf.GetCellAsRational(j, i) == (j != N ? 0 : 1);
                if (match)
                {
                    // swap basis for w into last col
                    for (int j = 0; j <= N; j++)
                    {
                        var temp = tf.GetCell(j, N);
                        tf.SetCell(j, N, tf.GetCell(j, i));
                        tf.SetCell(j, i, temp);
                    }
                    break;
                }
            }
        }

        private static bool IsLinearCombination(SymMatrix tf, SymMatrix vec, int numDims)
        {
            // With no columns nothing is spanned, so the first candidate is always accepted.
            // Otherwise the first numDims columns plus vec form an augmented matrix, and a false
            // result from GaussianElimination on it is taken to mean vec depends on those columns.
            if (numDims == 0) return false;
            var clone = (RationalMatrix)tf.GetSubMatrix(0, 0, tf.rows, numDims + 1);
            clone.SetSubMatrix(0, numDims, vec.rows, 1, vec);

            var result = !RationalMatrix.GaussianElimination(clone, clone.rows, clone.cols);
            return result;
        }

        /// <summary>
        /// Divides the column by its non-zero entry of smallest magnitude so parallel offset
        /// differences become equal; e.g. (2, 4, 0) becomes (1, 2, 0). Its caller passes only
        /// non-zero columns.
        /// </summary>
        private static void NormalizeVector(SymMatrix a)
        {
            var v = (RationalMatrix)a;
            RationalNumber min = default(RationalNumber);
            for (int i = 0; i < v.rows; i++)
                if (v.elems[i, 0] != 0)
                    if (min == 0 || RationalNumber.Abs(v.elems[i, 0]) < min)
                        min = v.elems[i, 0];
            for (int i = 0; i < v.rows; i++)
                v.elems[i, 0] /= min;
        }

        /// <summary>
        /// True for a column with exactly one entry equal to 1 and all others 0, e.g. (0, 1, 0);
        /// (0, 2, 0) and (1, 1, 0) both fail.
        /// </summary>
        private static bool IsUnitVector(SymMatrix a)
        {
            var v = (RationalMatrix)a;
            int counter = 0;
            int zeroCount = 0;
            for (int i = 0; i < v.rows; i++)
                if (v.elems[i, 0] == 1) counter++;
                else if (v.elems[i, 0] == 0) zeroCount++;
            return counter == 1 && zeroCount == v.rows - 1;
        }

        /// <summary>
        /// Row i holds index i's iterator coefficients with its constant offset in the last column;
        /// an offset that is not a constant scalar is stored as 0. Returns null for more indices
        /// than loops, a vector index, an index SymMath finds no coefficients for, or a value
        /// SetCell rejects. Missing rows are filled by transposing, completing with unit vectors
        /// and transposing back.
        /// </summary>
        private static SymMatrix GetAffineTransform(ExpressionTreeNode[] indices, ExpressionTreeNode[] iterators)
        {
            int num_loops = iterators.Length;
            var tf = new RationalMatrix(num_loops + 1, num_loops + 1);
            if (indices.Length > num_loops) return null;
            for (int i = 0; i < indices.Length; i++)
            {
                if (indices[i].IsVectorExpr()) return null;
                ExpressionTreeNode constantFactor;
                ExpressionTreeNode[] iteratorFactors;
                if (!SymMath.GetPolynomialCoefficients(indices[i], iterators, out constantFactor, out iteratorFactors))
                    return null;
                if (!constantFactor.IsConstantScalar()) tf.SetCell(i, num_loops, ExpressionTreeNodeUtils.MakeConstant(0));
                else if (!tf.SetCell(i, num_loops, constantFactor)) return null;
                for (int j = 0; j < num_loops; j++)
                    if (!tf.SetCell(i, j, iteratorFactors[j])) return null;
            }
            if (indices.Length < num_loops)
            {
                tf = (RationalMatrix)tf.GetTranspose();
                ComplementBasis(tf, indices.Length);
                tf = (RationalMatrix)tf.GetTranspose();
            }
            tf.SetCell(num_loops, num_loops, ExpressionTreeNodeUtils.MakeConstant(1));
            return tf;
        }

        /// <summary>
        /// A variable node counts as written when it is the left operand of an assignment or the
        /// child of a referencer node; every other variable node counts as a read.
        /// </summary>
        private static bool IsMatrixWrite(ExpressionTreeNode variable)
        {
            return variable.symbol.type == SymbolTypes.Variable &&
                   variable.parent != null &&
                   (variable.parent.symbol.IsAssignmentOperator() && ReferenceEquals(variable, variable.parent.children[0]) ||
                    variable.parent.IsReferencer());
        }

        private static bool IsMatrixRead(ExpressionTreeNode variable)
        {
            return variable.symbol.type == SymbolTypes.Variable && !IsMatrixWrite(variable);
        }

        /// <summary>
        /// Starting at a loop's first instruction, walks inward at most 16 levels. A deeper loop
        /// joins only if it starts at the current instruction and ends at the enclosing body's last
        /// instruction, so nothing follows the inner loop. Returns null when ins does not start a
        /// for loop.
        /// </summary>
        public static MultiDimForLoop RecognizeForMultidimLoop(InstructionNode ins)
        {
            var list = new List<ForLoop>();
            InstructionNode prevLast = null;
            int i = 1;
            while (i <= 16)
            {
                // Check for even case of pre-nested (single) loop
                var forLoop = ins.ControlStructure as ForLoop;
                if (forLoop != null && forLoop.first == ins && (i == 1 || forLoop.last == prevLast))
                {
                    list.Add (forLoop);
                    // Steps over the loop's first two instructions and, if the next still belongs
                    // to this loop, one more, landing where an inner loop would start.
                    ins = ins.Next;
                    ins = ins.Next; // skip loop init, instruction -> first internal test / cjump
					if (ins.ControlStructure == forLoop) 
						ins = ins.Next;
                    prevLast = forLoop.Body.last;
                    i++;
                    continue;
                }
                // In the case of computational loop with embedded marker comments, skip the marker
                if (i > 1 && ins.Type == InstructionTypes.II_EXPRESSION && ins.Expr.IsCodeAttribute ())
                {
                    ins = ins.Next;
                    continue;
                }
                break;
            }
            return list.Count != 0 ? new MultiDimForLoop(list.ToArray()) : null;
        }

        /// <summary>
        /// transform maps new iterators to old ones (old = transform · new) and invTransform maps
        /// the old ranges to the new ones; callers pass a matrix with its inverse. Nothing is
        /// modified before the step check passes, and on success forLoop points at the new nest.
        /// </summary>
        public bool ApplyAffineTransform (CodeBlock cb, ref MultiDimForLoop forLoop, SymMatrix transform, SymMatrix invTransform, IContextProvider contextProvider, ref int seed)
        {
			var symSequences = forLoop.elem.Map (fl => 
			    new SymSequence (fl.lowerboundNode, fl.upperboundNode, fl.stepValue));
            bool sizeIncompat;
            // Each new range is a combination of the old ranges; if TransformAdd finds steps that
            // cannot be combined, the nest stays unchanged.
            var tfedSymSequences = TransformSequence (invTransform, symSequences, out sizeIncompat);
            if (sizeIncompat) return false;

            var itNames = (from fl in forLoop.elem select fl.iteratorNode.GetVariableName()).ToArray ();
            // Fresh uniquely named iterators replace the old ones, and each old name maps to
            // transform row i applied to them; e.g. rows [0 1 0], [1 0 0] make old i the new
            // second iterator and old j the new first.
            var iteratorNodes = (from fl in forLoop.elem select RenameIterator (fl.iteratorNode, contextProvider)).ToArray ();
            var tfedIteratorNodes = TransformExpressions (transform, iteratorNodes);
            var iteratorSubstDict = Enumerable.Range (0, itNames.Length).ToDictionary (index => itNames [index],
                index => tfedIteratorNodes [index]);
            
		
            // Builds, in postfix, lb <= it < ub for each old iterator whose transform row is not a
            // unit vector, AND-ing every new pair onto the earlier ones. After substitution the
            // old iterators are written in the new ones, so the guard skips new iterations whose
            // old values fall outside the original ranges.
            var boundsCheckExpr = new PostFixExpressionBuilder();
			for (int i = 0; i < forLoop.elem.Length; i++)
			{
                bool isFirstBoundsCheck = boundsCheckExpr.Length == 0;
                if (IsUnitVector(transform.GetSubMatrix(i, 0, 1, transform.cols - 1).GetTranspose())) continue;
                var loop = forLoop.elem[i];
                boundsCheckExpr.val(loop.iteratorNode);
                boundsCheckExpr.val(loop.lowerboundNode);
                boundsCheckExpr.op(OperatorTypes.OP_GREATEROREQ, QTypeInfo.Int);
                boundsCheckExpr.val(loop.iteratorNode);
                boundsCheckExpr.val(loop.upperboundNode);
                boundsCheckExpr.op(OperatorTypes.OP_LESS, QTypeInfo.Int);
                boundsCheckExpr.op(OperatorTypes.OP_LOG_AND, QTypeInfo.Int);
                if (!isFirstBoundsCheck)
                    boundsCheckExpr.op(OperatorTypes.OP_LOG_AND, QTypeInfo.Int);
            }

            var boundsCheck = (ExpressionTreeNode)boundsCheckExpr;
		    if (boundsCheck != null)
		    {
                CodeBlock.SubstituteExpressions(iteratorSubstDict, boundsCheck, false, false);
                CodeBlock.PrecalculateConstants(boundsCheck);
            }

            InstructionNode startInst = forLoop.elem[0].first;
            cb.PrependInstruction (ref startInst, new InstructionNodes.CommentMetadata(forLoop.elem [0].first.LineNumber ,
                "Affine loop transformation: performed substitutions " +
                    string.Join(", ", from r in iteratorSubstDict select r.Key + "=" + r.Value)));
		
			bool isDiagonal = transform.IsDiagonal;
		    var loops = new ForLoop[forLoop.elem.Length];
			// Loops are built innermost first so each outer loop can append the already built
			// inner one. Only the innermost gets a copy of the old body without its last
			// instruction, wrapped in the guard when the transform is not diagonal and a guard
			// exists; a step of 1 is passed as null.
			for (int i = forLoop.elem.Length - 1; i >= 0; i--) 
			{
				var lineNumber = forLoop.elem [i].first.LineNumber;
			    var iteratorNode = iteratorNodes[i];
			    var startExpr = tfedSymSequences[i].start.TryConvertToInt();
                var endExpr = tfedSymSequences[i].end.TryConvertToInt();
                var stepExpr = !ExpressionTreeNodeExt.IsConstantScalarWithValue(tfedSymSequences[i].step, 1) ? tfedSymSequences[i].step.TryConvertToInt() : null;
                var loop = new ForLoop (iteratorNode, startExpr, endExpr, stepExpr, seed++, lineNumber);
				if (i == forLoop.elem.Length - 1) 
				{
					var loopBody = forLoop.Body.List.CopyRange (forLoop.Body).All.WithoutLast;
					if (isDiagonal || boundsCheck == null) 
					{
					    loop.Append(loopBody);
					} 
					else 
					{
					    var iff = new If(boundsCheck, lineNumber);
						iff.Append (loopBody);
					    loop.Append(iff);
					}
				}
				else 
				{
					loop.Append(loops[i + 1]);
				}
                // Registers each new loop's auxiliary variable as a local.
                contextProvider.AddLocalVariable(loop.auxVarName.GetVariableName(), loop.auxVarName.TypeInfo);
			    loops[i] = loop;
			}
			// endInst is read before RemoveRange so the new nest is inserted where the old one
			// ended.
			var endInst = forLoop.Content.End;
			cb.RemoveRange (forLoop.Content);
			cb.InsertBefore (endInst, loops [0].first.List);
			forLoop = new MultiDimForLoop(loops);

            // Old iterator names in the copied body are replaced by their expressions in the new
            // iterators and constants are folded; basic blocks are then recomputed over the whole
            // new nest.
            cb.PushRange (forLoop.Body);
            cb.SubstituteExpressions (iteratorSubstDict, true, true, false);
            cb.PrecalculateConstants ();
        
		    cb.PopRange();
            cb.PushRange (forLoop.Content);
            cb.ReassignBasicBlocks (contextProvider.Compiler, false);
            cb.PopRange();

            foreach (var node in iteratorNodes)
            {
               if (!contextProvider.LocalVariableExists(node.GetVariableName()))
                    contextProvider.AddLocalVariable(node.GetVariableName(), node.TypeInfo);
            }

            return true;
        }

        /// <summary>
        /// Creates a local with a unique name based on the iterator's name and of the same type,
        /// and returns a reference to it.
        /// </summary>
        private static ExpressionTreeNode RenameIterator(ExpressionTreeNode node, IContextProvider contextProvider)
        {
            var type = contextProvider.GetLocalVariableType(node.GetVariableName());
            return ExpressionTreeNodeUtils.MakeVariableRef(contextProvider.AddUniqueLocalVariable(node.GetVariableName(), type, string.Empty), type);
        }

        /// <summary>
        /// Row i of the result is the sum over loop columns of tf[i,j] times sequence j, combined
        /// through TransformAdd, plus the row's offset. Any incompatible step ends the call at once
        /// with null and the flag set.
        /// </summary>
        private static SymSequence [] TransformSequence (SymMatrix tf, SymSequence [] sequences, out bool stepSizeIncompatible)
		{
			var result = new SymSequence[sequences.Length];

            for (int i = 0; i < result.Length; i++ )
            {
                var sum = tf.GetCell(i, 0) * sequences[0];
                for (int j = 1; j < tf.cols - 1; j++)
                {
                    sum = SymSequence.TransformAdd(sum, tf.GetCell(i, j) * sequences[j], out stepSizeIncompatible);
                    if (stepSizeIncompatible) return null;
                }
                sum += tf.GetCell(i, tf.cols - 1);
                result[i] = sum;
            }
            // Assigned here too because with a single loop the inner loop never runs, so
            // TransformAdd never sets the flag.
            stepSizeIncompatible = false;
            return result;
        }

        /// <summary>
        /// For each row, builds offset + sum of tf[i,j]·expr[j] in postfix, pushing the offset
        /// first and adding each product, then folds constants; e.g. row [0 1 2] over (a, b) gives
        /// 2 + 0·a + 1·b.
        /// </summary>
        private static ExpressionTreeNode[] TransformExpressions(SymMatrix tf, ExpressionTreeNode[] expr)
        {
            var result = new ExpressionTreeNode[expr.Length];

            for (int i = 0; i < result.Length; i++)
            {
                var pfb = new PostFixExpressionBuilder();

                pfb.val(tf.GetCell(i, tf.cols - 1));
                for (int j = 0; j < tf.cols - 1; j++)
                {
                    pfb.val(tf.GetCell(i, j));
                    pfb.val(expr[j]);
                    pfb.op(OperatorTypes.OP_MULTIPLY, expr[j].TypeInfo);
                    pfb.op(OperatorTypes.OP_ADD, expr[j].TypeInfo);
                }
                result[i] = pfb;
                CodeBlock.PrecalculateConstants(result[i]);
            }

            return result;
        }
    }
}
