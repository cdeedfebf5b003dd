/*
 * Maps element type ids to per-type calculator and converter structs, and uses them to allocate,
 * cast and convert arrays between element types. It picks a generic worker at run time and closes
 * it over the source type, the target type and their calculator types. The nested calculator
 * structs supply arithmetic, comparison, logic and conversion for each numeric and complex element
 * type. The object structs move matrices, objects and strings in and out of QValue, most of them
 * adding a reference on the way in. The class also compiles expression trees that adapt .NET
 * methods, fields and properties to the engine's QValue calling conventions, including argument
 * checks, variadic cell arrays and struct-to-matrix marshalling, and caches operation handlers and
 * adapters in static dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Linq.Expressions;
using ParameterExpression = System.Linq.Expressions.ParameterExpression;
using Quasar.Computations;
using Quasar.Computations.Runtime.Dynamic;
using Quasar.TypeSystem;
using Quasar.Remoting;
using Quasar.Computations.CUDA;

namespace Quasar.Computations.Math
{
	/// <summary>
	/// Inside this class the nested structs named Double, Single, Int32, Complex, String, Matrix
	/// and so on shadow the System and Quasar types of the same name. Unqualified uses below
	/// therefore mean the nested structs, which is why the code spells out
	/// Quasar.Computations.Math.Complex, System.String or the keyword double where it means the
	/// value types themselves.
	/// </summary>
	public static class GenericTypes
	{
		/// <summary>
		/// Converter objects indexed by the integer value of MatrixElemTypeId: Get reads this array
		/// by raw index, so the order of the entries has to follow the enum. Most entries are the
		/// nested calculator structs; the HalfFloat entry is a HalfFloat value. A null slot has no
		/// converter, and Get throws NotImplementedException for it.
		/// </summary>
		private static readonly object[] types =
			{
				new Single(),
				new Double(),
				new Int8(),
				new Int16(),
				new Int32(),
				new Int64(),
				new UInt8(),
				new UInt16(),
				new UInt32(),
				new UInt64(),
				null,
				null,
				new GenericTypes.Matrix(),
				new GenericTypes.ComplexMatrix(),
				new Value(),
				new GenericTypes.String(),
				new LambdaExpression(),
				new UntypedObject<QObject>(),
				new HalfFloat(),
				new RemoteObj()
			};

		/// <summary>
		/// Complex calculators indexed by the same id as types: slot 0 is the FltComplex calculator
		/// and slot 1 the Complex one, the positions that hold Single and Double in types. Any id
		/// whose value is past 1 is out of range in GetComplex.
		/// </summary>
		private static readonly object[] complex_types =
			{
				new FltComplex(),
				new Complex()
			};

		/// <summary>
		/// Calculator types parallel to types, used by Cast and Convert as the R, CT or CR type
		/// argument of the generic workers, because those arguments must implement
		/// IDoubleConvertible for the element type. A null slot, including the one where types
		/// holds a HalfFloat value, makes those callers throw NotImplementedException.
		/// </summary>
		private static readonly Type[] typeHandles =
			{
				typeof(Single),
				typeof(Double),
				typeof(Int8),
				typeof(Int16),
				typeof(Int32),
				typeof(Int64),
				typeof(UInt8),
				typeof(UInt16),
				typeof(UInt32),
				typeof(UInt64),
				null,
				null,
				typeof(GenericTypes.Matrix),
				typeof(GenericTypes.ComplexMatrix),
				typeof(GenericTypes.Value),
				typeof(GenericTypes.String),
				typeof(LambdaExpression),
				typeof(UntypedObject<QObject>),
				null,
				typeof(RemoteObj)
			};

		/// <summary>
		/// Returns the converter for an element type id. The three object ids build a fresh generic
		/// wrapper closed over type on every call, so type has to satisfy that wrapper's constraint
		/// (QTypedObject for TypedObjectPtr, QObject for UntypedObject) or MakeGenericType throws
		/// ArgumentException. Every other id returns the shared instance from types, so callers
		/// receive a boxed struct that is the same object on every call.
		/// </summary>
		public static object Get(MatrixElemTypeId typeId, System.Type type)
		{
			if (typeId == MatrixElemTypeId.TypedObject) {
				// TypedObject has no constraint, so any type can be wrapped here.
				return System.Activator.CreateInstance(typeof(TypedObject<>).MakeGenericType(type));
			} else if (typeId == MatrixElemTypeId.TypedObjectPtr) {
				return System.Activator.CreateInstance(typeof(TypedObjectPtr<>).MakeGenericType(type));
			} else if (typeId == MatrixElemTypeId.UntypedObject) {
				return System.Activator.CreateInstance(typeof(UntypedObject<>).MakeGenericType(type));
			} else {
				// The enum value is used as a raw index; an id whose value is past the last slot
				// throws IndexOutOfRangeException rather than NotImplementedException.
				object calculator = types[(int)typeId];
				if (calculator == null)
					throw new NotImplementedException(string.Format("Operation is not implemented for type: {0}.", typeId));
				return calculator;
			}
		}

		/// <summary>
		/// Returns the calculator type without a null check; Cast and Convert test the result for
		/// null themselves and turn it into NotImplementedException.
		/// </summary>
		public static System.Type GetTypeHandle(MatrixElemTypeId typeId)
		{
			return typeHandles[(int)typeId];
		}

		/// <summary>
		/// Only ids whose integer value is 0 or 1 are valid; see complex_types for the slot order.
		/// </summary>
		public static object GetComplex(MatrixElemTypeId typeId)
		{
			return complex_types[(int)typeId];
		}

		#region Arrays allocation and casting
		/// <summary>
		/// Generic worker that NewArray closes over a runtime type; a negative length makes the
		/// array creation throw OverflowException.
		/// </summary>
		public static R[] GenericNewArray<R>(int length)
		{
			return new R[length];
		}

		/// <summary>
		/// 64-bit length counterpart used by NewArray(Type, long).
		/// </summary>
		public static R[] GenericNewArray64<R>(long length)
		{
			return new R[length];
		}

		/// <summary>
		/// Fills every slot with the same value; for a reference type R all slots then refer to one
		/// object, and a length of 0 returns an empty array.
		/// </summary>
		public static R[] GenericConstArray64<R>(long length, R value)
		{
			var output = new R[length];
			for (int i = 0; i < length; ++i)
				output[i] = value;
			return output;
		}

		/// <summary>
		/// Closes GenericNewArray over type through FastMethodInvoker and calls it with the boxed
		/// length; the null first argument is the target of a static method. For (typeof(float),
		/// 10) the result is a float[10] seen as System.Array.
		/// </summary>
		public static System.Array NewArray(System.Type type, int length)
		{
			var invoker = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(GenericTypes), "GenericNewArray", type);
			return (System.Array)invoker(null, new object[] { length });
		}

		/// <summary>
		/// Same as the int overload but dispatches to GenericNewArray64; overload resolution picks
		/// this one whenever the length argument is a long.
		/// </summary>
		public static System.Array NewArray(System.Type type, long length)
		{
			var invoker = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(GenericTypes), "GenericNewArray64", type);
			return (System.Array)invoker(null, new object[] { length });
		}

		/// <summary>
		/// Builds an array of length elements, each equal to value, through GenericConstArray64;
		/// value is passed boxed as the R argument of the closed worker.
		/// </summary>
		public static System.Array ConstArray(System.Type type, long length, object value)
		{
			var invoker = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(GenericTypes), "GenericConstArray64", type);
			return (System.Array)invoker(null, new object[] { length, value });
		}

		/// <summary>
		/// Worker for New; the new() constraint limits it to value types and types with a public
		/// parameterless constructor.
		/// </summary>
		public static R GenericNew<R>() where R : new()
		{
			return new R();
		}

		/// <summary>
		/// Creates a default instance of type by closing GenericNew over it and invoking with no
		/// arguments; a value type comes back boxed.
		/// </summary>
		public static object New(System.Type type)
		{
			var invoker = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(GenericTypes), "GenericNew", type);
			return invoker(null, new object[] { });
		}
		#endregion

		#region Array casting (high-level)
		public static double[] CastToDouble<T, R>(T[] a) where R: IDoubleConvertible<T>, new()
		{
			double[] outArray = new double[a.Length];
			R calc = new R();
			for (int i = 0; i < outArray.Length; ++i)
				outArray[i] = calc.ToDouble(a[i]);
			return outArray;
		}

		/// <summary>
		/// Same as CastToDouble, then each double is narrowed to float, so values beyond float
		/// range become infinity.
		/// </summary>
		public static float[] CastToFloat<T, R>(T[] a) where R: IDoubleConvertible<T>, new()
		{
			float[] outArray = new float[a.Length];
			R calc = new R(); 
			for (int i = 0; i < outArray.Length; ++i)
				outArray[i] = (float)calc.ToDouble(a[i]);
			return outArray;
		}

		/// <summary>
		/// Goes through double and then HalfFloat's explicit conversion from double.
		/// </summary>
		public static HalfFloat[] CastToHalf<T, R>(T[] a) where R: IDoubleConvertible<T>, new()
		{
			HalfFloat[] outArray = new HalfFloat[a.Length];
			R calc = new R();
			for (int i = 0; i < outArray.Length; ++i)
				outArray[i] = (HalfFloat)calc.ToDouble(a[i]);
			return outArray;
		}

		/// <summary>
		/// Reverse direction: R.FromDouble builds each T, so for an integer target the calculators'
		/// casts truncate toward zero, e.g. 2.7 becomes 2 with the Int32 calculator.
		/// </summary>
		public static T[] CastFromDouble<T, R>(double[] a) where R: IDoubleConvertible<T>, new()
		{
			T[] outArray = new T[a.Length];
			R calc = new R();
			for (int i = 0; i < outArray.Length; ++i)
				outArray[i] = calc.FromDouble(a[i]);
			return outArray;
		}

		/// <summary>
		/// Each float is widened to double implicitly before R.FromDouble.
		/// </summary>
		public static T[] CastFromFloat<T, R>(float[] a) where R: IDoubleConvertible<T>, new()
		{
			T[] outArray = new T[a.Length];
			R calc = new R();
			for (int i = 0; i < outArray.Length; ++i)
				outArray[i] = calc.FromDouble(a[i]);
			return outArray;
		}

		public static T[] CastFromHalf<T, R>(HalfFloat[] a) where R: IDoubleConvertible<T>, new()
		{
			T[] outArray = new T[a.Length];
			R calc = new R();
			for (int i = 0; i < outArray.Length; ++i)
				outArray[i] = calc.FromDouble(a[i].ToDouble(null));
			return outArray;
		}

		public static T[] GenericCastArray<T, R, CT, CR>(R[] a) where CT: IDoubleConvertible<T>, new() where CR: IDoubleConvertible<R>, new()
		{
			T[] outArray = new T[a.Length];
			CT calc1 = new CT();
			CR calc2 = new CR();
			for (int i = 0; i < outArray.Length; ++i)
				outArray[i] = calc1.FromDouble(calc2.ToDouble(a[i]));
			return outArray;
		}

		/// <summary>
		/// Returns an array holding the elements of inArray converted to outType. The branches are
		/// tried in order: identical types, empty input, two inline int loops, floating-point
		/// sources, floating-point targets, four complex pairs, and finally the generic route
		/// through double. The generic branches close a worker over the element types and their
		/// calculator types.
		/// </summary>
		public static System.Array Cast(System.Array inArray, System.Type outType)
		{
			var type = inArray.GetType().GetElementType();
			// When the types match, the input array itself is returned, not a copy, so a caller
			// that writes to the result also changes inArray.
			if (type == outType)
				return inArray;
			// Empty input returns before any calculator lookup, so even an unsupported pair yields
			// an empty array instead of NotImplementedException.
			if (inArray.Length == 0)
				return NewArray(outType, 0);
			Array outArray;
			// int to float and int to double run inline without reflection; an int above 2^24 in
			// magnitude loses low bits in the float case, e.g. 16777217 becomes 16777216.
			if (type == typeof(int) && outType == typeof(float))
			{
				outArray = new float[inArray.Length];
				var outr = (float[])outArray;
				var input = (int[])inArray;
				for (int i = 0; i < inArray.Length; ++i)
					outr[i] = input[i];
			}
			else if (type == typeof(int) && outType == typeof(double))
			{
				// Every int fits exactly in a double, so this loop is lossless.
				outArray = new double[inArray.Length];
				var outr = (double[])outArray;
				var input = (int[])inArray;
				for (int i = 0; i < inArray.Length; ++i)
					outr[i] = input[i];
			}
			else if ((type == typeof(float) || type == typeof(double) || type == typeof(HalfFloat)) && outType != typeof(HalfFloat))
			{
				// DecodeTypeId maps the .NET element type to its MatrixElemTypeId; a null
				// calculator slot means the pair is unsupported.
				var typeHandle = GenericTypes.GetTypeHandle(Quasar.Computations.Math.Matrix.DecodeTypeId(outType));
				if (typeHandle == null)
					throw new NotImplementedException();
				// Type arguments are passed as (T, R): outType first, then its calculator type.
				var invoker = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(GenericTypes), 
					type == typeof(float) ? "CastFromFloat" :
					type == typeof(double) ? "CastFromDouble" : "CastFromHalf",
					outType, typeHandle);
				// The closed worker receives inArray as its only argument and returns a new array.
				outArray = (System.Array)invoker(null, new object[] { inArray });
			}
			else if ((outType == typeof(float) || outType == typeof(double) || outType == typeof(HalfFloat)))
			{
				// Here the lookup is on the source type, since the CastTo workers need a
				// calculator for the element being read.
				var typeHandle = GenericTypes.GetTypeHandle(Quasar.Computations.Math.Matrix.DecodeTypeId(type));
				if (typeHandle == null)
					throw new NotImplementedException();
				var invoker = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(GenericTypes), 
					outType == typeof(float) ? "CastToFloat" :
					outType == typeof(double) ? "CastToDouble" : "CastToHalf",
					type, typeHandle);
				outArray = (System.Array)invoker(null, new object[] { inArray });
			}
			else if (type == typeof(Quasar.Computations.Math.FltComplex) && outType == typeof(Quasar.Computations.Math.Complex))
			{
				outArray = new Quasar.Computations.Math.Complex[inArray.Length];
				var outr = (Quasar.Computations.Math.Complex[])outArray;
				var input = (Quasar.Computations.Math.FltComplex[])inArray;
				for (int i = 0; i < inArray.Length; ++i)
					outr[i] = (Quasar.Computations.Math.Complex)input[i];
			}
			else if (type == typeof(Quasar.Computations.Math.Complex) && outType == typeof(Quasar.Computations.Math.FltComplex))
			{
				outArray = new Quasar.Computations.Math.FltComplex[inArray.Length];
				var outr = (Quasar.Computations.Math.FltComplex[])outArray;
				var input = (Quasar.Computations.Math.Complex[])inArray;
				for (int i = 0; i < inArray.Length; ++i)
					outr[i] = (Quasar.Computations.Math.FltComplex)input[i];
			}
			else if (type == typeof(HalfFltComplex) && outType == typeof(Quasar.Computations.Math.Complex))
			{
				outArray = new Quasar.Computations.Math.Complex[inArray.Length];
				var outr = (Quasar.Computations.Math.Complex[])outArray;
				var input = (HalfFltComplex[])inArray;
				for (int i = 0; i < inArray.Length; ++i)
					outr[i] = (Quasar.Computations.Math.Complex)input[i];
			}
			else if (type == typeof(Quasar.Computations.Math.Complex) && outType == typeof(HalfFltComplex))
			{
				outArray = new HalfFltComplex[inArray.Length];
				var outr = (HalfFltComplex[])outArray;
				var input = (Quasar.Computations.Math.Complex[])inArray;
				for (int i = 0; i < inArray.Length; ++i)
					outr[i] = (HalfFltComplex)input[i];
			}
			else if (type == typeof(HalfFltComplex) && outType == typeof(Quasar.Computations.Math.FltComplex))
			{
				outArray = new Quasar.Computations.Math.FltComplex[inArray.Length];
				var outr = (Quasar.Computations.Math.FltComplex[])outArray;
				var input = (HalfFltComplex[])inArray;
				for (int i = 0; i < inArray.Length; ++i)
					outr[i] = (Quasar.Computations.Math.FltComplex)((Quasar.Computations.Math.Complex)input[i]);
			}
			else if (type == typeof(Quasar.Computations.Math.FltComplex) && outType == typeof(HalfFltComplex))
			{
				outArray = new HalfFltComplex[inArray.Length];
				var outr = (HalfFltComplex[])outArray;
				var input = (Quasar.Computations.Math.FltComplex[])inArray;
				for (int i = 0; i < inArray.Length; ++i)
					outr[i] = (HalfFltComplex)((Quasar.Computations.Math.Complex)input[i]);
			}
			else
			{
				var typeHandle1 = GenericTypes.GetTypeHandle(Quasar.Computations.Math.Matrix.DecodeTypeId(type));
				var typeHandle2 = GenericTypes.GetTypeHandle(Quasar.Computations.Math.Matrix.DecodeTypeId(outType));
				if (typeHandle1 == null || typeHandle2 == null)
					throw new NotImplementedException();
				// Type arguments follow (T, R, CT, CR): output type, input type, output
				// calculator, input calculator, which is why typeHandle2 comes before typeHandle1.
				var invoker = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(GenericTypes), "GenericCastArray",
					outType, type, typeHandle2, typeHandle1);
				// This branch returns directly; all other branches fall through to the shared
				// return below.
				return (System.Array)invoker(null, new object[] { inArray });
			}
			return outArray;
		}
		#endregion

		#region Array casting (low-level)
		/// <summary>
		/// The low-level converters write count elements from a, starting at srcOffset, into b,
		/// starting at dstOffset, leaving the rest of b as it was. Indexes are only checked by the
		/// runtime's array bounds check, so an offset plus count past either end throws
		/// IndexOutOfRangeException after the earlier elements have already been written.
		/// </summary>
		public static void ConvertToDouble<T, R>(T[] a, long srcOffset, double[] b, long dstOffset, long count)
			where R: IDoubleConvertible<T>, new()
		{
			R calc = new R();
			for (long i = 0; i < count; ++i)
				b[dstOffset + i] = calc.ToDouble(a[srcOffset + i]);
		}

		/// <summary>
		/// float counterpart of ConvertToDouble; each double from R is narrowed to float.
		/// </summary>
		public static void ConvertToFloat<T, R>(T[] a, long srcOffset, float[] b, long dstOffset, long count)
			where R: IDoubleConvertible<T>, new()
		{
			R calc = new R();
			for (long i = 0; i < count; ++i)
				b[dstOffset + i] = (float)calc.ToDouble(a[srcOffset + i]);
		}

		/// <summary>
		/// Writes R.FromDouble of each double into b, truncating for integer targets.
		/// </summary>
		public static void ConvertFromDouble<T, R>(double[] a, long srcOffset, T[] b, long dstOffset, long count)
			where R: IDoubleConvertible<T>, new()
		{
			R calc = new R();
			for (long i = 0; i < count; ++i)
				b[dstOffset + i] = calc.FromDouble(a[srcOffset + i]);
		}

		/// <summary>
		/// float inputs are widened to double before R.FromDouble.
		/// </summary>
		public static void ConvertFromFloat<T, R>(float[] a, long srcOffset, T[] b, long dstOffset, long count)
			where R: IDoubleConvertible<T>, new()
		{
			R calc = new R();
			for (long i = 0; i < count; ++i)
				b[dstOffset + i] = calc.FromDouble(a[srcOffset + i]);
		}

		/// <summary>
		/// In-place form of GenericCastArray, with the same (T, R, CT, CR) argument order and the
		/// same round trip through double.
		/// </summary>
		public static void GenericConvertArray<T, R, CT, CR>(R[] a, long srcOffset, T[] b, long dstOffset, long count) 
			where CT: IDoubleConvertible<T>, new() where CR: IDoubleConvertible<R>, new()
		{
			CT calc1 = new CT();
			CR calc2 = new CR();
			for (long i = 0; i < count; ++i)
				b[dstOffset + i] = calc1.FromDouble(calc2.ToDouble(a[srcOffset + i]));
		}

		/// <summary>
		/// Copies count elements between two existing arrays, converting as it goes, and picks the
		/// worker the way Cast does but with fewer cases: there is no identity shortcut, no inline
		/// int loop and no HalfFloat or complex branch. A same-type copy such as double to double
		/// runs ConvertFromDouble with the identity Double calculator.
		/// </summary>
		public static void Convert(System.Array inArray, long inOffset, System.Array outArray, long outOffset, long count)
		{
			// Element types are taken from the runtime types of the two arrays, so typed arrays
			// passed as System.Array still dispatch correctly.
			var type = inArray.GetType().GetElementType();
			var outType = outArray.GetType().GetElementType();

			FastInvokeHandler invoker;
			// float or double sources use the target's calculator, so float to double uses
			// ConvertFromFloat.
			if (type == typeof(float) || type == typeof(double))
			{
				var typeHandle = GenericTypes.GetTypeHandle(Quasar.Computations.Math.Matrix.DecodeTypeId(outType));
				if (typeHandle == null)
					throw new NotImplementedException();
				invoker = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(GenericTypes), 
					type == typeof(float) ? "ConvertFromFloat" : "ConvertFromDouble",
					outType, typeHandle);
			}
			else if ((outType == typeof(float) || outType == typeof(double)))
			{
				var typeHandle = GenericTypes.GetTypeHandle(Quasar.Computations.Math.Matrix.DecodeTypeId(type));
				if (typeHandle == null)
					throw new NotImplementedException();
				invoker = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(GenericTypes), 
					outType == typeof(float) ? "ConvertToFloat" : "ConvertToDouble",
					type, typeHandle);
			}
			else
			{
				var typeHandle1 = GenericTypes.GetTypeHandle(Quasar.Computations.Math.Matrix.DecodeTypeId(type));
				var typeHandle2 = GenericTypes.GetTypeHandle(Quasar.Computations.Math.Matrix.DecodeTypeId(outType));
				if (typeHandle1 == null || typeHandle2 == null)
					throw new NotImplementedException();
				// Same (T, R, CT, CR) ordering as in Cast: output type, input type, then their
				// calculators.
				invoker = FastMethodInvoker.InstantiateStaticGenericMethod(typeof(GenericTypes), "GenericConvertArray",
					outType, type, typeHandle2, typeHandle1);
			}
			// The argument array matches the workers' parameter lists: source, source offset,
			// destination, destination offset, count.
			invoker(null, new object[] { inArray, inOffset, outArray, outOffset, count });
		}
		#endregion

		/// <summary>
		/// Shared by every engine of the process (a server creates them on several threads at
		/// once), so it is read and filled under its own lock.
		/// </summary>
		private static Dictionary<Type, Handler> _handlers = new Dictionary<Type, Handler>();

		/// <summary>
		/// The cache key is the instantiated operation type, so the real and the complex
		/// instantiation of an operation are cached apart.
		/// </summary>
		public static Handler GetHandler(Type operation, bool isComplex)
		{
			// A null operation yields a Handler whose three fields are all null.
			if (operation == null)
				return default(Handler);
			Handler handler;
			// The operation type is closed over an element type and its calculator: (Complex value
			// type, nested Complex calculator) when isComplex is set, otherwise (double, nested
			// Double calculator). The unqualified Complex and Double resolve to the nested
			// structs.
			var handlerType = operation.MakeGenericType(isComplex ? typeof(Quasar.Computations.Math.Complex) : typeof(double), isComplex ? typeof(Complex) : typeof(Double));
			// Only the lookup and insert run under the lock; building handlerType happens before
			// it. Because the test and the insert share one lock, concurrent callers asking for
			// the same type end up with the same cached entry.
			lock (_handlers)
			if (!_handlers.TryGetValue(handlerType, out handler))
			{
				// A Handler bundles a new instance of the closed operation, a calculator for its
				// element type and a fast invoker for its public instance method named op.
				handler = new Handler()
				{
					obj = System.Activator.CreateInstance(handlerType),
					calc = isComplex ? (object)new Complex() : new Double(),
					func = FastMethodInvoker.GetMethodInvoker(handlerType.GetMethod("op", BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy))
				};
				_handlers[handlerType] = handler;
			}
			return handler;
		}

		/// <summary>
		/// Returned by value from GetHandler; its fields are set when the cache entry is built and
		/// not changed afterwards by this class.
		/// </summary>
		public struct Handler
		{
			/// <summary>
			/// Instance of the closed operation type on which func is invoked.
			/// </summary>
			public object obj;
			/// <summary>
			/// Calculator matching the element type: the nested Complex or Double struct, boxed.
			/// </summary>
			public object calc;
			/// <summary>
			/// Invoker for the operation's public op method.
			/// </summary>
			public FastInvokeHandler func;
		}

		#region auto-adapters
		/// <summary>
		/// Compiled adapters keyed by delegate; delegate equality compares target and method, so
		/// separate delegate objects for the same method and target share one entry.
		/// </summary>
		private static Dictionary<Delegate, QLambdaDelegate> adapterCache = new Dictionary<Delegate, QLambdaDelegate>();

		/* Builds a QLambdaDelegate adapter from the specified method.
		 * If the method is not static, use the function target provided. */
		public static QLambdaDelegate BuildAdapter(MethodInfo methodInfo, object funcTarget, bool variadicHint)
		{
			// A variadic adapter is built when either the caller's hint or the method's
			// FunctionAttribute asks for it.
			FunctionAttribute funcAttrib = methodInfo.GetCustomAttribute<FunctionAttribute>();
			bool isVariadic = variadicHint || (funcAttrib != null && funcAttrib.isVariadic);
			System.Reflection.ParameterInfo[] parms = methodInfo.GetParameters();
			// The compiled adapter always takes one QValue[] argument, whatever the method's own
			// parameter list is.
			ParameterExpression argsParm = Expression.Parameter(typeof(QValue[]), "args");
			Expression[] arguments = new Expression[parms.Length];
			// A null target produces a static call, so an instance method needs a non-null
			// funcTarget.
			ConstantExpression targetExpr = (funcTarget == null) ? null : Expression.Constant(funcTarget);
			Expression body;

			/* Copy incoming arguments from the arguments array
			 * to the arguments expected by the method. Automatically
			 * performs cast between QValues and QObjects. */
			if (!isVariadic)
			{
				// Argument i is read from args[i]; a call with fewer entries than parameters
				// throws IndexOutOfRangeException when the adapter runs, and extra entries are
				// ignored.
				for (int i = 0; i < arguments.Length; ++i)
					arguments[i] = AutoConvert(Expression.ArrayAccess(argsParm, Expression.Constant(i)), parms[i].ParameterType);

				// body is a single call, so the adapter returns whatever the method returns,
				// converted to the QLambdaDelegate return type by Expression.Lambda.
				body = Expression.Call(targetExpr, methodInfo, arguments);
			}
			else
			{
				/* Last parameter is expected to be a variadic parameter (cell array arg...).
				 * Copy all subsequent incoming arguments from the arguments array to a cell array,
				 * which will be given as the last argument to the method. */

				for (int i = 0; i < parms.Length - 1; ++i)
					arguments[i] = Expression.Convert(Expression.ArrayAccess(argsParm, Expression.Constant(i)), parms[i].ParameterType);

				// The fixed parameters above use plain Expression.Convert instead of AutoConvert,
				// so they do not read the QValue value field. The cell array is kept in a block
				// variable so that the finally clause disposes the same value that was passed to
				// the method.
				ParameterExpression cellArrayParam = Expression.Variable(typeof(QValue));
				var methodBody = new List<Expression>();
				// MakeCellArray receives the whole args array and the index of the first variadic
				// entry, parms.Length - 1; a method with three parameters called with five values
				// gets a cell array of args[2], args[3] and args[4].
				methodBody.Add(
					Expression.Assign(
						cellArrayParam, Expression.Call(typeof(GenericTypes).GetMethod("MakeCellArray", BindingFlags.NonPublic | BindingFlags.Static),
							argsParm, Expression.Constant(parms.Length - 1))));
				// The QValue holding the cell array is converted to the declared type of the last
				// parameter.
				arguments[arguments.Length - 1] = Expression.Convert(cellArrayParam, parms[parms.Length - 1].ParameterType);

				// generate a matching try/finally block to make sure cell array is freed even on error
				methodBody.Add(Expression.TryFinally(
					Expression.Call(targetExpr, methodInfo, arguments), // try block
					Expression.Call(typeof(GenericTypes).GetMethod("FreeCellArray", BindingFlags.NonPublic | BindingFlags.Static), cellArrayParam))); // finally block

				// The block declares the cell-array variable, so each invocation gets its own.
				body = Expression.Block(new ParameterExpression[]{cellArrayParam}, methodBody.ToArray());
			}

			// This overload compiles on every call; the Delegate overload below caches the result.
			Expression<QLambdaDelegate> lambda = Expression.Lambda<QLambdaDelegate>(body, argsParm);
			return lambda.Compile();
		}

		/* Automatically inserts casts where necessary. */
		private static Expression AutoConvert(Expression expr, Type dstType)
		{
			// For a QObject or QTypedObject parameter, the object is read from the QValue's value
			// field and cast down. Any other type relies on a conversion from QValue being
			// defined; without one Expression.Convert throws InvalidOperationException while the
			// adapter is built.
			var srcType = expr.Type;
			if (srcType == typeof(QValue) && typeof(QObject).IsAssignableFrom(dstType))
				return Expression.Convert(Expression.Field(expr, "value"), dstType);
			else if (srcType == typeof(QValue) && typeof(QTypedObject).IsAssignableFrom(dstType))
				return Expression.Convert(Expression.Field(expr, "value"), dstType);
			else
				return Expression.Convert(expr, dstType);
		}

		/// <summary>
		/// Returns the cached adapter for function or builds one from its method and target. The
		/// variadic hint only counts the first time: a later call with a different hint for the
		/// same delegate returns the adapter built first.
		/// </summary>
		public static QLambdaDelegate BuildAdapter(System.Delegate function, bool variadicHint)
		{
			// The null result for function_varargs is not cached, so these delegates are checked
			// again on every call.
			if (function is function_varargs)
				return null; // these require special treatment (i.e. not a simple adaptation)
			QLambdaDelegate adapter;
			if (adapterCache.TryGetValue(function, out adapter))
				return adapter;

			// The delegate's Method and Target are used, so the adapter calls the underlying
			// method directly rather than invoking the delegate.
			adapter = BuildAdapter(function.Method, function.Target, variadicHint);
			adapterCache[function] = adapter;
			return adapter;
		}

		/* This is a helper function that assists with construction of
		 * C#-like for loops. */
		private static Expression BuildForLoop(ParameterExpression iterator, Expression upperBound, Expression body)
		{
			// Emits iterator = 0; while (iterator < upperBound) { body; iterator++; } as a Loop
			// with a break label. upperBound is evaluated on every pass, an upper bound of 0 skips
			// the body entirely, and the iterator has to be declared by the caller's enclosing
			// block.
			var label = Expression.Label(typeof(void));
			var forLoop = Expression.Block(new ParameterExpression[]{},
				Expression.Assign(iterator, Expression.Constant(0)),
				Expression.Loop(
					Expression.IfThenElse(
						Expression.LessThan(iterator, upperBound),
						Expression.Block(body,
							Expression.PostIncrementAssign(iterator)),
						Expression.Break(label)), label));
			return forLoop;
		}

		/// <summary>
		/// Wraps function in an adapter that checks every argument against the matching entry of
		/// signature.inArgTypes with QValue.CompliesWithTypeSpec, throws on the first mismatch, and
		/// otherwise calls the function's method with the unchanged args array. The loop runs over
		/// args, so inArgTypes needs at least as many entries as any call passes.
		/// </summary>
		public static QLambdaDelegate BuildTypeCheckerAdapter(QLambdaDelegate function, FunctionTypeInfo signature, string functionName)
		{
			ParameterExpression argsParm = Expression.Parameter(typeof(QValue[]), "args");
			// The method is called directly on the delegate's target; a static method has a null
			// target and gets a static call.
			ConstantExpression targetExpr = (function.Target == null) ? null : Expression.Constant(function.Target);
			ParameterExpression iterator = Expression.Variable(typeof(int), "index");

			var bindingFlags = BindingFlags.Public |
				BindingFlags.Instance |
				BindingFlags.InvokeMethod;

			// The ApplicationException is created once, when the adapter is built, and that same
			// instance is thrown on every failed check; its message names the function but not
			// which argument failed.
			var ifThen = Expression.IfThen(
				Expression.Not(
					Expression.Call(
						Expression.ArrayAccess(argsParm, iterator),
						typeof(QValue).GetMethod("CompliesWithTypeSpec", bindingFlags),
						Expression.ArrayAccess(
							Expression.Constant(signature.inArgTypes), iterator)
						)
				),
				Expression.Throw(Expression.Constant(new ApplicationException(string.Format("Function '{0}': one of the arguments has a wrong type!", functionName)))));

			// The loop bound is the length of args, so a call with no arguments performs no
			// checks.
			Expression forLoop = BuildForLoop(iterator, Expression.ArrayLength(argsParm), ifThen);
			var body = Expression.Call(targetExpr, function.Method, argsParm);
			// The block declares the index variable, runs all the checks and only then makes the
			// call, so the function never sees arguments that failed a check.
			var typeCheckerBody = Expression.Block(new ParameterExpression[]{ iterator }, forLoop, body);
			var typeCheckerLambda = Expression.Lambda<QLambdaDelegate>(typeCheckerBody, argsParm);
			return typeCheckerLambda.Compile();
		}

		/* This method is called by the delegate built using BuildAdapter. Its purpose
		 * is to build a cell array from the arguments of the outer method. */
		[MethodUsedByReflection]
		private static QValue MakeCellArray(QValue[] args, int offset)
		{
			// Pushes args[offset] through the last entry onto the current engine's evaluation
			// stack, asks the engine to build a cell matrix from that many values and pops the
			// result. With five args and offset 2, three values are pushed and
			// ConstructCellMatrix(3) is called; with exactly offset args the count is 0. With
			// fewer than offset args nothing is pushed and ArgumentException is thrown.
			var ce = CoreLibrary.ComputationEngine;
			for (int i = offset; i < args.Length; ++i)
				ce.EvaluationStack.Push(args[i]);
			if (args.Length - offset < 0)
				throw new System.ArgumentException(string.Format("Wrong number of arguments (expected at least: {0}, got {1})!", offset, args.Length));
			ce.ConstructCellMatrix(args.Length - offset);
			return ce.EvaluationStack.Pop();
		}

		[MethodUsedByReflection]
		private static void FreeCellArray(QValue arg)
		{
			// Called from the finally block of a variadic adapter, so the cell array is disposed
			// whether the method returned or threw.
			arg.Dispose();
		}
		#endregion

		#region structure marshalling
		[MethodUsedByReflection]
		private static Quasar.Computations.Math.Matrix ExtractVecX(IComputationEngine ce, System.Type elemType, int[] dims, object rawValue)
		{
			// Copies a blittable struct into a new matrix: it allocates an array of elemType with
			// the product of dims as its length, pins it and writes the struct's bytes over it.
			// For dims {3, 1} and float, a struct of three floats fills the 12-byte array; the
			// struct's marshalled size must not exceed the array's byte size.
			var m = ce.MatrixFactory.New(AllocationFlags.None, NewArray(elemType, CoreUtils.Prod64(dims)), dims);
			m.BeginWrite();
			var handle = GCHandle.Alloc(m.raw, GCHandleType.Pinned);
			// false tells StructureToPtr not to free any previous structure at the destination,
			// since the array is freshly allocated.
			Marshal.StructureToPtr(rawValue, handle.AddrOfPinnedObject(), false);
			// The pin is released right after the copy; the matrix keeps the array.
			handle.Free();
			return m;
		}

		[MethodUsedByReflection]
		private static Quasar.Computations.Math.ComplexMatrix ExtractCVecX(IComputationEngine ce, System.Type elemType, int[] dims, object rawValue)
		{
			// Complex counterpart of ExtractVecX: CAlloc provides storage for elemType and dims,
			// and the struct is copied into its raw array in the same way.
			var m = ce.MatrixFactory.CAlloc(AllocationFlags.None, elemType, dims);
			m.BeginWrite();
			var handle = GCHandle.Alloc(m.raw, GCHandleType.Pinned);
			Marshal.StructureToPtr(rawValue, handle.AddrOfPinnedObject(), false);
			handle.Free();
			return m;
		}

		[MethodUsedByReflection]
		private static object BuildVecX(IComputationEngine ce, Type elemType, Type targetType, Quasar.Computations.Math.Matrix value)
		{
			// Reverse of ExtractVecX: the matrix's raw array is pinned and its bytes reinterpreted
			// as a targetType struct with Marshal.PtrToStructure.
			value.BeginRead();
			System.Array raw = value.raw;
			// If the matrix stores another element type, the array is first converted with Cast so
			// its bytes match the struct's fields; a double matrix feeding a struct of floats
			// becomes a float[] first.
			if (value.elemType != elemType)
				raw = Cast(raw, elemType);
			var handle = GCHandle.Alloc(raw, GCHandleType.Pinned);
			var result = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), targetType);
			handle.Free();
			return result;
		}

		[MethodUsedByReflection]
		private static object BuildCVecX(IComputationEngine ce, Type targetType, Quasar.Computations.Math.ComplexMatrix value)
		{
			// Complex counterpart of BuildVecX with no element-type conversion, so the matrix's
			// stored complex type has to match the struct's layout already.
			value.BeginRead();
			var handle = GCHandle.Alloc(value.raw, GCHandleType.Pinned);
			var result = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), targetType);
			handle.Free();
			return result;
		}

		/* Returns a field adapter holding the delegates used for accessing
		 * the specified field on an object of the specified typed object type. */
		public static FieldAdapter BuildFieldAdapter(TypedObjectInfo type, TypedFieldInfo field, TypeEnvironment typeEnv)
		{
			// The compiled getter takes (engine, raw container) and the setter (engine, raw
			// container, value). raw is cast to type.containerType, and its data field holds the
			// value whose member is read or written.
			var ceParm = Expression.Parameter(typeof(IComputationEngine));
			var rawParm = Expression.Parameter(typeof(object));
			var valueParm = Expression.Parameter(typeof(QValue));
			// dstType starts as the raw type given by the type system and is replaced by the
			// actual .NET field type when a field is found.
			Type dstType = field.type.GetRawType(typeEnv, false);
			QValue.Types typeSpec = field.type.typeSpec;
			bool refCountable = IsRefCountable(typeSpec);
			// A public instance field with the name is preferred, with a property as the fallback;
			// if neither exists, propInfo is null and Expression.Property throws while the adapter
			// is built.
			var fieldInfo = type.rawType.GetField(field.name, BindingFlags.GetField | BindingFlags.Instance | BindingFlags.Public);
			Expression convertedField;
			if (fieldInfo != null)
			{
				dstType = fieldInfo.FieldType;
				convertedField = Expression.Field(Expression.Field(Expression.Convert(rawParm, type.containerType), "data"), fieldInfo);
			}
			else
			{
				var propInfo = type.rawType.GetProperty(field.name, BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public);
				convertedField = Expression.Property(Expression.Field(Expression.Convert(rawParm, type.containerType), "data"), propInfo);
			}
			// getField begins as a plain read and setterStmts as empty; the branches below wrap or
			// fill them according to the field's kind.
			Expression getField = convertedField;

			List<Expression> setterStmts = new List<Expression>();

			// Kinds listed in IsRefCountable get per-kind handling; every other kind only converts
			// on set.
			if (refCountable)
			{
				bool setterBuilt = false;
				switch (typeSpec)
				{
					case QValue.Types.QVT_TYPEDOBJECT:
						// Extract fields holding typed objects/pointers
						if (field.type.IsPointer)
						{
							getField = Expression.Convert(getField, typeof(QValue));
							setterStmts.Add(Expression.Assign(convertedField,
								Expression.Convert(Expression.Convert(valueParm, typeof(QTypedObject)), dstType)));
						}
						else
						{
							// An embedded field stores raw data, so the getter wraps it into a
							// typed object through CreateInstanceFromRaw(raw, false), and the
							// setter assigns the data field of the incoming object's container to
							// the field.
							getField = Expression.Call(
								Expression.Constant(field.type.typedObjectDef), "CreateInstanceFromRaw", null, Expression.Convert(convertedField, typeof(object)), Expression.Constant(false)
								);
							setterStmts.Add(Expression.Assign(convertedField,
									Expression.Field(Expression.Convert(Expression.Convert(valueParm, typeof(QTypedObject)), field.type.typedObjectDef.containerType), "data")));
						}
						setterBuilt = true;
						break;
					// Untyped objects only get a QObject cast on read; setterBuilt stays false, so
					// the shared setter further down is used.
					case QValue.Types.QVT_UNTYPEDOBJECT: getField = Expression.Convert(getField, typeof(QObject)); break;
					case QValue.Types.QVT_MATRIX:
					{
						// A matrix field backed by a fixed-size .NET struct is marshalled: when
						// InferMatrixSize yields dimensions and the .NET field is not already a
						// Matrix, the getter builds a matrix with ExtractVecX and the setter
						// converts back with BuildVecX. Otherwise the case breaks out and the
						// shared setter is used.
						var matrixSizeField = field.type.InferMatrixSize();
						if (matrixSizeField == null || typeof(Quasar.Computations.Math.Matrix).IsAssignableFrom(dstType))
							break;
						// matrixElemType is the raw element type and matrixDefType the raw type
						// requested with the flag set to true, which is the struct type BuildVecX
						// produces and the field receives.
						var matrixElemType = field.type.GetElementType().GetRawType(typeEnv, false);
						var matrixDefType = field.type.GetRawType(typeEnv, true);
						getField = Expression.Call(typeof(GenericTypes).GetMethod("ExtractVecX", BindingFlags.Static | BindingFlags.NonPublic),
							ceParm, Expression.Constant(matrixElemType), Expression.Constant(matrixSizeField), Expression.Convert(convertedField, typeof(object)));
						setterStmts.Add(Expression.Assign(convertedField,
							Expression.Convert(Expression.Call(typeof(GenericTypes).GetMethod("BuildVecX", BindingFlags.Static | BindingFlags.NonPublic),
								ceParm, Expression.Constant(matrixElemType), Expression.Constant(matrixDefType), Expression.Convert(valueParm, typeof(Quasar.Computations.Math.Matrix))), matrixDefType)));
						setterBuilt = true;
						break;
					}
					case QValue.Types.QVT_COMPLEXMATRIX:
					{
						// Same scheme as the matrix case for complex matrices, using ExtractCVecX
						// and BuildCVecX.
						var matrixSizeField = field.type.InferMatrixSize();
						if (matrixSizeField == null || typeof(Quasar.Computations.Math.ComplexMatrix).IsAssignableFrom(dstType))
							break;
						var matrixElemType = field.type.GetElementType().GetRawType(typeEnv, false);
						var matrixDefType = field.type.GetRawType(typeEnv, true);
						getField = Expression.Call(typeof(GenericTypes).GetMethod("ExtractCVecX", BindingFlags.Static | BindingFlags.NonPublic),
							ceParm, Expression.Constant(matrixElemType), Expression.Constant(matrixSizeField), Expression.Convert(convertedField, typeof(object)));
						setterStmts.Add(Expression.Assign(convertedField,
							Expression.Convert(Expression.Call(typeof(GenericTypes).GetMethod("BuildCVecX", BindingFlags.Static | BindingFlags.NonPublic),
								ceParm, Expression.Constant(matrixDefType), Expression.Convert(valueParm, typeof(Quasar.Computations.Math.ComplexMatrix))), matrixDefType)));
						setterBuilt = true;
						break;
					}
				}
				// Shared setter for the kinds without a dedicated one: the incoming QValue is cast
				// to the matching class first (Matrix for matrix and cell matrix, ComplexMatrix,
				// or QObject) and then to the field type.
				if (!setterBuilt)
				{
					// The getter's result is exposed as a QValue.
					getField = Expression.Convert(getField, typeof(QValue));

					Expression conversionTarget = valueParm;
					if (typeSpec == QValue.Types.QVT_MATRIX || typeSpec == QValue.Types.QVT_CELLMATRIX)
						conversionTarget = Expression.Convert(conversionTarget, typeof(Quasar.Computations.Math.Matrix));
					else if (typeSpec == QValue.Types.QVT_COMPLEXMATRIX)
						conversionTarget = Expression.Convert(conversionTarget, typeof(Quasar.Computations.Math.ComplexMatrix));
					else if (typeSpec == QValue.Types.QVT_UNTYPEDOBJECT)
						conversionTarget = Expression.Convert(conversionTarget, typeof(QObject));
					// The second cast takes the intermediate class to the exact .NET type of the
					// field.
					conversionTarget = Expression.Convert(conversionTarget, dstType);

					// Perform assignment after conversion
					setterStmts.Add(Expression.Assign(convertedField, conversionTarget));

					// The assignment is wrapped in a test so it only happens when the field does
					// not already equal the converted value; the conversion expression appears in
					// both the test and the assignment and is evaluated in each.
					setterStmts = new List<Expression> { Expression.IfThen(
						Expression.NotEqual(convertedField, conversionTarget), Expression.Block(setterStmts.ToArray()))};
				}
			}
			else
			{
				// automatic unboxing is supported
				setterStmts.Add(Expression.Assign(convertedField, Expression.Convert(valueParm, dstType)));
			}

			// Every kind except VOID ends with a conversion to QValue on read, so numeric fields
			// go through QValue's conversion from their .NET type.
			if (typeSpec != QValue.Types.QVT_VOID)
				getField = Expression.Convert(getField, typeof(QValue));
			// The getter is compiled with only the engine and raw parameters, since it needs no
			// incoming value.
			FieldGetDelegate getter = Expression.Lambda<FieldGetDelegate>(getField, new ParameterExpression[] { ceParm, rawParm }).Compile();
			FieldSetDelegate setter = Expression.Lambda<FieldSetDelegate>(Expression.Block(setterStmts.ToArray()), new ParameterExpression[] { ceParm, rawParm, valueParm }).Compile();
			// CallOnMainThread wraps only the setter; the getter runs on whichever thread calls
			// it.
			if ((field.flags & TypedFieldFlags.CallOnMainThread) > 0)
				setter = CoreUtils.CallOnMainThread(setter);

			return new FieldAdapter()
			{
				get = getter,
				set = setter
			};
		}

		/// <summary>
		/// Builds a getter and setter for a plain .NET field or property of typeName, casting raw
		/// straight to typeName instead of going through a container's data field. Any member kind
		/// other than field or property throws NotSupportedException.
		/// </summary>
		public static FieldAdapter BuildFieldAdapter(System.Type typeName, MemberInfo memberInfo)
		{
			var ceParm = Expression.Parameter(typeof(IComputationEngine));
			var rawParm = Expression.Parameter(typeof(object));
			var valueParm = Expression.Parameter(typeof(QValue));

			Expression convertedField;
			FieldInfo fieldInfo;
			PropertyInfo propInfo;
			Type fieldType = null;
			if ((fieldInfo = memberInfo as FieldInfo) != null)
			{
				fieldType = fieldInfo.FieldType;
				convertedField = Expression.Field(Expression.Convert(rawParm, typeName), fieldInfo);
			}
			else if ((propInfo = memberInfo as PropertyInfo) != null)
			{
				fieldType = propInfo.PropertyType;
				convertedField = Expression.Property(Expression.Convert(rawParm, typeName), propInfo);
			}
			else
				throw new NotSupportedException();

			Expression getField, setField;
			// QValue members pass through unchanged; all others go through QValue.ConvertFrom on
			// read and QValue.ConvertTo on write, both given the member type as a constant.
			if (fieldType == typeof(QValue))
			{
				getField = convertedField;
				setField = Expression.Assign(convertedField, valueParm);
			}
			else
			{
				// The two MethodInfos are looked up on first use and kept in static fields shared
				// with BuildMethodAdapter.
				_convertTo = _convertTo ?? typeof(QValue).GetMethod("ConvertTo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod);
				_convertFrom = _convertFrom ?? typeof(QValue).GetMethod("ConvertFrom", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
				getField = Expression.Call(null, _convertFrom, Expression.Convert(convertedField, typeof(object)), Expression.Constant(fieldType));
				// The ConvertTo result is cast to the member type before the assignment.
				setField = Expression.Assign(convertedField,
					Expression.Convert(Expression.Call(valueParm, _convertTo, Expression.Constant(fieldType)), fieldType));
			}

			return new FieldAdapter()
			{
				get = Expression.Lambda<FieldGetDelegate>(getField, new ParameterExpression[] { ceParm, rawParm }).Compile(),
				set = Expression.Lambda<FieldSetDelegate>(setField, new ParameterExpression[] { ceParm, rawParm, valueParm }).Compile()
			};
		}

		/// <summary>
		/// QValue.ConvertTo and ConvertFrom method handles, filled lazily by the adapter builders.
		/// </summary>
		static MethodInfo _convertTo, _convertFrom;

		/// <summary>
		/// Compiles a call adapter for methodInfo in one of two delegate shapes: MethodCallDelegate
		/// receives (engine, raw target, args), and QLambdaDelegate receives only args and reads
		/// the engine from CoreLibrary.ComputationEngine when called. Any other T throws
		/// NotSupportedException after the body is built. flags decide whether the method pushes
		/// its own result and whether the delegate is wrapped for the main thread.
		/// </summary>
		public static T BuildMethodAdapter<T>(System.Type typeName, object target, MethodInfo methodInfo, TypedMethodFlags flags) where T : class
		{
			var parms = methodInfo.GetParameters();
			bool returnsVoid = methodInfo.ReturnType == typeof(void);
			bool retOnStack = (flags & TypedMethodFlags.ReturnValueOnStack) != 0;
			// A method whose only parameter is QValue[] receives the args array unchanged, with no
			// per-argument conversion.
			bool typeEnvViability = (parms.Length == 1 && parms[0].ParameterType == typeof(QValue[]));

			// For QLambdaDelegate the engine is a block variable instead of a lambda parameter; it
			// is assigned at the start of the body further down.
			ParameterExpression ceParm = typeof(T) != typeof(QLambdaDelegate) ? Expression.Parameter(typeof(IComputationEngine)) : Expression.Variable(typeof(IComputationEngine));
			ParameterExpression rawParm = Expression.Parameter(typeof(object));
			ParameterExpression valueParm = Expression.Parameter(typeof(QValue[]));
			// Static methods get no instance; otherwise a given target is embedded as a constant,
			// and without one the raw argument is cast to typeName. QLambdaDelegate has no raw
			// parameter, so an instance method with a null target cannot be compiled in that
			// shape.
			Expression objectParm = methodInfo.IsStatic ? null :
				(target == null) ? Expression.Convert(rawParm, typeName) :
					Expression.Constant(target, typeName);

			_convertTo = _convertTo ?? typeof(QValue).GetMethod("ConvertTo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod);
			_convertFrom = _convertFrom ?? typeof(QValue).GetMethod("ConvertFrom", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
			// EvaluationStack and PushValue are used to hand the result back to the engine rather
			// than returning it.
			var evalStackProp = typeof(IComputationEngine).GetProperty("EvaluationStack", 
				BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
			var pushStackMeth = typeof(IEvaluationStack).GetMethod("PushValue", 
				BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod);

			// The result is then handled in one of three ways: with ReturnValueOnStack the call is
			// the whole body and the adapter pushes nothing; a void method is followed by a push
			// of QValue.Empty; any other result is pushed after conversion.
			Expression call, body;
			if (typeEnvViability)
				call = Expression.Call(objectParm, methodInfo, new Expression[] { valueParm });
			else
			{
				Expression[] arguments = new Expression[parms.Length];

				// Convert values from valueParm[] to the parameter types of the method
				for (int i = 0; i < parms.Length; ++i)
				{
					// Each args[i] is passed as is for a QValue parameter and converted with
					// ConvertTo(parameter type) otherwise; fewer args than parameters throws
					// IndexOutOfRangeException when the adapter runs.
					var argument = Expression.ArrayAccess(valueParm, Expression.Constant(i));
					var argType = parms[i].ParameterType;
					if (argType == typeof(QValue))
						arguments[i] = argument;
					else
						arguments[i] = Expression.Convert(Expression.Call(argument, _convertTo, Expression.Constant(argType)), argType);
				}

				call = Expression.Call(objectParm, methodInfo, arguments);
			}

			// Based on TypeMethodFlags determine how we're supposed to handle the return value
			if (retOnStack)
				body = call;
			else if (returnsVoid)
				body = Expression.Block(call, Expression.Call(Expression.Property(ceParm, evalStackProp), pushStackMeth, Expression.Constant(QValue.Empty)));
			else
			{
				// A non-QValue result is boxed and converted with ConvertFrom(return type) before
				// being pushed; an int result of 3, for example, becomes a QValue first.
				if (methodInfo.ReturnType != typeof(QValue))
					call = Expression.Call(_convertFrom, Expression.Convert(call, typeof(object)), Expression.Constant(methodInfo.ReturnType));
				body = Expression.Block(Expression.Call(Expression.Property(ceParm, evalStackProp), pushStackMeth, call));
			}

			// Whether target delegate type is MethodCallDelegate or QLambdaDelegate
			if (typeof(T) == typeof(MethodCallDelegate))
			{
				// With CallOnMainThread the compiled delegate is wrapped by
				// CoreUtils.CallOnMainThread before it is returned.
				var result = Expression.Lambda<MethodCallDelegate>(body, new ParameterExpression[] { ceParm, rawParm, valueParm }).Compile() as T;
				if ((flags & TypedMethodFlags.CallOnMainThread) != 0)
					return CoreUtils.CallOnMainThread(result as MethodCallDelegate) as T;
				return result;
			}
			else if (typeof(T) == typeof(QLambdaDelegate))
			{
				// The engine is read from CoreLibrary.ComputationEngine on each invocation, before
				// the call and the push that use it.
				body = Expression.Block(new ParameterExpression[] { ceParm },
					Expression.Assign(ceParm, Expression.Property(null, typeof(CoreLibrary).GetProperty("ComputationEngine"))), body);
				var result = Expression.Lambda<QLambdaDelegate>(body, new ParameterExpression[] { valueParm }).Compile() as T;
				if ((flags & TypedMethodFlags.CallOnMainThread) != 0)
					return CoreUtils.CallOnMainThread(result as QLambdaDelegate) as T;
				return result;
			}

			// Reached only when T is neither supported delegate type.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Pair of compiled accessors returned by the BuildFieldAdapter overloads; set may be
		/// wrapped for main-thread use.
		/// </summary>
		public struct FieldAdapter
		{
			public FieldGetDelegate get;
			public FieldSetDelegate set;
		}
		#endregion

		/// <summary>
		/// True for the seven kinds BuildFieldAdapter treats as references: void, matrix, complex
		/// matrix, cell matrix, lambda expression, typed object and untyped object. Scalars and
		/// other kinds return false and get the plain converting setter.
		/// </summary>
		private static bool IsRefCountable(QValue.Types typeSpec)
		{
			return typeSpec == QValue.Types.QVT_VOID ||
				typeSpec == QValue.Types.QVT_MATRIX ||
				typeSpec == QValue.Types.QVT_COMPLEXMATRIX ||
				typeSpec == QValue.Types.QVT_CELLMATRIX ||
				typeSpec == QValue.Types.QVT_LAMBDAEXPRESSION ||
				typeSpec == QValue.Types.QVT_TYPEDOBJECT ||
				typeSpec == QValue.Types.QVT_UNTYPEDOBJECT;
		}

		public static FieldAdapter BuildFieldAdapter(TypedObjectInfo type, string fieldName, TypeEnvironment typeEnv)
		{
			// Looks up the field description by name in type.fields and delegates to the
			// TypedFieldInfo overload.
			return BuildFieldAdapter(type, type.fields[fieldName], typeEnv);
		}

		/// <summary>
		/// Generic delegate shapes for element-wise binary and unary functions.
		/// </summary>
		public delegate T BinaryFunction<T>(T x, T y);
		public delegate T UnaryFunction<T>(T x);

		/// <summary>
		/// Calculator for double elements. Comparisons and logical operators return 1 or 0 in the
		/// element type rather than bool, so Less(2, 3) is 1. Rev methods swap operands:
		/// RevSubtract(2, 5) is 3 and RevDivide(2, 5) is 2.5. Mixed overloads promote the double to
		/// Complex, or narrow it to float for the FltComplex ones.
		/// </summary>
		public struct Double : ICalculator<double>, IQValueConvertible<double>, IDoubleConvertible<double>, IIntConvertible<double>
		{
			public double Negate(double a) { return -a; }
			public double Add(double a, double b) { return a + b; }
			public double Subtract(double a, double b) { return a - b; }
			public double RevSubtract(double a, double b) { return b - a; }
			public double Mul(double a, double b) { return a * b; }
			public double Divide(double a, double b) { return a / b; }
			public double RevDivide(double a, double b) { return b / a; }
			/// <summary>
			/// Pow follows System.Math.Pow, so Pow(-8, 1.0 / 3) is NaN rather than -2.
			/// </summary>
			public double Pow(double a, double b) { return System.Math.Pow(a, b); }
			public double RevPow(double a, double b) { return System.Math.Pow(b, a); }
			/// <summary>
			/// Math.Min and Math.Max return NaN when either input is NaN.
			/// </summary>
			public double Min(double a, double b) { return System.Math.Min(a, b); }
			public double Max(double a, double b) { return System.Math.Max(a, b); }
			public double Less(double a, double b) { return a < b ? 1 : 0; }
			public double Greater(double a, double b) { return a > b ? 1 : 0; }
			public double Le(double a, double b) { return a <= b ? 1 : 0; }
			public double Ge(double a, double b) { return a >= b ? 1 : 0; }
			/// <summary>
			/// Equality is exact, so comparing 0.1 + 0.2 with 0.3 gives 0.
			/// </summary>
			public double Equal(double a, double b) { return a == b ? 1 : 0; }
			public double NotEqual(double a, double b) { return a != b ? 1 : 0; }
			public double ToDouble(double a) { return a; }
			public Quasar.Computations.Math.Complex ToComplex(double a) { return new Quasar.Computations.Math.Complex(a); }
			public Quasar.Computations.Math.FltComplex ToFltComplex(double a) { return new Quasar.Computations.Math.FltComplex((float)a); }
			public double FromDouble(double a) { return a; }
			public QValue ToQValue(double a) { return new QValue(a); }
			public double FromQValue(QValue a) { return a.ToDouble(); }
			/// <summary>
			/// The cast truncates toward zero, so ToInt(-2.7) is -2.
			/// </summary>
			public int ToInt(double a) { return (int)a; }
			public double FromInt(int a) { return a; }
			/// <summary>
			/// Any nonzero value counts as true, including NaN, since NaN != 0 holds; LogNot(NaN)
			/// is therefore 0.
			/// </summary>
			public double LogAnd(double a, double b) { return a != 0.0d && b != 0.0d ? 1d : 0d; }
			public double LogOr(double a, double b) { return a != 0.0d || b != 0.0d ? 1d : 0d; }
			public double LogNot(double a) { return a == 0 ? 1 : 0; }
			public Quasar.Computations.Math.Complex Add(double a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) + b; }
			public Quasar.Computations.Math.Complex Subtract(double a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) - b; }
			public Quasar.Computations.Math.Complex RevSubtract(double a, Quasar.Computations.Math.Complex b) { return b - a; }
			public Quasar.Computations.Math.Complex Mul(double a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) * b; }
			public Quasar.Computations.Math.Complex Divide(double a, Quasar.Computations.Math.Complex b) { return a / b; }
			public Quasar.Computations.Math.Complex RevDivide(double a, Quasar.Computations.Math.Complex b) { return b / a; }
			public Quasar.Computations.Math.Complex Pow(double a, Quasar.Computations.Math.Complex b) { return Math2.Pow(new Quasar.Computations.Math.Complex(a), b); }
			public Quasar.Computations.Math.Complex RevPow(double a, Quasar.Computations.Math.Complex b) { return Math2.Pow(b, new Quasar.Computations.Math.Complex(a)); }
			/// <summary>
			/// Equality with a complex operand compares through Complex's == operator and returns
			/// the answer as a Complex 1 or 0.
			/// </summary>
			public Quasar.Computations.Math.Complex Equal(double a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) == b ? 1 : 0); }
			public Quasar.Computations.Math.Complex NotEqual(double a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) != b ? 1 : 0); }
			public Quasar.Computations.Math.FltComplex Add(double a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex((float)a) + b; }
			public Quasar.Computations.Math.FltComplex Subtract(double a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex((float)a) - b; }
			public Quasar.Computations.Math.FltComplex RevSubtract(double a, Quasar.Computations.Math.FltComplex b) { return b - (float)a; }
			public Quasar.Computations.Math.FltComplex Mul(double a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex((float)a) * b; }
			public Quasar.Computations.Math.FltComplex Divide(double a, Quasar.Computations.Math.FltComplex b) { return (float)a / b; }
			public Quasar.Computations.Math.FltComplex RevDivide(double a, Quasar.Computations.Math.FltComplex b) { return b / (float)a; }
			/// <summary>
			/// Powers with a FltComplex operand are computed in double precision through Complex
			/// and narrowed back to FltComplex.
			/// </summary>
			public Quasar.Computations.Math.FltComplex Pow(double a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex((float)a), (Quasar.Computations.Math.Complex)b); }
			public Quasar.Computations.Math.FltComplex RevPow(double a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)b, (Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex((float)a)); }
			public Quasar.Computations.Math.FltComplex Equal(double a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex((float)a) == b ? 1f : 0f); }
			public Quasar.Computations.Math.FltComplex NotEqual(double a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex((float)a) != b ? 1f : 0f); }
		}

		public struct Single : ICalculator<float>, IQValueConvertible<float>, IDoubleConvertible<float>, IIntConvertible<float>
		{
			public float Negate(float a) { return -a; }
			public float Add(float a, float b) { return a + b; }
			public float Subtract(float a, float b) { return a - b; }
			public float RevSubtract(float a, float b) { return b - a; }
			public float Mul(float a, float b) { return a * b; }
			public float Divide(float a, float b) { return a / b; }
			public float RevDivide(float a, float b) { return b / a; }
			public float Pow(float a, float b) { return (float)System.Math.Pow(a, b); }
			public float RevPow(float a, float b) { return (float)System.Math.Pow(b, a); }
			public float Min(float a, float b) { return System.Math.Min(a, b); }
			public float Max(float a, float b) { return System.Math.Max(a, b); }
			public float Less(float a, float b) { return a < b ? 1 : 0; }
			public float Greater(float a, float b) { return a > b ? 1 : 0; }
			public float Le(float a, float b) { return a <= b ? 1 : 0; }
			public float Ge(float a, float b) { return a >= b ? 1 : 0; }
			public float Equal(float a, float b) { return a == b ? 1 : 0; }
			public float NotEqual(float a, float b) { return a != b ? 1 : 0; }
			public double ToDouble(float a) { return a; }
			public Quasar.Computations.Math.Complex ToComplex(float a) { return new Quasar.Computations.Math.Complex(a); }
			public Quasar.Computations.Math.FltComplex ToFltComplex(float a) { return new Quasar.Computations.Math.FltComplex(a); }
			/// <summary>
			/// FromDouble rounds to the nearest float, and values beyond float range become
			/// infinity.
			/// </summary>
			public float FromDouble(double a) { return (float)a; }
			public QValue ToQValue(float a) { return new QValue(a); }
			/// <summary>
			/// FromQValue reads the QValue as double and narrows it.
			/// </summary>
			public float FromQValue(QValue a) { return (float)a.ToDouble(); }
			public int ToInt(float a) { return (int)a; }
			public float FromInt(int a) { return a; }
			public float LogAnd(float a, float b) { return a != 0.0f && b != 0.0f ? 1f : 0f; }
			public float LogOr(float a, float b) { return a != 0.0f || b != 0.0f ? 1f : 0f; }
			public float LogNot(float a) { return a == 0 ? 1 : 0; }
			public Quasar.Computations.Math.Complex Add(float a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) + b; }
			public Quasar.Computations.Math.Complex Subtract(float a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) - b; }
			public Quasar.Computations.Math.Complex RevSubtract(float a, Quasar.Computations.Math.Complex b) { return b - a; }
			public Quasar.Computations.Math.Complex Mul(float a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) * b; }
			public Quasar.Computations.Math.Complex Divide(float a, Quasar.Computations.Math.Complex b) { return a / b; }
			public Quasar.Computations.Math.Complex RevDivide(float a, Quasar.Computations.Math.Complex b) { return b / a; }
			public Quasar.Computations.Math.Complex Pow(float a, Quasar.Computations.Math.Complex b) { return Math2.Pow(new Quasar.Computations.Math.Complex(a), b); }
			public Quasar.Computations.Math.Complex RevPow(float a, Quasar.Computations.Math.Complex b) { return Math2.Pow(b, new Quasar.Computations.Math.Complex(a)); }
			public Quasar.Computations.Math.Complex Equal(float a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) == b ? 1 : 0); }
			public Quasar.Computations.Math.Complex NotEqual(float a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) != b ? 1 : 0); }
			public Quasar.Computations.Math.FltComplex Add(float a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) + b; }
			public Quasar.Computations.Math.FltComplex Subtract(float a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) - b; }
			public Quasar.Computations.Math.FltComplex RevSubtract(float a, Quasar.Computations.Math.FltComplex b) { return b - a; }
			public Quasar.Computations.Math.FltComplex Mul(float a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) * b; }
			public Quasar.Computations.Math.FltComplex Divide(float a, Quasar.Computations.Math.FltComplex b) { return a / b; }
			public Quasar.Computations.Math.FltComplex RevDivide(float a, Quasar.Computations.Math.FltComplex b) { return b / a; }
			public Quasar.Computations.Math.FltComplex Pow(float a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a), (Quasar.Computations.Math.Complex)b); }
			public Quasar.Computations.Math.FltComplex RevPow(float a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)b, (Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a)); }
			public Quasar.Computations.Math.FltComplex Equal(float a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) == b ? 1f : 0f); }
			public Quasar.Computations.Math.FltComplex NotEqual(float a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) != b ? 1f : 0f); }
		}

		/// <summary>
		/// Calculator for long elements. Divide uses integer division that truncates toward zero,
		/// so Divide(-7, 2) is -3, and a zero divisor throws DivideByZeroException. Pow goes
		/// through double, so results beyond 2^53 are rounded before the cast back.
		/// </summary>
		public struct Int64 : ICalculator<long>, IQValueConvertible<long>, IDoubleConvertible<long>, IIntConvertible<long>
		{
			public long Negate(long a) { return -a; }
			public long Add(long a, long b) { return a + b; }
			public long Subtract(long a, long b) { return a - b; }
			public long RevSubtract(long a, long b) { return b - a; }
			public long Mul(long a, long b) { return a * b; }
			public long Divide(long a, long b) { return a / b; }
			public long RevDivide(long a, long b) { return b / a; }
			public long Pow(long a, long b) { return (long)System.Math.Pow(a, b); }
			public long RevPow(long a, long b) { return (long)System.Math.Pow(b, a); }
			public long Min(long a, long b) { return System.Math.Min(a, b); }
			public long Max(long a, long b) { return System.Math.Max(a, b); }
			public long Less(long a, long b) { return a < b ? 1 : 0; }
			public long Greater(long a, long b) { return a > b ? 1 : 0; }
			public long Le(long a, long b) { return a <= b ? 1 : 0; }
			public long Ge(long a, long b) { return a >= b ? 1 : 0; }
			public long Equal(long a, long b) { return a == b ? 1 : 0; }
			public long NotEqual(long a, long b) { return a != b ? 1 : 0; }
			public double ToDouble(long a) { return a; }
			public Quasar.Computations.Math.Complex ToComplex(long a) { return new Quasar.Computations.Math.Complex(a); }
			public Quasar.Computations.Math.FltComplex ToFltComplex(long a) { return new Quasar.Computations.Math.FltComplex(a); }
			public long FromDouble(double a) { return (long)a; }
			public QValue ToQValue(long a) { return new QValue(a); }
			public long FromQValue(QValue a) { return a.ToInt64(); }
			/// <summary>
			/// In an unchecked context ToInt keeps the low 32 bits, so 4294967301 (2^32 + 5)
			/// becomes 5.
			/// </summary>
			public int ToInt(long a) { return (int)a; }
			public long FromInt(int a) { return a; }
			public long LogAnd(long a, long b) { return a != 0 && b != 0 ? 1 : 0; }
			public long LogOr(long a, long b) { return a != 0 || b != 0 ? 1 : 0; }
			public long LogNot(long a) { return a == 0 ? 1 : 0; }
			public Quasar.Computations.Math.Complex Add(long a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) + b; }
			public Quasar.Computations.Math.Complex Subtract(long a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) - b; }
			public Quasar.Computations.Math.Complex RevSubtract(long a, Quasar.Computations.Math.Complex b) { return b - a; }
			public Quasar.Computations.Math.Complex Mul(long a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) * b; }
			public Quasar.Computations.Math.Complex Divide(long a, Quasar.Computations.Math.Complex b) { return a / b; }
			public Quasar.Computations.Math.Complex RevDivide(long a, Quasar.Computations.Math.Complex b) { return b / a; }
			public Quasar.Computations.Math.Complex Pow(long a, Quasar.Computations.Math.Complex b) { return Math2.Pow(new Quasar.Computations.Math.Complex(a), b); }
			public Quasar.Computations.Math.Complex RevPow(long a, Quasar.Computations.Math.Complex b) { return Math2.Pow(b, new Quasar.Computations.Math.Complex(a)); }
			public Quasar.Computations.Math.Complex Equal(long a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) == b ? 1 : 0); }
			public Quasar.Computations.Math.Complex NotEqual(long a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) != b ? 1 : 0); }
			public Quasar.Computations.Math.FltComplex Add(long a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) + b; }
			public Quasar.Computations.Math.FltComplex Subtract(long a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) - b; }
			public Quasar.Computations.Math.FltComplex RevSubtract(long a, Quasar.Computations.Math.FltComplex b) { return b - a; }
			public Quasar.Computations.Math.FltComplex Mul(long a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) * b; }
			public Quasar.Computations.Math.FltComplex Divide(long a, Quasar.Computations.Math.FltComplex b) { return a / b; }
			public Quasar.Computations.Math.FltComplex RevDivide(long a, Quasar.Computations.Math.FltComplex b) { return b / a; }
			public Quasar.Computations.Math.FltComplex Pow(long a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a), (Quasar.Computations.Math.Complex)b); }
			public Quasar.Computations.Math.FltComplex RevPow(long a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)b, (Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a)); }
			public Quasar.Computations.Math.FltComplex Equal(long a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) == b ? 1f : 0f); }
			public Quasar.Computations.Math.FltComplex NotEqual(long a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) != b ? 1f : 0f); }
		}

		/// <summary>
		/// Calculator for int elements. Add, Subtract and Mul wrap on overflow in an unchecked
		/// context, so Add(int.MaxValue, 1) is int.MinValue. Pow(2, 10) computes 1024.0 in double
		/// and casts it to 1024.
		/// </summary>
		public struct Int32 : ICalculator<int>, IQValueConvertible<int>, IDoubleConvertible<int>, IIntConvertible<int>
		{
			public int Negate(int a) { return -a; }
			public int Add(int a, int b) { return a + b; }
			public int Subtract(int a, int b) { return a - b; }
			public int RevSubtract(int a, int b) { return b - a; }
			public int Mul(int a, int b) { return a * b; }
			public int Divide(int a, int b) { return a / b; }
			public int RevDivide(int a, int b) { return b / a; }
			/// <summary>
			/// Negative exponents truncate: Pow(2, -1) is 0.5 in double and 0 after the cast.
			/// </summary>
			public int Pow(int a, int b) { return (int)System.Math.Pow(a, b); }
			public int RevPow(int a, int b) { return (int)System.Math.Pow(b, a); }
			public int Min(int a, int b) { return System.Math.Min(a, b); }
			public int Max(int a, int b) { return System.Math.Max(a, b); }
			public int Less(int a, int b) { return a < b ? 1 : 0; }
			public int Greater(int a, int b) { return a > b ? 1 : 0; }
			public int Le(int a, int b) { return a <= b ? 1 : 0; }
			public int Ge(int a, int b) { return a >= b ? 1 : 0; }
			public int Equal(int a, int b) { return a == b ? 1 : 0; }
			public int NotEqual(int a, int b) { return a != b ? 1 : 0; }
			public double ToDouble(int a) { return a; }
			public Quasar.Computations.Math.Complex ToComplex(int a) { return new Quasar.Computations.Math.Complex(a); }
			public Quasar.Computations.Math.FltComplex ToFltComplex(int a) { return new Quasar.Computations.Math.FltComplex(a); }
			/// <summary>
			/// FromDouble truncates toward zero, so FromDouble(2.9) is 2 and FromDouble(-2.9) is
			/// -2.
			/// </summary>
			public int FromDouble(double a) { return (int)a; }
			public QValue ToQValue(int a) { return new QValue(a); }
			public int FromQValue(QValue a) { return a.ToInt(); }
			public int ToInt(int a) { return a; }
			public int FromInt(int a) { return a; }
			public int LogAnd(int a, int b) { return a != 0 && b != 0 ? 1 : 0; }
			public int LogOr(int a, int b) { return a != 0 || b != 0 ? 1 : 0; }
			public int LogNot(int a) { return a == 0 ? 1 : 0; }
			public Quasar.Computations.Math.Complex Add(int a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) + b; }
			public Quasar.Computations.Math.Complex Subtract(int a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) - b; }
			public Quasar.Computations.Math.Complex RevSubtract(int a, Quasar.Computations.Math.Complex b) { return b - a; }
			public Quasar.Computations.Math.Complex Mul(int a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) * b; }
			public Quasar.Computations.Math.Complex Divide(int a, Quasar.Computations.Math.Complex b) { return a / b; }
			public Quasar.Computations.Math.Complex RevDivide(int a, Quasar.Computations.Math.Complex b) { return b / a; }
			public Quasar.Computations.Math.Complex Pow(int a, Quasar.Computations.Math.Complex b) { return Math2.Pow(new Quasar.Computations.Math.Complex(a), b); }
			public Quasar.Computations.Math.Complex RevPow(int a, Quasar.Computations.Math.Complex b) { return Math2.Pow(b, new Quasar.Computations.Math.Complex(a)); }
			public Quasar.Computations.Math.Complex Equal(int a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) == b ? 1 : 0); }
			public Quasar.Computations.Math.Complex NotEqual(int a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) != b ? 1 : 0); }
			public Quasar.Computations.Math.FltComplex Add(int a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) + b; }
			public Quasar.Computations.Math.FltComplex Subtract(int a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) - b; }
			public Quasar.Computations.Math.FltComplex RevSubtract(int a, Quasar.Computations.Math.FltComplex b) { return b - a; }
			public Quasar.Computations.Math.FltComplex Mul(int a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) * b; }
			public Quasar.Computations.Math.FltComplex Divide(int a, Quasar.Computations.Math.FltComplex b) { return a / b; }
			public Quasar.Computations.Math.FltComplex RevDivide(int a, Quasar.Computations.Math.FltComplex b) { return b / a; }
			public Quasar.Computations.Math.FltComplex Pow(int a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a), (Quasar.Computations.Math.Complex)b); }
			public Quasar.Computations.Math.FltComplex RevPow(int a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)b, (Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a)); }
			public Quasar.Computations.Math.FltComplex Equal(int a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) == b ? 1f : 0f); }
			public Quasar.Computations.Math.FltComplex NotEqual(int a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) != b ? 1f : 0f); }
		}

		/// <summary>
		/// Calculator for short elements. C# evaluates short arithmetic in int, so every result is
		/// cast back and wraps: Add(30000, 10000) is 40000 in int and -25536 as a short.
		/// </summary>
		public struct Int16 : ICalculator<short>, IQValueConvertible<short>, IDoubleConvertible<short>, IIntConvertible<short>
		{
			/// <summary>
			/// Negate(short.MinValue) gives short.MinValue again, because 32768 does not fit and
			/// wraps after the cast.
			/// </summary>
			public short Negate(short a) { return (short)(-a); }
			public short Add(short a, short b) { return (short)(a + b); }
			public short Subtract(short a, short b) { return (short)(a - b); }
			public short RevSubtract(short a, short b) { return (short)(b - a); }
			public short Mul(short a, short b) { return (short)(a * b); }
			public short Divide(short a, short b) { return (short)(a / b); }
			public short RevDivide(short a, short b) { return (short)(b / a); }
			public short Pow(short a, short b) { return (short)System.Math.Pow(a, b); }
			public short RevPow(short a, short b) { return (short)System.Math.Pow(b, a); }
			public short Min(short a, short b) { return System.Math.Min(a, b); }
			public short Max(short a, short b) { return System.Math.Max(a, b); }
			public short Less(short a, short b) { return (short)(a < b ? 1 : 0); }
			public short Greater(short a, short b) { return (short)(a > b ? 1 : 0); }
			public short Le(short a, short b) { return (short)(a <= b ? 1 : 0); }
			public short Ge(short a, short b) { return (short)(a >= b ? 1 : 0); }
			public short Equal(short a, short b) { return (short)(a == b ? 1 : 0); }
			public short NotEqual(short a, short b) { return (short)(a != b ? 1 : 0); }
			public double ToDouble(short a) { return a; }
			public Quasar.Computations.Math.Complex ToComplex(short a) { return new Quasar.Computations.Math.Complex(a); }
			public Quasar.Computations.Math.FltComplex ToFltComplex(short a) { return new Quasar.Computations.Math.FltComplex(a); }
			public short FromDouble(double a) { return (short)a; }
			public QValue ToQValue(short a) { return new QValue(a); }
			/// <summary>
			/// FromQValue reads an int and keeps its low 16 bits.
			/// </summary>
			public short FromQValue(QValue a) { return (short)a.ToInt(); }
			public int ToInt(short a) { return a; }
			public short FromInt(int a) { return (short)a; }
			public short LogAnd(short a, short b) { return a != 0 && b != 0 ? (short)1 : (short)0; }
			public short LogOr(short a, short b) { return a != 0 || b != 0 ? (short)1 : (short)0; }
			public short LogNot(short a) { return a == 0 ? (short)1 : (short)0; }
			public Quasar.Computations.Math.Complex Add(short a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) + b; }
			public Quasar.Computations.Math.Complex Subtract(short a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) - b; }
			public Quasar.Computations.Math.Complex RevSubtract(short a, Quasar.Computations.Math.Complex b) { return b - a; }
			public Quasar.Computations.Math.Complex Mul(short a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) * b; }
			public Quasar.Computations.Math.Complex Divide(short a, Quasar.Computations.Math.Complex b) { return a / b; }
			public Quasar.Computations.Math.Complex RevDivide(short a, Quasar.Computations.Math.Complex b) { return b / a; }
			public Quasar.Computations.Math.Complex Pow(short a, Quasar.Computations.Math.Complex b) { return Math2.Pow(new Quasar.Computations.Math.Complex(a), b); }
			public Quasar.Computations.Math.Complex RevPow(short a, Quasar.Computations.Math.Complex b) { return Math2.Pow(b, new Quasar.Computations.Math.Complex(a)); }
			public Quasar.Computations.Math.Complex Equal(short a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) == b ? 1 : 0); }
			public Quasar.Computations.Math.Complex NotEqual(short a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) != b ? 1 : 0); }
			public Quasar.Computations.Math.FltComplex Add(short a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) + b; }
			public Quasar.Computations.Math.FltComplex Subtract(short a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) - b; }
			public Quasar.Computations.Math.FltComplex RevSubtract(short a, Quasar.Computations.Math.FltComplex b) { return b - a; }
			public Quasar.Computations.Math.FltComplex Mul(short a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) * b; }
			public Quasar.Computations.Math.FltComplex Divide(short a, Quasar.Computations.Math.FltComplex b) { return a / b; }
			public Quasar.Computations.Math.FltComplex RevDivide(short a, Quasar.Computations.Math.FltComplex b) { return b / a; }
			public Quasar.Computations.Math.FltComplex Pow(short a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a), (Quasar.Computations.Math.Complex)b); }
			public Quasar.Computations.Math.FltComplex RevPow(short a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)b, (Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a)); }
			public Quasar.Computations.Math.FltComplex Equal(short a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) == b ? 1f : 0f); }
			public Quasar.Computations.Math.FltComplex NotEqual(short a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) != b ? 1f : 0f); }
		}

		/// <summary>
		/// Calculator for sbyte elements, computing in int and narrowing back: Add(100, 100) is 200
		/// in int and -56 as an sbyte, and Mul(16, 16) is 256, which becomes 0.
		/// </summary>
		public struct Int8: ICalculator<sbyte>, IQValueConvertible<sbyte>, IDoubleConvertible<sbyte>, IIntConvertible<sbyte>
		{
			public sbyte Negate(sbyte a) { return (sbyte)(-a); }
			public sbyte Add(sbyte a, sbyte b) { return (sbyte)(a + b); }
			public sbyte Subtract(sbyte a, sbyte b) { return (sbyte)(a - b); }
			public sbyte RevSubtract(sbyte a, sbyte b) { return (sbyte)(b - a); }
			public sbyte Mul(sbyte a, sbyte b) { return (sbyte)(a * b); }
			public sbyte Divide(sbyte a, sbyte b) { return (sbyte)(a / b); }
			public sbyte RevDivide(sbyte a, sbyte b) { return (sbyte)(b / a); }
			public sbyte Pow(sbyte a, sbyte b) { return (sbyte)System.Math.Pow(a, b); }
			public sbyte RevPow(sbyte a, sbyte b) { return (sbyte)System.Math.Pow(b, a); }
			public sbyte Min(sbyte a, sbyte b) { return System.Math.Min(a, b); }
			public sbyte Max(sbyte a, sbyte b) { return System.Math.Max(a, b); }
			public sbyte Less(sbyte a, sbyte b) { return (sbyte)(a < b ? 1 : 0); }
			public sbyte Greater(sbyte a, sbyte b) { return (sbyte)(a > b ? 1 : 0); }
			public sbyte Le(sbyte a, sbyte b) { return (sbyte)(a <= b ? 1 : 0); }
			public sbyte Ge(sbyte a, sbyte b) { return (sbyte)(a >= b ? 1 : 0); }
			public sbyte Equal(sbyte a, sbyte b) { return (sbyte)(a == b ? 1 : 0); }
			public sbyte NotEqual(sbyte a, sbyte b) { return (sbyte)(a != b ? 1 : 0); }
			public double ToDouble(sbyte a) { return a; }
			public Quasar.Computations.Math.Complex ToComplex(sbyte a) { return new Quasar.Computations.Math.Complex(a); }
			public Quasar.Computations.Math.FltComplex ToFltComplex(sbyte a) { return new Quasar.Computations.Math.FltComplex(a); }
			public sbyte FromDouble(double a) { return (sbyte)a; }
			public QValue ToQValue(sbyte a) { return new QValue(a); }
			public sbyte FromQValue(QValue a) { return (sbyte)a.ToInt(); }
			public int ToInt(sbyte a) { return a; }
			/// <summary>
			/// FromInt keeps the low 8 bits, so FromInt(200) is -56.
			/// </summary>
			public sbyte FromInt(int a) { return (sbyte)a; }
			public sbyte LogAnd(sbyte a, sbyte b) { return a != 0 && b != 0 ? (sbyte)1 : (sbyte)0; }
			public sbyte LogOr(sbyte a, sbyte b) { return a != 0 || b != 0 ? (sbyte)1 : (sbyte)0; }
			public sbyte LogNot(sbyte a) { return a == 0 ? (sbyte)1 : (sbyte)0; }
			public Quasar.Computations.Math.Complex Add(sbyte a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) + b; }
			public Quasar.Computations.Math.Complex Subtract(sbyte a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) - b; }
			public Quasar.Computations.Math.Complex RevSubtract(sbyte a, Quasar.Computations.Math.Complex b) { return b - a; }
			public Quasar.Computations.Math.Complex Mul(sbyte a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) * b; }
			public Quasar.Computations.Math.Complex Divide(sbyte a, Quasar.Computations.Math.Complex b) { return a / b; }
			public Quasar.Computations.Math.Complex RevDivide(sbyte a, Quasar.Computations.Math.Complex b) { return b / a; }
			public Quasar.Computations.Math.Complex Pow(sbyte a, Quasar.Computations.Math.Complex b) { return Math2.Pow(new Quasar.Computations.Math.Complex(a), b); }
			public Quasar.Computations.Math.Complex RevPow(sbyte a, Quasar.Computations.Math.Complex b) { return Math2.Pow(b, new Quasar.Computations.Math.Complex(a)); }
			public Quasar.Computations.Math.Complex Equal(sbyte a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) == b ? 1 : 0); }
			public Quasar.Computations.Math.Complex NotEqual(sbyte a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) != b ? 1 : 0); }
			public Quasar.Computations.Math.FltComplex Add(sbyte a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) + b; }
			public Quasar.Computations.Math.FltComplex Subtract(sbyte a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) - b; }
			public Quasar.Computations.Math.FltComplex RevSubtract(sbyte a, Quasar.Computations.Math.FltComplex b) { return b - a; }
			public Quasar.Computations.Math.FltComplex Mul(sbyte a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) * b; }
			public Quasar.Computations.Math.FltComplex Divide(sbyte a, Quasar.Computations.Math.FltComplex b) { return a / b; }
			public Quasar.Computations.Math.FltComplex RevDivide(sbyte a, Quasar.Computations.Math.FltComplex b) { return b / a; }
			public Quasar.Computations.Math.FltComplex Pow(sbyte a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a), (Quasar.Computations.Math.Complex)b); }
			public Quasar.Computations.Math.FltComplex RevPow(sbyte a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)b, (Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a)); }
			public Quasar.Computations.Math.FltComplex Equal(sbyte a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) == b ? 1f : 0f); }
			public Quasar.Computations.Math.FltComplex NotEqual(sbyte a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) != b ? 1f : 0f); }
		}

		/// <summary>
		/// Calculator for ulong elements. Negate forms the two's complement ~a + 1, so Negate(1) is
		/// ulong.MaxValue and Negate(0) is 0. Subtract wraps below zero, so Subtract(1, 2) is also
		/// ulong.MaxValue.
		/// </summary>
		public struct UInt64: ICalculator<ulong>, IQValueConvertible<ulong>, IDoubleConvertible<ulong>, IIntConvertible<ulong>
		{
			public ulong Negate(ulong a) { return (~a) + 1; }
			public ulong Add(ulong a, ulong b) { return a + b; }
			public ulong Subtract(ulong a, ulong b) { return a - b; }
			public ulong RevSubtract(ulong a, ulong b) { return b - a; }
			public ulong Mul(ulong a, ulong b) { return a * b; }
			public ulong Divide(ulong a, ulong b) { return a / b; }
			public ulong RevDivide(ulong a, ulong b) { return b / a; }
			/// <summary>
			/// Pow goes through double, so exact results above 2^53 are rounded.
			/// </summary>
			public ulong Pow(ulong a, ulong b) { return (ulong)System.Math.Pow(a, b); }
			public ulong RevPow(ulong a, ulong b) { return (ulong)System.Math.Pow(b, a); }
			public ulong Min(ulong a, ulong b) { return System.Math.Min(a, b); }
			public ulong Max(ulong a, ulong b) { return System.Math.Max(a, b); }
			public ulong Less(ulong a, ulong b) { return a < b ? (ulong)1 : (ulong)0; }
			public ulong Greater(ulong a, ulong b) { return a > b ? (ulong)1 : (ulong)0; }
			public ulong Le(ulong a, ulong b) { return a <= b ? (ulong)1 : (ulong)0; }
			public ulong Ge(ulong a, ulong b) { return a >= b ? (ulong)1 : (ulong)0; }
			public ulong Equal(ulong a, ulong b) { return a == b ? (ulong)1 : (ulong)0; }
			public ulong NotEqual(ulong a, ulong b) { return a != b ? (ulong)1 : (ulong)0; }
			public double ToDouble(ulong a) { return a; }
			public Quasar.Computations.Math.Complex ToComplex(ulong a) { return new Quasar.Computations.Math.Complex(a); }
			public Quasar.Computations.Math.FltComplex ToFltComplex(ulong a) { return new Quasar.Computations.Math.FltComplex(a); }
			public ulong FromDouble(double a) { return (ulong)a; }
			public QValue ToQValue(ulong a) { return new QValue(a); }
			public ulong FromQValue(QValue a) { return a.ToUInt64(); }
			public int ToInt(ulong a) { return (int)a; }
			/// <summary>
			/// FromInt reinterprets negative ints in an unchecked context, so FromInt(-1) is
			/// ulong.MaxValue.
			/// </summary>
			public ulong FromInt(int a) { return (ulong)a; }
			public ulong LogAnd(ulong a, ulong b) { return a != 0 && b != 0 ? (ulong)1 : (ulong)0; }
			public ulong LogOr(ulong a, ulong b) { return a != 0 || b != 0 ? (ulong)1 : (ulong)0; }
			public ulong LogNot(ulong a) { return a == 0 ? (ulong)1 : (ulong)0; }
			public Quasar.Computations.Math.Complex Add(ulong a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) + b; }
			public Quasar.Computations.Math.Complex Subtract(ulong a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) - b; }
			public Quasar.Computations.Math.Complex RevSubtract(ulong a, Quasar.Computations.Math.Complex b) { return b - a; }
			public Quasar.Computations.Math.Complex Mul(ulong a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) * b; }
			public Quasar.Computations.Math.Complex Divide(ulong a, Quasar.Computations.Math.Complex b) { return a / b; }
			public Quasar.Computations.Math.Complex RevDivide(ulong a, Quasar.Computations.Math.Complex b) { return b / a; }
			public Quasar.Computations.Math.Complex Pow(ulong a, Quasar.Computations.Math.Complex b) { return Math2.Pow(new Quasar.Computations.Math.Complex(a), b); }
			public Quasar.Computations.Math.Complex RevPow(ulong a, Quasar.Computations.Math.Complex b) { return Math2.Pow(b, new Quasar.Computations.Math.Complex(a)); }
			public Quasar.Computations.Math.Complex Equal(ulong a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) == b ? 1 : 0); }
			public Quasar.Computations.Math.Complex NotEqual(ulong a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) != b ? 1 : 0); }
			public Quasar.Computations.Math.FltComplex Add(ulong a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) + b; }
			public Quasar.Computations.Math.FltComplex Subtract(ulong a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) - b; }
			public Quasar.Computations.Math.FltComplex RevSubtract(ulong a, Quasar.Computations.Math.FltComplex b) { return b - a; }
			public Quasar.Computations.Math.FltComplex Mul(ulong a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) * b; }
			public Quasar.Computations.Math.FltComplex Divide(ulong a, Quasar.Computations.Math.FltComplex b) { return a / b; }
			public Quasar.Computations.Math.FltComplex RevDivide(ulong a, Quasar.Computations.Math.FltComplex b) { return b / a; }
			public Quasar.Computations.Math.FltComplex Pow(ulong a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a), (Quasar.Computations.Math.Complex)b); }
			public Quasar.Computations.Math.FltComplex RevPow(ulong a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)b, (Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a)); }
			public Quasar.Computations.Math.FltComplex Equal(ulong a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) == b ? 1f : 0f); }
			public Quasar.Computations.Math.FltComplex NotEqual(ulong a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) != b ? 1f : 0f); }
		}

		/// <summary>
		/// Calculator for uint elements. Negate goes through long: Negate(5) is -5 as a long and
		/// 4294967291 after the cast. Other arithmetic wraps modulo 2^32 in an unchecked context.
		/// </summary>
		public struct UInt32: ICalculator<uint>, IQValueConvertible<uint>, IDoubleConvertible<uint>, IIntConvertible<uint>
		{
			public uint Negate(uint a) { return (uint)(-(long)a); }
			public uint Add(uint a, uint b) { return a + b; }
			public uint Subtract(uint a, uint b) { return a - b; }
			public uint RevSubtract(uint a, uint b) { return b - a; }
			public uint Mul(uint a, uint b) { return a * b; }
			public uint Divide(uint a, uint b) { return a / b; }
			public uint RevDivide(uint a, uint b) { return b / a; }
			public uint Pow(uint a, uint b) { return (uint)System.Math.Pow(a, b); }
			public uint RevPow(uint a, uint b) { return (uint)System.Math.Pow(b, a); }
			public uint Min(uint a, uint b) { return System.Math.Min(a, b); }
			public uint Max(uint a, uint b) { return System.Math.Max(a, b); }
			public uint Less(uint a, uint b) { return a < b ? (uint)1 : (uint)0; }
			public uint Greater(uint a, uint b) { return a > b ? (uint)1 : (uint)0; }
			public uint Le(uint a, uint b) { return a <= b ? (uint)1 : (uint)0; }
			public uint Ge(uint a, uint b) { return a >= b ? (uint)1 : (uint)0; }
			public uint Equal(uint a, uint b) { return a == b ? (uint)1 : (uint)0; }
			public uint NotEqual(uint a, uint b) { return a != b ? (uint)1 : (uint)0; }
			public double ToDouble(uint a) { return a; }
			public Quasar.Computations.Math.Complex ToComplex(uint a) { return new Quasar.Computations.Math.Complex(a); }
			public Quasar.Computations.Math.FltComplex ToFltComplex(uint a) { return new Quasar.Computations.Math.FltComplex(a); }
			public uint FromDouble(double a) { return (uint)a; }
			public QValue ToQValue(uint a) { return new QValue(a); }
			/// <summary>
			/// FromQValue reads the value as int and reinterprets it, so -1 becomes uint.MaxValue.
			/// </summary>
			public uint FromQValue(QValue a) { return (uint)a.ToInt(); }
			/// <summary>
			/// ToInt reinterprets values above int.MaxValue as negative, so 3000000000 becomes
			/// -1294967296.
			/// </summary>
			public int ToInt(uint a) { return (int)a; }
			public uint FromInt(int a) { return (uint)a; }
			public uint LogAnd(uint a, uint b) { return a != 0 && b != 0 ? (uint)1 : (uint)0; }
			public uint LogOr(uint a, uint b) { return a != 0 || b != 0 ? (uint)1 : (uint)0; }
			public uint LogNot(uint a) { return a == 0 ? (uint)1 : (uint)0; }
			public Quasar.Computations.Math.Complex Add(uint a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) + b; }
			public Quasar.Computations.Math.Complex Subtract(uint a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) - b; }
			public Quasar.Computations.Math.Complex RevSubtract(uint a, Quasar.Computations.Math.Complex b) { return b - a; }
			public Quasar.Computations.Math.Complex Mul(uint a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) * b; }
			public Quasar.Computations.Math.Complex Divide(uint a, Quasar.Computations.Math.Complex b) { return a / b; }
			public Quasar.Computations.Math.Complex RevDivide(uint a, Quasar.Computations.Math.Complex b) { return b / a; }
			public Quasar.Computations.Math.Complex Pow(uint a, Quasar.Computations.Math.Complex b) { return Math2.Pow(new Quasar.Computations.Math.Complex(a), b); }
			public Quasar.Computations.Math.Complex RevPow(uint a, Quasar.Computations.Math.Complex b) { return Math2.Pow(b, new Quasar.Computations.Math.Complex(a)); }
			public Quasar.Computations.Math.Complex Equal(uint a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) == b ? 1 : 0); }
			public Quasar.Computations.Math.Complex NotEqual(uint a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) != b ? 1 : 0); }
			public Quasar.Computations.Math.FltComplex Add(uint a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) + b; }
			public Quasar.Computations.Math.FltComplex Subtract(uint a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) - b; }
			public Quasar.Computations.Math.FltComplex RevSubtract(uint a, Quasar.Computations.Math.FltComplex b) { return b - a; }
			public Quasar.Computations.Math.FltComplex Mul(uint a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) * b; }
			public Quasar.Computations.Math.FltComplex Divide(uint a, Quasar.Computations.Math.FltComplex b) { return a / b; }
			public Quasar.Computations.Math.FltComplex RevDivide(uint a, Quasar.Computations.Math.FltComplex b) { return b / a; }
			public Quasar.Computations.Math.FltComplex Pow(uint a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a), (Quasar.Computations.Math.Complex)b); }
			public Quasar.Computations.Math.FltComplex RevPow(uint a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)b, (Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a)); }
			public Quasar.Computations.Math.FltComplex Equal(uint a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) == b ? 1f : 0f); }
			public Quasar.Computations.Math.FltComplex NotEqual(uint a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) != b ? 1f : 0f); }
		}

		/// <summary>
		/// Calculator for ushort elements, computing in int and casting back: Subtract(1, 2) is -1
		/// in int and 65535 as a ushort, and Negate(1) is also 65535.
		/// </summary>
		public struct UInt16: ICalculator<ushort>, IQValueConvertible<ushort>, IDoubleConvertible<ushort>, IIntConvertible<ushort>
		{
			public ushort Negate(ushort a) { return (ushort)(-a); }
			public ushort Add(ushort a, ushort b) { return (ushort)(a + b); }
			public ushort Subtract(ushort a, ushort b) { return (ushort)(a - b); }
			public ushort RevSubtract(ushort a, ushort b) { return (ushort)(b - a); }
			public ushort Mul(ushort a, ushort b) { return (ushort)(a * b); }
			public ushort Divide(ushort a, ushort b) { return (ushort)(a / b); }
			public ushort RevDivide(ushort a, ushort b) { return (ushort)(b / a); }
			public ushort Pow(ushort a, ushort b) { return (ushort)System.Math.Pow(a, b); }
			public ushort RevPow(ushort a, ushort b) { return (ushort)System.Math.Pow(b, a); }
			public ushort Min(ushort a, ushort b) { return System.Math.Min(a, b); }
			public ushort Max(ushort a, ushort b) { return System.Math.Max(a, b); }
			public ushort Less(ushort a, ushort b) { return (ushort)(a < b ? 1 : 0); }
			public ushort Greater(ushort a, ushort b) { return (ushort)(a > b ? 1 : 0); }
			public ushort Le(ushort a, ushort b) { return (ushort)(a <= b ? 1 : 0); }
			public ushort Ge(ushort a, ushort b) { return (ushort)(a >= b ? 1 : 0); }
			public ushort Equal(ushort a, ushort b) { return (ushort)(a == b ? 1 : 0); }
			public ushort NotEqual(ushort a, ushort b) { return (ushort)(a != b ? 1 : 0); }
			public double ToDouble(ushort a) { return a; }
			public Quasar.Computations.Math.Complex ToComplex(ushort a) { return new Quasar.Computations.Math.Complex(a); }
			public Quasar.Computations.Math.FltComplex ToFltComplex(ushort a) { return new Quasar.Computations.Math.FltComplex(a); }
			public ushort FromDouble(double a) { return (ushort)a; }
			public QValue ToQValue(ushort a) { return new QValue(a); }
			/// <summary>
			/// FromQValue keeps the low 16 bits of the int it reads.
			/// </summary>
			public ushort FromQValue(QValue a) { return (ushort)a.ToInt(); }
			public int ToInt(ushort a) { return a; }
			public ushort FromInt(int a) { return (ushort)a; }
			public ushort LogAnd(ushort a, ushort b) { return a != 0 && b != 0 ? (ushort)1 : (ushort)0; }
			public ushort LogOr(ushort a, ushort b) { return a != 0 || b != 0 ? (ushort)1 : (ushort)0; }
			public ushort LogNot(ushort a) { return a == 0 ? (ushort)1 : (ushort)0; }
			public Quasar.Computations.Math.Complex Add(ushort a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) + b; }
			public Quasar.Computations.Math.Complex Subtract(ushort a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) - b; }
			public Quasar.Computations.Math.Complex RevSubtract(ushort a, Quasar.Computations.Math.Complex b) { return b - a; }
			public Quasar.Computations.Math.Complex Mul(ushort a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) * b; }
			public Quasar.Computations.Math.Complex Divide(ushort a, Quasar.Computations.Math.Complex b) { return a / b; }
			public Quasar.Computations.Math.Complex RevDivide(ushort a, Quasar.Computations.Math.Complex b) { return b / a; }
			public Quasar.Computations.Math.Complex Pow(ushort a, Quasar.Computations.Math.Complex b) { return Math2.Pow(new Quasar.Computations.Math.Complex(a), b); }
			public Quasar.Computations.Math.Complex RevPow(ushort a, Quasar.Computations.Math.Complex b) { return Math2.Pow(b, new Quasar.Computations.Math.Complex(a)); }
			public Quasar.Computations.Math.Complex Equal(ushort a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) == b ? 1 : 0); }
			public Quasar.Computations.Math.Complex NotEqual(ushort a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) != b ? 1 : 0); }
			public Quasar.Computations.Math.FltComplex Add(ushort a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) + b; }
			public Quasar.Computations.Math.FltComplex Subtract(ushort a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) - b; }
			public Quasar.Computations.Math.FltComplex RevSubtract(ushort a, Quasar.Computations.Math.FltComplex b) { return b - a; }
			public Quasar.Computations.Math.FltComplex Mul(ushort a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) * b; }
			public Quasar.Computations.Math.FltComplex Divide(ushort a, Quasar.Computations.Math.FltComplex b) { return a / b; }
			public Quasar.Computations.Math.FltComplex RevDivide(ushort a, Quasar.Computations.Math.FltComplex b) { return b / a; }
			public Quasar.Computations.Math.FltComplex Pow(ushort a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a), (Quasar.Computations.Math.Complex)b); }
			public Quasar.Computations.Math.FltComplex RevPow(ushort a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)b, (Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a)); }
			public Quasar.Computations.Math.FltComplex Equal(ushort a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) == b ? 1f : 0f); }
			public Quasar.Computations.Math.FltComplex NotEqual(ushort a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) != b ? 1f : 0f); }
		}

		/// <summary>
		/// Calculator for byte elements, computing in int and casting back: Add(200, 100) is 300
		/// and becomes 44, and Subtract(1, 2) becomes 255.
		/// </summary>
		public struct UInt8: ICalculator<byte>, IQValueConvertible<byte>, IDoubleConvertible<byte>, IIntConvertible<byte>
		{
			public byte Negate(byte a) { return (byte)(-a); }
			public byte Add(byte a, byte b) { return (byte)(a + b); }
			public byte Subtract(byte a, byte b) { return (byte)(a - b); }
			public byte RevSubtract(byte a, byte b) { return (byte)(b - a); }
			public byte Mul(byte a, byte b) { return (byte)(a * b); }
			public byte Divide(byte a, byte b) { return (byte)(a / b); }
			public byte RevDivide(byte a, byte b) { return (byte)(b / a); }
			public byte Pow(byte a, byte b) { return (byte)System.Math.Pow(a, b); }
			public byte RevPow(byte a, byte b) { return (byte)System.Math.Pow(b, a); }
			public byte Min(byte a, byte b) { return System.Math.Min(a, b); }
			public byte Max(byte a, byte b) { return System.Math.Max(a, b); }
			public byte Less(byte a, byte b) { return (byte)(a < b ? 1 : 0); }
			public byte Greater(byte a, byte b) { return (byte)(a > b ? 1 : 0); }
			public byte Le(byte a, byte b) { return (byte)(a <= b ? 1 : 0); }
			public byte Ge(byte a, byte b) { return (byte)(a >= b ? 1 : 0); }
			public byte Equal(byte a, byte b) { return (byte)(a == b ? 1 : 0); }
			public byte NotEqual(byte a, byte b) { return (byte)(a != b ? 1 : 0); }
			public double ToDouble(byte a) { return a; }
			public Quasar.Computations.Math.Complex ToComplex(byte a) { return new Quasar.Computations.Math.Complex(a); }
			public Quasar.Computations.Math.FltComplex ToFltComplex(byte a) { return new Quasar.Computations.Math.FltComplex(a); }
			public byte FromDouble(double a) { return (byte)a; }
			public QValue ToQValue(byte a) { return new QValue(a); }
			public byte FromQValue(QValue a) { return (byte)a.ToInt(); }
			public int ToInt(byte a) { return a; }
			/// <summary>
			/// FromInt keeps the low 8 bits, so FromInt(-1) is 255 and FromInt(256) is 0.
			/// </summary>
			public byte FromInt(int a) { return (byte)a; }
			public byte LogAnd(byte a, byte b) { return a != 0 && b != 0 ? (byte)1 : (byte)0; }
			public byte LogOr(byte a, byte b) { return a != 0 || b != 0 ? (byte)1 : (byte)0; }
			public byte LogNot(byte a) { return a == 0 ? (byte)1 : (byte)0; }
			public Quasar.Computations.Math.Complex Add(byte a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) + b; }
			public Quasar.Computations.Math.Complex Subtract(byte a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) - b; }
			public Quasar.Computations.Math.Complex RevSubtract(byte a, Quasar.Computations.Math.Complex b) { return b - a; }
			public Quasar.Computations.Math.Complex Mul(byte a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a) * b; }
			public Quasar.Computations.Math.Complex Divide(byte a, Quasar.Computations.Math.Complex b) { return a / b; }
			public Quasar.Computations.Math.Complex RevDivide(byte a, Quasar.Computations.Math.Complex b) { return b / a; }
			public Quasar.Computations.Math.Complex Pow(byte a, Quasar.Computations.Math.Complex b) { return Math2.Pow(new Quasar.Computations.Math.Complex(a), b); }
			public Quasar.Computations.Math.Complex RevPow(byte a, Quasar.Computations.Math.Complex b) { return Math2.Pow(b, new Quasar.Computations.Math.Complex(a)); }
			public Quasar.Computations.Math.Complex Equal(byte a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) == b ? 1 : 0); }
			public Quasar.Computations.Math.Complex NotEqual(byte a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(new Quasar.Computations.Math.Complex(a) != b ? 1 : 0); }
			public Quasar.Computations.Math.FltComplex Add(byte a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) + b; }
			public Quasar.Computations.Math.FltComplex Subtract(byte a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) - b; }
			public Quasar.Computations.Math.FltComplex RevSubtract(byte a, Quasar.Computations.Math.FltComplex b) { return b - a; }
			public Quasar.Computations.Math.FltComplex Mul(byte a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a) * b; }
			public Quasar.Computations.Math.FltComplex Divide(byte a, Quasar.Computations.Math.FltComplex b) { return a / b; }
			public Quasar.Computations.Math.FltComplex RevDivide(byte a, Quasar.Computations.Math.FltComplex b) { return b / a; }
			public Quasar.Computations.Math.FltComplex Pow(byte a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a), (Quasar.Computations.Math.Complex)b); }
			public Quasar.Computations.Math.FltComplex RevPow(byte a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)b, (Quasar.Computations.Math.Complex)new Quasar.Computations.Math.FltComplex(a)); }
			public Quasar.Computations.Math.FltComplex Equal(byte a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) == b ? 1f : 0f); }
			public Quasar.Computations.Math.FltComplex NotEqual(byte a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(new Quasar.Computations.Math.FltComplex(a) != b ? 1f : 0f); }
		}

		/// <summary>
		/// QValue conversion for typed objects held by reference: ToQValue calls CoreLibrary.Addref
		/// on the object before returning it as a QValue, and FromQValue casts the stored value
		/// back without adding a reference.
		/// </summary>
		public struct TypedObjectPtr<T>: IQValueConvertible<T> where T:QTypedObject
		{
			public QValue ToQValue(T a) { CoreLibrary.Addref(a); return a; }
			public T FromQValue(QValue a) { return (T)(QTypedObject)a.value; }
		}

		/// <summary>
		/// QValue conversion for typed objects held as raw .NET values. ToQValue looks up the type
		/// info from the value's runtime type and builds a typed object with
		/// CreateInstanceFromRaw(a, true), so a must not be null. FromQValue extracts the raw value
		/// through the object's own type definition.
		/// </summary>
		public struct TypedObject<T>: IQValueConvertible<T>
		{
			public QValue ToQValue(T a)
			{
				var ti = TypedObjectInfo.Get(a.GetType()).GetTypedObjectInfo();
				return ti.CreateInstanceFromRaw(a, true);
			}

			public T FromQValue(QValue a)
			{
				var obj = (QTypedObject)a.value;
				// A QValue whose value is null gives default(T) instead of reaching getRaw.
				if (obj == null)
					return default(T);

				return (T)obj.TypeInfo.typedObjectDef.getRaw(obj);
			}
		}

		/// <summary>
		/// Converts CPU and CUDA matrices to and from QValue, with ToQValue calling
		/// CoreLibrary.Addref first. The CuMatrix FromQValue is an explicit interface
		/// implementation because C# cannot overload two FromQValue methods on return type alone.
		/// </summary>
		public struct Matrix: IQValueConvertible<Quasar.Computations.Math.Matrix>, IQValueConvertible<Quasar.Computations.CUDA.CuMatrix>
		{
			public QValue ToQValue(Quasar.Computations.Math.Matrix a) { CoreLibrary.Addref(a); return a; }
			public Quasar.Computations.Math.Matrix FromQValue(QValue a) { return (Quasar.Computations.Math.Matrix)a.value; }
			public QValue ToQValue(Quasar.Computations.CUDA.CuMatrix a) { CoreLibrary.Addref(a); return a; }
			Quasar.Computations.CUDA.CuMatrix IQValueConvertible<Quasar.Computations.CUDA.CuMatrix>.FromQValue(QValue a) { return (Quasar.Computations.CUDA.CuMatrix)a.value; }
		}

		/// <summary>
		/// Same scheme as Matrix for complex matrices and their CUDA form.
		/// </summary>
		public struct ComplexMatrix: IQValueConvertible<Quasar.Computations.Math.ComplexMatrix>, IQValueConvertible<Quasar.Computations.CUDA.CuComplexMatrix>
		{
			public QValue ToQValue(Quasar.Computations.Math.ComplexMatrix a) { CoreLibrary.Addref(a); return a; }
			public Quasar.Computations.Math.ComplexMatrix FromQValue(QValue a) { return (Quasar.Computations.Math.ComplexMatrix)a.value; }
			public QValue ToQValue(Quasar.Computations.CUDA.CuComplexMatrix a) { CoreLibrary.Addref(a); return a; }
			Quasar.Computations.CUDA.CuComplexMatrix IQValueConvertible<Quasar.Computations.CUDA.CuComplexMatrix>.FromQValue(QValue a) { return (Quasar.Computations.CUDA.CuComplexMatrix)a.value; }
		}

		/// <summary>
		/// Identity conversion for QValue; ToQValue still calls CoreLibrary.Addref, FromQValue does
		/// not.
		/// </summary>
		public struct Value: IQValueConvertible<QValue>
		{
			public QValue ToQValue(QValue a) { CoreLibrary.Addref(a); return a; }
			public QValue FromQValue(QValue a) { return a; }
		}

		/// <summary>
		/// Same scheme as Matrix for remote objects and their proxies.
		/// </summary>
		public struct RemoteObj: IQValueConvertible<Quasar.Remoting.QRemoteObj>, IQValueConvertible<Quasar.Remoting.QRemoteObjProxy>
		{
			public QValue ToQValue(Quasar.Remoting.QRemoteObj a) { CoreLibrary.Addref(a); return a; }
			public Quasar.Remoting.QRemoteObj FromQValue(QValue a) { return (Quasar.Remoting.QRemoteObj)a.value; }
			public QValue ToQValue(Quasar.Remoting.QRemoteObjProxy a) { CoreLibrary.Addref(a); return a; }
			Quasar.Remoting.QRemoteObjProxy IQValueConvertible<Quasar.Remoting.QRemoteObjProxy>.FromQValue(QValue a) { return (Quasar.Remoting.QRemoteObjProxy)a.value; }
		}

		public struct LambdaExpression: IQValueConvertible<QLambdaExpression>
		{
			/// <summary>
			/// Adds a reference through the lambda's own Addref before returning it; a null
			/// argument throws NullReferenceException, unlike UntypedObject, which skips null.
			/// </summary>
			public QValue ToQValue(QLambdaExpression a) { a.Addref(); return a; }
			public QLambdaExpression FromQValue(QValue a) { return (QLambdaExpression)a.value; }
		}

		public struct UntypedObject<T>: IQValueConvertible<T> where T:QObject
		{
			/// <summary>
			/// Addref is called only for a non-null object; null is returned as a QValue unchanged.
			/// </summary>
			public QValue ToQValue(T a) { if (a != null) a.Addref(); return a; }
			public T FromQValue(QValue a) { return (T)(QObject)a.value; }
		}

		/// <summary>
		/// Wraps strings in a new QValue without reference counting; FromQValue casts the stored
		/// value, which throws InvalidCastException for anything but a string or null.
		/// </summary>
		public struct String: IQValueConvertible<System.String>
		{
			public QValue ToQValue(System.String a) { return new QValue(a); }
			public System.String FromQValue(QValue a) { return (System.String)a.value; }
		}

		/// <summary>
		/// Calculator for double-precision complex elements. Equal and NotEqual compare real and
		/// imaginary parts exactly and return Complex 1 or 0, so two values of 1 + 2i give 1 for
		/// Equal. Pow uses Math2.Pow, and RevPow(a, b) computes b to the power a.
		/// </summary>
		public struct Complex: IComplexCalculator<Quasar.Computations.Math.Complex>, IQValueConvertible<Quasar.Computations.Math.Complex>, IComplexConvertible<Quasar.Computations.Math.Complex>
		{
			public Quasar.Computations.Math.Complex Conjugate(Quasar.Computations.Math.Complex r) { return r.conjugate; }
			public double Real(Quasar.Computations.Math.Complex a) { return a.re; }
			public double Imag(Quasar.Computations.Math.Complex a) { return a.im; }
			public QValue ToQValue(Quasar.Computations.Math.Complex a) { return new QValue(a); }
			public Quasar.Computations.Math.Complex FromQValue(QValue a) { return (Quasar.Computations.Math.Complex)a.value; }
			public Quasar.Computations.Math.Complex FromComplex(Quasar.Computations.Math.Complex c) { return c; }
			public Quasar.Computations.Math.Complex ToComplex(Quasar.Computations.Math.Complex c) { return c; }
			/// <summary>
			/// FromDouble builds the complex value through the single-argument Complex constructor.
			/// </summary>
			public Quasar.Computations.Math.Complex FromDouble(double a) { return new Quasar.Computations.Math.Complex(a); }
			public Quasar.Computations.Math.Complex Negate(Quasar.Computations.Math.Complex a) { return -a; }
			public Quasar.Computations.Math.Complex Add(Quasar.Computations.Math.Complex a, Quasar.Computations.Math.Complex b) { return a + b; }
			public Quasar.Computations.Math.Complex Subtract(Quasar.Computations.Math.Complex a, Quasar.Computations.Math.Complex b) { return a - b; }
			public Quasar.Computations.Math.Complex RevSubtract(Quasar.Computations.Math.Complex a, Quasar.Computations.Math.Complex b) { return b - a; }
			public Quasar.Computations.Math.Complex Mul(Quasar.Computations.Math.Complex a, Quasar.Computations.Math.Complex b) { return a * b; }
			public Quasar.Computations.Math.Complex Divide(Quasar.Computations.Math.Complex a, Quasar.Computations.Math.Complex b) { return a / b; }
			public Quasar.Computations.Math.Complex RevDivide(Quasar.Computations.Math.Complex a, Quasar.Computations.Math.Complex b) { return b / a; }
			public Quasar.Computations.Math.Complex Pow(Quasar.Computations.Math.Complex a, Quasar.Computations.Math.Complex b) { return Math2.Pow(a, b); }
			public Quasar.Computations.Math.Complex RevPow(Quasar.Computations.Math.Complex a, Quasar.Computations.Math.Complex b) { return Math2.Pow(b, a); }
			public Quasar.Computations.Math.Complex Equal(Quasar.Computations.Math.Complex a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a.re == b.re && a.im == b.im ? 1 : 0); }
			public Quasar.Computations.Math.Complex NotEqual(Quasar.Computations.Math.Complex a, Quasar.Computations.Math.Complex b) { return new Quasar.Computations.Math.Complex(a.re != b.re || a.im != b.im ? 1 : 0); }
		}

		/// <summary>
		/// Calculator for single-precision complex elements. Pow and RevPow widen both operands to
		/// Complex, compute with Math2.Pow and narrow back, FromComplex narrows each part to float,
		/// and Real and Imag widen them to double.
		/// </summary>
		public struct FltComplex: IComplexCalculator<Quasar.Computations.Math.FltComplex>, IQValueConvertible<Quasar.Computations.Math.FltComplex>, IComplexConvertible<Quasar.Computations.Math.FltComplex>
		{
			public Quasar.Computations.Math.FltComplex Conjugate(Quasar.Computations.Math.FltComplex r) { return r.conjugate; }
			public double Real(Quasar.Computations.Math.FltComplex a) { return a.re; }
			public double Imag(Quasar.Computations.Math.FltComplex a) { return a.im; }
			public QValue ToQValue(Quasar.Computations.Math.FltComplex a) { return new QValue(a); }
			/// <summary>
			/// FromQValue reads the stored value as a Complex and narrows it, so the QValue has to
			/// hold a Complex here.
			/// </summary>
			public Quasar.Computations.Math.FltComplex FromQValue(QValue a) { return (Quasar.Computations.Math.FltComplex)(Quasar.Computations.Math.Complex)a.value; }
			public Quasar.Computations.Math.FltComplex FromComplex(Quasar.Computations.Math.Complex c) { return new Quasar.Computations.Math.FltComplex((float)c.re, (float)c.im); }
			public Quasar.Computations.Math.Complex ToComplex(Quasar.Computations.Math.FltComplex c) { return (Quasar.Computations.Math.Complex)c; }
			public Quasar.Computations.Math.FltComplex FromDouble(double a) { return new Quasar.Computations.Math.FltComplex((float)a); }
			public Quasar.Computations.Math.FltComplex Negate(Quasar.Computations.Math.FltComplex a) { return -a; }
			public Quasar.Computations.Math.FltComplex Add(Quasar.Computations.Math.FltComplex a, Quasar.Computations.Math.FltComplex b) { return a + b; }
			public Quasar.Computations.Math.FltComplex Subtract(Quasar.Computations.Math.FltComplex a, Quasar.Computations.Math.FltComplex b) { return a - b; }
			public Quasar.Computations.Math.FltComplex RevSubtract(Quasar.Computations.Math.FltComplex a, Quasar.Computations.Math.FltComplex b) { return b - a; }
			public Quasar.Computations.Math.FltComplex Mul(Quasar.Computations.Math.FltComplex a, Quasar.Computations.Math.FltComplex b) { return a * b; }
			public Quasar.Computations.Math.FltComplex Divide(Quasar.Computations.Math.FltComplex a, Quasar.Computations.Math.FltComplex b) { return a / b; }
			public Quasar.Computations.Math.FltComplex RevDivide(Quasar.Computations.Math.FltComplex a, Quasar.Computations.Math.FltComplex b) { return b / a; }
			public Quasar.Computations.Math.FltComplex Pow(Quasar.Computations.Math.FltComplex a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)a, (Quasar.Computations.Math.Complex)b); }
			public Quasar.Computations.Math.FltComplex RevPow(Quasar.Computations.Math.FltComplex a, Quasar.Computations.Math.FltComplex b) { return (Quasar.Computations.Math.FltComplex)Math2.Pow((Quasar.Computations.Math.Complex)b, (Quasar.Computations.Math.Complex)a); }
			public Quasar.Computations.Math.FltComplex Equal(Quasar.Computations.Math.FltComplex a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a.re == b.re && a.im == b.im ? 1 : 0); }
			public Quasar.Computations.Math.FltComplex NotEqual(Quasar.Computations.Math.FltComplex a, Quasar.Computations.Math.FltComplex b) { return new Quasar.Computations.Math.FltComplex(a.re != b.re || a.im != b.im ? 1 : 0); }
		}
	}
}
