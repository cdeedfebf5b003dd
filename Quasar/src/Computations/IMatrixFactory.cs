/*
 * Creates real and complex matrices for an engine, either from an existing element array or as a
 * given element Type filled by a pattern: zeros, ones, a constant, identity, a linspace range or
 * random values; sizes come as a params dims list such as Zeros(flags, type, 3, 4).
 */
using System;
using Quasar.Computations.Math;

namespace Quasar.Computations
{
    public interface IMatrixFactory
    {
        Type MatrixType { get; }
        Type ComplexMatrixType { get; }

        Matrix New(AllocationFlags flags, Array elems, params int [] dims);
        /// <summary>
        /// The ElemMaxDims overloads put it before dims because a params array must be the last
        /// parameter.
        /// </summary>
        Matrix New(AllocationFlags flags, Array elems, ElemMaxDims elemMaxDims, params int [] dims);
        Matrix Alloc(AllocationFlags flags, Type elemType, params int [] dims);
        Matrix Alloc(AllocationFlags flags, Type elemType, ElemMaxDims elemMaxDims, params int [] dims);
        Matrix Linspace(AllocationFlags flags, Type elemType, double start, double end, int count);
        Matrix Zeros(AllocationFlags flags, Type elemType, params int [] dims);
        Matrix Zeros(AllocationFlags flags, Type elemType, ElemMaxDims elemMaxDims, params int[] dims);
        Matrix Ones(AllocationFlags flags, Type elemType, params int [] dims);
        Matrix ConstantMatrix(AllocationFlags flags, Type elemType, double value, params int [] dims);
        /// <summary>
        /// IdentityMatrix takes one rows count instead of a dims list.
        /// </summary>
        Matrix IdentityMatrix(AllocationFlags flags, Type elemType, int rows);
        Matrix Rand(AllocationFlags flags, Type elemType, params int [] dims);
        Matrix Randn(AllocationFlags flags, Type elemType, params int [] dims);

        ComplexMatrix Complex(AllocationFlags flags, Array elems, params int [] dims);
        ComplexMatrix Complex(Matrix re);
        /// <summary>
        /// Complex(re) and Complex(re, im) build from existing matrices and take no
        /// AllocationFlags.
        /// </summary>
        ComplexMatrix Complex(Matrix re, Matrix im);
        ComplexMatrix ConstantComplexMatrix(AllocationFlags flags, Type elemType, Complex value, params int [] dims);
        ComplexMatrix CAlloc(AllocationFlags flags, Type elemType, params int [] dim);
    }
}
