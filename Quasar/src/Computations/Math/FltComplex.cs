/*
 * A single-precision complex value type with operators for complex and mixed complex-float
 * arithmetic, plus magnitude, conjugate, reciprocal and polar construction. The operators do no
 * guarding, so zero divisors follow float rules and give infinities or NaN instead of exceptions.
 * Values widen implicitly to the double-precision Complex, and through it to a complex scalar
 * QValue.
 */
using System;

namespace Quasar.Computations.Math
{
	[Serializable()]
	public struct FltComplex
	{
		public float re, im;

		public FltComplex(float re, float im)
		{
			this.re = re;
			this.im = im;
		}
		public FltComplex(float re)
		{
			this.re = re;
			this.im = 0;
		}

		public static FltComplex operator + (FltComplex a, FltComplex b)
		{
			return new FltComplex(a.re + b.re, a.im + b.im);
		}
		public static FltComplex operator + (FltComplex a, float b)
		{
			return new FltComplex(a.re + b, a.im);
		}
		public static FltComplex operator - (FltComplex a)
		{
			return new FltComplex(-a.re, -a.im);
		}
		public static FltComplex operator - (FltComplex a, FltComplex b)
		{
			return new FltComplex(a.re - b.re, a.im - b.im);
		}
		public static FltComplex operator - (FltComplex a, float b)
		{
			return new FltComplex(a.re - b, a.im);
		}
		public static FltComplex operator - (float a, FltComplex b)
		{
			return new FltComplex(a - b.re, -b.im);
		}
		public static FltComplex operator * (FltComplex a, FltComplex b)
		{
			return new FltComplex(a.re * b.re - a.im * b.im, a.re * b.im + a.im * b.re);
		}
		public static FltComplex operator * (FltComplex a, float b)
		{
			return new FltComplex(a.re * b, a.im * b);
		}
		/// <summary>
		/// Scales by the ratio of b's smaller part to its larger part, so b.re² + b.im² is never
		/// formed and large parts don't overflow. Example b = 3+4i: |3| &lt; |4|, so r = 0.75 and
		/// den = 4·1.5625 = 6.25, and a is multiplied by 0.12 − 0.16i, which is 1/(3+4i). A zero b
		/// takes the else branch with r = 0/0, so the result is NaN.
		/// </summary>
		public static FltComplex operator / (FltComplex a, FltComplex b)
		{
			if (System.Math.Abs(b.re) < System.Math.Abs(b.im))
			{
				float r = b.re / b.im;
				float den = b.im * (1 + r * r);
				return a * new FltComplex(r / den, -1 / den);
			}
			else
			{
				float r = b.im / b.re;
				float den = b.re * (1 + r * r);
				return a * new FltComplex(1 / den, -r / den);
			}
		}
		/// <summary>
		/// Uses the same scaled reciprocal as the complex quotient, but multiplies by the real
		/// numerator directly instead of through a complex product.
		/// </summary>
		public static FltComplex operator / (float a, FltComplex b)
		{
			if (System.Math.Abs(b.re) < System.Math.Abs(b.im))
			{
				float r = b.re / b.im;
				float den = b.im * (1 + r * r);
				return new FltComplex(a * r / den, -a / den);
			}
			else
			{
				float r = b.im / b.re;
				float den = b.re * (1 + r * r);
				return new FltComplex(a / den, -a * r / den);
			}
		}
		public static FltComplex operator / (FltComplex a, float b)
		{
			return new FltComplex(a.re / b, a.im / b);
		}
		/// <summary>
		/// Compares parts exactly, so a NaN part makes == false and != true, while 0 and -0 compare
		/// equal.
		/// </summary>
		public static bool operator == (FltComplex a, FltComplex b)
		{
			return a.re == b.re && a.im == b.im;
		}
		public static bool operator != (FltComplex a, FltComplex b)
		{
			return a.re != b.re || a.im != b.im;
		}
		public static bool operator == (FltComplex a, float b)
		{
			return a.re == b && a.im == 0;
		}
		public static bool operator != (FltComplex a, float b)
		{
			return a.re != b || a.im != 0;
		}
		public override bool Equals (object obj)
		{
			if (obj is FltComplex)
			{
				FltComplex b = (FltComplex)obj;
				return re == b.re && im == b.im;
			}
			return base.Equals (obj);
		}
		/// <summary>
		/// XOR is symmetric, so values with re and im swapped get the same hash.
		/// </summary>
		public override int GetHashCode ()
		{
			return re.GetHashCode () ^ im.GetHashCode ();
		}
		public float magnitude
		{
			get
			{
				return (float)System.Math.Sqrt(re * re + im * im);
			}
		}
		public float sq_magnitude
		{
			get
			{
				return re * re + im * im;
			}
		}
		/// <summary>
		/// Gives the conjugate over the squared magnitude with no rescaling, so parts above about
		/// 1.8e19 overflow when squared, and a zero value gives NaN parts.
		/// </summary>
		public FltComplex invert
		{
			get
			{
				float mag = sq_magnitude;
				return new FltComplex(re / mag, -im / mag);
			}
		}
		public FltComplex conjugate
		{
			get
			{
				return new FltComplex(re, -im);
			}
		}
		/// <summary>
		/// Computes cos and sin in double with theta in radians, then narrows each part to float.
		/// </summary>
		public static FltComplex polar (float theta, float r)
		{
			return new FltComplex(r * (float)System.Math.Cos(theta), r * (float)System.Math.Sin(theta));
		}
		public static FltComplex polar (float theta)
		{
			return polar (theta, 1);
		}
		/// <summary>
		/// A negative im brings its own minus sign, so "+" is inserted only for im &gt;= 0, giving
		/// 1+2i and 1-2i.
		/// </summary>
		public override string ToString()
		{
			if (im >= 0)
				return string.Format("{0}+{1}i", re, im);
			return string.Format("{0}{1}i", re, im);
		}

		/// <summary>
		/// The default value, with both parts 0.
		/// </summary>
		public static FltComplex Zero=new FltComplex();

		public static implicit operator Complex(FltComplex a){ return new Complex((double)a.re, (double)a.im); }
		/// <summary>
		/// Goes through the implicit Complex conversion above, so both parts are widened to double
		/// first.
		/// </summary>
		public static implicit operator QValue(FltComplex a){ return new QValue(QValue.Types.QVT_COMPLEXSCALAR, (Complex)a); }
	}
}
