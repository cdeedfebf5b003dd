using System;
using System.Collections.Generic;
using System.Linq;

namespace Quasar.HyperionEngine.MemoryMgr
{
    /// <summary>
    /// Keeps per-thread translations of unified pointers to integer handles.
    /// The first time a given pointer is translated on a thread it is assigned the next
    /// number from a counter; later translations of the same pointer return that number.
    /// </summary>
    internal sealed class UnifiedPtrTranslation
    {
        private long counter;
        [ThreadStatic]
        private static UnifiedPtrTranslation _current;
        private Dictionary<UnifiedPtr, IntPtr> _data = new Dictionary<UnifiedPtr,IntPtr>();
        public UnifiedPtrTranslation() { 
        
        }

        public static UnifiedPtrTranslation Current
        {
            get
            {
                // A [ThreadStatic] initializer would run on one thread only, so each thread
                // creates its own table here on first use.
                if (_current == null)
                {
                    _current = new UnifiedPtrTranslation();
                }
                return _current;
            }
        }

        public IntPtr Translate( UnifiedPtr ptr )
        {
            IntPtr ret;
            if (_data.TryGetValue(ptr, out ret))
            {
                return ret;
            }
            // Pre-increment starts handles at 1, so IntPtr.Zero is never issued.
            ret = new IntPtr(++counter);
            _data[ptr] = ret;
            return ret;
        }

        public void Remove( UnifiedPtr ptr )
        {
            // The counter is not rewound, so a removed pointer translated again gets a new number.
            _data.Remove(ptr);
        }
    }
}
