using System;
using System.Collections.Concurrent;
using System.Xml.Serialization;

using Quasar.Computations;
using Quasar.Computations.Math;
using Quasar.Computations.Runtime;
using Quasar.HyperionEngine.DataStructures;
using Quasar.Interpreter;
using Quasar.TypeSystem;

#if HYPERION_LOG
using Quasar.HyperionEngine.Log;
#endif

namespace Quasar.HyperionEngine
{
    public sealed partial class ComputationEngine : IComputationEngine, IComputationEngine_v2, IDisposable
    {
        #region private methods

        internal HyMatrix CreateMatrix(Matrix matrix)
        {
            return new HyMatrix(this, matrix.elemType, matrix.raw, matrix.elemMaxDims, matrix.dims);
        }

        internal HyComplexMatrix CreateMatrix(ComplexMatrix matrix)
        {
            return new HyComplexMatrix(this, matrix.raw, matrix.dims);
        }

        #endregion

        #region engine functions

        public void ConstructMatrix(int num_rows_cols)
        {
            QValue[] arrItems = new QValue[num_rows_cols];
            QValue x;
            
            if (num_rows_cols > 0)
            {
                arrItems[num_rows_cols - 1] = stack.PopValue();
                QValue.Types type = arrItems[num_rows_cols - 1].type;

                for (int i = num_rows_cols - 2; i >= 0; i--)
                {
                    arrItems[i] = stack.PopValue();
                    if (arrItems[i].type != type) throw new ApplicationException("Matrix construction expects all items to have the same type!");
                }

                if (type == QValue.Types.QVT_SCALAR)
                {
                    if (FltType == typeof(float))
                    {
                        float[] items = new float[num_rows_cols];
                        for (int i = 0; i < num_rows_cols; i++)
                        {
                            items[i] = (float)(double)arrItems[i].value;
                        }

                        x = new HyMatrix(this, typeof(float), items, ElemMaxDims.None, new[] { 1, num_rows_cols });
                    }
                    else if (FltType == typeof(double))
                    {
                        double[] items = new double[num_rows_cols];
                        for (int i = 0; i < num_rows_cols; i++)
                        {
                            items[i] = (double)arrItems[i].value;
                        }

                        x = new HyMatrix(this, typeof(double), items, ElemMaxDims.None, new[] { 1, num_rows_cols });
                    }
                    else if (FltType == typeof(HalfFloat))
                    {
                        HalfFloat[] items = new HalfFloat[num_rows_cols];
                        for (int i = 0; i < num_rows_cols; i++)
                        {
                            items[i] = (HalfFloat)(double)arrItems[i].value;
                        }

                        x = new HyMatrix(this, typeof(HalfFloat), items, ElemMaxDims.None, new[] { 1, num_rows_cols });
                    }
                    else
                    {
                        var items = GenericTypes.NewArray(FltType, num_rows_cols);
                        for (int i = 0; i < num_rows_cols; i++)
                        {
                            items.SetValue(Convert.ChangeType(arrItems[i].value, FltType), i);
                        }

                        x = new HyMatrix(this, FltType, items, ElemMaxDims.None, new[] { 1, num_rows_cols });
                    }
                }
                else if (type == QValue.Types.QVT_COMPLEXSCALAR)
                {
                    if (FltType == typeof(float))
                    {
                        FltComplex[] items = new FltComplex[num_rows_cols];
                        for (int i = 0; i < num_rows_cols; i++)
                        {
                            items[i] = (FltComplex)(Complex)arrItems[i];
                        }

                        x = new HyComplexMatrix(this, items, new[] { 1, num_rows_cols });
                    }
                    else if (FltType == typeof(double))
                    {
                        Complex[] items = new Complex[num_rows_cols];
                        for (int i = 0; i < num_rows_cols; i++)
                        {
                            items[i] = (Complex)arrItems[i].value;
                        }

                        x = new HyComplexMatrix(this, items, new[] { 1, num_rows_cols });
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                }
                else if (type == QValue.Types.QVT_MATRIX || type == QValue.Types.QVT_MATRIX)
                {
                    HyMatrix[] items = new HyMatrix[num_rows_cols];
                    for (int i = 0; i < num_rows_cols; i++)
                    {
                        items[i] = (HyMatrix)arrItems[i].value;
                    }
                    
                    x = HyMatrix.VertCat(items);
                }
                else if (type == QValue.Types.QVT_COMPLEXMATRIX)
                {
                    HyComplexMatrix[] items = new HyComplexMatrix[num_rows_cols];
                    for (int i = 0; i < num_rows_cols; i++)
                    {
                        items[i] = (HyComplexMatrix)arrItems[i].value;
                    }

                    x = HyComplexMatrix.VertCat(items);
                }
                else if (type == QValue.Types.QVT_TYPEDOBJECT)
                {
                    HyStruct s0 = (HyStruct)arrItems[0].value;
                    GetRawDelegate getRaw = s0.TypeInfo.GetTypedObjectInfo().getRaw;
                    Type rawType = s0.TypeInfo.GetTypedObjectInfo().rawType;

                    Array items = GenericTypes.NewArray(rawType, num_rows_cols);
                    for (int i = 0; i < num_rows_cols; i++)
                    {
                        HyStruct s = (HyStruct)arrItems[i].value;
                        if (!s.TypeInfo.Equals(s0.TypeInfo))
                        {
                            throw new InvalidOperationException("Matrix construction expects all items to have the same type!");
                        }

                        items.SetValue(getRaw((HyStruct)arrItems[i].value), i);
                    }

                    x = new HyMatrix(this, rawType, items, ElemMaxDims.None, new[] { 1, num_rows_cols });
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            else
            {
                x = new HyMatrix(this, FltType, GenericTypes.NewArray(FltType, 0), ElemMaxDims.None, new[] { 1, 0 });
            }

            // Free allocated memory
            for (int i = 0; i < num_rows_cols; i++)
            {
                arrItems[i].Dispose();
            }

            // Return the constructed matrix
            stack.Push(x);
        }

        public void ConstructCellMatrix(int num_args)
        {
            var arrItems = stack.PopValue(num_args);

            bool uniform = true;
            var firstItemType = QValue.Types.QVT_VOID;
            int itemDims = 0;
            int maxItemDims = 0;
            for (var i = 0; i < arrItems.Length && uniform; i++)
            {
                switch (arrItems[i].type)
                {
                    case QValue.Types.QVT_MATRIX:
                        itemDims = Math.Max(itemDims, ((Matrix)arrItems[i].value).numdims);
                        break;
                    case QValue.Types.QVT_COMPLEXMATRIX:
                        itemDims = Math.Max(itemDims, ((ComplexMatrix)arrItems[i].value).numdims);
                        break;
                }

                if (i > 0) uniform &= (arrItems[i].type == firstItemType);

                maxItemDims = Math.Max(maxItemDims, itemDims);

                firstItemType = arrItems[i].type;
            }

            HyMatrix cell;

            if (uniform && (firstItemType != QValue.Types.QVT_VOID && firstItemType != QValue.Types.QVT_NAMED_PARAM))
            {
                var maxDims = new ElemMaxDims(maxItemDims);

                Type rawElemType;
                switch (firstItemType)
                {
                    case QValue.Types.QVT_SCALAR: rawElemType = FltType; break;
                    case QValue.Types.QVT_COMPLEXSCALAR: rawElemType = ComplexFltType; break;
                    case QValue.Types.QVT_MATRIX:
                        rawElemType = typeof(HyMatrix); break;
                    case QValue.Types.QVT_COMPLEXMATRIX: rawElemType = typeof(HyComplexMatrix); break;
                    case QValue.Types.QVT_LAMBDAEXPRESSION: rawElemType = typeof(QLambdaExpression); break;
                    case QValue.Types.QVT_STRING: rawElemType = typeof(string); break;
                    default:
                        stack.Push(new HyMatrix(this, typeof(QValue), arrItems, ElemMaxDims.None, new[] { 1, arrItems.Length }));
                        return;
                }

                var elems = GenericTypes.NewArray(rawElemType, arrItems.Length);
                cell = new HyMatrix(this, rawElemType, elems, maxDims, new[] { 1, arrItems.Length });
            }
            else if (uniform && firstItemType == QValue.Types.QVT_NAMED_PARAM)
            {
                QObject values = new QObject();
                for (int i = 0; i < arrItems.Length; i++)
                {
                    QNamedParam item = (QNamedParam)arrItems[i].value;
                    values[item.paramName] = item.value;
                    item.Release();
                }

                stack.Push(values);
                return;
            }
            else
            {
                cell = new HyMatrix(this, typeof(QValue), new QValue[arrItems.Length], ElemMaxDims.None, new[] { 1, arrItems.Length });
            }

            for (int i = 0; i < arrItems.Length; i++)
            {
                cell.SetAt(i, arrItems[i]);
                arrItems[i].Dispose();
            }
            
            // Return the constructed matrix
            stack.Push(cell);
        }

        public void FunctionCall(string function_name, int num_args)
        {
            QFunctionKey key = new QFunctionKey(function_name, num_args);

            QValue[] args = stack.PopValue(num_args);
            if (!rre.FunctionCall(key, stack, args))
            {
                throw new InvalidOperationException(string.Format("The function '{0}' with {1} arguments is not defined!", function_name, num_args));
            }
            LogReductionFunctionCall(function_name, args);
        }

        public bool FunctionExists(string function_name, int num_args)
        {
            QFunctionKey key = new QFunctionKey(function_name, num_args);
            return rre.LookupFunction(key).Length > 0;
        }

        // Convenience methods

        private void ExtractIndices(int num_indices, out QValue[] indices, out int[] i_ind, out bool single_index, out bool vector_index)
        {
            switch (num_indices)
            {
                case 1:
                    indices = new QValue[1];
                    indices[0] = stack.Pop();
                    QValue idx = indices[0];
                    i_ind = new int[1];
                    single_index = idx.type == QValue.Types.QVT_SCALAR;
                    vector_index = false;

                    if (single_index)
                    {
                        i_ind[0] = idx.ToInt();
                    }
                    else
                    {
                        if (idx.type != QValue.Types.QVT_VOID && idx.type != QValue.Types.QVT_MATRIX)
                        {
                            throw new ApplicationException("Invalid array/matrix indexer!");
                        }

                        if (idx.type == QValue.Types.QVT_MATRIX && ((Matrix) idx.value).numdims == 1)
                        {
                            vector_index = true;
                        }
                    }
                    break;
                case 2:
                    indices = new QValue[2];
                    indices[1] = stack.Pop();
                    indices[0] = stack.Pop();
                    QValue rows = indices[0];
                    QValue cols = indices[1];
                    i_ind = new int[2];
                    single_index = rows.type == QValue.Types.QVT_SCALAR && cols.type == QValue.Types.QVT_SCALAR;
                    vector_index = false;

                    if (single_index)
                    {
                        i_ind[0] = rows.ToInt();
                        i_ind[1] = cols.ToInt();
                    }
                    else if (
                        (rows.type != QValue.Types.QVT_VOID && rows.type != QValue.Types.QVT_MATRIX && rows.type != QValue.Types.QVT_SCALAR) || 
                        (cols.type != QValue.Types.QVT_VOID && cols.type != QValue.Types.QVT_MATRIX && cols.type != QValue.Types.QVT_SCALAR))
                    {
                        throw new ApplicationException("Invalid array/matrix indexer!");
                    }
                    break;
                default:
                    i_ind = new int[num_indices];
                    indices = new QValue[num_indices];
                    single_index = true;
                    vector_index = false;

                    for (int p = num_indices - 1; p >= 0; p--)
                    {
                        QValue idx1 = indices[p] = stack.Pop();

                        switch (idx1.type)
                        {
                            case QValue.Types.QVT_VOID:
                                single_index = false;
                                break;
                            case QValue.Types.QVT_SCALAR:
                                i_ind[p] = idx1.ToInt();
                                break;
                            case QValue.Types.QVT_MATRIX:
                                single_index = false;
                                break;
                            default:
                                throw new ApplicationException("Invalid array/matrix indexer!");
                        }
                    }
                    break;
            }
        }

        private static bool ProcessIndices(int[] ind, int[] dims, BoundaryAccessMode boundsMode)
        {
            int i = 0, j = 0;

            // If vector, check both dimensions
            if (ind.Length == 1) j = dims[0] > 1 ? 0 : dims[1] > 1 ? 1 : 2;

            while (i < ind.Length)
            {
                int d = j < dims.Length ? dims[j] : 1;
                
                if (ind[i] < 0 || ind[i] >= d)
                {
                    switch (boundsMode)
                    {
                        case BoundaryAccessMode.Zero:
                            return true;
                        case BoundaryAccessMode.Default:
                            if (ind.Length > 1)
                            {
                                throw new IndexOutOfRangeException(string.Format("Index {0} (with value {2}) out of range (0..{1})!", i + 1, d - 1, ind[i]));
                            }
                            else return true;
                    }
                }

                i++;
                j++;
            }

            return false;
        }

        public QValue ArrayGetAt(QValue x, int[] indices, BoundaryAccessMode boundsMode)
        {
            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                    HyMatrix matrix = (HyMatrix)x.value;

                    if ((boundsMode != BoundaryAccessMode.Unchecked) && ProcessIndices(indices, matrix.dims, boundsMode))
                    {
                        if (matrix.IsElemRefCountable || boundsMode == BoundaryAccessMode.Default)
                        {
                            throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
                        }
                        else
                        {
                            return new QValue(0.0);
                        }
                    } 

                    switch (indices.Length)
                    {
                        case 1: return matrix.GetAt(indices[0]);
                        case 2: return matrix.GetAt(indices[0], indices[1]);
                        case 3: return matrix.GetAt(indices[0], indices[1], indices[2]);
                        default: return matrix.GetAt(indices);
                    }
                    
                case QValue.Types.QVT_COMPLEXMATRIX:
                    HyComplexMatrix cmatrix = (HyComplexMatrix)x.value;

                    if ((boundsMode != BoundaryAccessMode.Unchecked) && ProcessIndices(indices, cmatrix.dims, boundsMode))
                    {
                        if (boundsMode == BoundaryAccessMode.Default)
                        {
                            throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
                        }
                        else
                        {
                            return new QValue(new Complex(0.0));
                        }
                    }

                    switch (indices.Length)
                    {
                        case 1: return cmatrix[indices[0]];
                        case 2: return cmatrix[indices[0], indices[1]];
                        case 3: return cmatrix[indices[0], indices[1], indices[2]];
                        default: return cmatrix[indices];
                    }

                default:
                    try
                    {
                        if (rre.ArrayGetSliceAt(x, CoreUtils.Map(indices, ind => new QValue(ind)), boundsMode))
                        {
                            return stack.Pop();
                        }
                    }
                    finally
                    {
                        foreach (QValue index in indices)
                        {
                            index.Dispose();
                        }
                    }

                    throw new ApplicationException(string.Format("Slice access [] is not supported for objects of type `{0}`", x.TypeName));
            }
        }

        public void ArraySetAt(QValue x, int[] indices, QValue val, BoundaryAccessMode boundsMode)
        {
            switch (x.type)
            {
                case QValue.Types.QVT_MATRIX:
                    HyMatrix matrix = (HyMatrix)x.value;
                    if ((boundsMode != BoundaryAccessMode.Unchecked) && ProcessIndices(indices, matrix.dims, boundsMode))
                    {
                        if (boundsMode == BoundaryAccessMode.Default)
                        {
                            throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
                        }
                        else
                        {
                            return;
                        }
                    }

                    if (x.type == QValue.Types.QVT_MATRIX && 
                        val.type == QValue.Types.QVT_MATRIX && 
                        ((Matrix)val.value).numel == 1)
                    {
                        ((Matrix)val.value).BeginRead();
                        val = ((Matrix)val.value)[0];
                    }

                    switch (indices.Length)
                    {
                        case 1: matrix.SetAt(indices[0], val); break;
                        case 2: matrix.SetAt(indices[0], indices[1], val); break;
                        case 3: matrix.SetAt(indices[0], indices[1], indices[2], val); break;
                        default: matrix.SetAt(indices, val); break;
                    }
                    break;

                case  QValue.Types.QVT_COMPLEXMATRIX:
                    HyComplexMatrix cmatrix = (HyComplexMatrix)x.value;

                    if ((boundsMode != BoundaryAccessMode.Unchecked) && ProcessIndices(indices, cmatrix.dims, boundsMode))
                    {
                        if (boundsMode == BoundaryAccessMode.Default)
                        {
                            throw new IndexOutOfRangeException(IndexOutOfRangeMessage);
                        }
                        else
                        {
                            return;
                        }
                    }

                    if (val.type == QValue.Types.QVT_COMPLEXMATRIX && ((HyComplexMatrix)val.value).numel == 1)
                    {
                        ((HyComplexMatrix)val.value).BeginRead();
                        val = ((HyComplexMatrix)val.value)[0];
                    }

                    switch (indices.Length)
                    {
                        case 1: cmatrix[indices[0]] = val.ToComplex(); break;
                        case 2: cmatrix[indices[0], indices[1]] = val.ToComplex(); break;
                        case 3: cmatrix[indices[0], indices[1], indices[2]] = val.ToComplex(); break;
                        default: cmatrix[indices] = val.ToComplex(); break;
                    }
                    break;

                default:
                    try
                    {
                        if (rre.ArraySetSliceAt(x, CoreUtils.Map(indices, ind => new QValue(ind)), val, boundsMode))
                        {
                            stack.Pop().Dispose();
                            break;
                        }
                    }
                    finally
                    {
                        foreach (QValue index in indices)
                        {
                            index.Dispose();
                        }
                    }

                    throw new ApplicationException(string.Format("Slice assignment is not supported for objects of type `{0}`", x.TypeName));
            }
        }

        #endregion

        #region extension point utils

        internal QValue vec(params double[] v)
        {
            Array items;

            switch (TypeEnvironment.ScalarType)
            {
                case ScalarTypes.Half:
                    HalfFloat[] items0 = new HalfFloat[v.Length];
                    for (int i = 0; i < v.Length; i++)
                    {
                        items0[i] = new HalfFloat(v[i]);
                    }

                    items = items0;
                    break;

                case ScalarTypes.Single:
                    float[] items2 = new float[v.Length];
                    for (int i = 0; i < v.Length; i++)
                    {
                        items2[i] = (float)v[i];
                    }

                    items = items2;
                    break;

                case ScalarTypes.Double:
                    double[] items3 = new double[v.Length];
                    for (int i = 0; i < v.Length; i++)
                    {
                        items3[i] = v[i];
                    }

                    items = items3;
                    break;

                default:
                    throw new NotImplementedException();
            }

            return matrixFactory.New(AllocationFlags.None, items, new[] { 1, v.Length });
        }

        private int[] ParseDims(QValue dims, int[] @default)
        {
            switch (dims.type)
            {
                case QValue.Types.QVT_SCALAR:
                    int[] dims1 = @default;
                    dims1[1] = Convert.ToInt32(dims.value);

                    return dims1;

                case QValue.Types.QVT_MATRIX:
                    Matrix matrix = (Matrix)dims.value;
                    if (matrix.numdims != 1 || matrix.numel < 1)
                    {
                        break;
                    }

                    matrix.BeginRead();
                    if (matrix.numel <= 3)
                    {
                       int[] dims2 = @default;
                       dims2[0] = Convert.ToInt32(matrix[0]);
                       dims2[1] = matrix.numel > 1 ? Convert.ToInt32(matrix[1]) : @default[1];
                       dims2[2] = matrix.numel > 2 ? Convert.ToInt32(matrix[2]) : @default[2];
                       return dims2;
                    }

                    int[] dims3 = new int[matrix.numel];
                    for (int i = 0; i < dims3.Length; i++)
                    {
                        dims3[i] = Convert.ToInt32(matrix[i]);
                    }

                    return dims3;

                case QValue.Types.QVT_COMPLEXMATRIX:
                    ComplexMatrix cmatrix = (ComplexMatrix)dims.value;
                    if (cmatrix.numdims != 1 || cmatrix.numel < 1 || cmatrix.numel > 16) 
                    {
                        break;
                    }

                    cmatrix.BeginRead();
                    if (cmatrix.numel <= 3)
                    {
                       int[] dims4 = @default;
                       dims4[0] = Convert.ToInt32(cmatrix[0]);
                       dims4[1] = cmatrix.numel > 1 ? Convert.ToInt32(cmatrix[1]) : @default[1];
                       dims4[2] = cmatrix.numel > 2 ? Convert.ToInt32(cmatrix[2]) : @default[2];
                       return dims4;
                    }

                    int[] dims5 = new int[cmatrix.numel];
                    for (int i = 0; i < dims5.Length; i++)
                    {
                        dims5[i] = Convert.ToInt32(cmatrix[i]);
                    }

                    return dims5;
            }

            throw new InvalidOperationException("'dims' argument should be a vector!");
        }

        private QValue vec3(double x, double y, double z)
        {
            Array items;

            switch (runtimeSettings.TypeEnvironment.ScalarType)
            {
                case ScalarTypes.Single:
                    items = new[] { (float)x, (float)y, (float)z };
                    break;

                case ScalarTypes.Double:
                    items = new[] { x, y, z };
                    break;

                case ScalarTypes.Half:
                    items = new[] { (HalfFloat)x, (HalfFloat)y, (HalfFloat)z };
                    break;

                default:
                    throw new NotImplementedException();
            }

            return matrixFactory.New(AllocationFlags.None, items, new[] { 1, 3 });
        }
        #endregion
    }
}
