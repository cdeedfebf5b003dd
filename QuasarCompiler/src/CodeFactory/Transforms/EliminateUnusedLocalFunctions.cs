/*
 * Removes each local function of the code block that has no variable access by its name and is not
 * an in/out function parameter of the context. The function's whole content range is cut out of
 * the block, and Transform reports whether anything was removed.
 */
using Quasar.Compiler.Logic;
using System.Linq;

namespace Quasar.Compiler.CodeFactory.Transforms
{
    [CodeBlockTransform("Eliminate unused local functions", "EULF")]
    public class EliminateUnusedLocalFunctions : ICodeBlockTransform
    {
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

            // An in/out parameter name is kept even when unreferenced here.
            foreach (var childFunc in cb.EnumLocalFunctions().Where((childFunc) => 
                    !contextProvider.IsFunctionParameter(childFunc.Name, FunctionParameterTypes.InOut) && 
                    !cb.EnumVariableAccesses(childFunc.Name, true).Any()
                    ))
            {
                cb.RemoveRange(childFunc.Content);
                changed = true;
            }

            return changed;
        }
    }
}
