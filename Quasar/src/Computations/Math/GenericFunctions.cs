using System;

namespace Quasar.Computations.Math
{
	/// <summary>
	/// The built-in point-wise functions as operation structs, registered by CoreLibrary through
	/// typeof(GenericFunctions.X&lt;,&gt;) like GenericOperations. Real functions are closed over an
	/// element type R and its ICalculator and compute through double; the C-prefixed complex ones are
	/// closed over a complex type and its IComplexCalculator and compute through Complex.
	/// </summary>
	public static class GenericFunctions
	{
		#region real functions, one argument
		public struct Abs<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Abs(t.ToDouble(a))); } }
		public struct Asin<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Asin(t.ToDouble(a))); } }
		public struct Acos<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Acos(t.ToDouble(a))); } }
		public struct Atan<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Atan(t.ToDouble(a))); } }
		public struct Ceiling<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Ceiling(t.ToDouble(a))); } }
		public struct Floor<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Floor(t.ToDouble(a))); } }
		/// <summary>
		/// Halves round away from zero (2.5 gives 3, -2.5 gives -3), as the kernels' round does.
		/// </summary>
		public struct Round<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Round(t.ToDouble(a), MidpointRounding.AwayFromZero)); } }
		public struct Cos<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Cos(t.ToDouble(a))); } }
		public struct Sin<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Sin(t.ToDouble(a))); } }
		public struct Tan<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Tan(t.ToDouble(a))); } }
		public struct Sinh<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Sinh(t.ToDouble(a))); } }
		public struct Cosh<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Cosh(t.ToDouble(a))); } }
		public struct Tanh<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Tanh(t.ToDouble(a))); } }
		public struct Asinh<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a)
			{
				double x = t.ToDouble(a), ax = System.Math.Abs(x);
				double r = System.Math.Log(ax + System.Math.Sqrt(ax * ax + 1));
				return t.FromDouble(x < 0 ? -r : r);
			}
		}
		/// <summary>
		/// Defined for a &gt;= 1; smaller values give NaN.
		/// </summary>
		public struct Acosh<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a)
			{
				double x = t.ToDouble(a);
				return t.FromDouble(System.Math.Log(x + System.Math.Sqrt(x * x - 1)));
			}
		}
		/// <summary>
		/// Defined on (-1, 1); ±1 give ±Infinity, values beyond give NaN.
		/// </summary>
		public struct Atanh<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a)
			{
				double x = t.ToDouble(a);
				return t.FromDouble(0.5 * System.Math.Log((1 + x) / (1 - x)));
			}
		}
		public struct Exp<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Exp(t.ToDouble(a))); } }
		public struct Exp2<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Pow(2, t.ToDouble(a))); } }
		public struct Log<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Log(t.ToDouble(a))); } }
		public struct Log2<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Log(t.ToDouble(a)) / Ln2); } }
		public struct Log10<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Log10(t.ToDouble(a))); } }
		/// <summary>
		/// x - floor(x), in [0, 1) also for negatives: -1.25 gives 0.75.
		/// </summary>
		public struct Frac<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(Math2.Frac(t.ToDouble(a))); } }
		public struct Lgamma<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(LogGamma(t.ToDouble(a))); } }
		public struct Erf<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(ErrorFunction(t.ToDouble(a))); } }
		public struct Erfc<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(ErrorFunctionC(t.ToDouble(a))); } }
		/// <summary>
		/// Limits to [0, 1].
		/// </summary>
		public struct Saturate<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Max(System.Math.Min(t.ToDouble(a), 1.0), 0.0)); } }
		/// <summary>
		/// -1, 0 or 1; NaN gives 0.
		/// </summary>
		public struct Sign<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromInt(Math2.Sign(t.ToDouble(a))); } }
		public struct Sqrt<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Sqrt(t.ToDouble(a))); } }
		public struct Rsqrt<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(1.0 / System.Math.Sqrt(t.ToDouble(a))); } }
		/// <summary>
		/// Reciprocal rounded to nearest.
		/// </summary>
		public struct Rcp_rn<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(1.0 / t.ToDouble(a)); } }
		/// <summary>
		/// Reciprocal rounded up (towards +Infinity). The direction is applied in double precision;
		/// a narrower element type then takes the nearest value.
		/// </summary>
		public struct Rcp_ru<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(DirectedReciprocal(t.ToDouble(a), true)); } }
		/// <summary>
		/// Reciprocal rounded towards zero, in double precision like Rcp_ru.
		/// </summary>
		public struct Rcp_rz<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(DirectedReciprocal(t.ToDouble(a), false)); } }
		/// <summary>
		/// The phase of a real number is taken as zero (used by angle(.) for real input).
		/// </summary>
		public struct Zero<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromInt(0); } }
		/// <summary>
		/// A real number is its own conjugate (used by conj(.) for real input).
		/// </summary>
		public struct Identity<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return a; } }
		/// <summary>
		/// Rounds the value to single precision.
		/// </summary>
		public struct Float<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble((float)t.ToDouble(a)); } }
		/// <summary>
		/// Truncates towards zero, as a C cast to int does.
		/// </summary>
		public struct Int<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(System.Math.Truncate(t.ToDouble(a))); } }
		public struct IsInf<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromInt(double.IsInfinity(t.ToDouble(a)) ? 1 : 0); } }
		public struct IsFinite<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a)
			{
				double x = t.ToDouble(a);
				return t.FromInt(double.IsInfinity(x) || double.IsNaN(x) ? 0 : 1);
			}
		}
		public struct IsNan<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromInt(double.IsNaN(t.ToDouble(a)) ? 1 : 0); } }
		/// <summary>
		/// Bitwise complement of the integer value.
		/// </summary>
		public struct Not<R, T> : IGenericUnaryOperation<R, T> where T : ICalculator<R>, new()
		{ public R op(T t, R a) { return t.FromDouble(~(long)t.ToDouble(a)); } }
		#endregion

		#region real functions, two arguments
		/// <summary>
		/// atan2(y, x) with y the first argument.
		/// </summary>
		public struct Atan2<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.FromDouble(System.Math.Atan2(t.ToDouble(a), t.ToDouble(b))); }
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		/// <summary>
		/// Remainder with the sign of a, as C's fmod.
		/// </summary>
		public struct Fmod<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.FromDouble(Math2.Fmod(t.ToDouble(a), t.ToDouble(b))); }
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		public struct Max<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.Max(a, b); }
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		public struct Min<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.Min(a, b); }
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		public struct Pow<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.Pow(a, b); }
			public FltComplex cop(T t, R a, FltComplex b) { return t.Pow(a, b); }
			public Complex cop(T t, R a, Complex b) { return t.Pow(a, b); }
		}
		public struct DivApprox<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.Divide(a, b); }
			public FltComplex cop(T t, R a, FltComplex b) { return t.Divide(a, b); }
			public Complex cop(T t, R a, Complex b) { return t.Divide(a, b); }
		}
		/// <summary>
		/// Periodic extension into [0, b): -3 with period 5 gives 2.
		/// </summary>
		public struct Periodize<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.FromDouble(Math2.Periodize(t.ToDouble(a), t.ToDouble(b))); }
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		/// <summary>
		/// Mirrors a at the borders of [0, b) with period 2b: -7 with b = 5 gives 2.
		/// </summary>
		public struct MirrorExt<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b)
			{
				double n = t.ToDouble(b);
				double x = System.Math.Abs(t.ToDouble(a)) % (2 * n);
				return t.FromDouble(x < n ? x : 2 * n - (1 + x));
			}
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		/// <summary>
		/// Limits a to [0, b].
		/// </summary>
		public struct Clamp<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.FromDouble(System.Math.Max(System.Math.Min(t.ToDouble(a), t.ToDouble(b)), 0.0)); }
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		/// <summary>
		/// Bitwise and of the integer values; Or, Xor, Shl and Shr likewise work on integers.
		/// </summary>
		public struct And<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.FromDouble((long)t.ToDouble(a) & (long)t.ToDouble(b)); }
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		public struct Or<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.FromDouble((long)t.ToDouble(a) | (long)t.ToDouble(b)); }
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		public struct Xor<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.FromDouble((long)t.ToDouble(a) ^ (long)t.ToDouble(b)); }
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		public struct Shl<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.FromDouble((long)t.ToDouble(a) << (int)t.ToDouble(b)); }
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		public struct Shr<R, T> : IGenericBinaryOperation<R, T> where T : ICalculator<R>, new()
		{
			public R op(T t, R a, R b) { return t.FromDouble((long)t.ToDouble(a) >> (int)t.ToDouble(b)); }
			public FltComplex cop(T t, R a, FltComplex b) { throw new NotSupportedException(); }
			public Complex cop(T t, R a, Complex b) { throw new NotSupportedException(); }
		}
		#endregion

		#region complex functions
		public struct CAbs<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromDouble(v.ToComplex(a).magnitude); } }
		public struct CAngle<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromDouble(System.Math.Atan2(v.Imag(a), v.Real(a))); } }
		public struct Conj<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.Conjugate(a); } }
		/// <summary>
		/// Real and Imag give the parts as real values (ComplexMatrix.real/imag map them with MapR).
		/// </summary>
		public struct Real<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromDouble(v.Real(a)); } }
		public struct Imag<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromDouble(v.Imag(a)); } }
		public struct CSqrt<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(ComplexSqrt(v.ToComplex(a))); } }
		public struct CExp<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(ComplexExp(v.ToComplex(a))); } }
		public struct CExp2<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(ComplexExp(v.ToComplex(a) * Ln2)); } }
		public struct CLog<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(ComplexLog(v.ToComplex(a))); } }
		public struct CLog2<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(ComplexLog(v.ToComplex(a)) / Ln2); } }
		public struct CLog10<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(ComplexLog(v.ToComplex(a)) / Ln10); } }
		public struct CSin<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(ComplexSin(v.ToComplex(a))); } }
		public struct CCos<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(ComplexCos(v.ToComplex(a))); } }
		public struct CTan<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{
			public C op(V v, C a)
			{
				Complex z = v.ToComplex(a);
				return v.FromComplex(ComplexSin(z) / ComplexCos(z));
			}
		}
		/// <summary>
		/// asin(z) = -i log(iz + sqrt(1 - z²)).
		/// </summary>
		public struct CAsin<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(ComplexAsin(v.ToComplex(a))); } }
		/// <summary>
		/// acos(z) = pi/2 - asin(z).
		/// </summary>
		public struct CAcos<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(System.Math.PI / 2 - ComplexAsin(v.ToComplex(a))); } }
		/// <summary>
		/// atan(z) = i/2 (log(1 - iz) - log(1 + iz)).
		/// </summary>
		public struct CAtan<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{
			public C op(V v, C a)
			{
				Complex iz = ImagUnit * v.ToComplex(a);
				return v.FromComplex(new Complex(0, 0.5) * (ComplexLog(1 - iz) - ComplexLog(1 + iz)));
			}
		}
		public struct CCeiling<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(new Complex(System.Math.Ceiling(v.Real(a)), System.Math.Ceiling(v.Imag(a)))); } }
		public struct CFloor<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(new Complex(System.Math.Floor(v.Real(a)), System.Math.Floor(v.Imag(a)))); } }
		public struct CRound<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{
			public C op(V v, C a)
			{
				return v.FromComplex(new Complex(System.Math.Round(v.Real(a), MidpointRounding.AwayFromZero),
					System.Math.Round(v.Imag(a), MidpointRounding.AwayFromZero)));
			}
		}
		public struct CFrac<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(new Complex(Math2.Frac(v.Real(a)), Math2.Frac(v.Imag(a)))); } }
		public struct CFloat<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(new Complex((float)v.Real(a), (float)v.Imag(a))); } }
		public struct CInt<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromComplex(new Complex(System.Math.Truncate(v.Real(a)), System.Math.Truncate(v.Imag(a)))); } }
		/// <summary>
		/// Limits both parts to [0, 1].
		/// </summary>
		public struct CSaturate<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{
			public C op(V v, C a)
			{
				return v.FromComplex(new Complex(System.Math.Max(System.Math.Min(v.Real(a), 1.0), 0.0),
					System.Math.Max(System.Math.Min(v.Imag(a), 1.0), 0.0)));
			}
		}
		/// <summary>
		/// z / |z|, the point on the unit circle in the direction of z; 0 for 0.
		/// </summary>
		public struct CSign<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{
			public C op(V v, C a)
			{
				Complex z = v.ToComplex(a);
				double m = z.magnitude;
				return v.FromComplex(m == 0 ? Complex.Zero : z / m);
			}
		}
		public struct CIsInf<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromDouble(double.IsInfinity(v.Real(a)) || double.IsInfinity(v.Imag(a)) ? 1 : 0); } }
		public struct CIsFinite<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{
			public C op(V v, C a)
			{
				double re = v.Real(a), im = v.Imag(a);
				bool finite = !double.IsInfinity(re) && !double.IsNaN(re) && !double.IsInfinity(im) && !double.IsNaN(im);
				return v.FromDouble(finite ? 1 : 0);
			}
		}
		public struct CIsNaN<C, V> : IGenericComplexUnaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a) { return v.FromDouble(double.IsNaN(v.Real(a)) || double.IsNaN(v.Imag(a)) ? 1 : 0); } }
		public struct CPow<C, V> : IGenericComplexBinaryOperation<C, V> where V : IComplexCalculator<C>, new()
		{ public C op(V v, C a, C b) { return v.Pow(a, b); } }
		#endregion

		#region helpers
		private const double Ln2 = 0.69314718055994530942;
		private const double Ln10 = 2.30258509299404568402;
		private static readonly Complex ImagUnit = new Complex(0, 1);

		private static Complex ComplexExp(Complex z)
		{
			double m = System.Math.Exp(z.re);
			return new Complex(m * System.Math.Cos(z.im), m * System.Math.Sin(z.im));
		}

		/// <summary>
		/// Principal branch: the imaginary part lies in (-pi, pi].
		/// </summary>
		private static Complex ComplexLog(Complex z)
		{
			return new Complex(System.Math.Log(z.magnitude), System.Math.Atan2(z.im, z.re));
		}

		/// <summary>
		/// Principal square root (non-negative real part), without squaring the parts.
		/// </summary>
		private static Complex ComplexSqrt(Complex z)
		{
			if (z.re == 0 && z.im == 0)
				return Complex.Zero;
			double t = System.Math.Sqrt((z.magnitude + System.Math.Abs(z.re)) / 2);
			if (z.re >= 0)
				return new Complex(t, z.im / (2 * t));
			return new Complex(System.Math.Abs(z.im) / (2 * t), z.im < 0 ? -t : t);
		}

		private static Complex ComplexSin(Complex z)
		{
			return new Complex(System.Math.Sin(z.re) * System.Math.Cosh(z.im), System.Math.Cos(z.re) * System.Math.Sinh(z.im));
		}

		private static Complex ComplexCos(Complex z)
		{
			return new Complex(System.Math.Cos(z.re) * System.Math.Cosh(z.im), -System.Math.Sin(z.re) * System.Math.Sinh(z.im));
		}

		private static Complex ComplexAsin(Complex z)
		{
			Complex w = ComplexLog(ImagUnit * z + ComplexSqrt(1 - z * z));
			return new Complex(w.im, -w.re);
		}

		/// <summary>
		/// Reciprocal with a directed rounding: the error of the nearest quotient is found exactly
		/// (Dekker's product) and the result moves one ulp when it lies on the wrong side.
		/// </summary>
		private static double DirectedReciprocal(double x, bool up)
		{
			double q = 1.0 / x;
			if (q == 0 || double.IsInfinity(q) || double.IsNaN(q))
				return q;
			double p = q * x;
			double qh, ql, xh, xl;
			Split(q, out qh, out ql);
			Split(x, out xh, out xl);
			double err = ((qh * xh - p) + qh * xl + ql * xh) + ql * xl;
			// 1/x - q has the sign of (1 - q*x) / x.
			double e = (1 - p) - err;
			int dir = System.Math.Sign(e) * System.Math.Sign(x);
			if (dir == 0)
				return q;
			if (up)
				return dir > 0 ? NextAfter(q, true) : q;
			// Towards zero: step back when the rounded value lies further from zero than 1/x.
			if (q > 0 && dir < 0)
				return NextAfter(q, false);
			if (q < 0 && dir > 0)
				return NextAfter(q, true);
			return q;
		}

		private static void Split(double a, out double hi, out double lo)
		{
			double c = 134217729.0 * a;
			hi = c - (c - a);
			lo = a - hi;
		}

		private static double NextAfter(double a, bool up)
		{
			long bits = BitConverter.DoubleToInt64Bits(a);
			if ((a > 0) == up)
				bits++;
			else
				bits--;
			return BitConverter.Int64BitsToDouble(bits);
		}

		private static readonly double[] lanczos = {
			0.99999999999980993, 676.5203681218851, -1259.1392167224028, 771.32342877765313,
			-176.61502916214059, 12.507343278686905, -0.13857109526572012,
			9.9843695780195716e-6, 1.5056327351493116e-7 };

		/// <summary>
		/// log|Gamma(x)| by the Lanczos approximation (g = 7), with the reflection formula below 0.5;
		/// poles (0, -1, -2 ...) give +Infinity.
		/// </summary>
		private static double LogGamma(double x)
		{
			if (x < 0.5)
			{
				double s = System.Math.Abs(System.Math.Sin(System.Math.PI * x));
				if (s == 0)
					return double.PositiveInfinity;
				return System.Math.Log(System.Math.PI / s) - LogGamma(1 - x);
			}
			x -= 1;
			double a = lanczos[0];
			double t = x + 7.5;
			for (int i = 1; i < lanczos.Length; i++)
				a += lanczos[i] / (x + i);
			return 0.5 * System.Math.Log(2 * System.Math.PI) + (x + 0.5) * System.Math.Log(t) - t + System.Math.Log(a);
		}

		/// <summary>
		/// erf by its Taylor series below 3 and through erfc above.
		/// </summary>
		private static double ErrorFunction(double x)
		{
			if (double.IsNaN(x))
				return x;
			double ax = System.Math.Abs(x);
			if (ax >= 3)
				return x < 0 ? ErrorFunctionC(ax) - 1 : 1 - ErrorFunctionC(ax);
			double term = ax, sum = ax, x2 = ax * ax;
			for (int n = 1; n < 200 && System.Math.Abs(term) > 1e-17 * sum; n++)
			{
				term *= -x2 / n;
				sum += term / (2 * n + 1);
			}
			double r = 2 / System.Math.Sqrt(System.Math.PI) * sum;
			return x < 0 ? -r : r;
		}

		/// <summary>
		/// erfc by its continued fraction from 3 on, 1 - erf below, and erfc(-x) = 2 - erfc(x).
		/// </summary>
		private static double ErrorFunctionC(double x)
		{
			if (double.IsNaN(x))
				return x;
			if (x < 0)
				return 2 - ErrorFunctionC(-x);
			if (x < 3)
				return 1 - ErrorFunction(x);
			double k = x;
			for (int n = 60; n >= 1; n--)
				k = x + n / 2.0 / k;
			return System.Math.Exp(-x * x) / (System.Math.Sqrt(System.Math.PI) * k);
		}
		#endregion
	}
}
