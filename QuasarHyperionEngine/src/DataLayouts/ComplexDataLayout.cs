/*
 * Holds an ordered list of field descriptions and yields them in insertion order. Each field has
 * an element type and either a dimension limit or a nested layout.
 */
namespace Quasar.HyperionEngine.DataLayouts {
    using System;
    using System.Collections;
    using System.Collections.Generic;

    using Quasar.Computations.Math;

    internal sealed class ComplexDataLayout : DataLayout {
        protected readonly List<FieldLayout> _items = new List<FieldLayout>();

        public ComplexDataLayout() {
        }

        /// <summary>
        /// Stores a field with maxDims 0 and no nested layout.
        /// </summary>
        public void Add(MatrixElemTypeId dataTypeId) {
            _items.Add(new FieldLayout(dataTypeId, 0));
        }

        /// <summary>
        /// The nested layout is stored as given, with maxDims fixed at 0.
        /// </summary>
        public void Add(MatrixElemTypeId dataTypeId, DataLayout layout) {
            _items.Add(new FieldLayout(dataTypeId, 0, layout));
        }

        public void Add(MatrixElemTypeId dataTypeId, Int32 maxDims) {
            _items.Add(new FieldLayout(dataTypeId, maxDims));
        }

        /// <summary>
        /// Returns the live list's enumerator, so calling Add while enumerating makes the
        /// enumerator throw InvalidOperationException.
        /// </summary>
        public override IEnumerator<FieldLayout> GetEnumerator() {
            return _items.GetEnumerator();
        }
    }
}
