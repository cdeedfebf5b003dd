using System;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// None means fixed arity, an ordinary function.
    /// </summary>
    [Flags]
    public enum FunctionTypeFlags
    {
        None = 0,
        VariadicArguments = 1 << 0,
        /// <summary>
        /// The function is a member of a class in a loaded (hyper) assembly; its arity is not checked.
        /// </summary>
        HyperAssemblyReference = 1 << 1,
        /// <summary>
        /// The function is a static member function of a class.
        /// </summary>
        MemberFunctionStatic = 1 << 2,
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
        /// <summary>
        /// A reduction: a rule that rewrites matching expressions; its code is an expression.
        /// </summary>
        Reduction = 1 << 4,
        /// <summary>
        /// The body of a class definition: its members are not checked for use before initialization.
        /// </summary>
        Class = 1 << 5,
    }
}
