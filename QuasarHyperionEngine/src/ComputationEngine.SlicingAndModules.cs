/*
 * Reads and writes elements and slices of real, complex and cell matrices for an interpreter that
 * works on a value stack, and loads, unloads and registers modules and built-in functions. Indexed
 * access enters through ArrayGetAt and ArraySetAt, which take their indices and target from the
 * stack and unwrap multi-variable references. They then dispatch to coordinate access, scalar
 * access or the slice routines. The slice routines turn the indices into index matrices, handle
 * matrix types directly when at most 256 elements are selected, and otherwise pass the work to
 * rre, whose result is taken from stack. Module loading runs over every device, picking for each
 * one a binary load, a compile from source or nothing, and records the per-device handles in
 * modules under the module name so UnloadModule can release them by the same device position.
 * Built-in functions are wrapped as lambda expressions and added to rre together with their
 * argument-count limits.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

using Quasar.Computations;
using Quasar.Computations.Math;


using Quasar.HyperionEngine.DataStructures;
using Quasar.Interpreter;

namespace Quasar.HyperionEngine
{
    public sealed partial class ComputationEngine : IComputationEngine, IComputationEngine_v2, IDisposable
    {
        /// <summary>
        /// Reads a slice of x and returns it instead of pushing it. The indices are first turned
        /// into index matrices, with non-value indices evaluated. For example, a 3x4 real matrix
        /// indexed with [void, 2] gets the index matrices [0,1,2] and [2], so 3 elements are
        /// selected. That is within the direct limit, so it goes to the two-index GetSlice. The
        /// sliced Matrix is wrapped by CreateMatrix and converted back. Larger slices, cell
        /// matrices of other element types and other types go to rre, and if rre does not handle
        /// them an ApplicationException is thrown.
        /// </summary>
        public QValue ArrayGetSliceAt(QValue x, QValue[] qv_indices, BoundaryAccessMode boundsMode)
        {
            // check for qv_matrix or hy_matrix type
            QValue[] indices = ParseIndices(qv_indices, GetDims(x), boundsMode, true);

            // The product of the index element counts is the number of selected elements. For
            // example, two 20-element index vectors select 400 elements, which exceeds 256, so the
            // real and complex branches are skipped. Cell matrices below are handled for any size.
            if (GetSliceDims(indices) <= 256)
            {
                if (x.type == QValue.Types.QVT_MATRIX)
                {
                    Matrix m = (Matrix)x.value;
                    Matrix r = null;
                    // Zero maps to the Zero extension mode, and every other bounds mode maps to
                    // Default. In Default mode ParseIndices has already rejected out-of-range
                    // indices, so GetSlice only meets outside positions in Zero mode.
                    Matrix.BoundaryExtensionModes mode = boundsMode == BoundaryAccessMode.Zero ? Matrix.BoundaryExtensionModes.Zero : Matrix.BoundaryExtensionModes.Default;
                    switch (mode)
                    {
                        case Matrix.BoundaryExtensionModes.Default:
                            switch (indices.Length)
                            {
                                // A single index on a vector is a linear slice. On a matrix with
                                // two or more rows and columns, a 2- or 3-element index is read as
                                // one coordinate tuple, so index [1,2] on a 3x4 matrix returns the
                                // scalar m[1,2]. Any other count jumps to the array overload in
                                // the default case.
                                case 1:
                                    if (m.dim1 == 1 || m.dim2 == 1)
                                        r = m.GetSlice((Matrix)indices[0], Matrix.BoundaryExtensionModes.Default);
                                    else if ((CoreLibrary.numel(indices[0])) == 2)
                                    {
                                        Matrix index = (Matrix)indices[0];
                                        return new QValue(m[(int)index[0], (int)index[1]]);
                                    }
                                    else if (CoreLibrary.numel(indices[0]) == 3)
                                    {
                                        Matrix index = (Matrix)indices[0];
                                        return new QValue(m[(int)index[0], (int)index[1], (int)index[2]]);
                                    }
                                    else goto default;
                                    break;
                                case 2:
                                    r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], Matrix.BoundaryExtensionModes.Default);
                                    break;
                                case 3:
                                    r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], (Matrix)indices[2], Matrix.BoundaryExtensionModes.Default);
                                    break;
                                default:
                                    // Used for four or more indices and for the single-index
                                    // fallthrough. Each QValue index is converted to its Matrix,
                                    // and all of them go to the array overload of GetSlice.
                                    r = m.GetSlice(CoreUtils.Map<QValue, Matrix>(indices, delegate(QValue ind) { return (Matrix)ind; }), Matrix.BoundaryExtensionModes.Default);
                                    break;
                            }

                            // The index matrices hold the extra references taken by ParseIndices.
                            // The finally block releases them once the result has been wrapped, or
                            // when CreateMatrix throws.
                            try
                            {
                                return (Matrix)CreateMatrix(r);
                            }
                            finally
                            {
                                foreach (QValue ind in indices)
                                    ind.Dispose();
                            }
                        // This branch is the same dispatch as the Default branch with only the
                        // extension mode changed. A change to one branch must be copied to the
                        // other.
                        case Matrix.BoundaryExtensionModes.Zero:
                            switch (indices.Length)
                            {
                                case 1:
                                    if (m.dim1 == 1 || m.dim2 == 1)
                                        r = m.GetSlice((Matrix)indices[0], Matrix.BoundaryExtensionModes.Zero);
                                    else if ((CoreLibrary.numel(indices[0])) == 2)
                                    {
                                        Matrix index = (Matrix)indices[0];
                                        return new QValue(m[(int)index[0], (int)index[1]]);
                                    }
                                    else if (CoreLibrary.numel(indices[0]) == 3)
                                    {
                                        Matrix index = (Matrix)indices[0];
                                        return new QValue(m[(int)index[0], (int)index[1], (int)index[2]]);
                                    }
                                    else goto default;

                                    break;
                                case 2:
                                    r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], Matrix.BoundaryExtensionModes.Zero);
                                    break;
                                case 3:
                                    r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], (Matrix)indices[2], Matrix.BoundaryExtensionModes.Zero);
                                    break;
                                default:
                                    r = m.GetSlice(CoreUtils.Map<QValue, Matrix>(indices, delegate(QValue ind) { return (Matrix)ind; }), Matrix.BoundaryExtensionModes.Zero);
                                    break;
                            }

                            try
                            {
                                return (Matrix)CreateMatrix(r);
                            }
                            finally
                            {
                                foreach (QValue ind in indices)
                                    ind.Dispose();
                            }
                    }
                }
                else if (x.type == QValue.Types.QVT_COMPLEXMATRIX)
                {
                    // Complex targets use the same dispatch as real ones. The index matrices stay
                    // real Matrix values, and only the target and result are ComplexMatrix.
                    ComplexMatrix m = (ComplexMatrix)x.value;
                    ComplexMatrix r;
                    ComplexMatrix.BoundaryExtensionModes mode = boundsMode == BoundaryAccessMode.Zero ? ComplexMatrix.BoundaryExtensionModes.Zero : ComplexMatrix.BoundaryExtensionModes.Default;

                    switch (mode)
                    {
                        case ComplexMatrix.BoundaryExtensionModes.Default:
                            switch (indices.Length)
                            {
                                case 1:
                                    if (m.dim1 == 1 || m.dim2 == 1)
                                        r = m.GetSlice((Matrix)indices[0], ComplexMatrix.BoundaryExtensionModes.Default);
                                    else if ((CoreLibrary.numel(indices[0])) == 2)
                                    {
                                        Matrix index = (Matrix)indices[0];
                                        return new QValue(m[(int)index[0], (int)index[1]]);
                                    }
                                    else if (CoreLibrary.numel(indices[0]) == 3)
                                    {
                                        Matrix index = (Matrix)indices[0];
                                        return new QValue(m[(int)index[0], (int)index[1], (int)index[2]]);
                                    }
                                    else goto default;
                                    break;
                                case 2:
                                    r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], ComplexMatrix.BoundaryExtensionModes.Default);
                                    break;
                                case 3:
                                    r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], (Matrix)indices[2], ComplexMatrix.BoundaryExtensionModes.Default);
                                    break;
                                default:
                                    r = m.GetSlice(CoreUtils.Map<QValue, Matrix>(indices, delegate(QValue ind) { return (Matrix)ind; }), ComplexMatrix.BoundaryExtensionModes.Default);
                                    break;
                            }

                            try
                            {
                                return (ComplexMatrix)CreateMatrix(r);
                            }
                            finally
                            {
                                foreach (QValue ind in indices)
                                    ind.Dispose();
                            }
                        case ComplexMatrix.BoundaryExtensionModes.Zero:
                            switch (indices.Length)
                            {
                                case 1:
                                    if (m.dim1 == 1 || m.dim2 == 1)
                                        r = m.GetSlice((Matrix)indices[0], ComplexMatrix.BoundaryExtensionModes.Zero);
                                    else if ((CoreLibrary.numel(indices[0])) == 2)
                                    {
                                        Matrix index = (Matrix)indices[0];
                                        return new QValue(m[(int)index[0], (int)index[1]]);
                                    }
                                    else if (CoreLibrary.numel(indices[0]) == 3)
                                    {
                                        Matrix index = (Matrix)indices[0];
                                        return new QValue(m[(int)index[0], (int)index[1], (int)index[2]]);
                                    }
                                    else goto default;

                                    break;
                                case 2:
                                    r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], ComplexMatrix.BoundaryExtensionModes.Zero);
                                    break;
                                case 3:
                                    r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], (Matrix)indices[2], ComplexMatrix.BoundaryExtensionModes.Zero);
                                    break;
                                default:
                                    r = m.GetSlice(CoreUtils.Map<QValue, Matrix>(indices, delegate(QValue ind) { return (Matrix)ind; }), ComplexMatrix.BoundaryExtensionModes.Zero);
                                    break;
                            }

                            try
                            {
                                return (ComplexMatrix)CreateMatrix(r);
                            }
                            finally
                            {
                                foreach (QValue ind in indices)
                                    ind.Dispose();
                            }
                    }
                }
            }

            // Cell matrices whose elements are matrices are handled here for any slice size.
            // Coordinate access returns the stored element through GetAt instead of a number.
            if (x.type == QValue.Types.QVT_CELLMATRIX && ((Matrix)x.value).elemTypeId == MatrixElemTypeId.Matrix)
            {
                Matrix m = (Matrix)x.value;
                Matrix r = null;
                Matrix.BoundaryExtensionModes mode = boundsMode == BoundaryAccessMode.Zero ? Matrix.BoundaryExtensionModes.Zero : Matrix.BoundaryExtensionModes.Default;
                switch (mode)
                {
                    case Matrix.BoundaryExtensionModes.Default:
                        switch (indices.Length)
                        {
                            case 1:
                                if (m.dim1 == 1 || m.dim2 == 1)
                                    r = m.GetSlice((Matrix)indices[0], Matrix.BoundaryExtensionModes.Default);
                                else if ((CoreLibrary.numel(indices[0])) == 2)
                                {
                                    Matrix index = (Matrix)indices[0];
                                    return new QValue(m.GetAt((int)index[0], (int)index[1]));
                                }
                                else if (CoreLibrary.numel(indices[0]) == 3)
                                {
                                    Matrix index = (Matrix)indices[0];
                                    return new QValue(m.GetAt((int)index[0], (int)index[1], (int)index[2]));
                                }
                                else goto default;
                                break;
                            case 2:
                                r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], Matrix.BoundaryExtensionModes.Default);
                                break;
                            case 3:
                                r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], (Matrix)indices[2], Matrix.BoundaryExtensionModes.Default);
                                break;
                            default:
                                r = m.GetSlice(CoreUtils.Map<QValue, Matrix>(indices, delegate(QValue ind) { return (Matrix)ind; }), Matrix.BoundaryExtensionModes.Default);
                                break;
                        }

                        try
                        {
                            return (Matrix)CreateMatrix(r);
                        }
                        finally
                        {
                            foreach (QValue ind in indices)
                                ind.Dispose();
                        }
                    case Matrix.BoundaryExtensionModes.Zero:
                        switch (indices.Length)
                        {
                            case 1:
                                if (m.dim1 == 1 || m.dim2 == 1)
                                    r = m.GetSlice((Matrix)indices[0], Matrix.BoundaryExtensionModes.Zero);
                                else if ((CoreLibrary.numel(indices[0])) == 2)
                                {
                                    Matrix index = (Matrix)indices[0];
                                    return new QValue(m.GetAt((int)index[0], (int)index[1]));
                                }
                                else if (CoreLibrary.numel(indices[0]) == 3)
                                {
                                    Matrix index = (Matrix)indices[0];
                                    return new QValue(m.GetAt((int)index[0], (int)index[1], (int)index[2]));
                                }
                                else goto default;

                                break;
                            case 2:
                                r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], Matrix.BoundaryExtensionModes.Zero);
                                break;
                            case 3:
                                r = m.GetSlice((Matrix)indices[0], (Matrix)indices[1], (Matrix)indices[2], Matrix.BoundaryExtensionModes.Zero);
                                break;
                            default:
                                r = m.GetSlice(CoreUtils.Map<QValue, Matrix>(indices, delegate(QValue ind) { return (Matrix)ind; }), Matrix.BoundaryExtensionModes.Zero);
                                break;
                        }

                        try
                        {
                            return (Matrix)CreateMatrix(r);
                        }
                        finally
                        {
                            foreach (QValue ind in indices)
                                ind.Dispose();
                        }
                }
            }

            // runtime
            try
            {
                // rre returns true when it handled the type, and it leaves the slice on stack,
                // which is popped as the result. The finally block disposes the indices whether
                // the call returns, fails or throws.
                if (rre.ArrayGetSliceAt(x, indices, boundsMode))
                    return stack.Pop();
            }
            finally
            {
                foreach (QValue ind in indices)
                    ind.Dispose();
            }

            // Reached only when rre does not handle the type; by then the indices have already
            // been disposed.
            throw new ApplicationException(string.Format("Slice access [] is not supported for objects of type `{0}`", x.TypeName));
        }

        /// <summary>
        /// Real and cell matrices are read through HyMatrix and complex ones through
        /// HyComplexMatrix. Other types get an empty array, which makes ParseIndices use dimension
        /// 1 for every index, so in Default mode only index 0 passes the check.
        /// </summary>
        private static int[] GetDims(QValue x)
        {
            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    return ((HyMatrix)x.value).dims;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    return ((HyComplexMatrix)x.value).dims;
                default:
                    return new int[0];
            }
        }
        /// <summary>
        /// Turns the slice indices into index matrices, one per dimension: a void index selects
        /// the whole dimension (0 .. dim-1), a scalar becomes a 1x1 matrix and a matrix is taken
        /// as it is (with an extra reference, the caller disposes the result). With evaluate set,
        /// indices that are not values yet are evaluated on the stack first. In the Default
        /// bounds mode every index is checked against its dimension; a single index runs over
        /// all elements.
        /// </summary>
        private QValue[] ParseIndices(QValue[] qv, int[] dims, BoundaryAccessMode boundsMode, bool evaluate)
        {
            // Has one entry per incoming index and the same order. The caller owns every entry and
            // disposes each one.
            QValue[] result = new QValue[qv.Length];
            for (int i = 0; i < qv.Length; i++)
            {
                // A single index addresses all elements; index positions beyond the rank address
                // a dimension of size 1.
                int dim = qv.Length == 1 ? (dims.Length == 0 ? 1 : dims.Prod()) : (i < dims.Length ? dims[i] : 1);
                // Example of the dimension chosen above: with dims [3,4], one index is checked
                // against 12, two indices against 3 and 4, and a third index against 1.
                QValue index = qv[i];
                // Only indices that are not already void, scalar or matrix are evaluated. If the
                // evaluated value is still none of these, the switch throws
                // InvalidOperationException.
                if (evaluate && index.type != QValue.Types.QVT_VOID && index.type != QValue.Types.QVT_SCALAR &&
                    index.type != QValue.Types.QVT_MATRIX)
                    index = stack.Evaluate(index);

                Matrix indexMatrix;
                switch (index.type)
                {
                    case QValue.Types.QVT_VOID:
                        // A void index selects the full range. For dim 4 this is the sequence
                        // [0,1,2,3].
                        indexMatrix = Matrix.Seq(FltType, 0, dim - 1, 1);
                        break;
                    case QValue.Types.QVT_SCALAR:
                        // Start and end are the same value, so the result is a one-element
                        // sequence holding that scalar.
                        indexMatrix = Matrix.Seq(FltType, index.ToDouble(), index.ToDouble(), 1);
                        break;
                    case QValue.Types.QVT_MATRIX:
                        ((HyMatrix)index.value).Addref();
                        // The index matrix is returned as it is, and Addref balances the Dispose
                        // the caller performs later, so the caller's original value keeps its
                        // reference.
                        result[i] = index;
                        indexMatrix = null;
                        break;
                    default:
                        throw new InvalidOperationException("Index has invalid type!");
                }
                if (indexMatrix != null)
                    result[i] = new QValue(QValue.Types.QVT_MATRIX, new HyMatrix(this, FltType, indexMatrix.raw, ElemMaxDims.None, indexMatrix.dims));

                // Only Default mode checks the range. Zero mode lets outside positions through for
                // the slice routines to extend. With dim 4, the values -1 and 4 throw, while 3.5
                // passes because it is only compared and not rounded.
                if (boundsMode == BoundaryAccessMode.Default)
                {
                    Matrix m = (Matrix)result[i].value;
                    for (int k = 0; k < m.numel; k++)
                    {
                        double v = m[k];
                        if (v < 0 || v >= dim)
                            throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Multiplies the element counts of the matrix indices and skips non-matrix entries. An
        /// empty index array gives 1.
        /// </summary>
        private static long GetSliceDims(QValue[] indices)
        {
            long r = 1;
            foreach (QValue index in indices)
                if (index.type == QValue.Types.QVT_MATRIX)
                    r *= ((HyMatrix)index.value).numel;
            return r;
        }


        /// <summary>
        /// Writes val into a slice of m and returns nothing. Small slices of real and complex
        /// matrices are written in place. The success flag records whether one of the value-type
        /// cases below ran. If none ran, for example with a real matrix value written into a
        /// complex matrix, control falls through to rre with the indices still alive.
        /// </summary>
        public void ArraySetSliceAt(QValue m, QValue[] qv_indices, QValue val, BoundaryAccessMode boundsMode)
        {
            QValue[] indices = ParseIndices(qv_indices, GetDims(m), boundsMode, true);

            // The limit is the same 256-element threshold as on the read path. Larger writes and
            // cell matrices always go to rre.
            if (GetSliceDims(indices) <= 256)    
            {
                if (m.type == QValue.Types.QVT_MATRIX || m.type == QValue.Types.QVT_COMPLEXMATRIX)
                {
                    bool success = false;
                    if (m.type == QValue.Types.QVT_MATRIX)
                    {
                        Matrix mat = (Matrix)m.value;
                        Matrix.BoundaryExtensionModes mode = boundsMode == BoundaryAccessMode.Zero ? Matrix.BoundaryExtensionModes.Zero : Matrix.BoundaryExtensionModes.Default;
                        switch (val.type)
                        {
                            case QValue.Types.QVT_SCALAR:
                                // A real scalar is written to every selected position through
                                // PutSliceConstant.
                                double constVal = (double)val.value;
                                switch (indices.Length)
                                {
                                    case 1:
                                        // With one index, the cases are: a one-dimensional matrix
                                        // takes a linear slice, a 2- or 3-element index on a
                                        // matrix of that rank is one coordinate, and anything else
                                        // is a single linear position. Each direct indexer write
                                        // is preceded by BeginWrite.
                                        if (mat.numdims == 1)   // row vector
                                            mat.PutSliceConstant((Matrix)(indices[0]), constVal, mode);
                                        else if (CoreLibrary.numel(indices[0]) == 2 && mat.numdims == 2)
                                        {
                                            Matrix index = (Matrix)indices[0];
                                            mat.BeginWrite();
                                            mat[(int)index[0], (int)index[1]] = constVal;
                                        }
                                        else if (CoreLibrary.numel(indices[0]) == 3 && mat.numdims == 3)
                                        {
                                            Matrix index = (Matrix)indices[0];
                                            mat.BeginWrite();
                                            mat[(int)index[0], (int)index[1], (int)index[2]] = constVal;
                                        }
                                        else
                                        {
                                            // Only the first entry of the index is used, as a
                                            // linear position. For example, index [5] on a 3x4
                                            // matrix writes mat[5].
                                            Matrix index = (Matrix)indices[0];
                            
                                            mat.BeginWrite();
                                            mat[(int)index[0]] = constVal;
                                        }
                                        break;
                                    case 2:
                                        mat.PutSliceConstant((Matrix)indices[0], (Matrix)indices[1], constVal, mode);
                                        break;
                                    case 3:
                                        mat.PutSliceConstant((Matrix)indices[0], (Matrix)indices[1], (Matrix)indices[2], constVal, mode);
                                        break;
                                    default:
                                        mat.PutSliceConstant(CoreUtils.Map<QValue, Matrix>(indices, delegate(QValue ind) { return (Matrix)ind; }), constVal, mode);
                                        break;
                                }
                                success = true;
                                break;
                            // A real matrix value goes straight to PutSlice. Even with a single
                            // index there is no coordinate reading here.
                            case QValue.Types.QVT_MATRIX:
                                Matrix rhs = (Matrix)val.value;
                                switch (indices.Length)
                                {
                                    case 1:
                                        mat.PutSlice((Matrix)indices[0], rhs, mode);
                                        break;
                                    case 2:
                                        mat.PutSlice((Matrix)indices[0], (Matrix)indices[1], rhs, mode);
                                        break;
                                    case 3:
                                        mat.PutSlice((Matrix)indices[0], (Matrix)indices[1], (Matrix)indices[2], rhs, mode);
                                        break;
                                    default:
                                        mat.PutSlice(CoreUtils.Map<QValue, Matrix>(indices, delegate(QValue ind) { return (Matrix)ind; }), rhs, mode);
                                        break;
                                }
                                success = true;
                                break;
                        }
                    }
                    else if (m.type == QValue.Types.QVT_COMPLEXMATRIX)
                    {
                        ComplexMatrix mat = (ComplexMatrix)m.value;
                        ComplexMatrix.BoundaryExtensionModes mode = boundsMode == BoundaryAccessMode.Zero ? ComplexMatrix.BoundaryExtensionModes.Zero : ComplexMatrix.BoundaryExtensionModes.Default;
                        switch (val.type)
                        {
                            case QValue.Types.QVT_SCALAR:
                                // A real scalar is converted to Complex, and the complex-scalar
                                // case then does the write.
                                val = new QValue(new Complex((double)val.value));
                                success = true;
                                goto case QValue.Types.QVT_COMPLEXSCALAR;
                            case QValue.Types.QVT_COMPLEXSCALAR:
                                // The single-index handling mirrors the real branch for
                                // one-dimensional, 2-coordinate and 3-coordinate targets.
                                Complex constVal = (Complex)val.value;
                                switch (indices.Length)
                                {
                                    case 1:
                                        if (mat.numdims == 1)   // row vector
                                            mat.PutSliceConstant((Matrix)(indices[0]), constVal, mode);
                                        else if (CoreLibrary.numel(indices[0]) == 2 && mat.numdims == 2)
                                        {
                                            Matrix index = (Matrix)indices[0];
                                            mat.BeginWrite();
                                            mat[(int)index[0], (int)index[1]] = constVal;
                                        }
                                        else if (CoreLibrary.numel(indices[0]) == 3 && mat.numdims == 3)
                                        {
                                            Matrix index = (Matrix)indices[0];
                                            mat.BeginWrite();
                                            mat[(int)index[0], (int)index[1], (int)index[2]] = constVal;
                                        }
                                        break;
                                    case 2:
                                        mat.PutSliceConstant((Matrix)indices[0], (Matrix)indices[1], constVal, mode);
                                        break;
                                    case 3:
                                        mat.PutSliceConstant((Matrix)indices[0], (Matrix)indices[1], (Matrix)indices[2], constVal, mode);
                                        break;
                                    default:
                                        mat.PutSliceConstant(CoreUtils.Map<QValue, Matrix>(indices, delegate(QValue ind) { return (Matrix)ind; }), constVal, mode);
                                        break;
                                }
                                success = true;
                                break;
                            // Only a ComplexMatrix value is written directly. Any other value type
                            // leaves success false and goes to rre.
                            case QValue.Types.QVT_COMPLEXMATRIX:
                                ComplexMatrix rhs = (ComplexMatrix)val.value;
                                switch (indices.Length)
                                {
                                    case 1:
                                        mat.PutSlice((Matrix)indices[0], rhs, mode);
                                        break;
                                    case 2:
                                        mat.PutSlice((Matrix)indices[0], (Matrix)indices[1], rhs, mode);
                                        break;
                                    case 3:
                                        mat.PutSlice((Matrix)indices[0], (Matrix)indices[1], (Matrix)indices[2], rhs, mode);
                                        break;
                                    default:
                                        mat.PutSlice(CoreUtils.Map<QValue, Matrix>(indices, delegate(QValue ind) { return (Matrix)ind; }), rhs, mode);
                                        break;
                                }
                                success = true;
                                break;
                        }
                    }

                    // On the direct path the indices are released here. On the rre path below, the
                    // finally block releases them.
                    if (success)
                    {
                        foreach (QValue ind in indices)
                            ind.Dispose();
                        return;
                    }
                }
            }
            
            // run-time
            try
            {
                // Assignment produces no value, so the value that rre pushes is popped and
                // disposed at once.
                if (rre.ArraySetSliceAt(m, indices, val, boundsMode))
                {
                    stack.Pop().Dispose();
                    return;
                }
            }
            finally
            {
                foreach (QValue ind in indices)
                    ind.Dispose();
            }

            throw new ApplicationException(string.Format("Slice assignment [] is not supported for objects of type `{0}`", m.TypeName));
        }

        /// <summary>
        /// The stack-based read entry point. ExtractIndices gives the num_indices indices both as
        /// QValues and, when areScalarIndices is set, as ints. The target is resolved, the element
        /// or slice is read, and the result is pushed back onto stack.
        /// </summary>
        public void ArrayGetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode)
        {
            QValue[] qv_indices;
            int[] scalarIndices;
            bool areScalarIndices, isSearchIndex;
            bool autoDispose = false;

            ExtractIndices(num_indices, out qv_indices, out scalarIndices, out areScalarIndices, out isSearchIndex);

            // A multi-variable reference is replaced by the value popped after it. The loop allows
            // nested references, and autoDispose marks the popped value for disposal once the read
            // is done.
            while (x.type == QValue.Types.QVT_MULTIVAR_REF) { x = stack.Pop(); autoDispose = true; }

            QValue r;

            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    int ndims = (int)CoreLibrary.ndims(x);
                    // A search index on a multi-dimensional array with at most ndims entries is
                    // one coordinate tuple. For example, [1,2] on a 2-D matrix becomes the int
                    // array {1,2}. This test comes before the scalar and slice paths, and only the
                    // first index is disposed afterwards.
                    if (isSearchIndex && ndims > 1 && ((Matrix)qv_indices[0].value).numel <= ndims)
                    {
                        r = ArrayGetAt(x, (int[])GenericTypes.Cast(((Matrix)qv_indices[0].value).raw, typeof(int)), boundsMode);
                        qv_indices[0].Dispose();
                    }
                    else
                    {
                        if (areScalarIndices)
                            r = ArrayGetAt(x, scalarIndices, boundsMode);
                        else
                            r = ArrayGetSliceAt(x, qv_indices, boundsMode);
                    }
                    break;
                // Strings are read through InterpreterAux, with scalar and slice access kept apart
                // as for matrices.
                case QValue.Types.QVT_STRING:
                    if (areScalarIndices)
                        r = Interpreter.InterpreterAux.StringGetAt(this, x, boundsMode, scalarIndices);
                    else
                        r = Interpreter.InterpreterAux.StringGetSliceAt(this, x, boundsMode, qv_indices);
                    break;
                default:
                    try
                    {
                        // For other types rre does the read, and its pushed result is popped into
                        // r. The finally block disposes the indices even when the exception below
                        // follows.
                        if (rre.ArrayGetSliceAt(x, qv_indices, boundsMode))
                        {
                            r = stack.Pop();
                            break;
                        }
                    }
                    finally
                    {
                        foreach (QValue ind in qv_indices)
                            ind.Dispose();
                    }

                    throw new ApplicationException(string.Format("Slice access [] is not supported for objects of type `{0}`", x.TypeName));
            }

            // The target popped from a reference is released only after r has been computed from
            // it.
            if (autoDispose)
                x.Dispose();

            stack.Push(r);
        }

        /// <summary>
        /// The value to assign is on top of the stack, above the indices, so it is popped before
        /// ExtractIndices runs. After the write it is pushed back as the result of the assignment.
        /// </summary>
        public void ArraySetAt(QValue x, int num_indices, BoundaryAccessMode boundsMode)
        {
            QValue val = stack.Pop();

            QValue[] qv_indices;
            int[] scalarIndices;
            bool areScalarIndices, isSearchIndex;
            bool autoDispose = false;
            ExtractIndices(num_indices, out qv_indices, out scalarIndices, out areScalarIndices, out isSearchIndex);

            while (x.type == QValue.Types.QVT_MULTIVAR_REF) { x = stack.Pop(); autoDispose = true; }

            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_COMPLEXMATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    int ndims = (int)CoreLibrary.ndims(x);
                    // A search index on a multi-dimensional array writes one element at the
                    // coordinates it lists, the same rule as in ArrayGetAt.
                    if (isSearchIndex && ndims > 1 && ((Matrix)qv_indices[0].value).numel <= ndims)
                    {
                        ArraySetAt(x, (int[])GenericTypes.Cast(((Matrix)qv_indices[0].value).raw, typeof(int)), val, boundsMode);
                        qv_indices[0].Dispose();
                    }
                    else
                    {
                        if (areScalarIndices)
                            ArraySetAt(x, scalarIndices, val, boundsMode);
                        else
                            ArraySetSliceAt(x, qv_indices, val, boundsMode);
                    }
                    break;
                default:
                    try
                    {
                        if (rre.ArraySetSliceAt(x, qv_indices, val, boundsMode))
                        {
                            // When rre handles the write, the value it pushes replaces val, and
                            // that value is pushed again below.
                            val = stack.Pop();
                            break;
                        }
                    }
                    finally
                    {
                        foreach (QValue ind in qv_indices)
                            ind.Dispose();
                    }

                    throw new ApplicationException(string.Format("Slice assignment is not supported for objects of type `{0}`", x.TypeName));
            }

            if (autoDispose)
                x.Dispose();

            stack.Push(val);
        }

        /// <summary>
        /// Returns the resource data in a new MemoryStream, or null when the assembly has no
        /// matching resource. The caller owns and disposes the stream.
        /// </summary>
        private static MemoryStream LoadModuleDataFromAssembly(System.Reflection.Assembly assembly, string binaryFileName)
        {
            MemoryStream dllData = new MemoryStream();
            // The resource name is the binary name with its last character replaced by 'z'. For
            // example, "mod.bin" becomes "mod.biz". An empty binaryFileName makes Substring throw.
            string z_fileName = binaryFileName.Substring(0, binaryFileName.Length - 1) + "z";
            

            using (Stream s = assembly.GetManifestResourceStream(z_fileName))
            {
                if (s == null) 
                    return null;
                // dllData is filled from the resource stream by Utils.DecompressData.
                Utils.DecompressData(s, dllData, true);
                s.Close();
            }
            return dllData;
        }

        private static bool AssemblyContains(System.Reflection.Assembly assembly, string binaryFileName)
        {
            // Uses the same naming rule as LoadModuleDataFromAssembly and only checks that the
            // resource exists.
            string z_fileName = binaryFileName.Substring(0, binaryFileName.Length - 1) + "z";

            return assembly.GetManifestResourceInfo(z_fileName) != null;
        }

        public void LoadModuleFromData(byte[] bytes, string moduleName, RegisterModuleFlags flags, RegisterModuleOptions options)
        {
            // Forwards the bytes with no assembly, file name or calling module path, so every
            // device that can load from data receives these bytes.
            LoadModule(null, null, moduleName, bytes, flags, null);
        }

        public bool LoadModule(System.Reflection.Assembly assembly, string fileName, string moduleName, RegisterModuleFlags flags, string callingModulePath)
        {
            // This overload has no raw data, so the module comes from a file or an assembly
            // resource.
            return LoadModule(assembly, fileName, moduleName, null, flags, callingModulePath);
        }

        /// <summary>
        /// Loads one module on every device that can take it and returns true if at least one
        /// device loaded it. A name already in modules is not loaded again and returns true.
        /// Devices that cannot load get a null slot.
        /// </summary>
        public bool LoadModule(System.Reflection.Assembly assembly, string fileName, string moduleName, byte[] data, RegisterModuleFlags flags, string callingModulePath)
        {
            if (modules.ContainsKey(moduleName))
            {
                Trace.WriteLine(string.Format("Warning: module already loaded: {0}!", moduleName));
                return true;
            }

            if (assembly == null && fileName == null && data == null)
                throw new NotSupportedException("Loading a module requires an assembly or a file name");

            bool loaded = false;
            // Has one slot per device, matched by position in devices. UnloadModule uses the same
            // positions to find each handle.
            IModule[] loadedModules = new IModule[devices.Length];

            for (int dev = 0; dev < devices.Length; dev++)
            {
                // This property object first receives the binary extension. When compiling from
                // source, it is reused to receive the source extension.
                PropertyVal<string> binaryModuleExt = new PropertyVal<string>();
                // obtain binary file extension
                if (!devices[dev].QueryProperty(DeviceProperties.ModuleExtension, binaryModuleExt) &&
                    !devices[dev].QueryProperty(DeviceProperties.SupportsModuleCompilationFromSource, null))
                {
                    loadedModules[dev] = null;
                    continue;
                }
                bool loadBinaryModule = false;
                bool loadSourceModule = false;

                string binaryFileName;

                // With an assembly, the name is moduleName plus the extension. For example, "mod"
                // with ".bin" gives "mod.bin". Without an assembly, fileName's extension is
                // replaced.
                binaryFileName = assembly == null ? Path.ChangeExtension(fileName, (string)binaryModuleExt) : string.Format("{0}{1}", moduleName, (string)binaryModuleExt);


                // Raw data (on a device that loads modules from data), an existing binary file, or a
                // matching assembly resource each allow a binary load, but only on a device that
                // supports module loading.
                if ((data != null && devices[dev].QueryProperty(DeviceProperties.SupportsLoadModuleFromData, null)) || (assembly == null && File.Exists(binaryFileName) || (assembly != null && AssemblyContains(assembly, binaryFileName))))
                {
                    if (devices[dev].QueryProperty(DeviceProperties.SupportsLoadModule, null))
                        loadBinaryModule = true;
                }

                // is binary file not present or not to be used for CPU?
                if (((flags & (RegisterModuleFlags.RMF_LOAD_CPUMODULE | RegisterModuleFlags.RequireBinaryPrecompiled)) > 0 && devices[dev].Units.First().TargetPlatform == PlatformTargets.CPU && (assembly == null && !File.Exists(binaryFileName))) ||
                    ((flags & (RegisterModuleFlags.RMF_LOAD_CUDAMODULE | RegisterModuleFlags.RequireBinaryPrecompiled)) > 0 && devices[dev].Units.First().TargetPlatform == PlatformTargets.GPU && (assembly == null && !File.Exists(binaryFileName))))
                    throw new FileNotFoundException("Could not find module " + fileName, fileName);

                string sourceFileName = null;

                // Source compilation is considered only when no binary load was chosen and the
                // device reports a source extension.
                if (!loadBinaryModule && devices[dev].QueryProperty(DeviceProperties.SupportsModuleCompilationFromSource, null) && devices[dev].QueryProperty(DeviceProperties.SourceModuleExtension, binaryModuleExt))
                {
                    sourceFileName = assembly == null ? Path.ChangeExtension(fileName, (string)binaryModuleExt) : string.Format("{0}{1}", moduleName, (string)binaryModuleExt);

                    if ((assembly == null && File.Exists(sourceFileName)) || (assembly != null && AssemblyContains(assembly, sourceFileName)))
                        loadSourceModule = true;
                }
                // When both are available, the binary is preferred over the source.
                bool fromSource = !loadBinaryModule && loadSourceModule;

                string moduleResourceId = fromSource ? sourceFileName : binaryFileName;

                if (!loadSourceModule && !loadBinaryModule)
                {
                    loadedModules[dev] = null;
                    continue;
                }
                else
                {

                

                // CompileFromSource tells the device that moduleResourceId names source, not a
                // binary.
                LoadModuleOptions options = LoadModuleOptions.None;

                if (fromSource)
                    options |= LoadModuleOptions.CompileFromSource;
                
                if (ConfigurationSystem.Compiler != null)
                {
                    // Either compiler setting adds LoadDeviceRuntime. The setting values are cast
                    // to bool, so they must be booleans.
                    if ((bool)(ConfigurationSystem.Compiler["CUDA_BACKEND_DYNAMICPARALLELISM"]) || (bool)(ConfigurationSystem.Compiler["CUDA_BACKEND_COOPERATIVEGROUPS"]))
                        options |= LoadModuleOptions.LoadDeviceRuntime;
                }
                

                // Devices that load from data get bytes and a timestamp. Other devices get a file
                // path.
                if (devices[dev].QueryProperty(DeviceProperties.SupportsLoadModuleFromData, null))
                {
                    DateTime dataTimeStamp;

                    // data is the method parameter itself, so bytes read for one device stay set
                    // for the devices after it, which then take this branch with the current time.
                    if (data != null)
                        dataTimeStamp = DateTime.Now;
                    else if (assembly == null)
                    {
                        dataTimeStamp = File.GetLastWriteTime(moduleResourceId);
                        using (FileStream fstream = new FileStream(moduleResourceId, FileMode.Open, FileAccess.Read))
                        {
                            // The array is one byte longer than the file, so its last byte stays 0
                            // after the read.
                            data = new byte[fstream.Length + 1];
                            // Stream.Read takes an int count, so the file length is converted with
                            // Utils.ConvertLongToInt.
                            fstream.Read(data, 0, Utils.ConvertLongToInt(fstream.Length));
                        }
                    }
                    else
                    {
                        // Resource data is timestamped with the assembly file's write time.
                        dataTimeStamp = File.GetLastWriteTime(assembly.Location);
                        using (MemoryStream dataFromAssembly = LoadModuleDataFromAssembly(assembly, moduleResourceId))
                        {
                            if (dataFromAssembly == null)
                            {
                                loadedModules[dev] = null;
                                continue;
                            }
                            // GetBuffer returns the stream's underlying array without copying it,
                            // and that array can be longer than the stream's Length.
                            data = dataFromAssembly.GetBuffer();
                        }
                    }

                    loadedModules[dev] = devices[dev].LoadModuleFromData(moduleName, data, options, dataTimeStamp);

                    // loaded becomes true as soon as any device returns a module and stays true.
                    loaded |= (loadedModules[dev] != null);
                }
                else
                {
                    // dump data from assembly, if required
                    if (assembly == null)
                    {
                        // A plain file is loaded from its own path, and callingModulePath is
                        // passed along.
                        loadedModules[dev] = devices[dev].LoadModuleFromFile(moduleName, moduleResourceId, callingModulePath, options);
                        loaded |= (loadedModules[dev] != null);
                    }
                    else
                    {
                        // Assembly resources are written to a file named after the resource inside
                        // the runtime's intermediate directory.
                        string intermediateDir = Path.Combine(RuntimeSystem.GetIntermediateDir(), moduleResourceId);

                        using (MemoryStream loadedData = LoadModuleDataFromAssembly(assembly, moduleResourceId))
                        {
                            if (loadedData != null)
                            {
                                // An existing copy is reused only when it is newer than the
                                // assembly and has the same length. Otherwise it is rewritten.
                                if (!(File.Exists(intermediateDir) && File.GetLastWriteTime(intermediateDir) > File.GetLastWriteTime(assembly.Location) && (new FileInfo(intermediateDir).Length == loadedData.Length)))
                                {
                                    try
                                    {
                                        using (FileStream outStream = new FileStream(intermediateDir, FileMode.Create, FileAccess.Write))
                                            outStream.Write(loadedData.GetBuffer(), 0, Utils.ConvertLongToInt(loadedData.Length));
                                    }
                                    catch (IOException)
                                    {
                                        // unable to write as it is being accessed by another process
                                    }
                                }
                            
                                loadedModules[dev] = devices[dev].LoadModuleFromFile(moduleName, intermediateDir, callingModulePath, options);
                                loaded |= (loadedModules[dev] != null);
                            }
                        }
                    }
                }
                }
            }
            // The entry is stored even when no device loaded the module, so a later call with the
            // same name returns true without loading.
            ModuleInfo minfo = new ModuleInfo(moduleName, fileName, loadedModules);
            modules[moduleName] = minfo;

            return loaded;
        }

        /// <summary>
        /// Unloading a name that is not in modules does nothing. Each device with a non-null handle
        /// unloads it, and removing the entry allows the name to be loaded again.
        /// </summary>
        public void UnloadModule(string moduleName)
        {
            ModuleInfo minfo;
            if (modules.TryGetValue(moduleName, out minfo))
            {
                for (int dev = 0; dev < devices.Length; dev++)
                {
                    IModule module = minfo.moduleData[dev];
                    if (module != null)
                        devices[dev].UnloadModule(module);
                }
                modules.Remove(moduleName);
            }
        }


        /// <summary>
        /// Wraps the functor in a lambda expression that has no declared arguments and is marked as
        /// built in, then adds it to rre. A varargs functor takes its argument limits from the
        /// FunctionAttribute on its method, and null is passed when the attribute is missing. Any
        /// other functor gets minimum and maximum equal to its parameter count, so a
        /// three-parameter method accepts exactly 3 arguments.
        /// </summary>
        public void RegisterBuiltinFunction(BuiltinFunctionDescriptor fd)
        {
            QLambdaExpression lambdaExpression = new QLambdaExpression(new FunctionDescriptor() { name = fd.name, builtinFunction = fd, flags = FunctionFlags.BuiltinFunction, 
                                                                                                  inArgs = new ArgumentDecl[]{}, declaring_module = "Quasar.Runtime.dll" }, fd.functor, null);



            if (fd.functor is function_varargs)
            {
                FunctionAttribute attr = (FunctionAttribute)Attribute.GetCustomAttribute(fd.functor.Method,
                    typeof(FunctionAttribute));

                rre.Add(fd.name, lambdaExpression, attr);
            }
            else
            {
                int num_args = fd.functor.Method.GetParameters().Length;
                rre.Add(fd.name, lambdaExpression, new FunctionAttribute() { maxArguments = num_args, minArguments = num_args });
            }
        }

        public void RegisterBuiltinFunction(string name, Delegate functor, BuiltInFunctionFlags functionType)
        {
            // Builds the descriptor from the name, functor and function type and registers it
            // through the descriptor overload.
            this.RegisterBuiltinFunction(new BuiltinFunctionDescriptor() { name = name, functor = functor, type = functionType });
        }
    }
}
