/*
 * Unrolls counted for loops in a code block and, where it can, turns the unrolled copies into
 * vector statements. TransformHelper scans the loops twice. A parent-first visit turns the
 * auto_vectorize and unroll code attributes, together with the configured Modes, into flags on
 * each loop. A children-first visit unrolls each flagged loop that has constant bounds and a step
 * of 1 or -1, then either hands the body to VectorizeLoop or runs a scalar cleanup pipeline, and
 * restarts the scan because the loop structure has changed. VectorizeLoop groups consecutive
 * statements that match a template copy of the first one, with array indices offset by a $pivot
 * variable, and VectorizeBlock rewrites each group as one statement over the slice, vector or
 * referencer expressions built by MakeVectorExpr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Computations;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.DataFlow;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.Logic;
using Quasar.TypeSystem;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    /// <summary>
    /// CanBeApplied runs the same search in test mode and reports Valid as soon as a flagged loop
    /// has constant bounds, a unit step and at least as many iterations as the chosen width;
    /// Transform performs the unrolling.
    /// </summary>
    [CodeBlockTransform("Auto vectorization", ID)]
    public class AutoVectorization : ICodeBlockTransform
    {
        public const String ID = "AUTOVEC";

        /// <summary>
        /// Variable name that DoTemplatePreprocessing appends to every array index of a template.
        /// Its component list records each grouped statement's index offset, starting with 0 for
        /// the template statement itself.
        /// </summary>
        private const String PIVOT_NAME = "$pivot";

        /// <summary>
        /// True when the vectorization mode is None. Declared auto_vectorize attributes are then
        /// ignored, and the final diagnostic speaks of unrolling instead of vectorization.
        /// </summary>
        protected Boolean unrollOnly;
        /// <summary>
        /// Optional diagnostic callback; every use checks it for null first.
        /// </summary>
        protected ReportingDelegate report;

        /// <summary>
        /// Any is the union of DeclaredOnly and NonDeclaredOnly, while None has a bit of its own.
        /// GetAutoVectorize and GetAutoUnroll match only the exact values, so any other
        /// combination, such as None with DeclaredOnly, selects no loop.
        /// </summary>
        [System.Flags]
        public enum Modes
        {
            DeclaredOnly = 1,
            NonDeclaredOnly = 2,
            Any = 3,
            None = 4
        }

        /// <summary>
        /// Chooses which loops get the Vectorize flag: those carrying auto_vectorize, those without
        /// it, all, or none.
        /// </summary>
        protected Modes autoVectorize;
        /// <summary>
        /// Same choice for the Unroll flag, keyed on the unroll attribute.
        /// </summary>
        protected Modes autoUnroll;

        public AutoVectorization(Modes autoVectorize, Modes autoUnroll, ReportingDelegate report)
        {
            this.unrollOnly = (autoVectorize == Modes.None);
            this.autoVectorize = autoVectorize;
            this.autoUnroll = autoUnroll;
            this.report = report;
        }

        /// <summary>
        /// The transform walks the block's for loops and reruns ControlFlowAnalyzer after each
        /// unroll, so it asks to run on a block whose control flow has been analyzed.
        /// </summary>
        public CodeBlockTransformFlags Flags { get { return CodeBlockTransformFlags.RequiresControlFlow; } }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            // Test mode neither removes attributes nor unrolls, but the first visit still writes
            // the flags and attribute values onto each loop.
            return TransformHelper(cb, contextProvider, true) ? Validity.Valid : Validity.Unsatisfiable;
        }

        /// <summary>
        /// Repeats full scans of the loops until a scan changes nothing. Returns true if any loop
        /// was unrolled, or in test mode if one qualifies. If a loop was selected but none
        /// succeeded, it reports a diagnostic.
        /// </summary>
        private bool TransformHelper(CodeBlock cb, IContextProvider contextProvider, Boolean testOnly)
        {
            // True once any loop is unrolled, or once a loop qualifies in test mode.
            var success = false;
            // Cleared after every unroll, because the rewrite invalidates the loops being
            // enumerated, so the while loop scans again.
            var finished = false;
            // Set when any loop was selected for unrolling or vectorization, so a failure is only
            // reported when something was selected.
            var anyCandidate = false;

            while (!finished)
            {
                finished = true;
                foreach (var l in cb.EnumForLoops())
                {
                    // Makes the current loop's range the block's working range until PopRange
                    // below.
                    cb.PushRange(l.Range);
                    // Parents are visited first so that a nested loop can read the Vectorize flag
                    // and recursive setting its parent has just received.
                    l.Visit<ForLoop>(ControlStructure.VisitingStrategy.ParentFirst, q =>
                    {
                        if (q.Body.IsEmpty)
                            return true;

                        // When attr is null, attrName may still hold the last non-matching code
                        // attribute that was inspected, which is why its name is compared, not
                        // only tested for null.
                        var attr = FindAnyAttribute(q.Body, out var attrName, "auto_vectorize", "unroll");
                        var declaredVectorize = (attrName != null && attrName.name == "auto_vectorize");
                        var declaredUnroll = (attrName != null && attrName.name == "unroll");

                        // In unroll-only mode a declared auto_vectorize is passed as false, so the
                        // mode alone decides.
                        var vectorize = GetAutoVectorize(!unrollOnly ? declaredVectorize : false);
                        // Every loop chosen for vectorization is also unrolled. A loop is unrolled
                        // as well when its parent is marked Vectorize with recursive set, or when
                        // the unroll mode selects it.
                        var unroll = (vectorize ||
                            (q.ParentLoop != null && ((q.ParentLoop.attributes.flags & ForLoopAttributes.Flags.Vectorize) != 0) && q.ParentLoop.attributes.recursive) ||
                            GetAutoUnroll(declaredUnroll));

                        anyCandidate |= (unroll || vectorize);

                        // Parameters are read only from an unroll attribute. The width key is
                        // simd_width when the loop is also being vectorized and times otherwise.
                        if (declaredUnroll)
                        {
                            var unrollFactorExpr = attrName.@params[vectorize ? "simd_width" : "times"];
                            // A width given as a non-scalar expression cancels both unrolling and
                            // vectorizing for this loop.
                            if (unrollFactorExpr != null && ((ExpressionTreeNode)unrollFactorExpr).symbol.type != SymbolTypes.Scalar)
                            {
                                if (report != null)
                                    report(attr.LineNumber, "Ignoring code attribute: invalid SIMD width was specified!");

                                unroll = false;
                                vectorize = false;
                            }
                            else
                            {
                                // Missing parameters default to factor 1, multi_device false,
                                // interleave equal to multi_device, and recursive true. A factor
                                // of 1 leaves the width computed by
                                // CalculateUnrollFactorOrSIMDWidth unchanged, because only factors
                                // above 1 cap it.
                                q.attributes.unrollFactor = (Int32?)unrollFactorExpr ?? 1;
                                q.attributes.generateMultiDeviceAttribute = (Boolean?)attrName.@params["multi_device"] ?? false;
                                q.attributes.interleave = (Boolean?)attrName.@params["interleave"] ?? q.attributes.generateMultiDeviceAttribute;
                                q.attributes.recursive = (Boolean?)attrName.@params["recursive"] ?? true;
                            }
                        }

                        if (vectorize)
                            q.attributes.flags |= ForLoopAttributes.Flags.Vectorize;
                        if (unroll)
                            q.attributes.flags |= ForLoopAttributes.Flags.Unroll;

                        // ManualSet marks loops whose decision came from an attribute; only these
                        // get the 'could not be unrolled' diagnostic later.
                        if (declaredVectorize || declaredUnroll)
                            q.attributes.flags |= ForLoopAttributes.Flags.ManualSet;

                        return true;
                    });

                    // Innermost loops come first, so inner loops are unrolled before the loops
                    // that contain them. Returning false ends this visit, after which the scan
                    // restarts on the rebuilt loops or, in test mode, stops.
                    l.Visit<ForLoop>(ControlStructure.VisitingStrategy.ChildrenFirst, p =>
                    {
                        var vectorize = p.attributes.flags.HasFlag(ForLoopAttributes.Flags.Vectorize);
                        var unroll = p.attributes.flags.HasFlag(ForLoopAttributes.Flags.Unroll);

                        // Skips bodies made only of no-ops, or whose last instruction carries
                        // index -1.
                        if (p.Body.Range.All(ins => ins.IsNop()) || p.Body.last.Index == -1)
                            return true;

                        if (vectorize || unroll)
                        {
                            // Unrolling needs constant bounds and a constant integer step. Loops
                            // that fail this get a diagnostic only if they were flagged manually.
                            if (CheckLoopUnrollingConditions(p, out var stepValue))
                            {
                                var attr = FindAnyAttribute(p.Body, out var attrName, "auto_vectorize", "unroll");
                                // The attribute instruction is removed once the loop passes the
                                // bound check, even if the loop is not unrolled afterwards.
                                if (!testOnly && attrName != null)
                                {
                                    if (attrName.name == "auto_vectorize" || attrName.name == "unroll")
                                        cb.FastRemoveRange(InstructionRange.Single(attr));
                                }

                                // Other constant steps, such as 2, are passed over silently,
                                // without a diagnostic.
                                if (stepValue == 1 || stepValue == -1)
                                {
                                    // Example: bounds 0 and 9 give loopRange 10, and for a loop
                                    // flagged Unroll the width is also 10, so the loop is fully
                                    // unrolled. Bounds 0 and 2 without Unroll give width 4 but
                                    // loopRange 3, so that loop is left as it is.
                                    var vectorSize = CalculateUnrollFactorOrSIMDWidth(p, unroll, out int loopRange);
                                    if (loopRange >= vectorSize)
                                    {
                                        // Test mode stops at the first qualifying loop: success is
                                        // recorded and the while loop ends.
                                        if (testOnly)
                                        {
                                            success = true;
                                            finished = true;
                                            return false;
                                        }

                                        // Vectorized loops are always unrolled with interleaving;
                                        // plain unrolls follow the loop's interleave attribute. p
                                        // is passed by reference, and VectorizeLoop below uses
                                        // whatever it holds after the call.
                                        var unrolled = cb.UnrollLoop(ref p, vectorSize, vectorize || p.attributes.interleave, contextProvider,
                                            report);
                                        success |= unrolled;
                                        if (unrolled)
                                        {
                                            // Removes no-ops and folds constants in the unrolled
                                            // copies before they are vectorized or cleaned up.
                                            cb.EliminateNops();
                                            cb.PrecalculateConstants();

                                            // Only vectorized loops go through VectorizeLoop;
                                            // plain unrolls run a short scalar cleanup pipeline
                                            // over the block instead.
                                            if (vectorize)
                                                VectorizeLoop(cb, p, contextProvider, vectorSize);
                                            else
                                            {
                                                cb.BeginTransformPipeline(out var ctx, contextProvider);
                                                cb.ApplyTransform(new OptimizeForLoops(false, true, false), ctx);
                                                cb.ApplyTransform(new SimpleConstantValuePropagation(), ctx);
                                                cb.ApplyTransform(new SimpleAlgebraicSimplification(true), ctx);
                                                cb.ApplyTransform(new OptimizeConstantVectorIndices(), ctx);
                                                cb.EndTransformPipeline(ctx);
                                            }

                                            // The block changed, so control flow is rebuilt and
                                            // the while loop scans again.
                                            finished = false;
                                            ControlFlowAnalyzer.Analyze(cb);
                                        }

                                        // Returns false after any unroll attempt, successful or
                                        // not, which ends this visit.
                                        return false;
                                    }
                                }
                            }
                            else if (unroll || vectorize)
                            {
                                if (p.attributes.flags.HasFlag(ForLoopAttributes.Flags.ManualSet))
                                {
                                    if (report != null)
                                        report(p.Body.first.LineNumber, "Loop could not be unrolled because either the step size != 1 or the upper bound is non-constant.");
                                }
                            }
                        }

                        return true;
                    });

                    cb.PopRange();
                }
            }

            // The diagnostic is raised only when some loop was selected but nothing was unrolled,
            // or in test mode nothing qualified.
            if (!success)
            {
                if (anyCandidate)
                {
                    if (report != null)
                        report(GetValidLineNumber(cb), "No loops could be identified for {0}!", !unrollOnly ? "vectorization" : "unrolling");
                }
            }

            return success;
        }

        /// <summary>
        /// Gives block-level diagnostics the line of the first instruction that has a valid line
        /// number, or Empty if there is none.
        /// </summary>
        private LineNumberRange GetValidLineNumber(CodeBlock cb)
        {
            var ins = cb.EnumInstructions().FirstOrDefault(q => q.LineNumber.IsValid);
            return ins != null ? ins.LineNumber : LineNumberRange.Empty;
        }

        /// <summary>
        /// Searches only the instruction blocks that are direct children of the body, so attributes
        /// inside nested loops are not found. codeAttr ends up as the last code attribute
        /// inspected, which can be a non-matching one when null is returned.
        /// </summary>
        private static InstructionNode FindAnyAttribute(ControlStructureContainer body, out CodeAttribute codeAttr, params string[] attributes)
        {
            codeAttr = null;
            foreach (var block in body.Children.OfType<InstructionBlock>())
            {
                foreach (var ins in block.Range)
                {
                    if (ins.Expr?.IsCodeAttribute() == true)
                    {
                        codeAttr = new CodeAttribute(ins.Expr);
                        if (Array.IndexOf(attributes, codeAttr.name) >= 0)
                        {
                            return ins;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The argument says whether the loop declared the attribute: DeclaredOnly follows it,
        /// NonDeclaredOnly inverts it, Any accepts every loop, and every other value rejects.
        /// Example: NonDeclaredOnly vectorizes only loops without auto_vectorize.
        /// </summary>
        private Boolean GetAutoVectorize(Boolean declaredOnly)
        {
            switch (autoVectorize)
            {
                case Modes.DeclaredOnly: return declaredOnly;
                case Modes.NonDeclaredOnly: return !declaredOnly;
                case Modes.Any: return true;
            }

            return false;
        }

        /// <summary>
        /// Same decision as GetAutoVectorize, driven by the unroll mode.
        /// </summary>
        protected Boolean GetAutoUnroll(Boolean declaredOnly)
        {
            switch (autoUnroll)
            {
                case Modes.DeclaredOnly: return declaredOnly;
                case Modes.NonDeclaredOnly: return !declaredOnly;
                case Modes.Any: return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the real search. If anything was unrolled, it rebuilds control flow and runs
        /// constant-index, algebraic, loop and constant-propagation cleanups over the whole block,
        /// with algebraic simplification applied three times.
        /// </summary>
        public Boolean Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            var result = TransformHelper(cb, contextProvider, false);
            if (result)
            {
                ControlFlowAnalyzer.Analyze(cb);
                cb.BeginTransformPipeline(out var ctx, contextProvider);
                cb.ApplyTransform(new OptimizeConstantVectorIndices(), ctx);
                cb.ApplyTransform(new SimpleAlgebraicSimplification(true), ctx);
                cb.ApplyTransform(new OptimizeForLoops(false, true, false), ctx);
                cb.ApplyTransform(new SimpleConstantValuePropagation(), ctx);
                cb.ApplyTransform(new SimpleAlgebraicSimplification(true), ctx);
                cb.ApplyTransform(new OptimizeConstantVectorIndices(), ctx);
                cb.ApplyTransform(new SimpleAlgebraicSimplification(true), ctx);
                cb.EndTransformPipeline(ctx);
            }

            return result;
        }

        /// <summary>
        /// The width is 8 by default. With constant integer bounds it is 4 below 8 iterations and 8
        /// otherwise, and for unrolling it is the full count when that is at most 32. A declared
        /// unroll factor above 1 caps the result. Example: bounds 0 and 99 with factor 4 give count
        /// 100, width 8, then 4.
        /// </summary>
        private static int CalculateUnrollFactorOrSIMDWidth(ForLoop loop, Boolean unroll, out int cnt)
        {
            var vectorSize = 8;

            if (loop.lowerboundNode.IsConstantInt(out var lowerBound) && loop.upperboundNode.IsConstantInt(out var upperBound))
            {
                // For a step of -1 the values are swapped so that the inclusive count upper -
                // lower + 1 stays positive; bounds 9 and 0 give 10.
                if (loop.stepValue != null && loop.stepValue.IsConstantScalarWithValue(-1.0f))
                {
                    CoreUtils.Swap(ref lowerBound, ref upperBound);
                }

                cnt = (upperBound - lowerBound) + 1;
                vectorSize = (cnt < 8) ? 4 : 8;
                if (unroll)
                    vectorSize = cnt > 32 ? vectorSize : cnt;
            }
            else
                cnt = int.MaxValue; //we favor unrolling in case of non-constant loop bounds

            if (loop.attributes.unrollFactor > 1)
                vectorSize = System.Math.Min(vectorSize, loop.attributes.unrollFactor);
            return vectorSize;
        }

        /// <summary>
        /// Both bounds must pass IsConstantBound and the step must be a constant integer; stepValue
        /// receives the step only through the last test.
        /// </summary>
        private static Boolean CheckLoopUnrollingConditions(ForLoop loop, out Int32 stepValue)
        {
            stepValue = 0;
            return loop.lowerboundNode.IsConstantBound() && loop.upperboundNode.IsConstantBound() && loop.stepValue.IsConstantInt(out stepValue, 1);
        }

        /// <summary>
        /// Used when VectorizeLoop gets no loop. Skips leading non-expression instructions and
        /// plain assignments of a leaf to a variable, and returns the range from the first other
        /// instruction, or from the last one, to the block's end.
        /// </summary>
        private static InstructionRange GetVectorizableRange(CodeBlock cb)
        {
            var ins = cb.First;

            while ((ins.Type != InstructionTypes.II_EXPRESSION ||
                   (ins.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                   ins.Expr.children[0].IsVariableRef() &&
                   ins.Expr.children[1].IsLeaf)) &&
                   ins != cb.Last)
            {
                ins = ins.Next;
            }

            return new InstructionRange(ins, cb.End);
        }

        /// <summary>
        /// Pass null for forLoop to vectorize straight-line code from GetVectorizableRange. The
        /// range is walked once, keeping a template of the current run and one component list per
        /// variable; each time a statement breaks the run, the run is handed to VectorizeBlock.
        /// Data flow is analyzed first because the dependency test reads each instruction's
        /// DataFlow inputs.
        /// </summary>
        public static void VectorizeLoop(CodeBlock cb, ForLoop forLoop, IContextProvider provider, Int32 vectorSize)
        {
            ExpressionTreeNode template = null;
            InstructionNode prevIns = null;
            var vectorized = false;

            cb.PushRange(forLoop?.Body.Range ?? GetVectorizableRange(cb));

            DataFlowAnalyzer.Analyze(cb, provider);
            // Maps each template variable to one component per grouped statement, in statement
            // order; outputDeps holds the targets written so far in the current group.
            var vectors = new Dictionary<String, List<ExpressionTreeNode>>();
            var outputDeps = new HashSet<ExpressionTreeNode>(default(TypelessExpressionTreeNodeEqualityComparer));

            var ins = cb.Range.First;
            while (ins != cb.Range.End && ins != null)
            {
                // When this returns true, ins was moved by reference, so the loop tests it again
                // without advancing.
                if (cb.Range.SkipLocalFunctions(ref ins))
                    continue;

                if (ins.IsNop())
                {
                    ins = ins.Next;
                    continue;
                }

                if (ins.Type == InstructionTypes.II_EXPRESSION)
                {
                    // Currently we have no template defined and this node qualifies for template creation
                    if (ins.Expr.IsCodeAttribute())
                    {
                        // Code attributes are stepped over without closing the current run.
                        ins = ins.Next;
                        continue;
                    }

                    // The template is a copy of the statement with $pivot appended to its array
                    // indices; its variables are captured and every node is flagged Concealed.
                    if (template == null)
                    {
                        prevIns = ins;
                        template = ins.Expr.DeepCopy();
                        DoTemplatePreprocessing(template, true);

                        template.CaptureVariables();
                        foreach (var node in template)
                        {
                            node.flags |= ExpressionTreeNode.Flags.Concealed;
                        }

                        vectors.Clear();
                        outputDeps.Clear();
                        // Each list starts with the template statement's own value: the variable
                        // itself, or the constant 0 for $pivot, since the first statement has no
                        // offset.
                        foreach (var variableName in template.variables)
                        {
                            vectors[variableName.Key] =
                                new List<ExpressionTreeNode>
                                {variableName.Key != PIVOT_NAME ? 
                                    ExpressionTreeNodeUtils.MakeVariableRef(variableName.Key, variableName.Value) :
                                    ExpressionTreeNodeUtils.MakeConstant(0)};
                        }

                        foreach (var key in template.variables.Keys.ToArray())
                            template.variables[key] = QTypeInfo.Unspecified;
                    }
                    // Adding to the previously created template
                    else
                    {
                        // Every template variable starts unbound. An entry still null after the
                        // comparison means the variable received no binding, and its own name is
                        // used as the component.
                        Dictionary<String, ExpressionTreeNode> replaceDict = new Dictionary<string, ExpressionTreeNode>();
                        foreach (var pair in template.variables)
                        {
                            replaceDict[pair.Key] = null;
                        }

                        // A statement joins the group only if it matches the template, the group
                        // has fewer than vectorSize members, and it reads no target written
                        // earlier in the group, unless that input is the target of its own atomic
                        // assignment operator.
                        var cleanBlockNode = ins.Expr.DeepCopy();
                        DoTemplatePreprocessing(cleanBlockNode);
                        var matchesTemplate = ExpressionOptimizer.Compare(cleanBlockNode, template, replaceDict,
                                ExpressionOptimizer.ComparisonFlags.None);
                        // If the nodes are equal meaning the leaf nodes can be repalced
                        if (matchesTemplate && 
                            vectors?.First().Value.Count < vectorSize && 
                            !ins.DataFlow.inputs.Any(input => outputDeps.Contains(input) && !(cleanBlockNode.symbol.IsAtomicAssignmentOperator() && cleanBlockNode.children[0].Equals(input))))
                        {
                            foreach (var element in vectors)
                            {
                                if (replaceDict[element.Key] != null)
                                {
                                    element.Value.Add(replaceDict[element.Key]);
                                }
                                else
                                {
                                    element.Value.Add(ExpressionTreeNodeUtils.MakeVariableRef(element.Key));
                                }
                            }

                            // Records the accepted statement's assignment targets for the
                            // dependency test of later statements.
                            outputDeps.AddRange(cleanBlockNode.Where(n => n.symbol.IsAssignmentOperator()).Select(n => n.children[0]));
                        }
                        else
                        {
                            // The run ending at the previous instruction is rewritten. ins is not
                            // advanced, so the current statement is examined again, either as a
                            // new template or as the first member of a fresh group.
                            vectorized |= VectorizeBlock(cb, template, new InstructionRange(prevIns, ins.Previous), vectors);
                            // The template is kept for a fresh group when the statement matched
                            // but either read a value written in the group, or found the group
                            // full while every binding was elementary.
                            if (!matchesTemplate || (vectors?.First().Value.Count == vectorSize && !IsElementaryMap(replaceDict)))
                            {
                                // Drop the match and create a new template
                                template = null;
                            }
                            else
                            {
                                // The component lists are left empty because ins is re-examined
                                // and appended through the matching branch.
                                prevIns = ins;
                                vectors.Clear();
                                outputDeps.Clear();
                                foreach (var variableName in template.variables)
                                    vectors[variableName.Key] = new List<ExpressionTreeNode>();
                                foreach (var key in template.variables.Keys.ToArray())
                                    template.variables[key] = QTypeInfo.Unspecified;
                            }

                            continue;
                        }
                    }
                }
                else
                {
                    // A non-expression instruction ends the current run.
                    if (template != null)
                        vectorized |= VectorizeBlock(cb, template, new InstructionRange(prevIns, ins.Previous), vectors);
                    template = null;
                }

                ins = ins.Next;
            }

            // Rewrites the run still open at the end of the range.
            if (template != null)
                vectorized |= VectorizeBlock(cb, template, new InstructionRange(prevIns, cb.Range.Last), vectors);

            // Runs inside the pushed range, after every run has been rewritten.
            ReplaceCommonVectors(cb);

            cb.PopRange();

            // Types are inferred for the vector statements only: the range is inferred alone,
            // without the variables set before it, whose types it would drop.
            if (vectorized)
                cb.PerformTypeInference(provider.Compiler);
        }

        /// <summary>
        /// Normalizes array indices for template comparison. Constant terms of a sum index are
        /// rotated into the last slot, and with add_template_offset $pivot becomes the final term,
        /// so preprocessed copies can bind $pivot to their constant offset. Example: b[1 + i]
        /// becomes b[i + 1], and as a template b[i] becomes b[i + $pivot]. Returning false keeps
        /// the visit out of indexer children.
        /// </summary>
        private static void DoTemplatePreprocessing(ExpressionTreeNode template, Boolean add_template_offset = false)
        {
            template.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, node =>
            {
                if (node.IsArrayIndexer())
                {
                    var arrayIndexer = node.children.Last();
                    if (arrayIndexer.symbol.IsOperator(OperatorTypes.OP_ADD))
                    {
                        //bring constants to front
                        for (int i = 0; i < arrayIndexer.children.Length - 1; i++)
                        {
                            if (arrayIndexer.children[i].IsConstantScalar())
                            {
                                var tmp = arrayIndexer.children[i];
                                for (int j = i; j < arrayIndexer.children.Length - 1; j++)
                                    arrayIndexer.children[j] = arrayIndexer.children[j + 1];
                                arrayIndexer.children[arrayIndexer.children.Length - 1] = tmp;
                            }
                        }

                        if (add_template_offset)
                            arrayIndexer.children = arrayIndexer.children.Append(ExpressionTreeNodeUtils.MakeVariableRef(PIVOT_NAME));
                    }
                    else if (add_template_offset)
                    {
                        // A non-sum index is rebuilt in postfix order as index + $pivot.
                        var b = new PostFixExpressionBuilder();
                        b.val(arrayIndexer);
                        b.variableRef(PIVOT_NAME);
                        b.op(OperatorTypes.OP_ADD);
                        arrayIndexer.CopyFrom(b);
                    }

                    return false;
                }

                return true;
            });
        }

        /// <summary>
        /// Null counts as elementary, so unbound entries in a binding map do not prevent the
        /// template from being kept.
        /// </summary>
        private static Boolean IsElementary(ExpressionTreeNode n)
        {
            if (n == null)
                return true;

            return n.IsVariableRef() || n.IsConstantScalar() ||
                (n.symbol.IsOperator(OperatorTypes.OP_ADD) || n.symbol.IsOperator(OperatorTypes.OP_MULTIPLY)) && n.children.All(IsElementary);
        }

        private static Boolean IsElementaryMap(Dictionary<String, ExpressionTreeNode> map)
        {
            return map.Values.All(IsElementary);
        }

        /// <summary>
        /// Looks for vector expressions made only of variable references where each of those
        /// variables' accesses has only parents equal, ignoring types, to that same vector. Every
        /// such vector is replaced by its first variable. Example: if t0 and t1 appear only inside
        /// {t0, t1}, every {t0, t1} becomes t0.
        /// </summary>
        private static Boolean ReplaceCommonVectors(CodeBlock cb)
        {
            var varOccurence = new MultiDictionaryHashSet<ExpressionTreeNode, ExpressionTreeNode>(default(TypelessExpressionTreeNodeEqualityComparer), default(TypelessExpressionTreeNodeEqualityComparer));
            foreach (var node in cb.EnumVariableAccesses(null, false))
            {
                if (node.parent != null)
                    varOccurence.Add(node, node.parent);
            }

            var set = new HashSet<ExpressionTreeNode>(default(TypelessExpressionTreeNodeEqualityComparer));
            foreach (var ins in cb.Range.OfType<InstructionNodes.Expression>())
            {
                set.AddRange(ins.Expr.Where(expr => expr.IsVectorExpr() && expr.children.All(ExpressionTreeNodeExt.IsVariableRef)));
            }

            var typelessComparer = default(TypelessExpressionTreeNodeEqualityComparer);
            var toReplace = set.Where(p => p.children.All(c => varOccurence.TryGetValue(c, out set) && set.Count == 1 && typelessComparer.Equals(set.First(), p))).
                    ToDictionary(item => item.DeepCopy(), item => item.children[0].DeepCopy(), typelessComparer);

            if (toReplace.Count == 0)
                return false;

            bool changed = false;

            foreach (var ins in cb.Range.OfType<InstructionNodes.Expression>())
            {
                foreach (var node in ins.Expr)
                {
                    if (node.IsVectorExpr() && node.children.All(ExpressionTreeNodeExt.IsVariableRef))
                    {
                        if (toReplace.TryGetValue(node, out var replacman))
                        {
                            node.CopyFrom(replacman);
                            changed = true;
                        }
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Rewrites the statements in range as one statement built from the template. Returns false
        /// when the range holds a single instruction or its length differs from the component
        /// count. Assignments to an array indexed by the pivot are first split into runs; scalar
        /// targets become reductions; then vectorizable variables become vector expressions and
        /// targets become referencer expressions.
        /// </summary>
        private static Boolean VectorizeBlock(CodeBlock cb, ExpressionTreeNode template, InstructionRange range, Dictionary<String, List<ExpressionTreeNode>> vectors)
        {
            if (range.First == range.Last || (vectors.Count > 0 && range.Count() != vectors.First().Value.Count))
                return false;

            var baseExpr = range.First.Expr;
            var isVectorType = new Dictionary<ExpressionTreeNode, Boolean>(default(TypelessExpressionTreeNodeEqualityComparer));

            // Marks, bottom-up, which template nodes carry vectors: a variable whose components
            // differ, or a matrix-typed leaf. An inner node carries one if any child does. A
            // non-operator node with two or more vector children makes the block non-vectorizable.
            foreach (var node in template.GetEnumerator(ExpressionTreeNode.VisitingStrategy.ChildrenFirst))
            {
                if (node.children?.Length > 0)
                {
                    var vectorizableChildren = node.children.Count(c => isVectorType[c]);
                    if (vectorizableChildren > 1 && node.symbol.type != SymbolTypes.Operator)
                        return false;
                    isVectorType[node] = vectorizableChildren > 0;
                }
                else if (node.IsVariableRef(out String varName) && vectors.TryGetValue(varName, out var components) && IsVectorizable(new KeyValuePair<string, List<ExpressionTreeNode>>(varName, components)))
                    isVectorType[node] = true;
                else if (node.TypeInfo.IsMatrixType())
                    isVectorType[node] = true;
                else
                    isVectorType[node] = false;
            }
            
            // The replacement statement starts as a fresh copy of the template and keeps the first
            // statement's line number.
            var iterateSubBlocks = new CodeBlock(template.DeepCopy(), range.First.LineNumber);
            baseExpr = iterateSubBlocks.First.Expr;
            if(baseExpr.symbol.IsAssignmentOperator())
            {
                if(baseExpr.children[0].IsArrayIndexer())
                {
                    // The index variable is either a lone variable or the last term of a sum, the
                    // position where DoTemplatePreprocessing put $pivot.
                    if (baseExpr.children[0].children.Last().IsVariableRef(out String varName) || 
                        (baseExpr.children[0].children.Last().symbol.IsOperator(OperatorTypes.OP_ADD) && baseExpr.children[0].children.Last().children.Last().IsVariableRef(out varName)))
                    {
                        if (vectors.ContainsKey(varName) && GetOffsetArray(vectors[varName], varName, out int[] offsetArray, out ExpressionTreeNode[] offsetExpr))
                        {
                            //The desired subblock must be continuous sequence even if we need to do a split of the current block.
                            //1. Find all partitions
                            List<int> indexDiffs = new List<int>();
                            // Partition state is 0 before the first element, 2 while offsets rise
                            // by one, and 1 while they repeat. Example: offsets 0, 1, 2, 5, 5, 5
                            // give partition starts 0 and 3.
                            int ind_offsetArray = 0;
                            int lastPartition = 0;
                            for (int i = 0; i < offsetArray.Length; ++i)
                            {
                                switch (ind_offsetArray)
                                {
                                    case 1: if (offsetArray[i] == lastPartition)
                                            continue;
                                        break;
                                    case 2: if (offsetArray[i] == lastPartition + 1)
                                        {
                                            lastPartition = offsetArray[i];
                                            continue;
                                        }
                                        break;
                                }

                                // A new partition becomes a rising run when the next offset is one
                                // higher; otherwise it is a run of repeats.
                                if (i + 1 < offsetArray.Length && offsetArray[i + 1] == 1 + offsetArray[i])
                                    ind_offsetArray = 2;
                                else
                                    ind_offsetArray = 1;
                                lastPartition = offsetArray[i];
                                indexDiffs.Add(i);
                            }
                            //2. Split all blocks now according to found partitions
                            if (indexDiffs.Count > 1)
                            {
                                // The total length closes the list of starts. Each run is cut from
                                // the front of range and vectorized on its own with matching
                                // slices of the component lists; starts 0 and 3 with length 6
                                // vectorize statements 0 to 2, then 3 to 5. A one-statement run is
                                // left unchanged by the recursive call.
                                indexDiffs.Add(offsetArray.Length);
                                for (int firstDiff = 0; firstDiff < indexDiffs.Count - 1; firstDiff++)
                                {
                                    InstructionRange sub_range = GetSubRange(range, 0, indexDiffs[firstDiff + 1] - indexDiffs[firstDiff]);
                                    // The remaining range begins right after the run just cut; the
                                    // recursive call replaces only that run's own statements.
                                    range = new InstructionRange(sub_range.End, range.Last);
                                    VectorizeBlock(cb, template, sub_range, SplitVectors(vectors, indexDiffs[firstDiff], indexDiffs[firstDiff + 1]));
                                }
                                return true;
                            }
                        }
                    }
                }

                // When the target carries no vector, every statement updates the same scalar, so
                // the right side is folded: += and -= wrap it in sum, *= and /= in prod, and the
                // max and min assignments in max and min. Example: s += x0; s += x1 becomes s +=
                // sum of the vector {x0, x1}.
                if (!isVectorType.TryGetValue(baseExpr.children[0], out Boolean isVector) || !isVector)
                {
                    switch ((OperatorTypes)baseExpr.symbol.value)
                    {
                        case OperatorTypes.OP_ADD_ASSIGN:
                        case OperatorTypes.OP_SUB_ASSIGN:
                            {
                                var n = ExpressionTreeNodeUtils.MakeFunctionExpr("sum", baseExpr.TypeInfo, baseExpr.children[1]);
                                baseExpr.children[1] = n;
                                n.parent = baseExpr;
                            }
                            break;
                        case OperatorTypes.OP_MULTIPLY_ASSIGN:
                        case OperatorTypes.OP_DIVIDE_ASSIGN:
                            {
                                var n = ExpressionTreeNodeUtils.MakeFunctionExpr("prod", baseExpr.TypeInfo, baseExpr.children[1]);
                                baseExpr.children[1] = n;
                                n.parent = baseExpr;
                            }
                            break;
                        case OperatorTypes.OP_MAX_ASSIGN:
                            {
                                var n = ExpressionTreeNodeUtils.MakeFunctionExpr("max", baseExpr.TypeInfo, baseExpr.children[1]);
                                baseExpr.children[1] = n;
                                n.parent = baseExpr;
                            }
                            break;
                        case OperatorTypes.OP_MIN_ASSIGN:
                            {
                                var n = ExpressionTreeNodeUtils.MakeFunctionExpr("min", baseExpr.TypeInfo, baseExpr.children[1]);
                                baseExpr.children[1] = n;
                                n.parent = baseExpr;
                            }
                            break;
                    }
                }
            }

            // Multiplication becomes pointwise so that vector operands multiply element by
            // element; add and subtract keep their operators.
            ReplaceByPointwiseOperators(baseExpr);

            // Only variables whose components differ are substituted. Variables with identical
            // components, or lists rejected by IsVectorizable, keep their original name.
            iterateSubBlocks.SubstituteExpressions(vectors.
                Where(v => IsVectorizable(v)).ToDictionary(v => v.Key, v => MakeVectorExpr(v.Value, false)), false, true, false);

            var toReplace = vectors.
               Where(v => IsVectorizable(v)).
               ToDictionary(v => v.Key, v => MakeVectorExpr(v.Value, true));

            // Assignment targets are substituted again with the referencer form. For slices and
            // constant lists both forms are identical; only MakeVectorExpr's fallback differs.
            foreach (var ins in iterateSubBlocks.EnumAssignments())
            {
                CodeBlock.SubstituteExpressions(toReplace, ins.children[0], false);
            }

            // Inserting before range.First puts the vector statement where the group was, and the
            // group is then removed.
            cb.InsertBlock(range.First, iterateSubBlocks);
            cb.RemoveRange(range);
            return true;
        }

        /// <summary>
        /// Returns the inclusive range of v2 instructions starting at position v1, so v2 must be at
        /// least 1.
        /// </summary>
        private static InstructionRange GetSubRange(InstructionRange range, int v1, int v2)
        {
            return new InstructionRange(range.ElementAt(v1), range.ElementAt(v1 + v2 - 1));
        }

        /// <summary>
        /// Cuts entries start up to end - 1 from every list, keeping all keys, so each list matches
        /// the statements of one run.
        /// </summary>
        private static Dictionary<string, List<ExpressionTreeNode>> SplitVectors(Dictionary<string, List<ExpressionTreeNode>> vectors, int start, int end)
        {
            return vectors.ToDictionary(pair => pair.Key, pair => pair.Value.GetRange(start, end - start));
        }

        private static void ReplaceByPointwiseOperators(ExpressionTreeNode expr)
        {
            foreach (var node in expr)
            {
                if (node.symbol.type == SymbolTypes.Operator)
                {
                    switch ((OperatorTypes)node.symbol.value)
                    {
                        case OperatorTypes.OP_ADD: node.symbol = new Symbol(SymbolTypes.Operator, OperatorTypes.OP_ADD); break;
                        case OperatorTypes.OP_SUB: node.symbol = new Symbol(SymbolTypes.Operator, OperatorTypes.OP_SUB); break;
                        case OperatorTypes.OP_MULTIPLY: node.symbol = new Symbol(SymbolTypes.Operator, OperatorTypes.OP_PW_MULTIPLY); break;
                    }
                }
            }
        }

        /// <summary>
        /// Expresses each component as an integer offset from varName. The variable alone is 0, a
        /// constant int is its own value, and a sum adds its constant ints while collecting its
        /// other terms into offsetExpr. Returns false for any other component, or for a sum that
        /// lacks varName. Example for i: the components i, i + 1 and 2 + i give 0, 1, 2; $pivot
        /// constants give their own values.
        /// </summary>
        private static Boolean GetOffsetArray(List<ExpressionTreeNode> components, String varName, out int[] offsetArray, out ExpressionTreeNode[] offsetExpr)
        {
            offsetArray = new Int32[components.Count];
            offsetExpr = new ExpressionTreeNode[components.Count];

            Int32 val;
            for (int cnt = 0; cnt < components.Count; cnt++)
            {
                var node = components[cnt];

                if (node.IsVariableRefWithName(varName))
                    offsetArray[cnt] = 0;
                else if (node.IsConstantInt(out val))
                    offsetArray[cnt] = val;
                else if (node.symbol.IsOperator(OperatorTypes.OP_ADD))
                {
                    Boolean b = false;
                    PostFixExpressionBuilder builder = new PostFixExpressionBuilder();
                    foreach (var child in node.children)
                    {
                        if (child.IsConstantInt(out val))
                        {
                            offsetArray[cnt] += val;
                        }
                        else if (child.IsVariableRefWithName(varName))
                        {
                            b = true;
                        }
                        else
                        {
                            builder.val(child);
                        }
                    }
                    if (builder.Length > 0)
                        offsetExpr[cnt] = builder;

                    if (b == false)
                    {
                        return false;
                    }
                }
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A variable needs a vector only when its components differ, compared without types.
        /// Single-component lists, lists containing null and lists of more than 64 entries are
        /// rejected.
        /// </summary>
        private static Boolean IsVectorizable(KeyValuePair<String, List<ExpressionTreeNode>> arg)
        {
            var comparerTemplateVectorsOnly = default(TypelessExpressionTreeNodeEqualityComparer);

            if (arg.Value.Count > 64)
                return false;

            if (arg.Value.Any(a => a == null))
                return false;

            for (int i = 1; i < arg.Value.Count; i++)
                if (!(comparerTemplateVectorsOnly.Equals(arg.Value[i], arg.Value[0])))
                    return true;

            return false;
        }

        /// <summary>
        /// Picks the most compact vector form. Consecutive offsets from the first variable give a
        /// slice; components 0, 1, ..., n-1 give a constant slice; identical components give the
        /// single element; anything else gives an explicit vector or referencer. Example: $pivot
        /// components 0, 1, 2, 3 become a constant slice of length 4.
        /// </summary>
        private static ExpressionTreeNode MakeVectorExpr(List<ExpressionTreeNode> list, Boolean isReferencer)
        {
            Int32 intVal;
            if (list[0].IsVariableRef(out string varName) || list[0].symbol.IsOperator(OperatorTypes.OP_ADD) && list[0].children[0].IsVariableRef(out varName))
            {
                Int32[] offsetArray;
                ExpressionTreeNode[] offsetExpr;
                Boolean b = GetOffsetArray(list, varName, out offsetArray, out offsetExpr);
                // The slice form needs each offset to be exactly one more than the previous one,
                // so offsets 0 and 2 fall back to an explicit vector.
                for (int i = 1; i < offsetArray.Length; i++)
                {
                    if (offsetArray[i - 1] + 1 != offsetArray[i])
                        b = false;
                }

                if (b)
                {
                    var builder = new PostFixExpressionBuilder();
                    builder.variableRef(varName);
                    if (offsetExpr[0] != null)
                        builder.val(offsetExpr[0]);
                    builder.constantSlice(offsetArray[0], list.Count, list.Count.VectorType());
                    builder.op(OperatorTypes.OP_INDEX, list.Count.VectorType());
                    if (offsetExpr[0] != null)
                        builder.op(OperatorTypes.OP_INDEX, list.Count.VectorType());
                    return builder;
                }
            }
            else
            {
                // Components equal to their own positions become a constant slice starting at 0.
                if (list.Select((elem, ind) => elem.IsConstantInt(out intVal) && intVal == ind).All(Utils_II.IsTrue))
                {
                    var builder = new PostFixExpressionBuilder();
                    builder.constantSlice(0, list.Count);
                    return builder;
                }
                else if (list.All(l => l.Equals(list[0])))
                {
                    return list[0];
                }
            }

            if (!isReferencer)
                return ExpressionTreeNodeUtils.MakeVectorExpr(list.Count.VectorType(), list.ToArray());
            else
                return ExpressionTreeNodeUtils.MakeReferencerExpr(list.Count.VectorType(), list.ToArray());
        }
    }
}
