using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 14-dimensional array as 14 ints in sequence, laid out like the native ivec14; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec14
    {
        public int a, b, c, d, e, f, g, h, i, j, k, l, m, n;
    }
}
