using System;

namespace Quasar.Computations.Math
{
	/// <summary>
	/// Double precision complex value; FltComplex is its single precision sibling and
	/// GenericTypes.Complex the calculator that generic kernels use on it.
	/// </summary>
	[Serializable()]
	public struct Complex
	{
		public double re, im;

		public Complex(double re, double im)
		{
			this.re = re;
			this.im = im;
		}
		public Complex(double re)
		{
			this.re = re;
			this.im = 0;
		}

		public static Complex operator + (Complex a, Complex b)
		{
			return new Complex(a.re + b.re, a.im + b.im);
		}
		public static Complex operator + (Complex a, double b)
		{
			return new Complex(a.re + b, a.im);
		}
		public static Complex operator + (double a, Complex b)
		{
			return new Complex(a + b.re, b.im);
		}
		public static Complex operator - (Complex a)
		{
			return new Complex(-a.re, -a.im);
		}
		public static Complex operator - (Complex a, Complex b)
		{
			return new Complex(a.re - b.re, a.im - b.im);
		}
		public static Complex operator - (Complex a, double b)
		{
			return new Complex(a.re - b, a.im);
		}
		public static Complex operator - (double a, Complex b)
		{
			return new Complex(a - b.re, -b.im);
		}
		public static Complex operator * (Complex a, Complex b)
		{
			return new Complex(a.re * b.re - a.im * b.im, a.re * b.im + a.im * b.re);
		}
		public static Complex operator * (Complex a, double b)
		{
			return new Complex(a.re * b, a.im * b);
		}
		public static Complex operator * (double a, Complex b)
		{
			return new Complex(a * b.re, a * b.im);
		}
		/// <summary>
		/// Smith's method: divides by the larger of |re| and |im| so that squaring does not
		/// overflow or underflow. A zero divisor takes the else branch and yields Inf or NaN.
		/// </summary>
		public static Complex operator / (Complex a, Complex b)
		{
			if (System.Math.Abs(b.re) < System.Math.Abs(b.im))
			{
				double r = b.re / b.im;
				double den = b.im * (1 + r * r);
				return a * new Complex(r / den, -1 / den);
			}
			else
			{
				double r = b.im / b.re;
				double den = b.re * (1 + r * r);
				return a * new Complex(1 / den, -r / den);
			}
		}
		public static Complex operator / (double a, Complex b)
		{
			if (System.Math.Abs(b.re) < System.Math.Abs(b.im))
			{
				double r = b.re / b.im;
				double den = b.im * (1 + r * r);
				return new Complex(a * r / den, -a / den);
			}
			else
			{
				double r = b.im / b.re;
				double den = b.re * (1 + r * r);
				return new Complex(a / den, -a * r / den);
			}
		}
		public static Complex operator / (Complex a, double b)
		{
			return new Complex(a.re / b, a.im / b);
		}
		public static bool operator == (Complex a, Complex b)
		{
			return a.re == b.re && a.im == b.im;
		}
		public static bool operator != (Complex a, Complex b)
		{
			return a.re != b.re || a.im != b.im;
		}
		public static bool operator == (Complex a, double b)
		{
			return a.re == b && a.im == 0;
		}
		public static bool operator != (Complex a, double b)
		{
			return a.re != b || a.im != 0;
		}
		public override bool Equals (object obj)
		{
			if (obj is Complex)
			{
				Complex b = (Complex)obj;
				return re == b.re && im == b.im;
			}
			return base.Equals (obj);
		}
		public override int GetHashCode ()
		{
			return re.GetHashCode () ^ im.GetHashCode ();
		}
		public double magnitude
		{
			get
			{
				return System.Math.Sqrt(re * re + im * im);
			}
		}
		public double sq_magnitude
		{
			get
			{
				return re * re + im * im;
			}
		}
		/// <summary>
		/// Computes 1/z as conj(z)/|z|²; zero gives NaN parts.
		/// </summary>
		public Complex invert
		{
			get
			{
				double mag = sq_magnitude;
				return new Complex(re / mag, -im / mag);
			}
		}
		public Complex conjugate
		{
			get
			{
				return new Complex(re, -im);
			}
		}
		/// <summary>
		/// Takes the angle first, then the radius, as FltComplex.polar does.
		/// </summary>
		public static Complex polar (double theta, double r)
		{
			return new Complex(r * System.Math.Cos(theta), r * System.Math.Sin(theta));
		}
		public static Complex polar (double theta)
		{
			return polar (theta, 1);
		}
		public override string ToString()
		{
			if (im >= 0)
				return string.Format("{0}+{1}i", re, im);
			return string.Format("{0}{1}i", re, im);
		}

		public static Complex Zero=new Complex();

		/// <summary>
		/// Narrows both parts to float; FltComplex widens back implicitly.
		/// </summary>
		public static explicit operator FltComplex(Complex a){ return new FltComplex((float)a.re, (float)a.im); }
		public static implicit operator QValue(Complex a){ return new QValue(a); }
	}
}
