/*
 * Builds the table of built-in functions that kernel source code may call when it is translated to
 * CUDA, and stores it in FunctionsGlobal. Each entry pairs a name with a lambda that checks the
 * argument references, reads their Variable records through GetVariable, and either emits a CUDA
 * expression or adds a statement, returning the result references. Some entries also carry a
 * descriptor lambda that predicts output shapes and types before any code is emitted. `length` is
 * kept apart in specializedHelperFunctions, keyed by an integer. CreateCoreFunctions must run
 * before FunctionsGlobal is used, and the lambdas capture the generator's own state.
 */
namespace Quasar.Compiler.Backends.CUDA
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quasar.Computations;
    using Quasar.TypeSystem;

    using Types = Quasar.Computations.QValue.Types;

    /// <summary>
    /// Kernel function generator for CUDA backends.
    /// </summary>
    public partial class CuKernelFunctionGen : IKernelFunctionGenerator, IDisposable
    {
        /// <summary>
        /// Per-name table of alternative KFunction sets keyed by an integer; CreateCoreFunctions
        /// replaces it wholesale and fills only the "length" entry, under key 1, which matches that
        /// function's single argument.
        /// </summary>
        private Dictionary<string, Dictionary<int, KFunction[]>> specializedHelperFunctions;

        /// <summary>
        /// Rebuilds both function tables from scratch on every call, so calling it again discards
        /// the earlier specializedHelperFunctions and FunctionsGlobal contents.
        /// </summary>
        private void CreateCoreFunctions()
        {
            this.specializedHelperFunctions = new Dictionary<string, Dictionary<int, KFunction[]>>();
            
            // Copies the field into a local so the `reshape` closure captures the settings object
            // referenced at this moment; a later reassignment of the field does not reach the
            // lambdas built here.
            var compilerSettings = this.compilerSettings;

            // Descriptor for `size`: predicts the output references without emitting code. A
            // one-argument call gets one output slot; a two-argument call gets an array of zero
            // slots.
            Func<KRef[], KFunction.ArgDescriptor> size_desc = args =>
            {
                var fdesc = new KFunction.ArgDescriptor
                {
                    args = args,
                    outParameters = new KRef[args.Length == 1 ? 1 : 0]
                };

                // `&&` binds tighter than `||`, so this reads as one argument, or two arguments
                // with a non-constant dimension. The loop below runs once for one argument and not
                // at all for two, because outParameters then has length 0.
                if (args.Length == 1 || args.Length == 2 && GetVariable(args[1]).constant == null)
                {
                    for (int i = 0; i < fdesc.outParameters.Length; i++)
                    {
                        var vector_el_type = GetVariable(args[0]).data.GetTypeInfo().GetElementType();
                        fdesc.outParameters[i] = TypeConverter(vector_el_type);
                        fdesc.outParameters[i].num_dims = 1;
                        // The length is clamped to at least 1. An element type with no typeLength
                        // gives GetValueOrDefault() = 0, so the length becomes 1, while the
                        // type_info on the next line is still built with length 0.
                        fdesc.outParameters[i].length = System.Math.Max(1, vector_el_type.typeLength.GetValueOrDefault());
                        fdesc.outParameters[i].type_info = QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, vector_el_type.typeLength.GetValueOrDefault(), vector_el_type.flags);
                    }
                }
                else if (args.Length == 2)
                {
                    var vkr = GetVariable(args[1]).mtx_constant;
                    if (vkr != null)
                    {
                        var n = this.GetVariable(args[0]).data.num_dims;
                        // Collects the requested dimension indices that fall outside [0, n). For n
                        // = 2 and the constant [0, 1], subv is empty. For n = 2 and [0, 2], subv
                        // is [2].
                        var subv = Enumerable.Range(0, (int)vkr.numel).Select(k => vkr[k]).Where(k => k < 0 || k >= n).ToArray();

                        // Only the n == 2 case with every index in range gets an iscalar kind and
                        // a fixed length of 2. Every other case gets an ivecX whose length is the
                        // number of requested indices: for [0, 2] on a 2-D value, that is an ivecX
                        // of length 2.
                        var res = new KRef(n == 2 && subv.Length == 0 ? KTypeId.iscalar : KTypeId.ivecX);
                        res.num_dims = 1;
                        int resLen = n == 2 && subv.Length == 0 ? 2 : (int)vkr.numel;
                        res.length = resLen;
                        res.type_info = QTypeInfo.VectorOfLength(QValue.Types.QVT_MATRIX, resLen, QTypeInfo.Int32.flags);
                        fdesc.outParameters[0] = res;
                    }
                }
                return fdesc;
            };

            // Generator for `size`. One argument gives the full shape; a second argument selects
            // dimensions and must be a scalar constant or an integer matrix constant, otherwise an
            // exception is thrown.
            Func<KRef[], KRef[]> size = args =>
            {
                if (args.Length == 1)
                {
                    var data = GetVariable(args[0]);
                    var typeinfo = data.data.GetTypeInfo();

                    // For vec and cvec, vectorDim ends as the highest f in 0..4 for which the type
                    // is a numeric vector along that dimension, or stays 1 if none matches. It
                    // sets how many leading 1s come before dim1 in the shape.
                    int vectorDim = 1;
                    if (data.data.type == KTypeId.vec || data.data.type == KTypeId.cvec)
                    {
                        for (int f = 0; f < 5; f++)
                        {
                            if (Utils_II.IsNumericVectorAlongDim(typeinfo, f))
                                vectorDim = f;
                        }
                    }

                    // Shape by storage kind: scalars give the constant 1; fixed-length vectors
                    // give their compile-time length; vec gives [1 × vectorDim, dim1]; mat gives
                    // [dim1, dim2]; cube gives [dim1, dim2, dim3]. For example, vectorDim = 1
                    // yields [1, x.dim1], and vectorDim = 0 yields [x.dim1]. ncube emits its dims
                    // field, cast to int4 when there are exactly 4 dimensions. Any other kind
                    // throws.
                    return new[]
                    {
                        data.data.type == KTypeId.scalar || data.data.type == KTypeId.iscalar || data.data.type == KTypeId.cscalar
                        ? EmitConstant(1)
                        : data.data.type == KTypeId.vecX || data.data.type == KTypeId.ivecX || data.data.type == KTypeId.cvecX
                        ? EmitConstant(data.data.length)
                        : (data.data.type == KTypeId.vec || data.data.type == KTypeId.cvec)
                        ? EmitMatrixConstructor(CoreUtils.Append(Enumerable.Repeat(EmitConstant(1), vectorDim),
                            EmitIntScalarExpression("{0}.dim1", data)).ToArray())
                        : (data.data.type == KTypeId.mat || data.data.type == KTypeId.cmat)
                        ? EmitMatrixConstructor(
                            EmitIntScalarExpression("{0}.dim1", data), EmitIntScalarExpression("{0}.dim2", data))
                        : (data.data.type == KTypeId.cube || data.data.type == KTypeId.ccube)
                        ? EmitMatrixConstructor(
                            EmitIntScalarExpression("{0}.dim1", data), EmitIntScalarExpression("{0}.dim2", data), EmitIntScalarExpression("{0}.dim3", data))
                        : (data.data.type == KTypeId.ncube || data.data.type == KTypeId.cncube)
                        ? (data.data.num_dims == 4
                        ? EmitExpression("((int4){0}.dims)", new KRef(KTypeId.ivecX, data.data.num_dims), data)
                        : EmitExpression("{0}.dims", new KRef(KTypeId.ivecX, data.data.num_dims), data))
                        : throw new NotImplementedException()
                    };
                }
                else if (args.Length == 2)
                {
                    var data = GetVariable(args[0]);
                    var dim = GetVariable(args[1]);

                    if (dim.constant != null)
                    {
                        // The dimension index d is zero-based: for mat and cube it maps to the
                        // field dim{d+1}, and for ncube to dims.el[d]. Out-of-range indices yield
                        // the constant 1.
                        var d = Convert.ToInt32(dim.constant);
                        // return size of dimension ...
                        return new[]
                        {
                            data.data.type == KTypeId.scalar || data.data.type == KTypeId.iscalar || data.data.type == KTypeId.cscalar
                            ? EmitConstant(1)
                            : data.data.type == KTypeId.vecX || data.data.type == KTypeId.ivecX || data.data.type == KTypeId.cvecX
                            ? ((((int)data.data.type_info.sizeFlags & 1 << d) > 0)
                            ? EmitConstant(data.data.length)
                            : EmitConstant(1))
                            : (data.data.type == KTypeId.vec || data.data.type == KTypeId.cvec)
                            ? ((((int)data.data.type_info.sizeFlags & 1 << d) > 0)
                            ? EmitIntScalarExpression("{0}.dim1", data)
                            : EmitConstant(1))
                            : (data.data.type == KTypeId.mat || data.data.type == KTypeId.cmat || data.data.type == KTypeId.cube || data.data.type == KTypeId.ccube)
                            ? ((d >= 0 && d < data.data.num_dims) ? EmitIntScalarExpression("{0}.dim{1}", data, 1+d) : EmitConstant(1))
                            : (data.data.type == KTypeId.ncube || data.data.type == KTypeId.cncube)
                            ? ((d >= 0 && d < data.data.num_dims) ? EmitIntScalarExpression("{0}.dims.el[{1}]", data, d) : EmitConstant(1))
                            : throw new NotImplementedException()
                        };
                    }
                    else if (dim.mtx_constant != null)
                    {
                        // A matrix-constant dimension list must be integer typed, or an
                        // InvalidOperationException is thrown.
                        if (dim.data.type != KTypeId.ivecX && dim.data.type != KTypeId.iscalar)
                            throw new InvalidOperationException("(size) dimensions should be integer!");

                        // Builds one entry per requested index, in order. Out-of-range indices
                        // give 1, any fixed-length vector gives its length whatever the index,
                        // ncube reads dims.el[d], and other kinds read dim{d+1}. For a mat and the
                        // constant [1, 5], the result is [dim2, 1].
                        var args_out = new KRef[dim.data.length];
                        for (int i = 0; i < dim.data.length; i++)
                        {
                            var d = dim.mtx_constant[i];
                            if (d < 0d || d >= data.data.num_dims)
                                args_out[i] = EmitConstant(1);
                            else if (data.data.is_vecX())
                                args_out[i] = EmitConstant(data.data.length);
                            else if (data.data.type == KTypeId.ncube || data.data.type == KTypeId.cncube)
                                args_out[i] = EmitIntScalarExpression("{0}.dims.el[{1}]", data, (int)dim.mtx_constant[i]);
                            else
                                args_out[i] = EmitIntScalarExpression("{0}.dim{1}", data, 1+(int)dim.mtx_constant[i]);
                        }

                        // The per-index sizes are packed into a single matrix-constructor
                        // expression, so this form always returns one reference.
                        return new[] { EmitMatrixConstructor(args_out) };
                    }
                    else
                        throw new NotSupportedException("size function: argument 2 should be constant!");
                }
                else
                    throw new NotSupportedException();
            };

            // Reserves the "length" key with a null value. The entry is replaced with the real
            // one-argument KFunction after `length` and its descriptor are defined further down.
            this.specializedHelperFunctions.Add("length", null);
            // Name-to-implementation table for the kernel built-ins. Entries take an
            // implementation lambda and may add a descriptor (as `size` does). "length" is given
            // only the NoOutParams descriptor here, and its working implementation is the
            // specialized entry filled in below.
            var kDataFunctions = new SortedListEx<string, KFunction>
            {
                { "size",
                    size, size_desc
                    },
                { "length",
                    KFunction.ArgDescriptor.NoOutParams
                    },
                { "printf",
                    args =>
                    {
                        // The format string must come first and be of string type; later arguments
                        // are formatted through PrintElement and joined with ", " into one
                        // printf(...) call.
                        if (args.Length < 1) throw new InvalidOperationException("printf: expecting at least 1 argument!");
                        if (args[0].type != KTypeId.@string) throw new InvalidOperationException("printf: first argument needs to be a string!");
                    
                        var printfCall = new ExpressionBuilder();
                        printfCall.Append("printf(");
                        printfCall.Append(this.GetVariable(args[0]));

                        for (int i = 1; i < args.Length; i++ )
                        {
                            printfCall.Append(", ");
                            PrintElement(printfCall, args[i]);
                        }
                        printfCall.Append(")");
                        // The call is added as a standalone statement. The empty result array
                        // tells the caller that printf produces no value.
                        AddMiscStatement(printfCall, true);
                        return new KRef[] { };
                    }
                    },
                { "zeros",
                    args => EmitMemAllocCall(AllocationTypes.Zeros, "zeros", new QTypeInfo(Types.QVT_MATRIX, 0), args)
                    },
                { "czeros",
                    args => EmitMemAllocCall(AllocationTypes.ComplexZeros, "czeros", new QTypeInfo(Types.QVT_COMPLEXMATRIX, 0), args)
                    },
                { "ones",
                    args => EmitMemAllocCall(AllocationTypes.Ones, "ones", new QTypeInfo(Types.QVT_MATRIX, 0), args)
                    },
                {
                    "shared",
                    args => EmitMemAllocCall(AllocationTypes.SharedMemory, "shared", new QTypeInfo(Types.QVT_MATRIX, 0), args)
                },
                {
                    "shared_zeros",
                    args => EmitMemAllocCall(AllocationTypes.SharedMemoryZeros, "shared_zeros", new QTypeInfo(Types.QVT_MATRIX, 0), args)
                },
                {
                    "cshared",
                    args => EmitMemAllocCall(AllocationTypes.SharedMemory, "cshared", new QTypeInfo(Types.QVT_COMPLEXMATRIX, 0), args)
                },
                {
                    "cshared_zeros",
                    args => EmitMemAllocCall(AllocationTypes.SharedMemoryZeros, "cshared_zeros", new QTypeInfo(Types.QVT_COMPLEXMATRIX, 0), args)
                },
                { "uninit",
                    args => EmitMemAllocCall(AllocationTypes.Unitialized, "uninit", new QTypeInfo(Types.QVT_MATRIX, 0), args)
                    },
                { "uninit[T]",
                    args =>
                    {
                        // The explicit-type form needs at least two references: a type_info
                        // reference first, then the sizes. The type becomes the single type
                        // parameter of the result, and only the remaining arguments reach
                        // EmitMemAllocCall, under the plain name "uninit".
                        if (args.Length < 2) throw new InvalidOperationException("uninit[T] expects 1 argument!");
                        if (args[0].type != KTypeId.type_info) throw new InvalidOperationException("uninit[T]: type expected!");
                        var type = args[0].type_info;
                        var retType = new QTypeInfo(Types.QVT_MATRIX, 0) { typeParameters = new[] { type } };
                        return EmitMemAllocCall(AllocationTypes.Unitialized, "uninit", retType, args.Skip(1).ToArray());
                    }
                    },
                { "cuninit",
                    args => EmitMemAllocCall(AllocationTypes.ComplexUninitialized, "cuninit", new QTypeInfo(Types.QVT_COMPLEXMATRIX, 0), args)
                    },
                { "shared[T]",
                    args =>
                    {
                        // Same pattern as `uninit[T]`: the leading type_info reference sets the
                        // element type of the shared allocation, and the rest of the arguments are
                        // passed as sizes under the name "shared".
                        if (args.Length < 2) throw new InvalidOperationException("shared[T] expects 1 argument!");
                        if (args[0].type != KTypeId.type_info) throw new InvalidOperationException("shared[T]: type expected!");
                        var type = args[0].type_info;
                        var retType = new QTypeInfo(Types.QVT_MATRIX, 0) { typeParameters = new[] { type } };
                        return EmitMemAllocCall(AllocationTypes.SharedMemory, "shared", retType, args.Skip(1).ToArray());
                    }
                    },
                { "shared_zeros[T]",
                    args =>
                    {
                        // Same pattern again: the element type comes from the first argument, and
                        // zero-filled shared memory is requested with the remaining arguments.
                        if (args.Length < 2) throw new InvalidOperationException("shared_zeros[T] expects 1 argument!");
                        if (args[0].type != KTypeId.type_info) throw new InvalidOperationException("shared_zeros[T]: type expected!");
                        var type = args[0].type_info;
                        var retType = new QTypeInfo(Types.QVT_MATRIX, 0) { typeParameters = new[] { type } };
                        return EmitMemAllocCall(AllocationTypes.SharedMemoryZeros, "shared_zeros", retType, args.Skip(1).ToArray());
                    }
                    },
                { "sum",
                    args =>
                    {
                        // Reductions take exactly one numeric argument and write into a fresh
                        // variable. The result is an iscalar for integer input and a scalar
                        // otherwise, so the CUDA sum call's result lands in an integer variable
                        // when the input is integer.
                        if (args.Length != 1) throw new InvalidOperationException("Sum function expects 1 argument!");
                        var varSrc = GetVariable(args[0]);
                        if (!Utils_II.IsNumeric(varSrc.data.type)) throw new InvalidOperationException("Invalid parameter type for function `sum`! Cannot handle this parameter type within this context");

                        var isIntId = varSrc.data.is_integer();
                        var varDest = this.CreateVariable(new KRef(isIntId ? KTypeId.iscalar : KTypeId.scalar, AccessModifiers.none), null, true);
                        AddAssignmentStatement(varDest, "sum({0})", varSrc);

                        return new[] { varDest.data };
                    }
                    },
                { "prod",
                    args =>
                    {
                        // Same shape as `sum`: one numeric argument, and an integer or
                        // floating-point scalar result chosen by the input's integer flag.
                        if (args.Length != 1) throw new InvalidOperationException("Prod function expects 1 argument!");
                        var varSrc = GetVariable(args[0]);
                        if (!Utils_II.IsNumeric(varSrc.data.type)) throw new InvalidOperationException("Invalid parameter type for function `prod`! Cannot handle this parameter type within this context");

                        var isIntId = varSrc.data.is_integer();
                        var varDest = this.CreateVariable(new KRef(isIntId ? KTypeId.iscalar : KTypeId.scalar, AccessModifiers.none), null, true);
                        AddAssignmentStatement(varDest, "prod({0})", varSrc);

                        return new[] { varDest.data };
                    }
                    },
                { "mean",
                    args =>
                    {
                        // As with `sum`, an integer argument gives an iscalar destination, so the
                        // emitted mean call's result is stored in an integer variable in that
                        // case.
                        if (args.Length != 1) throw new InvalidOperationException("Mean function expects 1 argument!");
                        var varSrc = GetVariable(args[0]);
                        if (!Utils_II.IsNumeric(varSrc.data.type)) throw new InvalidOperationException("Invalid parameter type for function Mean! Cannot handle this parameter type within this context");

                        var isIntId = varSrc.data.is_integer();
                        var varDest = this.CreateVariable(new KRef(isIntId ? KTypeId.iscalar : KTypeId.scalar, AccessModifiers.none), null, true);
                        AddAssignmentStatement(varDest, "mean({0})", varSrc);

                        return new[] { varDest.data };
                    }
                    },
                { "assert",
                    args =>
                    {
                        // Takes one or two arguments. An optional second argument must be a
                        // string, and only a compile-time constant string is accepted; a
                        // non-constant string throws.
                        if (args.Length < 1 || args.Length > 2) throw new InvalidOperationException("assert expects one or two arguments!");
                        Variable varCtrl = GetVariable(args[0]);
                        Variable optMessage = args.Length > 1 ? GetVariable(args[1]) : null;
                        if (optMessage != null && optMessage.data.type != KTypeId.@string)
                            throw new InvalidOperationException(String.Format("assert: second argument should have type `string` (not `{0}`)!"
                                , optMessage.data.ToString()));
                        if (optMessage == null)
                        {
                            // Without a message, the text "line N" is built from debugLineNumber,
                            // and its length is passed along as the third argument of user_assert.
                            var message = String.Format("line {0}", this.debugLineNumber);
                            this.AddMiscStatement("user_assert({0}, \"{1}\", {2})", varCtrl, message, message.Length);
                        }
                        else if (optMessage.constant != null)
                        {
                            string message = (string)optMessage.constant;
                            // This constant message only marks function specialization. The call
                            // returns at once, emitting nothing, skipping the type check below and
                            // leaving useExceptionHandling unchanged.
                            if (message == "!Function specialization") // just a marker for function specialization
                                return new KRef[0];

                            this.AddMiscStatement("user_assert({0}, \"{1}\", {2})", varCtrl, message, message.Length);
                        }
                        else
                            throw new InvalidOperationException("assert: non-constant string expressions within kernel/device functions are not supported!");

                        // The condition's type (iscalar or ivecX) is checked only after the
                        // user_assert statement has been added.
                        if (varCtrl.data.type != KTypeId.iscalar && varCtrl.data.type != KTypeId.ivecX)
                            throw new InvalidOperationException(String.Format("assert: first argument should have type 'iscalar' or `ivecX` (not `{0}`)!"
                                , varCtrl.data.ToString()));

                        // Records that the generated kernel contains user_assert calls that need
                        // exception handling.
                        useExceptionHandling = true;

                        return new KRef[0];
                    }
                    },
                { "_FENCE_GPU_SYNC_",
                    args =>
                    {
                        // Emits the memory-fence keyword with the given arguments and returns no
                        // value.
                        EmitKeyword(KeywordTypes.KW_MEMFENCE, args);
                        return new KRef[0];
                    }
                    },
                { "reshape",
                    args =>
                    {
                        // OnDynamicKernelMemoryDisabled is called when dynamic kernel memory is
                        // off in the captured settings; the rest of the method still follows if
                        // that call returns.
                        if (!compilerSettings.EnableKernelDynamicMemory)
                            OnDynamicKernelMemoryDisabled("reshape");
                        
                        if (args.Length != 2)
                            throw new InvalidOperationException("reshape expects exactly two arguments!");

                        // The source is first turned into a dynamic vector, and the converted
                        // reference is written back into the caller's args array before
                        // GetVariable reads it.
                        args[0] = EmitCastToDynamicVector(args[0]);
                        var mDataAccess = GetVariable(args[0]);
                        var mConstructor = GetVariable(args[1]);

                        var elemRef = mDataAccess.data.get_elem_type();
                        // The result kind follows the number of entries in the shape vector, len,
                        // via index Math.Min(3, len - 1). Length 1 gives vec/cvec, 2 gives
                        // mat/cmat, 3 gives cube/ccube.
                        var elemType = !mDataAccess.data.is_complex()
                            ? new[] { KTypeId.vec, KTypeId.mat, KTypeId.cube, KTypeId.ncube }[Math.Min(3, mConstructor.data.length - 1)]
                            : new[] { KTypeId.cvec, KTypeId.cmat, KTypeId.ccube, KTypeId.cncube }[Math.Min(3, mConstructor.data.length - 1)];

                        var resRef = new KRef(elemType) { num_dims = mConstructor.data.length };

                        // Real data whose elements are not plain scalars keeps its element type as
                        // a type parameter on the result.
                        if (!mDataAccess.data.is_complex() && elemRef.type != KTypeId.scalar)
                            resRef.type_info = new QTypeInfo(Types.QVT_MATRIX, mConstructor.data.length, default(QTypeInfo.Flags), null) { typeParameters = new[] { elemRef.GetTypeInfo() } };

                        // The shape must be an integer vector with at most 3 entries; this is
                        // checked only after the result kind has been chosen above.
                        if (mConstructor.data.type != KTypeId.ivecX || mConstructor.data.length > 3)
                            throw new ArgumentException("reshape: the second argument should be an integer vector of length <= 3.");
                        // Marks the kernel as using dynamic memory and shows a performance hint
                        // naming `reshape`.
                        useDynamicMem = true; ShowDynamicMemoryPerformanceHint("`reshape`");

                        // The element type's text is passed as a quoted string literal, the third
                        // argument of the emitted reshape call.
                        return new[] { EmitExpression("reshape({0}, {1}, \"{2}\")", resRef, mDataAccess, mConstructor, elemRef.ToString()) };
                    }
                    },
                {
                    "static_reshape",
                    args =>
                    {
                        // Unlike `reshape`, this form does not check the dynamic-memory setting or
                        // set useDynamicMem, and it accepts a shape vector of any length.
                        if (args.Length != 2)
                            throw new InvalidOperationException("static_reshape expects exactly two arguments!");

                        var mDataAccess = GetVariable(args[0]);
                        var mConstructor = GetVariable(args[1]);

                        var elemRef = mDataAccess.data.get_elem_type();

                        // The result is an N-dimensional cube with N equal to the shape vector's
                        // length: complex sources give CNCube, and others keep their element type
                        // through NCubeOf.
                        var retType = mDataAccess.data.is_complex() ?
                            QTypeInfo.CNCube(mConstructor.data.length) : QTypeInfo.NCubeOf(mDataAccess.data.GetTypeInfo().GetElementType(), mConstructor.data.length);

                        var retTypeRef = TypeConverter(retType);

                        if (mConstructor.data.type != KTypeId.ivecX)
                            throw new ArgumentException("static_reshape: the second argument should be an integer vector.");

                        // The shape vector is checked before the static_autocast expression is
                        // emitted; a non-ivecX shape throws an ArgumentException.
                        return new[] { EmitExpression("static_autocast({0}, {1})", retTypeRef, mDataAccess, mConstructor) };
                    }
                    },
                {
                    "ind2pos",
                    args =>
                    {
                        // The argument count is not checked here; args[0] and args[1] are read
                        // directly.
                        var access1 = GetVariable(args[0]);
                        var access2 = GetVariable(args[1]);

                        // The first argument may be a scalar or a fixed-length vector, and the
                        // second must be a scalar. Floating-point inputs are accepted and cast to
                        // their integer form below.
                        if (access1.data.type != KTypeId.iscalar && access1.data.type != KTypeId.scalar && access1.data.type != KTypeId.ivecX && access1.data.type != KTypeId.vecX)
                            throw new ArgumentException("ind2pos: the first argument should be an integer or an integer vector!");

                        if (access2.data.type != KTypeId.iscalar && access2.data.type != KTypeId.scalar)
                            throw new ArgumentException("ind2pos: the second argument should be an integer");

                        if (!access1.data.is_integer())
                        {
                            CastTypes _;
                            // EmitCast returns a new reference, and GetVariable then swaps in its
                            // Variable, so later checks and the emitted call see the integer
                            // version.
                            access1 = GetVariable(EmitCast(access1.data.ref_id, access1.data.as_integer(), out _));
                        }

                        if (!access2.data.is_integer())
                        {
                            CastTypes _;
                            access2 = GetVariable(EmitCast(access2.data.ref_id, access2.data.as_integer(), out _));
                        }

                        // The result takes the first argument's integer reference as its type, so
                        // a vector input yields a vector result. Substitution is disabled for this
                        // expression.
                        return new[] { EmitExpression("ind2pos({0}, {1})",
                            ExpressionFlags.DisableSubstitution, access1.data, access1, access2) };
                    }
                },
                {
                    "pos2ind",
                    args =>
                    {
                        var access1 = GetVariable(args[0]);
                        var access2 = GetVariable(args[1]);

                        if (access1.data.type != KTypeId.iscalar && access1.data.type != KTypeId.scalar && access1.data.type != KTypeId.ivecX && access1.data.type != KTypeId.vecX)
                            throw new ArgumentException("pos2ind: the first argument should be an integer or an integer vector!");

                        if (access2.data.type != KTypeId.iscalar && access2.data.type != KTypeId.scalar && access2.data.type != KTypeId.ivecX && access2.data.type != KTypeId.vecX)
                            throw new ArgumentException("pos2ind: the second argument should be an integer or an integer vector!");

                        if (!access1.data.is_integer())
                        {
                            CastTypes _;
                            access1 = GetVariable(EmitCast(access1.data.ref_id, access1.data.as_integer(), out _));
                        }

                        if (!access2.data.is_integer())
                        {
                            CastTypes _;
                            access2 = GetVariable(EmitCast(access2.data.ref_id, access2.data.as_integer(), out _));
                        }

                        // The length check runs after both casts, so an ivecX of length 3 paired
                        // with an iscalar is rejected.
                        if (access2.data.length != access1.data.length)
                            throw new ArgumentException("pos2ind: the vector lengths of the arguments must match!");

                        // Returns a single integer scalar expression for the combined position and
                        // index arguments.
                        return new[] { EmitExpression("pos2ind({0}, {1})", new KRef(KTypeId.iscalar), access1, access2) };
                    }
                },
                {
                    "pos2indchk",
                     args =>
                    {
                        // Identical checks and casts to `pos2ind`; only the emitted CUDA function
                        // name, pos2indchk, differs.
                        var access1 = GetVariable(args[0]);
                        var access2 = GetVariable(args[1]);

                        if (access1.data.type != KTypeId.iscalar && access1.data.type != KTypeId.scalar && access1.data.type != KTypeId.ivecX && access1.data.type != KTypeId.vecX)
                            throw new ArgumentException("pos2indchk: the first argument should be a scalar or a vector!");

                        if (access2.data.type != KTypeId.iscalar && access2.data.type != KTypeId.scalar && access2.data.type != KTypeId.ivecX && access2.data.type != KTypeId.vecX)
                            throw new ArgumentException("pos2indchk: the second argument should be a scalar or a vector!");

                        if (!access1.data.is_integer())
                        {
                            CastTypes _;
                            access1 = GetVariable(EmitCast(access1.data.ref_id, access1.data.as_integer(), out _));
                        }

                        if (!access2.data.is_integer())
                        {
                            CastTypes _;
                            access2 = GetVariable(EmitCast(access2.data.ref_id, access2.data.as_integer(), out _));
                        }

                        if (access2.data.length != access1.data.length)
                            throw new ArgumentException("pos2indchk: the vector lengths of the arguments must match!");

                        return new[] { EmitExpression("pos2indchk({0}, {1})", new KRef(KTypeId.iscalar), access1, access2) };
                    }
                }
                };

            // Descriptor for the specialized `length`: always one iscalar output, whatever the
            // arguments.
            Func<KRef[], KFunction.ArgDescriptor> lengthDesc = args =>
            {
                var fdesc = new KFunction.ArgDescriptor
                {
                    args = args,
                    outParameters = new KRef[1]
                };

                for (int i = 0; i < fdesc.outParameters.Length; i++)
                    fdesc.outParameters[i] = new KRef(KTypeId.iscalar);

                return fdesc;
            };

            // Emits the operand's length as a compile-time constant, so the value comes from the
            // reference's static length, not from a runtime query.
            Func<KRef[], KRef[]> length = args =>
            {
                if (args.Length != 1)
                    throw new InvalidOperationException("Length function expects 1 argument!");

                return new[] { EmitConstant(GetVariable(args[0]).data.length) };
            };

            // Replaces the null placeholder with the one-argument variant, named with the
            // generator's FunctionNamespace prefix.
            this.specializedHelperFunctions["length"] = new Dictionary<int, KFunction[]>
            {
                { 1, new [] { new KFunction(this.FunctionNamespace + "::length", length, lengthDesc) } },
            };


            // Groups the table by name into arrays of KFunction, each named
            // FunctionNamespace::name. A name already present gets its new KFunction appended
            // after the existing ones.
            var dataFunctions = new SortedListEx<string, KFunction[]>();

            foreach (var x in kDataFunctions)
            {
                KFunction[] existing;
                if (dataFunctions.TryGetValue(x.Key, out existing))
                {
                    // Extensions.Resize takes the array by ref. The grown array is written back to
                    // the dictionary so the stored entry holds the appended function.
                    Extensions.Resize(ref existing, existing.Length + 1);
                    existing[existing.Length - 1] = new KFunction(this.FunctionNamespace + "::" + x.Key, x.Value);
                    dataFunctions[x.Key] = existing;
                }
                else
                    dataFunctions.Add(x.Key, new[] { new KFunction(this.FunctionNamespace + "::" + x.Key, x.Value) });
            }
            // FunctionsGlobal is assigned only after every entry has been grouped, so no reader
            // sees a partly filled table from this method.
            this.FunctionsGlobal = dataFunctions;
        }
    }
}
