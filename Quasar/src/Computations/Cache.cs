using System;
using System.Collections.Generic;

namespace Quasar.Computations
{
    /// <summary>
    /// A thread-safe key/value store for values that are expensive to compute (type descriptions
    /// of .NET types and the like). A key that is added twice keeps the latest value.
    /// </summary>
    public class Cache<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (items)
                return items.TryGetValue(key, out value);
        }

        /// <summary>
        /// Reads a value (the key must be present) or stores one.
        /// </summary>
        public TValue this[TKey key]
        {
            get { lock (items) return items[key]; }
            set { lock (items) items[key] = value; }
        }

        public void Add(TKey key, TValue value)
        {
            lock (items)
                items[key] = value;
        }
    }
}
