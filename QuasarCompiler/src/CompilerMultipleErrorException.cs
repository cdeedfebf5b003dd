/*
 * Wraps a sequence of CompilerMessage values in one exception, so several errors travel together.
 */
using System;
using System.Collections.Generic;
namespace Quasar.Compiler {
    [Serializable()]
    public class CompilerMultipleErrorException : Exception {
        public IEnumerable<CompilerMessage> errors;
        protected CompilerMultipleErrorException(
        System.Runtime.Serialization.SerializationInfo information,
        System.Runtime.Serialization.StreamingContext context)
        : base(information, context) { }
        public CompilerMultipleErrorException(IEnumerable<CompilerMessage> errors) {
            // Only the reference is stored; a lazy sequence is not enumerated here.
            this.errors = errors;
        }
    }
}
