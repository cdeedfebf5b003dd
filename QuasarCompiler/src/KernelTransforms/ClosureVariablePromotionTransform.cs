/*
 * Moves a kernel function's closure variables into its parameter list, so they are passed
 * explicitly instead of captured. IsEligable decides which closure variables qualify and logs the
 * outcome. Transform then appends them as kernel parameters, rewrites every parallel_do (or
 * serial_do) call to pass them, and deletes them from the closure. ShowClosureWarning runs on both
 * the rejection path and the success path, so a device function that still holds closure variables
 * gets a performance hint either way.
 */
namespace Quasar.Compiler.KernelTransforms
{
    using System.Linq;
    using System.Collections.Generic;

    using Quasar.Compiler.Expressions;

    using TypeSystem;
    using Computations;
    using System.ComponentModel;
    using System;

    [KernelTransform("Closure variable promotion pass"), Description(
        @"Promotes closure variables to regular function parameters.
                   This may improve the computational performance.")]
    internal sealed class ClosureVariablePromotionTransform : KernelTransformBase
    {
        public ClosureVariablePromotionTransform()
        {
        }

        /// <summary>
        /// Returns true only when at least one name was collected and none of them matches an
        /// existing input parameter name. The out lists are created fresh on every call, so on an
        /// early false they are empty, not null.
        /// </summary>
        private bool IsEligable(KernelTransformData ktd, out List<string> promotedVariables, out List<string> constantVariables)
        {
            promotedVariables = new List<string>();
            constantVariables = new List<string>();

            // kernel function can only be identified within a parallel_do expression
            if (ktd.function.descriptor.functionType == FunctionTypes.KernelFunction && ktd.parallelDos.Length == 0)
            {
                ktd.log.Log("`parallel_do` statement could not be identified.");
                return false;
            }

            // closure variable promotion is only supported for functions defined within host functions
            if (ktd.outerFunctionType != FunctionTypes.HostFunction)
            {
                ktd.log.Log("Closure variable promotion within kernel/device functions is currently not supported!");
                return false;
            }

            foreach (var closureVar in ktd.function.descriptor.closureVars.fields.Values)
            {
                // A closure variable is promoted only if all of these hold: the function is a
                // kernel, the input count plus the names collected so far stays below 254, the
                // variable is not a type-info value, and no output argument has its name. For
                // example, with 252 input arguments at most two variables are added. A non-kernel
                // function collects nothing here and is rejected at the end.
                if (ktd.function.descriptor.functionType == FunctionTypes.KernelFunction
                    && ktd.function.descriptor.typeInfo.inArgTypes.Length + promotedVariables.Count < 254
                    && closureVar.type.typeSpec != QValue.Types.QVT_TYPEINFO
                    && ktd.function.descriptor.outArgs.All(arg => arg.name != closureVar.name))
                    promotedVariables.Add(closureVar.name);
            }

            if (promotedVariables.Count == 0)
                ktd.log.Log("No closure variables could be identified.");
            else
                ktd.log.Log("The following closure variables were promoted to function parameters: `{0}`.", string.Join("`, `", promotedVariables));

            if (constantVariables.Count > 0)
                ktd.log.Log("The following constants were copied locally: `{0}`", string.Join("`, `", constantVariables));

            // One name clash with an input parameter rejects the whole promotion, not just the
            // clashing variable, even though the list was already logged above.
            var conflictingClosureVars = promotedVariables.Intersect(
                (from argDecl in ktd.function.descriptor.inArgs select argDecl.name));

            if (conflictingClosureVars.Any())
            {
                ktd.log.Log("Closure variable could not be promoted because input parameters with the same name exist: `{0}`",
                    string.Join("`, `", conflictingClosureVars));
                return false;
            }

            return constantVariables.Count + promotedVariables.Count > 0;
        }
        /// <summary>
        /// Runs the steps only on a function that IsEligable accepted. The order matters: the
        /// argument types are read from closureVars, which is cleared only at the end.
        /// </summary>
        public override bool Transform(KernelTransformData ktd)
        {
            List<string> promotedVariables;
            List<string> constantVariables;

            if (!IsEligable(ktd, out promotedVariables, out constantVariables))
            {
                ShowClosureWarning(ktd);
                return false;
            }

            var fd = ktd.function.descriptor;

            if (fd.functionType == FunctionTypes.KernelFunction)
                ktd.ModifyKernelFunctionArgs(null, null, 
                    from argName in promotedVariables
                    select new ArgumentDecl(argName, fd.closureVars.fields[argName].type));

            if (fd.functionType == FunctionTypes.KernelFunction)
                for (int i = 0; i < ktd.NumParallelDoExpr; i++)
                {
                    var parallelDoExpr = ktd.GetParallelDoExpr(i);

                    var expressionBuilder = new PostFixExpressionBuilder();
                    int numChildren = 0;

                    // Rebuilds the call in postfix form: the original children except the last,
                    // then one variable reference per promoted name, then the last child. For
                    // example, children a, b, k with promoted x, y become a, b, x, y, k, and
                    // numChildren is 5.
                    for (int c = 0; c < parallelDoExpr.children.Length - 1; c++)
                    {
                        expressionBuilder.val(parallelDoExpr.children[c]);
                        numChildren++;
                    }

                    foreach (var argName in promotedVariables)
                    {
                        expressionBuilder.variableRef(argName);
                        numChildren++;
                    }

                    expressionBuilder.val(parallelDoExpr.children.Last());
                    numChildren++;

                    // The SerialOnly flag chooses whether the rebuilt call is named serial_do or
                    // parallel_do. The original type info is kept.
                    expressionBuilder.function((ktd.flags & KernelFlags.SerialOnly) != 0 ? "serial_do" : "parallel_do", numChildren, parallelDoExpr.TypeInfo);

                    ktd.SetParallelDoExpr(i, expressionBuilder);
                }

            // This removal must come after the fd.closureVars.fields[argName] lookups above; if it
            // came earlier, those lookups would find no key.
            foreach (var varName in promotedVariables.Concat(constantVariables))
                fd.closureVars.fields.Remove(varName);

            // Runs after the removal, so the hint lists only the closure variables that remain.
            ShowClosureWarning(ktd);
            return true;
        }

        /// <summary>
        /// Shows a warning if a (device) function uses closures.
        /// </summary>
        private void ShowClosureWarning(KernelTransformData ktd)
        {
            var fd = ktd.function.descriptor;

            // Only device functions are checked. The hint names every closure key that is still
            // present.
            if (fd.functionType == FunctionTypes.DeviceFunction && fd.HasClosureVariables())
            {
                ktd.compiler.ShowPerformanceHint(ktd.function.LineNumber, null, PerformanceHints.FunctionPointerCall,
                    "Device function has closure (`{0}`), this may cause expensive function pointer calls. Consider passing the closure variables as function parameters.",
                        string.Join("`, `", fd.closureVars.fields.Keys));
            }
        }
    }
}
