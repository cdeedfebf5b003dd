/*
 * Interns strings: the first lookup of a key stores that key and returns it, and each later equal
 * key gets back that first instance. Equal names therefore share one string object until Clear
 * empties the table.
 */
using System.Collections.Generic;

namespace Quasar.Compiler
{
    public class SymbolCache
    {
        private readonly Dictionary<string, string> stringSymbols = new Dictionary<string, string>();

        public SymbolCache()
        {
        }

        public string GetCachedString(string key)
        {
            string ret;
            if (this.stringSymbols.TryGetValue(key, out ret))
                return ret;
            this.stringSymbols.Add(key, key);
            return key;
        }

        public void Clear()
        {
            this.stringSymbols.Clear();
        }
    }
}
