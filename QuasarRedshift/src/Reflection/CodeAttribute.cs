using Quasar.Compiler.Expressions;

namespace Quasar.Redshift.Reflection
{
	/// <summary>
	/// One parameter of a code attribute declaration (<c>{!name param=value, flag}</c>): its
	/// name and value expression (null for a bare flag).
	/// </summary>
	public class CodeAttribute
	{
		public readonly string name;
		public readonly ExpressionTreeNode value;

		public CodeAttribute(string name, ExpressionTreeNode value)
		{
			this.name = name;
			this.value = value;
		}
	}
}
