using Quasar.Computations.Math;
using Xunit;

namespace Quasar.Tests
{
	public class MathTests
	{
		static void Near(double expected, double actual, double tol = 1e-12)
		{
			Assert.True(System.Math.Abs(expected - actual) <= tol, string.Format("expected {0}, got {1}", expected, actual));
		}

		[Fact]
		public void ComplexArithmetic()
		{
			var a = new Complex(1, 2);
			var b = new Complex(3, -4);
			Assert.Equal(new Complex(4, -2), a + b);
			Assert.Equal(new Complex(11, 2), a * b);
			var q = a / b;
			Near(-0.2, q.re);
			Near(0.4, q.im);
			Assert.Equal(new Complex(1, -2), a.conjugate);
			Near(5, b.magnitude);
			Assert.True(new Complex(2) == 2.0);
			Assert.Equal(Complex.Zero, a - a);
			// Narrowing to single precision and back keeps values that floats hold exactly.
			Complex c = (Complex)(FltComplex)new Complex(0.5, -0.25);
			Assert.Equal(new Complex(0.5, -0.25), c);
		}

		[Fact]
		public void ComplexPower()
		{
			Assert.Equal(new Complex(4), Math2.Pow(new Complex(-2), new Complex(2)));
			Assert.Equal(new Complex(1), Math2.Pow(Complex.Zero, Complex.Zero));
			var ii = Math2.Pow(new Complex(0, 1), new Complex(0, 1));
			Near(System.Math.Exp(-System.Math.PI / 2), ii.re);
			Near(0, ii.im);
		}

		[Fact]
		public void SequencesAndPowersOfTwo()
		{
			Assert.Equal(4, Math2.CalcSequenceLength(1, 4, 1));
			Assert.Equal(11, Math2.CalcSequenceLength(0, 1, 0.1));
			Assert.Equal(0, Math2.CalcSequenceLength(5, 1, 1));
			Assert.Equal(4, Math2.CalcSequenceLength(4, 1, -1));
			Assert.Equal(1024, Math2.NextPow2(1000));
			Assert.Equal(1024, 1024.NextPow2());
			Assert.Equal(256, Math2.PrevPow2(384));
			Assert.True(Math2.IsPow2(64));
			Assert.False(Math2.IsPow2(96));
			Assert.Equal(4, Math2.Log2(16));
			Assert.Equal(10, Math2.NextPow10(7));
			Assert.Equal(512, Math2.Ceiling(300, 256));
			Assert.Equal(2, Math2.smallest_divisor(96));
			Assert.Equal(7, Math2.smallest_divisor(49));
			Assert.Throws<System.OverflowException>(() => (1L << 40).LongToInt());
		}

		[Fact]
		public void PeriodicFunctions()
		{
			Near(330, Math2.Periodize(-30, 360));
			Near(0.75, Math2.Frac(-1.25));
			Near(-2, Math2.Fmod(-7, 5));
			var calc = new GenericTypes.Double();
			Near(2, new GenericFunctions.MirrorExt<double, GenericTypes.Double>().op(calc, -7, 5));
			Near(2, new GenericFunctions.Periodize<double, GenericTypes.Double>().op(calc, -3, 5));
			Near(5, new GenericFunctions.Clamp<double, GenericTypes.Double>().op(calc, 7, 5));
		}

		[Fact]
		public void SpecialFunctions()
		{
			var calc = new GenericTypes.Double();
			Near(System.Math.Log(24), new GenericFunctions.Lgamma<double, GenericTypes.Double>().op(calc, 5));
			Near(0.8427007929497149, new GenericFunctions.Erf<double, GenericTypes.Double>().op(calc, 1));
			Near(2.209049699858544e-05, new GenericFunctions.Erfc<double, GenericTypes.Double>().op(calc, 3), 1e-17);
			var ccalc = new GenericTypes.Complex();
			var r = new GenericFunctions.CSqrt<Complex, GenericTypes.Complex>().op(ccalc, new Complex(-4));
			Assert.Equal(new Complex(0, 2), r);
		}

		[Fact]
		public void HandlersAreCachedPerInstantiation()
		{
			var real = GenericTypes.GetHandler(typeof(GenericFunctions.Log10<,>), false);
			Near(2, (double)real.func(real.obj, new object[] { real.calc, 100.0 }));
			// Log10 is a real operation: a complex request is refused, not handed the cached real handler
			Assert.ThrowsAny<System.ArgumentException>(() => GenericTypes.GetHandler(typeof(GenericFunctions.Log10<,>), true));
		}
	}
}
