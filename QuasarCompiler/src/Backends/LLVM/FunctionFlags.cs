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
        /// <summary>
        /// Parameters are loaded where they are first used instead of at the function entry.
        /// </summary>
        LoadParametersOnDemand = 0x400
    }
}
