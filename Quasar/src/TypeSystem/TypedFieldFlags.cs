using System;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Describes the purpose of a field.
    /// </summary>
    [Flags]
    public enum TypedFieldFlags : ushort
    {
        /// <summary>
        /// No flag set.
        /// </summary>
        None = 0,

        /// <summary>
        /// Field to be used with a kernel as an output-only parameter.
        /// </summary>
        KernelOutputArgument = 1 << 0,
        KernelInputArgument = 1 << 1,
        /// <summary>
        /// 1 | 2 = 3. Test for both bits, not just one, when checking for an in/out field.
        /// </summary>
        KernelInOutArgument = KernelInputArgument | KernelOutputArgument,
        /// <summary>
        /// Set of fields in a QTypedObject that share the same storage.
        /// </summary>
        HasFixedOffset = 1 << 2,

        /// <summary>
        /// Specifies that the getter or the setter should execute on a main computation thread.
        /// </summary>
        CallOnMainThread = 1 << 3,

        /// <summary>
        /// Output argument of a closure whose length may change (it is stored as a whole).
        /// </summary>
        VariableLengthArray = 1 << 4,
        /// <summary>
        /// Closure variable captured from the enclosing function.
        /// </summary>
        Captured = 1 << 5,
        /// <summary>
        /// The closure reads, respectively writes, the variable.
        /// </summary>
        ReadAccessed = 1 << 6,
        WriteAccessed = 1 << 7,
        /// <summary>
        /// Closure field that holds the index of the grid block (not a kernel argument).
        /// </summary>
        GridBlockIndex = 1 << 8,
        /// <summary>
        /// The flags that tell where a closure field gets its initial value; KNOWN_VALUE: an output
        /// argument that is not captured, whose value is not read from the enclosing scope, so the
        /// closure declares no such variable.
        /// </summary>
        INITIALIZER_MASK = VariableLengthArray | Captured,
        KNOWN_VALUE = VariableLengthArray,
    }

}
