/*
 * Declares an exception type whose only constructor passes a message to ApplicationException.
 */
using System;

namespace Quasar.Redshift.QuasarLink
{
	public class DebugSessionCanceledException : ApplicationException
	{
		public DebugSessionCanceledException (string message): base (message)
		{
		}
	}
}
