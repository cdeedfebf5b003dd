/*
 * Finds loops in a function body and rewrites eligible ones into a generated kernel function plus
 * a parallel_do or serial_do call. PostProcess walks the instructions in repeated passes and turns
 * a nest of for-loops (RecognizeForMultidimLoop) or a while loop (RecognizeWhileRepeatLoop) into a
 * MultiDimForLoopInfo. CheckForLoopParallelizationConditions then walks the loop body, classifies
 * every variable through ForLoopParVariableReadAccess, LogAccess and DependencyDetection, and
 * writes errors, warnings and hints into that info's report writers. With zero errors,
 * ParallelizeMultiDimFor builds the kernel descriptor, moves the body into it, replaces the loop
 * with the launch and compiles the kernel under a pushed context.
 */
namespace Quasar.Compiler.FunctionTransforms
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Quasar.Compiler.CodeFactory;
    using Quasar.Compiler.CodeFactory.ControlFlow;
    using Quasar.Compiler.CodeFactory.DataFlow;
    using Quasar.Compiler.KernelTransforms;
    using Quasar.TypeSystem;
    using Utils = Quasar.Compiler.Utils;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Quasar.Compiler.Expressions;
    using Quasar.Compiler.Logic;
    using Quasar.Computations;
    using static Quasar.Compiler.Compiler;

    /// <summary>
    /// The compiler calls PostProcess with a FunctionTransformData for one function. The result is
    /// true when at least one loop was rewritten, and also when a specialization of the function
    /// was requested instead.
    /// </summary>
    [FunctionTransform("Automatic for-loop parallelizer")]
    [Description("Performs automatic parallelization of for-loops")]
    public class AutoForLoopParallelizer : FunctionTransformBase
    {
        /// <summary>
        /// One truth value system per transform object, shared by every loop it rewrites; it is
        /// only handed to PerformReductionBasedExprOptimization when the launch-dimension
        /// expression of a generated call is simplified.
        /// </summary>
        private readonly TruthValueSystem tvs = new TruthValueSystem(new DefaultValidityChecker());

        /// <summary>
        /// Kind of loop that a MultiDimForLoopInfo describes. It selects the message text in
        /// ShowParallelizationMessage, whether the final moved instruction is erased, and where
        /// ParallelizeMultiDimFor inserts the generated block. The recognizers only ever produce
        /// ForLoop or WhileLoop.
        /// </summary>
        private enum LoopTypes
        {
            ForLoop,
            WhileLoop,
            RepeatLoop
        }

        /// <summary>
        /// Description of one recognized loop nest that is shared by the checker and the rewriter.
        /// The checker fills the reports, counters and variables. The rewriter reads the
        /// instruction anchors to cut the body out and splice the generated kernel in.
        /// </summary>
        private sealed class MultiDimForLoopInfo
        {
            /// <summary>
            /// Equals dim.Length for every object built by the two recognizers; it becomes the
            /// length of the pos vector and the number of launch dimensions.
            /// </summary>
            public int numdims;
            /// <summary>
            /// The loops that are parallelized together, outermost first, so dim[0] is the loop
            /// whose break exits the whole nest and dim[numdims - 1] owns the body.
            /// </summary>
            public ForLoop[] dim;
            /// <summary>
            /// Loops nested deeper than the allowed number of dimensions. They stay in the body as
            /// ordinary inner loops, and IsInsideConditionalBlock builds an expression over their
            /// iterators.
            /// </summary>
            public ForLoop[] skippedDim;
            /// <summary>
            /// First instruction of the outermost loop; messages, the kernel name and the loop
            /// marker lookup all use its line and its Previous instruction.
            /// </summary>
            public InstructionNode start;
            /// <summary>
            /// First instruction of the innermost body; moving instructions into the kernel starts
            /// here.
            /// </summary>
            public InstructionNode body;
            /// <summary>
            /// Exclusive stop for moving instructions; for a for-loop nest it is the last
            /// instruction of the innermost loop, for a while loop the instruction after the loop.
            /// </summary>
            public InstructionNode end;
            /// <summary>
            /// Last instruction of the outermost loop; the range from start to last is what gets
            /// removed after the kernel block is inserted.
            /// </summary>
            public InstructionNode last;
            /// <summary>
            /// Three text buffers that collect diagnostics across the whole check. A retry with
            /// fewer dimensions gets a fresh MultiDimForLoopInfo and therefore empty buffers; the
            /// prefix-sum path in the checker replaces warningReport outright.
            /// </summary>
            public TextWriter errorReport = new StringWriter(), warningReport = new StringWriter(), hintReport = new StringWriter();
            /// <summary>
            /// Reset at the start of every check; the check succeeds only when it is still zero at
            /// the end.
            /// </summary>
            public int num_errors;
            public int num_warnings;
            /// <summary>
            /// Set when a call or member access is ruled out entirely; PostProcess then skips the
            /// diagnostic and specialization path for an automatic loop. The check never resets it.
            /// </summary>
            public bool has_nonparallelizable_functions;
            public bool has_dependency_problems;
	        /// <summary>
	        /// Largest number of index positions seen in any written array access, from
	        /// GetArrayDims; PostProcess compares it with numdims to try a shallower nest.
	        /// </summary>
	        public int max_array_write_dims;
            /// <summary>
            /// True means the loop is only serialized. It is set by the caller or by the check when
            /// a dependency or break appears, and cleared again if every dependency is a recognized
            /// prefix sum. It selects serial_do and the cpu target.
            /// </summary>
            public bool serial_only;
            public bool has_unknown_types;
            /// <summary>
            /// Set by the checker when dynamic kernel memory would be needed; unless a marker
            /// forces the loop, PostProcess then leaves it interpreted and only logs a hint.
            /// </summary>
            public bool dyn_memory_required;
            public LoopTypes loopType;
            /// <summary>
            /// The list object PostProcess keeps for the whole function; ParallelizeMultiDimFor
            /// copies each collected code attribute into the kernel at the moment it runs.
            /// </summary>
            public List<InstructionNode> outerScopeCodeAttributes;
            /// <summary>
            /// Attribute of the loop marker, read for the name, multi_device and blkdim parameters;
            /// while-loop infos carry none.
            /// </summary>
            public CodeAttribute codeAttribute;
	        /// <summary>
	        /// Filled at the end of every check, even a failed one. It maps each variable name to a
	        /// node whose metadata entry "class" holds the final LoopVariableClassification.
	        /// </summary>
	        public Dictionary<string, ExpressionTreeNode> variables;

            /// <summary>
            /// Range that the checker walks: from body up to two instructions before end, so end
            /// and the two instructions ahead of it are left out. For a while loop, where end is
            /// last.Next, that range stops just before the loop's last instruction.
            /// </summary>
            public InstructionRange BodyContent { get { return new InstructionRange(body, end.Previous.Previous); } }
        }

        /// <summary>
        /// One suspected loop-carried dependency, gathered while the body is walked and printed
        /// into warningReport when the loop is forced or has just switched to serialization.
        /// </summary>
        private sealed class DependencyInfo
        {
            public LineNumberRange lineNumber;
            public string targetVarName;
            /// <summary>
            /// The access that triggered the record; its Root is also fed to the prefix-sum
            /// recognizer after the iterators are replaced by pos.
            /// </summary>
            public ExpressionTreeNode expr1;
            /// <summary>
            /// The first reference recorded for the same variable, set only when the two accesses
            /// were compared; when it is null only expr1 is printed.
            /// </summary>
            public ExpressionTreeNode expr2;
            public string message;
            /// <summary>
            /// Chooses between "read dependency" and "write dependency" in the printed warning;
            /// LogAccess sets it from the Write bit of the access mode.
            /// </summary>
            public bool isWriteDependency;
        }

        /// <summary>
        /// Kind of access passed to LogAccess. AtomicReadWrite has value 3, which holds both bits,
        /// so the Write test in LogAccess treats a compound assignment as a write.
        /// </summary>
        [Flags]
        private enum AccessModes
        {
            Read = 1<<0,
            Write = 1<<1,
            AtomicReadWrite = 1<<0 | 1<<1,
        }

        /// <summary>
        /// Walks the function once per pass and handles the jump-if-false instructions of
        /// while/repeat loops and the expression instructions that start for-loops. It returns true
        /// when any loop changed, and also when a forced loop failed but a specialization was
        /// requested; generic functions are skipped and return false.
        /// </summary>
        public override bool PostProcess(FunctionTransformData ftd)
        {
            if (ftd.FunctionDescriptor.flags.HasFlag(FunctionFlags.GenericFunction))
            {
                ftd.log.Log("Loop parallelization skipped for generic function.");
                return false;
            }

            // First instructions of loops already examined and left alone. Every later pass skips
            // them, which keeps a failing loop from being analysed and reported again on each
            // pass.
            var replaceList = new HashSet<InstructionNode>();
	        // Code attributes named kernel_transform, kernel or function_transform found in the
	        // first basic block of the body; they are copied into every generated kernel.
	        var outerScopeCodeAttributes = new List<InstructionNode>();

	        // Counter that names unnamed loops in the dynamic-memory path; it only grows there, so
	        // the first such loop without a name parameter gets "1".
	        int kernel_index = 0;

            bool changes;
            bool anyChanges = false;
            // Each rewrite sets changes, so the function body is walked again until a full pass
            // rewrites nothing. A break inside the switch only leaves the switch, and the foreach
            // then moves on to the next instruction.
            do
            {
                changes = false;
                foreach (var ins in InstructionList.LocalWalker(ftd.Body))
                {
                    switch (ins.Type)
                    {
                        // Loop conditions of while and repeat loops appear as jump-if-false
                        // instructions; only the jump that matches the loop's own first or last
                        // instruction is reported below.
                        case InstructionTypes.II_JUMP_FALSE:
                        {
                            if (replaceList.Contains(ins))
                                continue;

                            // Loop markers are attached to the instruction before the conditional
                            // jump; with no such instruction or no marker the loop is treated as
                            // unmarked.
                            LoopMarker loopMarker;
                            if (ins.Previous == null || !ftd.compiler.GetLoopMarkerForInstruction(ins.Previous, out loopMarker))
                                loopMarker = new LoopMarker(MarkerTypes.None);

                            // A parallel marker cannot apply to a while or repeat loop, so an
                            // error is shown and the loop is skipped without any change; this
                            // continue moves the foreach to the next instruction.
                            if (loopMarker.Type == MarkerTypes.ForceParallel)
                            {
                                if (ins.ControlStructure is WhileLoop && ((WhileLoop)ins.ControlStructure).first == ins)
                                    ftd.compiler.ShowInformation(ins.LineNumber, true, CompilerMessage.Types.Error, 0, "A while loop is inherently sequential and cannot be parallelized!");
                                if (ins.ControlStructure is RepeatLoop && ((RepeatLoop)ins.ControlStructure).last == ins)
                                    ftd.compiler.ShowInformation(ins.LineNumber, true, CompilerMessage.Types.Error, 0, "A repeat loop is inherently sequential and cannot be parallelized!");

                                continue;
                            }

                            // Automatic serialization of while/repeat loops is off and the loop is
                            // not forced serial, or the loop is forced interpreted: it stays as it
                            // is. Host functions get an interpretation warning unless the marker
                            // asked for interpretation itself.
                            if ((!ftd.compiler.autoWhileRepeatLoopSerialization && loopMarker.Type != MarkerTypes.ForceSerial) ||
                                loopMarker.Type == MarkerTypes.ForceInterpreted)
                            {
                                if (ftd.FunctionDescriptor.functionType == FunctionTypes.HostFunction)
                                {
                                    
                                    if (ins.ControlStructure is WhileLoop && ((WhileLoop)ins.ControlStructure).first == ins &&
                                        loopMarker.Type != MarkerTypes.ForceInterpreted)
                                        GenerateLoopInterpretingWarning(ftd, ins);

                                    if (ins.ControlStructure is RepeatLoop && ((RepeatLoop)ins.ControlStructure).last == ins &&
                                        loopMarker.Type != MarkerTypes.ForceInterpreted)
                                        GenerateLoopInterpretingWarning(ftd, ins);
                                }

                                continue;
                            }

                            // Returns null for any control structure that is not a WhileLoop, so
                            // nothing below runs for those.
                            MultiDimForLoopInfo match = RecognizeWhileRepeatLoop(ins);
                            if (match != null)
                            {
                                // A while loop has no iteration space that can be split, so it is
                                // only ever serialized.
                                match.serial_only = true;

                                // Forcing is always false here, so dependencies switch to
                                // serialization instead of becoming warnings.
                                bool bSuccess = CheckForLoopParallelizationConditions(ftd, match, false);

                                if (bSuccess)
                                {
                                    if (match.num_warnings > 0)
                                    {
                                        ftd.compiler.ShowWarning(match.start.LineNumber, true, WarningTypes.LoopSerialization, "Warnings during serialization of the loop\n{0}", match.warningReport.ToString());
                                        ftd.log.Log(match.warningReport.ToString());
                                    }

                                    match.outerScopeCodeAttributes = outerScopeCodeAttributes;
                                    // On success the info is rewritten in place; the break leaves
                                    // the switch before replaceList.Add, so the loop is not
                                    // recorded as rejected.
                                    ParallelizeMultiDimFor(ftd, match, loopMarker.CodeAttribute);
                                    changes = true;
                                    anyChanges = true;
                                    break;
                                }
                                else if (loopMarker.Type == MarkerTypes.ForceSerial || !match.has_nonparallelizable_functions)
                                {
                                    // True when a specialized version of the function could settle
                                    // the types that made the check fail.
                                    bool pot = CheckIfGeneralizationPossible(ftd, match.variables);

                                    // Shown as an error only for a forced-serial loop whose
                                    // function cannot be generalized; in every other case it is
                                    // information.
                                    ftd.compiler.ShowInformation(match.start.LineNumber, ftd.compiler.Settings.ShowMissedOptOpportunities,
                                        pot || loopMarker.Type != MarkerTypes.ForceSerial ? CompilerMessage.Types.Information : CompilerMessage.Types.Error, 5,
                                        "Attempt to serialize the loop.\n--- {0}",
                                        match.errorReport.ToString());

                    	            ftd.log.Log(match.errorReport.ToString());

                                    GenerateLoopInterpretingWarning(ftd, ins);

                                    // A forced-serial loop either stops compilation, when
                                    // generalization is impossible, or asks for a specialization
                                    // and ends this transform at once by returning true.
                                    if (loopMarker.Type == MarkerTypes.ForceSerial)
                                    {
                                        if (!pot)
                                        {
                                            ftd.compiler.SetCurrentInstruction(ins);
                                            throw new GenericCompilerException("Autoserialization failed, error generated due to `{!serial for}`.");
                                        }

                                        ftd.compiler.RequireSpecialization(ftd.FunctionDescriptor, string.Format("Loop at line {0} cannot be serialized", match.start.LineNumber), true, true);
                                        return true;
                                    }
                                }

                                // Reached only for loops that were not rewritten; the outermost
                                // loop's first instruction is the key that the checks at the top
                                // of each case look up.
                                replaceList.Add(match.dim[0].first);
                            }
                            break;
                        }

                        // Expression instructions carry for-loop heads and code attributes; both
                        // are handled here.
                        case InstructionTypes.II_EXPRESSION:
                        {
                            if (replaceList.Contains(ins))
                                continue;

                            string value;
                            // Only attributes in the first basic block of the body count as
                            // outer-scope attributes, so attributes nested in control structures
                            // are not copied into kernels.
                            if (ins.Expr.IsCodeAttribute(out value) && ins.BasicBlock == ftd.Body.First.BasicBlock)
                            {
                                if (value == "kernel_transform" || value == "kernel" || value == "function_transform")
                                    outerScopeCodeAttributes.Add(ins);
                            }

                            LoopMarker loopMarker;
                            // Without a marker, only host functions consider automatic
                            // parallelization; device and kernel functions skip the instruction.
                            if (!ftd.compiler.GetLoopMarkerForInstruction(ins, out loopMarker))
                            {
                                if(ftd.FunctionDescriptor.functionType != FunctionTypes.HostFunction)
                                    continue;

                                loopMarker = new LoopMarker(MarkerTypes.None);
                            }

                            // The marker's dim parameter caps how many nested loops form one
                            // kernel; null lets RecognizeForMultidimLoop use its default depth of
                            // 16.
                            int? maxDims = (int?)loopMarker.CodeAttribute.@params["dim"];
                            MultiDimForLoopInfo match;

                            // Automatic parallelization is off and the loop is not forced either
                            // way, or the loop is forced interpreted: the loop is not rewritten.
                            if ((!ftd.compiler.autoForLoopParallelization && loopMarker.Type != MarkerTypes.ForceParallel && loopMarker.Type != MarkerTypes.ForceSerial)
                                || loopMarker.Type == MarkerTypes.ForceInterpreted)
                            {
                                ForLoop loop = ins.ControlStructure as ForLoop;
                                if (loop != null && loop.first == ins && loopMarker.Type != MarkerTypes.ForceInterpreted)
                                    GenerateForloopInterpretationWarning(ftd, ins);

                                // When the marker asks for more than one dimension, the inner
                                // loops of the nest are marked ForceInterpreted so later visits do
                                // not try them alone. With dim 3, dims 1 and 2 are marked and the
                                // outer dim 0 is not.
                                if ((maxDims ?? 1) > 1)
                                {
                                    if ((match = RecognizeForMultidimLoop(ins, maxDims, loopMarker.CodeAttribute)) != null)
                                    {
                                        foreach (var l in match.dim.Skip(1).Take(maxDims.Value - 1))
                                        {
                                            ftd.compiler.SetLoopMarkerForInstruction(l.first, new LoopMarker(MarkerTypes.ForceInterpreted));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A multi-device request limits the nest to one dimension, with a
                                // warning when more were asked for.
                                var multi_device = (bool?)loopMarker.CodeAttribute.@params["multi_device"] ?? false;
                                if (multi_device)
                                {
                                    if ((maxDims ?? 0) > 1)
                                    {
                                        ftd.compiler.ShowWarning(ins.LineNumber, true, WarningTypes.Parallelization, "Multi-device parallelization currently only support one-dimensional for loops.");
                                    }

                                    maxDims = 1; // force that 
                                }

                                if ((match = RecognizeForMultidimLoop(ins, maxDims, loopMarker.CodeAttribute)) != null)
                                {
                                    // force parallelization
                                    bool forceParallelization = loopMarker.Type == MarkerTypes.ForceParallel;

                                    // force serialization
                                    match.serial_only = loopMarker.Type == MarkerTypes.ForceSerial;
                                    match.outerScopeCodeAttributes = outerScopeCodeAttributes;

                                    // The multi-device path runs no checks: it places an unroll
                                    // attribute with times 2 and multi_device before the body and
                                    // keeps the loop. The loop is then recorded in replaceList
                                    // below.
                                    if (multi_device)
                                    {
                                        ins.List.InsertBefore(match.body, 
                                            new InstructionNodes.Expression(match.body.LineNumber, new CodeAttribute("unroll", 
                                                new CodeAttributeParameters { 
                                                    {"times", ExpressionTreeNodeUtils.MakeConstant(2)},
                                                    {"multi_device", ExpressionTreeNodeUtils.MakeVariableRef("true") }
                                                }).ToExpression()));
                                        ShowParallelizationMessage(ftd, match, match.start.LineNumber);
                                        anyChanges = true;
                                    }
                                    else
                                    {
                                        bool bSuccess;

                                        // Checks the nest and, while it fails with more than one
                                        // dimension, checks again with one dimension fewer. A
                                        // failing 3-dim nest is tried as its outer 2 loops, then
                                        // as the outer loop alone.
                                        for(;;)
                                        {
                                            bSuccess = CheckForLoopParallelizationConditions(ftd, match, forceParallelization);

                                            if (match.numdims == 1)
                                                break;

                                            if(!bSuccess && match.numdims > 1)
                                            {
                                                // Recognizing from the same instruction with a
                                                // smaller cap keeps the outer loops and moves the
                                                // deeper ones into skippedDim, where they stay as
                                                // ordinary inner loops.
                                                var newMatch = RecognizeForMultidimLoop(ins, match.numdims - 1, loopMarker.CodeAttribute);

                                                if (newMatch == null)
                                                {
                                                    break;
                                                }

                                                match = newMatch;
                                            } 
                                            else
                                            {
                                                break;
                                            }
                                        }

                                        if (bSuccess)
                                        {
                                            // The check succeeded but fell back to serial, and
                                            // every written array uses fewer index positions (two
                                            // or more) than the nest has loops. Then the next
                                            // shallower nest is tried. A 3-dim nest writing only
                                            // A[i, j] has max_array_write_dims 2 and is retried as
                                            // 2 dims.
                                            if (match.serial_only &&
                                                match.max_array_write_dims < match.numdims && match.max_array_write_dims >= 2)
                                            {
                                                var betterMatch = RecognizeForMultidimLoop(ins, match.numdims - 1, loopMarker.CodeAttribute);

                                                // The shallower nest is taken only if it passes and
                                                // stays parallel, so a serial result with all
                                                // dimensions is never swapped for a serial one with
                                                // fewer.
                                                if (CheckForLoopParallelizationConditions(ftd, betterMatch, forceParallelization) &&
                                                    !betterMatch.serial_only && betterMatch.numdims > 0)
                                                {
                                                    var message = string.Format("Analysis revealed that parallelization of the {0}-dimensional loop is infeasible because " +
                                                        "of dependencies of the variable(s) `{2}`. Instead, the {1}-dimensional outer loop has been parallelized.",
                                                            match.numdims,
                                                            betterMatch.numdims,
                                                            string.Join("`, `", match.variables.Values.Where(v => ((int)v.GetMetaData<LoopVariableClassification>("class") & 16) != 0)));

                                                    ftd.compiler.ShowInformation(match.start.LineNumber, true, CompilerMessage.Types.Information, 4, "{0}", message);
                                                    ftd.log.Log(match.errorReport.ToString());

                                                    match = betterMatch;
                                                }
                                            }

                                            // A loop that needs dynamic kernel memory is
                                            // parallelized only when a marker forces it. Otherwise
                                            // a tuning parameter is built, named by the loop's
                                            // name parameter or the counter, the hints are logged
                                            // and the loop stays interpreted. The break leaves the
                                            // switch without recording the loop as rejected.
                                            if (match.dyn_memory_required && loopMarker.Type != MarkerTypes.ForceParallel && loopMarker.Type != MarkerTypes.ForceSerial)
                                            {
                                                var loopVarRef = ExpressionTreeNodeUtils.MakeVariableRef("false");
                                                var nameParam = match.codeAttribute.@params["name"];
                                                string loopName = !ReferenceEquals(nameParam, null) ? (string)nameParam : (++kernel_index).ToString();
                                                var loopVar = new ParameterTuning.TuningParam("autopar", loopName, ParameterTuning.BooleanRange, loopVarRef, ParameterTuning.Types.Boolean, ins.LineNumber,
                                                    "Automatically parallelizes a loop requiring dynamic kernel memory");

                                                ftd.log.Log("{0}-dim for loop on line {1} requires dynamic memory and is not parallelized by default.", match.numdims, match.start.LineNumber);
                                                ftd.log.Log(match.hintReport.ToString());
                                                GenerateForloopInterpretingWarning2(ftd, match, ins);
                                                break;
                                            }

                                            // Warnings do not stop the rewrite; they are shown
                                            // with the word serialization for a forced-serial loop
                                            // and parallelization for any other.
                                            if (match.num_warnings > 0)
                                            {
                                                var message_content = match.warningReport.ToString();
                                                ftd.compiler.ShowWarning(match.start.LineNumber, true, WarningTypes.Parallelization, "Warnings during {0} of the {1}-dim FOR loop.\n--- {2}",
                                                    loopMarker.Type != MarkerTypes.ForceSerial? "parallelization" : "serialization",
                                                    match.numdims,
                                                    message_content);
                                                ftd.log.Log(message_content);
                                            }

                                            // A loop whose body is no longer in a list cannot be
                                            // moved, so it is left unchanged.
                                            if (match.body == null || match.body.List == null)
                                                break;

                                            match.outerScopeCodeAttributes = outerScopeCodeAttributes;
                                            ParallelizeMultiDimFor(ftd, match, loopMarker.CodeAttribute);
                                            changes = true;
                                            anyChanges = true;
                                            break;
                                        }
                                        else if (loopMarker.Type == MarkerTypes.ForceParallel || loopMarker.Type == MarkerTypes.ForceSerial || !match.has_nonparallelizable_functions)
                                        {
                                            bool pot = CheckIfGeneralizationPossible(ftd, match.variables);


                                            // A forced-parallel loop that can be generalized gets
                                            // no message here, because the specialization request
                                            // below covers it.
                                            if (loopMarker.Type != MarkerTypes.ForceParallel || !pot)
                                            {
                                                // Only a forced loop whose function cannot be
                                                // generalized produces an error; every other failure
                                                // is information.
                                                bool isError = !pot && (loopMarker.Type == MarkerTypes.ForceParallel ||
                                                                        loopMarker.Type == MarkerTypes.ForceSerial);

                                                bool serialization = loopMarker.Type == MarkerTypes.ForceSerial;

                                                bool specialization = ftd.compiler.Settings.ShowMissedOptOpportunities ||
                                                                      loopMarker.Type == MarkerTypes.ForceParallel;

                                                // Category 4 is used for parallelization and 5 for
                                                // serialization; the second argument is the same
                                                // display flag that the while-loop path passes as
                                                // ShowMissedOptOpportunities.
                                                ftd.compiler.ShowInformation(
                                                    match.start.LineNumber,
                                                    specialization,
                                                    !isError ? CompilerMessage.Types.Information : CompilerMessage.Types.Error,
                                                    !serialization ? 4 : 5,
                                                    "Attempt to {1} the {0}-dim FOR loop.\n--- {2}",
                                                    match.numdims,
                                                    !serialization ? "parallelize" : "serialize",
                                                    match.errorReport.ToString());

                                                ftd.log.Log(match.errorReport.ToString());

                                                GenerateForloopInterpretationWarning(ftd, ins);
                                            }

                                            // Forced loops never fall back silently: either
                                            // compilation stops with an error, or a specialization
                                            // is requested and the transform ends at once by
                                            // returning true.
                                            if (loopMarker.Type == MarkerTypes.ForceParallel || loopMarker.Type == MarkerTypes.ForceSerial)
                                            {
                                                bool serialization = loopMarker.Type == MarkerTypes.ForceSerial;
                                                if (!pot)
                                                {
                                                    ftd.compiler.SetCurrentInstruction(ins);
                                                    throw new GenericCompilerException("Autoparallelization failed, error generated due to `{{!{0} for}}`.",
                                                        !serialization ? "parallel" : "serial");
                                                }

                                                ftd.compiler.RequireSpecialization(ftd.FunctionDescriptor, 
                                                    string.Format("Loop at line {0} cannot be {1}", match.start.LineNumber, !serialization ? "parallelized" : "serialized"), 
                                                    true, true);
                                                return true;
                                            }

                                        }
                                    }

                                    // Records loops that were not rewritten, including
                                    // multi-device loops, which were only given an unroll
                                    // attribute, so later passes skip them.
                                    replaceList.Add(match.dim[0].first);
                                }
                            }
                            break;
                        }
                    }
                }
            } while (changes);

            if (!anyChanges)
            {
                ftd.log.Log("No parallel/serial loops could be identified!");
            }

            return anyChanges;
        }

        /// <summary>
        /// Tells whether specializing the current function could remove the type problems of a
        /// loop. It is false in the global context and for functions flagged NotSpecializable.
        /// Otherwise it is true when the function has type arguments, or when some dynamically
        /// typed input argument feeds an instruction that writes a variable the loop references.
        /// </summary>
        private static bool CheckIfGeneralizationPossible(FunctionTransformData ftd, Dictionary<string, ExpressionTreeNode> referencedVars)
        {
            // if a currently compiled function is called, we can possibly generalize it to accept dynamically typed arguments
	        if (ftd.context.IsGlobalContext)
		        return false;

            // The comparer ignores types, so a reference built from an argument name matches
            // references to it that carry inferred types.
            var activeVariables = new HashSet<ExpressionTreeNode>(new TypelessExpressionTreeNodeEqualityComparer());

	        // The function body is pushed so codeBlock.Range covers it; the PopRange after the
	        // scan must pair with this push.
	        ftd.codeBlock.PushFunctionBody(ftd.function);
	        // The output test only looks at referencedVars, not at activeVariables, so only the
	        // inputs of instructions that directly write a loop variable are collected, one level
	        // deep.
	        foreach(var ins in ftd.codeBlock.Range.Reverse())
	        {
		        if(ins.DataFlow != null && ins.DataFlow.outputs.Any(o =>
                {
                    string varName;
                    return o.IsVariableRef(out varName) && referencedVars.ContainsKey(varName);
                }))
		        {
			        activeVariables.AddRange(ins.DataFlow.inputs.Where(o => o.IsVariableRef()));
		        }
	        }
	        ftd.codeBlock.PopRange();

	        return !ftd.FunctionDescriptor.flags.HasFlag(FunctionFlags.NotSpecializable) && (ftd.FunctionDescriptor.typeArgs.Length > 0 ||
		        ftd.FunctionDescriptor.inArgs != null && ftd.FunctionDescriptor.outArgs != null &&
                        ftd.FunctionDescriptor.inArgs.Any(arg => arg.type.IsDynamic && activeVariables.Contains(ExpressionTreeNodeUtils.MakeVariableRef(arg.name))));
        }

        /// <summary>
        /// Warning for a for-loop left interpreted; the setting AutoForLoopParallelization chooses
        /// between the short text and the text that mentions automatic parallelization.
        /// </summary>
        private static void GenerateForloopInterpretationWarning(FunctionTransformData ftd, InstructionNode ins)
        {
            ftd.compiler.ShowWarning(ins.LineNumber, false, WarningTypes.ForLoopInterpreted, !ftd.compiler.Settings.AutoForLoopParallelization ?
                "For-loop will be interpreted. This may cause performance degradation." :
                "For-loop will be interpreted. This may cause performance degradation. You may consider automatic loop parallelization/serialization (which is now turned off).");
        }

        /// <summary>
        /// Variant for loops skipped because they need dynamic kernel memory; when the setting is
        /// on, the hint report of the check is appended as the reason.
        /// </summary>
        private void GenerateForloopInterpretingWarning2(FunctionTransformData ftd, MultiDimForLoopInfo loopInfo, InstructionNode ins)
        {
            ftd.compiler.ShowWarning(ins.LineNumber, false, WarningTypes.ForLoopInterpreted, !ftd.compiler.Settings.AutoForLoopParallelization ?
                "For-loop will be interpreted. This may cause performance degradation." :
                string.Format("For-loop will be interpreted, due to the use of dynamic kernel memory/nested loops. You may trigger the parallelization by placing `{{!parallel for}}` before the for-loop. " +
                "--- Reason:\n{0}", loopInfo.hintReport.ToString()));
        }

        /// <summary>
        /// Same choice of text as the for-loop warning, but under the LoopInterpreted warning type,
        /// for while and repeat loops.
        /// </summary>
        private static void GenerateLoopInterpretingWarning(FunctionTransformData ftd, InstructionNode ins)
        {
            ftd.compiler.ShowWarning(ins.LineNumber, false, WarningTypes.LoopInterpreted, !ftd.compiler.Settings.AutoForLoopParallelization ?
                "loop will be interpreted. This may cause performance degradation." :
                "Loop will be interpreted. This may cause performance degradation. You may consider automatic loop parallelization/serialization (which is now turned off).");
        }

        /// <summary>
        /// Follows a chain of nested for-loops down from ins. Each next loop must start exactly at
        /// the current body's first instruction and end at its last one. Loops beyond maxDims
        /// (default 16) are kept in skippedDims while the walk goes on. Returns null when ins does
        /// not start a for-loop.
        /// </summary>
        private static MultiDimForLoopInfo RecognizeForMultidimLoop(InstructionNode ins, int? maxDims, CodeAttribute codeAttribute)
        {
            // An instruction that no longer belongs to a list cannot start a loop that could be
            // moved.
            if (ins.List == null)
                return null;

            var dims = new List<ForLoop>();
            var skippedDims = new List<ForLoop>();

            InstructionNode parent = null;
            int num_dims = 1;
            while (ins != null)
            {
                var structure = ins.ControlStructure as ForLoop;

                // Skips leading nops and code attributes by moving the stored first instruction of
                // the ForLoop object itself. The change persists, so later comparisons with first
                // and the rewriter's branch tests see the new head.
                while (structure != null && (structure.first.IsNop() || structure.first.IsCodeAttribute()) && structure.first.Next != null)
                {
                    structure.first = structure.first.Next;
                }

                // The outer loop only has to start at ins. An inner loop must also end where the
                // outer body ends, so for i { for j {...} } gives 2 dims, while a statement after
                // the j loop stops the nest at 1.
                if (structure != null && structure.first == ins && (num_dims == 1 || structure.last == parent))
                {
                    if (num_dims <= (maxDims ?? 16))
                    {
                        dims.Add(structure);
                    }
                    else
                    {
                        skippedDims.Add(structure);
                    }
                    // The next candidate is the first instruction of this loop's body, and that
                    // body's last instruction is what the next inner loop has to end at.
                    ins = structure.Body.first;
                    parent = structure.Body.last;
                    ++num_dims;
	            }
	            else
	            {
                    // Only below the outer loop are code attributes stepped over. A parallel or
                    // serial attribute stops the chain, so an inner loop with its own marker is
                    // never merged into the outer kernel.
                    if (num_dims > 1 && ins.Type == InstructionTypes.II_EXPRESSION && ins.Expr.IsCodeAttribute() && 
                        !(new [] { "parallel", "serial" }).Contains(new CodeAttribute(ins.Expr).name))
                    {
                       ins = ins.Next;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            if(dims.Count == 0)
                return null;

            // start and last come from the outermost loop, body and end from the innermost one, so
            // cutting from body to end moves just the innermost body.
            return new MultiDimForLoopInfo
            {
                dim = dims.ToArray(), 
                skippedDim = skippedDims.ToArray(),
                numdims = dims.Count,
                start = dims[0].first,
                body = dims.Last().Body.first,
                end = dims.Last().last,
                last = dims[0].last,
                codeAttribute = codeAttribute,
                loopType = LoopTypes.ForLoop,
            };
        }

        /// <summary>
        /// Wraps a while loop as a one-dimension for-loop with iterator $i, bounds 0 to 0 and step
        /// 1. The launch size later works out to 0 - 0 + 1 = 1 divided by 1, which is one
        /// invocation. Because end is last.Next, the whole while loop is moved into that single
        /// kernel call.
        /// </summary>
        private static MultiDimForLoopInfo RecognizeWhileRepeatLoop(InstructionNode ins)
        {
            var loop = ins.ControlStructure as WhileLoop;
            if (loop == null)
                return null;

            var forLoop = new ForLoop(loop.first, loop.first, loop.last)
            {
                iteratorNode = ExpressionTreeNodeUtils.MakeVariableRef("$i"),
                lowerboundNode = ExpressionTreeNodeUtils.MakeConstant(0),
                upperboundNode = ExpressionTreeNodeUtils.MakeConstant(0),
                stepValue = ExpressionTreeNodeUtils.MakeConstant(1)
                  
            };
            // CaptureVariables fills the variables map of each bound, which the
            // iterator-dependency checks in CheckForLoopParallelizationConditions read.
            forLoop.lowerboundNode.CaptureVariables();
            forLoop.upperboundNode.CaptureVariables();
            forLoop.stepValue.CaptureVariables();

            return new MultiDimForLoopInfo
            {
                dim = new [] { forLoop },
                skippedDim = new ForLoop[0],
                numdims = 1,
                start = forLoop.first,
                body = forLoop.first,
                end = forLoop.last.Next,
                last = forLoop.last,
                loopType = LoopTypes.WhileLoop
            };
        }

        /// <summary>
        /// Decides whether the nest can become a kernel and how each variable must be passed. It
        /// seeds iterators and bound inputs, walks the body once, then settles every variable's
        /// classification and type. It may switch the loop to serial, or back to parallel when
        /// every dependency is a prefix sum. The result is true when num_errors is zero; the
        /// variable map is stored on the info either way.
        /// </summary>
        private static bool CheckForLoopParallelizationConditions(FunctionTransformData ftd, MultiDimForLoopInfo forLoop, bool forceParallelization)
        {
            // Local aliases for the writers; clearing the warnings on the prefix-sum path replaces
            // forLoop.warningReport, while these locals keep the old writer.
            var errorReport = forLoop.errorReport;
            var warningReport = forLoop.warningReport;
            var hintReport = forLoop.hintReport;

            // map variable name to reference node
            var referencedVariables = new Dictionary<string, ExpressionTreeNode>();
            var variableClassification = new Dictionary<string, LoopVariableClassification>();

            List<DependencyInfo> dependencyDetections = new List<DependencyInfo>();

            LineNumberRange line_number = LineNumberRange.Empty;
            // Only these four values are reset. serial_only, has_nonparallelizable_functions and
            // max_array_write_dims keep what earlier checks or the caller set.
            forLoop.num_errors = 0;
            forLoop.num_warnings = 0;
            forLoop.has_unknown_types = false;
            forLoop.dyn_memory_required = false;

            // Counts the loops already handled; Take and Skip with it split dim into those loops
            // and the rest, so the two scans below together cover every loop of the nest.
            int num_outer_loops = 0;
            // vectorized for loop variables
            foreach (var loop in forLoop.dim)
            {
                string iterator_name = loop.iteratorNode.GetVariableName();
                variableClassification[iterator_name] = LoopVariableClassification.Iterator;
                // A loop over a collection has an auxiliary variable; it is classified as
                // Collection only when scalar or a matrix of known length.
                if (loop.auxVarName != null)
                {
                    if (loop.auxVarName.TypeInfo.typeSpec == QValue.Types.QVT_SCALAR ||
                        (loop.auxVarName.TypeInfo.typeSpec == QValue.Types.QVT_MATRIX && loop.auxVarName.TypeInfo.typeLength.HasValue))
                    {
                        variableClassification[loop.auxVarName.GetVariableName()] = LoopVariableClassification.Collection;
                    }
                }

                // Variables in the lower bound and in the step become inputs of the kernel, since
                // the generated index expression reads them.
                foreach (var v in loop.lowerboundNode.Find(s => s.IsArrayIndexer() || s.IsVariableRef()).Union(loop.stepValue != null ? loop.stepValue.Find(s => s.IsArrayIndexer() || s.IsVariableRef()) : Enumerable.Empty<ExpressionTreeNode>()))
                {
                    var var_name = v.GetVariableName();
                    referencedVariables[var_name] = v;
                    variableClassification[var_name] = LoopVariableClassification.Input;
                }

                // variable iteration interdependency check
                foreach (var l in forLoop.dim)
                {
                    l.lowerboundNode.CaptureVariables();
                    l.upperboundNode.CaptureVariables();

                    if(l.stepValue != null)
                        l.stepValue.CaptureVariables();
                }

                // A bound that uses any iterator of the nest makes the iteration space
                // non-rectangular. For i = 0..n with an inner j = i..n, handling i finds i in j's
                // lower bound and counts one error.
                foreach (var l in forLoop.dim.Take(num_outer_loops))
                {
                    if (l.lowerboundNode.variables.ContainsKey(iterator_name) ||
                        l.upperboundNode.variables.ContainsKey(iterator_name) ||
                        (l.stepValue != null && l.stepValue.variables.ContainsKey(iterator_name)))
                    {
                        errorReport.WriteLine("Line {0}: {2} not possible: dependency on iterator variable `{1}`!", l.first.LineNumber, iterator_name, !forLoop.serial_only ? "parallelization" : "serialization");
                        forLoop.num_errors++;
                    }
                }

                foreach (var l in forLoop.dim.Skip(num_outer_loops))
                {
                    if (l.lowerboundNode.variables.ContainsKey(iterator_name) ||
                        l.upperboundNode.variables.ContainsKey(iterator_name) ||
                        (l.stepValue != null && l.stepValue.variables.ContainsKey(iterator_name)))
                    {
                        errorReport.WriteLine("Line {0}: {2} not possible: dependency on iterator variable `{1}`!", l.first.LineNumber, iterator_name, !forLoop.serial_only ? "parallelization" : "serialization");
                        forLoop.num_errors++;
                    }
                }

                ++num_outer_loops;
            }

            // gather all global constant variables
            foreach (var name in ftd.globalContext.Keys)
            {
                variableClassification[name] = LoopVariableClassification.GlobalConst;
            }

            // gather information about variable accesses

            foreach (var ins in InstructionList.LocalWalker(forLoop.BodyContent))
            {
                // line_number keeps the line of the last non-nop instruction visited; the
                // per-variable messages after the walk all report that line.
                if (ins.IsNop()) continue;

                line_number = ins.LineNumber;

                LoopMarker tmp_loopMarker;
                // An inner loop with its own parallel or serial marker blocks the outer rewrite,
                // unless the outer loop is forced or already serial.
                if (!forceParallelization && !forLoop.serial_only && ftd.compiler.GetLoopMarkerForInstruction(ins, out tmp_loopMarker))
                {
		            if(tmp_loopMarker.Type == MarkerTypes.ForceParallel || tmp_loopMarker.Type == MarkerTypes.ForceSerial)
		            {
                        errorReport.WriteLine("Line {0} - inner `{{!{1} for}}` prevents {2} of the outer loop.", line_number,
                            tmp_loopMarker.Type != MarkerTypes.ForceParallel ? "serial" : "parallel",
                            !forLoop.serial_only ? "parallelization" : "serialization");
                        forLoop.num_errors++;
                    }
		        }

                // Switch and nop keywords carry no expression to analyse and are exempt from the
                // keyword rule further down.
                if (ins.IsKeyword(KeywordTypes.KW_SWITCH) || ins.IsKeyword(KeywordTypes.KW_NOP))
                    continue;

                {
                    var insexpr = ins.Expr;
                    if (insexpr != null)
                    {
                        // Attribute expressions are metadata and hold no variable accesses.
                        if (insexpr.IsCodeAttribute())
                            continue;

                        // find references
                        insexpr.Visit(
                            ExpressionTreeNode.VisitingStrategy.ChildrenFirst,
                            node =>
                            {
                                switch (node.symbol.type)
                                {
                                    case SymbolTypes.VariableDecl:
                                        {
                                            // A declaration inside the body is recorded through
                                            // the same path as a plain reference, using its
                                            // declared name.
                                            string variableName = ((VariableDeclaration)node.symbol.value).variableName;
                                            ForLoopParVariableReadAccess(forLoop, referencedVariables, variableClassification,
                                                                         dependencyDetections, node, variableName, ins.LineNumber);
                                            break;
                                        }

                                    case SymbolTypes.Variable:
                                    case SymbolTypes.ArrayIndexer:
                                        {
                                            var var_name = node.GetVariableName();
                                            // The bare colon needs dynamic kernel memory; without
                                            // that setting it is an error, and with it the loop
                                            // only loses default parallelization.
                                            if (var_name == ":")
                                            {
                                                forLoop.dyn_memory_required = true;

                                                if (!ftd.compiler.Settings.EnableKernelDynamicMemory)
                                                {
                                                    errorReport.WriteLine("Line {0} - Operator `:` can not be {1}. Consider using `[a..b]` instead!", line_number, !forLoop.serial_only ? "parallelized" : "serialized");
                                                    forLoop.num_errors++;
                                                }
                                                break;
                                            }

                                            if (var_name.Length == 0) break;

                                            // The object of a member access such as a.b is not
                                            // recorded as a variable access; the member case
                                            // checks its type instead.
                                            if (node.parent != null &&
                                                node.parent.symbol.IsOperator(OperatorTypes.OP_MEMBER_ACCESS) && ReferenceEquals(node, node.parent.children[0]))
                                            {
                                                break;
                                            }

                                            // Records the first reference seen for the name, which
                                            // DependencyDetection later compares with every
                                            // further access.
                                            ForLoopParVariableReadAccess(forLoop, referencedVariables, variableClassification,
                                                                         dependencyDetections, node, var_name, ins.LineNumber);
                                            break;
                                        }

                                    case SymbolTypes.String:
                                        {
                                            // Strings may only be passed directly as function
                                            // arguments; a string under any other parent is an
                                            // error, while a string at the root of the expression
                                            // passes.
                                            if (node.parent != null && node.parent.symbol.type != SymbolTypes.Function)
                                            {
                                                errorReport.WriteLine("Line {0} - Operations involving strings can currently not be {1}!", line_number, !forLoop.serial_only ? "parallelized" : "serialized");
                                                forLoop.num_errors++;
                                            }
                                            break;
                                        }

								    case SymbolTypes.Function:
                                    {
                                        // Calls without a symbol value are not checked; the others
                                        // are checked against device, external and built-in
                                        // functions in CheckFunctionCallParallelizationConditions.
                                        if (node.symbol.value != null)
                                        {
                                            var function_name = node.GetVariableName();
                                            CheckFunctionCallParallelizationConditions(ftd, forLoop, forceParallelization, function_name, referencedVariables,
                                                node, variableClassification, line_number, warningReport, hintReport, errorReport);
                                        }
                                        break;
                                    }

                                    case SymbolTypes.MemberReference:
                                    case SymbolTypes.MemberFunction:
                                    {
                                        // The type of the object operand decides:
                                        // CheckClassParallelizationConditions accepts only untyped
                                        // objects whose fields are neither dynamic nor strings.
                                        var typeInfo = node.children[0].TypeInfo;

                                        if (!CheckClassParallelizationConditions(typeInfo))
                                        {
                                            errorReport.WriteLine("Line {0} - Operations involving objects of type `{1}` can currently not be {2}!", line_number, typeInfo.ToString(), !forLoop.serial_only ? "parallelized" : "serialized");
                                            forLoop.has_nonparallelizable_functions = true;
                                            forLoop.num_errors++;
                                        }
                                        else
                                        {
                                            if (typeInfo.typeSpec == QValue.Types.QVT_TYPEDOBJECT && node.symbol.type == SymbolTypes.MemberFunction)
                                            {
                                                IEnumerable<ReductionDefinition> defs;

                                                if (!ftd.compiler.ExpressionOptimizer.MethodExists(node.children[0].TypeInfo.GetTypedObjectInfo(),
                                                        (string) node.symbol.value, node.symbol.num_args, out defs) ||
                                                    !defs.Any(red => Compiler.IsDeviceWhereClause(red.whereClause)))
                                                {
                                                    errorReport.WriteLine("Line {0} - Method `{1}` is not a device function and can therefore not be {2}!", line_number, node.symbol.value, !forLoop.serial_only ? "parallelized" : "serialized");
                                                    forLoop.has_nonparallelizable_functions = true;
                                                    forLoop.num_errors++;
                                                }
                                            }
                                            
                                        }
                                        break;
                                    }

                                    case SymbolTypes.CellArrayConstructor:
                                    {
                                        // A cell array constructor is allowed only as the source
                                        // of an assignment to a referencer, that is, a
                                        // multi-output assignment.
                                        if (node.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && node.parent.children[0].IsReferencer())
                                            break;

                                        errorReport.WriteLine("Line {0} - Construction of cell arrays can not be {1}!", line_number, !forLoop.serial_only ? "parallelized" : "serialized");
                                        forLoop.num_errors++;
                                        break;
                                    }

                                    case SymbolTypes.Operator:
                                    {
                                        OperatorTypes op = (OperatorTypes)node.symbol.value;

                                        if (node.symbol.IsAssignmentOperator())
                                        {
                                             // Cell matrices may be assigned whole; indexing on
                                             // either side of the assignment is an error.
                                             if (node.children[1].TypeInfo.IsCellMatrixType())
                                             {
                                                 if (node.children[0].IsArrayIndexer() || node.children[0].IsArray2ndLevelIndexer() ||
                                                     node.children[1].IsArrayIndexer() || node.children[1].IsArray2ndLevelIndexer())
                                                 {
                                                    errorReport.WriteLine("Line {0} - Cell matrix assignment is not supported within a kernel function.", line_number);
                                                    forLoop.num_errors++;
                                                 }
                                             }
                                        } 
                                        else if (op == OperatorTypes.OP_LAMBDADEFSTART)
                                        {
                                            errorReport.WriteLine("Line {0} - Lambda expression definition can not be {1}. Consider placing the lambda expression outside the loop.", line_number, !forLoop.serial_only ? "parallelized" : "serialized");
                                            forLoop.num_errors++;
                                        }
                                        else if (ftd.compiler.IsStdBinaryOperator(op) || op == OperatorTypes.OP_DIVIDE || op == OperatorTypes.OP_MULTIPLY)
                                        {
                                            var nodeType = node.TypeInfo;
                                            if (nodeType.typeSpec != QValue.Types.QVT_VOID && IsDynamicallyAllocatedMatrixType(nodeType) && !ftd.compiler.Settings.EnableKernelDynamicMemory)
                                            {
                                                errorReport.WriteLine(
                                                    "Line {0} - `{1}`: {4} of {2} not possible: need to know the size of the result of type `{3}`!",
                                                    line_number, node.ToString(), Utils.ToCustomString(op), node.type.ToString(),
                                                    !forLoop.serial_only ? "parallelized" : "serialized");
                                                forLoop.num_errors++;
                                            }
                                        }
                                        break;
                                    }
                                    default:
                                        break;

                                }
                                return true;
                            });


                        // find writes
                        if (forLoop.num_errors == 0)
                        {
                            // Parent first, so an assignment logs its target as a write before the
                            // children are visited.
                            insexpr.Visit(ExpressionTreeNode.VisitingStrategy.ParentFirst, node =>
                                {
                                    switch (node.symbol.type)
                                    {
                                        case SymbolTypes.Variable:
                                        case SymbolTypes.ArrayIndexer:
                                            {
                                                string var_name = node.GetVariableName();

                                                // ignore expression in which this node is located in, as we
                                                // already detected this before
                                                if (node.parent == null
                                                    || (node.parent.symbol.type != SymbolTypes.Referencer
                                                        && (((!node.parent.symbol.IsAssignmentOperator() || node.parent.parent != null)
                                                             && !node.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && !node.parent.symbol.IsOperator(OperatorTypes.OP_MEMBER_ACCESS))
                                                            || !ReferenceEquals(node, node.parent.children[0]))))
                                                {
                                                    LogAccess(ftd.context, variableClassification, referencedVariables, dependencyDetections, node, ins, AccessModes.Read, forLoop);
                                                }

                                                break;
                                            }

                                        case SymbolTypes.Referencer:
                                            {
                                                // Every target of a multi-output assignment such as
                                                // [a, b] = f() is logged as a plain write.
                                                foreach (var dependentNode in node.children)
                                                {
                                                    LogAccess(ftd.context, variableClassification, referencedVariables, dependencyDetections, dependentNode, ins, AccessModes.Write, forLoop);
                                                }
                                                break;
                                            }

                                        case SymbolTypes.Operator:
                                            {
                                                OperatorTypes op = (OperatorTypes) node.symbol.value;
                                                switch (op)
                                                {
                                                    case OperatorTypes.OP_ASSIGN:
                                                    {
                                                        var dependentNode = node.children[0];
                                                        LogAccess(ftd.context, variableClassification, referencedVariables, dependencyDetections, dependentNode, ins, AccessModes.Write, forLoop);
                                                        break;
                                                    }

                                                    case OperatorTypes.OP_ADD_ASSIGN:
                                                    case OperatorTypes.OP_SUB_ASSIGN:
                                                    case OperatorTypes.OP_MULTIPLY_ASSIGN:
                                                    case OperatorTypes.OP_DIVIDE_ASSIGN:
                                                    case OperatorTypes.OP_POW_ASSIGN:
                                                    case OperatorTypes.OP_REMAINDER_ASSIGN:
                                                    case OperatorTypes.OP_AND_ASSIGN:
                                                    case OperatorTypes.OP_OR_ASSIGN:
                                                    case OperatorTypes.OP_XOR_ASSIGN:
                                                    case OperatorTypes.OP_SHIFTLEFT_ASSIGN:
                                                    case OperatorTypes.OP_SHIFTRIGHT_ASSIGN:
                                                    case OperatorTypes.OP_MIN_ASSIGN:
                                                    case OperatorTypes.OP_MAX_ASSIGN:
                                                    {
                                                        // Compound assignments read and write their target
                                                        // in one step; LogAccess marks them as atomic
                                                        // updates when they sit inside a nested control
                                                        // structure.
                                                        var atomicNode = node.children[0];
                                                        LogAccess(ftd.context, variableClassification, referencedVariables, dependencyDetections, atomicNode, ins, AccessModes.AtomicReadWrite, forLoop);
                                                        break;
                                                    }
                                                }
                                                break;
                                            }
                                    }
                                    return true;
                                });
                        }
                    }
                }


                if (ins.Type == InstructionTypes.II_KEYWORD)
                {
                    var keyword = ((InstructionNodes.Keyword)ins).keyword;
                    // Any other keyword in the body is an error; only switch, end, nop and memory
                    // fences are allowed.
                    if (keyword != KeywordTypes.KW_SWITCH && keyword != KeywordTypes.KW_END && keyword != KeywordTypes.KW_NOP &&
                        keyword != KeywordTypes.KW_MEMFENCE)
                    {
                        errorReport.WriteLine("Line {0} - Statement can not be {1}. Consider placing this outside the loop.", line_number, !forLoop.serial_only ? "parallelized" : "serialized");
                        forLoop.num_errors++;
                    }
                }
                else if (ins.Type == InstructionTypes.II_TRY)
                {
                    // A try block is an error and also ends the walk, so instructions after it are
                    // not analysed.
                    errorReport.WriteLine("Line {0} - try-catch blocks can not be {1}.", line_number, !forLoop.serial_only ? "parallelized" : "serialized");
                    forLoop.num_errors++;
                    break;
                }
                else if (ins.Type == InstructionTypes.II_JUMP_LOCAL || ins.Type == InstructionTypes.II_JUMP_FALSE)
                {
                    // Jumps are compared by their first target only: a jump to the instruction
                    // after the outermost loop is a break of the whole nest.
                    var branchTarget = ins.JumpTargets.First();
                    var lastForLoop = forLoop.dim[0].last;

                    if (branchTarget == lastForLoop.Next)
                    {
                        // A break of the whole nest is an error only for a forced-parallel loop;
                        // otherwise it is a warning and the loop falls back to serial, where
                        // ParallelizeMultiDimFor turns the break into a return.
                        TextWriter tw = forceParallelization ? errorReport : warningReport;

                        tw.WriteLine("Line {0} - break detected. Switching to serialization.", ftd.lineNumber);
                        if (forceParallelization)
                            forLoop.num_errors++;
                        forLoop.serial_only = true;
                    }
                    else if (forLoop.dim.Any(loop => branchTarget == loop.last.Next))
                    {
                        errorReport.Write("Line {0} - inner loop break detected. Loop cannot be {1}.", ftd.lineNumber, !forLoop.serial_only ? "parallelized" : "serialized");
                        forLoop.num_errors++;
                    }
                }
                
            }

            // remove implicitly declared variables that are no variables
            referencedVariables.Remove("$rt");
            referencedVariables.Remove("_");

            // type checking
            var dynamicReferencedVariables = new HashSet<ExpressionTreeNode>();

            bool serialization_failed = false;

            // The keys are copied first because the final step rewrites referencedVariables
            // entries inside this loop.
            foreach (var var_name in referencedVariables.Keys.ToArray())
            {
                var classification = variableClassification[var_name];

                // variables that depend on previous iterations must be also treated as inputs (non-inputs may be missed due
                // to the order in which variable declarations are generated).
                if ((classification & LoopVariableClassification.DependencyOnRead) != 0 && (classification & (LoopVariableClassification.Output | LoopVariableClassification.New)) != 0)
                    classification |= LoopVariableClassification.Dependency;

                VariableInfo varInfo;

                QTypeInfo varType;
                // Globals are looked up in the global context and all others through the compiler;
                // a name found in neither gets an unspecified type.
                if ((((classification & LoopVariableClassification.GlobalConst) != 0) ? ftd.globalContext.TryGetValue(var_name, out varInfo) : ftd.compiler.LocateVariable(var_name, out varInfo)) == true)
                {
                    varType = varInfo.TypeInfo;
                } else
                {
                    varType = QTypeInfo.Unspecified;
                }

                // A void type from the lookup is replaced by the type that the recorded reference
                // node carries, when that node is a plain variable.
                if (varType.typeSpec == QValue.Types.QVT_VOID)
                { 
                    if(referencedVariables[var_name].IsVariableRef())
                        varType = referencedVariables[var_name].TypeInfo;
                }

                // A polymorphic variable is an error, and its entry keeps the original node
                // instead of being rebuilt with class metadata.
                if (varInfo != null && (varInfo.flags & VariableInfo.Flags.IsPolymorphic) != 0)
                {
                    errorReport.WriteLine("Line {0} - `{1}`: {2} not possible because the variable is polymorphic (with type `{3}`)!", line_number, var_name, !forLoop.serial_only ? "parallelization" : "serialization", varInfo.TypeInfo.ToString());
                    forLoop.num_errors++;
                    continue;
                }

                // For variables created or reassigned in the loop, excluding iterators,
                // collections, globals and pure temporaries, what happens after the loop decides
                // whether the value must leave the kernel.
                if ((classification & (LoopVariableClassification.New | LoopVariableClassification.Reassign)) != 0)
                {
                    if ((classification & (LoopVariableClassification.Iterator | LoopVariableClassification.Collection | LoopVariableClassification.GlobalConst)) == 0 && classification != LoopVariableClassification.Temp)
                    {
                        // Matches accesses in the same list as the loop end that come after it,
                        // that is, uses after the loop.
                        Func<InstructionNode, bool> accessBeforeInstruction = access =>
                            access.List != null && access.List == forLoop.end.List &&
                            InstructionList.Distance(access, forLoop.end) < 0;
                        var firstInstanceWriteAccessInDefiningBlock = varInfo.accesses.FirstOrDefault(accessBeforeInstruction);
                        var firstAccess = firstInstanceWriteAccessInDefiningBlock;

                        // The variable becomes an Output unless its first later access is a
                        // plain fresh assignment that does not read the variable itself. Fresh
                        // assignment covers both "x = ..." and a referencer with x once on the
                        // left.
                        if (firstAccess != null &&
                            !(firstAccess.Expr != null && firstAccess.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) &&
                              firstAccess.Expr.children[0].IsVariableRefWithName(var_name) && !CodeBlock.EnumVariableAccesses(firstAccess.Expr.children[1], var_name).Any() || 
                              firstAccess.Expr != null && firstAccess.Expr.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && firstAccess.Expr.children[0].IsReferencer() &&
                              CodeBlock.EnumVariableAccesses(firstAccess.Expr.children[0], var_name).Count() == 1 && !CodeBlock.EnumVariableAccesses(firstAccess.Expr.children[1], var_name).Any()))
                        {
                            classification |= LoopVariableClassification.Output;
                            variableClassification[var_name] = classification;
                        }
                        else if ((classification & LoopVariableClassification.Output) != 0 &&
                            (classification & LoopVariableClassification.Dependency) == 0 &&
                            (ftd.function == null || 
                             ftd.function.descriptor.outArgs.All(
                                arg => 
                                    arg.name != var_name)))
                        {
                            classification &= ~LoopVariableClassification.Output;
                            variableClassification[var_name] = classification;
                        }
                        else if (firstInstanceWriteAccessInDefiningBlock != null && (classification & LoopVariableClassification.Input) == 0)
                        {
                            classification |= LoopVariableClassification.OutTemp;
                            variableClassification[var_name] = classification;
                        }
                    }
                }

                // Marks outputs that are not iterators, globals, collections or pure temporaries;
                // only these get the matrix-size check below.
                var shouldCheckType = (classification & (LoopVariableClassification.Iterator | LoopVariableClassification.GlobalConst | LoopVariableClassification.Collection)) == 0 &&
                    (classification & LoopVariableClassification.Output) != 0 && classification != LoopVariableClassification.Temp;

                // type checking
                if (varType.IsDynamic || (!varType.IsScalar() && !varType.IsMatrixType() && varType.typeSpec != QValue.Types.QVT_UNTYPEDOBJECT && varType.typeSpec != QValue.Types.QVT_CELLMATRIX && varType.typeSpec != QValue.Types.QVT_LAMBDAEXPRESSION ))
                {
                    forLoop.has_unknown_types |= varType.IsDynamic;
                    dynamicReferencedVariables.Add(referencedVariables[var_name]);
                }
                else if (varType.typeSpec != QValue.Types.QVT_VOID && varType.typeSpec == QValue.Types.QVT_LAMBDAEXPRESSION &&
                    ((FunctionTypeInfo)varType).functionType == FunctionTypes.HostFunction)
                {
                    errorReport.WriteLine("Line {0} - `{1}`: {3} not possible because `{2}` is not a device or kernel function!", line_number, var_name, varType.ToString(), !forLoop.serial_only ? "parallelization" : "serialization");
                    forLoop.num_errors++;
                }
                else
                {
                    if ((classification & LoopVariableClassification.Dependency) == LoopVariableClassification.Dependency)
                    {
                        // A dependency on a matrix of non-fixed size, or on a variable not newly
                        // created in the loop, is tolerated only for shared variables. A forced
                        // loop only warns and keeps going; any other loop switches to serial.
                        if ((varType.IsMatrixType() && !varType.IsFixedSizedMatrixType()) ||
                            (classification & LoopVariableClassification.New) == 0)
                        {
                            if ((classification & LoopVariableClassification.Shared) == 0)
                            {
                                if (forceParallelization)
                                {
                                    warningReport.WriteLine("Line {0} - `{1}`: possible data dependency detected for variable! (type `{2}`)", line_number, var_name, varType.ToString());
                                    forLoop.num_warnings++;
                                    forLoop.has_dependency_problems = true;
                                }
                                else if (!forLoop.serial_only)
                                {
                                    warningReport.WriteLine("Line {0} - `{1}`: possible data dependency detected for variable (type `{2}`)!. Switching to serialization.", line_number, var_name, varType.ToString());
                                    forLoop.num_warnings++;
                                    // serialization_failed ends up true exactly when this check
                                    // moved the loop from parallel to serial; it enables the
                                    // prefix-sum attempt below.
                                    serialization_failed |= !forLoop.serial_only;
                                    forLoop.serial_only = true;
                                }
                            }
                        }
                    }

                    // A reassigned matrix output with neither a known length nor a fixed size is
                    // an error for a forced loop and a reason to serialize otherwise.
                    if (shouldCheckType && varType.IsMatrixType() && varType.typeLength == null && varType.fixedMatrixSize == null && classification.HasFlag(LoopVariableClassification.Reassign))
                    {
                        if (forceParallelization)
                        {
                            errorReport.WriteLine("Line {0} - `{1}`: kernel functions with matrix output arguments are not supported.", line_number, var_name);
                            forLoop.num_errors++;
                        }
                        else if (!forLoop.serial_only)
                        {
                            warningReport.WriteLine("Line {0} - `{1}`: possible data dependency detected for variable (type `{2}`)!. Switching to serialization.", line_number, var_name, varType.ToString());
                            forLoop.num_warnings++;
                            serialization_failed |= !forLoop.serial_only;
                            forLoop.serial_only = true;
                        }
                    }

                    // HasFlag with both flags needs Input and Reassign together: a variable that
                    // is read and reassigned in the body must not appear in any lower or upper
                    // bound.
                    if(classification.HasFlag(LoopVariableClassification.Input | LoopVariableClassification.Reassign))
                    {
                        if(forLoop.dim.Any(dim => dim.lowerboundNode.Concat(dim.upperboundNode).Any(d =>
                        {
                            string arrayName;
                            return (d.IsArrayIndexer(out arrayName) && arrayName == var_name) || d.IsVariableRefWithName(var_name);
                        })))
                        {
                            errorReport.WriteLine("Line {0} - `{1}`: loop cannot be parallelized because the iterator ranges are overwriten from within the loop body.", line_number, var_name);
                            forLoop.num_errors++;
                        }
                    }

                    // Rebuilt as a plain variable node with the settled type and classification;
                    // ParallelizeMultiDimFor reads both from this node.
                    referencedVariables[var_name] = new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, var_name),
                                                                           varType) { metadata = new Dictionary<string, object> { { "class", classification } } };
                }
            }

            // if we found dynamic types...
	        if (dynamicReferencedVariables.Count > 0)
	        {
                // Variables written inside the body are removed, since their type is settled
                // there. If that removes them all, the full original set is reported instead, so
                // the report is never empty.
                var fixedReferencedVars = new HashSet<ExpressionTreeNode>(dynamicReferencedVariables);

			    // analyze which ones have been determined across the loop.
		        foreach (var ins in InstructionList.LocalWalker(forLoop.BodyContent))
		        {
			        if (ins.Expr != null)
			        {
				        var dfa = DataFlowAnalysisNode.ForExpression(ins.Expr);

				        // remove all the variables that can be determined by this operation from the collection
				        foreach (var output in dfa.outputs)
					        dynamicReferencedVariables.Remove(output);
			        }
		        }

		        if (dynamicReferencedVariables.Count == 0)
		        {
			        dynamicReferencedVariables = fixedReferencedVars;
		        }

                var sb = new StringBuilder();
                sb.AppendFormat("Line {0}: {1} not possible due to the type of the variables/expressions:\n", line_number, !forLoop.serial_only ? "parallelization" : "serialization");
                foreach (var v in dynamicReferencedVariables)
                {
                    // Lists the dynamically typed variables inside each reported expression; array
                    // indexers are turned into references with their local type, so A[i] lists A.
                    var vars = v.Where(v2 => v2.IsVariableRef()).Concat(v.Where(v2 => v2.IsArrayIndexer()).Select(n => ExpressionTreeNodeUtils.MakeVariableRef(n.GetVariableName(), ftd.GetLocalVariableType(n.GetVariableName())))).Distinct().Where(n => n.TypeInfo.IsDynamic).ToArray();

                    // The sublist is left out when it would just repeat the expression itself.
                    if (vars.Length == 0 || (vars.Length == 1 && vars[0].Equals(v)))
                    {
                        sb.AppendFormat("* `{0}:{1}`\n", v.ToString(), v.TypeInfo.ToString());
                    }
                    else
                    {
                        sb.AppendFormat("* `{0}:{1}` (variables: `{2}`)\n", v.ToString(), v.TypeInfo.ToString(), string.Join("`, `", vars.Select(v2 => v2.ToString() + ":" + v2.TypeInfo.ToString())));
                    }
                    
                }
                errorReport.WriteLine(sb.ToString());
                errorReport.WriteLine("Need some help for determining the type of the variables marked with type `??`.");
                // The whole type report counts as one error, however many variables it lists.
                forLoop.num_errors++;
            }

            // Dependencies get a second look only when this check forced serialization, or when
            // the loop is forced parallel.
            if (serialization_failed || forceParallelization)
            {
                if (dependencyDetections.Count > 0)
                {
                    var loopVars = referencedVariables.ToDictionary(v => v.Key, v => new LoopVariable(v.Key, v.Value.TypeInfo, variableClassification[v.Key]));
	                int prefixRedDimension = -1;
                    var prefixRedOpType = OperatorTypes.OP_INVALID;

                    // If every dependency, with the iterators rewritten to pos, is a prefix sum
                    // the scout recognizes, the loop goes back to parallel and the warnings and
                    // dependency list are cleared.
                    if (dependencyDetections.All(d =>
                        KernelDataAccessScout.RecognizePrefixSum(SubstitutePosition(d.expr1.Root, forLoop.dim), forLoop.numdims,
                                                                 ftd, loopVars, "warpsize", ref prefixRedDimension, ref prefixRedOpType)))
                    {
                        forLoop.serial_only = false;
                        forLoop.warningReport = new StringWriter();
                        forLoop.num_warnings = 0;
                        dependencyDetections.Clear();
                    }
                    else
                    {
                        // Otherwise every dependency is printed, except those on variables whose
                        // in/out bits equal plain Input, since reading an unchanged input carries
                        // no dependency.
                        foreach (var dep in dependencyDetections.Where(dep => (variableClassification[dep.targetVarName] & LoopVariableClassification.InOut) != LoopVariableClassification.Input))
                        {
                            warningReport.Write("Line {0}: {1}: ", dep.lineNumber, dep.message);
                            warningReport.Write("`{0}`", dep.expr1.ToString());
                            if (dep.expr2 != null)
                            {
                                warningReport.Write(", `{0}` (type: {1})", dep.expr2.ToString(),
                                                    (!dep.isWriteDependency ? "read dependency" : "write dependency"));
                            }
                            warningReport.WriteLine("!");
                        }
                    }
                }
            }

            // For a forced loop the note is written after any dependency lines, so it ends the
            // warning text.
            if (forceParallelization && dependencyDetections.Count > 0)
            {
                warningReport.WriteLine("**Loop is parallelized irrespective of the dependency warnings. Note that this may result in incorrect program behavior!**");
            }

            if (forLoop.num_errors == 0)
            {
                // On success the access modifiers of the function's output arguments are copied
                // onto the QTypeInfo held by the matching variable node, so the kernel arguments
                // keep them.
                if (ftd.FunctionDescriptor.outArgs != null)
                {
                    // update access_modifiers for arguments in output
                    foreach (var arg in ftd.FunctionDescriptor.outArgs)
                    {
                        ExpressionTreeNode n;
					
                        if (referencedVariables.TryGetValue(arg.name, out n))
                        {
                            var typeInfo = n.type.value as QTypeInfo;
                            if (typeInfo != null) typeInfo.access_modifier = arg.type.access_modifier;
                        }
                    }
                }
            }

	        // Stored even when errors were found; PostProcess uses it for generalization and for
	        // the variable names in its messages.
	        forLoop.variables = referencedVariables;

            return forLoop.num_errors == 0;
        }

        /// <summary>
        /// True for matrices whose size cannot be inferred or whose element count is above 64. An
        /// 8x8 result (64) stays fixed-size; an 8x9 result (72) needs dynamic memory.
        /// </summary>
        private static bool IsDynamicallyAllocatedMatrixType(QTypeInfo nodeType)
        {
            if (!nodeType.IsMatrixType()) return false;
            var dims = nodeType.InferMatrixSize();
            if (dims == null || dims.Prod() > 64)
                return true;
            return false;
        }

        /// <summary>
        /// Only untyped objects qualify, and only if no field is dynamic or a string; every other
        /// type, typed objects included, returns false.
        /// </summary>
        private static bool CheckClassParallelizationConditions(QTypeInfo typeInfo)
        {
            return typeInfo.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT
                   && typeInfo.typedObjectDef.fields.Values.All(field => !field.type.IsDynamic && field.type.typeSpec != QValue.Types.QVT_STRING);
        }

        /// <summary>
        /// Copies the expression and replaces each iterator by the kernel position: pos for one
        /// dimension, pos[k] for the k-th of several. With iterators i and j, A[i] += A[i - 1]
        /// becomes A[pos[0]] += A[pos[0] - 1]; bounds and steps are not applied.
        /// </summary>
        private static ExpressionTreeNode SubstitutePosition(ExpressionTreeNode root, ForLoop[] dim)
        {
            var dict = new Dictionary<string, ExpressionTreeNode>();

            dim.ForEach((fl, index) => dict[fl.iteratorNode.GetVariableName()] = dim.Length == 1 ? ExpressionTreeNodeUtils.MakeVariableRef("pos", QTypeInfo.Int) :
                                                             ExpressionTreeNodeUtils.MakeArrayIndExpr("pos", QTypeInfo.Int, ExpressionTreeNodeUtils.MakeConstant(index)));

			var node = root.DeepCopy();

            CodeBlock.SubstituteExpressions(dict, node, false, false);
            return node;
        }

        /// <summary>
        /// Decides whether one call in the loop body can run in a kernel. Each branch sets found
        /// and may mark dynamic memory, serialization or a non-parallelizable function. A single
        /// error is counted at the end whenever found stays false.
        /// </summary>
        private static void CheckFunctionCallParallelizationConditions(FunctionTransformData ftd, MultiDimForLoopInfo forLoop, bool forceParallelization, string function_name,
            Dictionary<string, ExpressionTreeNode> referencedVariables, ExpressionTreeNode node, Dictionary<string, LoopVariableClassification> variableClassification, LineNumberRange line_number,
            TextWriter warningReport, TextWriter hintReport, TextWriter errorReport)
        {
            // location of function
            int arg_count = node.symbol.num_args;
            bool found = false;
            bool isOwn = false;
            bool device_or_kernel_func = false;

            VariableInfo varInfo;
            ftd.compiler.LocateVariable(function_name, out varInfo);
            // A name with no variable record leaves QValue.Empty, which takes the built-in path
            // below.
            QValue function_value = varInfo == null ? QValue.Empty : varInfo.type;

            // A call whose name node gives an empty name is accepted without any check.
            if (function_name == string.Empty)
            {
                found = true;
            }
            else
            {
                if (function_value.type == QValue.Types.QVT_LAMBDAEXPRESSION || function_value.type == QValue.Types.QVT_FUNCTION)
                {
                    var functionType = (FunctionTypeInfo)Compiler.TypeInfoFromValue(function_value);
                    var descriptor = function_value.value as FunctionDescriptor;

                    // A host-function type here means a call through a function value.
                    if (functionType.functionType == FunctionTypes.HostFunction) // function pointer
                    {
                        // An unresolved descriptor or a function with closure variables is called
                        // through a pointer: the callee becomes a kernel input and only a warning
                        // is written.
                        if (descriptor == null || descriptor.HasClosureVariables())
                        {
                            warningReport.WriteLine("Line {0} - `{1}`: {2} leads to a function pointer call `{3}` due to {4}.", line_number, function_name, !forLoop.serial_only ? "Parallelization" : "Serialization",
                                function_name, descriptor != null ? string.Format("the function having closure variables (`{0}`)", string.Join("`, `", descriptor.closureVars.fields.Keys)) : "forward reference to function declaration");
                            forLoop.num_warnings++;
                            referencedVariables[function_name] = node;
                            variableClassification[function_name] = LoopVariableClassification.Input;

                        }

                        // A function not flagged Parallelizable switches the loop to serial unless
                        // the loop is forced.
                        if (descriptor != null && !descriptor.flags.HasFlag(FunctionFlags.Parallelizable) && !forceParallelization)
                        {
                            warningReport.WriteLine("Line {0} - `{1}`: possible data dependency detected for device function. Switching to serialization.", line_number, descriptor.name);
                            forLoop.num_warnings++;
                            forLoop.serial_only = true;
                        }

                        // Output arguments of dynamically sized matrix type need dynamic kernel
                        // memory; without it found stays false and the error is counted at the
                        // end.
                        if (descriptor != null && !forceParallelization && descriptor.outArgs.Any(arg => IsDynamicallyAllocatedMatrixType(arg.type)))
                        {
                            if (!ftd.compiler.Settings.EnableKernelDynamicMemory)
                            {
                                errorReport.WriteLine("Line {0} - {2} of the function `{1}` requires kernel dynamic memory to be enabled!", line_number, function_name, !forLoop.serial_only ? "Parallelization" : "Serialization");
                                found = false;
                            }
                            else
                            {
                                found = true;
                                forLoop.dyn_memory_required = true;
                                hintReport.WriteLine("Line {0}: {1} - function required dynamic memory.", line_number, descriptor.name);
                            }
                        }
                        else
                        {
                            found = true;
                        }
                    }
                    else if (Compiler.IsOptimizedFunction(function_name) && ftd.compiler.Settings.EnableKernelDynamicMemory)
                    {
                        // nested loops require kernel dynamic memory
                        found = true;
                        forLoop.dyn_memory_required = true;
                        hintReport.WriteLine("Line {0}: nested kernel function/parallel loop detected.", line_number);
                        return;
                    }

                    else if(descriptor != null && descriptor.flags.HasFlag(FunctionFlags.Lambda) && 
                        ftd.compiler.Settings.LambdaExpressionInlining != LambdaExpressionInlining.Never)
                    {
		                if (!descriptor.flags.HasFlag(FunctionFlags.Parallelizable) && !forceParallelization)
		                {
			                warningReport.WriteLine("Line {0} - `{1}`: possible data dependency detected for device function. Switching to serialization.", ftd.lineNumber, descriptor.name);
			                forLoop.num_warnings++;
			                forLoop.serial_only = true;
		                }

		                found = true;
                    }
                    else if (descriptor != null && ftd.compiler.overloadData.TryGetValue(descriptor, out var overload_info) && 
                        overload_info.reductionDefs.Any(red => Compiler.IsDeviceWhereClause(red.whereClause) && red.searchExpression.children.Length == descriptor.inArgs.Length))
                    {
                        // overloaded device function
                        found = true;
                    }
                    else
                    {
                        // Any other function of the program is rejected, and isOwn selects the
                        // message that asks for the __device__ modifier.
                        forLoop.has_nonparallelizable_functions = true;
                        isOwn = true;
                    }

                }
                else if (function_value.type == QValue.Types.QVT_EXTERNAL_FUNCTION)
                {
                    found = true;
                }
                else
                {
                    // Built-ins are looked up by name together with argument count, so an
                    // unsupported arity falls through to the other branches.
                    var bif = ftd.compiler.LookupBuiltinFunction(function_name, arg_count);

                    if (bif == null && ftd.compiler.BuiltinFunctionExists(function_name, arg_count))
                        found = true; // deprecated, but supported function
                    else
                    {
                        // Calls that match a reduction definition with a device where clause and
                        // the same argument count are accepted.
                        if (bif == null && ftd.compiler.ExpressionOptimizer.FunctionExists(function_name, node, out var reductionDefs) &&
                            reductionDefs.Any(red => Compiler.IsDeviceWhereClause(red.whereClause) && red.searchExpression.children.Length == node.children.Length))
                        {
                            found = true;
                        }
                        else if (bif == null)
                        {
                            // Unknown names get the message that the function is not known in the
                            // current context.
                            device_or_kernel_func = true;
                            found = false; // not found, special handling
                        }
                        else if ((bif.type & BuiltInFunctionFlags.HintNonParallelizable) == BuiltInFunctionFlags.HintNonParallelizable)
                        {
                            // requires static code propagation
	                        forLoop.has_nonparallelizable_functions = true;

                            found = false;
                        }
                        else
                        {
                            if ((bif.type & BuiltInFunctionFlags.IsSharedMemoryAllocationFunction) == BuiltInFunctionFlags.IsSharedMemoryAllocationFunction)
                            {
                                // A shared-memory allocation is allowed directly inside the
                                // assignment that declares a shared variable.
                                if (InSharedMemDesignatorAssignment(node))
                                {
                                    // allowed
                                    found = true;
                                }
                                else
                                {
                                    // A single vector argument is unpacked, so shared([8, 8]) is
                                    // sized like shared(8, 8).
                                    var dimConstantNode = node.children;

                                    if (node.children.Length == 1 && node.children[0].IsVectorExpr())
                                        dimConstantNode = node.children[0].children;

                                    // Multiplies the constant dimensions. A non-constant one
                                    // yields 0, and 0 stays 0: (8, 8) gives 64 and passes, (8, 9)
                                    // gives 72 and n gives 0, and both fail.
                                    var size = dimConstantNode.Aggregate(1,
                                        (val, n) => 
                                            (n.TypeInfo.constantValue != null && n.TypeInfo.constantValue.Value.type == QValue.Types.QVT_SCALAR) ?
                                            val*n.TypeInfo.constantValue.Value.ToInt32() : 0
                                    );

                                    found = size > 0 && size <= 64;

                                    if (!found)
                                    {
                                        // Without dynamic memory an error line is written here,
                                        // and the final error line is added too, since found stays
                                        // false.
                                        if (!ftd.compiler.Settings.EnableKernelDynamicMemory)
                                        {
                                            errorReport.WriteLine("Line {0} - Function `{1}` requires exactly one constant argument for {2}!", line_number, function_name, !forLoop.serial_only ? "parallelization" : "serialization");
                                        }
                                        else
                                        {
                                            found = true;
                                            forLoop.dyn_memory_required = true;
                                            hintReport.WriteLine("Line {0}: {1} - dynamic memory allocation function.", line_number, bif.name);
                                        }
                                    }
                                }
                            }
                            else if ((bif.type & BuiltInFunctionFlags.UseDynamicKernelMemory) == BuiltInFunctionFlags.UseDynamicKernelMemory)
                            {
                                if (!ftd.compiler.Settings.EnableKernelDynamicMemory)
                                {
                                    errorReport.WriteLine("Line {0} - {2} of the function `{1}` requires kernel dynamic memory to be enabled!", line_number, function_name, !forLoop.serial_only ? "Parallelization" : "Serialization");
                                    found = false;
                                }
                                else
                                {
                                    found = true;
                                    forLoop.dyn_memory_required = true;
                                    hintReport.WriteLine("Line {0}: {1} - function required dynamic memory.", line_number, bif.name);
                                }
                            }
                            else if (function_name == "parallel_do" || function_name == "serial_do")
                            {
                                hintReport.WriteLine("Line {0}: nested kernel function call requires `{{!parallel for}}` or `{{!serial for}}`.", line_number);
                                forLoop.dyn_memory_required = true;
                                found = true;
                            }
                            // A parallelizable built-in that a kernel generator implements (the
                            // supported functions of the first branch above): linspace or maxdim
                            // have no kernel version, so their loop stays serial.
                            else if ((bif.type & BuiltInFunctionFlags.Parallelizable) == BuiltInFunctionFlags.Parallelizable
                                && ftd.compiler.BuiltinFunctionExists(function_name, arg_count))
                                found = true; // parallelizable function
                        }
                    }
                }
            }

            // One error per rejected call, with a message chosen by whether the function is one of
            // the program's own or unknown.
            if (!found)
            {
                errorReport.WriteLine(!isOwn ? (!device_or_kernel_func ? "Line {0} - Function call `{1}` can not be {2}!" : "Line {0} - Function call `{1}` can not be {2}! The function is not known in the current context.") : "Line {0} - Function call `{1}` can not be {2}! Check if the function is declared with the __device__ modifier!",
                    line_number, function_name, !forLoop.serial_only ? "parallelized" : "serialized");
                forLoop.num_errors++;
            }
        }

        /// <summary>
        /// True when the expression containing node is rooted at an assignment to a declaration
        /// with the shared access modifier; a node at the root itself returns false.
        /// </summary>
        private static bool InSharedMemDesignatorAssignment(ExpressionTreeNode node)
        {
            if (node.parent != null)
            {
                ExpressionTreeNode assignment = node.Root;

                if (assignment.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && assignment.children[0].IsVariableDecl() &&
                    ((assignment.children[0].TypeInfo.access_modifier & AccessModifiers.shared) > 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called from the reads pass for each declaration and variable reference. It stores the
        /// first node seen per name, which DependencyDetection uses as the reference access. For
        /// array assignment targets it checks how the iterators are spread over the indices.
        /// </summary>
        private static void ForLoopParVariableReadAccess(MultiDimForLoopInfo forLoop, IDictionary<string, ExpressionTreeNode> referencedVariables, IDictionary<string, LoopVariableClassification> variableClassification, ICollection<DependencyInfo> dependencies,
            ExpressionTreeNode node, string var_name, LineNumberRange lineNumber)
        {
            if (!referencedVariables.ContainsKey(var_name))
                referencedVariables[var_name] = node;

            // Names not yet seen start as NotSet, so the first array target below can be made an
            // Output.
            var classification = !variableClassification.ContainsKey(var_name) ? LoopVariableClassification.NotSet : variableClassification[var_name];
            // Read before any update: when the variable already had DependencyOnRead, no second
            // dependency record is added for it.
            var allowsLoopCarriedDep = classification.HasFlag(LoopVariableClassification.DependencyOnRead);
            // True only for the direct left operand of OP_ASSIGN; compound assignments and
            // referencer targets do not count here.
            var isObject = node.parent != null && node.parent.symbol.IsOperator(OperatorTypes.OP_ASSIGN) && ReferenceEquals(node, node.parent.children[0]);

            if (isObject && node.symbol.type == SymbolTypes.ArrayIndexer)
            {
                if (classification == LoopVariableClassification.NotSet)
                    classification |= LoopVariableClassification.Output;

                // Targets with each iterator as its own bare index, such as A[i, j] in a 2-dim
                // nest, need no further look. Any other target is scanned by counting iterator
                // occurrences per index.
                if (!AllIteratorsInDifferentIndices(forLoop, variableClassification, node))
                {
                    var iteratorUsedCounters = new int[node.children.Length];
                    var totalIteratorCount = 0;
                    bool well_formed = false;

                    // The scan stops early once the variable already carries Dependency. Counts
                    // add up per index across iterators, so an index that already held another
                    // iterator is flagged when a second one shows up. In a 2-dim nest A[i*n + j]
                    // is flagged this way.
                    for (int dim = 0; dim < forLoop.numdims && (classification & LoopVariableClassification.Dependency) == 0; ++dim)
                    {
                        var iterator_name = forLoop.dim[dim].iteratorNode.GetVariableName();
                        var foundIteratorCount = 0;

                        for (int i = 0; i < node.children.Length && (classification & LoopVariableClassification.Dependency) == 0; ++i)
                        {
                            var count = node.children[i].Find(p => p.IsVariableRefWithName(iterator_name)).Count();
                            iteratorUsedCounters[i] += count;

                            foundIteratorCount += count;
                            if (iteratorUsedCounters[i] > count && count > 0)
                                classification |= LoopVariableClassification.DependencyOnRead;
                        }

                        // well_formed becomes true when some iterator occurs zero times or more
                        // than once. With one dimension, A[2*i] passes, A[i + i] is flagged, and
                        // A[0] is flagged because no iterator occurs at all.
                        if (foundIteratorCount != 1)
                            well_formed = true;

                        totalIteratorCount += foundIteratorCount;
                    }

                    if (totalIteratorCount > 0 && well_formed)
                    {
                        classification |= LoopVariableClassification.DependencyOnRead;
                    }
                    else if (totalIteratorCount == 0)
                    {
                        classification |= LoopVariableClassification.DependencyOnRead;
                    }
                }
            }
            else if (isObject && node.symbol.type == SymbolTypes.VariableDecl && ((node.TypeInfo.access_modifier & AccessModifiers.shared) > 0))
            {
                classification |= LoopVariableClassification.Shared;
            }

            // Shared variables are exempt, since all positions write to the same shared memory on
            // purpose.
            if (!allowsLoopCarriedDep && (classification & LoopVariableClassification.DependencyOnRead) != 0 && ((classification & LoopVariableClassification.Shared) == 0))
            {
                dependencies.Add(new DependencyInfo
                {
                    lineNumber = lineNumber,
                    targetVarName = var_name,
                    expr1 = node,
                    isWriteDependency = true,
                    message = "All iterator variables are expected to appear in different indices, otherwise a potential write dependency occurs",
                });
            }

            variableClassification[var_name] = classification;
        }

        /// <summary>
        /// Called from the writes pass for each access. It updates the variable's classification
        /// according to whether the access reads, writes or atomically updates it. It then compares
        /// the access with the first recorded reference and, if they differ, records a dependency
        /// and adds Dependency or DependencyOnRead.
        /// </summary>
        private static void LogAccess(Compiler.Context context, Dictionary<string, LoopVariableClassification> variableClassification, Dictionary<string, ExpressionTreeNode> variables, ICollection<DependencyInfo> dependencyDetections,
            ExpressionTreeNode node, InstructionNode instructionNode, AccessModes mode, MultiDimForLoopInfo forLoop)
        {
            switch (node.symbol.type)
            {
                case SymbolTypes.ArrayIndexer:
                case SymbolTypes.CellArrayConstructor:
                case SymbolTypes.Variable:
                case SymbolTypes.VariableDecl:
                    break;

                default:
                    return;
            }

            var var_name = node.GetVariableName();
            // Accesses without a name, the colon operator and the discard name are not tracked.
            if (var_name == string.Empty || var_name == ":" || var_name == "_")
                return;

            DependencyInfo dependencyInfo;
            // Relies on the reads pass having stored a classification for this name.
            var classification = variableClassification[var_name];
            switch (mode)
            {
                case AccessModes.Read:
                    {
			            // A read of a variable not created in the loop makes it an input that may
			            // carry a value from the previous iteration.
			            if((classification & LoopVariableClassification.New) == 0)
			                classification |= LoopVariableClassification.Input | LoopVariableClassification.PrevItDependency;

                        // A plain read of a variable that is updated atomically elsewhere, and is
                        // neither new nor shared, is a dependency; indexed reads are exempt only
                        // when an index is a bare iterator.
                        if (((classification & LoopVariableClassification.AtomicUpdate) != 0) &&
                            (classification & (LoopVariableClassification.New | LoopVariableClassification.Shared)) == 0)
                        {
                            if (node.symbol.type == SymbolTypes.Variable ||
                                node.symbol.type == SymbolTypes.VariableDecl ||
                                (node.symbol.type == SymbolTypes.ArrayIndexer && !node.children.Any(n => HasIterator(n, variableClassification))))
                            {
                                classification |= LoopVariableClassification.Dependency;
                                dependencyDetections.Add(new DependencyInfo
                                {
                                    lineNumber = instructionNode.LineNumber,
                                    targetVarName = var_name,
                                    expr1 = node,
                                    message = "Dependency between variables in different iterations of the loop",
                                    isWriteDependency = true,
                                });
                            }
                        }
                        break;
                    }
                case AccessModes.AtomicReadWrite:
                    {
                        // Compound updates inside a nested control structure, such as an if,
                        // become AtomicUpdate; those directly in a for-loop body do not.
                        if (instructionNode.ControlStructure.Type != ControlStructureTypes.ForLoop)
                            classification |= LoopVariableClassification.AtomicUpdate;
                        if ((classification & LoopVariableClassification.New) == 0)
                            classification |= LoopVariableClassification.Input;
                        if ((classification & LoopVariableClassification.Input) != 0)
                            classification |= LoopVariableClassification.Output;

                        if (node.symbol.type == SymbolTypes.ArrayIndexer)
                            forLoop.max_array_write_dims = Math.Max(forLoop.max_array_write_dims, GetArrayDims(node, context));

                        break;
                    }
                case AccessModes.Write:
                    {
                        bool inConditionalBlock;

                        // On the first write of an unseen variable, a write inside a conditional
                        // block means the earlier value can survive into later iterations.
                        if (classification == LoopVariableClassification.NotSet)
                        {
                            if (IsInsideConditionalBlock(forLoop, instructionNode, out inConditionalBlock))
                            {
                                classification = LoopVariableClassification.PrevItDependency;
                            }
                            else if (!inConditionalBlock)
                            {
                                // local variables defined before the loop should be also handled as inputs
                                if (context[var_name].definingInstruction != null && ReferenceEquals(forLoop.body.List, context[var_name].definingInstruction.List) &&
                                    InstructionList.Distance(context[var_name].definingInstruction, forLoop.body) > 0)
                                {
                                    classification = LoopVariableClassification.Input;
                                }
                            }
                        }

                        // Writing a whole in/out variable, not an element of it, marks it as
                        // reassigned.
                        if (node.symbol.type == SymbolTypes.Variable && (classification & LoopVariableClassification.InOut) != 0)
                        {
                            classification |= LoopVariableClassification.Reassign;
                        }

                        // A variable written without being an input is created by the loop, and
                        // reads that follow it are not inputs.
                        if ((classification & LoopVariableClassification.Input) == 0)
                        {
                            if (node.symbol.type == SymbolTypes.Variable || node.symbol.type == SymbolTypes.VariableDecl)
                                classification |= LoopVariableClassification.New;
                        }

                        var varInfo = context[var_name];
                        var varType = varInfo.TypeInfo;

                        if (node.symbol.type != SymbolTypes.Variable && node.symbol.type != SymbolTypes.VariableDecl && IsDynamicallyAllocatedMatrixType(varType))
                        {
                            classification |= LoopVariableClassification.Output;
                        } 
                        else if (node.symbol.type == SymbolTypes.Variable || node.symbol.type == SymbolTypes.VariableDecl)
                        {
                            if ((classification & LoopVariableClassification.PrevItDependency) != 0 && ((classification & (LoopVariableClassification.New | LoopVariableClassification.Shared)) == 0)) 
                            {
                                classification |= LoopVariableClassification.Output | LoopVariableClassification.Dependency;

                                if ((classification & LoopVariableClassification.Input) != 0)
                                    classification &= ~LoopVariableClassification.New;

                                dependencyDetections.Add(new DependencyInfo
                                {
                                    lineNumber = instructionNode.LineNumber,
                                    targetVarName = var_name,
                                    expr1 = node,
                                    message = "Dependency between variables in different iterations of the loop",
                                    isWriteDependency = true,
                                });
                            }
                        }

                        if (node.symbol.type == SymbolTypes.ArrayIndexer)
                            forLoop.max_array_write_dims = Math.Max(forLoop.max_array_write_dims, GetArrayDims(node, context));

                        // Whole assignments of big matrices or of pointers need dynamic kernel
                        // memory; the hint gives the inferred size or says that none could be
                        // inferred.
                        if (node.symbol.type == SymbolTypes.Variable)
                        {
                            if (IsDynamicallyAllocatedMatrixType(node.TypeInfo) || node.TypeInfo.IsPointer)
                            {
                                forLoop.dyn_memory_required = true;
                                forLoop.hintReport.WriteLine("Line {0} - assignment to `{1}` requires dynamic kernel memory. {2}", 
                                    instructionNode.LineNumber, node.GetVariableName(),
                                    node.TypeInfo.InferMatrixSize() == null ? " Could not statically determine the array size. This issue may be solved by using generic functions." : 
                                        " The array size " + String.Join("x", node.TypeInfo.InferMatrixSize()) + " exceeds the internal threshold");
                            }
                        }
                    }
                    break;
            }

            // Compares this access with the first one recorded. For a compound assignment the
            // record is kept only when the variable also appears on the right: A[k] += 1 alone is
            // skipped, A[k] += A[j] is recorded.
            if ((classification & LoopVariableClassification.InOut) != 0 && DependencyDetection(forLoop, variableClassification, variables, node, instructionNode.LineNumber, out dependencyInfo))
            {
                var atomicChild = node.parent?.symbol.IsAtomicAssignmentOperator() ?? false;
                var atomicChildUse = atomicChild && node.parent.children[1].Any(n => (n.symbol.type == SymbolTypes.ArrayIndexer || n.symbol.type == SymbolTypes.Variable) && n.GetVariableName() == var_name);
                if (!atomicChild || atomicChildUse)
                {
                    // Write and AtomicReadWrite both hold the Write bit and count as write
                    // dependencies; plain reads give DependencyOnRead.
                    dependencyInfo.isWriteDependency = ((int)mode & (int)AccessModes.Write) > 0;
                    if (dependencyInfo.isWriteDependency)
                        classification |= LoopVariableClassification.Dependency;
                    else 
                        classification |= LoopVariableClassification.DependencyOnRead;
                    dependencyDetections.Add(dependencyInfo);
                }
            }

            variableClassification[var_name] = classification;
        }

        /// <summary>
        /// Counts the index positions of an array access. Without ranges, several indices count as
        /// such and a single vector index counts its length, so A[p] with p a vec2 gives 2.
        /// Otherwise the declared maximum dimensions of the variable are used, then the child
        /// count.
        /// </summary>
        private static int GetArrayDims(ExpressionTreeNode node, Compiler.Context context)
        {
            if (!node.Any(c => c.symbol.IsOperator(OperatorTypes.OP_DOTDOT)))
            {
                if (node.children.Length > 1)
                    return node.children.Length;

                if (node.children.Length == 1 && node.children[0].TypeInfo.IsVecXType())
                    return node.children[0].TypeInfo.typeLength.Value;
            }

            VariableInfo varInfo;
            if (context.TryGetValue(node.GetVariableName(), out varInfo))
            {
                return varInfo.TypeInfo.max_dims;
            }

            return node.children.Length;
        }

        /// <summary>
        /// True when node sits in a conditional part of the loop body: an if, or the non-head part
        /// of a nested for, while or switch, below the innermost loop of the nest. An if whose
        /// condition equals the expression built from the skipped loops does not count and sets
        /// loopInitInstruction.
        /// </summary>
        private static bool IsInsideConditionalBlock(MultiDimForLoopInfo forLoop, InstructionNode node, out bool loopInitInstruction)
        {
            // The innermost loop's body decides where the conditional region starts.
            var loopHead = forLoop.dim.Last().Body.first.ControlStructure;

            loopInitInstruction = false;

            // Built only when skipped loops exist: (k - lb) for each skipped loop, with the next
            // factor multiplied in, using the literal when a lower bound is a constant integer.
            var skippedIndicesExpr = new Lazy<ExpressionTreeNode>(() =>
                {
                    var expr = new PostFixExpressionBuilder();

                    if (forLoop.skippedDim.Length == 0)
                        expr.constant(1);
                    else
                    {
                        foreach (var l in forLoop.skippedDim)
                        {
                            int val;
                            expr.val(l.iteratorNode);
                            if (l.lowerboundNode.IsConstantInt(out val))
                            {
                                expr.constant(val);
                            }
                            else
                            {
                                expr.val(l.lowerboundNode);
                            }
                            expr.op(OperatorTypes.OP_SUB);

                            if (!ReferenceEquals(l, forLoop.skippedDim[0]))
                            {
                                expr.op(OperatorTypes.OP_MULTIPLY);
                            }
                        }
                    }

                    return ((ExpressionTreeNode)expr).MakeTypeless();
                }
            );

            // reached a parallel loop node before the instruction => no conditioned block
            for (var structure = loopHead; structure != null; structure = structure.parent)
            {
                if (ReferenceEquals(structure, node.ControlStructure))
                    return false;
            }

            // check control structures containing the node
            for (var structure = node.ControlStructure; !ReferenceEquals(structure, loopHead) && structure != null; structure = structure.parent)
            {
                bool loopInitInstruction2 = false;

                if (structure.Type == ControlStructureTypes.ForLoop || structure.Type == ControlStructureTypes.WhileLoop || structure.Type == ControlStructureTypes.Switch)
                {
                    // The head instruction of a nested loop or switch runs on every iteration, so
                    // only the instructions after it count as conditional.
                    if (!ReferenceEquals(node, structure.first))
                    {
                        return true;
                    }
                }
                if (structure.Type == ControlStructureTypes.If)
                {
                    // With no skipped loops every if is conditional; the assignment inside the
                    // condition records whether the if matched the skipped-loop expression.
                    if (forLoop.skippedDim.Length == 0 || 
                        !(loopInitInstruction2 = ((If) structure).IfBlock.Condition.MakeTypeless().Equals(skippedIndicesExpr.Value, false)))
                    {
                        return true;
                    }
                }
                loopInitInstruction |= loopInitInstruction2;
            }

            return false;
        }

        /// <summary>
        /// Compares an access with the first reference recorded for the same variable and returns
        /// true with a DependencyInfo when they may touch different iterations' data. The checks
        /// run in order: same node, exempt classes, dimension calls, fixed vectors, access kind,
        /// iterator-ordered indices, then each index pair.
        /// </summary>
        private static bool DependencyDetection(MultiDimForLoopInfo mdForLoop, IDictionary<string, LoopVariableClassification> variableClassification, IDictionary<string, ExpressionTreeNode> variables, ExpressionTreeNode node, LineNumberRange lineNumber, out DependencyInfo dependencyInfo)
        {
            var var_name = node.GetVariableName();
            var tmp_in = variables[var_name];

            dependencyInfo = null;

            if(node.Equals(tmp_in))
                return false;

            // A classification that has the flag with value 4096 set ends the check with no
            // dependency reported.
            if(((int)variableClassification[var_name] & 4096) > 0)
                return false;

            // do not analyze arguments of dimensions :)
		    if (ExpressionTreeNodeUtils.IsArgOfDimensionsFunction(node))
		        return false;

	        // Whole fixed-length vectors held in plain variables are not checked.
	        if (tmp_in.symbol.type == SymbolTypes.Variable && tmp_in.TypeInfo.IsFixedLengthVectorType())
		        return false;

		    // Accesses of different kinds or arity count as dependencies: x read as x and later
		    // written as x[i], or A[i] against A[i, j].
		    if (node.symbol.type != SymbolTypes.ArrayIndexer || tmp_in.symbol.type != SymbolTypes.ArrayIndexer || node.children.Length != tmp_in.children.Length)
            {
                dependencyInfo = new DependencyInfo
                    {
                        lineNumber = lineNumber,
                        targetVarName = var_name,
                        expr1 = node,
                        expr2 = tmp_in,
                        message = "Variable is accessed in different ways"
                    };
                return true;
            }



            // An index contains a loop iterator when any variable access inside it is classified
            // as Iterator.
            Predicate<ExpressionTreeNode> containsLoopIterator = e => CodeBlock.EnumVariableAccesses(e, null).Any(n => HasIterator(n, variableClassification));

		    // More indices than loops, with the leading ones exactly the iterators in order, is
		    // independent: A[i, j, k] in a 2-dim nest over i and j passes.
		    if (node.symbol.type == SymbolTypes.ArrayIndexer && node.children.Length > mdForLoop.dim.Length && AllIteratorsInDifferentIndices(mdForLoop, variableClassification, node, true))
		    {
			    return false;
		    }

            for (int i = 0; i < node.children.Length; ++i)
            {
                var inIndex = node.children[i];
                var outIndex = tmp_in.children[i];

                // A constant index against a non-constant one may alias across iterations: A[0]
                // against A[i] is reported.
                if (IsConstantIndex(inIndex) ^ IsConstantIndex(outIndex))
                {
                    dependencyInfo = new DependencyInfo
                        {
                            lineNumber = lineNumber,
                            targetVarName = var_name,
                            expr1 = node,
                            expr2 = tmp_in,
                            message = string.Format("Indices `{0}` and `{1}` are not compatible (one is constant, the other is non-constant), which may possibly correspond to a dependency", inIndex.ToString(),outIndex.ToString()),
                        };
                    return true;
                }

                // if one of the indices contains an iterator variable then both expressions must be syntactically equal ($i*M+$j) <-> (a|[$i*M+$j])
                if (containsLoopIterator(inIndex) || containsLoopIterator(outIndex))
                {
                    if (!inIndex.Equals(outIndex))
                    {
                        dependencyInfo = new DependencyInfo
                            {
                                lineNumber = lineNumber,
                                targetVarName = var_name,
                                expr1 = node,
                                expr2 = tmp_in,
                                message = string.Format("Indices `{0}` and `{1}` are not compatible (an iterator index appears but the expressions are not equal), which may possibly correspond to a dependency", inIndex.ToString(), outIndex.ToString()),
                            };
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// In order mode, the first dim.Length indices must be the iterators themselves in loop
        /// order. Otherwise it counts the distinct bare-iterator indices, ignoring types, and
        /// compares that count with numdims: A[j, i] passes for a 2-dim nest, A[i, i] gives 1 and
        /// fails.
        /// </summary>
        private static bool AllIteratorsInDifferentIndices(MultiDimForLoopInfo mdForLoop, IDictionary<string, LoopVariableClassification> variableClassification, ExpressionTreeNode node, bool in_order = false)
        {
			if (in_order)
			{
				if (node.children.Length < mdForLoop.dim.Length)
					return false;

				for (int i = 0; i < mdForLoop.dim.Length; ++i)
				{
					if (!node.children[i].IsVariableRefWithName(mdForLoop.dim[i].iteratorNode.GetVariableName()))
						return false;
				}

				return true;
			}

            return node.children.Where(ind => HasIterator(ind, variableClassification)).Distinct(new TypelessExpressionTreeNodeEqualityComparer()).Count() == mdForLoop.numdims;
        }

        /// <summary>
        /// Only a bare variable reference or declaration counts; an expression such as i + 1 is not
        /// an iterator here.
        /// </summary>
        private static bool HasIterator(ExpressionTreeNode n, IDictionary<string, LoopVariableClassification> variableClassification)
        {
            string variableName, varDefName;
            LoopVariableClassification variableClass;
            return (n.IsVariableRef(out variableName) || n.IsVariableDecl(out variableName, out varDefName)) && 
                variableClassification.TryGetValue(variableName, out variableClass) && variableClass.HasFlag(LoopVariableClassification.Iterator);
        }

        /// <summary>
        /// Scalar-typed indices count as constant, and so does a range whose ends are both
        /// constant.
        /// </summary>
        private static bool IsConstantIndex(ExpressionTreeNode node)
        {
            return node.type.type == QValue.Types.QVT_SCALAR || (node.symbol.IsOperator(OperatorTypes.OP_DOTDOT) || node.symbol.IsOperator(OperatorTypes.OP_DOTDOT)) && node.children.All(IsConstantIndex);
        }

        /// <summary>
        /// Turns a checked loop into a generated kernel function. It chooses a kernel name, sorts
        /// the variables into inputs, outputs, closure fields and output temporaries, and builds
        /// the descriptor. It moves the body into the kernel and adds the launch call that assigns
        /// the outputs. Then it replaces the loop and compiles the kernel under its own context.
        /// </summary>
        private void ParallelizeMultiDimFor(FunctionTransformData ftd, MultiDimForLoopInfo match, CodeAttribute attributes)
        {
            var line_number = match.start.LineNumber;

            ShowParallelizationMessage(ftd, match, line_number);

            // kernel function name
            string kernel_name = null;
            // A code attribute named loop just before the loop supplies the name. Any other
            // attribute there leaves the name null, and only an instruction that is not an
            // attribute gives forloop_line plus the start line.
            if (match.start.Previous != null && !match.start.Previous.IsNop() && match.start.Previous.Type == InstructionTypes.II_EXPRESSION && match.start.Previous.Expr.IsCodeAttribute())
            {
                var prevCodeAttribute = new CodeAttribute(match.start.Previous.Expr);
                if (prevCodeAttribute.name == "loop")
                {
                    kernel_name = (string) prevCodeAttribute.@params["name"];
                }
            }
            else
            {
                kernel_name = string.Format("forloop_line{0}", line_number.start);
            }

            kernel_name = ftd.compiler.GenerateUniqueKernelName(kernel_name);

            // create new kernel
            var generated_kernel_block = new InstructionList();

            // The body is moved out of this list, so the function's code block is used as an
            // InstructionList.
            var parentCodeBlock = (InstructionList)ftd.codeBlock;

            var iterator_names = new string[match.numdims];
            for (int i = 0; i < match.numdims; ++i)
            {
                iterator_names[i] = match.dim[i].iteratorNode.GetVariableName();
            }


            var input_argument_names = new List<string>();
            var output_argument_names = new List<string>();
            var closure_argument_names = new List<string>();
            var output_temp_names = new List<string>();
            // OutTemp variables are declared after the launch. Reassigned matrices and variables
            // that are non-scalar or from another context go out as outputs or in as inputs. A
            // matrix written only by index is passed as an input, not returned, and unclassified
            // non-iterators become closure fields. Scalars defined in the current context go out
            // as outputs or in as inputs.
            match.variables.Keys.ForEach(v =>
                {
                    var classification = (LoopVariableClassification) (match.variables[v].metadata)["class"];
                    // Input: read (bit 1 or 2) and not an iterator, global, temp, new or shared
                    // variable. Output: bit 2, and not an iterator, global, shared variable or
                    // temp. Bits 4 and 4096 mean referenced, and bit 256 (OutTemp) means an output temporary.
                    var isInput = (classification & (LoopVariableClassification.Iterator | LoopVariableClassification.GlobalConst)) == 0 && (classification & LoopVariableClassification.InOut) != 0 &&
                        classification != LoopVariableClassification.Temp && (classification & (LoopVariableClassification.New | LoopVariableClassification.Shared)) == 0;
                    var isOutput = (classification & (LoopVariableClassification.Iterator | LoopVariableClassification.GlobalConst | LoopVariableClassification.Shared)) == 0 &&
                        (classification & LoopVariableClassification.Output) != 0 && classification != LoopVariableClassification.Temp;

                    var isReferenced = (classification & (LoopVariableClassification.Shared | LoopVariableClassification.New)) != 0;
                    var isOutTemp = (classification & LoopVariableClassification.OutTemp) != 0;

                    if (isOutTemp)
                        output_temp_names.Add(v);
                    else
                    {
                        VariableInfo varInfo;

                        if(!ftd.compiler.LocateVariable(v, out varInfo) || varInfo.definingContext != ftd.context || !AllowReturningValueByOutputArguments(varInfo.TypeInfo))
                        {
		                    // allow lhs matrix assignments and temp output                     
		                    if (varInfo.TypeInfo.IsMatrixType() && classification.HasFlag(LoopVariableClassification.Reassign))
		                    {
			                    if (isOutput)
			                    {
				                    output_argument_names.Add(v);
			                    }
			                    else if (isInput)
			                    {
				                    input_argument_names.Add(v);
			                    }
                            }
		                    else if (varInfo.type.type != QValue.Types.QVT_EXTERNAL_FUNCTION)
		                    {
			                    if (isOutput && !varInfo.TypeInfo.IsMatrixType())
			                    {
				                    output_argument_names.Add(v);
			                    }
			                    else if (isInput)
			                    {
				                    input_argument_names.Add(v);
                                } 
                                else if (!isReferenced && !classification.HasFlag(LoopVariableClassification.Iterator))
			                    {
				                    closure_argument_names.Add(v);
			                    }
                            }
                        } 
                        else if (isOutput)
	                    {
                            output_argument_names.Add(v);
                        }
                        else if (isInput)
                        {
                            input_argument_names.Add(v);
                        }
                    }
                }
            );

            // CUDA currently supports up to 256 argument -> spill off other arguments into closure
            while (input_argument_names.Count > 256 - 2)
            {
                var tmpName = input_argument_names[input_argument_names.Count - 1];
                input_argument_names.RemoveAt(input_argument_names.Count - 1);
                closure_argument_names.Add(tmpName);
            }

            // Input slots get one extra entry, which is filled with the pos argument after the
            // loop below.
            var parKernFuncDescriptor = new FunctionDescriptor
                {
                    name = string.Format("{0}_kernel", kernel_name),
                    contextName = ftd.function != null ? Compiler.BuildContextName(ftd.function.descriptor.contextName, ftd.function.descriptor.name) : String.Empty, 
                    functionType = FunctionTypes.KernelFunction,
                    declaring_module = ftd.moduleName,
                    flags = FunctionFlags.None,
                    inArgs = new ArgumentDecl[input_argument_names.Count+1],
                    outArgs = new ArgumentDecl[output_argument_names.Count],
                    typeArgs = new TypeParameter[0],
                    closureVars = ftd.compiler.GenerateClosureVarDescriptor()
                };

            Dictionary<string, String> variableMapping = new Dictionary<string, string>();
            Dictionary<string, Compiler.VariableInfo> addedVariables = new Dictionary<string, Compiler.VariableInfo>();

            // Argument types are copied so later changes to the kernel's arguments leave the
            // host-side types alone.
            for (int i = 0; i < input_argument_names.Count; ++i)
            {
                var input_name = input_argument_names[i];
                var value = match.variables[input_name];
                var arg = new ArgumentDecl(input_name, value.TypeInfo.Copy());
                var classification = (LoopVariableClassification) (value.metadata)["class"];

                if (arg.type.typeSpec != QValue.Types.QVT_VOID && arg.type.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT)
                {
                    arg.type.flags |= QTypeInfo.Flags.None;
                }

                // Special argument names get a unique local name. The mapping renames them in the
                // moved body, match.variables is re-keyed, and the cloned variable info is added
                // to the kernel context later.
                if (KernelFunctionDefs.IsSpecialArg(arg))
                {
                    var newName = Utils_II.GetUniqueName(new HashSet<string>(ftd.localVariables.Keys), arg.name, null);

                    var varInfo = (Compiler.VariableInfo)ftd.localVariables[arg.name].Clone();
                    varInfo.name = newName;
                    addedVariables.Add(newName, varInfo);

                    variableMapping[arg.name] = newName;
                    match.variables[arg.name] = ExpressionTreeNodeUtils.MakeVariableRef(newName, arg.type);
                    match.variables.RenameKey(arg.name, newName);
                    arg.name = newName;
                }
                parKernFuncDescriptor.inArgs[i] = arg;
            }
            // The last input argument holds the position in the iteration space: a vector with one
            // element per dimension.
            parKernFuncDescriptor.inArgs[input_argument_names.Count] = new ArgumentDecl("pos", TypeUtils.VectorType(match.numdims, true));

            // Each output is also declared as a closure field whose flags add 2 for an Input and 1
            // for an Output, so an accumulated sum gets 3.
            for (int i = 0; i < output_argument_names.Count; ++i)
            {
                var expr = match.variables[output_argument_names[i]];
                var arg = new ArgumentDecl()
                    {
                        name = output_argument_names[i],
                        type = expr.TypeInfo.Copy()
                    };

                parKernFuncDescriptor.outArgs[i] = arg;

                var classification = (LoopVariableClassification)(match.variables[arg.name].metadata)["class"];
                var field = new TypedFieldInfo(arg.name, arg.type);
                field.flags = (TypedFieldFlags)(((classification & LoopVariableClassification.Input) != 0 ? 2 : 0) | ((classification & LoopVariableClassification.Output) != 0 ? 1 : 0));
                parKernFuncDescriptor.closureVars.AddField(field);
            }

            foreach (var name in closure_argument_names)
            {
                var value = match.variables[name];
                var arg = new ArgumentDecl()
                    {
                        name = name,
                        type = value.TypeInfo.Copy()
                    };

                parKernFuncDescriptor.closureVars.AddField(new TypedFieldInfo(arg.name, arg.type));
            }

            // The kernel is registered in the current context as a lambda-expression value, before
            // the call that names it is compiled.
            parKernFuncDescriptor.typeInfo = ExpressionCompiler.FunctionTypeInfoFromDescriptor(parKernFuncDescriptor, true);

            ftd.context.Add(parKernFuncDescriptor.name, new QValue(QValue.Types.QVT_LAMBDAEXPRESSION, parKernFuncDescriptor));

            {
                // The generated block begins with the kernel's function instruction; its body is
                // what PhaseII_CompileRange compiles below.
                var func_ins = (InstructionNodes.Function)generated_kernel_block.AddLast(new InstructionNodes.Function(line_number, parKernFuncDescriptor));
                parKernFuncDescriptor.SetDefiningInstruction(func_ins);
                var ins = generated_kernel_block;

                var loop_attrib = new CodeAttribute("meta", new CodeAttributeParameters { { "desc", string.Format("Automatic {0} of the {1}-dim FOR loop on line {2}.", !match.serial_only ? "parallelization" : "serialization", match.numdims, match.start.LineNumber.ToString()) } });


                ins.AddLast(new InstructionNodes.Expression(match.start.LineNumber, loop_attrib.ToExpression()));

                var kernel_attrib = new CodeAttribute("kernel");
                kernel_attrib.@params["name"] = ExpressionTreeNodeUtils.MakeConstant(kernel_name);

                // A serialized loop in a host function targets the CPU.
                if (match.serial_only && ftd.FunctionDescriptor.functionType == FunctionTypes.HostFunction)
                {
                    kernel_attrib.@params["target"] = ExpressionTreeNodeUtils.MakeConstant("cpu");
                }
                if (attributes != null)
                {
                    // copy attributes of compiler macro
                    foreach (var param in attributes.@params.Skip(1))
                    {
                        kernel_attrib.@params[param.Key] = param.Value;
                    }
                }

                ins.AddLast(new InstructionNodes.Expression(match.start.LineNumber, kernel_attrib.ToExpression()));

                foreach (var c in match.outerScopeCodeAttributes)
                {
                    ins.AddLast(new InstructionNodes.Expression(c.LineNumber, c.Expr.DeepCopy()));
                }

                // Each iterator is rebuilt from the position as lower + pos * step. For i = 2..10
                // step 2 at pos 3 that is i = 2 + 3 * 2 = 8; without a step, i = lower + pos.
                for (int i = 0; i < match.numdims; ++i)
                {
                    var idx_node = new PostFixExpressionBuilder();
                    idx_node.variableRef(iterator_names[i], QTypeInfo.Int);
                    idx_node.val(match.dim[i].lowerboundNode);
                    if (match.numdims == 1)
                    {
                        idx_node.variableRef("pos", QTypeInfo.Int);
                    }
                    else
                    {
                        idx_node.constant(i);
                        idx_node.arrayIndexer("pos", 1, QTypeInfo.Int);
                    }
                    if (match.dim[i].stepValue != null)
                    {
                        idx_node.val(match.dim[i].stepValue);
                        idx_node.op(OperatorTypes.OP_MULTIPLY, QTypeInfo.Int);
                    }
                    idx_node.op(OperatorTypes.OP_ADD, QTypeInfo.Int);
                    idx_node.op(OperatorTypes.OP_ASSIGN, QTypeInfo.Int);

                    var init_expression = new InstructionNodes.Expression(match.dim[i].first.LineNumber, (ExpressionTreeNode)idx_node);
                    init_expression.Flags = DebuggingFlags.AutoGenerated;
                    ins.AddLast(init_expression);
                }


                //
                // adopt body
                //

		        {
                    InstructionNode next;
                    // The continue point closes the kernel like the return that ends any
                    // function: finishing an iteration ends the kernel's work for its position.
                    var continuePoint = new InstructionNodes.Keyword(line_number, KeywordTypes.KW_RETURN);
		            // Moves each instruction from the body up to end out of the parent list into
		            // the kernel and renames special arguments. next is read before the move,
		            // since the move changes the links.
		            for (var tmp = match.body; !ReferenceEquals(tmp, match.end) && tmp != null; tmp = next)
		            {
			            next = tmp.Next;

			            parentCodeBlock.Remove(tmp);
			            ins.AddLast(tmp);

				        if (tmp.Expr != null && variableMapping.Count > 0)
				            RenameVariables(tmp.Expr, variableMapping);

			            if (tmp.Type == InstructionTypes.II_JUMP_LOCAL)
			            {
				            var branchTarget = tmp.JumpTargets.First();
				            var outerDim = match.dim[0].last;

				            // A jump past the outermost loop is a break and ends this position
				            // with a return; a jump to the head of any loop of the nest becomes
				            // continue.
				            if (ReferenceEquals(branchTarget, outerDim.Next))
				            {
					            // break
					            tmp = tmp.ReplaceBy(new InstructionNodes.Keyword(tmp.LineNumber, KeywordTypes.KW_RETURN));
				            }
				            else if (match.dim.Any(loop => ReferenceEquals(branchTarget, loop.first.Next)))
				            {
					            // continue
					            tmp = tmp.ReplaceBy(new InstructionNodes.Keyword(tmp.LineNumber, KeywordTypes.KW_CONTINUE));
				            }
			            }
						else if (tmp.Type == InstructionTypes.II_JUMP_FALSE)
						{
							var branchTarget = tmp.JumpTargets.First();
							// A conditional jump to end, which skips the rest of the iteration,
							// now goes to the closing return.
							if (ReferenceEquals(branchTarget, match.end))
							{
								tmp = tmp.ReplaceBy(new InstructionNodes.JumpIfFalse(tmp.LineNumber, continuePoint, tmp.Expr));
							}
						}
		            }


                    // For for-loops the last moved instruction, the one just before end, is
                    // erased.
                    if (match.loopType == LoopTypes.ForLoop)
                    {
						ins.Last.Erase();
			        }

                    ins.AddLast(continuePoint);
			        {
                        // The call expression is built in postfix order: the outputs first (a
                        // referencer when there are several), then the dimensions, the inputs, the
                        // kernel, the call and the assignment.
                        var returnExpr = new PostFixExpressionBuilder();
				        foreach (var s in output_argument_names)
				        {
					        returnExpr.variableRef(s);
				        }

		                if (output_argument_names.Count > 1)
		                     returnExpr.referencer(output_argument_names.Count);

        		        {
                            var reductionObject = new PostFixExpressionBuilder();

                            for (int i = 0; i < match.numdims; i++)
                            {
                                double val;

                                // A step that is not a constant, or is negative, takes the sign
                                // and abs form; a positive constant step or no step takes the
                                // plain form.
                                bool negativeStepSize = match.dim[i].stepValue != null && (!match.dim[i].stepValue.IsConstantScalar(out val) || val < 0);

                                var scalarType = QTypeInfo.Scalar;
                                if (!negativeStepSize)
                                {
                                    // Count per dimension is (upper - lower + 1) / step. For 0..9
                                    // with no step this gives 10.
                                    reductionObject.val(match.dim[i].upperboundNode); // OK
                                    reductionObject.val(match.dim[i].lowerboundNode);
                                    reductionObject.op(OperatorTypes.OP_SUB, scalarType);
                                    reductionObject.constant(1);
                                    reductionObject.op(OperatorTypes.OP_ADD, scalarType);
                                    if (match.dim[i].stepValue != null)
                                    {
                                        reductionObject.val(match.dim[i].stepValue);
                                        reductionObject.op(OperatorTypes.OP_DIVIDE, scalarType);
                                    }
                                }
                                else
                                {
                                    // Descending form: ((upper - lower) * sign(step) + 1) /
                                    // abs(step). For 10 down to 1 step -3 this gives (9 + 1) / 3,
                                    // which the ceiling below rounds to 4 (10, 7, 4, 1).
                                    reductionObject.val(match.dim[i].upperboundNode);
                                    reductionObject.val(match.dim[i].lowerboundNode);
                                    reductionObject.op(OperatorTypes.OP_SUB, scalarType);
                                    reductionObject.val(match.dim[i].stepValue);
                                    reductionObject.function("sign", 1);
                                    reductionObject.op(OperatorTypes.OP_MULTIPLY, scalarType);
                                    reductionObject.constant(1);
                                    reductionObject.op(OperatorTypes.OP_ADD, scalarType);
                                    reductionObject.val(match.dim[i].stepValue);
                                    reductionObject.function("abs", 1);
                                    reductionObject.op(OperatorTypes.OP_DIVIDE, scalarType);
                                }
                                // A partial step still runs: 1..5 step 2 gives ceil(5/2) = 3.
                                if (match.dim[i].stepValue != null)
                                    reductionObject.function("ceil", 1);
			                }

			                // Several dimensions are packed into one vector of counts.
			                if (match.numdims > 1)
			                {
			                    reductionObject.vectorCtor(match.numdims, TypeUtils.VectorTypeFor(QTypeInfo.Scalar, match.numdims, true));
                            }

			                if (match.codeAttribute != null && match.codeAttribute.@params["blkdim"] != null)
			                {
				                ExpressionTreeNode blkdim = (ExpressionTreeNode)match.codeAttribute.@params["blkdim"];
				                // A block-dimension vector of the wrong length is ignored with a
				                // warning; a non-vector value is used as given.
				                if (blkdim.IsVectorExpr() && blkdim.children.Length != match.numdims)
				                {
					                ftd.compiler.ShowWarning(ftd.lineNumber, true, WarningTypes.Parallelization, "Specified block dimensions `{0}` have incorrected length! Excepted length: {1}. Ignoring."
						                , blkdim.ToString(), match.numdims);
				                }
				                else
				                {
					                // dimension slicing & conversion of scalar into vector
					                if (match.numdims == 1)
						                reductionObject.vectorCtor(1, TypeUtils.VectorType(1, false));

                                    // Pairs the launch size with the block size in a two-element
                                    // matrix; for one dimension both are first wrapped as
                                    // one-element vectors.
                                    reductionObject.val(blkdim);

					                if (match.numdims == 1)
						                reductionObject.vectorCtor(1, TypeUtils.VectorType(1, false));

                                    reductionObject.vectorCtor(2, QTypeInfo.Mat);
				                }
			                }

					        var reductionExpr = (ExpressionTreeNode)reductionObject;
                            // Simplifies the dimension expression so constant bounds end up as a
                            // literal before it is placed in the call.
                            ftd.compiler.PerformReductionBasedExprOptimization(reductionExpr, tvs);
                            CodeBlock.ExpandFixedLengthVectorArithmetic(reductionExpr, ftd);
                            CodeBlock.PrecalculateConstants(reductionExpr);
			                returnExpr.val(reductionExpr);

				            foreach (var input_name in input_argument_names)
				            {
				                string tmp_output;
				                // Renamed inputs are passed under their original host-side name
				                // but with the type stored under the new key.
				                if (variableMapping.TryGetValue(input_name, out tmp_output))
				                {
                                    returnExpr.variableRef(input_name, match.variables[tmp_output].TypeInfo);
				                }
				                else
				                {
                                    returnExpr.variableRef(input_name, match.variables[input_name].TypeInfo);
                                }
				            }

                            // The kernel comes last; the argument count counts the dimension
                            // expression and the kernel on top of the inputs.
                            returnExpr.variableRef(parKernFuncDescriptor.name, parKernFuncDescriptor.typeInfo);
		                    returnExpr.function(!match.serial_only ? "parallel_do" : "serial_do", 2 + input_argument_names.Count);

                            if (output_argument_names.Count > 0)
                                returnExpr.op(OperatorTypes.OP_ASSIGN);
                       
		                    // The launch instruction becomes the exit jump of the function
		                    // instruction.
		                    func_ins.ExitJump = ins.AddLast(new InstructionNodes.Expression(match.start.LineNumber, (ExpressionTreeNode)returnExpr));
                        }

                        // Output temporaries are declared after the launch, with scalars set to 0;
                        // a void type only gets a reference.
                        foreach (var output_temp_name in output_temp_names)
                        {
                            var outputD = new PostFixExpressionBuilder();
                            var varType = match.variables[output_temp_name].TypeInfo;
                            if(varType.typeSpec == QValue.Types.QVT_VOID)
                            {
                                outputD.variableRef(output_temp_name, varType);
                            }
                            else
                            {
                                outputD.variableDecl(output_temp_name, varType);
                                if (varType.typeSpec != QValue.Types.QVT_VOID && varType.typeSpec == QValue.Types.QVT_SCALAR)
                                {
                                    outputD.constant(0);
                                    outputD.assign(varType);
                                }
                            }
			                ins.AddLast(new InstructionNodes.Expression(match.start.LineNumber, (ExpressionTreeNode)outputD));
                        }
				        
			            ins.AddTerminator(match.start.LineNumber);
			        }

			        // data flow analysis for the generated kernel
					InstructionList.AssignBasicBlocks(ftd.compiler, ins.All, match.start.Previous?.BasicBlock);

			        // for debugging purposes
			        var backupILPar = (((InstructionList) ins.Clone()));

			        if (match.loopType == LoopTypes.ForLoop)
			        {
                        // remove loop marker, to avoid undergoing autoserialization/parallelization on clone later, leading to name mappings of all variables!
                        var cmpr = new TypelessExpressionTreeNodeEqualityComparer();

                        // The loop marker attribute right before the loop is removed, so the moved
                        // copy cannot trigger another rewrite.
                        if (attributes != null && match.start.Previous != null && match.start.Previous.Expr != null && cmpr.Equals(match.start.Previous.Expr, attributes.ToExpression()))
                        {
                            match.start.Previous.Erase();
                        }

                        parentCodeBlock.InsertBefore(match.start, ins);
                        // The truth-value expression of the loop start is asserted on the
                        // instruction now before it; this has to happen before the loop range,
                        // start included, is removed.
                        match.start.Previous.TVS.AssertTrue(match.start.Previous.BasicBlock, match.start.TVS.Expression);
                        ftd.codeBlock.RemoveRange(new InstructionRange(match.start, match.last));
                    }
			        else
			        {
				        // The while loop has already been moved into the kernel, so the block only
				        // needs to go where the loop was.
				        parentCodeBlock.InsertBefore(match.end, ins);
			        }

			        try
			        {
                        var context = ftd.context;
                        // The kernel is compiled in a fresh context, which the finally block pops
                        // whether or not compilation succeeds.
                        var ctx = new Compiler.Context(ftd.compiler, func_ins);
				        ftd.compiler.Contexts.Push(ctx);

				        {
					        ctx.Add(parKernFuncDescriptor.name,
							        new QValue(QValue.Types.QVT_FUNCTION, parKernFuncDescriptor));
					        // Each variable and iterator is copied from the enclosing context or
					        // from the renamed arguments. Dynamically typed ones get a clone
					        // carrying the type the check settled.
					        foreach (var var in match.variables.Keys.Union(iterator_names))
					        {
						        VariableInfo varInfo;
						        if (context.TryGetValue(var, out varInfo) || addedVariables.TryGetValue(var, out varInfo))
						        {
                                    if (varInfo.TypeInfo.IsDynamic)
                                    {
                                        varInfo = (VariableInfo)varInfo.Clone();
                                        varInfo.TypeInfo = match.variables[var].TypeInfo;
                                    }
                                    ctx.Add(var, varInfo);
                                }
				                    
					        }

					        // pos is defined at the function instruction with the same vector type
					        // as its argument.
					        ctx["pos"] = new VariableInfo("pos", TypeUtils.VectorType(match.numdims, true), func_ins, ctx);

					        // The body is compiled without its last instruction, and then the
					        // post-processing transforms run.
					        ftd.compiler.PhaseII_CompileRange(func_ins.Body.WithoutLast, true);
					        ftd.compiler.ApplyFunctionPostProcessingTransforms();
				        }
			        }
			        catch(Exception)
			        {
				        // this means that an internal compiler error occured, should be reported nicely
                        Console.Error.WriteLine("Error encountered during automatic for-loop parallelization.");
                        Console.Error.WriteLine("Dumping auto-generated code here:");

                        // On failure the generated code copy is printed to the error stream before
                        // the exception is rethrown.
                        var dumper = new CompiledProgram();
                        backupILPar.StoreInstructionArray(false, dumper);
                        dumper.Dump(new Quasar.Compiler.Formatters.NiceQILFormatter(Console.Error, false, false));
				        throw;
			        }
			        finally
			        {
				        // restore compiler context
				        ftd.compiler.Contexts.Pop();
			        }
		        }
            }
        }

        /// <summary>
        /// Reports the rewrite as information and writes the same text to the log; ranges that are
        /// not valid produce nothing.
        /// </summary>
        private static void ShowParallelizationMessage(FunctionTransformData ftd, MultiDimForLoopInfo match, LineNumberRange line_number)
        {
            if (!line_number.IsValid)
                return;

            string message;
            switch (match.loopType)
            {
                case LoopTypes.ForLoop:
                {
                    // Only for-loops read the marker attribute, here for multi_device; while-loop
                    // infos carry none.
                    var multi_device = (bool?) match.codeAttribute.@params["multi_device"] ?? false;
                    if (multi_device)
                        message = string.Format("Automatic parallelization of the {0}-dim FOR loop over multiple devices.", match.numdims);
                    else 
                        message = string.Format("Automatic {0} of the {1}-dim FOR loop.", !match.serial_only ? "parallelization" : "serialization", match.numdims);
                    break;
                } 
                case LoopTypes.WhileLoop:
                case LoopTypes.RepeatLoop:
                    message = "Automatic serialization of the loop";
                    break;
                default:
                    // Only for-loops and while/repeat loops are handled; any other kind throws.
                    throw new NotSupportedException();
            }

            ftd.compiler.ShowInformation(line_number, true, CompilerMessage.Types.Information, 1,
                message);

            ftd.log.Log(message);
        }

        /// <summary>
        /// Only scalars defined in the current context are returned directly through output
        /// arguments; other types go through the matrix and closure rules of
        /// ParallelizeMultiDimFor.
        /// </summary>
        private static bool AllowReturningValueByOutputArguments(QTypeInfo typeInfo)
        {
            return typeInfo.IsScalar();
        }

        /// <summary>
        /// Replaces the renamed special argument names inside one moved expression, in place.
        /// </summary>
        private static void RenameVariables(ExpressionTreeNode expr, Dictionary<String,String> variableMapping)
        {
            CodeBlock.SubstituteVariables(variableMapping, expr);
        }
    }
}
