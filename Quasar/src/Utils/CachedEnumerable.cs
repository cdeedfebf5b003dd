using System;
using System.Collections;
using System.Collections.Generic;

namespace Quasar.Utils
{
	/// <summary>
	/// Enumerates a source sequence at most once: items are stored as they are first read, and
	/// later enumerations (also interleaved ones) replay the stored items before reading on. When
	/// isValid returns false at the start of an enumeration, the stored items are dropped and the
	/// source is read again.
	/// </summary>
	public class CachedEnumerable<T> : IEnumerable<T>
	{
		private readonly IEnumerable<T> source;
		private readonly Func<bool> isValid;
		private readonly List<T> items = new List<T>();
		private IEnumerator<T> reader;
		private bool complete;

		public CachedEnumerable(IEnumerable<T> source, Func<bool> isValid)
		{
			this.source = source;
			this.isValid = isValid;
		}

		public IEnumerator<T> GetEnumerator()
		{
			lock (items)
			{
				if (!isValid())
				{
					items.Clear();
					complete = false;
					if (reader != null)
						reader.Dispose();
					reader = null;
				}
			}
			for (int i = 0; ; i++)
			{
				T item;
				lock (items)
				{
					if (i >= items.Count)
					{
						if (complete)
							yield break;
						if (reader == null)
							reader = source.GetEnumerator();
						if (!reader.MoveNext())
						{
							complete = true;
							reader.Dispose();
							reader = null;
							yield break;
						}
						items.Add(reader.Current);
					}
					item = items[i];
				}
				yield return item;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
