/*
 * Translates the built-in conversion functions `complex`, `cast`, `abs`, `copy`, `real`, `imag`
 * and `angle` into expressions in the generated kernel. Each handler resolves its arguments
 * through `generator.GetVariable` and switches on the argument's KTypeId. It then emits a C++
 * expression template through the shared `generator`, or passes the value through without its
 * const modifier. `cast` is the dispatcher: it reshapes dimensions when needed, then either hands
 * off to the `complex`, `float` or `int` entries in `generator.builtinFunctions` or emits an
 * `autocast`/`static_autocast` itself. Dynamic-memory paths set `generator.useDynamicMem` and show
 * a performance hint.
 */
using System;
using System.Linq;
using System.Reflection;
using Quasar.Computations;
using Quasar.TypeSystem;

namespace Quasar.Compiler.Backends.CUDA
{
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        private sealed partial class BuiltinConversionGen
        {
            /// <summary>
            /// With one argument, promotes a real or integer value to complex, keeping its length;
            /// with two, builds a complex value from real and imaginary parts of matching type.
            /// Returns a one-element array holding the result reference.
            /// </summary>
            internal KRef[] complex(KRef[] args)
            {
                #region complex (x) / complex(x, y)
                if (args.Length == 1)
                {
                    var arg1 = generator.GetVariable(args[0]);
                    KRef[] resVar = new KRef[1];

                    switch (arg1.data.type)
                    {
                        case KTypeId.cscalar:
                        case KTypeId.cvecX:
                            // An argument that is already complex needs no conversion; it is
                            // returned through RemoveConstModifier instead of emitting an
                            // expression.
                            resVar[0] = generator.RemoveConstModifier(arg1.data);
                            break;
                        case KTypeId.scalar:
                        case KTypeId.iscalar:
                            // Real and integer scalars go through the `cscalar` constructor, with
                            // a result length of 1.
                            resVar[0] = generator.EmitExpression("cscalar({0})",
                                KTypeId.cscalar, 1, arg1);
                            break;
                        case KTypeId.vecX:
                        case KTypeId.ivecX:
                            // The target type name is the cvecX of the source length, translated
                            // for the backend and passed through RightAngleBracketFix as
                            // placeholder {1}. For example, a vecX of length 3 yields a cvecX of
                            // length 3.
                            resVar[0] = generator.EmitExpression("autocast<{1}>({0})", KTypeId.cvecX,
                                arg1.data.length, arg1, RightAngleBracketFix(
                                generator.TranslateTypeName(new KRef(KTypeId.cvecX, arg1.data.length), generator.TypeConverter, true, false, false, null)));
                            break;
                        default:
                            throw new InvalidOperationException("The `complex` function is not allowed in this context!");
                    }
                    return resVar;
                }
                else if (args.Length == 2)
                {
                    // A scalar paired with a vector is first cast to a vector type of the other
                    // argument's length, so both parts can pass the SameType check below. For
                    // example, complex(1.0, v) with v of length 4 casts 1.0 to a length-4 vector.
                    // The cast result overwrites the entry in the caller's args array.
                    if (args[0].is_scalar() && args[1].is_vecX())
                    {
                        args[0] = KernelFunctionGenerator.EmitCast(generator, args[0].ref_id, args[0].get_elem_vec_type(args[1].length));
                    }
                    else if (args[1].is_scalar() && args[0].is_vecX())
                    {
                        args[1] = KernelFunctionGenerator.EmitCast(generator, args[1].ref_id, args[1].get_elem_vec_type(args[0].length));
                    }

                    var arg1 = generator.GetVariable(args[0]);
                    var arg2 = generator.GetVariable(args[1]);

                    KRef[] resVar = new KRef[1];
                    // After promotion both parts must have the same type, including length. Only
                    // scalar and vecX pairs are accepted; integer or complex pairs reach the final
                    // else and throw.
                    if (!arg1.data.SameType(arg2.data))
                    {
                        RaiseTypeMismatchException(arg1, arg2, "complex");
                    }
                    else if (arg1.data.type == KTypeId.scalar)
                    {
                        resVar[0] = generator.EmitExpression("cscalar({0}, {1})", KTypeId.cscalar, 1, arg1, arg2);
                    }
                    else if (arg1.data.type == KTypeId.vecX)
                    {
                        // The type name is placeholder {2} here because {0} and {1} are taken by
                        // the real and imaginary parts.
                        resVar[0] = generator.EmitExpression("autocast<{2}>({0},{1})",
                            KTypeId.cvecX, arg1.data.length, arg1, arg2, RightAngleBracketFix(
                            generator.TranslateTypeName(new KRef(KTypeId.cvecX, arg1.data.length), generator.TypeConverter, true, false, false, null)));
                    }
                    else
                    {
                        throw new InvalidOperationException("complex: arguments should have type scalar/vecX!");
                    }
                    return resVar;
                }

                else
                {
                    throw new InvalidOperationException("complex: expecting 1 or 2 arguments!");
                }
                #endregion
            }

            #region cast(x, type)

            /// <summary>
            /// Converts args[0] to the type described by args[1]. It first adjusts the number of
            /// dimensions if needed, then returns the value unchanged when the specifications
            /// already agree. Otherwise it tries a fixed sequence of source/target type pairs, and
            /// the first match returns. Any pair that is not listed ends in the exception after the
            /// finally block.
            /// </summary>
            internal KRef[] cast(KRef[] args)
            {
                if (args.Length != 2)
                    throw new InvalidOperationException("cast: expecting 2 arguments!");

                var resVar = new KRef[1];

                var arg1 = generator.GetVariable(args[0]);
                // The second argument must carry type information (type_info) rather than a value;
                // GetTypeInfo reads the target type from it.
                if (args[1].type != KTypeId.type_info)
                    throw new InvalidOperationException("cast: type name expected as second argument!");
                var castType = args[1].GetTypeInfo();

                var arg1Type = arg1.data.GetTypeInfo();

                // Holds the result of a dynamic-memory dimension conversion so that the finally
                // block can release it on every exit from the try block.
                Variable transposedMat = null;

                // A dimension conversion is needed when a vector or matrix is cast to a matrix
                // type whose max_dims differs from the source's num_dims, such as a 1-D vector
                // cast to a 2-D matrix type. IsStaticCastEnabled decides between a static and a
                // dynamic conversion. arg1Type is recomputed afterwards so later comparisons see
                // the converted shape.
                if (arg1.data.is_vector_or_matrix() && castType.IsMatrixTypeButNoCell() && arg1.data.num_dims != castType.max_dims)
                {
                    var isStatic = generator.IsStaticCastEnabled(castType);
                    generator.useDynamicMem |= !isStatic;
                    if (!isStatic) generator.ShowDynamicMemoryPerformanceHint("`cast`");
                    arg1 = generator.GetVariable(generator.EmitDimensionConversion(arg1, castType, isStatic));
                    if (!isStatic)
                        transposedMat = arg1;

                    arg1Type = arg1.data.GetTypeInfo();
                }

                try
                {
                    // The value is returned as is only when the specifications comply and either
                    // both types or neither has a fixed typeLength. A fixed-length target with an
                    // unfixed source therefore continues to the conversions below.
                    if (castType.SpecificationMatches(arg1Type) == TypeComparisonResult.Comply && arg1Type.typeLength.HasValue == castType.typeLength.HasValue)
                    {
                        resVar[0] = arg1.data; // nothing to do, specs are identical.
                        return resVar;
                    }

                    var fromType = arg1.data.type;
                    var toType = ExpressionCompiler.GetTypeId(castType, true);

                    // Real or integer to complex reuses the one-argument `complex` handler, found
                    // by its key in builtinFunctions.
                    if ((fromType == KTypeId.scalar || fromType == KTypeId.iscalar) && toType == KTypeId.cscalar)
                    {
                        return generator.builtinFunctions[(QFunctionKey)"complex"].generator(new KRef[] { args[0] });
                    }
                    else if ((fromType == KTypeId.vecX || fromType == KTypeId.ivecX) && toType == KTypeId.cvecX && castType.typeLength.Value == arg1.data.length)
                    {
                        // Only the source vector is passed on, so the one-argument form of
                        // `complex` gives a complex vector of the same length.
                        return generator.builtinFunctions[(QFunctionKey)"complex"].generator(new KRef[] { args[0] });
                    }
                    // Integer to real delegates to the `float` builtin. The vector form requires
                    // the target length to equal the source length; for example, ivecX of length 3
                    // to vecX of length 3 matches, while a length mismatch falls through to later
                    // checks.
                    if (fromType == KTypeId.iscalar && toType == KTypeId.scalar)
                    {
                        return generator.builtinFunctions[(QFunctionKey)"float"].generator(new KRef[] { args[0] });
                    }
                    else if (fromType == KTypeId.ivecX && toType == KTypeId.vecX && castType.typeLength.Value == arg1.data.length)
                    {
                        return generator.builtinFunctions[(QFunctionKey)"float"].generator(new KRef[] { args[0] });
                    }

                    // For scalar to integer, a target whose flags have any bit inside 0xF000 set
                    // goes through EmitIntegerCast; otherwise the `int` builtin handles it.
                    if (fromType == KTypeId.scalar && toType == KTypeId.iscalar)
                    {
                        if (((int)castType.flags & 0xF000) > 0)
                            return new KRef[] { generator.EmitIntegerCast(args[0], castType) };
                        return generator.builtinFunctions[(QFunctionKey)"int"].generator(new KRef[] { args[0] });
                    }
                    else if (fromType == KTypeId.vecX && toType == KTypeId.ivecX && castType.typeLength.Value == arg1.data.length)
                    {
                        return generator.builtinFunctions[(QFunctionKey)"int"].generator(new KRef[] { args[0] });
                    }

                    // Integer-to-integer emits an explicit cast only when source and target flags
                    // differ within the 0xF000 bits. Otherwise it falls through, and if no later
                    // pair matches, the unsupported-cast exception is reached.
                    if (fromType == KTypeId.iscalar && toType == KTypeId.iscalar)
                    {
                        if (((int)(arg1.data.type_info.flags ^ castType.flags) & 0xF000) != 0)
                            return new KRef[] { generator.EmitIntegerCast(args[0], castType) };
                    }

                    // Turns a dynamic real vector into a fixed-length vecX. The length is the
                    // product of the target's inferred matrix size, so a 2x3 target gives 6
                    // elements. The expression is marked HasNoSideEffects.
                    if (fromType == KTypeId.vec)
                    {
                        var elemType = arg1.data.get_elem_type();
                        if (elemType.type == KTypeId.scalar && toType == KTypeId.vecX)
                        {
                            var numElem = Computations.CoreUtils.Prod(castType.InferMatrixSize());
                            resVar[0] = generator.EmitExpression("autocast<{1}>({0})", ExpressionFlags.HasNoSideEffects, KTypeId.vecX, numElem,
                                arg1, RightAngleBracketFix(generator.TranslateTypeName(new KRef(KTypeId.vecX, numElem), generator.TypeConverter, true, false, false, null)));
                            return resVar;
                        }
                    }

                    // Same as the branch above for integer element types, producing an ivecX whose
                    // length is the product of the inferred size.
                    if (fromType == KTypeId.vec)
                    {
                        var elemType = arg1.data.get_elem_type();
                        if (elemType.type == KTypeId.iscalar && toType == KTypeId.ivecX)
                        {
                            var numElem = Computations.CoreUtils.Prod(castType.InferMatrixSize());
                            resVar[0] = generator.EmitExpression("autocast<{1}>({0})", ExpressionFlags.HasNoSideEffects, KTypeId.ivecX, numElem,
                                arg1, RightAngleBracketFix(generator.TranslateTypeName(new KRef(KTypeId.ivecX, numElem), generator.TypeConverter, true, false, false, null)));
                            return resVar;
                        }
                    }

                    // Complex counterpart: a dynamic complex vector becomes a cvecX with the
                    // product of the inferred size as its length.
                    if (fromType == KTypeId.cvec && toType == KTypeId.cvecX)
                    {
                        var numElem = Computations.CoreUtils.Prod(castType.InferMatrixSize());
                        resVar[0] = generator.EmitExpression("autocast<{1}>({0})", ExpressionFlags.HasNoSideEffects, KTypeId.cvecX, numElem,
                            arg1, RightAngleBracketFix(generator.TranslateTypeName(new KRef(KTypeId.cvecX, numElem), generator.TypeConverter, true, false, false, null)));
                        return resVar;
                    }

                    // A fixed-length real vector becomes a dynamic Vector. The static template and
                    // the static modifier are used when IsStaticCastEnabled allows it; otherwise
                    // dynamic memory is flagged and the hint is shown.
                    if (fromType == KTypeId.vecX && toType == KTypeId.vec)
                    {
                        var elemType = args[0].get_elem_type();
                        if (elemType.type == KTypeId.scalar)
                        {
                            var isStatic = generator.IsStaticCastEnabled(castType);
                            var resType = new KRef(KTypeId.vec, 0);
                            resType.modifiers = isStatic ? AccessModifiers.@static : AccessModifiers.none;
                            generator.useDynamicMem |= !isStatic;
                            if (!isStatic) generator.ShowDynamicMemoryPerformanceHint("`cast`");

                            resVar[0] = generator.EmitExpression(!isStatic ? "autocast<Vector>({0})" : "static_autocast<Vector>({0})", resType, arg1);
                            return resVar;
                        }
                    }
                    // Integer variant: the result type comes from TypeConverter applied to a
                    // vector of Int. The space in "> >" keeps C++ parsers that predate C++11 from
                    // reading the two brackets as a shift operator.
                    if (fromType == KTypeId.ivecX && toType == KTypeId.vec)
                    {
                        var elemType = args[0].get_elem_type();
                        if (elemType.type == KTypeId.iscalar)
                        {
                            var isStatic = generator.IsStaticCastEnabled(castType);
                            var resType = generator.TypeConverter(QTypeInfo.VectorOf(QTypeInfo.Int));
                            resType.modifiers = isStatic ? AccessModifiers.@static : AccessModifiers.none;
                            generator.useDynamicMem |= !isStatic;
                            if (!isStatic) generator.ShowDynamicMemoryPerformanceHint("`cast`");

                            resVar[0] = generator.EmitExpression(!isStatic ? "autocast<VectorBase<int> >({0})" : "static_autocast<VectorBase<int> >({0})",
                                resType, arg1);
                            return resVar;
                        }
                    }
                    // Complex variant producing a CVector, with the same static-or-dynamic choice
                    // as the real and integer cases.
                    if (fromType == KTypeId.cvecX && toType == KTypeId.cvec)
                    {
                        var elemType = args[0].get_elem_type();
                        if (elemType.type == KTypeId.cscalar)
                        {
                            var isStatic = generator.IsStaticCastEnabled(castType);
                            var resType = new KRef(KTypeId.cvec, 0);
                            resType.modifiers = isStatic ? AccessModifiers.@static : AccessModifiers.none;
                            generator.useDynamicMem |= !isStatic;
                            if (!isStatic) generator.ShowDynamicMemoryPerformanceHint("`cast`");

                            resVar[0] = generator.EmitExpression(!isStatic ? "autocast<CVector>({0})" : "static_autocast<CVector>({0})",
                                resType, arg1);
                            return resVar;
                        }
                    }
                    // Reshapes a real or complex vector into a matrix of fixed size.
                    // fixedMatrixSize[0] and [1] are passed as the two extra template arguments,
                    // and the result reference is a static two-dimensional mat.
                    if (((fromType == KTypeId.vecX || fromType == KTypeId.vec) && toType == KTypeId.mat && castType.fixedMatrixSize != null) ||
                        ((fromType == KTypeId.cvecX || fromType == KTypeId.cvec) && toType == KTypeId.cmat && castType.fixedMatrixSize != null))
                    {
                        resVar[0] = generator.EmitExpression("static_autocast({0}, {1}, {2})",
                            new KRef(KTypeId.mat) { num_dims = 2, modifiers = AccessModifiers.@static },
                            arg1, castType.fixedMatrixSize[0], castType.fixedMatrixSize[1]);
                        return resVar;
                    }
                    else if (((fromType == KTypeId.vecX || fromType == KTypeId.vec) && toType == KTypeId.cube && castType.fixedMatrixSize != null) ||
                        ((fromType == KTypeId.cvecX || fromType == KTypeId.cvec) && toType == KTypeId.ccube && castType.fixedMatrixSize != null))
                    {
                        // Three-dimensional counterpart: the three fixedMatrixSize entries are
                        // passed and the result is a static cube with num_dims 3.
                        resVar[0] = generator.EmitExpression("static_autocast({0}, {1}, {2}, {3})",
                            new KRef(KTypeId.cube) { num_dims = 3, modifiers = AccessModifiers.@static },
                            arg1, castType.fixedMatrixSize[0], castType.fixedMatrixSize[1], castType.fixedMatrixSize[2]);
                        return resVar;
                    }
                }
                finally
                {
                    // Runs after every exit from the try block, including the delegating returns
                    // and the fall-through to the final throw. It releases the dynamic reshape
                    // temporary and, if the newest statement is an assignment, sets IsProtected on
                    // its variable.
                    if (transposedMat != null)
                    {
                        generator.EmitRelease(transposedMat.data);
                        var lastAssignment = generator.statements.Last() as AssignmentStatement;
                        if (lastAssignment != null)
                            lastAssignment.@var.flags |= VariableFlags.IsProtected;
                    }
                }
                // Reached when no pair matched. The message reports arg1Type, which is the
                // reshaped type when a dimension conversion took place.
                throw new InvalidOperationException(String.Format("cast: casting from `{0}` to `{1}` is not supported!", arg1Type.ToString(), castType.ToString()));
            }

            #endregion
            #region abs (x)

            /// <summary>
            /// Emits `abs` for real, integer and complex scalars and vectors, keeping the
            /// argument's length. The result type is taken from as_float() for real and complex
            /// input and from as_integer() for integer input.
            /// </summary>
            internal KRef[] abs(KRef[] args)
            {
                if (args.Length != 1)
                    throw new InvalidOperationException("abs: expecting 1 argument!");

                var arg1 = generator.GetVariable(args[0]);
                KRef[] resVar = new KRef[1];
                switch (arg1.data.type)
                {
                    case KTypeId.vecX:
                    case KTypeId.scalar:
                        resVar[0] = generator.EmitExpression("abs({0})", arg1.data.as_float().type, arg1.data.length, arg1);
                        break;
                    case KTypeId.iscalar:
                    case KTypeId.ivecX:
                        // On a CUDA target, when any bit inside 0x7000 of the integer's precision
                        // is set, the operand is cast to int before `abs` is applied.
                        if (generator.platformTarget.HasFlag(PlatformTargets.NVidia_CUDA) && ((int)arg1.data.precision & 0x7000) > 0)
                            resVar[0] = generator.EmitExpression("abs((int) {0})", arg1.data.as_integer().type, arg1.data.length, arg1);
                        else
                            resVar[0] = generator.EmitExpression("abs({0})", arg1.data.as_integer().type, arg1.data.length, arg1);
                        break;
                    case KTypeId.cvecX:
                    case KTypeId.cscalar:
                        resVar[0] = generator.EmitExpression("abs({0})", arg1.data.as_float().type, arg1.data.length, arg1);
                        break;
                    default:
                        throw new InvalidOperationException("The `abs` function is not allowed in this context!");
                }
                return resVar;
            }

            #endregion
            #region copy

            /// <summary>
            /// Value types and objects are returned through RemoveConstModifier, with nothing
            /// emitted. Every other type is copied at run time and requires kernel dynamic memory.
            /// </summary>
            internal KRef[] copy(KRef[] args)
            {
                if (args.Length != 1)
                    throw new InvalidOperationException("copy: expecting 1 argument!");

                var arg1 = generator.GetVariable(args[0]);
                var resVar = new KRef[1];
                switch (arg1.data.type)
                {
                    case KTypeId.iscalar:
                    case KTypeId.scalar:
                    case KTypeId.ivecX:
                    case KTypeId.vecX:
                    case KTypeId.cscalar:
                    case KTypeId.cvecX:
                        resVar[0] = generator.RemoveConstModifier(arg1.data);
                        break;
                    case KTypeId.@object:
                        resVar[0] = generator.RemoveConstModifier(arg1.data);
                        break;
                    default:
                        // OnDynamicKernelMemoryDisabled is invoked when the compiler settings turn
                        // kernel dynamic memory off. After that, useDynamicMem is forced to true
                        // and the hint is shown.
                        if (!generator.compilerSettings.EnableKernelDynamicMemory)
                            OnDynamicKernelMemoryDisabled("copy");
                        generator.useDynamicMem = true;
                        generator.ShowDynamicMemoryPerformanceHint("`copy`");
                        // The element type's name is passed to the emitted `copy` call as a C++
                        // string literal, and the result type drops the const access modifier.
                        resVar[0] = generator.EmitExpression("copy({0}, \"{1}\")", arg1.data.RemoveAccessModifier(AccessModifiers.@const), new Expression[] {arg1, arg1.data.get_elem_type().ToString()});
                        break;
                }
                return resVar;
            }

            #endregion
            #region real (x), imag (x), angle (x)

            /// <summary>
            /// Real values are already their own real part and pass through without const; complex
            /// values get a `real` expression whose type comes from as_float().
            /// </summary>
            internal KRef[] real(KRef[] args)
            {
                if (args.Length != 1)
                    throw new InvalidOperationException("real: expecting 1 argument!");

                var arg1 = generator.GetVariable(args[0]);
                var resVar = new KRef[1];
                switch (arg1.data.type)
                {
                    case KTypeId.vecX:
                    case KTypeId.scalar:
                        resVar[0] = generator.RemoveConstModifier(arg1.data);
                        break;
                    case KTypeId.cscalar:
                    case KTypeId.cvecX:
                        resVar[0] = generator.EmitExpression("real({0})", arg1.data.as_float().type, arg1.data.length, arg1);
                        break;
                    default:
                        throw new InvalidOperationException("The `real` function is not allowed in this context!");
                }
                return resVar;
            }

            /// <summary>
            /// Real input has a zero imaginary part, so it is replaced by constants instead of an
            /// emitted call. Complex input uses `imag`.
            /// </summary>
            internal KRef[] imag(KRef[] args)
            {
                if (args.Length != 1)
                    throw new InvalidOperationException("imag: expecting 1 argument!");

                var arg1 = generator.GetVariable(args[0]);
                var resVar = new KRef[1];
                switch (arg1.data.type)
                {
                    case KTypeId.scalar:
                        resVar[0] = generator.EmitConstant(0.0);
                        break;
                    case KTypeId.vecX:
                        // Builds a vector literal of the same length in which every slot refers to
                        // the single zero constant. For example, length 3 yields three references
                        // to one 0.0.
                        KRef[] zeroElems = new KRef[arg1.data.length];
                        var zero = generator.EmitConstant(0.0);
                        for (var i = 0; i < zeroElems.Length; i++)
                            zeroElems[i] = zero;
                        resVar[0] = generator.EmitMatrixConstructor(zeroElems);
                        break;
                    case KTypeId.cscalar:
                    case KTypeId.cvecX:
                        resVar[0] = generator.EmitExpression("imag({0})", arg1.data.as_float().type, arg1.data.length, arg1);
                        break;
                    default:
                        throw new InvalidOperationException("The `imag` function is not allowed in this context!");
                }
                return resVar;
            }

            /// <summary>
            /// Real input is answered with zero constants, following the same pattern as `imag`;
            /// complex input emits `angle` with the as_float() type and the source length.
            /// </summary>
            internal KRef[] angle(KRef[] args)
            {
                if (args.Length != 1)
                    throw new InvalidOperationException("angle: expecting 1 argument!");

                var arg1 = generator.GetVariable(args[0]);
                var resVar = new KRef[1];
                switch (arg1.data.type)
                {
                    case KTypeId.scalar:
                        resVar[0] = generator.EmitConstant(0);
                        break;
                    case KTypeId.vecX:
                        // numElems copies of one shared 0.0 constant feed EmitMatrixConstructor,
                        // so a real vector of length N yields an N-element zero vector.
                        var numElems = arg1.data.length;
                        KRef[] allZerosSrc = new KRef[numElems];
                        var zeroConst = generator.EmitConstant(0.0);
                        for (var i = 0; i < numElems; i++)
                            allZerosSrc[i] = zeroConst;
                        resVar[0] = generator.EmitMatrixConstructor(allZerosSrc);
                        break;
                    case KTypeId.cscalar:
                    case KTypeId.cvecX:
                        resVar[0] = generator.EmitExpression("angle({0})", arg1.data.as_float().type, arg1.data.length, arg1);
                        break;
                    default:
                        throw new InvalidOperationException("The `angle` function is not allowed in this context!");
                }
                return resVar;
            }

            #endregion
        }
    }
}
