using System.Collections.Generic;
using Quasar.Computations;

namespace Quasar.HyperionEngine
{
    /// <summary>
    /// Maps raw device pointers (of type TKey) to the host objects that own them, so that a
    /// pointer read back from a device can be turned into its object again.
    /// </summary>
    public sealed class ObjectStore<TKey, TValue> : IObjectStore
        where TValue : class, IRefCountable
    {
        private readonly Dictionary<TKey, TValue> objects = new Dictionary<TKey, TValue>();

        /// <summary>
        /// Registers obj under the pointer ptr; a later registration of the same pointer replaces
        /// the earlier one.
        /// </summary>
        public void Add(TKey ptr, TValue obj)
        {
            lock (objects)
                objects[ptr] = obj;
        }

        public void Remove(TKey ptr)
        {
            lock (objects)
                objects.Remove(ptr);
        }

        /// <summary>
        /// Returns the object registered under ptr, or null when the pointer is unknown.
        /// </summary>
        public TValue Lookup(TKey ptr)
        {
            TValue obj;
            lock (objects)
                return objects.TryGetValue(ptr, out obj) ? obj : null;
        }

        #region IObjectStore Members

        void IObjectStore.Add(object ptr, IRefCountable obj)
        {
            Add((TKey)ptr, (TValue)obj);
        }

        void IObjectStore.Remove(object ptr)
        {
            Remove((TKey)ptr);
        }

        IRefCountable IObjectStore.Lookup(object ptr)
        {
            return Lookup((TKey)ptr);
        }

        #endregion
    }
}
