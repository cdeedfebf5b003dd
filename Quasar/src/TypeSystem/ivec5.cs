using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// The dimensions of a 5-dimensional array as 5 ints in sequence, laid out like the native ivec5; unused trailing dimensions are 1.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec5
    {
        public int a, b, c, d, e;
    }
}
