/*
 * Recovers the source text of a compiled program for a line range, and defines a value type that
 * identifies a module import by file name, module name and module type, with field-wise equality
 * and hashing.
 */
using System;
using System.Text;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler {
    public static class CompiledProgramExtensions {

        /// <summary>
        /// Lines are 1-based and inclusive. For start 3 and end 4 the result is codeLines[2] and
        /// codeLines[3], each trimmed and joined with no separator. A missing source gives a
        /// bracketed notice, an end past the last line is reported as a changed file, and a start
        /// below 1 gives an empty string.
        /// </summary>
        public static string GetCodeLine(this ICompiledProgram compiledProgram, LineNumberRange line_number) {
            var codeLines = compiledProgram.code_lines;
            if (codeLines == null) {
                return "[cannot show source - input file not found]";
            }

            if (line_number.end > codeLines.Length) {
                return "[the source file was changed]";
            }
            if (line_number.start >= 1) {
                StringBuilder b = new StringBuilder();
                for (int i = line_number.start; i <= line_number.end; i++) {
                    b.Append(codeLines[i - 1].Trim());
                }
                return b.ToString();
            }
            else {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Represents the required information to import a module.
    /// </summary>
    public struct ModuleImportInfo {

        public string moduleFileName;
        public string moduleName;
        public ModuleTypes type;

        public ModuleImportInfo(string moduleFileName, string moduleName, ModuleTypes type) {
            this.moduleFileName = moduleFileName;
            this.moduleName = moduleName;
            this.type = type;
        }

        /// <summary>
        /// Combines both names' hash codes and the type's integer value by XOR, so instances that
        /// Equals treats as equal hash alike.
        /// </summary>
        public override int GetHashCode() {
            return moduleFileName.GetHashCode() ^
                moduleName.GetHashCode() ^
                (int)type;
        }

        /// <summary>
        /// Equal only when file name, module name and type all match; obj is cast straight to
        /// ModuleImportInfo.
        /// </summary>
        public override bool Equals(object obj) {
            return moduleFileName == ((ModuleImportInfo)obj).moduleFileName &&
                moduleName == ((ModuleImportInfo)obj).moduleName &&
                type == ((ModuleImportInfo)obj).type;
        }
    }
}
