/*
 * Holds the result of one parse: the source file name and the ordered list of statements the
 * parser appended.
 */
using System;
using System.Collections.Generic;

namespace Quasar.Compiler.Frontends.Cpp
{

	public class ParsedCodeFile : IDisposable
	{
		public string					fileName;
		public List<StatementInfo>		statements			= new List<StatementInfo> ();
	
		public ParsedCodeFile ()
		{
			
		}

		#region IDisposable implementation
		public void Dispose ()
		{
		}
		#endregion
	}
}
