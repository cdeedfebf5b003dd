using System;
using System.Globalization;
using System.Text;

namespace Quasar.Computations
{
    public static partial class CoreLibrary
    {
        /// <summary>
        /// Formats the arguments after the format string (the first argument) as C's sprintf does:
        /// %d %i %u %x %X %o %c %e %E %f %g %G %s and %%, with the flags '-', '0', '+' and ' ', a
        /// width and a precision. Values that are not scalars are printed with their string form.
        /// </summary>
        public static QValue sprintf(params QValue[] args)
        {
            if (args.Length == 0 || args[0].type != QValue.Types.QVT_STRING)
                throw new ArgumentException("sprintf: the first argument should be a format string!");
            string fmt = (string)args[0].value;
            var sb = new StringBuilder();
            int argIndex = 1;
            for (int i = 0; i < fmt.Length; i++)
            {
                if (fmt[i] != '%')
                {
                    sb.Append(fmt[i]);
                    continue;
                }
                int start = i++;
                string flags = "";
                while (i < fmt.Length && "-0+ #".IndexOf(fmt[i]) >= 0)
                    flags += fmt[i++];
                int width = 0, precision = -1;
                while (i < fmt.Length && char.IsDigit(fmt[i]))
                    width = width * 10 + (fmt[i++] - '0');
                if (i < fmt.Length && fmt[i] == '.')
                {
                    precision = 0;
                    while (++i < fmt.Length && char.IsDigit(fmt[i]))
                        precision = precision * 10 + (fmt[i] - '0');
                }
                if (i >= fmt.Length)
                {
                    sb.Append(fmt, start, i - start);
                    break;
                }
                char conv = fmt[i];
                if (conv == '%')
                {
                    sb.Append('%');
                    continue;
                }
                if (argIndex >= args.Length)
                    throw new ArgumentException(string.Format("sprintf: not enough arguments for format '{0}'!", fmt));
                sb.Append(Pad(FormatOne(conv, flags, precision, args[argIndex++]), flags, width));
            }
            return new QValue(sb.ToString());
        }

        static string FormatOne(char conv, string flags, int precision, QValue val)
        {
            var ci = CultureInfo.InvariantCulture;
            bool numeric = val.type == QValue.Types.QVT_SCALAR;
            string s;
            switch (conv)
            {
                case 'd': case 'i': case 'u':
                    if (!numeric) return val.ToString();
                    s = ((long)System.Math.Truncate(val.ToDouble())).ToString(ci);
                    break;
                case 'x': case 'X': case 'o':
                    if (!numeric) return val.ToString();
                    long l = (long)System.Math.Truncate(val.ToDouble());
                    s = conv == 'o' ? Convert.ToString(l, 8) : l.ToString(conv == 'x' ? "x" : "X", ci);
                    return s;
                case 'c':
                    return numeric ? ((char)(int)val.ToDouble()).ToString() : val.ToString();
                case 'e': case 'E':
                    if (!numeric) return val.ToString();
                    s = val.ToDouble().ToString("0." + new string('0', precision < 0 ? 6 : precision) + (conv == 'e' ? "e+00" : "E+00"), ci);
                    break;
                case 'f': case 'F':
                    if (!numeric) return val.ToString();
                    s = val.ToDouble().ToString("F" + (precision < 0 ? 6 : precision), ci);
                    break;
                case 'g': case 'G':
                    if (!numeric) return val.ToString();
                    s = val.ToDouble().ToString((conv == 'g' ? "g" : "G") + (precision < 0 ? 6 : System.Math.Max(precision, 1)), ci);
                    break;
                case 's':
                    s = val.ToString();
                    return precision >= 0 && precision < s.Length ? s.Substring(0, precision) : s;
                default:
                    throw new ArgumentException(string.Format("sprintf: unknown conversion '%{0}'!", conv));
            }
            if (!s.StartsWith("-"))
            {
                if (flags.Contains("+")) s = "+" + s;
                else if (flags.Contains(" ")) s = " " + s;
            }
            return s;
        }

        static string Pad(string s, string flags, int width)
        {
            if (s.Length >= width) return s;
            if (flags.Contains("-")) return s.PadRight(width);
            if (flags.Contains("0") && s.Length > 0 && (char.IsDigit(s[s.Length - 1]) || s.EndsWith(".")))
            {
                int sign = (s[0] == '-' || s[0] == '+' || s[0] == ' ') ? 1 : 0;
                return s.Substring(0, sign) + new string('0', width - s.Length) + s.Substring(sign);
            }
            return s.PadLeft(width);
        }
    }
}
