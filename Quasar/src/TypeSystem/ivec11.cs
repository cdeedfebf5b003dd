using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 11-dimensional array as 11 ints in sequence, laid out like the native ivec11; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec11
    {
        public int a, b, c, d, e, f, g, h, i, j, k;
    }
}
