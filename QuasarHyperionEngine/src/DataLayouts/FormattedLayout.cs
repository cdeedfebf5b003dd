/*
 * Describes a formatted data layout as per-field offset and size entries, plus a total size and an
 * alignment.
 */
using Quasar.Computations;
using Quasar.Computations.Math;


namespace Quasar.HyperionEngine.DataLayouts
{
    public struct FormattedLayout
    {
        public OffsetSize[] offsetSize;
        public int size;
        public int alignmentSize;
    }
}
