using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 9-dimensional array as 9 ints in sequence, laid out like the native ivec9; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec9
    {
        public int a, b, c, d, e, f, g, h, i;
    }
}
