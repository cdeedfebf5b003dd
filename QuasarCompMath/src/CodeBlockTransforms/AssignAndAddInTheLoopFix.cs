/*
 * Rewrites accumulation loops that fill a freshly zeroed array: the allocation `x = zeros(...)`
 * becomes `uninit(...)`, and the loop's `x[i...] += e` becomes a plain `x[i...] = e`. Transform
 * walks the control structure parent-first over the top-level block and the structures directly
 * inside it. Top-level instruction blocks record which variables were just allocated and with what
 * dimensions. Qualifying for loops consume those records, and every other write or structure
 * discards them. The shared dictionary and the domain variable name carry state between visits, so
 * an allocation can only pair with a later loop when no other write to that variable comes between
 * them.
 */
namespace Quasar.CompMath.CodeBlockTransforms
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Quasar.Compiler;
    using Quasar.Compiler.CodeFactory;
    using Quasar.Compiler.CodeFactory.ControlFlow;
    using Quasar.Compiler.CodeFactory.Transforms;
    using Quasar.Compiler.Expressions;
    using Quasar.Computations;
    using Logic = Quasar.Compiler.Logic;

    [CodeBlockTransform("Assign and add in the loop fix", "LOOPFIX")]
    class AssignAndAddInTheLoopFix : ICodeBlockTransform
    {
        /// <summary>
        /// Declares that the transform needs control-flow information, which Transform reads
        /// through GetControlStructure.
        /// </summary>
        public CodeBlockTransformFlags Flags
        {
            get
            {
                return CodeBlockTransformFlags.RequiresControlFlow;
            }
        }

        /// <summary>
        /// Reports the transform as always satisfiable; whether anything changes is decided inside
        /// Transform, which returns false when nothing matched.
        /// </summary>
        public Logic.Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Logic.Validity.Satisfiable;
        }

        /// <summary>
        /// Converts:
        /// x = zeros(n)
        /// for i1 = 0:n-1
        /// x[i1] += <...>
        /// to:
        /// x := uninit(n)
        /// for i1 = 0:n-1
        /// x[i1] := <...>
        /// 
        /// THIS IS PATTERN MATCHING IN WILD
        /// </summary>
        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            // Maps a variable name to the instruction that allocated it and to its dimension
            // expression. Entries persist across visited structures so that a top-level allocation
            // can later be matched by a loop, and any other write to the variable removes its
            // entry.
            var varDimension = new Dictionary<string, Tuple<InstructionNode, ExpressionTreeNode>>();
            // Set by IsCubeIterator for each for loop: the array whose sizes bound every loop
            // level.
            string domainVarName = null;
            var typelessComparer = new TypelessExpressionTreeNodeEqualityComparer();
            bool success = false;            
            // The lambda is called for each structure in parent-first order, so the allocating
            // block is scanned before a loop that follows it.
            cb.GetControlStructure().Visit<ControlStructure>(ControlStructure.VisitingStrategy.ParentFirst, cs =>
            {
                // Accepts only the top-level instruction block and structures whose parent is that
                // block, so loops nested deeper are never examined.
                if ((cs.parent == null && cs.Type == ControlStructureTypes.InstructionBlock) ||
                    ((cs.parent != null && cs.parent.parent == null) && cs.parent.Type == ControlStructureTypes.InstructionBlock)) 
                    // we're in a linear block, i.e. not nested deeper than top level loop
                {
                    switch (cs.Type)
                    {
                        case ControlStructureTypes.InstructionBlock:
                            {
                                // Narrows the code block's active range to this structure so that
                                // cb.Range and EnumAssignments cover only it; the PopRange below
                                // must always follow.
                                cb.PushRange(cs.Range);

                                string varName, typeString = null;
                                ExpressionTreeNode node;
                                // Instructions are scanned in order, so a later write cancels an
                                // earlier allocation record, e.g. `x = zeros(n)` followed by `x =
                                // y` leaves no entry for x.
                                foreach (InstructionNode instr in cb.Range.Expressions)
                                {
                                    ExpressionTreeNode expr = instr.Expr;
                                    if (expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN))
                                    {
                                        if (expr.children[0].IsVariableRef(out varName) ||
                                            expr.children[0].IsVariableDecl(out varName, out typeString))
                                        {
                                            if ((node = expr.children[1]).IsFunction())
                                            {
                                                // decl or reference
                                                string functionName = node.GetFunctionName();
                                                BuiltinFunctionDescriptor bmp = contextProvider.Compiler.LookupBuiltinFunction(functionName, node.children.Length);
                                                // Only built-ins flagged as allocation functions
                                                // count. The lookup uses the argument count, so
                                                // overloads with different counts are told apart.
                                                if (bmp != null && bmp.type.HasFlag(BuiltInFunctionFlags.IsAllocationFunction))
                                                {
                                                    ExpressionTreeNode dimExpr;
                                                    // With one argument the dimension is that argument
                                                    // as is, e.g. `zeros(size(a))` records `size(a)`,
                                                    // which CheckIfDomainsMatch can then recognise.
                                                    if (node.children.Length == 1)
                                                    {
                                                        dimExpr = node.children[0];
                                                    }
                                                    else
                                                    {
                                                        // With several arguments the dimensions are packed
                                                        // into a vector, e.g. `zeros(n, m)` records the
                                                        // two-element vector [n, m].
                                                        dimExpr = ExpressionTreeNodeUtils.MakeVectorExpr(
                                                            TypeUtils.VectorType(node.children.Length, true),
                                                            node.children);
                                                    }
                                                    varDimension[varName] = new Tuple<InstructionNode, ExpressionTreeNode>(instr, dimExpr); 
                                                    // Skips the removal below so the new record stays.
                                                    continue; // it was a decl/ref, of which we are interested
                                                }
                                            }

                                            // Any plain assignment whose right side is not an
                                            // allocation call forgets the variable.
                                            varDimension.Remove(varName);
                                        }
                                        else if (expr.children[0].IsArrayIndexer(out varName))
                                        {
                                            // Writing one element of the array also invalidates
                                            // its recorded allocation.
                                            varDimension.Remove(varName);
                                        }
                                    }
                                    else if (expr.symbol.IsAssignmentOperator() &&
                                             (expr.children[0].IsVariableRef(out varName) ||
                                              expr.children[0].IsArrayIndexer(out varName)))
                                    {
                                        // Compound assignments such as `+=` on the variable or one
                                        // of its elements also invalidate it.
                                        varDimension.Remove(varName);
                                    }
                                }
                                
                                cb.PopRange();
                            }
                            break;
                        case ControlStructureTypes.ForLoop:
                            {
                                // Gathers the perfectly nested loop levels starting at this loop;
                                // each element of elem describes one level.
                                var multidimForLoop = AffineLoopTransformation.RecognizeForMultidimLoop(cs.first);

                                // Requires every level to start at 0 with step 1 and to run to
                                // `size(v, level) - 1` for one shared v, so the loops cover every
                                // element of v exactly.
                                if (multidimForLoop.elem.All(fl =>
                                        fl.lowerboundNode.IsConstantScalarWithValue(0) &&                                        
                                        (fl.stepValue == null || fl.stepValue.IsConstantScalarWithValue(1))) &&
                                        IsCubeIterator(multidimForLoop, out domainVarName))
                                {
                                    cb.PushRange(multidimForLoop.Body);
                                    string varName;

                                    // Each assignment in the loop body is inspected; any write to
                                    // a variable ends its record, whether or not it was rewritten.
                                    foreach (ExpressionTreeNode assignment in cb.EnumAssignments())
                                    {
                                        if (assignment.children[0].IsVariableRef(out varName) ||
                                            assignment.children[0].IsArrayIndexer(out varName))
                                        {
                                            // Only `+=` on an indexed element qualifies, and only
                                            // when the written array and the loop's domain array
                                            // are the same or provably the same size.
                                            if (assignment.symbol.IsOperator(OperatorTypes.OP_ADD_ASSIGN) &&
                                                CheckIfDomainsMatch(varName, domainVarName, varDimension) && 
                                                assignment.children[0].IsArrayIndexer())
                                            {
                                                Tuple<InstructionNode, ExpressionTreeNode> varDimPair;
                                                // The indices must be exactly the loop iterators in
                                                // nesting order, e.g. with iterators i1 and i2,
                                                // `x[i1, i2]` matches but `x[i2, i1]` or `x[i1]`
                                                // does not.
                                                if (assignment.children[0].children.SequenceEqual(
                                                    multidimForLoop.elem.Select(fl => fl.iteratorNode), 
                                                    typelessComparer) &&
                                                    varDimension.TryGetValue(varName, out varDimPair))
                                                {
                                                    success = true;
                                                    // Operator and allocation are changed in place. Each
                                                    // element is written once, starting from zero, so
                                                    // the sum equals the single assigned value.
                                                    assignment.symbol.value = OperatorTypes.OP_ASSIGN;
                                                    // Turns the recorded allocation's call into its
                                                    // uninitialised form when it is zeros or czeros.
                                                    success |= UninitDemotion(varDimPair.Item1.Expr.children[1]);
                                                }
                                            }

                                            // Dropping the record means a second `x[i1] += ...` in
                                            // the same body is left as it is.
                                            varDimension.Remove(varName);                                            
                                        }
                                    }


                                    cb.PopRange();
                                    break;
                                }
                                else
                                {
                                    // Loops that fail the shape test are handled as opaque
                                    // structures by the default branch.
                                    goto default;
                                }
                            }
                        // Every variable written anywhere inside the structure loses its record,
                        // so allocations never pair across unknown code.
                        default: // any other nested control structure or non-linear structure - abort
                            {
                                cb.PushRange(cs.Range);

                                string varName;
                                foreach (ExpressionTreeNode assignment in cb.EnumAssignments())
                                {
                                    if (assignment.children[0].IsVariableRef(out varName) ||
                                        assignment.children[0].IsArrayIndexer(out varName))
                                    {
                                        varDimension.Remove(varName);                                        
                                    }
                                }


                                cb.PopRange();
                            }
                            break;
                    }
                }

                return true;
            }, null, null, true);

            // True when at least one `+=` was rewritten.
            return success;
        }

        /// <summary>
        /// Decides whether the array being written and the loop's domain array have the same shape.
        /// They match when they are the same name, or when either one was allocated by a
        /// single-argument `size(...)` of the other, e.g. `x = zeros(size(a))` with loops bounded
        /// by `size(a, i) - 1`.
        /// </summary>
        private static bool CheckIfDomainsMatch(string varName, string domainVarName, Dictionary<string, Tuple<InstructionNode, ExpressionTreeNode>> varDimension)
        {
            if (varName == domainVarName) return true;
            string origDimName;
            Tuple<InstructionNode, ExpressionTreeNode> instrDimExpr;

            if (varDimension.TryGetValue(varName, out instrDimExpr) &&
                instrDimExpr.Item2.IsFunction("size", 1) &&
                instrDimExpr.Item2.children[0].IsVariableRef(out origDimName) && origDimName == domainVarName)
            {
                return true;
            }

            if (varDimension.TryGetValue(domainVarName, out instrDimExpr) &&
                instrDimExpr.Item2.IsFunction("size", 1) &&
                instrDimExpr.Item2.children[0].IsVariableRef(out origDimName) && origDimName == varName)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rewrites an allocation call node in place into its uninitialised counterpart, keeping
        /// its arguments and type information. Calls other than zeros and czeros are left unchanged
        /// and the method returns false.
        /// </summary>
        private static bool UninitDemotion(ExpressionTreeNode node)
        {
            string uninitName;
            switch (node.GetFunctionName())
            {
                case "zeros":
                    uninitName = "uninit";
                    break;
                case "czeros":
                    uninitName = "cuninit";
                    break;
                default:
                    return false;
            }

            var builder = new PostFixExpressionBuilder();
            // Arguments are pushed in order before the function so that the postfix builder
            // produces the same call shape.
            foreach (ExpressionTreeNode child in node.children)
            {
                builder.val(child);
            }

            builder.function(uninitName, node.children.Length, node.TypeInfo);

            // Overwrites the existing node, so the instruction recorded in the dictionary now
            // holds the new call.
            node.CopyFrom(builder);

            return true;
        }

        /// <summary>
        /// Checks that loop level i has the upper bound `size(v, i) - 1` and that every level uses
        /// the same v, which it returns in varName.
        /// </summary>
        private static bool IsCubeIterator(AffineLoopTransformation.MultiDimForLoop multidimForLoop, out string varName)
        {
            varName = null;

            string fetchedVarName;
            for (int i = 0; i < multidimForLoop.elem.Length; i++)
            {
                var fl = multidimForLoop.elem[i];

                // Example for two levels: bounds `size(a, 0) - 1` and `size(a, 1) - 1` pass with
                // varName a; `size(a, 1) - 1` at level 0, or `n - 1`, fails.
                if (fl.upperboundNode.symbol.IsOperator(OperatorTypes.OP_SUB) &&
                    fl.upperboundNode.children[1].IsConstantScalarWithValue(1) &&
                    fl.upperboundNode.children[0].IsFunction("size", 2) &&
                    fl.upperboundNode.children[0].children[0].IsVariableRef(out fetchedVarName) &&
                    fl.upperboundNode.children[0].children[1].IsConstantScalarWithValue(i))
                {
                    if (varName == null)
                        varName = fetchedVarName;
                    else if (varName != fetchedVarName) // one loop for varName.size()-1 and other for varName2.size()-1, so no
                        return false;
                }
                else
                {
                    // we didn't explicitly expect it to iterate to size(x, i)-1, so no
                    return false;
                }
            }

            // With no loop levels the loop body never runs, so the result is true with varName
            // left null.
            return true;
        }
    }
}
