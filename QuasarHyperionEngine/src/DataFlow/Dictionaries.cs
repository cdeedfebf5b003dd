/*
 * Two set-valued containers for the data-flow code. HashSetDictionary maps each key to a HashSet
 * built with one shared value comparer. It creates a key's set on the first Add and drops the key
 * when Remove empties its set, so these methods never leave a key mapped to an empty set.
 * FastHashSet keeps a single element in a field until a second distinct element arrives, then
 * moves to a HashSet built with its comparer. Enumeration yields the field first, then the set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quasar.Profiler;
using Quasar.HyperionEngine.MemoryResourceMgr;

namespace Quasar.HyperionEngine.DataFlow
{
    using Quasar.Compiler;

    public class HashSetDictionary<T, R>
        : Dictionary<T, HashSet<R>>
        where R : class
    {
        /// <summary>
        /// Equality used by every inner HashSet this dictionary creates; keys themselves are
        /// compared by the base Dictionary's default comparer.
        /// </summary>
        IEqualityComparer<R> comparer;

        public HashSetDictionary()
        {
            this.comparer = EqualityComparer<R>.Default;
        }

        public HashSetDictionary(IEqualityComparer<R> comparer)
        {
            this.comparer = comparer;
        }

        public IEqualityComparer<R> ValueComparer
        {
            get { return this.comparer; }
        }

        public void Add(T t, R r)
        {
            HashSet<R> hashset;
            if (this.TryGetValue(t, out hashset))
            {
                hashset.Add(r);
                return;
            }


            // First value for a key: the new set uses the stored value comparer, so two values
            // equal under it collapse to one entry.
            this.Add(t, new HashSet<R>(this.comparer) { r });
        }

        public void Remove(T t, R r)
        {
            HashSet<R> hashset;
            if (this.TryGetValue(t, out hashset))
            {
                hashset.Remove(r);
                // Removing the last value also removes the key, so lookups never find an empty
                // set.
                if (hashset.Count == 0)
                    this.Remove(t);
                return;
            }
        }

        /// <summary>
        /// Returns the live set, not a copy, or an empty sequence for an unknown key; never null.
        /// </summary>
        public IEnumerable<R> Lookup(T t)
        {
            HashSet<R> hashset;
            if (this.TryGetValue(t, out hashset))
                return hashset;
            return Enumerable.Empty<R>();
        }
    }

    public class FastHashSet<T>
        : IEnumerable<T>
        where T : class
    {
        EqualityComparer<T> comparer;
        /// <summary>
        /// Holds the element inline while the set has exactly one; after AddRange, at most one of
        /// singleton and hashset is in use.
        /// </summary>
        T singleton;
        HashSet<T> hashset;

        public FastHashSet(IEnumerable<T> enumerable, EqualityComparer<T> comparer)
        {
            this.comparer = comparer;
            this.AddRange(enumerable);
        }

        public FastHashSet(EqualityComparer<T> comparer)
        {
            this.comparer = comparer;
        }

        public IEnumerator<T> GetEnumerator()
        {
            if (this.singleton != null)
                yield return this.singleton;
            if (this.hashset != null)
                foreach (var entry in this.hashset)
                    yield return entry;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void AddRange(IEnumerable<T> enumerable)
        {
            // With a singleton stored, an input whose entries all equal it (an empty input
            // included) changes nothing; otherwise the input and the singleton move into a new
            // HashSet. The input may be enumerated more than once.
            if (this.singleton != null)
                if (enumerable.All(entry => this.comparer.Equals(entry, this.singleton))) //Check if all entries match the singleton
                    return;
                else
                {
                    // This HashSet is built with the stored comparer, so later duplicates are
                    // judged by it.
                    this.hashset = new HashSet<T>(enumerable, this.comparer);
                    this.hashset.Add(this.singleton);
                    this.singleton = null;
                    return;
                }

            // Exactly one entry added to an empty set is stored inline: AddRange(new[] { a }) sets
            // singleton to a and leaves hashset null.
            if (this.hashset == null && enumerable.Count() == 1)
                if ((this.singleton = enumerable.Single()) != null)
                    return;

            this.hashset = this.hashset ?? new HashSet<T>(enumerable, this.comparer);
            this.hashset.AddRange(enumerable);
        }
    }
}
