using Quasar.Compiler;

namespace Quasar.Computations
{
	/// <summary>
	/// Context interface.
	/// </summary>
	public interface IContext
	{
		/// <summary>
		/// Adds variable to the current context.
		/// </summary>
		/// <param name="name">Name.</param>
		/// <param name="value">Value.</param>
		void Add(string name, QValue value);

		/// <summary>
		/// Gets instruction pointer.
		/// </summary>
		/// <value>The instruction pointer.</value>
		int Ip { get; }
		/// <summary>
		/// Gets function descriptor.
		/// </summary>
		/// <value>The descriptor.</value>
		FunctionDescriptor Descriptor { get; }
		/// <summary>
		/// Gets line number in the source code corresponding to the current instruction pointer.
		/// </summary>
		/// <value>The line number.</value>
		LineNumberRange LineNumber { get; }

		/// <summary>
		/// Gets a value indicating whether this context instance is global context.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is global context; otherwise, <c>false</c>.
		/// </value>
		bool IsGlobalContext { get; }
		/// <summary>
		/// Gets the name of the source file.
		/// </summary>
		/// <value>The name of the source file.</value>
		string SourceFileName { get; }

		/// <summary>
		/// Gets the count of variables in the current context.
		/// </summary>
		/// <value>The count.</value>
		int Count { get; }
		/// <summary>
		/// Gets variable names.
		/// </summary>
		/// <value>The keys.</value>
		string[] Keys { get; }

		/// <summary>
		/// Tries to get a variable with a specified name and return its value.
		/// </summary>
		/// <param name="varName">Name of variable.</param>
		/// <param name="value">Out parameter.</param>
		/// <returns>Returns true if the local variable exists. False otherwise.</returns>
		bool TryGetValue(string varName, out QValue value);

		/// <summary>
		/// Gets or sets variable by name.
		/// </summary>
		/// <value>The variable value.</value>
		QValue this[string varName] { get; set; }
	}
}
