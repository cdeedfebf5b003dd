 /*
  * Implements built-in functions that report the number of dimensions and the size of values,
  * check whether two shapes or size vectors agree, cast scalars to a type spec, and convert
  * between real and complex values. The Recursive* helpers apply an operator or a callback element
  * by element over cell matrices, and member by member over untyped or typed objects. For each
  * element they push the operands onto the engine's shared EvaluationStack, run the operator or
  * callback, pop one result, store it in a new container and release it. complex and real recurse
  * into cell matrices this way: their callbacks pop their own arguments and push the result of
  * calling themselves. Matrix results are built through the engine's MatrixFactory and use its
  * configured scalar type.
  */
 using System;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Reflection;

using Quasar.Compiler;

using Quasar.Computations.Math;
using Quasar.TypeSystem;

namespace Quasar.Computations
{
    /// <summary>
    /// Core library / built-in function set
    /// </summary>
    public static partial class CoreLibrary
    {
        #region Matrix-to-Scalar functions

        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsSizePrimitive), ReturnValue(typeof(TypeInference), "ndims_speculator")]
        [Description("Function: ndims\n\nReturns the number of dimensions of x.\n\nThe value depends on the type of x:\n" +
           "o For matrices, the number of dimensions is 1 for vectors (vec), 2 for matrices (mat), 3 for cubes (cube) etc.\n" +
           "o For all other data structures, the number of dimensions is 0\n\n" +
           ": function y = ndims(x)\n\n")]
        [Category("Built-in functions")]
        public static QValue ndims(QValue a)
        {
            // dims starts at 0, so every type not listed below (real and complex scalars, objects
            // and the rest) reports zero dimensions.
            int dims = 0;
            switch (a.type)
            {
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    dims = ((Matrix)a).numdims;
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    dims = ((ComplexMatrix)a).numdims;
                    break;
                // A string counts as one-dimensional whatever its length, so "abc" and "" both
                // give 1.
                case QValue.Types.QVT_STRING:
                    dims = 1;
                    break;
            }
            // The int is returned through QValue's implicit conversion from int.
            return dims;
        }

        [Function(alias = "$compatsize", hidden = true), ReturnValue(QValue.Types.QVT_SCALAR)]
        public static QValue compatsize(QValue a, QValue b)
        {
            // The four real/complex pairings are dispatched separately. In both mixed cases the
            // real matrix is passed first, so the operands are swapped when a is the complex one.
            if (a.type == QValue.Types.QVT_MATRIX && b.type == QValue.Types.QVT_MATRIX)
                return Matrix.HasCompatibleDimensions((Matrix)a.value, (Matrix)b.value);
            else if (a.type == QValue.Types.QVT_MATRIX && b.type == QValue.Types.QVT_COMPLEXMATRIX)
                return ComplexMatrix.HasCompatibleDimensions((Matrix)a.value, (ComplexMatrix)b.value);
            else if (a.type == QValue.Types.QVT_COMPLEXMATRIX && b.type == QValue.Types.QVT_MATRIX)
                return ComplexMatrix.HasCompatibleDimensions((Matrix)b.value, (ComplexMatrix)a.value);
            else if (a.type == QValue.Types.QVT_COMPLEXMATRIX && b.type == QValue.Types.QVT_COMPLEXMATRIX)
                return ComplexMatrix.HasCompatibleDimensions((ComplexMatrix)a.value, (ComplexMatrix)b.value);
            // Any other pairing reaches this throw, including scalars, strings and cell matrices.
            throw new NotSupportedException("$compatsize: invalid argument types");
        }

        [Function(alias = "$compatsizevec", hidden = true), ReturnValue(QValue.Types.QVT_SCALAR)]
        public static QValue compatsizevec(QValue a, QValue b)
        {
            // Two scalars are compared as integers after ToInt, so they match when their integer
            // values are equal.
            if (a.type == QValue.Types.QVT_SCALAR && b.type == QValue.Types.QVT_SCALAR)
                return a.ToInt() == b.ToInt();
            if (!(a.type == QValue.Types.QVT_MATRIX || b.type == QValue.Types.QVT_MATRIX))
                throw new NotSupportedException("$compatsizevec: invalid argument types - vectors expected");
            Matrix x = (Matrix)a.value, y = (Matrix)b.value;

            // Both operands must be one-dimensional size vectors; anything with more dimensions is
            // rejected rather than compared.
            if (x.numdims != 1 || y.numdims != 1)
                throw new NotSupportedException("$compatsizevec: invalid argument types - vectors expected");
            // Vectors of different lengths are never compatible, so the raw data is not read in
            // that case.
            if (x.numel != y.numel)
                return false;

            // BeginRead is called on both matrices before their raw storage is read and converted
            // to int arrays.
            x.BeginRead(); y.BeginRead();
            int[] xdims = (int[])GenericTypes.Cast(x.raw, typeof(int));
            int[] ydims = (int[])GenericTypes.Cast(y.raw, typeof(int));

            // If GetNonSingletonDims returns the same count for both vectors, they match when
            // their Prod64 products are equal, so reorderings such as [2 3] and [3 2] pass.
            // Otherwise they must be equal entry by entry.
            if (CoreUtils.GetNonSingletonDims(xdims).Length == CoreUtils.GetNonSingletonDims(ydims).Length)
                return CoreUtils.Prod64(xdims) == CoreUtils.Prod64(ydims);
            else
                return xdims.SequenceEqual(ydims);
        }

        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsSizePrimitive), ReturnValue(typeof(TypeInference), "size_speculator")]
        [Description("Function: size\n\nReturns a vector with the size of x\n\n: function y = size(x)\n\n")]
        [Category("Built-in functions")]
        public static QValue size(QValue a)
        {
            QValue ret;
            switch (a.type)
            {
                // Real and complex scalars give the plain scalar 1, not a size vector.
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    ret = new QValue(1.0);
                    break;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        Matrix m = (Matrix)a.value;
                        // The matrix's full dims array is passed together with numdims, which sets
                        // how far sizeHelper may trim it.
                        ret = sizeHelper(m.dims, m.numdims);
                    }
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        ComplexMatrix m = (ComplexMatrix)a.value;
                        ret = sizeHelper(m.dims, m.numdims);
                    }
                    break;
                case QValue.Types.QVT_STRING:
                    {
                        // A string is sized as a 1-by-Length row. For "abc", dims {1,3} with
                        // numDims 1 gives [1 3], because sizeHelper only removes trailing entries
                        // equal to 1.
                        ret = sizeHelper(new int[] { 1, ((string)a.value).Length }, 1);
                    }
                    break;
                default:
                    // Objects, type info and the other remaining types have no size here and
                    // throw.
                    throw new NotSupportedException(string.Format("size: unsupported argument type '{0}'!", a.TypeName));
            }
            return ret;
        }

        /// <summary>
        /// Builds the size row vector. Trailing dimensions equal to 1 are dropped, but never below
        /// numDims entries. Example: dims {4,5,1,1} with numDims 2 gives [4 5]; dims {4,1,1} with
        /// numDims 1 gives [4]. A dims array no longer than numDims is kept whole.
        /// </summary>
        static QValue sizeHelper(int[] dims, int numDims)
        {
            int len = dims.Length;
            while (len > numDims && dims[len - 1] == 1)
                len--;
            int[] temp = new int[len];
            for (int i = 0; i < len; i++)
                temp[i] = dims[i];

            IComputationEngine ce = CoreLibrary.ComputationEngine;
            // The ints are converted to the type environment's native scalar type and wrapped as a
            // 1-by-len matrix.
            return ce.MatrixFactory.New(AllocationFlags.None, GenericTypes.Cast(temp, ce.TypeEnvironment.NativeScalarType), 1, temp.Length);
        }

        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsSizePrimitive), ReturnValue(typeof(TypeInference), "size_speculator")]
        [Description("Function: size\n\nReturns the size of x along dimension y (y=0,1,2)\n\n: function z = size(x, y)\n\n")]
        [Category("Built-in functions")]
        public static QValue size(QValue a, QValue dim)
        {
            QValue ret;
            // The engine, factory and float type are looked up once, because both matrix branches
            // need them to build vector results.
            IComputationEngine ce = CoreLibrary.ComputationEngine;
            IMatrixFactory matrixFactory = ce.MatrixFactory;
            Type fltType = ce.FltType;

            switch (a.type)
            {
                // A real scalar gives 1 for any dimension argument. A complex scalar is not listed
                // here, so it goes to the default case and throws.
                case QValue.Types.QVT_SCALAR:
                    ret = new QValue(1.0);
                    break;
                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    {
                        Matrix m = (Matrix)a.value;
                        // A non-matrix dim is read with ToInt and answered with one double from
                        // m.length. A matrix dim returns one length for each index it holds.
                        if (dim.type != QValue.Types.QVT_MATRIX)
                            ret = new QValue((double)m.length(dim.ToInt()));
                        else
                        {
                            Matrix indices = (Matrix)dim.value;
                            // A dimension list must be a one-dimensional vector; any other shape
                            // is rejected with the type name of argument 2.
                            if (indices.numdims != 1)
                                throw new NotSupportedException(
                                    string.Format("size: unsupported argument type for argument 2 (got: '{0}')!", dim.TypeName));

                            float[] t = new float[indices.numel];
                            indices.BeginRead();
                            // The indices are read as float. The raw array is reused when it is
                            // already float[]; otherwise a converted copy is made. Each entry is
                            // then truncated to int when it is looked up.
                            float[] retx = indices.raw as float[] ?? (float[])GenericTypes.Cast(indices.raw, typeof(float));

                            for (int i = 0; i < t.Length; i++)
                                t[i] = m.length((int)retx[i]);

                            // t is built as float[]. It is passed as is when the engine's scalar
                            // type is Single and converted to FltType otherwise, so the result
                            // matches the engine's precision.
                            ret = matrixFactory.New(AllocationFlags.None,
                                (ce.TypeEnvironment.ScalarType == ScalarTypes.Single) ? t : CoreUtils.Cast((Array)t, fltType), 1, t.Length);
                        }
                    }
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    {
                        // Same logic as the real matrix branch, with lengths taken from the
                        // complex matrix.
                        ComplexMatrix m = (ComplexMatrix)a.value;
                        if (dim.type != QValue.Types.QVT_MATRIX)
                            ret = new QValue((double)m.length(dim.ToInt()));
                        else
                        {
                            Matrix indices = (Matrix)dim.value;
                            if (indices.numdims != 1)
                                throw new NotSupportedException(
                                    string.Format("size: unsupported argument type for argument 2 (got: '{0}')!", dim.TypeName));

                            float[] t = new float[indices.numel];
                            indices.BeginRead();
                            float[] retx = indices.raw as float[] ?? (float[])GenericTypes.Cast(indices.raw, typeof(float));

                            for (int i = 0; i < t.Length; i++)
                                t[i] = m.length((int)retx[i]);

                            ret = matrixFactory.New(AllocationFlags.None,
                                (ce.TypeEnvironment.ScalarType == ScalarTypes.Single) ? t : CoreUtils.Cast((Array)t, fltType), 1, t.Length);
                        }

                    }
                    break;
                case QValue.Types.QVT_STRING:
                    {
                        string m = (string)a.value;
                        // Following the 0-based dimension numbering in the description, a string
                        // has Length along dimension 1 and 1 along every other dimension. For
                        // "abc", dim 0 gives 1 and dim 1 gives 3.
                        if (dim.type != QValue.Types.QVT_MATRIX)
                            ret = new QValue((double)((dim.ToInt() == 1) ? m.Length : 1));
                        else
                        {
                            Matrix indices = (Matrix)dim.value;
                            if (indices.numdims != 1)
                                throw new NotSupportedException(
                                    string.Format("size: unsupported argument type for argument 2 (got: '{0}')!", dim.TypeName));

                            // Unlike the matrix branches, the lengths are gathered as ints, and
                            // the index data is always converted, never reused.
                            int[] t = new int[indices.numel];
                            indices.BeginRead();
                            float[] retx = (float[])GenericTypes.Cast(indices.raw, typeof(float));

                            for (int i = 0; i < t.Length; i++)
                                t[i] = ((int)retx[i] == 1) ? m.Length : 1;

                            // The int array is always converted to FltType, so the result uses the
                            // engine's float type whatever its scalar setting.
                            ret = matrixFactory.New(AllocationFlags.None, CoreUtils.Cast((Array)t, fltType), 1, t.Length);
                        }
                    }
                    break;
                default:
                    // Any first-argument type other than real scalar, matrix, cell matrix, complex
                    // matrix or string is rejected here.
                    throw new NotSupportedException(
                		string.Format("size: unsupported type for argument 1 (got: '{0}')!", a.TypeName));
            }
            return ret;
        }
        #endregion

        #region General functions
        [Function(flags = BuiltInFunctionFlags.Parallelizable), ReturnValue(typeof(TypeInference), "cast_speculator")]
        [Description("Function: cast\n\nCasts a value to a different type. This function should only be used in the context of generic methods.\n\n: function y = cast(x, type)\n\n")]
        [Category("Built-in functions")]
        public static QValue cast(QValue q, QValue typeValue)
        {
            // When the type argument holds the default Types value, the input is returned
            // unchanged with an extra reference from Retain.
            if (typeValue.type == default(QValue.Types))
            {
                q.Retain(); return q;
            }
            // Otherwise the second argument must carry a QTypeInfo, which gives the target type
            // spec and flags.
            if (typeValue.type != QValue.Types.QVT_TYPEINFO)
                throw new ArgumentException("cast: the second argument should be a type name!");
            TypeSystem.QTypeInfo ti = (TypeSystem.QTypeInfo)typeValue.value;

            QValue.Types qvt = q.type, qtt = ti.typeSpec;
            // A value that already complies with the target spec is passed through, but only if no
            // integer precision flag is set. Integer targets always go through the clamping below.
            if (q.CompliesWithTypeSpec(ti) && (ti.flags & TypeSystem.QTypeInfo.Flags.Integer_PrecisionMask) == 0)
            {
                q.Retain();
                return q;
            }
            // Only real scalar sources are converted. Every other source type, or an unhandled
            // target, falls through to the final throw.
            if (qvt == QValue.Types.QVT_SCALAR)
            {
                // A complex target yields the complex form of the scalar.
                if (qtt == QValue.Types.QVT_COMPLEXSCALAR)
                    return q.ToComplex();
                else if (qtt == QValue.Types.QVT_SCALAR)
                {
                    // When bit value 16 is set in ti.flags, the value is clamped and truncated;
                    // without it the plain double is returned.
                    if (((int)ti.flags & 16) > 0)
                    {
                        // The range defaults to the int32 limits, which apply when no precision
                        // flag is set.
                        double dbl = q.ToDouble(), minValue = int.MinValue, maxValue = int.MaxValue;
                        var flags = ti.flags & TypeSystem.QTypeInfo.Flags.Integer_PrecisionMask;
                        if (flags > 0)
                        {
                            switch (flags)
                            {
                                case TypeSystem.QTypeInfo.Flags.Integer_int8:
                                    minValue = -128; maxValue = 127; break;
                                case TypeSystem.QTypeInfo.Flags.Integer_uint8:
                                    minValue = 0; maxValue = 255; break;
                                case TypeSystem.QTypeInfo.Flags.Integer_int16:
                                    minValue = -32768; maxValue = 32767; break;
                                case TypeSystem.QTypeInfo.Flags.Integer_uint16:
                                    minValue = 0; maxValue = 65535; break;
                                case TypeSystem.QTypeInfo.Flags.Integer_int32:
                                    minValue = -2147483648; maxValue = 2147483647; break;
                                case TypeSystem.QTypeInfo.Flags.Integer_uint32:
                                    minValue = 0; maxValue = 4294967295; break;
                                // The 64-bit cases clamp the double and return it directly,
                                // skipping the int conversion below. This avoids the int and long
                                // casts, which cannot hold these ranges.
                                case TypeSystem.QTypeInfo.Flags.Integer_int64:
                                    if (dbl < -9223372036854775808d) dbl = -9223372036854775808d;
                                    else if (dbl > 9223372036854775807d) dbl = 9223372036854775807d;
                                    return dbl;
                                case TypeSystem.QTypeInfo.Flags.Integer_uint64:
                                    if (dbl < 0) dbl = 0;
                                    else if (dbl > 18446744073709551615d) dbl = 18446744073709551615d;
                                    return dbl;
                            }
                        }
                        // The value is clamped into the selected range. Example: 300 cast to uint8
                        // becomes 255, and -500 cast to int8 becomes -128.
                        if (dbl < minValue) dbl = minValue;
                        else if (dbl > maxValue) dbl = maxValue;

                        // Every range at or below int32 reaches this point. For uint32, values
                        // above int.MaxValue are truncated through a long instead.
                        if (dbl > int.MaxValue) return (double)(long)dbl;
                        // The cast to int truncates toward zero, so -3.7 becomes -3 and 2.9
                        // becomes 2.
                        return (int)dbl;
                    }
                    else
                        return q.ToDouble();
                }
            }
            // Non-scalar sources and scalar sources with non-scalar targets end here.
            throw new InvalidOperationException(string.Format("cast: cannot cast from '{0}' to '{1}'!", q.TypeName, ti.ToString()));
        }

        /// <summary>
        /// Applies a binary operator to matching elements of two cell matrices. Shapes must be
        /// compatible, and element types must agree unless either matrix holds QValue elements. The
        /// result takes a's element type, maximum dimensions and shape.
        /// </summary>
        public static QValue RecursiveCellMatrixOperation(Matrix a, Matrix b, OperatorTypes op)
        {
            if (!Matrix.HasCompatibleDimensions(a, b))
                throw new InvalidOperationException("Cell arrays should have equal dimensions for operator '" + op.ToCustomString() + "'!");
            if (a.elemType != b.elemType && a.elemType != typeof(QValue) && b.elemType != typeof(QValue))
                throw new InvalidOperationException("Cell matrices should have the same parameter type for operator '" + op.ToCustomString() + "'!");

            IComputationEngine ce = ComputationEngine;
            Matrix result = ce.MatrixFactory.New(AllocationFlags.None, GenericTypes.NewArray(a.elemType, a.numel), a.elemMaxDims, a.dims);
            IEvaluationStack evalStack = ce.EvaluationStack;

            for (int i = 0; i < a.numel; i++)
            {
                // a's element is pushed before b's, so the operator sees a[i] op b[i]. Swapping
                // these pushes would change the result for non-commutative operators.
                evalStack.Push(a.GetAt(i));
                evalStack.Push(b.GetAt(i));

                evalStack.Process(op);
                // The result is popped and stored at the same linear index, then val is released
                // after SetAt.
                QValue val = evalStack.PopValue();
                result.SetAt(i, val);
                Release(val);
            }
            return result;
        }

        /// <summary>
        /// Scalar-on-the-left form: the same aScalar is pushed as the left operand for every
        /// element, and the result copies b's element type and shape. No shape check is needed.
        /// </summary>
        public static QValue RecursiveCellMatrixOperation(QValue aScalar, Matrix b, OperatorTypes op)
        {
            IComputationEngine ce = ComputationEngine;
            Matrix result = ce.MatrixFactory.New(AllocationFlags.None, GenericTypes.NewArray(b.elemType, b.numel), b.elemMaxDims, b.dims);
            IEvaluationStack evalStack = ce.EvaluationStack;

            for (int i = 0; i < b.numel; i++)
            {
                evalStack.Push(aScalar);
                evalStack.Push(b.GetAt(i));

                evalStack.Process(op);
                QValue val = evalStack.PopValue();
                result.SetAt(i, val);
                Release(val);
            }
            return result;
        }

        /// <summary>
        /// Scalar-on-the-right form: a's elements are the left operands and bScalar is pushed as
        /// the right operand each time.
        /// </summary>
        public static QValue RecursiveCellMatrixOperation(Matrix a, QValue bScalar, OperatorTypes op)
        {
            IComputationEngine ce = ComputationEngine;
            Matrix result = ce.MatrixFactory.New(AllocationFlags.None, GenericTypes.NewArray(a.elemType, a.numel), a.elemMaxDims, a.dims);
            IEvaluationStack evalStack = ce.EvaluationStack;

            for (int i = 0; i < a.numel; i++)
            {
                evalStack.Push(a.GetAt(i));
                evalStack.Push(bScalar);
                evalStack.Process(op);
                QValue val = evalStack.PopValue();
                result.SetAt(i, val);
                Release(val);
            }
            return result;
        }

        /// <summary>
        /// Applies a function callback across cell-matrix arguments. The template is the first
        /// cell-matrix argument; First throws if there is none. The callback must pop every
        /// argument pushed for an element and push exactly one result.
        /// </summary>
        public static QValue RecursiveCellMatrixOperation(Action action, string functionName, params QValue[] args)
        {
            Matrix templateMatrix = (Matrix)args.First((e) => e.type == QValue.Types.QVT_CELLMATRIX).value;
            Matrix result = null;

            // Every cell-matrix argument must match the template's dimensions and exact element
            // type. There is no QValue exemption here, unlike the operator overload.
            if (args.Any((e) => e.type == QValue.Types.QVT_CELLMATRIX && (!Matrix.HasCompatibleDimensions(templateMatrix, (Matrix)e.value) || templateMatrix.elemType != ((Matrix)e.value).elemType)))
                throw new InvalidOperationException("Cell arrays should have equal dimensions and parameter type for function '" + functionName + "'!");

            IComputationEngine ce = ComputationEngine;
            IEvaluationStack evalStack = ce.EvaluationStack;

            for (int i = 0; i < templateMatrix.numel; i++)
            {
                // Arguments are pushed in call order. Cell matrices contribute their i-th element,
                // and scalars are repeated for every element. Any other type throws, possibly
                // after earlier elements have been processed.
                foreach (QValue arg in args)
                {
                    switch (arg.type)
                    {
                        case QValue.Types.QVT_CELLMATRIX:
                            evalStack.Push(((Matrix)arg.value).GetAt(i));
                            break;
                        case QValue.Types.QVT_SCALAR:
                        case QValue.Types.QVT_COMPLEXSCALAR:
                            evalStack.Push(arg);
                            break;
                        default:
                            throw new InvalidOperationException("Invalid argument type for recursive cell operation!");
                    }
                }
                action();

                QValue val = evalStack.PopValue();
                // The result is created on the first pass as a QValue-typed Zeros matrix with the
                // template's shape. If the template has no elements, the loop never runs and null
                // is returned.
                if (result == null)
                    result = ce.MatrixFactory.Zeros(AllocationFlags.None, typeof(QValue), templateMatrix.elemMaxDims, templateMatrix.dims);

                result.SetAt(i, val);
                Release(val);
            }

            return result;
        }

        /// <summary>
        /// Applies an operator member by member to two untyped objects. They must have the same
        /// members, and the key order comes from a.
        /// </summary>
        public static QValue RecursiveObjectOperation(QObject a, QObject b, OperatorTypes op)
        {
            if (!a.HasSameMembers(b))
                throw new InvalidOperationException("Objects are not compatible for operator " + op.ToCustomString() + "!");

            IComputationEngine ce = ComputationEngine; 
            IEvaluationStack evalStack = ce.EvaluationStack;

            QObject result = new QObject();
            foreach (string key in a)
            {
                // Each member of a and b is pushed with PushRef, left operand first.
                evalStack.PushRef(a[key]);
                evalStack.PushRef(b[key]);
                evalStack.Process(op);
                QValue val = evalStack.PopValue();
                // The assignment stores val under the key in the result, and the same value is
                // then passed to Release.
                Release(result[key] = val);
            }
            return result;
        }

        /// <summary>
        /// Typed form: both objects must have equal TypeInfo. The result is a new instance of a's
        /// type definition, filled field by field in the order of type.fields.Keys.
        /// </summary>
        public static QValue RecursiveObjectOperation(QTypedObject a, QTypedObject b, OperatorTypes op)
        {
            if (!a.TypeInfo.Equals(b.TypeInfo))
                throw new InvalidOperationException("Objects are not compatible for operator " + op.ToCustomString()  + "!");
           
            IComputationEngine ce = ComputationEngine;
            IEvaluationStack evalStack = ce.EvaluationStack;
            TypeSystem.TypedObjectInfo type = a.TypeInfo.typedObjectDef;

            QTypedObject result = type.CreateInstance<QTypedObject>(ce, true);
            foreach (string key in type.fields.Keys)
            {
                // Field values are fetched through GetValue with the engine, and a's value is
                // pushed before b's.
                evalStack.Push(a.GetValue(ce, key));
                evalStack.Push(b.GetValue(ce, key));
                evalStack.Process(op);
                QValue val = evalStack.PopValue();

                result.SetValue(ce, key, val);
                Release(val);
            }
            return result;
        }

        /// <summary>
        /// Scalar-left untyped form: aScalar is the left operand for every member of b. The result
        /// gets b's keys.
        /// </summary>
        public static QValue RecursiveObjectOperation(QValue aScalar, QObject b, OperatorTypes op)
        {
            IComputationEngine ce = ComputationEngine; 
            IEvaluationStack evalStack = ce.EvaluationStack;

            QObject result = new QObject();
            foreach (string key in b)
            {
                evalStack.Push(aScalar);
                evalStack.PushRef(b[key]);
                evalStack.Process(op);
                Release(result[key] = evalStack.PopValue());
            }
            return result;
        }

        /// <summary>
        /// Scalar-left typed form: the result is a fresh instance of b's type, and aScalar is
        /// pushed before each field value.
        /// </summary>
        public static QValue RecursiveObjectOperation(QValue aScalar, QTypedObject b, OperatorTypes op)
        {
            IComputationEngine ce = ComputationEngine;
            IEvaluationStack evalStack = ce.EvaluationStack;
            TypeSystem.TypedObjectInfo type = b.TypeInfo.typedObjectDef;

            QTypedObject result = type.CreateInstance<QTypedObject>(ce, true);
            foreach (string key in type.fields.Keys)
            {
                evalStack.Push(aScalar);
                evalStack.Push(b.GetValue(ce, key));
                evalStack.Process(op);
                QValue val = evalStack.PopValue();
                result.SetValue(ce, key, val);
                Release(val);
            }
            return result;
        }

        /// <summary>
        /// Object-left untyped form: each member of a is the left operand and the scalar b is the
        /// right.
        /// </summary>
        public static QValue RecursiveObjectOperation(QObject a, QValue b, OperatorTypes op)
        {
            IComputationEngine ce = ComputationEngine;
            IEvaluationStack evalStack = ce.EvaluationStack;

            QObject result = new QObject();
            foreach (string key in a)
            {
                evalStack.PushRef(a[key]);
                evalStack.Push(b);
                evalStack.Process(op);
                Release(result[key] = evalStack.PopValue());
            }
            return result;
        }

        /// <summary>
        /// Object-left typed form: fields of a are the left operands and b is pushed as the right
        /// operand for every field.
        /// </summary>
        public static QValue RecursiveObjectOperation(QTypedObject a, QValue b, OperatorTypes op)
        {
            IComputationEngine ce = ComputationEngine;
            IEvaluationStack evalStack = ce.EvaluationStack;
            TypeSystem.TypedObjectInfo type = a.TypeInfo.typedObjectDef;

            QTypedObject result = type.CreateInstance<QTypedObject>(ce, true);
            foreach (string key in type.fields.Keys)
            {
                evalStack.Push(a.GetValue(ce, key));
                evalStack.Push(b);
                evalStack.Process(op);
                QValue val = evalStack.PopValue();
                result.SetValue(ce, key, val);
                Release(val);
            }
            return result;
        }

        public static QValue RecursiveObjectOperation(Action action, string functionName, params QValue[] args)
        {
            // Exactly one object kind must be present. Mixing untyped and typed objects throws,
            // and so does passing no objects at all. For example, (obj, 2) is accepted, while
            // (obj, typedObj) and (2, 3) are rejected.
            if (args.Any((e) => e.type == QValue.Types.QVT_UNTYPEDOBJECT) == args.Any((e) => e.type == QValue.Types.QVT_TYPEDOBJECT))
                throw new InvalidOperationException(string.Format("Function '{0}' does not support the specified argument types!", functionName));

            // The first object argument is the template whose keys or fields drive the iteration.
            // Every other object of the same kind must match it.
            QValue templateObject = args.First((e) => e.type == QValue.Types.QVT_UNTYPEDOBJECT || e.type == QValue.Types.QVT_TYPEDOBJECT);
            if (args.Any((e) => (e.type == QValue.Types.QVT_UNTYPEDOBJECT && !((QObject)e).HasSameMembers((QObject)templateObject.value)) ||
                (e.type == QValue.Types.QVT_TYPEDOBJECT && !((QTypedObject)e).TypeInfo.Equals(((QTypedObject)templateObject).TypeInfo))))
                throw new InvalidOperationException("Objects are not compatible for function '" + functionName + "'!");

            QValue result;

            IComputationEngine ce = ComputationEngine;
            IEvaluationStack evalStack = ce.EvaluationStack;

            // Untyped path: for each template key, every argument is pushed in call order, objects
            // by their member and scalars as themselves. The callback then runs and its single
            // pushed result is stored under the key.
            if (templateObject.type == QValue.Types.QVT_UNTYPEDOBJECT)
            {
                result = new QObject();
                foreach (string key in (QObject)templateObject)
                {
                    foreach (QValue arg in args)
                    {
                        switch (arg.type)
                        {
                            case QValue.Types.QVT_UNTYPEDOBJECT:
                                evalStack.PushRef(((QObject)arg)[key]);
                                break;
                            case QValue.Types.QVT_SCALAR:
                            case QValue.Types.QVT_COMPLEXSCALAR:
                                evalStack.Push(arg);
                                break;
                            default:
                                throw new InvalidOperationException("Invalid argument type for recursive object operation!");
                        }
                    }
                    action();
                    QValue val = evalStack.PopValue();
                    ((QObject)result)[key] = val;
                    Release(val);
                }
            }
            else
            {
                // Typed path: same pattern over the template type's fields, with a new instance of
                // that type as the result.
                TypeSystem.TypedObjectInfo t = ((QTypedObject)templateObject).TypeInfo.typedObjectDef;
                result = t.CreateInstance<QTypedObject>(ce, true);
                foreach (var kvp in t.fields)
                {
                    foreach (QValue arg in args)
                    {
                        switch (arg.type)
                        {
                            case QValue.Types.QVT_TYPEDOBJECT:
                                evalStack.Push(((QTypedObject)arg).GetValue(ce, kvp.Key));
                                break;
                            case QValue.Types.QVT_SCALAR:
                            case QValue.Types.QVT_COMPLEXSCALAR:
                                evalStack.Push(arg);
                                break;
                            default:
                                throw new InvalidOperationException("Invalid argument type for recursive object operation!");
                        }
                    }
                    action();
                    QValue val = evalStack.PopValue();
                    ((QTypedObject)result).SetValue(ce, kvp.Key, val);
                    Release(val);
                }
            }

            return result;
        }
        #endregion

        #region Math: Complex
        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator), ReturnValue(typeof(TypeInference), "complex_speculator")]
        [Description("Function: complex\n\nConverts a real-valued number/matrix to a complex-valued number/matrix\n\n: function y = complex(re)\n\n")]
        [Category("Built-in functions")]
        public static QValue complex(QValue re)
        {
            QValue ret;
            switch (re.type)
            {
                case QValue.Types.QVT_SCALAR:
                    // The scalar's double is wrapped in a Complex.
                    ret = new QValue(new Complex((double)re.value));
                    break;

                case QValue.Types.QVT_MATRIX:
                    // A real matrix is converted by Factory.Complex.
                    ret = Factory.Complex((Matrix)re.value);
                    break;

                case QValue.Types.QVT_COMPLEXSCALAR:
                case QValue.Types.QVT_COMPLEXMATRIX:
                    // Values that are already complex are returned as they are, with Addref taking
                    // the extra reference the caller receives.
                    ret = re;
                    Addref(ret);
                    break;

                case QValue.Types.QVT_CELLMATRIX:
                    // Cell matrices recurse: the callback pops the one pushed element, pushes
                    // complex of it and disposes the popped value.
                    ret = RecursiveCellMatrixOperation(() =>
                    {
                        IComputationEngine ce = ComputationEngine;
                        QValue a1 = ce.EvaluationStack.Pop();
                        ce.EvaluationStack.Push(complex(a1));
                        a1.Dispose();
                    }, "complex", re);
                    break;

                default:
                    throw new NotSupportedException(
                        string.Format("complex: unsupported argument type (got: '{0}')!", re.TypeName));
            }
            return ret;
        }

        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator), ReturnValue(typeof(TypeInference), "complex_speculator")]
        [Description("Function: complex\n\nReturns a complex-valued number/matrix, based on the specified\nreal/imaginary parts\n\n: function y = complex(re,im)\n\n")]
        [Category("Built-in functions")]
        public static QValue complex(QValue re, QValue im)
        {
            // Both parts must share a type, so a cell matrix cannot be paired with a scalar here.
            if (re.type != im.type)
                throw new NotSupportedException("Function 'complex': both arguments should have the same type!");

            QValue ret;
            switch (re.type)
            {
                case QValue.Types.QVT_SCALAR:
                    ret = new QValue(new Complex((double)re.value, (double)im.value));
                    break;

                case QValue.Types.QVT_MATRIX:
                    ret = Factory.Complex((Matrix)re.value, (Matrix)im.value);
                    break;

                case QValue.Types.QVT_CELLMATRIX:
                    ret = RecursiveCellMatrixOperation(() =>
                    {
                        IComputationEngine ce = ComputationEngine;
                        QValue a1 = ce.EvaluationStack.Pop();
                        QValue a2 = ce.EvaluationStack.Pop();
                        // The stack is last-in first-out, so the first pop yields the imaginary
                        // part (pushed last) and the second the real part. That is why the call
                        // reads complex(a2, a1).
                        ce.EvaluationStack.Push(complex(a2, a1));
                        a2.Dispose();
                        a1.Dispose();
                    }, "complex", re, im);
                    break;

                default:
                    throw new NotSupportedException(
                        string.Format("complex: unsupported argument type (got: '{0}')!", re.TypeName));
            }
            return ret;
        }

        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.EnableAutokernelGenerator), ReturnValue(typeof(TypeInference), "realimag_speculator")]
        [Description("Function: real\n\nReturns the real part of a complex number / matrix\n\n: function y = real(c)\n\n")]
        [Category("Built-in functions")]
        public static QValue real(QValue x)
        {
            QValue ret;
            switch (x.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_MATRIX:
                    // Real inputs are their own real part, so the same value is returned with
                    // Retain adding a reference.
                    ret = x;
                    ret.Retain();
                    break;

                case QValue.Types.QVT_COMPLEXSCALAR:
                    ret = new QValue(((Complex)x.value).re);
                    break;

                case QValue.Types.QVT_COMPLEXMATRIX:
                    // The real part of a complex matrix comes from RealPart.
                    ret = ((ComplexMatrix)x.value).RealPart();
                    break;

                case QValue.Types.QVT_CELLMATRIX:
                    // Cell matrices recurse through the callback: it pops one element, pushes real
                    // of it and disposes the popped value.
                    ret = RecursiveCellMatrixOperation(() =>
                    {
                        IComputationEngine ce = ComputationEngine;
                        QValue a1 = ce.EvaluationStack.Pop();
                        ce.EvaluationStack.Push(real(a1));
                        a1.Dispose();
                    }, "real", x);
                    break;

                default:
                    // Strings, objects and the other remaining types have no real part here and
                    // throw.
                    throw new NotSupportedException(
                        string.Format("real: unsupported argument type (got: '{0}')!", x.TypeName));
            }
            return ret;
        }
        #endregion
    }
}
