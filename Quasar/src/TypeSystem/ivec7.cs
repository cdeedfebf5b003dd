using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 7-dimensional array as 7 ints in sequence, laid out like the native ivec7; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec7
    {
        public int a, b, c, d, e, f, g;
    }
}
