using System.Collections.Generic;

namespace Quasar.Spectroscope
{
    /// <summary>
    /// Sequence helpers of the debugger.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The elements of source with separator between each two of them: a, s, b, s, c.
        /// </summary>
        public static IEnumerable<T> Interleave<T>(this IEnumerable<T> source, T separator)
        {
            bool first = true;
            foreach (T item in source)
            {
                if (!first)
                    yield return separator;
                first = false;
                yield return item;
            }
        }
    }
}
