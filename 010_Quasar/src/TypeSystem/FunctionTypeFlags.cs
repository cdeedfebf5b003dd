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
        HostFunction = 1 << 0,
        KernelFunction = 1 << 1,
        /// <summary>
        /// Value 5 is binary 101, so it shares bit 0 with HostFunction.
        /// </summary>
        DeviceFunction = 5,
    }
}
