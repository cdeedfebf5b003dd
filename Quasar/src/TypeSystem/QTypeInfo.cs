using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Quasar.Computations;
using Quasar.Computations.Math;

namespace Quasar.TypeSystem
{
    /// <summary>
    /// Describes a Quasar type: its kind (typeSpec), the number of dimensions of a matrix type,
    /// the scalar flags (integer and floating point precision), the element or generic type
    /// parameters, the known sizes and the access modifiers. Type strings such as "vec[int8]",
    /// "cube{4}" or "mat(3,3)'const" are read by Parse and written back by ToString.
    /// </summary>
    [Serializable]
    public partial class QTypeInfo
    {
        /// <summary>
        /// Scalar flags and a few bookkeeping bits. Bits 12 to 15 hold the integer precision,
        /// bits 16 to 18 the floating point precision.
        /// </summary>
        [Flags]
        public enum Flags
        {
            None = 0,
            /// <summary>
            /// The type is the last, variadic argument of a function.
            /// </summary>
            Variadic = 1 << 0,
            /// <summary>
            /// The type was generated for one use and must not enter the type cache.
            /// </summary>
            NoCaching = 1 << 1,
            /// <summary>
            /// A type parameter name was resolved while the type was read.
            /// </summary>
            TypeParameterUsed = 1 << 2,
            /// <summary>
            /// The value is the type itself (a type name bound in a context), not an instance.
            /// </summary>
            TypeInfo = 1 << 3,
            /// <summary>
            /// Scalars (or matrix elements) hold integer values.
            /// </summary>
            Integer = 1 << 4,
            /// <summary>
            /// A typed object passed by reference ("^name").
            /// </summary>
            PointerReference = 1 << 5,
            /// <summary>
            /// When matching classes, the null object (nullptr) is accepted.
            /// </summary>
            Match_CanBeZero = 1 << 6,

            Integer_DefaultPrecision = 0,
            Integer_int8 = 1 << 12,
            Integer_uint8 = 2 << 12,
            Integer_int16 = 3 << 12,
            Integer_uint16 = 4 << 12,
            Integer_int32 = 5 << 12,
            Integer_uint32 = 6 << 12,
            Integer_int64 = 7 << 12,
            Integer_uint64 = 8 << 12,
            Integer_PrecisionMask = 15 << 12,

            Float_Single = 1 << 16,
            Float_Double = 1 << 17,
            Float_Half = 1 << 18,
            Float_PrecisionMask = Float_Single | Float_Double | Float_Half,
            /// <summary>
            /// Both precision fields (integer code and float bits).
            /// </summary>
            PrecisionMask = Integer_PrecisionMask | Float_PrecisionMask,
            /// <summary>
            /// The value is a constant.
            /// </summary>
            Const = 1 << 7,
            /// <summary>
            /// Scalars hold boolean (0/1) values.
            /// </summary>
            Bool = 1 << 8,
            /// <summary>
            /// The type (parameter) is dynamic: it is bound at run time.
            /// </summary>
            Dynamic = 1 << 9,
            /// <summary>
            /// The variable may change outside the code's view; expressions using it are not optimized.
            /// </summary>
            Volatile = 1 << 10,
            /// <summary>
            /// The value needs no local variable (both operands of a folded expression had none).
            /// </summary>
            NoLocalVar = 1 << 11,
            /// <summary>
            /// Every element is a byte.
            /// </summary>
            Byte = 1 << 19,
            /// <summary>
            /// The element type is carried in the flags (no type parameters yet).
            /// </summary>
            HasElementType = 1 << 20,
            /// <summary>
            /// The data lives in shared memory.
            /// </summary>
            Shared = 1 << 21,
            /// <summary>
            /// The last input argument carries the output arguments.
            /// </summary>
            OutputArgumentCarrier = 1 << 22,
            /// <summary>
            /// A raw memory pointer, without matrix header.
            /// </summary>
            NakedMemoryPointer = 1 << 23,
            /// <summary>
            /// The value has been copied to a local variable.
            /// </summary>
            HasBeenCopiedLocally = 1 << 24,
            /// <summary>
            /// A primitive (non-object) type.
            /// </summary>
            IsPrimitiveType = 1 << 25,
            /// <summary>
            /// The type parameter was introduced implicitly, not declared.
            /// </summary>
            IsImplicitTypeParameter = 1 << 26,
            /// <summary>
            /// Matching accepts an underspecified type.
            /// </summary>
            AllowUnderspecified = 1 << 27,
            /// <summary>
            /// The type refers to a class of a loaded (hyper) assembly.
            /// </summary>
            HyperAssemblyReference = 1 << 28,
            /// <summary>
            /// A typed object managed by the runtime.
            /// </summary>
            IsManagedObject = 1 << 29,
            /// <summary>
            /// A user-defined value type. This is the sign bit: test it with == 0 or != 0.
            /// </summary>
            CUSTOM_VALUE_TYPE = 1 << 31,
            /// <summary>
            /// Any of the flags of a compound (object) type: a class of a loaded assembly or a
            /// runtime-managed typed object.
            /// </summary>
            COMPOUND_TYPE_MASK = HyperAssemblyReference | IsManagedObject,
        }

        /// <summary>
        /// Bit i is set when dimension i (counted from 0) may be longer than 1.
        /// </summary>
        [Flags]
        public enum SizeFlags
        {
            None = 0,
            NonSingletonDim1 = 1 << 0,
            NonSingletonDim2 = 1 << 1,
            NonSingletonDim1_2 = NonSingletonDim1 | NonSingletonDim2,
            /// <summary>
            /// The data dimensions of a parallel loop were given explicitly (with block dimensions).
            /// </summary>
            DataDimsExplicitlyGiven = 1 << 2,
            /// <summary>
            /// The value is an element taken out of a cell or vector (the result of a slice setter).
            /// </summary>
            CellElement = 1 << 3,
        }

        /// <summary>
        /// For a size vector (the result of size()): bit i is set when entry i refers to a
        /// dimension that may be longer than 1.
        /// </summary>
        [Flags]
        public enum SizeFieldFlags
        {
            /// <summary>
            /// No entry is known to refer to a dimension longer than 1.
            /// </summary>
            Unspecified = 0,
            SizeFieldNonSingletonDim1 = 1 << 0,
            SizeFieldNonSingletonDim2 = 1 << 1,
            SizeFieldNonSingletonDim3 = 1 << 2,
            SizeFieldNonSingletonDim4 = 1 << 3,
            SizeFieldNonSingletonDim5 = 1 << 4,
            SizeFieldNonSingletonDim6 = 1 << 5,
            SizeFieldNonSingletonDim7 = 1 << 6,
            SizeFieldNonSingletonDim8 = 1 << 7,
            SizeFieldNonSingletonDim9 = 1 << 8,
            SizeFieldNonSingletonDim10 = 1 << 9,
            SizeFieldNonSingletonDim11 = 1 << 10,
            SizeFieldNonSingletonDim12 = 1 << 11,
            SizeFieldNonSingletonDim13 = 1 << 12,
            SizeFieldNonSingletonDim14 = 1 << 13,
            SizeFieldNonSingletonDim15 = 1 << 14,
            SizeFieldNonSingletonDim16 = 1 << 15,
        }

        /// <summary>
        /// How much information GetWidenedType drops.
        /// </summary>
        public enum WideningModes
        {
            /// <summary>
            /// Constant values are dropped; sizes that are literal stay.
            /// </summary>
            Full,
            /// <summary>
            /// Constant values and all size information are dropped.
            /// </summary>
            SizeFree,
        }

        /// <summary>
        /// Gives the type bound to a type parameter; returns false when the parameter is not bound.
        /// </summary>
        public delegate bool ParametericTypeResolver(TypeParameter typeParameter, out QTypeInfo typeInfo);

        /// <summary>
        /// Sizes with at most this many elements are kept in the type (typeLength or
        /// fixedMatrixSize); larger ones become size constraints.
        /// </summary>
        public const int MaxFixedSize = 64;

        static readonly QTypeInfo[] NoTypes = new QTypeInfo[0];

        public QValue.Types typeSpec;
        /// <summary>
        /// Number of dimensions of a matrix type (1 for vectors); 0 for other kinds.
        /// </summary>
        public int max_dims;
        public Flags flags;
        /// <summary>
        /// Element type of a matrix type (one entry) or the parameters of a generic type; empty
        /// when there are none.
        /// </summary>
        public QTypeInfo[] typeParameters = NoTypes;
        public SizeFlags sizeFlags;
        public SizeFieldFlags sizeFieldFlags;
        public AccessModifiers access_modifier;
        /// <summary>
        /// Value of a constant, when known at compile time.
        /// </summary>
        public QValue? constantValue;
        /// <summary>
        /// Class of a typed (or untyped) object type.
        /// </summary>
        public TypedObjectInfo typedObjectDef;
        /// <summary>
        /// Length of a vector type, when known.
        /// </summary>
        public int? typeLength;
        /// <summary>
        /// Size of a matrix type with two or more dimensions, when known.
        /// </summary>
        public int[] fixedMatrixSize;

        public QTypeInfo()
        {
        }

        public QTypeInfo(QValue.Types typeSpec, Flags flags = Flags.None)
        {
            this.typeSpec = typeSpec;
            this.flags = flags;
            if (IsMatrixKind(typeSpec))
                this.max_dims = 2;
        }

        /// <summary>
        /// A constant: the value's type with the value attached.
        /// </summary>
        public QTypeInfo(QValue.Types typeSpec, QValue constantValue)
        {
            this.typeSpec = typeSpec;
            this.constantValue = constantValue;
            this.access_modifier = AccessModifiers.@const;
        }

        public QTypeInfo(QValue.Types typeSpec, int numDims, int? typeLength = null)
        {
            this.typeSpec = typeSpec;
            this.max_dims = numDims;
            this.typeLength = numDims == 1 && typeLength <= MaxFixedSize ? typeLength : null;
        }

        public QTypeInfo(QValue.Types typeSpec, int numDims, AccessModifiers access_modifier)
            : this(typeSpec, numDims)
        {
            this.access_modifier = access_modifier;
        }

        public QTypeInfo(QValue.Types typeSpec, int numDims, Flags flags, int? typeLength)
            : this(typeSpec, numDims, typeLength)
        {
            this.flags = flags;
        }

        /// <summary>
        /// A matrix type with one dimension per entry of dims (a vector for a single entry). The
        /// size is kept when it has at most MaxFixedSize elements; without size flags they are
        /// taken from dims.
        /// </summary>
        public QTypeInfo(QValue.Types typeSpec, Flags flags, int[] dims, SizeFlags sizeFlags)
        {
            this.typeSpec = typeSpec;
            this.flags = flags;
            this.max_dims = dims.Length;
            this.sizeFlags = sizeFlags == SizeFlags.None ? GetSizeFlags(dims) : sizeFlags;
            int numel = dims.Aggregate(1, (a, b) => a * b);
            if (numel <= MaxFixedSize)
            {
                if (dims.Length == 1)
                    this.typeLength = numel;
                else
                    this.fixedMatrixSize = (int[])dims.Clone();
            }
        }

        /// <summary>
        /// Copies every field of a into a plain QTypeInfo (subclass data is not taken over).
        /// </summary>
        public QTypeInfo(QTypeInfo a)
        {
            this.typeSpec = a.typeSpec;
            this.max_dims = a.max_dims;
            this.flags = a.flags;
            this.typeParameters = a.typeParameters;
            this.sizeFlags = a.sizeFlags;
            this.sizeFieldFlags = a.sizeFieldFlags;
            this.access_modifier = a.access_modifier;
            this.constantValue = a.constantValue;
            this.typedObjectDef = a.typedObjectDef;
            this.typeLength = a.typeLength;
            this.fixedMatrixSize = a.fixedMatrixSize;
        }

        /// <summary>
        /// True for real, complex and cell matrix kinds.
        /// </summary>
        static bool IsMatrixKind(QValue.Types t)
        {
            return t == QValue.Types.QVT_MATRIX || t == QValue.Types.QVT_COMPLEXMATRIX || t == QValue.Types.QVT_CELLMATRIX;
        }

        #region Predefined types
        // Each read gives a new instance, so that callers may change it.

        public static QTypeInfo Unspecified { get { return new QTypeInfo(QValue.Types.QVT_VOID); } }
        public static QTypeInfo Scalar { get { return new QTypeInfo(QValue.Types.QVT_SCALAR); } }
        public static QTypeInfo Cscalar { get { return new QTypeInfo(QValue.Types.QVT_COMPLEXSCALAR); } }
        public static QTypeInfo Int { get { return new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = Flags.Integer }; } }
        public static QTypeInfo Int8 { get { return IntegerOf(Flags.Integer_int8); } }
        public static QTypeInfo Int16 { get { return IntegerOf(Flags.Integer_int16); } }
        public static QTypeInfo Int32 { get { return IntegerOf(Flags.Integer_int32); } }
        public static QTypeInfo Int64 { get { return IntegerOf(Flags.Integer_int64); } }
        public static QTypeInfo Uint8 { get { return IntegerOf(Flags.Integer_uint8); } }
        public static QTypeInfo Uint16 { get { return IntegerOf(Flags.Integer_uint16); } }
        public static QTypeInfo Uint32 { get { return IntegerOf(Flags.Integer_uint32); } }
        public static QTypeInfo Uint64 { get { return IntegerOf(Flags.Integer_uint64); } }
        public static QTypeInfo Single { get { return new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = Flags.Float_Single }; } }
        public static QTypeInfo Double { get { return new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = Flags.Float_Double }; } }
        public static QTypeInfo Half { get { return new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = Flags.Float_Half }; } }
        public static QTypeInfo String { get { return new QTypeInfo(QValue.Types.QVT_STRING); } }
        public static QTypeInfo Object { get { return new QTypeInfo(QValue.Types.QVT_UNTYPEDOBJECT); } }
        public static QTypeInfo TypeInfo { get { return new QTypeInfo(QValue.Types.QVT_TYPEINFO); } }
        public static QTypeInfo Lambda_expr { get { return new QTypeInfo(QValue.Types.QVT_LAMBDAEXPRESSION); } }
        public static QTypeInfo Vec { get { return new QTypeInfo(QValue.Types.QVT_MATRIX, 1); } }
        public static QTypeInfo Mat { get { return new QTypeInfo(QValue.Types.QVT_MATRIX, 2); } }
        // Like a parsed `cube`: every dimension may be longer than 1 (a cube indexed as A[i,j] passes).
        public static QTypeInfo Cube { get { return new QTypeInfo(QValue.Types.QVT_MATRIX, 3) { sizeFlags = (SizeFlags)7 }; } }
        public static QTypeInfo Cvec { get { return new QTypeInfo(QValue.Types.QVT_COMPLEXMATRIX, 1); } }
        public static QTypeInfo Cmat { get { return new QTypeInfo(QValue.Types.QVT_COMPLEXMATRIX, 2); } }
        public static QTypeInfo Ccube { get { return new QTypeInfo(QValue.Types.QVT_COMPLEXMATRIX, 3); } }
        /// <summary>
        /// A cell vector whose elements may be of any type ("vec[??]").
        /// </summary>
        public static QTypeInfo CellVec { get { return new QTypeInfo(QValue.Types.QVT_CELLMATRIX, 1) { typeParameters = new[] { Unspecified } }; } }

        public static QTypeInfo ConstScalar { get { return new QTypeInfo(QValue.Types.QVT_SCALAR) { access_modifier = AccessModifiers.@const }; } }
        public static QTypeInfo ConstInt { get { return new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = Flags.Integer, access_modifier = AccessModifiers.@const }; } }

        /// <summary>
        /// A real, respectively complex, matrix with numDims dimensions ("cube{n}").
        /// </summary>
        public static QTypeInfo NCube(int numDims)
        {
            return new QTypeInfo(QValue.Types.QVT_MATRIX, numDims);
        }

        public static QTypeInfo CNCube(int numDims)
        {
            return new QTypeInfo(QValue.Types.QVT_COMPLEXMATRIX, numDims);
        }

        static QTypeInfo IntegerOf(Flags precision)
        {
            return new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = Flags.Integer | precision };
        }

        /// <summary>
        /// The names of the built-in types; each one is read by Parse.
        /// </summary>
        public static readonly string[] InternalTypeNames =
        {
            "scalar", "cscalar", "int", "int8", "int16", "int32", "int64", "uint8", "uint16", "uint32", "uint64",
            "vec", "mat", "cube", "cvec", "cmat", "ccube", "ivec", "imat", "icube", "string", "object", "function",
        };

        /// <summary>
        /// A vector of the given kind and length; the length is kept when it is at most
        /// MaxFixedSize.
        /// </summary>
        public static QTypeInfo VectorOfLength(QValue.Types typeSpec, int length, Flags flags = Flags.None, AccessModifiers access_modifier = AccessModifiers.none)
        {
            return new QTypeInfo(typeSpec, 1, flags, length) { access_modifier = access_modifier, sizeFlags = SizeFlags.NonSingletonDim2 };
        }

        public static QTypeInfo VectorOf(QTypeInfo elemType)
        {
            return ArrayOf(elemType, 1);
        }

        public static QTypeInfo MatrixOf(QTypeInfo elemType)
        {
            return ArrayOf(elemType, 2);
        }

        public static QTypeInfo CubeOf(QTypeInfo elemType)
        {
            return ArrayOf(elemType, 3);
        }

        public static QTypeInfo NCubeOf(QTypeInfo elemType, int numDims)
        {
            return ArrayOf(elemType, numDims);
        }

        /// <summary>
        /// A matrix type of the given size: a vector when at most one of two dimensions is longer
        /// than 1, otherwise one dimension per entry of dims.
        /// </summary>
        public static QTypeInfo MatrixOfSize(QValue.Types typeSpec, int[] dims, Flags flags)
        {
            if (dims.Length <= 2 && dims.Count(d => d != 1) <= 1)
                return new QTypeInfo(typeSpec, 1, flags, dims.Aggregate(1, (a, b) => a * b)) { sizeFlags = GetSizeFlags(dims) };
            return new QTypeInfo(typeSpec, flags, dims, SizeFlags.None);
        }

        /// <summary>
        /// A matrix with numDims dimensions and the given element type: scalar elements give a
        /// real matrix, complex elements a complex matrix and any other element a cell matrix.
        /// </summary>
        static QTypeInfo ArrayOf(QTypeInfo elemType, int numDims)
        {
            return new QTypeInfo(QValue.Types.QVT_CELLMATRIX, numDims) { typeParameters = new[] { elemType } }.Normalize();
        }

        /// <summary>
        /// Bit i is set for each dimension longer than 1.
        /// </summary>
        public static SizeFlags GetSizeFlags(int[] dims)
        {
            SizeFlags result = SizeFlags.None;
            for (int i = 0; i < dims.Length && i < 32; i++)
                if (dims[i] != 1)
                    result |= (SizeFlags)(1 << i);
            return result;
        }

        /// <summary>
        /// Calls visit on the type and on every type it contains (type parameters, function
        /// arguments, cell elements, type class options), each reachable instance once.
        /// </summary>
        public static void TraverseType(QTypeInfo type, Action<QTypeInfo> visit)
        {
            var seen = new HashSet<QTypeInfo>(ReferenceComparer.Instance);
            var stack = new Stack<QTypeInfo>();
            stack.Push(type);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (t == null || !seen.Add(t))
                    continue;
                visit(t);
                foreach (var sub in t.GetComponentTypes())
                    stack.Push(sub);
            }
        }

        IEnumerable<QTypeInfo> GetComponentTypes()
        {
            IEnumerable<QTypeInfo> result = typeParameters ?? Enumerable.Empty<QTypeInfo>();
            var fun = this as FunctionTypeInfo;
            if (fun != null)
                result = result.Concat(fun.inArgTypes ?? new QTypeInfo[0]).Concat(fun.outArgTypes ?? new QTypeInfo[0]);
            var cell = this as FixedCellTypeInfo;
            if (cell != null)
                result = result.Concat(cell.elemTypes);
            var tc = this as TypeClass;
            if (tc != null)
                result = result.Concat(tc.options);
            var tp = this as TypeParameter;
            if (tp != null && tp.paramType != null)
                result = result.Concat(new[] { tp.paramType });
            return result;
        }

        sealed class ReferenceComparer : IEqualityComparer<QTypeInfo>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(QTypeInfo a, QTypeInfo b) { return ReferenceEquals(a, b); }
            public int GetHashCode(QTypeInfo a) { return RuntimeHelpers.GetHashCode(a); }
        }
        #endregion

        #region Properties
        public bool IsPointer
        {
            get { return (flags & Flags.PointerReference) != 0; }
        }

        /// <summary>
        /// A class type passed by value: a typed object (not a "^name" pointer) whose fields have a
        /// plain native layout, so its raw struct can be copied as a whole.
        /// </summary>
        public bool IsStruct
        {
            get
            {
                return typeSpec == QValue.Types.QVT_TYPEDOBJECT && !IsPointer && typedObjectDef != null &&
                    (typedObjectDef.flags & (TypedObjectInfo.TypedObjectFlags.RequiresMarshalling | TypedObjectInfo.TypedObjectFlags.NoMarshalling)) == 0;
            }
        }

        /// <summary>
        /// The 'const modifier is set.
        /// </summary>
        public bool IsConst
        {
            get { return (access_modifier & AccessModifiers.@const) != 0; }
        }

        /// <summary>
        /// The 'static modifier is set.
        /// </summary>
        public bool IsStatic
        {
            get { return (access_modifier & AccessModifiers.@static) != 0; }
        }

        /// <summary>
        /// A matrix type whose elements are integers.
        /// </summary>
        public bool IsIntegerMatrixType
        {
            get
            {
                if (typeSpec != QValue.Types.QVT_MATRIX)
                    return false;
                return (flags & Flags.Integer) != 0 || (typeParameters != null && typeParameters.Length > 0 && typeParameters[0] != null && (typeParameters[0].flags & Flags.Integer) != 0);
            }
        }

        /// <summary>
        /// A generic class, or a matrix type whose element type is still open (vec, cube[T]).
        /// </summary>
        public virtual bool IsGeneric
        {
            get { return typedObjectDef != null ? typedObjectDef.IsGeneric : IsMatrixContainer && (typeParameters == null || typeParameters.Length == 0 || IsDynamic); }
        }

        /// <summary>
        /// vec, mat, cube ... take their element type as the one parameter (vec[uint8]).
        /// </summary>
        public virtual int GenericTypeParamCount
        {
            get { return typedObjectDef == null ? (IsMatrixContainer ? 1 : 0) : typedObjectDef.GenericTypeParamCount; }
        }

        bool IsMatrixContainer
        {
            get { return typeSpec == QValue.Types.QVT_MATRIX || typeSpec == QValue.Types.QVT_CELLMATRIX; }
        }

        /// <summary>
        /// True when the type still depends on type parameters and must be specialized.
        /// </summary>
        public virtual bool IsDynamic
        {
            get { return typeParameters != null && typeParameters.Any(t => t != null && t.IsDynamic); }
        }

        /// <summary>
        /// True when the type carries size data beyond its number of dimensions.
        /// </summary>
        public virtual bool HasSizeData
        {
            get { return typeLength.HasValue || fixedMatrixSize != null; }
        }
        #endregion

        /// <summary>
        /// Makes a copy of the instance; arrays of sizes and type parameters are shared.
        /// </summary>
        public virtual QTypeInfo Copy()
        {
            return new QTypeInfo(this);
        }

        /// <summary>
        /// Checks the type after it was read; the base type has nothing to check.
        /// </summary>
        public virtual void Validate()
        {
            if (typeParameters != null)
                foreach (var t in typeParameters)
                    if (t != null)
                        t.Validate();
        }

        /// <summary>
        /// Brings the type to its canonical form: the element type decides the matrix kind, the
        /// default element type is left out, sizes above MaxFixedSize are dropped and a vector
        /// length and size agree.
        /// </summary>
        public QTypeInfo Normalize()
        {
            if (IsMatrixKind(typeSpec))
            {
                if (typeParameters != null && typeParameters.Length == 1 && typeParameters[0] != null)
                {
                    var elem = typeParameters[0];
                    var kind = elem.ElementKind();
                    if (kind == QValue.Types.QVT_SCALAR)
                        typeSpec = typeSpec == QValue.Types.QVT_COMPLEXMATRIX ? QValue.Types.QVT_COMPLEXMATRIX : QValue.Types.QVT_MATRIX;
                    else if (kind == QValue.Types.QVT_COMPLEXSCALAR)
                        typeSpec = QValue.Types.QVT_COMPLEXMATRIX;
                    else
                        typeSpec = QValue.Types.QVT_CELLMATRIX;
                    // plain "scalar" and "cscalar" elements are the default of their matrix kind
                    if (kind != QValue.Types.QVT_VOID && elem.GetType() == typeof(QTypeInfo) && elem.flags == Flags.None && elem.access_modifier == AccessModifiers.none && elem.constantValue == null)
                        typeParameters = new QTypeInfo[0];
                }
                if (typeLength > MaxFixedSize)
                    typeLength = null;
                if (fixedMatrixSize != null && fixedMatrixSize.Aggregate(1, (a, b) => a * b) > MaxFixedSize)
                    fixedMatrixSize = null;
                if (max_dims == 1 && fixedMatrixSize != null)
                {
                    typeLength = fixedMatrixSize.Aggregate(1, (a, b) => a * b);
                    fixedMatrixSize = null;
                }
            }
            else if (typeSpec != QValue.Types.QVT_SCALAR && typeSpec != QValue.Types.QVT_COMPLEXSCALAR)
            {
                typeLength = null;
                fixedMatrixSize = null;
            }
            return this;
        }

        /// <summary>
        /// The scalar kind a matrix holding elements of this type has: QVT_SCALAR for real
        /// scalars, QVT_COMPLEXSCALAR for complex ones and QVT_VOID otherwise. A type parameter
        /// counts as a real scalar unless it is bound to another kind.
        /// </summary>
        QValue.Types ElementKind()
        {
            var tp = this as TypeParameter;
            if (tp != null)
                return tp.paramType == null || tp.paramType.typeSpec == QValue.Types.QVT_VOID ? QValue.Types.QVT_SCALAR : tp.paramType.ElementKind();
            var tc = this as TypeClass;
            if (tc != null)
            {
                var kinds = tc.options.Select(o => o.ElementKind()).Distinct().ToArray();
                return kinds.Length == 1 ? kinds[0] : QValue.Types.QVT_VOID;
            }
            if (typeSpec == QValue.Types.QVT_SCALAR || typeSpec == QValue.Types.QVT_COMPLEXSCALAR)
                return typeSpec;
            return QValue.Types.QVT_VOID;
        }

        #region Elements and sizes
        /// <summary>
        /// The type of one element of a matrix type; a scalar type is its own element.
        /// </summary>
        public virtual QTypeInfo GetElementType()
        {
            switch (typeSpec)
            {
                case QValue.Types.QVT_MATRIX:
                    if (typeParameters != null && typeParameters.Length > 0 && typeParameters[0] != null)
                        return typeParameters[0];
                    return new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = flags & (Flags.Integer | Flags.Integer_PrecisionMask | Flags.Float_PrecisionMask) };
                case QValue.Types.QVT_COMPLEXMATRIX:
                    if (typeParameters != null && typeParameters.Length > 0 && typeParameters[0] != null)
                        return typeParameters[0];
                    return new QTypeInfo(QValue.Types.QVT_COMPLEXSCALAR) { flags = flags & Flags.Float_PrecisionMask };
                case QValue.Types.QVT_CELLMATRIX:
                    if (typeParameters != null && typeParameters.Length > 0 && typeParameters[0] != null)
                        return typeParameters[0];
                    return Unspecified;
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return this;
                default:
                    return Unspecified;
            }
        }

        /// <summary>
        /// The type of the element at a given position; the same for every element unless the
        /// type lists the elements one by one.
        /// </summary>
        public virtual QTypeInfo GetElementTypeAtPosition(params int[] pos)
        {
            return GetElementType();
        }

        /// <summary>
        /// Number of dimensions of the elements of a cell matrix type (0 for scalar elements).
        /// </summary>
        public int GetMaxElemDims()
        {
            var elem = GetElementType();
            return IsMatrixKind(elem.typeSpec) ? elem.max_dims : 0;
        }

        /// <summary>
        /// True for a matrix type whose element type is given (a type parameter, a type class or a
        /// concrete type); elemType receives it.
        /// </summary>
        public bool IsParametricMatrixType(out QTypeInfo elemType)
        {
            if (IsMatrixKind(typeSpec) && typeParameters != null && typeParameters.Length > 0 && typeParameters[0] != null)
            {
                elemType = typeParameters[0];
                return true;
            }
            elemType = null;
            return false;
        }

        /// <summary>
        /// The class of a typed or untyped object type; null when the type has none (callers test for it).
        /// </summary>
        public TypedObjectInfo GetTypedObjectInfo()
        {
            return typedObjectDef;
        }

        /// <summary>
        /// The "^name" type referring to objects of this class.
        /// </summary>
        public QTypeInfo GetPointerReferenceType()
        {
            var result = Copy();
            result.flags |= Flags.PointerReference;
            return result;
        }

        /// <summary>
        /// The dimension along which a vector type extends: the highest non-singleton dimension,
        /// or the second (a row vector) when none is given.
        /// </summary>
        int VectorDim
        {
            get { return sizeFlags == SizeFlags.None ? 1 : Unsafe.GetMSB((uint)sizeFlags); }
        }

        /// <summary>
        /// Gives the length of dimension dim when the type fixes it.
        /// </summary>
        public virtual bool TryInferMatrixSizeAlongDim(int dim, out int size)
        {
            size = 1;
            switch (typeSpec)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return true;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    break;
                default:
                    size = 0;
                    return false;
            }

            if (max_dims == 1)
            {
                if (dim != VectorDim)
                    return true;
                if (typeLength.HasValue)
                {
                    size = typeLength.Value;
                    return true;
                }
            }
            else
            {
                if (fixedMatrixSize != null)
                {
                    size = dim < fixedMatrixSize.Length ? fixedMatrixSize[dim] : 1;
                    return true;
                }
                if (max_dims > 0 && dim >= max_dims)
                    return true;
                if (sizeFlags != SizeFlags.None && dim < 32 && ((int)sizeFlags & (1 << dim)) == 0)
                    return true;
            }
            size = 0;
            return false;
        }

        /// <summary>
        /// The size of a matrix type when every dimension is known, otherwise null.
        /// </summary>
        public virtual int[] InferMatrixSize()
        {
            if (typeSpec == QValue.Types.QVT_SCALAR || typeSpec == QValue.Types.QVT_COMPLEXSCALAR)
                return new[] { 1, 1 };
            if (!IsMatrixKind(typeSpec))
                return null;
            if (max_dims == 1)
            {
                if (!typeLength.HasValue)
                    return null;
                var result = Enumerable.Repeat(1, Math.Max(2, VectorDim + 1)).ToArray();
                result[VectorDim] = typeLength.Value;
                return result;
            }
            if (fixedMatrixSize != null)
                return (int[])fixedMatrixSize.Clone();
            var size = new int[max_dims];
            for (int i = 0; i < size.Length; i++)
                if (!TryInferMatrixSizeAlongDim(i, out size[i]))
                    return null;
            return size;
        }

        /// <summary>
        /// Gives, for each dimension up to the highest non-singleton one, whether its length is
        /// known and that length. allKnown is true when every length is known. Returns true when
        /// at least one length is known.
        /// </summary>
        public bool TryInferMatrixSize(out bool[] known, out int[] sizes, out bool allKnown)
        {
            int n = sizeFlags != SizeFlags.None ? Unsafe.GetMSB((uint)sizeFlags) + 1 : Math.Max(max_dims, 2);
            known = new bool[n];
            sizes = new int[n];
            for (int i = 0; i < n; i++)
                known[i] = TryInferMatrixSizeAlongDim(i, out sizes[i]);
            allKnown = known.All(k => k);
            return known.Any(k => k);
        }

        public virtual bool TryInferNumel(out int numel)
        {
            var size = InferMatrixSize();
            numel = size == null ? 0 : size.Aggregate(1, (a, b) => a * b);
            return size != null;
        }

        /// <summary>
        /// Gives the number of dimensions of the type: 0 for scalars.
        /// </summary>
        public virtual bool TryInferMaxDims(out int maxDims)
        {
            switch (typeSpec)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    maxDims = 0;
                    return true;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    maxDims = max_dims;
                    return max_dims > 0;
                default:
                    maxDims = 0;
                    return false;
            }
        }
        #endregion

        #region Native representation
        /// <summary>
        /// The .NET type that holds a value of this type. With useVectorTypes, matrices of known
        /// size up to MaxFixedSize elements are held in a fixed-size struct of their elements.
        /// </summary>
        public Type GetRawType(TypeEnvironment env, bool useVectorTypes = false)
        {
            switch (typeSpec)
            {
                case QValue.Types.QVT_VOID:
                    return typeof(QValue);
                case QValue.Types.QVT_SCALAR:
                    if ((flags & Flags.Integer) != 0)
                    {
                        switch (flags & Flags.Integer_PrecisionMask)
                        {
                            case Flags.Integer_int8: return typeof(sbyte);
                            case Flags.Integer_uint8: return typeof(byte);
                            case Flags.Integer_int16: return typeof(short);
                            case Flags.Integer_uint16: return typeof(ushort);
                            case Flags.Integer_uint32: return typeof(uint);
                            case Flags.Integer_int64: return typeof(long);
                            case Flags.Integer_uint64: return typeof(ulong);
                            default: return typeof(int);
                        }
                    }
                    switch (flags & Flags.Float_PrecisionMask)
                    {
                        case Flags.Float_Single: return typeof(float);
                        case Flags.Float_Double: return typeof(double);
                        case Flags.Float_Half: return typeof(HalfFloat);
                        default: return env.NativeScalarType;
                    }
                case QValue.Types.QVT_COMPLEXSCALAR:
                    switch (flags & Flags.Float_PrecisionMask)
                    {
                        case Flags.Float_Single: return typeof(FltComplex);
                        case Flags.Float_Double: return typeof(Complex);
                        case Flags.Float_Half: return typeof(HalfFltComplex);
                        default: return env.NativeComplexType;
                    }
                case QValue.Types.QVT_STRING:
                    return typeof(string);
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        int numel;
                        if (useVectorTypes && TryInferNumel(out numel) && numel >= 1 && numel <= MaxFixedSize)
                            return BuiltinTypes.GetVectorType(GetElementType().GetRawType(env, false), numel);
                        return typeSpec == QValue.Types.QVT_MATRIX ? env.matrixType : env.complexMatrixType;
                    }
                case QValue.Types.QVT_CELLMATRIX:
                    return env.matrixType;
                case QValue.Types.QVT_TYPEDOBJECT:
                    if (IsPointer)
                        return GetTypedObjectInfo().containerType;
                    return GetTypedObjectInfo().GetRawType(env);
                case QValue.Types.QVT_UNTYPEDOBJECT:
                    return typeof(QObject);
                case QValue.Types.QVT_LAMBDAEXPRESSION:
                    return typeof(QLambdaExpression);
                case QValue.Types.QVT_TYPEINFO:
                    return typeof(QTypeInfo);
                default:
                    throw new NotSupportedException(string.Format("Type '{0}' has no native representation!", this));
            }
        }

        /// <summary>
        /// Number of bytes a value of this type takes in the native layout of a typed object.
        /// Matrices of known size up to MaxFixedSize elements are stored inline; other matrices
        /// as a pointer followed by one 32-bit length per dimension.
        /// </summary>
        public int GetMarshalledSize(TypeEnvironment env)
        {
            switch (typeSpec)
            {
                case QValue.Types.QVT_SCALAR:
                    return Marshal.SizeOf(GetRawType(env, false));
                case QValue.Types.QVT_COMPLEXSCALAR:
                    return 2 * Marshal.SizeOf(new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = flags & Flags.Float_PrecisionMask }.GetRawType(env, false));
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        int numel;
                        if (TryInferNumel(out numel) && numel <= MaxFixedSize)
                            return numel * GetElementType().GetMarshalledSize(env);
                        return MatrixDescriptorSize(env);
                    }
                case QValue.Types.QVT_CELLMATRIX:
                    return MatrixDescriptorSize(env);
                case QValue.Types.QVT_TYPEDOBJECT:
                    return IsPointer ? env.targetPtrSize : GetTypedObjectInfo().marshalledSize;
                default:
                    return env.targetPtrSize;
            }
        }

        int MatrixDescriptorSize(TypeEnvironment env)
        {
            int ptr = env.targetPtrSize;
            return (ptr + 4 * Math.Max(max_dims, 1) + ptr - 1) / ptr * ptr;
        }
        #endregion
    }
}
