/*
 * Exception type whose message-only constructor also writes the message, prefixed with the class
 * name in brackets, and the StackTrace property to the console; the other two constructors only
 * pass their arguments to Exception.
 */
using System;
using OpenTK;
using Quasar.TypeSystem;
using Quasar;

namespace AltSerialize {
	[Serializable]
	public class AltSerializeException : Exception {
		public AltSerializeException(string message) : base(message) {
			Console.WriteLine ("[AltSerializeException] "+message);
			Console.WriteLine (StackTrace);
		}
		
		public AltSerializeException(string message, Exception innerException) : base(message, innerException) {
		}
		
		public AltSerializeException() {}
	}
}
