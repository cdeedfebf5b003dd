using System;

namespace Quasar.Compiler.Backends.LLVM
{
    /// <summary>
    /// Bits may be combined. ExpandedStruct passes a struct as separate fields. GlobalPtr marks a
    /// pointer to global memory.
    /// </summary>
    [Flags]
    public enum LLVMArgumentFlags
    {
        None = 0,
        ByvalStruct = 0x1,
        TrampolineVec = 0x2,
        ExpandedStruct = 0x4,
        GlobalPtr = 0x8,
        OutputParam = 0x10,
        /// <summary>
        /// A struct argument passed as a pointer to the struct.
        /// </summary>
        StructByPointer = 0x20,
        /// <summary>
        /// An argument whose memory is allocated dynamically.
        /// </summary>
        Dynamic = 0x40,
        ReadOnly = 0x80
    }
}
