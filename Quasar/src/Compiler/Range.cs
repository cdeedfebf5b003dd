/*
 * A serializable integer interval with inclusive bounds, offering containment tests, a conversion
 * from a line-number range, and enumeration of each integer from Start to End.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Quasar.Compiler {
    [DebuggerDisplay("[{Start}-{End}]")]
    [Serializable]
    public struct Range : IEnumerable<int> {

        /// <summary>
        /// The default Range (0, 0); it has Length 1, and IsValid is false for it.
        /// </summary>
        public static readonly Range Empty = new Range();

        public int Start;
        public int End;

        public Range(int start, int end) {
            this.Start = start;
            this.End = end;
        }

        /// <summary>
        /// Bounds are inclusive, so Range(3, 5) has Length 3.
        /// </summary>
        public int Length {
            get {
                return End - Start + 1;
            }
        }

        public bool Contains(int value) {
            return Start <= value && value <= End;
        }

        public bool Contains(Range range) {
            return Start <= range.Start && range.End <= End;
        }

        /// <summary>
        /// True only when Start + End is positive; Empty, with both bounds 0, is not valid.
        /// </summary>
        public bool IsValid {
            get {
                return (Start + End) > 0;
            }
        }

        public static implicit operator Range(LineNumberRange r) {
            return new Range(r.start, r.end);
        }

        /// <summary>
        /// Prints a single number when both bounds agree, otherwise start-end such as 3-7.
        /// </summary>
        public override string ToString() {
            if (Start == End) {
                return Start.ToString();
            }
            return string.Format("{0}-{1}", Start, End);
        }

        /// <summary>
        /// Compares both bounds after casting obj straight to Range.
        /// </summary>
        public override bool Equals(object obj) {
            return (Start == ((Range)obj).Start) && (End == ((Range)obj).End);
        }

        public override int GetHashCode() {
            return Start.GetHashCode() ^ End.GetHashCode();
        }


        /// <summary>
        /// Yields Start through End inclusive; Enumerable.Range throws ArgumentOutOfRangeException
        /// when End is less than Start - 1.
        /// </summary>
        public IEnumerator<int> GetEnumerator() {
            return Enumerable.Range(Start, End - Start + 1).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return Enumerable.Range(Start, End - Start + 1).GetEnumerator();
        }
    }
}
