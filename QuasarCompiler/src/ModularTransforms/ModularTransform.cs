/*
 * Declares a logging delegate, a bit-flag set for components, and plain enums for argument kinds
 * and kernel fusion strategies.
 */
using System;
using Quasar.Compiler.CodeFactory;
using Quasar.Compiler.Expressions;
using Quasar.TypeSystem;
using Quasar.Utils;

namespace Quasar.Compiler.ModularTransforms
{
    /// <summary>
    /// For logging purposes by the compiler
    /// </summary>
    public delegate void ReportWriterDelegate(string format, params object[] args);

    /// <summary>
    /// Each member apart from Default is a single bit, so flags combine with bitwise OR; Default is
    /// zero, and Destroyed sits at 0x10000, far above the other bits.
    /// </summary>
    [Flags]
    public enum ComponentFlags
    {
        Default = 0x0000,

        SupportsGenerateExpression = 0x0001,

        SupportsGenerateCodeBlock = 0x0002,

        NonMoveable = 0x0004,
        PreventDeletion = 0x0008,

        GenerateAssignment = 0x0010,

        HasSubschematics = 0x0020,

        ConstantExpression = 0x0040,

        HasSideEffects = 0x0080,
		NoSubstitution = 0x0100,

        Destroyed = 0x10000,
    }
    
    public enum ArgumentTypes
    {
        FunctionParameter,
        GenericParameter,
        
        Variable,
        
        LoopIterator,
    }
    
    /// <summary>
    /// This is not a flags enum, so each value holds exactly one strategy, numbered 0 to 4.
    /// </summary>
    public enum KernelFusionStrategy
    {
        NoReordering,
        Smart,
        MinSyncGrid,
        MinWorkingMemory,
        Manual,
    }
}
