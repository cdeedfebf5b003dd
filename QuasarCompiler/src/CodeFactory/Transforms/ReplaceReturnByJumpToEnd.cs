/*
 * Rewrites each return found in a code block, outside local functions, into control flow that
 * reaches the block's end: it erases the return when the next instruction already jumps there, and
 * otherwise replaces it with an unconditional jump to the end.
 */
namespace Quasar.Compiler.CodeFactory.Transforms
{
    using Quasar.Compiler.Expressions;
    using Quasar.Compiler.Logic;

    [CodeBlockTransform("Replace return by jump to end", "REPL_RET")]
    public class ReplaceReturnByJumpToEnd : ICodeBlockTransform
    {
        public ReplaceReturnByJumpToEnd() { }

        public CodeBlockTransformFlags Flags { get { return CodeBlockTransformFlags.None; } }

        /// <summary>
        /// Always satisfiable, even for a block with no returns; Transform then reports false.
        /// </summary>
        public Validity CanBeApplied(CodeBlock cb, IContextProvider contextProvider)
        {
            return Validity.Satisfiable;
        }

        public bool Transform(CodeBlock cb, IContextProvider contextProvider)
        {
            bool wasTransformed = false;
            for (var i = cb.Range.First; i != cb.Range.End && i != null; i = i.Next)
            {
                // SkipLocalFunctions may advance i past a local function body, so returns inside
                // it stay unchanged.
                if (cb.Range.SkipLocalFunctions(ref i))
                    continue;

                if (i.IsReturn())
                {
                    if (i.Next != null
                        && i.Next.Type == InstructionTypes.II_JUMP_LOCAL
                        && ((InstructionNodes.JumpAlways)i.Next).JumpTarget == cb.Range.End)
                    {
                        // The following jump already reaches the end, so replacing the return
                        // would leave two jumps in a row.
                        i.Erase();
                    }
                    else
                    {
                        i.ReplaceBy(new InstructionNodes.JumpAlways(i.LineNumber, cb.Range.End));
                    }
                    wasTransformed = true;
                }
            }
            // True if at least one return was erased or replaced.
            return wasTransformed;
        }
    }
}
