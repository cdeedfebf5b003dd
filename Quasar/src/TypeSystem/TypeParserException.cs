/*
 * Exception whose message is either plain text or built by String.Format from a format string and
 * its arguments.
 */
using System;

namespace Quasar.TypeSystem
{
	[Serializable]
	public class TypeParserException : Exception
	{
		public TypeParserException(string text) : base(text)
		{
		}

		public TypeParserException(string format, params object[] args) : base(String.Format(format, args))
		{
		}
	}
}
