/*
 * Compiler exception that carries only a text message, given directly or built from a format and
 * arguments.
 */
using System;
namespace Quasar.Compiler {
    [Serializable()]
    public class GenericCompilerException : Exception {
        protected GenericCompilerException(
        System.Runtime.Serialization.SerializationInfo information,
        System.Runtime.Serialization.StreamingContext context)
        : base(information, context) { }
         public GenericCompilerException (string msg) :
            base (msg)
        {
        }
        /// <summary>
        /// string.Format runs during construction, so ("{0} of {1}", 3, 5) yields "3 of 5", while a
        /// bad format throws FormatException instead.
        /// </summary>
        public GenericCompilerException (string format, params object[] args) :
            base (string.Format (format, args))
        {
        }
    }
}
