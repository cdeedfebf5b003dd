/*
 * A complex number stored as two half-precision parts that converts implicitly to and from the
 * double Complex. Each part is narrowed on its own through HalfFloat, with its truncation and
 * clamping.
 */
using System;

namespace Quasar.Computations.Math
{
	public struct HalfFltComplex
	{
		public HalfFloat re, im;
		public HalfFltComplex(Complex x)
		{
			re = new HalfFloat(x.re);
			im = new HalfFloat(x.im);
		}
		public HalfFltComplex(double re, double im)
		{
			this.re = new HalfFloat(re);
			this.im = new HalfFloat(im);
		}
		public HalfFltComplex(double re)
		{
			this.re = new HalfFloat(re);
			im = new HalfFloat();
		}
		public HalfFltComplex(HalfFloat re, HalfFloat im)
		{
			this.re = re;
			this.im = im;
		}
		public static implicit operator Complex(HalfFltComplex a)
		{
			return new Complex(a.re.ToDouble(null), a.im.ToDouble(null));
		}
		public static implicit operator HalfFltComplex(Complex a)
		{
			return new HalfFltComplex(a.re, a.im);
		}
	}
}
