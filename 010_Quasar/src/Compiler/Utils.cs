using System;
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
        /// Returns a shallow copy of a dictionary (null stays null).
        /// </summary>
        public static Dictionary<TKey, TValue> Copy<TKey, TValue>(Dictionary<TKey, TValue> x)
        {
            return x == null ? null : new Dictionary<TKey, TValue>(x, x.Comparer);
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
        /// The file name without its last extension ("a/b.q" gives "a/b").
        /// </summary>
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
