/*
 * Immutable pair of an offset and a size, set only through the constructor.
 */
namespace Quasar.HyperionEngine.DataLayouts {
    using System;

    public struct OffsetSize {
        public readonly Int32 offset;

        public readonly Int32 size;

        public OffsetSize(Int32 offset, Int32 size) {
            this.offset = offset;
            this.size = size;
        }
    }
}
