using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 16-dimensional array as 16 ints in sequence, laid out like the native ivec16; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec16
    {
        public int a, b, c, d, e, f, g, h, i, j, k, l, m, n, o, p;
    }
}
