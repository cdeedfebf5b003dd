/*
 * Rewrites indexing expressions whose indices are known at compile time, replacing them with
 * direct element references, constants, vector constructors or simpler index arithmetic. Transform
 * hands each instruction's expression tree to Process. Process visits the tree children-first and
 * tries a fixed sequence of patterns on each node, and every rewrite replaces the node in place
 * through CopyFrom with an expression built in postfix order. Most successful patterns jump to the
 * next node, but flattening a concatenation falls through so that later patterns in the same visit
 * work on the flattened vector. GetSlicingDimensions supplies the slice data for collapsing an
 * index applied to an already sliced array.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransformAttribute("Optimize constant vector indices", "OCVI")]
    public class OptimizeConstantVectorIndices : ICodeBlockTransform
    {
        #region Constructors

        #endregion

        #region Public Properties

        public CodeBlockTransformFlags Flags
        {
            get { return CodeBlockTransformFlags.None; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reports Valid unconditionally, so the pattern matching in Process alone decides whether
        /// anything changes.
        /// </summary>
        public Logic.Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Logic.Validity.Valid;
        }

        /// <summary>
        /// Trees are changed in place, so node.Expr is never reassigned; the result is true when at
        /// least one instruction's tree was rewritten.
        /// </summary>
        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool anyChanges = false;
            foreach (InstructionNode node in cb.Range.Expressions)
            {
                // The non-short-circuit |= makes every instruction get processed even after an
                // earlier one has changed.
                anyChanges |= Process(node.Expr, contextProvider);
            }

            return anyChanges;
        }

        #endregion

        #region Private Properties

        #endregion


        #region Static members

        /// <summary>
        /// Because children are visited first, inner indexings are already reduced, for example to
        /// scalars or vector constructors, by the time the enclosing indexer is tested. Returns
        /// true if any node was rewritten, including by the size and prod rewrites at the end.
        /// </summary>
        public static bool Process(ExpressionTreeNode expr, IContextProvider contextProvider)
        {
            bool anyChanges = false;

            foreach (var exprToConvert in expr.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ChildrenFirst))
            {
                // These locals are shared out-parameters reused by several patterns; each pattern
                // refills the ones it reads before using them.
                string varName;
                int temp, from, to, step;
                int[] slicingDims, fromArray, stepArray;
                // First pattern: the vector is a concatenation with at least one vector operand,
                // and it is indexed by a constant int, a range or a comma list. The concatenation
                // is rebuilt as one flat vector constructor so the patterns below can index it
                // directly.
                if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer)
                {
                    // v[constant_int] or v[x] where is x a constant value
                    if (exprToConvert.children[1].IsConstantInt(out temp) || 
                        exprToConvert.children[1].symbol.IsOperator(OperatorTypes.OP_DOTDOT) ||
                        exprToConvert.children[1].symbol.IsOperator(OperatorTypes.OP_COMMA))
                    {
                        // v is the expression that returns a vector
                        if (exprToConvert.children[0].symbol.IsOperator(OperatorTypes.OP_CONCAT))
                        {
                            if (exprToConvert.children[0].children.Any(f => f.IsVectorExpr()))
                            {
                                PostFixExpressionBuilder conversionBuilder = new PostFixExpressionBuilder();
                                // unfold the vector concatenation
                                var vectorCtor = exprToConvert.children[0];
                                int vectorCnt = vectorCtor.children.Length;
                                // The element count comes from the first vector operand, and every
                                // other vector operand is read at the same positions, so each must
                                // have at least this many elements.
                                int vectCnt = vectorCtor.children.First(f => f.IsVectorExpr()).children.Length;
                                // build a flattened vector by rearranging the 
                                // vertical concatenation of vectors into a flat 
                                // row-oriented representation
                                for (int vectInd = 0; vectInd < vectCnt; vectInd++)
                                {
                                    // The position loop is the outer one, so elements interleave
                                    // across operands. For example, with operands [a b] and [c d]
                                    // the result is [a c b d], and with a scalar s and [a b] it is
                                    // [s a s b], with the scalar repeated at every position.
                                    for (int ind = 0; ind < vectorCnt; ind++)
                                    {
                                        var arg = vectorCtor.children[ind];
                                        // dont need to do anything to scalar entries
                                        if (arg.IsVectorExpr())
                                        {
                                            conversionBuilder.val(arg.children[vectInd]);
                                        }
                                        else if (arg.TypeInfo.IsScalar())
                                        {
                                            conversionBuilder.val(arg);
                                        }
                                        // v is a variable
                                        else if (arg.IsVariableRef(out varName))
                                        {
                                            // v[i]   
                                            conversionBuilder.constant(vectInd);
                                            // A variable operand contributes v[vectInd] through an
                                            // indexer that is named after the variable.
                                            conversionBuilder.arrayIndexer(arg.GetVariableName(), 1);
                                        }
                                        else
                                        {
                                            // vref[ind]
                                            conversionBuilder.val(arg);
                                            conversionBuilder.constant(vectInd);
                                            // Any other operand is pushed as a value and indexed
                                            // by the constant position through an unnamed indexer.
                                            conversionBuilder.arrayIndexer(1);
                                        }
                                    }
                                }
                                // The total length is positions times operands, for example 2 * 2
                                // = 4 above, and the type is taken from the first operand.
                                conversionBuilder.vectorCtor(vectCnt * vectorCnt, vectorCtor.children[0].TypeInfo);
                                // The concatenation node is overwritten rather than replaced, so
                                // the enclosing indexer still refers to it.
                                exprToConvert.children[0].CopyFrom(conversionBuilder);
                                // Folds any constants produced by the unfolding, so later patterns
                                // see scalars instead of constant expressions.
                                CodeBlock.PrecalculateConstants(exprToConvert.children[0]);
                            }
                        }
                    }
                }

                // VIND -> VIND
                // Indices with constant values
                // retrieve constant value of index
                if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer && exprToConvert.children.Length == 2)
                {
                    // A single scalar index into a vector constructor is replaced by that element,
                    // with zero-based indexing: [a b c][1] becomes b.
                    if (exprToConvert.children[0].IsVectorExpr() || 
                        exprToConvert.children[0].IsCellVectorExpr())
                    {
                        if (exprToConvert.children[1].symbol.type == SymbolTypes.Scalar)
                        {
                            temp = Convert.ToInt32(exprToConvert.children[1].symbol.value);
                            var vectorCtor = exprToConvert.children[0];
                            if (temp >= 0 && temp < vectorCtor.children.Length)
                            {
                                exprToConvert.CopyFrom(vectorCtor.children[temp]);
                                anyChanges = true;
                            }
                            // This continue also runs when the index is out of range, which leaves
                            // the node as it was and skips every later pattern for it.
                            continue;
                        }
                    }
                }

                // swap indices
                // indices with constant value and vertconcat indexed by multiple indices 
                // [...] -> [...]
                if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer && exprToConvert.children.Length > 2)
                {
                    // Several scalar indices into a one-dimensional vector constructor gather the
                    // selected elements in index order: [a b c][2,0] becomes [c a].
                    if (exprToConvert.children[0].IsVectorExpr() || 
                        exprToConvert.children[0].IsCellVectorExpr())
                    {
                        if (exprToConvert.children[0].TypeInfo.max_dims == 1)
                        {
                            if (exprToConvert.children.Skip(1).All(s => s.symbol.type == SymbolTypes.Scalar))
                            {
                                var vectCtor = exprToConvert.children[0];
                                PostFixExpressionBuilder bld = new PostFixExpressionBuilder();
                                // retrieve value of indexer
                                bool indexerOutOfBounds = false;
                                for (int ind = 1; ind < exprToConvert.children.Length; ind++)
                                {
                                    temp = Convert.ToInt32(exprToConvert.children[ind].symbol.value);
                                    if (temp < 0 || temp >= vectCtor.children.Length)
                                    {
                                        indexerOutOfBounds = true;
                                        break;
                                    }
                                    bld.val(vectCtor.children[temp]);
                                }

                                // A single out-of-range index abandons the whole rewrite and
                                // leaves the node unchanged.
                                if (indexerOutOfBounds)
                                    continue;

                                bld.vectorCtor(exprToConvert.symbol.num_args, exprToConvert.TypeInfo);
                                exprToConvert.CopyFrom(bld);
                                anyChanges = true;
                                continue;
                            }
                        }
                    }
                }

                // Two scalar indices into a vector whose elements are all vectors pick one inner
                // element: [[a b] [c d]][1,0] becomes c. If either index is out of range, the node
                // is left as it was.
                if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer && exprToConvert.children.Length == 3)
                {
                    if (exprToConvert.children[0].IsVectorExpr())
                    {
                        if (exprToConvert.children[0].children.All(f => f.IsVectorExpr()))
                        {
                            if (exprToConvert.children.Skip(1).All(s => s.symbol.type == SymbolTypes.Scalar))
                            {
                                int outerIndex = Convert.ToInt32(exprToConvert.children[1].symbol.value);
                                int innerIndex = Convert.ToInt32(exprToConvert.children[2].symbol.value);
                                var vectCtor = exprToConvert.children[0];
                                if (outerIndex >= 0 && outerIndex < vectCtor.children.Length)
                                {
                                    var vectChild = vectCtor.children[outerIndex];
                                    if (innerIndex >= 0 && innerIndex < vectChild.children.Length)
                                    {
                                        exprToConvert.CopyFrom(vectChild.children[innerIndex]);
                                        anyChanges = true;
                                    }
                                }
                                continue;
                            }
                        }
                    }
                }

                // v(min:max)
                // v(min:(.+step):max)
                if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer && 
                    exprToConvert.children.Length == 2)
                {
                    // Handles a constant range index on a vector constructor, or on a variable
                    // whose length is known from its type.
                    if (exprToConvert.children[0].IsVectorExpr() ||
                        exprToConvert.children[0].IsCellVectorExpr() ||
                        (exprToConvert.children[0].IsVariableRef() && 
                         exprToConvert.children[0].TypeInfo.typeLength.HasValue))
                    {
                        if (exprToConvert.children[1].IsConstantSequence(out from, out to, out step))
                        {
                            // create vector out of elements that are in range
                            var vectCtor = exprToConvert.children[0];
                            PostFixExpressionBuilder bld = new PostFixExpressionBuilder();
                            bool indexerOutOfBounds = false;
                            // Integer division truncates, so an end the step does not land on is
                            // dropped: 0:2:5 gives (5 - 0) / 2 + 1 = 3 elements at 0, 2 and 4.
                            int Cnt = (to - from) / step + 1;
                            // For a variable the bound is its declared type length; for a
                            // constructor it is the number of child expressions.
                            int len = vectCtor.IsVariableRef() ? vectCtor.TypeInfo.typeLength.Value : vectCtor.children.Length;
                            for (int ind = 0; ind < Cnt; ind++)
                            {
                                temp = from + step * ind;
                                if (temp < 0 || temp >= len)
                                {
                                    indexerOutOfBounds = true;
                                    break;
                                }
                                if (vectCtor.IsVariableRef(out varName))
                                {
                                    bld.constant(temp);
                                    // Each selected variable element becomes v[temp], typed by the
                                    // element type at that position.
                                    bld.arrayIndexer(varName, 1, vectCtor.TypeInfo.GetElementTypeAtPosition(temp));
                                }
                                else
                                {
                                    bld.val(vectCtor.children[temp]);
                                }
                            }

                            // If any position falls outside 0..len-1, the rewrite is abandoned and
                            // the node keeps its range index.
                            if (indexerOutOfBounds)
                                continue;

                            bld.vectorCtor(Cnt, exprToConvert.TypeInfo);
                            exprToConvert.CopyFrom(bld);
                            anyChanges = true;
                            continue;
                        }
                    }
                }

                // v[ [1 2 5] ]
                if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer &&
                    exprToConvert.children.Length == 2)
                {
                    if (exprToConvert.children[0].IsVectorExpr() ||
                        exprToConvert.children[0].IsCellVectorExpr() ||
                        (exprToConvert.children[0].IsVariableRef() &&
                         exprToConvert.children[0].TypeInfo.typeLength.HasValue))
                    {
                        // Handles a constant vector of indices, producing one element per index.
                        if (exprToConvert.children[1].IsConstantVector())
                        {
                            var vectCtor = exprToConvert.children[0];
                            var bld = new PostFixExpressionBuilder();
                            // The index order and any repeats are preserved: [a b c][[2 0 2]]
                            // becomes [c a c], and for a variable v it becomes [v[2] v[0] v[2]].
                            foreach (int ind in exprToConvert.children[1].children.Select(s => s.GetConstantIntValue()))
                            {
                                if (vectCtor.IsVariableRef(out varName))
                                {
                                    bld.constant(ind);
                                    bld.arrayIndexer(varName, 1, vectCtor.TypeInfo.GetElementTypeAtPosition(ind));
                                }
                                else
                                {
                                    bld.val(vectCtor.children[ind]);
                                }
                            }

                            bld.vectorCtor(exprToConvert.children[1].children.Length, exprToConvert.TypeInfo);
                            exprToConvert.CopyFrom(bld);
                            anyChanges = true;
                            continue;
                        }
                    }
                }

                // (step:to)[ max(min(n,to),min) ]
                if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer &&
                    exprToConvert.children.Length == 2 && 
                    exprToConvert.children[0].IsConstantSequence(out from, out to, out step))
                {
                    // The vector here is a constant sequence, and the index is either a single
                    // scalar or a constant vector.
                    if (exprToConvert.children[1].TypeInfo.IsScalar() || 
                        exprToConvert.children[1].IsConstantVector())
                    {
                        if (exprToConvert.children[1].IsConstantVector())
                        {
                            // Each index must lie in 0..sequenceLength-1 and maps to from + index
                            // * step, so (3:2:9)[[0 2]] becomes [3 7]. If any index lies outside
                            // that range, the node is left as it was.
                            int sequenceLength = Computations.Math.Math2.CalcSequenceLength(from, to, step);
                            PostFixExpressionBuilder conversionBuilder = new PostFixExpressionBuilder();
                            int[] indices = Computations.CoreUtils.Map(exprToConvert.children[1].children, _ => _.GetConstantIntValue());
                            // check if all indices are in the range defined in the sequence
                            if (indices.All(_ind => _ind >= 0 && _ind < sequenceLength))
                            {
                                foreach (int index in indices)
                                {
                                    conversionBuilder.constant(from + index * step);
                                }
                                conversionBuilder.vectorCtor(exprToConvert.children[1].children.Length, exprToConvert.TypeInfo);
                                exprToConvert.CopyFrom(conversionBuilder);
                                anyChanges = true;
                            }
                        }
                        else
                        {
                            // A non-constant scalar index i turns (from:step:to)[i] into i * step
                            // + from. The multiply is left out when step is 1 and the add when
                            // from is 0, so (3:2:9)[i] becomes i * 2 + 3 and (0:1:9)[i] becomes
                            // just i. No bounds check is made, because i is unknown here.
                            PostFixExpressionBuilder newExpression = new PostFixExpressionBuilder();
                            // build an expression i*step+from
                            newExpression.val(exprToConvert.children[1]);
                            // multiply with step if its different from 1
                            if (step != 1)
                            {
                                newExpression.constant(step);
                                newExpression.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                            }
                            // add offset
                            if (from != 0)
                            {
                                newExpression.constant(from);
                                newExpression.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                            }

                            exprToConvert.CopyFrom(newExpression);
                            anyChanges = true;
                        }
                        // The node is finished for this visit even if the constant-vector indices
                        // were out of range.
                        continue;
                    }
                }

                // I simplify v([2:2:6])([2:2]) -> v([4:6]) -> v([4 6])
                // I replace constant indices with numerical values
                // I make slicing easier
                if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer &&
                    exprToConvert.children.Length >= 2)
                {
                    // is v an array or 2nd dimension view of array
                    if (exprToConvert.children[0].IsArrayIndexer() || exprToConvert.children[0].IsArray2ndLevelIndexer())
                    {
                        // is all indexing symbolic constant or range
                        if ((slicingDims = GetSlicingDimensions(exprToConvert.children[0], exprToConvert.children.Length - 1, out fromArray, out stepArray)) != null)
                        {
                            var newRef = new PostFixExpressionBuilder();
                            ExpressionTreeNode array = exprToConvert.children[0];
                            ExpressionTreeNode[] updatedArgs;
                            // in slicing the index expressions inside v(:) are integer expressions
                            if (array.IsArrayIndexer())
                            {
                                // For a plain array indexer the children are all indices, and the
                                // variable name is recovered separately below.
                                updatedArgs = array.children;
                            }
                            else // push enclosing variable view
                            {
                                // For a nested view the first child is the enclosing view. It is
                                // pushed first so that it becomes the base of the new unnamed
                                // indexer.
                                updatedArgs = Utils.Subarray(array.children, 1, array.children.Length - 1);
                                newRef.val(array.children[0]);
                            }

                            for (int ind = 0; ind < updatedArgs.Length; ind++)
                            {
                                // Position in slicingDims tells which outer index replaces this
                                // inner dimension. A negative result marks a scalar inner index,
                                // which is kept unchanged.
                                int arg_index = Array.IndexOf(slicingDims, ind);
                                if (arg_index < 0)
                                {
                                    newRef.val(updatedArgs[ind]);
                                    continue;
                                }

                                if (exprToConvert.children[1 + arg_index].IsConstantInt(out temp))
                                {
                                    // A constant outer index is mapped straight through the slice:
                                    // an inner 2:2:6 indexed by 1 gives 2 + 2 * 1 = 4. A bare ':'
                                    // has from 0 and step 1, so the index passes through
                                    // unchanged.
                                    newRef.constant(fromArray[arg_index] + stepArray[arg_index] * temp);
                                }
                                else
                                {
                                    // A non-constant outer index becomes the expression index *
                                    // step + from, with the same omissions for step 1 and from 0
                                    // as the sequence case above.
                                    newRef.val(exprToConvert.children[1 + arg_index]);
                                    if (stepArray[arg_index] != 1)
                                    {
                                        newRef.constant(stepArray[arg_index]);
                                        newRef.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                                    }

                                    if (fromArray[arg_index] != 0)
                                    {
                                        newRef.constant(fromArray[arg_index]);
                                        newRef.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                                    }
                                }
                            }

                            // The rebuilt indexer keeps the inner indexer's dimension count and
                            // takes the outer expression's type.
                            if (array.IsArrayIndexer())
                                newRef.arrayIndexer(array.GetVariableName(), updatedArgs.Length, exprToConvert.TypeInfo);
                            else
                                newRef.arrayIndexer(updatedArgs.Length, exprToConvert.TypeInfo);
                            exprToConvert.CopyFrom(newRef);
                            anyChanges = true;
                            continue;
                        }
                    }
                }

                if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer &&
                    exprToConvert.children.Length == 2 &&
                    exprToConvert.children[0].IsConstantSequence(out from, out to, out step) &&
                    exprToConvert.children[1].IsConstantInt(out temp))
                {
                    // A constant int index into a constant sequence folds to a constant:
                    // (1:3:10)[2] has cnt (10 - 1) / 3 + 1 = 4 and yields 1 + 3 * 2 = 7.
                    int cnt = (to - from) / step + 1;
                    int len = cnt;
                    if (cnt >= 0 && temp >= 0 && temp < len)
                    {
                        exprToConvert.CopyFrom(ExpressionTreeNodeUtils.MakeConstant(from + step * temp));
                        anyChanges = true;
                        continue;
                    }
                }


                // optimize [x*0:x*1:x*2][ispikei]
                if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer && 
                    exprToConvert.children.Length == 2 && 
                    exprToConvert.children[0].IsConstantSequence(out from, out to, out step) && 
                    exprToConvert.children[1].IsConstantSequence(out int from1, out int to1, out int step1))
                {
                    // A constant sequence indexed by a constant sequence is composed. Only the two
                    // index endpoints are bounds-checked against cnt; the new endpoints are mapped
                    // through from and step, and the steps are multiplied.
                    int cnt = (to - from) / step + 1;
                    int len = cnt;
                    if (cnt >= 0 && from1 >= 0 && from1 < len && to1 >= 0 && to1 < len)
                    {
                        from1 = from + step * from1;
                        to1 = from + step * to1;
                        step1 = step * step1;
                        // For example, (0:2:10)[1:1:3] gives endpoints 2 and 6 with step 2, so it
                        // becomes the slice 2:2:6. When the combined step is 1, the step is left
                        // out of the slice.
                        exprToConvert.CopyFrom(ExpressionTreeNodeUtils.MakeSlice(from1, to1, step1 == 1 ? (int?)null : step1, 
                            exprToConvert.TypeInfo));
                        anyChanges = true;
                        continue;
                    }
                }

                if (exprToConvert.symbol.type == SymbolTypes.Function &&
                    exprToConvert.children.Length == 1)
                {
                    // With a null contextProvider the null-conditional chain yields null, which is
                    // not equal to 1, so this pattern is skipped.
                    if (contextProvider?.GetLocalVariableType(exprToConvert.GetVariableName()).max_dims == 1 &&
                        exprToConvert.children[0].IsVectorExpr())
                    {
                        if (exprToConvert.children[0].children.All(f => f.symbol.type == SymbolTypes.Scalar))
                        {
                            // A call-style v([i j]) on a one-dimensional local becomes separate
                            // v[i] and v[j] indexers. These are then combined by an indexer with
                            // an empty name that takes them as its arguments.
                            PostFixExpressionBuilder bld = new PostFixExpressionBuilder();
                            string varname = exprToConvert.GetVariableName();
                            foreach (var child in exprToConvert.children[0].children)
                            {
                                int ind = Convert.ToInt32(child.symbol.value);
                                bld.constant(ind);                                
                                bld.arrayIndexer(varname, 1);
                            }
                            bld.arrayIndexer(string.Empty, exprToConvert.children[0].children.Length);
                            exprToConvert.CopyFrom(bld);
                            anyChanges = true;
                            continue;
                        }
                    }
                }

                // size(x)[...] becomes size(x, ...). A single constant scalar, range or comma-list
                // index is passed as it is: size(x)[1] becomes size(x, 1).
                if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer && 
                    exprToConvert.children[0].IsFunction("size", 1))
                {
                    PostFixExpressionBuilder bld = new PostFixExpressionBuilder();
                    bld.val(exprToConvert.children[0].children[0]);
                    for (int ind = 1; ind < exprToConvert.children.Length; ind++)
                    {
                        bld.val(exprToConvert.children[ind]);     
                    }

                    if (exprToConvert.children.Length != 2 || 
                        (!exprToConvert.children[1].IsConstantScalar() && 
                         !exprToConvert.children[1].symbol.IsOperator(OperatorTypes.OP_DOTDOT) && 
                         !exprToConvert.children[1].symbol.IsOperator(OperatorTypes.OP_COMMA)))
                    {
                        // Any other index, or more than one index, is wrapped in a vector
                        // constructor first, so size(x)[i,j] becomes size(x, [i j]).
                        bld.vectorCtor(exprToConvert.children.Length - 1);
                    }

                    bld.function("size", 2, exprToConvert.TypeInfo);
                    exprToConvert.CopyFrom(bld);

                    anyChanges = true;
                } 
                else if (exprToConvert.symbol.type == SymbolTypes.Array2ndLevelIndexer && 
                         exprToConvert.children[0].IsFunction("size", 2) && 
                         exprToConvert.children[0].children[1].IsConstantSequence())
                {
                    PostFixExpressionBuilder bld = new PostFixExpressionBuilder();
                    bld.val(exprToConvert.children[0].children[0]);
                    bld.val(exprToConvert.children[0].children[1]);
                    for (int ind = 1; ind < exprToConvert.children.Length; ind++)
                    {
                        bld.val(exprToConvert.children[ind]);
                    }
                   
                    bld.arrayIndexer(1);
                    bld.function("size", 2, exprToConvert.TypeInfo);
                    exprToConvert.CopyFrom(bld);
                    // Processing the rewritten node again lets the new seq[idx] be reduced by the
                    // sequence patterns above. The return value is not needed here, because a
                    // change is already recorded.
                    Process(exprToConvert, contextProvider);

                    anyChanges = true;
                }
                else if (exprToConvert.IsFunction("prod", 1) && 
                         exprToConvert.children[0].IsFunction("size", 1))
                {
                    PostFixExpressionBuilder numel = new PostFixExpressionBuilder();
                    numel.val(exprToConvert.children[0].children[0]);
                    numel.function("numel", 1, QTypeInfo.Int);
                    exprToConvert.CopyFrom(numel);

                    anyChanges = true;
                }
            }

            return anyChanges;
        }

        /// <summary>
        /// Returns the positions of the inner indexer's slicing arguments, with parallel from and
        /// step arrays; a bare ':' counts as from 0, step 1. For example, inner indices (k, :,
        /// 2:3:11) with numSlices 2 give positions [1,2], starts [0,2] and steps [1,3].
        /// </summary>
        static int[] GetSlicingDimensions(ExpressionTreeNode node, int numSlices, out int[] startArray, out int[] stepArray)
        {
            int numScalarDims = 0;
            List<int> slicingDims = new List<int>();
            List<int> fromArray = new List<int>();
            List<int> stepArray_ = new List<int>();
            int from, to, step;
            ExpressionTreeNode[] updatedArgs;
            if (node.IsArrayIndexer())
                updatedArgs = node.children;
            else
                updatedArgs = Utils.Subarray(node.children, 1, node.children.Length - 1);

            for (int ind = 0; ind < updatedArgs.Length; ind++)
            {
                var child = updatedArgs[ind];
                if (child.IsVariableRefWithName(":"))
                {
                    fromArray.Add(0);
                    stepArray_.Add(1);
                    slicingDims.Add(ind);
                }
                else if (child.IsConstantSequence(out from, out to, out step))
                {
                    fromArray.Add(from);
                    stepArray_.Add(step);
                    slicingDims.Add(ind);
                }
                else if (child.TypeInfo.IsScalar())
                {
                    numScalarDims++;
                }
            }
                            
            // check if all dimensions are slicing
            if (numScalarDims != updatedArgs.Length - numSlices || 
                slicingDims.Count != numSlices)
            {
                startArray = null;
                stepArray = null;
                return null;
            }

            startArray = fromArray.ToArray();
            stepArray = stepArray_.ToArray();
            return slicingDims.ToArray();
        }

        #endregion
    }
}
