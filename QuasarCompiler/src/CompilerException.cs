/*
 * Holds a compile error tied to a source position: file name, line range, line text, description
 * and an optional symbol, kept in public fields and combined into Message. The serialization
 * constructor passes everything to the base Exception, so these fields are not filled by it.
 */
using System;
using Quasar.Compiler.Expressions;
namespace Quasar.Compiler {
    [Serializable()]
    public class CompilerException : Exception {
        public string source_filename;
        public LineNumberRange line_number;
        public string line_text;
        public string description;
        public string compiler_stacktrace;
        public Symbol targetSymbol;
        protected CompilerException(
        System.Runtime.Serialization.SerializationInfo information,
        System.Runtime.Serialization.StreamingContext context)
        : base(information, context) { }
        public CompilerException(string source_filename, LineNumberRange line_number, string description, string line_text, Symbol targetSymbol = null) {
            this.line_number = line_number;
            this.line_text = line_text;
            this.source_filename = source_filename;
            this.description = description;
            this.targetSymbol = targetSymbol;
        }
        public override string Message {
            get {
                // When line_number is invalid the line part is dropped, giving "a.qs: bad token";
                // otherwise "a.qs - Line " plus the range's text. GetFileName strips any directory
                // from source_filename.
                return string.Format(!line_number.IsValid ?
                    "{0}: {2}" : "{0} - Line {1}: {2}",
                    System.IO.Path.GetFileName(source_filename), line_number, description);
            }
        }
    }
}
