/*
 * Removes closure variables from the function's descriptor when nothing in the function body
 * accesses them. Transform narrows the code block's range to the body, tests each closure field
 * name for accesses, and removes those without any. The finally block restores the previous range
 * even if the scan throws.
 */
using Quasar.Compiler.Logic;
using System.Linq;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Eliminate unreferenced closure variables", "EUCV")]
    public class EliminateUnreferencedClosureVars : ICodeBlockTransform
    {
        InstructionNodes.Function function;

        public EliminateUnreferencedClosureVars(InstructionNodes.Function function)
        {
            this.function = function;
        }

        public CodeBlockTransformFlags Flags
        {
            get
            {
                return CodeBlockTransformFlags.None;
            }
        }

        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Satisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
                bool changed = false;

                try
                {
                    // The range is pushed before accesses are enumerated, so the search covers the
                    // function body only; PopRange in finally keeps push and pop paired.
                    cb.PushRange(function.Body);

                    // The keys are copied to an array first because fields is modified inside the
                    // loop.
                    foreach (var var in function.descriptor.closureVars.fields.Keys.ToArray())
                    {
                        if (!cb.EnumVariableAccesses(var, true).Any())
                        {
                            function.descriptor.closureVars.fields.Remove(var);
                            changed = true;
                        }
                    }
                }
                finally
                {
                    cb.PopRange();
                }
                return changed;
        }
    }
}
