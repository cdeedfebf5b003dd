using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Three ints laid out like the native ivec3 (a = x, b = y, c = z), passed by value to native kernels as grid, block and data dimensions.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ivec3
    {
        public int a, b, c;
    }
}
