/*
 * Exception the C parser throws, carrying the zero-based line where parsing stopped.
 */
using System;

namespace Quasar.Compiler.Frontends.Cpp
{


	public class ParserException : Exception
	{
		public int lineNumber;

		public ParserException (int lineNumber, string msg)
			:base(msg)
		{
			this.lineNumber = lineNumber;
		}
	}

}
