using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 13-dimensional array as 13 ints in sequence, laid out like the native ivec13; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec13
    {
        public int a, b, c, d, e, f, g, h, i, j, k, l, m;
    }
}
