using System;

namespace Quasar.Compiler
{
	/// <summary>
	/// Raised when an expression cannot be parsed.
	/// </summary>
	[Serializable]
	public class ParserException : Exception
	{
		public ParserException(string text) : base(text)
		{
		}

		/// <summary>
		/// The message is String.Format(format, args).
		/// </summary>
		public ParserException(string format, params object[] args) : base(String.Format(format, args))
		{
		}
	}
}
