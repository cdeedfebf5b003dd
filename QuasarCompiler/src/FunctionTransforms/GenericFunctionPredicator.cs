using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Compiler.Interactivity;

namespace Quasar.Compiler.FunctionTransforms
{
    /// <summary>
    /// Decides whether a kernel or function needs specialization per call-site types and registers
    /// it with the compiler; returns true when it does.
    /// </summary>
    [FunctionTransformAttribute("Generic function predicator pass")]
    [Description(@"Determines for the given function whether it should be considered
           to be a generic function by the compiler, optionally requiring
           instantiation.")]
    public class GenericFunctionPredicator: FunctionTransformBase
    {
        public GenericFunctionPredicator()
        {
        }

        public override bool PostProcess(FunctionTransformData ftd)
        {
            FunctionDescriptor fd = ftd.FunctionDescriptor;
            Compiler.Context localContext = ftd.parentContext;

            CompilerSettings settings = ftd.compiler.Settings;

            bool specialized = false;

            // Do not attempt to see if we can infer this function generically
            // for builtin function kinds
            if (fd.functionType == FunctionTypes.KernelFunction ||
                fd.functionType == FunctionTypes.HostFunction)
            {
                // Check type unknowns, and therefore whether we need to run this as a generic function!
                if (EnumParameters(fd).Any(arg => arg.type.IsDynamic) || fd.flags.HasFlag(FunctionFlags.Virtual))
                {
                    // function must be specialized
                    ftd.compiler.RequireSpecialization(fd,
                        String.Format("The types of parameter(s) `{0}` could not be statically determined.",
                            String.Join("`, `", EnumParameters(fd).Where(arg => arg.type.IsDynamic).Select(ArgumentDecl.Name))), true, true);
                    specialized = true;
                }
                else if (HasFunctionPointers(ftd.context, settings, fd))
                {
                    // Function-pointer parameters force specialization only when inlining is
                    // allowed, since inlining can replace the pointer with a known function.
                    if (ftd.compiler.Settings.LambdaExpressionInlining != LambdaExpressionInlining.Never)
                    {
                        // We have some parameters with function pointer types, which
                        // we do not want to leave over for the CPU

                        // Function must be specialized
                        ftd.compiler.RequireSpecialization(fd,
                            String.Format("Parameters `{0}` are lambda expressions.",
                                String.Join("`, `", EnumParameters(fd).Where(arg => arg.type.typeSpec == QValue.Types.QVT_FUNCTION)
                                                                      .Select(ArgumentDecl.Name))), true, true);
                        specialized = true;
                    }
                }
            }

            return specialized;
        }

        /// <summary>
        /// Only checked under the Error setting. Function-typed input arguments return true without
        /// an error, while function-typed closure variables also raise the error.
        /// </summary>
        static bool HasFunctionPointers(Compiler.Context localContext, CompilerSettings settings, FunctionDescriptor fd)
        {
            if (settings.UseFunctionPointers == UseFunctionPointers.Error)
            {
                if (EnumParameters(fd).Any(arg => arg.type.typeSpec == QValue.Types.QVT_FUNCTION))
                {
                    return true;
                }
            }

            if (settings.UseFunctionPointers == UseFunctionPointers.Error && fd.closureVars != null)
            {
                if (fd.closureVars.fields.Values.Any(field => field.type.typeSpec == QValue.Types.QVT_FUNCTION))
                {
                    localContext.RaiseError("Cannot avoid passing a function pointer to function `{0}`! This error is generated due to the compiler setting for 'Use function pointers'.", fd.name);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Yields the input arguments, then the closure variables as argument declarations (none
        /// when inArgs or closureVars is null, as for the global context).
        /// </summary>
        static IEnumerable<ArgumentDecl> EnumParameters(FunctionDescriptor fd)
        {
            foreach (var arg in fd.inArgs ?? new ArgumentDecl[0])
            {
                yield return arg;
            }

            foreach (var arg in fd.closureVars?.fields.Values ?? Enumerable.Empty<TypedFieldInfo>())
            {
                yield return new ArgumentDecl(arg.name, arg.type);
            }
        }
    }
}
