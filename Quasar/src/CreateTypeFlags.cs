/*
 * Flags that pick a class's mutability when a type is created.
 */
using System;

namespace Quasar
{
    [Flags]
    public enum CreateTypeFlags
    { 
        None = 0,
        /// <summary>
        /// Mutable_Class equals None (0), so it is the absence of the other bits, not a bit that
        /// can be tested.
        /// </summary>
        Mutable_Class = None,
        Immutable_Class = 1,
        Dynamic_Class = 2
    }

} // namespace
