using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler
{
    /// <summary>
    /// Helper functions of the compiler: type predicates, operator code conversions, array and
    /// collection helpers, and the invocation of the external compiler scripts.
    /// </summary>
    public static class Utils_II
    {
        /// <summary>
        /// Access modifier bit that marks an optional function argument. It lies above the bits of
        /// the modifiers that can be written in a program.
        /// </summary>
        public const uint QTYPE_ACCESSMODIFIER_OPTIONAL = 0x80000000u;

        /// <summary>
        /// Distance between a binary operator code and the code of its assigning (atomic) form,
        /// e.g. OP_ADD and OP_ADD_ASSIGN.
        /// </summary>
        private const int AtomicOperatorOffset = OperatorTypes.OP_ADD_ASSIGN - OperatorTypes.OP_ADD;

        #region Type predicates

        /// <summary>
        /// Real, integer or complex scalar.
        /// </summary>
        public static bool IsScalar(this QTypeInfo typeInfo)
        {
            return typeInfo != null &&
                   (typeInfo.typeSpec == QValue.Types.QVT_SCALAR || typeInfo.typeSpec == QValue.Types.QVT_COMPLEXSCALAR);
        }

        public static bool IsRealScalar(this QTypeInfo typeInfo)
        {
            return typeInfo != null && typeInfo.typeSpec == QValue.Types.QVT_SCALAR;
        }

        public static bool IsComplexScalar(this QTypeInfo typeInfo)
        {
            return typeInfo != null && typeInfo.typeSpec == QValue.Types.QVT_COMPLEXSCALAR;
        }

        /// <summary>
        /// Real, complex or cell matrix of any dimension.
        /// </summary>
        public static bool IsMatrixType(this QTypeInfo typeInfo)
        {
            return IsMatrixTypeButNoCell(typeInfo) || IsCellMatrixType(typeInfo);
        }

        public static bool IsMatrixTypeButNoCell(this QTypeInfo typeInfo)
        {
            return typeInfo != null &&
                   (typeInfo.typeSpec == QValue.Types.QVT_MATRIX || typeInfo.typeSpec == QValue.Types.QVT_COMPLEXMATRIX);
        }

        public static bool IsCellMatrixType(this QTypeInfo typeInfo)
        {
            return typeInfo != null && typeInfo.typeSpec == QValue.Types.QVT_CELLMATRIX;
        }

        public static bool IsComplexScalarMatrix(this QTypeInfo typeInfo)
        {
            return typeInfo != null && typeInfo.typeSpec == QValue.Types.QVT_COMPLEXMATRIX;
        }

        /// <summary>
        /// A vector (one dimension) of real or complex numbers.
        /// </summary>
        public static bool IsVector(this QTypeInfo typeInfo)
        {
            return IsMatrixTypeButNoCell(typeInfo) && typeInfo.max_dims == 1;
        }

        /// <summary>
        /// A vector of known length, such as vec3 or cvec4, which the back-ends keep in registers.
        /// </summary>
        public static bool IsVecXType(this QTypeInfo typeInfo)
        {
            return IsVector(typeInfo) && typeInfo.typeLength.HasValue;
        }

        public static bool IsFixedLengthVectorType(this QTypeInfo typeInfo)
        {
            return IsVecXType(typeInfo);
        }

        /// <summary>
        /// A matrix whose size is known at compile time.
        /// </summary>
        public static bool IsFixedSizedMatrixType(this QTypeInfo typeInfo)
        {
            return IsMatrixTypeButNoCell(typeInfo) && (typeInfo.fixedMatrixSize != null || IsVecXType(typeInfo));
        }

        /// <summary>
        /// A three-dimensional matrix whose size is known at compile time.
        /// </summary>
        public static bool IsCubeXType(this QTypeInfo typeInfo)
        {
            return IsMatrixTypeButNoCell(typeInfo) && typeInfo.max_dims == 3 && typeInfo.fixedMatrixSize != null;
        }

        /// <summary>
        /// A real or complex matrix with extent one along every dimension except dim.
        /// </summary>
        public static bool IsNumericVectorAlongDim(QTypeInfo typeInfo, int dim)
        {
            if (!IsMatrixTypeButNoCell(typeInfo) || dim < 0 || dim >= Math.Max(typeInfo.max_dims, 1))
                return false;
            for (int d = 0; d < typeInfo.max_dims; d++)
            {
                int size;
                if (d != dim && (!typeInfo.TryInferMatrixSizeAlongDim(d, out size) || size != 1))
                    return false;
            }
            return true;
        }

        public static bool IsNumericVector(QTypeInfo typeInfo)
        {
            if (!IsMatrixTypeButNoCell(typeInfo))
                return false;
            if (typeInfo.max_dims == 1)
                return true;
            for (int d = 0; d < typeInfo.max_dims; d++)
                if (IsNumericVectorAlongDim(typeInfo, d))
                    return true;
            return false;
        }

        /// <summary>
        /// A vector (one dimension), or a matrix of one row.
        /// </summary>
        public static bool IsNumericRowVector(this QTypeInfo typeInfo)
        {
            return IsMatrixTypeButNoCell(typeInfo) &&
                   (typeInfo.max_dims == 1 || IsNumericVectorAlongDim(typeInfo, typeInfo.max_dims - 1));
        }

        /// <summary>
        /// A matrix of one column.
        /// </summary>
        public static bool IsNumericColumnVector(QTypeInfo typeInfo)
        {
            return IsMatrixTypeButNoCell(typeInfo) && typeInfo.max_dims >= 2 && IsNumericVectorAlongDim(typeInfo, 0);
        }

        /// <summary>
        /// Kernel kinds that hold numbers: scalars, vectors and matrices.
        /// </summary>
        public static bool IsNumeric(KTypeId typeId)
        {
            switch (typeId)
            {
                case KTypeId.@string:
                case KTypeId.lambda_expression:
                case KTypeId.typed_object:
                case KTypeId.type_info:
                case KTypeId.@object:
                case KTypeId.@void:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// True if info differs from oldType but complies with it, so that info may replace the
        /// type recorded before.
        /// </summary>
        public static bool IsNarrowedTypeOf(QTypeInfo info, QTypeInfo oldType)
        {
            return !info.Equals(oldType) && info.CompareToSpecification(oldType) == TypeComparisonResult.Comply;
        }

        /// <summary>
        /// True if values of the type are reference counted objects in the given layer. Fixed sized
        /// matrices are plain values in the back-end code, but objects in the interpreter, where
        /// a value of unspecified type may hold an object too.
        /// </summary>
        public static bool IsRefCountable(this QTypeInfo typeInfo, ImplementationLayer layer)
        {
            if (typeInfo == null)
                return false;
            switch (typeInfo.typeSpec)
            {
                case QValue.Types.QVT_VOID:
                    return layer == ImplementationLayer.Interpreter;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                    return layer == ImplementationLayer.Interpreter || !IsFixedSizedMatrixType(typeInfo);
                case QValue.Types.QVT_CELLMATRIX:
                case QValue.Types.QVT_STRING:
                case QValue.Types.QVT_UNTYPEDOBJECT:
                case QValue.Types.QVT_TYPEDOBJECT:
                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    return true;
                default:
                    return false;
            }
        }

        public static QTypeInfo AddAccessModifier(this QTypeInfo typeInfo, AccessModifiers modifier)
        {
            var result = typeInfo.Copy();
            result.access_modifier |= modifier;
            return result;
        }

        /// <summary>
        /// A copy of the type without the given access modifiers (without any, by default).
        /// </summary>
        public static QTypeInfo RemoveAccessModifier(this QTypeInfo typeInfo, AccessModifiers modifier = AccessModifiers.all)
        {
            var result = typeInfo.Copy();
            result.access_modifier &= ~modifier;
            return result;
        }

        public static QTypeInfo RemoveFlag(this QTypeInfo typeInfo, QTypeInfo.Flags flag)
        {
            var result = typeInfo.Copy();
            result.flags &= ~flag;
            return result;
        }

        /// <summary>
        /// The argument declaration of a kernel value, e.g. for the arguments of a generated kernel.
        /// </summary>
        public static ArgumentDecl KValueToArgumentDecl(KRef value, string name)
        {
            return new ArgumentDecl(name, value.GetTypeInfo()) { typeId = value.type };
        }

        #endregion

        #region Function descriptors

        public static bool HasClosureVariables(this FunctionDescriptor fd)
        {
            return fd.closureVars != null && fd.closureVars.fields.Count > 0;
        }

        private const string DefiningInstructionKey = "definingInstruction";

        /// <summary>
        /// The function instruction that defines the function, as recorded by SetDefiningInstruction.
        /// </summary>
        public static InstructionNode GetDefiningInstruction(this FunctionDescriptor fd)
        {
            return fd.GetMetaData<InstructionNode>(DefiningInstructionKey);
        }

        public static void SetDefiningInstruction(this FunctionDescriptor fd, InstructionNode instruction)
        {
            fd.SetMetaData(DefiningInstructionKey, instruction);
        }

        #endregion

        #region Instructions and console

        /// <summary>
        /// A copy of the instruction placed at another source line.
        /// </summary>
        public static Instruction ChangeLineNumber(Instruction instruction, LineNumberRange lineNumber)
        {
            return new Instruction(instruction.type, instruction.keyword, lineNumber, instruction.data, instruction.jump, instruction.flags);
        }

        /// <summary>
        /// Console listener that collects the text written to a console; ToString gives it.
        /// </summary>
        public sealed class StringConsoleListener : IConsoleListener
        {
            private readonly StringBuilder text = new StringBuilder();

            public void Write(char value)
            {
                lock (text)
                    text.Append(value);
            }

            public void Write(string value)
            {
                lock (text)
                    text.Append(value);
            }

            public void Flush()
            {
                // the text is collected as it is written: nothing is held back
            }

            public override string ToString()
            {
                lock (text)
                    return text.ToString();
            }
        }

        #endregion

        #region Operators

        /// <summary>
        /// The assigning operators (+=, -=, ... max=) and the exchange operators, which kernels
        /// perform atomically.
        /// </summary>
        public static bool IsAtomicOperator(OperatorTypes op)
        {
            return (op >= OperatorTypes.OP_ADD_ASSIGN && op <= OperatorTypes.OP_MAX_ASSIGN) ||
                   op == OperatorTypes.OP_COMPAREEXCHANGE || op == OperatorTypes.OP_EXCHANGE;
        }

        /// <summary>
        /// The binary operators that have an assigning form (OP_ADD to OP_MAX).
        /// </summary>
        public static bool IsAtomizableOperator(OperatorTypes op)
        {
            return op >= OperatorTypes.OP_ADD && op <= OperatorTypes.OP_MAX;
        }

        public static bool IsLogicalOperator(OperatorTypes op)
        {
            return op == OperatorTypes.OP_LOG_AND || op == OperatorTypes.OP_LOG_OR || op == OperatorTypes.OP_LOG_XOR;
        }

        /// <summary>
        /// The assigning form of a binary operator, e.g. OP_ADD gives OP_ADD_ASSIGN; OP_INVALID for
        /// operators without one.
        /// </summary>
        public static OperatorTypes ToAtomic(this OperatorTypes op)
        {
            return IsAtomizableOperator(op) ? (OperatorTypes)((int)op + AtomicOperatorOffset) : OperatorTypes.OP_INVALID;
        }

        /// <summary>
        /// The binary operator of an assigning operator, e.g. OP_ADD_ASSIGN gives OP_ADD; OP_INVALID
        /// for other operators.
        /// </summary>
        public static OperatorTypes FromAtomic(this OperatorTypes op)
        {
            return op >= OperatorTypes.OP_ADD_ASSIGN && op <= OperatorTypes.OP_MAX_ASSIGN
                ? (OperatorTypes)((int)op - AtomicOperatorOffset) : OperatorTypes.OP_INVALID;
        }

        #endregion

        #region Enums

        /// <summary>
        /// The text of the Description attribute of an enum value, or its name.
        /// </summary>
        public static string GetDescription<T>(this T value) where T : struct
        {
            var name = value.ToString();
            var field = typeof(T).GetField(name, BindingFlags.Public | BindingFlags.Static);
            if (field == null)
                return name;
            var attr = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attr != null ? attr.Description : name;
        }

        /// <summary>
        /// The text of the Category attribute of an enum value, or null when it has none.
        /// </summary>
        public static string GetCategory<T>(this T value) where T : struct
        {
            var field = typeof(T).GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
            var attr = field == null ? null : (CategoryAttribute)Attribute.GetCustomAttribute(field, typeof(CategoryAttribute));
            return attr != null ? attr.Category : null;
        }

        /// <summary>
        /// True if all bits of flag are set in value (Enum.HasFlag).
        /// </summary>
        public static bool DefinedIn<T>(this T value, T flag) where T : struct, Enum
        {
            return value.HasFlag(flag);
        }

        /// <summary>
        /// Sets or clears the bits of flag in value.
        /// </summary>
        public static T SetFlag<T>(T value, T flag, bool set) where T : struct
        {
            ulong v = Convert.ToUInt64(value), f = Convert.ToUInt64(flag);
            return (T)Enum.ToObject(typeof(T), set ? v | f : v & ~f);
        }

        public static T Max<T>(T a, T b) where T : IComparable
        {
            return a.CompareTo(b) >= 0 ? a : b;
        }

        #endregion

        #region Numbers and index arithmetic

        public static bool IsTrue(bool value)
        {
            return value;
        }

        public static bool IsFalse(bool value)
        {
            return !value;
        }

        public static bool IsInteger(double value)
        {
            return !double.IsInfinity(value) && Math.Floor(value) == value;
        }

        /// <summary>
        /// True if the values count up by one, e.g. 2, 3, 4.
        /// </summary>
        public static bool IsIncreasingSequence(this IEnumerable<int> values)
        {
            int? prev = null;
            foreach (var v in values)
            {
                if (prev.HasValue && v != prev.Value + 1)
                    return false;
                prev = v;
            }
            return true;
        }

        /// <summary>
        /// The n values start, start + step, ...
        /// </summary>
        public static int[] Seq(int n, int start, int step)
        {
            var result = new int[Math.Max(n, 0)];
            for (int i = 0; i < result.Length; i++)
                result[i] = start + i * step;
            return result;
        }

        public static double[] Seq(int n, double start, double step)
        {
            var result = new double[Math.Max(n, 0)];
            for (int i = 0; i < result.Length; i++)
                result[i] = start + i * step;
            return result;
        }

        /// <summary>
        /// The position of linear index i in a row-major array of the given dimensions (the last
        /// dimension varies fastest).
        /// </summary>
        public static int[] ind2pos(int[] dims, int i)
        {
            var pos = new int[dims.Length];
            for (int d = dims.Length - 1; d >= 0; d--)
            {
                pos[d] = i % dims[d];
                i /= dims[d];
            }
            return pos;
        }

        /// <summary>
        /// The row-major linear index of a position; the inverse of ind2pos.
        /// </summary>
        public static int pos2ind(int[] dims, int[] pos)
        {
            int index = 0;
            for (int d = 0; d < dims.Length; d++)
                index = index * dims[d] + pos[d];
            return index;
        }

        public static double AverageOrDefault(IEnumerable<int> values)
        {
            long sum = 0;
            int count = 0;
            foreach (var v in values)
            {
                sum += v;
                count++;
            }
            return count == 0 ? 0.0 : (double)sum / count;
        }

        #endregion

        #region Arrays and collections

        public static T Last<T>(IList<T> items)
        {
            return items[items.Count - 1];
        }

        public static void InitVal<T>(this T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++)
                array[i] = value;
        }

        public static void InitNew<T>(T[] array) where T : new()
        {
            for (int i = 0; i < array.Length; i++)
                array[i] = new T();
        }

        /// <summary>
        /// A new array holding the items of array followed by item.
        /// </summary>
        public static T[] Append<T>(T[] array, T item)
        {
            return Utils.Append(array, item);
        }

        /// <summary>
        /// A new array holding the items of a followed by those of b.
        /// </summary>
        public static T[] Concat<T>(T[] a, params T[] b)
        {
            var result = new T[a.Length + b.Length];
            Array.Copy(a, result, a.Length);
            Array.Copy(b, 0, result, a.Length, b.Length);
            return result;
        }

        public static int IndexOf<T>(this IEnumerable<T> items, T item, IEqualityComparer<T> comparer)
        {
            int index = 0;
            foreach (var x in items)
            {
                if (comparer.Equals(x, item))
                    return index;
                index++;
            }
            return -1;
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var x in items)
                action(x);
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T, int> action)
        {
            int index = 0;
            foreach (var x in items)
                action(x, index++);
        }

        /// <summary>
        /// Removes the items whose marker is set (markers[i] for list[i]); returns how many.
        /// </summary>
        public static int RemoveAll<T>(this List<T> list, bool[] markers)
        {
            int index = 0;
            return list.RemoveAll(item => markers[index++]);
        }

        /// <summary>
        /// Reverses the characters of the builder in place.
        /// </summary>
        public static void Reverse(this StringBuilder sb)
        {
            for (int i = 0, j = sb.Length - 1; i < j; i++, j--)
            {
                var tmp = sb[i];
                sb[i] = sb[j];
                sb[j] = tmp;
            }
        }

        /// <summary>
        /// True if the next length bytes of both readers are equal.
        /// </summary>
        public static bool AreStreamsEqual(this BinaryReader reader, BinaryReader other, long length)
        {
            const int chunkSize = 65536;
            for (long done = 0; done < length; done += chunkSize)
            {
                int count = (int)Math.Min(chunkSize, length - done);
                var a = reader.ReadBytes(count);
                var b = other.ReadBytes(count);
                if (a.Length != count || b.Length != count)
                    return false;
                for (int i = 0; i < count; i++)
                    if (a[i] != b[i])
                        return false;
            }
            return true;
        }

        /// <summary>
        /// Passes every item to add, e.g. to register each of a list of entries.
        /// </summary>
        public static void Add<T>(IEnumerable<T> items, Action<T> add)
        {
            foreach (var x in items)
                add(x);
        }

        /// <summary>
        /// Like Select, with the index as the first argument of the selector.
        /// </summary>
        public static IEnumerable<R> Select<T, R>(IEnumerable<T> items, Func<int, T, R> selector)
        {
            int index = 0;
            foreach (var x in items)
                yield return selector(index++, x);
        }

        /// <summary>
        /// Pairs the items of two sequences; throws when their lengths differ.
        /// </summary>
        public static IEnumerable<R> ZipCheckLength<A, B, R>(this IEnumerable<A> a, IEnumerable<B> b, Func<A, B, R> resultSelector)
        {
            using (var ea = a.GetEnumerator())
            using (var eb = b.GetEnumerator())
            {
                while (true)
                {
                    bool hasA = ea.MoveNext(), hasB = eb.MoveNext();
                    if (hasA != hasB)
                        throw new ArgumentException("ZipCheckLength: the sequences differ in length");
                    if (!hasA)
                        yield break;
                    yield return resultSelector(ea.Current, eb.Current);
                }
            }
        }

        /// <summary>
        /// The only item, or default(T) when there is none or more than one.
        /// </summary>
        public static T SingleOrDefaultNoException<T>(this IEnumerable<T> items)
        {
            return SingleOrDefaultNoException(items, default(T), default(T));
        }

        public static T SingleOrDefaultNoException<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            return SingleOrDefaultNoException(items.Where(predicate), default(T), default(T));
        }

        /// <summary>
        /// The only item; valueIfNone when there is none, valueIfMany when there are several.
        /// </summary>
        public static T SingleOrDefaultNoException<T>(this IEnumerable<T> items, T valueIfNone, T valueIfMany)
        {
            using (var e = items.GetEnumerator())
            {
                if (!e.MoveNext())
                    return valueIfNone;
                var result = e.Current;
                return e.MoveNext() ? valueIfMany : result;
            }
        }

        /// <summary>
        /// Removes the entries for which the predicate (key, value) holds.
        /// </summary>
        public static void RemoveWhere<K, V>(this IDictionary<K, V> dictionary, Func<K, V, bool> predicate)
        {
            foreach (var key in dictionary.Where(kv => predicate(kv.Key, kv.Value)).Select(kv => kv.Key).ToArray())
                dictionary.Remove(key);
        }

        public static V GetValueOrDefault<K, V>(IDictionary<K, V> dictionary, K key, V defaultValue)
        {
            V value;
            return dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The nodes of a linked list. With allowRemoval, the next node is taken before the current
        /// one is returned, so the caller may remove or move the current node.
        /// </summary>
        public static IEnumerable<LinkedListNode<T>> GetNodeEnumerator<T>(this LinkedList<T> list, bool allowRemoval = false)
        {
            var node = list.First;
            while (node != null)
            {
                var next = node.Next;
                yield return node;
                node = allowRemoval ? next : node.Next;
            }
        }

        #endregion

        #region Strings and names

        public static string Repeat(string text, int count)
        {
            var sb = new StringBuilder(text.Length * Math.Max(count, 0));
            for (int i = 0; i < count; i++)
                sb.Append(text);
            return sb.ToString();
        }

        public static string ToTitleCase(string text)
        {
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text);
        }

        /// <summary>
        /// A name based on name that is not in usedNames; it is added to usedNames. A taken name
        /// gets a number appended, after the separator ("_" when null).
        /// </summary>
        public static string GetUniqueName(ISet<string> usedNames, string name, string separator)
        {
            var result = name;
            for (int k = 1; usedNames.Contains(result); k++)
                result = name + (separator ?? "_") + k;
            usedNames.Add(result);
            return result;
        }

        /// <summary>
        /// string.Format with the format as the receiver.
        /// </summary>
        public static string Fmt(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// The text without the line ends at its end.
        /// </summary>
        public static string TrimTrailingEOL(this string text)
        {
            return text == null ? null : text.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Splits a command line into arguments at white space; double quotes group white space
        /// into an argument and are removed.
        /// </summary>
        public static List<string> SplitCommandLine(string commandLine)
        {
            var args = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false, hasArg = false;
            foreach (char c in commandLine ?? string.Empty)
            {
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    hasArg = true;
                }
                else if (char.IsWhiteSpace(c) && !inQuotes)
                {
                    if (hasArg)
                        args.Add(current.ToString());
                    current.Clear();
                    hasArg = false;
                }
                else
                {
                    current.Append(c);
                    hasArg = true;
                }
            }
            if (hasArg)
                args.Add(current.ToString());
            return args;
        }

        /// <summary>
        /// Names for the iterators of an n-dimensional loop nest.
        /// </summary>
        public static IEnumerable<string> GenerateIteratorNames(int n)
        {
            for (int i = 0; i < n; i++)
                yield return "__it" + i;
        }

        #endregion

        #region Files and processes

        public static string GetRelativePath(string path, string basePath)
        {
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            var relative = new Uri(Path.GetFullPath(basePath)).MakeRelativeUri(new Uri(Path.GetFullPath(path)));
            return Uri.UnescapeDataString(relative.ToString()).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Opens a file for writing (UTF-8, no byte order mark), creating its directory if needed.
        /// </summary>
        public static StreamWriter CreateStreamWriter(string fileName)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return new StreamWriter(fileName, false, new UTF8Encoding(false));
        }

        /// <summary>
        /// The names of the compiler settings that give the external compiler scripts.
        /// </summary>
        private static readonly string[] ShellScriptSettings = { "CC_PATH", "NVCC_PATH", "LINK_PATH" };

        /// <summary>
        /// The script that a compiler setting (CC_PATH, NVCC_PATH, LINK_PATH) names, taken from the
        /// compiler configuration or else from the environment variable of that name. With
        /// fullPath, a relative path is rooted at the base directory.
        /// </summary>
        public static string GetShellScript(string settingName, bool fullPath = false)
        {
            ConfigurationSystem.SettingsValue value;
            string script = ConfigurationSystem.Compiler.TryGetValue(settingName, out value) ? (string)value : null;
            if (string.IsNullOrEmpty(script))
                script = Environment.GetEnvironmentVariable(settingName);
            if (string.IsNullOrEmpty(script))
                throw new GenericCompilerException("The compiler setting {0} (the external compiler script) is not set!", settingName);
            if (fullPath && !Path.IsPathRooted(script))
                script = Path.Combine(RuntimeSystem.BaseDirectory, script);
            return script;
        }

        /// <summary>
        /// Makes the external compiler scripts executable; on Windows nothing is done.
        /// </summary>
        public static void AutoSetShellScriptPermissions()
        {
            if (RuntimeSystem.Platform == RuntimeSystem.Platforms.Windows)
                return;
            foreach (var setting in ShellScriptSettings)
            {
                ConfigurationSystem.SettingsValue value;
                if (!ConfigurationSystem.Compiler.TryGetValue(setting, out value) || string.IsNullOrEmpty((string)value))
                    continue;
                var script = (string)value;
                if (!Path.IsPathRooted(script))
                    script = Path.Combine(RuntimeSystem.BaseDirectory, script);
                if (File.Exists(script))
                    UnixMakeExecutable(script);
            }
        }

        /// <summary>
        /// Sets the execute permission bits (user, group, other) of a file (chmod +x).
        /// </summary>
        public static void UnixMakeExecutable(string fileName)
        {
            var info = new Mono.Unix.UnixFileInfo(fileName);
            var exec = Mono.Unix.FileAccessPermissions.UserExecute | Mono.Unix.FileAccessPermissions.GroupExecute | Mono.Unix.FileAccessPermissions.OtherExecute;
            if ((info.FileAccessPermissions & exec) != exec)
                info.FileAccessPermissions |= exec;
        }

        /// <summary>
        /// Starts a process (without a window) whose standard output and error are copied to
        /// writer; see Utils.InvokeProcess. A process that is not waited for raises its Exited
        /// event.
        /// </summary>
        public static Process InvokeProcess(ProcessStartInfo startInfo, TextWriter writer, bool waitForExit = false)
        {
            startInfo.CreateNoWindow = true;
            var process = Utils.InvokeProcess(startInfo, writer, waitForExit);
            if (!waitForExit)
                process.EnableRaisingEvents = true;
            return process;
        }

        /// <summary>
        /// True if the file cannot be opened for writing because another process holds it. The
        /// check is repeated numRetries times, a second apart.
        /// </summary>
        public static bool IsLibraryFileLocked(string fileName, int numRetries)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        return false;
                }
                catch (IOException)
                {
                    if (attempt + 1 >= numRetries)
                        return true;
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// A process that has the file (a library) loaded, or null if none is found.
        /// </summary>
        public static Process GetLockingProcess(string fileName)
        {
            var fullName = Path.GetFullPath(fileName);
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    foreach (ProcessModule module in process.Modules)
                        if (string.Equals(module.FileName, fullName, StringComparison.OrdinalIgnoreCase))
                            return process;
                }
                catch (Exception)
                {
                    // processes of other users or that have exited cannot be inspected
                }
            }
            return null;
        }

        #endregion
    }
}
