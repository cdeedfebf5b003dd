using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 10-dimensional array as 10 ints in sequence, laid out like the native ivec10; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec10
    {
        public int a, b, c, d, e, f, g, h, i, j;
    }
}
