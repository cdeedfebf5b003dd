using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 8-dimensional array as 8 ints in sequence, laid out like the native ivec8; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec8
    {
        public int a, b, c, d, e, f, g, h;
    }
}
