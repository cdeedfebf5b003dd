/*
 * Bit flags naming control structure kinds, one bit each, so a set of kinds fits in one value.
 * Three loop-flag enums record whether a loop has continue or break.
 */
using System;

namespace Quasar.Compiler.CodeFactory.ControlFlow
{
    [Flags]
    public enum ControlStructureTypes
    {
        Container       = 0x0001,
        ForLoop         = 0x0002,
        If              = 0x0004,
        WhileLoop       = 0x0008,
        RepeatLoop      = 0x0010,
        Switch          = 0x0020,
        InstructionBlock = 0x0040,
        Try              = 0x0080,
        SyncMarker       = 0x0100,
        /// <summary>
        /// All ORs every kind, so testing a kind against All matches each of the nine.
        /// </summary>
        All              = Container | ForLoop | If | WhileLoop | RepeatLoop | Switch | InstructionBlock | Try | SyncMarker,
    }

    [Flags]
    public enum ForLoopFlags
    {
        None = 0x00,
        HasContinue = 0x01,
        HasBreak = 0x02
    }

    [Flags]
    public enum RepeatLoopFlags
    {
        None = 0x00,
        HasContinue = 0x01,
        HasBreak = 0x02
    }

    [Flags]
    public enum WhileLoopFlags
    {
        None = 0x00,
        HasContinue = 0x01,
        HasBreak = 0x02
    }
}
