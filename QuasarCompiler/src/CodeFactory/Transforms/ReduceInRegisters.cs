/*
 * Rewrites the body of a loop nest recognised as a multidimensional loop in two passes. First,
 * compound updates (+=, -=, *=, min and max) on one array cell whose index uses only a leading run
 * of the nest's iterators are redirected to a fresh local accumulator. That accumulator is set up
 * where the index becomes fixed and combined back into the cell afterwards. Second, local matrices
 * allocated with zeros at the outer level and accessed in the nest through a single exact
 * iterator-plus-offset pattern lose those iterator indices, and the context provider gets the
 * reduced type. TransformHelper passes each eligible nest that shares a parent loop with the first
 * enumerated loop to TransformForLoop, which in test mode only reports accumulator candidates.
 * Several locals of TransformForLoop are written inside LINQ lambdas and read by later operators
 * of the same streaming query, so their values depend on evaluation order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Reduce in registers", ID)]
    public class ReduceInRegisters : ICodeBlockTransform
    {
        /// <summary>
        /// Key under which the attribute registers this transform.
        /// </summary>
        public const string ID = "REGRED";
        /// <summary>
        /// When false, an accumulator is only considered for cells indexed by all iterators of the
        /// nest or by none, so a nest is never split at an intermediate loop level.
        /// </summary>
        protected bool allowMultidimLoopBreakdown;
        
        public ReduceInRegisters(bool allowMultidimLoopBreakdown = true)
        {
            this.allowMultidimLoopBreakdown = allowMultidimLoopBreakdown;
        }

        /// <summary>
        /// Control flow is required because the transform navigates ForLoop and ControlStructure
        /// objects to find its insertion points.
        /// </summary>
        public CodeBlockTransformFlags Flags { get {
            return CodeBlockTransformFlags.RequiresControlFlow;
        } }

        /// <summary>
        /// Shared by test and apply modes; testOnly makes TransformForLoop report candidates
        /// without editing the block.
        /// </summary>
        private bool TransformHelper(CodeBlock cb, IContextProvider contextProvider, bool testOnly)
        {
            // Captured by the filter below: the first enumerated loop fixes containingLoop as its
            // parent loop. If that parent is null, containingLoop stays null and only other
            // top-level loops pass.
            ForLoop containingLoop = null;
            bool isFirstLoop = true;
            
            // The filter is stateful and lazy, so it runs while Aggregate enumerates; loops
            // passing it are recognised as multidimensional nests and kept if eligible. Aggregate
            // folds with the non-short-circuit |, so every nest is still transformed after one has
            // returned true.
            var multiDimLoops = cb.EnumForLoops().Where(loop =>
            {
                if (containingLoop == null && isFirstLoop)
                {
                    containingLoop = loop.ParentLoop;
                    isFirstLoop = false;
                    return true;
                }
                return loop.ParentLoop == containingLoop;
            }).Select(forLoop => AffineLoopTransformation.RecognizeForMultidimLoop(forLoop.first)).Where(AffineLoopTransformation.IsLoopEligable);
            
            // avoid side-effects with Aggregate() - transforms must happen!
            return multiDimLoops.Aggregate(false, (current, multiDimForLoop) => current | TransformForLoop(cb, multiDimForLoop, contextProvider,
                testOnly));
        }

        /// <summary>
        /// Satisfiable when at least one nest has accumulator candidates, Valid otherwise; the
        /// matrix-reduction pass is not consulted in test mode.
        /// </summary>
        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return TransformHelper(cb, contextProvider, true) ? Validity.Satisfiable : Validity.Valid;
        }

        /// <summary>
        /// Returns true if any nest reported a change.
        /// </summary>
        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            return TransformHelper(cb, contextProvider, false);
        }

        /// <summary>
        /// The accumulator pass runs first; the reduction pass then works on the block as already
        /// modified by it.
        /// </summary>
        private bool TransformForLoop(CodeBlock cb, AffineLoopTransformation.MultiDimForLoop multiDimForLoop, IContextProvider contextProvider, bool testOnly)
        {
            // A nest without a body list has nothing to rewrite.
            if (multiDimForLoop.Body.List == null)
                return false;

            // The body range is pushed for the enumerations up to PopRange; the candidate query is
            // materialised with ToArray before the range is popped.
            cb.PushRange(multiDimForLoop.Body);
            // One iterator variable node per loop of the nest, in elem order; positions in this
            // array are the dimension numbers used by the index checks.
            var iterators = multiDimForLoop.elem.Map(forLoop => forLoop.iteratorNode);
            var comparer = new TypelessExpressionTreeNodeEqualityComparer();
            // These locals are assigned as out arguments inside lambdas and read by the operators
            // that follow in the same query, so they carry per-element state.
            int iteratorNumDims = 0;
            string varName = null;
            int category = 0;
            ExpressionTreeNode[] offsets = null;
            CodeBlock.EnumByInstructionResult[] occurrences = null;

            // Maps each variable name to its distinct access expressions (compared without types)
            // in the body; a count of 1 later means every access to that array there is the same
            // expression.
            var variableRefs =   new MultiDictionaryHashSet<string, ExpressionTreeNode>(StringComparer.Ordinal, comparer);
            foreach (var access in cb.EnumVariableAccesses())
            {
                // Uses as an argument of the dimensions function only read the shape, so they do
                // not block the rewrite.
                if (access.IsArgOfDimensionsFunction())
                    continue;
                variableRefs.Add(GetVariableName(access), access);
            }
            
            // Candidates are supported compound updates whose LHS cell is the only distinct access
            // to its array in the body. iteratorNumDims is set by CheckArrayIndexerCondition and
            // picked up by the Select for the same element. A cell group is kept if it has several
            // updates or its index leaves inner loops free. Example: in a nest over (i, j), s[i]
            // += a[i, j] gives iteratorNumDims 1 < 2 and is kept even alone.
            var atomicAssignments = cb.EnumAssignmentsByInstruction().Where(x =>
                    IsSupportedAtomicOperation(x.Expr.symbol) && x.Expr.children[0].IsArrayIndexer()
                    && CheckArrayIndexerType(x.Expr.children[0].TypeInfo)
                    && CheckArrayIndexerCondition(x.Expr.children[0], multiDimForLoop, iterators, out iteratorNumDims)
                    && (allowMultidimLoopBreakdown || iteratorNumDims == iterators.Length || iteratorNumDims == 0)
                    && ApplicationHeuristic(iteratorNumDims, multiDimForLoop)
                    && variableRefs[GetVariableName(x.Expr.children[0])].Count ==
                        1).Select(assignment => new {assignment, iteratorNumDims}).GroupBy(
                            node => node.assignment.Expr.children[0], comparer).Where(node => node.Count() > 1 || // profitable only if reused or iteratorNumDims < iterators.Length
                                                                                                                node.First().iteratorNumDims < iterators.Length).ToArray();
            // Restores the range pushed above; the reduction pass below enumerates in the restored
            // range.
            cb.PopRange();

            // Test mode stops here, before any edit.
            if (testOnly)
                return atomicAssignments.Length > 0;

            foreach (var node in atomicAssignments)
            {
                varName = GetVariableName(node.Key);
                var typeInfo = node.First().assignment.Expr.TypeInfo;
                // Registers a new local for the accumulator with the cell's type; the provider
                // returns the unique name actually used.
                var varNameUnique = contextProvider.AddUniqueLocalVariable(varName, typeInfo, "_accum");
                var accumVar = ExpressionTreeNodeUtils.MakeVariableRef(varNameUnique, typeInfo);
                // Copied before the LHS nodes are overwritten below: the group key is the first
                // assignment's own LHS node, so without DeepCopy the preload and write-back would
                // refer to the accumulator instead of the cell.
                var arrayIndexer = node.First().assignment.Expr.children[0].DeepCopy();
                OperatorTypes destOperation = (OperatorTypes)node.First().assignment.Expr.symbol.value;
                
                // symmetric Gather/Scatter (Gather/Scatter on the same axis)
                iteratorNumDims = node.First().iteratorNumDims;
                // The accumulator is set up at the start of the body of loop elem[iteratorNumDims
                // - 1], or before the whole nest when the index uses no iterator; e.g. s[i] in a
                // nest over (i, j) is initialised at the top of the i loop body.
                var insertionPreamble = iteratorNumDims == 0 ? multiDimForLoop.Content.First :
                    multiDimForLoop.elem[iteratorNumDims - 1].Body.first;
                var cs = insertionPreamble.ControlStructure;
                // Loops enclosing the update but not the insertion point run inside the
                // accumulator's lifetime.
                var innerForLoopIterators = GetInnerForLoopIterators(cs, node.First().assignment.Ins.ControlStructure);
                // If the cell index depends on any of those inner iterators, the cell changes
                // while the accumulator is live, so the group is left untouched; nothing has been
                // edited for it yet.
                var flIterators = innerForLoopIterators.Where(flIt => arrayIndexer.children.Any(c => c.Contains(flIt, comparer))).ToArray();

                // inner iterators used in index calculation -> do not preload
                if (flIterators.Length > 0)
                    continue;

                // Every update in the group now targets the accumulator instead of the cell.
                foreach (var assignment in node)
                    assignment.assignment.Expr.children[0].CopyFrom(accumVar.DeepCopy());
                // A plain ASSIGN, min and max preload the current cell value (min and max may meet
                // it twice). Multiplication starts the temporary from 1.0, addition and
                // subtraction from 0.0, and the write-back below combines it into the cell with
                // destOperation, a subtraction's (negative) total by adding it.
                cb.PrependExpressionInstruction(ref insertionPreamble, insertionPreamble.LineNumber,
                    accumVar.DeepCopy().Assign(destOperation == OperatorTypes.OP_ASSIGN || destOperation == OperatorTypes.OP_MIN_ASSIGN || destOperation == OperatorTypes.OP_MAX_ASSIGN ? arrayIndexer : ExpressionTreeNodeUtils.MakeConstant(destOperation == OperatorTypes.OP_MULTIPLY_ASSIGN ? 1.0 : 0.0, false))); // initialization before the prologue
                // Write-back point: the end of the nest content when no iterator is used,
                // otherwise found by scanning forward from the group's last update inside loop
                // elem[iteratorNumDims - 1].
                InstructionNode ins;
                if (iteratorNumDims == 0)
                    ins = multiDimForLoop.Content.End;
                else
                {
                    ForLoop forLoop = multiDimForLoop.elem[iteratorNumDims - 1];
                    ins = FindInsertionPointForward(forLoop, node.Last().assignment.Ins);
                }
                    
                // Inserted before ins with the line number of the instruction preceding it, so the
                // cell receives the combined value once per pass over the inner loops.
                cb.PrependExpressionInstruction(ref ins, ins.Previous.LineNumber,
                    arrayIndexer.Assign(accumVar, destOperation == OperatorTypes.OP_SUB_ASSIGN ? OperatorTypes.OP_ADD_ASSIGN : destOperation, typeInfo)); // updating finalization after the epilogue
            }

            // reset structures
            category = 0; offsets = null; varName = null;

            // remove redundant allocations and allocations of unused variables
            var modifiables = (from instruction in cb.EnumAssignmentsByInstruction()
                                where IsAllocationExpr(instruction.Expr) && instruction.Expr.children[0].IsVariableRef(out varName)
                                    && instruction.Ins.ControlStructure != null && instruction.Ins.ControlStructure.parent == null
                                    && !contextProvider.IsFunctionParameter(varName, FunctionParameterTypes.All)
                                    && contextProvider.GetLocalVariableType(varName).IsMatrixType()
                                select new {VarName = varName, instruction.Ins}).GroupBy(x => x.VarName, x => x).Select(x => new {
                                    VarName = x.Key, x.First().Ins}).ToDictionary(x => x.VarName, x => new {
                                    x.Ins, Occurrences = cb.EnumVariableAccessesByInstruction(x.VarName).Where(
                                        access => !access.Expr.IsArgOfDimensionsFunction()).Where(access => {
                                            // Set always returns true, so each branch records its
                                            // category as a side effect, and the GroupBy below
                                            // reads category for the same element. Category 0
                                            // marks the access as the target of a zeros
                                            // allocation.
                                            if (Set(category = 0) && IsAllocationExpr(access.Expr.parent))
                                                // if used only in memory allocation, we can remove it
                                                return true;

                                            // Category 1 needs every index to be an iterator or
                                            // iterator plus or minus an offset, covering all
                                            // dimensions of the nest; partial use becomes -1.
                                            if (Set(category = 1) && access.Expr.IsArrayIndexer() && 
                                                CheckArrayIndexerConditionExact(access.Expr, multiDimForLoop, iterators, 
                                                    null, out iteratorNumDims, out offsets))
                                            {
                                                // otherwise, check whether the usage is within the loop and the iterator is the exact index
                                                if (iteratorNumDims != multiDimForLoop.Dims)
                                                    return Set(category = -1);
                                                else return true;
                                            }

                                            // Any other access, such as passing the whole matrix,
                                            // marks -1 and rules the variable out below.
                                            return Set(category = -1);
                                }).GroupBy(result => category, result => result).ToDictionary(result =>
                                    result.Key, result => result.ToArray())
                                }).Where(x => !x.Value.Occurrences.ContainsKey(-1)).Where(x => x.Value.Occurrences.TryGetValue(1, out occurrences) && occurrences.Select(o =>
                                {
                                    // For each category-1 access the iterator position of each
                                    // index and the offsets are collected; all must agree under
                                    // ArrayComparer, and all category-1 accesses must lie inside
                                    // the nest content, for the variable to qualify.
                                    var iterIndex = new int[o.Expr.children.Length];
                                    CheckArrayIndexerConditionExact(o.Expr, multiDimForLoop, iterators, iterIndex, out iteratorNumDims, out offsets);
                                    return Tuple.Create(iterIndex, offsets);
                                }).Distinct(new ArrayComparer()).Count() == 1).Where(x =>
                                    x.Value.Occurrences[1].All(y => multiDimForLoop.Content.Contains(y.Ins))).ToArray();
                                    
            // Each entry is a non-parameter local matrix assigned by zeros in an instruction whose
            // control structure has no parent; Occurrences groups its accesses by category.
            foreach (var pair in modifiables)
            {
                varName = pair.Key;

                // all uses are of the same type - we're loading the same cell and just for accumulation
                ExpressionTreeNode arrayIndexer = pair.Value.Occurrences[1][0].Expr;
                // iterIndex[p] is the nest position of the iterator at index position p, or -1
                // when that index is not an iterator and is kept.
                int[] iterIndex = new int[arrayIndexer.children.Length];
                CheckArrayIndexerConditionExact(arrayIndexer, multiDimForLoop, iterators, iterIndex, out iteratorNumDims, out offsets);
                
                var varType = contextProvider.GetLocalVariableType(varName);
                // Drops one dimension per iterator dimension, floored at 0 so a fully consumed
                // matrix becomes a scalar; e.g. a 3-D matrix with 2 iterator dimensions becomes
                // 1-D.
                var reducedMatrixType = QTypeInfo.NCubeOf(varType.GetElementType(), Math.Max(0, varType.max_dims - iteratorNumDims));

                // we can now remove the indices and declare the remaining variable
                var reducedArrayIndexer = RemoveIndices(arrayIndexer, iterIndex, reducedMatrixType);

                // Set when the first exact access is turned into a zero constant, which then
                // stands in for the removed allocation.
                bool initializeModifiable = false;
                // First category-1 access; the checks below look at how it uses the variable.
                var initialization = pair.Value.Occurrences[1][0].Expr;
                // should we initialize to zero, though, to eliminate anomalies?
                // memory optimization: this is not a way to preserve the data anyway
                // since this is z = zeros(..) with further accumulation, nobody is reading from z anyway
                // the reason that we need to initialize z is because our optimization changed the dimensionality of z
                if (initialization.IsInAssignmentRHS() && !pair.Value.Occurrences.ContainsKey(0))
                {
                    initialization.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(0.0, false)); // initialize to zero
                    initializeModifiable = true;
                }
                
                // No new allocation is needed when the zero constant was substituted, or when the
                // first exact access is itself the target of a plain assignment of 0, since that
                // assignment already gives the reduced variable its zero.
                bool needsReallocation = !initializeModifiable &&
                                    !(initialization.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                                      Object.ReferenceEquals(initialization, initialization.parent.children[0]) &&
                                      initialization.parent.children[1].IsConstantScalarWithValue(0));

                // if we're going to re-allocate, we must also know the size. To know the size, we must know the dimensions
                // the old memory was allocated with.

                List<int> knownDimensions = null;
                // Reallocation needs the sizes of the kept (non-iterator) dimensions, inferred
                // from the type of the original zeros call.
                if (needsReallocation)
                {
                    // instead of allocating whole matrix along the new dimensions, partially allocate
                    // if we see that a sliced matrix dimension can be inferred, we use this!
                    // 
                    // since in any case, we're going to copy all elements, this is more efficient

                    knownDimensions = GetReducedAllocationKnownDimensions(pair.Value.Ins.Expr.children[1],
                        iterIndex);
                    // Gives up on this variable, before anything is changed for it, when a kept
                    // size is unknown (-1) or the kept sizes multiply to more than 64; e.g. kept
                    // sizes [3, 4] give 12 and proceed.
                    if (knownDimensions.Any(dim => dim < 0) || knownDimensions.Prod() > 64) // any other dimension cannot be inferred
                        continue;
                }

                // The original zeros assignment is dropped; a smaller one is inserted below if
                // reallocation is needed.
                cb.RemoveRange(InstructionRange.Single(pair.Value.Ins)); // remove dummy instruction
                // this must be removed before RemoveIndices, since initialization might be cached
                // for future re-use and if this is an in-place transformation, the source might also
                // depend on the target, and re-writing it also changes the target, leading to a
                // massive failure - instead of reducing, we'd be expanding
                // for example maze_decay, where matrix is used to express horizontal neighbors
                // and then vertical neighbors relative to it.

                foreach (var access in pair.Value.Occurrences[1].Skip(initializeModifiable ? 1 : 0))
                    access.Expr.CopyFrom(RemoveIndices(access.Expr, iterIndex, reducedMatrixType));

                if (needsReallocation)
                {
                    // New allocation of the reduced shape, assigned to the same name with the
                    // reduced type.
                    var allocation = ExpressionTreeNodeUtils.MakeVariableRef(varName, reducedArrayIndexer.TypeInfo).Assign(
                        GenerateReducedAllocationFunction(pair.Value.Ins.Expr.children[1], iterIndex,
                            reducedArrayIndexer.TypeInfo, knownDimensions));

                    // Placed before the nest content when no iterator is used, otherwise at the
                    // point found by scanning backward from the first exact access within loop
                    // elem[iteratorNumDims - 1].
                    InstructionNode ins = iteratorNumDims == 0 ? multiDimForLoop.Content.First : FindInsertionPointBackward(multiDimForLoop.elem[iteratorNumDims - 1], pair.Value.Occurrences[1][0].Ins);
                    cb.InsertExpressionInstruction(ins, ins.LineNumber, allocation);
                }

                // update our context to inform rest of the compiler about the new variable size
                contextProvider.RemoveLocalVariable(varName);
                contextProvider.AddLocalVariable(varName, reducedMatrixType);
            }

            if (modifiables.Length > 0)
                // replace 'variable[i] = variable[i]' with nop
                cb.EliminateNops(false);

            // True when accumulator candidate groups were found or at least one matrix was
            // reduced.
            return atomicAssignments.Length > 0 || modifiables.Length > 0;
        }

        /// <summary>
        /// Equality for (iterator positions, offsets) pairs used by Distinct; positions compare
        /// element by element, offsets with the typeless node comparer.
        /// </summary>
        private struct ArrayComparer : IEqualityComparer<Tuple<int[], ExpressionTreeNode[]>>
        {
            public bool Equals(Tuple<int[], ExpressionTreeNode[]> x, Tuple<int[], ExpressionTreeNode[]> y)
            {
                return x.Item1.SequenceEqual(y.Item1) && x.Item2.SequenceEqual(y.Item2, new TypelessExpressionTreeNodeEqualityComparer());
            }

            public int GetHashCode(Tuple<int[], ExpressionTreeNode[]> array)
            {
                // Starts from the two lengths combined with XOR and folds in each element with
                // multiplier 314159; null offset entries contribute 0.
                int hashCode = array.Item1.Length ^ array.Item2.Length;
                for(int i = 0; i < array.Item1.Length; i++)
                    hashCode = hashCode * 314159 + array.Item1[i].GetHashCode();
                for (int i = 0; i < array.Item2.Length; i++)
                    hashCode = hashCode * 314159 + (array.Item2[i] == null ? 0 : array.Item2[i].GetHashCode());

                return hashCode;
            }
        }
        
        /// <summary>
        /// Returns iterator nodes of for loops enclosing cs2 but not cs1, walking outward from cs2
        /// until a structure on cs1's ancestor chain is reached. Example: cs1 in the j loop body
        /// and cs2 inside a k loop nested in it gives [k]. If the chains share nothing, every for
        /// loop above cs2 is returned.
        /// </summary>
        private List<ExpressionTreeNode> GetInnerForLoopIterators(ControlStructure cs1, ControlStructure cs2)
        {
            var innerNodes = new List<ExpressionTreeNode>();
            var set = new HashSet<ControlStructure>();

            for (ControlStructure current = cs1; current != null; current = current.parent)
                set.Add(current);
            
            for (ControlStructure current = cs2; current != null && !set.Contains(current); current = current.parent)
            {
                if (current.Type == ControlStructureTypes.ForLoop)
                    innerNodes.Add(((ForLoop)current).iteratorNode);
            }
            
            return innerNodes;
        }
        
        /// <summary>
        /// Builds a call to the same function as node with one argument per kept dimension: a known
        /// size as a constant, otherwise the original argument when node had one argument per
        /// index, or element i of its first argument. With no kept dimension the result is the
        /// constant 0.0, a scalar.
        /// </summary>
        private static ExpressionTreeNode GenerateReducedAllocationFunction(ExpressionTreeNode node,
            int[] iteratorIndex, QTypeInfo resultType, List<int> knownDimensions)
        {
            var ptfeb = new PostFixExpressionBuilder();
            for (int i = 0; i < knownDimensions.Count; i++)
            {
                if (knownDimensions[i] >= 0)
                {
                    ptfeb.constant(knownDimensions[i]);
                    continue;
                }
                
                if (node.children.Length == iteratorIndex.Length)
                {
                    // element-wise, re-use args
                    ptfeb.val(node.children[i]);
                }
                else
                {
                    // dimensions must be used
                    ptfeb.val(node.children[0]);
                    ptfeb.constant(i);
                    ptfeb.arrayIndexer(1, QTypeInfo.Int);
                }
            }

            if (knownDimensions.Count == 0)
                ptfeb.constant(0.0);
            else
                ptfeb.function(node.GetFunctionName(), knownDimensions.Count, resultType);

            return ptfeb;
        }
        
        /// <summary>
        /// For each index position not bound to an iterator, adds the size the allocation's type
        /// gives along that dimension, or -1 when it cannot be inferred; iterator positions add
        /// nothing. Example: iterIndex [0, -1] yields one entry, the size along dimension 1.
        /// </summary>
        private static List<int> GetReducedAllocationKnownDimensions(ExpressionTreeNode node, int[] iteratorIndex)
        {
            var list = new List<int>();
            for (int i = 0; i < iteratorIndex.Length; i++)
            {
                if (iteratorIndex[i] == -1)
                {
                    int size;
                    if (node.TypeInfo.TryInferMatrixSizeAlongDim(i, out size))
                        list.Add(size);
                    else list.Add(-1);
                }
            }
            return list;
        }

        /// <summary>
        /// Keeps only index expressions at positions not bound to an iterator, in order. Example:
        /// z[i, k, j] with iterIndex [0, -1, 1] becomes z[k]; if none remain, a plain variable
        /// reference of resultType is produced.
        /// </summary>
        private static ExpressionTreeNode RemoveIndices(ExpressionTreeNode expr,
            int[] iteratorIndex, QTypeInfo resultType)
        {
            var ptfeb = new PostFixExpressionBuilder();

            int removed = 0;
            for (int i = 0; i < expr.children.Length; i++)
            {
                if (iteratorIndex[i] == -1)
                {
                    ptfeb.val(expr.children[i]);
                    ++removed;
                }
            }
            // for scalars
            if (removed == 0)
                ptfeb.variableRef(expr.GetVariableName(), resultType);
            else
                ptfeb.arrayIndexer(expr.GetVariableName(), removed, resultType);

            return ptfeb;
        }

        /// <summary>
        /// Recognises 'variable = zeros(...)'; a null node, such as a missing parent, is not an
        /// allocation.
        /// </summary>
        private static bool IsAllocationExpr(ExpressionTreeNode expr)
        {
            return expr != null && expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                   expr.children[0].IsVariableRef() && expr.children[1].IsFunction("zeros");
        }

        /// <summary>
        /// Lets an assignment sit as an always-true operand inside &amp;&amp; chains; the argument
        /// is discarded.
        /// </summary>
        private static bool Set<T>(T t)
        {
            return true;
        }
        
        /// <summary>
        /// Scans from the instruction after ins to the end of the loop body for an instruction
        /// whose control structure is a container directly inside forLoop and returns it, else the
        /// instruction after the body; the caller inserts the write-back before it.
        /// </summary>
        private InstructionNode FindInsertionPointForward(ForLoop forLoop, InstructionNode ins)
        {
            ins = ins.Next;
            for (; ins != forLoop.Body.last.Next; ins = ins.Next)
            {
                if (ins.ControlStructure != null && ins.ControlStructure is ControlStructureContainer &&
                    ins.ControlStructure.parent == forLoop)
                    return ins;
            }
            return forLoop.Body.last.Next;
        }

        /// <summary>
        /// Mirror of FindInsertionPointForward, scanning backward from ins itself and falling back
        /// to the first body instruction; the caller inserts the new allocation at the returned
        /// instruction.
        /// </summary>
        private InstructionNode FindInsertionPointBackward(ForLoop forLoop, InstructionNode ins)
        {
            for (; ins != forLoop.Body.first; ins = ins.Previous)
            {
                if (ins.ControlStructure != null && ins.ControlStructure is ControlStructureContainer &&
                    ins.ControlStructure.parent == forLoop)
                    return ins;
            }
            return forLoop.Body.first;
        }

        /// <summary>
        /// Only scalar cells, vector types and matrices of fixed size get an accumulator.
        /// </summary>
        private static bool CheckArrayIndexerType(QTypeInfo typeInfo)
        {
            if (typeInfo.IsScalar()) return true;
            if (typeInfo.IsVecXType()) return true;
            if (typeInfo.fixedMatrixSize != null) return true;
            return false;
        }
        
        /// <summary>
        /// Finds which nest iterators occur anywhere in each index. An index with two iterators, or
        /// an iterator at two positions, is rejected; the used iterators must form a leading run,
        /// whose length becomes iteratorNDims. Example: nest (i, j, k) and s[j, i] gives [T, T, F],
        /// firstFalse 2 = numTrue 2, accepted with 2; s[k] gives [F, F, T], firstFalse 0 ≠ 1,
        /// rejected; an index with no iterator is accepted with 0.
        /// </summary>
        private static bool CheckArrayIndexerCondition(ExpressionTreeNode node, AffineLoopTransformation.MultiDimForLoop multiDimForLoop,
            ExpressionTreeNode[] iteratorNodes, out int iteratorNDims)
        {
            iteratorNDims = 0;
            var dims = new bool[multiDimForLoop.elem.Length];
            var comparer = new TypelessExpressionTreeNodeEqualityComparer();
            
            for (int i = 0; i < node.children.Length; i++)
            {
                var index = node.children[i];

                var it = CodeBlock.EnumVariableAccesses(index, null).Select(access => Array.FindIndex(iteratorNodes,
                        itnode => comparer.Equals(itnode, access))).Where(ind => ind >= 0).ToArray();
                
                // indexing with more than one iterator in the same index
                if (it.Length > 1) return false;
                foreach (var ind in it)
                {
                    if (dims[ind]) return false; // index used more than once
                    dims[ind] = true;
                }
            }

            int numTrue = dims.Count(val => val);
            int firstFalse = Array.IndexOf(dims, false);
            iteratorNDims = firstFalse >= 0 ? firstFalse : iteratorNodes.Length;
            return firstFalse < 0 || firstFalse == numTrue;
        }
        
        /// <summary>
        /// Stricter check: an index counts only if it is exactly an iterator or iterator plus or
        /// minus a constant or array indexer. Offsets are recorded per nest position, and
        /// iteratorIndex[p] receives the nest position for index p or -1; other index expressions
        /// are allowed and stay in the reduced variable.
        /// </summary>
        private static bool CheckArrayIndexerConditionExact(ExpressionTreeNode node, AffineLoopTransformation.MultiDimForLoop multiDimForLoop,
            ExpressionTreeNode[] iteratorNodes, int[] iteratorIndex, out int iteratorNDims, out ExpressionTreeNode[] offsets)
        {
            iteratorNDims = 0;
            offsets = new ExpressionTreeNode[multiDimForLoop.elem.Length];
            var dims = new bool[multiDimForLoop.elem.Length];
            TypelessExpressionTreeNodeEqualityComparer comparer =
                new TypelessExpressionTreeNodeEqualityComparer();

            int i, fi;
            for (i = 0; i < node.children.Length; i++)
            {
                var index = node.children[i];

                fi = -1;
                if (index.IsVariableRef() && (fi = Array.FindIndex(iteratorNodes,
                    it => comparer.Equals(it, index))) >= 0)
                {
                    if (dims[fi]) return false; // index used more than once
                    dims[fi] = true;
                }
                else if (index.symbol.IsOperator(OperatorTypes.OP_ADD) || index.symbol.IsOperator(OperatorTypes.OP_SUB))
                {
                    if (index.children[1].IsConstantScalar() || index.children[1].IsArrayIndexer())
                    {
                        if (index.children[0].IsVariableRef() &&
                            ((fi = Array.FindIndex(iteratorNodes,
                                 it => comparer.Equals(it, index.children[0]))) >= 0))
                        {
                            // Subtraction is stored as a negated operand, so every offset is added
                            // to its iterator.
                            offsets[fi] = index.symbol.IsOperator(OperatorTypes.OP_ADD) ? index.children[1] :
                                    index.children[1].Minus(null);
                            if (dims[fi]) return false; // index used more than once
                            dims[fi] = true;
                        }
                    }
                }
                    
                // if not found, return false?
                // probably not since we will miss out LUDs e.g. via
                // float z[Int] = U[_.x + i, 2]

                if (iteratorIndex != null)
                    iteratorIndex[i] = fi;
            }

            int numTrue = dims.Count(val => val);
            int firstFalse = Array.IndexOf(dims, false);
            int firstTrue = Array.IndexOf(dims, true);
            // All iterators used gives the nest length; otherwise a leading run gives its length,
            // and a later run counts from the first used iterator to the end of the index list.
            // Example: nest (i, j, k) and z[a, b, j, k] gives [F, T, T], firstTrue 1 = 4 - 3,
            // accepted with 4 - 1 = 3; z[i] gives [T, F, F], accepted with 1.
            iteratorNDims = firstFalse >= 0 ? (firstTrue != 0 ? node.children.Length - firstTrue : firstFalse) : iteratorNodes.Length;
            return firstFalse < 0 || firstFalse == numTrue || firstTrue == node.children.Length - iteratorNodes.Length;
        }

        /// <summary>
        /// Resolves the underlying variable through member references, member functions and
        /// second-level evaluation of a variable; null for anything else.
        /// </summary>
        private static string GetVariableName(ExpressionTreeNode x)
        {
            if (IsVariableRef(x) || x.IsArrayIndexer()) return x.GetVariableName();
            if (x.IsMemberReference() || x.IsMemberFunction()) return GetVariableName(x.children[0]);
            if (x.symbol.type == SymbolTypes.Function2ndLevelEval && IsVariableRef(x.children[0]))
                return GetVariableName(x.children[0]);

            return null;
        }

        /// <summary>
        /// Broader than the node's own IsVariableRef: type checks, member references and member
        /// functions also count.
        /// </summary>
        private static bool IsVariableRef(ExpressionTreeNode x)
        {
            return x.symbol.type == SymbolTypes.Variable || x.symbol.type == SymbolTypes.TypeCheck ||
                   x.symbol.type == SymbolTypes.MemberReference || x.symbol.type == SymbolTypes.MemberFunction;
        }

        /// <summary>
        /// Only compound updates qualify; a plain assignment to the cell is not a candidate.
        /// </summary>
        private static bool IsSupportedAtomicOperation(Symbol symbol)
        {
            return symbol.IsOperator(OperatorTypes.OP_ADD_ASSIGN) || symbol.IsOperator(OperatorTypes.OP_SUB_ASSIGN) ||
                   symbol.IsOperator(OperatorTypes.OP_MULTIPLY_ASSIGN) || symbol.IsOperator(OperatorTypes.OP_MIN_ASSIGN) ||
                   symbol.IsOperator(OperatorTypes.OP_MAX_ASSIGN);
        }
        
        /// <summary>
        /// Integer division sets the threshold: nests of 1 or 2 loops need at least 1 used
        /// iterator, 3 or 4 loops at least 2, 5 loops at least 3.
        /// </summary>
        private bool ApplicationHeuristic(int iteratorNumDims, AffineLoopTransformation.MultiDimForLoop multiDimForLoop)
        {
            return iteratorNumDims > (multiDimForLoop.elem.Length - 1) / 2;
        }
    }
}
