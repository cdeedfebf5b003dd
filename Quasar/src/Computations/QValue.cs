/*
 * QValue is a tagged value: a Types tag plus one boxed payload object, which carries scalars,
 * complex numbers, strings, matrices, objects, functions and references. The constructors and
 * implicit conversions store every real number as a boxed double under QVT_SCALAR, and the array
 * constructors ask QuasarHost.Current to build the vector. Type, TypeName and the To* conversions
 * switch on the tag and cast the payload, so the tag and the payload's runtime type must agree.
 * The indexer hands element and slice access to the current host's computation engine. Copying the
 * struct shares the payload, Copy duplicates matrix payloads, and Retain/Dispose forward to a
 * reference-counted payload.
 */
using System;
using System.Linq;
using System.Reflection;
using Quasar.Compiler;
using Quasar.Compiler.Expressions;
using Quasar.Computations.Math;
using Quasar.TypeSystem;
using Quasar.Remoting;

namespace Quasar.Computations {
	/// <summary>
	/// A value type whose two public fields may be set directly by callers, so nothing forces the
	/// tag to match the payload.
	/// </summary>
	[Serializable()]
	[Obfuscation(Exclude=true, ApplyToMembers=true)]
	public struct QValue : IDisposable, ICloneable
	{
		/// <summary>
		/// Tag values for the payload kinds; QVT_VOID is 0, so default(QValue) is a void value with
		/// a null payload, and QVT_COUNT, placed last, equals the number of tags before it.
		/// </summary>
		public enum Types
		{
			QVT_VOID = 0,
			QVT_SCALAR,
			QVT_COMPLEXSCALAR,
			QVT_MATRIX,
			QVT_COMPLEXMATRIX,
			QVT_STRING,
			QVT_CELLMATRIX,
			QVT_UNTYPEDOBJECT,
			QVT_MULTIVAR_REF,
			QVT_LAMBDAEXPRESSION,
			QVT_TYPEDOBJECT,
			QVT_TYPEINFO,
			QVT_ENUMVALUE,
			QVT_MATRIXEL_REF,
			QVT_MATRIXSLICE_REF,
			QVT_MEMBER_REF,
			QVT_MATRIXELMEMBER_REF,
			QVT_VARIABLE_REF,
			QVT_CHECKED_VARIABLE_REF,
			QVT_FUNCTION,
			QVT_EXTERNAL_FUNCTION,
			QVT_NAMED_PARAM,
			QVT_LAZYEXPRESSION,
			QVT_SYMBOLIC,
			QVT_KREF,
			QVT_VARIADIC_VALS,
			QVT_REMOTEOBJ,
			QVT_SEQUENCE,
			QVT_STRUCTARRAY,
			QVT_COUNT
		}
		/// <summary>
		/// Selects which cast the members below apply to value; a mismatched tag makes those casts
		/// throw InvalidCastException.
		/// </summary>
		public Types type;
		public Object value;
		public QValue(double d) {
			this.type = Types.QVT_SCALAR;
			this.value = d;
		}
		/// <summary>
		/// Half-precision input is widened to double, so it is stored exactly like a double scalar.
		/// </summary>
		public QValue(HalfFloat h) {
			this.type = Types.QVT_SCALAR;
			this.value = h.ToDouble(null);
		}
		public QValue(Complex c) {
			this.type = Types.QVT_COMPLEXSCALAR;
			this.value = c;
		}
		/// <summary>
		/// Single-precision complex is widened to Complex, so these constructors always store
		/// complex scalars as Complex, which ToComplex unboxes directly.
		/// </summary>
		public QValue(FltComplex c) {
			this.type = Types.QVT_COMPLEXSCALAR;
			this.value = (Complex)c;
		}
		public QValue(String s) {
			this.type = Types.QVT_STRING;
			this.value = s;
		}
		public QValue(bool b) {
			this.type = Types.QVT_SCALAR;
			// Booleans are stored as 1.0 or 0.0. ToBoolean tests for a nonzero value.
			this.value = b ? 1.0 : 0.0;
		}
		public QValue(QLambdaExpression q) {
			this.type = Types.QVT_LAMBDAEXPRESSION;
			this.value = q;
		}
		public QValue(QObject q) {
			this.type = Types.QVT_UNTYPEDOBJECT;
			this.value = q;
		}
		public QValue(QTypedObject q) {
			this.type = Types.QVT_TYPEDOBJECT;
			this.value = q;
		}
		/// <summary>
		/// Copies the tag and the payload reference only; no Addref is made on a reference-counted
		/// payload.
		/// </summary>
		public QValue(QValue a) {
			this.type = a.type;
			this.value = a.value;
		}
		public QValue(Types type, Object value) {
			this.type = type;
			this.value = value;
		}

		/// <summary>
		/// Assigning to this replaces the whole struct with the vector the current host builds, so
		/// QuasarHost.Current must be set; float and double arrays both become QTypeInfo.Scalar
		/// vectors.
		/// </summary>
		public QValue(float[] data) {
			this = QuasarHost.Current.CreateVector(QTypeInfo.Scalar, data);
		}

		public QValue(double[] data) {
			this = QuasarHost.Current.CreateVector(QTypeInfo.Scalar, data);
		}

		public QValue(int[] data) {
			this = QuasarHost.Current.CreateVector(QTypeInfo.Int, data);
		}

		public QValue(FltComplex[] data) {
			this = QuasarHost.Current.CreateVector(QTypeInfo.Cscalar, data);
		}

		public QValue(Complex[] data) {
			this = QuasarHost.Current.CreateVector(QTypeInfo.Cscalar, data);
		}


		/// <summary>
		/// A void or default value prints "(null)" because its payload is null.
		/// </summary>
		public override string ToString() {
			return (value == null ? "(null)" : value.ToString());
		}
		/// <summary>
		/// For matrix, typed-object, function and untyped-object tags with a payload, the payload's
		/// own type info is returned; every other case, including a null payload, gets a fresh
		/// QTypeInfo built from the tag alone, e.g. a scalar gives new QTypeInfo(QVT_SCALAR).
		/// </summary>
		public QTypeInfo Type {
			get {
				switch (type) {
				case Types.QVT_MATRIX:
				case Types.QVT_CELLMATRIX:
					if (value != null) return ((Matrix)value).GetTypeInfo();
					break;
				case Types.QVT_COMPLEXMATRIX:
					if (value != null) return ((ComplexMatrix)value).GetTypeInfo();
					break;
				case Types.QVT_TYPEDOBJECT:
					if (value != null) return ((QTypedObject)value).TypeInfo;
					break;
				case Types.QVT_LAMBDAEXPRESSION:
				case Types.QVT_FUNCTION:
				case Types.QVT_EXTERNAL_FUNCTION:
					if (value != null) return ((QLambdaExpression)value).TypeInfo;
					break;
				case Types.QVT_UNTYPEDOBJECT:
					if (value != null) return ((QObject)value).TypeInfo;
					break;
				}
				return new QTypeInfo(type);
			}
		}


		/// <summary>
		/// Follows the same dispatch as Type but yields text; void yields "??" and the remote case
		/// adds a suffix.
		/// </summary>
		public string TypeName {
			get {
				switch (type) {
				case Types.QVT_VOID:
					return "??";
				case Types.QVT_MATRIX:
				case Types.QVT_CELLMATRIX:
					if (value != null) {
						return ((Matrix)value).GetTypeName();
					}
					break;
				case Types.QVT_COMPLEXMATRIX:
					if (value != null) {
						return ((ComplexMatrix)value).GetTypeName();
					}
					break;
				case Types.QVT_TYPEDOBJECT:
					if (value != null) {
						return ((QTypedObject)value).TypeInfo.ToString();
					}
					break;
				case Types.QVT_LAMBDAEXPRESSION:
				case Types.QVT_FUNCTION:
				case Types.QVT_EXTERNAL_FUNCTION:
					if (value != null) {
						return ((QLambdaExpression)value).TypeInfo.ToString();
					}
					break;
				case Types.QVT_UNTYPEDOBJECT:
					if (value != null) {
						return ((QObject)value).TypeInfo.ToString();
					}
					break;
				// A proxy payload is named after its underlying object with " [remote]" appended;
				// any other payload is cast to QRemoteObj.
				case Types.QVT_REMOTEOBJ: {
						var proxy = value as QRemoteObjProxy;
						if(proxy == null)
							return ((QRemoteObj)value).GetTypeName();
						else
							return proxy.UnderlyingObject.GetTypeName() + " [remote]";
					}
				}
				return new QTypeInfo(type).ToString();
			}
		}
		/// <summary>
		/// Convert.ToInt32 rounds a double to the nearest even integer, so 2.5 gives 2 and 3.5
		/// gives 4, and values outside the int range throw OverflowException; void gives 0.
		/// </summary>
		public int ToInt() {
			if (type == Types.QVT_SCALAR)
				return Convert.ToInt32(value);
			else if (type == Types.QVT_VOID)
				return 0;
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to 'int'!", TypeName));
		}
		public double ToDouble() {
			if (type == Types.QVT_SCALAR)
				return Convert.ToDouble(value);
			else if (type == Types.QVT_VOID)
				return 0.0;
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to 'scalar'!", TypeName));
		}
		public float ToFloat() {
			if (type == Types.QVT_SCALAR)
				return Convert.ToSingle(value);
			else if (type == Types.QVT_VOID)
				return 0.0f;
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to 'scalar'!", TypeName));
		}
		/// <summary>
		/// The double is first narrowed to float, then to half precision.
		/// </summary>
		public HalfFloat ToHalf() {
			if (type == Types.QVT_SCALAR)
				return new HalfFloat(Convert.ToSingle(value));
			else if (type == Types.QVT_VOID)
				return new HalfFloat();
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to 'scalar'!", TypeName));
		}
		/// <summary>
		/// Convert.ToSByte throws OverflowException outside -128..127, e.g. for 200.0.
		/// </summary>
		public sbyte ToInt8() {
			if (type == Types.QVT_SCALAR)
				return Convert.ToSByte(value);
			else if (type == Types.QVT_VOID)
				return 0;
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to 'int8'!", TypeName));
		}
		public short ToInt16() {
			if (type == Types.QVT_SCALAR)
				return Convert.ToInt16(value);
			else if (type == Types.QVT_VOID)
				return 0;
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to 'int16'!", TypeName));
		}
		public int ToInt32() {
			return ToInt();
		}
		public long ToInt64() {
			if (type == Types.QVT_SCALAR)
				return Convert.ToInt64(value);
			else if (type == Types.QVT_VOID)
				return 0;
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to 'int64'!", TypeName));
		}
		/// <summary>
		/// Negative scalars such as -1.0 throw OverflowException here and in the other unsigned
		/// conversions; there is no wraparound.
		/// </summary>
		public byte ToUInt8() {
			if (type == Types.QVT_SCALAR) {
				return Convert.ToByte(value);
			} else if (type == Types.QVT_VOID) {
				return 0;
			}
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to 'uint8'!", TypeName));
		}
		public ushort ToUInt16() {
			if (type == Types.QVT_SCALAR) {
				return Convert.ToUInt16(value);
			} else if (type == Types.QVT_VOID) {
				return 0;
			}
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to 'uint16'!", TypeName));
		}
		public uint ToUInt32() {
			if (type == Types.QVT_SCALAR) {
				return Convert.ToUInt32(value);
			} else if (type == Types.QVT_VOID) {
				return 0;
			}
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to 'uint32'!", TypeName));
		}
		public ulong ToUInt64() {
			if (type == Types.QVT_SCALAR) {
				return Convert.ToUInt64(value);
			} else if (type == Types.QVT_VOID) {
				return 0;
			}
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to 'uint64'!", TypeName));
		}

		public bool ToBoolean() {
			if (type == Types.QVT_SCALAR) {
				// This unboxes directly, so value must be a boxed double here. Any nonzero
				// scalar yields true, so -1 is true.
				return (double)value != 0;
			} else if (type == Types.QVT_VOID) {
				return false;
			} else if (type == Types.QVT_MATRIX) {
				throw new InvalidOperationException("Attempt to convert a vector-type to Boolean! Did you intend to use the function any(.) or all(.)?");
			} else {
				throw new InvalidOperationException(String.Format("Attempt to convert a value of type '{0}' to boolean!", TypeName));
			}
		}
		/// <summary>
		/// Unlike the integer and float conversions, void is not accepted and throws.
		/// </summary>
		public Complex ToComplex() {
			if (type == Types.QVT_SCALAR) {
				return new Complex((double)value);
			} else if (type == Types.QVT_COMPLEXSCALAR) {
				return (Complex)value;
			}
			throw new InvalidOperationException(String.Format("Attempt to convert a value of type {0} to 'cscalar'!", TypeName));
		}
		/// <summary>
		/// Values are equal when the tags match and both payloads are null or payload.Equals
		/// agrees; QValue(1.0) == QValue(true) because both hold boxed 1.0, but a scalar holding a
		/// boxed int 1 differs from one holding 1.0, since Double.Equals returns false for an int.
		/// </summary>
		public static bool operator ==(QValue a, QValue b) {
			return (a.type == b.type && ((a.value == null && b.value == null) || (a.value != null && b.value != null && a.value.Equals(b.value))));
		}
		public static bool operator !=(QValue a, QValue b) {
			return !(a == b);
		}

		public override bool Equals(Object obj) {
			return (obj is QValue && this == (QValue)obj);
		}


		/// <summary>
		/// Combines the same two parts that == compares, so values that are equal hash alike.
		/// </summary>
		public override int GetHashCode() {
			return type.GetHashCode() ^ (value == null ? 0 : value.GetHashCode());
		}

		/// <summary>
		/// A void value with a null payload, identical to default(QValue).
		/// </summary>
		public static QValue Empty = new QValue();
		/// <summary>
		/// Inside this method the parameter named type shadows the tag field. Primitive targets go
		/// through Convert.ChangeType; a string target casts the payload and throws if it is not a
		/// string; any other target receives the raw payload.
		/// </summary>
		public Object ConvertTo(Type type) {
			if (type.IsPrimitive)
				return Convert.ChangeType(value, type);
			else if (type == typeof(String))
				return (String)value;
			else if (type == typeof(QValue))
				return this;
			else
				return value;
		}


		/// <summary>
		/// Conditions are tried in order and the first match wins. Any primitive becomes a double
		/// scalar, e.g. int 3 gives 3.0, and void gives the default value; types not listed throw
		/// NotSupportedException.
		/// </summary>
		public static QValue ConvertFrom(object val, Type type) {
			if (type.IsPrimitive)
				return new QValue((double)Convert.ChangeType(val, typeof(double)));
			else if (type == typeof(String))
				return new QValue(Types.QVT_STRING, (String)val);
			else if (type == typeof(void))
				return default(QValue);
			else if (type == typeof(QValue))
				return (QValue)val;
			else if (type == typeof(Complex))
				return new QValue(QValue.Types.QVT_COMPLEXSCALAR, val);
			else if (typeof(QObject).IsAssignableFrom(type))
				return new QValue(QValue.Types.QVT_UNTYPEDOBJECT, val);
			else if (typeof(QTypedObject).IsAssignableFrom(type))
				return new QValue(QValue.Types.QVT_TYPEDOBJECT, val);
			else if (typeof(Matrix).IsAssignableFrom(type))
				return new QValue(Types.QVT_MATRIX, val);
			else if (typeof(ComplexMatrix).IsAssignableFrom(type))
				return new QValue(Types.QVT_COMPLEXMATRIX, val);
			else if (typeof(QLambdaExpression).IsAssignableFrom(type))
				return new QValue(Types.QVT_LAMBDAEXPRESSION, val);
			else {
				throw new NotSupportedException("A conversion from '" + type.Name + "' to a Quasar data type is not supported yet!");
			}
		}

		/// <summary>
		/// Matrix and cell-matrix payloads are replaced by their Copy() result, and complex
		/// matrices likewise, so later writes to the copy do not go through the original's matrix
		/// object; every other payload is shared. A matrix tag with a null payload throws
		/// NullReferenceException.
		/// </summary>
		public QValue Copy() {
			QValue retVal;

			retVal = new QValue();
			retVal.type = type;
			switch (type) {
				case Types.QVT_MATRIX:
				case Types.QVT_CELLMATRIX:
					retVal.value = ((Matrix)value).Copy();
					break;
				case Types.QVT_COMPLEXMATRIX:
					retVal.value = ((ComplexMatrix)value).Copy();
					break;
				default:
					retVal.value = value;
					break;
			}
			return retVal;
		}

		public bool Equals(Symbol symbol) {
			switch (symbol.type) {
			case SymbolTypes.Scalar:
				return (type == Types.QVT_SCALAR && Convert.ToDouble(value) == Convert.ToDouble(symbol.value));
			case SymbolTypes.ComplexScalar:
				return (type == Types.QVT_COMPLEXSCALAR && (Complex)value == (Complex)symbol.value);
			case SymbolTypes.String:
				return (type == Types.QVT_STRING && (String)value == (String)symbol.value);
			default:
				return false;
			}
		}

		/// <summary>
		/// Handles the same three symbol kinds as ToSymbol; any other kind throws
		/// NotSupportedException.
		/// </summary>
		public static QValue FromSymbol(Symbol symbol) {
			switch (symbol.type) {
			case SymbolTypes.Scalar:
				return new QValue(Convert.ToDouble(symbol.value));
			case SymbolTypes.ComplexScalar:
				return new QValue((Complex)symbol.value);
			case SymbolTypes.String:
				return new QValue((String)symbol.value);
			}
			throw new NotSupportedException();
		}


		/// <summary>
		/// An int payload stays an int symbol; any other scalar payload is unboxed as double, so a
		/// payload of another boxed type throws InvalidCastException.
		/// </summary>
		public Symbol ToSymbol() {
			switch (type) {
			case Types.QVT_SCALAR:
				if (value is int)
					return new Symbol((int)value);
				else
					return new Symbol((double)value);
			case Types.QVT_COMPLEXSCALAR:
				return new Symbol((Complex)value);
			case Types.QVT_STRING:
				return new Symbol((string)value);
			}
			throw new NotSupportedException();
		}

		/// <summary>
		/// A TypeClass complies when any one of its options does, checked recursively; an empty
		/// option list gives false. A void spec accepts every value.
		/// </summary>
		public bool CompliesWithTypeSpec(QTypeInfo typeInfo) {
			TypeClass tc = typeInfo as TypeClass;
			if (tc != null) {
				return tc.options.Any(CompliesWithTypeSpec);
			}
			var spec = typeInfo.typeSpec;
			if (spec == QValue.Types.QVT_VOID) return true; // void is compliant with anything
			switch (spec) {
				// Accepts a typed object whose TypeInfo is the very same instance as the spec, a
				// scalar when the spec is an enum type, or a value that is itself a type info.
				case Types.QVT_TYPEINFO:
					return type == Types.QVT_TYPEDOBJECT 
						&& object.ReferenceEquals(((QTypedObject)value).TypeInfo, typeInfo)
						|| type == Types.QVT_SCALAR && typeInfo is EnumTypeInfo
						|| (type == Types.QVT_TYPEINFO && spec == Types.QVT_TYPEINFO);
				case Types.QVT_SYMBOLIC:
					return true;
				// For any matrix spec the payload decides, so a real matrix is asked about a
				// complex-matrix spec as well; non-matrix values fail.
				case Types.QVT_MATRIX:
				case Types.QVT_COMPLEXMATRIX:
				case Types.QVT_CELLMATRIX:
					if (type == Types.QVT_MATRIX || type == Types.QVT_CELLMATRIX)
						return ((Matrix)value).CompliesWithTypeSpec(typeInfo);
					else if (type == Types.QVT_COMPLEXMATRIX)
						return ((ComplexMatrix)value).CompliesWithTypeSpec(typeInfo);
					else return false;
				case Types.QVT_SCALAR:
					if (type != Types.QVT_SCALAR)
						return false;
					// With Integer set, fractional scalars are rejected: 3.0 passes, while 2.5
					// and -2.5 fail because their remainders are 0.5 and -0.5.
					if (0 < (typeInfo.flags & QTypeInfo.Flags.Integer) && (double)value % 1 != 0)
						return false;
					// Reaching the break means the scalar passed both checks, so control falls
					// through to the final return true.
					break;
				// All remaining specs need an exact tag match, e.g. a string value against a
				// string spec.
				default:
					if (type != spec)
						return false;
					break;
			}
			return true;			
		}

		/// <summary>
		/// Casts the payload directly: a null payload gives null and a non-string payload throws
		/// InvalidCastException.
		/// </summary>
		public static explicit operator string(QValue a) {
				return (string)a.value;
		}
		/// <summary>
		/// The numeric casts route through the To* methods, so void gives zero and non-scalar tags
		/// throw InvalidOperationException.
		/// </summary>
		public static explicit operator double(QValue a) {
			return a.ToDouble();
		}
		public static explicit operator float(QValue a) {
			return a.ToFloat();
		}
		public static explicit operator int(QValue a) {
			return a.ToInt();
		}
		public static explicit operator sbyte(QValue a) {
			return a.ToInt8();
		}
		public static explicit operator short(QValue a) {
			return a.ToInt16();
		}
		public static explicit operator long(QValue a) {
			return a.ToInt64();
		}
		public static explicit operator byte(QValue a) {
			return a.ToUInt8();
		}
		public static explicit operator ushort(QValue a) {
			return a.ToUInt16();
		}
		public static explicit operator uint(QValue a) {
			return a.ToUInt32();
		}
		public static explicit operator ulong(QValue a) {
			return a.ToUInt64();
		}
		public static explicit operator Complex(QValue a) {
			return a.ToComplex();
		}
		public static explicit operator FltComplex(QValue a) {
			return (FltComplex)a.ToComplex();
		}
		public static explicit operator HalfFltComplex(QValue a) {
			return new HalfFltComplex(a.ToComplex());
		}
		public static explicit operator HalfFloat(QValue a) {
			return a.ToHalf();
		}
		/// <summary>
		/// Casts the payload without checking the tag; cell matrices also cast here because they
		/// are stored as Matrix.
		/// </summary>
		public static explicit operator Matrix(QValue a) {
			return (Matrix)a.value;
		}
		public static explicit operator ComplexMatrix(QValue a) {
			return (ComplexMatrix)a.value;
		}
		public static explicit operator QTypedObject(QValue a) {
			return (QTypedObject)a.value;
		}
		public static explicit operator QObject(QValue a) {
			return (QObject)a.value;
		}
		public static explicit operator QLambdaExpression(QValue a) {
			return (QLambdaExpression)a.value;
		}
		/// <summary>
		/// Although implicit, this casts the payload directly, so a payload that is not a QTypeInfo
		/// throws InvalidCastException.
		/// </summary>
		public static implicit operator QTypeInfo(QValue a) {
			return (QTypeInfo)a.value;
		}
		public static implicit operator QValue(String a) {
			return new QValue(a);
		}
		public static implicit operator QValue(double a) {
			return new QValue(a);
		}
		public static implicit operator QValue(float a) {
			return new QValue((double)a);
		}
		public static implicit operator QValue(int a) {
			return new QValue((double)a);
		}
		public static implicit operator QValue(bool a) {
			return new QValue(a);
		}
		public static implicit operator QValue(sbyte a) {
			return new QValue((double)a);
		}
		public static implicit operator QValue(short a) {
			return new QValue((double)a);
		}
		/// <summary>
		/// Long and ulong are stored as double, so magnitudes above 2^53 lose precision: 2^53 + 1
		/// is stored as 2^53.
		/// </summary>
		public static implicit operator QValue(long a) {
			return new QValue((double)a);
		}
		public static implicit operator QValue(byte a) {
			return new QValue((double)a);
		}
		public static implicit operator QValue(ushort a) {
			return new QValue((double)a);
		}
		public static implicit operator QValue(uint a) {
			return new QValue((double)a);
		}
		public static implicit operator QValue(ulong a) {
			return new QValue((double)a);
		}
		public static implicit operator QValue(HalfFloat a) {
			return new QValue(a.ToDouble(null));
		}

		/// <summary>
		/// When every index is a scalar, each one is converted with ToInt (rounding as Convert
		/// does) and element access is used; any non-scalar index, including SliceIndexAll, selects
		/// slice access. An empty index list also takes the element path, because All is true on an
		/// empty sequence.
		/// </summary>
		public QValue this[params QValue[] indices] {
			get {
				var ce = QuasarHost.Current.ComputationEngine;
				if(indices.All(v => v.type == Types.QVT_SCALAR))
					return ce.ArrayGetAt(this, indices.Map(v => v.ToInt()), BoundaryAccessMode.Default);
				else
					return ce.ArrayGetSliceAt(this, indices, BoundaryAccessMode.Default);
			}
			// Inside this setter, value is the assigned QValue and not the payload field; the
			// routing matches the getter.
			set {
				var ce = QuasarHost.Current.ComputationEngine;
				if (indices.All(v => v.type == Types.QVT_SCALAR))
					ce.ArraySetAt(this, indices.Map(v => v.ToInt()), value, BoundaryAccessMode.Default);
				else
					ce.ArraySetSliceAt(this, indices, value, BoundaryAccessMode.Default);
			}
		}

		/// <summary>
		/// Carries the void tag, so it is non-scalar and forces the indexer onto the slice path; by
		/// == it equals Empty.
		/// </summary>
		public static QValue SliceIndexAll = new QValue() { type = Types.QVT_VOID };


		/// <summary>
		/// Struct copies share the payload, so Retain and Dispose on any copy adjust the same
		/// reference count; payloads that are not IRefCountable are ignored by both.
		/// </summary>
		public void Retain() {
			if(value is IRefCountable)
				((IRefCountable)value).Addref();
		}
		public void Dispose() {
			if (value is IRefCountable)
				((IRefCountable)value).Release();
		}

		/// <summary>
		/// Shallow: the clone shares the payload, including matrices, unlike Copy.
		/// </summary>
		public object Clone() {
			return new QValue(this);
		}
	}
}
