/*
 * Describes one field as an element type, a dimension limit and an optional nested layout. It is a
 * mutable struct, so changing an enumerated copy leaves the source layout unchanged.
 */
namespace Quasar.HyperionEngine.DataLayouts {
    using System;

    using Quasar.Computations.Math;

    public struct FieldLayout {
        public MatrixElemTypeId dataType;

        public Int32 maxDims;

        public DataLayout layout;

        public FieldLayout(
            MatrixElemTypeId dataType,
            Int32            maxDims = 0,
            DataLayout       layout = null) {
            this.dataType = dataType;
            this.maxDims = maxDims;
            this.layout = layout;
        }
    }
}
