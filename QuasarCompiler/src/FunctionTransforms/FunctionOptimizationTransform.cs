using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Interactivity;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.CodeFactory.ControlFlow;
using Quasar.Compiler.CodeFactory.DataFlow;

namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// One class serves three phases, each running a different set of code transforms on the same
    /// function body.
    /// </summary>
    [FunctionTransformAttribute("Optimization pass")]
    [Description(@"Performs several simple optimizations to the code, such as constant value propagation,
           pre-calculation of constants and index packing.")]
    public class FunctionOptimizationTransform: FunctionTransformBase
    {
        // stack of function transform data
        protected Stack<FunctionTransformData> ftdStack = new Stack<FunctionTransformData>();

        public  FunctionOptimizationTransform(Phases phase)
        {
            this.Phase = phase;

            // Prephase is named "(1)", while both Middlephase and Postphase are named "(2)".
            this.Name += (phase != Phases.Prephase) ? " (2)" : " (1)";
        }

        public Phases Phase { get; private set; }

        public override bool PostProcess(FunctionTransformData ftd)
        {
            // A function with no body list has nothing to optimize and reports failure.
            if (ftd.Body.List == null)
            {
                return false; // no instructions in this transform unit
            }
            CodeBlock cb = ftd.codeBlock;

            ftdStack.Push(ftd);
            ITransformPipelineData tpd;
            // The pipeline, the range push and the stack push are all undone in the finally block,
            // so every exit path keeps the three of them balanced.
            cb.BeginTransformPipeline(out tpd, ftd, null);

            try
            {
                cb.PushRange(ftd.Body);

                // Our CodeBlock at this point is a modifiable block of the body (and
                // also the forward declarations) of the passed function, or we have
                // optimized the wrapper function of the application node for which we
                // will apply function-type-specific optimizations
                switch (Phase)
                {
                // Order matters here: algebraic simplification and constant propagation expose
                // dead branches, which dead code elimination then removes.
                case Phases.Prephase:

                    // Simple analyses
                    cb.ApplyTransform(new SimpleAlgebraicSimplification(true), tpd);
                    cb.ApplyTransform(new ExpandFixedSizedMatrixSliceIndices(), tpd);

                    // Atomize scalar function calls
                    if (ftd.FunctionDescriptor.functionType == Quasar.TypeSystem.FunctionTypes.HostFunction)
                    {
                        cb.ApplyTransform(new AtomizingScalarOperations(), tpd); 
                    }

                    // No simple constant values are assignable at the global context
                    if (!ftd.context.IsGlobalContext)
                    {
                        cb.ApplyTransform(new SimpleConstantValuePropagation(), tpd);
                        cb.ApplyTransform(new EliminateDeadBranches(), tpd);
                        cb.ApplyTransform(new EliminateDeadCode(OnEliminateDeadCode), tpd);

                        // Must be done after the EliminateDeadCode step, or expressions
                        // that might be semantically important (e.g. function calls)
                        // that have been simplified to a NULL, will be removed here
                        cb.EliminateNops();
                    }

                    // After the rewrites above, the control flow and data flow are recomputed only
                    // when every transform succeeded, so later phases see analyses that match the
                    // current code.
                    cb.ApplyTransform(new OptimizeForLoops(false, true, false), tpd);

                    // If this transform pipeline succeeded, we can propagate the code attributes
                    if (tpd.Success)
                    {
                        // Analyze the control flow in the optimized code
                        if (ftd.function != null)
                        {
                            ControlFlowAnalyzer.Analyze(cb, ftd.function);
                        }
                        else
                        {
                            ControlFlowAnalyzer.Analyze(cb);
                        }

                        // Analyze the data flow in the optimized code
                        DataFlowAnalyzer.Analyze(cb, ftd);

                        if (ftd.function != null)
                        {
                            cb.PushRange(ftd.function.Content);
                            cb.PerformTypeInference(ftd.compiler);
                            cb.PopRange();

                            // Capture any new local variables introduced by this pass (over a
                            // snapshot: both may be the same dictionary)
                            foreach (var localVar in ftd.function.localVariables.ToList())
                            {
                                ftd.localVariables[localVar.Key] = localVar.Value;
                            }
                        }
                    }

                    break;

                case Phases.Middlephase:

                    // Closure variables
                    if (!ftd.context.IsGlobalContext)
                    {
                        // Try to turn some closure variables into simple constant values
                        cb.ApplyTransform(new SimpleConstantValuePropagation(), tpd);
                    }
                    break;

                // Common subexpression elimination runs before unreferenced closure variables and
                // unused local functions are removed, because it can drop the last reference to
                // them.
                case Phases.Postphase:

                    // Pack constant multi-indices
                    cb.ApplyTransform(new PackIndices(), tpd);

                    // Apply common subexpression elimination
                    PerformCommonSubexpressionElimination(ftd, cb, tpd);
                    cb.ApplyTransform(new AutoVectorization(AutoVectorization.Modes.None, AutoVectorization.Modes.DeclaredOnly, null), tpd);

                    if (!ftd.context.IsGlobalContext)
                    {
                        // Eliminate unreferenced closure vars
                        cb.ApplyTransform(new EliminateUnreferencedClosureVars(ftd.function), tpd);

                        // Eliminate unused local functions
                        cb.ApplyTransform(new EliminateUnusedLocalFunctions(), tpd);
                    }

                    // Eliminate empty branches
                    cb.ApplyTransform(new EliminateDeadBranches(), tpd);

                    // Eliminate dead code
                    if (!ftd.context.IsGlobalContext)
                    {
                        cb.ApplyTransform(new EliminateDeadCode(OnEliminateDeadCode), tpd);
                    }

                    // Attempt to simplify constant used in branching statements
                    if (tpd.Success && !ftd.context.IsGlobalContext)
                    {
                        cb.ApplyTransform(new SimpleConstantValuePropagation(), tpd);
                    }

                    // Attempt to eliminate constant vector indices
                    cb.ApplyTransform(new OptimizeConstantVectorIndices(), tpd);

                    break;
                }
            }
            finally
            {
                cb.EndTransformPipeline(tpd);
                cb.PopRange();

                ftdStack.Pop();
            }

            return tpd.Success;
        }

        /// <summary>
        /// CSE runs only when enabled by a function_transform attribute or by a tuning parameter
        /// whose default is true; otherwise it returns false without changing the code.
        /// </summary>
        static bool PerformCommonSubexpressionElimination(FunctionTransformData ftd, CodeBlock block, ITransformPipelineData tpd)
        {
            // The value 2 is passed to the CSE pass constructor.
            const int CSE_MEM = 2;
            CommonSubexpressionElimination pass = new CommonSubexpressionElimination(CSE_MEM);
            bool cse = ftd.IsEnabled("eliminate_common_subexpr", false);

            if (!cse)
            {
                // See if we can analyze this function to suggest whether CSE would benefit its usage
                if ((ftd.compiler.Settings.EnableTuningSuggestions))
                {
                    // The pass is only trial-run here; a tuning parameter is offered to the user
                    // only when it would change this block.
                    if (block.TestTransform(pass, ftd))
                    {
                        var tuningParam = new ParameterTuning.TuningParam("eliminate_common_subexpr",
                                                                null,
                                                                ParameterTuning.BooleanRange,
                                                                ExpressionTreeNodeUtils.MakeVariableRef("false"),
                                                                ParameterTuning.Types.Boolean,
                                                                ftd.lineNumber,
                                                                "Eliminates common subexpressions inside this function");

                        if (ParameterTuning.DefineParameter(block, block.Range.First, tuningParam))
                        {
                            if (ParameterTuning.GetBoolean(tuningParam.defaultValue))
                            {
                                cse = true;
                            }
                        }
                    }
                }
            }

            return (cse && block.ApplyTransform(pass, tpd));
        }

        CompilerSettings Settings
        {
            get { return ftdStack.Peek().compiler.Settings; }
        }

        /// <summary>
        /// Callback asked for each instruction that dead code elimination wants to remove;
        /// returning true allows the removal.
        /// </summary>
        bool OnEliminateDeadCode(CodeBlock cb, InstructionNode ins)
        {
            FunctionTransformData ftd = ftdStack.Peek();

            if (ins.Expr != null)
            {
                // Instructions carrying a user note are kept only when their warning is ignored.
                if (ins.Flags.HasFlag(DebuggingFlags.HasUserNote))
                {
                    return !ins.Flags.HasFlag(DebuggingFlags.IgnoreWarning);
                }

                if (ins.LineNumber.IsValid && ins.Expr != null && !ins.Flags.HasFlag(DebuggingFlags.IgnoreWarning) &&
                    !ftd.context.IsGlobalContext)
                {
                    ftd.compiler.ShowPerformanceHint(ins.LineNumber, null, PerformanceHints.UnusedCode, "Superfluous/unused code detected: `{0}`", ins.Expr.ToString());
                }
            }

            // At Debug optimization level, unused code is kept in subfunctions and in global code
            // so it stays visible while debugging.
            return Settings.OptimizationLevel > OptimizationLevels.Off ||
                  (ftd.function != null && ftd.function.descriptor.functionType != FunctionTypes.HostFunction);
        }
    }
}
