/*
 * Provides built-in functions of the Quasar language: transpose, imag, whole and per-dimension
 * sums, products, minima, maxima and means, cumulative operations, linspace, copies, squeeze and
 * the kernel-only shared-memory stubs. Most functions switch on the runtime type of the QValue
 * argument, hand matrix work to Matrix or ComplexMatrix methods, return scalars unchanged and
 * throw NotSupportedException for other types. The object reductions walk every member through
 * RecursiveObjectOperation and fold each member's result into an accumulator using the shared
 * evaluation stack, so the engine's own operator dispatch combines values of mixed types. dotprod
 * and mean also build their results through stack operations. The attributes carry flags and
 * type-speculator names that the compiler reads.
 */
#define OPENCL
#define CUDA
#define OPENCL_CPU

using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.Remoting.Messaging;

using Quasar.Compiler;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;

namespace Quasar.Computations
{
	/// <summary>
	/// The Core built-in function library provides basic mathematical functions.
	/// </summary>
	public static partial class CoreLibrary
	{
		//##############################################################################################################
		// transpose
		[ReturnValue(typeof(TypeInference), "transpose_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.UseDynamicKernelMemory)]
		[Description("Function: transpose\n\nTransposes a matrix.\n\n: function y = transpose(r)\n\nNotes:\no For Hermitian transposition, use the function <herm_transpose>\n\nSee also:\n<herm_transpose>\n\n")]
		[Category("Built-in functions")]
		public static QValue transpose(QValue x)
		{
			// A scalar is its own transpose, so it is returned as is; cell matrices take the same
			// Matrix path as real matrices.
			switch (x.type) {
				case QValue.Types.QVT_SCALAR: case QValue.Types.QVT_COMPLEXSCALAR:
					return x;
				case QValue.Types.QVT_MATRIX: case QValue.Types.QVT_CELLMATRIX:
					return (QValue)((Matrix)x.value).Transpose();
				case QValue.Types.QVT_COMPLEXMATRIX:
					// The argument false is passed to the complex transpose; Hermitian
					// transposition is exposed as a separate function, per the Description.
					return (QValue)((ComplexMatrix)x.value).Transpose(false);
				default:
					throw new NotSupportedException(string.Format("transpose: unsupported argument type (got: '{0}')!", x.TypeName));
			}
		}

		//##############################################################################################################
		// imag
		[ReturnValue(typeof(TypeInference), "realimag_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator)]
		[Description("Function: imag\n\nReturns the imaginary part of a complex number / matrix\n\n: function y = imag(c)\n\n")]
		[Category("Built-in functions")]
		public static QValue imag(QValue x)
		{
			switch (x.type)
			{
				case QValue.Types.QVT_SCALAR:
					// A real scalar has no imaginary part, so the result is a new scalar 0.0
					// rather than the input.
					return new QValue(0.0);
				case QValue.Types.QVT_MATRIX:
					// A real matrix yields a zero matrix with the same element type and
					// dimensions, so the result keeps the shape of the input, e.g. a 3x4 input
					// gives a 3x4 zero matrix.
					return (QValue)Factory.Zeros(AllocationFlags.None, ((Matrix)x.value).elemType, ((Matrix)x.value).dims);
				case QValue.Types.QVT_COMPLEXSCALAR:
					return new QValue(((Complex)x.value).im);
				case QValue.Types.QVT_COMPLEXMATRIX:
					return (QValue)((ComplexMatrix)x.value).ImagPart();
				case QValue.Types.QVT_CELLMATRIX:
					// The callback runs once per cell: it pops one element from the shared
					// evaluation stack, pushes imag of that element (recursing into nested cells)
					// and disposes the popped input, so each call leaves one value in place of the
					// one it took.
					return RecursiveCellMatrixOperation(() => {
						IComputationEngine engine = ComputationEngine;
						QValue arg = engine.EvaluationStack.Pop();
						engine.EvaluationStack.Push(CoreLibrary.imag(arg));
						arg.Dispose();
					}, "imag", x);
				default:
					throw new NotSupportedException(string.Format("imag: unsupported argument type (got: '{0}')!", x.TypeName));
			}
		}

		//##############################################################################################################
		// sum
		[ReturnValue(typeof(TypeInference), "prodsum_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator)]
		[Description("Function: sum\n\nComputes the sum of all elements of a matrix (along all dimensions)\n\n: function y = sum(c)\n\n")]
		[Category("Built-in functions")]
		public static QValue sum(QValue a)
		{
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_COMPLEXSCALAR:
					return a;
				case QValue.Types.QVT_MATRIX:
					return new QValue(((Matrix)a.value).Sum());
				case QValue.Types.QVT_COMPLEXMATRIX:
					return new QValue(((ComplexMatrix)a.value).Sum());
				case QValue.Types.QVT_UNTYPEDOBJECT:
				case QValue.Types.QVT_TYPEDOBJECT:
					{
						// The accumulator starts at 0.0, the additive identity, so an object with
						// no members sums to 0.
						QValue Accum = (QValue)0.0;
						RecursiveObjectOperation(() => {
							IEvaluationStack eval_stack = ComputationEngine.EvaluationStack;

							// PopValue takes the member that RecursiveObjectOperation placed on
							// the stack; summing it recursively also flattens nested objects and
							// matrices to a single value.
							QValue item = eval_stack.PopValue();
							QValue result = CoreLibrary.sum(item);

							// The first push leaves the member's result on the stack as the
							// callback's output, while the next two pushes are the operands of
							// OP_ADD. Example: members 2 and [1,2,3] give Accum 0+2=2, then 2+6=8.
							eval_stack.PushValue(result);
							eval_stack.Push(Accum);
							eval_stack.PushRef(result);
							eval_stack.Process(OperatorTypes.OP_ADD);
							// OP_ADD replaces its two operands with their sum, which is popped
							// back into Accum so the next member adds onto it.
							Accum = eval_stack.PopValue();

							item.Dispose();
						}, "sum", a).Dispose();
					return Accum;
				}
				default:
					throw new NotSupportedException(string.Format("sum: unsupported argument type (got: '{0}')!", a.TypeName));
			}
		}

		//##############################################################################################################
		// sum (along dimension)
		[ReturnValue(typeof(TypeInference), "prodsum_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator)]
		[Description("Function: sum\n\nComputes the sum of all elements of a matrix, along the specified dimension d=0,1,2\n\n: function y = sum(c, d)\n\n")]
		[Category("Built-in functions")]
		public static QValue sum(QValue a, QValue dim)
		{
			// Unlike the one-argument sum, object and cell types are not handled here and throw.
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_COMPLEXSCALAR:
					// A scalar is returned unchanged whatever dimension is requested.
					return a;
				case QValue.Types.QVT_MATRIX:
					// The dimension is converted with ToInt and passed on without checks here, so
					// its range is enforced, if at all, by Matrix.Sum.
					return (QValue)((Matrix)a.value).Sum(dim.ToInt());
				case QValue.Types.QVT_COMPLEXMATRIX:
					return (QValue)((ComplexMatrix)a.value).Sum(dim.ToInt());
				default:
					throw new NotSupportedException(string.Format("sum: type of argument 1 is not supported (got: '{0}')!", a.TypeName));
			}
		}

		//##############################################################################################################
		// dotprod
		[ReturnValue(typeof(TypeInference), "dotprod_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable)]
		[Description(@"Function: dotprod

 Computes the dot product between two vectors

 : function z = dotprod(x, y)

 Remarks:
 The dotprod function is available as a built-in function inside
 __kernel__ or __device__ functions. The following definition is
 necessary to ensure that 'dotprod' can also be used in regular
 functions.")]
		[Category("Built-in functions")]
		public static QValue dotprod(QValue a, QValue b)
		{
			// Both vectors are pushed by reference, so the stack operation reads them in place.
			IEvaluationStack eval_stack = CoreLibrary.ComputationEngine.EvaluationStack;
			eval_stack.PushRef(a);
			eval_stack.PushRef(b);
			// Pointwise multiplication followed by a call to "sum" by name gives the dot product,
			// e.g. [1,2,3] and [4,5,6] give [4,10,18], then 32.
			eval_stack.Process(OperatorTypes.OP_PW_MULTIPLY);
			// Calling sum through FunctionCall lets the engine pick the overload for whatever type
			// the product has.
			eval_stack.FunctionCall("sum", 1);
			return eval_stack.Pop();
		}

		//##############################################################################################################
		// cumsum, cumprod, cummin, cummax
		private static int LastDim(QValue arg)
		{
			// Returns the index of the last dimension whose size is not 1, e.g. dims [1,5] give 1
			// and [4,1] give 0; when every dimension is 1, FindLastIndex returns -1.
			switch (arg.type)
			{
				case QValue.Types.QVT_MATRIX:
				case QValue.Types.QVT_CELLMATRIX:
					return Array.FindLastIndex(((Matrix)arg).dims, (d) => d!=1);
				case QValue.Types.QVT_COMPLEXMATRIX:
					return Array.FindLastIndex(((ComplexMatrix)arg).dims, (d) => d != 1);
				default:
					// Scalars reach this branch, so the one-argument cumsum, cumprod, cummin and
					// cummax throw for scalar input, while their two-argument forms return scalars
					// unchanged.
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Defaults the dimension to the last non-singleton one via LastDim, so a row vector
		/// [1,2,3] is accumulated along its length, giving [1,3,6].
		/// </summary>
		[Function(BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.HintNonParallelizable), ReturnValue(typeof(TypeInference), "cumsumprod_speculator"), Description("Function: cumsum\n\nComputes the cumulative sum of all elements of a matrix along the last dimension\n\n: function y = cumsum(c)\n\n"), Category("Built-in functions")]
		public static QValue cumsum(QValue a)
		{ return cumsum(a, (QValue)LastDim(a)); }

		[Function(BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.HintNonParallelizable), ReturnValue(typeof(TypeInference), "cumsumprod_speculator"), Description("Function: cumsum\n\nComputes the cumulative sum of all elements of a matrix along the specified dimension\n\n: function y = cumsum(c, dim)\n\n"), Category("Built-in functions")]
		public static QValue cumsum(QValue a, QValue b)
		{
			// The dimension b is converted with an explicit int cast; a scalar a is returned
			// before b is used.
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_COMPLEXSCALAR:
					return a;
				case QValue.Types.QVT_MATRIX:
					return (QValue)((Matrix)a.value).Cumsum((int)b);
				case QValue.Types.QVT_COMPLEXMATRIX:
					return (QValue)((ComplexMatrix)a.value).Cumsum((int)b);
				default:
					throw new NotSupportedException(string.Format("cumsum: unsupported argument type (got: '{0}')!", a.TypeName));
			}
		}

		/// <summary>
		/// Same default dimension rule as cumsum, e.g. [1,2,3,4] gives [1,2,6,24].
		/// </summary>
		[Function(BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.HintNonParallelizable), ReturnValue(typeof(TypeInference), "cumsumprod_speculator"), Description("Function: cumprod\n\nComputes the cumulative product of all elements of a matrix (along the last non-singleton dimension)\n\n: function y = cumprod(c)\n\n"), Category("Built-in functions")]
		public static QValue cumprod(QValue a)
		{ return cumprod(a, (QValue)LastDim(a)); }

		[Function(BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.HintNonParallelizable), ReturnValue(typeof(TypeInference), "cumsumprod_speculator"), Description("Function: cumprod\n\nComputes the cumulative product of all elements of a matrix along the specified dimension\n\n: function y = cumprod(c, dim)\n\n"), Category("Built-in functions")]
		public static QValue cumprod(QValue a, QValue b)
		{
			// Complex matrices are supported here, as in cumsum, unlike cummin and cummax.
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR: case QValue.Types.QVT_COMPLEXSCALAR:
					return a;
				case QValue.Types.QVT_MATRIX:
					return (QValue)((Matrix)a.value).Cumprod((int)b);
				case QValue.Types.QVT_COMPLEXMATRIX:
					return (QValue)((ComplexMatrix)a.value).Cumprod((int)b);
				default:
					throw new NotSupportedException(string.Format("cumprod: unsupported argument type (got: '{0}')!", a.TypeName));
			}
		}

		/// <summary>
		/// Uses the last non-singleton dimension as the default, e.g. [3,1,2] gives [3,1,1].
		/// </summary>
		[Function(BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.HintNonParallelizable), ReturnValue(typeof(TypeInference), "cumsumprod_speculator"), Description("Function: cummin\n\nComputes the cumulative minimum of all elements of a matrix (along the last non-singleton dimension)\n\n: function y = cummin(c)\n\n"), Category("Built-in functions")]
		public static QValue cummin(QValue a)
		{ return cummin(a, (QValue)LastDim(a)); }

		[Function(BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.HintNonParallelizable), ReturnValue(typeof(TypeInference), "cumsumprod_speculator"), Description("Function: cummin\n\nComputes the cumulative minimum of all elements of a matrix along the specified dimension\n\n: function y = cummin(c, dim)\n\n"), Category("Built-in functions")]
		public static QValue cummin(QValue a, QValue b)
		{
			// Only real matrices are accumulated; complex matrices fall to the default branch and
			// throw.
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_COMPLEXSCALAR:
					return a;
				case QValue.Types.QVT_MATRIX:
					return (QValue)((Matrix)a.value).Cummin((int)b);
				default:
					throw new NotSupportedException(string.Format("cummin: unsupported argument type (got: '{0}')!", a.TypeName));
			}
		}

		/// <summary>
		/// Uses the last non-singleton dimension as the default, e.g. [1,3,2] gives [1,3,3].
		/// </summary>
		[Function(BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.HintNonParallelizable), ReturnValue(typeof(TypeInference), "cumsumprod_speculator"), Description("Function: cummax\n\nComputes the cumulative maximum of all elements of a matrix (along the last non-singleton dimension)\n\n: function y = cummax(c)\n\n"), Category("Built-in functions")]
		public static QValue cummax(QValue a)
		{ return cummax(a, (QValue)LastDim(a)); }

		[Function(BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.HintNonParallelizable), ReturnValue(typeof(TypeInference), "cumsumprod_speculator"), Description("Function: cummax\n\nComputes the cumulative maximum of all elements of a matrix along the specified dimension\n\n: function y = cummax(c, dim)\n\n"), Category("Built-in functions")]
		public static QValue cummax(QValue a, QValue b)
		{
			// As with cummin, a complex matrix is rejected with NotSupportedException.
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_COMPLEXSCALAR:
					return a;
				case QValue.Types.QVT_MATRIX:
					return (QValue)((Matrix)a.value).Cummax((int)b);
				default:
					throw new NotSupportedException(string.Format("cummax: unsupported argument type (got: '{0}')!", a.TypeName));
			}
		}

		//##############################################################################################################
		// prod
		[ReturnValue(typeof(TypeInference), "prodsum_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator)]
		[Description("Function: prod\n\nComputes the product of all elements of a matrix (along all dimensions)\n\n: function y = prod(c)\n\n")]
		[Category("Built-in functions")]
		public static QValue prod(QValue a)
		{
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_COMPLEXSCALAR:
					return a;
				case QValue.Types.QVT_MATRIX:
					return new QValue(((Matrix)a.value).Prod());
				case QValue.Types.QVT_COMPLEXMATRIX:
					return new QValue(((ComplexMatrix)a.value).Prod());
				case QValue.Types.QVT_UNTYPEDOBJECT:
				case QValue.Types.QVT_TYPEDOBJECT:
					{
						// The accumulator starts at 1.0, the multiplicative identity, so an object
						// with no members gives 1.
						QValue Accum = (QValue)1.0;
						RecursiveObjectOperation(() => {
							IEvaluationStack eval_stack = ComputationEngine.EvaluationStack;

							QValue item = eval_stack.PopValue();
							QValue result = CoreLibrary.prod(item);

							// Same stack protocol as sum: the member result stays as the
							// callback's output and OP_MULTIPLY combines the accumulator with it,
							// e.g. members 2 and [3,4] give 1*2=2, then 2*12=24.
							eval_stack.PushValue(result);
							eval_stack.Push(Accum);
							eval_stack.PushRef(result);
							eval_stack.Process(OperatorTypes.OP_MULTIPLY);
							Accum = eval_stack.PopValue();

							item.Dispose();
						}, "prod", a).Dispose();
						// Only Accum is returned; the per-member results collected by
						// RecursiveObjectOperation were disposed just above.
						return Accum;
					}
				default:
					throw new NotSupportedException(string.Format("prod: unsupported argument type (got: '{0}')!", a.TypeName));
			}
		}

		//##############################################################################################################
		// prod (along dimension)
		[ReturnValue(typeof(TypeInference), "prodsum_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator)]
		[Description("Function: prod\n\nComputes the product of all elements of a matrix, along the specified dimension d=0,1,2\n\n: function y = prod(c)\n\n")]
		[Category("Built-in functions")]
		public static QValue prod(QValue a, QValue dim)
		{
			// Like sum(a, dim), objects and cell matrices are not handled and throw.
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_COMPLEXSCALAR:
					return a;
				case QValue.Types.QVT_MATRIX:
					// The dimension goes to Matrix.Prod as an int from ToInt without checks here.
					return (QValue)((Matrix)a.value).Prod(dim.ToInt());
				case QValue.Types.QVT_COMPLEXMATRIX:
					return (QValue)((ComplexMatrix)a.value).Prod(dim.ToInt());
				default:
					throw new NotSupportedException(string.Format("prod: unsupported argument type (got: '{0}')!", a.TypeName));
			}
		}

		//##############################################################################################################
		// min
		[ReturnValue(typeof(TypeInference), "minmax_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.DefineAsReduction)]
		[Description("Function: min\n\nComputes the minimum value of all elements x. The result is a scalar number.\n\n: function y = min(x)\n\n")]
		[Category("Built-in functions")]
		public static QValue min(QValue a)
		{
			// Complex scalars and complex matrices have no case here and throw, since they have no
			// ordering to reduce over.
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
					return a;
				case QValue.Types.QVT_MATRIX:
					return new QValue(((Matrix)a.value).Minimum());
				case QValue.Types.QVT_UNTYPEDOBJECT:
				case QValue.Types.QVT_TYPEDOBJECT:
				{
					// The accumulator starts at double.MaxValue so the first member's minimum
					// always replaces it; an object with no members returns double.MaxValue.
					QValue Accum = (QValue)double.MaxValue;
					RecursiveObjectOperation(() => {
						IEvaluationStack eval_stack = ComputationEngine.EvaluationStack;

						QValue item = eval_stack.PopValue();
						QValue result = CoreLibrary.min(item);

						eval_stack.PushValue(result);
						eval_stack.Push(Accum);
						eval_stack.PushRef(result);
						// The accumulator and the member's minimum are combined by calling "min"
						// with two arguments through the engine's function dispatch, not through
						// an operator as in sum and prod.
						eval_stack.FunctionCall("min", 2);
						Accum = eval_stack.PopValue();

						item.Dispose();
					}, "min", a).Dispose();
					return Accum;
				}
				default:
					throw new NotSupportedException(string.Format("min: unsupported argument type (got: '{0}')!", a.TypeName));
			}
		}

		//##############################################################################################################
		// mindim
		[ReturnValue(typeof(TypeInference), "prodsum_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.DefineAsReduction)]
		[Description("Function: mindim\n\nComputes the minimum value of a given matrix along a given dimension. The result is a matrix.\n\n: function y = min(x, dim)\n\n")]
		[Category("Built-in functions")]
		public static QValue mindim(QValue a, QValue dim)
		{
			// Only real scalars and real matrices are accepted; a scalar is returned as is for any
			// dimension.
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
					return a;
				case QValue.Types.QVT_MATRIX:
					// The dimension is taken with an explicit int cast and passed to
					// Matrix.Minimum, which returns the per-dimension result as a matrix.
					return new QValue((QValue)((Matrix)a.value).Minimum((int)dim));
				default:
					throw new NotSupportedException(string.Format("mindim: unsupported argument type (got: '{0}')!", a.TypeName));
			}
		}

		//##############################################################################################################
		// max
		[ReturnValue(typeof(TypeInference), "minmax_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.DefineAsReduction)]
		[Description("Function: max\n\nComputes the maximum value of all elements x. The result is a scalar number.\n\n: function y = max(x)\n\n\n")]
		[Category("Built-in functions")]
		public static QValue max(QValue a)
		{
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
					return a;
				case QValue.Types.QVT_MATRIX:
					return new QValue(((Matrix)a.value).Maximum());
				case QValue.Types.QVT_UNTYPEDOBJECT:
				case QValue.Types.QVT_TYPEDOBJECT:
					{
					// In .NET, double.MinValue is the most negative finite double, not the
					// smallest positive one, so it acts as the identity for max; an object with no
					// members returns it.
					QValue Accum = (QValue)double.MinValue;
					RecursiveObjectOperation(() => {
						IEvaluationStack eval_stack = ComputationEngine.EvaluationStack;

						QValue item = eval_stack.PopValue();
						QValue result = CoreLibrary.max(item);

						eval_stack.PushValue(result);
						eval_stack.Push(Accum);
						eval_stack.PushRef(result);
						// Accumulator and member maximum are merged by a two-argument "max" call
						// through function dispatch, e.g. members [1,7] and 5 give 7, then
						// max(7,5)=7.
						eval_stack.FunctionCall("max", 2);
						Accum = eval_stack.PopValue();

						item.Dispose();
					}, "max", a).Dispose();
					return Accum;
				}
				default:
					throw new NotSupportedException(string.Format("max: unsupported argument type (got: '{0}')!", a.TypeName));
			}
		}

		//##############################################################################################################
		// maxdim
		[ReturnValue(typeof(TypeInference), "prodsum_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.DefineAsReduction)]
		[Description("Function: maxdim\n\nComputes the maximum value of a matrix along a given dimension. The result is a matrix.\n\n: function y = mindim(x, dim)\n\n")]
		[Category("Built-in functions")]
		public static QValue maxdim(QValue a, QValue dim)
		{
			// Mirrors mindim: real scalar or real matrix only, with the dimension cast to int.
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
					return a;
				case QValue.Types.QVT_MATRIX:
					return new QValue((QValue)((Matrix)a.value).Maximum((int)dim));
				default:
					throw new NotSupportedException(string.Format("maxdim: unsupported argument type (got: '{0}')!", a.TypeName));
			}
		}

		//##############################################################################################################
		// mean
		[ReturnValue(typeof(TypeInference), "prodsum_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator)]
		[Description("Function: mean\n\nComputes the mean value of all elements x.\n\n: function y = mean(x)\n\n\n")]
		[Category("Built-in functions")]
		public static QValue mean(QValue a)
		{
			// The mean is the total sum divided by the element count, e.g. [2,4,6] gives 12/3 = 4.
			IEvaluationStack eval_stack = ComputationEngine.EvaluationStack;
			QValue sumQ = CoreLibrary.sum(a);
			QValue numelQ = CoreLibrary.numel(a);
			// Both operands are newly computed values pushed with Push; sum must be pushed first
			// because it is the dividend of OP_PW_DIVIDE.
			eval_stack.Push(sumQ);
			eval_stack.Push(numelQ);
			// Pointwise division lets a matrix-valued sum, as from an object of matrices, be
			// divided by the count element by element.
			eval_stack.Process(OperatorTypes.OP_PW_DIVIDE);
			return eval_stack.PopValue();
		}

		//##############################################################################################################
		// mean
		[ReturnValue(typeof(TypeInference), "prodsum_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator)]
		[Description("Function: mean\n\nComputes the mean value of all elements x along dimension d.\n\n: function y = mean(x, d)\n\n\n")]
		[Category("Built-in functions")]
		public static QValue mean(QValue a, QValue b)
		{
			// Divides the sum along dimension b by the size of a along b, e.g. sums [8,12] over a
			// dimension of size 4 give [2,3].
			IEvaluationStack eval_stack = ComputationEngine.EvaluationStack;
			QValue sumQ = CoreLibrary.sum(a, b);
			// size(a, b) supplies the number of elements that were added along b, so both calls
			// must use the same b.
			QValue sizeQ = CoreLibrary.size(a, b);
			eval_stack.Push(sumQ);
			eval_stack.Push(sizeQ);
			eval_stack.Process(OperatorTypes.OP_PW_DIVIDE);
			return eval_stack.PopValue();
		}

		//##############################################################################################################
		// linspace
		[ReturnValue(QValue.Types.QVT_MATRIX, 1)]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.IsLinspaceFunction)]
		[Description("Function: linspace\n\nReturns a linearly spaced vector from a (inclusive) to b (inclusive), containing c elements.\n\n: function y = linspace(a,b,c)\n\n")]
		[Category("Built-in functions")]
		public static QValue linspace(QValue a, QValue b, QValue c)
		{
			// All three arguments must be real scalars; any other combination reaches the throw
			// below.
			if (a.type == QValue.Types.QVT_SCALAR && b.type == QValue.Types.QVT_SCALAR && c.type == QValue.Types.QVT_SCALAR)
			{
				IComputationEngine engine = ComputationEngine;
				// a and b are read as doubles and c is converted with Convert.ToInt32, which
				// rounds to the nearest integer with halves going to even, so 2.5 gives 2. The
				// engine's FltType sets the element type, e.g. (0, 1, 5) gives 0, 0.25, 0.5, 0.75,
				// 1.
				return new QValue { type = QValue.Types.QVT_MATRIX, value = engine.MatrixFactory.Linspace(AllocationFlags.ApplyUserAttributes, engine.FltType, (double)a.value, (double)b.value, Convert.ToInt32(c.value)) };
			}

			throw new NotSupportedException(string.Format("(linspace) expected: scalar arguments (got '{0}', '{1}' and '{2}'", a.TypeName, b.TypeName, c.TypeName));
		}

		//##############################################################################################################
		// copy
		[ReturnValue(typeof(TypeInference), "copy_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.UseDynamicKernelMemory)]
		[Description("Function: copy\n\nReturns a one-level deep copy of the specified variable. This is useful for creating e.g.\na temporary copy of a matrix that can be changed without affecting the original matrix.\nNote: to copy nested objects (such as cell matrices), it can be useful to use the function\n<deepcopy>\n\n: function y = copy(x)\n\nSee also:\n<deepcopy>\n\n\n")]
		[Category("Built-in functions")]
		public static QValue copy(QValue a)
		{
			// The copy is one level deep: containers are duplicated, but what their elements refer
			// to is not copied here.
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR:
				case QValue.Types.QVT_COMPLEXSCALAR:
				case QValue.Types.QVT_STRING:
				case QValue.Types.QVT_LAMBDAEXPRESSION:
					// Scalars, strings and lambda expressions are not duplicated; Retain is called
					// on the argument and the same value is returned.
					a.Retain();
					return a;
				case QValue.Types.QVT_MATRIX:
				case QValue.Types.QVT_CELLMATRIX:
					// Cell matrices take the Matrix copy path, so the cell array is new but the
					// values in its cells are the ones already there.
					return (QValue)((Matrix)a.value).Copy();
				case QValue.Types.QVT_COMPLEXMATRIX:
					return (QValue)((ComplexMatrix)a.value).Copy();
				case QValue.Types.QVT_UNTYPEDOBJECT:
					QObject untypedObject = (QObject)a.value;
					// A null object is passed through as null in a new QValue of the same type
					// instead of calling Copy on it.
					return new QValue(QValue.Types.QVT_UNTYPEDOBJECT, untypedObject == null ? null : untypedObject.Copy());
				case QValue.Types.QVT_TYPEDOBJECT:
					QTypedObject typedObject = (QTypedObject)a.value;
					return new QValue(QValue.Types.QVT_TYPEDOBJECT, typedObject == null ? null : typedObject.Copy());
				default:
					throw new NotSupportedException(string.Format("copy: argument has unsupported type '{0}'!", a.TypeName));
			}
		}

		//##############################################################################################################
		// deepcopy
		[ReturnValue(typeof(TypeInference), "copy_speculator")]
		[Description("Function: deepcopy\n\nPerforms a deep copy of the specified variable, including all the objects it refers to.\n\n: function y = deepcopy(x)\n\nSee also:\n<copy>\n")]
		[Category("Built-in functions")]
		public static QValue deepcopy(QValue a)
		{
			// Scalars and strings are returned without a copy and, unlike copy, without calling
			// Retain.
			switch (a.type)
			{
				case QValue.Types.QVT_SCALAR: case QValue.Types.QVT_COMPLEXSCALAR:
				case QValue.Types.QVT_STRING:
					return a;
				default:
					// Every other type, including matrices, cell matrices, objects and lambdas, is
					// cloned by walking its whole reference graph with a GraphSerializer in Clone
					// mode.
					GraphSerializer serializer = new GraphSerializer(ComputationEngine, GraphSerializer.Modes.Clone);
					return serializer.Process(a);
			}
		}

		//##############################################################################################################
		// squeeze
		[ReturnValue(typeof(TypeInference), "squeeze_speculator")]
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator | BuiltInFunctionFlags.UseDynamicKernelMemory)]
		[Description("Function: squeeze\n\nRemoves singleton dimensions from a matrix variable\n\n: function y = squeeze(x)\n\n")]
		[Category("Built-in functions")]
		public static QValue squeeze(QValue a)
		{
			// Only matrix types are accepted; a scalar has no dimensions to remove and throws
			// here.
			switch (a.type)
			{
				case QValue.Types.QVT_MATRIX: case QValue.Types.QVT_CELLMATRIX:
					return (QValue)((Matrix)a.value).Squeeze();
				case QValue.Types.QVT_COMPLEXMATRIX:
					return (QValue)((ComplexMatrix)a.value).Squeeze();
				default:
					throw new NotSupportedException(string.Format("squeeze: argument has unsupported type '{0}'!", a.TypeName));
			}
		}

		//##############################################################################################################
		private static int[] CvtMtxToIndexList(Matrix dims)
		{
			// Builds one int per element of dims, using the element count numel.
			int[] indices = new int[dims.numel];
			// BeginRead is called on the matrix before its elements are indexed in the loop.
			dims.BeginRead();
			for (int i = 0; i < dims.numel; ++i)
				indices[i] = CoreLibrary.DimensionsToInt(dims[i]);
			// Each element has been converted with DimensionsToInt, e.g. a dims matrix [3,4] gives
			// the int array {3,4}.
			return indices;
		}



		//##############################################################################################################
		// shared
		[Function(BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsAllocationFunction | BuiltInFunctionFlags.IsSharedMemoryAllocationFunction), ReturnValue(typeof(TypeInference), "shared_size_speculator"), Description(@"Function: shared

Allocates *uninitialized* shared memory according to the dimensions x.

: function y = shared(x)

Notes:
o The function <shared> can only be called from kernel/device functions.
o The amount of shared memory is restricted to about 32K. When the maximum
of shared memory is exceeded, an error will be generated.

See also:
<shared_zeros>, <cshared_zeros>

"), Category("Built-in functions")]
		public static QValue shared(params QValue[] a)
		{
			// Reaching this body means the call runs in regular code and always throws; the params
			// signature accepts any argument count, so the error comes at run time, while the
			// attribute flags mark it as a shared-memory allocation for the compiler.
			throw new InvalidOperationException("The function 'shared' can only be called from within kernel/device functions!");
		}

		//##############################################################################################################
		// shared_init
		[Function(BuiltInFunctionFlags.Parallelizable), ReturnValue(QValue.Types.QVT_VOID), Description(@"Function: shared_init

Initializes/resets the shared memory for this kernel. Shared memory is allocated
using a region allocator. `shared_init` resets the free pointer of the allocator.

See also:
<shared>, <shared_zeros>, <cshared_zeros>

"), Category("Built-in functions")]
		public static QValue shared_init(params QValue[] a)
		{
			// Outside kernel or device code this stub always throws, whatever arguments are given.
			throw new InvalidOperationException("The function 'shared_init' can only be called from within kernel/device functions!");
		}
	}
}
