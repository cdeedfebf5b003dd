using System;
using System.Runtime.InteropServices;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Two floats laid out like the native vec2 (a = x, b = y), e.g. a point or a scale of a vector layer command.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct vec2
    {
        public float a, b;
    }
}
