using System;

namespace Quasar.TypeSystem
{
    [Flags]
    public enum TypedMethodFlags : uint
    {
        /// <summary>
        /// Stored as uint, so bits up to 31 are available.
        /// </summary>
        None = 0,
        VoidReturn = 1 << 0,
        VariadicArguments = 1 << 1, // Has variadic arguments
        Static = 1 << 2,    // Has static return var
        Parallelizable = 1 << 3,    // A Kernel can be parallelized
        EnableAutoKernelGenerator = 1 << 4, // KernelGenerator will be generated and kept untill Library -> Destroy.
        Overridable = 1 << 5, // Method defined in a base type can be overriden by a descendant type.

        /// <summary>
        /// A hint only; it is a separate bit from Parallelizable and both may be set.
        /// </summary>
        HintNonParallelizable = 1 << 6, // Uninspected managed method that doesn't depend on managed data - hintNotParallelizable attribute.
        
        ReturnValueOnStack = 1 << 7, // Stack based method, inlined, wired to work in the environment that it comes from.
        SupportsReorderedScheduling = 1 << 8, // Supports scheduling at the level of expression instead of at the level of sequence of statements.
        /// <summary>
        /// Shares its meaning with TypedFieldFlags.CallOnMainThread, but it is bit 9 here and bit 3
        /// there.
        /// </summary>
        CallOnMainThread = 1 << 9,  // Execute the method body but only on Main thread.
        PureFunction = 1 << 10, // The result depends only on the arguments and the call has no side effects.
    }
}
