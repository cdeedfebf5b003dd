/*
 * Implements IMatrixFactory by passing each request on to a Math.Matrix or Math.ComplexMatrix
 * constructor or static builder, without holding any state between calls. Real matrices come from
 * element arrays, from an element type plus dimensions, or from builders for linspace, zeros,
 * ones, constants, identity and random values. Complex matrices built from real ones map float to
 * FltComplex and double to Complex, then fill each element through a per-index callback that reads
 * the source matrices.
 */
using System;

namespace Quasar.Computations
{
	public class DefaultMatrixFactory : IMatrixFactory
	{
		public DefaultMatrixFactory()
		{
		}

		public Type MatrixType
		{
			get
			{
				return typeof(Math.Matrix);
			}
		}

		public Type ComplexMatrixType
		{
			get
			{
				return typeof(Math.ComplexMatrix);
			}
		}

		public Math.Matrix New(AllocationFlags flags, Array elems, params int[] dims)
		{
			return new Math.Matrix(elems, dims);
		}

		/// <summary>
		/// The element type is the runtime element type of the array, so both double[] and
		/// double[,] give double.
		/// </summary>
		public Math.Matrix New(AllocationFlags flags, Array elems, ElemMaxDims elemMaxDims, params int[] dims)
		{
			return new Math.Matrix(elems.GetType().GetElementType(), elems, elemMaxDims, dims);
		}

		public Math.ComplexMatrix Complex(AllocationFlags flags, Array elems, params int[] dims)
		{
			return new Math.ComplexMatrix(elems, dims);
		}

		public Math.Matrix Alloc(AllocationFlags flags, Type elemType, params int[] dims)
		{
			return new Math.Matrix(elemType, dims);
		}

		public Math.Matrix Alloc(AllocationFlags flags, Type elemType, ElemMaxDims elemMaxDims, params int[] dims)
		{
			return new Math.Matrix(elemType, elemMaxDims, dims);
		}

		public Math.ComplexMatrix CAlloc(AllocationFlags flags, Type elemType, params int[] dims)
		{
			return new Math.ComplexMatrix(elemType, dims);
		}

		public Math.Matrix Linspace(AllocationFlags flags, Type elemType, double start, double end, int count)
		{
			// The Linspace values are wrapped as a row matrix of one row, so count 5 gives
			// dimensions 1 by 5.
			return new Math.Matrix(Math.Matrix.Linspace(elemType, start, end, count), 1, count);
		}

		public Math.Matrix Zeros(AllocationFlags flags, Type elemType, params int[] dims)
		{
			// Without an explicit ElemMaxDims this overload passes ElemMaxDims.None.
			return Math.Matrix.Zeros(elemType, ElemMaxDims.None, dims);
		}

		public Math.Matrix Zeros(AllocationFlags flags, Type elemType, ElemMaxDims elemMaxDims, params int[] dims)
		{
			return Math.Matrix.Zeros(elemType, elemMaxDims, dims);
		}

		public Math.Matrix Ones(AllocationFlags flags, Type elemType, params int[] dims)
		{
			return Math.Matrix.Ones(elemType, dims);
		}

		public Math.Matrix ConstantMatrix(AllocationFlags flags, Type elemType, double value, params int[] dims)
		{
			return Math.Matrix.ConstantMatrix(elemType, value, dims);
		}

		public Math.Matrix IdentityMatrix(AllocationFlags flags, Type elemType, int rows)
		{
			return Math.Matrix.IdentityMatrix(elemType, rows);
		}

		public Math.Matrix Rand(AllocationFlags flags, Type elemType, params int[] dims)
		{
			return Math.Matrix.Rand(elemType, dims);
		}

		public Math.Matrix Randn(AllocationFlags flags, Type elemType, params int[] dims)
		{
			return Math.Matrix.Randn(elemType, dims);
		}

		/// <summary>
		/// Only float and double have complex counterparts, so any other type, such as int, throws
		/// NotSupportedException.
		/// </summary>
		public static Type ComplexElemType(Type t)
		{
			if (t == typeof(float))
				return typeof(Math.FltComplex);
			if (t == typeof(double))
				return typeof(Math.Complex);
			throw new NotSupportedException();
		}

		public Math.ComplexMatrix Complex(Math.Matrix re)
		{
			// BeginRead is called before construction because the callback reads re at each index
			// it is given.
			re.BeginRead();
			return new Math.ComplexMatrix(ComplexElemType(re.elemType), re.dims, new Math.ComplexMatrix.InitFunction<Math.Complex>((int[] ind) => { return new Math.Complex(re[ind]); }));
		}

		public Math.ComplexMatrix Complex(Math.Matrix re, Math.Matrix im)
		{
			re.BeginRead();
			im.BeginRead();
			// Dimensions and element type come from re alone, and im is read at the same indices,
			// so im is expected to have re's shape.
			return new Math.ComplexMatrix(ComplexElemType(re.elemType), re.dims, new Math.ComplexMatrix.InitFunction<Math.Complex>((int[] ind) => { return new Math.Complex(re[ind], im[ind]); }));
		}

		public Math.ComplexMatrix ConstantComplexMatrix(AllocationFlags flags, Type elemType, Math.Complex value, params int[] dims)
		{
			return Math.ComplexMatrix.ConstantMatrix(elemType, value, dims);
		}
	}
}
