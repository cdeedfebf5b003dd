/*
 * Keeps an ordered list of named attribute arguments, each a name paired with an expression-tree
 * node. The Add overloads wrap numbers and strings as constant nodes, while the indexers return
 * values as Expression objects. Lookups by name scan in order and take the first match. Equality
 * compares entries in order, and ToString joins them with semicolons.
 */
using System.Collections.Generic;
using System.Text;
using System.Linq;

using Quasar.Compiler.Expressions;

namespace Quasar.Compiler.CodeFactory
{
	public class CodeAttributeParameters : IEnumerable<KeyValuePair<string, ExpressionTreeNode>>
	{
		#region Fields

		readonly NamedList<string, ExpressionTreeNode> items = new NamedList<string, ExpressionTreeNode>();

		#endregion
		#region Methods

		public CodeAttributeParameters() { }

		public void Add(string name, double value)
		{
			items.Add(name, value.MakeConstant(false));
		}

		public void Add(string name, int value)
		{
			items.Add(name, ((double)value).MakeConstant(true));
		}

		public void Add(string name, string value)
		{
			items.Add(name, value.MakeConstant());
		}

		public void Add(string name, ExpressionTreeNode value)
		{
			items.Add(name, value);
		}

		public void Insert(int index, string name, ExpressionTreeNode value)
		{
			items.Insert(index, new KeyValuePair<string, ExpressionTreeNode>(name, value));
		}

		public void AddIfNotExists(string name, ExpressionTreeNode value)
		{
			var comparer = new TypelessExpressionTreeNodeEqualityComparer();
			
			// An entry is skipped only when both the name and the node match by the comparer, so
			// the same name with a different node is still added.
			if (!items.Any(item => item.Key == name && comparer.Equals(item.Value, value)))
				Add(name, value);
		}

		public void RemoveAt(int index)
		{
			items.RemoveAt(index);
		}

		public int Count
		{
			get { return items.Count; }
		}

		public IEnumerator<KeyValuePair<string, ExpressionTreeNode>> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		static Expression ValueSelector(KeyValuePair<string, ExpressionTreeNode> pair)
		{
			// A null value marks a bare name, so it is read back as a reference to a variable
			// named by the key.
			if (pair.Value == null)
				return new Expression(ExpressionTreeNodeUtils.MakeVariableRef(pair.Key));
			return new Expression(pair.Value);
		}

		public Expression this[string key]
		{
			get { return items.Where(n => n.Key == key).Select(ValueSelector).FirstOrDefault(); }
			set
			{
				// The first entry with this key is replaced in place and keeps its position; if
				// there is none, the pair is appended.
				int index = items.FindIndex(n => n.Key == key);
				if (index < 0)
					Add(key, (ExpressionTreeNode)value);
				else items[index] = new KeyValuePair<string, ExpressionTreeNode>(key, value);
			}
		}
		public Expression this[int index]
		{
			get { return ValueSelector(items[index]); }
		}

		public bool Has(string key)
		{
			return items.Any(p => p.Key == key);
		}

		public bool TryGetValue(string key, out Expression expr)
		{
			foreach (var pair in items)
				if (pair.Key == key)
				{
					expr = pair.Value;
					return true;
				}
			expr = null;
			return false;
		}

		public override bool Equals(object obj)
		{
			var a = obj as CodeAttributeParameters;
			return a != null && this.SequenceEqual(a);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				int hash = 17;
				foreach (var pair in items)
					hash = hash * 31 + (pair.Key != null ? pair.Key.GetHashCode() : 0);
				return hash;
			}
		}

		public override string ToString()
		{
			var builder = new StringBuilder();
			for (int i = 0; i < items.Count; i++ )
			{
				var pair = items[i];
				// A key with a value prints as "key=value", a key with no value prints just the
				// key, and a null key prints just the value; for example a=1 followed by a bare b
				// gives "a=1; b".
				builder.AppendFormat(pair.Key != null ? 
					(pair.Value != null ? "{0}={1}" : "{0}") : "{1}", pair.Key, pair.Value);
				if(i != items.Count - 1)
					builder.Append("; ");
			}
			return builder.ToString();
		}

		#endregion
	}
}
