/*
 * Describes the type of a value in a kernel being compiled: a compact KTypeId plus length,
 * dimension count, precision bits, access modifiers and an optional full QTypeInfo. Predicates
 * sort KRefs by kind (integer, float, complex, scalar, fixed-length vector, matrix). as_integer,
 * as_float, as_complex, get_elem_type and get_elem_vec_type derive related KRefs by building new
 * values rather than changing the receiver. GetTypeInfo turns the compact form into a QTypeInfo
 * and caches it on the instance, and ToString prefers that cached type_info when present. Three
 * small structs pair a matrix QValue with index KRefs, or an object KRef with a field, and an
 * extension method offers EmitCast without the cast kind.
 */
using System;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Compiler.Expressions;

namespace Quasar.Compiler
{
    /// <summary>
    /// A value type, so assignment copies every field; RemoveAccessModifier relies on this to
    /// return an altered copy, and the type_info that GetTypeInfo caches stays on the instance it
    /// was called on.
    /// </summary>
    public struct KRef
    {
        public KTypeId type;
        public AccessModifiers modifiers;
        public int length; //length is used only if type is vec/cvec/scalar
        public int num_dims; //used only when type = cube[n]/cubec[n]
        public KRefId ref_id;
        /// <summary>
        /// Full type description; may be null, in which case GetTypeInfo builds one from type,
        /// length, num_dims and precision and stores it here.
        /// </summary>
        public TypeSystem.QTypeInfo type_info;
        /// <summary>
        /// Holds float or integer precision bits; readers mask it with Float_PrecisionMask or
        /// Integer_PrecisionMask before use, so SameType ignores any other bits set here.
        /// </summary>
        public TypeSystem.QTypeInfo.Flags precision;

        public Quasar.Computations.FunctionDescriptor functionDescriptor;
        public Symbol symbol;

        public KRef.Flags flags;

        [System.Flags]
        public enum Flags
        {
            None = 0x0,
            SharedAddressSpace = 0x1,
            EnableLowPrecisionSIMD = 0x2,
            /// <summary>
            /// The reference is an l-value in GPU memory (written through, so never cast).
            /// </summary>
            GPULValue = 0x4
        }

        /// <summary>
        /// Assigns every field, as a struct constructor must; scalar and fixed-length vector kinds
        /// start with length 1, all others with 0, and num_dims starts at 0.
        /// </summary>
        public KRef(KTypeId type)
        {
            this.type = type;
            this.length = (type == KTypeId.vecX || type == KTypeId.ivecX || type == KTypeId.cvecX || type == KTypeId.scalar || type == KTypeId.iscalar || type == KTypeId.cscalar) ? 1 : 0;
            this.ref_id = KRefId.Undefined;
            this.modifiers = AccessModifiers.none;
            this.type_info = null;
            this.precision = TypeSystem.QTypeInfo.Flags.None;
            this.functionDescriptor = null;
            this.num_dims = 0;
            this.flags = Flags.None;
            this.symbol = null;
        }

        public KRef(KTypeId type, AccessModifiers modifiers)
            : this(type)
        {
            this.modifiers = modifiers;
        }

        public KRef(KTypeId type, AccessModifiers modifiers, int length)
            : this(type, modifiers)
        {
            this.length = length;
        }

        /// <summary>
        /// Unlike KRef(KTypeId), this derives num_dims from the arguments instead of setting it to
        /// 0, and it assigns each field itself rather than chaining.
        /// </summary>
        public KRef(KTypeId type, int length)
        {
            this.type = type;
            this.length = length;
            this.ref_id = KRefId.Undefined;
            this.modifiers = AccessModifiers.none;
            this.symbol = null;
            this.flags = Flags.None;

            // Anything longer than one element, and any vec or cvec, counts as one-dimensional:
            // KRef(vecX, 4) gets num_dims 1, KRef(scalar, 1) gets 0, and KRef(vec, 0) still gets
            // 1.
            if (length <= 1 && type != KTypeId.vec && type != KTypeId.cvec)
                this.num_dims = 0;
            else
                this.num_dims = 1;

            this.type_info = null;
            this.precision = Quasar.TypeSystem.QTypeInfo.Flags.None;
            this.functionDescriptor = null;
        }

        /// <summary>
        /// Same field setup as KRef(KTypeId, int), but keeps the given ref_id; as_integer, as_float
        /// and as_complex all build their results through this constructor.
        /// </summary>
        public KRef(KTypeId type, int length, KRefId ref_id)
        {
            this.type = type;
            this.length = length;
            this.ref_id = ref_id;
            this.modifiers = AccessModifiers.none;
            this.symbol = null;
            this.flags = Flags.None;

            if (length <= 1 && type != KTypeId.vec && type != KTypeId.cvec)
                this.num_dims = 0;
            else
                this.num_dims = 1;

            this.type_info = null;
            this.precision = Quasar.TypeSystem.QTypeInfo.Flags.None;
            this.functionDescriptor = null;
        }

        /// <summary>
        /// Chains to KRef(KTypeId, int) to get num_dims, then overwrites the precision that
        /// constructor cleared.
        /// </summary>
        public KRef(KTypeId type, int length, TypeSystem.QTypeInfo.Flags precision)
            : this(type, length)
        {
            this.precision = precision;
        }

        /// <summary>
        /// Renders the type in source-like notation; for example, vecX of length 3 with no
        /// precision flag gives vec3, and ncube with num_dims 4 gives cube{4}.
        /// </summary>
        public override string ToString()
        {
            // A stored type_info wins over every case below, so a KRef may print differently after
            // GetTypeInfo has filled its cache.
            if (this.type_info != null)
            {
                return this.type_info.ToString();
            }

            else
                switch (this.type)
                {
                    case KTypeId.vec:
                        return "vec";
                    case KTypeId.mat:
                        return "mat";
                    case KTypeId.cube:
                        return "cube";
                    case KTypeId.ncube:
                        // The tripled braces escape literal braces around the dimension count.
                        return String.Format("cube{{{0}}}", num_dims);

                    case KTypeId.vecX:
                        // Precision flags are tested in the order half, single, double, and the
                        // first match returns; with none of them set, the plain vecN form is used.
                        if (precision.HasFlag(QTypeInfo.Flags.Float_Half))
                            return String.Format("hvec{0}", this.length);

                        if (precision.HasFlag(QTypeInfo.Flags.Float_Single))
                            return String.Format("vec[scalar'single]({0})", this.length);

                        if (precision.HasFlag(QTypeInfo.Flags.Float_Double))
                            return String.Format("vec[scalar'double]({0})", this.length);

                        else return String.Format("vec{0}", this.length);

                    case KTypeId.ivecX:
                        // Only the integer precision bits are compared, each against one exact
                        // value; a precision not listed here falls through to the ivecN form.
                        if ((precision & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint8)
                            return String.Format("vec[uint8]({0})", this.length);
                        if ((precision & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint16)
                            return String.Format("vec[uint16]({0})", this.length);
                        if ((precision & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint32)
                            return String.Format("vec[uint32]({0})", this.length);
                        if ((precision & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_uint64)
                            return String.Format("vec[uint64]({0})", this.length);

                        if ((precision & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int8)
                            return String.Format("vec[int8]({0})", this.length);
                        if ((precision & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int16)
                            return String.Format("vec[int16]({0})", this.length);
                        if ((precision & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_int64)
                            return String.Format("vec[int64]({0})", this.length);

                        return String.Format("ivec{0}", this.length);

                    case KTypeId.scalar:
                        if (precision.HasFlag(QTypeInfo.Flags.Float_Half))
                            return "scalar'half";

                        if (precision.HasFlag(QTypeInfo.Flags.Float_Single))
                            return "scalar'single";

                        if (precision.HasFlag(QTypeInfo.Flags.Float_Double))
                            return "scalar'double";

                        else return "scalar";

                    case KTypeId.cscalar:
                        if (precision.HasFlag(QTypeInfo.Flags.Float_Half))
                            return "cscalar'half";

                        if (precision.HasFlag(QTypeInfo.Flags.Float_Single))
                            return "cscalar'single";

                        if (precision.HasFlag(QTypeInfo.Flags.Float_Double))
                            return "cscalar'double";

                        else return "cscalar";

                    case KTypeId.iscalar:
                        // GetTypeInfo stores the type_info it builds on this instance, so printing
                        // an iscalar also fills its cache.
                        return Quasar.TypeSystem.QTypeInfo.IntegerTypeToString(this.GetTypeInfo());

                    case KTypeId.cvec:
                        return "cvec";
                    case KTypeId.cmat:
                        return "cmat";
                    case KTypeId.ccube:
                        return "ccube";
                    case KTypeId.cncube:
                        return String.Format("ccube{{{0}}}", num_dims);

                    case KTypeId.cvecX:
                        return String.Format("cvec{0}", this.length);

                    case KTypeId.typed_object:
                        return this.typed_object_def.name;

                    case KTypeId.@string:
                        return "string";

                    default:
                        // Any other type id, such as lambda_expression, falls back to the default
                        // struct ToString, which gives the type name.
                        return base.ToString();
                }
        }

        /// <summary>
        /// Null when there is no type_info; otherwise whatever definition the type_info carries.
        /// </summary>
        public TypedObjectInfo typed_object_def
        {
            get
            {
                return type_info == null ? null : type_info.typedObjectDef;
            }
        }

        public bool is_defined
        {
            get
            {
                // Compares only the id member against KRefId.Undefined.
                return this.ref_id.id != KRefId.Undefined.id;
            }
        }

        /// <summary>
        /// A reference counts as a pointer only through its type_info; without one it never does,
        /// so a bare typed_object KRef is treated as a value by is_typedobject.
        /// </summary>
        public bool is_pointerref()
        {
            return this.type_info != null && type_info.IsPointer;
        }

        public bool is_typedobjectptr()
        {
            return this.type == KTypeId.typed_object && is_pointerref();
        }

        public bool is_typedobject()
        {
            return this.type == KTypeId.typed_object && is_pointerref() == false;
        }

        /// <summary>
        /// Type, length, num_dims and the float and integer precision bits must match; modifiers,
        /// ref_id, flags and symbol are not compared. For typed objects, a missing definition on
        /// either side acts as a wildcard when this is a typed_object; otherwise both definitions
        /// must be equal.
        /// </summary>
        public bool SameType(KRef value)
        {
            //check if the types are the same
            return (this.type == value.type &&
                    this.length == value.length &&
                    this.num_dims == value.num_dims &&
                    (precision & (QTypeInfo.Flags.Float_PrecisionMask | QTypeInfo.Flags.Integer_PrecisionMask)) == (value.precision & (QTypeInfo.Flags.Float_PrecisionMask | QTypeInfo.Flags.Integer_PrecisionMask)) &&

                    //special checks for typed objects
                    (/*neither is a typed object*/ (this.typed_object_def == null && value.typed_object_def == null) ||
                     /*both objects are typed objects (or type has no definition)*/ (this.type == KTypeId.typed_object && (this.typed_object_def == null || value.typed_object_def == null)) ||
                     /*both objects are typed objects - must have the same definition*/ this.typed_object_def.Equals(value.typed_object_def))
                    );
        }

        /// <summary>
        /// Fixed-length vector kinds match on their stored length, while scalar kinds match only
        /// when asked for length 1, so a scalar and a one-element vector both answer true for 1.
        /// </summary>
        public bool is_vec_of_length(int length)
        {
            return this.type == KTypeId.vecX && this.length == length ||
                   this.type == KTypeId.ivecX && this.length == length ||
                   this.type == KTypeId.cvecX && this.length == length ||
                   this.type == KTypeId.scalar && length == 1 ||
                   this.type == KTypeId.iscalar && length == 1 ||
                   this.type == KTypeId.cscalar && length == 1;
        }

        public bool is_integer()
        {
            return this.type == KTypeId.ivecX || this.type == KTypeId.iscalar;
        }

        public bool is_half()
        {
            // Half precision is read only from the type_info flags; a KRef whose precision field
            // has Float_Half but which has no type_info answers false.
            return this.is_float() && this.type_info != null && (type_info.flags & QTypeInfo.Flags.Float_Half) > 0;
        }

        public bool is_float()
        {
            // Covers real float kinds only; integer and complex kinds answer false, while vec,
            // mat, cube and ncube count whatever their type_info says.
            return this.type == KTypeId.vecX ||
                   this.type == KTypeId.scalar ||
                   this.type == KTypeId.vec ||
                   this.type == KTypeId.mat ||
                   this.type == KTypeId.cube ||
                   this.type == KTypeId.ncube;
        }

        public bool is_complex()
        {
            return this.type == KTypeId.cvecX ||
                   this.type == KTypeId.cscalar ||
                   this.type == KTypeId.cvec ||
                   this.type == KTypeId.cmat ||
                   this.type == KTypeId.ccube ||
                   this.type == KTypeId.cncube;
        }

        public bool is_real()
        {
            // Unlike is_float, this includes iscalar, and it counts vec, mat, cube and ncube only
            // when they carry no element type parameters, so a parametric matrix reaches the later
            // branches of get_elem_type instead.
            return this.type == KTypeId.vecX ||
                   this.type == KTypeId.scalar ||
                   this.type == KTypeId.iscalar ||
                   ((this.type == KTypeId.vec || this.type == KTypeId.mat || this.type == KTypeId.cube || this.type == KTypeId.ncube) &&
                       (this.type_info == null || this.type_info.typeParameters.Length == 0));
        }

        public bool is_scalar()
        {
            return this.type == KTypeId.scalar ||
                   this.type == KTypeId.iscalar ||
                   this.type == KTypeId.cscalar;
        }

        public bool is_vecX()
        {
            return this.type == KTypeId.vecX ||
                   this.type == KTypeId.ivecX ||
                   this.type == KTypeId.cvecX;
        }

        /// <summary>
        /// Maps float or complex scalars and fixed-length vectors to their integer counterparts,
        /// leaving other type ids unchanged and keeping length, ref_id and modifiers; only integer
        /// precision bits survive, so any float precision is dropped.
        /// </summary>
        public KRef as_integer()
        {
            int new_type;
            if (this.type == KTypeId.scalar || this.type == KTypeId.cscalar)
                new_type = (byte)KTypeId.iscalar;
            else if (this.type == KTypeId.vecX || this.type == KTypeId.cvecX)
                new_type = (byte)KTypeId.ivecX;
            else new_type = (byte)this.type;

            // Building through the constructor recomputes num_dims and leaves type_info, symbol,
            // flags and functionDescriptor at their reset values.
            return new KRef((KTypeId)(byte)new_type, this.length, this.ref_id) { modifiers = this.modifiers, precision = this.precision & TypeSystem.QTypeInfo.Flags.Integer_PrecisionMask };
        }

        public bool is_vector_or_matrix()
        {
            return this.type == KTypeId.vec || this.type == KTypeId.mat || this.type == KTypeId.cube || this.type == KTypeId.ncube ||
                   this.type == KTypeId.cvec || this.type == KTypeId.cmat || this.type == KTypeId.ccube || this.type == KTypeId.cncube;
        }

        /// <summary>
        /// Maps integer and complex scalars to scalar and fixed-length vectors to vecX; the new
        /// KRef carries no precision, so a half-precision vector, for example, becomes a plain
        /// vecX.
        /// </summary>
        public KRef as_float()
        {
            int new_type;
            switch (this.type)
            {
                case KTypeId.iscalar:
                case KTypeId.cscalar:
                case KTypeId.scalar:
                    new_type = (byte)KTypeId.scalar;
                    break;
                case KTypeId.ivecX:
                case KTypeId.cvecX:
                case KTypeId.vecX:
                    new_type = (byte)KTypeId.vecX;
                    break;
                default:
                    new_type = (byte)this.type;
                    break;
            }

            return new KRef((KTypeId)(byte)new_type, this.length, this.ref_id) { modifiers = this.modifiers };
        }

        /// <summary>
        /// Maps real and integer scalars to cscalar and fixed-length vectors to cvecX; as with
        /// as_float, precision and type_info are not carried over.
        /// </summary>
        public KRef as_complex()
        {
            int new_type;
            switch (this.type)
            {
                case KTypeId.scalar:
                case KTypeId.iscalar:
                    new_type = (byte)KTypeId.cscalar;
                    break;

                case KTypeId.vecX:
                case KTypeId.ivecX:
                    new_type = (byte)KTypeId.cvecX;
                    break;

                default:
                    new_type = (byte)this.type;
                    break;
            }

            return new KRef((KTypeId)(byte)new_type, this.length, this.ref_id) { modifiers = this.modifiers };
        }

        /// <summary>
        /// Returns the type of a single element. The branch order matters: the type-id tests come
        /// before the type_info tests, so an integer, complex or non-parametric real KRef never
        /// reaches the matrix handling.
        /// </summary>
        public KRef get_elem_type()
        {
            if (is_integer())
                return new KRef((KTypeId)(byte)KTypeId.iscalar) { precision = this.precision & TypeSystem.QTypeInfo.Flags.Integer_PrecisionMask};
            else if (is_complex())
                return new KRef((KTypeId)(byte)KTypeId.cscalar);
            else if (is_real())
                return new KRef((KTypeId)(byte)KTypeId.scalar) { precision = this.precision & TypeSystem.QTypeInfo.Flags.Float_PrecisionMask };
            else if (this.type_info != null && this.type_info.IsIntegerMatrixType)
            {
                // An integer matrix takes its element precision from its first type parameter, and
                // the result gets a matching scalar type_info, so later GetTypeInfo calls return
                // it directly.
                var it = this.type_info.typeParameters[0].flags;
                var res = new KRef((KTypeId)(byte)KTypeId.iscalar, 1, it & TypeSystem.QTypeInfo.Flags.Integer_PrecisionMask);
                res.type_info = new QTypeInfo(QValue.Types.QVT_SCALAR) { flags = it & (TypeSystem.QTypeInfo.Flags.Integer_PrecisionMask | TypeSystem.QTypeInfo.Flags.Integer) };
                return res;
            }
            else 
            {
                TypeSystem.QTypeInfo matInfo;
                // For other parametric matrices, the parameter's typeSpec chooses the element
                // kind, and the parameter's access modifier and type_info are copied onto the
                // result.
                if (this.type_info != null && this.type_info.IsParametricMatrixType(out matInfo))
                {
                    // Starts from the default struct value rather than a KTypeId constructor, so
                    // length is 0 and ref_id is left at its default instead of being set to
                    // KRefId.Undefined.
                    KRef ret = new KRef();
                    switch (matInfo.typeSpec)
                    {
                        case QValue.Types.QVT_SCALAR:
                            ret.type = KTypeId.scalar;
                            ret.precision = matInfo.flags & TypeSystem.QTypeInfo.Flags.Float_PrecisionMask;
                            break;
                        case QValue.Types.QVT_COMPLEXSCALAR:
                            ret.type = KTypeId.cscalar;
                            ret.precision = matInfo.flags & TypeSystem.QTypeInfo.Flags.Float_PrecisionMask;
                            break;
                        case QValue.Types.QVT_MATRIX:
                            // The element's own dimension count picks the kind: 1 gives vec, 2
                            // mat, 3 cube and anything else ncube; for example, max_dims 4 yields
                            // ncube with num_dims 4.
                            ret.type = (KTypeId)(byte)(matInfo.max_dims == 1 ? KTypeId.vec : matInfo.max_dims == 2 ? KTypeId.mat : matInfo.max_dims == 3 ? KTypeId.cube : KTypeId.ncube);
                            ret.num_dims = matInfo.max_dims;
                            break;
                        case QValue.Types.QVT_COMPLEXMATRIX:
                            ret.type = (KTypeId)(byte)(matInfo.max_dims == 1 ? KTypeId.cvec : matInfo.max_dims == 2 ? KTypeId.cmat : matInfo.max_dims == 3 ? KTypeId.ccube : KTypeId.cncube);
                            ret.num_dims = matInfo.max_dims;
                            break;
                        case QValue.Types.QVT_TYPEDOBJECT:
                            ret.type = KTypeId.typed_object;
                            break;
                        case QValue.Types.QVT_FUNCTION:
                            ret.type = KTypeId.lambda_expression;
                            break;
                            ret.type = KTypeId.lambda_expression;
                            break;

                        default:
                            // Element kinds not listed are rejected, as is any type_info that is
                            // neither an integer matrix nor a parametric matrix type.
                            throw new NotImplementedException();
                    }

                    ret.modifiers = matInfo.access_modifier;
                    ret.type_info = matInfo;

                    return ret;
                }
                else throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Builds a fixed-length vector of the given length whose elements match this KRef's
        /// element kind; type_info flags are checked before the type id, so their precision takes
        /// priority.
        /// </summary>
        public KRef get_elem_vec_type(int length)
        {
            if (this.type_info != null && (type_info.flags & TypeSystem.QTypeInfo.Flags.Integer) > 0)
                return new KRef((KTypeId)(byte)KTypeId.ivecX, length, this.type_info.flags & TypeSystem.QTypeInfo.Flags.Integer_PrecisionMask) ;

            else if (this.type_info != null && (type_info.flags & TypeSystem.QTypeInfo.Flags.Float_PrecisionMask) > 0)
                return new KRef((KTypeId)(byte)KTypeId.vecX, length, this.type_info.flags & TypeSystem.QTypeInfo.Flags.Float_PrecisionMask);

            else if (is_integer())
                return new KRef((KTypeId)(byte)KTypeId.ivecX, length);

            else if (is_complex())
                return new KRef((KTypeId)(byte)KTypeId.cvecX, length);

            else if (this.type_info != null && this.type_info.typeParameters.Length > 0)
            {
                // Only reached when neither type_info flags nor the type id settle the kind, so
                // the element type of a parametric matrix decides the vector kind.
                var elem_type = type_info.GetElementType();
                switch (elem_type.typeSpec)
                {
                    case QValue.Types.QVT_SCALAR:
                        if ((elem_type.flags & QTypeInfo.Flags.Integer) > 0)
                        {
                            // Keeps the integer precision bits plus the Integer flag; with no
                            // precision bit set the result equals Integer alone and the vector is
                            // built without precision, otherwise the precision passed on also
                            // includes the Integer bit.
                            var flgs = (elem_type.flags & (QTypeInfo.Flags.Integer_PrecisionMask)) | QTypeInfo.Flags.Integer;
                            return flgs == QTypeInfo.Flags.Integer ?
                                new KRef((KTypeId)(byte)KTypeId.ivecX, length) { modifiers = elem_type.access_modifier } :
                                new KRef((KTypeId)(byte)KTypeId.ivecX, length, flgs) { modifiers = elem_type.access_modifier };
                        }
                        else if ((elem_type.flags & TypeSystem.QTypeInfo.Flags.Float_PrecisionMask) > 0)
                            return new KRef((KTypeId)(byte)KTypeId.vecX, length, elem_type.flags & QTypeInfo.Flags.Float_PrecisionMask);
                        else
                            return new KRef((KTypeId)(byte)KTypeId.vecX, length);
                        
                    case QValue.Types.QVT_COMPLEXSCALAR:
                        return new KRef((KTypeId)(byte)KTypeId.cvecX, length);

                    default:
                        // Only scalar and complex scalar element types can form a vector; any
                        // other element type throws.
                        throw new InvalidOperationException(String.Format("Cell vector operation is not supported for matrices of type '{0}'!", this.type_info.ToString()));
                }
            }
            else
                return new KRef((KTypeId)(byte)KTypeId.vecX, length, this.precision & TypeSystem.QTypeInfo.Flags.Float_PrecisionMask);
        }

        /// <summary>
        /// Converts the compact type description into a QTypeInfo, building it at most once and
        /// caching it in type_info; because KRef is a struct, the cache lands only on the variable
        /// the call was made on.
        /// </summary>
        public QTypeInfo GetTypeInfo()
        {
            // A cached type_info is returned as is, without reapplying modifiers, so its access
            // modifier may differ from the modifiers field.
            if (this.type_info != null)
                return this.type_info;
            else
                switch (this.type)
                {
                    case KTypeId.scalar:
                        // Scalar keeps only the float precision bits, whereas iscalar below ORs in
                        // the whole precision field.
                        this.type_info = new QTypeInfo(QValue.Types.QVT_SCALAR, flags: QTypeInfo.Flags.Float_PrecisionMask & this.precision);
                        break;

                    case KTypeId.iscalar:
                        this.type_info = new QTypeInfo(QValue.Types.QVT_SCALAR, flags: QTypeInfo.Flags.Integer | this.precision);
                        break;

                    case KTypeId.cscalar:
                        this.type_info = QTypeInfo.Cscalar;
                        break;

                    case KTypeId.vec:
                        this.type_info = QTypeInfo.Vec;
                        break;

                    case KTypeId.mat:
                        this.type_info = QTypeInfo.Mat;
                        break;

                    case KTypeId.cube:
                        this.type_info = QTypeInfo.Cube;
                        break;

                    case KTypeId.ncube:
                        this.type_info = QTypeInfo.NCube(num_dims);
                        break;

                    case KTypeId.vecX:
                        this.type_info = QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, this.length, QTypeInfo.Flags.Float_PrecisionMask & this.precision);
                        break;

                    case KTypeId.ivecX:
                        this.type_info = QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, this.length, QTypeInfo.Flags.Integer | this.precision);
                        break;

                    case KTypeId.cvec:
                        this.type_info = QTypeInfo.Cvec;
                        break;

                    case KTypeId.cmat:
                        this.type_info = QTypeInfo.Cmat;
                        break;

                    case KTypeId.ccube:
                        this.type_info = QTypeInfo.Ccube;
                        break;

                    case KTypeId.cncube:
                        this.type_info = QTypeInfo.CNCube(num_dims);
                        break;

                    case KTypeId.cvecX:
                        this.type_info = QTypeInfo.VectorOfLength(QValue.Types.QVT_COMPLEXMATRIX, this.length); break;

                    case KTypeId.@string:
                        this.type_info = QTypeInfo.String;
                        break;

                    // Types without a direct mapping, such as typed_object or lambda_expression,
                    // throw here unless type_info was set beforehand.
                    default: throw new NotImplementedException();
                }

            // Runs only after a new type_info has been built, copying this KRef's modifiers onto
            // it.
            this.type_info.access_modifier = modifiers;

            return this.type_info;
        }

        /// <summary>
        /// Wraps the KRef in a QValue tagged QVT_KREF, so it can be used wherever a QValue is
        /// expected, such as the matrix field of KMatrixElemRef.
        /// </summary>
        public static implicit operator QValue(KRef kref)
            {
                return new QValue(QValue.Types.QVT_KREF, kref);
            }

        [System.Diagnostics.Conditional("DEBUG")]
        public void Verify()
        {
        }

        /// <summary>
        /// Returns a copy with the given modifier bits cleared from modifiers and, when present,
        /// from type_info; the receiver's own fields stay as they were.
        /// </summary>
        public KRef RemoveAccessModifier(AccessModifiers modifier)
        {
            // Assigning a struct copies it, so the changes below do not touch this instance.
            var res = this;
            res.modifiers &= ~modifier;
            // type_info is replaced by the result of Utils_II.RemoveAccessModifier rather than
            // edited here.
            res.type_info = res.type_info == null ? null : Utils_II.RemoveAccessModifier(res.type_info, modifier);
            return res;
        }
    }
    
    /// <summary>
    /// Describes access to one element of a matrix: the matrix value, one KRef per index, the
    /// boundary access mode and a symbol.
    /// </summary>
    public struct KMatrixElemRef
    {
        public QValue matrix;
        public KRef[] indices;
        public BoundaryAccessMode boundaryAccessMode;
        public Symbol symbol;

        public KMatrixElemRef(QValue matrix, KRef[] indices, BoundaryAccessMode boundaryAccessMode, Symbol symbol)
        {
            this.matrix = matrix;
            this.indices = indices;
            this.boundaryAccessMode = boundaryAccessMode;
            this.symbol = symbol;
        }
    }

    /// <summary>
    /// Like KMatrixElemRef but for a slice, with an extra aligned flag; the constructor takes its
    /// arguments in a different order from the fields, with symbol last.
    /// </summary>
    public struct KMatrixSliceRef
    {
        public QValue matrix;
        public KRef[] indices;
        public Symbol symbol;
        public BoundaryAccessMode boundaryAccessMode;
        public bool aligned;

        public KMatrixSliceRef(QValue matrix, KRef[] indices, BoundaryAccessMode boundaryAccessMode, bool aligned, Symbol symbol)
        {
            this.matrix = matrix;
            this.indices = indices;
            this.boundaryAccessMode = boundaryAccessMode;
            this.aligned = aligned;
            this.symbol = symbol;
        }
    }

    /// <summary>
    /// Describes access to a field of a typed object: the object's KRef, the field's info and a
    /// symbol.
    /// </summary>
    public struct KMemberRef
    {
        public KRef obj;
        public TypeSystem.TypedFieldInfo field;
        public Symbol symbol;

        public KMemberRef(KRef obj, TypeSystem.TypedFieldInfo field, Symbol symbol)
        {
            this.obj = obj;
            this.field = field;
            this.symbol = symbol;
        }
    }

    public static class KernelFunctionGenerator
    {
        /// <summary>
        /// Convenience overload for callers that do not need the kind of cast emitted; it discards
        /// the out value from the full EmitCast.
        /// </summary>
        public static KRef EmitCast(this IKernelFunctionGenerator kgen, KRefId varId, KRef tgtType)
        {
            CastTypes castType;
            return kgen.EmitCast(varId, tgtType, out castType);
        }
    }
}
