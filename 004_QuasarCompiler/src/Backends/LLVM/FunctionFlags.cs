using System;

namespace Quasar.Compiler.Backends.LLVM
{
    /// <summary>
    /// Bit flags that may be combined, so each value must stay a distinct power of two.
    /// </summary>
    [Flags]
    public enum FunctionFlags
    {
        None = 0,
        DLLExport = 0x1,
        Inline = 0x2,
        StdCall = 0x4,
        UsesSharedMemory = 0x08,
        KernelFunction = 0x10,
        UseSynchronization = 0x20,
        Uses_Dynamic_Memory = 0x40,
        Prefer1DThreadIndexing = 0x80,
        Prefer2DThreadIndexing = 0x100,
        /// <summary>
        /// Matrix accesses of the function are bounds checked.
        /// </summary>
        IsChecked = 0x200,
        /// <summary>
        /// Parameters are loaded where they are first used instead of at the function entry.
        /// </summary>
        LoadParametersOnDemand = 0x400,
        /// <summary>
        /// Native structs are passed by value.
        /// </summary>
        NativeStructAsValue = 0x800
    }
}
