/*
 * Groups values under keys. The list variant keeps every value in insertion order, duplicates
 * included, while the set variant collapses duplicates using an optional element comparer.
 */
using System;
using System.Collections.Generic;

namespace Quasar.Compiler
{
	/* dictionary mapping each key to a list of values */
	public class MultiDictionary<T, R> : Dictionary<T, List<R>>
	{
		public MultiDictionary()
		{
		}

		public MultiDictionary(IEqualityComparer<T> equalityComparer)
			: base(equalityComparer)
		{
		}

		public void Add(T t, R r)
		{
			List<R> values;
			// The first value for a key creates its collection. base.Add is named explicitly
			// because this Add(T, R) overload sits beside the inherited Add(T, List<R>).
			if (TryGetValue(t, out values))
			{
				values.Add(r);
			}
			else
			{
				List<R> newValues = new List<R>();
				newValues.Add(r);
				base.Add(t, newValues);
			}
		}
	}

	/* dictionary mapping each key to a set of values */
	public class MultiDictionaryHashSet<T, R> : Dictionary<T, HashSet<R>>
	{
		private IEqualityComparer<R> elemEqualityComparer;

		public MultiDictionaryHashSet()
		{
		}

		public MultiDictionaryHashSet(IEqualityComparer<T> equalityComparer, IEqualityComparer<R> elemEqualityComparer)
			: base(equalityComparer)
		{
			this.elemEqualityComparer = elemEqualityComparer;
		}

		public void Add(T t, R r)
		{
			HashSet<R> values;
			if (TryGetValue(t, out values))
			{
				values.Add(r);
			}
			else
			{
				// Without an element comparer, as after the parameterless constructor, the set
				// falls back to default equality for R.
				HashSet<R> newValues = elemEqualityComparer == null
					? new HashSet<R>()
					: new HashSet<R>(elemEqualityComparer);
				newValues.Add(r);
				base.Add(t, newValues);
			}
		}
	}

	public static class MultiDictionaryExtensions
	{
		/// <summary>
		/// Keys use the default comparer, and values under one key keep the enumeration order.
		/// </summary>
		public static MultiDictionary<T, R> ToMultiDictionary<A, T, R>(this IEnumerable<A> enumerable, Func<A, T> keyFunc, Func<A, R> valueFunc)
		{
			MultiDictionary<T, R> result = new MultiDictionary<T, R>();
			foreach (A item in enumerable)
			{
				result.Add(keyFunc(item), valueFunc(item));
			}
			return result;
		}
	}
}
