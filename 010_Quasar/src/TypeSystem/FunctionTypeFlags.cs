using System;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Only bit 0 is defined; None means fixed arity.
    /// </summary>
    [Flags]
    public enum FunctionTypeFlags
    {
        None = 0,
        VariadicArguments = 1 << 0,
    }

    [Flags]
    public enum FunctionTypes
    {
        /// <summary>
        /// Not (yet) known, e.g. a function whose kind is still to be inferred.
        /// </summary>
        Unspecified = 0,
        HostFunction = 1 << 0,
        KernelFunction = 1 << 1,
        /// <summary>
        /// Value 5 is binary 101, so it shares bit 0 with HostFunction.
        /// </summary>
        DeviceFunction = 5,
        /// <summary>
        /// A macro: expanded where it is used, it returns no values of its own.
        /// </summary>
        Macro = 1 << 3,
    }
}
