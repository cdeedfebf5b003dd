/*
 * Base for layouts that expose their fields as a sequence of FieldLayout values; subclasses supply
 * only the generic enumerator.
 */
namespace Quasar.HyperionEngine.DataLayouts {
    using System.Collections;
    using System.Collections.Generic;

    using Quasar.Computations.Math;

    public abstract class DataLayout : IEnumerable<FieldLayout> {
        protected DataLayout() {
        }

        public abstract IEnumerator<FieldLayout> GetEnumerator();

        /// <summary>
        /// Forwards to the abstract method, so generic and non-generic enumeration see the same
        /// fields.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}
