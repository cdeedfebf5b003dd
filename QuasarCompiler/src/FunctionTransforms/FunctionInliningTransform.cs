/*
 * Reads the auto_inline and no_inline code attributes of a function into its descriptor flags and
 * deletes them. It may also mark a small lambda host function for automatic inlining, using a set
 * of heuristics. It then asks the code block to inline calls, with FunctionProvider turning each
 * called name into the body to copy in. The ftd field is set only while PostProcess runs and is
 * cleared in its finally block, and both helper methods read it, so they work only inside that
 * call. After inlining, closure variables that were inlined and are no longer accessed are
 * dropped, and on success type inference runs again over the function's content.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Compiler.Expressions;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.CodeFactory.Transforms;
using Quasar.Compiler.CodeFactory.ControlFlow;

namespace Quasar.Compiler.FunctionTransforms
{
    [FunctionTransformAttribute("Function inlining transform")]
    [Description(@"Performs inlining of function calls marked with the $inline macro.")]
    public class FunctionInliningTransform: FunctionTransformBase
    {
        /// <summary>
        /// Transform data of the PostProcess call in progress, and null at all other times.
        /// </summary>
        FunctionTransformData ftd;

        public  FunctionInliningTransform()
        {
        }

        public override bool PostProcess(FunctionTransformData ftd)
        {
            this.ftd = ftd;
            try
            {
                // InlineFunctions fills this list with the names it inlined, and the
                // closure-variable pruning below reads it.
                List<string> inlinedVars = new List<string>();

                // Both attributes are turned into flags and then deleted, so each one is acted on
                // only once.
                ftd.codeBlock.FilterCodeAttributes(attr =>
                {
                    if (attr.name == "auto_inline")
                    {
                        ftd.FunctionDescriptor.flags |= FunctionFlags.AutoInline;
                        return CodeAttributeAction.Delete;
                    }
                    else
                    if (attr.name == "no_inline")
                    {
                        ftd.FunctionDescriptor.flags |= FunctionFlags.NoInlining;
                        return CodeAttributeAction.Delete;
                    }

                    return CodeAttributeAction.None;
                });

                // Calls may be unrolled only when the function was declared in the module being
                // compiled.
                bool allowUnrollFunctionCalls = ftd.FunctionDescriptor.declaring_module == ftd.compiler.Program.module_name;

                // Set auto inline flag
                if (ftd.compiler.Settings.LambdaExpressionInlining != LambdaExpressionInlining.Never)
                {
                    if (ftd.FunctionDescriptor.functionType == Quasar.TypeSystem.FunctionTypes.HostFunction ||
                        ftd.FunctionDescriptor.functionType == Quasar.TypeSystem.FunctionTypes.HostFunction)
                    {
                        if (ftd.FunctionDescriptor.flags.HasFlag(FunctionFlags.Lambda) &&
                            CheckAutoInliningHeuristics(ftd.codeBlock, ftd.function, ftd.compiler))
                        {
                            ftd.FunctionDescriptor.flags |= FunctionFlags.AutoInline;
                        }
                    }
                }

                // FunctionProvider is handed over as the lookup callback, so each call it answers
                // with null is left as it is.
                bool success = ftd.codeBlock.InlineFunctions(FunctionProvider,
                                                             ftd.compiler.TypeResolver,
                                                             ftd.compiler.TypeCache,
                                                             allowUnrollFunctionCalls,
                                                             true,
                                                             ftd, inlinedVars);

                // Pruning runs only for local functions, because global code has no closure
                // variables of its own.
                if (!ftd.context.IsGlobalContext)
                {
                    foreach (string varName in inlinedVars)
                    {
                        // After inlining, remove the closure variable unless it
                        // is still used by this function
                        if (ftd.FunctionDescriptor.closureVars.fields.ContainsKey(varName))
                        {
                            // For example, if inlining removed the only call through closure
                            // variable f and nothing else reads or writes f, then f is removed
                            // from closureVars, but if the function still uses f it stays.
                            if (!ftd.codeBlock.EnumVariableAccesses(varName, false).Any())
                            {
                                ftd.FunctionDescriptor.closureVars.fields.Remove(varName);
                            }
                        }
                    }
                }

                if (success)
                {
                    // If the inlining transform succeeded, propagate input/output type requirements
                    ftd.codeBlock.PushRange(ftd.Content);
                    // The range is pushed so that inference covers Content, from first to last,
                    // and is then popped to restore the previous range.
                    ftd.codeBlock.PerformTypeInference(ftd.compiler);
                    ftd.codeBlock.PopRange();
                }

                return success;
            }
            finally
            {
                // Clearing the field in finally, even when an exception is thrown, stops a later
                // call from seeing stale data.
                this.ftd = null;
            }
        }

        /// <summary>
        /// Returns true only when the function is not NoInlining, has at most five body
        /// instructions, has no type arguments, and the block contains no for, while or repeat loop
        /// and no switch, and when each call through a non-global variable that is not an input
        /// argument names a function the expression optimizer knows with that argument count.
        /// </summary>
        bool CheckAutoInliningHeuristics(CodeBlock cb, InstructionNodes.Function function, Compiler compiler)
        {
            // @auto_inline: Only apply heuristics to those functions that are not marked with
            // @not_inline
            if (function.descriptor.flags.HasFlag(FunctionFlags.NoInlining))
            {
                return false;
            }

            // @auto_inline: Check that this function has less than N instructions
            if (function.Body.Count() > 5)
            {
                // A body of 6 instructions returns here, while a body of 5 goes on to the later
                // checks.
                return false;
            }

            // Do not inline generic functions
            if (function.descriptor.typeArgs.Length > 0)
            {
                return false;
            }

            // @auto_inline: doesn't contain any loops/control structures
            if (cb.EnumControlStructures(Quasar.Compiler.CodeFactory.ControlFlow.ControlStructureTypes.ForLoop |
                                         Quasar.Compiler.CodeFactory.ControlFlow.ControlStructureTypes.WhileLoop |
                                         Quasar.Compiler.CodeFactory.ControlFlow.ControlStructureTypes.RepeatLoop |
                                               Quasar.Compiler.CodeFactory.ControlFlow.ControlStructureTypes.Switch)
                        .Any())
            {
                return false;
            }

            // @auto_inline: We need either only variable references to our args, or we could also 
            // verify the candidate function pointers that are supplied.
            IEnumerable<ExpressionTreeNode> applicableFunctions;
            // Only calls whose symbol is a variable are checked, and direct calls by name pass.
            foreach (var functionCall in cb.EnumFunctionCalls(null))
            {
                // Do not inline function calls
                if (functionCall.symbol.type == SymbolTypes.Variable)
                {
                    Compiler.VariableInfo varInfo;
                    if (ftd.compiler.LocateVariable(functionCall.GetFunctionName(), out varInfo))
                    {
                        if (!varInfo.definingContext.IsGlobalContext)
                        {
                            // Calls through the function's own input arguments are not rejected
                            // here.
                            if (!function.descriptor.inArgs.Any(arg => arg.name == functionCall.GetFunctionName()))
                            {
                                if (!compiler.ExpressionOptimizer.FunctionExists(functionCall.GetFunctionName(),
                                                                                 functionCall.symbol.num_args,
                                                                                 out applicableFunctions))
                                {
                                    // Cannot inline function call via function pointer
                                    // if function pointer is not known at compile-time
                                    return false; 
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a new CodeBlock over the content of the called function's defining Function
        /// instruction. It returns null, so the call is not inlined, when the name is not found,
        /// when any write access is recorded, when the type is not a FunctionDescriptor, or when
        /// the defining instruction is not a Function node.
        /// </summary>
        CodeBlock FunctionProvider(string functionName)
        {
            Compiler.VariableInfo variableInfo;
            if (ftd.compiler.LocateVariable(functionName, out variableInfo))
            {
                // If any write flag is true, the variable may be reassigned, so its target is not
                // fixed.
                if (!variableInfo.writeAccesses.Any(a => a))
                {
                    FunctionDescriptor pFunction;
                    if ((pFunction = GetFunctionDescriptor(variableInfo)) != null)
                    {
                        InstructionNodes.Function funDeclRoot;
                        if ((funDeclRoot = Utils_II.GetDefiningInstruction(pFunction) as InstructionNodes.Function) != null)
                        {
                            return new CodeBlock(funDeclRoot.Content);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A closure variable is looked up again by name in its defining context to reach that
        /// context's entry, and the method returns null when the type value is not a
        /// FunctionDescriptor.
        /// </summary>
        static FunctionDescriptor GetFunctionDescriptor(Compiler.VariableInfo varInfo)
        {
            if (varInfo.isClosureVariable && varInfo.definingContext != null)
            {
                varInfo = varInfo.definingContext[varInfo.name];
            }

            return varInfo.type.value as FunctionDescriptor;
        }

    }
}
