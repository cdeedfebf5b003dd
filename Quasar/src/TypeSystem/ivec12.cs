using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 12-dimensional array as 12 ints in sequence, laid out like the native ivec12; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec12
    {
        public int a, b, c, d, e, f, g, h, i, j, k, l;
    }
}
