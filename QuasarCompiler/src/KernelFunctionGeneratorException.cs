/*
 * Signals a failure in kernel function generation, building its message with string.Format from a
 * description and arguments, and supports serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Quasar.Compiler
{
	[Serializable]
	public class KernelFunctionGeneratorException : GenericCompilerException
	{
        /// <summary>
        /// Any brace in description that does not refer to a supplied argument makes string.Format
        /// throw FormatException before the exception is created.
        /// </summary>
        public KernelFunctionGeneratorException(string description, params object[] args) : base(string.Format(description, args))
		{
	
		}

		protected KernelFunctionGeneratorException(SerializationInfo info, StreamingContext context) : base(info, context)
		{

        }
	}
}
