using System;

namespace Quasar.TypeSystem
{
    // Enumerates all possible scalar datatypes available in the nVidia Cuda C kernel specification.
    // Do not alter order of the declared elements.
    // See TypeRegistry.cs for more informaiton.
    public enum ScalarTypes
    {
        /// <summary>
        /// Values run 0, 1, 2 by position, so reordering or inserting changes every stored number.
        /// </summary>
        Single = 0,
        Double,
        Half,
        /// <summary>
        /// Any of the above: file name patterns match the files of every precision.
        /// </summary>
        Any,
    }
}
