/*
 * Builds CUDA-backed real and complex matrices for the generic matrix factory interface by
 * forwarding each request to CuMatrix or CuComplexMatrix constructors and static builders. Every
 * method that takes allocation flags first passes them through TranslateFlags, which adds flags
 * from the engine's runtime API when ApplyUserAttributes is set. The Complex overloads that wrap
 * existing matrices take no flags and cast their arguments to CuMatrix. The engine given at
 * construction is the only state held.
 */
using System;

using Quasar.Utils;
using Quasar.Computations.Math;

namespace Quasar.Computations.CUDA
{
    public class CuMatrixFactory : IMatrixFactory
    {
        /// <summary>
        /// Read only by TranslateFlags, to fetch the runtime API's allocation flags.
        /// </summary>
        private CuEngine engine;

        public CuMatrixFactory(CuEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// Uses bitwise OR, so the caller's bits are kept and the runtime's bits are added; without
        /// ApplyUserAttributes the flags come back unchanged.
        /// </summary>
        private AllocationFlags TranslateFlags(AllocationFlags flags)
        {
            if ((flags & AllocationFlags.ApplyUserAttributes) > 0)
                flags |= engine.RuntimeAPI.GetAllocationFlags();

            return flags;
        }

        public Type MatrixType
        {
            get { return typeof(CuMatrix); }
        }

        public Type ComplexMatrixType
        {
            get { return typeof(CuComplexMatrix); }
        }

        /// <summary>
        /// The element type comes from the array's runtime type, so a double[] yields a double
        /// matrix; elems must be non-null because GetType is called on it.
        /// </summary>
        public Matrix New(AllocationFlags flags, Array elems, params int[] dims)
        {
            return new CuMatrix(
                TranslateFlags(flags),
                elems.GetType().GetElementType(),
                elems, dims);
        }

        public Matrix New(AllocationFlags flags, Array elems, ElemMaxDims elemMaxDims, params int[] dims)
        {
            return new CuMatrix(
                TranslateFlags(flags),
                elems.GetType().GetElementType(),
                elems, elemMaxDims, dims);
        }

        /// <summary>
        /// No element type is passed here, unlike the real-valued overloads; the constructor gets
        /// only the array.
        /// </summary>
        public ComplexMatrix Complex(AllocationFlags flags, Array elems, params int[] dims)
        {
            return new CuComplexMatrix(
                TranslateFlags(flags),
                elems, dims);
        }

        public Matrix Alloc(AllocationFlags flags, Type elemType, params int[] dims)
        {
            flags = TranslateFlags(flags);

            // LazyCopy is tested after translation, so a LazyCopy bit supplied by the runtime also
            // triggers host preallocation.
            if ((flags & AllocationFlags.LazyCopy) > 0)
            {
                /* Allocate host memory in advance. */
                return new CuMatrix(flags, elemType, GenericTypes.NewArray(elemType, CoreUtils.Prod64(dims)), dims);
            }
            else
            {
                /* Return empty matrix object. */
                return new CuMatrix(flags, elemType, dims);
            }
        }

        /// <summary>
        /// Unlike the overload above, this one never preallocates host memory, even when LazyCopy
        /// is set.
        /// </summary>
        public Matrix Alloc(AllocationFlags flags, Type elemType, ElemMaxDims elemMaxDims, params int[] dims)
        {
            return new CuMatrix(
                TranslateFlags(flags),
                elemType, elemMaxDims, dims);
        }

        /// <summary>
        /// Follows the same LazyCopy rule as Alloc; in the preallocating branch the element type
        /// reaches the constructor only through the array's type.
        /// </summary>
        public ComplexMatrix CAlloc(AllocationFlags flags, Type elemType, params int[] dims)
        {
            flags = TranslateFlags(flags);

            if ((flags & AllocationFlags.LazyCopy) > 0)
            {
                /* Allocate host memory in advance. */
                return new CuComplexMatrix(flags, GenericTypes.NewArray(elemType, CoreUtils.Prod64(dims)), dims);
            }
            else
            {
                /* Return empty matrix object. */
                return new CuComplexMatrix(flags, elemType, dims);
            }
        }

        public Matrix Linspace(AllocationFlags flags, Type elemType, double start, double end, int count)
        {
            return CuMatrix.Linspace(TranslateFlags(flags), elemType, start, end, count);
        }

        /// <summary>
        /// Passing ElemMaxDims.None makes this equal to the next overload called with None.
        /// </summary>
        public Matrix Zeros(AllocationFlags flags, Type elemType, params int[] dims)
        {
            return CuMatrix.Zeros(TranslateFlags(flags), elemType, ElemMaxDims.None, dims);
        }

        public Matrix Zeros(AllocationFlags flags, Type elemType, ElemMaxDims elemMaxDims, params int[] dims)
        {
            return CuMatrix.Zeros(TranslateFlags(flags), elemType, elemMaxDims, dims);
        }

        public Matrix Ones(AllocationFlags flags, Type elemType, params int[] dims)
        {
            return CuMatrix.Ones(TranslateFlags(flags), elemType, dims);
        }

        /// <summary>
        /// ElemMaxDims.None is fixed here, as no overload takes it.
        /// </summary>
        public Matrix ConstantMatrix(AllocationFlags flags, Type elemType, double value, params int[] dims)
        {
            return CuMatrix.ConstantMatrix(TranslateFlags(flags), elemType, value, ElemMaxDims.None, dims);
        }

        public Matrix IdentityMatrix(AllocationFlags flags, Type elemType, int rows)
        {
            return CuMatrix.IdentityMatrix(TranslateFlags(flags), elemType, rows);
        }

        public Matrix Rand(AllocationFlags flags, Type elemType, params int[] dims)
        {
            return CuMatrix.Rand(TranslateFlags(flags), elemType, dims);
        }

        public Matrix Randn(AllocationFlags flags, Type elemType, params int[] dims)
        {
            return CuMatrix.Randn(TranslateFlags(flags), elemType, dims);
        }

        /// <summary>
        /// A matrix not created by this backend fails the cast to CuMatrix and throws
        /// InvalidCastException.
        /// </summary>
        public ComplexMatrix Complex(Matrix re)
        {
            return CuComplexMatrix.MakeComplex((CuMatrix)re);
        }

        /// <summary>
        /// Both parts are cast, so re and im must both be CuMatrix instances.
        /// </summary>
        public ComplexMatrix Complex(Matrix re, Matrix im)
        {
            return CuComplexMatrix.MakeComplex((CuMatrix)re, (CuMatrix)im);
        }

        public ComplexMatrix ConstantComplexMatrix(AllocationFlags flags, Type elemType, Complex value, params int[] dims)
        {
            return CuComplexMatrix.ConstantMatrix(TranslateFlags(flags), elemType, value, dims);
        }
    }
}
