using System;
using System.Globalization;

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
        public static string ShortenName(string name, int maxLength)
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
    }
}
