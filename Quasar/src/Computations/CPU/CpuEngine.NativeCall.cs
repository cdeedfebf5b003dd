/*
 * Calls compiled native code for a function descriptor on the CPU. It checks the argument count,
 * finds the native entry point and a fast invoker, turns each script value into the marshalled
 * form its declared parameter needs, and calls the entry point with a closure pointer as the first
 * argument. Objects whose memory is handed to native code are pinned in a handle list that stays
 * alive until the call and the unpacking of results end. After the call, the module's error record
 * is read and turned into a red console message and an exception; otherwise the return values are
 * unpacked into script values. Two helpers build fixed-size vector structs from arrays using
 * compiled expression trees, cached per vector type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;

using Quasar.Computations.Math;
using Quasar.Computations.Runtime.Dynamic;
using Quasar.TypeSystem;
using Quasar.Compiler;

namespace Quasar.Computations.CPU
{
    /// <summary>
    /// Scripting engine for CPU
    /// </summary>
    public sealed partial class CpuEngine : IComputationEngine, IDisposable
    {
        /// <summary>
        /// Runs one native call from start to finish: validate, resolve, marshal the arguments,
        /// invoke, check errors, unpack the results. The result is an empty array when nothing is
        /// returned (kernels and functions without outputs), a one-element array for a single
        /// output, and a one-element array holding a QMultiVarRef when there are several outputs.
        /// Any exception thrown inside still runs the profiling end in the finally block.
        /// </summary>
        public QValue[] NativeCall(FunctionDescriptor fd, QValue[] args, QTypedObject closureVars)
        {
            string native_func_name;
            if (fd.functionType == FunctionTypes.DeviceFunction)
            {
                // Device functions must receive exactly the declared inputs and nothing more.
                if (fd.inArgs.Length != args.Length)
                {
                    throw new ArgumentException("Incorrect number of arguments passed to function: " + fd.name);
                }
                native_func_name = fd.symbol_name;
            }
            else
            {
                // Every other function type receives three trailing values after its declared
                // inputs, and these are typed through specialKernelArgDecl further down. For
                // example, with 2 declared inputs, args.Length must be 5.
                if (fd.inArgs.Length + 3 != args.Length)
                {
                    throw new ArgumentException("Incorrect number of arguments passed to function: " + fd.name);
                }
                native_func_name = fd.symbol_name;
            }

            // Without a symbol name there is no entry point to look up, so the call stops here
            // before any pinning or profiling starts.
            if (native_func_name == null)
            {
                throw new ArgumentException("Attempt to call a generic function for which no native code was generated: " + fd.name);
            }

            var nf = GetModuleDeviceFunction(fd.declaring_module, native_func_name);

            // margs has one more slot than args. Slot 0 holds the closure pointer and slot i+1
            // holds the marshalled form of args[i], so every write below uses the offset i + 1.
            FastInvokeHandler m = FastMethodInvoker.GetPInvokeMethod(fd, nf.ptr, typeEnvironment);
            object[] margs = new object[1 + args.Length];


            // The start call fills this barrier value, and the finally block passes it back to the
            // end call. Only device functions are profiled, and only when a profiler is attached.
            int profiling_intermediate_barrier = 0;
            try
            {
                if (fd.functionType == FunctionTypes.DeviceFunction && profiler != null)
                {
                    profiler.CpuProfilingStart(out profiling_intermediate_barrier);
                }

                // Disposing this list at the end of the using block releases every pin. That
                // happens only after the native call and the unpacking of results, so every
                // pointer placed in margs stays valid for the whole native call.
                using (CpuPin.List gcHandles = new CpuPin.List(margs.Length))
                {
                    if (closureVars != null)
                    {
                        // The closure object is pinned with true as the second argument, unlike
                        // the lambda closure further down, which passes false. Its unmanaged
                        // address becomes the hidden first native argument. Without a closure,
                        // that argument is IntPtr.Zero.
                        CpuPin h = new CpuPin((IPinnableObject)closureVars, true);
                        gcHandles.Add(h);

                        margs[0] = h.unmanagedptr;
                    }
                    else
                    {
                        margs[0] = IntPtr.Zero;
                    }

                    for (int i = 0; i < args.Length; i++)
                    {
                        // Indexes past the declared inputs map onto the trailing kernel
                        // declarations. For example, with 2 declared inputs, i = 3 uses
                        // specialKernelArgDecl[1].
                        ArgumentDecl argdecl = i < fd.inArgs.Length ? fd.inArgs[i] : specialKernelArgDecl[i - fd.inArgs.Length];
                        QValue a = args[i];

                        // Scalars, complex scalars and other unpinnable values leave this null, so
                        // they are not pinned below.
                        var pinnable = a.value as IPinnableObject;

                        // A value that fails the declared type check is still accepted in three
                        // cases: a real matrix passed as vec or vecX, a cell matrix passed as vec,
                        // and a complex matrix passed as cvec or cvecX. Any other mismatch throws
                        // with both type names.
                        if (argdecl.type != null && !a.CompliesWithTypeSpec(argdecl.type))
                        {
                            if (!(a.type == QValue.Types.QVT_MATRIX && (argdecl.typeId == KTypeId.vecX || argdecl.typeId == KTypeId.vec)) &&
                                !(a.type == QValue.Types.QVT_CELLMATRIX && argdecl.typeId == KTypeId.vec) &&
                                !(a.type == QValue.Types.QVT_COMPLEXMATRIX && (argdecl.typeId == KTypeId.cvec || argdecl.typeId == KTypeId.cvecX)))
                            {
                                throw new ArgumentException(String.Format("(function call) {0}: argument '{1}' should have type '{2}' (got: '{3}')!", fd.name, argdecl.name, argdecl.type.ToString(), a.TypeName));
                            }
                        }

                        // Fixed-size vector parameters marked out have no incoming value to copy,
                        // so the argument is not pinned.
                        if ((argdecl.typeId == KTypeId.vecX || argdecl.typeId == KTypeId.ivecX || argdecl.typeId == KTypeId.cvecX) &&
                            (argdecl.type.access_modifier & AccessModifiers.@out) != 0)
                        {
                            // in this case values are copied explicitly in vectors of statically known size
                            // if this argument is passed with the keyword "out", then there is no initial value to provide
                            pinnable = null;
                        }

                        // The pin is writable unless the parameter is const. Void-typed arguments
                        // are never pinned here, because they are marshalled separately by the
                        // native interface in the void case.
                        if (pinnable != null && argdecl.typeId != KTypeId.@void)
                        {
                            gcHandles.Add(new CpuPin(pinnable, (argdecl.type.access_modifier & AccessModifiers.@const) == 0));
                        }

                        // Each case either writes margs[i + 1] and continues with the next
                        // argument, or breaks when the runtime kind of the value does not match
                        // the declaration. A break falls through to the NotSupportedException
                        // after the switch.
                        switch (argdecl.typeId)
                        {
                            #region scalars
                            case KTypeId.scalar:
                                {
                                    if (a.type != QValue.Types.QVT_SCALAR)
                                        break;

                                    // The scalar is boxed as a double, so it must be unboxed as
                                    // double before it can be narrowed. In a single-precision
                                    // environment, for example, 2.5 is passed as 2.5f.
                                    if (typeEnvironment.ScalarType == ScalarTypes.Single)
                                    {
                                        margs[i + 1] = (float)(double)a.value;
                                    }
                                    else
                                    {
                                        margs[i + 1] = (double)a.value;
                                    }
                                }
                                continue;

                            
                            case KTypeId.iscalar:
                                {
                                    if (a.type != QValue.Types.QVT_SCALAR)
                                        break;

                                    // Integers of default precision are passed as Int32. Any other
                                    // precision is converted to the raw CLR type that the declared
                                    // type maps to in this environment.
                                    if ((argdecl.type.flags & QTypeInfo.Flags.Integer_PrecisionMask) == QTypeInfo.Flags.Integer_DefaultPrecision)
                                    {
                                        margs[i + 1] = Convert.ToInt32(a.value);
                                    }
                                    else
                                    {
                                        margs[i + 1] = Convert.ChangeType(a.value, argdecl.type.GetRawType(typeEnvironment, false));
                                    }
                                }
                                continue;

                            
                            case KTypeId.cscalar:
                                {
                                    if (a.type != QValue.Types.QVT_COMPLEXSCALAR)
                                        break;

                                    if (typeEnvironment.ScalarType == ScalarTypes.Single)
                                    {
                                        // As with real scalars, the boxed Complex is unboxed first
                                        // and then converted to the single-precision complex type
                                        // when the environment uses Single.
                                        margs[i + 1] = (FltComplex)(Complex)a.value;
                                    }
                                    else
                                    {
                                        margs[i + 1] = (Complex)a.value;
                                    }
                                }
                                continue;
                            #endregion

                            #region matrices
                            case KTypeId.vec:
                                {
                                    if (a.type != QValue.Types.QVT_MATRIX && a.type != QValue.Types.QVT_CELLMATRIX)
                                        break;

                                    var matrix = a.value as Matrix;

                                    // A vector is passed as its total element count plus the
                                    // pinned data pointer, whatever the matrix's actual shape.
                                    // LongToInt converts the 64-bit count to the int field.
                                    margs[i + 1] = new FastMethodInvoker.MarshallableVector()
                                    {
                                        dim1 = Math2.LongToInt(matrix.numel),
                                        ptr = pinnable.unmanagedptr
                                    };
                                }
                                continue;

                            case KTypeId.mat:
                                {
                                    if (a.type != QValue.Types.QVT_MATRIX && a.type != QValue.Types.QVT_CELLMATRIX)
                                        break;

                                    var matrix = a.value as Matrix;

                                    // A matrix with more than three dimensions cannot fit the
                                    // two-dimensional descriptor, so the N-dimensional path builds
                                    // the argument instead.
                                    if (matrix.numdims > 3)
                                        goto case KTypeId.ncube;

                                    margs[i + 1] = new FastMethodInvoker.MarshallableMatrix()
                                    {
                                        dim1 = matrix.dim1,
                                        dim2 = matrix.dim2,
                                        ptr = pinnable.unmanagedptr
                                    };
                                }
                                continue;

                            case KTypeId.cube:
                                {
                                    if (a.type != QValue.Types.QVT_MATRIX && a.type != QValue.Types.QVT_CELLMATRIX)
                                        break;

                                    var matrix = a.value as Matrix;

                                    // As for mat, shapes with four or more dimensions go to the
                                    // N-dimensional descriptor. Up to three dimensions, dim1, dim2
                                    // and dim3 describe the data.
                                    if (matrix.numdims > 3)
                                        goto case KTypeId.ncube;

                                    margs[i + 1] = new FastMethodInvoker.MarshallableCube()
                                    {
                                        dim1 = matrix.dim1,
                                        dim2 = matrix.dim2,
                                        dim3 = matrix.dim3,
                                        ptr = pinnable.unmanagedptr
                                    };
                                }
                                continue;

                            case KTypeId.ncube:
                                {
                                    if (a.type != QValue.Types.QVT_MATRIX && a.type != QValue.Types.QVT_CELLMATRIX)
                                        break;

                                    var matrix = a.value as Matrix;

                                    // A matrix with more dimensions than the declaration allows
                                    // breaks out, and that ends in the NotSupportedException.
                                    if (matrix.numdims > argdecl.type.max_dims)
                                        break;

                                    // The declared maximum rank chooses the descriptor struct, and
                                    // MakeIVecX pads the shape with 1s up to that rank. For
                                    // example, dims [2,3,4,5] with max_dims 6 become ivec6
                                    // (2,3,4,5,1,1).
                                    switch (argdecl.type.max_dims)
                                    {
                                        case 4: margs[i + 1] = new FastMethodInvoker.MarshallableCube4() { dims = MakeIVecX<ivec4>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 5: margs[i + 1] = new FastMethodInvoker.MarshallableCube5() { dims = MakeIVecX<ivec5>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 6: margs[i + 1] = new FastMethodInvoker.MarshallableCube6() { dims = MakeIVecX<ivec6>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 7: margs[i + 1] = new FastMethodInvoker.MarshallableCube7() { dims = MakeIVecX<ivec7>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 8: margs[i + 1] = new FastMethodInvoker.MarshallableCube8() { dims = MakeIVecX<ivec8>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 9: margs[i + 1] = new FastMethodInvoker.MarshallableCube9() { dims = MakeIVecX<ivec9>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 10: margs[i + 1] = new FastMethodInvoker.MarshallableCube10() { dims = MakeIVecX<ivec10>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 11: margs[i + 1] = new FastMethodInvoker.MarshallableCube11() { dims = MakeIVecX<ivec11>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 12: margs[i + 1] = new FastMethodInvoker.MarshallableCube12() { dims = MakeIVecX<ivec12>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 13: margs[i + 1] = new FastMethodInvoker.MarshallableCube13() { dims = MakeIVecX<ivec13>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 14: margs[i + 1] = new FastMethodInvoker.MarshallableCube14() { dims = MakeIVecX<ivec14>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 15: margs[i + 1] = new FastMethodInvoker.MarshallableCube15() { dims = MakeIVecX<ivec15>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 16: margs[i + 1] = new FastMethodInvoker.MarshallableCube16() { dims = MakeIVecX<ivec16>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                    }
                                }
                                continue;

                            // Complex vectors use the same count-plus-pointer layout as real
                            // vectors. Only the accepted value kind differs.
                            case KTypeId.cvec:
                                {
                                    if (a.type != QValue.Types.QVT_COMPLEXMATRIX)
                                        break;

                                    var matrix = a.value as ComplexMatrix;

                                    margs[i + 1] = new FastMethodInvoker.MarshallableVector()
                                    {
                                        dim1 = Math2.LongToInt(matrix.numel),
                                        ptr = pinnable.unmanagedptr
                                    };
                                }
                                continue;

                            case KTypeId.cmat:
                                {
                                    if (a.type != QValue.Types.QVT_COMPLEXMATRIX)
                                        break;

                                    var matrix = a.value as ComplexMatrix;

                                    // Complex matrices above three dimensions are redirected to
                                    // the complex N-dimensional case, as in the real path.
                                    if (matrix.numdims > 3)
                                        goto case KTypeId.cncube;

                                    margs[i + 1] = new FastMethodInvoker.MarshallableMatrix()
                                    {
                                        dim1 = matrix.dim1,
                                        dim2 = matrix.dim2,
                                        ptr = pinnable.unmanagedptr
                                    };
                                }
                                continue;

                            case KTypeId.ccube:
                                {
                                    if (a.type != QValue.Types.QVT_COMPLEXMATRIX)
                                        break;

                                    var matrix = a.value as ComplexMatrix;

                                    if (matrix.numdims > 3)
                                        goto case KTypeId.cncube;

                                    margs[i + 1] = new FastMethodInvoker.MarshallableCube()
                                    {
                                        dim1 = matrix.dim1,
                                        dim2 = matrix.dim2,
                                        dim3 = matrix.dim3,
                                        ptr = pinnable.unmanagedptr
                                    };
                                }
                                continue;

                            case KTypeId.cncube:
                                {
                                    if (a.type != QValue.Types.QVT_COMPLEXMATRIX)
                                        break;

                                    var matrix = a.value as ComplexMatrix;

                                    // Same rank rule and padding as the real ncube case, applied
                                    // to complex data.
                                    if (matrix.numdims > argdecl.type.max_dims)
                                        break;

                                    switch (argdecl.type.max_dims)
                                    {
                                        case 4: margs[i + 1] = new FastMethodInvoker.MarshallableCube4() { dims = MakeIVecX<ivec4>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 5: margs[i + 1] = new FastMethodInvoker.MarshallableCube5() { dims = MakeIVecX<ivec5>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 6: margs[i + 1] = new FastMethodInvoker.MarshallableCube6() { dims = MakeIVecX<ivec6>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 7: margs[i + 1] = new FastMethodInvoker.MarshallableCube7() { dims = MakeIVecX<ivec7>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 8: margs[i + 1] = new FastMethodInvoker.MarshallableCube8() { dims = MakeIVecX<ivec8>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 9: margs[i + 1] = new FastMethodInvoker.MarshallableCube9() { dims = MakeIVecX<ivec9>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 10: margs[i + 1] = new FastMethodInvoker.MarshallableCube10() { dims = MakeIVecX<ivec10>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 11: margs[i + 1] = new FastMethodInvoker.MarshallableCube11() { dims = MakeIVecX<ivec11>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 12: margs[i + 1] = new FastMethodInvoker.MarshallableCube12() { dims = MakeIVecX<ivec12>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 13: margs[i + 1] = new FastMethodInvoker.MarshallableCube13() { dims = MakeIVecX<ivec13>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 14: margs[i + 1] = new FastMethodInvoker.MarshallableCube14() { dims = MakeIVecX<ivec14>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 15: margs[i + 1] = new FastMethodInvoker.MarshallableCube15() { dims = MakeIVecX<ivec15>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                        case 16: margs[i + 1] = new FastMethodInvoker.MarshallableCube16() { dims = MakeIVecX<ivec16>(matrix.dims), ptr = pinnable.unmanagedptr }; break;
                                    }
                                }
                                continue;

                            case KTypeId.vecX:
                            case KTypeId.ivecX:
                                {
                                    if(a.type != QValue.Types.QVT_MATRIX)
                                        break;

                                    // The declaration fixes the vector length, and the element
                                    // count must match it exactly. For example, a 3-element matrix
                                    // passed to a length-4 vector throws.
                                    var desiredLength = argdecl.type.typeLength.Value;

                                    var src = a.value as Matrix;

                                    if(src.numel != desiredLength)
                                    {
                                        throw new ArgumentException(String.Format("Argument '{0}': vector length {1} does not match the specification {2}!", argdecl.name, src.numel, desiredLength));
                                    }

                                    // A non-const parameter receives the pinned pointer, so native
                                    // writes land directly in the matrix's memory. A const
                                    // parameter receives a by-value struct copy built by MakeVecX,
                                    // converting the elements when the source element type differs
                                    // from the declared one.
                                    if ((argdecl.type.access_modifier & AccessModifiers.@const) == 0)
                                    {
                                        margs[i + 1] = pinnable.unmanagedptr;
                                    }
                                    else
                                    {
                                        // copy data
                                        margs[i + 1] = MakeVecX(
                                            src.raw,
                                            src.elemType,
                                            argdecl.type.GetElementType().GetRawType(typeEnvironment, true),
                                            argdecl.type.GetRawType(typeEnvironment, true));
                                    }
                                }
                                continue;

                            case KTypeId.cvecX:
                                {
                                    if (a.type != QValue.Types.QVT_COMPLEXMATRIX)
                                        break;

                                    var src = a.value as ComplexMatrix;

                                    // Complex fixed-size vectors follow the same length check and
                                    // the same pointer-or-copy rule as the real ones.
                                    var desiredLength = argdecl.type.typeLength.Value;

                                    if (src.numel != desiredLength)
                                    {
                                        throw new ArgumentException(String.Format("Argument '{0}': vector length {1} does not match the specification {2}!", argdecl.name, src.numel, desiredLength));
                                    }

                                    if ((argdecl.type.access_modifier & AccessModifiers.@const) == 0)
                                    {
                                        margs[i + 1] = pinnable.unmanagedptr;
                                    }
                                    else
                                    {
                                        // copy data
                                        margs[i + 1] = MakeVecX(
                                            src.raw,
                                            src.elemType,
                                            argdecl.type.GetElementType().GetRawType(typeEnvironment, true),
                                            argdecl.type.GetRawType(typeEnvironment, true));
                                    }
                                }
                                continue;

                            #endregion

                            case KTypeId.typed_object:
                                {
                                    if (a.type != QValue.Types.QVT_TYPEDOBJECT)
                                        break;

                                    // A null typed object is allowed. The type check is skipped
                                    // for it, and as a pointer argument it becomes IntPtr.Zero.
                                    var ao = (QTypedObject)a.value;

                                    if (ao != null)
                                    {
                                        // Any comparison result at or above DoesnotComply is
                                        // rejected. Lesser results pass.
                                        var or = ao.TypeInfo.CompareToSpecification(argdecl.type);

                                        if (or >= TypeComparisonResult.DoesnotComply)
                                            throw new ArgumentException(String.Format("Argument '{0}': type '{1}' does not match the specification '{2}'!", argdecl.name, ao.TypeInfo.ToString(), argdecl.type.ToString()));
                                    }

                                    // Pointer-typed parameters receive the pinned object's
                                    // address. Otherwise, blittable types go by value through
                                    // getRaw, and a non-blittable type without a pointer
                                    // declaration is refused.
                                    if (argdecl.type.IsPointer)
                                    {
                                        margs[i + 1] = (ao != null) ? pinnable.unmanagedptr : IntPtr.Zero;
                                    }
                                    else if ((argdecl.type.typedObjectDef.flags & TypedObjectInfo.TypedObjectFlags.RequiresMarshalling) == TypedObjectInfo.TypedObjectFlags.None)
                                    {
                                        // blittable types
                                        margs[i + 1] = argdecl.type.typedObjectDef.getRaw(ao);
                                    }
                                    else
                                    {
                                        // non-blittable types must be passed by reference
                                        throw new ArgumentException(String.Format("Argument '{0}': non-blittable type '{1}' must be passed by reference when calling a device function. Consider changing the type to '^{1}'.", argdecl.name, argdecl.type.ToString()));
                                    }
                                }
                                continue;

                            case KTypeId.lambda_expression:
                                {
                                    var lambda_expr = (QLambdaExpression)a.value;

                                    var f_info = lambda_expr.functionDescriptor;

                                    // A lambda whose type does not match is still accepted when
                                    // its function is a kernel function.
                                    if (f_info.typeInfo.CompareToSpecification(argdecl.type) != TypeComparisonResult.Comply &&
                                        f_info.typeInfo.functionType != FunctionTypes.KernelFunction)
                                    {
                                        throw new InvalidOperationException(String.Format("Kernel function argument {0} has invalid type (expected: '{1}', got: '{2}')!", i + 1, argdecl.type.ToString(), f_info.typeInfo.ToString()));
                                    }

                                    // The lambda is passed as a pair: the native entry point of
                                    // its function in its own module, plus its closure address, or
                                    // zero when it has no closure.
                                    IntPtr fptr = (IntPtr)GetModuleDeviceFunction(f_info.declaring_module, f_info.symbol_name);
                                    IntPtr cptr = IntPtr.Zero;

                                    if (lambda_expr.closure != null)
                                    {
                                        // pin the object without copying its data
                                        var gcHandle = new CpuPin((IPinnableObject)lambda_expr.closure, false);
                                        gcHandles.Add(gcHandle);

                                        cptr = gcHandle.unmanagedptr;
                                    }

                                    margs[i + 1] = new FastMethodInvoker.MarshallableLambdaExpr()
                                    {
                                        ptr = fptr,
                                        closurePtr = cptr
                                    };
                                }
                                continue;

                            case KTypeId.@void:
                                {
                                    // Values of unspecific type are marshalled through the
                                    // engine's native interface and get no pin from the step
                                    // above. Retain is called on the value after marshalling.
                                    margs[i + 1] = CpuMgr.Engine.NativeInterface.MarshalObjValue(a);
                                    a.Retain();
                                } continue;
                        }

                        // Reached only when a case breaks because the value kind does not match,
                        // or when the declared type has no case at all.
                        throw new NotSupportedException(String.Format("Passing variables of type '{0}' to kernel functions is not supported!", argdecl.ToString()));
                    }

                    #region "CALL NATIVE CODE"
                    object return_value;
                    Exception native_exception = null;
                    bool exception_thrown = false;
                    try
                    {
                        // The last error is cleared first, so an error read after a structured
                        // exception belongs to this call and not to an earlier one.
                        NativeInterface.SetLastError(null);
                        return_value = m(null, margs);
                    }
                    catch (SEHException se)
                    {
                        exception_thrown = true;
                        return_value = null;

                        // An error recorded by the native interface is more specific than the
                        // generic SEHException, so it is preferred when present.
                        native_exception = nativeInterface.GetLastError() ?? se;
                    }
                    catch (TargetInvocationException te)
                    {
                        exception_thrown = true;
                        return_value = null;

                        // An exception thrown by the invoked code arrives wrapped, so the inner
                        // exception carries the real cause.
                        native_exception = te.InnerException;
                    }
                    #endregion

                    // The module's error record is inspected when the function asks for error
                    // checking or when the call threw. Otherwise a failed call without this flag
                    // would pass silently.
                    if ((fd.flags & FunctionFlags.CheckError) > 0 || exception_thrown)
                    {
                        IntPtr ep;
                        GetModuleErrorPointer(fd.declaring_module, out ep);

                        // A zero pointer means the module exposes no error record. In that case a
                        // thrown exception is reported only through the plain branch further down.
                        if (ep != IntPtr.Zero)
                        {
                            var error_args = (ErrorArgs)Marshal.PtrToStructure(ep, typeof(ErrorArgs));
                            // A non-zero target marks an error the native code reported. A thrown
                            // exception alone still produces a report even without a target.
                            if (error_args.target != IntPtr.Zero || exception_thrown)
                            {
                                string varname;
                                string message;
                                
                                if (error_args.target != IntPtr.Zero)
                                {
                                    // For user errors and failed assertions, target points to an
                                    // ANSI message string. For every other code, target is a
                                    // memory address that is matched against the shared-memory
                                    // buffers of the arguments to name the variable involved.
                                    if (error_args.code == ErrorCodes.UserError || error_args.code == ErrorCodes.AssertionFailed)
                                    {
                                        varname = Marshal.PtrToStringAnsi(error_args.target);
                                    }
                                    else
                                    {
                                        bool var_found = false;

                                        // This fallback stays in place when no argument or closure
                                        // field owns the reported address.
                                        varname = "shared/local memory/closure variables";

                                        // Only the declared inputs are scanned. The trailing
                                        // kernel arguments have no names in inArgs.
                                        for (int i = 0; i < fd.inArgs.Length; i++)
                                        {
                                            var ppo = args[i].value as IPinnableObject;

                                            if (ppo != null && (ppo.MemFlags & CpuMemFlags.ShareMemory) > CpuMemFlags.None && ppo.unmanagedptr == error_args.target)
                                            {
                                                varname = fd.inArgs[i].name;
                                                var_found = true;
                                                break;
                                            }
                                        }

                                        if (!var_found && closureVars != null)
                                        {
                                            // Closure fields are fetched one by one and compared
                                            // the same way. Each fetched value is disposed on both
                                            // the match path and the non-match path.
                                            foreach (var cf in closureVars.TypeInfo.typedObjectDef.fields.Keys)
                                            {
                                                var cf_val = closureVars.GetValue(this, cf);
                                                var ppo = cf_val.value as IPinnableObject;

                                                if (ppo != null && (ppo.MemFlags & CpuMemFlags.ShareMemory) > CpuMemFlags.None && ppo.unmanagedptr == error_args.target)
                                                {
                                                    varname = cf;
                                                    var_found = true;

                                                    cf_val.Dispose();
                                                    break;
                                                }

                                                cf_val.Dispose();
                                            }
                                        }
                                    }

                                    message = GetErrorDescription(error_args);
                                }
                                else
                                {
                                    // With no target, the text comes from the native exception
                                    // when there is one, and otherwise from a generic
                                    // out-of-bounds guess.
                                    if (native_exception != null)
                                    {
                                        varname = null;
                                        message = native_exception.Message;
                                    }
                                    else
                                    {
                                        varname = null;
                                        message = "Error could not be identified, but most likely an out of bounds access";
                                    }
                                }

                                // With a variable name, the format places it after the message.
                                // For example, kernel f with message m and variable x gives
                                // "(parallel_do) f - m: x"; without a name it gives "(parallel_do)
                                // f - m".
                                string ct = String.Format(varname != null ? "{3}{0} - {1}: {2}" : "{3}{0} - {1}", fd.name, message, varname, fd.functionType == FunctionTypes.KernelFunction ? "(parallel_do) " : String.Empty);
                                
                                Console.ForegroundColor = ConsoleColor.Red;
                                CoreLibrary.StdOut.WriteLine(ct);
                                Console.ForegroundColor = ConsoleColor.Gray;
                                // The error record is reset to its default, zero target included,
                                // so the next call on this module does not find the same error
                                // again at the target check.
                                Marshal.StructureToPtr(default(ErrorArgs), ep, false);
                                throw new InvalidOperationException(ct);
                            }
                        }
                        else if (exception_thrown)
                        {
                            // With no error record available, a thrown exception is rethrown with
                            // the native exception as its inner cause.
                            throw new InvalidOperationException(String.Format("{0} - {1}", fd.name, native_exception != null ? native_exception.Message : "Error could not be identified"), native_exception);
                        }
                    }

                    // pack the return value(s) inside the output variables
                    QValue[] ret_args;
                    // Kernel functions return nothing directly. Their outputs live in the closure,
                    // which gets BeginRead when there are outputs to read.
                    if (fd.functionType == FunctionTypes.KernelFunction)
                    {
                        ret_args = new QValue[0];

                        if (fd.outArgs.Length > 0 && closureVars != null)
                        {
                            closureVars.BeginRead();
                        }
                    }
                    else
                    {
                        if (fd.outArgs.Length == 0)
                        {
                            ret_args = new QValue[0];
                        }
                        else if (fd.outArgs.Length == 1 && fd.outArgs[0].type.typeSpec == QValue.Types.QVT_SCALAR)
                        {
                            ret_args = new QValue[] { UnmarshalReturnValue(return_value, fd.outArgs[0]) };
                        }
                        else
                        {
                            // In every other case with outputs, the invoker returns an object
                            // array with one entry per output, in declaration order.
                            var ra = (object[])return_value;
                            ret_args = new QValue[ra.Length];
                            for (int i = 0; i < ra.Length; i++)
                            {
                                ret_args[i] = UnmarshalReturnValue(ra[i], fd.outArgs[i]);
                            }

                            // Several outputs are wrapped into one QMultiVarRef. For example, two
                            // outputs give a one-element array holding a reference to both.
                            if (ret_args.Length > 1)
                            {
                                ret_args = new QValue[] { (QValue)new QMultiVarRef(ret_args) };
                            }
                        }
                    }

                    return ret_args;

                }
            } // try
            finally
            {
                // Running in finally ensures that a started profiling interval is always closed,
                // even when marshalling or the native call throws.
                if (fd.functionType == FunctionTypes.DeviceFunction && profiler != null)
                {
                    profiler.CpuProfilingEndKernelLaunch(profiling_intermediate_barrier, Quasar.Profiler.CPUCommandTypes.DeviceFunctionCall, 1, null, fd.declaring_module, fd.name);
                }
            }
        }

        /// <summary>
        /// Builds an ivec4 to ivec16 style struct from a shape array. The struct size divided by 4
        /// gives the number of int fields, so a 24-byte ivec6 gives 6. A shorter shape is padded
        /// with 1s, so the missing trailing dimensions have extent 1.
        /// </summary>
        private static T MakeIVecX<T>(int[] array) where T: struct
        {
            // ivecX -> ivec4, etc.
            int ndims = Marshal.SizeOf(typeof(T)) / 4;

            if (array.Length < ndims)
            {
                var padded_array = new int[ndims];
                Array.Copy(array, padded_array, array.Length);
                for (int i = array.Length; i < ndims; i++)
                {
                    padded_array[i] = 1;
                }

                array = padded_array;
            }

            // Both element types are int, so MakeVecX does no cast and only copies the values into
            // the struct fields.
            return (T)MakeVecX(array, typeof(int), typeof(int), typeof(T));
        }

        /// <summary>
        /// Copies an array into the public instance fields of a struct type, field by field and in
        /// the order reflection returns them. The element type is converted first when it differs
        /// from the target element type.
        /// </summary>
        private static object MakeVecX(Array array, Type arrayElemType, Type elemType, Type vecType)
        {
            Array array_converted = array;

            // Casting first ensures the compiled delegate always reads an array of the target
            // element type.
            if (arrayElemType != elemType)
            {
                // transforms e.g. double[] into float[]
                array_converted = GenericTypes.Cast(array, elemType);
            }

            Func<Array, object> fun;

            // One compiled delegate per vector type is cached. Each later call for the same type
            // reuses it without building a new expression tree. The cache is shared by the
            // engines of a server's sessions, which run at once.
            lock (_makeVecX_jitcache)
            if (!_makeVecX_jitcache.TryGetValue(vecType, out fun))
            {
                // The tree assigns a new struct to result, casts src to the typed array, assigns
                // each field from srcc[i], and returns the boxed result. Field i always reads
                // array element i.
                var p_result = Expression.Variable(vecType, "result");

                var elemArrayType = elemType.MakeArrayType();
                var p_src = Expression.Variable(typeof(Array), "src");
                var p_srcC = Expression.Parameter(elemArrayType, "srcc");
                var s = new List<Expression>();

                s.Add(Expression.Assign(p_result, Expression.New(vecType)));
                s.Add(Expression.Assign(p_srcC, Expression.Convert(p_src, elemArrayType)));

                // The number of public instance fields sets how many array elements are read. An
                // array with fewer elements would fail at the index step when the delegate runs.
                var fields = vecType.GetFields(BindingFlags.SetField | BindingFlags.Instance | BindingFlags.Public);
                for (int i = 0; i < fields.Length;i++)
                {
                    s.Add(Expression.Assign(Expression.Field(p_result, fields[i]), Expression.ArrayIndex(p_srcC, Expression.Constant(i))));
                }

                s.Add(Expression.Convert(p_result, typeof(object)));

                // Compiling is the expensive step, so it runs only on a cache miss, while the lock
                // is held.
                fun = Expression.Lambda<Func<Array, object>>(Expression.Block(typeof(object), new[] { p_result, p_srcC }, s), p_src).Compile();
                _makeVecX_jitcache[vecType] = fun;
            }
            
            // Only the lookup-or-compile step is inside the lock. The delegate itself runs after
            // the lock is released.
            return fun(array_converted);
        }
    }
}
