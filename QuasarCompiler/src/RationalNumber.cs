/*
 * Holds an exact fraction as two 64-bit integers, with the sign on the numerator, a positive
 * denominator, and zero stored as 0/1. Fractions are never reduced, so one value can have several
 * field pairs: == and CompareTo compare by cross-multiplying, while both Equals overloads compare
 * fields. Every arithmetic operator builds its result through the constructor, which sets the sign
 * and rejects a zero denominator. Ints and longs convert implicitly, so expressions such as r == 0
 * work. The ordering operators all go through CompareTo.
 */
using System;

namespace Quasar.Compiler
{
	public struct RationalNumber : IComparable, IEquatable<RationalNumber>, IComparable<RationalNumber>
	{
		/// <summary>
		/// Carries the value's sign.
		/// </summary>
		readonly public long numer;
		/// <summary>
		/// Positive once constructed; it is 0 only in a default-initialized struct.
		/// </summary>
		readonly public long denom;
		
		public RationalNumber (long numer, long denom)
		{
			// Zero is checked before the denominator, so (0, 0) yields 0/1 without throwing.
			if (numer == 0)
			{
				this.numer = 0;
				this.denom = 1;
			}
			else 
			{
				if (denom == 0)
					throw new System.DivideByZeroException ();
				// The sign is negative when exactly one input is positive. For example, (3, -4):
				// true XOR false gives -1, so the fields become -3 and 4. Likewise (-3, -4)
				// becomes 3/4.
				int sign = (numer > 0 ^ denom > 0) ? -1 : 1;
				this.numer = System.Math.Abs (numer) * sign;
				this.denom = System.Math.Abs (denom);
			}
		}

		public RationalNumber (long numer) : this (numer, 1)
		{
		}

		public RationalNumber Inverse 
		{
			get {
				if (this.denom == 0)
					throw new System.DivideByZeroException ();
				// The constructor moves the sign back to the numerator, so -3/4 becomes -4/3. For
				// zero, the constructor receives (1, 0) and throws.
				return new RationalNumber (this.denom, this.numer);
			}
		}

		public static implicit operator RationalNumber (int value)
		{
			return new RationalNumber (value);
		}

		public static implicit operator RationalNumber (long value)
		{
			return new RationalNumber (value);
		}

		public static int Sign (RationalNumber value)
		{
			// The denominator is positive, so the numerator alone sets the sign.
			return System.Math.Sign (value.numer);
		}

		public override bool Equals (object obj)
		{
			RationalNumber r = (RationalNumber)obj;
			return r.denom == denom && r.numer == numer;
		}

		public override int GetHashCode ()
		{
			return this.denom.GetHashCode() ^ this.numer.GetHashCode ();
		}

		public static bool operator == (RationalNumber r1, RationalNumber r2) 
		{
			// Equal fields are the fast path. Otherwise 1/2 and 2/4 match through 1*4 == 2*2.
			if (r1.Equals (r2))
				return true;

			if (r1.denom == 0) {
				return r2.denom == 0;
			} 
			else if (r2.denom == 0) {
				return false;
			}

			return r1.numer * r2.denom == r2.numer * r1.denom;
		}
		
		public static bool operator != (RationalNumber r1, RationalNumber r2) {
			return !(r1 == r2); 
		}

		/* arithmetic operators */
		public static RationalNumber operator + (RationalNumber r1, RationalNumber r2) 
		{
			// The 0 converts implicitly to 0/1 and is compared with ==.
			if (r1 == 0)
				return r2;
			if (r2 == 0)
				return r1;
			if (r1.denom == r2.denom)
				return new RationalNumber (r1.numer + r2.numer, r1.denom);

			// Same-denominator sums keep that denominator, so 1/4 + 1/4 gives 2/4. Other sums
			// cross-multiply, so 1/2 + 1/3 gives 5/6.
			return new RationalNumber (r1.numer * r2.denom + r2.numer * r1.denom, r1.denom * r2.denom);
		}

		public static RationalNumber operator + (RationalNumber r1, int i) 
		{
			if (r1 == 0)
				return new RationalNumber (i);
			if (i == 0)
				return r1;

			return new RationalNumber (r1.numer + i * r1.denom, r1.denom);
		}

		public static RationalNumber operator + (int i, RationalNumber r1) 
		{
			if (r1 == 0)
				return new RationalNumber (i);
			if (i == 0)
				return r1;

			return new RationalNumber (r1.numer + i * r1.denom, r1.denom);
		}

		public static RationalNumber operator - (RationalNumber r1, RationalNumber r2) 
		{
			if (r1 == 0)
				return -r2;
			if (r2 == 0)
				return r1;
			if (r1.denom == r2.denom)
				return new RationalNumber (r1.numer - r2.numer, r1.denom);
			
			return new RationalNumber (r1.numer * r2.denom - r2.numer * r1.denom, r1.denom * r2.denom);
		}

		public static RationalNumber operator - (RationalNumber r) 
		{
			return new RationalNumber (-1 * r.numer, r.denom);
		}

		public static RationalNumber operator * (RationalNumber r1, RationalNumber r2) 
		{
			if (r1 == 0 || r2 == 0)
				return 0;
			return new RationalNumber (r1.numer * r2.numer, r1.denom * r2.denom);
		}

		public static RationalNumber operator * (RationalNumber r, int i) 
		{
			if (r == 0 || i == 0)
				return 0;
			return new RationalNumber (r.numer * i, r.denom);
		}

		public static RationalNumber operator * (int i, RationalNumber r) 
		{
			if (r == 0 || i == 0)
				return new RationalNumber (0);
			return new RationalNumber (r.numer * i, r.denom);
		}

		public static RationalNumber operator * (RationalNumber r, long i) 
		{
			if (r == 0 || i == 0)
				return 0;
			return new RationalNumber (r.numer * i, r.denom);
		}

		public static RationalNumber operator * (long i, RationalNumber r) 
		{
			if (r == 0 || i == 0)
				return 0;
			return new RationalNumber (r.numer * i, r.denom);
		}

		public static RationalNumber operator / (RationalNumber r1, RationalNumber r2) 
		{
			if (r1 == 0)
				return 0;
			if (r2 == 0)
				throw new System.DivideByZeroException ();
			if (r2 == 1)
				return r1;
			return new RationalNumber (r1.numer * r2.denom, r1.denom * r2.numer);
		}

		public static RationalNumber operator % (RationalNumber r1, RationalNumber r2)
		{
			// The quotient is truncated toward zero, so the result takes r1's sign. For 7/2 % 1,
			// the quotient 3 leaves 1/2. For -7/2 % 1, the quotient -3 leaves -1/2.
			return r1 - (r1 / r2).ToLong () * r2;
		}

		public long ToLong ()
		{
			if (this.numer == 0)
				return 0;
			// Long division truncates toward zero, so -7/2 gives -3.
			return this.numer / this.denom;
		}

		public static RationalNumber operator / (RationalNumber r, int i) 
		{
			if (r == 0)
				return 0;
			if (i == 0)
				throw new System.DivideByZeroException ();
			// A negative divisor lands in the denominator, and the constructor moves it to the
			// numerator. So 1/2 divided by -3 becomes -1/6.
			return new RationalNumber (r.numer, r.denom * i);
		}

		public static RationalNumber operator / (int i, RationalNumber r) 
		{
			if (i == 0)
				return new RationalNumber (0);
			if (r == 0)
				throw new System.DivideByZeroException ();
			// i / (n/d) is computed as i*d/n, again with the sign corrected by the constructor.
			return new RationalNumber (r.denom * i, r.numer);
		}

		public static bool operator < (RationalNumber r1, RationalNumber r2) 
		{
			return r1.CompareTo (r2) < 0;
		}

		public static bool operator <= (RationalNumber r1, RationalNumber r2) 
		{
			return r1.CompareTo (r2) <= 0;
		}

		public static bool operator > (RationalNumber r1, RationalNumber r2) 
		{
			return r1.CompareTo (r2) > 0;
		}

		public static bool operator >= (RationalNumber r1, RationalNumber r2) 
		{
			return r1.CompareTo (r2) >= 0;
		}

		public int CompareTo (object obj)
		{
			return this.CompareTo ((RationalNumber)obj);
		}

		public int CompareTo (RationalNumber other)
		{
			if (this == other)
				return 0;

			// Different signs settle the order without any multiplication.
			if (RationalNumber.Sign (this) < RationalNumber.Sign (other))
				return -1;
			if (RationalNumber.Sign (this) > RationalNumber.Sign (other))
				return 1;

			if (RationalNumber.Sign (this) > 0 && RationalNumber.Sign (other) > 0)
			{
				// For positive values, a numerator at least as large over a denominator no larger
				// is never smaller, as with 3/4 against 2/5. Otherwise the sign of the
				// cross-multiplied difference decides: 2/3 against 3/5 gives 10 - 9 = 1.
				if (this.numer >= other.numer && this.denom <= other.denom)
					return 1;
				if (this.numer <= other.numer && this.denom >= other.denom)
					return -1;
				return RationalNumber.Sign (this.numer * other.denom - other.numer * this.denom);
			}
			else
			{
				// Here both values are negative, since equal zeros returned earlier. The smaller
				// magnitude is the larger value, so -1/4 is greater than -1/2. The final step
				// negates the magnitude comparison for that reason.
				if (System.Math.Abs (this.numer) <= System.Math.Abs (other.numer) && this.denom >= other.denom)
					return 1;
				if (System.Math.Abs (this.numer) >= System.Math.Abs (other.numer) && this.denom <= other.denom)
					return -1;
				return -RationalNumber.Sign (System.Math.Abs (this.numer) * other.denom - System.Math.Abs (other.numer) * this.denom);
			}
		}

		public static RationalNumber Abs (RationalNumber value)
		{
			return new RationalNumber (System.Math.Abs (value.numer), System.Math.Abs (value.denom));
		}

		#region IEquatable[RationalNumber] implementation
		public bool Equals (RationalNumber other)
		{
			// Any zero equals any other zero, whatever the denominator.
			if (this.numer == 0)
				return other.numer == 0;
			return this.numer == other.numer && this.denom == other.denom;
		}
		#endregion
		public override string ToString ()
		{
			// 3/1 prints as "3" and -3/4 as "-3/4". 2/4 stays "2/4" because nothing reduces it.
			if (this.numer == 0)
				return "0";

			if (this.denom == 1)
				return this.numer.ToString ();

			return string.Format("{0}/{1}", this.numer, this.denom);
		}
	}
}
