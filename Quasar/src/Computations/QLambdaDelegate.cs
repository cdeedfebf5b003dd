using System.Reflection;

namespace Quasar.Computations
{
	/// <summary>
	/// Defines a managed code-implemented lambda expression.
	/// </summary>
    [Obfuscation(Exclude = true)]
    public delegate void QLambdaDelegate(params QValue[] args);
}
