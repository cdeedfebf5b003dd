/*
 * Runs automatic vectorization and loop unrolling over a kernel body, steered by two per-kernel
 * Boolean tuning switches, autovectorize and autounroll. With tuning suggestions enabled, a switch
 * that is absent or false leaves its mode at DeclaredOnly. If a trial AutoVectorization limited to
 * non-declared code then succeeds, the switch is defined with default false so it can be turned
 * on. A true switch selects mode Any. Index packing and the chosen vectorization then run inside a
 * pushed code range that is always popped.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.FunctionTransforms;
using static Quasar.Compiler.InstructionNodes;

namespace Quasar.Compiler.KernelTransforms
{
    [KernelTransformAttribute("Automatic vectorization")]
    [Requires(typeof(BranchDivergenceReducerTransform))]
    [Description(@"Automatically vectorizes kernel function code, making it suitable for execution on SIMD processors.")]
    public class AutoVectorizationTransform : KernelTransformBase
    {
        public AutoVectorizationTransform()
            : base() { }

        public override bool Transform(KernelTransformData ktd)
        {
            // Define the function for reporting the status.
            ReportingDelegate doReport = delegate(LineNumberRange lineNumber, string fmt, object[] args)
            {
                // Prefixes each report with the source line, as "Line <range>: <message>", and
                // sends it to the kernel's log.
                ktd.log.Log("Line {0}: {1}", lineNumber.ToString(), String.Format(fmt, args));
            };

            // Start auto-vectorization
            var codeBlock = ktd.codeBlock;
            bool transformDone = false;
            try
            {
                // Limits the following code block operations to the kernel body; the finally block
                // pops the range even when a transform throws.
                codeBlock.PushRange(ktd.kernelBody);

                var mode = AutoVectorization.Modes.DeclaredOnly;
                {
                    var autovecParam = new ParameterTuning.TuningParam("autovectorize", null,
                            valueRange: ParameterTuning.BooleanRange,
                            defaultValue: ExpressionTreeNodeUtils.MakeVariableRef("false"),
                            paramType: ParameterTuning.Types.Boolean,
                            lineNumber: ktd.lineNumber,
                            description: "Enable automatic vectorization for this function");

                    ExpressionTreeNode value = null;
                    // With suggestions on, this branch runs when the switch is absent or not true,
                    // so mode stays DeclaredOnly here.
                    if (ktd.compiler.Settings.EnableTuningSuggestions &&
                        (!ParameterTuning.ReadParameter(codeBlock, autovecParam, out value) || !ParameterTuning.GetBoolean(value)))
                    {
                        if (codeBlock.TestTransform(new AutoVectorization(
                                AutoVectorization.Modes.NonDeclaredOnly, AutoVectorization.Modes.None, null),
                                ktd))
                        {
                            // If the switch already exists but is false, DefineParameter adds no
                            // second attribute. It only checks the existing value and throws when
                            // that value is not true or false.
                            ParameterTuning.DefineParameter(codeBlock, ktd.kernelBody.First, autovecParam);
                        }
                    }
                    else
                    {
                        // With suggestions disabled the switch has not been read yet; only a true
                        // switch selects mode Any, and index packing still runs.
                        if (ktd.compiler.Settings.EnableTuningSuggestions ||
                            (ParameterTuning.ReadParameter(codeBlock, autovecParam, out value) && ParameterTuning.GetBoolean(value)))
                            mode = AutoVectorization.Modes.Any;
                    }
                }

                // As for the vectorize switch, with suggestions disabled only a true switch selects
                // mode Any.
                var unrollMode = AutoVectorization.Modes.DeclaredOnly;
                {
                    var autounrollParam = new ParameterTuning.TuningParam("autounroll", null,
                            valueRange: ParameterTuning.BooleanRange,
                            defaultValue: ExpressionTreeNodeUtils.MakeVariableRef("false"),
                            paramType: ParameterTuning.Types.Boolean,
                            lineNumber: ktd.lineNumber,
                            description: "Enable automatic loop unrolling for this function");
                    ExpressionTreeNode value = null;
                    if (ktd.compiler.Settings.EnableTuningSuggestions &&
                        (!ParameterTuning.ReadParameter(codeBlock, autounrollParam, out value) || !ParameterTuning.GetBoolean(value)))
                    {
                        // This trial enables only non-declared unrolling with vectorization off,
                        // so each switch is tested on its own.
                        if (codeBlock.TestTransform(new AutoVectorization(
                                AutoVectorization.Modes.None, AutoVectorization.Modes.NonDeclaredOnly, null),
                                ktd))
                        {
                            ParameterTuning.DefineParameter(codeBlock, ktd.kernelBody.First, autounrollParam);
                        }
                    }
                    else
                    {
                        if (ktd.compiler.Settings.EnableTuningSuggestions ||
                            (ParameterTuning.ReadParameter(codeBlock, autounrollParam, out value) && ParameterTuning.GetBoolean(value)))
                            unrollMode = AutoVectorization.Modes.Any;
                    }
                }

                // The non-short-circuit |= makes AutoVectorize run even when PackIndices already
                // reported a change, and the result is true if either step changed the code.
                transformDone |= codeBlock.PackIndices(ktd);
                transformDone |= codeBlock.AutoVectorize(mode, unrollMode, ktd, doReport);
            }
            finally
            { codeBlock.PopRange(); }

            return transformDone;
        }
    }
}
