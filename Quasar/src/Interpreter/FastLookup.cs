using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Quasar.Interpreter
{
    /// <summary>
    /// A simple and fast dictionary.
    /// The performance is comparable ot System.Collections.Generic.Dictionary but unlike .net 4.0's dictionary
    /// it is able to lookup the object based on a pre-calculated hash value of the key.
    /// Remarks: This class is not suitable for dictionaries with a large number of entries!
    /// </summary>
    public class FastLookup: MarshalByRefObject,IEnumerable<string>,IDisposable
    {
        /// <summary>
        /// an entry of the dictionary
        /// </summary>
        public struct Entry {
            public string name;
            public int hash;
            public Quasar.Computations.QValue value;

            public Entry (string name, int hash, Quasar.Computations.QValue value){
                this.name = name;
                this.hash = hash;
                this.value = value;
            }
        }
        
        // bin array
        private readonly List<Entry>[] items;
        
        // number of items
        private int count;

        // mask for mapping a hash into the bin array
        private const int BIN_MASK = 127;

        public FastLookup ()
        {
            items = new List<Entry>[BIN_MASK + 1];
        }

        public int Count { get { return count; } }

        /// <summary>
        /// Calculates the hash of a given key. Note that this has is independent from the hash that is 
        /// used for mapping into the bin array.
        /// </summary>
        public static int CalcHash(string name)
        {
            // Uses string.GetHashCode, which is stable only within one process; the hash must not
            // be stored or passed to another process.
            return name.GetHashCode();
        }

        /// <summary>
        /// Adds a new item to the dictionary
        /// </summary>
        /// <param name="name">key</param>
        /// <param name="value">value</param>
        public void Add(string name, Quasar.Computations.QValue value)
        {
            int hash = CalcHash(name);
            // The low 7 bits choose one of 128 bins; entries whose hash differs but whose low bits
            // match share a chain.
            List<Entry> chain = items[hash & BIN_MASK];
            Entry item = new Entry(name, hash, value);
            if (chain == null) {
                chain = items [hash & BIN_MASK] = new List<Entry> ();
            } else {
                for (int i=0;i<chain.Count;i++) {
                    // The stored hash is compared before the name, so most non-matching entries
                    // are rejected by an int comparison.
                    if (chain[i].hash == hash && chain[i].name == name) {
                        // A duplicate key replaces the value in place without disposing the old
                        // one and without changing count.
                        chain[i] = item;
                        return; // item already exists
                    }
                }
            }
            chain.Add(item);
            count++;
        }
         
        /// <summary>
        /// Returns true, if the dictionary contains "name". The key's hash is fed in as parameter.
        /// </summary>
        public bool TryGetValueByHash(int hash, string name, out Quasar.Computations.QValue value)
        {
            // find bin
            List<Entry> chain = items[hash & BIN_MASK];
            if (chain == null) {
                // A miss returns a default QValue, which callers must not use.
                value = new Quasar.Computations.QValue();
                return false;
            }

            // search the chain
            for (int i = 0; i < chain.Count; i++) {
                var entr = chain [i];
                if (entr.hash == hash && entr.name == name) {
                    value = entr.value;
                    return true;
                }
            } 

            value = new Quasar.Computations.QValue();
            return false;
        }

        public bool TryGetValue(string name, out Quasar.Computations.QValue value)
        {
            int hash = CalcHash(name);
        
            return TryGetValueByHash(hash, name, out value);
        }

        public bool ContainsKey(string name)
        {
            Quasar.Computations.QValue discard;
            return TryGetValue(name, out discard);
        }

        /// <summary>
        /// Returns the value of the given key. Throws an exception if the key does not exist.
        /// </summary>
        public Quasar.Computations.QValue GetValue(string name)
        {
            Quasar.Computations.QValue value;
            int hash = CalcHash(name);
        
            if (!TryGetValueByHash(hash, name, out value)) {
                // Unlike TryGetValue, a missing key is an error here.
                throw new System.Collections.Generic.KeyNotFoundException();
            }

            return value;
        }
        
        /// <summary>
        /// Sets the value of the given key. The key's hash is fed in as parameter.
        /// If the key does not exist, it is added.
        /// If the key does exist, its value is replaced. The old value is disposed
        /// in that case.
        /// </summary>
        public void SetValueByHash(int hash, string name, Quasar.Computations.QValue value, bool disposeFirst = false)
        {
            // find bin
            List<Entry> chain = items[hash & BIN_MASK];
            var newItem = new Entry(name, hash, value);

            if (chain == null){
                chain = items[hash & BIN_MASK] = new List<Entry>();
            } else {

                // search the chain
                for (int i = 0; i < chain.Count; i++){
                    if (chain[i].hash == hash && chain[i].name == name) {
                        // store this one because it has to be disposed
                        var item = chain[i];
                        
                        // The replaced value is always disposed, whatever disposeFirst says; the
                        // caller hands ownership of the new value to the dictionary.
                        item.value.Dispose();
                        
                        // store the new value
                        chain[i] = newItem; 
                        return;
                    }
                }
            } 

            chain.Add(newItem);
            count++;
        }
        
        public void SetValue(string name, Quasar.Computations.QValue value, bool disposeFirst = false)
        {
            int hash = CalcHash(name);
            SetValueByHash(hash, name, value, disposeFirst);
        }

        /// <summary>
        /// Disposes all entries of the dictionary.
        /// </summary>
        public void Dispose()
        {
            Clear();
        }

        /// <summary>
        /// Removes items from the dictionary.
        /// </summary>
        public void Remove(string name)
        {
            int hash = CalcHash(name);
            List<Entry> chain = items[hash & BIN_MASK];
            if (chain == null) return; // item does not exist
            for (int i=0; i < chain.Count; i++)
            {
                if (chain[i].hash == hash && chain[i].name == name){
                    // The removed value is not disposed; the caller takes it over.
                    chain.RemoveAt(i);
                    --count;
                    return;
                }
            }
        }

        /// <summary>
        /// Removes all items from the dictionary.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < items.Length; i++){
                if (items[i] != null)
                {
                    // The dictionary owns its values, so each one is disposed before its bin is
                    // dropped.
                    foreach (var item in items[i])
                        item.value.Dispose();
                    items[i] = null;
                }
            }

            count = 0;
        }

        /// <summary>
        /// Enumerates all keys.
        /// </summary>
        public IEnumerator<string> GetEnumerator()
        {
            int i = 0;
            // Keys come out in bin order, not in insertion order.
            while (i < items.Length){
                if (items[i] != null){
                    foreach (Entry list in items[i])
                        yield return list.name;
                }
                i++;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Implements "getter" and "setter".
        /// </summary>
        public Quasar.Computations.QValue this[string name]{
            get{
                return GetValue(name);
            }
            set{
                // The setter disposes any value it replaces, unlike Add.
                SetValue(name, value);
            }
        }
        
    }
}
