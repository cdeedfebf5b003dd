using System;

namespace Quasar.Computations.Math
{
	/// <summary>
	/// Scalar helpers that System.Math lacks: checked narrowing, powers of two and ten, sequence
	/// lengths, complex power, the host-side random generator and a few integer utilities.
	/// </summary>
	public static class Math2
	{
		/// <summary>
		/// Narrows a 64-bit count to int; values outside the int range throw OverflowException
		/// instead of wrapping.
		/// </summary>
		public static int LongToInt(this long a)
		{
			if (a < int.MinValue || a > int.MaxValue)
				throw new OverflowException(string.Format("The value {0} does not fit in a 32-bit integer!", a));
			return (int)a;
		}

		/// <summary>
		/// Complex power through exp(b log a). A real base with a real exponent (a non-negative
		/// base, or an integer exponent) goes through System.Math.Pow so that the result has no
		/// spurious imaginary part; 0^0 is 1.
		/// </summary>
		public static Complex Pow(Complex a, Complex b)
		{
			if (b.re == 0 && b.im == 0)
				return new Complex(1);
			if (a.im == 0 && b.im == 0 && (a.re >= 0 || b.re == System.Math.Floor(b.re)))
				return new Complex(System.Math.Pow(a.re, b.re));
			if (a.re == 0 && a.im == 0)
				return b.re > 0 ? Complex.Zero : new Complex(double.PositiveInfinity);
			double logr = System.Math.Log(a.magnitude);
			double theta = System.Math.Atan2(a.im, a.re);
			double mag = System.Math.Exp(b.re * logr - b.im * theta);
			double angle = b.im * logr + b.re * theta;
			return new Complex(mag * System.Math.Cos(angle), mag * System.Math.Sin(angle));
		}

		/// <summary>
		/// Smallest power of two that is at least a (1 for a &lt;= 1, at most 2^30); e.g. 1000 gives 1024.
		/// </summary>
		public static int NextPow2(this int a)
		{
			int p = 1;
			while (p < a && p < (1 << 30))
				p <<= 1;
			return p;
		}

		/// <summary>
		/// Largest power of two that is at most a (0 for a &lt; 1); e.g. 384 gives 256.
		/// </summary>
		public static int PrevPow2(int a)
		{
			if (a < 1)
				return 0;
			int p = 1;
			while (p <= a >> 1)
				p <<= 1;
			return p;
		}

		public static bool IsPow2(int a)
		{
			return a > 0 && (a & (a - 1)) == 0;
		}

		/// <summary>
		/// Floor of the base-2 logarithm; 0 for a &lt;= 1.
		/// </summary>
		public static int Log2(uint a)
		{
			int n = 0;
			while ((a >>= 1) != 0)
				n++;
			return n;
		}

		/// <summary>
		/// Smallest power of ten that is at least a (0 for a &lt;= 0); e.g. 7 gives 10.
		/// </summary>
		public static double NextPow10(double a)
		{
			if (!(a > 0))
				return 0;
			double p = System.Math.Pow(10, System.Math.Ceiling(System.Math.Log10(a)));
			// Log10 may round a power of ten up by one decade or down below a.
			if (p / 10 >= a)
				p /= 10;
			else if (p < a)
				p *= 10;
			return p;
		}

		public static void Swap<T>(ref T a, ref T b)
		{
			T tmp = a;
			a = b;
			b = tmp;
		}

		public static float DegreesToRadians(float degrees)
		{
			return degrees * (float)(System.Math.PI / 180.0);
		}

		public static double DegreesToRadians(double degrees)
		{
			return degrees * (System.Math.PI / 180.0);
		}

		public static int Min(params int[] values)
		{
			int result = values[0];
			for (int i = 1; i < values.Length; i++)
				if (values[i] < result) result = values[i];
			return result;
		}

		public static double Min(params double[] values)
		{
			double result = values[0];
			for (int i = 1; i < values.Length; i++)
				result = System.Math.Min(result, values[i]);
			return result;
		}

		public static int Max(params int[] values)
		{
			int result = values[0];
			for (int i = 1; i < values.Length; i++)
				if (values[i] > result) result = values[i];
			return result;
		}

		public static long Max(params long[] values)
		{
			long result = values[0];
			for (int i = 1; i < values.Length; i++)
				if (values[i] > result) result = values[i];
			return result;
		}

		public static double Max(params double[] values)
		{
			double result = values[0];
			for (int i = 1; i < values.Length; i++)
				result = System.Math.Max(result, values[i]);
			return result;
		}

		/// <summary>
		/// Rounds a up to a multiple of step, as the occupancy calculation's CEILING does.
		/// </summary>
		public static int Ceiling(int a, int step)
		{
			return (a + step - 1) / step * step;
		}

		/// <summary>
		/// Smallest divisor of a that is larger than one (a itself when a is prime; 1 for a &lt; 2).
		/// </summary>
		public static int smallest_divisor(int a)
		{
			if (a < 2)
				return 1;
			if (a % 2 == 0)
				return 2;
			for (int d = 3; d <= a / d; d += 2)
				if (a % d == 0)
					return d;
			return a;
		}

		/// <summary>
		/// Number of elements of the sequence a:step:b, both ends included; 0 when the step points
		/// away from b or is zero. A relative tolerance keeps b in when rounding puts (b-a)/step
		/// just below an integer.
		/// </summary>
		public static int CalcSequenceLength(double a, double b, double step)
		{
			if (step == 0 || double.IsNaN(step) || double.IsNaN(a) || double.IsNaN(b))
				return 0;
			double n = (b - a) / step;
			if (n < 0)
				return 0;
			return LongToInt((long)System.Math.Floor(n + 1e-10 * System.Math.Max(1.0, n)) + 1);
		}

		/// <summary>
		/// Sign as -1, 0 or 1; NaN gives 0.
		/// </summary>
		public static int Sign(double a)
		{
			return a > 0 ? 1 : a < 0 ? -1 : 0;
		}

		public static bool IsInteger(double a)
		{
			return a == System.Math.Floor(a) && !double.IsInfinity(a);
		}

		/// <summary>
		/// Periodic extension into [0, period), as the kernels' periodize: the remainder takes the
		/// sign of a, so a negative one is shifted by the period (-3 with period 5 gives 2).
		/// </summary>
		public static double Periodize(double a, double period)
		{
			double r = a % period;
			return r < 0 ? r + period : r;
		}

		/// <summary>
		/// Fractional part a - floor(a), in [0, 1).
		/// </summary>
		public static double Frac(double a)
		{
			return a - System.Math.Floor(a);
		}

		/// <summary>
		/// Remainder of a / b with the sign of a, as C's fmod.
		/// </summary>
		public static double Fmod(double a, double b)
		{
			return a % b;
		}

		/// <summary>
		/// Factorial n! as a double (1 for n &lt;= 1); overflows to infinity above 170.
		/// </summary>
		public static double Fac(int n)
		{
			double result = 1;
			for (int i = 2; i <= n; i++)
				result *= i;
			return result;
		}

		private static Random random = new Random();
		private static readonly object randomLock = new object();

		/// <summary>
		/// Restarts the host generator; without a seed the system clock picks one.
		/// </summary>
		public static void RandomSeed(int? seed)
		{
			lock (randomLock)
				random = seed.HasValue ? new Random(seed.Value) : new Random();
		}

		/// <summary>
		/// Uniformly distributed in [lo, hi).
		/// </summary>
		public static double UniformRandom(double lo, double hi)
		{
			lock (randomLock)
				return lo + (hi - lo) * random.NextDouble();
		}

		/// <summary>
		/// Standard normal sample (mean 0, deviation 1) by the Box-Muller transform.
		/// </summary>
		public static double GaussianRandom()
		{
			double u1, u2;
			lock (randomLock)
			{
				u1 = 1.0 - random.NextDouble();
				u2 = random.NextDouble();
			}
			return System.Math.Sqrt(-2.0 * System.Math.Log(u1)) * System.Math.Cos(2.0 * System.Math.PI * u2);
		}
	}
}
