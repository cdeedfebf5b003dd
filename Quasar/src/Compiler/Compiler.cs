/*
 * Defines the message type the compiler reports to users and the inclusive source line range used
 * to locate messages and instructions. Messages capture the module's name and source file at
 * creation, and their equality ignores subType, module name and target symbol.
 */
using System;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler
{
    /// <summary>
    /// A message (error, warning, hint...) produced during compilation of a module.
    /// </summary>
    [Serializable]
    public class CompilerMessage
    {
        /// <summary>
        /// Together with source_filename, type and message, this is one of the four fields Equals
        /// compares.
        /// </summary>
        public readonly LineNumberRange line_number;
        public readonly Types type;
        public readonly int subType;
        /// <summary>
        /// Not readonly, unlike most fields, so the text can be changed after creation; this also
        /// changes the hash code.
        /// </summary>
        public string message;
        public readonly Expressions.Symbol targetSymbol;
        public string source_filename;
        public readonly string module_name;

        public enum Types
        {
            Error,
            Warning,
            PerformanceHint,
            Information,
            Optimization,
            LoopTransform
        }

        /// <summary>
        /// Copies the program's source file and module name at creation time, so later renames of
        /// the program do not affect the message.
        /// </summary>
        public CompilerMessage(ICompiledProgram program, LineNumberRange line_number, Types type, int subType, string message)
        {
            this.line_number = line_number;
            this.type = type;
            this.subType = subType;
            this.source_filename = program.source_filename;
            this.module_name = program.module_name;
            this.message = message;
        }

        public CompilerMessage(ICompiledProgram program, LineNumberRange line_number, Types type, int subType, Expressions.Symbol targetSymbol, string message)
            : this(program, line_number, type, subType, message)
        {
            this.targetSymbol = targetSymbol;
        }

        public static bool IsError(CompilerMessage arg)
        {
            return arg.type == Types.Error;
        }

        public static bool IsWarning(CompilerMessage arg)
        {
            return arg.type == Types.Warning;
        }

        public static bool IsInformation(CompilerMessage arg)
        {
            return arg.type == Types.Information;
        }

        public override string ToString()
        {
            return String.Format("{0}.q - line {1}: {2}", module_name, line_number, message);
        }

        /// <summary>
        /// Two messages with the same file, lines, type and text are equal even if subType or
        /// targetSymbol differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as CompilerMessage;
            if (other == null)
                return false;
            return other.source_filename == source_filename
                && other.line_number == line_number
                && other.type == type
                && other.message == message;
        }

        /// <summary>
        /// Uses the same four fields as Equals, so equal messages hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (source_filename?.GetHashCode() ?? 0) ^ line_number.GetHashCode() ^ type.GetHashCode() ^ message.GetHashCode();
        }
    }

    /// <summary>
    /// A range of source code lines (inclusive).
    /// </summary>
    [Serializable]
    public struct LineNumberRange
    {
        public short start;
        public short end;

        /// <summary>
        /// The default (0,0) range, which IsValid treats as invalid.
        /// </summary>
        public static readonly LineNumberRange Empty = new LineNumberRange();

        public LineNumberRange(short start, short end)
        {
            this.start = start;
            this.end = end;
        }

        public LineNumberRange(short line)
        {
            this.start = line;
            this.end = line;
        }

        /// <summary>
        /// Narrowing is unchecked, so a line above short.MaxValue wraps: 70000 becomes 4464.
        /// </summary>
        public static implicit operator LineNumberRange(int number)
        {
            return new LineNumberRange((short)number);
        }

        public static bool operator !=(LineNumberRange range1, LineNumberRange range2)
        {
            return range1.start != range2.start || range1.end != range2.end;
        }

        public static bool operator ==(LineNumberRange range1, LineNumberRange range2)
        {
            return range1.start == range2.start && range1.end == range2.end;
        }

        /// <summary>
        /// XOR makes (3,5) and (5,3) hash alike; Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return start ^ end;
        }

        public override bool Equals(object obj)
        {
            return obj is LineNumberRange && this == (LineNumberRange)obj;
        }

        /// <summary>
        /// Invalid ranges print "N/A", (3,3) prints "3", (3,5) prints "3-5".
        /// </summary>
        public override string ToString()
        {
            if (!IsValid)
                return "N/A";
            return start == end ? start.ToString() : String.Format("{0}-{1}", start, end);
        }

        /// <summary>
        /// Both ends are inclusive: (3,5) contains 3, 4 and 5.
        /// </summary>
        public bool Contains(int number)
        {
            return start <= number && number <= end;
        }

        public bool Contains(LineNumberRange range)
        {
            return start <= range.start && range.end <= end;
        }

        public bool IsValid
        {
            // Only the sum is tested, so (0,0) is invalid while (0,1) and (1,0) count as valid.
            get { return start + end > 0; }
        }

        public int Count
        {
            // Inclusive count: (3,5) gives 3, and a single line gives 1.
            get { return end - start + 1; }
        }
    }
}
