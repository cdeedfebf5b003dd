/*
 * Stores a 16-bit half-precision number as raw bits and serves as its own calculator. Each
 * arithmetic, comparison and logic method decodes its operands to float, computes in float, and
 * narrows the result back through the float constructor. Narrowing truncates the mantissa, flushes
 * magnitudes below 2^-14 to signed zero, and clamps anything past the half range, including
 * infinity and NaN, to ±65504. Mixed complex operations and most IConvertible members throw
 * NotSupportedException, so values move in and out through float, double, int or QValue.
 */
using System.Linq;
using System;

namespace Quasar.Computations.Math {
	public struct HalfFloat : IConvertible, IQValueConvertible<HalfFloat>, ICalculator<HalfFloat>, IDoubleConvertible<HalfFloat>, IIntConvertible<HalfFloat>
	{
        /// <summary>
        /// Holds the raw half bits: the sign in bit 15, a 5-bit exponent biased by 15 in bits
        /// 10-14, and a 10-bit mantissa in bits 0-9.
        /// </summary>
        private ushort value;
        
        /// <summary>
        /// This is the value of 0x7BFF, the pattern the constructor clamps oversized input to.
        /// </summary>
        public const double MaxValue=65504.0;
        public const double MinValue=5.96046448e-08;

        public HalfFloat(float f)
        {
            unsafe
            {
                // Reads the float's bit pattern in place, which requires the assembly to be built
                // with unsafe code enabled.
                uint fint = *(uint*)&f;
                uint sign = fint & 0x80000000;
                uint exponent = fint & 0x7f800000;
                fint &= (uint)0x7fffffff;
                // The shift moves the 8-bit exponent and the top 10 mantissa bits into half layout
                // and drops the low 13 mantissa bits without rounding.
                fint >>= 13;
                // Moves the sign from bit 31 to bit 15.
                sign >>= 16;
                // Rebiases the exponent from 127 to 15, since 0x1C000 is 112 placed in the half
                // exponent field. Example: 1.0f = 0x3F800000 becomes 0x1FC00 after the shift and
                // 0x3C00 here, which is half 1.0.
                fint -= (uint)0x1C000;
                // Float exponents below 113 (unbiased -14, the smallest normal half) become zero,
                // so half subnormals are never produced.
                fint = exponent >= (uint)0x38800000 ? fint : 0;
                // Float exponents above 142 (unbiased 15) fall outside the half range, as do
                // infinity and NaN, and they become 0x7BFF.
                fint = exponent > (uint)0x47000000 ? 0x7BFF : fint;
                // Float zeros and subnormals end up as zero. The sign is OR-ed back in next, so
                // -0.0f gives 0x8000.
                fint = exponent == 0 ? 0 : fint;
                fint |= sign;
                value = (ushort)fint;
            }
        }
        public HalfFloat(double d) : this((float)d) { }

        public ushort UShortValue { get { return value; } }

        /// <summary>
        /// Wraps the raw bits with no checks, pairing with UShortValue for round-trips through
        /// storage.
        /// </summary>
        public static HalfFloat FromUShort(ushort val)
        {
            return new HalfFloat() { value = val };
        }
        #region IConvertible members
        public TypeCode GetTypeCode()
        {
            throw new NotSupportedException();
        }

        public bool ToBoolean(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public byte ToByte(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public char ToChar(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public DateTime ToDateTime(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public decimal ToDecimal(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Widens through float, so the double holds exactly the decoded half value.
        /// </summary>
        public double ToDouble(IFormatProvider provider)
        {
            return ToSingle(provider);
        }

        public short ToInt16(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public int ToInt32(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public long ToInt64(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public sbyte ToSByte(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reverses the constructor: the 15 magnitude bits shift left by 13 into float position,
        /// and adding 0x38000000 (112 in the float exponent field) rebiases 15 to 127. Example:
        /// 0x3C00 shifts to 0x07800000, and adding gives 0x3F800000, which is 1.0f.
        /// </summary>
        public unsafe float ToSingle(IFormatProvider provider)
        {
            uint fint = value;
            uint sign = fint & 0x8000;
            uint exponent = fint & 0x7c00;
            fint &= (uint)0x7fff;
            fint <<= 13;
            sign <<= 16;
            fint += 0x38000000;
            // A zero exponent field decodes as zero whatever the mantissa, matching the
            // constructor's flush. The sign is kept, so 0x8000 yields -0.0f.
            fint = exponent == 0 ? 0 : fint;
            fint |= sign;
            float f = 0.0f;
            *(uint*)&f = fint;
            return f;
        }

        public string ToString(IFormatProvider provider)
        {
            return ToSingle(provider).ToString(provider);
        }

        public object ToType(Type conversionType, IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public ushort ToUInt16(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public uint ToUInt32(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }

        public ulong ToUInt64(IFormatProvider provider)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region IQValueConvertible
        /// <summary>
        /// The argument is used and the instance is not, so any HalfFloat value can act as the
        /// converter. Both directions go through double.
        /// </summary>
        public QValue ToQValue(HalfFloat a)
        {
            return new QValue(a.ToDouble(null));
        }

        public HalfFloat FromQValue(QValue a)
        {
            return new HalfFloat(a.ToDouble());
        }

        /// <summary>
        /// The explicit float cast is what the arithmetic below uses to decode operands, while
        /// double input narrows through float to half bits.
        /// </summary>
        public static explicit operator QValue(HalfFloat a) { return new QValue(a.ToDouble(null)); }
        public static explicit operator HalfFloat(double a) { return new HalfFloat(a); }
        public static explicit operator float(HalfFloat a) { return a.ToSingle(null); }
        #endregion

        #region Real operations
        /// <summary>
        /// Negating zero yields 0x8000, because the constructor ORs the sign in separately.
        /// </summary>
        public HalfFloat Negate(HalfFloat a)
        {
            return new HalfFloat(-(float)a);
        }

        /// <summary>
        /// The sum is computed in float and then narrowed, so overflow clamps. For example,
        /// Add(65504, 65504) computes 131008, whose biased exponent 143 exceeds 142, so the result
        /// is 65504.
        /// </summary>
        public HalfFloat Add(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)a + (float)b);
        }

        public HalfFloat Subtract(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)a - (float)b);
        }

        public HalfFloat RevSubtract(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)b - (float)a);
        }

        public HalfFloat Mul(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)a * (float)b);
        }
        /// <summary>
        /// A zero divisor gives an infinity or NaN in float, which the constructor turns into
        /// ±65504.
        /// </summary>
        public HalfFloat Divide(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)a / (float)b);
        }
        public HalfFloat RevDivide(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)b / (float)a);
        }

        /// <summary>
        /// Math.Pow works in double, and the double constructor narrows to float first and then to
        /// half.
        /// </summary>
        public HalfFloat Pow(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat(System.Math.Pow((float)a, (float)b));
        }

        public HalfFloat RevPow(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat(System.Math.Pow((float)b, (float)a));
        }

        public HalfFloat Equal(HalfFloat a, HalfFloat b)
        {
            // Compares float values, so +0 and -0 are equal here as they are in Less/Ge.
            return new HalfFloat((float)a == (float)b ? 1.0f : 0.0f);
        }

        public HalfFloat NotEqual(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)a != (float)b ? 1.0f : 0.0f);
        }

        /// <summary>
        /// Comparisons return half 1 (0x3C00) for true and 0 for false, so results can feed further
        /// arithmetic or the logical methods.
        /// </summary>
        public HalfFloat Less(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)a < (float)b ? 1.0f : 0.0f);
        }

        public HalfFloat Le(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)a <= (float)b ? 1.0f : 0.0f);
        }

        public HalfFloat Greater(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)a > (float)b ? 1.0f : 0.0f);
        }

        public HalfFloat Ge(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)a >= (float)b ? 1.0f : 0.0f);
        }

        public HalfFloat Min(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat(System.Math.Min((float)a, (float)b));
        }

        public HalfFloat Max(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat(System.Math.Max((float)a, (float)b));
        }
        /// <summary>
        /// Any nonzero operand counts as true, and -0 counts as false because it equals 0.0f.
        /// </summary>
        public HalfFloat LogAnd(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)((float)a != 0.0f && (float)b != 0.0f ? 1 : 0));
        }

        public HalfFloat LogOr(HalfFloat a, HalfFloat b)
        {
            return new HalfFloat((float)((float)a != 0.0f || (float)b != 0.0f ? 1 : 0));
        }

        public HalfFloat LogNot(HalfFloat a)
        {
            return new HalfFloat((float)((float)a == 0.0f ? 1 : 0));
        }
        #endregion

        #region Complex operations
        /// <summary>
        /// Widening to either complex type works through float, but every method below that mixes
        /// HalfFloat with Complex or FltComplex throws NotSupportedException.
        /// </summary>
        public Complex ToComplex(HalfFloat a)
        {
            return new Complex((float)a);
        }
        public FltComplex ToFltComplex(HalfFloat a)
        {
            return new FltComplex((float)a);
        }

        public Complex Add(HalfFloat a, Complex b)
        {
            throw new NotSupportedException();
        }

        public Complex Subtract(HalfFloat a, Complex b)
        {
            throw new NotSupportedException();
        }

        public Complex RevSubtract(HalfFloat a, Complex b)
        {
            throw new NotSupportedException();
        }

        public Complex Mul(HalfFloat a, Complex b)
        {
            throw new NotSupportedException();
        }

        public Complex Divide(HalfFloat a, Complex b)
        {
            throw new NotSupportedException();
        }

        public Complex RevDivide(HalfFloat a, Complex b)
        {
            throw new NotSupportedException();
        }

        public Complex Pow(HalfFloat a, Complex b)
        {
            throw new NotSupportedException();
        }

        public Complex RevPow(HalfFloat a, Complex b)
        {
            throw new NotSupportedException();
        }

        public Complex Equal(HalfFloat a, Complex b)
        {
            throw new NotSupportedException();
        }

        public Complex NotEqual(HalfFloat a, Complex b)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region FltComplex operations

        public FltComplex Add(HalfFloat a, FltComplex b)
        {
            throw new NotSupportedException();
        }

        public FltComplex Subtract(HalfFloat a, FltComplex b)
        {
            throw new NotSupportedException();
        }

        public FltComplex RevSubtract(HalfFloat a, FltComplex b)
        {
            throw new NotSupportedException();
        }

        public FltComplex Mul(HalfFloat a, FltComplex b)
        {
            throw new NotSupportedException();
        }

        public FltComplex Divide(HalfFloat a, FltComplex b)
        {
            throw new NotSupportedException();
        }

        public FltComplex RevDivide(HalfFloat a, FltComplex b)
        {
            throw new NotSupportedException();
        }

        public FltComplex Pow(HalfFloat a, FltComplex b)
        {
            throw new NotSupportedException();
        }

        public FltComplex RevPow(HalfFloat a, FltComplex b)
        {
            throw new NotSupportedException();
        }

        public FltComplex Equal(HalfFloat a, FltComplex b)
        {
            throw new NotSupportedException();
        }

        public FltComplex NotEqual(HalfFloat a, FltComplex b)
        {
            throw new NotSupportedException();
        }

        #endregion
        #region IDoubleConvertible<HalfFloat> Members

        public double ToDouble(HalfFloat a)
        {
            return a.ToDouble(null);
        }

        public HalfFloat FromDouble(double a)
        {
            return new HalfFloat(a);
        }

        #endregion
        #region IIntConvertible<HalfFloat> Members

        /// <summary>
        /// Casts through float and truncates toward zero, so 2.5 gives 2; no decoded value exceeds
        /// the int range.
        /// </summary>
        public int ToInt(HalfFloat a)
        {
            return (int)(float)a;
        }

        /// <summary>
        /// The int converts to float and then goes through the float constructor, so 70000 clamps
        /// to 65504 and 2049 becomes 2048 as its low mantissa bit is dropped.
        /// </summary>
        public HalfFloat FromInt(int a)
        {
            return new HalfFloat(a);
        }

        #endregion
        /// <summary>
        /// Prints the widened double, so truncation is visible: new HalfFloat(0.1f) stores 0x2E66,
        /// whose value is 0.0999755859375.
        /// </summary>
        public override string ToString()
        {
            return ToDouble(null).ToString();
        }
	}
}
