/*
 * Enumerates the kinds of control structure reported by a structure's Type property; a WhileLoop
 * reports RepeatLoop instead of WhileLoop when its repeat flag is set.
 */
using System.Diagnostics;

using Quasar.Computations;
using Quasar.Compiler;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using static Quasar.Compiler.InstructionNodes;
using Quasar.TypeSystem;

namespace Quasar.CompMath.ControlFlow_v1
{
    /// <summary>
    /// The types of available control structures.
    /// </summary>
    public enum ControlStructureTypes
    {
        Container,
        ForLoop,
        IfBlock,
        WhileLoop,
        RepeatLoop,
        Switch,
        InstructionBlock
    }
}
