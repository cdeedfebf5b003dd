using System;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Quasar.Compiler
{
    /// <summary>
    /// General helpers of the compiler and the runtime: sub-arrays, emptiness tests, copies,
    /// printable enum names and process invocation. Most are extension methods.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Returns count elements of src, starting at start.
        /// </summary>
        public static T[] Subarray<T>(this T[] src, int start, int count)
        {
            T[] result = new T[count];
            Array.Copy(src, start, result, 0, count);
            return result;
        }

        /// <summary>
        /// Returns a new array with item before the elements of array.
        /// </summary>
        public static T[] Prepend<T>(this T[] array, T item)
        {
            T[] result = new T[array.Length + 1];
            result[0] = item;
            Array.Copy(array, 0, result, 1, array.Length);
            return result;
        }

        /// <summary>
        /// Returns a new array with item after the elements of array.
        /// </summary>
        public static T[] Append<T>(this T[] array, T item)
        {
            T[] result = new T[array.Length + 1];
            Array.Copy(array, result, array.Length);
            result[array.Length] = item;
            return result;
        }

        /// <summary>
        /// True when the sequence is null or has no elements.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> x)
        {
            if (x == null)
                return true;
            var collection = x as ICollection<T>;
            return collection != null ? collection.Count == 0 : !x.Any();
        }

        /// <summary>
        /// Adds every item to the set; items already present are skipped.
        /// </summary>
        public static void AddRange<T>(this ISet<T> set, IEnumerable<T> items)
        {
            foreach (var item in items)
                set.Add(item);
        }

        /// <summary>
        /// Returns a shallow copy of a dictionary (null stays null).
        /// </summary>
        public static Dictionary<TKey, TValue> Copy<TKey, TValue>(this Dictionary<TKey, TValue> x)
        {
            return x == null ? null : new Dictionary<TKey, TValue>(x, x.Comparer);
        }

        /// <summary>
        /// Returns a copy of a dictionary in which every value is copied with DeepCopyValue (null
        /// stays null).
        /// </summary>
        public static Dictionary<TKey, TValue> DeepCopy<TKey, TValue>(this Dictionary<TKey, TValue> x)
        {
            if (x == null)
                return null;
            var result = new Dictionary<TKey, TValue>(x.Comparer);
            foreach (var item in x)
                result.Add(item.Key, DeepCopyValue(item.Value));
            return result;
        }

        /// <summary>
        /// A copy of value made by its own Clone (ICloneable), DeepCopy() or Copy() method, in this
        /// order; a value without any of them (strings, numbers, ...) is returned as is.
        /// </summary>
        public static T DeepCopyValue<T>(T value)
        {
            if (value == null)
                return value;
            var cloneable = value as ICloneable;
            if (cloneable != null)
                return (T)cloneable.Clone();
            foreach (string name in new[] { "DeepCopy", "Copy" })
            {
                MethodInfo method = value.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (method != null && typeof(T).IsAssignableFrom(method.ReturnType))
                    return (T)method.Invoke(value, null);
            }
            return value;
        }

        /// <summary>
        /// Gives an entry a new key, keeping its value.
        /// </summary>
        public static void RenameKey<TKey, TValue>(this Dictionary<TKey, TValue> x, TKey oldKey, TKey newKey)
        {
            TValue value = x[oldKey];
            x.Remove(oldKey);
            x.Add(newKey, value);
        }

        /// <summary>
        /// Moves the items of src to the end of dst; src is left empty.
        /// </summary>
        public static void Merge<T>(LinkedList<T> dst, LinkedList<T> src)
        {
            while (src.First != null)
            {
                var node = src.First;
                src.RemoveFirst();
                dst.AddLast(node);
            }
        }

        /// <summary>
        /// The printable name of an enum value: its Description attribute when present, otherwise
        /// its name.
        /// </summary>
        public static string ToCustomString(this Enum value)
        {
            string name = value.ToString();
            FieldInfo field = value.GetType().GetField(name);
            if (field != null)
            {
                var attr = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
                if (attr != null)
                    return attr.Description;
            }
            return name;
        }

        /// <summary>
        /// Lets an enumerator be used in foreach and LINQ.
        /// </summary>
        public static IEnumerable<T> ToIEnumerable<T>(IEnumerator<T> enumerator)
        {
            while (enumerator.MoveNext())
                yield return enumerator.Current;
        }

        /// <summary>
        /// The smallest element, or the default value (0) for an empty sequence.
        /// </summary>
        public static T MinOrDefault<T>(this IEnumerable<T> x)
        {
            return x.DefaultIfEmpty().Min();
        }

        /// <summary>
        /// The largest element, or the default value (0) for an empty sequence.
        /// </summary>
        public static T MaxOrDefault<T>(this IEnumerable<T> x)
        {
            return x.DefaultIfEmpty().Max();
        }

        /// <summary>
        /// The item with the smallest key; of equal keys the first one. Throws for an empty
        /// sequence.
        /// </summary>
        public static T GetMinimum<T>(IEnumerable<T> items, Func<T, double> key)
        {
            bool found = false;
            T best = default(T);
            double bestKey = 0.0;
            foreach (T item in items)
            {
                double k = key(item);
                if (!found || k < bestKey)
                {
                    best = item;
                    bestKey = k;
                    found = true;
                }
            }
            if (!found)
                throw new InvalidOperationException("GetMinimum: the sequence is empty.");
            return best;
        }

        /// <summary>
        /// The item with the largest key; of equal keys the first one. Throws for an empty
        /// sequence.
        /// </summary>
        public static T GetMaximum<T>(this IEnumerable<T> items, Func<T, double> key)
        {
            return GetMinimum(items, item => -key(item));
        }

        /// <summary>
        /// The items in order, keeping only the first of those with equal keys.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            foreach (T item in items)
                if (seen.Add(key(item)))
                    yield return item;
        }

        /// <summary>
        /// The running totals of the values: 1, 2, 3 gives 1, 3, 6.
        /// </summary>
        public static IEnumerable<long> CumulativeSum(this IEnumerable<long> values)
        {
            long sum = 0;
            foreach (long v in values)
                yield return sum += v;
        }

        /// <summary>
        /// The single-bit members of a flags enum that are set in value, in ascending order of
        /// their values.
        /// </summary>
        public static IEnumerable<T> EnumFlags<T>(this T value) where T : struct, Enum
        {
            ulong bits = Convert.ToUInt64(value);
            foreach (T flag in Enum.GetValues(typeof(T)).Cast<T>().Distinct().OrderBy(f => Convert.ToUInt64(f)))
            {
                ulong f = Convert.ToUInt64(flag);
                if (f != 0 && (f & (f - 1)) == 0 && (bits & f) == f)
                    yield return flag;
            }
        }

        /// <summary>
        /// The text without its leading spaces and tabs.
        /// </summary>
        public static string TrimLeadingSpace(this string text)
        {
            return text.TrimStart(' ', '\t');
        }

        /// <summary>
        /// The text without its trailing spaces and tabs.
        /// </summary>
        public static string TrimTrailingSpace(this string text)
        {
            return text.TrimEnd(' ', '\t');
        }

        /// <summary>
        /// Sets the given environment variables for the process to start (replacing inherited
        /// values of the same name). UseShellExecute is switched off, as the variables apply only then.
        /// </summary>
        public static void SetEnvironmentVariables(ProcessStartInfo startInfo, IDictionary<string, string> variables)
        {
            startInfo.UseShellExecute = false;
            foreach (var v in variables)
                startInfo.EnvironmentVariables[v.Key] = v.Value;
        }

        /// <summary>
        /// The file name without its last extension ("a/b.q" gives "a/b").
        /// </summary>
        /// <summary>
        /// Escapes a string for a C, C++ or C# string literal: backslash, quotes and the control
        /// characters \n, \r, \t and \0.
        /// </summary>
        public static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\'': sb.Append("\\'"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\0': sb.Append("\\0"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The reverse of Escape: replaces the escape sequences \\ \" \' \n \r \t and \0 by the
        /// characters they stand for; any other backslash is kept as it is.
        /// </summary>
        public static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length)
                {
                    sb.Append(s[i]);
                    continue;
                }
                switch (s[++i])
                {
                    case '\\': sb.Append('\\'); break;
                    case '"': sb.Append('"'); break;
                    case '\'': sb.Append('\''); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '0': sb.Append('\0'); break;
                    default: sb.Append('\\').Append(s[i]); break;
                }
            }
            return sb.ToString();
        }

        public static string RemoveFileExtension(this string fileName)
        {
            int dot = fileName.LastIndexOf('.');
            int sep = fileName.LastIndexOfAny(new char[] { '/', '\\' });
            return dot > sep ? fileName.Substring(0, dot) : fileName;
        }

        /// <summary>
        /// Starts a process with its standard output and error copied to output, and optionally
        /// waits until it has exited.
        /// </summary>
        public static Process InvokeProcess(ProcessStartInfo psi, TextWriter output, bool waitForExit)
        {
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            var process = new Process() { StartInfo = psi };
            DataReceivedEventHandler handler = (sender, e) =>
            {
                if (e.Data != null)
                    lock (output)
                        output.WriteLine(e.Data);
            };
            process.OutputDataReceived += handler;
            process.ErrorDataReceived += handler;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (waitForExit)
                process.WaitForExit();
            return process;
        }
    }
}
