using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 6-dimensional array as 6 ints in sequence, laid out like the native ivec6; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec6
    {
        public int a, b, c, d, e, f;
    }
}
