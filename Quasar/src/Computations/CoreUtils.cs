using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Quasar.Computations.Math;
using Quasar.TypeSystem;

namespace Quasar.Computations
{
    /// <summary>
    /// Helpers shared by the runtime, the engines and the compiler: array mapping, products of
    /// dimension vectors, shape utilities, matrix text formatting, timing and main-thread dispatch.
    /// Most helpers are extension methods on arrays and sequences.
    /// </summary>
    public static class CoreUtils
    {
        /// <summary>
        /// Maps one element to another value.
        /// </summary>
        public delegate R MappingFunction<T, R>(T x);

        #region Arrays and sequences

        /// <summary>
        /// Applies f to every element and returns the results as an array, in order.
        /// </summary>
        public static R[] Map<T, R>(this IEnumerable<T> src, MappingFunction<T, R> f)
        {
            var list = src as IList<T>;
            if (list == null)
                return src.Select(x => f(x)).ToArray();
            R[] result = new R[list.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = f(list[i]);
            return result;
        }

        /// <summary>
        /// Applies f to every element and its position, and returns the results as an array.
        /// </summary>
        public static R[] Map<T, R>(this IEnumerable<T> src, Func<T, int, R> f)
        {
            return src.Select(f).ToArray();
        }

        /// <summary>
        /// Returns an array with x in front of the given items.
        /// </summary>
        public static T[] Prepend<T>(IEnumerable<T> items, T x)
        {
            return Enumerable.Repeat(x, 1).Concat(items).ToArray();
        }

        /// <summary>
        /// Returns an array with x after the given items.
        /// </summary>
        public static T[] Append<T>(IEnumerable<T> items, T x)
        {
            return items.Concat(Enumerable.Repeat(x, 1)).ToArray();
        }

        /// <summary>
        /// Yields a single item as a sequence.
        /// </summary>
        public static IEnumerable<T> ToEnumerable<T>(this T x)
        {
            yield return x;
        }

        /// <summary>
        /// Converts every element of src to T (see GenericTypes.Cast).
        /// </summary>
        public static T[] Cast<T>(Array src)
        {
            return (T[])GenericTypes.Cast(src, typeof(T));
        }

        /// <summary>
        /// Converts every element of src to elemType (see GenericTypes.Cast).
        /// </summary>
        public static Array Cast(this Array src, Type elemType)
        {
            return GenericTypes.Cast(src, elemType);
        }

        /// <summary>
        /// Exchanges two values.
        /// </summary>
        public static void Swap<T>(ref T a, ref T b)
        {
            T tmp = a;
            a = b;
            b = tmp;
        }

        /// <summary>
        /// Stores value in target.
        /// </summary>
        public static void Assign<T>(ref T target, T value)
        {
            target = value;
        }

        /// <summary>
        /// Disposes obj (when not null) and clears the reference.
        /// </summary>
        public static void DisposeObj<T>(ref T obj) where T : class, IDisposable
        {
            T tmp = obj;
            obj = null;
            if (tmp != null)
                tmp.Dispose();
        }

        /// <summary>
        /// Tests whether the values form an arithmetic sequence (a constant step between
        /// neighbours). Arrays of fewer than three elements always do.
        /// </summary>
        public static bool IsSequence(float[] x)
        {
            if (x.Length < 3)
                return true;
            float step = x[1] - x[0];
            for (int i = 2; i < x.Length; i++)
                if (x[i] - x[i - 1] != step)
                    return false;
            return true;
        }

        /// <summary>
        /// IsSequence for double values.
        /// </summary>
        public static bool IsSequence(double[] x)
        {
            if (x.Length < 3)
                return true;
            double step = x[1] - x[0];
            for (int i = 2; i < x.Length; i++)
                if (x[i] - x[i - 1] != step)
                    return false;
            return true;
        }

        /// <summary>
        /// Returns min, min+step, ... up to and including max (within rounding).
        /// </summary>
        public static double[] Sequence(double min, double max, double step)
        {
            if (step <= 0 || max < min || double.IsInfinity(max - min))
                return new double[] { min };
            int count = (int)System.Math.Floor((max - min) / step + 1e-9) + 1;
            double[] result = new double[count];
            for (int i = 0; i < count; i++)
                result[i] = min + i * step;
            return result;
        }

        /// <summary>
        /// Returns min, min*factor, min*factor^2, ... up to and including max (within rounding).
        /// </summary>
        public static double[] LogSequence(double min, double max, double factor)
        {
            if (min <= 0 || factor <= 1 || max < min)
                return new double[] { min };
            var result = new List<double>();
            double limit = max * (1 + 1e-9);
            for (int i = 0; ; i++)
            {
                double value = min * System.Math.Pow(factor, i);
                if (value > limit)
                    break;
                result.Add(value);
            }
            return result.ToArray();
        }

        #endregion

        #region Dimension vectors

        /// <summary>
        /// Product of the elements (1 for an empty sequence).
        /// </summary>
        public static int Prod(this IEnumerable<int> x)
        {
            int result = 1;
            foreach (int v in x)
                result *= v;
            return result;
        }

        /// <summary>
        /// Product of the elements in 64-bit arithmetic (1 for an empty sequence).
        /// </summary>
        public static long Prod64(this IEnumerable<int> x)
        {
            long result = 1;
            foreach (int v in x)
                result *= v;
            return result;
        }

        /// <summary>
        /// Element-wise product of two dimension vectors. The shorter one counts as padded with 1s.
        /// </summary>
        public static int[] PointwiseProd(this int[] a, int[] b)
        {
            int[] result = new int[System.Math.Max(a.Length, b.Length)];
            for (int i = 0; i < result.Length; i++)
                result[i] = (i < a.Length ? a[i] : 1) * (i < b.Length ? b[i] : 1);
            return result;
        }

        /// <summary>
        /// Pads a dimension vector with 1s up to length n (a longer vector is returned as a copy).
        /// </summary>
        public static int[] ExtendOnes(this int[] dims, int n)
        {
            int[] result = new int[System.Math.Max(n, dims.Length)];
            for (int i = 0; i < result.Length; i++)
                result[i] = i < dims.Length ? dims[i] : 1;
            return result;
        }

        /// <summary>
        /// The number of dimensions of a shape: 1 when at most one dimension differs from 1 (a
        /// vector, in either orientation, or a scalar), otherwise the position of the last
        /// non-singleton dimension plus one. Example: {5,1,1} and {1,5,1} give 1, {4,2,1} gives 2,
        /// {1,3,4} gives 3.
        /// </summary>
        public static int CountDims(int[] dims)
        {
            int nonSingleton = 0, last = -1;
            for (int i = 0; i < dims.Length; i++)
            {
                if (dims[i] != 1)
                {
                    nonSingleton++;
                    last = i;
                }
            }
            return nonSingleton <= 1 ? 1 : last + 1;
        }

        /// <summary>
        /// Position of the first dimension that differs from 1 (0 when all are 1).
        /// </summary>
        public static int GetFirstNonSingletonDim(int[] dims)
        {
            for (int i = 0; i < dims.Length; i++)
                if (dims[i] != 1)
                    return i;
            return 0;
        }

        /// <summary>
        /// The dimensions that differ from 1, in order ({1} when all are 1).
        /// </summary>
        public static int[] GetNonSingletonDims(this int[] dims)
        {
            int[] result = dims.Where(d => d != 1).ToArray();
            return result.Length > 0 ? result : new int[] { 1 };
        }

        /// <summary>
        /// For a permutation newDim of the dimensions of a row-major array with shape dims, computes
        /// the permuted shape and, per output dimension, the stride of the source dimension it
        /// reads from. The source offset of an output index is then the dot product of the index
        /// with the strides. Dimensions beyond dims.Length count as 1.
        /// </summary>
        public static void CalcShuffleDimStrides(int[] dims, int[] newDim, out int[] newDims, out int[] strides)
        {
            int n = System.Math.Max(dims.Length, newDim.Length);
            int[] srcStrides = new int[n];
            int stride = 1;
            for (int i = n - 1; i >= 0; i--)
            {
                srcStrides[i] = stride;
                stride *= i < dims.Length ? dims[i] : 1;
            }
            newDims = new int[newDim.Length];
            strides = new int[newDim.Length];
            for (int i = 0; i < newDim.Length; i++)
            {
                int src = newDim[i];
                if (src < 0 || src >= n)
                    throw new ArgumentException(string.Format("Invalid dimension {0} in permutation!", src));
                newDims[i] = src < dims.Length ? dims[src] : 1;
                strides[i] = srcStrides[src];
            }
        }

        /// <summary>
        /// Formats a shape as "2x3x4". At least two dimensions are shown, and trailing 1s beyond
        /// numdims are left out. Example: {1,5,1} gives "1x5".
        /// </summary>
        public static string FormatDimensions(int[] dims, int numdims)
        {
            int last = 0;
            for (int i = 0; i < dims.Length; i++)
                if (dims[i] != 1)
                    last = i;
            int count = System.Math.Min(dims.Length, System.Math.Max(System.Math.Max(numdims, 2), last + 1));
            return string.Join("x", dims.Take(count));
        }

        /// <summary>
        /// Describes a value by its type and shape, such as "mat(640x480)", or with useColon
        /// "[640x480]: mat".
        /// </summary>
        public static string GetDescription(QTypeInfo typeInfo, int[] dims, int numdims, bool useColon)
        {
            string shape = FormatDimensions(dims, numdims);
            string type = typeInfo != null ? typeInfo.ToString() : "??";
            return useColon ? string.Format("[{0}]: {1}", shape, type) : string.Format("{0}({1})", type, shape);
        }

        #endregion

        #region Matrix formatting

        /// <summary>
        /// Receives the elements of a matrix in row-major order, with BeginDim/EndDim around every
        /// dimension and Separator between neighbours, and writes the text.
        /// </summary>
        public interface IMatrixFormatter
        {
            void BeginDim();
            void EndDim();
            void Separator();
            void NextElem(string text);
            void Ellipsis();
        }

        /// <summary>
        /// Writes a matrix on one line, such as [[1, 2], [3, 4]].
        /// </summary>
        public class DefaultMatrixFormatter : IMatrixFormatter
        {
            private readonly StringBuilder sb;
            private readonly string open, close;

            /// <summary>
            /// When true (the default), a space follows every separator.
            /// </summary>
            public bool insertSpaces = true;

            public DefaultMatrixFormatter(StringBuilder sb, char[] brackets)
                : this(sb, brackets[0].ToString(), brackets[1].ToString())
            {
            }

            public DefaultMatrixFormatter(StringBuilder sb, string open, string close)
            {
                this.sb = sb;
                this.open = open;
                this.close = close;
            }

            public void BeginDim() { sb.Append(open); }
            public void EndDim() { sb.Append(close); }
            public void Separator() { sb.Append(insertSpaces ? ", " : ","); }
            public void NextElem(string text) { sb.Append(text); }
            public void Ellipsis() { sb.Append("..."); }
        }

        /// <summary>
        /// Writes a matrix of two or more dimensions with one row per line and the columns aligned:
        /// the elements are collected until the outermost dimension closes, then written padded to
        /// the widest element. Elements beyond characterLimit are replaced by an ellipsis.
        /// </summary>
        public class NicelyOrganizedFormatter : IMatrixFormatter
        {
            private enum TokenKind { Begin, End, Separator, Elem, Ellipsis }

            private readonly StringBuilder sb;
            private readonly char open, close;
            private readonly int characterLimit;
            private readonly List<KeyValuePair<TokenKind, string>> tokens = new List<KeyValuePair<TokenKind, string>>();
            private int depth, length, width;
            private bool truncated;

            public NicelyOrganizedFormatter(StringBuilder sb, int numdims, int[] dims, char[] brackets, int characterLimit)
            {
                this.sb = sb;
                this.open = brackets[0];
                this.close = brackets[1];
                this.characterLimit = characterLimit;
            }

            public void BeginDim()
            {
                depth++;
                tokens.Add(new KeyValuePair<TokenKind, string>(TokenKind.Begin, null));
            }

            public void EndDim()
            {
                depth--;
                tokens.Add(new KeyValuePair<TokenKind, string>(TokenKind.End, null));
                if (depth == 0)
                    Flush();
            }

            public void Separator()
            {
                if (!truncated)
                    tokens.Add(new KeyValuePair<TokenKind, string>(TokenKind.Separator, null));
            }

            public void NextElem(string text)
            {
                if (truncated)
                    return;
                if (sb.Length + length + text.Length > characterLimit)
                {
                    truncated = true;
                    tokens.Add(new KeyValuePair<TokenKind, string>(TokenKind.Ellipsis, null));
                    return;
                }
                length += text.Length + 2;
                width = System.Math.Max(width, text.Length);
                tokens.Add(new KeyValuePair<TokenKind, string>(TokenKind.Elem, text));
            }

            public void Ellipsis()
            {
                if (!truncated)
                {
                    truncated = true;
                    tokens.Add(new KeyValuePair<TokenKind, string>(TokenKind.Ellipsis, null));
                }
            }

            private void Flush()
            {
                int level = 0, closed = 0;
                bool lastWasEllipsis = false;
                foreach (var token in tokens)
                {
                    switch (token.Key)
                    {
                        case TokenKind.Begin:
                            level++;
                            sb.Append(open);
                            break;
                        case TokenKind.End:
                            level--;
                            closed++;
                            sb.Append(close);
                            break;
                        case TokenKind.Separator:
                            if (lastWasEllipsis)
                                break;
                            sb.Append(',');
                            if (closed > 0)
                            {
                                // a new row: one line break per closed dimension beyond the rows
                                sb.Append('\n', closed);
                                sb.Append(' ', level);
                            }
                            else
                                sb.Append(' ');
                            closed = 0;
                            break;
                        case TokenKind.Elem:
                            sb.Append(token.Value.PadLeft(width));
                            closed = 0;
                            break;
                        case TokenKind.Ellipsis:
                            if (!lastWasEllipsis)
                                sb.Append("...");
                            lastWasEllipsis = true;
                            break;
                    }
                }
                tokens.Clear();
                length = 0;
            }
        }

        #endregion

        #region Timing

        private static readonly Stopwatch ticTimer = new Stopwatch();

        /// <summary>
        /// Starts (restarts) the timer read by Toc.
        /// </summary>
        public static void Tic()
        {
            ticTimer.Restart();
        }

        /// <summary>
        /// Returns the seconds elapsed since the last Tic and, unless label is empty, prints them
        /// as "label: 1.234 s".
        /// </summary>
        public static double Toc(string label)
        {
            double seconds = ticTimer.Elapsed.TotalSeconds;
            if (!string.IsNullOrEmpty(label))
                Console.WriteLine("{0}: {1:F3} s", label, seconds);
            return seconds;
        }

        #endregion

        #region Main thread dispatch

        /// <summary>
        /// Runs action on the GTK main thread and waits for it; runs it directly on the main thread
        /// or when there is no GTK. An exception of the action is rethrown to the caller.
        /// </summary>
        private static void RunOnMainThread(Action action)
        {
            if (RuntimeSystem.IsMainThread() || !RuntimeSystem.SupportsGTK())
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                Gtk.Application.Invoke(delegate
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.WaitOne();
            }
            if (error != null)
                throw error;
        }

        /// <summary>
        /// Wraps a field setter so that it runs on the main thread.
        /// </summary>
        public static FieldSetDelegate CallOnMainThread(FieldSetDelegate f)
        {
            return (ce, obj, value) => RunOnMainThread(() => f(ce, obj, value));
        }

        /// <summary>
        /// Wraps a method call so that it runs on the main thread.
        /// </summary>
        public static MethodCallDelegate CallOnMainThread(MethodCallDelegate f)
        {
            return (ce, obj, args) => RunOnMainThread(() => f(ce, obj, args));
        }

        /// <summary>
        /// Wraps a lambda so that it runs on the main thread.
        /// </summary>
        public static QLambdaDelegate CallOnMainThread(QLambdaDelegate f)
        {
            return args => RunOnMainThread(() => f(args));
        }

        #endregion
    }
}
