using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Quasar.Runtime.GUI
{
    /// <summary>
    /// Formatting of sizes, rates, durations and names for display (profiler views, labels and
    /// tooltips).
    /// </summary>
    public static class Misc
    {
        static readonly string[] sizeUnits = { "bytes", "KB", "MB", "GB", "TB", "PB" };
        static readonly string[] prefixes = { "", "K", "M", "G", "T", "P", "E" };

        /// <summary>
        /// A byte count in the largest binary unit that keeps the value at or above 1, such as
        /// "512 bytes" or "1.50 MB".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            double value = Math.Abs((double)bytes);
            int unit = 0;
            while (value >= 1024 && unit < sizeUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            if (bytes < 0)
                value = -value;
            return unit == 0
                ? string.Format(CultureInfo.InvariantCulture, "{0} {1}", bytes, sizeUnits[0])
                : string.Format(CultureInfo.InvariantCulture, "{0:0.00} {1}", value, sizeUnits[unit]);
        }

        /// <summary>
        /// A transfer rate, such as "1.50 MB/s".
        /// </summary>
        public static string FormatBytesPerSec(long bytesPerSec)
        {
            return FormatBytes(bytesPerSec) + "/s";
        }

        /// <summary>
        /// A duration given in timer ticks (100 ns), such as "12.5 µs", "3.20 ms" or "1.25 s".
        /// </summary>
        public static string FormatTime(double ticks)
        {
            return FormatTimeMSecs(ticks / TimeSpan.TicksPerMillisecond);
        }

        /// <summary>
        /// A duration given in milliseconds, in µs below 1 ms, in s from 1000 ms and in minutes from
        /// one minute.
        /// </summary>
        public static string FormatTimeMSecs(double msecs)
        {
            double abs = Math.Abs(msecs);
            if (abs < 1)
                return string.Format(CultureInfo.InvariantCulture, "{0:0.0} µs", msecs * 1000);
            if (abs < 1000)
                return string.Format(CultureInfo.InvariantCulture, "{0:0.00} ms", msecs);
            if (abs < 60000)
                return string.Format(CultureInfo.InvariantCulture, "{0:0.00} s", msecs / 1000);
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00.0} min", (long)(msecs / 60000), (abs % 60000) / 1000);
        }

        /// <summary>
        /// A count of operations with a decimal prefix and the given unit, such as "2.35 GFlop".
        /// </summary>
        public static string FormatFLOPs(double count, string unit)
        {
            double value = Math.Abs(count);
            int prefix = 0;
            while (value >= 1000 && prefix < prefixes.Length - 1)
            {
                value /= 1000;
                prefix++;
            }
            if (count < 0)
                value = -value;
            return string.Format(CultureInfo.InvariantCulture, prefix == 0 ? "{0:0} {1}{2}" : "{0:0.00} {1}{2}", value, prefixes[prefix], unit);
        }

        /// <summary>
        /// A percentage with one decimal, such as "12.5%"; with isFraction the value is a fraction
        /// of 1 (0.125 gives "12.5%").
        /// </summary>
        public static string FormatPercentage(double value, bool isFraction)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0}%", isFraction ? value * 100 : value);
        }

        /// <summary>
        /// The name itself when it has at most maxLength characters; otherwise its start and end
        /// joined by "...", maxLength characters in all.
        /// </summary>
        public static string ShortenName(this string name, int maxLength)
        {
            if (name == null || name.Length <= maxLength)
                return name;
            if (maxLength <= 3)
                return name.Substring(0, Math.Max(0, maxLength));
            int head = (maxLength - 3 + 1) / 2;
            int tail = maxLength - 3 - head;
            return name.Substring(0, head) + "..." + name.Substring(name.Length - tail);
        }

        /// <summary>
        /// A memory address in hexadecimal, such as "0x00007f3a12c04000".
        /// </summary>
        public static string FormatAddress(ulong address)
        {
            return "0x" + address.ToString("x16");
        }
            /// <summary>
        /// The index of the first element that is the very object item (reference equality, not
        /// Equals), or -1.
        /// </summary>
        public static int ReferenceIndexOf<T>(IList<T> list, T item) where T : class
        {
            for (int i = 0; i < list.Count; i++)
                if (ReferenceEquals(list[i], item))
                    return i;
            return -1;
        }

        /// <summary>
        /// Binary search in a list sorted by comparer. Returns the index of an equal element
        /// (exactMatch true), otherwise the index where item would be inserted, clamped to the
        /// last element so that it always addresses an element of a non-empty list.
        /// </summary>
        public static int BinarySearchNearest<T>(this List<T> list, T item, IComparer<T> comparer, out bool exactMatch)
        {
            int index = list.BinarySearch(item, comparer);
            exactMatch = index >= 0;
            if (index < 0)
                index = Math.Min(~index, Math.Max(0, list.Count - 1));
            return index;
        }

        /// <summary>
        /// Comparers that order elements by a key taken from each element.
        /// </summary>
        public static class ProjectionComparer<T>
        {
            /// <summary>
            /// Orders by projection(element), with the default comparer of the key type.
            /// </summary>
            public static IComparer<T> Create<TKey>(Func<T, TKey> projection)
            {
                var keyComparer = Comparer<TKey>.Default;
                return Comparer<T>.Create((a, b) => keyComparer.Compare(projection(a), projection(b)));
            }
        }

        /// <summary>
        /// The number of columns taken by the leading white space of line, a tab advancing to the
        /// next multiple of tabSize.
        /// </summary>
        public static int CountIdentationSpace(int tabSize, string line)
        {
            int column = 0;
            foreach (char c in line)
            {
                if (c == ' ')
                    column++;
                else if (c == '\t')
                    column += tabSize - column % tabSize;
                else
                    break;
            }
            return column;
        }

        static readonly Regex quotedRegex = new Regex("'([^'\\s]+)'|\"([^\"\\n]+)\"", RegexOptions.Compiled);
        static readonly Regex inlineRegex = new Regex(@"(?<![\w*])\*([^*\n]+)\*(?![\w*])|(?<![\w_])_([^_\n]+)_(?![\w_])", RegexOptions.Compiled);
        static readonly Regex declarationRegex = new Regex(@"^(\w+|See also):$", RegexOptions.Compiled);

        /// <summary>
        /// Pango markup of a compiler or optimizer message: the text is escaped and every quoted
        /// name ('x' or "x") is shown in bold blue, e.g. "variable 'x' unused" gives
        /// "variable &lt;span foreground='blue'&gt;&lt;b&gt;'x'&lt;/b&gt;&lt;/span&gt; unused".
        /// </summary>
        public static string FormatMessageColorHighlighting(this string message)
        {
            var sb = new StringBuilder();
            FormatMessageColorHighlighting(sb, message);
            return sb.ToString();
        }

        /// <summary>
        /// Appends the markup of FormatMessageColorHighlighting(message) to sb.
        /// </summary>
        public static void FormatMessageColorHighlighting(StringBuilder sb, string message)
        {
            if (string.IsNullOrEmpty(message))
                return;
            int pos = 0;
            foreach (Match m in quotedRegex.Matches(message))
            {
                sb.Append(GLib.Markup.EscapeText(message.Substring(pos, m.Index - pos)));
                sb.Append("<span foreground='blue'><b>").Append(GLib.Markup.EscapeText(m.Value)).Append("</b></span>");
                pos = m.Index + m.Length;
            }
            sb.Append(GLib.Markup.EscapeText(message.Substring(pos)));
        }

        /// <summary>
        /// Appends Pango markup for a NaturalDocs comment. Each line is trimmed and escaped; lines
        /// starting with ':' become monospace code, "- ", "* " and "o " items become bullets,
        /// *bold* and _underlined_ words are marked, and a declaration line such as
        /// "Parameters:" is set in bold when boldHeadings is true. Lines are separated by '\n'.
        /// </summary>
        public static void NaturalDocsToPango(string text, StringBuilder sb, bool boldHeadings)
        {
            if (string.IsNullOrEmpty(text))
                return;
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (i > 0)
                    sb.Append('\n');
                if (line.StartsWith(":"))
                {
                    sb.Append("<tt>").Append(GLib.Markup.EscapeText(line.Substring(1).TrimEnd())).Append("</tt>");
                    continue;
                }
                if (line.StartsWith("- ") || line.StartsWith("* ") || line.StartsWith("o "))
                {
                    sb.Append("\u2022 ");
                    line = line.Substring(2).TrimStart();
                }
                else if (boldHeadings && declarationRegex.IsMatch(line))
                {
                    sb.Append("<b>").Append(GLib.Markup.EscapeText(line)).Append("</b>");
                    continue;
                }
                string escaped = GLib.Markup.EscapeText(line);
                sb.Append(inlineRegex.Replace(escaped, m => m.Groups[1].Success
                    ? "<b>" + m.Groups[1].Value + "</b>"
                    : "<u>" + m.Groups[2].Value + "</u>"));
            }
        }
    }
}
