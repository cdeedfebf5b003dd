using System.Collections;
using System.Collections.Generic;

namespace Quasar.Compiler.Backends.CUDA
{
    /// <summary>
    /// A list of key/value pairs kept sorted by key that, unlike SortedList, accepts a key more
    /// than once: pairs with equal keys stay in the order they were added. Lookups find the first
    /// pair of a key.
    /// </summary>
    internal sealed class SortedListEx<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly List<KeyValuePair<TKey, TValue>> items = new List<KeyValuePair<TKey, TValue>>();
        private readonly IComparer<TKey> comparer = Comparer<TKey>.Default;

        public void Add(TKey key, TValue value)
        {
            // After the last pair whose key is not greater, so equal keys keep their order.
            int index = items.Count;
            while (index > 0 && comparer.Compare(items[index - 1].Key, key) > 0)
                index--;
            items.Insert(index, new KeyValuePair<TKey, TValue>(key, value));
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            int index = IndexOf(key);
            value = index >= 0 ? items[index].Value : default(TValue);
            return index >= 0;
        }

        /// <summary>
        /// Setting replaces the value of the first pair of the key, or adds a pair.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                int index = IndexOf(key);
                if (index < 0)
                    throw new KeyNotFoundException(key.ToString());
                return items[index].Value;
            }
            set
            {
                int index = IndexOf(key);
                if (index < 0)
                    Add(key, value);
                else
                    items[index] = new KeyValuePair<TKey, TValue>(key, value);
            }
        }

        private int IndexOf(TKey key)
        {
            return items.FindIndex(pair => comparer.Compare(pair.Key, key) == 0);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
