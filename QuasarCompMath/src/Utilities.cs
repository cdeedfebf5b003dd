/*
 * Provides an extension method that returns the zero-based position of the first item matching a
 * predicate, or -1 when no item matches or the sequence is empty.
 */
using System;
using System.Collections.Generic;

namespace Quasar.CompMath
{
    public static class Utilities
    {
        public static int IndexOfFirst<TItem>(this IEnumerable<TItem> items, Func<TItem, bool> matchCondition)
        {
            int ixMatch = 0;
            foreach(TItem item in items)
            {
                if (matchCondition(item))
                    return ixMatch;
                ixMatch++;
            }
            return -1;
        }
    }
}
