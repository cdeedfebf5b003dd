using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 4-dimensional array as 4 ints in sequence, laid out like the native ivec4; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec4
    {
        public int a, b, c, d;
    }
}
