using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Quasar.Computations;
using Quasar.Compiler.Expressions;

namespace Quasar.TypeSystem
{
    // Type strings, comparison and specialization.
    public partial class QTypeInfo
    {
        /// <summary>
        /// Flags that mark how a type is used, not what it is; Equals ignores them.
        /// </summary>
        const Flags TransientFlags = Flags.Variadic | Flags.NoCaching | Flags.TypeParameterUsed | Flags.TypeInfo;

        #region Type strings
        /// <summary>
        /// Reads a type string. The grammar:
        /// <code>
        /// type     := option ('|' option)*                     alternatives give a TypeClass
        /// option   := ['^'] primary (modifier | sizes)*        '^' refers to an object by pointer
        /// primary  := '??' | '(' type ')' | '[' function ']'
        ///           | ('c'|'i'|'h')? ('vec' N? | 'mat' | 'cube' ['{' expr '}']) ['[' elements ']']
        ///           | scalar | cscalar | int | int8 .. int64 | uint8 .. uint64 | string | object | function | typeinfo
        ///           | name ['[' type (',' type)* ']']          a name given by typeResolver
        /// elements := type | cells                             cells: '{' (type | cells) (',' ...)* '}'
        /// function := ['__device__' | '__kernel__'] args '->' args,  args := type | '(' ['...'] type (',' ['...'] type)* ')'
        /// modifier := "'" name                                 an AccessModifiers name, or single, double, half
        /// sizes    := '(' expr (',' expr)* ')'                 ':' leaves a size open
        /// </code>
        /// For example "vec3", "ivec4", "cube{4}", "mat[int8](3,3)", "cube{5}[scalar'half|scalar]'const",
        /// "[__device__ (scalar,vec) -> scalar]" or "^Node[scalar]". Names the resolver does not
        /// know give Unspecified, or a TypeParserException when strict. Results that depend on no
        /// local name are kept in typeCache.
        /// </summary>
        public static QTypeInfo Parse(string typeString, TypeResolverDelegate typeResolver = null, TypeCache typeCache = null, bool strict = false, bool enableVec1Types = false)
        {
            if (typeString == null)
                throw new ArgumentNullException("typeString");
            string key = typeString.Trim();
            QTypeInfo result;
            bool cacheable = typeCache != null && !enableVec1Types;
            if (cacheable && typeCache.TryGetValue(key, out result))
                return Detach(result);

            var parser = new TypeStringParser(key, typeResolver, typeCache, strict, enableVec1Types);
            result = parser.ParseType();
            parser.SkipSpaces();
            if (!parser.AtEnd)
                throw new TypeParserException("Type '{0}': unexpected '{1}' at position {2}!", key, key.Substring(parser.pos), parser.pos);
            result.Validate();
            if (cacheable && !parser.usesLocalNames)
            {
                typeCache.Cache(key, result);
                return Detach(result);
            }
            return result;
        }

        /// <summary>
        /// A copy of a shared (cached or resolved) type, so that callers may change what Parse
        /// returns. A generic alias stays an alias.
        /// </summary>
        static QTypeInfo Detach(QTypeInfo shared)
        {
            var alias = shared as GenericTypeAlias;
            return alias != null ? new GenericTypeAlias(alias, alias.genericTypeParams) : shared.Copy();
        }

        /// <summary>
        /// Recursive descent reader of type strings, see Parse.
        /// </summary>
        sealed class TypeStringParser
        {
            static readonly Regex matrixNameRegex = new Regex(@"^(?<k>[cih]?)(?<n>vec|mat|cube)(?<len>\d*)$", RegexOptions.Compiled);
            static readonly Dictionary<string, Func<QTypeInfo>> scalarNames = new Dictionary<string, Func<QTypeInfo>>
            {
                { "scalar", () => Scalar }, { "cscalar", () => Cscalar }, { "int", () => Int },
                { "int8", () => Int8 }, { "int16", () => Int16 }, { "int32", () => Int32 }, { "int64", () => Int64 },
                { "uint8", () => Uint8 }, { "uint16", () => Uint16 }, { "uint32", () => Uint32 }, { "uint64", () => Uint64 },
                { "string", () => String }, { "object", () => Object }, { "function", () => Lambda_expr }, { "typeinfo", () => TypeInfo },
            };

            readonly string text;
            readonly TypeResolverDelegate typeResolver;
            readonly TypeCache typeCache;
            readonly bool strict;
            readonly bool enableVec1Types;
            public int pos;
            /// <summary>
            /// Set when a name resolved to something local (a type parameter), so that the result
            /// must not be cached.
            /// </summary>
            public bool usesLocalNames;

            public TypeStringParser(string text, TypeResolverDelegate typeResolver, TypeCache typeCache, bool strict, bool enableVec1Types)
            {
                this.text = text;
                this.typeResolver = typeResolver;
                this.typeCache = typeCache;
                this.strict = strict;
                this.enableVec1Types = enableVec1Types;
            }

            public bool AtEnd
            {
                get { return pos >= text.Length; }
            }

            public void SkipSpaces()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                    pos++;
            }

            char Peek()
            {
                SkipSpaces();
                return pos < text.Length ? text[pos] : '\0';
            }

            bool Accept(string s)
            {
                SkipSpaces();
                if (string.CompareOrdinal(text, pos, s, 0, s.Length) != 0)
                    return false;
                pos += s.Length;
                return true;
            }

            void Expect(string s)
            {
                if (!Accept(s))
                    throw Error("'{0}' expected", s);
            }

            Exception Error(string format, params object[] args)
            {
                return new TypeParserException(string.Format("Type '{0}': {1} at position {2}!", text, string.Format(format, args), pos));
            }

            string ReadName()
            {
                SkipSpaces();
                int start = pos;
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '$' || text[pos] == '#' || text[pos] == '@'))
                    pos++;
                if (pos == start)
                    throw Error("name expected");
                return text.Substring(start, pos - start);
            }

            /// <summary>
            /// Reads up to the bracket that closes the one just passed, and gives the text between.
            /// </summary>
            string ReadBalanced(char open, char close)
            {
                int start = pos, depth = 1;
                for (; pos < text.Length; pos++)
                {
                    if (text[pos] == open)
                        depth++;
                    else if (text[pos] == close && --depth == 0)
                        return text.Substring(start, pos++ - start);
                }
                throw Error("'{0}' expected", close);
            }

            public QTypeInfo ParseType()
            {
                var options = new List<QTypeInfo> { ParseOption() };
                while (Accept("|"))
                    options.Add(ParseOption());
                return options.Count == 1 ? options[0] : new TypeClass(options.ToArray());
            }

            QTypeInfo ParseOption()
            {
                bool pointer = Accept("^");
                var t = ParsePrimary();
                if (pointer)
                {
                    t = t.Copy();
                    t.flags |= Flags.PointerReference;
                }
                while (true)
                {
                    char c = Peek();
                    if (c == '\'')
                    {
                        pos++;
                        ApplyModifier(t, ReadName());
                    }
                    else if (c == '(' && IsMatrixKind(t.typeSpec))
                    {
                        pos++;
                        t = ApplySizes(t, ReadBalanced('(', ')'));
                    }
                    else
                        return t;
                }
            }

            QTypeInfo ParsePrimary()
            {
                if (Accept("??"))
                    return Unspecified;
                if (Accept("("))
                {
                    var t = ParseType();
                    Expect(")");
                    return t;
                }
                if (Accept("["))
                    return ParseFunctionType();

                string name = ReadName();
                Func<QTypeInfo> scalar;
                if (scalarNames.TryGetValue(name, out scalar))
                    return scalar();
                var m = matrixNameRegex.Match(name);
                if (m.Success)
                    return ParseMatrixType(m.Groups["k"].Value, m.Groups["n"].Value, m.Groups["len"].Value);
                return ParseNamedType(name);
            }

            QTypeInfo ParseMatrixType(string kind, string baseName, string length)
            {
                var typeSpec = kind == "c" ? QValue.Types.QVT_COMPLEXMATRIX : QValue.Types.QVT_MATRIX;
                var flags = kind == "i" ? Flags.Integer : kind == "h" ? Flags.Float_Half : Flags.None;
                int maxDims = baseName == "vec" ? 1 : baseName == "mat" ? 2 : 3;
                ExpressionTreeNode maxDimsExpr = null;
                QTypeInfo t;

                if (length.Length > 0)
                {
                    if (baseName != "vec")
                        throw Error("unknown type '{0}{1}{2}'", kind, baseName, length);
                    int n = int.Parse(length);
                    if (n == 1 && !enableVec1Types)
                    {
                        // vec1 is the scalar itself
                        t = typeSpec == QValue.Types.QVT_COMPLEXMATRIX ? Cscalar : Scalar;
                        t.flags = flags;
                        return t;
                    }
                    t = VectorOfLength(typeSpec, n, flags);
                    if (!t.typeLength.HasValue)
                        t = new ConstrainedMatrixTypeInfo(t, null, new[] { new ExpressionTreeNode(new Symbol(n)) });
                    return t;
                }

                if (baseName == "cube" && Accept("{"))
                {
                    string dims = ReadBalanced('{', '}').Trim();
                    int n;
                    if (int.TryParse(dims, out n) && n >= 1)
                        maxDims = n;
                    else
                        maxDimsExpr = SizeExpression(dims);
                }

                // vec is a row vector (its second dimension is the long one); mat and cube extend
                // along all their dimensions.
                t = new QTypeInfo(typeSpec, maxDims) { flags = flags, sizeFlags = maxDims == 1 ? SizeFlags.NonSingletonDim2 : (SizeFlags)((1 << maxDims) - 1) };
                if (Accept("["))
                {
                    if (Peek() == '{')
                    {
                        var cells = ReadCells();
                        Expect("]");
                        int[] dims;
                        var elems = FlattenCells(cells, maxDims, out dims);
                        return FixedCellTypeInfo.Create(maxDims, dims, elems);
                    }
                    var elem = ParseType();
                    Expect("]");
                    t.typeParameters = new[] { elem };
                    t.Normalize();
                }
                if (maxDimsExpr != null)
                    t = Constrain(new ConstrainedMatrixTypeInfo(t, maxDimsExpr, null));
                return t;
            }

            /// <summary>
            /// Reads "{a,b,...}" with nested braces; a leaf is a type.
            /// </summary>
            List<object> ReadCells()
            {
                Expect("{");
                var items = new List<object>();
                if (Accept("}"))
                    return items;
                do
                    items.Add(Peek() == '{' ? (object)ReadCells() : ParseType());
                while (Accept(","));
                Expect("}");
                return items;
            }

            /// <summary>
            /// Flattens nested cell lists in row-major order; a vector gives dims {1, n}.
            /// </summary>
            List<QTypeInfo> FlattenCellsInto(List<object> cells, List<QTypeInfo> result, List<int> dims, int level)
            {
                if (dims.Count <= level)
                    dims.Add(cells.Count);
                else if (dims[level] != cells.Count)
                    throw Error("cells of unequal length");
                foreach (var c in cells)
                {
                    var sub = c as List<object>;
                    if (sub != null)
                        FlattenCellsInto(sub, result, dims, level + 1);
                    else
                        result.Add((QTypeInfo)c);
                }
                return result;
            }

            QTypeInfo[] FlattenCells(List<object> cells, int maxDims, out int[] dims)
            {
                var dimList = new List<int>();
                var result = FlattenCellsInto(cells, new List<QTypeInfo>(), dimList, 0);
                dims = maxDims == 1 ? new[] { 1, result.Count } : dimList.ToArray();
                return result.ToArray();
            }

            /// <summary>
            /// Reads "[__device__ (a,b) -> c]" (the '[' was read).
            /// </summary>
            QTypeInfo ParseFunctionType()
            {
                var result = new FunctionTypeInfo { functionType = FunctionTypes.HostFunction };
                if (Accept("__device__"))
                    result.functionType = FunctionTypes.DeviceFunction;
                else if (Accept("__kernel__"))
                    result.functionType = FunctionTypes.KernelFunction;
                bool variadic;
                result.inArgTypes = ParseArgs(out variadic);
                if (variadic)
                    result.functionFlags |= FunctionTypeFlags.VariadicArguments;
                Expect("->");
                result.outArgTypes = ParseArgs(out variadic);
                Expect("]");
                // the type parameters of a generic function type are those its arguments use
                var typeParams = new List<QTypeInfo>();
                foreach (var arg in result.inArgTypes.Concat(result.outArgTypes))
                    TraverseType(arg, t => { if (t is TypeParameter && !typeParams.Contains(t)) typeParams.Add(t); });
                result.typeParameters = typeParams.ToArray();
                return result;
            }

            QTypeInfo[] ParseArgs(out bool variadic)
            {
                variadic = false;
                if (Peek() != '(')
                    return new[] { ParseType() };
                pos++;
                var args = new List<QTypeInfo>();
                if (!Accept(")"))
                {
                    do
                    {
                        if (Accept("..."))
                            variadic = true;
                        args.Add(ParseType());
                    }
                    while (Accept(","));
                    Expect(")");
                }
                return args.ToArray();
            }

            /// <summary>
            /// A class, alias or type parameter named by the resolver, with optional generic
            /// arguments "[a,b]".
            /// </summary>
            QTypeInfo ParseNamedType(string name)
            {
                QTypeInfo t = null;
                bool isLocal = false;
                if (typeResolver != null)
                    t = typeResolver(name, strict ? TypeResolverFlags.GenerateErrorIfNotExists : TypeResolverFlags.None, out isLocal);
                // a name that is not (yet) known must not fix the cached meaning of the string
                if (t == null || (t.typeSpec == QValue.Types.QVT_VOID && t.GetType() == typeof(QTypeInfo)))
                    usesLocalNames = true;
                if (t == null)
                {
                    if (strict)
                        throw Error("unknown type '{0}'", name);
                    if (Accept("["))
                        ReadBalanced('[', ']');
                    return Unspecified;
                }
                usesLocalNames |= isLocal || t is TypeParameter;

                bool generic = t.IsGeneric || (t is FunctionTypeInfo && t.typeParameters != null && t.typeParameters.Length > 0);
                if (Accept("["))
                {
                    var args = new List<QTypeInfo>();
                    do
                        args.Add(ParseType());
                    while (Accept(","));
                    Expect("]");
                    if (!generic)
                        throw Error("type '{0}' is not a generic type and cannot contain parameters", name);
                    if (args.Any(a => a.IsDynamic) && t.typedObjectDef != null)
                    {
                        // instantiated once the parameters are known (SpecializeType)
                        t = t.Copy();
                        t.typeParameters = args.ToArray();
                    }
                    else
                        t = Detach(typeCache != null ? typeCache.GetInstantiatedType(t, true, args.ToArray()) : t.Instantiate(null, null, args.ToArray()));
                    return t;
                }
                t = Detach(t);
                t.flags &= ~Flags.TypeInfo;
                return t;
            }

            void ApplyModifier(QTypeInfo t, string name)
            {
                switch (name)
                {
                    case "single": t.flags = (t.flags & ~Flags.Float_PrecisionMask) | Flags.Float_Single; return;
                    case "double": t.flags = (t.flags & ~Flags.Float_PrecisionMask) | Flags.Float_Double; return;
                    case "half": t.flags = (t.flags & ~Flags.Float_PrecisionMask) | Flags.Float_Half; return;
                }
                AccessModifiers modifier;
                if (!Enum.TryParse(name, false, out modifier) || !IsSingleModifier(modifier))
                    throw Error("unknown modifier '{0}'", name);
                t.access_modifier |= modifier;
            }

            /// <summary>
            /// Applies "(3,4)", "(n)" or "(:,:,3)" to a matrix type: literal sizes are kept in the
            /// type when small enough, other sizes become a size constraint.
            /// </summary>
            QTypeInfo ApplySizes(QTypeInfo t, string sizes)
            {
                var parts = SplitTopLevel(sizes);
                var exprs = parts.Select(SizeExpression).ToArray();
                int[] dims = exprs.Select(e => e.symbol.type == SymbolTypes.Scalar ? Convert.ToInt32(e.symbol.value) : -1).ToArray();
                if (t.GetType() == typeof(QTypeInfo) && dims.All(d => d >= 0))
                {
                    int numel = dims.Aggregate(1, (a, b) => a * b);
                    if (numel <= MaxFixedSize)
                    {
                        if (t.max_dims == 1)
                            t.typeLength = numel;
                        else
                        {
                            t.fixedMatrixSize = dims.Length >= 2 ? dims : new[] { 1, dims[0] };
                            t.sizeFlags = GetSizeFlags(t.fixedMatrixSize);
                        }
                        return t;
                    }
                }
                var cm = t as ConstrainedMatrixTypeInfo;
                return Constrain(new ConstrainedMatrixTypeInfo(t, cm == null ? null : cm.maxDimsExpr, exprs));
            }

            QTypeInfo Constrain(ConstrainedMatrixTypeInfo t)
            {
                // names in the size expressions are bound only when the resolver knows all of them
                var names = (t.maxDimsExpr == null ? Enumerable.Empty<ExpressionTreeNode>() : new[] { t.maxDimsExpr })
                    .Concat(t.dimsExpr ?? new ExpressionTreeNode[0])
                    .SelectMany(e => e)
                    .Where(n => n.symbol.type == SymbolTypes.Variable && (string)n.symbol.value != ConstrainedMatrixTypeInfo.UNDET_SIZE)
                    .Select(n => (string)n.symbol.value);
                bool isLocal;
                if (typeResolver != null && names.All(n => typeResolver(n, TypeResolverFlags.AllowIntegerTypeParamValues, out isLocal) != null))
                    t.GatherTypeParams(typeResolver, strict);
                if (t.HasTypeParameterBindings)
                    usesLocalNames = true;
                return t;
            }

            ExpressionTreeNode SizeExpression(string text)
            {
                text = text.Trim();
                if (text == ConstrainedMatrixTypeInfo.UNDET_SIZE)
                    return new ExpressionTreeNode(new Symbol(SymbolTypes.Variable, ConstrainedMatrixTypeInfo.UNDET_SIZE));
                int n;
                if (int.TryParse(text, out n))
                    return new ExpressionTreeNode(new Symbol(n));
                if (text.Length == 0)
                    throw Error("size expected");
                return ExpressionTree.Parse(text);
            }

            static List<string> SplitTopLevel(string s)
            {
                var parts = new List<string>();
                int depth = 0, start = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '(' || c == '[' || c == '{')
                        depth++;
                    else if (c == ')' || c == ']' || c == '}')
                        depth--;
                    else if (c == ',' && depth == 0)
                    {
                        parts.Add(s.Substring(start, i - start));
                        start = i + 1;
                    }
                }
                parts.Add(s.Substring(start));
                return parts;
            }
        }

        static bool IsSingleModifier(AccessModifiers m)
        {
            uint v = (uint)m;
            return v != 0 && (v & (v - 1)) == 0;
        }

        /// <summary>
        /// Name of an integer scalar type ("int", "int8" ... "uint64") from the precision in its flags.
        /// </summary>
        public static string IntegerTypeToString(QTypeInfo type)
        {
            return IntegerName(type.flags);
        }

        /// <summary>
        /// Name of an integer scalar type: "int" for the default precision, else "int8" ... "uint64".
        /// </summary>
        static string IntegerName(Flags flags)
        {
            switch (flags & Flags.Integer_PrecisionMask)
            {
                case Flags.Integer_int8: return "int8";
                case Flags.Integer_uint8: return "uint8";
                case Flags.Integer_int16: return "int16";
                case Flags.Integer_uint16: return "uint16";
                case Flags.Integer_int32: return "int32";
                case Flags.Integer_uint32: return "uint32";
                case Flags.Integer_int64: return "int64";
                case Flags.Integer_uint64: return "uint64";
                default: return "int";
            }
        }

        /// <summary>
        /// Writes the type in the syntax Parse reads.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            bool writePrecision = true;
            switch (typeSpec)
            {
                case QValue.Types.QVT_VOID:
                    sb.Append("??");
                    break;
                case QValue.Types.QVT_SCALAR:
                    sb.Append((flags & Flags.Integer) != 0 ? IntegerName(flags) : "scalar");
                    break;
                case QValue.Types.QVT_COMPLEXSCALAR:
                    sb.Append("cscalar");
                    break;
                case QValue.Types.QVT_STRING:
                    sb.Append("string");
                    break;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    writePrecision = FormatMatrix(sb);
                    break;
                case QValue.Types.QVT_TYPEDOBJECT:
                    if (IsPointer)
                        sb.Append('^');
                    sb.Append(typedObjectDef == null ? "??" : typedObjectDef.name);
                    if (typeParameters != null && typeParameters.Length > 0)
                        sb.Append('[').Append(string.Join(",", typeParameters.Select(t => t.ToString()))).Append(']');
                    break;
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    sb.Append(typedObjectDef == null ? "object" : typedObjectDef.name);
                    break;
                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    sb.Append("function");
                    break;
                case QValue.Types.QVT_TYPEINFO:
                    sb.Append(typedObjectDef == null ? "typeinfo" : typedObjectDef.name);
                    break;
                default:
                    sb.Append(typeSpec.ToString().Replace("QVT_", string.Empty).ToLowerInvariant());
                    break;
            }
            if (writePrecision)
                AddPrecisionToStringBuilder(sb);
            AddModifiersToStringBuilder(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Writes a matrix type; returns false when the floating point precision is already part
        /// of the name (hvecN).
        /// </summary>
        bool FormatMatrix(StringBuilder sb)
        {
            bool hasElem = typeParameters != null && typeParameters.Length > 0 && typeParameters[0] != null;
            if (typeSpec == QValue.Types.QVT_COMPLEXMATRIX)
                sb.Append('c');
            else if (typeSpec == QValue.Types.QVT_MATRIX && !hasElem && (flags & Flags.Integer) != 0 && (flags & Flags.Integer_PrecisionMask) == Flags.Integer_DefaultPrecision)
                sb.Append('i');

            // the short form vecN is kept for vectors of at least two elements
            bool shortLength = max_dims == 1 && typeLength >= 2 && !hasElem && typeSpec != QValue.Types.QVT_CELLMATRIX;
            bool halfName = shortLength && typeSpec == QValue.Types.QVT_MATRIX && (flags & (Flags.Integer | Flags.Float_PrecisionMask)) == Flags.Float_Half;
            if (halfName)
                sb.Append('h');
            sb.Append(max_dims == 1 ? "vec" : max_dims == 2 ? "mat" : "cube");
            if (shortLength)
                sb.Append(typeLength.Value);
            else
                FormatDimensionality(sb);

            if (hasElem)
                sb.Append('[').Append(string.Join(",", typeParameters.Select(t => t.ToString()))).Append(']');
            else if (typeSpec == QValue.Types.QVT_CELLMATRIX)
                sb.Append("[??]");
            else if (typeSpec == QValue.Types.QVT_MATRIX && (flags & Flags.Integer) != 0 && (flags & Flags.Integer_PrecisionMask) != Flags.Integer_DefaultPrecision)
                sb.Append('[').Append(IntegerName(flags)).Append(']');

            if (!shortLength && max_dims == 1 && typeLength.HasValue)
                sb.Append('(').Append(typeLength.Value).Append(')');
            else if (max_dims != 1 && fixedMatrixSize != null)
                sb.Append('(').Append(string.Join(",", fixedMatrixSize)).Append(')');
            return !halfName;
        }

        /// <summary>
        /// Writes the number of dimensions of a cube type, e.g. "{4}".
        /// </summary>
        protected virtual void FormatDimensionality(StringBuilder sb)
        {
            if (max_dims > 3)
                sb.Append('{').Append(max_dims).Append('}');
        }

        void AddPrecisionToStringBuilder(StringBuilder sb)
        {
            if ((flags & Flags.Integer) != 0 && typeSpec != QValue.Types.QVT_COMPLEXMATRIX && typeSpec != QValue.Types.QVT_COMPLEXSCALAR)
                return;
            switch (flags & Flags.Float_PrecisionMask)
            {
                case Flags.Float_Single: sb.Append("'single"); break;
                case Flags.Float_Double: sb.Append("'double"); break;
                case Flags.Float_Half: sb.Append("'half"); break;
            }
        }

        /// <summary>
        /// Appends the access modifiers, e.g. "'const'unchecked".
        /// </summary>
        protected void AddModifiersToStringBuilder(StringBuilder sb)
        {
            if (access_modifier == AccessModifiers.none)
                return;
            foreach (AccessModifiers m in Enum.GetValues(typeof(AccessModifiers)))
                if (IsSingleModifier(m) && (access_modifier & m) == m)
                    sb.Append('\'').Append(Enum.GetName(typeof(AccessModifiers), m));
        }
        #endregion

        /// <summary>
        /// A type as a value (QVT_TYPEINFO).
        /// </summary>
        public static implicit operator QValue(QTypeInfo typeInfo)
        {
            return new QValue(QValue.Types.QVT_TYPEINFO, typeInfo);
        }

        #region Comparison
        public override bool Equals(object obj)
        {
            var b = obj as QTypeInfo;
            if (b == null || b.GetType() != GetType())
                return false;
            if (ReferenceEquals(this, b))
                return true;
            return typeSpec == b.typeSpec
                && max_dims == b.max_dims
                && (flags & ~TransientFlags) == (b.flags & ~TransientFlags)
                && access_modifier == b.access_modifier
                && typeLength == b.typeLength
                && SequenceEquals(fixedMatrixSize, b.fixedMatrixSize)
                && object.Equals(typedObjectDef, b.typedObjectDef)
                && SequenceEquals(typeParameters, b.typeParameters)
                && constantValue.HasValue == b.constantValue.HasValue
                && (!constantValue.HasValue || constantValue.Value.Equals(b.constantValue.Value));
        }

        static bool SequenceEquals<T>(T[] a, T[] b)
        {
            if (a == null || a.Length == 0)
                return b == null || b.Length == 0;
            return b != null && a.SequenceEqual(b);
        }

        public override int GetHashCode()
        {
            int h = (int)typeSpec ^ (max_dims << 5) ^ (int)(flags & ~TransientFlags) ^ ((int)access_modifier << 7) ^ ((typeLength ?? 0) << 11);
            if (typedObjectDef != null && typedObjectDef.name != null)
                h ^= typedObjectDef.name.GetHashCode();
            if (typeParameters != null)
                foreach (var t in typeParameters)
                    h = h * 31 + (t == null ? 0 : t.GetHashCode());
            return h;
        }

        /// <summary>
        /// Checks whether a value of type b may be used where this type is specified; Comply (0)
        /// when it may, otherwise the first difference found.
        /// </summary>
        public virtual TypeComparisonResult SpecificationMatches(QTypeInfo b)
        {
            if (b == null)
                return TypeComparisonResult.UnknownType;
            if (typeSpec == QValue.Types.QVT_VOID)
                return TypeComparisonResult.Comply;
            var bClass = b as TypeClass;
            if (bClass != null)
                return bClass.options.All(o => SpecificationMatches(o) == TypeComparisonResult.Comply) ? TypeComparisonResult.Comply : TypeComparisonResult.TypeMismatch;
            var bParam = b as TypeParameter;
            if (bParam != null)
                return bParam.paramType == null || bParam.paramType.typeSpec == QValue.Types.QVT_VOID ? TypeComparisonResult.Comply : SpecificationMatches(bParam.paramType);
            if (b.typeSpec == QValue.Types.QVT_VOID)
                return TypeComparisonResult.UnknownType;
            if (constantValue.HasValue && !(b.constantValue.HasValue && b.constantValue.Value.Equals(constantValue.Value)))
                return TypeComparisonResult.ConstantMismatch;
            // A 'const specification (e.g. "scalar'const") only admits constants.
            if (IsConst && !b.IsConst && !b.constantValue.HasValue)
                return TypeComparisonResult.ConstantMismatch;

            switch (typeSpec)
            {
                case QValue.Types.QVT_SCALAR:
                    if (b.typeSpec != QValue.Types.QVT_SCALAR)
                        return IsMatrixKind(b.typeSpec) ? TypeComparisonResult.NeedsToBeScalar : TypeComparisonResult.TypeMismatch;
                    return MatchScalarFlags(flags, b.flags);

                case QValue.Types.QVT_COMPLEXSCALAR:
                    if (b.typeSpec != QValue.Types.QVT_COMPLEXSCALAR && b.typeSpec != QValue.Types.QVT_SCALAR)
                        return IsMatrixKind(b.typeSpec) ? TypeComparisonResult.NeedsToBeScalar : TypeComparisonResult.TypeMismatch;
                    return MatchScalarFlags(flags & Flags.Float_PrecisionMask, b.flags);

                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    return MatrixSpecificationMatches(b);

                case QValue.Types.QVT_TYPEDOBJECT:
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    if (typeSpec == QValue.Types.QVT_UNTYPEDOBJECT && typedObjectDef == null)
                        return b.typeSpec == QValue.Types.QVT_UNTYPEDOBJECT || b.typeSpec == QValue.Types.QVT_TYPEDOBJECT ? TypeComparisonResult.Comply : TypeComparisonResult.TypeMismatch;
                    if (b.typeSpec != typeSpec)
                        return TypeComparisonResult.TypeMismatch;
                    if (IsPointer != b.IsPointer)
                        return TypeComparisonResult.PointerMismatch;
                    if (typedObjectDef == null || b.typedObjectDef == null)
                        return typedObjectDef == b.typedObjectDef ? TypeComparisonResult.Comply : TypeComparisonResult.ClassTypeMismatch;
                    return typedObjectDef.SpecificationMatches(b.typedObjectDef, typeParameters ?? new QTypeInfo[0], b.typeParameters ?? new QTypeInfo[0], flags);

                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    if (b.typeSpec != QValue.Types.QVT_LAMBDAEXPRESSION && b.typeSpec != QValue.Types.QVT_FUNCTION && b.typeSpec != QValue.Types.QVT_EXTERNAL_FUNCTION)
                        return TypeComparisonResult.TypeMismatch;
                    return this is FunctionTypeInfo && !(b is FunctionTypeInfo) ? TypeComparisonResult.FunctionDefRequired : TypeComparisonResult.Comply;

                case QValue.Types.QVT_TYPEINFO:
                    if (b.typeSpec != QValue.Types.QVT_TYPEINFO)
                        return TypeComparisonResult.TypeMismatch;
                    if (typedObjectDef != null && !typedObjectDef.Equals(b.typedObjectDef))
                        return TypeComparisonResult.ClassTypeMismatch;
                    return TypeComparisonResult.Comply;

                default:
                    return b.typeSpec == typeSpec ? TypeComparisonResult.Comply : TypeComparisonResult.TypeMismatch;
            }
        }

        /// <summary>
        /// Checks the integer and floating point flags of a scalar against those specified. The
        /// default integer precision is the same as int32.
        /// </summary>
        static TypeComparisonResult MatchScalarFlags(Flags spec, Flags actual)
        {
            if ((spec & Flags.Integer) != 0)
            {
                if ((actual & Flags.Integer) == 0)
                    return TypeComparisonResult.NeedsToBeInteger;
                Flags sp = spec & Flags.Integer_PrecisionMask, ap = actual & Flags.Integer_PrecisionMask;
                if (sp == Flags.Integer_DefaultPrecision) sp = Flags.Integer_int32;
                if (ap == Flags.Integer_DefaultPrecision) ap = Flags.Integer_int32;
                if ((spec & Flags.Integer_PrecisionMask) != Flags.Integer_DefaultPrecision && sp != ap)
                    return TypeComparisonResult.IntegerPrecisionMismatch;
            }
            Flags sf = spec & Flags.Float_PrecisionMask, af = actual & Flags.Float_PrecisionMask;
            if (sf != Flags.None && af != Flags.None && sf != af)
                return TypeComparisonResult.FloatPrecisionMismatch;
            return TypeComparisonResult.Comply;
        }

        TypeComparisonResult MatrixSpecificationMatches(QTypeInfo b)
        {
            bool kindOk;
            switch (b.typeSpec)
            {
                case QValue.Types.QVT_MATRIX:
                    kindOk = true;
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    kindOk = typeSpec != QValue.Types.QVT_MATRIX;
                    break;
                case QValue.Types.QVT_CELLMATRIX:
                    kindOk = typeSpec == QValue.Types.QVT_CELLMATRIX;
                    break;
                case QValue.Types.QVT_SCALAR:
                    kindOk = typeSpec != QValue.Types.QVT_CELLMATRIX;
                    break;
                case QValue.Types.QVT_COMPLEXSCALAR:
                    kindOk = typeSpec == QValue.Types.QVT_COMPLEXMATRIX;
                    break;
                default:
                    kindOk = false;
                    break;
            }
            if (!kindOk)
                return TypeComparisonResult.TypeMismatch;

            int bDims;
            if (max_dims > 0 && b.TryInferMaxDims(out bDims) && bDims > max_dims && !typeLength.HasValue)
                return TypeComparisonResult.DimensionsOversize;
            if (typeLength.HasValue)
            {
                int numel;
                if (!b.TryInferNumel(out numel) || numel != typeLength.Value)
                    return TypeComparisonResult.LengthMismatch;
            }
            if (fixedMatrixSize != null)
            {
                for (int i = 0; i < fixedMatrixSize.Length; i++)
                {
                    int size;
                    if (!b.TryInferMatrixSizeAlongDim(i, out size) || size != fixedMatrixSize[i])
                        return TypeComparisonResult.SizeMismatch;
                }
            }

            var bElem = b.GetElementType();
            if ((flags & Flags.Integer) != 0 && (bElem.flags & Flags.Integer) == 0 && (b.flags & Flags.Integer) == 0)
                return TypeComparisonResult.NeedsToBeInteger;
            QTypeInfo elem;
            if (IsParametricMatrixType(out elem))
            {
                if (elem.SpecificationMatches(bElem) != TypeComparisonResult.Comply)
                    return TypeComparisonResult.TypeParameterMismatch;
            }
            return TypeComparisonResult.Comply;
        }

        /// <summary>
        /// Checks this type against a specification: spec.SpecificationMatches(this).
        /// </summary>
        public TypeComparisonResult CompareToSpecification(QTypeInfo spec)
        {
            return spec.SpecificationMatches(this);
        }

        /// <summary>
        /// The narrower of two types: b when it satisfies a as a specification, otherwise a
        /// (a is then the narrower one, or the types conflict).
        /// </summary>
        public static QTypeInfo IntersectTypes(QTypeInfo a, QTypeInfo b)
        {
            if (a == null)
                return b;
            if (b == null)
                return a;
            if (a.SpecificationMatches(b) == TypeComparisonResult.Comply)
                return b;
            return a;
        }
        #endregion

        #region Generic types
        /// <summary>
        /// Replaces the type parameters the resolver binds; a generic class whose parameters all
        /// become known is instantiated.
        /// </summary>
        public virtual QTypeInfo SpecializeType(ParametericTypeResolver typeResolver, TypeCache typeCache)
        {
            if (typeParameters == null || typeParameters.Length == 0)
                return this;
            var result = Copy();
            result.typeParameters = typeParameters.Select(t => t == null ? null : t.SpecializeType(typeResolver, typeCache)).ToArray();

            var def = typedObjectDef == null ? null : (typedObjectDef.genericBaseClass ?? (typedObjectDef.IsGeneric ? typedObjectDef : null));
            if (def != null && result.typeParameters.Length == def.GenericTypeParamCount && !result.typeParameters.Any(t => t.IsDynamic))
            {
                var genericType = def.GetInstanceType();
                var instance = typeCache != null
                    ? typeCache.GetInstantiatedType(genericType, true, result.typeParameters)
                    : genericType.Instantiate(null, null, result.typeParameters);
                if (IsPointer && !instance.IsPointer)
                    instance = instance.GetPointerReferenceType();
                return instance;
            }
            return result.Normalize();
        }

        /// <summary>
        /// Instantiates a generic class with the given type parameters.
        /// </summary>
        public virtual QTypeInfo Instantiate(Action<QTypeInfo> registerType, TypeCache typeCache, params QTypeInfo[] args)
        {
            var def = typedObjectDef == null ? null : (typedObjectDef.IsGeneric ? typedObjectDef : typedObjectDef.genericBaseClass);
            if (def == null && IsGeneric)
            {
                // vec[uint8], cube[T] ...: the element type is the parameter
                var result = Copy();
                result.typeParameters = args;
                result = result.Normalize();
                registerType?.Invoke(result);
                return result;
            }
            if (def == null)
                throw new InvalidOperationException(string.Format("Type '{0}' is not a generic type and cannot contain parameters!", ToString()));
            return def.Instantiate(registerType, typeCache, args);
        }

        /// <summary>
        /// A wider type holding the same values: constants become variables, and with SizeFree
        /// all size information is dropped.
        /// </summary>
        public virtual QTypeInfo GetWidenedType(WideningModes wideningMode)
        {
            var result = Copy();
            if (result.constantValue.HasValue)
            {
                result.constantValue = null;
                result.access_modifier &= ~AccessModifiers.@const;
            }
            if (wideningMode == WideningModes.SizeFree)
            {
                result.typeLength = null;
                result.fixedMatrixSize = null;
                result.sizeFlags = SizeFlags.None;
                result.sizeFieldFlags = 0;
            }
            if (result.typeParameters != null)
                result.typeParameters = result.typeParameters.Select(t => t == null ? null : t.GetWidenedType(wideningMode)).ToArray();
            return result;
        }
        #endregion
    }
}
