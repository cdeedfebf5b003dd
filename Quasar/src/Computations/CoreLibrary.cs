using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Reflection.Emit;

using MethodKey = System.Collections.Generic.KeyValuePair<System.Type, System.Reflection.MethodInfo>;

using Quasar.Compiler;
using Quasar.TypeSystem;
using Quasar.Computations;
using Quasar.Computations.Math;

// This library interops with the quasar compiler. 
// Changes here will affect the compiler.

namespace Quasar.Computations
{
#if !QUASAR_COMPILER
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
#endif
    public static partial class CoreLibrary
    {
        public static IComputationEngine ComputationEngine
        {
            get { return RuntimeSystem.GetThreadPoolObj<IComputationEngine>(5); }
            set { RuntimeSystem.SetThreadPoolObj<IComputationEngine>(5, value); }
        }
        public static TypeCache TypeCache { get { return ComputationEngine != null ? ComputationEngine.TypeCache : null; } }                                            
        public static IMatrixFactory Factory { get { return ComputationEngine != null ? ComputationEngine.MatrixFactory : null; } }       

        private const string DATA_HEADER_STRING = "QD10 - Quasar Binary Data / Alex Sampleon 2011-2012";
		private const string DATA_HEADER_STRING_V2 = "QD10 - Quasar Binary Data / Acme-Labs-Example Uni. ";

        public static void RegisterFunctions(IComputationEngine c, TypeEnvironment typeEnvironment)
        {
            RegisterFunctions(c, typeEnvironment, true);
        }

        public static void RegisterFunctions(IComputationEngine c, TypeEnvironment typeEnvironment, bool mathFunctions)
        {
#if !QUASAR_COMPILER
            lock (c.RuntimeReductionEngine)
#endif
            {
                if (mathFunctions)
                {
                    c.RegisterBuiltinFunction(c.UnaryFunctor("abs", typeof(GenericFunctions.Abs<,>), typeof(GenericFunctions.CAbs<,>), BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("asin", typeof(GenericFunctions.Asin<,>), typeof(GenericFunctions.CAsin<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("acos", typeof(GenericFunctions.Acos<,>), typeof(GenericFunctions.CAcos<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("atan", typeof(GenericFunctions.Atan<,>), typeof(GenericFunctions.CAtan<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("atan2", typeof(GenericFunctions.Atan2<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("ceil", typeof(GenericFunctions.Ceiling<,>), typeof(GenericFunctions.CCeiling<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("round", typeof(GenericFunctions.Round<,>), typeof(GenericFunctions.CRound<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("cos", typeof(GenericFunctions.Cos<,>), typeof(GenericFunctions.CCos<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("sin", typeof(GenericFunctions.Sin<,>), typeof(GenericFunctions.CSin<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("exp", typeof(GenericFunctions.Exp<,>), typeof(GenericFunctions.CExp<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("exp2", typeof(GenericFunctions.Exp2<,>), typeof(GenericFunctions.CExp2<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("floor", typeof(GenericFunctions.Floor<,>), typeof(GenericFunctions.CFloor<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("mod", typeof(GenericFunctions.Fmod<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("frac", typeof(GenericFunctions.Frac<,>), typeof(GenericFunctions.CFrac<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("log", typeof(GenericFunctions.Log<,>), typeof(GenericFunctions.CLog<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("log2", typeof(GenericFunctions.Log2<,>), typeof(GenericFunctions.CLog2<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("log10", typeof(GenericFunctions.Log10<,>), typeof(GenericFunctions.CLog10<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("lgamma", typeof(GenericFunctions.Lgamma<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("erf", typeof(GenericFunctions.Erf<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("erfc", typeof(GenericFunctions.Erfc<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("max", typeof(GenericFunctions.Max<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("min", typeof(GenericFunctions.Min<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("pow", typeof(GenericFunctions.Pow<,>), typeof(GenericFunctions.CPow<,>), BuiltInFunctionResultFlags.ComplexResult | BuiltInFunctionResultFlags.NonIntegerResultForIntegerInputs));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("saturate", typeof(GenericFunctions.Saturate<,>), typeof(GenericFunctions.CSaturate<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("sign", typeof(GenericFunctions.Sign<,>), typeof(GenericFunctions.CSign<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("sqrt", typeof(GenericFunctions.Sqrt<,>), typeof(GenericFunctions.CSqrt<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("rsqrt", typeof(GenericFunctions.Rsqrt<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("rcp_rn", typeof(GenericFunctions.Rcp_rn<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("rcp_ru", typeof(GenericFunctions.Rcp_ru<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("rcp_rz", typeof(GenericFunctions.Rcp_rz<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("div_approx", typeof(GenericFunctions.DivApprox<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("tan", typeof(GenericFunctions.Tan<,>), typeof(GenericFunctions.CTan<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("angle", typeof(GenericFunctions.Zero<,>), typeof(GenericFunctions.CAngle<,>), BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("conj", typeof(GenericFunctions.Identity<,>), typeof(GenericFunctions.Conj<,>), BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("float", typeof(GenericFunctions.Float<,>), typeof(GenericFunctions.CFloat<,>), BuiltInFunctionResultFlags.ComplexResult | BuiltInFunctionResultFlags.FloatResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("int", typeof(GenericFunctions.Int<,>), typeof(GenericFunctions.CInt<,>), BuiltInFunctionResultFlags.ComplexResult | BuiltInFunctionResultFlags.IntegerResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("isinf", typeof(GenericFunctions.IsInf<,>), typeof(GenericFunctions.CIsInf<,>), BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("isfinite", typeof(GenericFunctions.IsFinite<,>), typeof(GenericFunctions.CIsFinite<,>), BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("isnan", typeof(GenericFunctions.IsNan<,>), typeof(GenericFunctions.CIsNaN<,>), BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("periodize", typeof(GenericFunctions.Periodize<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("mirror_ext", typeof(GenericFunctions.MirrorExt<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("clamp", typeof(GenericFunctions.Clamp<,>), null, BuiltInFunctionResultFlags.None));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("sinh", typeof(GenericFunctions.Sinh<,>), null, BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("cosh", typeof(GenericFunctions.Cosh<,>), null, BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("tanh", typeof(GenericFunctions.Tanh<,>), null, BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("asinh", typeof(GenericFunctions.Asinh<,>), null, BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("acosh", typeof(GenericFunctions.Acosh<,>), null, BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("atanh", typeof(GenericFunctions.Atanh<,>), null, BuiltInFunctionResultFlags.ComplexResult));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("and", typeof(GenericFunctions.And<,>), null, BuiltInFunctionResultFlags.IntegerResult));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("or", typeof(GenericFunctions.Or<,>), null, BuiltInFunctionResultFlags.IntegerResult));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("xor", typeof(GenericFunctions.Xor<,>), null, BuiltInFunctionResultFlags.IntegerResult));
                    c.RegisterBuiltinFunction(c.UnaryFunctor("not", typeof(GenericFunctions.Not<,>), null, BuiltInFunctionResultFlags.IntegerResult));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("shl", typeof(GenericFunctions.Shl<,>), null, BuiltInFunctionResultFlags.IntegerResult));
                    c.RegisterBuiltinFunction(c.BinaryFunctor("shr", typeof(GenericFunctions.Shr<,>), null, BuiltInFunctionResultFlags.IntegerResult));
                }

                Type t = MethodBase.GetCurrentMethod().DeclaringType;
                MethodInfo[] minfo = t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
                foreach (var mi in minfo.Where(m => m.ReturnType == typeof(QValue)))
                {
                    var parameters = mi.GetParameters();
                    string alias = mi.Name;

                    //extract metadata from FunctionAttributes
                    object customAttribute = Attribute.GetCustomAttribute(mi, typeof(FunctionAttribute));
                    FunctionAttribute functionAttribute = (FunctionAttribute)customAttribute;
                    BuiltInFunctionFlags builtInFlags = BuiltInFunctionFlags.Default;
                    if (functionAttribute != null)
                    {
                        builtInFlags |= functionAttribute.flags;
                        if (functionAttribute.alias != null) alias = functionAttribute.alias;
                    }

                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(QValue[]))
                        c.RegisterBuiltinFunction(alias, Delegate.CreateDelegate(typeof(function_varargs), null, mi), builtInFlags);
                    else if (parameters.All(p => p.ParameterType == typeof(QValue)))
                    {
                        Type[] funcs = new Type[4]{ typeof(function_0args), typeof(function_1arg), typeof(function_2args), typeof(function_3args) };
                        c.RegisterBuiltinFunction(alias, Delegate.CreateDelegate(funcs[parameters.Length], null, mi), builtInFlags);
                    }
                }
            }
        }

        public static void run(IComputationEngine engine, IEvaluationStack stack)
        {
            if (engine != null) ComputationEngine = engine;
        }
        public static void cleanup()
        {
            ComputationEngine = null;
        }

        #region wrappers for array indexing
        private static void ExtractIndices(QValue[] indices, out int[] iInd, out bool singleIndex, out bool vectorIndex)
        {
            int nI = indices.Length;
            switch (nI)
            {
                case 1:
                    {
                        var val = indices[0];
                        iInd = new int[1];
                        singleIndex = val.type == QValue.Types.QVT_SCALAR;
                        vectorIndex = false;

                        if (singleIndex)
                            iInd[0] = val.ToInt();
                        else
                        {
                            if (val.type != QValue.Types.QVT_VOID && val.type != QValue.Types.QVT_MATRIX)
                                throw new System.ApplicationException("Invalid array/matrix indexer!");

                            if (val.type == QValue.Types.QVT_MATRIX && ((Matrix)val.value).numdims == 1)
                                vectorIndex = true;
                        }
                        break;
                    }
                case 2:
                    {
                        var val = indices[0];
                        var val2 = indices[1];

                        iInd = new int[2];
                        singleIndex = val.type == QValue.Types.QVT_SCALAR && val2.type == QValue.Types.QVT_SCALAR;
                        vectorIndex = false;

                        if (singleIndex)
                        {
                            iInd[0] = val.ToInt();
                            iInd[1] = val2.ToInt();
                        }
                        else
                        {
                            if (((val.type != QValue.Types.QVT_VOID) && (val.type != QValue.Types.QVT_MATRIX) && (val.type != QValue.Types.QVT_SCALAR)) ||
                                ((val2.type != QValue.Types.QVT_VOID) && (val2.type != QValue.Types.QVT_MATRIX) && (val2.type != QValue.Types.QVT_SCALAR)))
                                throw new System.ApplicationException("Invalid array/matrix indexer!");
                        }
                        break;
                    }
		 default:
                    {
                        iInd = new int[nI];
                        singleIndex = true;
                        vectorIndex = false;
                        for (int i = 0; i < nI; i++)
                        {
                            var indexVal = indices[i];
                            switch (indexVal.type)
                            {
                                case QValue.Types.QVT_VOID:
                                    singleIndex = false;
                                    break;
                                case QValue.Types.QVT_SCALAR:
                                    iInd[i] = indexVal.ToInt();
                                    break;
                                case QValue.Types.QVT_MATRIX:
                                    singleIndex = false;
                                    break;
                                default:
                                    throw new System.ApplicationException("Invalid array/matrix indexer!");
                            }
                        }
                        break;
                    }
            }
        }

        [Function(flags= BuiltInFunctionFlags.Parallelizable, alias="$getsafe")]
        public static QValue GetSafe(params QValue[] values) { return GenericGetAccessor(values, BoundaryAccessMode.Zero); }

        [Function(flags = BuiltInFunctionFlags.Parallelizable, alias = "$getsafe_unaligned")]
        public static QValue GetSafeUnaligned(params QValue[] values) { return GenericGetAccessor(values, BoundaryAccessMode.Zero); }

        [Function(flags = BuiltInFunctionFlags.Parallelizable, alias = "$getchk")]
        public static QValue GetChecked(params QValue[] values) { return GenericGetAccessor(values, BoundaryAccessMode.Default); }

        [Function(flags = BuiltInFunctionFlags.Parallelizable, alias = "$getchk_unaligned")]
        public static QValue GetCheckedUnaligned(params QValue[] values) { return GenericGetAccessor(values, BoundaryAccessMode.Default); }

        [Function(flags = BuiltInFunctionFlags.Parallelizable, alias = "$getunchk")]
        public static QValue GetUnchecked(params QValue[] values) { return GenericGetAccessor(values, BoundaryAccessMode.Unchecked); }
        
        [Function(flags = BuiltInFunctionFlags.Parallelizable, alias = "$getunchk_unaligned")]
        public static QValue GetUncheckedUnaligned(params QValue[] values) { return GenericGetAccessor(values, BoundaryAccessMode.Unchecked); }

        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects, alias = "$putsafe")]
        public static QValue PutSafe(params QValue[] values) { return GenericSetAccessor(values, BoundaryAccessMode.Zero); }

        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects, alias = "$putsafe_unaligned")]
        public static QValue PutSafeUnaligned(params QValue[] values) { return GenericSetAccessor(values, BoundaryAccessMode.Zero); }

        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects, alias = "$putunchk")]
        public static QValue PutUnchecked(params QValue[] values) { return GenericSetAccessor(values, BoundaryAccessMode.Unchecked); }

        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects, alias = "$putunchk_unaligned")]
        public static QValue PutUncheckedUnaligned(params QValue[] values) { return GenericSetAccessor(values, BoundaryAccessMode.Unchecked); }

        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects, alias = "$putchk")]
        public static QValue PutChecked(params QValue[] values) { return GenericSetAccessor(values, BoundaryAccessMode.Default); }

        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.HasSideEffects, alias = "$putchk_unaligned")]
        public static QValue PutCheckedUnaligned(params QValue[] values) { return GenericSetAccessor(values, BoundaryAccessMode.Default); }

        private static QValue GenericGetAccessor(QValue[] values, BoundaryAccessMode accessMode)
        {
            var obj = (values[0]);
            var n = values.Length - 1;
            var indices = values.Subarray(1, n);
            int[] iInd;
            bool singleIndex;
            bool vectorIndex;
            ExtractIndices(indices, out iInd, out singleIndex, out vectorIndex);
            var engine = ComputationEngine;
            if (vectorIndex && ndims(obj).ToInt() > 1)
                return engine.ArrayGetAt(obj, (int[])GenericTypes.Cast(((Matrix)indices[0].value).raw, typeof(int)), accessMode);
            else if (singleIndex)
                return engine.ArrayGetAt(obj, iInd, accessMode);
            else
            {
                for (int i = 0; i < n; i++)
                    Addref(indices[i]);
                return engine.ArrayGetSliceAt(obj, indices, accessMode);
            }
        }
        private static QValue GenericSetAccessor(QValue[] values, BoundaryAccessMode accessMode)
        {
            var obj = (values[0]);
            var val = (values[values.Length - 1]);
            var n = values.Length - 2;
            var indices = values.Subarray(1, n);
            int[] iInd;bool singleIndex;bool vectorIndex;
            ExtractIndices(indices, out iInd, out singleIndex, out vectorIndex);
            val.Retain();
            var engine = ComputationEngine;
            if (vectorIndex && ndims(obj).ToInt() > 1)
                engine.ArraySetAt(obj, (int[])GenericTypes.Cast(((Matrix)indices[0].value).raw, typeof(int)), val, accessMode);
            else if (singleIndex)
                engine.ArraySetAt(obj, iInd, val, accessMode);
            else
            {
                for (int i = 0; i < n; i++)
                    Addref(indices[i]);
                engine.ArraySetSliceAt(obj, indices, val, accessMode);
            }
            return val;
        }
        #endregion

        public static QValue void_function(params QValue[] values)
        {
            var value = values[values.Length - 1];
            value.Retain();
            return value;
        }

        [ReturnValue(typeof(TypeInference), "numel_speculator")]
        [Function(flags = BuiltInFunctionFlags.Parallelizable | BuiltInFunctionFlags.IsSizePrimitive)]
        [System.ComponentModel.Category("Built-in functions")]
        [System.ComponentModel.Description("Function: numel\n\nReturns the number of elements in x\nFor matrices, numel(x) = prod(size(x))\n\n:function y = numel(x)")]
        public static QValue numel(QValue a)
        {
            QValue res;
            switch (a.type)
            {
                case QValue.Types.QVT_SCALAR:
                case QValue.Types.QVT_COMPLEXSCALAR:
                    res = new QValue(1.0);
                    break;

                case QValue.Types.QVT_MATRIX:
                case QValue.Types.QVT_CELLMATRIX:
                    res = new QValue((double)((Matrix)a.value).numel);
                    break;
                case QValue.Types.QVT_COMPLEXMATRIX:
                    res = new QValue((double)((ComplexMatrix)a.value).numel);
                    break;
                case QValue.Types.QVT_STRING:
                    res = new QValue((double)((string)a.value).Length);
                    break;

                case QValue.Types.QVT_UNTYPEDOBJECT:
                case QValue.Types.QVT_TYPEDOBJECT:
                    {
                        //recursively visit all MATRIX fields and compute their numel
                        res = new QValue(0.0);
                        RecursiveObjectOperation(() =>
                        {
                            var stack = ComputationEngine.EvaluationStack;
                            var obj = stack.PopValue();
                            var fieldSize = numel(obj);
                            stack.PushValue(fieldSize); // push result to stack (for next iteration)

                            stack.Push(res);
                            stack.PushValue(fieldSize);
                            stack.Process(OperatorTypes.OP_ADD);
                            res = stack.PopValue(); // store result

                            obj.Dispose();
                        }, "numel", a).Dispose();
                        break;
                    }

                default:
                    throw new NotSupportedException(string.Format("numel: unsupported argument type '{0}'!", a.TypeName));
            }
            return res;
        }

		internal static QValue vec3(double x, double y, double z)
        {
            Array input;
            var engine = ComputationEngine;
            switch (engine.TypeEnvironment.ScalarType)
			{
                case ScalarTypes.Half:
                    input = new HalfFloat[3] { new HalfFloat(x), new HalfFloat(y), new HalfFloat(z) };
                    break;
                case ScalarTypes.Single:
                    input = new float[3] { (float)x, (float)y, (float)z };
                    break;
                case Quasar.TypeSystem.ScalarTypes.Double:
                    input = new double[3] { x, y, z };
                    break;
                default: throw new NotImplementedException();
            }
            return (QValue)engine.MatrixFactory.New(AllocationFlags.None, input, new int[] { 1, 3 });
        }

        internal static QValue vec(params double[] v)
        {
            Array input;
            var engine = ComputationEngine;
            switch (engine.TypeEnvironment.ScalarType)
            {
                case ScalarTypes.Half:
                    var hArr = new HalfFloat[v.Length];
                    for (int i = 0; i < v.Length; i++)
                        hArr[i] = new HalfFloat(v[i]);
                    input = hArr;
                    break;
                case ScalarTypes.Single:
                    var sArr = new float[v.Length];
                    for (int i = 0; i < v.Length; i++)
                        sArr[i] = (float)v[i];
                    input = sArr;
                    break;
                case ScalarTypes.Double:
                    var dArr = new double[v.Length];
                    for (int i = 0; i < v.Length; i++)
                        dArr[i] = v[i];
                    input = dArr;
                    break;
                default: throw new NotImplementedException();
            }

            return (QValue)engine.MatrixFactory.New(AllocationFlags.None, input, new int[] { 1, v.Length });
        }
    }
}
