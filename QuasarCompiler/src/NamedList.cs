using System.Collections.Generic;

namespace Quasar.Compiler
{
	/* list of key/value pairs that keeps the insertion order */
	public class NamedList<T, R> : List<KeyValuePair<T, R>>
	{
		/// <summary>
		/// Repeated keys are kept as separate pairs, in insertion order.
		/// </summary>
		public void Add(T t, R r)
		{
			base.Add(new KeyValuePair<T, R>(t, r));
		}
	}
}
