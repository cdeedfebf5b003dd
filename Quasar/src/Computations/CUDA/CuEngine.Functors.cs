/*
 * Builds and registers the engine's built-in pointwise functions, dispatching each call on the
 * runtime type of its operands. Real scalars and complex scalars are computed at once on the host
 * by invoking a handler through reflection. Real and complex matrices go to a GPU kernel whose
 * name is a prefix plus the function name, run through CuMatrix or CuComplexMatrix. Cell matrices
 * and objects are passed to CoreLibrary, which recurses back through FunctionCall.
 * RegisterBuiltinFunction wraps a descriptor in a QLambdaExpression and adds it to rre with an
 * argument range. The properties at the end expose the engine's stack, matrix factory and rre.
 */
using System;
using System.Management;
using System.Reflection;

using Quasar.Computations.Math;

using GASS.CUDA.Types;

/*
 *  Implementacija racunskog jezgra koja koristi graficke kartice,
 *  tj. platformu CUDA radi obradu matrica.
 * */
namespace Quasar.Computations.CUDA
{
    public sealed partial class CuEngine : IComputationEngine, IBasicLoadBalancer, IDisposable
    {
        /// <summary>
        /// The handlers are resolved once, when the descriptor is built, and the returned closure
        /// captures them. Every later call only switches on x.type and reuses those handlers, so no
        /// reflection lookup is repeated per call.
        /// </summary>
        public BuiltinFunctionDescriptor UnaryFunctor(string name, Type realOp, Type complexOp, BuiltInFunctionResultFlags flags)
        {
            var realFunc = GenericTypes.GetHandler(realOp, false);
            var complexFunc = GenericTypes.GetHandler(complexOp, true);

            return new BuiltinFunctionDescriptor
            {
                name = name,
                type = BuiltInFunctionFlags.GenericPointWise1arg,
                flags = flags,
                realOp = realOp,
                complexOp = complexOp,
                functor = new function_1arg(delegate(QValue x)
                {
                    QValue result = new QValue();

                    switch (x.type)
                    {
                        case QValue.Types.QVT_SCALAR:
                            /* Direktno racunanje funkcije u ovom trenutku.*/
                            result.type = QValue.Types.QVT_SCALAR;
                            // Invokes the handler method reflectively, with its calc object and
                            // the operand unboxed to double. The boxed return value of Invoke is
                            // stored unchanged.
                            result.value = realFunc.func.Invoke(realFunc.obj, new object[] { realFunc.calc, (double)x.value });
                            break;
                        case QValue.Types.QVT_MATRIX:
                            /*Deklaracija i favorizacija rezultata.*/
                            result.type = QValue.Types.QVT_MATRIX;
                            // The kernel name is built from the function name, so a function "sin"
                            // maps to kernel "unaryfunction_sin" in CORELIB_NAME. The output
                            // element type is int when IntegerResult is set; otherwise it keeps
                            // the input matrix's elemType.
                            result.value = ((CuMatrix)x.value).Map(
                                                CORELIB_NAME,
                                                "unaryfunction_" + name,
                                                realOp,
                                                ((flags & BuiltInFunctionResultFlags.IntegerResult) > 0 ? typeof(int) : ((CuMatrix)x.value).elemType));
                            break;
                        case QValue.Types.QVT_COMPLEXSCALAR:
                            // A function registered without a complex operation has no complex
                            // path. Jumping to default turns a complex input into a
                            // NotSupportedException instead of a null handler call.
                            if (complexOp == null)
                                goto default;
                            /* Direktno racunanje funkcije u ovom trenutku.*/
                            Complex calc = (Complex)complexFunc.func.Invoke(complexFunc.obj, new object[] { complexFunc.calc, (Complex)x.value });
                            // ComplexResult decides whether the full complex value is kept.
                            // Without the flag, only calc.re is returned, as a plain real scalar.
                            result.type = ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0 ?
                                            QValue.Types.QVT_COMPLEXSCALAR :
                                            QValue.Types.QVT_SCALAR);
                            result.value = ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0 ? (object)calc : calc.re);
                            break;
                        case QValue.Types.QVT_COMPLEXMATRIX:
                            if (complexOp == null)
                                goto default;
                            /*Deklaracija i favorizacija rezultata.*/
                            result.type = ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0 ?
                                            QValue.Types.QVT_COMPLEXMATRIX :
                                            QValue.Types.QVT_MATRIX);

                            object mapping_result;

                            // Both branches run the same "unaryfunction_c" + name kernel. Map
                            // keeps complex elements, and MapR is used when the flags say the
                            // result is real, giving a real matrix that matches the result type
                            // set above.
                            if ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0)
                                mapping_result = ((CuComplexMatrix)x.value).Map(
                                                CORELIB_NAME,
                                                "unaryfunction_c" + name,
                                                complexOp);
                            else
                                mapping_result = ((CuComplexMatrix)x.value).MapR(
                                                CORELIB_NAME,
                                                "unaryfunction_c" + name,
                                                complexOp);

                            result.value = mapping_result;
                            break;
                        case QValue.Types.QVT_CELLMATRIX:
                            // Cell matrices are not computed here. CoreLibrary receives a callback
                            // that resolves this same function by name with arity 1, so each cell
                            // goes through the normal call path, including nested cells.
                            result = CoreLibrary.RecursiveCellMatrixOperation(
                                        () => FunctionCall(name, 1),
                                        name,
                                        new QValue[]
                                        {
                                            x
                                        });
                            break;
                        case QValue.Types.QVT_UNTYPEDOBJECT:
                        case QValue.Types.QVT_TYPEDOBJECT:
                            result = CoreLibrary.RecursiveObjectOperation(
                                        () => FunctionCall(name, 1),
                                        name,
                                        new QValue[]
                                        {
                                            x
                                        });
                            break;
                        default:
                            // Reached for any type not listed above, and for complex inputs when
                            // complexOp is null.
                            throw new NotSupportedException("Function not supported for this data type: " + name + "!");
                    }
                    return result;
                })
            };
        }
        /// <summary>
        /// Works like UnaryFunctor, except that the case is chosen from both operand types together
        /// rather than from one.
        /// </summary>
        public BuiltinFunctionDescriptor BinaryFunctor(string name, Type realOp, Type complexOp, BuiltInFunctionResultFlags flags)
        {
            var realFunc = GenericTypes.GetHandler(realOp, false);
            var complexFunc = GenericTypes.GetHandler(complexOp, true);

            return new BuiltinFunctionDescriptor
            {
                name = name,
                type = BuiltInFunctionFlags.GenericPointWise2arg,
                flags = flags,
                realOp = realOp,
                complexOp = complexOp,
                functor = new function_2args(delegate(QValue x, QValue w)
                {
                    QValue result = new QValue();

                    // binary_op_lut turns the pair of operand types into a case code. Codes 1–8
                    // are the numeric combinations named in the case comments, 17/19/20 go to
                    // cell-matrix recursion, and 21/23/24 go to object recursion. Any other code
                    // throws.
                    switch (binary_op_lut[(int)x.type, (int)w.type])
                    {
                        case 1: //scalar-scalar
                            result.type = QValue.Types.QVT_SCALAR;
                            result.value = realFunc.func.Invoke(realFunc.obj, new object[] { realFunc.calc, (double)x.value, (double)w.value });
                            break;
                        case 2: //usual matrix-scalar
                            result.type = QValue.Types.QVT_MATRIX;
                            // The _ms_ and _sm_ kernel prefixes keep the operand order, so a
                            // non-commutative function such as a power gets matrix-then-scalar and
                            // scalar-then-matrix right. Each kernel is passed the operands in
                            // their original order.
                            result.value = CuMatrix.CuBinaryOperation(
                                                (CuMatrix)x.value, 
                                                (double)w.value, 
                                                "binaryfunction_ms_" + name, 
                                                realOp);
                            break;
                        case 3: //scalar-matrix
                            result.type = QValue.Types.QVT_MATRIX;
                            result.value = CuMatrix.CuBinaryOperation(
                                                (double)x.value, 
                                                (CuMatrix)w.value, 
                                                "binaryfunction_sm_" + name, 
                                                realOp);
                            break;
                        case 4: //usual matrix-matrix
                            result.type = QValue.Types.QVT_MATRIX;
                            result.value = CuMatrix.CuBinaryOperation(
                                                (CuMatrix)x.value, 
                                                (CuMatrix)w.value, 
                                                "binaryfunction_" + name, 
                                                realOp);
                            break;
                        case 5: //complex-complex
                            if (complexOp == null)
                                goto default;
                            // Both operands are unboxed as Complex before the handler is invoked.
                            // The result is then narrowed by ComplexResult exactly as in the unary
                            // complex-scalar case.
                            Complex calc = (Complex)complexFunc.func.Invoke(complexFunc.obj, new object[] { complexFunc.calc, (Complex)x.value, (Complex)w.value });
                            result.type = ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0 ?
                                            QValue.Types.QVT_COMPLEXSCALAR :
                                            QValue.Types.QVT_SCALAR);
                            result.value = ((flags & BuiltInFunctionResultFlags.ComplexResult) > 0 ? (object)calc : calc.re);
                            break;
                        case 6: //complex-scalar
                            if (complexOp == null)
                                goto default;
                            // Unlike case 5, the result type here does not depend on
                            // ComplexResult. Cases 6–8 always produce a complex matrix.
                            result.type = QValue.Types.QVT_COMPLEXMATRIX;
                            result.value = CuComplexMatrix.CuBinaryOperation(
                                                (CuComplexMatrix)x.value, 
                                                (Complex)w.value, 
                                                "binaryfunction_ms_c" + name,
                                                complexOp);                            
                            break;
                        case 7: //scalar-complex
                            if (complexOp == null)
                                goto default;
                            result.type = QValue.Types.QVT_COMPLEXMATRIX;
                            // Same kernel naming as the real cases, with a "c" inserted before the
                            // name. Scalar-first gets "binaryfunction_sm_c" + name.
                            result.value = CuComplexMatrix.CuBinaryOperation(
                                                (Complex)x.value, 
                                                (CuComplexMatrix)w.value, 
                                                "binaryfunction_sm_c" + name,
                                                complexOp);
                            break;
                        case 8: //matrix-matrix
                            if (complexOp == null)
                                goto default;
                            result.type = QValue.Types.QVT_COMPLEXMATRIX;
                            result.value = CuComplexMatrix.CuBinaryOperation(
                                                (CuComplexMatrix)x.value, 
                                                (CuComplexMatrix)w.value, 
                                                "binaryfunction_c" + name,
                                                complexOp);
                            break;
                        case 17:
                        case 19:
                        case 20:
                            // The callback asks for arity 2, so CoreLibrary re-enters this
                            // function for each pair of elements it pulls out of the cell
                            // matrices.
                            result = CoreLibrary.RecursiveCellMatrixOperation(
                                        () => FunctionCall(name, 2),
                                        name,
                                        new QValue[]
                                        {
                                            x, w
                                        });
                            break;
                        case 21:
                        case 23:
                        case 24:
                            result = CoreLibrary.RecursiveObjectOperation(
                                        () => FunctionCall(name, 2),
                                        name,
                                        new QValue[]
                                        {
                                            x, w
                                        });
                            break;
                        default:
                            throw new NotSupportedException("Function not supported for this data type: " + name + "!");
                    }
                    return result;
                })
            };
        }
        public void RegisterBuiltinFunction(BuiltinFunctionDescriptor fd)
        {
            // The expression declares no input arguments and has no bound object. Argument
            // checking therefore relies only on the FunctionAttribute range passed to rre.Add
            // below.
            var qle = new QLambdaExpression(
                new FunctionDescriptor
                {
                    name = fd.name,
                    declaring_module = "Quasar.Runtime.dll",
                    builtinFunction = fd,
                    flags = FunctionFlags.BuiltinFunction,
                    inArgs = new ArgumentDecl[] { }
                },
                fd.functor,
                (QTypedObject)null);

            if (fd.functor is function_varargs)
            {
                // For variadic functors, the allowed argument range comes from a FunctionAttribute
                // placed on the delegate's target method.
                var fa = (FunctionAttribute)Attribute.GetCustomAttribute(fd.functor.Method, typeof(FunctionAttribute));
                rre.Add(fd.name, qle, fa);
            }
            else
            {
                // For fixed-arity functors, the minimum and maximum are both the delegate's
                // parameter count. A function_2args from BinaryFunctor yields minArguments =
                // maxArguments = 2.
                var argc = fd.functor.Method.GetParameters().Length;
                rre.Add(fd.name, qle, new FunctionAttribute() { minArguments = argc, maxArguments = argc });
            }
        }
        /// <summary>
        /// Convenience overload for registering a plain delegate. The descriptor's flags, realOp
        /// and complexOp keep their default values.
        /// </summary>
        public void RegisterBuiltinFunction(string name, Delegate functor, BuiltInFunctionFlags functionType)
        {
            RegisterBuiltinFunction(new BuiltinFunctionDescriptor()
            {
                name = name,
                functor = functor,
                type = functionType
            });
        }

        /// <summary>
        /// Exposes the engine's evaluation stack through the interface, without a setter.
        /// </summary>
        public IEvaluationStack EvaluationStack
        {
            get
            {
                return stack;
            }
        }

        public IMatrixFactory MatrixFactory
        {
            get
            {
                return matrixFactory;
            }
        }

        /// <summary>
        /// Returns the same rre instance that RegisterBuiltinFunction adds functions to, so
        /// registrations are visible to callers of this property.
        /// </summary>
        public RuntimeReductionEngine RuntimeReductionEngine
        {
            get
            {
                return rre;
            }
        }
    }
}
