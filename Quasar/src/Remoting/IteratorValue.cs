using System;

namespace Quasar.Remoting
{
    /// <summary>
    /// Position of one item of a distributed loop (up to three dimensions), passed to a remote
    /// call so the function receives it as its 'pos' argument. Coordinates are stored as floats.
    /// </summary>
    [Serializable]
    public struct IteratorValue
    {
        public float x;
        public float y;
        public float z;

        public IteratorValue(int x)
            : this(x, 0, 0)
        {
        }

        public IteratorValue(int x, int y)
            : this(x, y, 0)
        {
        }

        public IteratorValue(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
