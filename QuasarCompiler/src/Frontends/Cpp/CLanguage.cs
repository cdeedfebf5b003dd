/*
 * Declares enums for a C/C++ frontend: statement kinds, an access modifier, and bit-flag sets for
 * struct, function and argument modifiers.
 */
using System;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.Frontends.Cpp
{
    /// <summary>
    /// Members are numbered from zero in declaration order, so Unknown is 10 and Extern_C is 11.
    /// </summary>
    public enum StatementTypes
    {
        Comment,
        PreprocessorMacro,
        StructDefinition,
        StructField,
        EnumDefinition,
        EnumMember,
        FunctionDefinition,
        ExecutableStatement,
        OpenScope,
        CloseScope,
        Unknown,
        Extern_C,
    }

    /// <summary>
    /// System and Union are separate bits, so both can be set together.
    /// </summary>
    [Flags]
    public enum StructModifiers
    {
        None = 0,

        System  = 0x0001,
        Union   = 0x0100,
    }

    public enum Modifiers
    {
        Public,
        Private,
    }

    /// <summary>
    /// HasStub is kept apart from the low Static, Inline and Extern bits.
    /// </summary>
    [Flags]
    public enum FunctionModifiers
    {
        None = 0,

        Static  = 0x0001,
        Inline  = 0x0002,
        Extern  = 0x0004,

        HasStub = 0x0100,
    }

    [Flags]
    public enum ArgumentModifiers
    {
        None                = 0,

        Switchable          = 0x0001,
        HandlesConstant     = 0x0002,
        HandlesOffline      = 0x0004,
        AllowInplace        = 0x0008,
        AllowSwapBuffer     = 0x0010,

    }
}
