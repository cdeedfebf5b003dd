using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Quasar.Utils
{
	/// <summary>
	/// A dictionary that remembers the order in which keys were added: enumeration, Keys and
	/// Values follow insertion order. Lookups go through a hash table.
	/// </summary>
	[Serializable]
	public class OrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>, ICloneable
	{
		private readonly Dictionary<TKey, TValue> dict;
		private readonly List<TKey> order;

		public OrderedDictionary()
		{
			dict = new Dictionary<TKey, TValue>();
			order = new List<TKey>();
		}

		/// <summary>
		/// Creates a dictionary holding the given pairs, in order.
		/// </summary>
		public OrderedDictionary(IEnumerable<KeyValuePair<TKey, TValue>> items) : this()
		{
			foreach (var item in items)
				Add(item.Key, item.Value);
		}

		public TValue this[TKey key]
		{
			get { return dict[key]; }
			set
			{
				if (!dict.ContainsKey(key))
					order.Add(key);
				dict[key] = value;
			}
		}

		/// <summary>
		/// The keys in insertion order.
		/// </summary>
		public ICollection<TKey> Keys { get { return order.AsReadOnly(); } }

		/// <summary>
		/// The values in the insertion order of their keys.
		/// </summary>
		public ICollection<TValue> Values { get { return order.Select(k => dict[k]).ToList().AsReadOnly(); } }

		public int Count { get { return order.Count; } }

		public bool IsReadOnly { get { return false; } }

		public void Add(TKey key, TValue value)
		{
			dict.Add(key, value);
			order.Add(key);
		}

		public void Add(KeyValuePair<TKey, TValue> item)
		{
			Add(item.Key, item.Value);
		}

		public bool ContainsKey(TKey key)
		{
			return dict.ContainsKey(key);
		}

		public bool Contains(KeyValuePair<TKey, TValue> item)
		{
			TValue value;
			return dict.TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			return dict.TryGetValue(key, out value);
		}

		public bool Remove(TKey key)
		{
			if (!dict.Remove(key))
				return false;
			order.Remove(key);
			return true;
		}

		public bool Remove(KeyValuePair<TKey, TValue> item)
		{
			return Contains(item) && Remove(item.Key);
		}

		public void Clear()
		{
			dict.Clear();
			order.Clear();
		}

		/// <summary>
		/// The position of key in insertion order, or -1.
		/// </summary>
		public int IndexOf(TKey key)
		{
			return dict.ContainsKey(key) ? order.IndexOf(key) : -1;
		}

		/// <summary>
		/// Gives an entry a new key, keeping its value and position.
		/// </summary>
		public void RenameKey(TKey oldKey, TKey newKey)
		{
			TValue value = dict[oldKey];
			dict.Remove(oldKey);
			dict.Add(newKey, value);
			order[order.IndexOf(oldKey)] = newKey;
		}

		public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
		{
			foreach (var item in this)
				array[arrayIndex++] = item;
		}

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
		{
			foreach (TKey key in order)
				yield return new KeyValuePair<TKey, TValue>(key, dict[key]);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// A copy with the same keys, order and values (the values are shared).
		/// </summary>
		public object Clone()
		{
			return new OrderedDictionary<TKey, TValue>(this);
		}

		/// <summary>
		/// A copy with the same keys and order, in which every value is copied with
		/// Compiler.Utils.DeepCopyValue.
		/// </summary>
		public OrderedDictionary<TKey, TValue> DeepCopy()
		{
			var result = new OrderedDictionary<TKey, TValue>();
			foreach (var item in this)
				result.Add(item.Key, Compiler.Utils.DeepCopyValue(item.Value));
			return result;
		}
	}
}
