/*
 * Describes a layout of exactly one field, built from the stored element type and dimension limit
 * and without a nested layout.
 */
namespace Quasar.HyperionEngine.DataLayouts {
    using System.Collections;
    using System.Collections.Generic;

    using Quasar.Computations.Math;

    internal sealed class SimpleDataLayout : DataLayout {
        protected MatrixElemTypeId dataType;

        protected int maxDims;

        public SimpleDataLayout(MatrixElemTypeId dataType, int maxDims = 0) {
            this.dataType = dataType;
            this.maxDims = maxDims;
        }

        /// <summary>
        /// As an iterator, each enumeration builds a new FieldLayout from the current field values.
        /// </summary>
        public override IEnumerator<FieldLayout> GetEnumerator() {
            yield return new FieldLayout(this.dataType, this.maxDims);
        }
    }
}
